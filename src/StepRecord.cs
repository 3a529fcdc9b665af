namespace RalroRa.QuataVia;

/// <summary>One step of a task: when it ran, through which tool, what it did to what,
/// how it ended, whether it was declined, and the exit code of a command.</summary>
internal sealed record StepRecord(DateTimeOffset At, string Tool, string Action, string Target,
    StepState State, bool Declined, int? ExitCode)
{
    /// <summary>The step as a person reads it: the action and what it acted on.</summary>
    public string Title => Action + "(" + Target + ")";

    /// <summary>The step as one line of the task's record.</summary>
    public string Line(Ui ui) =>
        $"- {At:HH:mm:ss} {(State == StepState.Done ? "✓" : "✗")} {Title}"
        + (ExitCode is { } code ? " — " + ui.ExitCode(code) : string.Empty)
        + (Declined ? " — " + ui.NotCarriedOut : string.Empty);
}

/*
 * Turns a task's ordered steps and end-of-turn facts into report lines, taking every visible
 * wording from Ui. Sections come in a fixed order: title, one-line summary, files, commands,
 * errors, the assistant's round texts, commit, what was left undone, then optional retry and log
 * lines. Steps are matched by tool name strings such as write_file and run_command. IsCommit uses
 * the same matching to tell whether a single step committed: a successful git_commit, or a
 * successful run_command that exited 0 and whose text starts with git commit.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Builds what is left for the person when a task is finished: the files it touched,
/// the commands it ran, what failed, whether it is in the project's history, and what
/// it did not do. Pure: the steps in and the lines out.
/// </summary>
internal static class TaskReport
{
    /// <summary>The lines of a task's report, through every <see cref="Ui"/> entry: a
    /// summary, the files, the commands, the errors, the assistant's words between
    /// rounds, the commit, and what was not done.</summary>
    /// <param name="rounds">The text the assistant sent between rounds, in order.</param>
    /// <param name="changed">The project's paths the task changed without a step of its
    /// own to name them.</param>
    public static IReadOnlyList<string> Lines(Ui ui, IReadOnlyList<StepRecord> steps,
        TurnOutcome? outcome, IReadOnlyList<string> notes, IReadOnlyList<string> unsent,
        int retries, (bool Committed, string Words) commit, string? log,
        IReadOnlyList<string>? rounds = null, IReadOnlyList<string>? changed = null)
    {
        var lines = new List<string> { ui.ReportTitle };

        // What the task did, as one line, said first.
        var wrote = steps.Where(s => s is { Tool: "write_file", State: StepState.Done }).ToList();
        // Files are counted once each: two writes to a.txt and one to b.txt give 2, while reads,
        // commands, agent calls and skills are counted per successful step.
        var writtenPaths = wrote.Select(s => s.Target).Distinct(StringComparer.Ordinal).ToList();
        lines.Add(ui.ReportDone(writtenPaths.Count,
            steps.Count(s => s is { Tool: "read_file", State: StepState.Done }),
            steps.Count(s => s is { Tool: "run_command", State: StepState.Done }),
            steps.Count(s => s is { Tool: "call_agent", State: StepState.Done }),
            steps.Count(s => s is { Tool: "use_skill", State: StepState.Done })));

        // The files the task wrote — each listed once — and the files it changed
        // without a step of its own to name them.
        lines.Add(ui.ReportFiles);
        // A path the step list already names is written once.
        var changedPaths = (changed ?? []).Where(p => !writtenPaths.Contains(p)).ToList();
        // Written files come before changed ones, in the order they were first written (Distinct
        // keeps it); with neither, a single no-files line stands in.
        lines.AddRange(writtenPaths.Count + changedPaths.Count == 0
            ? [ui.ReportNoFiles]
            : [.. writtenPaths.Select(ui.ReportFileWritten), .. changedPaths.Select(ui.ReportFileChanged)]);

        // The commands, with their exit codes, so a person can check them.
        var commands = steps.Where(s => s.Tool == "run_command").ToList();
        lines.Add(ui.ReportCommands);
        // Every run_command step is listed, failed and declined ones too, though the summary
        // counted only the successful.
        lines.AddRange(commands.Count == 0
            ? [ui.ReportNoCommands]
            : commands.Select(s => ui.ReportCommand(s.Target, s.ExitCode, s.Declined)));

        // The steps that failed (not the declined ones), set apart: each with its exit
        // code, and whether a later step of the same tool on the same target succeeded.
        var problems = steps
            .Select((s, i) => (s, i))
            .Where(x => x.s is { State: StepState.Failed, Declined: false })
            .ToList();
        lines.Add(ui.ReportErrors);
        // A failure is marked recovered only by a later success of the same tool on the same
        // target: a command failing at step 2 and passing at step 5 counts, but a pass before the
        // failure does not.
        lines.AddRange(problems.Count == 0
            ? [ui.ReportNoErrors]
            : problems.Select(x => ui.ReportError(
                x.s.Title + (x.s.ExitCode is { } code ? " — " + ui.ExitCode(code) : string.Empty),
                steps.Skip(x.i + 1).Any(later => later.Tool == x.s.Tool
                    && later.Target == x.s.Target && later.State == StepState.Done))));

        // The turn in the assistant's words; nothing where the assistant wrote none.
        if (rounds is { Count: > 0 }) lines.AddRange(rounds);

        // The commit — said either way.
        lines.Add(commit.Committed
            ? ui.ReportCommit(commit.Words)
            : ui.ReportNoCommit);

        // What the task did not finish: the declined steps, why the turn stopped, the
        // words the assistant did not send, and the notes.
        var undone = steps.Where(s => s.Declined).Select(s => ui.ReportDeclined(s.Title)).ToList();
        // A null outcome and the outcome's default value both add no stopped line.
        if (outcome is { } stopped && stopped != default) undone.Add(ui.ReportStopped(stopped));
        undone.AddRange(unsent.Select(ui.ReportUnsent));
        // Notes are added as given, behind a fixed bullet, without a Ui wording.
        undone.AddRange(notes.Select(n => "  · " + n));
        lines.Add(ui.ReportNotDone);
        lines.AddRange(undone.Count == 0 ? [ui.ReportNothingUndone] : undone);

        // Retry and log lines appear only when there were retries or a log path was given.
        if (retries > 0) lines.Add(ui.ReportRetries(retries));
        if (log is not null) lines.Add(ui.ReportLog(log));
        return lines;
    }

    /// <summary>Whether this step made a commit: the commit tool that succeeded, or a
    /// <c>git commit</c> command that ran and exited with 0.</summary>
    public static bool IsCommit(StepRecord? step) =>
        step is { Tool: "git_commit", State: StepState.Done }
        || (step is { Tool: "run_command", State: StepState.Done, ExitCode: 0 }
            && step.Target.TrimStart().StartsWith("git commit", StringComparison.Ordinal));
}

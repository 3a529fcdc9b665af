/*
 * Carries what a typed command reports back: an outcome plus, for confirmed commands, one payload,
 * which is skill text for the model, a team task or a commit message. MachineView pairs a
 * connected machine's name with an optional connection time.
 */
namespace RalroRa.QuataVia;

/// <summary>What the interaction layer reports back to Repl about a turn.</summary>
internal sealed record CommandResult(
    CommandOutcome Outcome,
    /// <summary>Set by commands that ran a skill: its text is the model's next input, not the developer's.</summary>
    string? SkillText = null,
    /// <summary>Set by /team when the developer confirms: the task to submit. It starts a turn — the agent orchestrates the team — outside the per-machine grants.</summary>
    TeamTask? Team = null,
    /// <summary>Set by /commit when the developer confirms: the exact message. It commits itself on the host — every staged change, never another ref — then starts a turn; git shows what qwen changed after, from outside the grant it never wrote.</summary>
    string? CommitWords = null)
{
    /// <summary>
    /// These are shared instances for outcomes with no payload, and all three optional fields stay
    /// null.
    /// </summary>
    public static readonly CommandResult NotACommand = new(CommandOutcome.NotACommand);
    public static readonly CommandResult Handled = new(CommandOutcome.Handled);
    public static readonly CommandResult Exit = new(CommandOutcome.Exit);
}

/// <summary>This machine as the server knows it — what the developer sees.</summary>
internal sealed record MachineView(string Name, DateTimeOffset? ConnectedAtUtc);

namespace RalroRa.QuataVia;

/// <summary>
/// A team flow file: the named development steps, the checker, the reviewing step and the
/// check command of an QuataVia team cycle, with the owner's own
/// instructions beside the agent instructions. Strict: either a recognized top-level name is
/// understood — an unknown name, an empty or unsafe command or an impossible round count makes
/// the whole file an error this iteration, so a configuration is never silently different from
/// what the owner wrote.
/// </summary>
internal sealed record TeamFlow(string Name, IReadOnlyList<string> Steps, string? Review, string Fix, string Check, bool CheckFound, int MaxRounds, string? Instructions, string? File, int BuildWaitMinutes = BuildWaitSettings.DefaultMinutes)
{
    /// <summary>True for the cycle's own steps, with no file behind and no new names to parse.</summary>
    public bool BuiltIn => File is null;
}

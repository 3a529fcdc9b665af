namespace RalroRa.QuataVia;

/// <summary>A rule that fixes in advance what an action of the model may be -- or requires the developer's decision on it.</summary>
/// <remarks>
/// A rule that the model may overrule is not a rule:
/// the action a rule forbids comes to the agent only as a refusal.
/// </remarks>
/// <param name="Name">The name of the file without <c>.md</c>; it also names a deed in the dossier and in a line to the developer.</param>
/// <param name="Event">What of the agent's deeds follows the rule.</param>
/// <param name="Tool">The instrument it is provided for, or <c>*</c>; default is <c>write_file</c>.</param>
/// <param name="Path">The glob of paths relative to the project, or <c>null</c> -- any.</param>
/// <param name="Action">What the rule does to this deed.</param>
/// <param name="Message">A line to the developer and the dossier; a deed stands without it.</param>
internal sealed record ProjectHook(string Name, HookEvent Event, string Tool, string? Path, HookAction Action, string Message)
{
    /// <summary>The project set that shipped the rule it asks about; <c>null</c> -- from the project itself.</summary>
    public string? Set { get; init; }

    /// <summary>The project's own rule of the same name that overrode this rule of a set; <c>null</c> -- in effect.</summary>
    /// <remarks>
    /// In effect one is the rule of the project first, and later one of a particular set:
    /// the developer gave his own rule to that name, as he gives his own text to an agent with the name of a set.
    /// </remarks>
    public ProjectHook? ShadowedBy { get; init; }
}

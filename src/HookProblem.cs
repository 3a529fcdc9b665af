namespace RalroRa.QuataVia;

/// <summary>A file of hooks that is not fixed correct -- it names where and why.</summary>
/// <remarks>
/// A rule that is not digested correct is not partially a rule:
/// the deed that is meant to be provided for is carried out the way it was without it.
/// </remarks>
/// <param name="File">The name of the file of hooks, without <c>.md</c>.</param>
/// <param name="Kind">Why it is not fixed correctly.</param>
/// <param name="Value">The line that is not recognized, or the value of <c>event</c> and <c>action</c> that is not understood.</param>
internal sealed record HookProblem(string File, HookProblemKind Kind, string? Value = null)
{
    /// <summary>The project set that shipped the file; <c>null</c> -- from the project itself.</summary>
    public string? Set { get; init; }

    /// <summary>Relative path of the file that the rule was read from.</summary>
    public string Location => $"{(Set is null ? HookFile.Directory : $".quatavia/sets/{Set}/hooks")}/{File}.md";
}

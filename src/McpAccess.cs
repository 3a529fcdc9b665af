/*
 * Judges an MCP action from the words of its name: reading, writing or deleting, whether one
 * call's input makes it dangerous, and whether the developer is asked before it runs. The allow
 * list of the project rules names the writing actions that run without asking.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

internal static partial class McpAccess
{
    private static readonly string[] ReadWords =
        ["get", "list", "search", "read", "fetch", "find", "view", "show", "lookup", "discover", "describe", "query", "download", "atlassian", "execute"];

    private static readonly string[] DeleteWords =
        ["delete", "remove", "destroy", "drop", "purge", "erase", "destructive", "revoke", "archive"];

    /// <summary>The lowercased words of an action name: <c>addCommentToJiraIssue</c> gives add, comment, to, jira, issue.</summary>
    public static IReadOnlyList<string> WordsOf(string action) =>
        Word().Matches(action).Select(m => m.Value.ToLowerInvariant()).ToList();

    /// <summary>
    /// A name with a deleting word deletes; one whose first word reads, and that has no writing
    /// dispatcher in it, reads; everything else writes.
    /// </summary>
    public static McpActionKind Classify(string action)
    {
        var words = WordsOf(action);
        if (words.Any(DeleteWords.Contains)) return McpActionKind.Delete;
        if (words is ["execute", "write"]) return McpActionKind.Write;
        return words.Count > 0 && ReadWords.Contains(words[0]) ? McpActionKind.Read : McpActionKind.Write;
    }

    /// <summary>A deleting action, or a call whose input names a deleting or forcing step.</summary>
    public static bool IsDangerous(string action, McpActionKind kind, JsonElement input) =>
        kind == McpActionKind.Delete
        || (input.ValueKind == JsonValueKind.Object && WordsOf(input.GetRawText()).Any(w => DeleteWords.Contains(w) || w == "force"));

    /// <summary>Reading runs; writing runs when the project allows it; a dangerous call is always asked.</summary>
    public static McpDecision Decide(McpActionKind kind, bool approved, bool dangerous) =>
        !dangerous && (kind == McpActionKind.Read || (kind == McpActionKind.Write && approved)) ? McpDecision.Runs : McpDecision.Asks;

    [GeneratedRegex(@"[A-Z]?[a-z]+|[A-Z]+(?![a-z])|[0-9]+")]
    private static partial Regex Word();
}

/// <summary>
/// The MCP actions the project rules let run without asking, listed under an "Allowed system
/// actions" heading of quatavia.md as patterns such as <c>github.create_*</c>.
/// </summary>
internal sealed class McpAllowList(IReadOnlyList<string> patterns)
{
    private static readonly string[] Headings = ["allowed system actions", "разрешённые действия систем", "разрешенные действия систем"];

    public IReadOnlyList<string> Patterns { get; } = patterns;

    public bool Allows(string wire) => McpNames.MatchesAny(Patterns, wire);

    public static McpAllowList Parse(string? rules)
    {
        var patterns = new List<string>();
        var inList = false;
        foreach (var raw in (rules ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#'))
            {
                inList = Headings.Contains(line.TrimStart('#').Trim().TrimEnd(':').ToLowerInvariant());
                continue;
            }
            if (inList && (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                && line[2..].Trim().Trim('`') is var pattern && McpNames.IsPattern(pattern))
                patterns.Add(pattern);
        }
        return new McpAllowList(patterns);
    }
}

/// <summary>Whether an OAuth redirect stays on this machine.</summary>
internal static class LoopbackRedirect
{
    public static bool IsLocal(string redirectUri) =>
        Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
}

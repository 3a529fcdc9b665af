/*
 * Maps a server name and a server-supplied tool name to a registry name of prefix, server,
 * separator and tool, at most 64 characters long and using only letters, digits, underscore and
 * hyphen. Display maps that name back. Wire keeps a tool name that already fits unchanged, and
 * otherwise appends a short hash of the original. TryParsePattern accepts dotted server.action or
 * the prefixed form. Matches sends exact actions through Wire so they meet the same transformed
 * name, and turns * into a wildcard regex.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

/// Wire-safe names for MCP tools: a server's own name may carry what Mistral rejects
static partial class McpNames
{
    /// The prefix that marks a wire name as MCP-bound.
    public const string Prefix = "mcp__";
    public const string Separator = "__";
    public const int MaxWireLength = 64; // Mistral's cap; OpenAI's is 64 too

    /// <summary>
    /// This equals the regex bound of 1 plus 23 characters. The longest head is 5 + 24 + 2 = 31,
    /// which leaves 33 characters for the tool.
    /// </summary>
    public const int MaxServerNameLength = 24; // keeps the longest possible wire name comfortably inside the cap

    /// <summary>
    /// A name must start with a letter or digit and cannot contain an underscore, so it can never
    /// hold the __ separator.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9-]{0,23}$")]
    private static partial Regex ServerName();

    /// Whether a server name may be wired at all: kebab-case, no separator to fake.
    public static bool IsServerName(string name) => name is not null && ServerName().IsMatch(name);

    /// <summary>
    /// Any character outside letters, digits, underscore and hyphen is replaced with an underscore.
    /// </summary>
    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex NotWireChar();

    /// The name our tool registry holds this MCP tool under: `mcp__<server>__<tool>`.
    public static string Wire(string server, string tool)
    {
        var head = Prefix + server + Separator;
        // Room is the space left for the tool part: with a six-character server the head is 13
        // characters, so room is 51.
        var room = MaxWireLength - head.Length;
        var clean = NotWireChar().Replace(tool, "_");

        // Any sanitising — or a tool longer than its room — changes the name, and two tools can sanitise
        // into the same string (`my.tool` and `my-tool` both read `my_tool`). A hash of the original name
        // as suffix keeps them apart, the cleaned name cut to fit beside it.
        if (clean.Length > 0 && string.Equals(clean, tool, StringComparison.Ordinal) && clean.Length <= room)
            return head + clean;
        // The suffix is the first eight lowercase hex digits of SHA-256 over the UTF-8 original
        // name, so names that sanitise alike still get different suffixes.
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tool))).AsSpan(0, 8).ToString().ToLowerInvariant();
        // One character is kept for the underscore. With room 51 the budget is 42, so a
        // 60-character tool keeps 42 characters, then _ and 8 hex digits, for 51 in total. An
        // empty tool gives just _ and the suffix.
        var budget = Math.Max(0, room - suffix.Length - 1);
        return head + clean[..Math.Min(clean.Length, budget)] + "_" + suffix;
    }

    /// Whether one of our wire names is an MCP tool at all (the `mcp__` prefix).
    public static bool IsWire(string name) => name is not null && name.StartsWith(Prefix, StringComparison.Ordinal);

    /// What we show for a wire name: the dotted `server.tool` form, else the name itself.
    public static string Display(string wire) => IsWire(wire) && wire[Prefix.Length..].IndexOf(Separator, StringComparison.Ordinal) is > 0 and var at
        ? wire[Prefix.Length..][..at] + "." + wire[(Prefix.Length + at + Separator.Length)..]
        : wire;

    /// Reads a user pattern into its server and action part: `github.*`, `github.create_*`, or already our own `mcp__github__*`.
    /// One syntax for MCP and built-ins, so `allow`/`deny` need no second front door.
    public static bool TryParsePattern(string text, out string server, out string action)
    {
        // The outputs start empty. A false return from the final server-name check still leaves
        // the split parts in them.
        server = action = string.Empty;
        // Any whitespace anywhere in the text rejects the pattern.
        if (string.IsNullOrWhiteSpace(text) || text.Any(char.IsWhiteSpace)) return false;
        // The prefix is compared case-insensitively, while the separator search that follows is
        // ordinal.
        if (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            var rest = text[Prefix.Length..];
            var split = rest.IndexOf(Separator, StringComparison.Ordinal);
            // Both parts must be non-empty, so mcp__x__ and mcp____y are both rejected.
            if (split <= 0 || split + Separator.Length >= rest.Length) return false;
            server = rest[..split];
            action = rest[(split + Separator.Length)..];
        }
        else
        {
            // Splits at the first dot, so github.a.b gives the action a.b.
            var dot = text.IndexOf('.');
            if (dot <= 0 || dot == text.Length - 1) return false;
            server = text[..dot];
            action = text[(dot + 1)..];
        }
        // The server part must pass the same rule as configured server names; the action is not
        // checked here.
        return IsServerName(server);
    }

    public static bool IsPattern(string text) => TryParsePattern(text, out _, out _);

    /// Matches one of our wire names against a pattern: exact actions by their wire name, `*` as a wildcard.
    public static bool Matches(string pattern, string wire)
    {
        if (!TryParsePattern(pattern, out var server, out var action) || !IsWire(wire)) return false;
        var prefix = Prefix + server + Separator;
        if (!wire.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // An exact action goes through Wire, so a pattern naming the server's original tool, such
        // as github.my.tool, equals its hashed wire name.
        if (!action.Contains('*')) return string.Equals(wire, Wire(server, action), StringComparison.OrdinalIgnoreCase);
        // Each literal piece is sanitised as Wire does and then regex-escaped, with * becoming .*;
        // for example create_* becomes ^create_.*$, tested against the part after the prefix.
        var body = "^" + string.Join(".*", action.Split('*').Select(part => Regex.Escape(NotWireChar().Replace(part, "_")))) + "$";
        // Matching ignores case, and the one-second timeout bounds how long the pattern evaluation
        // can run.
        return Regex.IsMatch(wire[prefix.Length..], body, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
    }

    public static bool MatchesAny(IEnumerable<string> patterns, string wire) => patterns.Any(p => Matches(p, wire));
}

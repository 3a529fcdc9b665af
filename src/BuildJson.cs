/*
 * Reads MCP tool replies that may be JSON or plain text. A reply is parsed into a detached element
 * or null, and then lists of objects, scalar fields along dotted paths, boolean flags and wrapped
 * log text are taken from it. Each step falls back to empty, null or the raw reply instead of
 * throwing. Commit ids match when both are at least seven characters long and one is a
 * case-insensitive prefix of the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

internal static class BuildJson
{
    public static JsonElement? Parse(string text)
    {
        var trimmed = text.TrimStart();
        // Only text starting with '{' or '[' is tried, so a plain-text reply such as a raw log
        // gives null without a parse exception.
        if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
            return null;
        // Clone gives an element that does not depend on the parsed document, which is then
        // disposed; malformed JSON gives null.
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The list the MCP tool answered with: the bare value is an array, the API answers <c>{"data":[…]}</c>.
    /// Fixed-named keys first — they are never mistaken for some other list in the same object.
    /// </summary>
    public static IReadOnlyList<JsonElement> Items(JsonElement? root, params string[] keys)
    {
        if (root is not { } el) return [];
        if (el.ValueKind == JsonValueKind.Array)
            return el.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
        if (el.ValueKind != JsonValueKind.Object) return [];
        foreach (var key in keys)
            if (el.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array)
                return list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
        // The "data" wrapper is followed, recursively, only when no named key matched, so
        // {"data":{"jobs":[…]}} with the key "jobs" yields the jobs.
        if (el.TryGetProperty("data", out var data))
            return Items(data, keys);
        return [];
    }

    /// <summary>The first non-empty string or number under one of the paths (<c>a.b</c> or a single name), the raw text of numbers.</summary>
    public static string? Text(JsonElement item, params string[] paths)
    {
        foreach (var path in paths)
        {
            var cur = item;
            var found = true;
            foreach (var step in path.Split('.'))
            {
                // A missing step or a non-object partway along ends this path, and the next path
                // is tried.
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(step, out cur))
                {
                    found = false;
                    break;
                }
            }
            if (!found || cur.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))
                continue;
            // Numbers come back as their raw JSON text, so 42 gives "42"; an empty string falls
            // through to the next path.
            var text = cur.ValueKind == JsonValueKind.String ? cur.GetString() : cur.GetRawText();
            if (!string.IsNullOrEmpty(text)) return text;
        }
        return null;
    }

    /// <summary>
    /// The log inside a reply: some tools answer <c>{"content":"…"}</c> or <c>{"stepLog":{"content":"…"}}</c>,
    /// so a log in a JSON shell is unwrapped. A reply that is not such a shell is the log itself.
    /// </summary>
    public static string LogText(string answer, params string[] keys)
    {
        // A reply that is not JSON, or that is a JSON array, is returned untouched as the log.
        if (Parse(answer) is not { ValueKind: JsonValueKind.Object } root)
            return answer;
        foreach (var key in keys)
        {
            if (!root.TryGetProperty(key, out var v)) continue;
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? string.Empty;
            // For a nested object, the first non-empty content, text, trace or raw string is the
            // log; otherwise the next key is tried.
            if (v.ValueKind == JsonValueKind.Object && Text(v, "content", "text", "trace", "raw") is { } text)
                return text;
        }
        return answer;
    }

    /// <summary>A flag the tool answers: a JSON <c>true</c> or its spelling.</summary>
    public static bool True(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object
        && item.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String
                && string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

    /// <summary>The same commit written in full or short by the two sides (7+ chars, one a prefix of the other).</summary>
    public static bool SameCommit(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && a.Length >= 7 && b is { Length: >= 7 }
        && (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase));
}

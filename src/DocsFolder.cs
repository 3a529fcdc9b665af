/*
 * Finds the documentation folder named in a rules text. Of scans the headings and takes the first
 * backticked path under a documentation heading that Safe accepts, falling back to "docs".
 * Contains then tests file paths against that folder.
 */
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

// Where the project's documentation lives, as named by the project's rules file.
internal static partial class DocsFolder
{
    public const string Default = "docs";
    private static readonly string[] Headings = { "documentation", "документация", "docs" };

    /// The documentation folder named by the rules — the first path in backticks under a documentation heading — or the
    /// default one.
    public static string Of(string? rules)
    {
        if (rules is null) return Default;
        bool underHeading = false;
        foreach (string raw in rules.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('#'))
                underHeading = Headings.Contains(line.TrimStart('#').Trim().TrimEnd(':').ToLowerInvariant());
            else if (underHeading && line.Length > 0) // a documentation heading stays in force until the next one
            {
                Match match = PathPattern().Match(line);
                // An unsafe path does not end the search, so later lines under the heading are
                // still tried.
                if (match.Success && Safe(match.Groups[1].Value) is { } folder) return folder;
            }
        }
        return Default;
    }

    private static string? Safe(string path)
    {
        // Rejects empty, rooted, home, drive or URL paths, any ".", ".." or empty segment, and
        // anything starting with .quatavia. For example, "doc\site\" becomes "doc/site".
        string folder = path.Trim().Replace('\\', '/').TrimEnd('/');
        return folder.Length == 0 || folder.StartsWith('/') || folder.StartsWith('~') || folder.Contains(':')
            || folder.Split('/').Any(part => part is ".." or "." or "")
            || folder.StartsWith(".quatavia", StringComparison.Ordinal) ? null : folder;
    }

    /// <summary>
    /// Captures a backticked run with no whitespace inside, and only the first match on a line is
    /// tried.
    /// </summary>
    [GeneratedRegex(@"`([^`\s]+)`")]
    private static partial Regex PathPattern();

    /// Is this path inside the folder?
    public static bool Contains(string folder, string file)
        => file.StartsWith(folder.TrimEnd('/') + "/", StringComparison.Ordinal);
}

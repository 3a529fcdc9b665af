/*
 * Reads an allow list of shell commands out of a project rules text and tells whether a command is
 * on it. Parse keeps only "- " and "* " items under a heading named by Headings, and turns each
 * one into an AllowedCommand. Allows passes a command that equals an entry. It also passes a
 * command that extends an entry marked with " *", as long as the extra words hold no shell sign
 * and CommandReach does not see them leaving the project.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// The commands that the project has agreed to run without asking, written down in
/// the project rules of quatavia.md in their own list.
/// </summary>
internal sealed class CommandAllowList
{
    public static readonly CommandAllowList Empty = new(Array.Empty<AllowedCommand>());

    /// <summary>
    /// Headings are compared after lowercasing. Both Russian spellings are listed because
    /// lowercasing does not merge the two letters they differ by.
    /// </summary>
    private static readonly string[] Headings = ["allowed commands", "разрешённые команды", "разрешенные команды"];

    private CommandAllowList(IReadOnlyList<AllowedCommand> entries)
    {
        Entries = entries;
    }

    public IReadOnlyList<AllowedCommand> Entries { get; }

    /// <summary>The list of one project rules document; empty when it has none.</summary>
    public static CommandAllowList Parse(string? rules)
    {
        if (rules is null)
        {
            return Empty;
        }

        List<AllowedCommand> entries = [];
        // Any later heading of any level resets this flag, so the list ends at the next heading;
        // "## Allowed commands:" turns it on.
        var inList = false;
        foreach (var rawLine in rules.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('#'))
            {
                inList = Headings.Contains(line.TrimStart('#').Trim().TrimEnd(':').ToLowerInvariant());
                continue;
            }

            if (!inList)
            {
                continue;
            }

            // A list item is a command between reversed quotes; " *" after it allows
            // anything that comes after the written words.
            if (!line.StartsWith("- ", StringComparison.Ordinal) && !line.StartsWith("* ", StringComparison.Ordinal))
            {
                continue;
            }

            var body = line[2..].Trim();
            // Example: "- `dotnet test *`" gives Text "dotnet test" with AnyArguments. In "-
            // `dotnet test` *" the star sits outside the quotes, so the quotes stay in Text.
            if (body.Length > 1 && body[0] == '`' && body[^1] == '`')
            {
                body = body[1..^1].Trim();
            }

            var anyArguments = body.EndsWith(" *", StringComparison.Ordinal);
            if (anyArguments)
            {
                body = body[..^2].TrimEnd();
            }

            if (body.Length > 0)
            {
                entries.Add(new AllowedCommand(body, anyArguments));
            }
        }

        return new CommandAllowList(entries);
    }

    /// <summary>
    /// Whether the command is one the project has agreed to run without asking:
    /// it is a remembered command, or it starts with one followed by a space, and
    /// the part after those words has no extra commands, pipes, redirects,
    /// substitutions or line breaks and does not leave the project folder.
    /// </summary>
    public bool Allows(string command)
    {
        var line = command.Trim();
        foreach (var entry in Entries)
        {
            if (string.Equals(line, entry.Text, StringComparison.Ordinal))
            {
                return true;
            }

            // The space after the remembered words matters: entry "dotnet test" lets "dotnet test
            // --no-build" through, but not "dotnet tests".
            if (!entry.AnyArguments || !line.StartsWith(entry.Text + ' ', StringComparison.Ordinal))
            {
                continue;
            }

            var rest = line[entry.Text.Length..];
            // A rejected rest only skips this entry, and a later entry may still allow the
            // command. The remembered words themselves are not checked.
            if (rest.AsSpan().IndexOfAny(ShellSigns) >= 0 || CommandReach.LeavesProject(rest))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static readonly char[] ShellSigns = [';', '&', '|', '<', '>', '`', '$', '(', ')', '\n', '\r'];
}

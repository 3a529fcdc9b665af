/*
 * Installs the documentation role file and the commit rules into a project. Install writes the
 * role template to .quatavia/agents/docs.md only when no file is there. It then appends the section
 * supplied by ui to quatavia.md unless HasCommitsSection already finds a Commits heading. A repeat
 * call appends again only if no such heading is found.
 */
namespace RalroRa.QuataVia;

// The project's first commit: the documentation rules of the rules file (appended to quatavia.md when they are not
// there yet) and the standard documentation role under .quatavia/agents — once, keeping any version the project has.
internal static class CommitSetup
{
    /// <summary>
    /// Headings are compared after trimming hashes, spaces and trailing colons and lowercasing, so
    /// "## Commits:" matches.
    /// </summary>
    private static readonly string[] Headings = { "коммиты", "commits" };

    public static string AgentPath(string root) => Path.Combine(root, ".quatavia", "agents", AgentFile);

    /// Does the rules contain a Коммиты / Commits heading?
    public static bool HasCommitsSection(string? rules)
        => rules is not null && rules.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())
            .Any(l => l.StartsWith('#') && Headings.Contains(l.TrimStart('#').Trim().TrimEnd(':').ToLowerInvariant()));

    /// Writes the standard documentation role when the project has none, and appends the documentation rules to the
    /// rules file when they are not there yet (both at most once — a saved version is never overwritten). Returns
    /// whether it wrote the role and whether it appended the rules.
    public static (bool Agent, bool Rules) Install(string root, Ui ui)
    {
        string agent = AgentPath(root);
        bool agentWasWritten = false;
        // An existing role is kept even if it differs from the template, and the directories are
        // created first so that a fresh project can take the file.
        if (!File.Exists(agent))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(agent)!);
            File.WriteAllText(agent, AgentTemplate + "\n");
            agentWasWritten = true;
        }

        string rulesPath = Path.Combine(root, "quatavia.md");
        // A missing rules file reads as null, which has no heading, so the section is appended and
        // AppendAllText creates the file.
        string? rules = File.Exists(rulesPath) ? File.ReadAllText(rulesPath) : null;
        if (HasCommitsSection(rules)) return (agentWasWritten, false);

        // The prefix leaves one blank line before the section. It adds nothing for an empty text
        // or one already ending in a blank line, one newline after a single final newline, and two
        // otherwise.
        string prefix = string.IsNullOrEmpty(rules) ? string.Empty
            : rules.EndsWith("\n\n", StringComparison.Ordinal) ? string.Empty : (rules.EndsWith('\n') ? "\n" : "\n\n");
        File.AppendAllText(rulesPath, prefix + ui.CommitRulesSection);
        return (agentWasWritten, true);
    }

    public const string AgentFile = "docs.md";

    /// <summary>
    /// In this raw string literal, the closing quotes' indentation is removed from each line, and
    /// the part between the --- lines holds the role's name, description, tools, role and steps
    /// fields.
    /// </summary>
    public const string AgentTemplate = """
        ---
        name: docs
        description: Keeps the project documentation up to date for a commit — the changelog line and the pages of the modules the change touches; posts the commit summary to the Jira issue
        tools: list_files, read_file, write_file, atlassian.*
        role: docs
        steps: 20
        ---
        You are the documentation role of the project. You are called by the program for a commit: before it, to update the
        documentation, and after it, to post a comment to the Jira issue.

        Documentation:

        - Work only in the documentation folder named in the task. Do not change code, tests or any other file.
        - Add one line to the changelog (CHANGELOG.md in that folder; create it if there is none): the date, what changed and
          why, and the Jira issue key if the task names one. Newest lines go first.
        - Update the page of each module the change touches (modules/<module>.md in that folder); describe how it works now,
          not the history of the change. A new module gets a new page.
        - Follow the documentation rules of the project rules (quatavia.md) if they have any.
        - Keep it short and true to the change: read the changed files before you write.

        Jira comment:

        - Post the comment text given in the task to the named issue, word for word, with the comment action of the Jira
          system. Do not change the issue status, assignee or any field.

        Finish with one short line: what you wrote or posted.
        """;
}

/*
 * Serves CommitFlow's requests to git, the agents and the MCP servers. Git questions run through
 * IGit or GitFacts and come back null or empty on failure. Documentation and comment work runs the
 * role "документация" through TeamCrew.RunRoleShownAsync. A commit opens the shared GitCommitTool
 * with the required Jira key and files, asks the orchestrator chat and reads the tool's LastHash.
 * Whether a Jira comment is possible, and whether it succeeded, comes from the MCP hub's tools and
 * its call record.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// The part of the team-program loop that answers to git and the MCP servers,
/// and runs the commit team's roles — everything a commit does, and nothing of
/// a task, a review or a bugfix.
/// </summary>
internal sealed class CommitCrew(AgentRunner agents, ChatSession orchestrator, GitCommitTool commit, IGit git, McpHub? mcp, Func<ProjectContext> project, string root, WorkView view) : ICommitCrew
{
    public async Task<IReadOnlyDictionary<string, string>?> ChangedAsync(CancellationToken cancellationToken)
    {
        var named = await GitFacts.ChangedAsync(git, cancellationToken);
        // Each changed path is paired with TeamCrew.Stamp of its full path under root; comparing
        // two such maps shows which files changed in between.
        return named?.ToDictionary(path => path, path => TeamCrew.Stamp(Path.Combine(root, path)), StringComparer.Ordinal);
    }

    public async Task<string> DiffAsync(IReadOnlyList<string> files, CancellationToken cancellationToken)
    {
        // -U0 leaves out context lines, and --no-renames keeps both header paths equal for
        // CommitFlow's new-file check. "--" keeps every file read as a path, and a failed diff
        // gives an empty string.
        var diff = await git.RunAsync(new[] { "diff", "HEAD", "--no-color", "--no-ext-diff", "--no-renames", "-U0", "--" }
            .Concat(files).ToList(), cancellationToken);
        return diff.Ok ? diff.Output : string.Empty;
    }

    public async Task<string?> BranchAsync(CancellationToken cancellationToken)
    {
        // On a detached HEAD git prints "HEAD", which is answered as null.
        var current = await git.RunAsync(["rev-parse", "--abbrev-ref", "HEAD"], cancellationToken);
        var branch = current.Output.Trim();
        return current.Ok && branch.Length > 0 && branch != "HEAD" ? branch : null;
    }

    public async Task<string?> SubjectAsync(CancellationToken cancellationToken)
    {
        var log = await git.RunAsync(["log", "-1", "--format=%s"], cancellationToken);
        var subject = log.Output.Trim();
        return log.Ok && subject.Length > 0 ? subject : null;
    }

    /// <summary>The documentation role's folder, as the project rules name it.</summary>
    public string DocsFolder => RalroRa.QuataVia.DocsFolder.Of(project().Rules);

    /// <summary>One documentation-role run on the code and the developer's words, its sentences shown.</summary>
    public Task<AgentOutcome> RunDocsAsync(string task, string shown, CancellationToken cancellationToken) =>
        TeamCrew.RunRoleShownAsync(agents, view, "документация", task, shown, cancellationToken);

    /// <summary>
    /// One commit through the git-commit tool, with the code and documentation
    /// files bound into a single commit. The tool stays open for this one call;
    /// null when the tool committed nothing.
    /// </summary>
    public async Task<string?> CommitAsync(string prompt, string? jira, IReadOnlyList<string> files, CancellationToken cancellationToken)
    {
        // These are set before asking and undone in finally, so the tool is closed again even when
        // the ask throws or is cancelled.
        commit.RequiredMention = jira;
        commit.RequiredFiles = files;
        commit.Open = true;
        try
        {
            // A commit is seen only through LastHash changing during the ask; the same hash means
            // nothing was committed.
            var before = commit.LastHash;
            await orchestrator.AskAsync(prompt, cancellationToken);
            return commit.LastHash != before ? commit.LastHash : null;
        }
        finally
        {
            commit.RequiredMention = null;
            commit.RequiredFiles = null;
            commit.Open = false;
        }
    }

    /// <summary>
    /// An MCP action that writes a comment to Jira.
    /// </summary>
    internal static bool IsJiraComment(string action)
    {
        var words = McpAccess.WordsOf(action);
        // An action counts as a Jira comment only when it is classified as a write and its words
        // include both "comment" and "jira".
        return McpAccess.Classify(action) == McpActionKind.Write && words.Contains("comment") && words.Contains("jira");
    }

    /// <summary>Whether a Jira comment can be posted: no Jira comment tool, a tool the documentation role may not use, or ready.</summary>
    public JiraCommentReach JiraComment
    {
        get
        {
            // Without an MCP hub the list is empty, which gives NoJira.
            var granted = mcp?.Tools.Where(tool => IsJiraComment(tool.Action)).ToList() ?? new List<McpTool>();
            if (granted.Count == 0)
            {
                return JiraCommentReach.NoJira;
            }

            var agent = agents.RoleAgent("документация");
            var scope = new AgentScope(agent.Name, agent.Tools, 0, agent.McpTools);
            // Ready means the documentation role's scope allows at least one of the comment tools.
            return granted.Any(tool => scope.Allows(tool.Wire))
                ? JiraCommentReach.Ready
                : JiraCommentReach.NotOpenToDocs;
        }
    }

    /// <summary>One documentation-role run with the comment text; true when the Jira comment call succeeded.</summary>
    public async Task<bool> CommentAsync(string task, string shown, CancellationToken cancellationToken)
    {
        // Without an MCP hub nothing runs.
        if (mcp is null)
        {
            return false;
        }

        // The mark is taken before the run, so only calls made by this run are checked.
        var mark = mcp.CallMark;
        await TeamCrew.RunRoleShownAsync(agents, view, "документация", task, shown, cancellationToken);
        return mcp.Succeeded(mark, IsJiraComment);
    }

    /// <summary>The upstream of the current branch; null without one.</summary>
    public Task<(string Remote, string Branch)?> UpstreamAsync(CancellationToken cancellationToken) => GitFacts.UpstreamAsync(git, cancellationToken);

    /// <summary>
    /// The refspec pushes HEAD to the named branch on the remote, whatever the local branch is
    /// called.
    /// </summary>
    public Task<GitRun> PushAsync(string remote, string branch, CancellationToken cancellationToken) => git.RunAsync(["push", remote, "HEAD:refs/heads/" + branch], cancellationToken);
}

/*
 * Carries one commit from the changed files to an optional push. RunAsync lists the changes, sets
 * aside the developer-only files, finds a Jira key and hands the rest to CommitAsync. CommitAsync
 * either skips documentation for a trivial change, or runs the documentation role and works out
 * from two change snapshots which files it wrote. It then asks for one commit of code and
 * documentation and, with a key, a Jira comment, after which RunAsync offers to push. All git and
 * agent work goes through ICommitCrew. RunAsync clears Pushed, and CommitAsync clears Commit,
 * Commented and DocsFiles before any work, so these describe only the latest run.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

// The commit of a project's code: the documentation follows the code first, then
// the choice of files and the message of the commit — and, with Jira connected, a
// comment naming what was done. Every step is reported.
internal sealed partial class CommitFlow(ICommitCrew crew, ITerminal terminal, Ui ui, WorkView? view = null)
{
    /// <summary>
    /// This caps the diff characters put into the documentation task: a 50000-character diff is cut
    /// to its first 20000 with a note naming both numbers.
    /// </summary>
    internal const int DiffChars = 20000;

    private ICommitCrew Crew { get; } = crew;

    private ITerminal Terminal { get; } = terminal;

    private Ui Ui { get; } = ui;

    private WorkView? View { get; } = view;

    /// <summary>The hash of the last commit this flow made; null without one.</summary>
    public string? Commit { get; private set; }

    /// <summary>Whether the last commit went to GitHub; false when it was not asked or failed.</summary>
    public bool Pushed { get; private set; }

    /// <summary>True when the change is too small for the documentation step to run.</summary>
    public bool Trivial { get; private set; }

    /// <summary>Files the documentation step wrote; empty when it did not run.</summary>
    public IReadOnlyList<string> DocsFiles { get; private set; } = Array.Empty<string>();

    /// <summary>Whether a comment went to Jira after the last commit.</summary>
    public bool Commented { get; private set; }

    /// <summary>The main /commit flow: the documentation step, then the message, then GitHub.</summary>
    public async Task<CommitEnd> RunAsync(string words, CancellationToken cancellationToken)
    {
        // Pushed is cleared first so that every early return leaves it false.
        Pushed = false;
        var changed = await Crew.ChangedAsync(cancellationToken);
        if (changed is null)
        {
            // No git: there is nothing to commit and nobody to git-push.
            Say(Ui.CommitNotGit);
            return CommitEnd.Stopped;
        }

        // The project's own settings never go into a commit of the project's code.
        var hidden = changed.Keys.Where(IsDeveloperOnly).Order(StringComparer.Ordinal).ToList();
        // The developer sees what was left out before anything else happens.
        if (hidden.Count > 0)
        {
            Terminal.WriteLine(Ui.CommitDeveloperOnly(hidden));
        }

        // Ordinal order keeps the file lists in prompts and messages stable from run to run.
        var files = changed.Keys.Where(file => !IsDeveloperOnly(file)).Order(StringComparer.Ordinal).ToList();
        // Only developer-only files changed, so nothing is left to commit.
        if (files.Count == 0)
        {
            Say(Ui.CommitNothing);
            return CommitEnd.Nothing;
        }

        // Who the change is for is worth knowing before anything is staged or written.
        var jira = await JiraOfAsync(words, cancellationToken);

        // The developer's words are added only when they hold more than blanks.
        var context = "The developer asked to commit the changes of the project (/commit)."
                      + (words.Trim().Length > 0 ? "\n\nThe developer's words:\n" + words.Trim() : string.Empty);
        // The trimmed words also become the documentation role's "about" text; empty words make
        // the run show Ui.CommitDocsShown instead.
        var hash = await CommitAsync(files, jira, context, words.Trim(), cancellationToken);
        // CommitAsync has already said why it stopped.
        if (hash is null)
        {
            return CommitEnd.Stopped;
        }

        // GitHub last: pushing answers for everything the commit holds.
        var upstream = await Crew.UpstreamAsync(cancellationToken);
        // Without an upstream the commit stays local, and no question is asked.
        if (upstream is null)
        {
            Say(Ui.TeamNoUpstream);
            return CommitEnd.Committed;
        }

        Terminal.Write(Ui.TeamPushQuestion(upstream.Value.Remote + "/" + upstream.Value.Branch));
        // Any answer that Ui.IsYes does not accept leaves the commit local.
        if (!Ui.IsYes(Terminal.ReadLine()))
        {
            Say(Ui.TeamNotPushed);
            return CommitEnd.Committed;
        }

        var push = await Crew.PushAsync(upstream.Value.Remote, upstream.Value.Branch, cancellationToken);
        Pushed = push.Ok;
        Say(push.Ok ? Ui.TeamPushed(upstream.Value.Remote + "/" + upstream.Value.Branch) : Ui.TeamPushFailed(push.ExitCode));
        if (!push.Ok)
        {
            // On failure only the last five lines of git's output are shown, indented.
            foreach (var row in ProjectFileTools.LinesOf(push.Output).TakeLast(5))
            {
                Terminal.WriteLine("    " + row);
            }
        }

        return CommitEnd.Committed;
    }

    /// <summary>
    /// The commit of a team's code: the documentation step first, with all code files
    /// and the developer's words; then the git-commit tool, with the code and the
    /// documentation in one commit; then, with Jira connected, a comment to it.
    /// Every step is shown before it runs. Null when the commit did not go through.
    /// </summary>
    public async Task<string?> CommitAsync(IReadOnlyList<string> files, string? jira, string context, string about, CancellationToken cancellationToken)
    {
        // These are cleared before any work, so a null return never leaves the previous commit's
        // hash, comment flag or documentation list behind.
        Commit = null;
        Commented = false;
        DocsFiles = Array.Empty<string>();
        var diff = await Crew.DiffAsync(files, cancellationToken);
        // A file counts as new when its own "diff --git" header is missing; DiffAsync turns
        // renames off, so both paths in a header are the same. When the diff comes back empty,
        // every file lands here.
        var untracked = files.Where(file => !diff.Contains("diff --git a/" + file + " b/" + file, StringComparison.Ordinal)).ToList();
        // TrivialChange.Judge gets the diff and whether any file was missing from it.
        Trivial = TrivialChange.Judge(diff, untracked.Count > 0);
        // This is a copy, so the documentation files added below never reach the caller's list.
        var all = files.ToList();
        if (Trivial)
        {
            // A small change: documentation is not run and no extra file is looked for.
            Say(Ui.CommitTrivial);
        }
        else
        {
            // The documentation step: the documentation role updates the project
            // documentation first — after it finishes, the program commits the code
            // and the documentation files it wrote in ONE commit.
            Terminal.WriteLine(Ui.CommitStage(Ui.CommitStepDocs));
            // This snapshot of paths and stamps is taken before the role runs. A file that was
            // already changed counts as written only if its stamp moves.
            var before = await Crew.ChangedAsync(cancellationToken);
            var docs = await Crew.RunDocsAsync(DocsTask(Crew.DocsFolder, files, untracked, diff, jira, about),
                about.Length > 0 ? about : Ui.CommitDocsShown, cancellationToken);
            // Any end other than Answered stops the flow before anything is committed.
            if (docs.Outcome != TurnOutcome.Answered)
            {
                Say(Ui.CommitDocsStopped(docs.Outcome));
                return null;
            }

            var after = await Crew.ChangedAsync(cancellationToken);
            // Example: before {a.cs:1} and after {a.cs:1, docs/x.md:2} give ["docs/x.md"].
            var written = Since(before, after);
            // DocsFolder.Contains decides what lies inside the folder the role was told to keep
            // to; a developer-only file is left out below rather than counted here.
            var outside = written.Where(file => !DocsFolder.Contains(Crew.DocsFolder, file) && !IsDeveloperOnly(file)).ToList();
            if (outside.Count > 0)
            {
                // The role works only there; anything it wrote outside stops the
                // commit, and the list goes over — nothing was committed yet.
                Say(Ui.CommitDocsOutside(Crew.DocsFolder, outside));
                return null;
            }

            // quatavia.md belongs only to the developer: it never goes into a commit of
            // the project's code, even when this session changed it.
            DocsFiles = written.Where(file => DocsFolder.Contains(Crew.DocsFolder, file)).Where(file => !IsDeveloperOnly(file)).ToList();
            // A documentation file that is already among the code files is not listed twice.
            all.AddRange(DocsFiles.Where(file => !all.Contains(file)));
            Terminal.WriteLine(DocsFiles.Count > 0 ? Ui.CommitDocsDone(DocsFiles) : Ui.CommitDocsNone);
            // The view learns of the documentation files too.
            View?.AddFiles(DocsFiles);
        }

        // The commit tool: one commit for the code files and the files the
        // documentation role wrote, with a message following the project rules.
        Terminal.WriteLine(Ui.CommitStage(Ui.TeamStepCommit));
        // The prompt marks each documentation file, and Crew.CommitAsync binds the same file list
        // and Jira key to the commit tool.
        var hash = await Crew.CommitAsync(CommitPrompt(context, all, DocsFiles, jira), jira, all, cancellationToken);
        if (hash is null)
        {
            Say(Ui.TeamNoCommit);
            return null;
        }

        Commit = hash;
        Terminal.WriteLine(Ui.TeamCommitLine(hash));
        if (jira is not null)
        {
            // The count covers code and documentation files together.
            await CommentAsync(jira, hash, all.Count, cancellationToken);
        }

        return hash;
    }

    /// <summary>
    /// After a commit that carries a Jira issue: a comment to it naming the commit.
    /// </summary>
    private async Task CommentAsync(string jira, string hash, int count, CancellationToken cancellationToken)
    {
        // No MCP tool is classified as a Jira comment, so there is nothing to call.
        if (Crew.JiraComment == JiraCommentReach.NoJira)
        {
            // The issue is named, but no tool can comment on it: a comment to a Jira
            // issue needs the Jira system's comment action.
            Say(Ui.CommitJiraNotConnected(jira));
            return;
        }

        if (Crew.JiraComment == JiraCommentReach.NotOpenToDocs)
        {
            // The documentation role may not use the comment action.
            Say(Ui.CommitJiraNotOpen(jira));
            return;
        }

        Terminal.WriteLine(Ui.CommitStage(Ui.CommitStepJira(jira)));
        // This is the subject of the newest commit, the one just made; it can be null.
        var subject = await Crew.SubjectAsync(cancellationToken);
        var text = Ui.CommitJiraComment(hash, subject, count, DocsFiles, Trivial);
        // Commented is set from the crew's check of the comment call, not from the role's own
        // answer.
        Commented = await Crew.CommentAsync(CommentTask(jira, text), jira, cancellationToken);
        Say(Commented ? Ui.CommitJiraPosted(jira) : Ui.CommitJiraNotPosted(jira));
    }

    /// <summary>
    /// Shows a commit step's own message and reports it in the periphery too,
    /// so a queued working step names every step it went through.
    /// </summary>
    private void Say(string line)
    {
        Terminal.WriteLine(line);
        // The view is optional; without it the line goes only to the terminal.
        View?.Note(line);
    }

    /// <summary>
    /// The Jira issue for this commit: the key named in the developer's words,
    /// then the key of the branch name, then the question itself.
    /// Null without a key — Jira then gets no comment.
    /// </summary>
    private async Task<string?> JiraOfAsync(string words, CancellationToken cancellationToken)
    {
        // A key in the developer's words wins over the branch and the question.
        var named = TeamCycle.JiraKey(words);
        if (named is not null)
        {
            Terminal.WriteLine(Ui.CommitJira(named, Ui.CommitJiraFromWords));
            return named;
        }

        // No branch (a detached HEAD): the branch step is skipped.
        var branch = await Crew.BranchAsync(cancellationToken);
        // BranchAsync answers null on a detached HEAD, and then the question is asked.
        var fromBranch = branch is null ? null : BranchKey(branch);
        if (fromBranch is not null)
        {
            // fromBranch is non-null only when branch was non-null.
            Terminal.WriteLine(Ui.CommitJira(fromBranch, Ui.CommitJiraFromBranch(branch!)));
            return fromBranch;
        }

        Terminal.Write(Ui.CommitJiraQuestion);
        // A missing line reads as empty, which means no key.
        var typed = Terminal.ReadLine()?.Trim() ?? string.Empty;
        if (typed.Length == 0)
        {
            Terminal.WriteLine(Ui.CommitJiraNone);
            return null;
        }

        // Only a whole key typed on its own is taken.
        var own = TeamCycle.JiraKey(typed.ToUpperInvariant());
        if (own is not null && own.Length == typed.Length)
        {
            return own;
        }

        Terminal.WriteLine(Ui.CommitJiraNotAKey(typed));
        return null;
    }

    /// <summary>
    /// The Jira key in a branch name, at its start or after a slash or an underscore:
    /// 'feature/ABC-123_short_name'. The first key found wins; null without a key.
    /// </summary>
    internal static string? BranchKey(string branch)
    {
        // Example: "feature/abc-123_short" matches after the slash and gives "ABC-123".
        // "bugfix-ABC-12" gives null, because a hyphen may not come before the key.
        var hit = BranchPattern().Match(branch);
        return hit is not { Success: true } ? null : hit.Groups[1].Value.ToUpperInvariant();
    }

    // A Jira key in a branch name.
    [GeneratedRegex(@"(?:^|[/_])([A-Za-z][A-Za-z0-9]{1,9}-\d{1,6})(?=$|[-_/.])")]
    private static partial Regex BranchPattern();

    /// <summary>
    /// The files only for the developer — quatavia.md and anything under .quatavia/.
    /// They are never committed and never go into a commit message.
    /// </summary>
    internal static bool IsDeveloperOnly(string path) =>
        path == "quatavia.md" || path.StartsWith(".quatavia/", StringComparison.Ordinal);

    // The files a step's writer changed: after minus before, one git status each.
    private static IReadOnlyList<string> Since(IReadOnlyDictionary<string, string>? before, IReadOnlyDictionary<string, string>? after)
    {
        // With no snapshot after the run, no file is counted as written.
        if (after is null)
        {
            return new List<string>();
        }

        // A path counts when it is new or its stamp changed. With no earlier snapshot every path
        // counts, and paths that dropped out of the later snapshot are not listed.
        return after.Where(file => before is null || !before.TryGetValue(file.Key, out var mark) || mark != file.Value)
            .Select(file => file.Key).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>The task of the documentation writer: the folder, the files of the commit in full, the diff.</summary>
    internal static string DocsTask(string folder, IReadOnlyList<string> files, IReadOnlyList<string> untracked, string diff, string? jira, string about)
    {
        var builder = new StringBuilder();
        builder.Append("You are the documentation role. The program is about to commit the changes below. Update the project documentation for them NOW: ");
        builder.Append("after you finish, the program commits the code and your documentation together, in one commit.\n\n");
        builder.Append($"Documentation folder: {folder}/ — change files only inside it. Do not change any other file.\n");
        // "none" is written when no key was found.
        builder.Append("Jira issue: ").Append(jira ?? "none").Append('\n');
        if (about.Length > 0)
        {
            builder.Append("\nWhat the change is about (the developer's words or the task):\n").Append(about).Append('\n');
        }

        builder.Append("\nChanged files:\n").Append(string.Join("\n", files.Select(file => "- " + file))).Append('\n');
        if (untracked.Count > 0)
        {
            // New files are listed apart because their content is not in the diff.
            builder.Append("\nNew files (not in the diff — read them if needed):\n").Append(string.Join("\n", untracked.Select(file => "- " + file))).Append('\n');
        }

        if (diff.Length > 0)
        {
            // The note tells the role how much of the diff it did not see.
            var shown = diff.Length > DiffChars ? diff[..DiffChars] + $"\n[The diff was cut off: {DiffChars} of {diff.Length} characters are shown.]" : diff;
            builder.Append("\nThe changes (git diff against the last commit):\n```diff\n").Append(shown.TrimEnd()).Append("\n```\n");
        }

        builder.Append("\nFinish with one short line: what you wrote.");
        return builder.ToString();
    }

    /// <summary>The message-step task: code and documentation files in one commit, project-rules style.</summary>
    internal static string CommitPrompt(string context, IReadOnlyList<string> files, IReadOnlyList<string> docs, string? jira)
    {
        var listed = string.Join("\n", files.Select(file => "- " + file + (docs.Contains(file) ? " (documentation)" : string.Empty)));
        // The Jira clause appears only when a key was found.
        return context
               + "\n\nThe files of this commit — ALL of them go into ONE commit, the code and its documentation together:\n"
               + listed
               + "\n\nCall the git_commit tool once with exactly these files and a commit message that follows the commit rules of the project rules (quatavia.md) if they have any"
               + (jira is null ? string.Empty : ", and names the Jira issue " + jira)
               + ". You may read the changed files to write the message. Do not push. Then answer with one short line.";
    }

    /// <summary>The comment step's task: the exact text, changing nothing else in Jira.</summary>
    internal static string CommentTask(string jira, string text) =>
        $"Post a comment to the Jira issue {jira} with the comment action of the Jira system. The comment text, word for word:\n---\n{text}\n---\n"
        + "Do not change the issue status, assignee or any other field, and do not change files. Finish with one short line.";
}

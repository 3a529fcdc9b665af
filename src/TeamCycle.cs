/*
 * Runs a task through repeated rounds, records each round, and commits and optionally pushes once
 * the check and the review pass. RunAsync snapshots the changed project files, then runs the work
 * roles (or only the fix role after round one), the check command and, after a green check, the
 * reviewing role. A red check, a rejecting review or a red CI build becomes findings text, which
 * the next round's fix prompt carries. AddRoundAsync closes each round by comparing a fresh
 * snapshot with the one taken when the round began, and Finish fixes End and Files before
 * reporting to the terminal and the optional view.
 */
namespace RalroRa.QuataVia;

/// <summary>How a team cycle ended.</summary>
internal enum TeamEnd
{
    /// <summary>The check and the review are green.</summary>
    Converged,
    /// <summary>The rounds ran out before the check and the review converged.</summary>
    RoundsSpent,
    /// <summary>A role stopped, the owner declined a step, or the work was cancelled — the round
    /// that was running when it ended still counts.</summary>
    Stopped,
}

/// <summary>One round of work, read back from the project folder.</summary>
internal sealed record TeamRound
{
    /// <summary>
    /// Build is left null here and is filled in later with a `with` copy once the CI build of the
    /// round's push has been waited for.
    /// </summary>
    public TeamRound(int number, IReadOnlyList<string> roles, bool fix, CheckRun? check, ReviewVerdict? review, IReadOnlyList<string> files, BuildWait? build = null)
    {
        Number = number;
        Roles = roles;
        Fix = fix;
        Check = check;
        Review = review;
        Files = files;
        Build = build;
    }

    public int Number { get; }
    public IReadOnlyList<string> Roles { get; }
    /// <summary>
    /// True for every round after the first, where only the flow's fix role runs.
    /// </summary>
    public bool Fix { get; }
    /// <summary>The round's check — null if the work stopped before the check.</summary>
    public CheckRun? Check { get; }
    /// <summary>The review's verdict — null when the flow has no reviewing role, the check failed
    /// or the review stopped.</summary>
    public ReviewVerdict? Review { get; }
    /// <summary>The project files that changed since the cycle or its previous round.</summary>
    public IReadOnlyList<string> Files { get; }
    /// <summary>How the CI build of the round's push ended — null when the cycle did not push it.</summary>
    public BuildWait? Build { get; init; }
}

/// <summary>
/// The QuataVia team cycle: a flow of development stages, a check command
/// and, after a green check, a reviewing stage that rejects with reasons; the cycle repeats
/// until the check and the review both succeed. Judging is by exit codes only, the roles
/// each run with their own memory and without removal or exchange, and a pause always ends
/// the cycle with the changes in the files — never automatically continued.
/// </summary>
internal sealed partial class TeamCycle
{
    private readonly ITeamCrew _crew;
    private readonly ITerminal _terminal;
    private readonly Ui _ui;
    private readonly WorkView? _view;

    /// <summary>How many characters of the check output a rejection carries.</summary>
    internal const int CheckOutputChars = 6000;

    /// <summary>
    /// Rounds are appended in order, and only the last entry is ever replaced, when its Build
    /// result arrives.
    /// </summary>
    private readonly List<TeamRound> _rounds;

    public TeamCycle(ITeamCrew crew, ITerminal terminal, Ui ui, WorkView? view = null)
    {
        _crew = crew;
        _terminal = terminal;
        _ui = ui;
        _view = view;
        _rounds = [];
        // End starts as Stopped, so a cycle that is read before RunAsync returns reports as
        // stopped.
        End = TeamEnd.Stopped;
        Files = [];
    }

    /// <summary>The rounds that ran, in order.</summary>
    public IReadOnlyList<TeamRound> Rounds => _rounds;

    /// <summary>How the cycle ended.</summary>
    public TeamEnd End { get; private set; }

    /// <summary>The commit the cycle made after a green check and review — null when none was made
    /// or accepted (the owner declined the offer, no changes were pending, or Git refused).</summary>
    public string? Commit { get; private set; }

    /// <summary>True when the owner agreed to a push and it reached the upstream branch.</summary>
    public bool Pushed { get; private set; }

    /// <summary>The outcome of the role that stopped the cycle — null when no role stopped it.</summary>
    public TurnOutcome? StoppedBy { get; private set; }

    /// <summary>The project files the cycle changed, since it started.</summary>
    public IReadOnlyList<string> Files { get; private set; }

    /// <summary>Runs the cycle for a task and returns how it ended.</summary>
    public async Task<TeamEnd> RunAsync(TeamTask task, CancellationToken ct)
    {
        var flow = task.Flow;
        var check = flow.Check;
        // Only the first ticket key in the task text is used, and it is handed to the commit.
        var jira = JiraKey(task.Text);
        // This baseline is kept for the whole cycle: the review lists changes since it, and Own
        // uses it to exclude files that were already dirty.
        var start = await _crew.ChangedAsync(ct);
        // Stays null in round one; every `continue` below sets it, so each fix round receives text
        // describing what failed.
        string? findings = null;
        try
        {
            for (var number = 1; number <= flow.MaxRounds; number++)
            {
                var fix = number > 1;
                var before = await _crew.ChangedAsync(ct);
                // Round one runs every work step in order; later rounds run the single fix role in
                // their place.
                var roles = fix ? [flow.Fix] : flow.Steps;
                foreach (var role in roles)
                {
                    Stage(number, flow, role, fix ? _ui.TeamStepFix : _ui.TeamStepWork(role));
                    var text = fix ? FixTask(task, number, findings) : RoleTask(task, role);
                    var outcome = await _crew.RunRoleAsync(role, text, task.Text, ct);
                    // A role that ends in anything but Answered stops the cycle at once, and the
                    // partial round is still recorded with no check or review.
                    if (outcome.Outcome != TurnOutcome.Answered)
                    {
                        StoppedBy = outcome.Outcome;
                        await AddRoundAsync(number, roles, fix, null, null, before, ct);
                        return Finish(TeamEnd.Stopped, flow, _ui.TeamRoleStopped(role, outcome.Outcome));
                    }
                }

                Stage(number, flow, null, _ui.TeamStepCheck(check));
                var run = await _crew.CheckAsync(check, ct);
                // A declined check ends the cycle, which is different from a red check, where the
                // loop goes on to a fix round.
                if (run.Declined)
                {
                    await AddRoundAsync(number, roles, fix, run, null, before, ct);
                    return Finish(TeamEnd.Stopped, flow, _ui.TeamCheckDeclined(check));
                }
                if (!run.Green)
                {
                    await AddRoundAsync(number, roles, fix, run, null, before, ct);
                    // The check output becomes the next fix prompt; when this was the last round,
                    // the loop ends and Finish reports RoundsSpent.
                    findings = CheckFindings(check, run);
                    continue;
                }

                ReviewVerdict? verdict = null;
                var reviewer = flow.Review;
                if (reviewer is not null)
                {
                    Stage(number, flow, reviewer, _ui.TeamStepReview);
                    // The reviewer sees the changes made since the cycle began, not just those of
                    // this round, so earlier rounds' work is reviewed as well.
                    var changed = Since(start, await _crew.ChangedAsync(ct));
                    var outcome = await _crew.RunRoleAsync(reviewer, ReviewTask(task, check, changed), task.Text, ct);
                    if (outcome.Outcome != TurnOutcome.Answered)
                    {
                        StoppedBy = outcome.Outcome;
                        await AddRoundAsync(number, roles, fix, run, null, before, ct);
                        return Finish(TeamEnd.Stopped, flow, _ui.TeamRoleStopped(reviewer, outcome.Outcome));
                    }
                    // The verdict is parsed from the reviewer's answer text; ReviewTask tells the
                    // reviewer to put APPROVE or CHANGES on the first line.
                    verdict = ReviewVerdict.Parse(outcome.Result);
                    if (!verdict.Approved)
                    {
                        _terminal.WriteLine(_ui.TeamReviewChanges(verdict.Changes.Count, verdict.WellFormed));
                        // At most 20 requested changes are shown, each cut to one line of 200
                        // characters; ReviewFindings passes the full list to the next round.
                        foreach (var change in verdict.Changes.Take(20))
                            _terminal.WriteLine("    - " + Ui.OneLine(change, 200));
                        await AddRoundAsync(number, roles, fix, run, verdict, before, ct);
                        findings = ReviewFindings(verdict);
                        continue;
                    }
                }

                // This point is reached only with a green check and either an approving review or
                // no reviewing role in the flow.
                await AddRoundAsync(number, roles, fix, run, verdict, before, ct);
                End = TeamEnd.Converged;
                _terminal.WriteLine(_terminal.Style.Paint("32", _ui.TeamConverged(number, flow.Review is not null)));
                // The result is non-null only when a pushed commit's CI build came back red.
                var build = await CommitAndAskPushAsync(task, start, jira, ct);
                // When no red build came back but an earlier round's red build is still open (this
                // round made no commit, found no upstream, was not pushed, or the push failed),
                // the cycle stops and reports that build.
                if (build is null && _openRed is { } red)
                {
                    End = TeamEnd.Stopped;
                    return Finish(TeamEnd.Stopped, flow, _ui.TeamBuildStillRed(red));
                }
                // A red build sends the work back into a fix round with the build findings; End is
                // set to Stopped in case the loop ends on the round limit, and Finish then
                // overwrites it.
                if (build is not null)
                {
                    End = TeamEnd.Stopped;
                    findings = BuildFindings(build);
                    verdict = null;
                    continue;
                }
                return Finish(TeamEnd.Converged, flow, null);
            }
            // Reached only when every round ended with a red check, a rejecting review or a red
            // build.
            return Finish(TeamEnd.RoundsSpent, flow, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation skips Finish, so Files is not updated here; the view still receives the
            // round lines and the files of the recorded rounds before the exception is rethrown.
            End = TeamEnd.Stopped;
            StoppedBy = TurnOutcome.Cancelled;
            _view?.TeamRounds(RoundLines(flow), _rounds.SelectMany(r => r.Files).Distinct(StringComparer.Ordinal).ToList());
            throw;
        }
    }

    /// <summary>Says which stage of which round is running now.</summary>
    private void Stage(int number, TeamFlow flow, string? role, string step)
    {
        // When a view is present it takes the stage line, and the terminal gets nothing.
        if (_view is not null)
            _view.TeamStage(number, flow.MaxRounds, role, step);
        else
            _terminal.WriteLine(_ui.TeamStageLine(number, flow.MaxRounds, role, step));
    }

    /// <summary>Closes a round with what it left in the project folder.</summary>
    private async Task AddRoundAsync(
        int number,
        IReadOnlyList<string> roles,
        bool fix,
        CheckRun? check,
        ReviewVerdict? review,
        IReadOnlyDictionary<string, string>? before,
        CancellationToken ct)
    {
        // The new snapshot is compared with the one taken at the round's start, so Files holds
        // only what this round changed.
        var after = await _crew.ChangedAsync(ct);
        _rounds.Add(new TeamRound(number, roles, fix, check, review, Since(before, after)));
    }

    /// <summary>The files that are new since a snapshot or whose content changed.</summary>
    private static IReadOnlyList<string> Since(IReadOnlyDictionary<string, string>? before, IReadOnlyDictionary<string, string>? after)
    {
        // With no snapshot there is nothing to report; a null before means every file in after
        // counts as changed.
        if (after is null) return [];
        // A file is listed when it is absent from before or its value differs. For example, before
        // {a:1, b:2} and after {a:1, b:3, c:4} gives [b, c]. A file that is in before but missing
        // from after is not listed.
        return after
            .Where(f => before is null || !before.TryGetValue(f.Key, out var s) || s != f.Value)
            .Select(f => f.Key)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The files the cycle changed and that it owns: not already dirty when the cycle
    /// started (that work belongs to its owner) and not a developer-only document — the set the
    /// cycle offers to commit and push.</summary>
    private static IReadOnlyList<string> Own(IReadOnlyDictionary<string, string>? start, IReadOnlyDictionary<string, string>? now)
    {
        // Membership in start is enough to exclude a file, even when its content changed during
        // the cycle. For example, start {x} and now {x, y} offers only y, provided y is not
        // developer-only.
        if (now is null) return [];
        return now.Keys
            .Where(f => start?.ContainsKey(f) != true && !CommitFlow.IsDeveloperOnly(f))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Fixes the final file set on the returned cycle and closes it.</summary>
    private TeamEnd Finish(TeamEnd end, TeamFlow flow, string? stopReason)
    {
        End = end;
        // The cycle's file list is the distinct, ordinally sorted union of all round file lists.
        Files = _rounds.SelectMany(r => r.Files).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // Only when the rounds run out are the leftover open gates listed; other ends print just
        // their stop reason, if there is one.
        if (end == TeamEnd.RoundsSpent)
        {
            _terminal.WriteLine(_terminal.Style.Refusal(_ui.TeamNotConverged(flow.MaxRounds)));
            foreach (var line in Leftovers())
                _terminal.WriteLine(line);
            _view?.Note(_ui.TeamNotConverged(flow.MaxRounds));
        }
        else if (stopReason is not null)
        {
            _terminal.WriteLine(_terminal.Style.Refusal(stopReason));
            _view?.Note(stopReason);
        }
        _view?.TeamRounds(RoundLines(flow), Files);
        return end;
    }

    /// <summary>What is still open when the rounds run out — so the owner sees where the check
    /// and the review stand instead of only that the cycle did not converge.</summary>
    private IEnumerable<string> Leftovers()
    {
        // Only the last round is examined, since its state is what remains open.
        var last = _rounds.LastOrDefault();
        if (last is null) yield break;
        if (last.Check is { Green: false } check)
            yield return _ui.TeamLeftCheck(check.ExitCode);
        if (last.Review is { Approved: false } review)
            yield return _ui.TeamLeftReview(review.Changes.Count, review.WellFormed);
        // A red build can appear here when the final round was the one whose push built red.
        if (last.Build is { End: BuildEnd.Red } build)
            yield return _ui.TeamLeftBuild(build);
    }

    /// <summary>Commits the cycle's own changes after a green check and review, asks the owner for
    /// push permission and pushes the commits with the project's own credentials when agreed — the
    /// one route to a remote branch from inside QuataVia, and only after the commit gates passed.
    /// When the push reaches the remote, the CI build of the pushed commit is waited for: a red run
    /// is returned as a build finding so the program can send the work back.</summary>
    private async Task<BuildWait?> CommitAndAskPushAsync(TeamTask task, IReadOnlyDictionary<string, string>? start, string? jira, CancellationToken ct)
    {
        // Pushed is reset on every attempt, so it describes only the latest commit.
        Pushed = false;
        // The stage is reported under the number of the round just recorded, with the literal
        // orchestrating role name.
        Stage(_rounds.Count, task.Flow, "оркестратор", _ui.TeamStepCommit);
        // Only files that were clean at the start and are not developer-only are committed.
        var files = Own(start, await _crew.ChangedAsync(ct));
        if (files.Count == 0)
        {
            _terminal.WriteLine(_ui.TeamNothingToCommit);
            _view?.Note(_ui.TeamNothingToCommit);
            return null;
        }
        var commit = await _crew.CommitAsync(files, jira, CommitContext(task), task.Text, ct);
        // Commit keeps its earlier value when this commit returns null.
        if (commit is not null)
            Commit = commit;
        else
            return null;
        // Without an upstream branch there is nowhere to push, so the owner is not asked.
        var upstream = await _crew.UpstreamAsync(ct);
        if (upstream is null)
        {
            _terminal.WriteLine(_ui.TeamNoUpstream);
            _view?.Note(_ui.TeamNoUpstream);
            return null;
        }
        _terminal.Write(_ui.TeamPushQuestion(upstream.Value.Remote + "/" + upstream.Value.Branch));
        // Any answer that IsYes rejects, including an empty line, counts as declining the push.
        if (!Ui.IsYes(_terminal.ReadLine()))
        {
            _terminal.WriteLine(_ui.TeamNotPushed);
            _view?.Note(_ui.TeamNotPushed);
            return null;
        }
        var run = await _crew.PushAsync(upstream.Value.Remote, upstream.Value.Branch, ct);
        Pushed = run.Ok;
        // A successful push clears any red build that is still open, because a new build is now
        // the one that counts.
        if (run.Ok)
            _openRed = null;
        var line = run.Ok ? _ui.TeamPushed(upstream.Value.Remote + "/" + upstream.Value.Branch) : _ui.TeamPushFailed(run.ExitCode);
        _terminal.WriteLine(line);
        if (!run.Ok)
        {
            // On failure, the last five output lines are shown under the failure line.
            foreach (var detail in ProjectFileTools.LinesOf(run.Output).TakeLast(5))
                _terminal.WriteLine("    " + detail);
            _view?.Note(line);
            return null;
        }
        // A wait time of zero or less skips the build wait, and the push counts as done.
        if (task.Flow.BuildWaitMinutes <= 0) return null;
        Stage(_rounds.Count, task.Flow, null, _ui.TeamStepBuild);
        // Commit is set by this point, because a null commit returned earlier.
        var build = await _crew.WaitForBuildAsync(Commit!, task.Flow.BuildWaitMinutes, ct);
        var last = _rounds.Count - 1;
        // The build result is attached to the round that was just recorded, so Leftovers and the
        // report can show it.
        _rounds[last] = _rounds[last] with { Build = build };
        // A red build is remembered in _openRed and returned, which turns it into findings for
        // another round.
        if (build.End == BuildEnd.Red) { _openRed = build; return build; }
        // Builds that end neither green nor red are noted in the view and do not send the work
        // back.
        if (build.End != BuildEnd.Green) _view?.Note(build.Line(_ui));
        return null;
    }

    /// <summary>The red build still standing when the cycle ended, with the run's own address.</summary>
    private BuildWait? _openRed;

    /// <summary>The rounds block of the report: a heading, one line per round and how the cycle
    /// ended.</summary>
    internal IReadOnlyList<string> RoundLines(TeamFlow flow)
    {
        // The heading is always present; with no rounds, a single line saying so follows it.
        var lines = new List<string> { _ui.ReportRounds };
        if (_rounds.Count == 0)
        {
            lines.Add(_ui.ReportNoRounds);
            return lines;
        }
        foreach (var round in _rounds)
            lines.Add(_ui.ReportRound(round, flow.Check));
        // Stopped falls to the default branch, along with any other value.
        lines.Add(End switch
        {
            TeamEnd.Converged => _ui.ReportRoundsConverged(_rounds.Count, Commit, Pushed),
            TeamEnd.RoundsSpent => _ui.TeamNotConverged(flow.MaxRounds),
            _ => _ui.ReportRoundsStopped,
        });
        return lines;
    }

    /// <summary>The flow's owner instructions as one block for a role prompt, or empty when none.</summary>
    private static string Instructions(TeamTask task)
    {
        var text = task.Flow.Instructions;
        // The owner's text is appended under a line naming the flow file it came from.
        return text is null ? string.Empty : "\n\nThe owner's instructions for this team cycle (" + task.Flow.File + "):\n" + text;
    }

    /// <summary>The prompt of a development step of the given role.</summary>
    internal static string RoleTask(TeamTask task, string role)
    {
        var check = task.Flow.Check;
        var text = new System.Text.StringBuilder();
        text.Append($"You are the \"{role}\" role of an QuataVia team cycle. The program runs the cycle: after the work steps it runs the check command `{check}` and judges ONLY by its exit code, then a review follows.\n\n");
        text.Append("The owner's task:\n").Append(task.Text).Append("\n\n");
        // The literal role name selects the test-writing prompt; every other role is told to
        // implement the task.
        text.Append(role == "тесты"
            ? "The development role has implemented the task. Write or update automated tests that cover it, so that `" + check + "` checks the change. Change product code only if a test cannot be written otherwise."
            : "Implement the task in the project files.");
        text.Append(" Finish with a short summary of what you changed.");
        text.Append(Instructions(task));
        return text.ToString();
    }

    /// <summary>The prompt of a fix step after a round that did not converge, with what failed.</summary>
    internal static string FixTask(TeamTask task, int round, string? findings)
    {
        var check = task.Flow.Check;
        // A fix round's prompt carries the findings of the previous round in place of the
        // role-specific instruction.
        return $"You are the \"{task.Flow.Fix}\" role of an QuataVia team cycle, round {round} of {task.Flow.MaxRounds}: fixing. The program runs the check command `{check}` after you and judges ONLY by its exit code, then a review follows.\n\n" +
            $"The owner's task:\n{task.Text}\n\nWhat must be fixed now:\n{findings}\n\nFix it in the project files. Finish with a short summary of what you changed." + Instructions(task);
    }

    /// <summary>The prompt of the reviewing step after a green check, with the round's changes.</summary>
    internal static string ReviewTask(TeamTask task, string check, IReadOnlyList<string> changed)
    {
        // The reviewer is told the check exited 0, which holds because this prompt is built only
        // after a green check.
        return $"You are the \"{task.Flow.Review}\" role of an QuataVia team cycle. The check command `{check}` has just exited with code 0.\n\n" +
            $"The owner's task:\n{task.Text}\n\n" +
            (changed.Count > 0 ? "Files changed for the task:\n" + string.Join("\n", changed.Select(f => "- " + f)) + "\n\n" : string.Empty) +
            "Read the changed files and review the change against the task. Your answer is read by the program: the FIRST LINE must be exactly APPROVE or exactly CHANGES, nothing else on it. After CHANGES, list each required change on its own line starting with \"- \". Any other first line counts as changes requested." +
            Instructions(task);
    }

    /// <summary>The text the committer model reads to write the cycle's message — what the cycle did
    /// and how its gates ended, alongside the owner's task.</summary>
    internal static string CommitContext(TeamTask task)
        => "The QuataVia team cycle for this task converged: the check `" + task.Flow.Check + "` exits with code 0"
        + (task.Flow.Review is null ? "." : " and the review answered APPROVE.")
        + "\n\nThe task:\n" + task.Text;

    /// <summary>What a red check tells the next round, with the tail of its output.</summary>
    private static string CheckFindings(string check, CheckRun run)
    {
        // Long output keeps its end. For example, 10000 characters become "…" followed by the last
        // 6000.
        var output = run.Output.Length > CheckOutputChars ? "…" + run.Output[^CheckOutputChars..] : run.Output;
        // A null exit code means the check never finished, so the wording says it did not finish
        // instead of giving a code.
        if (run.ExitCode is not { } code)
            return "The check `" + check + "` did not finish (it could not start or ran out of time). Its output:\n" + output;
        return $"The check `{check}` failed with exit code {code}. Its output (the end):\n{output}";
    }

    /// <summary>What a red CI build tells the next round: the committed work is green on the local
    /// project but its build against the real repository failed.</summary>
    internal static string BuildFindings(BuildWait build)
        => "The changes were committed and pushed, and the CI build " + build.Run + " is red. The local check "
        + "was green, so look for what differs on the build server. " + BuildWaiter.ModelText(build);

    /// <summary>What a change request tells the next round.</summary>
    private static string ReviewFindings(ReviewVerdict verdict)
    {
        // For a malformed answer, the changes are passed on as they stand, without the "- " prefix
        // added below.
        if (!verdict.WellFormed)
            return "The review did not answer in the required form; treat its whole answer as requested changes:\n" + string.Join("\n", verdict.Changes);
        // An approval-less well-formed answer with no listed changes still gets a line, so the fix
        // prompt is never blank here.
        return "The review requested changes:\n" + (verdict.Changes.Count == 0 ? "(the review listed none — look again at the task)" : string.Join("\n", verdict.Changes.Select(c => "- " + c)));
    }

    /// <summary>The project's ticket key in a task text, or null: an upper-case project name
    /// and a number joined by a dash — ABC-1234.</summary>
    internal static string? JiraKey(string text)
    {
        // Only the first match is returned. For example, "Fix ABC-1234 and XY-9" gives "ABC-1234".
        var match = JiraPattern().Match(text);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// The pattern needs two to ten characters before the dash, starting with an upper-case letter,
    /// and one to six digits after it, within word boundaries; "A-1" and "ABC-1234567" do not
    /// match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b[A-Z][A-Z0-9]{1,9}-\d{1,6}\b")]
    private static partial System.Text.RegularExpressions.Regex JiraPattern();
}

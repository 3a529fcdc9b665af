/*
 * Waits for the CI build of a pushed commit and turns its end into one result. SourceAsync
 * resolves the commit through git, reads the upstream remote's address and picks a build source
 * for that remote's system. WaitAsync then polls that source with FindAsync, sleeping a fixed step
 * between polls or a doubling pause after refusals, until the build ends or the ceiling from the
 * settings passes. Every end reached in the loop goes through Abort, which clears the work view's
 * stage line and prints the final line and the failed steps' log tails. RunForModelAsync wraps all
 * of this for the tool call and renders the outcome with ModelText.
 */
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>
/// Waits out the CI build of the commit that was just pushed, and reports a plain green or red the moment the build ends.
/// A <see cref="BuildWait"/> is also the model's call on the build: the call stays pending until the build has an end, and the waiting is visible — a line to the terminal every minute — so the tester can tell making the call from being stuck.
/// </summary>
/// <remarks>The wait reads its progress from the build system one poll at a time, here in the program — never through the model.</remarks>
internal sealed class BuildWaiter(McpHub? hub, IGit git, ITerminal terminal, Ui ui, WorkView? view = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null, Func<BuildRepo, IBuildSource>? sources = null) {
    /// <summary>The first pause after the build system refuses a poll: long enough that the next look means something.
    /// Each further refusal doubles it, up to <see cref="MaxRefusalPause"/>.</summary>
    internal static readonly TimeSpan FirstRefusalPause = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Caps the doubling of refusal pauses: successive refusals pause for 1, 2, 4, 8, 10 and then
    /// 10 minutes again.
    /// </summary>
    internal static readonly TimeSpan MaxRefusalPause = TimeSpan.FromMinutes(10);

    public const string ToolName = "wait_for_build";

    /// <summary>
    /// The schema allows only an optional string commit, and additionalProperties false rejects any
    /// other key.
    /// </summary>
    public static readonly WireTool Definition = new(ToolName,
        "Wait for the CI build (Bitbucket Pipelines, GitLab CI or GitHub Actions) of a pushed commit. The PROGRAM polls the build system without you until the build ends or the waiting limit passes, then returns one result: green, or red with the tail of the log of each failed step. Call it once after a push; do not poll the build yourself.",
        JsonDocument.Parse("""{"type":"object","properties":{"commit":{"type":"string","description":"The pushed commit; omitted — HEAD."}},"additionalProperties":false}""").RootElement.Clone());

    /// <summary>
    /// Sleeping is injectable so the loop can run without real time; the default Task.Delay honours
    /// the token, so cancellation interrupts a pause.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? ((t, ct) => Task.Delay(t, ct));

    /// <summary>Whether some connected server offers a tool that lists builds (Bitbucket Pipelines, GitLab pipelines or GitHub
    /// workflow runs).</summary>
    public bool Available => hub?.Servers.Any(s => s.State == McpState.Connected &&
        s.Tools.Any(t => t.Action is "listBitbucketRepoPipelines" or "list_pipelines" or "actions_list" or "list_workflow_runs")) == true;

    /// <summary>The model's call on the build of the pushed commit, folds the wait into one observation. Any end but green is
    /// reported as an error (<see cref="BuildWait.End"/>).</summary>
    public async Task<ToolResult> RunForModelAsync(JsonElement input, CancellationToken ct) {
        // Any input that is not an object with a string commit falls back to null, which
        // SourceAsync turns into HEAD.
        var commit = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("commit", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        // The default wait is passed as the minutes argument, which BuildWaitSettings.For turns into
        // the step and the ceiling.
        var wait = await WaitAsync(commit, BuildWaitSettings.DefaultMinutes, ct);
        // The error flag is set for every end except Green, so Paused, TimedOut and NotConnected
        // also come back as errors.
        return new ToolResult(ModelText(wait), wait.End != BuildEnd.Green,
            new StepReport([wait.Line(ui)], null, wait.End != BuildEnd.Green, false, null));
    }

    /// <summary>What the model is told about the build. A red build prints every named step's log tail SEPARATELY with its title: two
    /// failed steps are two fixes, and one merged line without its step name makes the model misdiagnose the second one.</summary>
    internal static string ModelText(BuildWait wait) {
        var text = new StringBuilder();
        // TimedOut has two wordings: a refusal is blamed only when no run was ever named and a
        // refusal text was kept. Otherwise the minutes are truncated, so 29.9 minutes of waiting
        // reads as 29.
        text.Append(wait.End switch {
            BuildEnd.Green => $"The build {wait.Run} is green.",
            BuildEnd.Red => wait.Failed.Count > 0 ? $"The build {wait.Run} is red. Failed: {string.Join(", ", wait.Failed.Select(f => f.Step))}."
                : $"The build {wait.Run} is red; the failed steps could not be read — look at the build in the build system.",
            BuildEnd.Paused => $"The build {wait.Run} stopped at a manual step: it goes on only when a person starts that step.",
            BuildEnd.TimedOut => wait.Run == null && wait.Reason != null
                ? $"The build could not be awaited: the build system kept refusing until the waiting limit ({wait.Reason})."
                : $"The build {wait.Run ?? "of the commit"} did not finish within the waiting limit ({(int)wait.Waited.TotalMinutes} min); the program stopped waiting.",
            BuildEnd.NotConnected => "The build was not awaited: no Bitbucket, GitLab or GitHub connection for this repository.",
            _ => $"The build could not be read: {wait.Reason}."
        });
        // Failed is filled only for a Red wait, so for every other end this loop adds nothing. An
        // empty tail gets a placeholder instead of a blank block.
        foreach (var failure in wait.Failed) {
            text.Append("\n\nThe end of the log of the failed step “").Append(failure.Step).Append("”:\n")
                .Append(failure.LogTail.Length == 0 ? "(the log could not be read)" : failure.LogTail);
        }

        return text.ToString();
    }

    /// <summary>The built source and the SHA it was asked about, or why waiting is not possible.</summary>
    private async Task<(IBuildSource? Source, string? Sha, string? Branch, string? Reason)> SourceAsync(string? commit, CancellationToken ct) {
        // Appending ^{commit} makes rev-parse peel a tag to its commit and fail on objects that
        // are not commits.
        var spec = string.IsNullOrWhiteSpace(commit) ? "HEAD" : commit.Trim() + "^{commit}";
        var revision = await git.RunAsync(["rev-parse", spec], ct);
        var sha = revision.Output.Trim();
        // Anything shorter than 7 characters or not hexadecimal counts as no commit, and git's own
        // error text is replaced by the ui sentence.
        if (!revision.Ok || sha.Length < 7 || !sha.All(char.IsAsciiHexDigit)) return (null, null, null, ui.BuildNoCommit);

        var upstream = await GitFacts.UpstreamAsync(git, ct);
        // Without an upstream, the remote defaults to origin and the branch stays null.
        var remote = upstream?.Remote ?? "origin";
        var url = await git.RunAsync(["remote", "get-url", remote], ct);
        // GitLab server hosts are handed to the parser so a self-hosted GitLab address is
        // recognised; servers whose address is not absolute are dropped by OfType.
        var gitLabHosts = hub?.Servers.Where(s => s.System == McpSystem.GitLab).Select(s => HostOf(s.Url)).OfType<string>().ToList() ?? [];
        var gitHubConnected = hub?.Servers.Any(s => s.State == McpState.Connected && s.System == McpSystem.GitHub) == true;
        // When get-url fails, no repo is parsed and the wait ends as not connected.
        var repo = url.Ok ? BuildRepo.Parse(url.Output, gitLabHosts, gitHubConnected) : null;
        if (repo == null) return (null, sha, null, null); // no build system: the wait ends NotConnected at once

        // One seam prints its method: the wait and a push must agree about the system, so BOTH go through it.
        if (sources?.Invoke(repo) is { } injected) return (injected, sha, upstream?.Branch, null);
        // The first connected server of the repo's system wins; for GitLab the host must also
        // match, compared case-insensitively.
        var server = hub?.Servers.FirstOrDefault(s => s.State == McpState.Connected && s.System == repo.System &&
            // One connection per HOST, not per system: `gitlab-work` on a self-hosted host must not route this repo to gitlab.com.
            (repo.System != McpSystem.GitLab || string.Equals(HostOf(s.Url), repo.Host, StringComparison.OrdinalIgnoreCase)));
        if (server == null) return (null, sha, null, null); // nothing connected matches: NotConnected, not a crash
        // Any system other than Atlassian or GitLab falls through to the GitHub source.
        IBuildSource source = repo.System switch {
            McpSystem.Atlassian => new BitbucketBuildSource(hub!, server, repo),
            McpSystem.GitLab => new GitLabBuildSource(hub!, server, repo),
            _ => new GitHubBuildSource(hub!, server, repo)
        };
        return (source, sha, upstream?.Branch, null);
    }

    /// <summary>Polls until the build has an end, samples the pause of a refused poll, or the waiting limit passes. The path is the
    /// one of the definition: once the system has refused, at least a minute separates two polls, and the pause grows while the
    /// system stays unreachable — one refusal must not become a dozen retries a minute on a repository with no build system,
    /// but the limit must also be read from the settings rather than one fixed wall clock in code.</summary>
    public async Task<BuildWait> WaitAsync(string? commit, int minutes, CancellationToken ct) {
        // Settings supply Step, the normal gap between polls, and Ceiling, the most total waiting
        // allowed.
        var settings = BuildWaitSettings.For(minutes);
        var (source, sha, branch, reason) = await SourceAsync(commit, ct);
        // A null reason means the commit resolved but no source was found, so the wait ends as
        // NotConnected; a reason means the commit could not be resolved.
        if (source == null || sha == null) {
            // NoCommit (the native revision reason never crosses): no wait could run, and no cause is invented by the program.
            // NotConnected says no build system was reached, in its own words.
            var wait = new BuildWait(reason == null ? BuildEnd.NotConnected : BuildEnd.NoCommit, null, [], TimeSpan.Zero, 0, reason);
            // This early exit writes its line directly instead of going through Abort.
            terminal.WriteLine(wait.Line(ui));
            return wait;
        }

        // Waited adds up only the planned pauses, not the time the polls themselves take.
        var waited = TimeSpan.Zero;
        var polls = 0;
        var pause = TimeSpan.Zero;
        // Starting at -1 makes the first pass print a progress line for minute 0.
        var lastMinute = -1;
        string? name = null;
        // Name keeps the last run seen and refusal keeps the last refusal text, so the timeout
        // result can report them.
        string? refusal = null;
        try {
            while (true) {
                ct.ThrowIfCancellationRequested();
                BuildSnapshot? run = null;
                // Each pass waits the normal step unless a refusal below replaces it.
                var next = settings.Step;
                try {
                    // Refused attempts are counted too.
                    polls++;
                    run = await source.FindAsync(sha, branch, ct);
                    // A successful answer resets the pause, so a later refusal starts again at one
                    // minute.
                    pause = TimeSpan.Zero;
                    refusal = null;
                } catch (BuildSourceException e) {
                    // The fixed sentence stands — the system's own problem. The wording travels.
                    return Abort(new BuildWait(BuildEnd.Failed, name, [], waited, polls, Ui.OneLine(e.Message, 200)));
                } catch (Exception e) when (e is BuildRefusedException or HttpRequestException or IOException ||
                                            (e is OperationCanceledException && !ct.IsCancellationRequested)) {
                    // Unreachable or refusing: wait longer for each next look — a refusal that arrives the moment the ask
                    // returns would loop with no delay, one requested call a turn without ever advancing.
                    pause = pause == TimeSpan.Zero ? FirstRefusalPause : TimeSpan.FromTicks(Math.Min(pause.Ticks * 2, MaxRefusalPause.Ticks));
                    // A cancellation the caller's token did not request also lands here and counts
                    // as a refusal.
                    next = pause;
                    // The message is cut to one line of at most 200 characters before it is shown.
                    refusal = Ui.Printable(Ui.OneLine(e.Message, 200));
                    // The pause is shown in seconds, for example 60 after the first refusal.
                    terminal.WriteLine(ui.BuildRefusedPause(source.Title, refusal, (int)pause.TotalSeconds));
                }

                // Run stays null after a refusal, or when FindAsync finds no run yet; both fall
                // through to the progress line and the next pause.
                if (run != null) {
                    name = run.Name;
                    if (run.State == BuildStatus.Green) return Abort(new BuildWait(BuildEnd.Green, name, [], waited, polls, null));
                    // A manual step holds the build with the next ones unstarted: waiting out the limit would be time spent on a call
                    // no person may come to make, so the model is handed the pending step and left to answer rather than wait.
                    if (run.State == BuildStatus.Paused) return Abort(new BuildWait(BuildEnd.Paused, name, [], waited, polls, null));
                    if (run.State == BuildStatus.Red) {
                        IReadOnlyList<BuildStepFailure> failures;
                        // The filter leaves out the caller's cancellation, so a cancelled token still
                        // ends the wait with an exception.
                        try { failures = await source.FailuresAsync(run, ct); }
                        catch (Exception e) when (e is BuildSourceException or BuildRefusedException or HttpRequestException or IOException ||
                                                  (e is OperationCanceledException && !ct.IsCancellationRequested)) {
                            // The red verdict already arrived: the waiter tells the tester so instead of dying over the tails.
                            failures = [];
                            terminal.WriteLine(ui.BuildLogUnread(Ui.OneLine(e.Message, 200)));
                        }

                        return Abort(new BuildWait(BuildEnd.Red, name, failures, waited, polls, null));
                    }
                }

                // Once a minute, a line says the build is still being awaited.
                var minute = (int)waited.TotalMinutes;
                // A line is printed only when the whole minute changes. With pauses longer than a
                // minute, some minute numbers are skipped, and the source title stands in until a
                // run is named.
                if (minute != lastMinute) { lastMinute = minute; Progress(ui.BuildRunning(name ?? source.Title, run == null, minute)); }

                // The ceiling is checked before sleeping. With a ceiling of 30 minutes, 29:50
                // already waited and a 15-second step, 30:05 exceeds it, so the wait times out
                // without that last sleep.
                if (waited + next > settings.Ceiling) {
                    // The refusal text is kept as the reason only when no run was ever named.
                    return Abort(new BuildWait(BuildEnd.TimedOut, name, [], waited, polls, name == null ? refusal : null));
                }

                // A cancelled delay throws out of the loop, and the finally block still clears the
                // stage line.
                await _delay(next, ct);
                // Waited grows by the planned pause rather than measured time, so slow polls
                // stretch the real wait beyond the ceiling.
                waited += next;
                run = null; // The next poll names the run again: the build may have begun or ended between the two answers.
            }
        } finally {
            view?.BuildStage(null); // The wait leaves no line naming it: the pushed commit stands again.
        }
    }

    /// <summary>The host of an absolute address, or nothing when the address is not one.</summary>
    private static string? HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : null;

    /// <summary>A line of the wait: on the work surface while that surface is on — after the line it replaced, or the wait's start
    /// comes out as the line that starts it, the same order the cursor holder keeps — otherwise flushed as a scroll line.</summary>
    private void Progress(string line) {
        // With a work view, the stage line replaces the previous one instead of adding scroll
        // lines.
        if (view != null) { view.BuildStage(line); return; }
        terminal.WriteLine(line);
    }

    /// <summary>The one sentence a wait ends in: the scroll, and the work surface while that surface is on — a line on the lower half
    /// that stays with the wait is not what the wait ended in. A red build's failed steps, and the end of each one's log (five lines:
    /// where the build stopped), come under it.</summary>
    private BuildWait Abort(BuildWait wait) {
        // The stage line is cleared first, so the final line appears only in the scroll.
        view?.BuildStage(null);
        var line = wait.Line(ui);
        // Green is painted with the ANSI colour code 32; every other end uses the refusal style.
        terminal.WriteLine(wait.End == BuildEnd.Green ? terminal.Style.Paint("32", line) : terminal.Style.Refusal(line));
        foreach (var failure in wait.Failed) {
            terminal.WriteLine(ui.BuildFailedStep(failure.Step));
            // Each failed step shows only the last five lines of its tail, indented four spaces
            // and passed through Printable.
            foreach (var logLine in ProjectFileTools.LinesOf(failure.LogTail).TakeLast(5)) terminal.WriteLine("    " + Ui.Printable(logLine));
        }

        return wait;
    }
}

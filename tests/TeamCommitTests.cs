/*
 * Tests for /team, /commit, /commit setup and the CI build wait. Most tests run the whole App
 * through AppHarness against a real git repository that pushes to a local bare remote. A scripted
 * model lambda answers each chat request by matching text in its last user message, and the tests
 * then assert on terminal output and on the remote's history. Other tests call TeamCycle with a
 * stub crew, BuildWaiter with a listed build source, and BuildRepo.Parse directly. JiraNetwork
 * splits HTTP traffic between the fake model server and an in-process MCP endpoint.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace RalroRa.QuataVia.Tests;

/// <summary>/team, /commit, /commit setup and the CI build wait, through App.</summary>
public class TeamCommitTests
{
    /// <summary>
    /// English UI texts, passed to TeamCycle and BuildWaiter and used to build the expected Commits
    /// section of quatavia.md.
    /// </summary>
    private static readonly Ui En = Ui.For(new System.Globalization.CultureInfo("en-US"));

    /// <summary>Runs git in a folder and gives its output; a failing git fails the test.</summary>
    private static string Git(string dir, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard output comes first, then standard error, so warnings git prints on stderr also
        // end up in the returned text and in any assertion message.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit fails the test, and the message names the command and its output.
        Assert.True(process.ExitCode == 0, "git " + string.Join(' ', args) + ": " + output);
        return output;
    }

    /// <summary>A committed git project on a branch that tracks a bare repository; gives the bare one.</summary>
    private static string Repo(AppHarness app, string branch = "main")
    {
        var bare = Path.Combine(app.Home, "remote.git");
        // The bare remote starts on the same branch name, so the push below can set upstream
        // tracking to origin/branch; the "Pushed to origin/..." assertions depend on that.
        Git(app.Home, "init", "-q", "--bare", "-b", branch, bare);
        Git(app.Root, "init", "-q", "-b", branch);
        // A local identity lets the commit succeed without any global git configuration.
        Git(app.Root, "config", "user.email", "t@example.org");
        Git(app.Root, "config", "user.name", "T");
        // Everything written before Repo is called goes into the baseline commit, and only files
        // changed afterwards count as changes for /commit.
        Git(app.Root, "add", "-A");
        // --allow-empty lets Repo work when nothing was written. Tests check that HEAD is still
        // "start" to prove no commit was made.
        Git(app.Root, "commit", "-q", "--allow-empty", "-m", "start");
        Git(app.Root, "remote", "add", "origin", bare);
        Git(app.Root, "push", "-q", "-u", "origin", branch);
        return bare;
    }

    [Fact]
    public async Task TeamRunsRolesCheckReviewFixRoundThenCommitsAndPushes()
    {
        using var app = AppHarness.SignedIn();
        app.Store.SaveAutoMode(true);
        // Listing the check command as allowed lets the flow's check run, with auto mode on,
        // without the user approving it.
        app.Write("quatavia.md", "# Rules\n\n## Allowed commands\n- `grep -q good feature.txt`\n");
        // The flow runs development then review, checks with grep, and allows up to 3 rounds.
        app.Write(".quatavia/flows/t.md", "---\nsteps: development, review\ncheck: grep -q good feature.txt\nrounds: 3\n---\n");
        var bare = Repo(app);
        // The first review returns one requested change and every later review approves, so the
        // cycle should converge in exactly 2 rounds.
        var reviews = 0;
        app.Server.Model = request =>
        {
            var task = FakeServer.LastUserText(request);
            // A request that already carries a tool result gets plain text, which ends each
            // agent's tool loop after its single call.
            if (FakeServer.LastToolResult(request) is not null) return [FakeServer.Text("done")];
            // This is checked before the generic role match, so the round-2 development run writes
            // the renamed content even if its task also names the role.
            if (task.Contains("role of an QuataVia team cycle, round 2"))
                return [FakeServer.Call("write_file", new { path = "feature.txt", content = "good, renamed\n" })];
            if (task.Contains("\"разработка\" role"))
                return [FakeServer.Call("write_file", new { path = "feature.txt", content = "good\n" })];
            if (task.Contains("\"ревью\" role"))
                return [FakeServer.Text(reviews++ == 0 ? "CHANGES\n- rename it" : "APPROVE")];
            if (task.Contains("Call the git_commit tool"))
                return [FakeServer.Call("git_commit", new { message = "Add the feature", files = new[] { "feature.txt" } })];
            return [FakeServer.Text("?")];
        };
        // The single "y" answers the run's one prompt before /exit closes the app.
        var (_, output) = await app.RunAsync(["/team --flow t add the feature", "y", "/exit"]);
        Assert.Contains("The review asks for 1 changes", output);
        // The round-2 task must contain the review's bullet, so the requested change is carried
        // into the fix round.
        Assert.Contains("- rename it", FindTask(app, "round 2"));
        Assert.Contains("Pushed to origin/main.", output);
        Assert.Contains("Converged in 2 rounds", output);
        // The remote's newest subject and file contents show that the push reached the bare
        // repository.
        Assert.Contains("Add the feature", Git(bare, "log", "-1", "--format=%s"));
        Assert.Equal("good, renamed\n", Git(bare, "show", "HEAD:feature.txt"));
    }

    [Fact]
    public async Task CommitWritesDocsTakesTheKeyFromTheBranchCommitsOnceAndPushes()
    {
        using var app = AppHarness.SignedIn();
        app.Store.SaveAutoMode(true);
        // The baseline holds "one", and the edit after Repo gives /commit a real change to commit.
        app.Write("app.txt", "one\n");
        // The branch name carries the issue key ABC-123, which the commit should find by itself.
        var bare = Repo(app, "feature/ABC-123_login");
        app.Write("app.txt", "a login form with two fields\n");
        app.Server.Model = request =>
        {
            var task = FakeServer.LastUserText(request);
            if (FakeServer.LastToolResult(request) is not null) return [FakeServer.Text("done")];
            if (task.Contains("You are the documentation role"))
                return [FakeServer.Call("write_file", new { path = "docs/CHANGELOG.md", content = "- ABC-123 login\n" })];
            if (task.Contains("Call the git_commit tool"))
                return [FakeServer.Call("git_commit", new { message = "ABC-123 Add the login form", files = new[] { "app.txt", "docs/CHANGELOG.md" } })];
            return [FakeServer.Text("?")];
        };
        var (_, output) = await app.RunAsync(["/commit", "y", "/exit"]);
        Assert.Contains("Jira issue: ABC-123 (from the branch feature/ABC-123_login)", output);
        Assert.Contains("Documentation: docs/CHANGELOG.md", output);
        // No Atlassian server is configured here, so the comment step reports that it was skipped
        // instead of failing.
        Assert.Contains("No comment on ABC-123: Atlassian is not connected.", output);
        Assert.Contains("Pushed to origin/feature/ABC-123_login.", output);
        // With --name-only, git puts a blank line between the subject and the file list.
        // Collapsing it leaves the subject followed by one file per line.
        Assert.Equal("ABC-123 Add the login form\napp.txt\ndocs/CHANGELOG.md\n",
            Git(bare, "log", "-1", "--format=%s", "--name-only", "feature/ABC-123_login").Replace("\n\n", "\n"));
    }

    [Fact]
    public async Task CommitSetupWritesTheDocsRoleAndTheCommitsSectionOnce()
    {
        using var app = AppHarness.SignedIn();
        app.Write("quatavia.md", "# Rules\n");
        // Running setup twice checks that the second run changes nothing and reports what is
        // already there.
        var (_, output) = await app.RunAsync(["/commit setup", "/commit setup", "/agents", "/exit"]);
        Assert.Contains("The documentation role was written: .quatavia/agents/docs.md", output);
        Assert.Contains("The documentation role is already there: .quatavia/agents/docs.md", output);
        Assert.Contains("quatavia.md already has the Commits section.", output);
        // The file ends up as the original text, a blank line and exactly one copy of the Commits
        // section.
        Assert.Equal("# Rules\n\n" + En.CommitRulesSection, File.ReadAllText(Path.Combine(app.Root, "quatavia.md")));
        Assert.Contains("@docs", output);
        // Setup and /agents never contact the model.
        Assert.Empty(app.Server.Chats);
    }

    /// <summary>
    /// Cases: a one-letter swap counts as trivial and gets no docs; the same swap with a `!`
    /// attribute pattern must give the same result; a whole new text makes the docs role write
    /// README.md outside docs, and the commit stops.
    /// </summary>
    [Theory]
    [InlineData("a recieve b\n", "docs/x.md", "A trivial change: no documentation needed.", true, null)]
    [InlineData("a recieve b\n", "docs/x.md", "A trivial change: no documentation needed.", true, "!*.txt text\n")]
    [InlineData("a completely new text\n", "README.md", "The documentation role wrote outside docs: README.md", false, null)]
    public async Task CommitSkipsDocsForATypoAndStopsWhenDocsWriteOutsideTheirFolder(string change, string docsPath, string expected, bool committed, string? attributes)
    {
        using var app = AppHarness.SignedIn();
        app.Store.SaveAutoMode(true);
        // A `!` pattern makes git status warn on stderr, which must not be read as a changed file.
        if (attributes is not null) app.Write(".gitattributes", attributes);
        // The baseline has the correct spelling, and each case then writes its own variant on top
        // of it.
        app.Write("app.txt", "a receive b\n");
        Repo(app);
        app.Write("app.txt", change);
        app.Server.Model = request =>
        {
            var task = FakeServer.LastUserText(request);
            if (FakeServer.LastToolResult(request) is not null) return [FakeServer.Text("done")];
            if (task.Contains("You are the documentation role"))
                return [FakeServer.Call("write_file", new { path = docsPath, content = "x\n" })];
            if (task.Contains("Call the git_commit tool"))
                return [FakeServer.Call("git_commit", new { message = "Fix", files = new[] { "app.txt" } })];
            return [FakeServer.Text("?")];
        };
        // The empty line and "n" answer the prompts that come after the command, before /exit.
        var (_, output) = await app.RunAsync(["/commit", "", "n", "/exit"]);
        Assert.Contains(expected, output);
        // In the committed cases HEAD is the model's "Fix" commit; otherwise HEAD is still the
        // baseline "start".
        Assert.Equal(committed ? "Fix\n" : "start\n", Git(app.Root, "log", "-1", "--format=%s"));
    }

    [Fact]
    public async Task TeamStopsWhenTheRoundsRunOutOnARedCheck()
    {
        using var app = AppHarness.SignedIn();
        app.Store.SaveAutoMode(true);
        app.Write("quatavia.md", "## Allowed commands\n- `grep -q good feature.txt`\n");
        // Only two rounds are allowed, and the model always writes "bad", so the grep check fails
        // in every round.
        app.Write(".quatavia/flows/t.md", "---\nsteps: development\ncheck: grep -q good feature.txt\nrounds: 2\n---\n");
        Repo(app);
        app.Server.Model = request => FakeServer.LastToolResult(request) is not null
            ? [FakeServer.Text("done")]
            : [FakeServer.Call("write_file", new { path = "feature.txt", content = "bad\n" })];
        var (_, output) = await app.RunAsync(["/team --flow t add the feature", "/exit"]);
        // The failed check's command and exit code are passed into the second round's fixing task.
        Assert.Contains("The check `grep -q good feature.txt` failed with exit code 1", FindTask(app, "round 2 of 2: fixing"));
        Assert.Contains("The work did not converge in 2 rounds.", output);
        Assert.Contains("  the check is red (exit code 1)", output);
        // A red check after the last round leaves HEAD at the baseline commit.
        Assert.Equal("start\n", Git(app.Root, "log", "-1", "--format=%s"));
    }

    /// <summary>A team crew whose role runs touch one file and whose CI builds come from a list.</summary>
    private sealed class BuildCrew(params BuildWait[] builds) : ITeamCrew
    {
        private readonly Queue<BuildWait> _builds = new(builds);
        private int _edits;
        public readonly List<string> Tasks = [];
        public Task<AgentOutcome> RunRoleAsync(string role, string task, string shown, CancellationToken ct)
        {
            Tasks.Add(task);
            _edits++;
            return Task.FromResult(new AgentOutcome(TurnOutcome.Answered, "APPROVE"));
        }
        public Task<CheckRun> CheckAsync(string command, CancellationToken ct) => Task.FromResult(new CheckRun(0, false, ""));
        public Task<string> CommitAsync(IReadOnlyList<string> files, string jira, string context, string task, CancellationToken ct) => Task.FromResult("c" + _edits);
        public Task<IReadOnlyDictionary<string, string>> ChangedAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyDictionary<string, string>>(_edits == 0 ? new Dictionary<string, string>() : new Dictionary<string, string> { ["a.txt"] = _edits.ToString() });
        public Task<(string Remote, string Branch)?> UpstreamAsync(CancellationToken ct) => Task.FromResult<(string, string)?>(("origin", "main"));
        public Task<GitRun> PushAsync(string remote, string branch, CancellationToken ct) => Task.FromResult(new GitRun(0, ""));
        /// <summary>
        /// Builds are handed out in order. A wait beyond the listed builds throws, because
        /// Queue.Dequeue fails on an empty queue.
        /// </summary>
        public Task<BuildWait> WaitForBuildAsync(string commit, int minutes, CancellationToken ct) => Task.FromResult(_builds.Dequeue());
    }

    [Fact]
    public async Task ARedCiBuildSendsTheTeamIntoAFixRoundWithTheFailedStepLog()
    {
        // A red build with one failed step, then a green one. The crew should commit twice and fix
        // once in between.
        var red = new BuildWait(BuildEnd.Red, "GitLab CI #1", [new BuildStepFailure("test", "Assert failed in LoginTests")], TimeSpan.Zero, 1);
        var crew = new BuildCrew(red, new BuildWait(BuildEnd.Green, "GitLab CI #2", [], TimeSpan.Zero, 1));
        var cycle = new TeamCycle(crew, new ScriptedTerminal(["y", "y"]), En);
        // With 3 rounds allowed, there is room for the fix round that the red build forces.
        var flow = new TeamFlow("t", [TeamRoles.Development], TeamRoles.Review, TeamRoles.Development, "check", false, 3, null, "t.md");
        Assert.Equal(TeamEnd.Converged, await cycle.RunAsync(new TeamTask("add login", flow), CancellationToken.None));
        Assert.Equal(2, cycle.Rounds.Count);
        Assert.Equal(BuildEnd.Red, cycle.Rounds[0].Build!.End);
        // Tasks run development and review in round 1, so the third task is round 2's development
        // run, which must carry the red build and its step log.
        Assert.Contains("the CI build GitLab CI #1 is red", crew.Tasks[2]);
        Assert.Contains("“test”:\nAssert failed in LoginTests", crew.Tasks[2]);
        // Two rounds of development plus review make 4 role runs, so the final commit is "c4".
        Assert.Equal("c4", cycle.Commit);
        Assert.True(cycle.Pushed);
    }

    /// <summary>A build source that answers each poll from a list: a state word, "none" or "refused".</summary>
    private sealed class ListedSource(params string[] polls) : IBuildSource
    {
        private readonly Queue<string> _polls = new(polls);
        public string Title => "GitLab CI";
        public Task<BuildSnapshot?> FindAsync(string commit, string branch, CancellationToken ct)
        {
            var poll = _polls.Count > 1 ? _polls.Dequeue() : _polls.Peek();
            if (poll == "refused") throw new BuildRefusedException("gitlab.list_pipelines: 503");
            // "none" means no build exists yet. Any other word must be a BuildStatus name, or
            // Enum.Parse throws.
            return Task.FromResult(poll == "none" ? null : new BuildSnapshot("GitLab CI #7", Enum.Parse<BuildStatus>(poll), ["7"]));
        }
        public Task<IReadOnlyList<BuildStepFailure>> FailuresAsync(BuildSnapshot run, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<BuildStepFailure>>([new("test", "l1\nl2\nl3\nl4\nl5\nl6\nexit code 1")]);
    }

    /// <summary>
    /// Cases: a build that appears, runs and goes green; a refused first poll, then red with the
    /// last five log lines; a paused build; and no build ever found within the one-minute limit.
    /// </summary>
    [Theory]
    [InlineData("none,Running,Green", "Build GitLab CI #7: green ✓", "Waiting for the build GitLab CI to start… 0 min")]
    [InlineData("refused,Red", "Build GitLab CI #7: red ✗ (1 failed steps)\n  ✗ step test\n    l3\n    l4\n    l5\n    l6\n    exit code 1\n", "GitLab CI refused: gitlab.list_pipelines: 503; pausing 60 s")]
    [InlineData("Paused", "Build GitLab CI #7: waiting paused", "Build GitLab CI #7")]
    [InlineData("none", ": not finished after 1m00s", "Waiting for the build GitLab CI to start… 1 min")]
    public async Task TheBuildWaitPollsTheRepositorysSourceUntilTheBuildEnds(string polls, string end, string progress)
    {
        using var app = new AppHarness();
        Repo(app);
        // The SSH address points at gitlab.com with a nested group, which BuildRepo must split
        // into the path "acme/tools" and the name "app".
        Git(app.Root, "remote", "set-url", "origin", "git@gitlab.com:acme/tools/app.git");
        BuildRepo? asked = null;
        var terminal = new ScriptedTerminal([]);
        // The delay completes at once, so the polls run without real waiting. The sources factory
        // records which repository the waiter asked about.
        var waiter = new BuildWaiter(null, new ProcessGit(app.Root), terminal, En, delay: (_, _) => Task.CompletedTask,
            sources: repo => { asked = repo; return new ListedSource(polls.Split(',')); });
        var wait = await waiter.WaitAsync(null, 1, CancellationToken.None);
        Assert.Equal(new BuildRepo(McpSystem.GitLab, "gitlab.com", "acme/tools", "app"), asked);
        Assert.Contains(end, terminal.Output);
        Assert.Contains(progress, terminal.Output);
        // Only the last five log lines are printed, so l1 and l2 never appear.
        Assert.DoesNotContain("l2", terminal.Output);
        // For a red build, the text passed to the model names the failed steps.
        if (wait.End == BuildEnd.Red) Assert.Contains("Failed: test.", BuildWaiter.ModelText(wait));
    }

    /// <summary>
    /// Cases: GitHub is recognised only when it is enabled; Bitbucket maps to Atlassian; a listed
    /// extra host maps to GitLab and keeps nested groups; GitHub with three path segments and a
    /// local folder give no repository.
    /// </summary>
    [Theory]
    [InlineData("https://github.com/acme/app.git", true, "GitHub acme/app")]
    [InlineData("https://github.com/acme/app.git", false, null)]
    [InlineData("git@bitbucket.org:team/app.git", false, "Atlassian team/app")]
    [InlineData("ssh://git@git.corp.example/group/sub/app.git", false, "GitLab group/sub/app")]
    [InlineData("https://github.com/a/b/app.git", true, null)]
    [InlineData("/tmp/bare.git", true, null)]
    public void TheRemoteAddressNamesTheHostingSystem(string url, bool gitHub, string? expected)
    {
        var repo = BuildRepo.Parse(url, ["git.corp.example"], gitHub);
        // A null result is compared as null, and any other result as its system and path joined by
        // a space.
        Assert.Equal(expected, repo is null ? null : repo.System + " " + repo.Path);
    }

    /// <summary>The QuataVia server, and at /atlassian/mcp a Jira MCP server with one comment tool over JSON-RPC.</summary>
    private sealed class JiraNetwork(FakeServer server) : HttpMessageHandler
    {
        public readonly List<JsonObject> Comments = [];
        private readonly HttpMessageInvoker _server = new(server);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (!request.RequestUri!.AbsolutePath.StartsWith("/atlassian/mcp", StringComparison.Ordinal))
                return await _server.SendAsync(request, ct);
            // Only POST is served. Anything else gets 405.
            if (request.Method != HttpMethod.Post) return new HttpResponseMessage(System.Net.HttpStatusCode.MethodNotAllowed);
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
            // A JSON-RPC message without an id is a notification and gets 202 with no body.
            if (body["id"] is null) return new HttpResponseMessage(System.Net.HttpStatusCode.Accepted);
            JsonNode? result = (string?)body["method"] switch
            {
                "initialize" => new JsonObject { ["protocolVersion"] = body["params"]!["protocolVersion"]!.DeepClone(), ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() }, ["serverInfo"] = new JsonObject { ["name"] = "jira", ["version"] = "1" } },
                "tools/list" => JsonNode.Parse("""{"tools":[{"name":"addCommentToJiraIssue","description":"Adds a comment","inputSchema":{"type":"object","properties":{"issueIdOrKey":{"type":"string"},"commentBody":{"type":"string"}}}}]}""")!,
                "tools/call" => Comment(body["params"]!["arguments"]!.AsObject()),
                _ => null,
            };
            var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = body["id"]!.DeepClone() };
            // A method with no result gets a JSON-RPC error -32601 in place of a result.
            answer[result is null ? "error" : "result"] = result ?? new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(answer.ToJsonString(), System.Text.Encoding.UTF8, "application/json") };
        }

        private JsonNode Comment(JsonObject arguments)
        {
            Comments.Add(arguments);
            return JsonNode.Parse("""{"content":[{"type":"text","text":"comment added"}],"isError":false}""")!;
        }
    }

    [Fact]
    public async Task CommitCommentsOnTheJiraIssueThroughTheAtlassianServer()
    {
        using var app = AppHarness.SignedIn();
        app.Store.SaveAutoMode(true);
        // The Atlassian server's URL path matches JiraNetwork's routing. The request is answered
        // by path in-process, so the host and port are never dialed.
        File.WriteAllText(Path.Combine(app.Home, "mcp.json"), """{"servers":{"atlassian":{"url":"http://127.0.0.1:5999/atlassian/mcp","system":"atlassian"}}}""");
        // Allowing the system action lets the comment tool run without asking.
        app.Write("quatavia.md", "## Allowed system actions\n- `atlassian.addCommentToJiraIssue`\n");
        // The docs role may use Atlassian tools, which the Jira comment step relies on.
        app.Write(".quatavia/agents/docs.md", "---\nrole: docs\ntools: list_files, atlassian.*\n---\nYou keep the docs.");
        app.Write("app.txt", "a recieve b\n");
        // The baseline holds the misspelling and the branch carries ABC-123. The fix written after
        // it is the trivial change that gets committed.
        Repo(app, "ABC-123_typo");
        app.Write("app.txt", "a receive b\n");
        app.Server.Model = request =>
        {
            var task = FakeServer.LastUserText(request);
            if (FakeServer.LastToolResult(request) is not null) return [FakeServer.Text("done")];
            if (task.Contains("Post a comment to the Jira issue ABC-123"))
                return [FakeServer.Call(McpNames.Wire("atlassian", "addCommentToJiraIssue"), new { issueIdOrKey = "ABC-123", commentBody = task.Split("---\n")[1].Trim() })];
            if (task.Contains("Call the git_commit tool"))
                return [FakeServer.Call("git_commit", new { message = "ABC-123 Fix a typo", files = new[] { "app.txt" } })];
            return [FakeServer.Text("?")];
        };
        var network = new JiraNetwork(app.Server);
        var terminal = new ScriptedTerminal(["y", "/commit", "n", "/exit"]);
        // App is built directly here, not through RunAsync, so JiraNetwork can carry all of its
        // HTTP traffic.
        await new App(new AppEnvironment(terminal, network, FakeServer.Address, app.Store, app.Root, LoopbackCallbackListener.Start,
            app.Browser, En, TimeProvider.System, KeepAwake.ForThisSystem(Environment.ProcessId))).RunAsync([], CancellationToken.None);
        Assert.Contains("Commented on ABC-123.", terminal.Output);
        var comment = Assert.Single(network.Comments);
        // The comment names a nine-character hex hash, the commit message, the file count and that
        // the change was trivial.
        Assert.Matches("^Commit [0-9a-f]{9}: ABC-123 Fix a typo \\(1 files\\)\\. A trivial change\\.$", (string?)comment["commentBody"]);
    }

    /// <summary>The user text of the first request whose task holds the words.</summary>
    private static string FindTask(AppHarness app, string words)
        => app.Server.Chats.Select(FakeServer.LastUserText).First(t => t.Contains(words));
}

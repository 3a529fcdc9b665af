/*
 * Runs chat tasks end to end through AppHarness, with FakeServer's Model written per test as a
 * function of each chat request. Results are checked in the terminal output, in the project's
 * files and in the requests recorded in Chats. Confirmations are answered by the scripted line
 * after the task, since ScriptedTerminal serves prompts and typed lines from one queue.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RalroRa.QuataVia.Tests;

/// <summary>A chat task, its tools, refusals, compaction, agents and Ctrl+C, through App.</summary>
public class ChatTests
{
    private static readonly Ui En = Ui.For(new System.Globalization.CultureInfo("en-US"));

    /// <summary>A model that makes one call, then says what the tool answered.</summary>
    private static Func<JsonObject, IEnumerable<object>> CallsOnce(string tool, object arguments)
        => request => FakeServer.LastToolResult(request) is { } result
            ? [FakeServer.Text("tool said: " + result)]
            : [FakeServer.Call(tool, arguments)];

    [Theory]
    [InlineData("n", "old")]
    [InlineData("y", "new")]
    public async Task WriteFileAsksAndOnlyYesWrites(string answer, string expected)
    {
        using var app = AppHarness.SignedIn();
        app.Write("a.txt", "old");
        app.Server.Model = CallsOnce("write_file", new { path = "a.txt", content = "new" });
        // The answer line is read by the confirmation prompt for the write, between the task line
        // and /exit.
        await app.RunAsync(["change a.txt", answer, "/exit"]);
        Assert.Equal(expected, File.ReadAllText(Path.Combine(app.Root, "a.txt")));
    }

    [Theory]
    [InlineData("n", false)]
    [InlineData("y", true)]
    public async Task RunCommandAsksAndOnlyYesRuns(string answer, bool ran)
    {
        using var app = AppHarness.SignedIn();
        app.Server.Model = CallsOnce("run_command", new { command = "touch made.txt" });
        var (_, output) = await app.RunAsync(["make it", answer, "/exit"]);
        Assert.Contains("Run: touch made.txt?", output);
        Assert.Equal(ran, File.Exists(Path.Combine(app.Root, "made.txt")));
    }

    [Fact]
    public async Task ACommandEndsWithItsShellThoughABackgroundProcessKeepsItsOutputOpen()
    {
        using var app = AppHarness.SignedIn();
        // The shell exits right after echo, while the backgrounded sleep could hold the output
        // open for nine seconds, past the five-second timeout; the tool result must still not call
        // the command unfinished.
        app.Server.Model = CallsOnce("run_command", new { command = "sleep 9 & echo started", timeout_seconds = 5 });
        await app.RunAsync(["start it", "y", "/exit"]);
        Assert.DoesNotContain("did not finish", FakeServer.LastToolResult(app.Server.Chats[^1]));
    }

    [Fact]
    public async Task WritesToTheProjectRulesAreRefusedWithoutAsking()
    {
        using var app = AppHarness.SignedIn();
        app.Server.Model = CallsOnce("write_file", new { path = "quatavia.md", content = "x" });
        // No answer line is scripted, so a confirmation prompt here would take /exit as its
        // answer; the refusal has to come back as the tool result instead.
        var (_, output) = await app.RunAsync(["change the rules", "/exit"]);
        Assert.False(File.Exists(Path.Combine(app.Root, "quatavia.md")));
        Assert.DoesNotContain("[y/n]", output);
        Assert.Contains("is edited only by the developer", FakeServer.LastToolResult(app.Server.Chats[^1]));
    }

    [Theory]
    [InlineData(402, GatewayRefusals.BudgetExhaustedCode, "The AI budget is used up: work is stopped.")]
    [InlineData(403, GatewayRefusals.ProviderKeyMissingCode, "The server has no key for the model's provider.")]
    [InlineData(429, GatewayRefusals.TrafficLimitCode, "Too many requests.")]
    [InlineData(500, "other", "The server refused: refused")]
    public async Task ServerRefusalsAreWordedAndStopTheTurn(int status, string code, string expected)
    {
        using var app = AppHarness.SignedIn();
        // With ChatRefusal set, the fake returns the error before calling Model but still records
        // the request, so a single entry in Chats shows the turn was not retried.
        app.Server.ChatRefusal = (status, code);
        var (code2, output) = await app.RunAsync(["hello", "/exit"]);
        Assert.Equal(0, code2);
        Assert.Contains(expected, output);
        Assert.Contains("Stopped after", output);
        Assert.Single(app.Server.Chats);
    }

    [Fact]
    public async Task AConversationThatOutgrowsItsLimitIsCompactedByItself()
    {
        using var app = AppHarness.SignedIn();
        // The file is 1000 characters past the default compaction point, so reading it pushes the
        // conversation over the limit.
        app.Write("big.txt", new string('x', ConversationLimits.Default.CompactAt + 1000));
        // The summary request gets the summary text, a request after a tool result or the continue
        // message gets "finished", and the first task request gets the read_file call.
        app.Server.Model = request => FakeServer.LastUserText(request).Contains(ConversationSummary.Request)
            ? [FakeServer.Text("we read big.txt")]
            : FakeServer.LastToolResult(request) is not null || FakeServer.LastUserText(request) == ConversationSummary.Continue
                ? [FakeServer.Text("finished")]
                : [FakeServer.Call("read_file", new { path = "big.txt" })];
        var (_, output) = await app.RunAsync(["read big.txt", "/context", "/exit"]);
        Assert.Contains("The conversation was compacted: 3 messages became a summary.", output);
        var last = app.Server.Chats[^1];
        Assert.Contains(ConversationSummary.Heading + "\nwe read big.txt", (string?)last["messages"]![0]!["content"]);
        Assert.Contains("finished", output);
        Assert.Contains("Messages in the conversation: 2", output);
    }

    [Fact]
    public async Task CompactReplacesTheHistoryBySummaryAndSaysWhenThereIsNothing()
    {
        using var app = AppHarness.SignedIn();
        // The first /compact meets an empty conversation; after "hello" and the default model's
        // "ok", the second /compact turns the two messages into the one summary /context counts.
        var (_, output) = await app.RunAsync(["/compact", "hello", "/compact", "/context", "/exit"]);
        Assert.Contains("Nothing to compact.", output);
        Assert.Contains("The conversation was compacted: 2 messages became a summary.", output);
        Assert.Contains("Messages in the conversation: 1", output);
        Assert.Contains(ConversationSummary.Request, FakeServer.LastUserText(app.Server.Chats[^1]));
    }

    [Fact]
    public async Task AnAgentRunsFromItsFileInItsOwnConversation()
    {
        using var app = AppHarness.SignedIn();
        // The front matter limits the agent to list_files, and the text after it must appear in
        // the first message of the agent's request.
        app.Write(".quatavia/agents/lister.md", "---\ndescription: Lists\ntools: list_files\n---\nYou list the files.");
        app.Write("a.txt", "a");
        app.Server.Model = CallsOnce("list_files", new { });
        var (_, output) = await app.RunAsync(["@lister what is here", "/context", "/exit"]);
        var first = app.Server.Chats[0];
        Assert.Contains("You list the files.", (string?)first["messages"]![0]!["content"]);
        Assert.Equal("what is here", FakeServer.LastUserText(first));
        Assert.Equal(["list_files"], first["tools"]!.AsArray().Select(t => (string?)t!["function"]!["name"]));
        Assert.Contains("@lister is done.", output);
        // Each fake chat reports 100 prompt and 20 completion tokens, and the agent made two
        // requests, the call and the answer, giving 200 and 40; 0 messages shows its exchange
        // stayed out of the main conversation.
        Assert.Contains("↑200 ↓40 tokens", output);
        Assert.Contains("Messages in the conversation: 0", output);
    }

    [Fact]
    public async Task AnAgentThatEndsWithoutWordsHasFinished()
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/agents/lister.md", "You list the files.");
        // Requests are told apart by the agent's prompt in the first message: the agent answers
        // with empty text, while the main conversation calls the agent tool once, then echoes its
        // result.
        app.Server.Model = request => ((string?)request["messages"]![0]!["content"])!.Contains("You list the files.")
            ? [FakeServer.Text("")]
            : CallsOnce(AgentRunner.CallAgent, new { agent = "lister", task = "look" })(request);
        var (_, output) = await app.RunAsync(["ask lister", "/exit"]);
        Assert.Equal("", FakeServer.LastToolResult(app.Server.Chats[^1]));
        Assert.Contains("1 steps, 0 errors", output);
    }

    [Theory]
    [InlineData("@nobody do it", "No agent @nobody. There are: @lister")]
    [InlineData("@lister", "What should @lister do?")]
    public async Task AMentionWithoutAgentOrTaskRunsNothing(string line, string expected)
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/agents/lister.md", "You list the files.");
        var (_, output) = await app.RunAsync([line, "/exit"]);
        Assert.Contains(expected, output);
        Assert.Empty(app.Server.Chats);
        Assert.DoesNotContain("Report", output);
    }

    [Fact]
    public async Task AnAgentIsStoppedAtItsStepCeiling()
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/agents/lister.md", "---\nsteps: 2\n---\nYou list the files.");
        // The model calls list_files on every request and never answers with text, so only the
        // ceiling of two steps can end the run, giving the three requests asserted below.
        app.Server.Model = _ => [FakeServer.Call("list_files", new { })];
        var (_, output) = await app.RunAsync(["@lister list forever", "/exit"]);
        Assert.Equal(3, app.Server.Chats.Count);
        Assert.Contains("Stopped after", output);
        Assert.Contains("stopped: not finished", output);
    }

    [Fact]
    public async Task CtrlCCancelsOnlyATurnInFlight()
    {
        using var harness = AppHarness.SignedIn();
        var terminal = new ScriptedTerminal(["hello", "/context", "/exit"]);
        var app = new App(new AppEnvironment(terminal, harness.Server, FakeServer.Address, harness.Store, harness.Root,
            LoopbackCallbackListener.Start, harness.Browser, En, TimeProvider.System, KeepAwake.ForThisSystem(Environment.ProcessId)));
        bool? cancelled = null;
        // The model calls CancelCurrentTurn while a chat request is being answered, when a turn is
        // in flight, so it returns true there and false before and after RunAsync.
        harness.Server.Model = _ =>
        {
            cancelled = app.CancelCurrentTurn();
            return [FakeServer.Text("too late")];
        };
        Assert.False(app.CancelCurrentTurn());
        var code = await app.RunAsync([], CancellationToken.None);
        Assert.Equal(0, code);
        Assert.True(cancelled);
        Assert.False(app.CancelCurrentTurn());
        Assert.Contains("stopped: cancelled", terminal.Output);
        Assert.Contains("Messages in the conversation: 1", terminal.Output);
    }
}

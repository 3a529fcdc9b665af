/*
 * Tests MCP support at three levels: McpHub started directly, whole program runs through the
 * harness, and McpCommand with an McpLogin. McpHub gets its connections from a five-argument
 * McpConnector delegate. The tests swap that delegate to return an in-process FakeConnection, to
 * record the addresses reached, to capture the McpAuth passed in, to throw a 401, or to carry out
 * the sign-in steps. ScriptedTerminal supplies the developer's answers to approval and write
 * questions in order, and its Output is checked. McpLogin is wired to a loopback listener, a
 * browser that calls the callback at once, and an HttpMessageHandler that plays the authorization
 * server.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using ModelContextProtocol.Authentication;
using Xunit;

namespace RalroRa.QuataVia.Tests;

/// <summary>MCP servers at start, their tools in a chat, and `quatavia mcp ...` with sign-in and sign-out.</summary>
public class McpTests
{
    /// <summary>
    /// Built for the en-US culture, so expected texts are the English ones.
    /// </summary>
    private static readonly Ui En = Ui.For(new System.Globalization.CultureInfo("en-US"));
    /// <summary>
    /// A bare object schema that every fake tool declares and that the direct calls pass as their
    /// arguments.
    /// </summary>
    private static readonly JsonElement Schema = JsonDocument.Parse("{\"type\":\"object\"}").RootElement;

    /// <summary>A live MCP session in the test process: lists these tools and records every call.</summary>
    private sealed class FakeConnection(params string[] tools) : IMcpConnection
    {
        /// <summary>
        /// Holds the name of each tool called, in order. The lock in CallAsync serialises adds from
        /// calls that may run on other threads.
        /// </summary>
        public readonly List<string> Calls = [];
        /// <summary>
        /// By default each call answers "&lt;tool&gt; done", which the tests look for.
        /// LongAnswersAreCutKeepingTheEndOfALog replaces it with a very long text.
        /// </summary>
        public Func<string, string> Answer = tool => tool + " done";
        /// <summary>
        /// Every listed tool gets the description "d" and the shared schema.
        /// </summary>
        public Task<IReadOnlyList<McpToolInfo>> ListToolsAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<McpToolInfo>>(tools.Select(t => new McpToolInfo(t, "d", Schema)).ToList());
        public Task<McpCallResult> CallAsync(string tool, JsonElement arguments, CancellationToken ct)
        {
            lock (Calls) Calls.Add(tool);
            return Task.FromResult(new McpCallResult(Answer(tool), false));
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Ignores all five arguments and returns the same connection on every call, so every server
    /// shares one FakeConnection.
    /// </summary>
    private static McpConnector Connects(IMcpConnection connection) => (_, _, _, _, _) => Task.FromResult(connection);

    /// <summary>
    /// StartAsync may ask questions on the given terminal, such as whether to enable a server, so a
    /// test's scripted answers are consumed here before any chat.
    /// </summary>
    private static async Task<McpHub> StartedHub(AppHarness app, McpConnector connect, ITerminal terminal)
    {
        var hub = new McpHub(app.Store, app.Root, terminal, En, connect);
        await hub.StartAsync(CancellationToken.None);
        return hub;
    }

    [Fact]
    public async Task APersonalServerIsAskedAboutOnceReachedAtStartAndShownByMcp()
    {
        using var app = AppHarness.SignedIn();
        // Adds the server to the personal list through command-line arguments; exit code 0 means
        // it was accepted.
        Assert.Equal(0, (await app.RunAsync([], "mcp", "add", "demo", FakeServer.Address + "/mcp")).Code);

        // The fake server answers the Streamable HTTP request with 401: the server wants a sign-in.
        var (_, output) = await app.RunAsync(["y", "/mcp", "/exit"]);
        Assert.Contains("Enable demo (" + FakeServer.Address + "/mcp) in this project?", output);
        Assert.Contains("MCP demo: needs sign-in; /mcp login demo", output);
        Assert.Contains("  demo  " + FakeServer.Address + "/mcp  needs sign-in", output);

        (_, output) = await app.RunAsync(["/exit"]);
        Assert.DoesNotContain("Enable demo", output);
        Assert.Contains("MCP demo: needs sign-in", output);
    }

    [Theory]
    [InlineData("list_issues", new string[0], true)]
    [InlineData("create_issue", new[] { "n" }, false)]
    [InlineData("create_issue", new[] { "y" }, true)]
    public async Task TheModelGetsConnectedToolsAndWritingCallsAreAskedFirst(string action, string[] answers, bool sent)
    {
        using var app = AppHarness.SignedIn();
        // The address is never contacted, because the hub gets the FakeConnection instead of a
        // network session.
        await app.RunAsync([], "mcp", "add", "gh", "http://127.0.0.1:5998/mcp");
        // Naming a personal server under "enabled" in the project file turns it on with no
        // question at start.
        app.Write(".quatavia/mcp.json", "{\"enabled\":[\"gh\"]}");
        var connection = new FakeConnection("list_issues", "create_issue");
        var terminal = new ScriptedTerminal(answers);
        var hub = await StartedHub(app, Connects(connection), terminal);
        // On the first request the model calls mcp__gh__<action>. Once a tool result is present,
        // it answers with text, which ends the exchange.
        app.Server.Model = request => FakeServer.LastToolResult(request) is { } result
            ? [FakeServer.Text("tool said: " + result)]
            : [FakeServer.Call("mcp__gh__" + action, new { title = "t" })];

        var server = new QuataViaServerClient(app.Server, new Uri(FakeServer.Address));
        var files = new ProjectFileTools(new ProjectBoundary(app.Root, [app.Home]), terminal, En, new EditMode(false));
        var chat = new ChatSession(server, "key-1", () => "system", files, terminal, En, new BudgetGauge(server, "key-1"), mcp: hub);
        await chat.AskAsync("do it", CancellationToken.None);

        // Reads the function names from the tools offered in the first request. MCP tools appear
        // as mcp__SERVER__TOOL.
        var offered = app.Server.Chats[0]["tools"]!.AsArray().Select(t => (string?)t!["function"]!["name"]).ToList();
        Assert.Contains("mcp__gh__list_issues", offered);
        Assert.Contains("mcp__gh__create_issue", offered);
        Assert.Equal(sent ? [action] : [], connection.Calls);
        // The question, shown as "gh.create_issue (Write)", appears only in the cases that script
        // an answer, so list_issues is never asked about.
        Assert.Equal(answers.Length > 0, terminal.Output.Contains("gh." + action + " (Write)"));
        // The last request carries the tool result: the tool's own answer when it ran, otherwise a
        // text containing "declined".
        Assert.Contains(sent ? action + " done" : "declined", FakeServer.LastToolResult(app.Server.Chats[^1]));
    }

    [Fact]
    public async Task RiskyCallsAreAskedEvenWhenAllowed()
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/mcp.json", "{\"servers\":{\"gh\":{\"url\":\"http://127.0.0.1:5998/mcp\"}}}");
        var connection = new FakeConnection("delete_branch", "create_other");
        // "y" approves the project's server during StartAsync. "n" then declines the delete
        // question.
        var terminal = new ScriptedTerminal(["y", "n"]);
        var hub = await StartedHub(app, Connects(connection), terminal);

        // The allow list matches gh.delete_*, yet the call is still asked about, and the declined
        // call never reaches the connection.
        var result = await hub.CallAsync(hub.Find("mcp__gh__delete_branch")!, Schema,
            McpAllowList.Parse("# Allowed system actions\n- gh.delete_*\n"), CancellationToken.None);
        Assert.True(result.IsError);
        Assert.Empty(connection.Calls);

        // A writing action the rules allow runs without a question.
        var allowedWrite = await hub.CallAsync(hub.Find("mcp__gh__create_other")!, Schema,
            McpAllowList.Parse("# Allowed system actions\n- gh.create_*\n"), CancellationToken.None);
        Assert.False(allowedWrite.IsError);
    }

    [Fact]
    public async Task AProjectServerIsAskedAgainWhenItsAddressChanges()
    {
        using var app = AppHarness.SignedIn();
        var reached = new List<string>();
        // Records each address the hub connects to, so the test can see which approved address was
        // actually reached.
        McpConnector connect = (_, url, _, _, _) => { reached.Add(url.AbsoluteUri); return Task.FromResult<IMcpConnection>(new FakeConnection("list_issues")); };
        app.Write(".quatavia/mcp.json", "{\"servers\":{\"gh\":{\"url\":\"http://127.0.0.1:5998/a\"}}}");
        // The first start asks about the project's server and "y" approves it. The second start,
        // with no answers scripted, must not ask again.
        await StartedHub(app, connect, new ScriptedTerminal(["y"]));
        var again = new ScriptedTerminal([]);
        await StartedHub(app, connect, again);
        Assert.DoesNotContain("offers the MCP server", again.Output);

        // Changing the address makes the earlier approval no longer apply, so the question comes
        // back and "n" leaves the server NotApproved.
        app.Write(".quatavia/mcp.json", "{\"servers\":{\"gh\":{\"url\":\"http://127.0.0.1:5998/b\"}}}");
        var changed = new ScriptedTerminal(["n"]);
        var hub = await StartedHub(app, connect, changed);
        Assert.Contains("The project offers the MCP server gh (http://127.0.0.1:5998/b)", changed.Output);
        Assert.Equal(McpState.NotApproved, hub.Servers[0].State);
        // The new address is never connected; only the two approved starts reached the first
        // address.
        Assert.Equal(["http://127.0.0.1:5998/a", "http://127.0.0.1:5998/a"], reached);
    }

    [Theory]
    [InlineData(false, "NeedsLogin", "MCP gh: needs sign-in; /mcp login gh")]
    [InlineData(true, "LoginExpired", "MCP gh: sign-in expired; /mcp login gh")]
    public async Task AServerAskingForASignInNeedsOneOrHasAnExpiredOne(bool kept, string state, string shown)
    {
        using var app = AppHarness.SignedIn();
        await app.RunAsync([], "mcp", "add", "gh", "http://127.0.0.1:5998/mcp");
        app.Write(".quatavia/mcp.json", "{\"enabled\":[\"gh\"]}");
        if (kept) McpTokens.Put(app.Store, "http://127.0.0.1:5998/mcp", new McpTokenEntry("old"));
        McpAuth? given = null;
        McpConnector refuses = (_, _, _, auth, _) =>
        {
            given = auth;
            // An HttpRequestException whose status is Unauthorized is how a 401 reaches the hub
            // here.
            throw new HttpRequestException("401", null, HttpStatusCode.Unauthorized);
        };
        var terminal = new ScriptedTerminal([]);
        var hub = await StartedHub(app, refuses, terminal);
        Assert.Equal(state, hub.Servers[0].State.ToString());
        Assert.Equal(kept, given is not null);
        Assert.Contains(shown, terminal.Output);
    }

    [Theory]
    [InlineData("get_job_logs", "[The beginning was cut off", "b")]
    [InlineData("get_file", "a", "characters are shown.]")]
    public async Task LongAnswersAreCutKeepingTheEndOfALog(string action, string starts, string ends)
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/mcp.json", "{\"servers\":{\"gh\":{\"url\":\"http://127.0.0.1:5998/mcp\"}}}");
        // 45,000 characters: 20,000 "a" followed by 25,000 "b", far more than the limit, so the
        // kept part shows which end survived.
        var connection = new FakeConnection(action) { Answer = _ => new string('a', 20_000) + new string('b', 25_000) };
        var hub = await StartedHub(app, Connects(connection), new ScriptedTerminal(["y"]));
        var result = await hub.CallAsync(hub.Tools[0], Schema, McpAllowList.Parse(null), CancellationToken.None);
        Assert.StartsWith(starts, result.Text);
        Assert.EndsWith(ends, result.Text);
        // The kept text fills the limit, plus up to 200 characters for the note or marker.
        Assert.InRange(result.Text.Length, McpHub.MaxResultChars, McpHub.MaxResultChars + 200);
    }

    [Fact]
    public async Task AddListAndRemoveKeepThePersonalListWithoutHeaderValues()
    {
        // A harness that is not signed in, since the mcp commands need no server session.
        using var app = new AppHarness();
        // The known name is accepted in any case and stored in lowercase, with its preset address
        // and groups.
        var (code, output) = await app.RunAsync([], "mcp", "add", "GitHub");
        Assert.Equal(0, code);
        Assert.Contains("Server github added: https://api.githubcopilot.com/mcp/", output);
        Assert.Contains("Groups: repos, issues, pull_requests, actions", output);
        // The hint names the variable the stored header reads.
        Assert.Contains("Bearer ${" + McpCommand.GitHubAuthorization.Split("${")[1], output);

        (code, output) = await app.RunAsync([], "mcp", "list");
        Assert.Equal(0, code);
        Assert.Contains("  github  https://api.githubcopilot.com/mcp/  headers: Authorization", output);
        Assert.DoesNotContain("Bearer", output);

        Assert.Equal(0, (await app.RunAsync([], "mcp", "remove", "github")).Code);
        Assert.Contains("No MCP servers.", (await app.RunAsync([], "mcp", "list")).Output);
    }

    /// <summary>
    /// Each line is missing an argument, has a malformed header or name, uses an address that is
    /// refused, names an unknown group, or refers to a server that does not exist.
    /// </summary>
    [Theory]
    [InlineData("mcp")]
    [InlineData("mcp add")]
    [InlineData("mcp add demo")]
    [InlineData("mcp add demo http://127.0.0.1:5998/mcp --header NoColon")]
    [InlineData("mcp add demo_1 http://127.0.0.1:5998/mcp")]
    [InlineData("mcp add demo http://example.com/mcp")]
    [InlineData("mcp add github --groups repos,bogus")]
    [InlineData("mcp remove nobody")]
    [InlineData("mcp login")]
    [InlineData("mcp login nobody")]
    [InlineData("mcp logout nobody")]
    public async Task MisuseExitsWith2AndWritesNothing(string line)
    {
        using var app = new AppHarness();
        // The line is split on spaces into the program's arguments.
        var (code, _) = await app.RunAsync([], line.Split(' '));
        Assert.Equal(2, code);
        // A misuse must leave the personal server file unwritten.
        Assert.False(File.Exists(Path.Combine(app.Home, McpFiles.FileName)));
    }

    /// <summary>A browser that follows the authorize address straight back to the loopback callback.</summary>
    private sealed class CallbackBrowser(string answer) : IBrowserLauncher
    {
        public void Open(string url)
        {
            // Reads redirect_uri from the authorize address and calls it with the scripted query,
            // which is what a browser would do after the developer answers.
            var redirect = HttpUtility.ParseQueryString(new Uri(url).Query)["redirect_uri"];
            // Runs in the background so Open returns at once, as launching a real browser would,
            // while login waits on its loopback listener.
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                await http.GetStringAsync(redirect + "?" + answer);
            });
        }
    }

    /// <summary>The SDK's part of a sign-in: the authorize step, then the tokens it obtained.</summary>
    private static readonly McpConnector SdkSignIn = async (_, _, _, auth, ct) =>
    {
        // The redirect address comes from the McpAuth the login passes in, so the authorize step
        // goes through the login's own callback handling. back.Code is the code the callback
        // received.
        var back = await auth!.Authorize(new AuthorizationCallbackContext
        {
            AuthorizationUri = new Uri("https://auth.example/authorize?redirect_uri=" + Uri.EscapeDataString(auth.RedirectUri.AbsoluteUri)),
            RedirectUri = auth.RedirectUri,
        }, ct);
        // The stored access token is "at-" plus the received code, so the callback "code=c1" ends
        // up saved as "at-c1".
        await auth.Tokens.StoreTokensAsync(new TokenContainer
        {
            AccessToken = "at-" + back.Code, RefreshToken = "rt", TokenType = "Bearer", ClientId = "client-1",
            AuthorizationServer = "https://auth.example/", ObtainedAt = DateTimeOffset.UtcNow, ExpiresIn = 3600,
        }, ct);
        return new FakeConnection("get_me");
    };

    [Theory]
    [InlineData("code=c1&state=s", 0, "Signed in to demo (1 tools).", "at-c1")]
    [InlineData("error=access_denied", 1, "Sign-in to demo failed (Refused)", null)]
    public async Task LoginSignsInThroughTheBrowserAndTheLoopbackCallback(string callback, int exit, string shown, string? saved)
    {
        using var app = new AppHarness();
        await app.RunAsync([], "mcp", "add", "demo", "https://mcp.example/mcp");
        var terminal = new ScriptedTerminal([]);
        var login = new McpLogin(app.Store, LoopbackCallbackListener.Start, new CallbackBrowser(callback), terminal, En, SdkSignIn, app.Server);

        var code = await McpCommand.RunAsync(["login", "demo"], app.Store, app.Root, terminal, En, login, CancellationToken.None);
        Assert.Equal(exit, code);
        Assert.Contains("Signing in to demo: opening the browser.", terminal.Output);
        Assert.Contains(shown, terminal.Output);
        Assert.Equal(saved, McpTokens.Find(app.Store, "https://mcp.example/mcp")?.AccessToken);
        // The "[signed in]" mark in the listing follows whether a token was saved for that
        // address.
        Assert.Equal(saved is not null, (await app.RunAsync([], "mcp", "list")).Output.Contains("[signed in]"));
    }

    /// <summary>The authorization server's metadata and revocation endpoint.</summary>
    private sealed class RevokingServer : HttpMessageHandler
    {
        /// <summary>
        /// Holds the form body of each revocation request received.
        /// </summary>
        public readonly List<string> Revoked = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The metadata document under the well-known path points to the revocation endpoint.
            // Every other address gets 404, so the test depends on the login reading this
            // document.
            if (request.RequestUri!.AbsoluteUri == "https://auth.example/.well-known/oauth-authorization-server")
                return new(HttpStatusCode.OK) { Content = new StringContent("{\"revocation_endpoint\":\"https://auth.example/revoke\"}", Encoding.UTF8, "application/json") };
            if (request.RequestUri.AbsoluteUri == "https://auth.example/revoke" && request.Method == HttpMethod.Post)
            {
                Revoked.Add(await request.Content!.ReadAsStringAsync(ct));
                return new(HttpStatusCode.OK);
            }
            return new(HttpStatusCode.NotFound);
        }
    }

    [Fact]
    public async Task LogoutForgetsTheTokenAndRevokesItAtTheServer()
    {
        using var app = new AppHarness();
        await app.RunAsync([], "mcp", "add", "demo", "https://mcp.example/mcp");
        // The demo token has a refresh token and a client id. The other server's token must
        // survive the sign-out.
        McpTokens.Put(app.Store, "https://mcp.example/mcp", new McpTokenEntry("at", "rt", ClientId: "client-1", AuthorizationServer: "https://auth.example/"));
        McpTokens.Put(app.Store, "https://other.example/mcp", new McpTokenEntry("other"));
        var network = new RevokingServer();
        var terminal = new ScriptedTerminal([]);
        var login = new McpLogin(app.Store, LoopbackCallbackListener.Start, app.Browser, terminal, En, SdkSignIn, network);

        Assert.Equal(0, await McpCommand.RunAsync(["logout", "demo"], app.Store, app.Root, terminal, En, login, CancellationToken.None));
        Assert.Contains("Signed out of demo, token revoked.", terminal.Output);
        // The refresh token "rt" is what gets revoked, together with the client id; the access
        // token "at" is not sent.
        Assert.Equal(["token=rt&client_id=client-1"], network.Revoked);
        Assert.Null(McpTokens.Find(app.Store, "https://mcp.example/mcp"));
        Assert.NotNull(McpTokens.Find(app.Store, "https://other.example/mcp"));
    }
}

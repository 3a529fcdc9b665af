using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRa.QuataVia.Tests;

/// <summary>A terminal that reads scripted lines and keeps everything written.</summary>
internal sealed class ScriptedTerminal(IEnumerable<string> lines) : ITerminal
{
    private readonly Queue<string> _lines = new(lines);
    private readonly StringBuilder _out = new();
    public string Output { get { lock (_out) return _out.ToString(); } }
    public TerminalStyle Style { get; } = TerminalStyle.Decide(true, null, null);
    public int? Width => null;
    public void Write(string text) { lock (_out) _out.Append(text); }
    public void WriteLine(string text = "") => Write(text + "\n");
    public string? ReadLine() { lock (_lines) return _lines.Count > 0 ? _lines.Dequeue() : null; }
    public string? ReadQuestion(Ui ui, EditMode mode, BudgetReading budget,
        Func<IReadOnlyList<string>>? expand = null, IReadOnlyList<SlashHint>? hints = null) => ReadLine();
}

/// <summary>
/// The QuataVia server's calls answered in the test process: machine connect and check-in, usage,
/// executors, role names, and a chat model that each test writes as a function of the request.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    public const string Address = "http://127.0.0.1:5999";
    public readonly HashSet<string> Tokens = [];
    public readonly List<JsonObject> Chats = [];
    public bool Approved;
    public int UsedPercent = 10;
    /// <summary>The model: from the request to SSE chunks (see <see cref="Text"/>, <see cref="Call"/>).</summary>
    public Func<JsonObject, IEnumerable<object>> Model = _ => [Text("ok")];
    /// <summary>A refusal the chat gives instead of an answer, as (status, code).</summary>
    public (int Status, string Code)? ChatRefusal;

    public static object Text(string text) => new { choices = new[] { new { delta = new { content = text }, finish_reason = (string?)"stop" } } };

    public static object Call(string name, object arguments) => new
    {
        choices = new[] { new { delta = new { tool_calls = new[] { new { index = 0, id = "call-" + name, function = new { name, arguments = JsonSerializer.Serialize(arguments) } } } }, finish_reason = "tool_calls" } },
    };

    /// <summary>The text of the newest tool result in a chat request, or null.</summary>
    public static string? LastToolResult(JsonObject request)
        => request["messages"]!.AsArray().LastOrDefault() is JsonObject m && (string?)m["role"] == "tool" ? (string?)m["content"] : null;

    /// <summary>The text of the newest user message in a chat request.</summary>
    public static string LastUserText(JsonObject request)
        => (string?)request["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"] ?? "";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)) as JsonObject;
        var token = request.Headers.Authorization?.Parameter;
        var known = token is not null && Tokens.Contains(token);
        if (path == "/v1/machines/connect" && request.Method == HttpMethod.Post)
            return Json(200, new { request_id = Guid.Empty, browser_url = Address + "/connect", expires_at = DateTimeOffset.UtcNow.AddMinutes(5) });
        if (path.StartsWith("/v1/machines/connect/", StringComparison.Ordinal))
        {
            if (!Approved) return Json(202, new { });
            Tokens.Add("key-1");
            return Json(200, new { access_token = "key-1", machine_id = Guid.NewGuid(), machine_name = "test-machine" });
        }
        if (!known) return Json(401, new { error = new { code = MachineKeyRules.MachineRevokedCode, message = "revoked" } });
        return path switch
        {
            "/v1/machines/checkin" => Json(200, new { machine_id = Guid.NewGuid(), machine_name = "test-machine" }),
            "/v1/usage" => Json(200, new { budget = new { state = "ok", month = new { usedPercent = UsedPercent } } }),
            "/v1/executors" => Json(200, new { executors = new[] { new { code = "std", name = "Standard", is_default = true }, new { code = "fast", name = "Fast", is_default = false } } }),
            "/v1/roles/names" => Json(200, new { names = new[] { new { name = "coder", context_window_tokens = 100000 } }, default_context_window_tokens = 100000 }),
            "/v1/chat/completions" => Chat(body!),
            _ => Json(404, new { }),
        };
    }

    private HttpResponseMessage Chat(JsonObject request)
    {
        lock (Chats) Chats.Add(request);
        if (ChatRefusal is { } refusal)
            return Json(refusal.Status, new { error = new { code = refusal.Code, message = "refused" } });
        var sse = new StringBuilder();
        foreach (var chunk in Model(request)) sse.Append("data: ").Append(JsonSerializer.Serialize(chunk)).Append("\n\n");
        sse.Append("data: {\"choices\":[],\"usage\":{\"prompt_tokens\":100,\"completion_tokens\":20}}\n\ndata: [DONE]\n\n");
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(sse.ToString(), Encoding.UTF8, "text/event-stream") };
    }

    private static HttpResponseMessage Json(int status, object value)
        => new((HttpStatusCode)status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}

/// <summary>A browser that only records the addresses and approves the connect request.</summary>
internal sealed class ApprovingBrowser(FakeServer server) : IBrowserLauncher
{
    public readonly List<string> Opened = [];
    public void Open(string url) { Opened.Add(url); server.Approved = true; }
}

/// <summary>The program as Program.cs builds it, in a fresh project and home folder.</summary>
internal sealed class AppHarness : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("qv-project-").FullName;
    public readonly string Home = Directory.CreateTempSubdirectory("qv-home-").FullName;
    public readonly FakeServer Server = new();
    public readonly ApprovingBrowser Browser;
    public CredentialStore Store => new(Home);

    public AppHarness() => Browser = new ApprovingBrowser(Server);

    /// <summary>A harness whose machine is already signed in.</summary>
    public static AppHarness SignedIn()
    {
        var harness = new AppHarness();
        harness.Server.Tokens.Add("key-1");
        harness.Store.SaveMachineKey(new MachineKey("key-1", Guid.NewGuid(), "test-machine", DateTimeOffset.UtcNow));
        return harness;
    }

    public void Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Runs the program with these typed lines; gives the exit code and what it wrote.</summary>
    public async Task<(int Code, string Output)> RunAsync(string[] lines, params string[] args)
    {
        var terminal = new ScriptedTerminal(lines);
        var app = new App(new AppEnvironment(terminal, Server, FakeServer.Address, Store, Root, LoopbackCallbackListener.Start,
            Browser, Ui.For(new System.Globalization.CultureInfo("en-US")), TimeProvider.System, KeepAwake.ForThisSystem(Environment.ProcessId)));
        var code = await app.RunAsync(args, CancellationToken.None);
        return (code, terminal.Output);
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
        Directory.Delete(Home, true);
    }
}

/*
 * Stand-in for the QuataVia server. The real server fronts hosted models and cannot be had here;
 * this small minimal-API app answers the same calls on http://127.0.0.1:PORT (from --urls, or the
 * env QUATAVIA_STANDIN_PORT, default 5005): machine connect (approved by opening the browser URL
 * with a GET), check-in, executors, role names, usage against a token budget, and streamed
 * OpenAI-shaped chat completions whose "model" computes every answer from the request.
 * Run: dotnet run -- --urls http://127.0.0.1:5005 [--budgetTokens N]; settings.json sits beside this file.
 * Tokens live in memory only: a restart forgets them, which shows the revoked-machine path.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Builds a minimal-API app whose handlers share three pieces of memory: pending connect requests
// by id, connected machines by bearer token, and the running count of used tokens. A machine posts
// to connect, the GET on the browser address creates its qv_ token, and polling the connect status
// hands that token over; every later call looks the token up through MachineOf and answers 401
// when it is unknown. The chat handler checks the budget, charges the estimated prompt and
// completion tokens to the counter before streaming, and sends the reply from Model as SSE chunks:
// role, text pieces, tool-call pieces, finish reason, usage, then [DONE].
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    var port = Environment.GetEnvironmentVariable("QUATAVIA_STANDIN_PORT") is { Length: > 0 } p ? p : "5005";
    builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
}
var settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
if (!File.Exists(settingsPath)) settingsPath = Path.Combine(builder.Environment.ContentRootPath, "settings.json");
var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!.AsObject();
// --budgetTokens N on the command line overrides the file, to try the exhausted path quickly.
long budget = builder.Configuration.GetValue<long?>("budgetTokens") ?? settings["budgetTokens"]?.GetValue<long>() ?? 200000;
var connectMinutes = settings["connectMinutes"]?.GetValue<int>() ?? 10;

var app = builder.Build();
var requests = new ConcurrentDictionary<Guid, ConnectRequest>();
var machines = new ConcurrentDictionary<string, Machine>();
long used = 0;

IResult Refuse(int status, string code, string message, DateTimeOffset? resetsAt = null)
{
    var error = new JsonObject { ["code"] = code, ["message"] = message };
    if (resetsAt is { } at) error["resets_at"] = at.ToString("O");
    return Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
}

Machine? MachineOf(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && machines.TryGetValue(header[7..].Trim(), out var m) ? m : null;
}

IResult Revoked() => Refuse(401, "quatavia_machine_revoked", "This machine is not connected (unknown or revoked key).");

// --- machine connect -------------------------------------------------------------------------
app.MapPost("/v1/machines/connect", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx);
    var name = body?["machine_name"]?.GetValue<string>() is { Length: > 0 } n ? n : "machine";
    var request = new ConnectRequest(Guid.NewGuid(), name, DateTimeOffset.UtcNow.AddMinutes(connectMinutes));
    requests[request.Id] = request;
    var browserUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/connect/{request.Id}";
    return Results.Json(new { request_id = request.Id, browser_url = browserUrl, expires_at = request.ExpiresAt });
});

// Opening this in a browser (or with curl) approves the request.
app.MapGet("/connect/{id:guid}", (Guid id) =>
{
    if (!requests.TryGetValue(id, out var request)) return Results.Text("Unknown connect request.\n", statusCode: 404);
    if (request.ExpiresAt <= DateTimeOffset.UtcNow) return Results.Text("This connect request expired.\n", statusCode: 410);
    if (request.Token is null)
    {
        var machine = new Machine(Guid.NewGuid(), request.MachineName);
        var token = "qv_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        machines[token] = machine;
        request.Token = token;
        request.Machine = machine;
    }
    return Results.Text($"QuataVia stand-in: machine \"{request.MachineName}\" is connected. You can close this page.\n");
});

app.MapGet("/v1/machines/connect/{id:guid}", (Guid id) =>
{
    if (!requests.TryGetValue(id, out var request)) return Refuse(404, "quatavia_connect_unknown", "Unknown connect request.");
    if (request.Token is { } token && request.Machine is { } machine)
        return Results.Json(new { access_token = token, machine_id = machine.Id, machine_name = machine.Name });
    if (request.ExpiresAt <= DateTimeOffset.UtcNow) return Refuse(410, "quatavia_connect_expired", "The connect request expired.");
    return Results.Json(new { status = "pending" }, statusCode: 202);
});

app.MapPost("/v1/machines/checkin", (HttpContext ctx) =>
    MachineOf(ctx) is { } m ? Results.Json(new { machine_id = m.Id, machine_name = m.Name }) : Revoked());

// --- lists from settings.json ----------------------------------------------------------------
app.MapGet("/v1/executors", (HttpContext ctx) =>
{
    if (MachineOf(ctx) is null) return Revoked();
    var list = new JsonArray();
    foreach (var e in settings["executors"]?.AsArray() ?? [])
        list.Add(new JsonObject { ["code"] = e!["code"]!.GetValue<string>(), ["name"] = e["name"]!.GetValue<string>(), ["is_default"] = e["isDefault"]?.GetValue<bool>() ?? false });
    return Results.Json(new JsonObject { ["executors"] = list });
});

app.MapGet("/v1/roles/names", (HttpContext ctx) =>
{
    if (MachineOf(ctx) is null) return Revoked();
    var list = new JsonArray();
    foreach (var r in settings["roles"]?.AsArray() ?? [])
        list.Add(new JsonObject { ["name"] = r!["name"]!.GetValue<string>(), ["context_window_tokens"] = r["contextWindowTokens"]?.GetValue<int>() });
    return Results.Json(new JsonObject { ["names"] = list, ["default_context_window_tokens"] = settings["defaultContextWindowTokens"]?.GetValue<int>() });
});

// --- usage: tokens served (chars/4) against the budget -----------------------------------------
app.MapGet("/v1/usage", (HttpContext ctx) =>
{
    if (MachineOf(ctx) is null) return Revoked();
    if (budget <= 0) return Results.Json(new { budget = new { state = "not_granted" } });
    var percent = (int)Math.Min(100, Interlocked.Read(ref used) * 100 / budget);
    return Results.Json(new { budget = new { state = "ok", month = new { usedPercent = percent }, week = new { usedPercent = percent } }, used_tokens = Interlocked.Read(ref used), budget_tokens = budget });
});

// --- chat completions, streamed as SSE ----------------------------------------------------------
app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
{
    if (MachineOf(ctx) is null) { await Revoked().ExecuteAsync(ctx); return; }
    if (budget <= 0 || Interlocked.Read(ref used) >= budget)
    {
        var now = DateTimeOffset.UtcNow;
        await Refuse(402, "quatavia_budget_exhausted", "The AI budget is spent.", new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1)).ExecuteAsync(ctx);
        return;
    }
    var body = await ReadJson(ctx);
    if (body?["messages"] is not JsonArray messages) { await Refuse(400, "quatavia_bad_request", "The request has no messages.").ExecuteAsync(ctx); return; }

    var answer = Model.Answer(messages, body["tools"] as JsonArray);
    var promptTokens = Math.Max(1, messages.ToJsonString().Length / 4);
    var completionTokens = Math.Max(1, (answer.Text.Length + answer.Calls.Sum(c => c.Name.Length + c.Arguments.Length)) / 4);
    Interlocked.Add(ref used, promptTokens + completionTokens);

    var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
    // Any model name is accepted and only echoed back in each chunk, whereas OpenAI's API rejects
    // a model it does not know.
    var model = body["model"]?.GetValue<string>() ?? body["executor"]?.GetValue<string>() ?? "quatavia-standin";
    // The reply is always streamed as server-sent events, whatever the request's stream field
    // says; OpenAI's chat completions API returns a single JSON object when stream is false or
    // left out.
    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
    async Task Send(JsonObject? delta, string? finish, JsonObject? usage = null)
    {
        var chunk = new JsonObject { ["id"] = id, ["object"] = "chat.completion.chunk", ["model"] = model };
        chunk["choices"] = delta is null && finish is null
            ? new JsonArray()
            : new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta ?? new JsonObject(), ["finish_reason"] = finish });
        if (usage is not null) chunk["usage"] = usage;
        await ctx.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        await Task.Delay(25, ctx.RequestAborted);
    }

    await Send(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
    foreach (var piece in Model.Pieces(answer.Text, 3)) await Send(new JsonObject { ["content"] = piece }, null);
    for (var i = 0; i < answer.Calls.Count; i++)
    {
        var call = answer.Calls[i];
        await Send(ToolDelta(i, new JsonObject { ["name"] = call.Name, ["arguments"] = "" }, call.Id), null);
        foreach (var piece in Model.Pieces(call.Arguments, 2))
            await Send(ToolDelta(i, new JsonObject { ["arguments"] = piece }, null), null);
    }
    await Send(new JsonObject(), answer.Calls.Count > 0 ? "tool_calls" : "stop");
    // The usage chunk with empty choices is always sent here, while OpenAI sends it only when the
    // request sets stream_options.include_usage to true.
    await Send(null, null, new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens });
    await ctx.Response.WriteAsync("data: [DONE]\n\n", ctx.RequestAborted);
});

app.Run();

static JsonObject ToolDelta(int index, JsonObject function, string? id)
{
    var call = new JsonObject { ["index"] = index };
    if (id is not null) { call["id"] = id; call["type"] = "function"; }
    call["function"] = function;
    return new JsonObject { ["tool_calls"] = new JsonArray(call) };
}

static async Task<JsonNode?> ReadJson(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body); }
    catch (JsonException) { return null; }
}

sealed record Machine(Guid Id, string Name);

sealed class ConnectRequest(Guid id, string machineName, DateTimeOffset expiresAt)
{
    public Guid Id { get; } = id;
    public string MachineName { get; } = machineName;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public string? Token { get; set; }
    public Machine? Machine { get; set; }
}

sealed record ToolCallOut(string Id, string Name, string Arguments);

sealed record Answer(string Text, IReadOnlyList<ToolCallOut> Calls);

/// <summary>The stand-in's "model": every answer is computed from the request it gets.</summary>
static class Model
{
    static readonly Regex CallLine = new(@"^\s*call\s+(?<tool>[A-Za-z0-9_.\-]+)\s*(?<args>\{.*\})?\s*$", RegexOptions.Compiled);

    public static Answer Answer(JsonArray messages, JsonArray? tools)
    {
        var list = messages.OfType<JsonObject>().ToList();
        var last = list.LastOrDefault();

        // After tool calls: say what the results said.
        if (last?["role"]?.GetValue<string>() == "tool")
        {
            var names = list.Where(m => m["tool_calls"] is JsonArray).SelectMany(m => m["tool_calls"]!.AsArray().OfType<JsonObject>())
                .GroupBy(c => c["id"]?.GetValue<string>() ?? "").ToDictionary(g => g.Key, g => g.Last()["function"]?["name"]?.GetValue<string>() ?? "?");
            var results = list.AsEnumerable().Reverse().TakeWhile(m => m["role"]?.GetValue<string>() == "tool").Reverse();
            var text = new StringBuilder();
            foreach (var r in results)
            {
                var name = names.GetValueOrDefault(r["tool_call_id"]?.GetValue<string>() ?? "", "a tool");
                var lines = TextOf(r).Split('\n').Take(3).ToList();
                text.Append($"tool {name} said: {string.Join(" / ", lines).Trim()}\n");
            }
            return new Answer(text.ToString().TrimEnd() + "\n", []);
        }

        var lastUser = list.LastOrDefault(m => m["role"]?.GetValue<string>() == "user");
        var userText = lastUser is null ? "" : TextOf(lastUser);

        // The compaction request: a summary made from the messages carried.
        if (userText.Contains(ConversationRequestMarker, StringComparison.Ordinal))
        {
            var text = new StringBuilder($"Summary of {list.Count(m => m["role"]?.GetValue<string>() != "system")} messages:\n");
            foreach (var m in list.Where(m => m["role"]?.GetValue<string>() != "system"))
            {
                var body = TextOf(m);
                if (body.IndexOf(ConversationRequestMarker, StringComparison.Ordinal) is var at and >= 0) body = body[..at];
                body = body.Trim();
                if (body.Length == 0 && m["tool_calls"] is null) continue;
                if (m["tool_calls"] is JsonArray calls)
                    body = (body + " [calls " + string.Join(", ", calls.Select(c => c?["function"]?["name"]?.GetValue<string>())) + "]").Trim();
                text.Append($"- {m["role"]?.GetValue<string>()}: {Start(body, 80)}\n");
            }
            return new Answer(text.ToString(), []);
        }

        // A review that must answer APPROVE or CHANGES: approved when the request names changed files.
        if (userText.Contains("exactly APPROVE or exactly CHANGES", StringComparison.Ordinal))
            return new Answer(userText.Contains("Files changed for the task:", StringComparison.Ordinal)
                ? "APPROVE\n" : "CHANGES\n- no file was changed for the task\n", []);

        // The documentation request quotes the task, so its `call` lines are not followed a second time.
        if (userText.StartsWith("You are the documentation role.", StringComparison.Ordinal))
            return new Answer("No documentation written.\n", []);

        var offered = (tools ?? []).Select(t => t?["function"]?["name"]?.GetValue<string>()).OfType<string>().ToHashSet();

        // The commit request: git_commit with the listed files, its message made from them and the Jira key when named.
        if (userText.Contains("Call the git_commit tool once with exactly these files", StringComparison.Ordinal) && offered.Contains("git_commit"))
        {
            var files = userText.Split('\n').SkipWhile(l => !l.StartsWith("The files of this commit", StringComparison.Ordinal)).Skip(1)
                .TakeWhile(l => l.StartsWith("- ", StringComparison.Ordinal)).Select(l => l[2..].Replace(" (documentation)", "")).ToList();
            var key = JiraNamed.Match(userText) is { Success: true } named ? named.Groups[1].Value + ": " : "";
            var args = new JsonObject { ["message"] = $"{key}Update {string.Join(", ", files)}", ["files"] = new JsonArray([.. files.Select(f => JsonValue.Create(f))]) };
            return new Answer("", [new ToolCallOut(CallId(), "git_commit", args.ToJsonString())]);
        }

        // The Jira comment request: the offered comment tool, its issue and text fields filled from the request.
        if (CommentRequest.Match(userText) is { Success: true } comment
            && (tools ?? []).Select(t => t?["function"]).FirstOrDefault(f => AddsComment.IsMatch(f?["name"]?.GetValue<string>() ?? "")) is { } commentTool)
        {
            var args = new JsonObject();
            foreach (var name in (commentTool["parameters"]?["properties"] as JsonObject ?? []).Select(p => p.Key))
                if (Regex.IsMatch(name, "issue|key", RegexOptions.IgnoreCase)) args[name] = comment.Groups["key"].Value;
                else if (Regex.IsMatch(name, "body|comment|text", RegexOptions.IgnoreCase)) args[name] = comment.Groups["text"].Value;
            return new Answer("", [new ToolCallOut(CallId(), commentTool["name"]!.GetValue<string>(), args.ToJsonString())]);
        }

        // `call TOOL {json}` lines become tool calls when the request offers TOOL.
        var out_ = new List<ToolCallOut>();
        var notOffered = new List<string>();
        foreach (var line in userText.Split('\n'))
        {
            var match = CallLine.Match(line);
            if (!match.Success) continue;
            var tool = match.Groups["tool"].Value;
            if (!offered.Contains(tool)) { notOffered.Add(tool); continue; }
            var args = match.Groups["args"].Success ? match.Groups["args"].Value : "{}";
            try { args = JsonNode.Parse(args)!.ToJsonString(); } catch (JsonException) { args = new JsonObject { ["text"] = args }.ToJsonString(); }
            out_.Add(new ToolCallOut(CallId(), tool, args));
        }
        if (out_.Count > 0) return new Answer("", out_);

        var words = userText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var reply = $"You said: {Start(userText.Trim(), 200)}\n({words} words, {userText.Length} characters; {list.Count} messages in the request, {offered.Count} tools offered.)";
        if (notOffered.Count > 0) reply += $"\nNot offered, so not called: {string.Join(", ", notOffered)}.";
        return new Answer(reply + "\n", []);
    }

    static readonly Regex JiraNamed = new(@"names the Jira issue ([A-Z][A-Z0-9]*-\d+)", RegexOptions.Compiled);
    static readonly Regex CommentRequest = new(@"Post a comment to the Jira issue (?<key>\S+) .*?\n---\n(?<text>.*?)\n---\n", RegexOptions.Compiled | RegexOptions.Singleline);
    static readonly Regex AddsComment = new(@"(?i)(add|create|post)[a-z_]*comment", RegexOptions.Compiled);

    static string CallId() => "call_" + Guid.NewGuid().ToString("N")[..10];

    /// The start of the program's compaction request, kept out of the summary lines.
    const string ConversationRequestMarker = "The conversation is getting too long for the model's window.";

    public static IEnumerable<string> Pieces(string text, int count)
    {
        if (text.Length == 0) yield break;
        var size = Math.Max(1, (text.Length + count - 1) / count);
        for (var i = 0; i < text.Length; i += size) yield return text.Substring(i, Math.Min(size, text.Length - i));
    }

    static string TextOf(JsonObject message) => message["content"] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray parts => string.Concat(parts.Select(p => p?["text"]?.GetValue<string>() ?? "")),
        _ => "",
    };

    static string Start(string text, int max)
    {
        var flat = text.Replace('\n', ' ').Replace('\r', ' ');
        return flat.Length <= max ? flat : flat[..max] + "…";
    }
}

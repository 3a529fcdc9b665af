/*
 * The plain HttpClient client of the QuataVia server: machine connect and check-in, the executor
 * and role lists, the usage reading, and the streamed OpenAI chat-completions call. Every non-2xx
 * answer becomes a ServerRefusal read from the server's {"error":{...}} body.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRa.QuataVia;

/// <summary>
/// Talks to the QuataVia server over REST paths under one base address.
/// </summary>
internal sealed class QuataViaServerClient
{
    /// <summary>
    /// Its timeout is turned off below, so each bound comes from elsewhere: ShortAsync gives the
    /// buffered calls 30 seconds, while a chat stream runs until it ends or ct is cancelled.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Build joins this and each path by plain string concatenation, so every path passed in starts
    /// with "/".
    /// </summary>
    private readonly string _base;

    /// <summary>The handler is not disposed with the client; its owner keeps it.</summary>
    public QuataViaServerClient(HttpMessageHandler handler, Uri baseAddress)
    {
        // An infinite timeout keeps HttpClient's default 100-second limit from cutting off a long
        // chat stream; disposeHandler: false leaves the shared handler alive when this HttpClient
        // goes.
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        _base = ServerAddress.Canonical(baseAddress);
    }

    /// <summary>The chosen executor code sent with chat requests; null lets the server pick its default.</summary>
    public string? Executor { get; set; }

    /// <summary>Asks for a machine connect request the person approves in the browser.</summary>
    public Task<ServerResult<ConnectStarted>> StartConnectAsync(string machineName, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/v1/machines/connect", null, new JsonObject { ["machine_name"] = machineName }, ct,
            e => new ConnectStarted(e.GetProperty("request_id").GetGuid(), e.GetProperty("browser_url").GetString()!,
                e.GetProperty("expires_at").GetDateTimeOffset()));

    /// <summary>
    /// Polls about once a second until the request is approved (the token comes back) or refused;
    /// past ExpiresAtUtc it gives a local 408 refusal.
    /// </summary>
    public async Task<ServerResult<ConnectToken>> WaitForConnectAsync(ConnectStarted started, CancellationToken ct)
    {
        // The loop leaves only through a token, a refusal, the local expiry, or an exception such
        // as cancellation or a timed-out poll.
        while (true)
        {
            // Each poll is a separate short call, sent without a bearer token and bounded by the
            // 30-second ShortTimeout.
            using var response = await ShortAsync(Build(HttpMethod.Get, $"/v1/machines/connect/{started.RequestId}", null, null), ct);
            // Any non-2xx answer ends the wait at once, carrying the refusal the server wrote.
            if (!response.IsSuccessStatusCode) return ServerResult<ConnectToken>.Refused(await RefusalOf(response, ct));
            // 202 means the person has not approved yet; 200 carries the token.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Only the 200 body is parsed; a missing access_token, machine_id or machine_name
                // throws rather than giving a refusal.
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var e = doc.RootElement;
                return ServerResult<ConnectToken>.Ok(new ConnectToken(e.GetProperty("access_token").GetString()!,
                    e.GetProperty("machine_id").GetGuid(), e.GetProperty("machine_name").GetString()!));
            }
            // Expiry is checked only after a successful answer other than 200, so an approval that
            // arrives on the last poll still wins; the local clock is compared with the server's
            // expires_at.
            if (DateTimeOffset.UtcNow >= started.ExpiresAtUtc)
                return ServerResult<ConnectToken>.Refused(new ServerRefusal(408, "quatavia_connect_expired", "The connect request expired."));
            // The wait between polls adds to the request time, so polls come slightly less than
            // once a second; cancelling ct throws out of the delay.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    /// <summary>Tells the server this machine is here; a revoked key comes back as a refusal.</summary>
    public Task<ServerResult<CheckedIn>> CheckInAsync(string accessToken, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/v1/machines/checkin", accessToken, new JsonObject(), ct,
            e => new CheckedIn(e.GetProperty("machine_id").GetGuid(), e.GetProperty("machine_name").GetString()!));

    /// <summary>The executors the server offers.</summary>
    public Task<ServerResult<IReadOnlyList<ExecutorView>>> ExecutorsAsync(string accessToken, CancellationToken ct) =>
        SendAsync<IReadOnlyList<ExecutorView>>(HttpMethod.Get, "/v1/executors", accessToken, null, ct,
            e => e.GetProperty("executors").EnumerateArray()
                .Select(x => new ExecutorView(x.GetProperty("code").GetString()!, x.GetProperty("name").GetString()!,
                    x.TryGetProperty("is_default", out var d) && d.ValueKind == JsonValueKind.True))
                .ToList());

    /// <summary>The role model names with their context windows.</summary>
    public Task<ServerResult<RoleNames>> RoleNamesAsync(string accessToken, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, "/v1/roles/names", accessToken, null, ct,
            e => new RoleNames(
                e.GetProperty("names").EnumerateArray()
                    .Select(x => new RoleNameView(x.GetProperty("name").GetString()!, IntOrNull(x, "context_window_tokens")))
                    .ToList(),
                IntOrNull(e, "default_context_window_tokens")));

    /// <summary>The budget reading; null when the server refused.</summary>
    public async Task<BudgetReading?> UsageAsync(string accessToken, CancellationToken ct)
    {
        // Unlike SendAsync, a refusal here drops the error body and gives null; a timeout or
        // network error still throws.
        using var response = await ShortAsync(Build(HttpMethod.Get, "/v1/usage", accessToken, null), ct);
        if (!response.IsSuccessStatusCode) return null;
        return BudgetReading.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Streams one chat-completions answer, handing text, assembled tool calls, the finish reason
    /// and usage to onEvent as they come.
    /// </summary>
    public async Task<StreamOutcome> StreamAsync(string accessToken, WireRequest request, string? model,
        Func<StreamEvent, Task> onEvent, CancellationToken ct)
    {
        // The request goes straight to _http rather than through ShortAsync, so the stream has no
        // 30-second bound.
        using var message = Build(HttpMethod.Post, "/v1/chat/completions", accessToken, ChatBody(request, model));
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, letting the body be read line
            // by line while the server is still writing it.
            response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException) when (!ct.IsCancellationRequested)
        {
            // A failure before any headers counts as a broken stream; when ct was cancelled the
            // filter is false and the exception propagates instead.
            return new StreamOutcome(StreamEnd.Interrupted);
        }

        using (response)
        {
            // A non-2xx answer emits no events at all; the refusal is read from its error body.
            if (!response.IsSuccessStatusCode) return new StreamOutcome(StreamEnd.Refused, await RefusalOf(response, ct));

            // Tool calls arrive in pieces keyed by index; they are emitted whole at finish or at the end.
            var calls = new SortedDictionary<int, (string Id, string Name, StringBuilder Args)>();
            // Holds the latest finish_reason seen; with several choices, the last one in the
            // stream decides the outcome.
            string? finish = null;
            var done = false;
            // Emits the gathered calls in index order, as the SortedDictionary keeps them, then
            // clears them, so calls already emitted at a finish reason are not sent again at the
            // end.
            async Task FlushCalls()
            {
                foreach (var (_, call) in calls) await onEvent(new StreamEvent.ToolCall(call.Id, call.Name, call.Args.ToString()));
                calls.Clear();
            }

            try
            {
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
                // The loop ends at the end of the body or at [DONE], whichever comes first.
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    // Blank separator lines, event lines and SSE comments are skipped; only data
                    // lines carry chunks.
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    // Slicing off "data:" and trimming removes the optional space after the colon.
                    var data = line[5..].Trim();
                    if (data == "[DONE]") { done = true; break; }
                    // A data line that is not valid JSON throws JsonException, which the catch
                    // below turns into Interrupted.
                    using var doc = JsonDocument.Parse(data);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var choice in choices.EnumerateArray())
                        {
                            if (choice.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Object)
                            {
                                // Empty content strings are not passed on, so the handler never
                                // gets an empty Text event.
                                if (delta.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String && c.GetString() is { Length: > 0 } text)
                                    await onEvent(new StreamEvent.Text(text));
                                if (delta.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
                                    foreach (var tc in tcs.EnumerateArray())
                                    {
                                        // A piece without a usable index takes the next free slot:
                                        // after calls 0 and 1, it goes to index 2.
                                        var index = tc.TryGetProperty("index", out var i) && i.TryGetInt32(out var n) ? n : calls.Count;
                                        // The tuple is a copy, so changes to Id and Name only take
                                        // effect once it is stored back below; the StringBuilder
                                        // is shared by reference.
                                        var call = calls.TryGetValue(index, out var known) ? known : (Id: "", Name: "", Args: new StringBuilder());
                                        // A later id replaces the earlier one, while name and
                                        // argument pieces are concatenated in arrival order.
                                        if (tc.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) call.Id = id.GetString()!;
                                        if (tc.TryGetProperty("function", out var f) && f.ValueKind == JsonValueKind.Object)
                                        {
                                            if (f.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String) call.Name += nm.GetString();
                                            if (f.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.String) call.Args.Append(a.GetString());
                                        }
                                        // Stores the updated copy back under its index.
                                        calls[index] = call;
                                    }
                            }
                            if (choice.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                            {
                                finish = fr.GetString()!;
                                // The calls are flushed before the Finish event, so the handler
                                // has every tool call before it learns why the stream ended.
                                await FlushCalls();
                                await onEvent(new StreamEvent.Finish(finish));
                            }
                        }
                    }
                    // With include_usage asked for, usage can arrive in a chunk of its own, so it
                    // is read apart from the choices.
                    if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                        await onEvent(new StreamEvent.Usage(IntOrNull(usage, "prompt_tokens"), IntOrNull(usage, "completion_tokens")));
                }
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException)
            {
                // When the failure came from cancellation, it surfaces as
                // OperationCanceledException rather than as Interrupted.
                ct.ThrowIfCancellationRequested();
                // Calls gathered before the break are still handed over before Interrupted is
                // reported.
                await FlushCalls();
                return new StreamOutcome(StreamEnd.Interrupted);
            }
            // A read that ended because ct was cancelled throws here instead of being taken for a
            // normal end.
            ct.ThrowIfCancellationRequested();
            await FlushCalls();

            // A stream that ends with neither [DONE] nor a finish reason broke off.
            if (!done && finish is null) return new StreamOutcome(StreamEnd.Interrupted);
            // A stream ending with [DONE] but no finish reason has a null finish and falls to
            // Interrupted, as does any other reason such as "content_filter".
            return new StreamOutcome(finish switch
            {
                "stop" => StreamEnd.Answered,
                "tool_calls" => StreamEnd.ToolCalls,
                "length" => StreamEnd.Length,
                _ => StreamEnd.Interrupted,
            });
        }
    }

    /// <summary>The OpenAI chat-completions body: system first, blocks turned into OpenAI messages.</summary>
    private JsonObject ChatBody(WireRequest request, string? model)
    {
        // The system prompt always opens the list, even when request.System is empty.
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = request.System } };
        foreach (var m in request.Messages)
        {
            // Text blocks are joined with no separator between them.
            var text = string.Concat(m.Content.Where(b => b.Type == "text").Select(b => b.Text));
            var uses = m.Content.Where(b => b.Type == "tool_use").ToList();
            // Tool results become one "tool" message each, whatever role carried them.
            foreach (var r in m.Content.Where(b => b.Type == "tool_result"))
                messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = r.ToolCallId, ["content"] = r.Text ?? "" });
            // A "tool" message adds only its results. A message with neither text nor tool uses is
            // dropped after its results are added, so results always come before the message's own
            // entry.
            if (m.Role == "tool" || (text.Length == 0 && uses.Count == 0)) continue;
            // Content is null for a message that only calls tools, the shape chat-completions
            // expects for an assistant tool-call turn.
            var msg = new JsonObject { ["role"] = m.Role, ["content"] = text.Length > 0 ? text : null };
            if (uses.Count > 0)
                msg["tool_calls"] = new JsonArray(uses.Select(u => (JsonNode)new JsonObject
                {
                    ["id"] = u.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = u.Name, ["arguments"] = u.Input?.GetRawText() ?? "{}" },
                }).ToArray());
            messages.Add(msg);
        }

        var body = new JsonObject
        {
            ["messages"] = messages,
            ["stream"] = true,
            ["stream_options"] = new JsonObject { ["include_usage"] = true },
        };
        // The tools key is left out entirely when there are no tools.
        if (request.Tools.Count > 0)
            body["tools"] = new JsonArray(request.Tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = JsonNode.Parse(t.InputSchema.GetRawText()) },
            }).ToArray());
        // Without a model the key is left out and the server picks.
        if (model is not null) body["model"] = model;
        // The request's own executor wins over the client-wide Executor; with neither set, the key
        // is left out.
        if ((request.Executor ?? Executor) is { } executor) body["executor"] = executor;
        if (request.Role is not null) body["role"] = request.Role;
        return body;
    }

    /// <summary>
    /// A missing or mistyped property in a 2xx body makes read throw, and that exception reaches
    /// the caller rather than becoming a refusal.
    /// </summary>
    private async Task<ServerResult<T>> SendAsync<T>(HttpMethod method, string path, string? token, JsonObject? body,
        CancellationToken ct, Func<JsonElement, T> read) where T : class
    {
        using var response = await ShortAsync(Build(method, path, token, body), ct);
        if (!response.IsSuccessStatusCode) return ServerResult<T>.Refused(await RefusalOf(response, ct));
        // The document is disposed once read returns, so read must copy values out and not keep
        // JsonElements.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return ServerResult<T>.Ok(read(doc.RootElement));
    }

    /// <summary>
    /// A non-streamed call, buffered and bounded by <see cref="ShortTimeout"/>; running out of time
    /// throws TaskCanceledException while ct itself stays uncancelled.
    /// </summary>
    private async Task<HttpResponseMessage> ShortAsync(HttpRequestMessage message, CancellationToken ct)
    {
        // The linked source fires on the caller's ct or after 30 seconds, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ShortTimeout);
        // The request is disposed after sending, but the response is returned live; each caller
        // disposes it.
        using (message) return await _http.SendAsync(message, timeout.Token);
    }

    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(30);

    private HttpRequestMessage Build(HttpMethod method, string path, string? token, JsonObject? body)
    {
        var message = new HttpRequestMessage(method, _base + path);
        if (token is not null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Bodies are sent as UTF-8 JSON; a null body sends no content.
        if (body is not null) message.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return message;
    }

    /// <summary>Reads {"error":{"code","message","resets_at"}}; anything else gives a null code and the reason phrase.</summary>
    private static async Task<ServerRefusal> RefusalOf(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        // When there is no reason phrase, the fallback reads like "HTTP 502".
        var fallback = response.ReasonPhrase ?? $"HTTP {status}";
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A body such as [] or {"error":"x"} lacks an error object, so it gives a null code
            // and the fallback message.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("error", out var error) ||
                error.ValueKind != JsonValueKind.Object)
                return new ServerRefusal(status, null, fallback);
            string? Str(string name) => error.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // A missing or unparsable resets_at gives null; a time with no offset is read as UTC.
            DateTimeOffset? resets = DateTimeOffset.TryParse(Str("resets_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
            return new ServerRefusal(status, Str("code"), Str("message") ?? fallback, resets);
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException)
        {
            // An empty, non-JSON or unreadable body keeps the status with a null code.
            return new ServerRefusal(status, null, fallback);
        }
    }

    /// <summary>
    /// A missing key, a non-number or a value outside int range gives null: 3000000000 does not fit
    /// and gives null.
    /// </summary>
    private static int? IntOrNull(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
}

/*
 * One conversation with the model. AskAsync adds the task to the history, streams the model's
 * answer through the server client, runs the tool calls it asks for (through the project hooks,
 * within the agent's scope and step ceiling) and sends their results back, until the model answers
 * without calls. The history is kept as WireMessage/WireBlock; when it outgrows the route's
 * limits, or on /compact, it is replaced by a summary the model writes.
 */
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>A conversation with the model and the tools it may call.</summary>
internal sealed class ChatSession
{
    private readonly QuataViaServerClient _server;
    private readonly string _accessToken;
    private readonly Func<string> _systemPrompt;
    private readonly ProjectFileTools _files;
    private readonly ITerminal _terminal;
    private readonly Ui _ui;
    private readonly BudgetGauge _budget;
    private readonly ProjectCommandTool? _commands;
    /// <summary>
    /// Null in the main conversation. When set, it filters the offered tools, keeps the model's
    /// text off the screen and caps the tool calls in one AskAsync.
    /// </summary>
    private readonly AgentScope? _scope;
    private readonly Func<ProjectContext>? _project;
    private readonly ProjectHooks? _hooks;
    /// <summary>
    /// The route for each request: its name, role and length limits. Without a supplied function
    /// every request goes out as RoleRoute.Plain.
    /// </summary>
    private readonly Func<CancellationToken, Task<RoleRoute>> _route;
    /// <summary>
    /// Calls that may ask the developer wait on this semaphore. A fresh one-slot semaphore is made
    /// when none is passed, so sharing one instance across conversations is what makes their
    /// questions take turns.
    /// </summary>
    private readonly SemaphoreSlim _questions;
    private readonly McpHub? _mcp;
    private readonly AgentRunner? _agents;
    private readonly GitCommitTool? _gitCommit;
    private readonly BuildWaiter? _builds;
    private readonly TokenTally _tokens;

    /// <summary>
    /// Sent whole on every request. Each assistant message with tool_use blocks is followed by a
    /// user message holding one tool_result per call.
    /// </summary>
    private readonly List<WireMessage> _history = [];
    /// <summary>The summary of a compacted history; null while nothing was compacted.</summary>
    private string? _summary;

    public ChatSession(QuataViaServerClient server, string accessToken, Func<string> systemPrompt, ProjectFileTools files,
        ITerminal terminal, Ui ui, BudgetGauge budget, ProjectCommandTool? commands = null, AgentScope? scope = null,
        Func<ProjectContext>? project = null, ProjectHooks? hooks = null,
        Func<CancellationToken, Task<RoleRoute>>? streamAssigned = null, SemaphoreSlim? questions = null, McpHub? mcp = null,
        AgentRunner? agents = null, GitCommitTool? gitCommit = null, BuildWaiter? builds = null, TokenTally? tokens = null)
    {
        _server = server;
        _accessToken = accessToken;
        _systemPrompt = systemPrompt;
        _files = files;
        _terminal = terminal;
        _ui = ui;
        _budget = budget;
        _commands = commands;
        _scope = scope;
        _project = project;
        _hooks = hooks;
        _route = streamAssigned ?? (_ => Task.FromResult(RoleRoute.Plain));
        _questions = questions ?? new SemaphoreSlim(1, 1);
        _mcp = mcp;
        _agents = agents;
        _gitCommit = gitCommit;
        _builds = builds;
        // Prefers the passed tally, then the work view's. Only when neither exists does a new
        // tally count usage that nothing else reads.
        _tokens = tokens ?? (terminal as WorkView)?.Tokens ?? new TokenTally();
    }

    /// <summary>The model's last text answer.</summary>
    public string? LastAnswer { get; private set; }

    /// <summary>How many messages the conversation holds.</summary>
    public int Length => _history.Count;

    /// <summary>
    /// Null when the terminal is not a WorkView; every place that shows output then falls back to
    /// plain lines.
    /// </summary>
    private WorkView? View => _terminal as WorkView;

    /// <summary>Starts the conversation over.</summary>
    public void Clear()
    {
        _history.Clear();
        // Dropping the summary too means System() goes back to the bare prompt.
        _summary = null;
        LastAnswer = null;
    }

    /// <summary>The tools this conversation offers now: the scope's, or all of them in the main one.</summary>
    private List<WireTool> Tools()
    {
        // Read once, so the skill definition and the scope filter below see the same project.
        var project = _project?.Invoke();
        var tools = new List<WireTool>(_files.Definitions);
        if (_commands is not null) tools.Add(ProjectCommandTool.Definition);
        if (_scope is null)
        {
            if (_agents?.Definition is { } agent) tools.Add(agent);
            if (project is not null && SkillTool.Definition(project) is { } skill) tools.Add(skill);
            if (_gitCommit is not null) tools.Add(GitCommitTool.Definition);
            if (_builds is { Available: true }) tools.Add(BuildWaiter.Definition);
        }
        if (_mcp is not null) tools.AddRange(_mcp.Tools.Select(t => t.Definition));
        // The scope filters every tool, file and MCP tools included. The agent, skill, commit and
        // build tools are only ever added when there is no scope.
        return _scope is null ? tools : [.. tools.Where(t => _scope.Allows(t.Name))];
    }

    /// <summary>Asks the model once: the task, then every round of tool calls until it answers.</summary>
    public async Task<TurnOutcome> AskAsync(string text, CancellationToken ct)
    {
        _history.Add(new WireMessage("user", [new WireBlock("text", text, null, null, null, null, null)]));
        // Counts calls over all rounds of this AskAsync, for the scope's ceiling.
        var steps = 0;
        // Allows at most one retry per AskAsync, not one per round.
        var retried = false;
        while (true)
        {
            // Route, tools and system are worked out again each round, so a change between rounds
            // reaches the next request.
            var route = await _route(ct);
            var tools = Tools();
            var system = System();
            // When compaction is not Compacted, the request still goes out with the full history.
            // After success the system must be rebuilt, because the summary is now part of it.
            if (ConversationLimits.LengthOf(system, _history, tools) >= route.Limits.CompactAt
                && await CompactAsync(ct) == CompactOutcome.Compacted)
                system = System();

            var answer = new StringBuilder();
            var calls = new List<StreamEvent.ToolCall>();
            // The spread copies the history, so messages added later do not change this request.
            var request = new WireRequest(system, [.. _history], tools, true, null, route.Role);
            var outcome = await _server.StreamAsync(_accessToken, request, route.Name, e =>
            {
                switch (e)
                {
                    case StreamEvent.Text t:
                        answer.Append(t.Value);
                        // An agent's words reach the developer only as its result, so only the main conversation streams.
                        if (_scope is not null) break;
                        if (View is { } view) view.Text(t.Value); else _terminal.Write(t.Value);
                        break;
                    case StreamEvent.ToolCall call:
                        calls.Add(call);
                        break;
                    case StreamEvent.Usage u:
                        _tokens.Add(u.Sent, u.Received);
                        break;
                }
                return Task.CompletedTask;
            }, ct);
            // EndText closes the streamed text. Without a view, a line break is written only when
            // text was shown.
            if (_scope is null && View is { } shown) shown.EndText();
            else if (_scope is null && answer.Length > 0) _terminal.WriteLine();

            if (outcome.End == StreamEnd.Refused)
                return await RefusedAsync(outcome.Refusal, ct);
            // A stream that broke off before saying anything is asked once more.
            if (outcome.End == StreamEnd.Interrupted && answer.Length == 0 && calls.Count == 0 && !retried)
            {
                retried = true;
                View?.NoteRetry();
                continue;
            }
            if (outcome.End == StreamEnd.Interrupted)
            {
                _terminal.WriteLine(_terminal.Style.Refusal(_ui.StreamBrokeOff));
                return TurnOutcome.Interrupted;
            }

            var blocks = new List<WireBlock>();
            if (answer.Length > 0) blocks.Add(new WireBlock("text", answer.ToString(), null, null, null, null, null));
            // Arguments that fail to parse become null. The tool_use block records them as {}
            // while RunCallsAsync answers that call with an error.
            var inputs = calls.Select(c => (Call: c, Input: InputOf(c.Arguments))).ToList();
            blocks.AddRange(inputs.Select(c => new WireBlock("tool_use", null, c.Call.Id, c.Call.Name, c.Input ?? Empty, null, null)));
            if (blocks.Count > 0) _history.Add(new WireMessage("assistant", blocks));
            if (calls.Count == 0)
            {
                LastAnswer = answer.ToString();
                return TurnOutcome.Answered;
            }

            // Example: MaxToolCalls 10, steps 8, three calls gives 11 > 10 and stops; two calls
            // (10) still run. The assistant message just added is removed so the history does not
            // end in tool_use blocks without results.
            if (_scope is not null && steps + calls.Count > _scope.MaxToolCalls)
            {
                _history.RemoveAt(_history.Count - 1);
                return TurnOutcome.Stopped;
            }
            steps += calls.Count;

            // Results are stored even when a stop came back, so every tool_use still has its
            // tool_result before the turn ends.
            var (results, stop) = await RunCallsAsync(inputs, ct);
            _history.Add(new WireMessage("user", results));
            if (stop is { } stopped) return stopped;
        }
    }

    /// <summary>Runs one round of calls; read-only agents asked for together run together.</summary>
    private async Task<(List<WireBlock> Results, TurnOutcome? Stop)> RunCallsAsync(
        List<(StreamEvent.ToolCall Call, JsonElement? Input)> calls, CancellationToken ct)
    {
        // Indexed by call position, so results keep the order of the calls even when some run
        // together.
        var results = new WireBlock[calls.Count];
        TurnOutcome? stop = null;
        var view = View;
        // The whole round is shown queued before any call starts.
        view?.Queue(calls.Select(c => (c.Call.Name, c.Input ?? Empty)));

        // Only agent calls whose input CallsReader accepts qualify to run together.
        var together = calls.Select((c, i) => (c, i))
            .Where(x => _agents is not null && x.c.Call.Name == AgentRunner.CallAgent && x.c.Input is { } input && _agents.CallsReader(input))
            .ToList();
        // Parallel running needs a view and at least two such calls. Otherwise the list is emptied
        // and every call runs one by one below.
        if (view is not null && together.Count > 1)
        {
            var shown = view.Together([.. together.Select(x => (x.c.Call.Name, x.c.Input!.Value))], AgentParallel.MaxTogether);
            // Example: five reader agents with MaxTogether 3 means three run at once and the other
            // two wait for a slot.
            using var slots = new SemaphoreSlim(AgentParallel.MaxTogether);
            await Task.WhenAll(together.Select(async (x, n) =>
            {
                await slots.WaitAsync(ct);
                try
                {
                    view.Run(shown[n]);
                    var (result, outcome) = await RunAsync(x.c.Call.Name, x.c.Input!.Value, ct);
                    // Several tasks may write this at once, but only ever the same value,
                    // BudgetStopped.
                    if (outcome == TurnOutcome.BudgetStopped) stop = outcome;
                    view.EndStep(result, shown[n]);
                    results[x.i] = ResultBlock(x.c.Call, result);
                }
                finally { slots.Release(); }
            }));
        }
        else together.Clear();

        for (var i = 0; i < calls.Count; i++)
        {
            if (together.Any(x => x.i == i)) continue;
            var (call, input) = calls[i];
            // Once a budget stop is seen, including one from the parallel group, each later call
            // gets an error result without running.
            if (stop is not null)
            {
                results[i] = ResultBlock(call, new ToolResult("Not carried out: the work was stopped.", true));
                continue;
            }
            if (input is null)
            {
                results[i] = ResultBlock(call, new ToolResult("The tool arguments are not valid JSON.", true));
                continue;
            }
            // Without a view, a plain step line stands in for the work view's step.
            if (view is not null) view.StartStep(call.Name, input.Value);
            else _terminal.WriteLine("● " + _ui.StepAction(call.Name) + "(" + WorkView.TargetOf(call.Name, input.Value) + ")");
            ToolResult result;
            try
            {
                (result, var outcome) = await RunAsync(call.Name, input.Value, ct);
                if (outcome is TurnOutcome.BudgetStopped) stop = outcome;
            }
            catch (OperationCanceledException)
            {
                view?.CancelStep();
                throw;
            }
            if (view is not null) view.EndStep(result);
            else foreach (var line in result.Report?.Lines ?? []) _terminal.WriteLine("  ⎿ " + line);
            results[i] = ResultBlock(call, result);
        }
        return ([.. results], stop);
    }

    /// <summary>One tool call, checked against the scope and the project hooks before and after it runs.</summary>
    private async Task<(ToolResult Result, TurnOutcome? Outcome)> RunAsync(string name, JsonElement input, CancellationToken ct)
    {
        // Checked here too, because the model may name a tool that was not offered to it.
        if (_scope is not null && !_scope.Allows(name))
            return (new ToolResult($"The tool '{name}' is not available to the agent '{_scope.Name}'.", true), null);
        // Agent calls skip the question semaphore. If they took it, the parallel reader agents
        // above would run one at a time.
        if (name == AgentRunner.CallAgent && _agents is not null)
        {
            // Before may refuse the call outright; After may replace its result.
            if (_hooks?.Before(name, input) is { } refusedAgent) return (Declined(refusedAgent), null);
            var (agentResult, outcome) = await _agents.RunForModelAsync(input, ct);
            return (_hooks?.After(name, input, agentResult) ?? agentResult, outcome);
        }

        // Calls that may ask the developer take turns, whichever conversation makes them.
        await _questions.WaitAsync(ct);
        try
        {
            // Hooks run inside the semaphore, so a hook's own prompt takes its turn like any
            // other.
            if (_hooks?.Before(name, input) is { } refused) return (Declined(refused), null);
            // The file tools always run. Each other tool runs only when its part was given, and
            // MCP tools are found by name. A name nothing matches comes back as an error result,
            // not an exception.
            var result = name switch
            {
                ProjectFileTools.ListFiles or ProjectFileTools.ReadFile or ProjectFileTools.WriteFile => _files.Execute(name, input),
                ProjectCommandTool.RunCommand when _commands is not null => await _commands.RunAsync(input, ct),
                SkillTool.UseSkill when _project is not null => SkillTool.Run(_project(), input, _terminal, _ui),
                GitCommitTool.Name when _gitCommit is not null => await _gitCommit.RunAsync(input, ct),
                BuildWaiter.ToolName when _builds is not null => await _builds.RunForModelAsync(input, ct),
                _ when _mcp?.Find(name) is { } tool => await _mcp.CallAsync(tool, input,
                    _project?.Invoke().AllowedSystemActions ?? McpAllowList.Parse(null), ct),
                _ => new ToolResult($"Unknown tool '{name}'.", true),
            };
            // The After hook sees the result before the model does and may replace it.
            return (_hooks?.After(name, input, result) ?? result, null);
        }
        finally { _questions.Release(); }
    }

    /// <summary>Replaces the history by a summary the model writes of it.</summary>
    public async Task<CompactOutcome> CompactAsync(CancellationToken ct)
    {
        if (_history.Count == 0) return CompactOutcome.Nothing;
        var route = await _route(ct);
        var summary = new StringBuilder();
        // The summary request offers no tools and keeps the current system, which includes any
        // earlier summary.
        var request = new WireRequest(System(), ConversationSummary.RequestOver(_history), [], true, null, route.Role);
        var outcome = await _server.StreamAsync(_accessToken, request, route.Name, e =>
        {
            if (e is StreamEvent.Text t) summary.Append(t.Value);
            else if (e is StreamEvent.Usage u) _tokens.Add(u.Sent, u.Received);
            return Task.CompletedTask;
        }, ct);
        // A stream cut at its length limit still counts when it wrote something. On failure the
        // history stays as it was.
        if (outcome.End is not (StreamEnd.Answered or StreamEnd.Length) || summary.ToString().Trim().Length == 0)
        {
            _terminal.WriteLine(_terminal.Style.Refusal(_ui.CompactFailed));
            return CompactOutcome.Failed;
        }

        var before = _history.Count;
        // A conversation that ends in a user's words keeps them, so the work goes on from the summary.
        var open = _history[^1] is { Role: "user" } last && last.Content.All(b => b.Type == "text") ? last : null;
        // A new summary replaces the previous one, which was already part of the request being
        // summarized.
        _summary = summary.ToString();
        _history.Clear();
        // Example: a history ending in a user message of tool_result blocks is not kept; a message
        // holding ConversationSummary.Continue takes its place.
        _history.Add(open ?? new WireMessage("user", [new WireBlock("text", ConversationSummary.Continue, null, null, null, null, null)]));
        _terminal.WriteLine(_ui.Compacted(before));
        return CompactOutcome.Compacted;
    }

    /// <summary>
    /// The prompt function is called each time, so mode and connected MCP servers are current in
    /// every request.
    /// </summary>
    private string System() => ConversationSummary.SystemWith(_systemPrompt(), _summary);

    /// <summary>Words a server refusal for the developer and gives the turn's outcome.</summary>
    private async Task<TurnOutcome> RefusedAsync(ServerRefusal? refusal, CancellationToken ct)
    {
        var kind = GatewayRefusals.KindOf(refusal);
        _terminal.WriteLine(_terminal.Style.Refusal(kind switch
        {
            RefusalKind.BudgetExhausted => _ui.RefusedBudget,
            RefusalKind.ProviderKeyMissing => _ui.RefusedProviderKey,
            RefusalKind.TrafficLimit => _ui.RefusedTraffic(refusal?.ResetsAtUtc),
            _ => _ui.ServerRefused(refusal?.Message ?? string.Empty),
        }));
        // Only budget exhaustion refreshes the gauge and returns BudgetStopped. Every other
        // refusal ends the turn as Refused.
        if (kind != RefusalKind.BudgetExhausted) return TurnOutcome.Refused;
        await _budget.RefreshAsync(ct);
        return TurnOutcome.BudgetStopped;
    }

    private static ToolResult Declined(ToolResult refusal)
        => refusal with { Report = new StepReport([refusal.Text], null, Failed: true, Declined: true) };

    private static WireBlock ResultBlock(StreamEvent.ToolCall call, ToolResult result)
        => new("tool_result", result.Text, null, call.Name, null, call.Id, result.IsError);

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>The call's arguments as JSON; empty arguments are an empty object, broken ones null.</summary>
    private static JsonElement? InputOf(string arguments)
    {
        // Empty or whitespace arguments count as a call with no arguments, not as broken JSON.
        if (string.IsNullOrWhiteSpace(arguments)) return Empty;
        try
        {
            using var document = JsonDocument.Parse(arguments);
            // Cloned because the using disposes the document, and its RootElement with it.
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }
}

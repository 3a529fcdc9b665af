/*
 * Connects the coding assistant to outside tool servers and runs their tools for the model.
 * StartAsync merges the personal and project server lists with this project's remembered answers,
 * asks the developer about any server not yet answered, saves the answers, then connects every
 * Pending server in parallel and reports each result. Each McpServer's State decides what happens
 * to it: only Connected servers feed Tools and Find, and the /mcp enable, login and logout
 * commands move servers between states later. CallAsync asks before risky calls, records each
 * answered call for CallMark and Succeeded, and shortens long answers. StartAsync has to run
 * before any server or tool is listed.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

/// <summary>
/// The systems connected at once. The lists here are computed each time they are read rather than cached, so turning
/// one on or off during a conversation changes the tools in the next reply.
/// </summary>
internal sealed partial class McpHub
{
    private readonly CredentialStore store;
    private readonly string projectRoot;
    private readonly ITerminal terminal;
    private readonly Ui ui;
    private readonly McpConnector connect;      // the way in; a test replaces it
    private readonly McpLogin? login;           // null where nobody is at a terminal (the client library)
    /// <summary>
    /// Holds the project's names first, then the personal servers the project does not name, in the
    /// order StartAsync adds them.
    /// </summary>
    private readonly List<McpServer> _servers = [];

    /// <summary>
    /// CallAsync cuts any answer longer than this, so a 45,000-character answer keeps 30,000 of
    /// them plus a note.
    /// </summary>
    internal const int MaxResultChars = 30_000;

    /// <summary>What of a tool's arguments is shown before it is shortened.</summary>
    internal const int ShownArgumentChars = 400;

    /// <summary>
    /// Holds one entry per call that got an answer: the action name and whether the result was not
    /// an error. Every read and write locks the list itself.
    /// </summary>
    private readonly List<(string Action, bool Succeeded)> _calls = [];

    /// <summary>
    /// A position in the call record that can be passed to Succeeded later, so that it only looks
    /// at calls made after this point.
    /// </summary>
    internal int CallMark { get { lock (_calls) return _calls.Count; } }

    /// <summary>
    /// Skips the first `since` entries and looks for a successful call whose action matches. With a
    /// mark of 3 and two calls recorded since, only those two are checked.
    /// </summary>
    internal bool Succeeded(int since, Func<string, bool> action)
    {
        lock (_calls) return _calls.Skip(since).Any(c => c.Succeeded && action(c.Action));
    }

    /// <param name="terminal">Where the approval questions are asked; tests pass a scripted one.</param>
    /// <param name="connect">The way the client library connects; tests replace it.</param>
    /// <param name="login">The way a kept sign-in is created; null where no one is at a terminal.</param>
    public McpHub(CredentialStore store, string projectRoot, ITerminal terminal, Ui ui,
        McpConnector connect, McpLogin? login = null)
    {
        this.store = store;
        this.projectRoot = projectRoot;
        this.terminal = terminal;
        this.ui = ui;
        this.connect = connect;
        this.login = login;
    }

    public IReadOnlyList<McpServer> Servers => _servers;

    /// <summary>The tools of the connected systems only. A system lists nothing until it is connected.</summary>
    public IReadOnlyList<McpTool> Tools => _servers.Where(s => s.State == McpState.Connected)
                                                   .SelectMany(s => s.Tools).ToList();

    public IReadOnlyList<string> ConnectedNames => _servers.Where(s => s.State == McpState.Connected)
                                                           .Select(s => s.Name).ToList();

    /// <summary>The connected tool with exactly this wire name, or null.</summary>
    public McpTool? Find(string wire) => Tools.FirstOrDefault(t => string.Equals(t.Wire, wire, StringComparison.Ordinal));

    /// <param name="ct">Ends the connecting.</param>
    public async Task StartAsync(CancellationToken ct)
    {
        // Startup only returns with no servers when both files are empty of servers and the
        // project enables nothing, so personal servers alone still go on to be offered.
        var personal = McpFiles.LoadPersonal(store);
        var project = McpFiles.LoadProject(projectRoot);
        if (personal.Servers.Count == 0 && project.Servers.Count == 0 && project.Enabled.Count == 0) return;

        var memory = McpFiles.LoadMemory(store);
        var key = McpFiles.ProjectKey(projectRoot);
        // Answers are kept per project key, and a project that was never answered starts with an
        // empty set.
        var answers = memory.Projects.TryGetValue(key, out var kept) ? kept : new McpProjectAnswers();
        var changed = false;

        // Every name the project declares or enables, compared without case. The first spelling
        // seen is kept.
        var names = project.Servers.Keys.Concat(project.Enabled)
                                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var name in names)
        {
            // A personal entry with the same name wins: the person's URL and headers are used, and
            // the server is Pending without a question because the project already asked for it.
            if (personal.Servers.TryGetValue(name, out var mine))
            {
                _servers.Add(Personal(name, mine, project, McpState.Pending)); continue;
            }
            // The project enables a name that neither file declares, so the server is Missing,
            // with an empty URL and no connection attempt.
            if (!project.Servers.TryGetValue(name, out var theirs))
            {
                _servers.Add(new McpServer(name, "", McpSource.Personal, new Dictionary<string, string>(), McpSystem.Unknown)
                { State = McpState.Missing });
                continue;
            }
            var shipped = McpGroups.SystemOf(theirs.System, theirs.Url);
            var added = new McpServer(name, theirs.Url, McpSource.Project, new Dictionary<string, string>(), shipped,
                McpGroups.Effective(shipped, null, ProjectGroups(project, name, theirs))) { State = McpState.NotApproved };
            _servers.Add(added);
            // An approval or refusal only counts for the exact URL it was given for. If the
            // project changes the URL, the question is asked again.
            if (answers.Approved.TryGetValue(name, out var yes) && yes == theirs.Url) { added.State = McpState.Pending; continue; }
            if (answers.Refused.TryGetValue(name, out var no) && no == theirs.Url) continue;

            terminal.Write(ui.McpApproveProjectServer(name, theirs.Url));
            var accepted = Ui.IsYes(terminal.ReadLine());
            (accepted ? answers.Approved : answers.Refused)[name] = theirs.Url;
            (accepted ? answers.Refused : answers.Approved).Remove(name);
            changed = true;
            if (accepted) added.State = McpState.Pending;
        }

        // Personal servers the project does not name start as NotEnabled. The developer is asked
        // whether to enable each one in this project unless it was declined here before.
        foreach (var (name, mine) in personal.Servers)
        {
            if (names.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            var added = Personal(name, mine, project, McpState.NotEnabled);
            _servers.Add(added);
            if (answers.Declined.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;

            terminal.Write(ui.McpEnableHere(name, mine.Url));
            // A no, and a yes whose write to the project file fails, are both remembered as
            // declined, so the question is not repeated at the next start. Enable is only tried
            // after a yes.
            if (!Ui.IsYes(terminal.ReadLine()) || !Enable(added))
            {
                answers.Declined.Add(name); changed = true;
            }
        }

        // The memory file is only written when an answer was added or changed.
        if (changed) { memory.Projects[key] = answers; store.SaveMcpProjects(memory); }

        // ConnectAsync catches its own failures and records them on the server, but a cancellation
        // of ct itself is not caught and leaves this method.
        await Task.WhenAll(_servers.Where(s => s.State == McpState.Pending).Select(s => ConnectAsync(s, ct)));
        // Servers still Pending, NotApproved or NotEnabled get no line here.
        foreach (var server in _servers)
            if (server.State == McpState.Connected) terminal.WriteLine(ui.McpConnected(server.Name, server.Tools.Count));
            else if (server.State == McpState.Failed) terminal.WriteLine(terminal.Style.Refusal(ui.McpFailed(server.Name, server.Error ?? "")));
            else if (server.State == McpState.Missing) terminal.WriteLine(ui.McpMissing(server.Name));
            else if (server.State is McpState.NeedsLogin or McpState.LoginExpired)
                terminal.WriteLine(ui.McpLoginHint(server.Name, server.State == McpState.LoginExpired));
    }

    /// <summary>
    /// A system this person asked for: their URL and headers, and their reading list where they keep their own.
    /// </summary>
    private static McpServer Personal(string name, McpServerEntry mine, McpServersFile project, McpState state)
    {
        // The server keeps the person's URL, takes empty headers when none are given, and gets
        // groups from McpGroups.Effective using the person's own groups and the project's groups
        // for that name.
        var shipped = McpGroups.SystemOf(mine.System, mine.Url);
        project.Servers.TryGetValue(name, out var theirs);
        return new McpServer(name, mine.Url, McpSource.Personal, mine.Headers ?? new Dictionary<string, string>(),
            shipped, McpGroups.Effective(shipped, mine.Groups, ProjectGroups(project, name, theirs)))
        { State = state };
    }

    /// <summary>This project's groups for the system; failing that, those of the system's own entry.</summary>
    private static List<string>? ProjectGroups(McpServersFile project, string name, McpServerEntry? theirs) =>
        project.Groups.TryGetValue(name, out var asked) ? asked : theirs?.Groups;

    /// <summary>The /mcp enable command: connect what was declined, and ask about what was never asked.</summary>
    public async Task EnableAsync(string name, CancellationToken ct)
    {
        // The command's name is matched without case.
        var server = _servers.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (server is null)
        {
            terminal.WriteLine(ui.McpUnknownServer(name, _servers.Select(s => s.Name).ToList())); return;
        }
        // A connected server is only reported and is not connected again.
        if (server.State == McpState.Connected) { terminal.WriteLine(ui.McpConnected(server.Name, server.Tools.Count)); return; }

        var memory = McpFiles.LoadMemory(store);
        var key = McpFiles.ProjectKey(projectRoot);
        var answers = memory.Projects.TryGetValue(key, out var kept) ? kept : new McpProjectAnswers();
        // Failed, NeedsLogin, LoginExpired and Pending match no case here, so they skip straight
        // to saving and another connection attempt.
        switch (server.State)
        {
            case McpState.NotEnabled:
                // When the project file cannot be written, nothing is saved and the server stays
                // NotEnabled.
                if (!Enable(server)) return;
                answers.Declined.RemoveAll(n => n.Equals(server.Name, StringComparison.OrdinalIgnoreCase));
                break;
            case McpState.NotApproved:
                terminal.Write(ui.McpApproveProjectServer(server.Name, server.Url));
                if (!Ui.IsYes(terminal.ReadLine())) return;
                // The approval is stored against the current URL and any earlier refusal is
                // dropped, matching what StartAsync checks.
                answers.Approved[server.Name] = server.Url; answers.Refused.Remove(server.Name);
                server.State = McpState.Pending;
                break;
            case McpState.Missing:
                terminal.WriteLine(ui.McpMissing(server.Name)); return;
        }
        // The memory is written on every path that reaches here, including retries whose answers
        // did not change.
        memory.Projects[key] = answers;
        store.SaveMcpProjects(memory);
        await ConnectAsync(server, ct);
        terminal.WriteLine(server.State == McpState.Connected
            ? ui.McpConnected(server.Name, server.Tools.Count)
            : terminal.Style.Refusal(ui.McpFailed(server.Name, server.Error ?? "")));
    }

    private bool Enable(McpServer server)
    {
        // Enabling writes the name into the project file. A false result leaves the server's state
        // as it was.
        if (!McpFiles.EnableInProject(projectRoot, server.Name))
        {
            terminal.WriteLine(terminal.Style.Refusal(ui.McpProjectFileBroken)); return false;
        }
        terminal.WriteLine(ui.McpEnabledHere(server.Name));
        server.State = McpState.Pending;
        return true;
    }

    /// <summary>
    /// Reaches and lists one server, with its kept sign-in where it has one. A refusal that asks for a sign-in
    /// marks the server as needing one rather than as failed.
    /// </summary>
    private async Task ConnectAsync(McpServer server, CancellationToken ct)
    {
        // Any early return below leaves the server Failed with its Error set, and only Attach sets
        // Connected.
        server.State = McpState.Failed;        // until the listing succeeds
        // The URL is checked with McpFiles.IsUsableUrl before any network use.
        if (!McpFiles.IsUsableUrl(server.Url)) { server.Error = ui.McpUrlNotUsable; return; }
        // Every ${NAME} in the headers must be set in the environment. The first unset name is
        // reported, and nothing is sent.
        if (!TryExpand(server.Headers, out var expanded, out var missing))
        {
            server.Error = ui.McpVariableMissing(missing); return;
        }

        // Any kept sign-in state other than None gives the connection a silent sign-in, including
        // one that may have run out, so the server can decide.
        var signIn = McpTokens.StateOf(store, server.Url, DateTimeOffset.UtcNow);
        var auth = signIn == McpSignIn.None ? null : McpLogin.Silent(store, server.Url);

        // One ceiling for reaching and listing together.
        using var ceiling = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One timer covers both connecting and listing, so a slow listing after a quick connect
        // still times out.
        ceiling.CancelAfter(SdkMcpConnection.ConnectCeiling);
        try
        {
            var connection = await connect(server.Name, new Uri(server.Url), server.HeadersFor(expanded), auth, ceiling.Token);
            IReadOnlyList<McpToolInfo> listed;
            // A connection whose listing fails is closed here, as nothing else keeps it.
            try { listed = await connection.ListToolsAsync(ceiling.Token); }
            catch { await connection.DisposeAsync(); throw; }
            Attach(server, connection, listed, auth is not null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout message is given whole seconds, so a ceiling of 30.5 seconds is shown as
            // 30.
            server.Error = ui.McpTimedOut((int)SdkMcpConnection.ConnectCeiling.TotalSeconds);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A refusal asking for sign-in becomes NeedsLogin when no sign-in was kept, or
            // LoginExpired when one was. Clearing Error makes startup show the sign-in hint
            // instead of a failure. Any other error keeps its message, passed through Ui.OneLine
            // with a limit of 200.
            if (McpLogin.Classify(error) == McpFailure.LoginRequired)
            {
                server.State = signIn == McpSignIn.None ? McpState.NeedsLogin : McpState.LoginExpired;
                server.Error = null;
            }
            else server.Error = Ui.OneLine(error.Message, 200);
        }
    }

    /// <summary>Makes a reached and listed server a connected one. Kept apart so a test can drive its state.</summary>
    private static void Attach(McpServer server, IMcpConnection connection, IReadOnlyList<McpToolInfo> listed, bool signedIn)
    {
        // The tools are rebuilt from this listing, and Error is cleared so an earlier failure is
        // not shown again.
        server.Connection = connection;
        server.Tools = ToolsOf(server, listed);
        server.State = McpState.Connected;
        server.SignedIn = signedIn;
        server.Error = null;
    }

    /// <summary>
    /// /mcp login: obtains a sign-in for one server and connects with it now, unless the server is not yet
    /// enabled in this project.
    /// </summary>
    public async Task LoginAsync(string name, CancellationToken ct)
    {
        // An unknown name is reported by Named, which lists the names that are known.
        var server = Named(name);
        // Without a login helper there is no terminal to sign in from, so the command does
        // nothing.
        if (server is null || login is null) return;
        if (server.State == McpState.NotApproved) { terminal.WriteLine(ui.McpApproveBeforeLogin(server.Name)); return; }
        if (server.State == McpState.Missing) { terminal.WriteLine(ui.McpMissing(server.Name)); return; }
        if (!McpFiles.IsUsableUrl(server.Url))
        {
            terminal.WriteLine(terminal.Style.Refusal(ui.McpFailed(server.Name, ui.McpUrlNotUsable))); return;
        }
        if (!TryExpand(server.Headers, out var expanded, out var missing))
        {
            terminal.WriteLine(terminal.Style.Refusal(ui.McpFailed(server.Name, ui.McpVariableMissing(missing)))); return;
        }

        // RunAsync gets server.Declares, so only declared tools should come back in the listing. A
        // null result ends the command with no change.
        var result = await login.RunAsync(server.Name, server.Url, server.HeadersFor(expanded), ct, server.Declares);
        if (result is null) return;
        // The fresh connection is closed and the state is left as NotEnabled. The developer has to
        // enable the server and then connect again.
        if (server.State == McpState.NotEnabled)
        {
            // Enabling comes first, here too: the connection is not kept.
            await result.Connection.DisposeAsync();
            terminal.WriteLine(ui.McpEnableAfterLogin(server.Name));
            return;
        }
        // Any old connection is closed before the new one is attached, so the server never holds
        // two.
        await DropConnectionAsync(server);
        // SignedIn shows whether a sign-in is now kept for this URL, not just whether the login
        // ran.
        Attach(server, result.Connection, result.Tools, McpTokens.Find(store, server.Url) is not null);
    }

    /// <summary>
    /// /mcp logout: forgets the kept sign-in for one server. Where there was one and the server is connected or
    /// its sign-in has expired, the connection is dropped and the server needs a sign-in again.
    /// </summary>
    public async Task LogoutAsync(string name, CancellationToken ct)
    {
        var server = Named(name);
        // Servers with an empty URL, such as Missing ones, have no sign-in to forget.
        if (server is null || login is null || server.Url.Length == 0) return;
        // This is checked before LogoutAsync, which would otherwise change what Find returns.
        var hadLogin = McpTokens.Find(store, server.Url) is not null;
        await login.LogoutAsync(server.Name, server.Url, ct);
        // A server that was connected without a kept sign-in stays connected. Only one that relied
        // on a sign-in is disconnected and marked NeedsLogin.
        if (hadLogin && server.State is McpState.Connected or McpState.LoginExpired)
        {
            await DropConnectionAsync(server);
            server.Tools = [];
            server.SignedIn = false;
            server.State = McpState.NeedsLogin;
        }
    }

    private McpServer? Named(string name)
    {
        var server = _servers.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (server is null)
            terminal.WriteLine(ui.McpUnknownServer(name, _servers.Select(s => s.Name).ToList()));
        return server;
    }

    /// <summary>
    /// The reference is cleared before disposing, so a failed dispose still leaves the server
    /// without a connection. Errors while closing are ignored, except OutOfMemoryException.
    /// </summary>
    private static async Task DropConnectionAsync(McpServer server)
    {
        if (server.Connection is not { } connection) return;
        server.Connection = null;
        try { await connection.DisposeAsync(); }
        catch (Exception closing) when (closing is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Hidden is reset and then counts only the tools that have no declared permission. A tool
    /// whose input schema is not a JSON object is skipped without being counted. When two tools map
    /// to the same wire name, compared without case, the first one is kept. A tool named Search on
    /// server docs is described as "[docs] " plus its description, or plus Search when it has none.
    /// Clone keeps the schema usable after the listing's JSON document is gone.
    /// </summary>
    private static List<McpTool> ToolsOf(McpServer owner, IReadOnlyList<McpToolInfo> listed)
    {
        var server = owner.Name;
        var tools = new List<McpTool>();
        owner.Hidden = 0;
        foreach (var tool in listed)
        {
            // No declared permission, no tool in this session; such tools are only counted.
            if (!owner.Declares(tool.Name)) { owner.Hidden++; continue; }
            var wire = McpNames.Wire(server, tool.Name);
            if (tool.InputSchema.ValueKind != JsonValueKind.Object) continue;            // no inputSchema to give
            if (tools.Any(t => t.Wire.Equals(wire, StringComparison.OrdinalIgnoreCase))) continue;
            var description = $"[{server}] {tool.Description ?? tool.Name}";
            tools.Add(new McpTool(server, tool.Name, wire, new WireTool(wire, description, tool.InputSchema.Clone())));
        }
        return tools;
    }

    internal static bool TryExpand(IReadOnlyDictionary<string, string> headers,
        out Dictionary<string, string> expanded, out string missing)
    {
        // Expanded header names are compared without case, like HTTP header names.
        expanded = new(StringComparer.OrdinalIgnoreCase);
        missing = "";
        foreach (var (key, value) in headers)
        {
            var absent = "";
            // "Bearer ${TOKEN}" with TOKEN set to abc becomes "Bearer abc". A value with no ${...}
            // is copied as it is, and "${1X}" does not match the pattern and stays literal.
            var text = Variable().Replace(value, m =>
            {
                var found = Environment.GetEnvironmentVariable(m.Groups[1].Value);
                // Only the first unset name in a value is kept. Unset variables are replaced by an
                // empty string, but the header is then refused.
                if (found is null && absent.Length == 0) absent = m.Groups[1].Value;
                return found ?? "";
            });
            // The first header with an unset variable stops the expansion, and `expanded` then
            // holds only the headers before it.
            if (absent.Length > 0) { missing = absent; return false; }
            expanded[key] = text;
        }
        return true;
    }

    /// <summary>
    /// Runs one system's tool by its own name, asking the developer first where McpAccess says so. An answer
    /// longer than MaxResultChars is cut, and the cut says so.
    /// </summary>
    public async Task<ToolResult> CallAsync(McpTool tool, JsonElement input, McpAllowList allowed, CancellationToken ct)
    {
        // Only a connected server whose name matches, without case, can run the call.
        var server = _servers.FirstOrDefault(s => s.State == McpState.Connected
                                               && s.Name.Equals(tool.Server, StringComparison.OrdinalIgnoreCase));
        if (server?.Connection is not { } connection)
            return new($"The system '{tool.Server}' is not connected now.", true);

        var approved = allowed.Allows(tool.Wire);
        var dangerous = McpAccess.IsDangerous(tool.Action, tool.Kind, input);
        // McpAccess decides from the tool's kind, the allow list and the danger check of this
        // input. Only an Asks decision stops to question the developer.
        if (McpAccess.Decide(tool.Kind, approved, dangerous) == McpDecision.Asks)
        {
            terminal.Write(ui.McpConfirm(tool.Server, tool.Action, tool.Kind, ArgumentsLine(input), dangerous));
            // Any answer that is not a yes returns an error result, and the call is not sent.
            if (!Ui.IsYes(terminal.ReadLine()))
                return new($"The developer declined the action {tool.Server}.{tool.Action}. It was not carried out.",
                    true, new([ui.NotCarriedOut], null, true, true));
        }

        McpCallResult result;
        // A cancellation by the caller's ct is not caught here. Other failures return an error
        // result and are not added to the call record.
        try { result = await connection.CallAsync(tool.Action, input, ct); }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A refusal asking for sign-in gives the model the /mcp login command to pass on,
            // instead of the server's own message.
            if (McpLogin.Classify(error) == McpFailure.LoginRequired)
            {
                // The hint is this program's own, not the server's words.
                var hint = ui.McpLoginHint(tool.Server, true);
                return new($"The system '{tool.Server}' needs the developer to sign in again (/mcp login {tool.Server}); {tool.Action} was not carried out.",
                    true, new([hint], Failed: true));
            }
            var said = Ui.OneLine(error.Message, 200);
            return new($"The system '{tool.Server}' did not carry out {tool.Action}: {said}",
                true, new([ui.McpCallFailed(said)], Failed: true));
        }

        // Every call that got an answer is recorded with whether it succeeded.
        lock (_calls) _calls.Add((tool.Action, !result.IsError));

        // The first line shown always gives the answer's full length, from before any cut.
        var text = result.Text;
        var shown = new List<string> { ui.McpAnswered(text.Length) };
        // A log action with a 45,000-character answer keeps the last 30,000 characters after a
        // note, and any other action keeps the first 30,000 followed by a note. The note makes the
        // final text a little longer than MaxResultChars.
        if (text.Length > MaxResultChars)
        {
            // A log ends with its newest lines, so its cut keeps the end; every other answer keeps its start.
            text = BuildLog.IsLogAction(tool.Action)
                ? $"[The beginning was cut off: the last {MaxResultChars} of {result.Text.Length} characters are shown.]\n"
                  + text[^MaxResultChars..]
                : string.Concat(text[..MaxResultChars], $"\n[The answer was cut off: {MaxResultChars} of {result.Text.Length} characters are shown.]");
            shown.Add(ui.McpAnswerCut(MaxResultChars, result.Text.Length));
        }
        // The result keeps the server's error flag whether or not the text was cut.
        return new(text, result.IsError, new(shown, Failed: result.IsError));
    }

    /// <summary>
    /// Calls one of a server's own declared reading actions over its live connection, for the program rather
    /// than the model. A needs-login refusal is told apart from other failures.
    /// </summary>
    internal async Task<McpCallResult> ReadByProgramAsync(McpServer server, McpTool tool, JsonElement input, CancellationToken ct)
    {
        // The program may only call reading actions that this server itself listed. Any other
        // request is refused without reaching the server.
        if (tool.Kind != McpActionKind.Read || !server.Tools.Contains(tool))
            return new(tool.Server + "." + tool.Action + " is not a declared reading action", true, true);
        if (server.State != McpState.Connected || server.Connection is not { } connection)
            return new("the system '" + tool.Server + "' is not connected now", true, true);
        // As in CallAsync, a cancellation by the caller's ct is not caught here.
        try { return await connection.CallAsync(tool.Action, input, ct); }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return McpLogin.Classify(error) == McpFailure.LoginRequired
                ? new("the system '" + tool.Server + "' needs a new sign-in: /mcp login " + tool.Server, true, true)
                : new(Ui.OneLine(error.Message, 200), true, false);
        }
    }

    /// <summary>What the person sees: what the call was sent.</summary>
    internal static string ArgumentsLine(JsonElement input) =>
        Ui.Printable(Ui.OneLine(input.ValueKind == JsonValueKind.Undefined ? "{}" : input.GetRawText(), ShownArgumentChars));

    /// <summary>
    /// Each connection is disposed in turn. An error while closing one is ignored, except
    /// OutOfMemoryException, so the others still close.
    /// </summary>
    public async ValueTask CloseAsync()
    {
        foreach (var server in _servers)
            if (server.Connection is { } connection)
                try { await connection.DisposeAsync(); }
                catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    // ${NAME}: a value that must stay a secret never lives in the settings file at all.
    [GeneratedRegex(@"\$\{([A-Za-z_][A-Za-z0-9_]*)\}")]
    private static partial Regex Variable();
}

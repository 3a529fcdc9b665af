/*
 * The program from its start: `mcp ...` goes to McpCommand; otherwise the machine signs in to the
 * QuataVia server (or checks in with its saved key), the parts of a session are built and joined,
 * the start screen is shown, the MCP servers start, and every typed line goes to the slash
 * commands, an agent, the team cycle, the commit flow or the chat, each task shown in the work view.
 */
namespace RalroRa.QuataVia;

/// <summary>What the program takes from the machine it runs on.</summary>
internal sealed record AppEnvironment(
    ITerminal Terminal,
    HttpMessageHandler Network,
    string? ServerSetting,
    CredentialStore Store,
    string ProjectRoot,
    Func<IOAuthCallbackListener> Listener,
    IBrowserLauncher Browser,
    Ui Ui,
    TimeProvider Clock,
    KeepAwake KeepAwake);

/// <summary>The program: one run, from its arguments to its exit code.</summary>
internal sealed class App(AppEnvironment env)
{
    /// <summary>The turn in flight; null between turns.</summary>
    private CancellationTokenSource? _turn;

    /// <summary>Cancels the turn in flight; false when there is none.</summary>
    public bool CancelCurrentTurn()
    {
        var turn = _turn;
        if (turn is null) return false;
        try { turn.Cancel(); } catch (ObjectDisposedException) { return false; }
        return true;
    }

    public async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        var (console, ui, store, root, network) = (env.Terminal, env.Ui, env.Store, env.ProjectRoot, env.Network);
        if (args.Length > 0 && args[0] == "mcp")
        {
            var mcpLogin = new McpLogin(store, env.Listener, env.Browser, console, ui, SdkMcpConnection.Using(network), network);
            return await McpCommand.RunAsync(args[1..], store, root, console, ui, mcpLogin, ct);
        }
        if (args.Length > 0)
        {
            console.WriteLine(ui.ProgramUsage);
            return 2;
        }
        if (!ServerAddress.TryResolve(env.ServerSetting, out var address))
        {
            console.WriteLine(ui.ServerAddressInvalid(ServerAddress.Variable, env.ServerSetting ?? string.Empty));
            return 1;
        }

        var server = new QuataViaServerClient(network, address!);
        MachineKey? key;
        try { key = await SignInAsync(server, ct); }
        catch (HttpRequestException error)
        {
            console.WriteLine(console.Style.Refusal(ui.ServerUnreachable(ServerAddress.Canonical(address!), error.Message)));
            return 1;
        }
        if (key is null) return 1;
        var token = key.AccessToken;

        // Every part of a session writes through the work view, so a task's steps land in it.
        var tokens = new TokenTally();
        var view = new WorkView(console, ui, env.Clock, tokens, new TaskLog(root, env.Clock, ui), root);
        var mode = new EditMode(store.LoadAutoMode());
        var personalSkills = Path.Combine(store.Directory, "skills");
        SlashCommands? slash = null;
        ProjectContext Project() => slash!.Project;
        var boundary = new ProjectBoundary(root, [store.Directory]);
        var hooks = new ProjectHooks(boundary, view, ui);
        var files = new ProjectFileTools(boundary, view, ui, mode, hooks);
        var commands = new ProjectCommandTool(boundary, view, ui, c => Project().AllowedCommands.Allows(c), () => slash!.Reload(), mode);
        var git = new ProcessGit(root);
        var gitCommit = new GitCommitTool(boundary, git, view, ui, mode);
        var connector = SdkMcpConnection.Using(network);
        var mcp = new McpHub(store, root, view, ui, connector,
            new McpLogin(store, env.Listener, env.Browser, view, ui, connector, network));
        await using var mcpScope = new McpScope(mcp);
        var budget = new BudgetGauge(server, token);
        var roles = new RoleBook(server, token, root, ui);
        var agents = new AgentRunner(server, token, Project, () => mode.AsksBeforeWrite, files, commands, view, ui, budget, roles, hooks, mcp);
        var builds = new BuildWaiter(mcp, git, view, ui, view);
        var chat = new ChatSession(server, token,
            () => Project().SystemPrompt(mode.AsksBeforeWrite, mcp.ConnectedNames) + GitCommitTool.PromptLine + "\n",
            files, view, ui, budget, commands: commands, project: Project, hooks: hooks,
            streamAssigned: turn => roles.RouteAsync(TeamRoles.Orchestrator, turn), questions: agents.Questions, mcp: mcp,
            agents: agents, gitCommit: gitCommit, builds: builds, tokens: tokens);
        var auto = new AutoModeSwitch(mode, store, root, view, ui, GitFolder.Check);
        var start = new StartScreen(view, ui) { Auto = auto };
        slash = new SlashCommands(view, ui, root, ProjectContext.Load(root, personalSkills),
            new MachineView(key.MachineName, key.ConnectedAtUtc), env.Clock, budget,
            new BrainSwitch(server, token, view, ui), new RolesCommand(roles, root, view, ui), personalSkills, network, auto, mcp, start);
        var commitFlow = new CommitFlow(new CommitCrew(agents, chat, gitCommit, git, mcp, Project, root, view), view, ui, view);
        var crew = new TeamCrew(agents, commands, commitFlow, git, view, builds);

        start.Show(Project(), await budget.RefreshAsync(ct));
        await mcp.StartAsync(ct);

        var pending = new Queue<string>();
        while (true)
        {
            var line = pending.Count > 0 ? pending.Dequeue()
                : console.ReadQuestion(ui, mode, budget.Current, view.ExpandLines, slash.Hints());
            if (line is null) return 0;
            if (line.Trim().Length == 0) continue;

            if (AgentRunner.TryParseMention(line, out var name, out var task))
            {
                await TaskAsync(view, pending, async turn =>
                    (await agents.RunMentionAsync(name, task, turn))?.Outcome, ct);
                continue;
            }

            var result = await slash.RunAsync(line, chat, ct);
            switch (result.Outcome)
            {
                case CommandOutcome.Exit:
                    return 0;
                case CommandOutcome.NotACommand:
                    await TaskAsync(view, pending, async turn =>
                    {
                        await gitCommit.TakeBaselineAsync(turn);
                        return await chat.AskAsync(line, turn);
                    }, ct);
                    break;
                case CommandOutcome.Skill:
                    await TaskAsync(view, pending, async turn => await chat.AskAsync(result.SkillText!, turn), ct);
                    break;
                case CommandOutcome.Team:
                    await TaskAsync(view, pending, async turn =>
                    {
                        await gitCommit.TakeBaselineAsync(turn);
                        var cycle = new TeamCycle(crew, view, ui, view);
                        return await cycle.RunAsync(result.Team!, turn) == TeamEnd.Converged
                            ? TurnOutcome.Answered : cycle.StoppedBy ?? TurnOutcome.Stopped;
                    }, ct);
                    break;
                case CommandOutcome.Commit:
                    await TaskAsync(view, pending, async turn =>
                    {
                        // A commit takes the changes already made, so none is held back as left over.
                        gitCommit.ForgetBaseline();
                        return await commitFlow.RunAsync(result.CommitWords ?? string.Empty, turn) == CommitEnd.Stopped
                            ? TurnOutcome.Stopped : TurnOutcome.Answered;
                    }, ct);
                    break;
            }
        }
    }

    /// <summary>
    /// Runs one task in the work view, cancellable on its own and with the machine kept awake. A
    /// task that finished hands on the lines typed while it ran; a null outcome means nothing ran.
    /// </summary>
    private async Task TaskAsync(WorkView view, Queue<string> pending, Func<CancellationToken, Task<TurnOutcome?>> work, CancellationToken ct)
    {
        using var awake = env.KeepAwake.Hold();
        using var turn = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _turn = turn;
        view.BeginTask();
        TurnOutcome? outcome;
        try { outcome = await work(turn.Token); }
        catch (OperationCanceledException) when (turn.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            view.CancelStep();
            outcome = TurnOutcome.Cancelled;
        }
        finally { _turn = null; }

        if (outcome is null)
        {
            view.DiscardTask();
            return;
        }
        var done = outcome is TurnOutcome.Answered;
        if (done)
            foreach (var asked in view.TakeAsked()) pending.Enqueue(asked);
        view.EndTask(done, outcome);
    }

    /// <summary>
    /// The saved key when the server still knows it; otherwise a new one through the browser.
    /// Null when the server refused: the reason is already shown.
    /// </summary>
    private async Task<MachineKey?> SignInAsync(QuataViaServerClient server, CancellationToken ct)
    {
        var (terminal, ui, store) = (env.Terminal, env.Ui, env.Store);
        if (store.LoadMachineKey() is { } saved)
        {
            var checkedIn = await server.CheckInAsync(saved.AccessToken, ct);
            if (checkedIn.Value is { } here) return saved with { MachineName = here.MachineName };
            terminal.WriteLine(terminal.Style.Refusal(ui.ServerRefused(checkedIn.Refusal!.Message)));
            if (!MachineKeyRules.DropsKey(checkedIn.Refusal)) return null;
            store.DeleteMachineKey();
            terminal.WriteLine(ui.MachineKeyDropped);
        }

        var started = await server.StartConnectAsync(Environment.MachineName, ct);
        if (started.Value is not { } request)
        {
            terminal.WriteLine(terminal.Style.Refusal(ui.ServerRefused(started.Refusal!.Message)));
            return null;
        }
        terminal.WriteLine(ui.ConnectMachine(request.BrowserUrl));
        env.Browser.Open(request.BrowserUrl);
        terminal.WriteLine(ui.WaitingForBrowser);
        var connected = await server.WaitForConnectAsync(request, ct);
        if (connected.Value is not { } granted)
        {
            terminal.WriteLine(terminal.Style.Refusal(ui.ServerRefused(connected.Refusal!.Message)));
            return null;
        }
        var key = new MachineKey(granted.AccessToken, granted.MachineId, granted.MachineName, env.Clock.GetUtcNow());
        store.SaveMachineKey(key);
        terminal.WriteLine(ui.MachineConnected(key.MachineName));
        return key;
    }
}

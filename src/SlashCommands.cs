/*
 * Answers the program's own slash commands typed at the terminal and turns any other slash word
 * into a call to a project skill. RunAsync splits the line into a lowercased name and the rest,
 * then either handles the command in place, returns a CommandResult telling the caller to exit,
 * commit, run a team round or send a skill prompt, or reports that the line is not a command. The
 * current ProjectContext is kept in Project and replaced by Reload after any command that writes
 * to disk, so later listings and skill lookups see those changes. Optional collaborators left null
 * make their commands print a "comes later" line instead of running.
 */
namespace RalroRa.QuataVia;

/// <summary>The slash commands the program answers itself.</summary>
internal sealed class SlashCommands
{
    public const string Help = "/help";
    public const string ClearCommand = "/clear";
    public const string Context = "/context";
    public const string StatusCommand = "/status";
    public const string Compact = "/compact";
    public const string Rules = "/rules";
    public const string Agents = "/agents";
    public const string Budget = "/budget";
    public const string Machine = "/machine";
    public const string Skills = "/skills";
    public const string Sets = "/sets";
    public const string Brain = "/brain";
    public const string Auto = "/auto";
    public const string Roles = "/roles";
    public const string Team = "/team";
    public const string Commit = "/commit";
    public const string Mcp = "/mcp";
    public const string Exit = "/exit";

    private const string SetsCatalogAddress = "https://sets.example/quatavia-sets";

    private readonly ITerminal terminal;
    private readonly Ui ui;
    private readonly string projectRoot;
    private readonly MachineView machine;
    private readonly TimeProvider clock;
    private readonly BudgetGauge budget;
    /// <summary>
    /// The optional collaborators below stay null when not supplied; brain, roles and auto then
    /// make their commands print CommandComesLater, start null makes /clear build a fresh
    /// StartScreen, and network null makes /sets use an UnreachableNetwork.
    /// </summary>
    private readonly BrainSwitch? brain;
    private readonly RolesCommand? roles;
    private readonly string? personalSkills;
    private readonly HttpMessageHandler? network;
    private readonly AutoModeSwitch? auto;
    private readonly McpHub? mcp;
    private readonly StartScreen? start;

    public SlashCommands(
        ITerminal terminal,
        Ui ui,
        string projectRoot,
        ProjectContext project,
        MachineView machine,
        TimeProvider clock,
        BudgetGauge budget,
        BrainSwitch? brain = null,
        RolesCommand? roles = null,
        string? personalSkills = null,
        HttpMessageHandler? network = null,
        AutoModeSwitch? auto = null,
        McpHub? mcp = null,
        StartScreen? start = null)
    {
        this.terminal = terminal;
        this.ui = ui;
        this.projectRoot = projectRoot;
        this.machine = machine;
        this.clock = clock;
        this.budget = budget;
        this.brain = brain;
        this.roles = roles;
        this.personalSkills = personalSkills;
        this.network = network;
        this.auto = auto;
        this.mcp = mcp;
        this.start = start;
        Project = project;
    }

    /// <summary>The commands that take an argument — <c>/sets</c>, <c>/brain</c> and <c>/team</c>.</summary>
    public static bool TakesArgument(string name) =>
        name is Sets or Brain or Team;

    /// <summary>
    /// Hints are built from the current Project, so they follow whatever the last Reload loaded.
    /// </summary>
    public IReadOnlyList<SlashHint> Hints() => SlashHints.Of(ui, Project);

    /// <summary>True for the commands that belong to the program itself, as opposed to user skills.</summary>
    public static bool IsProgramCommand(string name) => Known.Contains(name) || Later.Contains(name);

    /// <summary>
    /// Set only by the constructor and by Reload, so every listing reads the context loaded last.
    /// </summary>
    public ProjectContext Project { get; private set; }

    /// <summary>Makes what is on disk right now the project, after something here changed it.</summary>
    public ProjectContext Reload() =>
        Project = ProjectContext.Load(projectRoot, personalSkills);


    /// <summary>
    /// Leading whitespace is allowed, so "  /help" counts; an empty or all-space line does not.
    /// </summary>
    public static bool IsCommand(string line) => line.TrimStart().StartsWith('/');

    /// <summary>Answers a command, or reports that the line is not one.</summary>
    public async Task<CommandResult> RunAsync(string line, ChatSession chat, CancellationToken ct)
    {
        if (!IsCommand(line))
        {
            return CommandResult.NotACommand;
        }

        // Splits on any whitespace into at most two parts: "/Sets install foo" gives the name
        // "/sets" and the arguments "install foo". A lone "/" gives the name "/", which falls to
        // the default branch and then to CallSkill with an empty name.
        var split = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        var name = split[0].ToLowerInvariant();
        var arguments = split.Length > 1 ? split[1] : string.Empty;
        switch (name)
        {
            case Exit:
                return CommandResult.Exit;
            case Help:
                terminal.WriteLine(ui.CommandsTitle);
                foreach (var command in Known)
                {
                    terminal.WriteLine("  " + command + " — " + ui.CommandSummary(command));
                }

                break;
            case ClearCommand:
                // The conversation is emptied before the project is reloaded, so the start screen
                // shown next reflects both the empty chat and the disk as it is now.
                chat.Clear();
                Reload();
                (start ?? new StartScreen(terminal, ui)).Show(
                    Project,
                    await budget.RefreshAsync(ct));

                break;
            case Context:
                terminal.WriteLine(ui.ConversationLength(chat.Length));
                break;
            case Team:
                return RunTeam(arguments);
            case Commit:
                // The comparison ignores case, so "Setup" also installs; an empty argument is not
                // "setup" and is returned as the commit outcome with an empty string.
                var subcommand = arguments.Trim();
                if (!string.Equals(subcommand, "setup", StringComparison.OrdinalIgnoreCase))
                {
                    // Anything but "setup" is passed on as it was.
                    return new CommandResult(CommandOutcome.Commit, null, null, subcommand);
                }

                // Install writes files under the project, so Reload must follow before the lines
                // below report what was placed.
                var (agent, rules) = CommitSetup.Install(projectRoot, ui);
                Reload();
                terminal.WriteLine(ui.CommitSetupAgent(agent, Path.Combine(".quatavia/agents", "docs.md")));
                terminal.WriteLine(ui.CommitSetupRules(rules));
                break;
            case StatusCommand:
                terminal.WriteLine(ui.StatusIdle);
                break;
            case Compact:
                // Only the Nothing outcome prints here; any other compaction outcome is left to
                // ChatSession to report.
                if (await chat.CompactAsync(ct) == CompactOutcome.Nothing)
                {
                    terminal.WriteLine(ui.NothingToCompact);
                }

                break;
            case Rules:
                PrintRules();
                break;
            case Agents:
                PrintAgents();
                break;
            case Skills:
                PrintSkills();
                break;
            case Sets:
                await RunSetsAsync(arguments.Trim(), ct);
                break;
            case Budget:
                await PrintBudgetAsync(ct);
                break;
            case Auto:
                if (auto == null)
                {
                    terminal.WriteLine(ui.CommandComesLater);
                }
                else
                {
                    auto.Run(arguments);
                }

                break;
            case Mcp:
                // Gets the raw second part, untrimmed, or null when the line held only the name,
                // unlike the commands above that receive trimmed text.
                await McpCommand.SlashAsync(split.Length > 1 ? split[1] : null, mcp, terminal, ui, ct);
                break;
            case Brain:
                if (brain == null)
                {
                    terminal.WriteLine(ui.CommandComesLater);
                }
                else
                {
                    await brain.RunAsync(arguments.Trim(), ct);
                }

                break;
            case Roles:
                if (roles == null)
                {
                    terminal.WriteLine(ui.CommandComesLater);
                }
                else
                {
                    await roles.RunAsync(arguments.Trim(), ct);
                }

                break;
            case Machine:
                PrintMachine();
                break;
            default:
                // With Later empty, every name not matched above reaches CallSkill.
                if (Later.Contains(name))
                {
                    // Reserved for the program: it is switched off, not a bad name.
                    terminal.WriteLine(ui.CommandComesLater);
                }
                else
                {
                    // A skill's own name.
                    return CallSkill(name[1..], arguments.Trim());
                }

                break;
        }

        // Reached only by commands that end in break: when a program command also matches a
        // skill's name, the person is told the skill is hidden behind it. Commands that return
        // above skip this warning.
        if (Project.FindSkill(name[1..]) is { } shadowed)
        {
            terminal.WriteLine(ui.SkillNameTaken(shadowed.Name));
        }

        return CommandResult.Handled;
    }

    /// <summary>Runs one round of a flow — <c>/team [--flow &lt;name&gt;] [--task &lt;file&gt;] [&lt;task&gt;]</c>.</summary>
    private CommandResult RunTeam(string arguments)
    {
        // Flags are read from the front one at a time: "--flow review --task t.md fix bug" first
        // takes "review" as the flow and leaves "--task t.md fix bug", then takes "t.md" as the
        // task file and leaves "fix bug" as the task text.
        var rest = arguments.Trim();
        string? flowName = null;
        string? taskFile = null;
        while (rest.StartsWith("--", StringComparison.Ordinal))
        {
            var part = rest.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            var flag = part[0];
            var value = part.Length > 1 ? part[1] : null;
            // An unknown flag, or a flag with no value after it, stops parsing and reports the
            // missing task instead of guessing.
            if (flag is not ("--flow" or "--task") || value is null)
            {
                terminal.WriteLine(ui.TeamTaskMissing);
                return CommandResult.Handled;
            }

            if (flag == "--flow")
            {
                flowName = value;
            }
            else
            {
                taskFile = value;
            }

            rest = part.Length > 2 ? part[2].Trim() : string.Empty;
        }

        // A null flowName is passed on when no --flow was given; on failure Load returns null and
        // fills problem with the message to show.
        var flow = TeamFlows.Load(projectRoot, flowName, ui, out var problem);
        if (flow is null)
        {
            terminal.WriteLine(problem!);
            return CommandResult.Handled;
        }

        var task = rest;
        if (taskFile is not null)
        {
            // The task file must lie inside the project.
            var root = Path.GetFullPath(projectRoot);
            var path = Path.GetFullPath(taskFile, root);
            // A separator is appended to the root so that "/proj" becomes "/proj/" and a sibling
            // such as "/projects/x" does not pass; the root itself also fails, because it is not a
            // file.
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !File.Exists(path))
            {
                terminal.WriteLine(ui.TeamTaskFileMissing(taskFile));
                return CommandResult.Handled;
            }

            // The file's text comes first and any text typed after the flags is added after a
            // blank line.
            task = File.ReadAllText(path).Trim() + (rest.Length > 0 ? "\n\n" + rest : string.Empty);
        }

        // An empty task shows the flow instead of running it. The missing-task warning is added
        // only when flags were typed and no task file was given, e.g. "/team --flow review"; a
        // plain "/team" just shows the flow.
        if (task.Trim().Length == 0)
        {
            PrintTeam(flow);
            if (taskFile is null && arguments.Trim().Length > 0)
            {
                // The line held only flags — there is no task in it.
                terminal.WriteLine(ui.TeamTaskMissing);
            }

            return CommandResult.Handled;
        }

        // A flow without a check is refused here, before a Team outcome could be returned.
        if (flow.Check is null)
        {
            terminal.WriteLine(ui.TeamNoCheck(flow.Name));
            return CommandResult.Handled;
        }

        return new CommandResult(CommandOutcome.Team, null, new TeamTask(task.Trim(), flow), null);
    }

    private void PrintTeam(TeamFlow flow)
    {
        const string orchestrator = "оркестратор";

        // What the round is made of, and which agent plays which part — read, not run.
        terminal.WriteLine(ui.TeamFlowTitle(flow));
        terminal.WriteLine(ui.TeamFlowFirstRound(flow));
        terminal.WriteLine(ui.TeamFlowNextRounds(flow));
        terminal.WriteLine(ui.TeamFlowLimits(flow));
        if (flow.Check is null)
        {
            terminal.WriteLine(ui.TeamNoCheck(flow.Name));
        }

        var names = RolesFile.Load(projectRoot);
        terminal.WriteLine(ui.TeamRolesTitle);
        foreach (var conflict in names.Conflicts)
        {
            terminal.WriteLine(ui.RolesFileConflict(".quatavia/roles.md", conflict.Role, conflict.Kept, conflict.Dropped));
        }

        // The roles listed are the steps, then fix, then review when there is one, then the
        // orchestrator; Distinct keeps first occurrences in that order, so steps [a, b] with fix b
        // and no review give a, b, orchestrator.
        var needed = flow.Steps.Concat([flow.Fix, .. flow.Review is { } review ? new[] { review } : []])
            .Concat([orchestrator]).Distinct(StringComparer.Ordinal);
        foreach (var role in needed)
        {
            // The orchestrator is never matched to an agent. Other roles take the first project
            // agent whose canonical role equals them; when none matches, the role itself is shown
            // as the name and flagged as having no agent.
            var agent = role == orchestrator
                ? null
                : Project.Agents.FirstOrDefault(a => TeamRoles.Canonical(a.Role) == role);
            terminal.WriteLine(role == orchestrator
                ? ui.TeamOrchestratorLine(names.NameOf(role))
                : ui.TeamRoleLine(role, agent?.Name ?? role, agent is null, names.NameOf(role)));
        }
    }

    /// <summary>Asks a skill, named as its own command, for its body.</summary>
    private CommandResult CallSkill(string name, string arguments)
    {
        // An empty name, as from a lone "/", skips the lookup. The reply is UnknownCommand when
        // the name is empty or the project has no skills at all, and UnknownSkill otherwise.
        var skill = name.Length == 0 ? null : Project.FindSkill(name);
        if (skill == null)
        {
            terminal.WriteLine(name.Length == 0 || Project.Skills.Count == 0
                ? ui.UnknownCommand
                : ui.UnknownSkill(name));

            return CommandResult.Handled;
        }

        // The checks run in this order: a skill broken on load, then one not meant to be called by
        // a person, then a body that cannot be read. Each stops with a message, so only a
        // readable, callable skill reaches the model.
        if (skill.Defect is { } defect)
        {
            // A broken skill is said broken, not quietly written as one that exists.
            terminal.WriteLine(ui.SkillBroken(skill.Name, defect));
            return CommandResult.Handled;
        }

        if (!skill.UserInvocable)
        {
            terminal.WriteLine(ui.SkillNotForUser(skill.Name));
            return CommandResult.Handled;
        }

        var body = SkillFile.ReadBody(skill);
        if (body.Text is null)
        {
            terminal.WriteLine(ui.SkillBroken(skill.Name, body.Defect));
            return CommandResult.Handled;
        }

        terminal.WriteLine(ui.SkillCalled(skill.Name));
        return new CommandResult(CommandOutcome.Skill, SkillPrompt(body.Text, arguments));
    }

    /// <summary>The prompt a skill's body reaches the model under — <paramref name="arguments" /> after it, when there are any.</summary>
    internal static string SkillPrompt(string body, string arguments) =>
        arguments.Length == 0 ? body : body + "\n\n" + arguments;

    private void PrintSkills()
    {
        if (Project.Skills.Count == 0)
        {
            terminal.WriteLine(ui.NoSkills(
                Path.Combine(Project.Root, ".quatavia", "skills"),
                personalSkills));

            return;
        }

        // The title counts only skills that are not shadowed, while the loop lists every skill;
        // each line is flagged when its lowercased slash name collides with a program command.
        terminal.WriteLine(ui.SkillsTitle(Project.Skills.Count(s => s.ShadowedBy is null)));
        foreach (var skill in Project.Skills)
        {
            terminal.WriteLine(ui.SkillLine(skill, IsProgramCommand("/" + skill.Name.ToLowerInvariant())));
        }
    }

    private async Task RunSetsAsync(string arguments, CancellationToken ct)
    {
        var words = arguments.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            PrintSets();
            return;
        }

        var action = words[0].ToLowerInvariant();
        var target = words.Length > 1 ? words[1] : null;
        // Accepted forms: "install" alone lists the catalog, "install name", "update" with or
        // without a name, and "remove name". More than two words, "remove" without a name, any
        // other action, or a name that IsSafeName rejects print the usage.
        if (words.Length > 2 || (action == "remove" && target is null) || action is not ("install" or "update" or "remove") || (target is not null && !SetCatalog.IsSafeName(target)))
        {
            terminal.WriteLine(ui.SetsUsage);
            return;
        }

        // Each run builds a fresh ProjectSets over the injected handler, or over one that cannot
        // reach the network when none was given.
        var sets = new ProjectSets(projectRoot, network ?? new UnreachableNetwork(), clock);
        if (action == "install" && target is null)
        {
            var catalog = await sets.CatalogAsync(ct);
            if (catalog.Failure is not null)
            {
                terminal.WriteLine(terminal.Style.Refusal(ui.SetCatalogUnavailable(catalog.Failure)));
                return;
            }

            terminal.WriteLine(ui.SetCatalogTitle(SetsCatalogAddress, catalog.Sets.Count));
            foreach (var offered in catalog.Sets.Values.OrderBy(s => s.Name, StringComparer.Ordinal))
            {
                terminal.WriteLine(ui.SetInCatalogLine(offered.Name, offered.Description));
            }

            return;
        }

        // Install and remove each produce exactly one change, so only update can return an empty
        // list; that case is reported as no sets installed.
        IReadOnlyList<SetChange> changes = action switch
        {
            "install" => [await sets.InstallAsync(target!, ct)],
            "update" => await sets.UpdateAsync(target, ct),
            _ => [sets.Remove(target!)]
        };
        if (changes.Count == 0)
        {
            terminal.WriteLine(ui.NoSetsInstalled);
            return;
        }

        // Reload runs before the changes are printed so that ShadowLines and AfterInstall see the
        // skills, agents and hooks the change brought in.
        Reload();
        foreach (var change in changes)
        {
            foreach (var line in ui.SetChangeLines(change))
            {
                // Only the four successful outcomes print plainly; every other outcome's lines are
                // styled as a refusal.
                terminal.WriteLine(change.Outcome is SetOutcome.Installed or SetOutcome.Updated or SetOutcome.Removed or SetOutcome.AlreadyCurrent
                    ? line : terminal.Style.Refusal(line));
            }

            // Shadowing is reported only after a set's files arrive through install or update; a
            // removed or already current set gets no shadow lines.
            if (change.Outcome is SetOutcome.Installed or SetOutcome.Updated)
            {
                foreach (var line in ShadowLines(change.Name))
                {
                    terminal.WriteLine(line);
                }
            }

            if (change.Outcome == SetOutcome.Installed)
            {
                AfterInstall(change.Name);
            }
        }
    }

    /// <summary>What follows an install — offering the set's own rules, then its own guidance.</summary>
    private void AfterInstall(string name)
    {
        // A null file means the set brings no rules template, and only the guidance below is
        // shown.
        var file = ProjectSets.RulesTemplateOf(projectRoot, name);
        if (file is not null)
        {
            if (File.Exists(Path.Combine(projectRoot, "quatavia.md")))
            {
                // A project's own rules are not replaced by a set behind the person's back.
                terminal.WriteLine(ui.SetRulesTemplateKept(file));
            }
            else
            {
                terminal.Write(ui.SetRulesTemplateQuestion(file));
                // The template is placed only when the answer is yes and Place succeeds; either a
                // no or a failed placement prints the not-placed line. Reload follows a placement
                // so the new rules become the project's rules.
                if (Ui.IsYes(terminal.ReadLine()) && SetRulesTemplate.Place(projectRoot, name))
                {
                    terminal.WriteLine(ui.SetRulesTemplatePlaced(file));
                    Reload();
                }
                else
                {
                    terminal.WriteLine(ui.SetRulesTemplateNotPlaced(file));
                }
            }
        }

        // The set's guidance for the person.
        var guidance = ProjectSets.AfterInstallLines(projectRoot, name);
        if (guidance.Count > 0)
        {
            terminal.WriteLine(ui.SetAfterInstallTitle(name));
            foreach (var line in guidance)
            {
                // Each guidance line is trimmed and indented by two spaces.
                terminal.WriteLine("  " + line.Trim());
            }
        }
    }

    private void PrintSets()
    {
        terminal.WriteLine(ui.SetCatalogAddress(SetsCatalogAddress));
        var installed = ProjectSets.Installed(projectRoot);
        if (installed.Count == 0)
        {
            terminal.WriteLine(ui.NoSetsInstalled);
            return;
        }

        terminal.WriteLine(ui.SetsTitle(installed.Count));
        foreach (var set in installed)
        {
            // A set whose manifest could not be read is listed as broken, pointing at its
            // set.json, and its counts and shadowing are skipped.
            if (set.Manifest is null)
            {
                terminal.WriteLine(terminal.Style.Refusal(ui.SetBroken(set.Name, ".quatavia/sets/" + set.Name + "/set.json")));
                continue;
            }

            var setFile = Path.Combine(set.Folder, "SET.md");
            var description = File.Exists(setFile) ? SetCatalog.DescriptionOf(File.ReadAllText(setFile)) : null;
            var (hooks, shadowedHooks, _) = HookFile.LoadWithShadowed(projectRoot);
            // The agent and hook counts include shadowed ones, so they show everything the set
            // brought; the skill count uses Project.Skills, which also holds shadowed skills.
            terminal.WriteLine(ui.SetLine(set.Name, description, set.Manifest.Version,
                Project.Skills.Count(s => s.Set == set.Name),
                Project.Agents.Count(a => a.Set == set.Name) + Project.ShadowedAgents.Count(a => a.Set == set.Name),
                hooks.Concat(shadowedHooks).Count(h => h.Set == set.Name)));
            foreach (var line in ShadowLines(set.Name))
            {
                terminal.WriteLine(line);
            }

            foreach (var file in ProjectSets.EditedFiles(set))
            {
                terminal.WriteLine(ui.SetFileEdited(file));
            }
        }

        terminal.WriteLine(ui.SetsUsage);
    }

    /// <summary>Names the things of this set that lost to something else — its shadowed skills, agents and hooks.</summary>
    private IEnumerable<string> ShadowLines(string set)
    {
        foreach (var skill in Project.Skills.Where(s => s.Set == set && s.ShadowedBy is not null))
        {
            var winner = Project.FindSkill(skill.Name);
            yield return ui.SetSkillShadowed(skill.Name, ui.SkillLevelName(skill.ShadowedBy!.Value, winner?.Set));
        }

        foreach (var agent in Project.ShadowedAgents.Where(a => a.Set == set))
        {
            yield return ui.SetAgentShadowed(agent.Name, agent.ShadowedBy?.Set);
        }

        var (_, shadowedHooks, _) = HookFile.LoadWithShadowed(projectRoot);
        foreach (var hook in shadowedHooks.Where(h => h.Set == set))
        {
            yield return ui.SetHookShadowed(hook.Name, hook.ShadowedBy?.Set);
        }
    }

    private void PrintRules()
    {
        // The path shown comes from Project.Root rather than projectRoot; a null Rules means no
        // rules file was loaded.
        var file = Path.Combine(Project.Root, "quatavia.md");
        if (Project.Rules == null)
        {
            terminal.WriteLine(ui.NoRules(file));
            return;
        }

        terminal.WriteLine(ui.RulesTitle(file));
        terminal.WriteLine(Project.Rules.TrimEnd());
    }

    private void PrintAgents()
    {
        var folder = Path.Combine(Project.Root, ".quatavia", "agents");
        if (Project.Agents.Count == 0)
        {
            terminal.WriteLine(ui.NoAgents(folder));
            return;
        }

        // The title counts only active agents; shadowed agents are listed after them under the
        // same title.
        terminal.WriteLine(ui.AgentsTitle(folder, Project.Agents.Count));
        foreach (var agent in Project.Agents)
        {
            terminal.WriteLine(ui.AgentLine(agent));
        }

        foreach (var agent in Project.ShadowedAgents)
        {
            terminal.WriteLine(ui.AgentLine(agent));
        }
    }

    private async Task PrintBudgetAsync(CancellationToken ct)
    {
        terminal.WriteLine(QuataViaHeader.BudgetLine(ui, await budget.RefreshAsync(ct), terminal.Style));
    }

    private void PrintMachine()
    {
        terminal.WriteLine(ui.MachineName(machine.Name));
        // A missing connection time is passed on as null; otherwise the UTC time is shown in the
        // clock's local time zone, formatted with the invariant culture so the digits and
        // separators do not depend on the machine's culture.
        terminal.WriteLine(ui.MachineConnectedAt(machine.ConnectedAtUtc is { } at
            ? TimeZoneInfo.ConvertTime(at, clock.LocalTimeZone).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : null));
        terminal.WriteLine(ui.ProgramVersion("quatavia " + ProgramInfo.Version));
        terminal.WriteLine(ui.MachineRevokedOnlyByOwner);
    }

    /// <summary>Every command the program answers, in the order <c>/help</c> lists them.</summary>
    public static readonly IReadOnlyList<string> Known = [Help, ClearCommand, Context, StatusCommand, Compact, Rules, Agents, Roles, Team, Commit, Skills, Sets, Mcp, Budget, Brain, Auto, Machine, Exit];

    // No command is reserved at present.
    public static readonly IReadOnlyList<string> Later = [];
}

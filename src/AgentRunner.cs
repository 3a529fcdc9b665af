/*
 * Runs a project agent in a separate chat session and offers that run to the model as the
 * call_agent tool. Three entry points lead into RunAsync: RunForModelAsync for a model's tool
 * call, RunMentionAsync for a user's @-line and RunRoleAsync for a team role. The user path runs
 * the hooks both before and after the run, and the role path runs them only before. RunAsync
 * builds a ChatSession limited to the agent's tools and step count, routes it by role and asks it
 * once. Every session it builds gets the same Questions semaphore, and Project is invoked at each
 * use rather than kept as a snapshot.
 */
using ModelContextProtocol.Client;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>
/// Запускает агентов проекта. Каждый агент работает в собственном разговоре,
/// со своими инструментами и своим пределом шагов, и возвращает только
/// итоговый результат.
/// </summary>
internal sealed class AgentRunner
{
	/// <summary>
	/// Name of the tool in Definition, and the key passed to the hooks on user and role runs.
	/// </summary>
	public const string CallAgent = "call_agent";

	internal const int MaxToolCalls = 8;

	/// <summary>
	/// Сколько знаков результата агента показывается в одной строке.
	/// </summary>
	internal const int ShownResultChars = 300;

	private readonly QuataViaServerClient Server;
	private readonly string AccessToken;
	/// <summary>
	/// Invoked at each use, so agent lookups and the tool schema follow whatever project the
	/// delegate returns at that moment.
	/// </summary>
	private readonly Func<ProjectContext> Project;
	/// <summary>
	/// Read each time an agent's system prompt is built, not at construction.
	/// </summary>
	private readonly Func<bool> AsksBeforeWrite;
	private readonly ProjectFileTools Files;
	private readonly ProjectCommandTool Commands;
	private readonly ITerminal Terminal;
	private readonly Ui Ui;
	private readonly BudgetGauge Budget;

	/// <summary>
	/// Выбор модели по роли агента. Null — роли не настроены.
	/// </summary>
	private readonly RoleBook? Roles;

	/// <summary>
	/// Проверки до и после вызова агента. Null — проверок нет.
	/// </summary>
	private readonly ProjectHooks? Hooks;

	/// <summary>
	/// Инструменты MCP. Null — их нет.
	/// </summary>
	private readonly McpHub? Mcp;

	/// <summary>
	/// Вопросы пользователю задаются по одному.
	/// </summary>
	internal SemaphoreSlim Questions { get; } = new(1, 1);

	public AgentRunner(QuataViaServerClient server, string accessToken, Func<ProjectContext> project,
		Func<bool> asksBeforeWrite, ProjectFileTools files, ProjectCommandTool commands,
		ITerminal terminal, Ui ui, BudgetGauge budget, RoleBook? roles = null, ProjectHooks? hooks = null, McpHub? mcp = null)
	{
		Server = server;
		AccessToken = accessToken;
		Project = project;
		AsksBeforeWrite = asksBeforeWrite;
		Files = files;
		Commands = commands;
		Terminal = terminal;
		Ui = ui;
		Budget = budget;
		Roles = roles;
		Hooks = hooks;
		Mcp = mcp;
	}

	/// <summary>
	/// Число вызовов агента: из его файла, иначе — по его роли.
	/// </summary>
	internal static int StepsOf(ProjectAgent agent) => TeamRoles.StepsOf(agent.Steps, agent.Role);

	/// <summary>true — вызов указывает существующего агента с задачей,
	/// и этот агент только читает.</summary>
	public bool CallsReader(JsonElement input)
	{
		// A missing or non-string agent, or a blank task, never counts as a reader call.
		var name = StringOf(input, "agent");
		if (name is null || string.IsNullOrWhiteSpace(StringOf(input, "task")))
		{
			return false;
		}

		// An unknown name gives false; for a known agent the read-only test is left to
		// AgentParallel.Reads.
		var target = Project().FindAgent(name);
		return target is not null && AgentParallel.Reads(target);
	}

	public WireTool? Definition
	{
		get
		{
			var names = Project().Agents.Select(a => a.Name).ToList();
			// With no agents the property is null, so no call_agent tool is built.
			if (names.Count == 0)
			{
				return null;
			}

			// The agent property's enum holds the current agent names, so the schema tracks the
			// project's agent list; @enum escapes the C# keyword.
			var schema = JsonSerializer.Serialize(new
			{
				type = "object",
				properties = new
				{
					agent = new { type = "string", @enum = names, description = "The agent's name." },
					task = new { type = "string", description = "The task for the agent, complete and self-contained: the agent does not see this conversation." },
				},
				required = new[] { "agent", "task" },
			});

			using var document = JsonDocument.Parse(schema);
			// Clone is required because the using statement disposes the document, which would
			// invalidate RootElement.
			return new WireTool(CallAgent, "Give a task to a project agent. The agent works in its own conversation with its own tools and returns only its final result.", document.RootElement.Clone());
		}
	}

	/// <summary>
	/// Разбирает строку <c>@имя задача</c>: имя обрывается на первом пробеле,
	/// остаток — задача целиком.
	/// </summary>
	public static bool TryParseMention(string line, out string name, out string task)
	{
		var trimmed = line.TrimStart();
		name = task = string.Empty;
		if (!trimmed.StartsWith('@'))
		{
			return false;
		}

		// Example: "  @fix  the bug now" gives name "fix" and task "the bug now"; a null separator
		// array splits on whitespace into at most two parts.
		var body = trimmed[1..];
		var parts = body.Split((char[]?)null, 2, System.StringSplitOptions.RemoveEmptyEntries);
		name = parts.Length > 0 ? parts[0] : string.Empty;
		task = parts.Length > 1 ? parts[1].Trim() : string.Empty;
		// Any line starting with @ returns true, even "@" alone with an empty name and task;
		// RunMentionAsync rejects those.
		return true;
	}

	/// <summary>
	/// Вызов агента моделью. Ошибка прогона возвращается модели как
	/// результат-ошибка.
	/// </summary>
	public async Task<(ToolResult Result, TurnOutcome Outcome)> RunForModelAsync(JsonElement input, CancellationToken ct)
	{
		var name = StringOf(input, "agent");
		var task = StringOf(input, "task");
		if (name is null || Project().FindAgent(name) is not { } agent)
		{
			return (new ToolResult($"There is no project agent '{name}'. Agents: {string.Join(", ", Project().Agents.Select(a => a.Name))}.", true, null), TurnOutcome.Refused);
		}

		if (string.IsNullOrWhiteSpace(task))
		{
			return (new ToolResult("The 'task' argument is required.", true, null), TurnOutcome.Refused);
		}

		// calledByModel only changes the wording of the cancellation message.
		var outcome = await RunAsync(agent, task, calledByModel: true, ct);
		if (outcome is { Outcome: TurnOutcome.Answered, Result: { } result })
		{
			// The model gets the full result; the report keeps a one-line preview of at most 300
			// characters and the result's line count.
			return (new ToolResult(result, false, new StepReport([Shorten(result)], ProjectFileTools.LinesOf(result))), TurnOutcome.Answered);
		}

		// Any other outcome becomes an error result worded by ForModel, and that outcome is passed
		// back to the caller.
		return (new ToolResult(ForModel(agent, outcome.Outcome), true, new StepReport(Array.Empty<string>(), null, Failed: true)), outcome.Outcome);
	}

	/// <summary>
	/// Запуск агента по @-строке пользователя. Неизвестный агент или пустая
	/// задача — без прогона (null).
	/// </summary>
	public async Task<AgentOutcome?> RunMentionAsync(string name, string task, CancellationToken ct)
	{
		var context = Project();
		var agent = context.FindAgent(name);
		if (agent is null)
		{
			Terminal.WriteLine(Ui.UnknownAgent(name, [.. context.Agents.Select(a => a.Name)]));
			return null;
		}

		// TryParseMention trims the task, so a whitespace-only task arrives here empty.
		if (task.Length == 0)
		{
			Terminal.WriteLine(Ui.AgentTaskMissing(agent.Name));
			return null;
		}

		Terminal.WriteLine(Ui.AgentCalled(agent.Name));
		var input = InputOf(agent.Name, task);
		// Any non-null answer from Before refuses the run before the agent starts.
		if (Hooks?.Before(CallAgent, input) is not null)
		{
			return new AgentOutcome(TurnOutcome.Refused, null);
		}

		var outcome = await RunAsync(agent, task, calledByModel: false, ct);
		if (outcome is { Outcome: TurnOutcome.Answered, Result: { } result })
		{
			Terminal.WriteLine(result);
			Terminal.WriteLine(Ui.AgentDone(agent.Name));
			// A failing After check drops the result from the outcome, but the outcome stays
			// Answered and the result has already been printed.
			if (Hooks?.After(CallAgent, input, new ToolResult(result, false)).IsError == true)
			{
				return outcome with { Result = null };
			}
		}

		return outcome;
	}

	/// <summary>
	/// Агент роли: первый агент проекта с этой ролью, иначе встроенный.
	/// </summary>
	internal ProjectAgent RoleAgent(string role)
		=> Project().Agents.FirstOrDefault(a => TeamRoles.Canonical(a.Role) == role) ?? BuiltInRoleAgent(role);

	internal string RoleAgentName(string role) => RoleAgent(role).Name;

	/// <summary>
	/// Встроенный агент роли: ревью только читает, остальные роли
	/// читают, пишут файлы и запускают команды.
	/// </summary>
	internal static ProjectAgent BuiltInRoleAgent(string role)
	{
		// Only the exact review role string gets the read-only tool set; any other role, unknown
		// ones included, gets file writing and commands. The agent's name equals the role.
		if (role != "ревью")
		{
			return new ProjectAgent(role, "You do your part of a team task in the project: read what you need, change the files, run commands when useful.", "QuataVia built-in team role",
				["list_files", "read_file", "write_file", "run_command"], null, role, null, null);
		}

		return new ProjectAgent(role, "You review a change in the project. Read the files; do not change anything.", "QuataVia built-in review role",
			["list_files", "read_file"], null, role, null, null);
	}

	/// <summary>
	/// Прогон агента роли с проверкой перед вызовом.
	/// </summary>
	internal async Task<AgentOutcome> RunRoleAsync(string role, string task, CancellationToken ct)
	{
		// Only the Before hook runs here; the outcome is returned without printing and without an
		// After check.
		var agent = RoleAgent(role);
		if (Hooks?.Before(CallAgent, InputOf(agent.Name, task)) is not null)
		{
			return new AgentOutcome(TurnOutcome.Refused, null);
		}

		return await RunAsync(agent, task, calledByModel: false, ct);
	}

	/// <summary>
	/// Прогон агента в собственном разговоре: свои инструменты, свой предел
	/// шагов и своя модель по роли.
	/// </summary>
	private async Task<AgentOutcome> RunAsync(ProjectAgent agent, string task, bool calledByModel, CancellationToken ct)
	{
		// Unknown tools only produce a warning; the run still goes ahead.
		if (agent.UnknownTools.Count > 0)
		{
			Terminal.WriteLine(Ui.AgentUnknownTools(agent.Name, agent.UnknownTools));
		}

		// Without a RoleBook every agent uses RoleRoute.Plain; the chosen route is returned for
		// every stream the session requests through streamAssigned.
		var route = Roles is null ? RoleRoute.Plain : await Roles.RouteAsync(agent.Role, ct);
		// The warning is printed and, when the terminal is a WorkView, also noted there.
		if (route.Warning is { } warning)
		{
			Terminal.WriteLine(warning);
			(Terminal as WorkView)?.Note(warning);
		}

		var steps = StepsOf(agent);
		var scope = new AgentScope(agent.Name, agent.Tools, steps, agent.McpTools);
		var context = Project();
		// Names of MCP servers with at least one tool the scope allows, deduplicated
		// case-insensitively, for the system prompt; null without an MCP hub.
		var systems = Mcp?.Tools.Where(t => scope.Allows(t.Wire)).Select(t => t.Server).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		// The context is captured once, but the prompt is a factory, so AsksBeforeWrite is read
		// again whenever the session builds it.
		var session = new ChatSession(Server, AccessToken, () => context.AgentSystemPrompt(agent, AsksBeforeWrite(), steps, systems), Files, Terminal, Ui, Budget, commands: Commands, scope: scope, project: Project, hooks: Hooks, streamAssigned: _ => Task.FromResult(route), questions: Questions, mcp: Mcp);
		try
		{
			var outcome = await session.AskAsync(task, ct);
			// Only Answered carries a result; a missing last answer becomes an empty string, so an
			// answered run never has a null result.
			return new AgentOutcome(outcome, outcome is TurnOutcome.Answered ? session.LastAnswer ?? string.Empty : null);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Reached only when the caller's token was cancelled; other cancellations pass through
			// without this message.
			Terminal.WriteLine(string.Empty);
			Terminal.WriteLine(Ui.AgentCancelled(agent.Name, calledByModel));
			throw;
		}
	}

	/// <summary>
	/// Stopped names the agent's step ceiling, BudgetStopped reports the spent budget, and every
	/// other outcome, Refused included, gets the generic text.
	/// </summary>
	private static string ForModel(ProjectAgent agent, TurnOutcome outcome) => outcome switch
	{
		TurnOutcome.Stopped => $"The agent '{agent.Name}' was stopped: it reached its ceiling of {StepsOf(agent)} tool calls before finishing. It gave no result.",
		TurnOutcome.BudgetStopped => "The AI budget is used up: work is stopped.",
		_ => $"The agent '{agent.Name}' did not finish: its request was refused or broke off. It gave no result.",
	};

	/// <summary>
	/// Результат одной строкой, обрезанный до <see cref="ShownResultChars"/> знаков.
	/// </summary>
	internal static string Shorten(string result)
	{
		// Example: a 500-character answer over several lines becomes one line, is cut to 300
		// characters, loses trailing spaces and gains an ellipsis; "\r\n" counts as one line
		// ending.
		var single = result.Trim().ReplaceLineEndings(" ");
		return single.Length > ShownResultChars ? single[..ShownResultChars].TrimEnd() + "…" : single;
	}

	/// <summary>
	/// Краткое описание вызова: имя агента и задача в одну строку.
	/// </summary>
	public static string? Describe(JsonElement input)
	{
		var name = StringOf(input, "agent");
		if (name is null)
		{
			return null;
		}

		var task = StringOf(input, "task");
		// Without a task only the name is returned; otherwise the task is reduced to one line of
		// at most 120 characters.
		return task is null ? name : $"{name}: {Ui.OneLine(task, 120)}";
	}

	private static JsonElement InputOf(string agent, string task)
	{
		// Serialized and reparsed to obtain a JsonElement; Clone keeps it valid after the document
		// is disposed.
		using var document = JsonDocument.Parse(JsonSerializer.Serialize(new { agent, task }));
		return document.RootElement.Clone();
	}

	/// <summary>
	/// Null for a non-object input, a missing property, or a non-string value such as a number.
	/// </summary>
	private static string? StringOf(JsonElement input, string name)
		=> input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;
}

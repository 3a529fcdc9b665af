using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>
/// The tool scope of a project agent: its name, its granted local tools,
/// its tool-call budget and its declared MCP tools.
/// </summary>
internal sealed record AgentScope(
	string Name,
	IReadOnlyList<string> Tools,
	int MaxToolCalls,
	IReadOnlyList<string>? McpTools = null) {
	/// <summary>
	/// True when <paramref name="tool"/> is among this scope's granted tools —
	/// a local name, or the wire name of one of this scope's <see cref="McpTools"/>.
	/// </summary>
	public bool Allows(string tool)
		=> Tools.Contains(tool)
			|| (McpNames.IsWire(tool) && McpNames.MatchesAny(McpTools ?? Array.Empty<string>(), tool));

	/// <summary>
	/// Every granted tool: the local ones followed by the declared MCP ones,
	/// both as listed.
	/// </summary>
	public IReadOnlyList<string> Named
		=> [.. Tools, .. (McpTools ?? Array.Empty<string>())];
}

/// <summary>
/// What a project-agent run concluded: the turn's outcome and the
/// worker's result text.
/// </summary>
internal sealed record AgentOutcome(TurnOutcome Outcome, string Result);

/// <summary>
/// A project agent from <c>.quatavia/agents/NAME.md</c>: its name, its instructions, what it is
/// for, the local tools it may use (and those it named that do not exist), its team role, its step
/// count and its MCP tool patterns.
/// </summary>
internal sealed record ProjectAgent(
	string Name,
	string Text,
	string? Description,
	IReadOnlyList<string> Tools,
	IReadOnlyList<string>? UnknownTools,
	string Role,
	int? Steps,
	IReadOnlyList<string>? McpTools) {
	public IReadOnlyList<string> UnknownTools { get; init; } = UnknownTools ?? Array.Empty<string>();

	public IReadOnlyList<string> McpTools { get; init; } = McpTools ?? Array.Empty<string>();

	/// <summary>The set the agent came from; null for the project's own.</summary>
	public string? Set { get; init; }

	/// <summary>The agent that holds this one's name, when this one is shadowed.</summary>
	public ProjectAgent? ShadowedBy { get; init; }
}

/// <summary>
/// Reads an agent file: an optional header between two <c>---</c> lines with name, description,
/// tools, role and steps, then the agent's instructions.
/// </summary>
internal static class AgentFile {
	/// <summary>Every local tool an agent may be given.</summary>
	public static readonly IReadOnlyList<string> AllTools = ["list_files", "read_file", "write_file", "run_command"];

	public static ProjectAgent Parse(string name, string content) {
		var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var lines = content.Replace("\r\n", "\n").Split('\n');
		var body = content;
		var close = lines.Length > 0 && lines[0].Trim() == "---" ? Array.FindIndex(lines, 1, l => l.Trim() == "---") : -1;
		if (close > 0) {
			foreach (var line in lines[1..close]) {
				var sep = line.IndexOf(':');
				if (sep > 0) meta[line[..sep].Trim()] = line[(sep + 1)..].Trim().Trim('"', '\'');
			}
			body = string.Join('\n', lines[(close + 1)..]);
		}

		// Without a tools line the agent gets every local tool.
		var named = meta.TryGetValue("tools", out var list)
			? list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			: AllTools.ToArray();
		var mcp = named.Where(McpNames.IsPattern).ToList();
		var tools = named.Where(t => AllTools.Contains(t)).Distinct().ToList();
		var unknown = named.Where(t => !AllTools.Contains(t) && !McpNames.IsPattern(t)).ToList();
		var steps = meta.TryGetValue("steps", out var count) && int.TryParse(count, out var n) ? n : (int?)null;
		var role = meta.TryGetValue("role", out var r) && r.Length > 0 ? r : name;
		var description = meta.TryGetValue("description", out var d) && d.Length > 0 ? d : null;
		return new ProjectAgent(name, body.Trim(), description, tools, unknown, role, steps, mcp);
	}
}

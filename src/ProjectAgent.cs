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

using System.Collections.Generic;
using System.Linq;

namespace RalroRa.QuataVia;

internal static class AgentParallel {
	/// <summary>
	/// Maximum number of read-only agents that run together.
	/// </summary>
	internal const int MaxTogether = 3;

	/// <summary>
	/// True when the agent's whole tool set is read-only: every listed tool
	/// is a reading tool and no MCP tools are declared.
	/// </summary>
	internal static bool Reads(ProjectAgent agent)
		=> agent.Tools.All(ReadingTools.Contains) && agent.McpTools.Count == 0;

	internal static readonly IReadOnlyList<string> ReadingTools = ["list_files", "read_file"];
}

/*
 * Models one configured MCP server and the tools it exposes. McpTool classifies its action once,
 * through McpAccess.Classify, when it is created. McpServer keeps the fixed configuration beside
 * mutable connection state, and it routes both header building and action checks to McpGroups with
 * its own system and groups, so the header sent and the actions allowed come from one scope.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRa.QuataVia;

// A server's tool: the action name the model sees, its wire name and definition, and how the
// action is classified.
internal sealed record McpTool(string Server, string Action, string Wire, WireTool Definition)
{
    /// <summary>
    /// Computed once at construction; a copy made with a with expression keeps this value rather
    /// than reclassifying a changed Action.
    /// </summary>
    public McpActionKind Kind { get; } = McpAccess.Classify(Action);
}

// A configured server and what is known about it.
internal sealed class McpServer
{
    // The system is decided from the URL the server was configured with and never changed after,
    // so it can gate scope headers but can never widen what the user scoped. Groups is what the
    // user asked for from that system; an empty list is a connection holding only its system's
    // lifecycle tools, a null one is no scope being sent at all. Neither may be widened by
    // anything the server returns.
    public McpServer(string name, string url, McpSource source,
        IReadOnlyDictionary<string, string> headers,
        McpSystem system = McpSystem.Unknown, IReadOnlyList<string>? groups = null)
    {
        System = system;
        Groups = groups;
        Name = name;
        Url = url;
        Source = source;
        Headers = headers;
        // Every server starts NotEnabled with no tools, and Error and Connection stay null and
        // SignedIn false until set.
        State = McpState.NotEnabled;
        Tools = Array.Empty<McpTool>();
    }

    public McpSystem System { get; }
    public IReadOnlyList<string>? Groups { get; }
    public int Hidden { get; set; }

    // The given headers plus this system's toolset header, from these same groups.
    public Dictionary<string, string> HeadersFor(IReadOnlyDictionary<string, string> expanded) =>
        McpGroups.WithToolsets(System, Groups, expanded);

    // Whether this configuration calls the action at all, decided from the groups declared above.
    public bool Declares(string action) => McpGroups.Declares(System, Groups, action);
    public string Name { get; }
    public string Url { get; }
    public McpSource Source { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public McpState State { get; set; }
    public string? Error { get; set; }
    public IReadOnlyList<McpTool> Tools { get; set; }
    public IMcpConnection? Connection { get; set; }

    public bool SignedIn { get; set; }
}

/*
 * Ties the hub's lifetime to the scope: disposing the scope awaits the hub's CloseAsync.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Holds an MCP hub for as long as it is needed and closes it when disposed.
/// </summary>
sealed class McpScope(McpHub hub) : IAsyncDisposable
{
    public McpHub Hub { get; } = hub;

    public ValueTask DisposeAsync() => Hub.CloseAsync();
}

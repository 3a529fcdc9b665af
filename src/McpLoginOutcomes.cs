/*
 * Exceptions for a server that asks for a sign-in or refuses one, and the connection and tool list
 * that a successful sign-in returns.
 */
namespace RalroRa.QuataVia;

/// <summary>The system asks for a sign-in that this session does not have.</summary>
internal sealed class McpLoginRequiredException : Exception
{
    /// <summary>
    /// The message names the /mcp login command, so the developer knows what to run.
    /// </summary>
    public McpLoginRequiredException() : base("The system asks to sign in: run /mcp login <name>.") { }
}

/// <summary>The system refused a sign-in.</summary>
internal sealed class McpLoginRefusedException : Exception
{
    public McpLoginRefusedException(string error) : base("The sign-in was refused: " + error) => Error = error;

    public string Error { get; }
}

/// <summary>The connection a sign-in produced and the tools it listed.</summary>
internal sealed record McpLoginResult(IMcpConnection Connection, IReadOnlyList<McpToolInfo> Tools);

/*
 * Defines the on-disk shape of stored OAuth sign-ins: per entry the tokens, the client
 * registration and the authorization server, plus a file record mapping keys to entries. ExpiresAt
 * is ObtainedAt plus ExpiresIn, so 3600 gives one hour after ObtainedAt, and a missing ExpiresIn
 * gives no expiry. ToString shows only the server and the lifetime.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// One server's sign-in as it sits on disk (§3.6.1.5)
/// It survives restart and is cleared by reset or the auth-file wipe like the provider keys
sealed record McpTokenEntry(
    string? AccessToken = null,
    string? RefreshToken = null,
    string? TokenType = null,
    int? ExpiresIn = null,
    string? Scope = null,
    DateTimeOffset ObtainedAt = default,
    string? ClientId = null,
    string? ClientSecret = null,
    string? TokenEndpointAuthMethod = null,
    string? AuthorizationServer = null)
{
    /// When the access token stops working (and a refresh is due), by the clock at the time the exchange happened
    public DateTimeOffset? ExpiresAt => ExpiresIn is { } seconds ? ObtainedAt.AddSeconds(seconds) : null;

    /// Never prints the tokens or the client secret.
    public override string ToString() => $"MCP sign-in {{ AuthorizationServer = {AuthorizationServer}, ExpiresIn = {ExpiresIn} }}";
}

/// Per-server MCP OAuth tokens (§3.6.1.8) — the SDK's `ITokenCache` persistence, so a restart reconnects without
/// another browser round trip: the SDK sees the access token and its expiry and refreshes against the recorded
/// authorization server when it has to. Keyed by the address (not the connection name), so a renamed connection
/// reuses its tokens, and a changed address can never misreport an old token for the new server.
sealed record McpTokenFile(Dictionary<string, McpTokenEntry>? Servers = null)
{
    /// <summary>
    /// A null or omitted Servers becomes an empty dictionary with ordinal, case-sensitive keys, so
    /// callers never see null; a supplied dictionary keeps its own comparer.
    /// </summary>
    public Dictionary<string, McpTokenEntry> Servers { get; init; } = Servers ?? new Dictionary<string, McpTokenEntry>(StringComparer.Ordinal);
}

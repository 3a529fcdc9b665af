/*
 * Defines the on-disk shape of stored OAuth sign-ins: per entry the tokens, the client
 * registration and the authorization server, plus a file record mapping keys to entries. ExpiresAt
 * is ObtainedAt plus ExpiresIn, so 3600 gives one hour after ObtainedAt, and a missing ExpiresIn
 * gives no expiry. ToString shows only the server and the lifetime.
 *
 * McpTokens keeps these sign-ins in one JSON token file, keyed by a normalized server address, and
 * McpTokenCache adapts them to the SDK's ITokenCache. That cache can hold a new login in memory
 * until Commit writes it. All reads and rewrites of the token file share one process-wide lock in
 * McpTokens.
 */
using System.Text.Json;
using ModelContextProtocol.Authentication;

namespace RalroRa.QuataVia;

/// One server's sign-in as it sits on disk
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

/// Per-server MCP OAuth tokens — the SDK's `ITokenCache` persistence, so a restart reconnects without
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

/// <summary>
/// Where the tokens for MCP servers live: one file in the credentials directory of the
/// <see cref="CredentialStore"/>, holding one entry per server.
/// </summary>
internal static class McpTokens
{
    /// <summary>
    /// The file sits directly in the store's Directory, where Read looks for it.
    /// </summary>
    public const string FileName = "mcp-tokens.json";

    /// <summary>
    /// A server's identity, as far as its login is concerned: scheme and host in lower case,
    /// the path as written without a trailing slash, and the query kept when there is one.
    /// </summary>
    public static string ServerKey(string url)
    {
        // A string that is not an absolute URL keys on its trimmed text, so " srv " and "srv"
        // still share one saved login.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return url.Trim();
        }

        string path = uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped).TrimEnd('/');
        string key = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).ToLowerInvariant();
        // The path component is joined back with a single slash, and an empty path leaves just
        // scheme and server. The query is appended only when it has more than its leading "?", so
        // an empty query adds nothing.
        key += path.Length > 0 ? "/" + path : string.Empty;

        // Two endpoints behind the same host and path can differ only in the query, so it is
        // kept as written, not trimmed or lowered.
        return uri.Query.Length > 1 ? key + uri.Query : key;
    }

    /// <summary>
    /// The token file of the store's credentials directory. Each call re-reads the file, so a
    /// login written since this session started is found without restarting the program.
    /// </summary>
    public static McpTokenFile Load(CredentialStore store)
    {
        // The lock keeps a load from reading the file while a Put or Forget in this process is
        // rewriting it.
        lock (Gate)
        {
            return Read(store);
        }
    }

    /// <summary>How long before its real expiry a token is handed to the SDK as already expired.</summary>
    internal static readonly TimeSpan RefreshAhead = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The login saved for that server, if any and if it holds an access token.
    /// <see cref="StateOf"/> decides whether it is still usable.
    /// </summary>
    public static McpTokenEntry? Find(CredentialStore store, string url)
        => Load(store).Servers.TryGetValue(ServerKey(url), out McpTokenEntry? entry)
            && entry is { AccessToken.Length: > 0 }
                ? entry
                : null;

    /// <summary>
    /// What a saved login for this server is good for right now: signed in while its access
    /// token is valid or a refresh token can revive it, <see cref="McpSignIn.Expired"/> once it cannot.
    /// </summary>
    public static McpSignIn StateOf(CredentialStore store, string url, DateTimeOffset now)
    {
        // Find already drops entries without an access token, so such an entry reports None, not
        // Expired.
        McpTokenEntry? entry = Find(store, url);
        if (entry is null)
        {
            return McpSignIn.None;
        }

        // The check uses the real expiry, not RefreshAhead. With ExpiresAt at 10:00 and now at
        // 10:05, no refresh token gives Expired, a refresh token gives SignedIn, and a missing
        // ExpiresAt is always SignedIn.
        return entry.ExpiresAt is null || entry.ExpiresAt > now || !string.IsNullOrEmpty(entry.RefreshToken)
            ? McpSignIn.SignedIn
            : McpSignIn.Expired;
    }

    /// <summary>
    /// Saves <paramref name="entry"/> as the login for <paramref name="url"/>'s server.
    /// </summary>
    public static void Put(CredentialStore store, string url, McpTokenEntry entry)
    {
        // The read and the write share one lock, so two Puts for different servers both land
        // instead of the second writing over the first from a stale read.
        lock (Gate)
        {
            // The file is re-read rather than taken from an earlier Load, so entries for other
            // servers already on disk are kept in the rewrite.
            McpTokenFile file = Read(store);
            file.Servers[ServerKey(url)] = entry;
            store.SaveMcpTokens(file);
        }
    }

    /// <summary>
    /// Drops the login for <paramref name="url"/>'s server, returning what was there —
    /// if anything.
    /// </summary>
    public static McpTokenEntry? Forget(CredentialStore store, string url)
    {
        lock (Gate)
        {
            McpTokenFile file = Read(store);
            // A server with no saved entry returns null without rewriting the file.
            if (!file.Servers.Remove(ServerKey(url), out McpTokenEntry? removed))
            {
                return null;
            }

            store.SaveMcpTokens(file);
            return removed;
        }
    }

    private static McpTokenFile Read(CredentialStore store)
    {
        // Read takes no lock of its own; each caller in McpTokens holds Gate around it.
        string path = Path.Combine(store.Directory, FileName);
        if (!File.Exists(path))
        {
            // No file yet means no logins, and the result is the same empty object that an
            // unreadable file yields.
            return new();
        }

        // A file this program does not understand is the same as none: the next login
        // re-saves it through Put.
        try
        {
            McpTokenFile? file = JsonSerializer.Deserialize<McpTokenFile>(File.ReadAllText(path), McpFiles.Json);
            // Copying into a fresh ordinal dictionary makes keys match exactly as ServerKey builds
            // them. A JSON "null" document or a missing Servers map becomes an empty map that Put
            // can add to.
            return new(new Dictionary<string, McpTokenEntry>(file?.Servers ?? [], StringComparer.Ordinal));
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed; an I/O error while reading reaches the caller.
            return new();
        }
    }

    // Serializes the read-modify-write cycles above within one process.
    private static readonly Lock Gate = new();
}

/// <summary>
/// The MCP SDK's token cache for one server, saved through <see cref="McpTokens"/>. A staged
/// cache holds a fresh login back until <see cref="Commit"/> writes it.
/// </summary>
internal sealed class McpTokenCache : ITokenCache
{
    /// <summary>
    /// Store and url pick the one entry this cache reads and writes; McpTokens recomputes the key
    /// from the url on each call.
    /// </summary>
    private CredentialStore _store;
    private string _url;
    /// <summary>
    /// This lock guards only _staged and _pending; the token file has its own lock inside
    /// McpTokens.
    /// </summary>
    private readonly Lock _gate;
    /// <summary>
    /// While staged, tokens the SDK stores go to _pending instead of the file.
    /// </summary>
    private bool _staged;
    /// <summary>
    /// Holds the latest login stored while staged; each store replaces the previous one.
    /// </summary>
    private McpTokenEntry? _pending;

    public McpTokenCache(CredentialStore store, string url, bool staged = false)
    {
        _store = store;
        _url = url;
        _gate = new Lock();
        _staged = staged;
    }

    /// <summary>
    /// Whether a staged login is waiting to be committed. Drops back to false once committed,
    /// so committing a second time is a no-op.
    /// </summary>
    public bool HasPending
    {
        get
        {
            lock (_gate)
            {
                // Once Commit has run, _staged is false, so this stays false even if tokens are
                // stored later.
                return _staged && _pending is not null;
            }
        }
    }

    /// <summary>
    /// Writes a staged login through to the saved logins and stops staging: later tokens are
    /// saved as they arrive.
    /// </summary>
    public void Commit()
    {
        lock (_gate)
        {
            // Commit with nothing pending still ends staging, so the next StoreTokensAsync writes
            // straight through.
            if (_staged && _pending is not null)
            {
                // Put runs while _gate is held and takes McpTokens' lock inside it, so the order
                // is always this cache's lock first, then the file's.
                McpTokens.Put(_store, _url, _pending);
            }

            _staged = false;
            _pending = null;
        }
    }

    /// <summary>
    /// Builds the SDK's container from the pending login when staged, otherwise from the file on
    /// every call, and shortens ExpiresIn by RefreshAhead. A saved 3600 becomes 3540, and a saved
    /// 30 becomes 0 rather than a negative number.
    /// </summary>
    public ValueTask<TokenContainer?> GetTokensAsync(CancellationToken cancellationToken)
    {
        McpTokenEntry? entry;
        lock (_gate)
        {
            // Only the in-memory login is read under the lock; the file read below happens outside
            // it.
            entry = _staged ? _pending : null;
        }

        // While staged with nothing pending, this stays null, so a login saved earlier is not
        // offered during staging.
        entry ??= _staged ? null : McpTokens.Find(_store, _url);
        if (entry is null)
        {
            return ValueTask.FromResult<TokenContainer?>(null);
        }

        // The SDK is told the token runs out McpTokens.RefreshAhead early, so it refreshes
        // before the server turns the token down. The saved lifetime stays unchanged.
        return ValueTask.FromResult<TokenContainer?>(new TokenContainer
        {
            AccessToken = entry.AccessToken,
            RefreshToken = entry.RefreshToken,
            TokenType = entry.TokenType ?? "Bearer",
            ExpiresIn = entry.ExpiresIn is { } expiresIn
                ? Math.Max(0, expiresIn - (int)McpTokens.RefreshAhead.TotalSeconds)
                : null,
            Scope = entry.Scope,
            ObtainedAt = entry.ObtainedAt,
            ClientId = entry.ClientId,
            ClientSecret = entry.ClientSecret,
            TokenEndpointAuthMethod = entry.TokenEndpointAuthMethod,
            AuthorizationServer = entry.AuthorizationServer,
        });
    }

    public ValueTask StoreTokensAsync(TokenContainer tokens, CancellationToken cancellationToken)
    {
        // Every field is copied as the SDK gave it, including the unshortened ExpiresIn. The
        // RefreshAhead margin is applied only on the way out, so saving a token that was read back
        // does not shorten it again.
        McpTokenEntry entry = new(
            AccessToken: tokens.AccessToken,
            RefreshToken: tokens.RefreshToken,
            TokenType: tokens.TokenType,
            ExpiresIn: tokens.ExpiresIn,
            Scope: tokens.Scope,
            ObtainedAt: tokens.ObtainedAt,
            ClientId: tokens.ClientId,
            ClientSecret: tokens.ClientSecret,
            TokenEndpointAuthMethod: tokens.TokenEndpointAuthMethod,
            AuthorizationServer: tokens.AuthorizationServer);
        lock (_gate)
        {
            // A staged cache returns here, and nothing reaches the file until Commit.
            if (_staged)
            {
                _pending = entry;
                return ValueTask.CompletedTask;
            }
        }

        // An unstaged cache writes each store straight through, outside _gate, under McpTokens'
        // own lock.
        McpTokens.Put(_store, _url, entry);
        return ValueTask.CompletedTask;
    }
}

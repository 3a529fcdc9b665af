/*
 * Runs the interactive OAuth sign-in to one remote tool server, signs out again, and turns
 * failures into a reason the user can act on. RunAsync starts a loopback callback listener and
 * builds an auth provider whose authorize step opens the browser and waits for the callback. It
 * then connects and lists tools under a linked cancellation ceiling, and calls Commit on the token
 * cache only after both steps succeed and the cache reports pending tokens. Classify walks
 * exception chains to choose that reason. LogoutAsync first takes the stored entry out and then
 * tries revocation, finding the endpoint through well-known metadata documents.
 */
using System.Net;
using System.Text.Json;
using ModelContextProtocol.Authentication;

namespace RalroRa.QuataVia;

/// Why a sign-in attempt failed — one reason for every advice it shows.
enum McpFailure
{
    None,
    LoginRequired,  // the server answered 401: it wants a token
    Refused,        // the user left the browser page with an error
    NoRegistration, // the server supports neither dynamic nor pre-registered clients
    /// <summary>
    /// Other is the fallback Classify returns when nothing in the exception chain is recognised.
    /// </summary>
    Other,
}

/// Signing into and out of one server; `Program` stays the orchestrator.
sealed class McpLogin
{
    /// How long one MCP login waits, handshake and browser round trip together.
    internal static readonly TimeSpan LoginCeiling = TimeSpan.FromMinutes(10);

    /// How long one standard-shaped OAuth revocation server is given.
    internal static readonly TimeSpan RevokeCeiling = TimeSpan.FromSeconds(10);

    readonly CredentialStore store;
    /// <summary>
    /// RunAsync calls this once per attempt to get a fresh listener, which it disposes when it
    /// returns.
    /// </summary>
    readonly Func<IOAuthCallbackListener> startListener;
    readonly IBrowserLauncher browser;
    readonly ITerminal terminal;
    readonly Ui ui;
    readonly McpConnector connect;
    /// <summary>
    /// This handler is shared by revocation requests, and each HttpClient built on it is told not
    /// to dispose it.
    /// </summary>
    readonly HttpMessageHandler network;

    public McpLogin(CredentialStore store, Func<IOAuthCallbackListener> startListener, IBrowserLauncher browser,
        ITerminal terminal, Ui ui, McpConnector connect, HttpMessageHandler network)
    {
        this.store = store;
        this.startListener = startListener;
        this.browser = browser;
        this.terminal = terminal;
        this.ui = ui;
        this.connect = connect;
        this.network = network;
    }

    /// The provider used at connect time: it stores tokens but never opens a browser, and a server
    /// that wants one surfaces as `McpLoginRequiredException` instead of hanging the handshake.
    public static McpAuth Silent(CredentialStore store, string url) => new(
        Tokens: new McpTokenCache(store, url, staged: false),
        RedirectUri: new Uri("http://127.0.0.1/callback"),
        Authorize: (_, _) => throw new McpLoginRequiredException(),
        Ceiling: SdkMcpConnection.ConnectCeiling);

    /// Asks which gesture a failure calls for — login again, change the registration, or give up.
    public static McpFailure Classify(Exception error)
    {
        // Walks from the outer exception inward, and the first recognised cause wins, so an outer
        // 401 takes precedence over anything it wraps.
        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
        {
            if (cause is McpLoginRequiredException) return McpFailure.LoginRequired;
            if (cause is McpLoginRefusedException) return McpFailure.Refused;
            if (cause is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }) return McpFailure.LoginRequired;
            // This case is detected only by case-insensitive message text, because no dedicated
            // exception type is checked for it.
            if (cause.Message.Contains("does not support dynamic client registration", StringComparison.OrdinalIgnoreCase)) return McpFailure.NoRegistration;
            if (cause is AggregateException aggregate)
            {
                // Each inner exception is classified recursively and the first recognised reason
                // (neither None nor Other) is returned. An empty aggregate falls through, and the
                // walk continues with the aggregate's own InnerException.
                var reasons = aggregate.InnerExceptions?.Select(Classify).ToArray();
                if (reasons is { Length: > 0 })
                {
                    var best = reasons.FirstOrDefault(f => f is not (McpFailure.None or McpFailure.Other));
                    if (best != McpFailure.None) return best;
                }
            }
        }
        // Reached when no cause in the whole chain matched.
        return McpFailure.Other;
    }

    /// Drives one sign-in from start to finish — listener, browser, handshake, catalogue — and reports what happened.
    /// A connection comes back ready to use, so no second handshake is needed.
    public async Task<McpLoginResult?> RunAsync(string name, string url, IReadOnlyDictionary<string, string>? headers, CancellationToken ct, Func<string, bool>? declares = null)
    {
        // Disposed at method exit, after line-level cleanup of a failed connection has already
        // run.
        await using var listener = startListener();
        // A redirect that is not loopback aborts before any token cache, browser or network work
        // begins.
        if (!LoopbackRedirect.IsLocal(listener.RedirectUri))
        {
            terminal.WriteLine(ui.RedirectNotLocal);
            return null;
        }
        var tokens = new McpTokenCache(store, url, staged: true);

        // Set by the authorize callback, so a timeout message can say whether the user was already
        // sent to the browser.
        bool browserOpened = false;
        var auth = new McpAuth(
            Tokens: tokens,
            RedirectUri: new Uri(listener.RedirectUri),
            Ceiling: LoginCeiling,
            Authorize: async (context, token) =>
            {
                browserOpened = true;
                var url = context.AuthorizationUri.AbsoluteUri;
                terminal.WriteLine(ui.McpOpeningBrowser(name, url));
                browser.Open(url);
                terminal.WriteLine(ui.WaitingForBrowser);
                // Waits on the token the SDK passes in. An error in the callback becomes
                // McpLoginRefusedException, which Classify maps to Refused.
                var callback = await listener.WaitForCallbackAsync(token);
                if (!string.IsNullOrEmpty(callback.Error)) throw new McpLoginRefusedException(callback.Error);
                return new AuthorizationResult { Code = callback.Code, State = callback.State, Iss = callback.Issuer };
            });

        // Linked to the caller's token, so either user cancellation or the ten-minute LoginCeiling
        // stops both connect and tool listing. Only the ceiling case reaches the timeout message
        // below.
        using var ceiling = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ceiling.CancelAfter(LoginCeiling);

        IMcpConnection? connection = null;
        try
        {
            connection = await connect(name, new Uri(url), headers, auth, ceiling.Token);
            var tools = await connection.ListToolsAsync(ceiling.Token);
            // Counts only tools the optional declares predicate accepts, or every tool when there
            // is no predicate; the full list is still returned.
            var shown = declares is null ? tools.Count : tools.Count(t => declares(t.Name));
            // No pending tokens means the server let the connection through without a new sign-in,
            // so nothing is committed.
            if (!tokens.HasPending)
            {
                terminal.WriteLine(ui.McpNoLoginNeeded(name, shown));
                return new McpLoginResult(connection, tools);
            }
            // Commit runs only after connect and tool listing both succeeded; every failure path
            // skips it.
            tokens.Commit();
            terminal.WriteLine(ui.McpSignedIn(name, shown));
            return new McpLoginResult(connection, tools);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The ceiling fired, not the user — never a silent return underneath a "listening" prompt.
            terminal.WriteLine(terminal.Style.Refusal(browserOpened ? ui.McpLoginTimedOut(name) : ui.McpFailed(name, ui.McpTimedOut((int)LoginCeiling.TotalSeconds))));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Classify picks the advice shown, and the exception message is squeezed to one
            // bounded line before printing.
            terminal.WriteLine(terminal.Style.Refusal(ui.McpLoginFailed(name, Classify(ex), Ui.OneLine(ex.Message, 300))));
        }
        catch (OperationCanceledException) when (connection is not null)
        {
            // The caller cancelled after the connection was made: it is closed before the
            // cancellation goes on.
            await connection.DisposeAsync();
            throw;
        }
        // Only failure paths get here; on success the open connection goes to the caller, who then
        // owns it.
        if (connection is not null) await connection.DisposeAsync();
        return null;
    }

    // ---- /mcp logout ----

    /// Discards the one sign-in for this address and invalidates it at the server, so a stolen
    /// store stops working rather than waiting out its own expiry (OWASP MCP01:2025).
    public async Task LogoutAsync(string name, string url, CancellationToken ct)
    {
        // Forget hands back the entry it discarded, or null when none was stored. Revocation comes
        // afterwards, so an unreachable server cannot stop the local sign-out.
        var discarded = McpTokens.Forget(store, url);
        if (discarded is null)
        {
            terminal.WriteLine(ui.McpNotSignedIn(name));
            return;
        }
        // The bool from RevokeAsync tells the message whether the server confirmed the revocation.
        terminal.WriteLine(ui.McpSignedOut(name, await RevokeAsync(discarded, ct)));
    }

    /// Best-effort revocation of the refresh token, else the access token, per RFC 7009.
    /// Needs the client id to authenticate: without one nothing is revoked.
    async Task<bool> RevokeAsync(McpTokenEntry entry, CancellationToken ct)
    {
        // Prefers the refresh token and falls back to the access token when no refresh token is
        // stored.
        var token = string.IsNullOrEmpty(entry.RefreshToken) ? entry.AccessToken : entry.RefreshToken;
        // Without a token, a client id and an absolute authorization-server URI there is nothing
        // to authenticate against, so it returns false with no network call.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(entry.ClientId) || !Uri.TryCreate(entry.AuthorizationServer, UriKind.Absolute, out var issuer)) return false;

        // This one ten-second ceiling covers the metadata lookup and the revocation POST together.
        using var ceiling = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ceiling.CancelAfter(RevokeCeiling);
        try
        {
            // With disposeHandler false, the shared network handler stays usable after this client
            // is disposed.
            using var http = new HttpClient(network, disposeHandler: false);
            var endpoint = await RevocationEndpointAsync(http, issuer, ceiling.Token);
            if (endpoint is null) return false;

            // The client credentials travel in the form body, and the secret is added only when
            // one was stored.
            var form = new Dictionary<string, string> { ["token"] = token, ["client_id"] = entry.ClientId! };
            if (!string.IsNullOrEmpty(entry.ClientSecret)) form["client_secret"] = entry.ClientSecret!;
            using var response = await http.PostAsync(endpoint, new FormUrlEncodedContent(form), ceiling.Token);
            // Any 2xx status counts as revoked, and every other status gives false.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or JsonException) && !ct.IsCancellationRequested) { return false; }
    }

    /// The server's RFC 8414 metadata names one; a provider without it just revokes nothing there.
    static async Task<Uri?> RevocationEndpointAsync(HttpClient http, Uri issuer, CancellationToken ct)
    {
        // The standard well-known shapes: inserted before the issuer path, or appended to it.
        var origin = issuer.GetLeftPart(UriPartial.Authority);
        // The trimmed path decides the candidates. An issuer whose path is /tenant/ gives path
        // tenant and three tries: oauth-authorization-server/tenant, openid-configuration/tenant,
        // and tenant/.well-known/openid-configuration.
        var path = issuer.AbsolutePath.Trim('/');
        var candidates = path.Length == 0
            ? new[] { origin + "/.well-known/oauth-authorization-server", origin + "/.well-known/openid-configuration" }
            : new[] { origin + "/.well-known/oauth-authorization-server/" + path, origin + "/.well-known/openid-configuration/" + path, origin + "/" + path + "/.well-known/openid-configuration" };

        // Candidates are tried in order, and a non-success status moves on. The first successful
        // answer decides the result, even when it has no revocation endpoint.
        foreach (var candidate in candidates)
        {
            using var response = await http.GetAsync(candidate, ct);
            if (!response.IsSuccessStatusCode) continue;
            using var metadata = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A JSON body that is not an object ends the search with null. Malformed JSON throws
            // JsonException, which RevokeAsync turns into false.
            if (metadata.RootElement.ValueKind != JsonValueKind.Object) return null;
            return metadata.RootElement.TryGetProperty("revocation_endpoint", out var value)
                && value.ValueKind == JsonValueKind.String && McpFiles.IsUsableUrl(value.GetString())
                ? new Uri(value.GetString()!)
                : null;
        }
        // No candidate answered with a success status.
        return null;
    }
}

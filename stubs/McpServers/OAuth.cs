/*
 * STAND-IN, not product code: a plain OAuth 2.1 sign-in for the fake Atlassian MCP address, enough
 * for the MCP C# client SDK's flow and QuataVia's logout. It serves:
 *   GET  /.well-known/oauth-protected-resource/atlassian/mcp   (RFC 9728; also at the bare well-known path)
 *   GET  /.well-known/oauth-authorization-server/oauth         (RFC 8414; also openid-configuration forms)
 *   POST /oauth/register   dynamic client registration (RFC 7591)
 *   GET  /oauth/authorize  no login page: redirects at once to redirect_uri with code, state and iss
 *                          (add deny=1 to get error=access_denied instead)
 *   POST /oauth/token      authorization_code (PKCE S256 checked) and refresh_token (rotated)
 *   POST /oauth/revoke     RFC 7009: forgets the token and the grant it belongs to; always 200
 * Clients and tokens are kept in oauth-state.json in the data folder, so a restart keeps sign-ins.
 * STANDIN_TOKEN_SECONDS sets the access token lifetime (default 3600).
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn.McpServers;

/// <summary>
/// Acts as the OAuth authorization server for the protected Atlassian path: it serves discovery
/// metadata, registers clients, issues one-time codes, exchanges codes and refresh tokens for new
/// token pairs, revokes grants, and lets the request middleware check bearer tokens through Valid.
/// Codes live only in the in-memory _codes map for five minutes, so a restart loses pending
/// sign-ins, while clients, grants and token hashes sit in one State object loaded lazily from the
/// JSON file. Every change to that state happens under _gate and is followed by Save, which
/// rewrites the whole file. Tokens are stored only as SHA-256 hashes keyed to a grant id, so
/// revoking a grant removes every token issued under it.
/// </summary>
public sealed class OAuthStandIn(string dataDir)
{
    public const string ProtectedPath = "/atlassian/mcp";
    public const string IssuerPath = "/oauth";
    public static readonly string[] Scopes = ["read:jira-work", "write:jira-work", "read:bitbucket", "offline_access"];

    sealed record Client(string ClientId, string? Secret, string AuthMethod, List<string> RedirectUris, string? Name);
    sealed record Grant(string ClientId, string Scope);
    sealed record Issued(string Token, string GrantId, DateTimeOffset? Expires);
    sealed record Code(string ClientId, string RedirectUri, string Challenge, string Scope, DateTimeOffset Expires);
    sealed record State(Dictionary<string, Client> Clients, Dictionary<string, Grant> Grants, Dictionary<string, Issued> Access, Dictionary<string, Issued> Refresh);

    private readonly Lock _gate = new();
    private readonly ConcurrentDictionary<string, Code> _codes = new();
    private State? _state;
    private string File => Path.Combine(dataDir, "oauth-state.json");
    private static int Lifetime => int.TryParse(Environment.GetEnvironmentVariable("STANDIN_TOKEN_SECONDS"), out var s) && s > 0 ? s : 3600;

    public static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
    public static string Issuer(HttpRequest r) => Base(r) + IssuerPath;
    public static string ResourceMetadataUrl(HttpRequest r) => Base(r) + "/.well-known/oauth-protected-resource" + ProtectedPath;

    public void Map(WebApplication app)
    {
        IResult ResourceMetadata(HttpRequest r) => Results.Json(new Dictionary<string, object>
        {
            ["resource"] = Base(r) + ProtectedPath,
            ["authorization_servers"] = new[] { Issuer(r) },
            ["bearer_methods_supported"] = new[] { "header" },
            ["scopes_supported"] = Scopes,
            ["resource_name"] = "Atlassian stand-in",
        });
        app.MapGet("/.well-known/oauth-protected-resource" + ProtectedPath, ResourceMetadata);
        app.MapGet("/.well-known/oauth-protected-resource", ResourceMetadata);

        IResult ServerMetadata(HttpRequest r) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(r),
            ["authorization_endpoint"] = Issuer(r) + "/authorize",
            ["token_endpoint"] = Issuer(r) + "/token",
            ["registration_endpoint"] = Issuer(r) + "/register",
            ["revocation_endpoint"] = Issuer(r) + "/revoke",
            ["response_types_supported"] = new[] { "code" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["token_endpoint_auth_methods_supported"] = new[] { "none", "client_secret_post", "client_secret_basic" },
            ["revocation_endpoint_auth_methods_supported"] = new[] { "none", "client_secret_post", "client_secret_basic" },
            ["scopes_supported"] = Scopes,
        });
        app.MapGet("/.well-known/oauth-authorization-server" + IssuerPath, ServerMetadata);
        app.MapGet("/.well-known/openid-configuration" + IssuerPath, ServerMetadata);
        app.MapGet(IssuerPath + "/.well-known/openid-configuration", ServerMetadata);
        app.MapGet(IssuerPath + "/.well-known/oauth-authorization-server", ServerMetadata);

        app.MapPost(IssuerPath + "/register", Register);
        app.MapGet(IssuerPath + "/authorize", Authorize);
        app.MapPost(IssuerPath + "/token", Token);
        app.MapPost(IssuerPath + "/revoke", Revoke);
    }

    /// <summary>Whether the request carries a live access token for the protected address.</summary>
    public bool Valid(HttpRequest request, out bool presented)
    {
        var header = request.Headers.Authorization.ToString();
        presented = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        if (!presented) return false;
        var token = header[7..].Trim();
        lock (_gate)
            return Load().Access.TryGetValue(Hash(token), out var issued) && (issued.Expires is null || issued.Expires > DateTimeOffset.UtcNow);
    }

    private async Task<IResult> Register(HttpRequest request)
    {
        JsonElement body;
        try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement.Clone(); }
        catch (JsonException) { return Error("invalid_client_metadata", "body is not JSON"); }
        var redirects = body.TryGetProperty("redirect_uris", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToList() : [];
        if (redirects.Count == 0 || redirects.Any(u => !Uri.TryCreate(u, UriKind.Absolute, out _)))
            return Error("invalid_redirect_uri", "redirect_uris must hold absolute addresses");
        var method = body.TryGetProperty("token_endpoint_auth_method", out var m) && m.GetString() is { } given ? given : "none";
        if (method is not ("none" or "client_secret_post" or "client_secret_basic"))
            return Error("invalid_client_metadata", "unsupported token_endpoint_auth_method " + method);
        var name = body.TryGetProperty("client_name", out var n) ? n.GetString() : null;
        var client = new Client("standin-" + Random(12), method == "none" ? null : Random(24), method, redirects, name);
        lock (_gate) { Load().Clients[client.ClientId] = client; Save(); }
        Console.WriteLine($"stand-in: registered client {client.ClientId} ({name}, {method}) for {string.Join(", ", redirects)}");
        var answer = new Dictionary<string, object?>
        {
            ["client_id"] = client.ClientId,
            ["client_id_issued_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["redirect_uris"] = redirects,
            ["grant_types"] = new[] { "authorization_code", "refresh_token" },
            ["response_types"] = new[] { "code" },
            ["token_endpoint_auth_method"] = method,
            ["client_name"] = name,
        };
        if (client.Secret is not null) { answer["client_secret"] = client.Secret; answer["client_secret_expires_at"] = 0; }
        if (body.TryGetProperty("scope", out var sc) && sc.GetString() is { } scope) answer["scope"] = scope;
        return Results.Json(answer, statusCode: 201);
    }

    private IResult Authorize(HttpRequest request)
    {
        var q = request.Query;
        string clientId = q["client_id"].ToString(), redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
        Client? client;
        lock (_gate) client = Load().Clients.GetValueOrDefault(clientId);
        // Without a known client and a registered redirect address nothing may be redirected.
        if (client is null) return Results.Text("stand-in: unknown client_id " + clientId, statusCode: 400);
        if (string.IsNullOrEmpty(redirect) && client.RedirectUris.Count == 1) redirect = client.RedirectUris[0];
        if (!client.RedirectUris.Any(u => SameRedirect(u, redirect)))
            return Results.Text("stand-in: redirect_uri is not registered for this client: " + redirect, statusCode: 400);

        string Back(params (string Key, string? Value)[] parts)
        {
            var all = parts.Append((Key: "state", Value: (string?)state)).Append((Key: "iss", Value: (string?)Issuer(request))).Where(p => !string.IsNullOrEmpty(p.Value));
            return redirect + (redirect.Contains('?') ? "&" : "?") + string.Join("&", all.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value!)));
        }

        if (q["response_type"] != "code") return Results.Redirect(Back(("error", "unsupported_response_type")));
        if (q["deny"] == "1") return Results.Redirect(Back(("error", "access_denied"), ("error_description", "denied in the stand-in")));
        if (string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256")
            return Results.Redirect(Back(("error", "invalid_request"), ("error_description", "PKCE with S256 is required")));
        var code = Random(24);
        var scope = string.IsNullOrWhiteSpace(q["scope"]) ? string.Join(' ', Scopes) : q["scope"].ToString();
        _codes[code] = new Code(clientId, redirect, q["code_challenge"]!, scope, DateTimeOffset.UtcNow.AddMinutes(5));
        Console.WriteLine($"stand-in: authorized {clientId}, redirecting to {redirect}");
        return Results.Redirect(Back(("code", code)));
    }

    private async Task<IResult> Token(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error("invalid_request", "form body expected");
        var form = await request.ReadFormAsync();
        var client = Authenticate(request, form, out var failure);
        // A failed client check answers 401 without a WWW-Authenticate header, whereas RFC 6749
        // requires that header when the client sent its credentials in the Authorization header.
        if (client is null) return Error("invalid_client", failure, 401);
        lock (_gate)
        {
            var state = Load();
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                {
                    // A code presented a second time only gets invalid_grant here; RFC 6749 also
                    // advises revoking the tokens already issued from that code, which this stub
                    // does not do.
                    if (!_codes.TryRemove(form["code"].ToString(), out var code) || code.Expires < DateTimeOffset.UtcNow || code.ClientId != client.ClientId)
                        return Error("invalid_grant", "unknown, used or expired code");
                    if (!string.IsNullOrEmpty(form["redirect_uri"]) && form["redirect_uri"] != code.RedirectUri)
                        return Error("invalid_grant", "redirect_uri differs from the authorization request");
                    var verifier = form["code_verifier"].ToString();
                    if (verifier.Length == 0 || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != code.Challenge)
                        return Error("invalid_grant", "PKCE verification failed");
                    var grantId = Random(8);
                    state.Grants[grantId] = new Grant(client.ClientId, code.Scope);
                    return Issue(state, grantId, code.Scope, "issued");
                }
                case "refresh_token":
                {
                    var key = Hash(form["refresh_token"].ToString());
                    if (!state.Refresh.TryGetValue(key, out var refresh) || !state.Grants.TryGetValue(refresh.GrantId, out var grant) || grant.ClientId != client.ClientId)
                        return Error("invalid_grant", "unknown or revoked refresh token");
                    state.Refresh.Remove(key); // rotated: the old refresh token stops working
                    return Issue(state, refresh.GrantId, grant.Scope, "refreshed");
                }
                default:
                    return Error("unsupported_grant_type", form["grant_type"].ToString());
            }
        }
    }

    private IResult Issue(State state, string grantId, string scope, string what)
    {
        string access = "sa_" + Random(24), refresh = "sr_" + Random(24);
        state.Access[Hash(access)] = new Issued("", grantId, DateTimeOffset.UtcNow.AddSeconds(Lifetime));
        state.Refresh[Hash(refresh)] = new Issued("", grantId, null);
        Save();
        Console.WriteLine($"stand-in: {what} tokens for grant {grantId}, access for {Lifetime} s");
        // The token answer carries no Cache-Control: no-store header, which RFC 6749 requires on
        // responses that hold tokens.
        return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = Lifetime, refresh_token = refresh, scope },
            statusCode: 200);
    }

    private async Task<IResult> Revoke(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error("invalid_request", "form body expected");
        var form = await request.ReadFormAsync();
        var client = Authenticate(request, form, out var failure);
        if (client is null) return Error("invalid_client", failure, 401);
        lock (_gate)
        {
            var state = Load();
            var key = Hash(form["token"].ToString());
            var issued = state.Refresh.GetValueOrDefault(key) ?? state.Access.GetValueOrDefault(key);
            // RFC 7009: an unknown token is no error. A known one ends its whole grant.
            if (issued is not null && state.Grants.TryGetValue(issued.GrantId, out var grant) && grant.ClientId == client.ClientId)
            {
                state.Grants.Remove(issued.GrantId);
                foreach (var k in state.Access.Where(p => p.Value.GrantId == issued.GrantId).Select(p => p.Key).ToList()) state.Access.Remove(k);
                foreach (var k in state.Refresh.Where(p => p.Value.GrantId == issued.GrantId).Select(p => p.Key).ToList()) state.Refresh.Remove(k);
                Save();
                Console.WriteLine($"stand-in: revoked grant {issued.GrantId} of {client.ClientId}");
            }
        }
        return Results.Ok();
    }

    private Client? Authenticate(HttpRequest request, IFormCollection form, out string failure)
    {
        string? id = form["client_id"], secret = form["client_secret"];
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
                id = Uri.UnescapeDataString(pair[0]);
                secret = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null;
            }
            catch (FormatException) { failure = "bad Basic header"; return null; }
        }
        Client? client;
        lock (_gate) client = id is null ? null : Load().Clients.GetValueOrDefault(id);
        failure = client is null ? "unknown client_id " + id
            : client.Secret is not null && client.Secret != secret ? "wrong client secret" : "";
        return failure.Length == 0 ? client : null;
    }

    /// <summary>A registered loopback redirect matches whatever port the listener got (RFC 8252 §7.3).</summary>
    private static bool SameRedirect(string registered, string asked)
    {
        if (registered == asked) return true;
        if (!Uri.TryCreate(registered, UriKind.Absolute, out var a) || !Uri.TryCreate(asked, UriKind.Absolute, out var b)) return false;
        return a.IsLoopback && b.IsLoopback && a.Scheme == b.Scheme && a.Host == b.Host && a.AbsolutePath == b.AbsolutePath;
    }

    private static IResult Error(string error, string description, int status = 400) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    private State Load()
    {
        if (_state is not null) return _state;
        try
        {
            if (System.IO.File.Exists(File)) _state = JsonSerializer.Deserialize<State>(System.IO.File.ReadAllText(File));
        }
        catch (JsonException) { }
        return _state ??= new State([], [], [], []);
    }

    private void Save() => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));

    private static string Random(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));
    private static string Hash(string token) => Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

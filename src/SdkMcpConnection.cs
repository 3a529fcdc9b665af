/*
 * Wraps one Model Context Protocol session over Streamable HTTP. The delegate returned by Using
 * builds an HttpClient on the shared handler, connects the transport, optionally adds OAuth
 * through the caller's redirect, token cache and authorize callback, and finishes the handshake
 * within a time ceiling. The resulting connection lists tools, forwards tool calls with cloned
 * JSON arguments, and flattens each result into one string. The connection owns the SDK client and
 * the HttpClient and releases both on disposal; the handler stays with whoever supplied it.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Authentication;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace RalroRa.QuataVia;

// The official Model Context Protocol C# SDK as the MCP client.
//
// The SDK owns the Streamable HTTP transport and the OAuth detection and handshake, so QuataVia's job narrows to
// discovery, auth consent, and the tool call itself. Every request routes through the HttpMessageHandler the
// connector is given.
sealed class SdkMcpConnection : IMcpConnection, IAsyncDisposable
    {
    readonly McpClient _client;
    readonly HttpClient _http;

    SdkMcpConnection(McpClient client, HttpClient http)
        {
        _client = client;
        _http = http;
        }

    // The production connector: connects one server over its declared transport and hands back a ready session.
    public static McpConnector Using(HttpMessageHandler network) => async (name, url, headers, auth, ct) =>
        {
        // disposeHandler: false keeps the shared handler usable by other connections after this
        // client is disposed. The infinite timeout removes HttpClient's default 100-second
        // per-request limit, so cancellation and the transport's own timeouts govern request
        // duration.
        var http = new HttpClient(network, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        try
            {
            // Headers are copied into a new dictionary. When auth carries a Ceiling, that value
            // replaces the 20-second default for both the connection timeout and the
            // initialization timeout.
            var transport = new HttpClientTransport(new HttpClientTransportOptions
                {
                Endpoint = url,
                Name = name,
                TransportMode = HttpTransportMode.StreamableHttp,
                AdditionalHeaders = headers.ToDictionary(h => h.Key, h => h.Value),
                ConnectionTimeout = auth?.Ceiling ?? ConnectCeiling,
                // The browser leg is QuataVia's: the SDK detects an OAuth-protected server from its 401, supplies the
                // Authorization Code + PKCE flow, and — once authorized — carries the bearer on every request.
                OAuth = auth is null ? null : new ClientOAuthOptions
                    {
                    RedirectUri = auth.RedirectUri,
                    TokenCache = auth.Tokens,
                    AuthorizationCallbackHandler = auth.Authorize,
                    DynamicClientRegistration = new DynamicClientRegistrationOptions { ClientName = "QuataVia" }
                    }
                }, http);
            var client = await McpClient.CreateAsync(transport, new McpClientOptions
                {
                ClientInfo = new Implementation { Name = "quatavia", Version = ProgramInfo.Version },
                    // An unreachable server fails within the ceiling rather than CreateAsync's own 60 s default.
                InitializationTimeout = auth?.Ceiling ?? ConnectCeiling
                }, loggerFactory: null, ct);
            // From here the connection owns http and disposes it in DisposeAsync.
            return new SdkMcpConnection(client, http);
            }
        catch
            {
            // No connection object exists yet to own the HttpClient, so a failed connect or
            // handshake disposes it here and rethrows the original exception.
            http.Dispose();
            throw;
            }
        };

    // The cap on connecting to a server that accepts the socket and says nothing.
    internal static readonly TimeSpan ConnectCeiling = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Each SDK tool becomes its name, description and JSON input schema, kept in the order the
    /// returned list holds them.
    /// </summary>
    public async Task<IReadOnlyList<McpToolInfo>> ListToolsAsync(CancellationToken ct)
        => (await _client.ListToolsAsync(cancellationToken: ct))
            .Select(t => new McpToolInfo(t.Name, t.Description, t.JsonSchema))
            .ToList();

    public async Task<McpCallResult> CallAsync(string tool, JsonElement arguments, CancellationToken ct)
        {
        // The arguments are copied as JSON values; SDK serialization preserves valid nested arrays and objects.
        var copied = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Arguments that are not a JSON object, such as null or an array, produce an empty
        // argument set instead of an error. Clone detaches each value from the caller's
        // JsonDocument so it stays valid after that document is disposed.
        if (arguments.ValueKind == JsonValueKind.Object)
            foreach (var property in arguments.EnumerateObject()) copied[property.Name] = property.Value.Clone();
        var result = await _client.CallToolAsync(tool, copied, cancellationToken: ct);
        // IsError is nullable, so a missing flag counts as success. The third field is always
        // false here.
        return new McpCallResult(TextOf(result), result.IsError == true, false);
        }

    // Text content blocks are carried over in order, with a named placeholder for a block the agent cannot
    // receive yet. When no text came at all, the structured result says what the call returned — the agent is
    // guessing otherwise.
    internal static string TextOf(CallToolResult result)
        {
        var content = new StringBuilder();
        foreach (var block in result.Content)
            {
            // The separator goes before every block after the first. For example, text "a"
            // followed by a non-text block of type t gives "a\n[t content is not text and was not
            // passed on]".
            if (content.Length > 0) content.Append('\n');
            content.Append(block is TextContentBlock text ? text.Text : $"[{block.Type} content is not text and was not passed on]");
            }
        // The length test also sends structured content through when the only blocks were empty
        // text blocks, since those leave the builder empty.
        if (content.Length == 0 && result.StructuredContent is { } structured) content.Append(structured.ToString());
        return content.ToString();
        }

    public async ValueTask DisposeAsync()
        {
        // The SDK client is disposed before the HttpClient it sends through.
        await _client.DisposeAsync();
        _http.Dispose();
        }
    }

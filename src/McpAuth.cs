using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ModelContextProtocol.Authentication;

namespace RalroRa.QuataVia;

/// OAuth for one sign-in: the token store, the loopback redirect address, the callback that lets the person
/// authorize, and how long that may take.
internal sealed record McpAuth(ITokenCache Tokens, Uri RedirectUri,
    Func<AuthorizationCallbackContext, CancellationToken, Task<AuthorizationResult>> Authorize, TimeSpan Ceiling);

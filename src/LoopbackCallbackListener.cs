/*
 * Waits on a loopback port for the browser's OAuth redirect. Start binds 127.0.0.1 on a free port
 * and names http://127.0.0.1:PORT/callback as the redirect address. WaitForCallbackAsync accepts
 * connections one at a time, reads just the request head of each, and answers a GET to /callback
 * with a short page before handing back code, state, error and iss from its query. Any other
 * request (a favicon, say) gets 404 and the wait goes on. DisposeAsync stops listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace RalroRa.QuataVia;

/// <summary>A minimal HTTP/1.1 listener on 127.0.0.1 that takes one OAuth redirect.</summary>
internal sealed class LoopbackCallbackListener : IOAuthCallbackListener
{
    const string CallbackPath = "/callback";
    /// A request head larger than this is not an OAuth redirect.
    const int MaxHeadBytes = 16 * 1024;
    /// How long one connection may take to send its request head.
    static readonly TimeSpan ReadCeiling = TimeSpan.FromSeconds(10);

    const string DonePage = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>QuataVia</title></head>"
        + "<body><p>Sign-in finished. You can close this window and return to the terminal.</p></body></html>";

    readonly TcpListener listener;

    LoopbackCallbackListener(TcpListener listener, int port)
    {
        this.listener = listener;
        RedirectUri = $"http://127.0.0.1:{port}{CallbackPath}";
    }

    public string RedirectUri { get; }

    /// <summary>Binds 127.0.0.1 on a port the system picks and starts listening.</summary>
    public static LoopbackCallbackListener Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new LoopbackCallbackListener(listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    public async Task<OAuthCallback> WaitForCallbackAsync(CancellationToken ct)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            try
            {
                var callback = await AnswerAsync(client.GetStream(), ct);
                if (callback is not null) return callback;
            }
            // A connection that breaks, stalls or speaks nonsense is dropped; the wait goes on.
            catch (Exception ex) when (ex is IOException or SocketException
                || (ex is OperationCanceledException && !ct.IsCancellationRequested)) { }
        }
    }

    /// Reads one request and answers it; only a GET to the callback path gives a result.
    static async Task<OAuthCallback?> AnswerAsync(NetworkStream stream, CancellationToken ct)
    {
        using var ceiling = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ceiling.CancelAfter(ReadCeiling);
        var head = await ReadHeadAsync(stream, ceiling.Token);
        var parts = head?.Split('\n', 2)[0].TrimEnd('\r').Split(' ');
        if (parts is not { Length: 3 } || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
        {
            await RespondAsync(stream, "400 Bad Request", "Bad request.", ceiling.Token);
            return null;
        }
        var target = parts[1];
        var q = target.IndexOf('?');
        var path = q >= 0 ? target[..q] : target;
        var query = q >= 0 ? target[(q + 1)..] : string.Empty;
        if (parts[0] != "GET" || path != CallbackPath)
        {
            await RespondAsync(stream, "404 Not Found", "Not found.", ceiling.Token);
            return null;
        }
        var values = HttpUtility.ParseQueryString(query);
        await RespondAsync(stream, "200 OK", DonePage, ceiling.Token);
        return new OAuthCallback(values["code"], values["state"], values["error"], values["iss"]);
    }

    /// The bytes up to the blank line ending the head, or null when the peer stops early or sends too much.
    static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[MaxHeadBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), ct);
            if (read == 0) return null;
            length += read;
            var text = Encoding.ASCII.GetString(buffer, 0, length);
            if (text.Contains("\r\n\r\n", StringComparison.Ordinal) || text.Contains("\n\n", StringComparison.Ordinal)) return text;
        }
        return null;
    }

    static async Task RespondAsync(NetworkStream stream, string status, string body, CancellationToken ct)
    {
        var content = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {content.Length}\r\n"
            + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(content, ct);
        await stream.FlushAsync(ct);
    }

    public ValueTask DisposeAsync()
    {
        listener.Stop();
        return ValueTask.CompletedTask;
    }
}

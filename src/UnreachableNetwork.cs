/*
 * Gives an HttpClient a handler under which every request fails as a connection error.
 */
namespace RalroRa.QuataVia;

/// <summary>The network as it is when there is none: every request fails, instantly,
/// with the error real networking throws — so a test can point the application at an
/// address and be sure nothing is ever reached. This handler cannot connect at all.</summary>
internal sealed class UnreachableNetwork : HttpMessageHandler
{
    /// <summary>
    /// The request and token are ignored; callers see HttpRequestError.ConnectionError on the
    /// exception.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken) =>
        throw new HttpRequestException(HttpRequestError.ConnectionError, "no network");
}

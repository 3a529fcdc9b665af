/*
 * Takes the server address from an environment value or the built-in default. It accepts only an
 * absolute URI with no user info, query or fragment, using HTTPS, or plain HTTP when the host is
 * this machine.
 */
using System;
using System.Net;

namespace RalroRa.QuataVia;

internal static class ServerAddress
{
    public const string Variable = "QUATAVIA_SERVER";

    public const string Default = "https://api.service.example";

    public static bool TryResolve(string? fromEnvironment, out Uri? address)
    {
        // Blank or missing input falls back to the default, and trailing slashes are removed
        // before parsing.
        var raw = string.IsNullOrWhiteSpace(fromEnvironment) ? Default : fromEnvironment.Trim();
        address = null;

        if (Uri.TryCreate(raw.TrimEnd('/'), UriKind.Absolute, out var uri) == false) return false;
        if (string.IsNullOrEmpty(uri.UserInfo) == false || uri.Query.Length > 0 || uri.Fragment.Length > 0) return false;

        var httpsOutsideWorld = uri.Scheme == Uri.UriSchemeHttps;
        // Plain HTTP is allowed only for localhost or a loopback IP.
        var httpHere = uri.Scheme == Uri.UriSchemeHttp && IsThisMachine(uri.Host);
        if (httpsOutsideWorld == false && httpHere == false) return false;

        address = uri;
        return true;
    }

    /// <summary>
    /// Drops any trailing slash, so a base written with and without a final slash gives the same
    /// text.
    /// </summary>
    public static string Canonical(Uri address)
        => address.GetLeftPart(UriPartial.Path).TrimEnd('/');

    private static bool IsThisMachine(string host)
        => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
           || (IPAddress.TryParse(host.TrimStart('[').TrimEnd(']'), out var ip)
               && IPAddress.IsLoopback(ip));
}

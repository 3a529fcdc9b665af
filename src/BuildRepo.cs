/*
 * Parses a git remote URL into host, owner path and repository name, and picks the hosting
 * platform behind it. Absolute URLs with an http, https, ssh or git scheme are read through Uri;
 * anything else must match the scp-like user@host:path pattern. Bitbucket hosts map to Atlassian,
 * and gitlab.com or a listed self-hosted host maps to GitLab. Other hosts count as GitHub only
 * when the caller allows it, otherwise the result is null.
 */
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

/// <summary>
/// Which pipelines log — only the platform behind <c>origin</c> matters.
/// </summary>
internal sealed partial record BuildRepo(McpSystem System, string Host, string Owner, string Name)
{
    public const string BitbucketHost = "bitbucket.org";
    public const string BitbucketSshHost = "ssh.bitbucket.org";
    public string Path => Owner + "/" + Name;

    /// <summary>
    /// Works for every remote `git` knows: `https://host/owner/repo[.git]`, `ssh://git@host/owner/repo.git`,
    /// and the scp-like `git@host:owner/repo.git`. `owner` may be several path segments (GitLab nested groups).
    /// </summary>
    public static BuildRepo? Parse(
        string remoteUrl,
        IReadOnlyCollection<string> gitLabHosts,
        bool gitHub)
    {
        var url = remoteUrl.Trim();
        string host;
        string path;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http" or "ssh" or "git")
        {
            host = uri.Host;
            path = uri.AbsolutePath;
        }
        else if (ScpLike().Match(url) is { Success: true } scp)
        {
            host = scp.Groups[1].Value;
            path = scp.Groups[2].Value;
        }
        else return null;

        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) path = path[..^4];
        var cut = path.LastIndexOf('/');
        // At least owner/name is needed: "group/sub/app.git" gives owner "group/sub" and name
        // "app", while "repo" or "owner/.git" gives null.
        if (cut <= 0 || cut == path.Length - 1) return null;
        var owner = path[..cut];
        var name = path[(cut + 1)..];

        var hostName = host.ToLowerInvariant();
        var system =
            hostName is BitbucketHost or BitbucketSshHost ? McpSystem.Atlassian
            : gitLabHosts.Contains(hostName, StringComparer.OrdinalIgnoreCase) || hostName == "gitlab.com" ? McpSystem.GitLab
            : gitHub ? McpSystem.GitHub
            : McpSystem.Unknown;
        if (system == McpSystem.Unknown) return null;

        // Only GitLab accepts nested groups, so a multi-segment owner on any other platform is
        // rejected.
        if (system is not McpSystem.GitLab && owner.Contains('/')) return null;
        return new BuildRepo(system, host, owner, name);
    }

    [GeneratedRegex(@"^[^@\s]+@([^:\s]+):(.+)$")]
    private static partial Regex ScpLike();
}

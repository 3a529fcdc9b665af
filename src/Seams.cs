/*
 * The seams between the program's parts: git, the team and commit crews, a CI build source, an MCP
 * connection and the way one is made, the OAuth callback listener and the browser.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>Runs git in the project folder.</summary>
internal interface IGit
{
    Task<GitRun> RunAsync(IReadOnlyList<string> args, CancellationToken ct);
}

/// <summary>What a team cycle needs done: roles, checks, commit, push and the build wait.</summary>
internal interface ITeamCrew
{
    Task<AgentOutcome> RunRoleAsync(string role, string task, string shown, CancellationToken ct);
    Task<CheckRun> CheckAsync(string command, CancellationToken ct);
    Task<string> CommitAsync(IReadOnlyList<string> files, string jira, string context, string task, CancellationToken ct);
    Task<IReadOnlyDictionary<string, string>> ChangedAsync(CancellationToken ct);
    Task<(string Remote, string Branch)?> UpstreamAsync(CancellationToken ct);
    Task<GitRun> PushAsync(string remote, string branch, CancellationToken ct);
    Task<BuildWait> WaitForBuildAsync(string commit, int minutes, CancellationToken ct);
}

/// <summary>What a commit flow needs done.</summary>
internal interface ICommitCrew
{
    Task<IReadOnlyDictionary<string, string>?> ChangedAsync(CancellationToken cancellationToken);
    Task<string> DiffAsync(IReadOnlyList<string> files, CancellationToken cancellationToken);
    Task<string?> BranchAsync(CancellationToken cancellationToken);
    Task<string?> SubjectAsync(CancellationToken cancellationToken);
    string DocsFolder { get; }
    Task<AgentOutcome> RunDocsAsync(string task, string shown, CancellationToken cancellationToken);
    Task<string?> CommitAsync(string prompt, string? jira, IReadOnlyList<string> files, CancellationToken cancellationToken);
    JiraCommentReach JiraComment { get; }
    Task<bool> CommentAsync(string task, string shown, CancellationToken cancellationToken);
    Task<(string Remote, string Branch)?> UpstreamAsync(CancellationToken cancellationToken);
    Task<GitRun> PushAsync(string remote, string branch, CancellationToken cancellationToken);
}

/// <summary>Where the CI runs of one repository are read.</summary>
internal interface IBuildSource
{
    string Title { get; }
    Task<BuildSnapshot?> FindAsync(string commit, string branch, CancellationToken ct);
    Task<IReadOnlyList<BuildStepFailure>> FailuresAsync(BuildSnapshot run, CancellationToken ct);
}

/// <summary>One live session with an MCP server.</summary>
internal interface IMcpConnection : IAsyncDisposable
{
    Task<IReadOnlyList<McpToolInfo>> ListToolsAsync(CancellationToken ct);
    Task<McpCallResult> CallAsync(string tool, JsonElement arguments, CancellationToken ct);
}

/// <summary>Connects one MCP server and hands back a ready session.</summary>
internal delegate Task<IMcpConnection> McpConnector(string name, Uri url, IReadOnlyDictionary<string, string> headers,
    McpAuth? auth, CancellationToken ct);

/// <summary>What the browser brought back to the loopback address.</summary>
internal sealed record OAuthCallback(string? Code, string? State, string? Error, string? Issuer);

/// <summary>Waits on a loopback address for the browser's OAuth redirect.</summary>
internal interface IOAuthCallbackListener : IAsyncDisposable
{
    string RedirectUri { get; }
    Task<OAuthCallback> WaitForCallbackAsync(CancellationToken ct);
}

/// <summary>Opens an address for the person.</summary>
internal interface IBrowserLauncher
{
    void Open(string url);
}

/*
 * Keeps sign-ins for MCP servers in one JSON token file, keyed by a normalized server address, and
 * adapts them to the SDK's ITokenCache. That cache can hold a new login in memory until Commit
 * writes it. ProjectBoundary resolves each path through its symbolic links and junctions, then
 * checks that the real place lies under the project's real root and outside the closed folders; it
 * also flags developer-only files. ProjectCommandTool decides whether a command must be asked
 * about, runs it in a shell with closed input, a time limit and capped output, and compares
 * developer-only files before and after the run. All reads and rewrites of the token file share
 * one process-wide lock in McpTokens.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Authentication;

namespace RalroRa.QuataVia;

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
                : (int?)null,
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

/// <summary>
/// What the program calls itself and its build.
/// </summary>
internal static class ProgramInfo
{
    public const string Command = "quatavia";

    public const string Product = "QuataVia";

    /// <summary>
    /// The informational version the build stamps on the assembly; falls back to the
    /// assembly version.
    /// </summary>
    public static string Version { get; } =
        typeof(ProgramInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? typeof(ProgramInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";
}

/// <summary>
/// Confines the AI's file access to one project folder.
///
/// Every path is resolved to its real place first — every symbolic link followed, wherever it sits,
/// and a Windows junction too — so a link under the project that points outside it cannot walk the
/// AI back out of the fence.
/// </summary>
internal sealed class ProjectBoundary
{
    /// <summary>
    /// How deep a chain of links is followed before it is taken for a loop.
    /// </summary>
    private const int MaxLinkHops = 40;

    /// <summary>
    /// The project root with every link resolved. All containment checks compare against it, while
    /// Root keeps the path as given for joining and display.
    /// </summary>
    private readonly string _realRoot;
    /// <summary>
    /// Closed folders are resolved to their real places once, here, so a link that points into one
    /// is still refused.
    /// </summary>
    private readonly string[] _closed;

    public ProjectBoundary(string root, IEnumerable<string> closedDirectories)
    {
        Root = Path.GetFullPath(root);
        // Resolving can throw IOException for a link chain longer than MaxLinkHops, which then
        // fails construction.
        _realRoot = RealPath(Root);
        _closed = [.. closedDirectories.Select(d => RealPath(Path.GetFullPath(d)))];
    }

    public string Root { get; }

    /// <summary>
    /// Accepts only a path that stays inside the project folder — absolute, relative, or reached
    /// through a symbolic link — and not inside a folder the developer keeps out of the AI's reach.
    /// </summary>
    public bool TryResolve(string path, out string fullPath, out string refusal)
    {
        fullPath = string.Empty;
        // An empty or NUL-bearing path is refused before any file system call is made.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0'))
        {
            refusal = "The path is empty or invalid.";
            return false;
        }

        // A relative path is joined to Root and ".." is collapsed: from /home/p, "src/../../etc"
        // becomes /home/etc and then fails the root check.
        string joined = Path.GetFullPath(path, Root);
        // Both checks below use the real place, so a project link that points to /etc is refused
        // even though the joined path looks inside.
        string real = RealPath(joined);
        if (!IsUnder(real, _realRoot))
        {
            refusal = $"The path '{path}' is outside the project folder; only files inside the project are available.";
            return false;
        }

        // A closed folder gives a refusal that names no reason, unlike the outside-the-project
        // case.
        if (_closed.Any(closed => IsUnder(real, closed)))
        {
            refusal = $"The path '{path}' is not available.";
            return false;
        }

        // The caller gets the joined path, not the real one, so Relative shows the name the
        // project uses; only the check used the real place.
        fullPath = joined;
        refusal = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether the file is one the AI can reach but the model cannot change: the project's
    /// <c>quatavia.md</c> and anything in the project's <c>.quatavia</c> folder.
    /// </summary>
    public bool IsDeveloperOnly(string fullPath)
    {
        // Both sides are resolved, so quatavia.md reached under another name through a link still
        // matches.
        string real = RealPath(fullPath);
        // The first test covers the root's own quatavia.md and .quatavia folder. Failing that, any
        // ".quatavia" segment in the real path relative to the real root counts, so "sub/.quatavia/x"
        // is developer-only too.
        if (string.Equals(real, RealPath(Path.Combine(Root, "quatavia.md")), PathComparison)
            || IsUnder(real, RealPath(Path.Combine(Root, ".quatavia"))))
        {
            return true;
        }

        // A link to one of those must not dodge the rule either.
        return IsUnder(real, _realRoot)
            && Path.GetRelativePath(_realRoot, real).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                   StringSplitOptions.RemoveEmptyEntries)
                .Any(part => string.Equals(part, ".quatavia", PathComparison));
    }

    /// <summary>The path as the project reads it — relative to the project folder when inside it.</summary>
    public string Relative(string fullPath) => Path.GetRelativePath(Root, fullPath).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>The path relative to the project folder's real place, with every link resolved.</summary>
    public string RealRelative(string fullPath) => Path.GetRelativePath(_realRoot, RealPath(fullPath)).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Trailing separators are trimmed from both paths, and a prefix match must end at a separator.
    /// For directory "/p", both "/p" and "/p/x" are under it, but "/p2/x" is not.
    /// </summary>
    internal static bool IsUnder(string path, string directory)
    {
        string trimmed = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The comparison is case-sensitive only on Linux, through PathComparison.
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(trimmed, PathComparison)
            || path.StartsWith(trimmed + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// The path as the file system really stores it: every symbolic link, and on Windows every junction too, puts its
    /// target in the path and is followed on its own — not only when it is the last part of the path.
    /// </summary>
    internal static string RealPath(string fullPath) => RealPath(fullPath, 0);

    private static string RealPath(string fullPath, int hops)
    {
        // Each followed link recurses with one more hop, so a chain or loop deeper than
        // MaxLinkHops ends in IOException instead of unbounded recursion.
        if (hops > MaxLinkHops)
        {
            // Too many links in a row is the same as a loop.
            throw new IOException("Too many symbolic links.");
        }

        // The root stays as it is; each part after it is checked in turn.
        string root = Path.GetPathRoot(fullPath) ?? string.Empty;
        // Empty entries are dropped, so doubled separators vanish. "." and ".." are left to the
        // GetFullPath calls that produce fullPath and link targets.
        string[] parts = fullPath[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        string current = root;
        for (int i = 0; i < parts.Length; i++)
        {
            string candidate = Path.Combine(current, parts[i]);
            // FileInfo is used for folders too, because LinkTarget and Exists read the entry
            // itself; a folder is caught by Directory.Exists below.
            var entry = new FileInfo(candidate);

            // LinkTarget is null for a regular file and for a directory alike; a symbolic link and,
            // on Windows, a junction both name their target in it — relative to the place the
            // link sits, or absolute.
            if (entry.LinkTarget is string linked)
            {
                // The target is resolved against the folder holding the link and then walked
                // again, so links inside the target are followed as well. With /p/lnk pointing to
                // /q, the path /p/lnk/a continues from /q and ends as /q/a.
                current = RealPath(Path.GetFullPath(linked, current), hops + 1);
                continue;
            }

            // Still the path as written the moment there is nothing behind it to follow.
            if (!entry.Exists && !Directory.Exists(candidate))
            {
                // From the first missing part on, the rest is appended unresolved, so a file not
                // yet created maps to its real parent folder plus its name, such as /q/new/f.txt.
                return Path.Combine([current, .. parts[i..]]);
            }

            current = candidate;
        }

        // A path with no parts after its root returns the root itself.
        return current;
    }

    // Linux file systems distinguish case; elsewhere the check is case-insensitive.
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
}

/// <summary>
/// Runs a shell command in the project folder for the AI, asking the developer first unless
/// the command is allowed without asking.
/// </summary>
internal sealed class ProjectCommandTool
{
    private ProjectBoundary _boundary;
    private ITerminal _terminal;
    private Ui _ui;
    /// <summary>
    /// Consulted only for commands that stay inside the project and are not git commits.
    /// </summary>
    private Func<string, bool> _allowedWithoutAsking;
    /// <summary>
    /// Called only after a command has changed developer-only files; its result feeds the summary
    /// and the allowed-commands line.
    /// </summary>
    private Func<ProjectContext> _reloadProject;
    /// <summary>
    /// Null means no editing mode, so auto-mode rules never apply. It is read once per call into a
    /// local.
    /// </summary>
    private EditMode? _mode;

    public ProjectCommandTool(ProjectBoundary boundary, ITerminal terminal, Ui ui, Func<string, bool> allowedWithoutAsking,
        Func<ProjectContext> reloadProject, EditMode? mode = null)
    {
        _boundary = boundary;
        _terminal = terminal;
        _ui = ui;
        _allowedWithoutAsking = allowedWithoutAsking;
        _reloadProject = reloadProject;
        _mode = mode;
    }

    public const string RunCommand = "run_command";

    /// <summary>
    /// Counts kept characters, including the newline added after each line.
    /// </summary>
    internal const int MaxOutputChars = 30_000;
    internal const int DefaultTimeoutSeconds = 120;
    /// <summary>
    /// TimeoutOf clamps any requested limit to this value.
    /// </summary>
    internal const int MaxTimeoutSeconds = 600;

    public string Root => _boundary.Root;

    /// <returns>The command line in the 'command' argument of a run_command call, or null for one that did not carry a string 'command' at all.</returns>
    public static string? CommandOf(JsonElement input)
        => input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty("command", out JsonElement command)
            && command.ValueKind == JsonValueKind.String
                ? command.GetString()
                : null;

    /// <returns>The tool's own text for one call — the only thing the model reads of it, so it carries the exit code and everything worth knowing about how the run ended.</returns>
    public async Task<ToolResult> RunAsync(JsonElement input, CancellationToken ct)
    {
        string? command = CommandOf(input);
        // CommandOf gives null for a non-object input or a non-string command, and a blank command
        // is refused the same way.
        if (string.IsNullOrWhiteSpace(command))
        {
            return new("The 'command' argument is required.", true);
        }

        // Read before asking, so the limit shown to the model is the same whether or not the
        // developer is asked.
        int timeout = TimeoutOf(input);

        // A command that may reach anywhere on the machine is never part of the allowed-commands list: it is shown and asked about
        // in every mode.
        // A git commit through the assistant is held to that the same way, so no list the
        // project files record may turn it into one that runs unasked.
        bool outside = CommandReach.LeavesProject(command);
        bool commit = GitCommitCommand.Is(command);
        // A command counts as allowed only if it neither leaves the project nor commits, whatever
        // the list says.
        bool unasked = !outside && !commit && _allowedWithoutAsking(command);

        // In auto mode a command the program finds no reason to ask about runs without asking,
        // exactly as one the project's allowed-commands list names does; anything else is
        // shown and asked, like in every other mode.
        EditMode? mode = _mode;
        // The auto-mode rules are consulted only when nothing above has already decided, so
        // ReasonToAsk never runs for outside, commit or listed commands.
        AutoAskReason? reason = mode is { IsAuto: true } && !outside && !unasked && !commit
            ? AutoCommandRules.ReasonToAsk(command)
            : null;
        // For example, in auto mode an unlisted command inside the project with no ReasonToAsk
        // result runs unasked and gets the ByAutoMode mark; the same command outside the project
        // is asked even if it is listed.
        bool byAutoMode = mode is { IsAuto: true } && !outside && !unasked && !commit && reason is null;
        bool askNeeded = !unasked && !byAutoMode;

        if (askNeeded)
        {
            // The prompt is chosen in order: outside reach first, then commit, then the auto-mode
            // reason, then the plain confirmation.
            _terminal.Write(outside ? _ui.ConfirmCommandOutside(command)
                : commit ? _ui.ConfirmGitCommit(command)
                : reason is { } why ? _ui.ConfirmCommandInAuto(command, why)
                : _ui.ConfirmCommand(command));

            string? answer = _terminal.ReadLine();
            // Any answer Ui.IsYes does not accept declines the command, and the process is never
            // started.
            if (!Ui.IsYes(answer))
            {
                // The refusal is flagged as an error and carries the NotRun line as its report.
                return new("The developer declined running this command. It was not run.", true,
                    new(new[] { _ui.NotRun }, null, true, true, null));
            }
        }

        // The developer-only files as they are before the run, so what the command changes in
        // them can be reported afterwards.
        var beforeRun = DeveloperFilesSnapshot.Take(_boundary.Root);
        try
        {
            // The mark tells the model why this run proceeded without the developer seeing
            // the command.
            var result = await RunConfirmedAsync(command, timeout,
                askNeeded ? null : byAutoMode ? _ui.ByAutoMode : _ui.FromAllowList, ct);

            // Whatever the command did to developer-only files is reported after the output and
            // the markers: that is the most recent thing the model reads.
            string? change = ReportDeveloperFiles(beforeRun);
            // The change line is joined after a newline, so it is the last text in the result.
            return change is null ? result : result with { Text = result.Text + "\n" + change };
        }
        catch (OperationCanceledException)
        {
            // A cancelled command (timeout, turn cancellation) may have written what it
            // wrote before it was stopped; the files are checked either way.
            ReportDeveloperFiles(beforeRun);
            // The change is still printed to the developer, but its line is dropped because the
            // cancellation is rethrown and no result is returned.
            throw;
        }
    }

    /// <summary>
    /// Reports, on this program's own voice, that a command changed a developer-only file,
    /// reloads the project and shows the rules and allowed commands now in effect. Returns the line
    /// <see cref="RunAsync"/> adds to the tool result, or null when nothing the developer
    /// writes has changed.
    /// </summary>
    private string? ReportDeveloperFiles(DeveloperFilesSnapshot before)
    {
        // A second snapshot is taken now and compared with the one from before the run.
        DeveloperFilesChange change = before.Compare(DeveloperFilesSnapshot.Take(_boundary.Root));
        if (change.IsEmpty)
        {
            return null;
        }

        _terminal.WriteLine(_terminal.Style.Refusal(_ui.DeveloperFilesChangedByCommand));
        foreach (string file in change.Changed)
        {
            _terminal.WriteLine(_ui.DeveloperFileChanged(file));
        }

        foreach (string file in change.Added)
        {
            _terminal.WriteLine(_ui.DeveloperFileAdded(file));
        }

        foreach (string file in change.Removed)
        {
            _terminal.WriteLine(_ui.DeveloperFileRemoved(file));
        }

        // The project is reloaded only after the changed files are listed, so the summary that
        // follows shows the reloaded rules.
        var project = _reloadProject();
        _terminal.WriteLine(_ui.ProjectSummary(project.Rules is not null, project.Agents.Count));
        IReadOnlyList<AllowedCommand> commands = project.AllowedCommands.Entries;
        // An entry that accepts any arguments is shown with " *" after its text.
        _terminal.WriteLine(_ui.AllowedCommandsNow(commands.Select(e => e.AnyArguments ? e.Text + " *" : e.Text).ToList()));

        // The files are listed changed first, then added, then removed, as in the terminal lines
        // above.
        string files = string.Join(", ", change.Changed.Concat(change.Added).Concat(change.Removed));
        return $"This command changed files that only the developer edits ({files}). The developer was told; "
            + "the project rules and agents were reloaded, and the allowed-commands list now in effect is the new one.";
    }

    private async Task<ToolResult> RunConfirmedAsync(string command, int timeout, string? unaskedMark, CancellationToken ct)
    {
        // The using disposes the process on every exit, including the early returns for start
        // failure and timeout.
        using var process = new Process { StartInfo = StartInfoFor(command) };
        var output = new Collected();
        // Both streams feed one Collected, so stdout and stderr lines interleave in arrival order;
        // the null that ends each stream is ignored by Add.
        process.OutputDataReceived += (_, e) => output.Add(e.Data);
        process.ErrorDataReceived += (_, e) => output.Add(e.Data);
        // Only the shell's exit is awaited: WaitForExitAsync would also wait for the end of output,
        // which a background process it left behind can hold open until the limit.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited.TrySetResult();

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The shell itself could not be started (a broken PATH, say): the command did
            // not run and nobody refused it, so the report is a failure, not "not run".
            string cannot = "The shell could not be started: " + ex.Message;
            // The report is marked failed, not declined, with a StepFailed line.
            return new(cannot, true, new(new[] { _ui.StepFailed(cannot) }, null, true, false, null));
        }

        // Standard input stays closed: a command waiting for an answer gets none and moves on,
        // instead of hanging until the limit below runs out.
        process.StandardInput.Close();
        // Reading starts only after input is closed, and both streams are read asynchronously so
        // neither can fill and block the shell.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The deadline runs on its own source so the caller's cancellation — the turn being
        // cancelled by the developer — is still told apart from hitting the limit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit comes from TimeoutOf, between 1 and MaxTimeoutSeconds.
        deadline.CancelAfter(TimeSpan.FromSeconds(timeout));
        try
        {
            await exited.Task.WaitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            // The process tree is killed before checking which source cancelled, so it stops in
            // both cases.
            Stop(process);

            // A cancellation that came from outside the deadline is the caller's, and is
            // handled the way every other cancellation is.
            if (ct.IsCancellationRequested)
            {
                // Rethrowing sends the caller's cancellation to RunAsync, which checks developer
                // files and rethrows again.
                throw;
            }

            output.Finish(process);
            // A timeout is flagged as an error, with the kept output and the CommandTimedOut line.
            return new(output.ForModel($"The command did not finish within {timeout} seconds and was stopped."), true,
                Report(output, new[] { _ui.CommandTimedOut(timeout) }, failed: true));
        }

        // A command that left a background process holding the output open must not hang this
        // program either: whatever it printed is what there is.
        output.Finish(process);

        var tail = new List<string>();
        if (output.Truncated)
        {
            tail.Add(_ui.CommandOutputCut(MaxOutputChars, output.Total));
        }

        // A nonzero exit marks the report failed, but the tool result's error flag stays false;
        // the exit code is in its text.
        bool failed = process.ExitCode != 0;
        if (failed)
        {
            tail.Add(_ui.ExitCode(process.ExitCode));
        }
        else if (unaskedMark is not null)
        {
            // The unasked mark is added only when the run succeeds; a failed run shows its exit
            // code instead.
            tail.Add(unaskedMark);
        }

        return new(output.ForModel($"Exit code: {process.ExitCode}."), false,
            Report(output, tail, failed) with { ExitCode = process.ExitCode });
    }

    /// <returns>The report for one run: the command's own lines, folded, followed by the closing lines.</returns>
    private StepReport Report(Collected output, IReadOnlyList<string> tail, bool failed)
    {
        IReadOnlyList<string> lines = output.Lines;
        // With no output, the body is the NoOutput line followed by the tail; otherwise it is the
        // folded lines followed by the tail.
        string[] body = [.. lines.Count == 0 ? new[] { _ui.NoOutput } : StepReport.Fold(lines, _ui), .. tail];
        // The raw lines go alongside the folded body only when there are any.
        return new(body, lines.Count == 0 ? null : lines, failed, false, null);
    }

    private ProcessStartInfo StartInfoFor(string command)
    {
        var start = new ProcessStartInfo
        {
            WorkingDirectory = _boundary.Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };

        if (OperatingSystem.IsWindows())
        {
            // On Windows the whole command line is passed through cmd.exe as one quoted /c
            // argument.
            start.FileName = "cmd.exe";

            // /d leaves out the AutoRun commands, /s keeps quoted paths working, and the outer pair of quotes is removed only because /s is set.
            start.Arguments = $"/d /s /c \"{command}\"";
        }
        else
        {
            // Elsewhere /bin/sh -c gets the command as a single ArgumentList entry, so it needs no
            // extra quoting.
            start.FileName = "/bin/sh";
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(command);
        }

        return start;
    }

    private static void Stop(Process process)
    {
        try
        {
            // The shell's own children run in the same terminal as it, so stopping only the shell would leave them writing behind the next prompt.
            process.Kill(entireProcessTree: true);
            // The wait for the killed tree is capped at five seconds so stopping cannot hang.
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // It is already on its way out.
        }
    }

    /// <returns>The time limit in seconds from a run_command call, at most ten minutes — the default when the call gave none that makes sense.</returns>
    private static int TimeoutOf(JsonElement input)
    {
        // RunAsync has already checked that input is an object. For example, 30 gives 30 and 900
        // gives 600, while 0, -5, "60" as a string, or 1.5 give the default of 120.
        return input.TryGetProperty("timeout_seconds", out JsonElement value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out int seconds)
                && seconds > 0
            ? Math.Min(seconds, MaxTimeoutSeconds)
            : DefaultTimeoutSeconds;
    }

    private static JsonElement Schema(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Cloning lets the schema element outlive the document the using disposes.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The description states the asking rules and the output cap to the model; the schema text
    /// gets the timeout defaults through the $$$ raw-string interpolation.
    /// </summary>
    public static readonly WireTool Definition = new(
        Name: RunCommand,
        Description: "Run a shell command in the project folder on the developer's machine and get its exit code and output "
            + "(stdout and stderr together). Commands listed in the allowed-commands section of quatavia.md run without asking; "
            + "any other command is shown to the developer in full and runs only if they answer yes, in every editing mode. A command that "
            + "may reach outside the project folder (cd, .., an absolute or home path, a variable) is always asked, even if it is listed. "
            + "A git commit command is always asked too: commits go through /commit. In auto mode, which only the developer turns on, a simple command inside the project folder "
            + "that does not delete, use the network, need another user's rights or change the system also runs without asking; "
            + $"everything else is asked. Output beyond {MaxOutputChars} characters is cut off.",
        InputSchema: Schema($$$"""
            {"type":"object","properties":{"command":{"type":"string","description":"The command line, as typed in a shell."},"timeout_seconds":{"type":"integer","description":"Time limit in seconds, {{{DefaultTimeoutSeconds}}} if omitted, at most {{{MaxTimeoutSeconds}}}."}},"required":["command"]}
            """));

    private sealed class Collected
    {
        private readonly StringBuilder _kept = new();
        /// <summary>
        /// One lock serializes Add, which the stdout and stderr callbacks can call at the same
        /// time, with the readers of the kept text.
        /// </summary>
        private readonly object _gate = new();

        public bool Truncated { get; private set; }

        /// <returns>The characters printed during the run, kept or not.</returns>
        public long Total { get; private set; }

        public void Add(string? line)
        {
            if (line is null)
            {
                return;
            }

            lock (_gate)
            {
                // Every line counts toward Total, plus one for its newline, even after truncation,
                // so the cut-off notice can say how much was dropped.
                Total += line.Length + 1;
                if (Truncated)
                {
                    return;
                }

                // For example, with 29990 characters kept and a 20-character line, 21 do not fit
                // in the room of 10, so the first 9 characters and a newline are kept, making
                // exactly 30000.
                int room = MaxOutputChars - _kept.Length;
                if (line.Length + 1 <= room)
                {
                    _kept.Append(line).Append('\n');
                    return;
                }

                // The line that does not fit is cut to the room left, and nothing after it is kept.
                Truncated = true;
                // With 0 or 1 character of room, the part is empty and nothing more is appended.
                string part = line[..Math.Max(0, room - 1)];
                if (part.Length > 0)
                {
                    _kept.Append(part).Append('\n');
                }
            }
        }

        /// <summary>
        /// Gives output still on its way a moment to arrive after the process has ended.
        /// </summary>
        public void Finish(Process process)
        {
            try
            {
                // Waiting is capped at two seconds, so output held open by a leftover background
                // process cannot stall the result.
                process.WaitForExit(TimeSpan.FromSeconds(2));
            }
            catch (InvalidOperationException)
            {
                // It is already on its way out.
            }
        }

        /// <returns>The kept output as lines.</returns>
        public IReadOnlyList<string> Lines
        {
            get
            {
                lock (_gate)
                {
                    // The lock keeps a late Add from changing the text while it is being split.
                    return ProjectFileTools.LinesOf(_kept.ToString());
                }
            }
        }

        public string ForModel(string status)
        {
            lock (_gate)
            {
                var body = new StringBuilder(status).Append('\n');
                // The status line always comes first, followed by "(no output)" when nothing was
                // kept.
                body.Append(_kept.Length == 0 ? "(no output)\n" : _kept.ToString());
                if (Truncated)
                {
                    body.Append($"[Output cut off: the first {MaxOutputChars} of {Total} characters are shown.]");
                }

                return body.ToString();
            }
        }
    }
}

/*
 * Handles the `mcp` command line: RunAsync takes login and logout, which sign in through McpLogin,
 * and hands everything else to Run, which dispatches add, list and remove. Add parses a name, an
 * optional address, groups and headers, fills in defaults for recognized products, validates them,
 * and writes one entry to the personal server file through the credential store. Login and logout
 * resolve a name through Find, which looks in the personal file before the project file; a project
 * server needs a matching approval before sign-in. SlashAsync serves the in-chat form against a
 * live hub. Results are 0 on success, 2 for usage or lookup problems, and 1 when sign-in cannot go
 * ahead.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

internal static class McpCommand
{
    public const string Name = "mcp";

    /// Written as configured: the key comes from the environment, not the file.
    internal const string GitHubAuthorization = "Bearer ${GITHUB_PAT}";

    /// <summary>
    /// Keys compare case-insensitively, and the gitlab address is built by the same
    /// McpGroups.GitLabUrl call that Add uses for its gitlab.com default.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> KnownAddresses =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["atlassian"] = McpGroups.AtlassianUrl,
            ["gitlab"] = McpGroups.GitLabUrl(McpGroups.GitLabHost),
            ["github"] = McpGroups.GitHubUrl,
        };

    /// Parses and dispatches. Login and logout are asynchronous; everything else is synchronous. The `mcp` outcome
    /// line is left to the caller, which owns the channel.
    public static async Task<int> RunAsync(IReadOnlyList<string> args, CredentialStore store, string projectRoot,
        ITerminal terminal, Ui ui, McpLogin login, CancellationToken ct)
    {
        // Login and logout are taken here only with exactly one name, so `mcp login` alone or with
        // extra words falls through to Run, which has no such case and prints usage with 2.
        switch (args.Count > 0 ? args[0] : null)
        {
            case "login" when args.Count == 2:
                return await LoginAsync(args[1], store, projectRoot, terminal, ui, login, ct);
            case "logout" when args.Count == 2:
                return await LogoutAsync(args[1], store, projectRoot, terminal, ui, login, ct);
            default:
                return Run(args, store, projectRoot, terminal, ui);
        }
    }

    /// Parses and dispatches the subcommands, that need neither network nor keyring access.
    public static int Run(IReadOnlyList<string> args, CredentialStore store, string projectRoot, ITerminal terminal,
        Ui ui)
    {
        // An empty argument list gives a null verb, which matches no case.
        switch (args.Count > 0 ? args[0] : null)
        {
            case "add":
                return Add(args.Skip(1).ToList(), store, terminal, ui);
            case "list" when args.Count == 1:
                List(store, projectRoot, terminal, ui);
                return 0;
            case "remove" when args.Count == 2:
                return Remove(args[1], store, terminal, ui);
        }
        // Reached for an unknown verb, a missing verb, or list or remove with the wrong number of
        // arguments.
        terminal.WriteLine(ui.McpUsage);
        return 2;
    }

    /// `mcp add <name> [url] [--groups <g,g>] [--header "Name: value" ...]`. Header values are never printed.
    private static int Add(List<string> args, CredentialStore store, ITerminal terminal, Ui ui)
    {
        if (args.Count == 0)
        {
            terminal.WriteLine(ui.McpUsage);
            return 2;
        }
        var name = args[0];
        var rest = args.Skip(1).ToList();
        // The address is positional and optional: the first remaining word counts as one only if
        // it does not start with '-', so `mcp add github --groups repos` has none and gets a
        // default below.
        var url = rest.Count > 0 && !rest[0].StartsWith('-') ? rest[0] : null;
        if (url != null) rest.RemoveAt(0);

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<string>? chosen = null;
        // Each flag consumes its value by advancing i. A repeated --groups replaces the earlier
        // choice, and a repeated header name replaces the earlier value regardless of case.
        for (var i = 0; i < rest.Count; i++)
        {
            if (rest[i] == "--groups" && i + 1 < rest.Count)
            {
                chosen = rest[++i].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(g => g.ToLowerInvariant()).Distinct().ToList();
                continue;
            }
            // Any word that is not --header or -H, a flag with no following value, or a value with
            // no colon or a colon at position 0 all leave colon at or below 0 and end in usage.
            var colon = (i + 1 < rest.Count) && rest[i] is "--header" or "-H" ? rest[i + 1].IndexOf(':') : -1;
            if (colon <= 0) { terminal.WriteLine(ui.McpUsage); return 2; }
            var header = rest[++i];
            // The split is at the first colon only, so "X-Token: a:b" gives the name "X-Token" and
            // the value "a:b".
            headers[header[..colon].Trim()] = header[(colon + 1)..].Trim();
        }

        // Known products by name: their default address, and for GitHub the key from the environment.
        var system = McpSystem.Unknown;
        switch (name.ToLowerInvariant())
        {
            case "atlassian":
                url ??= McpGroups.AtlassianUrl;
                system = McpSystem.Atlassian;
                break;
            case "gitlab":
                // For gitlab a value without "://" is taken as a host, optionally with a port; the
                // port is cut off for the host check, so "git.example.org:8443" checks
                // "git.example.org" and then builds the full address from the whole value.
                if (url == null || !url.Contains("://", StringComparison.Ordinal))
                {
                    var host = url ?? McpGroups.GitLabHost;
                    if (Uri.CheckHostName(host.Split(':')[0]) == UriHostNameType.Unknown)
                    {
                        terminal.WriteLine(ui.McpUrlNotUsable);
                        return 2;
                    }
                    url = McpGroups.GitLabUrl(host);
                }
                system = McpSystem.GitLab;
                break;
            case "github":
                url ??= McpGroups.GitHubUrl;
                system = McpSystem.GitHub;
                // TryAdd keeps an Authorization header the user gave, so the environment
                // placeholder is only a default.
                headers.TryAdd("Authorization", GitHubAuthorization);
                break;
        }
        // Recognized products are stored under a lowercase name, so `mcp add GitHub` records
        // "github".
        if (system != McpSystem.Unknown) name = name.ToLowerInvariant();
        if (url == null) { terminal.WriteLine(ui.McpUsage); return 2; }
        if (!McpNames.IsServerName(name)) { terminal.WriteLine(ui.McpNameNotUsable(name, McpNames.MaxServerNameLength)); return 2; }
        if (!McpFiles.IsUsableUrl(url)) { terminal.WriteLine(ui.McpUrlNotUsable); return 2; }

        // Any other name is told apart by its address; nothing connects first.
        var detected = system != McpSystem.Unknown ? system : McpGroups.SystemOf(null, url);
        // Groups can only be checked against a recognized product, so naming them for an
        // unrecognized address is refused before anything is written.
        if (chosen != null && detected == McpSystem.Unknown)
        {
            terminal.WriteLine(ui.McpGroupsNotSupported);
            return 2;
        }
        if (chosen != null)
        {
            var stray = McpGroups.Unknown(detected, chosen);
            if (stray.Count > 0) { terminal.WriteLine(ui.McpGroupsUnknown(stray, McpGroups.Known(detected))); return 2; }
        }

        // The recorded groups decide what `mcp login` offers, so the recommended subset is recorded too, unless
        // `--groups all` asked for everything.
        chosen ??= McpGroups.Defaults(detected).ToList();
        // Recording null means no restriction: `--groups all` gives ["all"] and so null, while no
        // --groups records the product's defaults.
        var record = chosen.Count == 0 || chosen.Contains(McpGroups.All) ? null : chosen;

        var file = McpFiles.LoadPersonal(store);
        var existed = file.Servers.ContainsKey(name);
        // An existing entry of the same name is replaced whole, and the product is stored as its
        // lowercase enum name, such as "gitlab".
        file.Servers[name] = new McpServerEntry(url, headers.Count > 0 ? headers : null, record,
            detected == McpSystem.Unknown ? null : detected.ToString().ToLowerInvariant());
        store.SaveMcpServers(file);
        terminal.WriteLine(existed ? ui.McpReplaced(name, url) : ui.McpAdded(name, url));
        if (detected != McpSystem.Unknown) terminal.WriteLine(ui.McpGroupsChosen(record));

        // The key hint is printed only while the Authorization value is still the environment
        // placeholder, not when the user supplied their own.
        if (detected == McpSystem.GitHub && headers.TryGetValue("Authorization", out var value) && value == GitHubAuthorization)
            terminal.WriteLine(ui.McpGitHubKey);
        else if (detected == McpSystem.GitLab) terminal.WriteLine(ui.McpGitLabNeeds);

        // No header at all, so this server signs in by itself.
        if (headers.Count == 0) terminal.WriteLine(ui.McpLoginAfterAdd(name));
        return 0;
    }

    /// The address, the configured headers and the server, personal before project; `null` when it prints why instead.
    private static (string Url, IReadOnlyDictionary<string, string> Headers, McpServer Server)? Find(string name,
        CredentialStore store, string projectRoot, ITerminal terminal, Ui ui, bool forLogin)
    {
        var personal = McpFiles.LoadPersonal(store);
        var project = McpFiles.LoadProject(projectRoot);

        // A personal entry wins over a project entry of the same name. A project's groups narrow
        // it, preferring the project's group setting over the groups of a same-named project
        // server.
        if (personal.Servers.TryGetValue(name, out var entry))
        {
            var system = McpGroups.SystemOf(entry.System, entry.Url);
            project.Servers.TryGetValue(name, out var overriding);
            var groups = McpGroups.Effective(system, entry.Groups,
                project.Groups.TryGetValue(name, out var narrowed) ? narrowed : overriding?.Groups);
            // Headers are returned unexpanded; login expands them at sign-in.
            return (entry.Url, entry.Headers ?? new Dictionary<string, string>(),
                new McpServer(name, entry.Url, McpSource.Personal, entry.Headers ?? new Dictionary<string, string>(),
                    system, groups));
        }
        if (project.Servers.TryGetValue(name, out var annexed))
        {
            var memory = McpFiles.LoadMemory(store);
            // An address annexed but not yet approved is announced when it is used; `login` is a
            // use of it and asks first, without needing to mount it.
            bool approved = memory.Projects.TryGetValue(McpFiles.ProjectKey(projectRoot), out var answers)
                            && answers.Approved.TryGetValue(name, out var url) && url == annexed.Url;
            if (!approved && forLogin)
            {
                terminal.WriteLine(ui.McpApproveBeforeLogin(name)); // no secrets, nothing sent
                return null;
            }
            // A project-annexed server never carries headers: it cannot introduce secret-bearing values.
            var system = McpGroups.SystemOf(annexed.System, annexed.Url);
            var groups = McpGroups.Effective(system, null,
                project.Groups.TryGetValue(name, out var narrowed) ? narrowed : annexed.Groups);
            return (annexed.Url, new Dictionary<string, string>(),
                new McpServer(name, annexed.Url, McpSource.Project, new Dictionary<string, string>(), system, groups));
        }

        // Suggests names from both files, with duplicates differing only in case listed once.
        terminal.WriteLine(ui.McpUnknownServer(name, personal.Servers.Keys.Concat(project.Servers.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList()));
        return null;
    }

    private static async Task<int> LoginAsync(string name, CredentialStore store, string projectRoot, ITerminal terminal,
        Ui ui, McpLogin login, CancellationToken ct)
    {
        // forLogin is true here and false for logout, so an unapproved project server can still be
        // signed out but not signed in.
        if (Find(name, store, projectRoot, terminal, ui, forLogin: true) is not { } found) return 2;
        // The address is checked again because a project entry never went through Add's checks.
        if (!McpFiles.IsUsableUrl(found.Url)) { terminal.WriteLine(ui.McpUrlNotUsable); return 2; }

        // A missing variable names the variable and nothing else.
        if (!McpHub.TryExpand(found.Headers, out var expanded, out var missing))
        {
            terminal.WriteLine(ui.McpFailed(name, ui.McpVariableMissing(missing)));
            return 1;
        }

        var result = await login.RunAsync(name, found.Url, found.Server.HeadersFor(expanded), ct,
            found.Server.Declares);
        if (result == null) return 1;
        // Only the completed sign-in matters here, so the connection it opened is closed at once.
        await result.Connection.DisposeAsync();
        return 0;
    }

    private static async Task<int> LogoutAsync(string name, CredentialStore store, string projectRoot, ITerminal terminal,
        Ui ui, McpLogin login, CancellationToken ct)
    {
        if (Find(name, store, projectRoot, terminal, ui, forLogin: false) is not { } found) return 2;
        // Logout reports success whatever the sign-out call achieved, as long as the name was
        // found.
        await login.LogoutAsync(name, found.Url, ct);
        return 0;
    }

    private static int Remove(string name, CredentialStore store, ITerminal terminal, Ui ui)
    {
        var file = McpFiles.LoadPersonal(store);
        // Only the personal file is changed, so a name that exists only in the project file is
        // reported as unknown.
        if (!file.Servers.Remove(name))
        {
            terminal.WriteLine(ui.McpUnknownServer(name, file.Servers.Keys.ToList()));
            return 2;
        }
        store.SaveMcpServers(file);
        terminal.WriteLine(ui.McpRemoved(name));
        return 0;
    }

    /// The personal servers with their address, header names and whether the project enables them, then the
    /// project's own; each with its sign-in state, never a header's value.
    private static void List(CredentialStore store, string projectRoot, ITerminal terminal, Ui ui)
    {
        var personal = McpFiles.LoadPersonal(store);
        var project = McpFiles.LoadProject(projectRoot);
        if (personal.Servers.Count == 0 && project.Servers.Count == 0) { terminal.WriteLine(ui.McpNone); return; }
        foreach (var (name, entry) in personal.Servers)
        {
            // A personal server counts as enabled if the project lists it, in any case, or
            // declares a server of the same name itself.
            var enabled = project.Enabled.Contains(name, StringComparer.OrdinalIgnoreCase) || project.Servers.ContainsKey(name);
            terminal.WriteLine(ui.McpListPersonal(name, entry.Url, (entry.Headers ?? new Dictionary<string, string>()).Keys.ToList(), enabled)
                               + ui.McpSignInMark(McpTokens.StateOf(store, entry.Url, DateTimeOffset.UtcNow)));
        }
        // Project servers shadowed by a personal one of the same name were already shown above and
        // are skipped.
        foreach (var (name, entry) in project.Servers.Where(p => !personal.Servers.ContainsKey(p.Key)))
            terminal.WriteLine(ui.McpListProject(name, entry.Url)
                               + ui.McpSignInMark(McpTokens.StateOf(store, entry.Url, DateTimeOffset.UtcNow)));
    }

    /// `/mcp enable|login|logout <name>`; without arguments, the state of each mounted server.
    public static async Task SlashAsync(string argument, McpHub? hub, ITerminal terminal, Ui ui, CancellationToken ct)
    {
        // Splitting with a null separator array splits on whitespace, and a null argument becomes
        // an empty list.
        var parts = (argument ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        // Only exactly two words dispatch; with no hub, a two-word command falls through to the
        // usage message below.
        if (parts is [_, var chosen])
        {
            if (parts[0] == "enable" && hub != null) { await hub.EnableAsync(chosen, ct); return; }
            if (parts[0] == "login" && hub != null) { await hub.LoginAsync(chosen, ct); return; }
            if (parts[0] == "logout" && hub != null) { await hub.LogoutAsync(chosen, ct); return; }
        }
        // Any other non-empty input, including an unknown verb, prints usage; only an empty
        // argument shows server states.
        if (parts.Length != 0) { terminal.WriteLine(ui.McpSlashUsage); return; }

        if (hub == null || hub.Servers.Count == 0) { terminal.WriteLine(ui.McpNone); return; }
        foreach (var server in hub.Servers) terminal.WriteLine(ui.McpStateLine(server));
    }
}
internal sealed record McpToolInfo(string Name, string Description, JsonElement InputSchema);
/// <summary>
/// ByProgram defaults to false when a result is built from text and the error flag alone.
/// </summary>
internal sealed record McpCallResult(string Text, bool IsError, bool ByProgram = false);

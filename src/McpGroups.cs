/*
 * Decides which toolsets each remote MCP server is asked for, and which of its actions that scope
 * exposes. SystemOf names the system from a declared value or, failing that, from the URL.
 * Effective intersects the personal and project group lists and keeps only names Known for that
 * system. WithToolsets turns the result into the system's toolset header, and Declares tests a
 * single action against the same groups, through the GitLab tool table or by classifying an
 * Atlassian action's words. A null group list means no scope: no header is added and every action
 * is declared.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

// Which usage scopes (toolsets) a remote MCP server can enable. A server lists only what it was
// asked for, so a session that is only ever going to work merge requests pays neither the startup
// time nor the per-turn context of the other tools. A group that is not enabled is not advertised
// at all.
internal static class McpGroups
{
    public const string All = "all";
    public const string GitLabToolsetsHeader = "X-Gitlab-Enabled-Mcp-Server-Toolsets";
    public const string GitHubToolsetsHeader = "X-MCP-Toolsets";

    public const string AtlassianUrl = "https://mcp.atlassian.com/v2/mcp";

    public const string GitHubUrl = "https://api.githubcopilot.com/mcp/";

    public const string GitLabHost = "gitlab.com";

    /// <summary>
    /// Whitespace around the host and any trailing slashes are removed, so a host given with or
    /// without a trailing slash yields the same /api/v4/mcp endpoint.
    /// </summary>
    public static string GitLabUrl(string host) =>
        "https://" + host.Trim().TrimEnd('/') + "/api/v4/mcp";

    // Used when a remote server is enabled before the user has said what they want from it, so
    // one addition never means the whole catalogue.
    public static IReadOnlyList<string> Defaults(McpSystem system) => system switch
    {
        McpSystem.Atlassian => ["jira", "bitbucket"],
        McpSystem.GitLab => ["core", "merge_requests", "ci"],
        McpSystem.GitHub => ["repos", "issues", "pull_requests", "actions"],
        _ => []
    };

    /// <summary>
    /// The full set of toolset names accepted for a system, compared ignoring case wherever it is
    /// used; an unrecognised system accepts none.
    /// </summary>
    public static IReadOnlyList<string> Known(McpSystem system) => system switch
    {
        McpSystem.Atlassian => AtlassianGroups,
        McpSystem.GitLab => GitLabGroups,
        McpSystem.GitHub => GitHubGroups,
        _ => []
    };

    // The scope request names the system it was made for, so the group names can be validated.
    // A request that does not carry one is resolved against the URL that was asked.
    public static McpSystem SystemOf(string declared, string url)
    {
        // A declared Unknown, or a value that names no McpSystem, falls through to the URL.
        if (Enum.TryParse<McpSystem>(declared, ignoreCase: true, out var known) &&
            known != McpSystem.Unknown)
            return known;
        // Atlassian and GitHub are recognised only by exact host, but GitLab is recognised by
        // path, so an instance on any host matches.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return McpSystem.Unknown;
        if (string.Equals(uri.Host, "mcp.atlassian.com", StringComparison.OrdinalIgnoreCase))
            return McpSystem.Atlassian;
        if (string.Equals(uri.Host, "api.githubcopilot.com", StringComparison.OrdinalIgnoreCase))
            return McpSystem.GitHub;
        // A GitLab instance's own endpoint, `/api/v4/mcp`, with or without a trailing slash.
        if (!uri.AbsolutePath.TrimEnd('/')
            .EndsWith("/api/v4/mcp", StringComparison.OrdinalIgnoreCase))
            return McpSystem.Unknown;
        return McpSystem.GitLab;
    }

    public static IReadOnlyList<string>? Effective(
        McpSystem system, IReadOnlyList<string>? personal, IReadOnlyList<string>? project)
    {
        // An unrecognised system gets no scope at all, whatever either list says.
        if (system == McpSystem.Unknown)
            return null;
        // When both lists restrict, only groups in both survive, in the personal list's order:
        // personal Jira, Confluence and project jira, bitbucket clean to jira, confluence and
        // jira, bitbucket, leaving jira. When one list is unrestricted the other applies alone,
        // and when both are the result is null.
        var narrowed = Clean(personal) is { } a && Clean(project) is { } b
            ? a.Where(b.Contains).ToList() : Clean(personal) ?? Clean(project);
        // Names the system does not know are dropped silently, so a result with nothing known left
        // is an empty list rather than null, and WithToolsets then sends the lifecycle-only value.
        return narrowed?.Where(g => Known(system).Contains(g, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    private static List<string>? Clean(IReadOnlyList<string>? groups)
    {
        var named = groups?.Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim().ToLowerInvariant()).Distinct().ToList();
        // Blank entries are dropped and the rest are trimmed and lowercased; a list left empty, or
        // one that names all, counts as unrestricted and comes back null.
        return named is { Count: > 0 } && !named.Contains(All) ? named : null;
    }

    // The group names a remote user entered that this build does not recognise. Unlike a project
    // file's toolsets they cannot be dropped silently: an entry that reads as enough is a tool the
    // agent does not have, found out by failing rather than by inspecting the scope.
    public static List<string> Unknown(McpSystem system, IEnumerable<string> groups) =>
        groups.Where(g => !string.Equals(g, All, StringComparison.OrdinalIgnoreCase)
            && !Known(system).Contains(g, StringComparer.OrdinalIgnoreCase)).ToList();

    // The given headers plus the system's toolset header for these groups. An empty scope still
    // sends the header, naming only the group every server registers.
    public static Dictionary<string, string> WithToolsets(
        McpSystem system, IReadOnlyList<string>? groups, IReadOnlyDictionary<string, string> headers)
    {
        // The copy leaves the caller's dictionary untouched, and a caller header whose name
        // matches the toolset header in any case is replaced below.
        var merged = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        var header = system switch
        {
            McpSystem.GitLab => GitLabToolsetsHeader,
            McpSystem.GitHub => GitHubToolsetsHeader,
            _ => null
        };
        // Atlassian and unrecognised systems have no toolset header, so only the copied headers
        // come back.
        if (groups is null || header is null)
            return merged;
        // GitHub with repos and issues sends repos,issues; an empty GitLab list sends meta, and an
        // empty GitHub list sends default.
        merged[header] = groups.Count > 0
            ? string.Join(",", groups)
            : system == McpSystem.GitLab ? "meta" : "default";
        return merged;
    }

    // Whether a server holding these groups registers this action at all. With no scope, every
    // action is declared.
    public static bool Declares(McpSystem system, IReadOnlyList<string>? groups, string action)
    {
        if (groups is null)
            return true;
        // GitHub and unrecognised systems have no per-action table here, so every action counts as
        // declared.
        switch (system)
        {
            case McpSystem.Atlassian:
                // The same lifecycle tools every group registers, so an Atlassian scope never masks
                // its own authentication.
                if (AtlassianCommon.Contains(action))
                    return true;
                // An action that resolves to no group is declared by no scope.
                var claimed = AtlassianGroupOf(action);
                return claimed is not null && groups.Contains(claimed, StringComparer.OrdinalIgnoreCase);
            case McpSystem.GitLab:
                // An action missing from the GitLab table is never declared, even when the scope
                // names every known group, while the meta tool is declared under any scope,
                // including an empty one.
                if (!GitLabTools.TryGetValue(action, out var registered))
                    return false;
                return registered == "meta" || groups.Contains(registered, StringComparer.OrdinalIgnoreCase);
            default:
                return true;
        }
    }

    // The toolset an Atlassian action belongs to, decided from the words of its whole name.
    internal static string? AtlassianGroupOf(string action)
    {
        // A dispatcher carries no group of its own -- every request names another action.
        if (AtlassianDispatchers.Contains(action))
            return null;
        // The checks run in a fixed order and the first match wins. jira with align is tested
        // before jira alone, and jsm before jira, so a name with both jira and jsm goes to jsm,
        // and a name with both jira and project goes to jira.
        var words = McpAccess.WordsOf(action);
        bool Has(params string[] any) => any.Any(words.Contains);
        if (Has("jira") && Has("align")) return "jira-align";
        if (Has("jsm")) return "jsm";
        if (Has("jira")) return "jira";
        if (Has("confluence")) return "confluence";
        if (Has("bitbucket")) return "bitbucket";
        if (Has("compass")) return "compass";
        if (Has("teamwork")) return "teamwork-graph";
        if (Has("loom")) return "loom";
        if (Has("talent")) return "talent";
        if (Has("capacity")) return "capacity";
        if (Has("focus")) return "focus";
        if (Has("goal", "goals")) return "goals";
        if (Has("team", "teams")) return "teams";
        if (Has("code")) return "code";
        if (Has("project", "projects")) return "projects";
        // The bare search tool belongs to the search toolset.
        if (words is [ "search" ])
            return "search";
        return null;
    }

    /// <summary>
    /// Maps each space-separated action name to its row's group. A name listed in two rows takes
    /// the later row's group, and lookups are case-sensitive.
    /// </summary>
    private static Dictionary<string, string> Table(params (string Group, string Words)[] rows)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
            foreach (var action in row.Words.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                map[action] = row.Group;
        return map;
    }

    internal static readonly IReadOnlyList<string> AtlassianGroups =
    [
        "jira", "confluence", "bitbucket", "jsm", "jira-align", "compass",
        "teamwork-graph", "search", "code", "loom", "goals", "projects", "teams",
        "focus", "capacity", "talent"
    ];

    internal static readonly IReadOnlyList<string> GitLabGroups =
    [
        "core", "merge_requests", "work_items", "repository", "ci",
        "duo_agent_platform", "wikis", "code_security", "orbit"
    ];

    internal static readonly IReadOnlyList<string> GitHubGroups =
    [
        "actions", "code_quality", "code_security", "copilot", "copilot_issue_intents",
        "dependabot", "discussions", "gists", "git", "governance", "issues", "labels",
        "notifications", "orgs", "projects", "pull_requests", "repos", "secret_protection",
        "security_advisories", "stargazers", "users", "copilot_spaces",
        "github_support_docs_search", "context", "default"
    ];

    /// <summary>
    /// These are matched case-sensitively against the action name, and Declares accepts them before
    /// any group check.
    /// </summary>
    private static readonly IReadOnlySet<string> AtlassianCommon =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "atlassianUserInfo", "getAccessibleAtlassianResources", "getContentFormatGuide"
        };

    // Dispatchers have no group of their own: every request names another action that does.
    internal static readonly IReadOnlySet<string> AtlassianDispatchers =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "discover", "executeRead", "executeWrite", "executeDestructive"
        };

    /// <summary>
    /// meta is not in GitLabGroups, so no one can request it, but Declares treats its tool as
    /// always present.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> GitLabTools = Table(
        ("meta", "get_mcp_server_version"),
        ("core", "get_project save_project get_user list_groups list_projects list_project_members " +
                 "list_todos list_user_events save_note search search_labels semantic_search " +
                 "get_pages_content"),
        ("merge_requests", "save_merge_request create_merge_request update_merge_request " +
                           "get_merge_request list_merge_requests get_merge_request_commits " +
                           "get_merge_request_diffs get_merge_request_pipelines get_merge_request_conflicts " +
                           "get_merge_request_notes save_merge_request_review accept_merge_request"),
        ("work_items", "get_work_item get_workitem_notes get_work_item_types link_work_items " +
                       "get_saved_view_work_items list_work_item_saved_views " +
                       "save_work_item create_work_item update_work_item list_work_items " +
                       "create_issue get_issue"),
        ("repository", "add_branch create_branch fork_repository list_branches " +
                        "get_repository_file list_repository_tree get_commit list_commits " +
                        "list_releases list_tags add_commit"),
        ("ci", "get_pipeline get_pipeline_jobs get_job get_job_log get_artifact_file " +
               "list_pipelines save_pipeline manage_pipeline"),
        ("duo_agent_platform", "list_duo_agents_and_flows start_duo_session list_duo_sessions " +
                               "get_duo_session get_duo_workflow_status send_duo_session_input"),
        ("wikis", "list_wiki_pages"),
        ("code_security", "list_vulnerabilities get_vulnerability save_vulnerability " +
                          "attach_scan_profile"));
}

/*
 * STAND-IN, not product code: the tools each fake system offers, grouped into toolsets the way
 * QuataVia's McpGroups names them, and the JSON they answer with, shaped as QuataVia's
 * GitHubBuildSource, GitLabBuildSource and BitbucketBuildSource parse it.
 * GitHub honours X-MCP-Toolsets, GitLab honours X-Gitlab-Enabled-Mcp-Server-Toolsets; with no
 * header every stand-in tool is offered. Atlassian has no toolset header: all its tools are offered
 * (a "toolsets" query parameter on the address narrows them for manual tests).
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace StandIn.McpServers;

public enum StandInSystem { GitHub, GitLab, Atlassian }

public sealed record Param(string Name, string Type, bool Required, string Description = "");

public sealed class Args(IDictionary<string, JsonElement>? raw)
{
    public string? Text(params string[] names)
    {
        foreach (var n in names)
            if (raw is not null && raw.TryGetValue(n, out var v))
                switch (v.ValueKind)
                {
                    case JsonValueKind.String when v.GetString() is { Length: > 0 } s: return s;
                    case JsonValueKind.Number: return v.GetRawText();
                    case JsonValueKind.Object or JsonValueKind.Array: return v.GetRawText();
                }
        return null;
    }

    public int? Int(params string[] names) => int.TryParse(Text(names), out var i) ? i : null;
}

public sealed record StandInTool(string Group, string Name, string Description, IReadOnlyList<Param> Params, Func<Args, object> Run)
{
    /// <summary>
    /// Every description gets a prefix that the real servers' tools do not carry.
    /// </summary>
    public Tool Definition { get; } = new()
    {
        Name = Name,
        Description = "[stand-in] " + Description,
        InputSchema = JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(Params.Select(p => KeyValuePair.Create(p.Name,
                (JsonNode?)new JsonObject { ["type"] = p.Type, ["description"] = p.Description }))),
            ["required"] = new JsonArray(Params.Where(p => p.Required).Select(p => (JsonNode?)JsonValue.Create(p.Name)).ToArray()),
        }),
    };

    public string? Missing(Args args) => Params.FirstOrDefault(p => p.Required && args.Text(p.Name) is null)?.Name;
}

public sealed class Catalog(BuildBook builds, CommentBook comments)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Answer(object value) => value as string ?? JsonSerializer.Serialize(value, Json);

    static Param P(string name, string type = "string", bool required = false, string description = "") => new(name, type, required, description);

    /// <summary>The tools offered on this request: the system's tools narrowed to the asked toolsets.</summary>
    public IReadOnlyList<StandInTool> For(StandInSystem system, HttpRequest request)
    {
        var all = Tools(system);
        string? asked = system switch
        {
            StandInSystem.GitHub => request.Headers["X-MCP-Toolsets"].ToString(),
            StandInSystem.GitLab => request.Headers["X-Gitlab-Enabled-Mcp-Server-Toolsets"].ToString(),
            _ => request.Query["toolsets"].ToString(),
        };
        var groups = (asked ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(g => g.ToLowerInvariant()).ToHashSet();
        if (groups.Count == 0 || groups.Contains("all")) return all;
        if (system == StandInSystem.GitHub && groups.Remove("default"))
            groups.UnionWith(["context", "repos", "issues", "pull_requests", "users"]);
        // GitLab's meta tool and Atlassian's lifecycle tools are there under any scope.
        return all.Where(t => t.Group is "meta" or "common" || groups.Contains(t.Group)).ToList();
    }

    public IReadOnlyList<StandInTool> Tools(StandInSystem system) => system switch
    {
        StandInSystem.GitHub => GitHub,
        StandInSystem.GitLab => GitLab,
        _ => Atlassian,
    };

    // ---------------- GitHub (dedicated actions tools, as GitHubBuildSource calls them) ----------------

    static string GhStatus(string s) => s switch { "green" or "red" => "completed", "paused" => "waiting", "running" => "in_progress", _ => "queued" };
    static string? GhConclusion(string s) => s switch { "green" => "success", "red" => "failure", _ => null };

    IReadOnlyList<StandInTool> GitHub =>
    [
        new("context", "get_me", "The signed-in user.", [], _ => new { login = "standin-user", id = 1, name = "Stand-in User" }),
        new("actions", "list_workflow_runs", "Workflow runs of a repository, optionally for one commit.",
            [P("owner", required: true), P("repo", required: true), P("head_sha", description: "Only runs for this commit"), P("branch"), P("perPage", "number"), P("page", "number")],
            a =>
            {
                // Branch and page are accepted but ignored, and perPage only caps the list when no
                // head_sha is given. The real API filters runs by branch and pages through them.
                var runs = a.Text("head_sha") is { } sha ? builds.For(sha) is { } r ? [r] : [] : builds.Recent(a.Int("perPage") ?? 30);
                // run_number is the run id modulo 1000, not the per-workflow counter that GitHub
                // keeps.
                return new
                {
                    total_count = runs.Count,
                    workflow_runs = runs.Select(r => new
                    {
                        id = r.Id, name = "CI", display_title = "CI", run_number = r.Id % 1000, head_sha = r.Commit, head_branch = r.Branch,
                        @event = "push", status = GhStatus(r.Status), conclusion = GhConclusion(r.Status),
                        created_at = r.Created, html_url = $"https://github.invalid/{a.Text("owner")}/{a.Text("repo")}/actions/runs/{r.Id}",
                    }),
                };
            }),
        new("actions", "list_workflow_jobs", "Jobs of one workflow run.",
            [P("owner", required: true), P("repo", required: true), P("run_id", "number", true), P("filter"), P("perPage", "number")],
            a => builds.ById(a.Text("run_id")) is { } r
                ? new
                {
                    total_count = r.Steps.Count,
                    jobs = r.Steps.Select((s, i) => new { id = r.JobId(i), run_id = r.Id, name = s.Name, head_sha = r.Commit, status = GhStatus(s.Status), conclusion = GhConclusion(s.Status) }),
                }
                : throw new ToolError($"run {a.Text("run_id")} not found")),
        new("actions", "get_job_logs", "The log of one job.",
            [P("owner", required: true), P("repo", required: true), P("job_id", "number"), P("run_id", "number"), P("failed_only", "boolean"), P("return_content", "boolean"), P("tail_lines", "number")],
            a =>
            {
                // run_id, failed_only and return_content are accepted but unused, so a request
                // without job_id ends in a not-found error.
                var job = builds.JobById(a.Text("job_id")) ?? throw new ToolError($"job {a.Text("job_id")} not found");
                var log = Tail(job.Run.Steps[job.Index].Log, a.Int("tail_lines"));
                return new { job_id = job.Run.JobId(job.Index), logs_content = log, message = "Job logs content retrieved successfully", original_length = job.Run.Steps[job.Index].Log.Split('\n').Length };
            }),
    ];

    // ---------------- GitLab (ci toolset, as GitLabBuildSource calls it) ----------------

    static string GlStatus(string s) => s switch { "green" => "success", "red" => "failed", "paused" => "manual", "running" => "running", _ => s };

    static readonly Param Project = P("id", required: true, description: "Project id or full path, e.g. group/app");

    IReadOnlyList<StandInTool> GitLab =>
    [
        new("meta", "get_mcp_server_version", "Version of this MCP server.", [], _ => new { version = "stand-in 0.1.0" }),
        new("core", "get_project", "One project.", [Project], a => new { id = 4242, path_with_namespace = a.Text("id"), default_branch = "main" }),
        new("core", "get_user", "The signed-in user.", [], _ => new { id = 1, username = "standin-user", name = "Stand-in User" }),
        new("merge_requests", "list_merge_requests", "Merge requests (always empty here).", [Project], _ => Array.Empty<object>()),
        new("ci", "list_pipelines", "Pipelines of a project, newest first.",
            [Project, P("sha"), P("ref"), P("status"), P("per_page", "number"), P("page", "number"), P("sort"), P("order_by")],
            a => (a.Text("sha") is { } sha ? builds.For(sha, a.Text("ref")) is { } r ? [r] : [] : builds.Recent(a.Int("per_page") ?? 20))
                .Select(r => Pipeline(r, a.Text("id"))).ToList()),
        new("ci", "get_pipeline", "One pipeline; include [\"jobs\"] adds its jobs.",
            [Project, P("pipeline_id", "number", true), P("include", "array")],
            a =>
            {
                var r = builds.ById(a.Text("pipeline_id")) ?? throw new ToolError($"pipeline {a.Text("pipeline_id")} not found");
                var p = Pipeline(r, a.Text("id"));
                // The jobs are added whether or not include asks for them.
                p["jobs"] = JsonSerializer.SerializeToNode(Jobs(r));
                return p;
            }),
        new("ci", "get_pipeline_jobs", "Jobs of one pipeline.", [Project, P("pipeline_id", "number", true)],
            a => Jobs(builds.ById(a.Text("pipeline_id")) ?? throw new ToolError($"pipeline {a.Text("pipeline_id")} not found"))),
        new("ci", "get_job", "One job; include [\"log\"] adds the log (from \"end\" with byte_limit gives the tail).",
            [Project, P("job_id", "number", true), P("include", "array"), P("from"), P("byte_limit", "number")],
            a =>
            {
                var (r, i) = builds.JobById(a.Text("job_id")) ?? throw new ToolError($"job {a.Text("job_id")} not found");
                var log = r.Steps[i].Log;
                // byte_limit cuts by characters, not bytes, so a log with non-ASCII text can come
                // back longer in bytes than asked. from is ignored, so the tail is taken even
                // without from "end", and the log is returned even without include ["log"].
                if (a.Int("byte_limit") is { } limit && log.Length > limit) log = log[^limit..];
                return new { id = r.JobId(i), name = r.Steps[i].Name, status = GlStatus(r.Steps[i].Status), allow_failure = r.Steps[i].AllowFailure, log };
            }),
        new("ci", "get_job_log", "The log (trace) of one job.", [Project, P("job_id", "number", true)],
            a => builds.JobById(a.Text("job_id")) is { } j ? new { trace = j.Run.Steps[j.Index].Log } : throw new ToolError($"job {a.Text("job_id")} not found")),
    ];

    /// <summary>
    /// project_id is fixed at 4242 whatever project id names, and iid is the run id modulo 1000
    /// rather than GitLab's per-project counter.
    /// </summary>
    static JsonObject Pipeline(BuildRun r, string? project) => new()
    {
        ["id"] = r.Id, ["iid"] = r.Id % 1000, ["project_id"] = 4242, ["sha"] = r.Commit, ["ref"] = r.Branch,
        ["status"] = GlStatus(r.Status), ["source"] = "push", ["created_at"] = r.Created,
        ["web_url"] = $"https://gitlab.invalid/{project}/-/pipelines/{r.Id}",
    };

    static List<object> Jobs(BuildRun r) => r.Steps.Select((s, i) => (object)new
    {
        id = r.JobId(i), name = s.Name, stage = "test", status = GlStatus(s.Status), allow_failure = s.AllowFailure,
    }).ToList();

    // ---------------- Atlassian (Jira comments, Bitbucket pipelines) ----------------

    static object BbState(string s) => s switch
    {
        "green" => new { name = "COMPLETED", result = new { name = "SUCCESSFUL" } },
        "red" => new { name = "COMPLETED", result = new { name = "FAILED" } },
        "paused" => (object)new { name = "IN_PROGRESS", stage = new { name = "PAUSED" } },
        _ => new { name = "IN_PROGRESS", stage = new { name = "RUNNING" } },
    };

    static readonly Param Workspace = P("workspace", required: true);
    static readonly Param RepoSlug = P("repoSlug", required: true);
    const string CloudId = "standin-cloud-0001";

    IReadOnlyList<StandInTool> Atlassian =>
    [
        new("common", "atlassianUserInfo", "The signed-in user.", [], _ => new { account_id = "standin-account", name = "Stand-in User", email = "standin@example.invalid" }),
        new("common", "getAccessibleAtlassianResources", "Sites this sign-in reaches.", [],
            _ => new[] { new { id = CloudId, name = "stand-in", url = "https://standin.atlassian.invalid", scopes = new[] { "read:jira-work", "write:jira-work" } } }),
        new("jira", "getJiraIssue", "One Jira issue with its comments.", [P("cloudId"), P("issueIdOrKey", required: true)],
            a =>
            {
                // Any key gives an issue with a made-up summary, whereas real Jira answers an
                // unknown key with an error.
                var key = a.Text("issueIdOrKey")!;
                var list = comments.Of(key);
                return new { key, fields = new { summary = $"Stand-in issue {key}", comment = new { total = list.Count, comments = list } } };
            }),
        new("jira", "addCommentToJiraIssue", "Adds a comment to a Jira issue.",
            [P("cloudId", description: "Optional here: " + CloudId), P("issueIdOrKey", required: true), P("commentBody", required: true, description: "Markdown text"), P("contentFormat")],
            a => comments.Add(a.Text("issueIdOrKey")!, a.Text("commentBody")!)),
        new("jira", "listJiraIssueComments", "Comments stored so far, of one issue or (without issueIdOrKey) of all.", [P("cloudId"), P("issueIdOrKey")],
            a => a.Text("issueIdOrKey") is { } key ? comments.Of(key) : comments.All()),
        new("bitbucket", "listBitbucketRepoPipelines", "Pipelines of a repository.",
            [Workspace, RepoSlug, P("sort"), P("pagelen", "number"), P("page", "number")],
            a =>
            {
                // workspace, repoSlug, sort and page select nothing: the first pagelen recent runs
                // come back with page 1. size equals the returned count, whereas Bitbucket's size
                // is the total.
                var runs = builds.Recent(a.Int("pagelen") ?? 30);
                return new
                {
                    pagelen = runs.Count, size = runs.Count, page = 1,
                    values = runs.Select(r => new
                    {
                        type = "pipeline", uuid = r.Uuid, build_number = r.Id % 1000, created_on = r.Created,
                        state = BbState(r.Status),
                        target = new { type = "pipeline_ref_target", ref_type = "branch", ref_name = r.Branch, commit = new { type = "commit", hash = r.Commit } },
                    }),
                };
            }),
        new("bitbucket", "listBitbucketRepoPipelineSteps", "Steps of one pipeline.", [Workspace, RepoSlug, P("pipelineUuid", required: true)],
            a => builds.ById(a.Text("pipelineUuid")) is { } r
                ? new { pagelen = r.Steps.Count, values = r.Steps.Select((s, i) => new { type = "pipeline_step", uuid = r.StepUuid(i), name = s.Name, state = BbState(s.Status) }) }
                : throw new ToolError($"pipeline {a.Text("pipelineUuid")} not found")),
        new("bitbucket", "getBitbucketRepoPipelineStepLog", "The log of one pipeline step.",
            [Workspace, RepoSlug, P("pipelineUuid", required: true), P("stepUuid", required: true)],
            a => builds.JobById(a.Text("stepUuid"), builds.ById(a.Text("pipelineUuid"))) is { } j
                ? new { log = j.Run.Steps[j.Index].Log }
                : throw new ToolError($"step {a.Text("stepUuid")} not found")),
    ];

    static string Tail(string log, int? lines)
    {
        if (lines is not > 0) return log;
        var all = log.Split('\n');
        return all.Length <= lines ? log : string.Join('\n', all[^lines.Value..]);
    }
}

/// <summary>A tool's refusal: answered as an error result, not as a protocol failure.</summary>
public sealed class ToolError(string message) : Exception(message);

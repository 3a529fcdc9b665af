/*
 * Finds the GitLab CI pipeline for a commit and collects logs of its failing jobs through the
 * GitLab MCP server's tools, always naming the project by Repo.Path. FindAsync filters the listing
 * by sha, and by ref when a branch is known, and then checks each returned item's sha itself.
 * FailuresAsync loads the pipeline's jobs through one of two tools. It keeps up to three red jobs
 * that are not marked allow_failure and reads each job's log through get_job when available, else
 * get_job_log.
 */
namespace RalroRa.QuataVia;

using System.Text.Json;

internal sealed class GitLabBuildSource(McpHub hub, McpServer server, BuildRepo repo) : McpBuildSource(hub, server, repo)
{
    /// <summary>
    /// Candidate names for the project argument; the value sent is Repo.Path.
    /// </summary>
    private static readonly string[] Project = [ "id", "project_id", "projectId", "project" ];

    // Tool names as the GitLab MCP server exposes them.
    internal const string ListPipelines = "list_pipelines";
    internal const string GetPipeline = "get_pipeline";
    internal const string PipelineJobs = "get_pipeline_jobs";
    internal const string GetJob = "get_job";
    internal const string GetJobLog = "get_job_log";

    // Bytes of log the server is asked for per failing job.
    internal const int LogBytes = 64 * 1024;

    public override string Title => "GitLab CI";

    public override async Task<BuildSnapshot?> FindAsync(string commit, string? branch, CancellationToken ct)
    {
        // Each entry is the key names, the value and a required flag. Only the project is
        // required, and sha, page size 20 and sort desc are optional filters.
        List<(string[] Keys, object? Value, bool Required)> listing =
        [
            (Project, Repo.Path, true), (["sha"], commit, false), (["per_page", "perPage"], 20, false), (["sort"], "desc", false),
        ];
        if (branch is not null) listing.Add((["ref"], branch, false));
        // Matching sha on each item again means a server that ignores the optional sha filter
        // still cannot return another commit's pipeline, and only the first match counts.
        JsonElement pipeline = BuildJson.Items(BuildJson.Parse(await ReadAsync(ListPipelines, ct, [.. listing])), "pipelines", "items", "nodes")
            .FirstOrDefault(p => BuildJson.SameCommit(BuildJson.Text(p, "sha", "commit.sha"), commit));
        // An Undefined element from a failed match fails the object check. The id is preferred
        // over iid for both the name and Ids.
        if (pipeline.ValueKind != JsonValueKind.Object || BuildJson.Text(pipeline, "id", "iid") is not { } id) return null;
        return new(BuildRunName.Of(Title, id), BuildStatuses.Of(BuildJson.Text(pipeline, "status")), [ id ]);
    }

    public override async Task<IReadOnlyList<BuildStepFailure>> FailuresAsync(BuildSnapshot run, CancellationToken ct)
    {
        // A numeric id is sent as a long, for example "4812" becomes 4812L, while anything else is
        // sent as the original string.
        object pipeline = long.TryParse(run.Ids[0], out long pid) ? pid : run.Ids[0];
        // get_pipeline_jobs is used only when the server has it and lacks get_pipeline. Every
        // other case, including a server with neither tool, calls get_pipeline with include set to
        // jobs.
        string raw = Has(PipelineJobs) && !Has(GetPipeline)
            // The dedicated tool takes `pipeline_id`, not `pipeline_iid`, so the id is used here.
            ? await ReadAsync(PipelineJobs, ct, new(Project, Repo.Path, true), new(["pipeline_id", "pipelineId"], pipeline, true))
            : await ReadAsync(GetPipeline, ct, new(Project, Repo.Path, true), new(["pipeline_id", "pipelineId"], pipeline, true), new(["include"], new[] { "jobs" }, false));
        IReadOnlyList<JsonElement> jobs = BuildJson.Items(BuildJson.Parse(raw), "jobs", "items", "nodes");
        // When no job list is found at the top level, a nested "pipeline" object is searched for a
        // jobs array. The raw text is parsed a second time for this.
        if (jobs.Count == 0 && BuildJson.Parse(raw) is { } root && root.ValueKind == JsonValueKind.Object && root.TryGetProperty("pipeline", out JsonElement nested))
            jobs = BuildJson.Items(nested, "jobs");
        List<(string Job, string Log)> logs = [];
        // A red job marked allow_failure is skipped, and at most the first three remaining red
        // jobs get logs.
        foreach (JsonElement job in jobs.Where(j => BuildStatuses.Of(BuildJson.Text(j, "status")) == BuildStatus.Red && !BuildJson.True(j, "allow_failure")).Take(3))
        {
            string name = BuildJson.Text(job, "name") ?? "job";
            string? id = BuildJson.Text(job, "id");
            // Uses the same long-or-string conversion as the pipeline id.
            object jobId = long.TryParse(id, out long jid) ? jid : id ?? string.Empty;
            // A job without id gets an empty log with no call. Otherwise get_job is preferred and
            // asked for at most LogBytes (65536) bytes, while the get_job_log fallback sends no
            // size argument.
            string log = id is null ? string.Empty
                : Has(GetJob)
                    // `include: ["log"]` with `from: end` asks `get_job` for the tail at source.
                    ? await LogOrEmptyAsync(async () => BuildJson.LogText(await ReadAsync(GetJob, ct, new(Project, Repo.Path, true), new(["job_id", "jobId"], jobId, true), new(["include"], new[] { "log" }, false), new(["from"], "end", false), new(["byte_limit"], LogBytes, false)), "log", "trace", "content"))
                    : await LogOrEmptyAsync(async () => BuildJson.LogText(await ReadAsync(GetJobLog, ct, new(Project, Repo.Path, true), new(["job_id", "jobId"], jobId, true)), "log", "trace", "content"));
            logs.Add((name, log));
        }
        // Pairs reach Tails in job order, and jobs without a name appear as "job".
        return Tails(logs);
    }
}

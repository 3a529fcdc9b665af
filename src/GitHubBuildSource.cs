/*
 * Rolls every GitHub Actions workflow run for a commit into one status and collects logs of up to
 * three failed jobs across the red runs. Servers expose either the consolidated actions_list tool,
 * which takes a method argument, or separate dedicated tools, and Has(ActionsList) picks which
 * form to call. FindAsync puts only the red runs' ids into the snapshot. FailuresAsync walks those
 * ids in order, lists each run's jobs, and fetches job logs until three are held.
 */
namespace RalroRa.QuataVia;

using System.Text.Json;

internal sealed class GitHubBuildSource(McpHub hub, McpServer server, BuildRepo repo) : McpBuildSource(hub, server, repo)
{
    /// <summary>
    /// Single-name arrays, since both tool forms use owner and repo as given.
    /// </summary>
    private static readonly string[] Owner = [ "owner" ];
    private static readonly string[] RepoName = [ "repo" ];

    // Consolidated forms (github/github-mcp-server).
    internal const string ActionsList = "actions_list";
    // Dedicated forms.
    internal const string ListRuns = "list_workflow_runs";
    internal const string ListJobs = "list_workflow_jobs";
    internal const string JobLogs = "get_job_logs";

    public override string Title => "GitHub Actions";

    public override async Task<BuildSnapshot?> FindAsync(string commit, string? branch, CancellationToken ct)
    {
        // The consolidated form sends no head_sha, so it sees only the 30 latest runs. The
        // dedicated form passes head_sha as an optional filter, and both results are then matched
        // by commit below.
        string raw = Has(ActionsList)
            ? await ReadAsync(ActionsList, ct, new(["method"], ListRuns, true), new(Owner, Repo.Owner, true), new(RepoName, Repo.Name, true), new(["perPage", "per_page"], 30, false))
            : await ReadAsync(ListRuns, ct, new(Owner, Repo.Owner, true), new(RepoName, Repo.Name, true), new(["head_sha"], commit, false), new(["perPage", "per_page"], 30, false));
        List<JsonElement> runs = BuildJson.Items(BuildJson.Parse(raw), "workflow_runs", "runs", "items")
            .Where(r => BuildJson.SameCommit(BuildJson.Text(r, "head_sha", "headSha"), commit)).ToList();
        // No run for the commit means no snapshot.
        if (runs.Count == 0) return null;
        List<BuildStatus> statuses = runs.Select(StatusOf).ToList();
        // Priority is Running, then Red, then Paused, then Green. For example, Green, Red and
        // Running give Running, and Green, Paused and Red give Red.
        BuildStatus rollup = statuses.Contains(BuildStatus.Running) ? BuildStatus.Running
            : statuses.Contains(BuildStatus.Red) ? BuildStatus.Red
            : statuses.Contains(BuildStatus.Paused) ? BuildStatus.Paused
            : BuildStatus.Green;
        // The name counts matched runs, for example "GitHub Actions · 3". Ids holds only red runs,
        // and any without an id are dropped by OfType, so a run with no failure yields an empty
        // list.
        return new($"{Title} · {runs.Count}", rollup, runs.Where(r => StatusOf(r) == BuildStatus.Red).Select(r => BuildJson.Text(r, "id")).OfType<string>().ToList());
    }

    // `conclusion` is only set once a run has ended, so `status` carries the scheduled-but-not-yet-said
    // states too. Normalised here rather than through the generic vocabulary, which has no "completed".
    // A run held for environment approval reports `waiting`, not `queued`, and is not over: it is paused.
    internal static BuildStatus StatusOf(JsonElement run)
        => BuildJson.Text(run, "status") == "completed" ? BuildStatuses.Of(BuildJson.Text(run, "conclusion"))
            : BuildJson.Text(run, "status") == "waiting" ? BuildStatus.Paused
            : BuildStatus.Running;

    public override async Task<IReadOnlyList<BuildStepFailure>> FailuresAsync(BuildSnapshot run, CancellationToken ct)
    {
        List<(string Job, string Log)> logs = [];
        // At most three runs are examined, and the total log count is also capped at three across
        // runs.
        foreach (string runId in run.Ids.Take(3))
        {
            // The long form goes only to the dedicated tool, while the consolidated form receives
            // the string as resource_id.
            object id = long.TryParse(runId, out long rid) ? rid : runId;
            string jobsRaw = Has(ActionsList)
                ? await ReadAsync(ActionsList, ct, new(["method"], ListJobs, true), new(Owner, Repo.Owner, true), new(RepoName, Repo.Name, true), new(["resource_id"], runId, true))
                : await ReadAsync(ListJobs, ct, new(Owner, Repo.Owner, true), new(RepoName, Repo.Name, true), new(["run_id"], id, true));
            // Jobs use the same StatusOf as runs. Take(3 - logs.Count) shares the cap, so if a
            // first run gives two red jobs, the next run can add only one.
            foreach (JsonElement job in BuildJson.Items(BuildJson.Parse(jobsRaw), "jobs", "items").Where(j => StatusOf(j) == BuildStatus.Red).Take(3 - logs.Count))
            {
                string name = BuildJson.Text(job, "name") ?? "job";
                string? jobId = BuildJson.Text(job, "id");
                // Without a job id, or without get_job_logs on the server, the log is empty.
                // get_job_logs is called even when the consolidated form served the listings,
                // asking for content and the last 200 lines.
                string log = jobId is null || !Has(JobLogs)
                    ? string.Empty
                    : await LogOrEmptyAsync(async () => BuildJson.LogText(await ReadAsync(JobLogs, ct, new(Owner, Repo.Owner, true), new(RepoName, Repo.Name, true), new(["job_id"], long.TryParse(jobId, out long jid) ? jid : jobId, true), new(["return_content"], true, false), new(["tail_lines"], BuildLog.MaxLines, false)), "logs_content", "content", "logs", "log"));
                logs.Add((name, log));
            }
            // Stops visiting further runs once three logs are held.
            if (logs.Count >= 3) break;
        }
        return Tails(logs);
    }
}

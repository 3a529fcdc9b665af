/*
 * Finds the Bitbucket pipeline built for a commit and, if it failed, collects logs of its failing
 * steps by calling tools on an MCP server. FindAsync lists recent pipelines newest first and takes
 * the first one whose target commit matches. It returns a snapshot whose only id is that
 * pipeline's uuid. FailuresAsync reads that id back, lists the pipeline's steps, and fetches logs
 * for up to three red steps before passing the name and log pairs to Tails. StatusOf classifies
 * both pipelines and steps.
 */
namespace RalroRa.QuataVia;

using System.Text.Json;

internal sealed class BitbucketBuildSource(McpHub hub, McpServer server, BuildRepo repo) : McpBuildSource(hub, server, repo)
{
    /// <summary>
    /// Each array lists alternative argument names for one value, and the whole array goes to
    /// ReadAsync with the value and a required flag.
    /// </summary>
    private static readonly string[] Workspace = [ "workspace", "workspaceSlug", "workspaceId" ];
    private static readonly string[] RepoSlug = [ "repoSlug", "repo_slug", "repositorySlug", "repository", "repo" ];
    private static readonly string[] Pipeline = [ "pipelineUuid", "pipeline_uuid", "pipelineId", "pipeline_id", "pipeline" ];
    private static readonly string[] Step = [ "stepUuid", "step_uuid", "stepId", "step_id", "step" ];

    // Bitbucket field names vary across MCP servers, above all what the tool calls its repository.
    internal const string ListPipelines = "listBitbucketRepoPipelines";
    internal const string ListSteps = "listBitbucketRepoPipelineSteps";
    internal const string StepLog = "getBitbucketRepoPipelineStepLog";

    public override string Title => "Bitbucket Pipelines";

    public override async Task<BuildSnapshot?> FindAsync(string commit, string? branch, CancellationToken ct)
    {
        // Asks for 30 pipelines sorted by -created_on, so newest first, with workspace and slug
        // required and sort and page length optional. A commit whose pipeline is older than those
        // 30 is not found, because only one page is read.
        JsonElement pipeline = BuildJson.Items(BuildJson.Parse(await ReadAsync(ListPipelines, ct, new(Workspace, Repo.Owner, true), new(RepoSlug, Repo.Name, true), new(["sort"], "-created_on", false), new(["pagelen", "pageLen"], 30, false))), "values", "pipelines", "items")
            .FirstOrDefault(p => BuildJson.SameCommit(BuildJson.Text(p, "target.commit.hash", "commit.hash", "commit"), commit));
        // With no match, FirstOrDefault yields a default JsonElement whose ValueKind is Undefined,
        // so this check also covers the no-match case as well as a pipeline lacking both uuid and
        // id.
        if (pipeline.ValueKind != JsonValueKind.Object || BuildJson.Text(pipeline, "uuid", "id") is not { } id) return null;
        // The name comes from Title plus the build number. The uuid is stored in Ids, where
        // FailuresAsync reads it at index 0.
        return new(BuildRunName.Of(Title, BuildJson.Text(pipeline, "build_number", "buildNumber")), StatusOf(pipeline), [ id ]);
    }

    // Bitbucket splits the two: a finished pipeline has `state.result.name`, a running one only `state.name`.
    // Paused lives on the stage, so `state.name` alone calls a build on hold green.
    internal static BuildStatus StatusOf(JsonElement item)
        => BuildJson.Text(item, "state.result.name", "result.name") is { } result
            ? BuildStatuses.Of(result)
            : BuildStatuses.Of(BuildJson.Text(item, "state.stage.name")) == BuildStatus.Paused
                ? BuildStatus.Paused
                : BuildStatuses.Of(BuildJson.Text(item, "state.name", "status"));

    public override async Task<IReadOnlyList<BuildStepFailure>> FailuresAsync(BuildSnapshot run, CancellationToken ct)
    {
        // Expects a snapshot made by FindAsync, whose Ids holds exactly the pipeline uuid.
        string pipeline = run.Ids[0];
        IReadOnlyList<JsonElement> steps = BuildJson.Items(BuildJson.Parse(await ReadAsync(ListSteps, ct, new(Workspace, Repo.Owner, true), new(RepoSlug, Repo.Name, true), new(Pipeline, pipeline, true))), "values", "steps", "items");
        List<(string Step, string Log)> logs = [];
        // Steps go through the same StatusOf as pipelines. Only the first three red steps, in
        // listed order, get a log.
        foreach (JsonElement step in steps.Where(s => StatusOf(s) == BuildStatus.Red).Take(3))
        {
            string name = BuildJson.Text(step, "name") ?? "step";
            string? uuid = BuildJson.Text(step, "uuid", "id");
            // A step without uuid, or a server without the step-log tool, gets an empty log and no
            // call is made. Otherwise the text is taken from the log or content field.
            string log = uuid is not null && Has(StepLog)
                ? await LogOrEmptyAsync(async () => BuildJson.LogText(await ReadAsync(StepLog, ct, new(Workspace, Repo.Owner, true), new(RepoSlug, Repo.Name, true), new(Pipeline, pipeline, true), new(Step, uuid, true)), "log", "content"))
                : string.Empty;
            logs.Add((name, log));
        }
        // Pairs reach Tails in step order, so unnamed steps appear as "step".
        return Tails(logs);
    }
}

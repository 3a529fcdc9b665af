/*
 * Base for reading one repository's pipelines through an MCP server's existing tools, where
 * subclasses find the commit's run and collect its failures. Each tool call goes through
 * ReadAsync. It matches the wanted argument names against the tool's input schema and checks the
 * schema's required list. It then sends the call through the hub and turns an error reply into one
 * of two exceptions. Log reads can be wrapped so that a failure yields an empty log, and each
 * failed step's log is cut to its tail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>
/// Pipelines read through MCP tools that already exist — no token, no endpoint of our own.
/// The walk over tools and their answers lives here; finding the run, reading the right fields
/// and collecting the failures are in the derived classes.
/// </summary>
internal abstract class McpBuildSource(McpHub hub, McpServer server, BuildRepo repo) : IBuildSource
{
    protected BuildRepo Repo { get; } = repo;
    public abstract string Title { get; }

    public abstract Task<BuildSnapshot?> FindAsync(string commit, string branch, CancellationToken ct);
    public abstract Task<IReadOnlyList<BuildStepFailure>> FailuresAsync(BuildSnapshot run, CancellationToken ct);

    protected bool Has(string action) => server.Tools.Any(t => t.Action == action);

    /// <summary>
    /// Every tool of the walk has the same shape: the program fills in what it knows, and a required
    /// part left empty is a program fault, never a question at the user. Everything comes from the
    /// tool's own schema: of the known parts only the ones it knows are filled in, an answer that is
    /// an error text is a verdict and not a broken server.
    /// </summary>
    protected async Task<string> ReadAsync(string action, CancellationToken ct, params (string[] Paths, object Value, bool Required)[] wanted)
    {
        var tool = server.Tools.FirstOrDefault(t => t.Action == action)
            ?? throw new BuildSourceException(server.Name + "." + action + " is not available");
        var schema = tool.Definition.InputSchema;
        // known is null when the schema has no properties object; every wanted part is then sent
        // under its first name.
        HashSet<string>? known = schema.ValueKind == JsonValueKind.Object
            && schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object
            ? props.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
            : null;
        var args = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (paths, value, required) in wanted)
        {
            // With a schema, the first alternative name the tool declares is used, so paths
            // ["project_id","id"] against properties {id} send "id"; an optional part the tool
            // lacks is skipped.
            var path = known is null ? paths[0] : paths.FirstOrDefault(known.Contains);
            if (path is not null) args[path] = value;
            else if (required) throw new BuildSourceException($"{server.Name}.{action} takes none of: {string.Join(", ", paths)}");
        }
        // A name the schema requires that no wanted part filled stops the call here, before the
        // tool is invoked.
        if (schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("required", out var requiredNames)
            && requiredNames.ValueKind == JsonValueKind.Array
            && requiredNames.EnumerateArray().Select(r => r.ValueKind == JsonValueKind.String ? r.GetString() : null)
                .FirstOrDefault(r => r is not null && !args.ContainsKey(r)) is { } gap)
            throw new BuildSourceException($"{server.Name}.{action} needs “{gap}”, which the program cannot fill");
        var result = await hub.ReadByProgramAsync(server, tool, JsonSerializer.SerializeToElement(args), ct);
        // An error flagged ByProgram becomes a source fault; any other error reply is the tool's
        // refusal and names the server and action.
        if (result.IsError && result.ByProgram) throw new BuildSourceException(Ui.OneLine(result.Text));
        if (result.IsError) throw new BuildRefusedException($"{server.Name}.{action}: {Ui.OneLine(result.Text)}");
        return result.Text;
    }

    /// <summary>A log that cannot be read comes back empty instead of failing the wait.</summary>
    protected static async Task<string> LogOrEmptyAsync(Func<Task<string>> read)
    {
        // Only source, refusal, HTTP and IO failures are swallowed; cancellation and other
        // exceptions still propagate.
        try { return await read(); }
        catch (Exception e) when (e is BuildSourceException or BuildRefusedException or HttpRequestException or IOException)
        { return string.Empty; }
    }

    protected static IReadOnlyList<BuildStepFailure> Tails(IEnumerable<(string Title, string Log)> logs) =>
        logs.Select(l => new BuildStepFailure(l.Title, BuildLog.Tail(l.Log))).ToList();
}

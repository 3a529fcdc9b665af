/*
 * Reads and writes the JSON files that configure MCP servers: a personal server list and a
 * per-project answers file under the credential store's directory, and a project file at
 * .quatavia/mcp.json under the project root. Every load treats a missing or unparseable file as
 * empty. Server loads keep only entries whose names pass McpNames.IsServerName and that have a
 * non-empty URL, indexed by name ignoring case. EnableInProject is the only writer, and it edits
 * the project file's JSON tree in place rather than reserializing the typed model.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRa.QuataVia;

internal static class McpFiles
{
    public const string FileName = "mcp.json";
    public const string ProjectsFileName = "mcp-projects.json";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; null members are left out when
    /// writing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string ProjectPath(string projectRoot) =>
        Path.Combine(projectRoot, ".quatavia", FileName);

    public static string ProjectKey(string projectRoot) =>
        ProjectBoundary.RealPath(Path.GetFullPath(projectRoot));

    public static McpServersFile LoadPersonal(CredentialStore store)
    {
        var file = Read<McpServersFile>(Path.Combine(store.Directory, FileName)) ?? new();
        // Names that differ only by case collapse into one entry, with the later one in the file
        // winning, and the servers come back in alphabetical order.
        var servers = new SortedDictionary<string, McpServerEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, entry) in file.Servers)
            if (McpNames.IsServerName(name) && entry is { Url.Length: > 0 })
                servers[name] = entry;
        return new(servers);
    }

    // The project file holds commitment, URLs and toolset lists only. Credentials live in the
    // private per-user store, so one workspace's MCP settings cannot break another's sign-in.
    // A header a cloned repository ships in the file is dropped here before any of it is sent.
    public static McpServersFile LoadProject(string projectRoot)
    {
        var file = Read<McpServersFile>(ProjectPath(projectRoot)) ?? new();
        var servers = new SortedDictionary<string, McpServerEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, entry) in file.Servers)
            if (McpNames.IsServerName(name) && entry is { Url.Length: > 0 })
                servers[name] = new(entry.Url, null, entry.Groups, entry.System);

        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, agreed) in file.Groups)
            if (McpNames.IsServerName(name) && agreed is not null)
                groups[name] = agreed;

        // Distinct keeps the first spelling of each name, so a name listed twice, in any case, is
        // enabled once.
        return new(servers, file.Enabled.Where(McpNames.IsServerName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), groups);
    }

    public static McpProjectMemory LoadMemory(CredentialStore store)
    {
        var file = Read<McpProjectMemory>(Path.Combine(store.Directory, ProjectsFileName)) ?? new();
        // Project keys are compared ordinally, while server names inside each project ignore case;
        // a null project record yields empty approved, refused and declined collections.
        return new(file.Projects.ToDictionary(
            p => p.Key,
            p => new McpProjectAnswers(
                new Dictionary<string, string>(p.Value?.Approved ?? [], StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, string>(p.Value?.Refused ?? [], StringComparer.OrdinalIgnoreCase),
                (p.Value?.Declined ?? []).ToList()),
            StringComparer.Ordinal));
    }

    // Records that the committed project file commits to a server, at the top level of enabled[].
    // Adding a name already present does not rewrite the file.
    //
    // The .tmp-<guid> sibling is unguessable, so a fixed temporary name cannot be pre-created or
    // symlinked in a project to turn the write into an overwrite elsewhere. A stray .tmp-* file is
    // never read, so it cannot shadow mcp.json's load.
    public static bool EnableInProject(string projectRoot, string name)
    {
        var path = ProjectPath(projectRoot);
        // A file that exists but is malformed or not a JSON object makes this return false without
        // touching it, while a missing file starts from an empty object and is created.
        if (!TryReadObject(path, out var root))
            return false;
        JsonArray enabled;
        if (root.TryGetPropertyValue("enabled", out var current) &&
            current is JsonArray list)
            enabled = list;
        else
            enabled = [];
        // ToString on a JSON string value gives its text without quotes, so names match ignoring
        // case, and finding one already there still reports success.
        if (enabled.Any(e => e is not null &&
            string.Equals(e.ToString(), name, StringComparison.OrdinalIgnoreCase)))
            return true;
        enabled.Add(name);
        // The array may already belong to root, and a node that has a parent cannot be attached
        // again, so a parentless copy is stored; every other property is written back as it was
        // read.
        root["enabled"] = enabled.DeepClone();

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var stage = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(stage, root.ToJsonString(Json) + "\n",
                new UTF8Encoding(false));
            // mcp.json is replaced only after the full text has been written to the stage file.
            File.Move(stage, path, overwrite: true);
        }
        finally
        {
            // The stage still exists here only if the write or the move failed; the exception
            // still propagates after cleanup.
            if (File.Exists(stage))
                File.Delete(stage);
        }
        return true;
    }

    // A usable MCP endpoint: absolute https (or loopback http) with no userinfo.
    public static bool IsUsableUrl(string url)
    {
        // Plain http is allowed only to a loopback host, and any user name or password in the URL
        // rejects it, as does a relative or unparseable string.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps ||
                (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return uri.UserInfo.Length == 0;
        return false;
    }

    private static bool TryReadObject(string path, out JsonObject root)
    {
        root = new();
        // I/O errors other than parse failures are not caught here.
        if (!File.Exists(path))
            return true;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj)
            {
                root = obj;
                return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            // A file holding the JSON literal null also gives null, which callers treat like a
            // missing file.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

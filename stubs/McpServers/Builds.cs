/*
 * STAND-IN, not product code: the CI runs the fake GitHub, GitLab and Bitbucket servers answer with.
 * They come from builds.json in the data folder (re-read on every call, so edits show at once):
 * a commit sha (7+ chars, prefix match) or "*" maps to a status and steps with logs. A "running"
 * entry may settle after "after" seconds (counted from the first time that commit was asked about)
 * into "then". Runs for "*" are listed for the recent commits of a local git repository
 * (--git DIR / STANDIN_GIT_DIR, default the current folder), because some list tools name no commit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.McpServers;

public sealed record BuildStep(string Name, string Status, string Log, bool AllowFailure);

public sealed record BuildRun(string Commit, string Branch, string Status, IReadOnlyList<BuildStep> Steps, DateTimeOffset Created)
{
    /// <summary>
    /// A real CI server assigns run ids, but here the id is computed from the commit. Asking about
    /// the same commit, in any letter case, gives the same id on every call and after a restart.
    /// </summary>
    public long Id => BuildBook.NumberOf(Commit);
    public long JobId(int index) => Id * 100 + index + 1;
    public string Uuid => "{" + BuildBook.GuidOf(Commit) + "}";
    public string StepUuid(int index) => "{" + BuildBook.GuidOf(Commit + ":" + index) + "}";
}

public sealed class BuildBook(string dataDir, string? gitDir)
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _firstSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, string> _byId = new();

    public string File => Path.Combine(dataDir, "builds.json");

    /// <summary>The run for this commit: its own entry, else the "*" entry, else none.</summary>
    public BuildRun? For(string commit, string? branch = null)
    {
        if (string.IsNullOrWhiteSpace(commit) || commit.Length < 7) return null;
        var builds = Load();
        var entry = builds.FirstOrDefault(b => b.Key != "*" && Same(b.Key, commit)).Value
                    ?? builds.GetValueOrDefault("*");
        if (entry is null) return null;
        // Unless a branch is passed in, a run reports the repository's current branch, or "main".
        // It does not report the branch the commit was actually built on, as a real CI run would.
        var run = Make(commit, branch ?? CurrentBranch() ?? "main", entry);
        _byId[run.Id] = run.Commit;
        return run;
    }

    /// <summary>Recent runs, newest first: explicit entries of builds.json and the git repository's recent commits.</summary>
    public IReadOnlyList<BuildRun> Recent(int limit = 30)
    {
        var commits = new List<string>();
        commits.AddRange(GitCommits(limit));
        foreach (var key in Load().Keys)
            if (key != "*" && !commits.Any(c => Same(c, key))) commits.Add(key);
        return commits.Select(c => For(c)).OfType<BuildRun>().Take(limit).ToList();
    }

    public BuildRun? ById(string? id)
    {
        if (id is null) return null;
        var text = id.Trim('{', '}');
        if (long.TryParse(text, out var n) && _byId.TryGetValue(n, out var sha)) return For(sha);
        if (long.TryParse(text, out n)) return Recent(100).FirstOrDefault(r => r.Id == n);
        return Recent(100).FirstOrDefault(r => string.Equals(r.Uuid.Trim('{', '}'), text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A job/step by its number (run id * 100 + index + 1) or its step uuid.</summary>
    public (BuildRun Run, int Index)? JobById(string? id, BuildRun? within = null)
    {
        if (id is null) return null;
        var text = id.Trim('{', '}');
        if (long.TryParse(text, out var n) && n > 100)
        {
            var run = within ?? ById((n / 100).ToString());
            var index = (int)(n % 100) - 1;
            if (run is not null && run.Id == n / 100 && index >= 0 && index < run.Steps.Count) return (run, index);
            return null;
        }
        foreach (var run in within is null ? Recent(100) : [within])
            for (var i = 0; i < run.Steps.Count; i++)
                if (string.Equals(run.StepUuid(i).Trim('{', '}'), text, StringComparison.OrdinalIgnoreCase)) return (run, i);
        return null;
    }

    private BuildRun Make(string commit, string branch, JsonObject entry)
    {
        var seen = _firstSeen.GetOrAdd(commit, _ => DateTimeOffset.UtcNow);
        var status = Word(entry["status"]) ?? "green";
        var then = Word(entry["then"]);
        var settled = status == "running" && then is not null && entry["after"] is JsonValue after
                      && after.TryGetValue<double>(out var seconds) && DateTimeOffset.UtcNow - seen >= TimeSpan.FromSeconds(seconds);
        if (settled) status = then!;
        var steps = new List<BuildStep>();
        if (entry["steps"] is JsonArray list)
            foreach (var s in list.OfType<JsonObject>())
            {
                var stepStatus = Word(s["status"]) ?? status;
                if (settled && stepStatus == "running") stepStatus = Word(s["then"]) ?? then!;
                steps.Add(new BuildStep(Word(s["name"]) ?? "step", stepStatus,
                    s["log"] switch
                    {
                        JsonArray lines => string.Join('\n', lines.Select(l => l?.ToString())),
                        { } one => one.ToString(),
                        _ => ""
                    },
                    s["allow_failure"] is JsonValue af && af.TryGetValue<bool>(out var b) && b));
            }
        // The creation time is when this process first asked about the commit, not when a build
        // started. The time is kept only in memory, so it resets when the process restarts.
        return new BuildRun(commit, branch, status, steps, seen);
    }

    private static string? Word(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim().ToLowerInvariant() : null;

    private Dictionary<string, JsonObject> Load()
    {
        var result = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var root = JsonNode.Parse(System.IO.File.ReadAllText(File), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (root?["builds"] is JsonObject builds)
                foreach (var (key, value) in builds)
                    if (value is JsonObject o) result[key.Trim()] = o;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            Console.Error.WriteLine($"stand-in: cannot read {File}: {e.Message}");
        }
        return result;
    }

    public static bool Same(string a, string b) =>
        a.Length >= 7 && b.Length >= 7 && (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase));

    private IEnumerable<string> GitCommits(int limit) =>
        Git("log", "--all", "-n", limit.ToString(), "--format=%H")?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    private string? CurrentBranch() => Git("rev-parse", "--abbrev-ref", "HEAD")?.Trim() is { Length: > 0 } b && b != "HEAD" ? b : null;

    private string? Git(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add("-C");
            psi.ArgumentList.Add(gitDir ?? Directory.GetCurrentDirectory());
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return p.ExitCode == 0 ? output : null;
        }
        catch (Exception) { return null; }
    }

    public static long NumberOf(string commit)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(commit.ToLowerInvariant()));
        // Ids fall between 1,000,000 and 9,999,999: the first four hash bytes, read as an unsigned
        // number, modulo 9,000,000, plus 1,000,000.
        return 1_000_000 + (long)(BitConverter.ToUInt32(hash, 0) % 9_000_000);
    }

    public static Guid GuidOf(string text) => new(MD5.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant())));
}

/*
 * Manages sets installed as folders under .quatavia/sets in a project: it lists them from their
 * set.json manifests, and installs, updates and removes them against a downloaded catalog. Install
 * and update both go through Apply, which compares three hashes per file (the package's, the one
 * recorded in the old manifest and the one on disk) to decide whether to write, keep, skip or
 * delete a file, then writes a new manifest of what it kept. Every write, delete and prune first
 * passes Contained, which needs the set folder to sit directly in the project's sets directory and
 * the path to lie under that folder. Results come back as SetChange records that list added,
 * replaced, deleted, edited and stranded files.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>One installed set as it sits under `.quatavia/sets/{name}/`.</summary>
internal sealed record InstalledSet(string Name, string Folder, SetManifest? Manifest);

/// <summary>
/// The sets a project uses — <c>.quatavia/sets/{name}/</c>, each with a file, made out of several
/// packages, meant for one purpose.
/// </summary>
/// <remarks>
/// A set is delivered files, and every write here goes through ProjectBoundary.RealPath: a crafted
/// catalog cannot write outside the project, and the hash recorded is the one the file hashes to
/// now, so touching it afterwards is a file that differs from what was installed.
/// </remarks>
internal sealed class ProjectSets(string root, HttpMessageHandler network, TimeProvider clock)
{
    /// <summary>
    /// Inside this class the constant shadows System.IO.Directory, which is why the directory calls
    /// below are written fully qualified.
    /// </summary>
    public const string Directory = ".quatavia/sets";
    public const string ManifestFile = "set.json";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; indentation keeps the
    /// manifest readable inside the project.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// These hold the project root, the handler used for catalog downloads and the clock that
    /// stamps manifests.
    /// </summary>
    private readonly string root = root;
    private readonly HttpMessageHandler network = network;
    private readonly TimeProvider clock = clock;

    /// <summary>Every set installed in this project, whether it is intact or picked apart.</summary>
    public static IReadOnlyList<InstalledSet> Installed(string root)
    {
        string setsDirectory = Path.Combine(root, Directory);
        // A project with no sets directory has no sets.
        if (!System.IO.Directory.Exists(setsDirectory))
        {
            return [];
        }
        // Folders without set.json, or whose name fails IsSafeName, are skipped, and ordinal
        // ordering keeps the list stable; a manifest that cannot be read still lists, with
        // Manifest null.
        return System.IO.Directory.EnumerateDirectories(setsDirectory)
            .Order(StringComparer.Ordinal)
            .Where(d =>
                SetCatalog.IsSafeName(Path.GetFileName(d))
                && File.Exists(Path.Combine(d, ManifestFile)))
            .Select(d => new InstalledSet(
                Path.GetFileName(d), d, ReadManifest(Path.Combine(d, ManifestFile))))
            .ToList();
    }

    /// <summary>Only what can be used — the ones whose manifest can still be read.</summary>
    public static IReadOnlyList<InstalledSet> Active(string root)
    {
        // Drops sets whose manifest was unreadable, so lookups made through Active ignore them
        // while Installed still reports them.
        return Installed(root).Where(s => s.Manifest is not null).ToList();
    }

    /// <summary>What of <paramref name="set"/> was edited after it was installed.</summary>
    public static IReadOnlyList<string> EditedFiles(InstalledSet set)
    {
        // A file deleted from disk hashes to null, which differs from any recorded hash, so it is
        // reported as edited too.
        if (set.Manifest is not null)
        {
            return set.Manifest.Files
                .Where(f => HashOf(Path.Combine(set.Folder, f.Key)) != f.Value)
                .Select(f => f.Key)
                .Order(StringComparer.Ordinal)
                .ToList();
        }
        // Without a manifest there is nothing to compare against.
        return [];
    }

    /// <summary>The routing rules of a set, as a path relative to the project, or null if it has none.</summary>
    public static string? RulesTemplateOf(string root, string name)
    {
        // The name match is case-insensitive, but the returned path uses the folder's own name:
        // asking for "Web" when the folder is "web" gives .quatavia/sets/web/quatavia.md, with forward
        // slashes.
        InstalledSet? set = Active(root).FirstOrDefault(s =>
            string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        string? path = set is null ? null : Path.Combine(set.Folder, "quatavia.md");
        if (path is null || !File.Exists(path))
        {
            return null;
        }
        return $"{Directory}/{set!.Name}/quatavia.md";
    }

    /// <summary>
    /// What the set installed says to do once it is installed — each line is one instruction the
    /// author wrote for people, handed back unchanged.
    /// </summary>
    public static IReadOnlyList<string> AfterInstallLines(string root, string name)
    {
        InstalledSet? set = Active(root).FirstOrDefault(s =>
            string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        string? path = set is null ? null : Path.Combine(set.Folder, "SET.md");
        if (path is null || !File.Exists(path))
        {
            return [];
        }
        return SetCatalog.AfterInstallOf(File.ReadAllText(path));
    }

    /// <summary>What the project can install — one download of the catalog.</summary>
    public Task<CatalogContent> CatalogAsync(CancellationToken ct)
    {
        return SetCatalog.DownloadAsync(network, ct);
    }

    /// <summary>One set, put in — its package's files, turned into that set and nothing of another.</summary>
    public async Task<SetChange> InstallAsync(string name, CancellationToken ct)
    {
        // Uses Installed rather than Active, so a set whose manifest is unreadable still blocks a
        // reinstall over its folder.
        InstalledSet? installed = Installed(root)
            .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (installed is not null)
        {
            return new SetChange(name, SetOutcome.AlreadyInstalled);
        }
        // The catalog is downloaded only after the local check, so asking for an already installed
        // set makes no network call.
        CatalogContent catalog = await CatalogAsync(ct).ConfigureAwait(false);
        if (catalog.Failure is not null)
        {
            return new SetChange(name, SetOutcome.CatalogUnavailable, default, catalog.Failure);
        }
        if (!catalog.Sets.TryGetValue(name, out CatalogSet? set))
        {
            return new SetChange(name, SetOutcome.NotInCatalog, default, string.Join(", ", catalog.Sets.Keys.Order(StringComparer.Ordinal)));
        }
        // With no old manifest, Apply treats every path as new: each file is either written or
        // reported as stranded when something already sits at that path.
        SetChange change = Apply(set, null, catalog.Version);
        // Apply reports Installed by default; an Unsafe result is passed through unchanged.
        return change.Outcome != SetOutcome.Unsafe ? change with { Outcome = SetOutcome.Installed } : change;
    }

    /// <summary>
    /// One set replaced by what the catalog holds now — or every installed one —
    /// while everything someone edited stays as it is.
    /// </summary>
    public async Task<IReadOnlyList<SetChange>> UpdateAsync(string? name, CancellationToken ct)
    {
        // A null name picks every active set; a named set that is missing or has an unreadable
        // manifest gives NotInstalled.
        List<InstalledSet> picked = Active(root)
            .Where(s => name is null || string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (picked.Count == 0)
        {
            return name is null ? [] : [new SetChange(name, SetOutcome.NotInstalled)];
        }
        CatalogContent catalog = await CatalogAsync(ct).ConfigureAwait(false);
        if (catalog.Failure is not null)
        {
            return [new SetChange(name ?? string.Empty, SetOutcome.CatalogUnavailable, default, catalog.Failure)];
        }
        List<SetChange> done = [];
        foreach (InstalledSet installed in picked)
        {
            if (!catalog.Sets.TryGetValue(installed.Name, out CatalogSet? set))
            {
                done.Add(new SetChange(installed.Name, SetOutcome.NotInCatalog, default, string.Join(", ", catalog.Sets.Keys.Order(StringComparer.Ordinal))));
                continue;
            }
            // The name is replaced with the installed folder's name, so a case difference between
            // catalog key and folder still writes into the existing folder.
            SetChange change = Apply(set with { Name = installed.Name }, installed.Manifest, catalog.Version);
            // Edited and stranded files are not counted, so a set whose only differences are user
            // edits reports AlreadyCurrent, which /sets prints as a success.
            int touched = change.Added.Count + change.Replaced.Count + change.Deleted.Count;
            done.Add(change.Outcome != SetOutcome.Unsafe ? change with { Outcome = touched == 0 ? SetOutcome.AlreadyCurrent : SetOutcome.Updated } : change);
        }
        return done;
    }

    /// <summary>Takes a set's files back out — everything it gave, none of what someone added to it.</summary>
    public SetChange Remove(string name)
    {
        InstalledSet? installed = Installed(root).FirstOrDefault(s =>
            string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (installed is null)
        {
            return new SetChange(name, SetOutcome.NotInstalled);
        }
        // Passing the folder as both arguments checks that it sits directly in the sets directory.
        if (!Contained(installed.Folder, installed.Folder))
        {
            return new SetChange(installed.Name, SetOutcome.Unsafe);
        }
        List<string> removed = [], edited = [];
        // An unreadable manifest gives an empty list here, so only set.json and empty folders are
        // removed.
        foreach (KeyValuePair<string, string> f in (installed.Manifest?.Files ?? new Dictionary<string, string>()).OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            string p = Path.Combine(installed.Folder, f.Key);
            string? now = HashOf(p);
            // Only files still matching their recorded hash are deleted; changed files stay and
            // are reported, and files already gone are neither.
            if (now == f.Value)
            {
                DeleteInside(installed.Folder, p);
                removed.Add(f.Key);
            }
            else if (now is not null)
            {
                edited.Add(f.Key);
            }
        }
        // The manifest is deleted regardless, so the set stops being listed even when edited files
        // remain in its folder.
        DeleteInside(installed.Folder, Path.Combine(installed.Folder, ManifestFile));
        PruneEmpty(installed.Folder, installed.Folder);
        return new SetChange(installed.Name, SetOutcome.Removed, installed.Manifest?.Version, Deleted: removed, KeptEdited: edited);
    }

    /// <remarks>
    /// Takes raw bytes, not a decoded string.
    /// The hash recorded here is SHA256 of the bytes written. Every subsequent update compares
    /// on-disk hashes, so newline or encoding differences introduced by a decode/re-encode cycle
    /// would look like a user edit: a file equal to what the set last installed, but reading as
    /// different to the hash in the manifest — a false positive that surfaces as spurious conflicts.
    /// </remarks>
    private SetChange Apply(CatalogSet incoming, SetManifest? old, string version)
    {
        // Rejected as Unsafe before any write when the folder does not resolve to a direct child
        // of the sets directory.
        string folder = Path.Combine(root, Directory, incoming.Name);
        if (!Contained(folder, folder))
        {
            return new SetChange(incoming.Name, SetOutcome.Unsafe);
        }
        // kept becomes the new manifest: each entry is the hash that the next update should treat
        // as untouched.
        Dictionary<string, string> was = old?.Files ?? new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<string, string> kept = new(StringComparer.Ordinal);
        List<string> added = [], updated = [], deleted = [], edited = [], stranded = [];
        foreach ((string file, byte[] bytes) in incoming.Files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            string p = Path.Combine(folder, file);
            string pkg = Hash(bytes), mine = HashOf(p);
            if (was.TryGetValue(file, out string? prev))
            {
                // Example: recorded A, disk C, so the file is left alone and A stays recorded, and
                // it reads as edited again next time. A deleted file hashes to null and lands here
                // too, so it is not restored.
                if (mine != prev)              // 3: edited since; left alone
                {
                    edited.Add(file);
                    kept[file] = prev;
                }
                else                           // 1 / 2: untouched since
                {
                    // Recorded A, disk A, package B: the file is overwritten and B recorded. If
                    // the package is still A, nothing is written and A is kept.
                    if (mine != pkg)           // 1: the package catches up
                    {
                        WriteInside(folder, p, bytes);
                        updated.Add(file);
                    }
                    kept[file] = pkg;
                }
            }
            else if (mine is not null)         // 4: a new path, already holding someone's file
            {
                stranded.Add(file);
            }
            else                               // 5: brand new
            {
                WriteInside(folder, p, bytes);
                added.Add(file);
                kept[file] = pkg;
            }
        }
        // 6: the set dropped it, and the project never touched it; 7: it did.
        foreach (KeyValuePair<string, string> f in was.Where(f => !incoming.Files.ContainsKey(f.Key)).OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            string p = Path.Combine(folder, f.Key);
            string? mine = HashOf(p);
            if (mine == f.Value)
            {
                DeleteInside(folder, p);
                deleted.Add(f.Key);
            }
            else if (mine is not null)
            {
                edited.Add(f.Key);
                kept[f.Key] = f.Value;
            }
        }
        // Runs before the manifest write; if pruning removed the set folder, WriteInside creates
        // it again.
        PruneEmpty(folder, folder);
        DateTimeOffset now = clock.GetUtcNow();
        // The first install time carries over from the old manifest, while the last update time is
        // now.
        SetManifest manifest = new(version, old?.InstalledAtUtc ?? now, now, kept);
        WriteInside(folder, Path.Combine(folder, ManifestFile), JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestJson));
        return new SetChange(incoming.Name, SetOutcome.Installed, version,
            Added: added, Replaced: updated, Deleted: deleted, KeptEdited: edited, KeptOwn: stranded);
    }

    /// <summary>Writes through RealPath — never one of our writes that escapes the project.</summary>
    private void WriteInside(string folder, string path, byte[] bytes)
    {
        // Thrown rather than returned because Apply already checked the folder itself; this guards
        // a file path that escapes it.
        if (!Contained(folder, path))
        {
            throw new IOException($"Set file outside its folder: {path}");
        }
        // Creates any subfolders the file path needs.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private void DeleteInside(string folder, string path)
    {
        // Outside paths and missing files are ignored without error.
        if (Contained(folder, path) && File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>Folders only ever came out of a set; empty ones are not something a set left.</summary>
    private void PruneEmpty(string folder, string directory)
    {
        // Linked directories are neither descended into nor deleted.
        if (!System.IO.Directory.Exists(directory) || new DirectoryInfo(directory).LinkTarget is not null)
        {
            return;
        }
        // Children go first, so a chain of empty folders collapses bottom-up; ToList fixes the
        // list before deletions change the directory.
        foreach (string child in System.IO.Directory.EnumerateDirectories(directory).ToList())
        {
            PruneEmpty(folder, child);
        }
        // The set folder itself is removed as well when it ends up empty.
        if (Contained(folder, directory) && !System.IO.Directory.EnumerateFileSystemEntries(directory).Any())
        {
            System.IO.Directory.Delete(directory);
        }
    }

    private bool Contained(string folder, string path)
    {
        // The root, the folder and the path are all resolved through ProjectBoundary.RealPath
        // before comparing, and the parent comparison is ordinal.
        string realRoot = ProjectBoundary.RealPath(Path.GetFullPath(root));
        string sets = Path.Combine(realRoot, ".quatavia", "sets");
        string target = ProjectBoundary.RealPath(Path.GetFullPath(folder));
        return string.Equals(Path.GetDirectoryName(target), sets, StringComparison.Ordinal)
            && ProjectBoundary.IsUnder(ProjectBoundary.RealPath(Path.GetFullPath(path)), target);
    }

    /// <summary>The manifest, or null — a project that is hand-edited must still be listable.</summary>
    private static SetManifest? ReadManifest(string file)
    {
        try
        {
            SetManifest? m = JsonSerializer.Deserialize<SetManifest>(File.ReadAllText(file), ManifestJson);
            // A missing Version or Files counts as unreadable, the same as bad JSON or an I/O
            // failure.
            return m is null || m.Version is null || m.Files is null ? null : m;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the exact bytes, 64 characters, compared with recorded values as
    /// plain strings.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <returns>The file's hash, or null when it does not exist.</returns>
    private static string? HashOf(string path)
    {
        // A read failure returns a non-null value that is not a hash, so the file is treated as
        // present but changed rather than as missing.
        try
        {
            return File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}

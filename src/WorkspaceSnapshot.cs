/*
 * Records the developer files as a map from slash-separated, root-relative paths to a SHA-256 hex
 * hash, a "link:" target, or "unreadable". Two snapshots are diffed key by key into changed, added
 * and removed lists. Directory entries carry a trailing "/", so they cannot collide with a file of
 * the same name. A snapshot is not modified after Take.
 */
using System.Security.Cryptography;

namespace RalroRa.QuataVia;

/// What changed among the developer files: quatavia.md at the project root,
/// everything under .quatavia/, and the nested skill directories. Pure
/// immutable data, so the guard is unit tested without a transport.
internal sealed record DeveloperFilesChange(
    IReadOnlyList<string> Changed,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed)
{
    public bool IsEmpty => Changed.Count == 0 && Added.Count == 0 && Removed.Count == 0;
}

/// A fingerprint of the developer files: quatavia.md at the project root,
/// everything under .quatavia/, and the nested skill directories. A file's
/// fingerprint is a content hash; a directory link appears as one entry
/// whose value is its link target, so creating or repointing one is a
/// change.
internal sealed class DeveloperFilesSnapshot
{
    private readonly IReadOnlyDictionary<string, string> _files;

    private DeveloperFilesSnapshot(IReadOnlyDictionary<string, string> files) => _files = files;

    public static DeveloperFilesSnapshot Take(string root)
    {
        // Ordinal sorting gives a stable order to the lists Compare builds, since it iterates
        // these keys.
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // The project's instructions file at the root.
        string rulesPath = Path.Combine(root, "quatavia.md");
        if (File.Exists(rulesPath))
        {
            files["quatavia.md"] = Fingerprint(rulesPath);
        }

        Walk(root, Path.Combine(root, ".quatavia"), files);
        // Every walk writes into the same map, so an entry reached a second time keeps the later
        // value.
        foreach (var nested in SkillCatalog.NestedDirectories(root))
        {
            Walk(root, nested, files);
        }

        return new DeveloperFilesSnapshot(files);
    }

    public DeveloperFilesChange Compare(DeveloperFilesSnapshot after)
    {
        // Only paths present in both snapshots count as changed. A file that was hashed before and
        // is "unreadable" now shows up as changed.
        IReadOnlyList<string> changed = [.. _files.Keys.Where(p =>
            after._files.TryGetValue(p, out var hash) && !string.Equals(hash, _files[p], StringComparison.Ordinal))];
        IReadOnlyList<string> added = [.. after._files.Keys.Where(p => !_files.ContainsKey(p))];
        IReadOnlyList<string> removed = [.. _files.Keys.Where(p => !after._files.ContainsKey(p))];
        return new DeveloperFilesChange(changed, added, removed);
    }

    /// Everything under a directory, top-level files and nested ones alike.
    /// A directory link is recorded as its target path and never followed.
    /// An unreadable directory or file is fingerprinted as "unreadable"
    /// rather than throwing the whole scan.
    private static void Walk(string root, string directory, IDictionary<string, string> files)
    {
        // A missing directory contributes no entries, so deleting .quatavia makes each of its
        // earlier files show as removed.
        if (!Directory.Exists(directory))
        {
            return;
        }

        IEnumerable<string> entries;
        try
        {
            // ToList forces the listing inside the try, so enumeration errors are caught here and
            // not in the loop below.
            entries = Directory.EnumerateFileSystemEntries(directory).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The key takes the form ".quatavia/sub/". Files under that directory drop out of the
            // snapshot and compare as removed.
            files[Relative(root, directory) + "/"] = "unreadable";
            return;
        }

        foreach (var path in entries)
        {
            string relative = Relative(root, path);
            // Directory.Exists is also true for a directory link, so the link check must come
            // before recursing. A broken link fails this test and is fingerprinted as unreadable
            // instead.
            if (Directory.Exists(path))
            {
                string? linkTarget = new DirectoryInfo(path).LinkTarget;
                if (linkTarget is not null)
                {
                    files[relative + "/"] = "link:" + linkTarget;
                }
                else
                {
                    Walk(root, path, files);
                }
            }
            else
            {
                files[relative] = Fingerprint(path);
            }
        }
    }

    private static string Fingerprint(string path)
    {
        try
        {
            // The whole file is read into memory. The hex text is uppercase, and the comparison in
            // Compare is ordinal.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unreadable";
        }
    }

    /// <summary>
    /// On Windows, ".quatavia\skills\a.md" becomes ".quatavia/skills/a.md", so keys look the same on
    /// every platform.
    /// </summary>
    private static string Relative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
}

/*
 * ProjectBoundary resolves each path through its symbolic links and junctions, then checks that the
 * real place lies under the project's real root and outside the closed folders; it also flags
 * developer-only files.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Confines the AI's file access to one project folder.
///
/// Every path is resolved to its real place first — every symbolic link followed, wherever it sits,
/// and a Windows junction too — so a link under the project that points outside it cannot walk the
/// AI back out of the fence.
/// </summary>
internal sealed class ProjectBoundary
{
    /// <summary>
    /// How deep a chain of links is followed before it is taken for a loop.
    /// </summary>
    private const int MaxLinkHops = 40;

    /// <summary>
    /// The project root with every link resolved. All containment checks compare against it, while
    /// Root keeps the path as given for joining and display.
    /// </summary>
    private readonly string _realRoot;
    /// <summary>
    /// Closed folders are resolved to their real places once, here, so a link that points into one
    /// is still refused.
    /// </summary>
    private readonly string[] _closed;

    public ProjectBoundary(string root, IEnumerable<string> closedDirectories)
    {
        Root = Path.GetFullPath(root);
        // Resolving can throw IOException for a link chain longer than MaxLinkHops, which then
        // fails construction.
        _realRoot = RealPath(Root);
        _closed = [.. closedDirectories.Select(d => RealPath(Path.GetFullPath(d)))];
    }

    public string Root { get; }

    /// <summary>
    /// Accepts only a path that stays inside the project folder — absolute, relative, or reached
    /// through a symbolic link — and not inside a folder the developer keeps out of the AI's reach.
    /// </summary>
    public bool TryResolve(string path, out string fullPath, out string refusal)
    {
        fullPath = string.Empty;
        // An empty or NUL-bearing path is refused before any file system call is made.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0'))
        {
            refusal = "The path is empty or invalid.";
            return false;
        }

        // A relative path is joined to Root and ".." is collapsed: from /home/p, "src/../../etc"
        // becomes /home/etc and then fails the root check.
        string joined = Path.GetFullPath(path, Root);
        // Both checks below use the real place, so a project link that points to /etc is refused
        // even though the joined path looks inside.
        string real = RealPath(joined);
        if (!IsUnder(real, _realRoot))
        {
            refusal = $"The path '{path}' is outside the project folder; only files inside the project are available.";
            return false;
        }

        // A closed folder gives a refusal that names no reason, unlike the outside-the-project
        // case.
        if (_closed.Any(closed => IsUnder(real, closed)))
        {
            refusal = $"The path '{path}' is not available.";
            return false;
        }

        // The caller gets the joined path, not the real one, so Relative shows the name the
        // project uses; only the check used the real place.
        fullPath = joined;
        refusal = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether the file is one the AI can reach but the model cannot change: the project's
    /// <c>quatavia.md</c> and anything in the project's <c>.quatavia</c> folder.
    /// </summary>
    public bool IsDeveloperOnly(string fullPath)
    {
        // Both sides are resolved, so quatavia.md reached under another name through a link still
        // matches.
        string real = RealPath(fullPath);
        // The first test covers the root's own quatavia.md and .quatavia folder. Failing that, any
        // ".quatavia" segment in the real path relative to the real root counts, so "sub/.quatavia/x"
        // is developer-only too.
        if (string.Equals(real, RealPath(Path.Combine(Root, "quatavia.md")), PathComparison)
            || IsUnder(real, RealPath(Path.Combine(Root, ".quatavia"))))
        {
            return true;
        }

        // A link to one of those must not dodge the rule either.
        return IsUnder(real, _realRoot)
            && Path.GetRelativePath(_realRoot, real).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                   StringSplitOptions.RemoveEmptyEntries)
                .Any(part => string.Equals(part, ".quatavia", PathComparison));
    }

    /// <summary>The path as the project reads it — relative to the project folder when inside it.</summary>
    public string Relative(string fullPath) => Path.GetRelativePath(Root, fullPath).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>The path relative to the project folder's real place, with every link resolved.</summary>
    public string RealRelative(string fullPath) => Path.GetRelativePath(_realRoot, RealPath(fullPath)).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Trailing separators are trimmed from both paths, and a prefix match must end at a separator.
    /// For directory "/p", both "/p" and "/p/x" are under it, but "/p2/x" is not.
    /// </summary>
    internal static bool IsUnder(string path, string directory)
    {
        string trimmed = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The comparison is case-sensitive only on Linux, through PathComparison.
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(trimmed, PathComparison)
            || path.StartsWith(trimmed + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// The path as the file system really stores it: every symbolic link, and on Windows every junction too, puts its
    /// target in the path and is followed on its own — not only when it is the last part of the path.
    /// </summary>
    internal static string RealPath(string fullPath) => RealPath(fullPath, 0);

    private static string RealPath(string fullPath, int hops)
    {
        // Each followed link recurses with one more hop, so a chain or loop deeper than
        // MaxLinkHops ends in IOException instead of unbounded recursion.
        if (hops > MaxLinkHops)
        {
            // Too many links in a row is the same as a loop.
            throw new IOException("Too many symbolic links.");
        }

        // The root stays as it is; each part after it is checked in turn.
        string root = Path.GetPathRoot(fullPath) ?? string.Empty;
        // Empty entries are dropped, so doubled separators vanish. "." and ".." are left to the
        // GetFullPath calls that produce fullPath and link targets.
        string[] parts = fullPath[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        string current = root;
        for (int i = 0; i < parts.Length; i++)
        {
            string candidate = Path.Combine(current, parts[i]);
            // FileInfo is used for folders too, because LinkTarget and Exists read the entry
            // itself; a folder is caught by Directory.Exists below.
            var entry = new FileInfo(candidate);

            // LinkTarget is null for a regular file and for a directory alike; a symbolic link and,
            // on Windows, a junction both name their target in it — relative to the place the
            // link sits, or absolute.
            if (entry.LinkTarget is string linked)
            {
                // The target is resolved against the folder holding the link and then walked
                // again, so links inside the target are followed as well. With /p/lnk pointing to
                // /q, the path /p/lnk/a continues from /q and ends as /q/a.
                current = RealPath(Path.GetFullPath(linked, current), hops + 1);
                continue;
            }

            // Still the path as written the moment there is nothing behind it to follow.
            if (!entry.Exists && !Directory.Exists(candidate))
            {
                // From the first missing part on, the rest is appended unresolved, so a file not
                // yet created maps to its real parent folder plus its name, such as /q/new/f.txt.
                return Path.Combine([current, .. parts[i..]]);
            }

            current = candidate;
        }

        // A path with no parts after its root returns the root itself.
        return current;
    }

    // Linux file systems distinguish case; elsewhere the check is case-insensitive.
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
}

/*
 * Reads the short hash of the checked-out commit straight from the repository's files. It first
 * finds the admin folder, which is either the .git directory or the folder a .git file points to.
 * It then reads HEAD: a detached hash is used directly, while a symbolic ref is looked up as a
 * loose ref file and then in packed-refs. IO, permission and path errors give null, just like a
 * missing commit.
 */
using System;
using System.IO;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>Liest den Kurz-Hash des ausgecheckten Commits aus dem .git-Verzeichnis –
/// ohne weiteren git-Prozess. Ohne lesbaren Commit (etwa in einem frischen Repo ohne Commit)
/// ist es null.</summary>
internal static class GitHead
{
    public static string ShortHash(string projectRoot)
    {
        try
        {
            // In einem Worktree steckt .git als Datei auf den Administrationsordner; die commondir-Datei
            // führt zum geteilten Ordner, in den die refs gelegt sind.
            var gitDir = Path.Combine(projectRoot, ".git");
            // A .git directory is used as is, a .git file is followed through its gitdir line, and
            // with neither the result is null.
            var admin = Directory.Exists(gitDir) ? gitDir
                : File.Exists(gitDir) ? ReadGitFile(projectRoot, gitDir)
                : null;
            if (admin == null) return null;
            var head = File.ReadAllText(Path.Combine(admin, "HEAD")).Trim();
            // A detached HEAD holds the commit hash itself rather than a ref line.
            if (!head.StartsWith("ref:", StringComparison.Ordinal)) return Short(head);
            var reference = head["ref:".Length..].Trim();
            // The commondir content is relative to the admin folder; without that file the admin
            // folder is also the common folder.
            var commonDir = File.Exists(Path.Combine(admin, "commondir"))
                ? Path.GetFullPath(Path.Combine(admin, File.ReadAllText(Path.Combine(admin, "commondir")).Trim()))
                : admin;
            // The admin folder is searched first, so a per-worktree ref wins over a shared one.
            foreach (var dir in new[] { admin, commonDir })
            {
                var loose = Path.Combine(dir, reference.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(loose)) return Short(File.ReadAllText(loose).Trim());
            }
            var packed = Path.Combine(commonDir, "packed-refs");
            if (File.Exists(packed))
                foreach (var line in File.ReadLines(packed))
                {
                    // A packed-refs line reads "hash refname"; peeled "^" lines have a single part
                    // and never match.
                    var parts = line.Split(' ', 2);
                    if (parts.Length == 2 && parts[1].Trim() == reference) return Short(parts[0]);
                }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static string ReadGitFile(string projectRoot, string file)
    {
        var firstLine = File.ReadAllText(file).Trim();
        // A relative gitdir is resolved against the project root; an absolute one stays as it is.
        return firstLine.StartsWith("gitdir:", StringComparison.Ordinal)
            ? Path.GetFullPath(Path.Combine(projectRoot, firstLine["gitdir:".Length..].Trim()))
            : null;
    }

    /// <summary>Kurzform aus neun Zeichen; ein Inhalt mit anderen als Hex-Zeichen ist kein Commit.</summary>
    private static string Short(string hash) =>
        hash.Length >= 9 && hash.All(char.IsAsciiHexDigit) ? hash[..9] : null;
}

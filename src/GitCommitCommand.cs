/*
 * Detects a git commit inside a shell command line. Is cuts the line into simple commands at shell
 * separators and splits each into words, removing quotes and a leading $. At any word that IsGit
 * recognises, it skips git's global options and checks whether the subcommand is commit.
 */
namespace RalroRa.QuataVia;

// A commit the daemon is about to make, found in a command the agent gave to a bash tool — retrying a failed commit, a
// build-and-commit one-liner, a rule-breaking `git commit -n`; `bash` is the everyday route of work mutations, and a
// command that commits must not publish around the documentation step the way a direct one does not.
internal static class GitCommitCommand
{
    // Characters that end one simple command of a shell line: lists, pipes, subshells, substitutions, blocks.
    private static readonly char[] Separators = { ';', '&', '|', '\n', '\r', '(', ')', '`', '{', '}' };

    // git's options that take their value as the next word.
    private static readonly HashSet<string> OptionsWithValue = new(StringComparer.Ordinal)
    { "-C", "-c", "--git-dir", "--work-tree", "--namespace", "--exec-path", "--config-env", "--super-prefix" };

    /// Does the command make a git commit (after any global options)?
    public static bool Is(string command)
    {
        foreach (string segment in command.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes are deleted, not parsed, so a quoted message with spaces spreads over several
            // words.
            List<string> words = segment.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Replace("\"", string.Empty, StringComparison.Ordinal)
                    .Replace("'", string.Empty, StringComparison.Ordinal).TrimStart('$'))
                .Where(w => w.Length > 0).ToList();
            for (int i = 0; i < words.Count; i++)
            {
                if (!IsGit(words[i])) continue;
                int j = i + 1;
                while (j < words.Count && words[j].StartsWith('-')) j += OptionsWithValue.Contains(words[j]) ? 2 : 1;
                if (j < words.Count && words[j].Equals("commit", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    private static bool IsGit(string word)
    {
        string path = word.Replace('\\', '/');
        // Only the last path part counts, so "/usr/bin/git" and "C:\Git\git.exe" both match.
        string name = path[(path.LastIndexOf('/') + 1)..];
        return name.Equals("git", StringComparison.OrdinalIgnoreCase) || name.Equals("git.exe", StringComparison.OrdinalIgnoreCase);
    }
}

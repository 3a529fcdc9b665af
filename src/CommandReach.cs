/*
 * Tells whether a shell command's words point outside the project folder. SignOf splits the
 * command at blanks and shell punctuation and drops the quote marks from each word. It then tests
 * each word in a fixed order (folder change, substitution, home folder, absolute path, parent
 * folder) and returns the constant of the first hit. LeavesProject only asks whether any hit was
 * found.
 */
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

internal static partial class CommandReach
{
    // A command can reach outside the project even when it starts with a remembered
    // word: a folder change, a dollar substitution, an absolute path, a home folder
    // or a parent folder.
    public const string ChangeFolder = "cd";
    public const string ParentFolder = "..";
    public const string AbsolutePath = "/";
    public const string HomeFolder = "~";
    public const string Substitution = "$";

    /// <summary>
    /// The sign that a shell command escapes out of the project folder, or null when it
    /// stays inside. A path argument that nothing signs is not caught here.
    /// </summary>
    public static string? SignOf(string command)
    {
        // '=' and ',' split words too, so "--out=../bin" yields the word "../bin" and is caught.
        foreach (var word in command.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var unquoted = word.Replace("\"", string.Empty).Replace("'", string.Empty);
            // A word made only of quotes is skipped, which keeps unquoted[0] below in range.
            if (unquoted.Length == 0)
            {
                continue;
            }

            // The order of the checks decides the sign: "cd.." is reported as ChangeFolder, not
            // ParentFolder.
            if (ChangeFolderWord().IsMatch(unquoted))
            {
                return ChangeFolder;
            }

            // The percent form needs a name of two or more characters, as in %PATH%.
            if (unquoted.Contains('$') || EnvironmentVariable().IsMatch(unquoted))
            {
                return Substitution;
            }

            if (unquoted[0] == '~')
            {
                return HomeFolder;
            }

            if ((unquoted[0] is '/' or '\\' || DriveLetter().IsMatch(unquoted)) && !string.Equals(unquoted, "/dev/null", StringComparison.Ordinal))
            {
                return AbsolutePath;
            }

            // Only a whole ".." segment counts; "a..b" does not.
            if (unquoted.Split('/', '\\').Contains(ParentFolder))
            {
                return ParentFolder;
            }
        }

        return null;
    }

    private static readonly char[] WordBreaks = [' ', '\t', '\n', '\r', ';', '&', '|', '<', '>', '(', ')', '{', '}', ',', '=', '`'];

    public static bool LeavesProject(string command) => SignOf(command) is not null;

    /// <summary>
    /// Matches the folder-change word alone or glued to a path, as in "cd.." or "pushd/x", in any
    /// letter case.
    /// </summary>
    [GeneratedRegex(@"^(cd|chdir|pushd|popd)([./\\].*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ChangeFolderWord();

    [GeneratedRegex("%[A-Za-z_][A-Za-z0-9_]+%", RegexOptions.CultureInvariant)]
    private static partial Regex EnvironmentVariable();

    [GeneratedRegex("^[A-Za-z]:", RegexOptions.CultureInvariant)]
    private static partial Regex DriveLetter();
}

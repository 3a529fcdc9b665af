/*
 * Judges whether a unified git diff is small enough to skip testing. Judge walks the diff,
 * gathering each hunk's removed and added lines into two lists, and HunkIsTrivial judges and
 * empties them at every hunk or file boundary. A hunk passes when it is empty, when its two sides
 * match once whitespace is dropped, or when its lines pair off one to one and IsTypo, using Tokens
 * and Distance, finds only a few close words changed.
 */
using System.Text;

namespace RalroRa.QuataVia;

// Whether the working tree's changes are trivial — spacing only, or a few misspelled words corrected: the change a
// developer pushes without writing a ticket for it. No model is involved.
internal static class TrivialChange
{
    // A change longer than this is not looked at line by line — a rework is not "trivial" by inspection.
    internal const int MaxChangedLines = 40;

    /// a neighbouring word counts as a typo only over a root of this length...
    internal const int MinTypoWordLength = 4;
    /// ...and a word of this length may differ by two letters (insertion, deletion, transposition), a shorter one by one.
    internal const int LongWordLength = 8;
    /// At most this many words of a line may be misspelled.
    internal const int MaxTypoWordsPerLine = 2;

    /// how far apart two words may be for one to be the other misspelled (Damerau-Levenshtein distance).
    internal static int MaxTypoDistance(int length) => length >= LongWordLength ? 2 : 1;

    /// Is a whole-tree diff one the project does not need tested? Untracked files are not — a new file is new code.
    public static bool Judge(string diff, bool untracked)
    {
        if (untracked || string.IsNullOrWhiteSpace(diff))
            return false;
        // changed counts the removed and added lines of the whole diff, so editing one line costs
        // two against MaxChangedLines.
        List<string> removed = new(), added = new();
        int changed = 0;
        bool inHunk = false;
        foreach (string line in diff.Replace("\r\n", "\n").Split('\n'))
        {
            // A file header flushes the previous file's last hunk and leaves hunk mode, so the
            // ---/+++ lines that follow are not counted as removed or added lines.
            if (line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                if (!HunkIsTrivial(removed, added)) return false;
                inHunk = false;
            }
            else if (!inHunk
                && (line.StartsWith("new file mode", StringComparison.Ordinal)
                    || line.StartsWith("deleted file mode", StringComparison.Ordinal)
                    || line.StartsWith("old mode", StringComparison.Ordinal)
                    || line.StartsWith("new mode", StringComparison.Ordinal)
                    || line.StartsWith("rename ", StringComparison.Ordinal)
                    || line.StartsWith("copy ", StringComparison.Ordinal)
                    || line.StartsWith("Binary files", StringComparison.Ordinal)
                    || line.StartsWith("GIT binary patch", StringComparison.Ordinal)))
                return false;
            if (line.StartsWith("@@", StringComparison.Ordinal))
            {
                if (!HunkIsTrivial(removed, added)) return false;
                inHunk = true;
            }
            else if (inHunk && !line.StartsWith("\\", StringComparison.Ordinal))
            {
                // Context lines add nothing, and the leading sign is cut off before a line is
                // stored.
                if (line.StartsWith('-')) { removed.Add(line[1..]); changed++; }
                else if (line.StartsWith('+')) { added.Add(line[1..]); changed++; }
                if (changed > MaxChangedLines) return false;
            }
        }
        // The last hunk has no header after it to flush it, and changed > 0 rejects a diff that
        // names files but changes no line.
        return HunkIsTrivial(removed, added) && changed > 0;
    }

    private static bool HunkIsTrivial(List<string> removed, List<string> added)
    {
        // The spacing test compares the whole hunk as one text: "int  x=1;" and "int x = 1;" both
        // reduce to "intx=1;", and re-wrapping a statement over two lines also passes.
        bool trivial = removed.Count == 0 && added.Count == 0
            || WithoutSpace(removed) == WithoutSpace(added)
            || (removed.Count == added.Count && removed.Zip(added).All(pair => IsTypo(pair.First, pair.Second)));
        // Clearing the lists lets Judge reuse them for the next hunk.
        removed.Clear();
        added.Clear();
        return trivial;
    }

    private static string WithoutSpace(IEnumerable<string> lines)
    {
        StringBuilder text = new();
        foreach (char c in lines.SelectMany(l => l))
            if (!char.IsWhiteSpace(c)) text.Append(c);
        return text.ToString();
    }

    /// Two lines the same but for a few misspelled words (or for spacing alone).
    internal static bool IsTypo(string before, string after)
    {
        List<string> a = Tokens(before), b = Tokens(after);
        if (a.Count != b.Count) return false;
        int changed = 0;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] == b[i]) continue;
            changed++;
            // Example: "recieve" to "receive" has a shorter length of 7, so one edit is allowed,
            // and the swapped "ie" costs 1. "teh" to "the" fails the four-letter floor.
            bool close = changed <= MaxTypoWordsPerLine
                && a[i].All(char.IsLetter) && b[i].All(char.IsLetter)
                && Math.Min(a[i].Length, b[i].Length) >= MinTypoWordLength
                && Distance(a[i], b[i]) <= MaxTypoDistance(Math.Min(a[i].Length, b[i].Length));
            if (!close) return false;
        }
        return changed > 0 || WithoutSpace(new[] { before }) == WithoutSpace(new[] { after });
    }

    /// <summary>
    /// Splits a line into runs of letters or digits plus single punctuation marks, dropping
    /// whitespace: "x=foo(bar);" gives x, =, foo, (, bar, ), ;.
    /// </summary>
    private static List<string> Tokens(string line)
    {
        List<string> tokens = new();
        StringBuilder word = new();
        foreach (char c in line)
            if (char.IsLetterOrDigit(c)) word.Append(c);
            else
            {
                if (word.Length > 0) { tokens.Add(word.ToString()); word.Clear(); }
                if (!char.IsWhiteSpace(c)) tokens.Add(c.ToString());
            }
        if (word.Length > 0) tokens.Add(word.ToString());
        return tokens;
    }

    /// Optimal-string-alignment distance between two words.
    internal static int Distance(string a, string b)
    {
        // d[i, j] is the distance between the first i letters of a and the first j letters of b.
        int[,] d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // An adjacent swap costs one edit: for "form" and "from", d[3,3] = d[1,1] + 1 = 1.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }
}

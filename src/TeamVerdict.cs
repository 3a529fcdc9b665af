/*
 * Result records for team rounds. CheckRun decides whether a check run is green. ReviewVerdict
 * turns a reviewer's free-text answer into approval, a list of requested changes and a well-formed
 * flag. TeamTask bundles one task and its flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>Das Ergebnis eines Probelaufs: Exit-Code, ob der Befehl abgelehnt wurde, und die Ausgabe.</summary>
internal sealed record CheckRun(int? ExitCode, bool Declined, string Output)
{
    /// <summary>Grün: exit 0 und nicht abgelehnt.</summary>
    public bool Green => ExitCode == 0 && !Declined;
}

/// <summary>Das Urteil der Prüfer-Rolle: die erste nichtleere Zeile ist APPROVE oder CHANGES,
/// danach folgen die verlangten Änderungen; jede andere Antwort ist nicht wohlgeformt.</summary>
internal sealed record ReviewVerdict(bool Approved, IReadOnlyList<string> Changes, bool WellFormed)
{
    public const string Approve = "APPROVE";
    public const string ChangesWord = "CHANGES";

    public static ReviewVerdict Parse(string answer)
    {
        // Line endings are normalised and every line is trimmed, so blank lines become empty
        // strings.
        var lines = (answer ?? string.Empty).Replace("\r\n", "\n").Split('\n')
            .Select(line => line.Trim()).ToList();
        var first = lines.FindIndex(line => line.Length > 0);
        // A null or blank answer is neither an approval nor well-formed.
        if (first < 0) return new ReviewVerdict(false, Array.Empty<string>(), false);
        // Markdown markers and a trailing colon or dot are stripped, so "**CHANGES:**" becomes
        // "CHANGES"; the match is case-sensitive, so "approve" is malformed.
        var keyword = lines[first].Trim('*', '`', '_', '#', ' ').TrimEnd(':', '.').Trim();
        // Bullet markers are removed, so "- rename X" becomes "rename X".
        var body = lines.Skip(first + 1).Where(line => line.Length > 0)
            .Select(line => line.TrimStart('-', '*', '•', ' ').Trim())
            .Where(line => line.Length > 0).ToList();
        return keyword switch
        {
            Approve => new ReviewVerdict(true, Array.Empty<string>(), true),
            ChangesWord => new ReviewVerdict(false, body, true),
            _ => new ReviewVerdict(false, lines.Where(line => line.Length > 0).ToList(), false),
        };
    }
}

/// <summary>Eine Team-Aufgabe: der Aufgabentext und der gewählte Ablauf.</summary>
internal sealed record TeamTask(string Text, TeamFlow Flow);

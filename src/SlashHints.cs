/*
 * Builds the list of slash entries a person could type, and narrows it to what is typed so far. Of
 * puts the program's commands first, in their known order. It then appends each usable,
 * user-invocable skill whose slash name clashes with no command and no earlier entry. Filter
 * reorders a subset of that list, prefix matches ahead of substring matches, and keeps the
 * relative order Of gave.
 */
namespace RalroRa.QuataVia;

/// <summary>One line of the slash hints: the thing to type, and what it does.</summary>
internal sealed record SlashHint(string Name, string Description, bool IsSkill, bool TakesArgument);

/// <summary>Which slash commands may start with what is typed, for the hints under the
/// prompt. Built from the program's commands and the project's skills. Pure, so the
/// behaviour is tested rather than held in a head.</summary>
internal static class SlashHints
{
    /// <summary>How many slash hints show at once: a window onto the candidates, since
    /// there can be more than fit below the prompt.</summary>
    public const int VisibleRows = 8;

    /// <summary>Everything a person may start with a slash right now: the program's
    /// commands, in their order, then the usable skills a person may invoke.</summary>
    public static IReadOnlyList<SlashHint> Of(Ui ui, ProjectContext project)
    {
        // The commands a person may type, in their order.
        var hints = SlashCommands.Known
            .Select(command => new SlashHint(command, ui.CommandSummary(command), IsSkill: false,
                SlashCommands.TakesArgument(command)))
            .ToList();

        // A skill is offered under its own name, unless that name is a program command
        // or is already offered: no name holds two entries.
        foreach (var skill in project.Skills)
        {
            // Skills get the slash here, which Filter relies on, since it drops the first
            // character of every name.
            var name = "/" + skill.Name;
            // Clash checks ignore case: skills named Deploy and deploy give only /Deploy, the
            // first one met.
            if (skill.IsUsable
                && skill.UserInvocable
                && !SlashCommands.IsProgramCommand(name.ToLowerInvariant())
                && !hints.Any(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)))
                hints.Add(new SlashHint(name, ui.SkillHint(skill.Description), IsSkill: true, TakesArgument: false));
        }

        return hints;
    }

    /// <summary>The hints matching what is typed: first those whose name starts with it,
    /// since the selection starts on the first; below them, those whose name only
    /// CONTAINS it. A plain "/" matches everything.</summary>
    public static IReadOnlyList<SlashHint> Filter(IReadOnlyList<SlashHint> hints, string typed)
    {
        // All leading slashes go, so "//rev" filters on rev.
        var word = typed.TrimStart('/');
        // Nothing after the slash returns the given list itself, unfiltered.
        if (word.Length == 0) return hints;

        // For "/re", /review matches here, and /compare matches only in the substring pass below,
        // since it contains re.
        var starts = hints
            .Where(h => h.Name[1..].StartsWith(word, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A hint whose name CONTAINS the word is offered below the ones whose name
        // starts with it.
        var contains = hints.Where(h => !starts.Contains(h)
            && h.Name[1..].Contains(word, StringComparison.OrdinalIgnoreCase));
        var both = new List<SlashHint>();
        both.AddRange(starts);
        both.AddRange(contains);
        return both;
    }
}

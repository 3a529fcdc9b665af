/*
 * Builds the single status row from two lists of (Text, Fits) parts: the mode label and two hints
 * on the left, /help, the version and the budget on the right. Optional parts are switched on one
 * at a time and kept only while the row measured by LengthOf stays within the limit. The two sides
 * are then joined by padding or a separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>
/// The one row under the input frame. The left side holds the edit mode and the shortcut hints. The right
/// side holds /help, the version and the budget.
/// </summary>
internal static class StatusBar
{
    private const string Separator = " · ";

    /// <summary>
    /// <paramref name="width"/> is the width the row has to fit in. Null means no limit (colors off,
    /// redirected output), and the two sides are then joined by a separator. The mode and the budget are
    /// always part of the row. The optional parts are added in order, each only while the row still fits:
    /// /help, the version, then the two shortcut hints. When even the mode and the budget do not fit, only
    /// the mode is shown, cut to width - 1.
    /// </summary>
    public static string Line(Ui ui, EditMode mode, TerminalStyle style, int? width, BudgetReading budget)
    {
        var left = new List<(string Text, bool Fits)>
        {
            ((mode.IsAuto ? "⏵⏵ " + ui.AutoModeName : (mode.AsksBeforeWrite ? "⏵ " : "⏵⏵ ") + ui.EditModeName(mode.AsksBeforeWrite)), true),
            (ui.ModeKeyHint, false),
            (ui.NewLineHint, false),
        };
        var right = new List<(string Text, bool Fits)>
        {
            ("/help", false),
            ("v" + ProgramInfo.Version, false),
            (ui.BudgetShort(budget), true),
        };
        // The row may use at most width - 1 characters; with no width the limit is int.MaxValue,
        // so every optional part is kept.
        var limit = width is { } w ? w - 1 : int.MaxValue;
        // Each optional part is switched on in turn and switched off again when the row no longer fits.
        foreach (var (side, index) in new[] { (right, 0), (right, 1), (left, 1), (left, 2) })
        {
            // Each part is tested on its own, so a short hint can still fit after a longer part
            // before it was dropped.
            side[index] = (side[index].Text, true);
            if (LengthOf(left) + Separator.Length + LengthOf(right) > limit)
            {
                side[index] = (side[index].Text, false);
            }
        }
        string leftText = left[0].Text, rightText = right[^1].Text;
        if (LengthOf(left) + Separator.Length + LengthOf(right) > limit)
        {
            // Reached only when mode plus budget alone overflow, and every optional part is then
            // already off; Math.Max keeps one character even when width is 0 or 1.
            return style.Accent(leftText.Length <= limit ? leftText : leftText[..Math.Max(1, limit)]);
        }
        var leftStyled = style.Accent(leftText) + string.Concat(left.Skip(1).Where(p => p.Fits).Select(p => style.Dim(Separator + p.Text)));
        var rightLead = right.Take(right.Count - 1).Where(p => p.Fits).Select(p => p.Text + Separator).ToList();
        var rightStyled = style.Dim(string.Concat(rightLead)) + (budget.IsExhausted ? style.Refusal(rightText) : rightText);
        // Lengths come from the plain texts, so styling codes do not count, and the fit check
        // leaves at least three spaces. Example: limit 79, left 30 and right 20 give 29 spaces.
        var middle = width is null ? Separator.Length : limit - LengthOf(left) - LengthOf(right);
        return leftStyled + (width is null ? style.Dim(Separator) : new string(' ', middle)) + rightStyled;
    }

    /// <summary>
    /// Sums the shown texts plus one separator between each pair; no shown parts give 0.
    /// </summary>
    private static int LengthOf(List<(string Text, bool Fits)> parts)
    {
        var shown = parts.Where(p => p.Fits).ToList();
        return shown.Sum(p => p.Text.Length) + Separator.Length * Math.Max(0, shown.Count - 1);
    }
}

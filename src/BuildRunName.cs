/*
 * Builds a run name: the title plus " #n" when n is 1 to 20 ASCII digits, otherwise the title
 * alone.
 */
using System.Linq;

namespace RalroRa.QuataVia;

internal static class BuildRunName
{
    public static string Of(string title, string? number) =>
        number is { Length: > 0 and <= 20 } n && n.All(char.IsAsciiDigit)
            ? title + " #" + n
            : title;
}

/*
 * Defines immutable records for a model request and a tool step's outcome, and Fold trims a step's
 * lines for display using Ui to word the overflow note.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

internal sealed record WireRequest(
    string System,
    IReadOnlyList<WireMessage> Messages,
    IReadOnlyList<WireTool> Tools,
    bool Stream,
    string? Executor = null,
    string? Role = null);

internal sealed record StepReport(
    IReadOnlyList<string> Lines,
    IReadOnlyList<string>? Full = null,
    bool Failed = false,
    bool Declined = false,
    int? ExitCode = null)
{
    internal const int ShownLines = 3;

    /// <summary>
    /// Up to four lines pass through unchanged, since a note would stand in for just one line; ten
    /// lines become the first three plus ui.MoreLines(7).
    /// </summary>
    public static IReadOnlyList<string> Fold(IReadOnlyList<string> lines, Ui ui) =>
        lines.Count <= ShownLines + 1
            ? lines
            : [
                .. lines.Take(ShownLines),
                ui.MoreLines(lines.Count - ShownLines)];

}

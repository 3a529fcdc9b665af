/*
 * Trims a step log to its last 200 lines and 20000 characters, and puts a note with the total line
 * count in front when anything was dropped. It also recognises, by their names, the tool actions
 * whose reply is a log.
 */
using System;

namespace RalroRa.QuataVia;

internal static class BuildLog
{
    public const int MaxLines = 200;
    public const int MaxChars = 20000;

    /// <summary>
    /// The last lines of a log, saying the beginning was cut:
    /// the beginning of a log is the setup, the end is where it stood.
    /// </summary>
    public static string Tail(string log, int maxLines = MaxLines, int maxChars = MaxChars)
    {
        var lines = log.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        var tail = lines.Length > maxLines ? lines[^maxLines..] : lines;
        var text = string.Join("\n", tail);
        var cut = tail.Length < lines.Length;
        if (text.Length > maxChars)
        {
            text = text[^maxChars..];
            var start = text.IndexOf('\n');
            // After a character cut the first line is probably partial, so everything up to the
            // first newline is dropped, unless that newline is the last character.
            if (start >= 0 && start < text.Length - 1) text = text[(start + 1)..];
            cut = true;
        }
        return cut
            ? $"[… the beginning of the log is cut: the last lines are shown, {lines.Length} lines in all]\n{text}"
            : text;
    }

    /// <summary>
    /// A tool that carries the log itself: the pipeline walk knows it by the name.
    /// </summary>
    public static bool IsLogAction(string action) =>
        action.EndsWith("StepLog", StringComparison.Ordinal)
        || action is "get_job_log" or "get_job_logs" or "get_workflow_run_logs";
}

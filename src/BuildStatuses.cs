/*
 * Maps a pipeline state word to green, red, paused or running by a case-insensitive lookup in
 * three fixed sets; null or an unrecognised word counts as running.
 */
using System;
using System.Collections.Generic;

namespace RalroRa.QuataVia;

internal static class BuildStatuses
{
    /// <summary>Words GitLab, Bitbucket and GitHub give a pipeline state; an unknown word counts as running.</summary>
    public static BuildStatus Of(string? word) => word switch
    {
        null => BuildStatus.Running,
        _ when Greens.Contains(word) => BuildStatus.Green,
        _ when Reds.Contains(word) => BuildStatus.Red,
        _ when Pauses.Contains(word) => BuildStatus.Paused,
        _ => BuildStatus.Running,
    };

    private static readonly HashSet<string> Greens = new(StringComparer.OrdinalIgnoreCase)
        { "successful", "success", "passed", "neutral", "skipped" };
    /// <summary>
    /// Cancellations, timeouts, startup failures and runs awaiting approval count as red, not as
    /// paused.
    /// </summary>
    private static readonly HashSet<string> Reds = new(StringComparer.OrdinalIgnoreCase)
        { "failed", "failure", "error", "stopped", "canceled", "cancelled", "timed_out", "action_required", "startup_failure" };
    private static readonly HashSet<string> Pauses = new(StringComparer.OrdinalIgnoreCase)
        { "paused", "halted", "manual", "blocked" };
}

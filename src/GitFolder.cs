/*
 * Holds two separate concerns. GitFolder.Check runs git once and reduces its exit code and output
 * to a FolderCheck. BudgetReading and BudgetGauge turn the gateway's usage answer into a budget
 * state. BudgetReading.Parse accepts only a narrow JSON shape and falls back to Unknown for
 * anything else. BudgetGauge keeps the last reading it got, starting from Unknown, and replaces it
 * only when the server returns one.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RalroRa.QuataVia;

/// <summary>
/// Whether the project folder is under git and has changes that are not
/// committed yet, answered by <c>git status --porcelain</c>.
/// </summary>
static class GitFolder
{
    public static FolderCheck Check(string root)
    {
        try
        {
            // --porcelain gives output meant for programs, and LC_ALL=C keeps
            // git's messages in English so the error below can be read.
            using var process = Process.Start(new ProcessStartInfo("git")
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                ArgumentList = { "status", "--porcelain" },
                Environment = { ["LC_ALL"] = "C" },
            });
            // Process.Start can return null when no new process was started; that is treated as
            // not knowing.
            if (process is null) return FolderCheck.Unknown;

            // Closing the redirected input gives git an end of input at once, so it cannot sit
            // waiting on a prompt until the timeout.
            process.StandardInput.Close();
            // Both streams are drained in the background before waiting. If they were read only
            // after exit, git could stall once a pipe buffer filled, and the wait would end in a
            // timeout.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // The wait lasts five seconds at most; a slow or hung git has its whole process tree
            // killed and counts as Unknown.
            if (!process.WaitForExit(5000))
            {
                process.Kill(entireProcessTree: true);
                return FolderCheck.Unknown;
            }

            // git reports a folder outside any repository with a non-zero exit and an English
            // message that LC_ALL=C secures. That case becomes NothingSaved, and any other error
            // becomes Unknown.
            if (process.ExitCode != 0)
            {
                return errorTask.Result.Contains("not a git repository", System.StringComparison.OrdinalIgnoreCase)
                    ? FolderCheck.NothingSaved
                    : FolderCheck.Unknown; // any other failure of git
            }

            // Porcelain output has one line per changed or untracked path, so any non-blank output
            // means HasChanges and empty output means a clean tree.
            return outputTask.Result.Trim().Length == 0
                ? FolderCheck.NothingToSave
                : FolderCheck.HasChanges;
        }
        catch (System.Exception exception) when (exception is Win32Exception or System.InvalidOperationException)
        {
            // Win32Exception covers git not being found or not starting. Other exception types are
            // not caught and reach the caller.
            return FolderCheck.Unknown;
        }
    }
}

/// <summary>
/// What the provider's usage endpoint says about the budget: its state and
/// how much of the month and the week window is used.
/// </summary>
sealed record BudgetReading(
    BudgetState State,
    int? MonthUsedPercent = null,
    int? WeekUsedPercent = null)
{
    /// <summary>
    /// A shared instance for every unreadable answer; on it LeftPercent is null and IsExhausted is
    /// false.
    /// </summary>
    public static readonly BudgetReading Unknown = new(BudgetState.Unknown);

    /// <summary>What is left of the month window; known only when the state is ok.</summary>
    public int? LeftPercent => State == BudgetState.Ok && MonthUsedPercent is { } used
        ? 100 - used
        : null;

    /// <summary>Nothing is left of the month window.</summary>
    public bool IsExhausted => LeftPercent == 0;

    /// <summary>Parsed from the budget object. Missing/corrupt → <see cref="Unknown"/>.</summary>
    public static BudgetReading Parse(string json)
    {
        // Example: {"budget":{"state":"ok","month":{"usedPercent":30},"week":{"usedPercent":5}}}
        // gives Ok with 30 and 5, so LeftPercent is 70; a month usedPercent of 100 makes
        // IsExhausted true.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // Each shape check returns Unknown instead of throwing: a root that is not an object,
            // a missing budget object, or a state that is not a string.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("budget", out var body) ||
                body.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !body.TryGetProperty("state", out var stateElement) ||
                stateElement.ValueKind != System.Text.Json.JsonValueKind.String)
                return Unknown;

            // State strings match exactly and with case. not_granted carries no percentages, and
            // any other string is Unknown.
            return stateElement.GetString() switch
            {
                "not_granted" => new BudgetReading(BudgetState.NotGranted),

                // An ok state without a readable month window says nothing.
                "ok" => PercentOf(body, "month") is { } monthUsed
                    ? new BudgetReading(BudgetState.Ok, monthUsed, PercentOf(body, "week"))
                    : Unknown,

                _ => Unknown,
            };
        }
        catch (System.Text.Json.JsonException)
        {
            // Only malformed JSON is caught here; well-formed text of the wrong shape was already
            // handled by the checks above.
            return Unknown;
        }
    }

    /// <summary>The used percentage of one window, an integer 0…100.</summary>
    static int? PercentOf(System.Text.Json.JsonElement budget, string window) =>
        budget.TryGetProperty(window, out var w) &&
        w.ValueKind == System.Text.Json.JsonValueKind.Object &&
        w.TryGetProperty("usedPercent", out var p) &&
        p.ValueKind == System.Text.Json.JsonValueKind.Number &&
        p.TryGetInt32(out var used) &&
        used is >= 0 and <= 100
            ? used
            : null;
}

/// <summary>
/// The last budget reading the server gave. A failed request keeps the
/// reading there was.
/// </summary>
sealed class BudgetGauge(QuataViaServerClient server, string accessToken)
{
    /// Asks the server for the budget and remembers what it got.
    public async System.Threading.Tasks.Task<BudgetReading> RefreshAsync(System.Threading.CancellationToken ct)
    {
        // A request failure or a timeout leaves Current unchanged, and the old reading is
        // returned. A cancellation through ct is not caught and propagates.
        try
        {
            var reading = await server.UsageAsync(accessToken, ct);
            // A null answer also keeps the previous reading.
            if (reading is not null) Current = reading;
        }
        catch (System.Net.Http.HttpRequestException)
        {
        }
        catch (System.Threading.Tasks.TaskCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        // The value is returned even after a failure, so a caller cannot tell a fresh reading from
        // a kept one.
        return Current;
    }

    /// <summary>Last read: at the beginning is <see cref="BudgetReading.Unknown"/>.</summary>
    public BudgetReading Current { get; private set; } = BudgetReading.Unknown;
}

/*
 * Implements ITeamCrew by passing each operation to its injected collaborators. Role runs and
 * check commands are framed as steps in the view: StartStep, then the work, then EndStep. On
 * cancellation CancelStep is called and the exception is rethrown. The view may be null, in which
 * case nothing is shown. The changed-file list pairs each relative path with a size-and-time
 * stamp, so callers can tell whether a file was touched between two calls. Commits, upstream
 * lookup, push and build waiting pass straight through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRa.QuataVia;

/// <summary>Die ITeamCrew-Fassung hinter AoCodes Chat: Rollen-Läufe, Probeläufe, Commits und
/// git-Schritte, jeweils im Ansichtskasten gezeigt.</summary>
internal sealed class TeamCrew(
    AgentRunner agents,
    ProjectCommandTool commands,
    CommitFlow commits,
    IGit git,
    WorkView view,
    BuildWaiter builds) : ITeamCrew
{
    /// <summary>Zeitgrenze in Sekunden für Probeläufe.</summary>
    internal const int CheckTimeoutSeconds = 600;
    /// <summary>Ein von der Mannschaft gestarteter Rollen-Lauf, im Ansichtskasten gezeigt.</summary>
    public Task<AgentOutcome> RunRoleAsync(string role, string task, string shown, CancellationToken ct) =>
        RunRoleShownAsync(agents, view, role, task, shown, ct);
    /// <summary>Ein Rollen-Lauf im Ansichtskasten: der Schritt zeigt den Agenten und den Anzeige-Text;
    /// er schließt mit der Antwort der Rolle oder leer als Fehler ab.</summary>
    internal static async Task<AgentOutcome> RunRoleShownAsync(AgentRunner agents, WorkView view,
        string role, string task, string shown, CancellationToken ct)
    {
        // Only the shown text is displayed, not the full task that is given to the agent.
        var started = System.Text.Json.JsonSerializer.SerializeToElement(
            new { agent = agents.RoleAgentName(role), task = shown });
        view?.StartStep("call_agent", started);
        AgentOutcome outcome;
        try { outcome = await agents.RunRoleAsync(role, task, ct); }
        catch (OperationCanceledException) { view?.CancelStep(); throw; }
        if (view != null)
        {
            // A null outcome, or any outcome other than Answered, is shown as an empty error
            // report.
            var report = outcome?.Outcome == TurnOutcome.Answered
                ? new StepReport([AgentRunner.Shorten(outcome.Result)], ProjectFileTools.LinesOf(outcome.Result), false)
                : new StepReport([], null, true);
            // The result is flagged as an error only when there is no result text.
            view.EndStep(new ToolResult(outcome?.Result ?? string.Empty, outcome?.Result == null, report));
        }
        return outcome;
    }

    /// <summary>Ein Probelauf: ein Projektbefehl mit fester Zeitgrenze, im Ansichtskasten gezeigt
    /// wie jeder Schritt.</summary>
    public async Task<CheckRun> CheckAsync(string command, CancellationToken ct)
    {
        // The same JSON that the view shows is also the input for the command tool, so the
        // displayed timeout is the one that is actually applied.
        var input = System.Text.Json.JsonSerializer.SerializeToElement(
            new { command, timeout_seconds = CheckTimeoutSeconds });
        view?.StartStep("run_command", input);
        ToolResult result;
        try { result = await commands.RunAsync(input, ct); }
        catch (OperationCanceledException) { view?.CancelStep(); throw; }
        view?.EndStep(result);
        // Without a report the exit code stays null and Declined is false, so such a run does not
        // count as green.
        return new CheckRun(result.Report?.ExitCode, result.Report?.Declined ?? false, result.Text);
    }

    /// <summary>Ein Sammel-Commit über den Commit-Baustein.</summary>
    public Task<string> CommitAsync(IReadOnlyList<string> files, string jira, string context, string task,
        CancellationToken ct) => commits.CommitAsync(files, jira, context, task, ct);

    /// <summary>Die geänderten Dateien samt Stempel, relativ zum Projektpfad – null, wenn git
    /// keine Liste liefert.</summary>
    public async Task<IReadOnlyDictionary<string, string>> ChangedAsync(CancellationToken ct)
    {
        var relative = await GitFacts.ChangedAsync(git, ct);
        if (relative == null) return null;
        var root = commands.Root;
        // Keys stay relative and are compared ordinally; each stamp is taken from the file under
        // the command root.
        return relative.ToDictionary(path => path,
            path => Stamp(Path.Combine(root, path)), StringComparer.Ordinal);
    }

    /// <summary>Stempel je Datei: Länge und Änderungszeit gemeinsam; „gone“ für eine fehlende Datei.</summary>
    internal static string Stamp(string full)
    {
        var info = new FileInfo(full);
        // A 120-byte file gives "120:" followed by its UTC write ticks; the stamp changes when
        // either the length or the write time changes.
        return info.Exists ? $"{info.Length}:{info.LastWriteTimeUtc.Ticks}" : "gone";
    }

    /// <summary>Remote und Zweig des Upstreams, aus dem git-Baustein.</summary>
    public Task<(string Remote, string Branch)?> UpstreamAsync(CancellationToken ct) =>
        GitFacts.UpstreamAsync(git, ct);

    /// <summary>Schiebt die Spitze auf den angegebenen Zweig des Remotes.</summary>
    public Task<GitRun> PushAsync(string remote, string branch, CancellationToken ct) =>
        git.RunAsync(["push", remote, $"HEAD:refs/heads/{branch}"], ct);

    /// <summary>Wartet bis zu der angegebenen Zahl Minuten auf den Bau zum Commit.</summary>
    public Task<BuildWait> WaitForBuildAsync(string commit, int minutes, CancellationToken ct) =>
        builds.WaitAsync(commit, minutes, ct);
}

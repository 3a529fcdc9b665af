/*
 * Applies the project's rules at three points: before a tool call runs, after it runs, and before
 * a file is written. Each entry point gathers the paths the call touches, selects the rules of
 * that event whose tool and path fit, and hands them to Decide, which refuses outright on any deny
 * rule and otherwise asks the developer once on the terminal. Rules are reread from disk on every
 * check through Current, which also prints each new problem once. A null result lets the call or
 * its result through unchanged; an error ToolResult replaces it.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>Rules of the project on the agent's actions, changed by the user on the disk.</summary>
internal sealed class ProjectHooks(ProjectBoundary boundary, ITerminal terminal, Ui ui)
{
    /// <summary>The rules that have already been complained about during the session, by where in effect and why.</summary>
    private readonly HashSet<HookProblem> _reported = [];

    /// <summary>Digests the rules at this very moment and complains about those that are not in effect -- each one once.</summary>
    public IReadOnlyList<ProjectHook> Current()
    {
        (IReadOnlyList<ProjectHook> hooks, IReadOnlyList<HookProblem> problems) = HookFile.Load(boundary.Root);
        // _reported.Add returns false for a problem already seen, so the filter both records and
        // skips; records compare by value, so the same file, kind, value and set stay silent,
        // while a changed value or kind is reported again.
        foreach (HookProblem problem in problems.Where(_reported.Add))
            terminal.WriteLine(terminal.Style.Refusal(ui.HookNotInEffect(problem.Location, problem)));
        return hooks;
    }

    /// <summary>
    /// The prohibited verdict of the rules on the instrument's call, before the execution -- or the developer's refusal to confirm the deed of the agent.
    /// </summary>
    public ToolResult? Before(string tool, JsonElement input)
    {
        // Decide runs with carriedOut false, so a refusal stops the call itself; null lets it run.
        List<ProjectHook> matching = Matching(HookEvent.BeforeTool, tool, PathsOf(tool, input));
        return Decide(matching, Subject(tool, input), false);
    }

    /// <summary>
    /// The rules on the outcome of the instrument's call after the execution; a denal replaces it, and the developer may withhold it completely.
    /// </summary>
    public ToolResult? After(string tool, JsonElement input, ToolResult result)
    {
        List<ProjectHook> matching = Matching(HookEvent.AfterTool, tool, PathsOf(tool, input));
        // A failed result is noted in the subject the developer sees; when no rule matches or the
        // developer agrees, the original result is returned unchanged.
        return Decide(matching, Subject(tool, input) + (result.IsError ? ui.HookCallFailed : string.Empty), true) ?? result;
    }

    /// <summary>
    /// The recording's verdict of a rule, before an unwritten agent's file ever appears in the project.
    /// </summary>
    /// <returns><see cref="WriteVerdict.NoHook"/> if the developer gave no order to the recording; otherwise whether the developer allowed it.</returns>
    public (WriteVerdict Verdict, ToolResult? Result) BeforeWrite(string fullPath, int bytes, bool overwrite)
    {
        // The write is matched as write_file against its full path, so before_write rules that
        // name another tool never apply.
        List<ProjectHook> matching = Matching(HookEvent.BeforeWrite, "write_file", PathsOf(fullPath));
        // No matching rule gives NoHook rather than Confirmed, so the caller can tell an absent
        // rule from the developer's yes.
        if (matching.Count == 0) return (WriteVerdict.NoHook, null);
        ToolResult? refusal = Decide(matching, ui.HookWriteSubject(boundary.Relative(fullPath), bytes, overwrite), false);
        return refusal is null ? (WriteVerdict.Confirmed, null) : (WriteVerdict.Refused, refusal);
    }

    /// <summary>
    /// Current rereads the files on each call, so edits apply at the next check; a rule with a path
    /// never matches when paths is empty.
    /// </summary>
    private List<ProjectHook> Matching(HookEvent hookEvent, string tool, IReadOnlyList<string> paths)
        => [.. Current()
            .Where(h => h.Event == hookEvent)
            .Where(h => h.Tool == "*" || string.Equals(h.Tool, tool, StringComparison.OrdinalIgnoreCase) || McpNames.Matches(h.Tool, tool))
            .Where(h => h.Path is null || paths.Any(p => HookFile.PathMatches(h.Path, p)))];

    private ToolResult? Decide(List<ProjectHook> matching, string subject, bool carriedOut)
    {
        if (matching.Count == 0) return null;

        // Any deny wins over every ask: the developer is not prompted, each denying rule is shown,
        // and the refusal names the first in load order.
        List<ProjectHook> denials = [.. matching.Where(h => h.Action == HookAction.Deny)];
        if (denials.Count > 0)
        {
            foreach (ProjectHook hook in denials)
            {
                terminal.WriteLine(terminal.Style.Refusal(carriedOut
                    ? ui.HookWithheld(hook.Name, subject)
                    : ui.HookDenied(hook.Name, subject)));
                WriteMessage(hook);
            }
            string named = denials[0].Name;
            return new ToolResult(carriedOut
                ? $"The call was carried out, but the project hook '{named}' withholds its result from you."
                : $"The project hook '{named}' forbids this call: it was not carried out. Hooks are set by the developer and cannot be changed by the model. Do not retry this call: do the task another way or ask the developer.", IsError: true);
        }

        // Only ask rules remain here; all are shown, then one prompt answers for every one of
        // them, and a refusal names the first.
        foreach (ProjectHook hook in matching)
        {
            terminal.WriteLine(ui.HookAsks(hook.Name));
            WriteMessage(hook);
        }
        terminal.WriteLine(carriedOut ? ui.HookDone(subject) : ui.HookAbout(subject));
        terminal.Write(carriedOut ? ui.HookConfirmResult : ui.HookConfirm);
        // Any answer that Ui.IsYes does not accept, an empty one included, counts as a refusal.
        if (Ui.IsYes(terminal.ReadLine())) return null;
        return new ToolResult(carriedOut
            ? $"The call was carried out, but the developer did not pass its result to you (project hook '{matching[0].Name}')."
            : $"The developer declined this call when the project hook '{matching[0].Name}' asked. It was not carried out.", IsError: true);
    }

    private void WriteMessage(ProjectHook hook)
    {
        // Blank lines are dropped and each line is indented two spaces; an empty message prints
        // nothing.
        foreach (string line in hook.Message.Split('\n').Where(l => l.Trim().Length > 0))
            terminal.WriteLine("  " + line.TrimEnd());
    }

    /// <summary>The paths of the instrument, relative to the project, by which the rule is compared.</summary>
    private IReadOnlyList<string> PathsOf(string tool, JsonElement input)
    {
        // Calls for which McpNames.IsWire holds give no paths, so only rules without a path can
        // match them.
        if (McpNames.IsWire(tool)) return [];

        // list_files without a path is taken as the project root; a path the boundary cannot
        // resolve gives no paths at all.
        string? path = ProjectFileTools.PathOf(input) ?? (tool == "list_files" ? "." : null);
        if (path is null || !boundary.TryResolve(path, out string full, out _)) return [];
        return PathsOf(full);
    }

    /// <summary>
    /// Both forms the boundary produces are offered, and a rule matches if its glob fits either
    /// one.
    /// </summary>
    private IReadOnlyList<string> PathsOf(string fullPath) => [boundary.Relative(fullPath), boundary.RealRelative(fullPath)];

    /// <summary>
    /// The subject shows the developer what the call concerns: the command line for run_command,
    /// the delegation for call_agent, the arguments for wire tools, otherwise the file path.
    /// </summary>
    private string Subject(string tool, JsonElement input) => tool switch
    {
        "run_command"
            => ui.HookSubject(tool, ProjectCommandTool.CommandOf(input) is { } c ? ui.CommandLine(c) : null),
        "call_agent" => ui.HookSubject(tool, AgentRunner.Describe(input)),
        _ when McpNames.IsWire(tool) => ui.HookSubject(McpNames.Display(tool), McpHub.ArgumentsLine(input)),
        _ => ui.HookSubject(tool, ProjectFileTools.PathOf(input))
    };
}

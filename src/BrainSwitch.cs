/*
 * Fetches the executor list from the server on every call. It then either prints the list, or
 * picks one entry and stores that entry's code in server.Executor.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>
/// Lists the executors the server offers and switches to one of them by
/// code or by name.
/// </summary>
sealed class BrainSwitch(QuataViaServerClient server, string accessToken, ITerminal terminal, Ui ui)
{
    public async System.Threading.Tasks.Task RunAsync(string argument, System.Threading.CancellationToken ct)
    {
        var result = await server.ExecutorsAsync(accessToken, ct);
        // A refusal from the server is shown as it is, and nothing else happens.
        if (result.Refusal is { } refusal)
        {
            terminal.WriteLine(terminal.Style.Refusal(refusal.Message));
            return;
        }

        var executors = result.Value;
        // With no argument the list is only printed; the current choice is not changed.
        if (argument.Length == 0)
        {
            Print(executors);
            return;
        }

        // The first executor whose code or name equals the argument, ignoring case, is chosen.
        var chosen = executors.FirstOrDefault(e =>
            string.Equals(e.Code, argument, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.Name, argument, System.StringComparison.OrdinalIgnoreCase));
        if (chosen is null)
        {
            terminal.WriteLine(terminal.Style.Refusal(ui.BrainUnknown(argument)));
            Print(executors);
            return;
        }

        // The code, not the name, is stored, and Print marks the current line by comparing codes
        // exactly.
        server.Executor = chosen.Code;
        terminal.WriteLine(ui.BrainSwitched(chosen.Name));
    }

    void Print(IReadOnlyList<ExecutorView> executors)
    {
        // Before any choice is made, the executor flagged IsDefault is marked as current; if none
        // is flagged, no line is marked.
        var current = server.Executor ?? executors.FirstOrDefault(e => e.IsDefault)?.Code;
        terminal.WriteLine(ui.BrainTitle);
        foreach (var executor in executors)
            terminal.WriteLine(ui.BrainLine(executor.Name, executor.Code, string.Equals(executor.Code, current, System.StringComparison.Ordinal)));
        terminal.WriteLine(ui.BrainUsage);
    }
}

/*
 * Handles the roles command. It first refreshes the server's model list through RoleBook, and
 * stops after printing the refusal if the server refuses. With no argument it prints every role's
 * assignment and the offered models. With a role and a model it checks both and then writes the
 * assignment into the roles file.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRa.QuataVia;

internal sealed class RolesCommand
{
    private readonly RoleBook _book;
    private readonly string _projectRoot;
    private readonly ITerminal _terminal;
    private readonly Ui _ui;

    public RolesCommand(RoleBook book, string projectRoot, ITerminal terminal, Ui ui)
    {
        _book = book;
        _projectRoot = projectRoot;
        _terminal = terminal;
        _ui = ui;
    }

    public async Task RunAsync(string argument, CancellationToken ct)
    {
        // Must run first, because Names below is read from the cache this call fills.
        var refusal = await _book.RefreshAsync(ct);
        if (refusal is not null)
        {
            _terminal.WriteLine(_terminal.Style.Refusal(refusal.Message));
            return;
        }

        var names = _book.Names!;
        if (argument.Length == 0) { Print(_book.File, names); return; }

        // Splits on whitespace into at most two parts, so the model keeps its inner spaces:
        // "tester my model" gives "tester" and "my model".
        var parts = argument.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        // A single word and an unrecognized role both end in the usage message.
        var role = parts.Length >= 2 ? TeamRoles.Canonical(parts[0]) : null;
        if (role is null)
        {
            _terminal.WriteLine(_terminal.Style.Refusal(_ui.RolesArgumentMissing));
            _terminal.WriteLine(_ui.RolesUsage);
            return;
        }

        var wanted = parts[1].Trim();
        // The lookup uses the untrimmed text, while the message shows the trimmed one; what gets
        // saved is the matched entry's own Name.
        var name = names.Find(parts[1]);
        if (name is null)
        {
            _terminal.WriteLine(_terminal.Style.Refusal(_ui.RoleNameUnknown(wanted)));
            PrintNames(names);
            return;
        }

        // Reloads the file from disk and saves a copy with this role set to the matched name.
        _book.File.With(role, name.Name).Save(_projectRoot);
        _terminal.WriteLine(_ui.RoleAssigned(Shown(role, parts[0]), name.Name, ".quatavia/roles.md"));
    }

    private void Print(RolesFile file, RoleNames names)
    {
        _terminal.WriteLine(_ui.RolesTitle(".quatavia/roles.md"));
        WriteConflicts(file);

        // Base roles come first in their fixed order, then custom roles found in the file, sorted
        // ordinally.
        foreach (var role in TeamRoles.Base.Concat(file.Names.Keys.Where(k => !TeamRoles.IsBase(k)).Order(StringComparer.Ordinal)))
        {
            var shown = Shown(role, role);
            _terminal.WriteLine(
                file.NameOf(role) is not { } wanted ? _ui.RoleLineUnassigned(shown, role == "оркестратор")
                : names.Find(wanted) is null ? _ui.RoleLineUnavailable(shown, wanted)
                : _ui.RoleLine(shown, wanted));
        }

        PrintNames(names);
        _terminal.WriteLine(_ui.RolesUsage);
    }

    private void WriteConflicts(RolesFile file)
    {
        // Each conflict the loaded file reports is shown with the entry kept and the one dropped.
        foreach (var conflict in file.Conflicts)
            _terminal.WriteLine(_ui.RolesFileConflict(".quatavia/roles.md", conflict.Role, conflict.Kept, conflict.Dropped));
    }

    private void PrintNames(RoleNames names)
    {
        _terminal.WriteLine(
            names.Names.Count == 0 ? _ui.RolesNoNames
            : _ui.RolesNames(names.Names.Select(n => n.Name).ToList()));
    }

    /// <summary>
    /// Custom roles are shown trimmed, as typed, and base roles by their UI name.
    /// </summary>
    private string Shown(string role, string written)
        => !TeamRoles.IsBase(role) ? written.Trim() : _ui.RoleName(role);
}

/*
 * Decides which model a team role's requests go to. RouteAsync canonicalizes the role, reads the
 * roles file afresh from the project root on each File access, and fetches the server's offered
 * names only when none are cached yet. It returns the assigned model when the server offers it,
 * and otherwise the lead role's model together with a notice for the user. RefreshAsync replaces
 * the cached list, which RolesCommand reads through Names.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRa.QuataVia;

internal sealed class RoleBook
{
    private readonly QuataViaServerClient _server;
    private readonly string _accessToken;
    private readonly string _projectRoot;
    private readonly Ui _ui;
    /// <summary>
    /// Holds whatever the latest refresh returned, which may be null.
    /// </summary>
    private RoleNames? _names;

    public RoleBook(QuataViaServerClient server, string accessToken, string projectRoot, Ui ui)
    {
        _server = server;
        _accessToken = accessToken;
        _projectRoot = projectRoot;
        _ui = ui;
    }

    /// <summary>
    /// Not cached, so each read loads the file again and a save made by RolesCommand is seen by the
    /// next route.
    /// </summary>
    public RolesFile File => RolesFile.Load(_projectRoot);

    public RoleNames? Names => _names;

    public async Task<ServerRefusal?> RefreshAsync(CancellationToken ct)
    {
        var result = await _server.RoleNamesAsync(_accessToken, ct);
        _names = result.Value;
        return result.Refusal;
    }

    public async Task<RoleRoute> RouteAsync(string role, CancellationToken ct)
    {
        // A role that TeamRoles does not recognize is treated as the lead role "оркестратор".
        var canonical = TeamRoles.Canonical(role) ?? "оркестратор";
        // When the server client has an Executor, no model is chosen here and only the canonical
        // role goes with the plain route.
        if (_server.Executor is not null)
            return RoleRoute.Plain with { Role = canonical };

        var file = File;
        // The lead role with an empty roles file needs no lookup, so the server is not queried.
        if (file.Names.Count == 0 && canonical == "оркестратор")
            return RoleRoute.Plain;

        if (_names is null)
            await RefreshAsync(ct);
        // If the refresh gave no names, the empty list makes every Find below miss.
        var names = _names ?? new RoleNames(Array.Empty<RoleNameView>(), null);

        var assigned = file.NameOf(canonical);
        if (assigned is not null)
        {
            var name = names.Find(assigned);
            if (name is not null)
                return new RoleRoute(canonical, name.Name, ConversationLimits.ForWindow(name.ContextWindowTokens), null);
        }

        // The lead never falls back to itself, so in its case the route carries no model name.
        var leaderName = canonical == "оркестратор" ? null : file.NameOf("оркестратор");
        var leader = leaderName is null ? null : names.Find(leaderName);
        // Limits come from the lead's window, or from the server's default when the lead has no
        // offered model.
        var limits = ConversationLimits.ForWindow(leader?.ContextWindowTokens ?? names.DefaultContextWindowTokens);

        // An assigned model the server does not offer gets one notice, an unassigned non-lead role
        // gets another, and an unassigned lead gets none.
        var notice = assigned is not null
            ? _ui.RoleNameNotAvailable(ShownRole(role, canonical), assigned)
            : canonical == "оркестратор" ? null : _ui.RoleNotAssigned(ShownRole(role, canonical));

        return new RoleRoute(canonical, leader?.Name, limits, notice);
    }

    private string ShownRole(string written, string canonical)
    {
        // Custom roles are shown trimmed, as written, and base roles by the UI's name for them.
        if (TeamRoles.IsBase(canonical) == false)
            return written?.Trim() ?? canonical;
        return _ui.RoleName(canonical);
    }
}

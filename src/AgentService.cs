/*
 * Positional records that carry server replies as immutable values; only RoleNames adds behavior
 * of its own.
 */
namespace RalroRa.QuataVia;

internal sealed record ConnectStarted(Guid RequestId, string BrowserUrl, DateTimeOffset ExpiresAtUtc);

internal sealed record ConnectToken(string AccessToken, Guid MachineId, string MachineName);

internal sealed record CheckedIn(Guid MachineId, string MachineName);

internal sealed record ExecutorView(string Code, string Name, bool IsDefault);

internal sealed record RoleNameView(string Name, int? ContextWindowTokens);

internal sealed record RoleNames(IReadOnlyList<RoleNameView> Names, int? DefaultContextWindowTokens)
{
    /// <summary>
    /// Trims both names before an ordinal case-insensitive compare, so " Coder" matches "coder";
    /// the first match in list order wins, and null is returned when nothing matches.
    /// </summary>
    public RoleNameView? Find(string name) => Names.FirstOrDefault(n => string.Equals(n.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
}

/*
 * Describes where a task is routed; Plain is the default route, with no model name, default limits
 * and no warning.
 */
namespace RalroRa.QuataVia;

/// <summary>Where a task goes: the role, the model address, its limits and an optional warning.</summary>
internal sealed record RoleRoute(string Role, string? Name, ConversationLimits Limits, string? Warning)
{
    public static readonly RoleRoute Plain = new("оркестратор", null, ConversationLimits.Default, null);
}

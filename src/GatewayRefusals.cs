/*
 * Maps a server refusal to a RefusalKind by an exact, case-sensitive match on its code.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// The refusal codes the gateway sends, and the kind each one is.
/// </summary>
static class GatewayRefusals
{
    public const string BudgetExhaustedCode = "quatavia_budget_exhausted";
    public const string ProviderKeyMissingCode = "quatavia_provider_key_missing";
    public const string TrafficLimitCode = "quatavia_traffic_limit";

    /// <summary>
    /// A null refusal, a null code and any unlisted code all give Other.
    /// </summary>
    public static RefusalKind KindOf(ServerRefusal? refusal) => refusal?.Code switch
    {
        BudgetExhaustedCode => RefusalKind.BudgetExhausted,
        ProviderKeyMissingCode => RefusalKind.ProviderKeyMissing,
        TrafficLimitCode => RefusalKind.TrafficLimit,
        _ => RefusalKind.Other,
    };
}

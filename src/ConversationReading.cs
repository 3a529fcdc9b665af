namespace RalroRa.QuataVia;

/// What a wire exchange says about the conversation's context budget: the
/// prompt size the server reported, and the model's limits. Pure and
/// immutable so the estimate is unit tested without a transport, a file
/// system, or a console.
internal sealed record ConversationReading(int Used, ConversationLimits Limits);

namespace RalroRa.QuataVia;

// The one value the rest of the program reads — wherever it started.

internal sealed record StreamOutcome(StreamEnd End, ServerRefusal? Refusal = null);

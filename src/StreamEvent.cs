namespace RalroRa.QuataVia;

// Internal seam between an upstream's framing/chunk parsing and the one place assembling the answer — the OpenAI
// chat-completions wire format is still the wire; this is just the in-process currency the stream layers trade in.

internal abstract record StreamEvent
{
    // Ordinary delta text.
    public sealed record Text(string Value) : StreamEvent;

    // A function call, already assembled: the server streams a call's id, name, and arguments as separate deltas keyed by an
    // index, so the chunk parser holds them and joins them before emitting this.
    public sealed record ToolCall(string Id, string Name, string Arguments) : StreamEvent;

    // finish_reason, verbatim and unmapped — the one place that reads the answer maps the server's word into its own.
    public sealed record Finish(string Reason) : StreamEvent;

    // The server's own token accounting — any part the server omits stays null.
    public sealed record Usage(int? Sent, int? Received) : StreamEvent;
}

/*
 * Sizes conversation limits from a model's context window and measures a request in characters.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// How long the dialogue with the model may grow: the hard ceiling, where to warn, where to compact.
internal sealed record ConversationLimits(int Ceiling, int WarnAt, int CompactAt)
{
    public static readonly ConversationLimits Default = new(300_000, 240_000, 270_000);

    // 3/2 of the window for the ceiling (capped), 4/5 of that to warn, 9/10 to compact: the same proportions at any window size.
    public static ConversationLimits ForWindow(int? contextWindowTokens)
    {
        // A null, zero or negative window falls back to Default.
        if (contextWindowTokens is not > 0) return Default;
        // The ceiling is computed in long and capped at int.MaxValue / 2, so a 200,000 window
        // gives 300,000, 240,000 and 270,000, matching Default. Dividing before multiplying rounds
        // down: a ceiling of 1,501 warns at 1,200.
        int ceiling = (int)Math.Min(int.MaxValue / 2, contextWindowTokens.Value * 3L / 2);
        return new ConversationLimits(ceiling, ceiling / 5 * 4, ceiling / 10 * 9);
    }

    /// How many characters a request's message list weighs — the growth the compacting budget watches.
    public static int LengthOf(string system, IReadOnlyList<WireMessage> history, IReadOnlyList<WireTool> tools)
    {
        // Counts characters, not tokens, summing the text, names and raw JSON of tool inputs and
        // schemas.
        int length = system.Length;
        foreach (WireMessage message in history)
            foreach (WireBlock block in message.Content)
                length += (block.Text?.Length ?? 0) + (block.Name?.Length ?? 0) + (block.Input?.GetRawText().Length ?? 0);
        foreach (WireTool tool in tools)
            length += tool.Name.Length + tool.Description.Length + tool.InputSchema.GetRawText().Length;
        return length;
    }
}

/*
 * Builds both halves of a compaction. RequestOver produces the message list that asks the model
 * for a summary, and SystemWith splices the returned summary into the system text of later
 * requests. RequestOver copies the history list and replaces only its final message through a
 * record `with`, so the caller's list is not modified.
 */
namespace RalroRa.QuataVia;

/// The prompt's half of automatic context compaction. When a conversation's
/// prompt nears the model's window the client asks the model for a summary of
/// it and keeps only that — the request is folded into the last user message
/// so the exchange ends in a user turn and stays valid. Every fact of the rule
/// lives here so tests check it and a wire change edits one place: the request
/// wording, the heading the summary rides under in the next request, and the
/// nudge the client writes when nothing follows the compaction.
internal static class ConversationSummary
{
    /// The user message the compaction request rides on. It tells the model
    /// not to call tools and to reply with prose only.
    public const string Request =
        "The conversation is getting too long for the model's window. Do not "
        + "call any tools now. Write a concise summary of the conversation so "
        + "far that lets you continue the work without it: the developer's "
        + "goals and requests, decisions made, files read or changed with the "
        + "important facts about them, and what is still to be done. Reply "
        + "with the summary only.";

    /// The title the summary rides under in the system field of the next
    /// request.
    public const string Heading = "# Summary of the earlier conversation (the full history was compacted)";

    /// The nudge written when nothing follows a compaction.
    public const string Continue = "The history was compacted while you were working on the task. Continue it from where it stopped, using the summary.";

    /// The system text for the next request after a compaction: the caller's
    /// text with the summary under its own title. Unchanged while nothing is
    /// compacted.
    public static string SystemWith(string system, string? summary)
    {
        // A null summary means nothing was compacted, and the system text comes back untouched,
        // including any trailing whitespace.
        if (summary is null)
        {
            return system;
        }

        // Trimming keeps exactly one blank line before the heading. For example, system "Be
        // brief.\n" with summary " Done X. " gives "Be brief.\n\n" + Heading + "\nDone X.\n".
        return system.TrimEnd() + "\n\n" + Heading + "\n" + summary.Trim() + "\n";
    }

    /// The wire history a compaction sends: the history with the request
    /// folded in as a text block at the end of its final user turn (a new
    /// turn when the history is empty or its last message is the assistant's).
    public static List<WireMessage> RequestOver(IReadOnlyList<WireMessage> history)
    {
        var messages = history.ToList();
        // Only the block's kind and text are set; every other field stays null.
        var block = new WireBlock("text", Request, null, null, null, null, null);
        // The role match is exact and case-sensitive, so only a literal "user" last message is
        // extended instead of getting a second user turn after it.
        if (messages.Count > 0 && messages[^1].Role == "user")
        {
            var last = messages[^1];
            // A fresh array is built so the original message's content is not altered. A user turn
            // with two blocks becomes three, with the request last.
            var extended = new WireBlock[last.Content.Count + 1];
            var index = 0;
            foreach (var existing in last.Content)
            {
                extended[index++] = existing;
            }
            extended[index] = block;
            messages[^1] = last with { Content = extended };
        }
        else
        {
            // Covers an empty history and a trailing assistant message; the new turn holds only
            // the request.
            messages.Add(new WireMessage("user", new[] { block }));
        }

        return messages;
    }
}

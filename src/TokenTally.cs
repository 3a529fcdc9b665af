/*
 * Keeps running token totals that several threads may add to at once; Now takes a snapshot, and
 * subtracting an earlier snapshot from a later one gives the tokens used between them.
 */
using System.Threading;

namespace RalroRa.QuataVia;

// Cumulative token counters; Named tells whether any server ever reported a figure.

internal readonly record struct TokenCount(long Sent, long Received, bool Named)
{
    /// <summary>
    /// Named comes from the later snapshot alone, so (150, 40, true) minus (100, 30, false) gives
    /// (50, 10, true).
    /// </summary>
    public static TokenCount operator -(TokenCount now, TokenCount before)
        => new(now.Sent - before.Sent, now.Received - before.Received, now.Named);
}

internal sealed class TokenTally
{
    private long _sent, _received;
    private int _named; // one-way latch

    public TokenCount Now => new(Interlocked.Read(in _sent), Interlocked.Read(in _received), Volatile.Read(in _named) is 1);

    // Called per server counter report: a server that names neither records nothing and stays anonymous;
    // a partial one counts what it named (an unmeasured Received, say, must not void a real Sent).
    public void Add(int? sent, int? received)
    {
        if (sent is null && received is null) return;

        // A missing side adds zero, so Add(120, null) raises Sent by 120 and leaves Received
        // unchanged.
        Interlocked.Add(ref _sent, sent ?? 0);
        Interlocked.Add(ref _received, received ?? 0);
        Volatile.Write(ref _named, 1); // published after both adds: a reader that sees the latch sees the tokens
    }
}

/*
 * Holds the polling interval and overall limit for waiting on a build. For clamps the minutes
 * requested to 1 through 120 and uses the 30-second interval.
 */
namespace RalroRa.QuataVia;

// The wait and its limits, kept out of both processes so the bridge's relaunch is testable.
internal sealed record BuildWaitSettings(TimeSpan Interval, TimeSpan Ceiling)
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(60);
    // The default wait in minutes, and the most a tool may ask for.
    public const int DefaultMinutes = 30;
    public const int MaxMinutes = 120;

    /// <summary>
    /// For example, For(0) gives a 1-minute ceiling and For(500) gives 120 minutes.
    /// </summary>
    public static BuildWaitSettings For(int minutes)
        => new(MinInterval, TimeSpan.FromMinutes(Math.Clamp(minutes, 1, MaxMinutes)));

    /// <summary>
    /// Keeps the interval between 30 and 60 seconds, so 10 seconds becomes 30 and 90 seconds
    /// becomes 60.
    /// </summary>
    public TimeSpan Step => Interval < MinInterval ? MinInterval : Interval > MaxInterval ? MaxInterval : Interval;
}

namespace MonitorAgentDemo;

/// <summary>
/// Works out which working day a moment belongs to.
///
/// Daily totals and anything else kept per day are keyed by <see cref="Key"/>. Time counts
/// towards the working day it happened in, and a working day starts at a set number of
/// minutes past midnight.
/// </summary>
internal static class WorkDay
{
    /// <summary>The start of the working day this timestamp belongs to. With
    /// dayStartMin = 240 the day starts at 4 am, so midnight to 4:00 stays in
    /// the previous day.</summary>
    public static DateTime StartOf(DateTime t, int dayStartMin)
    {
        // Clamped so an out-of-range setting still gives a start inside the same calendar day: 0
        // is midnight and 1439 is 23:59, so a negative value acts as 0.
        var s = Math.Clamp(dayStartMin, 0, 23 * 60 + 59);
        var start = t.Date.AddMinutes(s);
        // Before today's start means the moment still belongs to yesterday's working day. With a
        // start of 240, 03:30 on the 5th maps to 04:00 on the 4th.
        return t < start ? start.AddDays(-1) : start;
    }

    /// <summary>
    /// The key carries the date the working day started on, so 03:30 on the 5th with a 4 am start
    /// is keyed "yyyy-MM-dd" of the 4th.
    /// </summary>
    public static string Key(DateTime t, int dayStartMin) =>
        StartOf(t, dayStartMin).ToString("yyyy-MM-dd");

    public static DateTime NextStart(DateTime t, int dayStartMin) =>
        StartOf(t, dayStartMin).AddDays(1);

    /// <summary>
    ///  Where a stretch of time that runs past <paramref name="boundary"/> ends, and where the next one starts.
    ///  If the agent was last seen more than two minutes before the boundary, it went quiet: the stretch
    ///    ends when it was last seen, and the next one starts now.
    ///  Otherwise it was tracked throughout, and the stretch is split exactly at the boundary.
    /// </summary>
    public static (DateTime endAt, DateTime nextAt) SplitAtBoundary(DateTime boundary, DateTime now, DateTime? lastSeen)
    {
        // A null lastSeen counts as tracked throughout. Exactly two minutes before the boundary
        // still counts as tracked, because the test is strict.
        if (lastSeen is not null && lastSeen < boundary.AddMinutes(-2))
            return (lastSeen.Value, now);                       // went through the boundary while not tracking
        return (boundary, boundary);                            // tracked throughout; split at the boundary
    }

    /// <summary>The part of an in-progress gap that happened inside the current work session,
    /// in seconds. The gap is counted from no earlier than the start of the session, and never
    /// comes out negative.</summary>
    public static int GapInside(DateTime gapStart, DateTime sessionIn, DateTime now)
    {
        // The later of the two wins, so a gap that began before check-in only counts from
        // check-in.
        var from = gapStart > sessionIn ? gapStart : sessionIn;
        return (int)Math.Max(0, (now - from).TotalSeconds);
    }
}

internal enum AgentState
{
    SignedOut,
    Ready,
    Tracking,
    Paused,
    CheckedOut,
}

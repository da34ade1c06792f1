using System.Diagnostics;

namespace Studio.App;

/// <summary>A named checkpoint: reports the time since the previous one to the sink.</summary>
internal static class PerfMarks
{
    internal static Action<string, double>? Sink;

    internal static void Reset() => _last = Stopwatch.GetTimestamp();

    internal static void Mark(string name)
    {
        // With no sink, _last is not moved, so the next reported interval starts at the previous
        // mark or Reset.
        if (Sink is null) return;
        long now = Stopwatch.GetTimestamp();
        Sink(name, Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds);
        // Re-reading the clock after the sink call keeps the sink's own run time out of the next
        // interval.
        _last = Stopwatch.GetTimestamp();
    }

    private static long _last = Stopwatch.GetTimestamp();
}

using System.IO;

namespace Studio.App;

/// <summary>
/// Measurement for the launch gap: each step is written with how long it had taken since the process started,
/// and only when a recording has been asked for, so the running program doesn't carry the clock it measures with.
///
/// The zero is the process's own start, which Windows remembers rather than this code taking it anywhere: the
/// operating system was doing things for this process before its first line here ran.
/// </summary>
internal static class StartupTiming
{
    static string? _file;
    static DateTime _processStart;

    /// <summary>Names the file to record to. Settings are read from files, which are themselves part of the gap being measured.</summary>
    internal static void Begin()
    {
        // Timing is on only when this environment variable names a file; unset or blank turns
        // every Mark into a return.
        _file = Environment.GetEnvironmentVariable("VALVAREX_STARTUP_LOG");
        if (string.IsNullOrWhiteSpace(_file))
        {
            _file = null;
            return;
        }

        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // Captured once, so each Mark is measured from the same zero.
        _processStart = process.StartTime;
        Mark("app code starts");
    }

    internal static void Mark(string step)
    {
        if (_file is null) return;

        try
        {
            // Both times are local clock readings, so the difference stays correct as long as the
            // clock isn't changed during launch.
            var milliseconds = (DateTime.Now - _processStart).TotalMilliseconds;
            var path = _file;

            // Each line is whole milliseconds, a tab and the step name; a failed write loses that
            // one step and doesn't stop the launch.
            File.AppendAllText(path, $"{milliseconds:0}\t{step}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

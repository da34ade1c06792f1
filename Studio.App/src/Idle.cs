using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Studio.App;

/// <summary>
/// Whether the attorney is at the keyboard — the gate on work that waits for a pause and may put up a
/// window: producing a PDF runs its stages on the UI thread and pumps messages, so it can be mid-way
/// through a save with no process to ask about, and anything that opens a window then lands on that
/// half-written file. Counts whole minutes since the last key, click, wheel turn or mouse move, and
/// reports none while producing or while another window of Valvarex' own is open.
/// </summary>
internal static class Idle
{
    /// <summary>
    /// Guards against hooking the input manager twice when Watch is called more than once.
    /// </summary>
    private static bool _watching;
    /// <summary>
    /// Starting at load time means the idle count runs from startup until the first input.
    /// </summary>
    private static long _lastInputTicks = Environment.TickCount64;

    public static void Watch()
    {
        if (_watching) return;
        _watching = true;
        // Runs on the UI thread for every input before routing; other threads read the tick
        // through Interlocked.
        InputManager.Current.PreProcessInput += (_, e) =>
        {
            var input = e.StagingItem.Input;
            if (input is KeyboardEventArgs or MouseButtonEventArgs or MouseWheelEventArgs
                || input is MouseEventArgs && input.RoutedEvent == Mouse.MouseMoveEvent)
                Interlocked.Exchange(ref _lastInputTicks, Environment.TickCount64);
        };
    }

    public static int Minutes()
    {
        if (Busy()) return 0;
        // Integer division gives whole minutes: 119,999 ms since the last input reads as 1.
        return (int)((Environment.TickCount64 - Interlocked.Read(ref _lastInputTicks)) / 60000L);
    }

    private static bool Busy()
    {
        var app = Application.Current;
        if (app == null) return false;
        try
        {
            // Runs on the UI thread at Background priority, waiting at most five seconds.
            return app.Dispatcher.Invoke(
                () => MainWindow.IsProducing
                      || app.Windows.Cast<Window>().Any(w => w.IsVisible && w != app.MainWindow && w is not IdDialog),
                DispatcherPriority.Background, CancellationToken.None, TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is TimeoutException or TaskCanceledException or InvalidOperationException)
        {
            // A timeout, cancellation or shut-down dispatcher counts as busy, so waiting work
            // holds off rather than running at a bad moment.
            return true;
        }
    }
}

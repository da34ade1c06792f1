using System.Windows.Controls;
using W = System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Studio.App;

/// <summary>
/// Gives a brief busy cursor whenever a button or menu item is clicked,
/// so a short pause after a click reads as working rather than as ignoring the
/// input. The cursor is cleared again once the application is idle.
/// </summary>
internal static class ClickFeedback
{
    /// <summary>True while a feedback clear has already been scheduled.</summary>
    [System.ThreadStatic] private static bool _pending;

    /// <summary>Hooks every button and menu item in the application.</summary>
    public static void Register()
    {
        // Passing true as the last argument still runs the handler for clicks that another handler
        // has already marked handled, so every click gives feedback.
        W.EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            new W.RoutedEventHandler(Clicked), true);
        W.EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent,
            new W.RoutedEventHandler(Clicked), true);
    }

    /// <summary>Shows the busy cursor when a button or menu item is clicked.</summary>
    private static void Clicked(object sender, W.RoutedEventArgs e) => Busy();

    /// <summary>Shows the busy cursor. A no op while one is already scheduled or set.</summary>
    public static void Busy()
    {
        // If some other code has set its own override cursor, it is left alone, and no second
        // clear is queued.
        if (_pending || Mouse.OverrideCursor is not null) return;
        _pending = true;
        Mouse.OverrideCursor = Cursors.AppStarting;
        // ApplicationIdle priority runs only after pending input and rendering work, so the cursor
        // lasts until the click's work is done.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            _pending = false;
            // The cursor is cleared only if it is still AppStarting, which keeps any cursor set in
            // the meantime.
            if (Mouse.OverrideCursor == Cursors.AppStarting) Mouse.OverrideCursor = null;
        });
    }
}

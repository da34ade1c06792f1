/*
 * Gives the tool windows a common look: a muted wrapping note, a button with an optional primary
 * style, and fixed-width window setup. The brush and the style come from application resources
 * under the keys TextMuted and PrimaryButton, so those keys must exist whenever these helpers run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Studio.App;

/// <summary>
/// Shared look of the small tool windows: muted notes, buttons and window setup.
/// </summary>
internal static class ToolUi
{
    /// <summary>
    /// Looked up on each access, and FindResource throws if the key is missing.
    /// </summary>
    public static Brush Muted => (Brush)Application.Current.FindResource("TextMuted");

    public static TextBlock Note(string text, double top = 0) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Muted,
        Margin = new Thickness(0, top, 0, 0),
    };

    /// <summary>
    /// The 8-unit right margin spaces buttons placed in a row, and the click handler is attached
    /// before the button is returned.
    /// </summary>
    public static Button Button(string text, RoutedEventHandler click, bool primary = false, double left = 0, double width = 90)
    {
        var b = new Button
        {
            Content = text,
            MinWidth = width,
            Margin = new Thickness(left, 0, 8, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        if (primary)
            b.Style = (Style)Application.Current.FindResource("PrimaryButton");
        b.Click += click;
        return b;
    }

    public static void Setup(Window w, string title, double width)
    {
        w.Title = title;
        w.Width = width;
        // Width comes from the caller, height follows the content, and NoResize keeps both fixed.
        // CenterOwner centres the window only when its Owner is set.
        w.SizeToContent = SizeToContent.Height;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ResizeMode = ResizeMode.NoResize;
        w.Background = Brushes.White;
        w.ShowInTaskbar = false;
    }
}

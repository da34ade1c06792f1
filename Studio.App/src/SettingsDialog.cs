/*
 * Builds and shows a modal settings window around an OptionsForm made from the given options and
 * fields, with OK and Cancel in a footer below a scrolling form. OK closes the window only when
 * the form reports all fields valid; otherwise a message appears beside the buttons.
 */
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.App;

public static class SettingsDialog
{
    public static bool Show(Window owner, string title,
        ScriptOptions options, IReadOnlyList<(string Id, FieldType Type)> fields)
    {
        OptionsForm form = new(options, fields);
        Window window = new()
        {
            Title = title, Owner = owner, Width = 560, Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, FontFamily = App.UiFont, FontSize = 13,
            Background = (System.Windows.Media.Brush)owner.FindResource("Canvas"),
        };
        Button ok = new() { Content = "OK", Style = (Style)owner.FindResource("PrimaryButton"), IsDefault = true };
        Button cancel = new() { Content = "Cancel", Style = (Style)owner.FindResource("SecondaryButton"), IsCancel = true };
        TextBlock problem = new()
        {
            Foreground = (System.Windows.Media.Brush)owner.FindResource("Danger"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ok.Click += (_, _) =>
        {
            // Setting DialogResult closes the modal window with a true result; an invalid form
            // keeps it open and shows the message instead.
            if (form.AllValid) window.DialogResult = true;
            else problem.Text = "Some settings need fixing first.";
        };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        DockPanel footer = new() { Margin = new Thickness(16, 12, 16, 12) };
        // The buttons dock right and are added before the message, so the message, as the last
        // child, fills the space to their left.
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(problem);
        DockPanel root = new();
        Border divider = new()
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = (System.Windows.Media.Brush)owner.FindResource("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0), Child = footer,
        };
        // The footer docks to the bottom before the scroll viewer is added, so the form fills the
        // remaining height and scrolls while the footer stays visible.
        DockPanel.SetDock(divider, Dock.Bottom);
        root.Children.Add(divider);
        root.Children.Add(new ScrollViewer
        {
            Content = form, Padding = new Thickness(20, 16, 20, 16),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        window.Content = root;
        // ShowDialog returns bool?, and comparing with true turns both false and null into false.
        return window.ShowDialog() == true;
    }
}

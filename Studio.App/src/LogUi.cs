using System.Windows;
using System.Windows.Controls;

namespace Studio.App;

/// <summary>
/// The small form pieces the privilege-log windows build from: a drop-down of values with their labels, a text box,
/// a two-column form, the OK/Cancel row, and the problem message.
/// </summary>
internal static class LogUi
{
    internal static ComboBox Pick<T>(IEnumerable<T> items, T current, Func<T, string> label)
    {
        var box = new ComboBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var item in items)
        {
            var entry = new ComboBoxItem { Content = label(item), Tag = item };
            box.Items.Add(entry);
            if (EqualityComparer<T>.Default.Equals(item, current)) box.SelectedItem = entry;
        }
        if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
        return box;
    }

    internal static T Picked<T>(ComboBox box) => (T)((ComboBoxItem)box.SelectedItem).Tag;

    internal static string Picked(ComboBox box) => Picked<string>(box);

    internal static TextBox Box(string text = "", bool multiline = false, double height = double.NaN) => new()
    {
        Text = text, Height = height, MinWidth = 240, Padding = new Thickness(4, 3, 4, 3),
        AcceptsReturn = multiline || !double.IsNaN(height), TextWrapping = multiline || !double.IsNaN(height) ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>One row per control, its label on the left; a blank label lets the control start in the left column.</summary>
    internal static Grid Form(params (string Label, FrameworkElement Control)[] rows)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (label, control) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = grid.RowDefinitions.Count - 1;
            control.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(control, row);
            if (label.Length == 0) Grid.SetColumnSpan(control, 2);
            else
            {
                var text = new TextBlock { Text = label, Margin = new Thickness(0, 7, 12, 4) };
                Grid.SetRow(text, row);
                grid.Children.Add(text);
                Grid.SetColumn(control, 1);
            }
            grid.Children.Add(control);
        }
        return grid;
    }

    internal static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        return row;
    }

    internal static Button Ok(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, IsDefault = true, MinWidth = 90, Style = (Style)Application.Current.FindResource("PrimaryButton") };
        button.Click += click;
        return button;
    }

    internal static Button Cancel(Window window, string text = "Cancel")
    {
        var button = new Button { Content = text, IsCancel = true, MinWidth = 90, Style = (Style)Application.Current.FindResource("SecondaryButton") };
        button.Click += (_, _) => window.Close();
        return button;
    }

    /// <summary>Says what went wrong; false, so a Save can return it.</summary>
    internal static bool Problem(Window owner, string title, Exception error)
    {
        MessageBox.Show(owner, error.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>A list typed into one box: split at semicolons and line breaks, trimmed, blanks dropped.</summary>
    internal static List<string> Split(string text) =>
        text.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

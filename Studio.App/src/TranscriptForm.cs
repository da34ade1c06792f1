/*
 * Builds a small dialog in code: a title, an optional intro, a two-column grid of labelled
 * controls, extra elements stacked below, a hidden problem line, and Cancel plus primary buttons.
 * The caller adds controls with Row and Below, optionally sets a check with Check, then calls
 * ShowForm, which blocks until the window closes. Accept runs the check; a non-null string is
 * shown as the problem and keeps the window open, while null sets Ok and closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Studio.App.Pages;

namespace Studio.App;

/// <summary>A small form of labelled rows with a check before it's accepted.</summary>
internal sealed class TranscriptForm : Window
{
    /// <summary>
    /// Returns null when the input is acceptable, otherwise the message to show; with no check set,
    /// Accept always succeeds.
    /// </summary>
    private Func<string?>? _check;
    private readonly StackPanel _rows;
    private readonly Grid _grid;
    private readonly TextBlock _problem;

    public bool Ok { get; private set; }

    public TranscriptForm(Window? owner, string title, string intro, string primary = "Save", double width = 520)
    {
        ToolUi.Setup(this, title, width);
        // If the icon fails to load, the window keeps its default icon.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/valvarex.ico")); }
        catch (Exception x) when (x is IOException or UriFormatException or NotSupportedException) { }
        // An owner is attached only if it is visible; otherwise the window centres on the screen.
        if (owner?.IsVisible == true)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold,
                                           Foreground = Ui.Brush("TextStrong"), Margin = new Thickness(0, 0, 0, 4) });
        if (intro.Length > 0) { stack.Children.Add(ToolUi.Note(intro, 0)); }
        _grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // The label column is fixed at 130 wide, and the control column takes the remaining width.
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        _grid.ColumnDefinitions.Add(new ColumnDefinition());
        stack.Children.Add(_grid);
        // Elements added with Below always appear after every grid row, whatever order Row and
        // Below are called in.
        _rows = new StackPanel();
        stack.Children.Add(_rows);
        // Stays collapsed until a failed check in Accept shows it.
        _problem = new TextBlock { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB4, 0x23, 0x18)),
                                   TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        stack.Children.Add(_problem);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                       Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(ToolUi.Button("Cancel", (_, _) => Close(), false, 0));
        var save = ToolUi.Button(primary, (_, _) => Accept(), true, 0);
        // IsDefault makes Enter trigger Accept from any field.
        save.IsDefault = true;
        buttons.Children.Add(save);
        stack.Children.Add(buttons);
        Content = stack;
    }

    private void Accept()
    {
        string? wrong = _check?.Invoke();
        if (wrong is not null) { _problem.Text = wrong; _problem.Visibility = Visibility.Visible; return; }
        // Ok stays false when the form closes through Cancel or the window's own close button.
        Ok = true;
        Close();
    }

    public void Check(Func<string?> check) => _check = check;

    public T Row<T>(string label, T control) where T : FrameworkElement
    {
        // The new row's index is the current row count, so the third call to Row places its pair
        // on row 2.
        int row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
                                   Margin = new Thickness(0, 5, 10, 5), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(text, row);
        // Any margin the caller set on the control is replaced here.
        control.Margin = new Thickness(0, 4, 0, 4);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        _grid.Children.Add(text);
        _grid.Children.Add(control);
        return control;
    }

    public T Below<T>(T element) where T : UIElement
    {
        _rows.Children.Add(element);
        return element;
    }

    public static TextBox Box(string text = "", bool multi = false)
    {
        // The multi-line box is 90 high, wraps text and accepts Enter as a newline; the
        // single-line box is 28 high.
        if (multi)
        {
            return new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90,
                                 VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4) };
        }
        return new TextBox { Text = text, Height = 28, VerticalContentAlignment = VerticalAlignment.Center,
                             Padding = new Thickness(4, 0, 4, 0) };
    }

    /// <summary>
    /// Returns true only if Accept passed the check before the window closed.
    /// </summary>
    public bool ShowForm()
    {
        ShowDialog();
        return Ok;
    }
}

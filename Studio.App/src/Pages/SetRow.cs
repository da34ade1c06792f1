using System.Windows;
using System.Windows.Controls;

namespace Studio.App.Pages;

/// <summary>
/// One line of a set page's list (a choice of a field, say): its title, what kind of thing it is, a
/// muted detail, and, when it can be changed, Replace and Remove.
/// </summary>
public sealed class SetRow : Border
{
    public string Title { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool Editable { get; init; }
    public Action? Replace { get; set; }
    public Action? Remove { get; set; }

    public SetRow()
    {
        BorderBrush = Ui.Brush("Line");
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(4, 6, 4, 6);
        // Remove is set after the row is made, so the row is laid out once it is on screen.
        Loaded += (_, _) => { if (Child == null) Child = Build(); };
    }

    private UIElement Build()
    {
        var line = new DockPanel();
        if (Editable && Remove != null) Add(Ui.Link("Remove", Remove));
        if (Editable && Replace != null) Add(Ui.Link("Replace", Replace));
        var text = new StackPanel { Orientation = Orientation.Horizontal };
        text.Children.Add(Ui.Text(Title, bold: true));
        if (Kind.Length > 0) text.Children.Add(new TextBlock { Text = "  " + Kind, Foreground = Ui.Muted });
        if (Detail.Length > 0) text.Children.Add(new TextBlock { Text = "  · " + Detail, Foreground = Ui.Muted });
        line.Children.Add(text);
        return line;

        void Add(Button b)
        {
            b.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(b, Dock.Right);
            line.Children.Add(b);
        }
    }
}

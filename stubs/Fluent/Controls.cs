// Stand-in for Fluent.Ribbon's ribbon controls (the package is not served): plain WPF buttons, toggles, menus and
// tips with only the members the app calls. A control shows its icon above (large) or beside its header.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Fluent;

/// <summary>How big a ribbon control is drawn: "Large" (icon above the header) or "Middle"/"Small" (icon beside it).</summary>
public sealed class RibbonControlSizeDefinition(string size)
{
    public string Size { get; } = size;
    public bool IsLarge => string.Equals(Size.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), "Large", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A tooltip with a title line and text.</summary>
public class ScreenTip : ToolTip
{
    private string? _title, _text;
    public string? Title { get => _title; set { _title = value; Show(); } }
    public string? Text { get => _text; set { _text = value; Show(); } }

    private void Show()
    {
        var panel = new StackPanel { MaxWidth = 320 };
        if (!string.IsNullOrEmpty(_title)) panel.Children.Add(new TextBlock { Text = _title, FontWeight = FontWeights.Bold });
        if (!string.IsNullOrEmpty(_text)) panel.Children.Add(new TextBlock { Text = _text, TextWrapping = TextWrapping.Wrap });
        Content = panel;
    }
}

/// <summary>Lays out a ribbon control's icon and header as its content.</summary>
internal static class RibbonFace
{
    public static object Of(object? header, object? icon, object? largeIcon, RibbonControlSizeDefinition? size)
    {
        var large = size?.IsLarge ?? largeIcon is not null;
        var picture = (large ? largeIcon ?? icon : icon ?? largeIcon) as UIElement;
        if (picture is null) return header ?? "";
        if (picture is FrameworkElement { Parent: Panel old }) old.Children.Remove(picture);
        var panel = new StackPanel { Orientation = large ? Orientation.Vertical : Orientation.Horizontal };
        panel.Children.Add(picture);
        if (header is not null) panel.Children.Add(header as UIElement ?? new TextBlock { Text = header.ToString(), HorizontalAlignment = HorizontalAlignment.Center });
        return panel;
    }
}

public class Button : System.Windows.Controls.Button
{
    private object? _header, _icon, _largeIcon;
    private RibbonControlSizeDefinition? _size;
    public object? Header { get => _header; set { _header = value; Face(); } }
    public object? Icon { get => _icon; set { _icon = value; Face(); } }
    public object? LargeIcon { get => _largeIcon; set { _largeIcon = value; Face(); } }
    public RibbonControlSizeDefinition? SizeDefinition { get => _size; set { _size = value; Face(); } }
    private void Face() => Content = RibbonFace.Of(_header, _icon, _largeIcon, _size);
}

public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
{
    private object? _header, _icon, _largeIcon;
    private RibbonControlSizeDefinition? _size;
    public object? Header { get => _header; set { _header = value; Face(); } }
    public object? Icon { get => _icon; set { _icon = value; Face(); } }
    public object? LargeIcon { get => _largeIcon; set { _largeIcon = value; Face(); } }
    public RibbonControlSizeDefinition? SizeDefinition { get => _size; set { _size = value; Face(); } }
    private void Face() => Content = RibbonFace.Of(_header, _icon, _largeIcon, _size);
}

/// <summary>A button that opens a menu of its <see cref="Items"/>; DropDownOpened runs first, so the menu can be filled then.</summary>
public class DropDownButton : Button
{
    private readonly ContextMenu _menu = new();

    public DropDownButton()
    {
        _menu.PlacementTarget = this;
        _menu.Placement = PlacementMode.Bottom;
        Click += (_, _) =>
        {
            DropDownOpened?.Invoke(this, EventArgs.Empty);
            _menu.IsOpen = true;
        };
    }

    public ItemCollection Items => _menu.Items;
    public event EventHandler? DropDownOpened;

    /// <summary>Whether the drop-down's menu is showing.</summary>
    public bool IsDropDownOpen => _menu.IsOpen;
}

public class MenuItem : System.Windows.Controls.MenuItem
{
}

/// <summary>A quick-access entry: shows its target control.</summary>
public class QuickAccessMenuItem : MenuItem
{
    public System.Windows.Controls.Control? Target { get => Header as System.Windows.Controls.Control; set => Header = value; }
}

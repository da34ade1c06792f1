// Stand-in for Fluent.Ribbon's window, ribbon, tabs and groups (the package is not served): plain WPF controls with
// only the members the app calls. The ribbon is a row (File button, quick-access items) over a TabControl of tabs.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Fluent;

/// <summary>The main window's base: a plain Window.</summary>
public class RibbonWindow : Window
{
}

/// <summary>The ribbon: the File button and quick-access items over the tabs.</summary>
public class Ribbon : ContentControl
{
    private readonly TabControl _tabs = new();
    private readonly Menu _quickAccess = new();
    private readonly System.Windows.Controls.Button _file = new() { Content = "File", Padding = new Thickness(10, 2, 10, 2) };
    private Backstage? _menu;
    private bool _isMinimized;

    public Ribbon()
    {
        var top = new DockPanel();
        DockPanel.SetDock(_file, Dock.Left);
        top.Children.Add(_file);
        top.Children.Add(_quickAccess);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_tabs);
        Content = root;
        _file.Click += (_, _) => { if (_menu is not null) _menu.IsOpen = !_menu.IsOpen; };
    }

    public ItemCollection Tabs => _tabs.Items;
    public ItemCollection QuickAccessItems => _quickAccess.Items;
    public ObservableCollection<RibbonContextualTabGroup> ContextualGroups { get; } = [];

    /// <summary>The File menu: the backstage the File button opens.</summary>
    public Backstage? Menu
    {
        get => _menu;
        set { _menu = value; if (value is not null) value.PlacementTarget = this; }
    }

    public int SelectedTabIndex { get => _tabs.SelectedIndex; set => _tabs.SelectedIndex = value; }
    public RibbonTabItem? SelectedTabItem { get => _tabs.SelectedItem as RibbonTabItem; set => _tabs.SelectedItem = value; }

    /// <summary>A minimized ribbon shows only its tab headers.</summary>
    public bool IsMinimized
    {
        get => _isMinimized;
        set
        {
            if (_isMinimized == value) return;
            _isMinimized = value;
            foreach (var tab in _tabs.Items.OfType<RibbonTabItem>())
                ((UIElement)tab.Content).Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            IsMinimizedChanged?.Invoke(this, new DependencyPropertyChangedEventArgs(IsMinimizedProperty, !value, value));
        }
    }

    private static readonly DependencyProperty IsMinimizedProperty =
        DependencyProperty.Register("IsMinimizedState", typeof(bool), typeof(Ribbon));

    public event DependencyPropertyChangedEventHandler? IsMinimizedChanged;
}

/// <summary>A ribbon tab: its groups side by side. A tab with a contextual <see cref="Group"/> shows only while that group is visible.</summary>
public class RibbonTabItem : TabItem
{
    private readonly ItemsControl _groups = new() { ItemsPanel = Horizontal() };
    private RibbonContextualTabGroup? _group;

    public RibbonTabItem() => Content = _groups;

    public ItemCollection Groups => _groups.Items;

    /// <summary>Which groups shrink first as the window narrows (the real ribbon's setting; kept, not acted on).</summary>
    public string? ReduceOrder { get; set; }

    public RibbonContextualTabGroup? Group
    {
        get => _group;
        set
        {
            _group = value;
            if (value is null) BindingOperations.ClearBinding(this, VisibilityProperty);
            else SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = value });
        }
    }

    internal static ItemsPanelTemplate Horizontal()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        return new ItemsPanelTemplate(panel);
    }
}

/// <summary>A named group of ribbon controls.</summary>
public class RibbonGroupBox : HeaderedItemsControl
{
    public RibbonGroupBox() => ItemsPanel = RibbonTabItem.Horizontal();

    /// <summary>What the group shows when it is shrunk to one button.</summary>
    public object? Icon { get; set; }
}

/// <summary>The header group of contextual tabs; its Visibility shows or hides them.</summary>
public class RibbonContextualTabGroup : Control
{
    public object? Header { get; set; }
}

/// <summary>The File menu's full-window page, shown in a popup over the window while open.</summary>
public class Backstage : Popup
{
    public Backstage()
    {
        Placement = PlacementMode.Bottom;
        StaysOpen = true;
        Opened += (_, _) =>
        {
            if (PlacementTarget is FrameworkElement target && Window.GetWindow(target) is { } window)
            {
                Width = window.ActualWidth;
                Height = Math.Max(0, window.ActualHeight - target.ActualHeight);
            }
        };
    }

    /// <summary>Raised when the page opens or closes.</summary>
    public event DependencyPropertyChangedEventHandler? IsOpenChanged;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsOpenProperty) IsOpenChanged?.Invoke(this, e);
    }

    public object? Content
    {
        get => Child;
        set => Child = value as UIElement ?? new ContentControl { Content = value };
    }
}

/// <summary>The backstage's tabs, listed down the left.</summary>
public class BackstageTabControl : TabControl
{
    public BackstageTabControl() => TabStripPlacement = Dock.Left;
}

/// <summary>One backstage page.</summary>
public class BackstageTabItem : TabItem
{
}

using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Studio.App;

/// <summary>
/// A combo box that can search: a face that shows the picked item and, when opened, a popup
/// with a search field, the matching items and a footer that counts them. What an item is
/// called, for the search and for the face, is decided by <see cref="TextOf"/>.
/// </summary>
/// <remarks>
/// The open view is a <see cref="Popup"/> pinned under the face (<c>PlacementMode.Bottom</c>),
/// at least as wide as the face and never narrower than 420. The list is virtualised and
/// stretches its rows to its own width.
/// </remarks>
public sealed class SearchPicker : UserControl
{
    private readonly Border _face;
    private readonly TextBlock _faceText;
    private readonly ProgressBar _spinner;
    private readonly Popup _popup;
    private readonly TextBox _find;
    private readonly TextBlock _findHint;
    private readonly ListBox _list;
    private readonly TextBlock _footer;
    private IList? _items;
    private object? _selected;
    private bool _loading;
    private string? _loadingText;

    public event EventHandler? Picked;

    /// <summary>
    /// What an item is called, for the search and for the face. The default is the item's
    /// <c>ToString()</c>.
    /// </summary>
    public Func<object, string> TextOf { get; set; } = o => o.ToString() ?? "";

    /// <summary>What the face says when nothing is picked.</summary>
    public string Placeholder { get; set; } = "Pick one";

    public string FindHint
    {
        set => _findHint.Text = value;
    }

    /// <summary>What the footer calls the items it counts.</summary>
    public string ItemsName { get; set; } = "items";

    public SearchPicker()
    {
        _faceText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _spinner = new ProgressBar
        {
            IsIndeterminate = true, Width = 46, Height = 4, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
        };

        var chevron = new TextBlock
        {
            Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
            Margin = new Thickness(8, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("TextMuted")
        };
        var inner = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        DockPanel.SetDock(_spinner, Dock.Right);
        inner.Children.Add(chevron);
        inner.Children.Add(_spinner);
        inner.Children.Add(_faceText);
        // Focusable, and with the keyboard focus cue switched off (FocusVisualStyle = null):
        // the face is focusable so Tab can move to it and the keyboard can open it.
        _face = new Border
        {
            Height = 28, Padding = new Thickness(7, 0, 6, 0), Background = Brushes.White,
            BorderBrush = Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
            Cursor = Cursors.Hand, Focusable = true, Child = inner, FocusVisualStyle = null
        };
        _face.MouseLeftButtonUp += (_, _) => Open();
        _face.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space or Key.Down or Key.F4) { Open(); e.Handled = true; } };
        _face.MouseEnter += (_, _) => { if (IsEnabled) _face.BorderBrush = Brush("Brand"); };
        _face.MouseLeave += (_, _) => _face.BorderBrush = Brush("Line");

        _find = new TextBox
        {
            Height = 30, Padding = new Thickness(26, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = Brush("Line")
        };
        System.Windows.Automation.AutomationProperties.SetName(_find, "Search");
        _findHint = new TextBlock { Text = "Type to search", Foreground = Brush("TextMuted"), IsHitTestVisible = false,
            Margin = new Thickness(27, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var glass = new TextBlock
        {
            Text = "\uE721", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
            IsHitTestVisible = false, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("TextMuted")
        };
        var findBar = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        findBar.Children.Add(_find);
        findBar.Children.Add(glass);
        findBar.Children.Add(_findHint);
        _find.TextChanged += (_, _) =>
        {
            _findHint.Visibility = _find.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Filter();
        };
        _find.PreviewKeyDown += Find_KeyDown;

        _list = new ListBox
        {
            MaxHeight = 380, MinHeight = 60, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        _list.ItemTemplate = MakeTemplate();
        _list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(_list, (DependencyObject)e.OriginalSource) is ListBoxItem row && row.DataContext is { } item) Pick(item);
        };
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _list.SelectedItem is { } item) { Pick(item); e.Handled = true; }
        };

        _footer = new TextBlock { Foreground = Brush("TextMuted"), Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

        var box = new DockPanel();
        DockPanel.SetDock(findBar, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        box.Children.Add(findBar);
        box.Children.Add(_footer);
        box.Children.Add(_list);
        // Pinned under the face. The 8 px off the right and bottom edges is the shadow's room.
        _popup = new Popup
        {
            PlacementTarget = _face, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            VerticalOffset = 2, Child = new Border
            {
                Background = Brushes.White, BorderBrush = Brush("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 8),
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.18 }, Child = box
            }
        };
        _popup.Opened += (_, _) => { _find.Focus(); Keyboard.Focus(_find); };
        _popup.Closed += (_, _) => _face.Focus();

        var grid = new Grid();
        grid.Children.Add(_face);
        grid.Children.Add(_popup);
        Content = grid;
        IsEnabledChanged += (_, _) => Refresh();
        Refresh();
    }

    public IList? Items
    {
        get => _items;
        set
        {
            // Null becomes an empty list so Count, Contains and the footer never see null; the
            // getter then returns that empty list, not null.
            _items = value ?? Array.Empty<object>();
            // A picked item that is not in the new list is dropped, so the face never shows
            // something that cannot be picked again.
            if (_selected is not null && !_items.Contains(_selected)) _selected = null;
            _list.ItemsSource = _items;
            // Filter runs again because the old filter stays on the old view; the new source gets
            // a fresh default view.
            Filter();
            Refresh();
        }
    }

    public object? SelectedItem
    {
        get => _selected;
        set
        {
            _selected = value;
            Refresh();
        }
    }

    /// <summary>
    /// Replaces the face's text with a progress line and the given words; pass null to show
    /// the picked item again.
    /// </summary>
    public void SetLoading(string? text)
    {
        _loading = text is not null;
        _loadingText = text;
        // The popup is closed because the items may be about to change under it.
        if (_loading) _popup.IsOpen = false;   // nothing to search in yet
        Refresh();
    }

    private void Refresh()
    {
        _spinner.Visibility = _loading ? Visibility.Visible : Visibility.Collapsed;
        var empty = _selected is null;
        _faceText.Text = _loading ? _loadingText : empty ? Placeholder : TextOf(_selected!);
        _faceText.Foreground = _loading || empty ? Brush("TextMuted") : Brush("TextStrong");
        _face.Background = IsEnabled && !_loading ? Brushes.White : Brush("LineLight");
        // The hand cursor appears only when Open would really open; with no items, while loading
        // or when disabled it shows the arrow.
        _face.Cursor = IsEnabled && !_loading && _items is { Count: > 0 } ? Cursors.Hand : Cursors.Arrow;
        ToolTip = empty || _loading ? null : TextOf(_selected!);
    }

    private void Open()
    {
        // Opening does nothing while disabled, while loading or with nothing to list, which
        // matches the cursor Refresh sets.
        if (!IsEnabled || _loading || _items is null || _items.Count == 0) return;
        // Each opening starts with an empty search. Filter is called again because setting Text to
        // an already empty value raises no TextChanged.
        _find.Text = "";
        Filter();
        _popup.MinWidth = Math.Max(ActualWidth, 420);   // never narrower than the thing it is pinned to
        _popup.Width = double.NaN;   // follow the content
        // Puts the list's highlight on the picked item so Up and Down start from it.
        _list.SelectedItem = _selected;
        if (_selected is not null) _list.ScrollIntoView(_selected);
        _popup.IsOpen = true;
    }

    private void Pick(object item)
    {
        _popup.IsOpen = false;
        // Picking the item that is already picked only closes the popup and raises no Picked.
        if (item == _selected) return;
        _selected = item;
        Refresh();
        Picked?.Invoke(this, EventArgs.Empty);
    }

    private void Filter()
    {
        if (_list.ItemsSource is null) return;
        // The default view is shared for a given source, so this filter also applies to anything
        // else bound to the same list.
        var view = CollectionViewSource.GetDefaultView(_list.ItemsSource);
        // Words are split on spaces and every one must appear, in any order and case, in the
        // item's text: "inv 24" matches "Invoice 2024".
        var words = _find.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        view.Filter = words.Length == 0
            ? null
            : o => words.All(w => TextOf(o).Contains(w, StringComparison.OrdinalIgnoreCase));
        // Counting walks the whole filtered view, so this step takes time in proportion to the
        // item count on each keystroke.
        var shown = view.Cast<object>().Count();
        _footer.Text = words.Length == 0
            ? $"{_items!.Count:N0} {ItemsName}"
            : shown == 0 ? $"Nothing matches “{_find.Text.Trim()}”." : $"{shown:N0} of {_items!.Count:N0} {ItemsName}";

        // While searching, the first match is selected when the selection is not a match.
        if (words.Length > 0 && shown > 0 && (_list.SelectedItem is null || !view.Contains(_list.SelectedItem)))
            _list.SelectedIndex = 0;
    }

    private void Find_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled on PreviewKeyDown so the arrows move the list's selection rather than the caret
        // in the search field.
        var view = CollectionViewSource.GetDefaultView(_list.ItemsSource);
        switch (e.Key)
        {
            case Key.Escape:
                _popup.IsOpen = false;
                e.Handled = true;
                break;
            // The index is clamped to the first and last rows; with no selection, Down goes to the
            // first row and Up also lands on the first.
            case Key.Down or Key.Up when view.Cast<object>().ToList() is { Count: > 0 } rows:
            {
                var current = _list.SelectedItem is null ? -1 : rows.IndexOf(_list.SelectedItem);
                current = e.Key == Key.Down ? Math.Min(rows.Count - 1, current + 1) : Math.Max(0, current - 1);
                _list.SelectedItem = rows[current];
                _list.ScrollIntoView(rows[current]);
                e.Handled = true;
                break;
            }
            // With no rows shown, the arrows are left unhandled and reach the text box as usual.
            case Key.Down or Key.Up:
                break;
            case Key.Enter:
            {
                // Enter picks the highlighted row or else the first row shown; with nothing shown
                // it still marks the key handled and only swallows it.
                var first = _list.SelectedItem ?? view.Cast<object>().FirstOrDefault();
                if (first is not null) Pick(first);
                e.Handled = true;
                break;
            }
        }
    }

    private DataTemplate MakeTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The binding has no path, so the converter receives the row's item itself and the row
        // text always agrees with TextOf.
        text.SetBinding(TextBlock.TextProperty, new Binding { Converter = new TextOfConverter(this) });
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(MarginProperty, new Thickness(2, 3, 2, 3));
        return new DataTemplate { VisualTree = text };
    }

    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>Turns a row's item into its text; null while the binding is not yet there.</summary>
    private sealed class TextOfConverter(SearchPicker owner) : IValueConverter
    {
        /// <summary>
        /// The value can be null for a moment while a recycled row is rebinding; this returns an
        /// empty string then.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value is null ? "" : owner.TextOf(value);

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

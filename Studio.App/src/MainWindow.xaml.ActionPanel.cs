/*
 * Builds the mass-actions popup for the documents list, plus a Ctrl+Shift keyboard route to the
 * same actions. DockPreviewKeyDown turns a key into an action label through DockKeys and runs it
 * with RunMass, or opens the panel. OpenActionPanel creates a Popup above a toolbar control, and
 * FillActionPanel draws its contents; picking a scope in the header calls PickScope and then
 * FillActionPanel again on the same popup, without animation. The panel reads window state shared
 * with the list (_project, _rows, _checked, _massScope). Most actions close the popup first and
 * queue their work on the dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Studio.App.Pages;
using Primitives = System.Windows.Controls.Primitives;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>Keyboard over the Documents ribbon: Ctrl+Shift plus a letter runs a few common jobs
    /// while the documents are in front.</summary>
    private void DockPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Equality, not a flag test, so Ctrl+Shift+Alt or Ctrl alone does not match; the shortcuts
        // also stay inactive while the documents are not in front.
        if (System.Windows.Input.Keyboard.Modifiers != (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)
            || !DocumentsInFront)
            return;
        // WPF reports Key.System when the system menu path handles a key, with the real key in
        // SystemKey, so the real key is taken from there.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Reverse lookup from key to label: the first pair whose value is this key gives the
        // label. When nothing matches, the default pair has a null label and the method returns.
        var action = DockKeys.FirstOrDefault(p => p.Value == key).Key;
        if (action is null) return;
        // Marked handled once a label is found, even if the label later finds no tool, so the key
        // goes no further.
        e.Handled = true;
        if (action == "Edit") RunMass(BatchUpdate_Click);
        else if (action == "More") OpenActionPanel(_launcherActions);
        else if (action == "Uncheck all") { if (_checked.Count > 0) UncheckAll_Click(this, new()); }
        else { var t = MassTools().OfType<(string Label, RoutedEventHandler Run, string Glyph, string Does)>()
                    .FirstOrDefault(t => t.Label == action); if (t.Run is not null) RunMass(t.Run); }
    }

    /// <summary>Every action the panel offers: Edit first, then the mass tools.</summary>
    private List<(string Label, RoutedEventHandler Run, string Glyph, string Does)> PanelTools()
    {
        // Edit is not one of the mass tools, so it is added here by hand ahead of them.
        var all = new List<(string Label, RoutedEventHandler Run, string Glyph, string Does)>
        {
            ("Edit", BatchUpdate_Click, "\uE70F", "Change a field on these documents."),
        };
        // OfType keeps only entries of exactly this tuple shape; any other entries from MassTools
        // are dropped.
        all.AddRange(MassTools().OfType<(string Label, RoutedEventHandler Run, string Glyph, string Does)>());
        return all;
    }

    /// <summary>How far the target sits below the top of the work area, in DIPs. Falls back to the
    /// window's height when the target is not on screen.</summary>
    private double RoomAbove(UIElement? target)
    {
        // PresentationSource is null when the target is not connected to a visible window.
        var became = target is null ? null : PresentationSource.FromVisual(target);
        var toDips = became?.CompositionTarget;
        // With no source, the DIP conversion is impossible, so the window's own height stands in.
        if (toDips is null) return ActualHeight;
        // PointToScreen returns device pixels, while WorkArea is in DIPs, so the point is
        // converted before subtracting. For example, at 150% scaling a top edge at 900 pixels
        // becomes 600 DIPs; with the work area starting at 0, this returns 600.
        var top = target!.PointToScreen(new Point(0, 0));
        return toDips.TransformFromDevice.Transform(top).Y - SystemParameters.WorkArea.Top;
    }

    /// <summary>The mass actions as ONE panel, anchored above the toolbar control.</summary>
    private void OpenActionPanel(FrameworkElement target)
    {
        // With no project or list loaded there is nothing to act on, so nothing opens.
        if (_project is null || _rows is null) return;      // NOTHING TO ACT ON.
        // Works as a toggle: calling it while the panel is open closes it instead of rebuilding
        // it.
        if (_actionPanel?.IsOpen == true) { _actionPanel.IsOpen = false; return; }

        // A fresh Popup on each open replaces the previous one. StaysOpen false closes it on a
        // click outside.
        _actionPanel = new Primitives.Popup
        {
            // Anchored to the button, above it.
            PlacementTarget = target,
            Placement = Primitives.PlacementMode.Top,
            VerticalOffset = -6,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = Primitives.PopupAnimation.None,
            Focusable = false,
        };

        // Filled before IsOpen is set, so the first frame already shows the content at its
        // animation start point.
        FillActionPanel(animate: true);
        _actionPanel.IsOpen = true;
    }

    /// <summary>Draws the actions for <see cref="_massScope"/>: a header with the scope pick, a box
    /// to find an action, every group as a header over rows of three cards, and a footer.</summary>
    private void FillActionPanel(bool animate = true)
    {
        if (_actionPanel is null || _rows is null) return;

        const double width = 640;

        var selected = _checked.Count;
        // The checked scope applies only when scope 0 is picked and something is checked. For
        // example, with scope 0 and 3 checked, the line reads "the 3 checked documents". With 0
        // checked, it falls back to all shown and the scope pick is not drawn.
        var byChecked = _massScope == 0 && selected > 0;
        var tools = PanelTools();
        // Each card, its lowercased label plus description, and its action; the find box filters
        // and runs from this list.
        var tiles = new List<(Button Card, string Search, Action Run)>();   // WHAT THE TYPED WORDS TEST AGAINST

        var root = new DockPanel { LastChildFill = true };

        // WHO these actions act on: only a choice when something is checked.
        if (selected > 0)
        {
            var scopePick = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            scopePick.Children.Add(PanelScopeOption($"Checked ({selected:N0})", byChecked, 0));
            scopePick.Children.Add(PanelScopeOption($"All shown ({_rows.Count:N0})", !byChecked, 1));
            var pickWell = new Border { Background = new SolidColorBrush(Color.FromArgb(0x38, 0, 0, 0)),
                                        CornerRadius = new CornerRadius(8), Padding = new Thickness(2),
                                        Child = scopePick, VerticalAlignment = VerticalAlignment.Center };
            // Docked right before the title is added, so the title, as the last child, fills what
            // is left.
            DockPanel.SetDock(pickWell, Dock.Right);
            root.Children.Add(pickWell);
        }

        var titleBar = new StackPanel();
        titleBar.Children.Add(new TextBlock
        {
            Text = "Mass actions", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        });
        var subLine = new TextBlock { FontSize = 12, Foreground = DockSubText, Margin = new Thickness(0, 2, 0, 0) };
        subLine.Inlines.Add(new Run("On "));
        subLine.Inlines.Add(new Run(byChecked ? $"the {selected:N0} checked documents" : $"all {_rows.Count:N0} documents shown")
            { Foreground = new SolidColorBrush(DockAmber), FontWeight = FontWeights.SemiBold });
        titleBar.Children.Add(subLine);
        root.Children.Add(titleBar);

        var header = new Border
        {
            Background = new LinearGradientBrush(DockTop, DockBottom, 20), CornerRadius = new CornerRadius(12, 12, 0, 0),
            Padding = new Thickness(18, 14, 14, 14),
            Child = root,
        };

        // Typed words hide the cards that don't match and keep the ones that do.
        var find = new TextBox
        {
            Height = 32, Padding = new Thickness(30, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 13, BorderBrush = Ui.Brush("Line"), Background = Brushes.White,
        };
        System.Windows.Automation.AutomationProperties.SetName(find, "Find an action");
        // The hint sits over the text box in the same grid cell. Since it is not hit-testable,
        // clicks reach the box.
        var hint = new TextBlock
        {
            Text = "Type to find an action, then Enter", Foreground = Ui.Muted,
            Margin = new Thickness(31, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
        };
        var searchRow = new Grid { Margin = new Thickness(16, 14, 16, 4) };   // BREATHES BELOW THE DARK HEADER.
        searchRow.Children.Add(find);
        // The icon lies inside the box's 30-DIP left padding, so typed text starts after it.
        searchRow.Children.Add(new TextBlock { Text = "\uE721", FontFamily = Ui.Res<FontFamily>("IconFont"),
                                                                Foreground = Ui.Brush("Brand"), Margin = new Thickness(10, 0, 0, 0),
                                                                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false });
        searchRow.Children.Add(hint);

        // Each group: a header over rows of three tool cards.
        var groups = new StackPanel { Margin = new Thickness(12, 4, 12, 10) };
        var groupHeads = new List<(TextBlock Head, Primitives.UniformGrid Grid)>();
        // Groups and their label order come from PanelGroups; cards appear in that order, not in
        // PanelTools order.
        foreach (var (name, labels) in PanelGroups)
        {
            var head = new TextBlock
            {
                Text = name.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Muted, Margin = new Thickness(6, 10, 0, 4),
            };
            var cardGrid = new Primitives.UniformGrid { Columns = 3 };
            foreach (var label in labels)
            {
                var tool = tools.FirstOrDefault(t => t.Label == label);
                // A label with no matching tool gives the default tuple with a null Run and gets
                // no card.
                if (tool.Run is null) continue;
                var run = tool.Run;
                // Closes the popup, then queues RunMass at Input priority, so the action runs
                // after the current handler returns.
                Action invoke = () => { _actionPanel.IsOpen = false; Dispatcher.BeginInvoke(new Action(() => { RunMass(run); }), System.Windows.Threading.DispatcherPriority.Input); };
                // Only the caption changes for Edit; its search text below still uses the label
                // "Edit".
                var tile = PanelTile(tool.Glyph, label == "Edit" ? "Edit fields" : label, tool.Does, KeysFor(label), invoke);
                // For example, "edit change a field on these documents." is matched by typing
                // "chan fie".
                tiles.Add((tile, (label + " " + tool.Does).ToLowerInvariant(), invoke));
                cardGrid.Children.Add(tile);
            }
            groups.Children.Add(head);
            groups.Children.Add(cardGrid);
            groupHeads.Add((head, cardGrid));
        }

        var noneMatch = new TextBlock { Text = "No action matches. Try another word.", Foreground = Ui.Muted,
                                        Margin = new Thickness(6, 14, 0, 10), Visibility = Visibility.Collapsed };
        groups.Children.Add(noneMatch);

        find.TextChanged += (_, _) =>
        {
            // Spaces split the words and empty pieces are dropped. An empty box gives no words,
            // and All over no words is true, so every card shows again.
            var words = find.Text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            hint.Visibility = find.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (card, text, _) in tiles)
                card.Visibility = words.All(text.Contains) ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (head, cards) in groupHeads)
            {
                // A group's header and grid are hidden together once none of its cards is visible.
                var any = cards.Children.OfType<UIElement>().Any(c => c.Visibility == Visibility.Visible);
                head.Visibility = cards.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            }
            noneMatch.Visibility = tiles.Any(t => t.Card.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        };
        find.PreviewKeyDown += (_, e) =>
        {
            // Enter runs the first visible card in group order. With none visible, the default
            // tuple's null run fails the pattern and the key passes on. Down moves focus to that
            // card instead.
            if (e.Key == System.Windows.Input.Key.Enter && tiles.FirstOrDefault(t => t.Card.Visibility == Visibility.Visible) is (_, _, var run) && run is not null)
            { run(); e.Handled = true; }       // THE FIRST ACTION LEFT ON SHOW.
            else if (e.Key == System.Windows.Input.Key.Down && tiles.FirstOrDefault(t => t.Card.Visibility == Visibility.Visible).Card is { } first)
            { first.Focus(); e.Handled = true; }   // THEN INTO THE LIST IT FILTERED.
        };
        // LastChildFill is false, so the last link keeps its own width instead of stretching.
        var footer = new DockPanel { LastChildFill = false };
        // Destructive, so it sits apart on the right.
        var removeLink = PanelFooterLink("\uE74D", "Remove checked…",
            "Take the checked documents out of the workspace.", selected > 0, true,
            () => { _actionPanel.IsOpen = false; Dispatcher.BeginInvoke(new Action(RemoveChecked), System.Windows.Threading.DispatcherPriority.Input); });
        DockPanel.SetDock(removeLink, Dock.Right);
        footer.Children.Add(removeLink);
        // Always enabled, unlike removing and unchecking, which need at least one checked
        // document; it runs at once rather than queued.
        footer.Children.Add(PanelFooterLink("\uE73A", "Check all shown",
            "Check every document in the list.", true, false,
            () => { _actionPanel.IsOpen = false; CheckAll_Click(this, new()); }));
        footer.Children.Add(PanelFooterLink("\uE739", "Uncheck all",
            "Clear every check (Ctrl+Shift+U).", selected > 0, false,
            () => { _actionPanel.IsOpen = false; UncheckAll_Click(this, new()); }));
        var footerWell = new Border
        {
            Background = Ui.Brush("Canvas"), BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0), CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(12, 8, 12, 8),
            Child = footer,
        };

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(searchRow);

        // Capped to the room above the button (250 = this panel's own chrome), never below 160: the
        // inside scrolls. Measured on every fill, so it follows the button.
        var height = Math.Max(160, RoomAbove(_actionPanel.PlacementTarget) - 250);
        stack.Children.Add(new ScrollViewer { Content = groups, MaxHeight = height,
                                              VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        stack.Children.Add(footerWell);

        // Arrow keys stay inside the tool list.
        System.Windows.Input.KeyboardNavigation.SetDirectionalNavigation(groups, System.Windows.Input.KeyboardNavigationMode.Contained);

        // When animating, the panel starts 10 DIPs low and fully transparent. A redraw without
        // animation appears at rest.
        var slide = new TranslateTransform(0, animate ? 10 : 0);
        var shell = new Border
        {
            Width = width, Background = Brushes.White, CornerRadius = new CornerRadius(12),
            BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1),
            Child = stack,
            Margin = new Thickness(14, 14, 14, 20),          // BREATHING ROOM FOR THE SHADOW
            RenderTransform = slide, Opacity = animate ? 0 : 1,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(10, 58, 62), BlurRadius = 24, ShadowDepth = 5, Direction = 270, Opacity = 0.28,
            },
        };
        // ESCAPE CLOSES THE PANEL.
        shell.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { _actionPanel.IsOpen = false; e.Handled = true; }
        };
        // Automation sees one named panel.
        System.Windows.Automation.AutomationProperties.SetName(shell, "Mass actions");
        // Replacing the child swaps the whole panel, which is how a scope change redraws inside
        // the popup that is already open.
        _actionPanel.Child = shell;

        if (animate)
        {
            // The slide takes 220 ms and the fade 160 ms, so the panel is opaque before it
            // settles.
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            shell.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
        // Focus is queued until after this method returns, when the new box is inside the open
        // popup. Both logical and keyboard focus are set.
        Dispatcher.BeginInvoke(new Action(() => { find.Focus(); System.Windows.Input.Keyboard.Focus(find); }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>One end of the Checked/All choice, a PILL that knows which it is.</summary>
    private Button PanelScopeOption(string text, bool picked, int index)
    {
        // The picked option gets a white face with brand-colored text; the other stays
        // transparent.
        var face = new Border
        {
            Background = picked ? Brushes.White : Brushes.Transparent,
            CornerRadius = new CornerRadius(6), Padding = new Thickness(11, 4, 11, 5),
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                                    Foreground = picked ? Ui.Brush("Brand") : DockSubText },
        };
        // Index 0 means the checked documents and 1 means all shown, matching the order the header
        // adds them. A click stores the pick and redraws without animation.
        var button = Ui.Plain(face, () => { PickScope(index); FillActionPanel(animate: false); },
            index == 0 ? "Work on the checked documents only." : "Work on every document shown, checked or not.");
        System.Windows.Automation.AutomationProperties.SetName(button, index == 0 ? "Act on the checked documents" : "Act on all documents shown");
        return button;
    }
}

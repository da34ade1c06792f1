/*
 * Builds the workspace part of the main window's Home screen. A top bar holds a New workspace
 * menu, Open file, Load volume and a Cards/List switch; below it sits either the list page or a
 * wrap of cards, one per workspace. Clicking a card stores its path in _homePicked and calls
 * ShowHome, and ShowHomeDetails fills the _homeSide pane for the picked item. Starring, removing,
 * picking and switching the view each change stored state (RecentProjects, AppSettings or
 * _homePicked) and then call ShowHome(_homeTab) again rather than changing the controls already
 * shown. Every details pane goes through WithLoadFileNote, which docks a load-file drop card
 * beneath it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Core;

namespace Studio.App;

public partial class MainWindow : Fluent.RibbonWindow
{
    // ===== Home =====

    private FrameworkElement HomeProjectsArea(List<ProjectListItem> projects)
    {
        // Outer layout: the bar is docked to the top, and the last child added (the list border or
        // the card scroller) fills the remaining space.
        var body = new DockPanel();

        var bar = new DockPanel { Margin = new Thickness(20, 16, 20, 10) };
        DockPanel.SetDock(bar, Dock.Top);

        // The list below switches between Recent, Starred and All; here it's
        // just the list or the cards. The choice is remembered.
        var viewSwitch = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The switch is added to the bar before the actions and docked right, so the actions,
        // added last, fill whatever width is left.
        DockPanel.SetDock(viewSwitch, Dock.Right);
        // Read once here, so the highlighted switch button and the branch below both follow the
        // same setting. The view is switched by SetHomeAsList, which saves the setting and calls
        // ShowHome.
        var asList = AppSettings.Current.HomeAsList;
        viewSwitch.Children.Add(ViewSwitch("\uF0E2", "Cards", !asList, () => SetHomeAsList(false)));
        viewSwitch.Children.Add(ViewSwitch("\uE8FD", "List", asList, () => SetHomeAsList(true)));
        bar.Children.Add(viewSwitch);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The button's own action does nothing. Its Click handler below opens a drop-down menu
        // under it instead.
        var newProject = Ui.Primary("New workspace  ▾", () => { }, "Start a blank workspace, one from a load file, or one from a template.");
        // The accessible name leaves out the trailing arrow glyph shown in the visible label.
        AutomationProperties.SetName(newProject, "New workspace");
        newProject.Click += (_, _) =>
        {
            // The menu is created fresh on every click. The first, third and fourth entries all
            // call NewWorkspace with a null second argument and differ only in its two flags;
            // NewLike uses the fourth entry's flags and passes a workspace's path instead.
            var menu = new ContextMenu();
            menu.Items.Add(Ui.MenuItem("Blank workspace", () => NewWorkspace(false, null, false), "Name it, with its client and matter, and pick where it's kept."));
            menu.Items.Add(Ui.MenuItem("From a load file", () => StartImport(null, null), "Bring in a load file to check, change and export. Save it when you're ready."));
            menu.Items.Add(Ui.MenuItem("From a template", () => NewWorkspace(true, null, false), "A workspace that starts with a template's tags, coding layouts, saved searches and column sets."));
            menu.Items.Add(Ui.MenuItem("Like another workspace", () => NewWorkspace(false, null, true), "Copies another workspace's fields, coding layouts, saved searches and views. No documents or sets come along."));
            menu.Items.Add(new Separator());
            menu.Items.Add(Ui.MenuItem("Manage templates", () => ShowHome("Templates"), "See, change and remove the templates new workspaces can start from."));
            // Placing the menu against the button with Bottom placement drops it directly below
            // the button rather than at the mouse pointer.
            menu.PlacementTarget = newProject;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        actions.Children.Add(newProject);
        // A new RoutedEventArgs is made so the existing Open_Click handler can be reused outside
        // of a real click.
        var open = Ui.Secondary("Open file", () => Open_Click(this, new RoutedEventArgs()),
            "Open a workspace file (.begwb) from anywhere on this computer or the network.");
        open.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(open);

        // A volume folder is found in one go: its load file and its image
        // folder.
        var volume = Ui.Secondary("Load volume", ChooseVolume,
            "Pick a production volume folder: its data and image files are found for you.");
        volume.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(volume);
        bar.Children.Add(actions);
        body.Children.Add(bar);

        // In list mode the cards are skipped and the list page is returned under a one-pixel top
        // rule; the empty-state text below applies only to cards.
        if (asList)
        {
            body.Children.Add(new Border
            {
                BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
                Child = HomeProjectsPage(projects),
            });
            return body;
        }

        var grid = new WrapPanel { Margin = new Thickness(14, 0, 14, 16) };
        foreach (var item in projects) grid.Children.Add(ProjectCard(item));

        // Checked after the loop, so with no projects the wrap holds only this message. The
        // wording follows _homeTab: "Recent", "Starred", or any other tab.
        if (projects.Count == 0)
            grid.Children.Add(new TextBlock
            {
                Text = _homeTab == "Recent" ? "Workspaces you open show up here. Use New workspace, Open file or Load volume to get started."
                    : _homeTab == "Starred" ? "Click the star on a workspace to keep it here."
                    : "No workspaces here yet. Use New workspace to start one, or open a load file.",
                Foreground = Ui.Muted, Margin = new Thickness(6, 10, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 520,
            });

        body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = grid });
        return body;
    }

    // A small Cards/List switch.
    private static Button ViewSwitch(string glyph, string name, bool on, System.Action click)
    {
        // The active switch is drawn in brand colours on a soft brand background; the inactive one
        // is muted on a transparent background.
        var button = new Button
        {
            Style = Ui.Res<Style>("IconButton"), Width = 32, Height = 28, Margin = new Thickness(2, 0, 0, 0),
            Content = new TextBlock { Text = glyph, FontFamily = Ui.Res<System.Windows.Media.FontFamily>("IconFont"), FontSize = 14,
                Foreground = on ? Ui.Brush("Brand") : Ui.Muted },
            Background = on ? Ui.Brush("BrandSoft") : System.Windows.Media.Brushes.Transparent,
            ToolTip = "Show the workspaces as " + name.ToLower(System.Globalization.CultureInfo.CurrentCulture),
        };
        // Without a name, a screen reader would have only the icon glyph to announce.
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    private void SetHomeAsList(bool list)
    {
        // The setting is saved before ShowHome is called, so the choice persists and the next
        // HomeProjectsArea call reads the new value.
        AppSettings.Current.HomeAsList = list;
        AppSettings.Current.Save();
        ShowHome(_homeTab);
    }

    private FrameworkElement ProjectCard(ProjectListItem p)
    {
        // The comparison ignores case, so a stored path that differs only in letter case still
        // marks this card as picked.
        var picked = string.Equals(p.Path, _homePicked, StringComparison.OrdinalIgnoreCase);
        var facts = Facts(p);
        // A picked card gets the soft brand background and a 2-pixel brand border; the others get
        // white and a 1-pixel line border.
        var card = new Border
        {
            Width = 250, Height = 128, Margin = new Thickness(6), Padding = new Thickness(14, 10, 8, 10),
            Background = picked ? Ui.Brush("BrandSoft") : Brushes.White,
            BorderBrush = picked ? Ui.Brush("Brand") : Ui.Brush("Line"), BorderThickness = new Thickness(picked ? 2 : 1),
            CornerRadius = new CornerRadius(4), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = p.Path,
        };

        var stack = new DockPanel();

        // No project icon: a small case glyph stands in for a space.
        var titleRow = new DockPanel();
        DockPanel.SetDock(titleRow, Dock.Top);
        // The star is docked right before the glyph and name are added, so the name, added last,
        // takes the width left over and trims with an ellipsis.
        var star = StarButton(p);
        DockPanel.SetDock(star, Dock.Right);
        titleRow.Children.Add(star);
        titleRow.Children.Add(new TextBlock
        {
            Text = "\uE821", FontFamily = Ui.Res<System.Windows.Media.FontFamily>("IconFont"), FontSize = 15,
            Foreground = Ui.Brush("Brand"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 9, 0),
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = p.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(titleRow);

        // The file's own details. The workspace's client and matter show in
        // the details pane, so the card doesn't carry them.
        var info = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        info.Children.Add(new TextBlock
        {
            Text = p.KindText, Foreground = Ui.Brush("TextStrong"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The document count is blanked when unknown, and empty parts are dropped before joining.
        // For example, 12345 documents with size text s gives "12,345 documents  ·  s" in an en-US
        // culture, and just s if the count is null. A missing file shows "Can't be found" in the
        // danger colour instead.
        info.Children.Add(new TextBlock
        {
            Text = p.Exists ? string.Join("  ·  ", new[] { facts.Documents is { } n ? $"{n:N0} documents" : "", SizeText(facts.Size) }
                .Where(s => s.Length > 0)) : "Can't be found",
            Foreground = p.Exists ? Ui.Muted : Ui.Brush("Danger"), Margin = new Thickness(0, 3, 0, 0),
        });
        // When there is no last-opened text, the line is left empty rather than showing "Opened"
        // on its own.
        info.Children.Add(new TextBlock
        {
            Text = p.LastOpenedText.Length > 0 ? "Opened " + p.LastOpenedText : "", Foreground = Ui.Muted,
            Margin = new Thickness(0, 3, 0, 0), FontSize = 11.5,
        });
        stack.Children.Add(info);
        card.Child = stack;

        // Hover only recolours cards that aren't picked, so leaving a picked card never resets its
        // picked background to white.
        card.MouseEnter += (_, _) =>
        {
            if (!picked) card.Background = Ui.Brush("PaneHover");
        };
        card.MouseLeave += (_, _) =>
        {
            if (!picked) card.Background = Brushes.White;
        };
        // Every press picks the card and calls ShowHome; a press with ClickCount of 2 or more also
        // opens the workspace.
        card.MouseLeftButtonDown += (_, e) =>
        {
            PickHomeProject(p);
            if (e.ClickCount >= 2) OpenFromHome(p);
        };

        // The card is wrapped by Ui.Plain with opening as its action and the path as its third
        // argument. The wrapper, not the card, is returned and given the accessible name.
        var button = Ui.Plain(card, () => OpenFromHome(p), p.Path);
        AutomationProperties.SetName(button, "Workspace " + p.Name);
        return button;
    }

    // A small star button on a workspace's card: filled means pinned. Pinned
    // ones sort to the top of every list and show in the Starred tab.
    private Button StarButton(ProjectListItem p)
    {
        // The icon, colour, tooltip and accessible name all come from p.Pinned as it was when the
        // button was built.
        var button = new Button
        {
            Style = Ui.Res<Style>("IconButton"), Width = 28, Height = 26,
            Content = new TextBlock
            {
                Text = p.Pinned ? "\uE735" : "\uE734", FontFamily = Ui.Res<System.Windows.Media.FontFamily>("IconFont"),
                FontSize = 14, Foreground = p.Pinned ? Ui.Brush("Brand") : Ui.Muted,
            },
            ToolTip = p.Pinned ? "Unstar" : "Star: keep it in Starred and at the top",
        };
        AutomationProperties.SetName(button, (p.Pinned ? "Unstar " : "Star ") + p.Name);
        button.Click += (_, e) =>
        {
            // Marking the click handled stops it bubbling up to the card's wrapper, so starring a
            // card doesn't also run the wrapper's open action.
            e.Handled = true;
            // The pin state is flipped from the item's current value, and ShowHome is then called
            // so the star and the sort order are shown again.
            RecentProjects.SetPinned(p.Path, !p.Pinned);
            ShowHome(_homeTab);
        };
        return button;
    }

    // Picking a workspace on Home just selects it and shows its details; opening
    // is a double-click or the Open button.
    private void PickHomeProject(ProjectListItem p)
    {
        // Only the path is kept. ProjectCard compares it when drawing each card, so the selection
        // holds across ShowHome calls.
        _homePicked = p.Path;
        ShowHome(_homeTab);
    }

    private void ShowHomeDetails(ProjectListItem p)
    {
        // If the side pane hasn't been created, nothing is built.
        if (_homeSide is null) return;

        var stack = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };
        stack.Children.Add(new TextBlock
        {
            Text = "Details", FontWeight = FontWeights.SemiBold, Foreground = Ui.Muted, Margin = new Thickness(0, 0, 0, 10),
        });

        // With no workspace picked, the pane shows a hint instead. Tabs not listed in this pattern
        // get the click or double-click hint.
        if (p is null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = _homeTab is "Templates" or Set or "More"
                    ? "Use Back to workspaces to see your workspaces again."
                    : "Click a workspace to see its details here. Double-click opens it.",
                Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap,
            });
            _homeSide.Content = WithLoadFileNote(stack);
            return;
        }

        var facts = Facts(p);
        // The name, with its star at the far end.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var starButton = StarButton(p);
        DockPanel.SetDock(starButton, Dock.Right);
        header.Children.Add(starButton);
        header.Children.Add(new TextBlock
        {
            Text = p.Name, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(header);
        // When there is no kind text, the header takes the 12-pixel bottom gap itself, so the
        // spacing before the buttons stays the same either way.
        if (p.KindText.Length > 0)
            stack.Children.Add(new TextBlock { Text = p.KindText, Foreground = Ui.Muted, Margin = new Thickness(0, 0, 0, 12) });
        else header.Margin = new Thickness(0, 0, 0, 12);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var openButton = Ui.Primary("Open", () => OpenFromHome(p), "Open this workspace.");
        AutomationProperties.SetName(openButton, "Open " + p.Name);
        actions.Children.Add(openButton);
        var edit = Ui.Secondary("Edit", () => EditFromHome(p), "Change the name, client and matter.");
        edit.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetName(edit, "Edit " + p.Name);
        actions.Children.Add(edit);
        stack.Children.Add(actions);

        // Each row is built by FManager.Prop, which shows an em dash for an empty value.
        stack.Children.Add(FManager.Prop("Client", p.Client));
        stack.Children.Add(FManager.Prop("Matter", p.Matter));
        stack.Children.Add(FManager.Prop("Status", p.Exists ? "Ready" : "Can't be found"));
        // The count is formatted with N0 in the current culture; an unknown count becomes "" and
        // so shows as an em dash.
        stack.Children.Add(FManager.Prop(Docs, facts.Documents is { } n ? n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : ""));
        stack.Children.Add(FManager.Prop("Size", SizeText(facts.Size)));
        stack.Children.Add(FManager.Prop("Last opened", p.LastOpenedText));
        stack.Children.Add(FManager.Prop("Created by", facts.CreatedBy));
        // For example, a creation date in March shows as "March 5, 2024" in an en-US culture; a
        // missing date shows as an em dash.
        stack.Children.Add(FManager.Prop("Created on", facts.CreatedOn is { } d ? d.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture) : ""));
        // The location name is looked up from the workspace's path; when no location contains it,
        // a fixed phrase is shown instead.
        stack.Children.Add(FManager.Prop("Storage location", Studio.Core.Workspaces.StorageLocations.Containing(p.Path)?.Name ?? "Not in a storage location"));
        stack.Children.Add(FManager.Prop("Folder", Path.GetDirectoryName(p.Path) ?? ""));

        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Show in folder and New workspace like this one need the file on disk, so they are only
        // offered when it exists. Remove is always offered.
        if (p.Exists)
        {
            var reveal = Ui.Link("Show in folder", () => Reveal(p.Path), "Open the folder that holds this workspace.");
            reveal.HorizontalAlignment = HorizontalAlignment.Left;
            footer.Children.Add(reveal);
            var like = Ui.Link("New workspace like this one", () => NewLike(p),
                "A new workspace with this one's fields, coding layouts, saved searches and views. No documents or sets come along.");
            like.HorizontalAlignment = HorizontalAlignment.Left;
            like.Margin = new Thickness(0, 6, 0, 0);
            footer.Children.Add(like);
        }
        var remove = Ui.Link("Remove from this list", () =>
            {
                // The selection is cleared along with the entry, so ShowHome doesn't try to keep a
                // removed workspace picked.
                RecentProjects.Remove(p.Path);
                _homePicked = null;
                ShowHome(_homeTab);
            },
            "Take it off the list. Its files stay where they are.");
        remove.HorizontalAlignment = HorizontalAlignment.Left;
        remove.Margin = new Thickness(0, 6, 0, 0);
        footer.Children.Add(remove);
        stack.Children.Add(footer);

        // Only the details are put in a scroller; WithLoadFileNote docks the drop card outside it,
        // so the card stays in view while the details scroll.
        _homeSide.Content = WithLoadFileNote(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
    }

    // Opening a load file doesn't make a workspace, so the details pane
    // carries a note that says so, with a place to drop or open one.
    private FrameworkElement WithLoadFileNote(FrameworkElement details)
    {
        var dock = new DockPanel();

        // The card is docked to the bottom before the details are added, so the details, added
        // last, fill the space above it.
        var card = new Border
        {
            Margin = new Thickness(14, 0, 14, 14), Background = Ui.Brush("Surface"), CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Dashes are 5 units drawn and 3 units skipped. The 0.7 opacity is raised to 1 while
        // something is dragged over the card.
        var frame = new System.Windows.Shapes.Rectangle
        {
            Stroke = Ui.Brush("Brand"), StrokeThickness = 1.2,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 5, 3 }, RadiusX = 6, RadiusY = 6, Opacity = 0.7,
        };

        var inner = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        inner.Children.Add(new TextBlock
        {
            Text = "\uE898", FontFamily = Ui.Res<System.Windows.Media.FontFamily>("IconFont"), FontSize = 22,
            Foreground = Ui.Brush("Brand"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8),
        });
        inner.Children.Add(new TextBlock
        {
            Text = "No workspace needed", FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
        });
        inner.Children.Add(new TextBlock
        {
            Text = "Open a load file to preview it, fix it, change it and export it. Save it as a workspace later if you want to keep it.",
            Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
        });
        var dropHint = new TextBlock
        {
            Text = "Drag and drop a load file here", Foreground = Ui.Brush("Brand"),
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
        };
        inner.Children.Add(dropHint);
        var open = Ui.Secondary("Open a load file", () => StartImport(null, null),
            "Pick a load file (DAT, CSV, TXT, Excel or XML) to look at. No workspace is made until you save one.");
        open.HorizontalAlignment = HorizontalAlignment.Center;
        inner.Children.Add(open);

        // The dashed frame sits behind the text in the same grid cell.
        var wrapped = new Grid();
        wrapped.Children.Add(frame);
        wrapped.Children.Add(inner);
        card.Child = wrapped;
        AutomationProperties.SetName(card, "Drop a load file here");
        card.MouseLeftButtonUp += (_, e) =>
        {
            // A click anywhere on the card starts an import, except on the Open a load file
            // button, which starts one itself. Skipping it avoids calling StartImport twice.
            if (e.OriginalSource is not DependencyObject d || !IsOver<Button>(d)) StartImport(null, null);
        };
        // The final true registers these handlers for handled events too, so they still run if a
        // child has already marked the drag event handled.
        card.AddHandler(DragEnterEvent, new DragEventHandler((_, _) =>
        {
            card.Background = Ui.Brush("PaneHover");
            frame.Opacity = 1;
        }), true);
        card.AddHandler(DragLeaveEvent, new DragEventHandler((_, _) =>
        {
            card.Background = Ui.Brush("Surface");
            frame.Opacity = 0.7;
        }), true);
        // On a drop, this handler only restores the card's resting look, the same as when a drag
        // leaves.
        card.AddHandler(DropEvent, new DragEventHandler((_, _) =>
        {
            card.Background = Ui.Brush("Surface");
            frame.Opacity = 0.7;
        }), true);
        DockPanel.SetDock(card, Dock.Bottom);
        dock.Children.Add(card);

        dock.Children.Add(details);
        return dock;
    }

    private void OpenFromHome(ProjectListItem item)
    {
        // A workspace whose file is missing is never opened. A message is shown instead, which
        // names the path and points to Remove from this list or Open file.
        if (!item.Exists)
        {
            IdDialog.Show(this, IdDialogKind.Information, "That workspace can't be found",
                "It may have been moved, renamed or deleted. Pick Remove from this list to take it off, or Open file to find it.",
                "OK", null, null, item.Path);
            return;
        }
        OpenProject(item.Path);
    }

    /// <summary>Edit on a card: the details dialog, where the name, client and matter are changed.</summary>
    private void EditFromHome(ProjectListItem item) => ShowProjectDetails(item);

    /// <summary>A new workspace with this one's setup (fields, layouts, searches, views); no documents or sets.</summary>
    private void NewLike(ProjectListItem item) => NewWorkspace(false, item.Path, true);

    /// <summary>Opens the folder holding the file, with the file picked.</summary>
    private static void Reveal(string path)
    {
        // Nothing happens when the file is missing. A Win32Exception from starting Explorer is
        // caught and ignored.
        if (!File.Exists(path)) return;
        // The path is quoted so that paths with spaces reach Explorer as one argument after
        // /select,.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>Whether the element is, or sits inside, a <typeparamref name="T"/>.</summary>
    private static bool IsOver<T>(DependencyObject element) where T : DependencyObject
    {
        // Walks up from the element. Visual and Visual3D nodes use the visual parent, and anything
        // else, such as a text run inside a TextBlock, uses the logical parent, since
        // VisualTreeHelper.GetParent throws for non-visuals. The walk stops at the first T or when
        // the parent is null.
        for (var at = element; at is not null; at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at is T) return true;
        return false;
    }

    /// <summary>The details pane's rows: a muted label over its value.</summary>
    private static class FManager
    {
        /// <summary>
        /// The value is read for its Length, so it must not be null. An empty value is shown as an
        /// em dash, but the accessible name uses the raw value, so it reads "Client: " then
        /// nothing.
        /// </summary>
        public static FrameworkElement Prop(string label, string value)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock { Text = label, Foreground = Ui.Muted, FontSize = 11.5 });
            row.Children.Add(new TextBlock { Text = value.Length > 0 ? value : "—", Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap });
            AutomationProperties.SetName(row, label + ": " + value);
            return row;
        }
    }
}

/*
 * Decides what a drop of files or folders onto the window would do, builds the ribbon's page
 * buttons and the order its groups shrink in, and shows or hides the left browse pane and the
 * right properties pane. PlanDrop only reads the paths and the current workspace, returning a
 * DropPlan for the caller to act on. SetUpFrame wires the pane events, adds every page group and
 * then calls MakeRibbonFit, which must see all groups. Both panes keep their on/off state in
 * AppSettings.Current, writing the setting before laying out and saving it unless told not to.
 * Pane buttons made by MakePaneButton are registered so SetExplorerPane can restyle them together.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Fluent;
using Studio.App.Pages;
using Studio.Core.Storage;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = Fluent.Button;
using Control = System.Windows.Controls.Control;
using DependencyObject = System.Windows.DependencyObject;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>
    /// What dropping these paths would do.
    /// </summary>
    private DropPlan PlanDrop(IReadOnlyList<string> paths)
    {
        // Checked first, so while busy every drop is refused, even a workspace.
        if (IsBusy)
            return new(DropKind.None, "Please wait", "Something is still running. Drop the files again when it has finished.");

        // File.Exists is false for directories, so a folder never counts as a workspace here, and
        // workspaces are tested before folders.
        var workspaces = paths.Where(p => File.Exists(p) && Project.IsWorkspaceFile(p)).ToList();
        if (workspaces.Count > 0)
        {
            // Any second path alongside a workspace refuses the whole drop, whatever that path is.
            if (paths.Count > 1)
                return new(DropKind.None, "Drop a workspace on its own", "A workspace can't be dropped together with other files.");
            return new(DropKind.Project, "Open this workspace", Path.GetFileName(workspaces[0]), workspaces[0]);
        }

        // Only reached when no path is a workspace file.
        var folders = paths.Where(Directory.Exists).ToList();
        if (folders.Count > 0)
        {
            if (paths.Count > 1)
                return new(DropKind.None, "Drop one folder at a time",
                    "Drop a load file (DAT, CSV, TXT, Excel or XML), an image file (OPT, LFP or DII), a production volume folder or a workspace.");

            // Whichever of the data and image files was found is used; either may be null.
            var (data, image) = ImportWindow.FindVolumeFiles(folders[0]);

            // A folder with no load file in it is not refused: what it holds is brought
            // in as it is, and the user checks how before anything is added.
            if (data is null && image is null)
                return new(DropKind.Folder, IntoText(),
                    Path.GetFileName(folders[0].TrimEnd('\\')) + " has no load file, so its images, text or natives are brought in as they are.\nYou'll check how before anything is added.",
                    null, folders[0]);

            // At least one of data and image is non-null here, so Describe names one or both
            // files.
            return new(DropKind.Import, IntoText(), Describe(data, image), null, data, image);
        }

        // A path is placed by its extension alone; the file is not checked to exist here.
        var files = paths.Where(p => DataExtensions.Any(x => HasExtension(p, x))).ToList();
        var overlays = paths.Where(p => ImageExtensions.Any(x => HasExtension(p, x))).ToList();

        // Every path that matches a list adds at least one to the sum, so a sum below the path
        // count means at least one path matched neither. For a.dat and b.pdf: files 1, overlays 0,
        // 1 < 2, refused with the plural title.
        if (files.Count + overlays.Count < paths.Count)
            return new(DropKind.None,
                paths.Count == 1 ? "This file can't be brought in" : "Some of these files can't be brought in",
                "Drop a load file (DAT, CSV, TXT, Excel or XML), an image file (OPT, LFP or DII), a production volume folder or a workspace.");

        // Two DAT files give files 2 and are refused; one DAT and one OPT give 1 and 1 and go on
        // to import both together.
        if (files.Count > 1 || overlays.Count > 1)
            return new(DropKind.None, "Drop one load file at a time", "One data file, one image file, or one of each.");

        // FirstOrDefault gives null for an empty list, so a single image drop passes a null data
        // file.
        return new(DropKind.Import, IntoText(), Describe(files.FirstOrDefault(), overlays.FirstOrDefault()), null, files.FirstOrDefault(), overlays.FirstOrDefault());
    }

    /// <summary>
    /// Names the open workspace when there is one; otherwise the import starts a new workspace.
    /// </summary>
    private string IntoText() => _project is null ? "Bring into a new workspace" : $"Bring into “{_project.Name}”";

    /// <summary>
    /// With only one path non-null, just that file name is shown. Path.GetFileName returns null for
    /// null, and concatenating null adds nothing, so two nulls leave only the second line.
    /// </summary>
    private static string Describe(string? data, string? image) =>
        (data is not null && image is not null ? $"{Path.GetFileName(data)} and {Path.GetFileName(image)}"
            : data is not null ? Path.GetFileName(data) : Path.GetFileName(image))
        + "\nYou'll check the columns and options before anything is added.";

    /// <summary>
    /// Path.GetExtension returns the last extension with its dot, for example ".dat" for "a.b.dat",
    /// and the comparison ignores case so "X.DAT" matches too.
    /// </summary>
    private static bool HasExtension(string path, string extension) =>
        string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds the pages' buttons as one ribbon group, with their tiles and tooltips.
    /// </summary>
    /// <remarks>
    /// Pages that are not there are skipped, and a group left with none is not added.
    /// </remarks>
    private void AddPageGroup(RibbonTabItem tab, string header, params (string Key, string Icon)[] pages)
    {
        // Each group is built fully before being placed, so an empty one never reaches the tab.
        var group = new RibbonGroupBox { Header = header };
        // Only the first button actually added gets true; a skipped page does not use up the flag.
        var first = true;
        foreach (var (key, icon) in pages)
        {
            // A key with no page is skipped silently.
            if (PageByKey(key) is not { } page)
                continue;
            // The tooltip falls back to the title when the page has no tip text.
            var button = RibbonButton(page.Title, icon, page.Tip.Length > 0 ? page.Tip : page.Title, (_, _) => ShowPage(key, false), first);
            // Gives screen readers the page title as the button's name.
            AutomationProperties.SetName(button, page.Title);
            group.Items.Add(button);
            first = false;
        }
        // Inserted at index 0, so a group added later sits left of earlier ones: on the images tab
        // "Settings" ends up before "Runs".
        if (group.Items.Count > 0)
            tab.Groups.Insert(0, group);
    }

    private void SetUpFrame()
    {
        // The tab area is set up before any pane or ribbon wiring below.
        SetUpTabArea();

        BuildExplorerSwitch();
        // Hooked after BuildExplorerSwitch has built the view switch.
        ExplorerTree.SelectedItemChanged += ExplorerTree_SelectedItemChanged;

        // Click a document to show its properties in the right pane, without opening it.
        DocGrid.SelectionChanged += (_, _) =>
        {
            // Only acts on the documents tab and while the right pane is visible; otherwise
            // selection changes do nothing here.
            if (ActiveTab == DocumentsTab && PropertiesPane.Visibility == Visibility.Visible)
                ShowDocumentProperties();
        };

        // Double-click an item to open it, but only one that is already selected.
        ExplorerTree.MouseDoubleClick += (_, e) =>
        {
            // FindUp starts at the clicked element, so double-clicking the text inside an item
            // still finds it. An unselected item is ignored, and Handled stops the double-click
            // going further once an item is opened.
            if (FindUp<TreeViewItem>(e.OriginalSource as DependencyObject) is { IsSelected: true } item)
            {
                ExplorerOpen(item);
                e.Handled = true;
            }
        };

        // Right-click focuses the item under the cursor and gives it its menu,
        // even while something else is selected.
        ExplorerTree.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Preview runs before the tree handles the press. The menu is rebuilt on every
            // right-click, so it always matches the item under the cursor.
            if (FindUp<TreeViewItem>(e.OriginalSource as DependencyObject) is { } item)
            {
                item.Focus();
                item.ContextMenu = ExplorerMenu(item);
            }
        };

        ((FrameworkElement)BrowserToggle).ToolTip = new ScreenTip { Title = "Browse documents", Text = "The pane on the left of the documents page: folders, tags and saved searches. Click one to show its documents." };

        // The toggle is only made when BrowserToggle sits in a ribbon group; otherwise
        // _propertiesToggle stays null, which SetPropertiesPane allows for.
        if (BrowserToggle.Parent is RibbonGroupBox pane)
        {
            var properties = new ToggleButton
            {
                Header = "Properties",
                SizeDefinition = new RibbonControlSizeDefinition("Large"),
                IsChecked = AppSettings.Current.ShowProperties,
            };
            // The icon is a glyph; FirstGlyph can later read it back as the group icon.
            properties.LargeIcon = Glyph("\uE90F", true);
            ((FrameworkElement)properties).ToolTip = new ScreenTip { Title = "Properties", Text = "The pane on the right: the selected document's tags, or what the open tab is about." };
            properties.Checked += (_, _) => SetPropertiesPane(true);
            properties.Unchecked += (_, _) => SetPropertiesPane(false);
            // Placed straight after the browse toggle in the same group.
            pane.Items.Insert(pane.Items.IndexOf(BrowserToggle) + 1, properties);
            _propertiesToggle = properties;
        }

        AddPageGroup(ImagesTab, "Runs",
            ("ImagingSets", "\uE91B"),
            ("OcrSets", "\uE8D2"));
        AddPageGroup(ImagesTab, "Settings",
            ("ImagingProfiles", "\uE713"),
            ("OcrProfiles", "\uE713"),
            ("Placeholders", "\uE7C3"));

        AddPageGroup(ProduceTab, "Privilege",
            (PrivilegeLogKey, "\uE72E"),
            (ClawbacksKey, "\uE7A7"));
        AddPageGroup(ProduceTab, "Productions",
            ("ProductionSets", "\uE749"),
            ("TermReports", "\uE9D9"),
            ("HighlightSets", "\uE7E6"));
        AddPageGroup(ProduceTab, "Binders",
            (SetKinds.TrialBinder.Page, SetKinds.TrialBinder.Glyph));

        AddPageGroup(ProcessTab, Proc,
            ("ProcessingSets", "\uE9F5"),
            ("DataSources", "\uE8B7"),
            ("Passwords", "\uE8D7"),
            ("ProcessingProfiles", "\uE713"));
        AddPageGroup(ProcessTab, "Workspace",
            ("Files", "\uE8B7"),
            ("Reports", "\uE9D9"));

        // Skipped when no tab has the header "Review".
        if (Ribbon.Tabs.OfType<RibbonTabItem>().FirstOrDefault(t => Equals(t.Header, "Review")) is { } reviewTab)
            AddPageGroup(reviewTab, "Review",
                ("BatchSets", "\uE8FD"),
                ("ReviewerStats", "\uE9D9"),
                ("ChangeHistory", "\uE81C"));
        // This finds the same Review tab; since AddPageGroup inserts at index 0, "Depositions"
        // lands before the "Review" group.
        if (Ribbon.Tabs.OfType<RibbonTabItem>().FirstOrDefault(t => Equals(t.Header, "Review")) is { } answersTab)
            AddPageGroup(answersTab, "Depositions",
                (TranscriptsKey, "\uE8BD"));

        AddPageGroup(ToolsTab, "Workspace setup",
            (SettingsKey, "\uE713"),
            ("Fields", "\uE8EC"),
            ("Layouts", "\uE70F"),
            ("Views", "\uE8FD"),
            ("FieldGroups", "\uE8EC"),
            ("ProjectDetails", "\uE946"));

        // Run last, after every group is in place, so each one is named and listed in the shrink
        // order.
        MakeRibbonFit();
    }

    /// <summary>
    /// Sets what a narrowing ribbon gives up first, and names the groups that do not
    /// have a name yet.
    /// </summary>
    /// <remarks>
    /// Only for tabs that set no order of their own. Every group but the first is listed
    /// three times, once for each step it can shrink by, and a group with no icon gets
    /// the glyph of its first button.
    /// </remarks>
    private void MakeRibbonFit()
    {
        // Each tab's ReduceOrder is replaced here unless the tab already sets one.
        foreach (RibbonTabItem tab in Ribbon.Tabs)
        {
            // A tab that sets its own order keeps it, and its groups are neither named nor given
            // icons here.
            if (!string.IsNullOrEmpty(tab.ReduceOrder))
                continue;
            var groups = tab.Groups.OfType<RibbonGroupBox>().ToList();
            for (var i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                // ReduceOrder names groups, so each needs a name; for example group 1 on a
                // "Review" tab becomes "Fit1Review", and spaces are removed so the name stays one
                // word.
                if (string.IsNullOrEmpty(((FrameworkElement)group).Name))
                    ((FrameworkElement)group).Name = $"Fit{i}{tab.Header}".Replace(" ", "");
                // A group that already has an icon keeps it.
                if (group.Icon is null && FirstGlyph(group) is { } icon)
                    group.Icon = Glyph(icon, false);
            }
            // For groups A, B and C this gives "B,B,B,C,C,C": each group but the first is named
            // three times, and the first group is never listed.
            tab.ReduceOrder = string.Join(",", groups.Skip(1).SelectMany(g => Enumerable.Repeat(((FrameworkElement)g).Name, 3)));
        }
    }

    /// <summary>
    /// Returns the glyph text of the first button whose icon is a TextBlock, or null if none is.
    /// </summary>
    private static string? FirstGlyph(RibbonGroupBox group)
    {
        foreach (object item in group.Items)
        {
            // The large icon is preferred; the small one is only used when the large one is null.
            object? icon = item switch
            {
                ToggleButton t => t.LargeIcon ?? t.Icon,
                DropDownButton d => d.LargeIcon ?? d.Icon,
                Button b => b.LargeIcon ?? b.Icon,
                _ => null,
            };
            // An icon that is not a TextBlock is passed over and the next item is tried.
            if (icon is TextBlock text)
                return text.Text;
        }
        return null;
    }

    /// <summary>
    /// Applies the stored pane settings without saving them back, and starts with the browser panel
    /// collapsed.
    /// </summary>
    private void ApplyPanes()
    {
        SetExplorerPane(AppSettings.Current.ShowExplorer, save: false);
        SetPropertiesPane(AppSettings.Current.ShowProperties, save: false);
        BrowserPanel.Visibility = Visibility.Collapsed;
    }

    private void SetExplorerPane(bool show, bool save = true)
    {
        // Written even when save is false, because ExplorerLayout reads this setting and must see
        // the new value.
        AppSettings.Current.ShowExplorer = show;

        // Only assigned when it differs from show.
        if (BrowserToggle.IsChecked != show)
            BrowserToggle.IsChecked = show;
        BrowsePaneButton.ToolTip = show
            ? "Hide folders, tags and saved searches"
            : "Show folders, tags and saved searches on the left";

        // Includes every button made by MakePaneButton plus the fixed BrowsePaneMark.
        foreach (var mark in _paneMarks.Append(BrowsePaneMark))
            mark.Background = show ? (Brush)FindResource("BrandSoft") : Brushes.Transparent;

        // The extra pane buttons copy the tooltip just set on BrowsePaneButton.
        foreach (var button in _paneButtons)
            button.ToolTip = BrowsePaneButton.ToolTip;

        // Must follow the settings write above, since the layout reads
        // AppSettings.Current.ShowExplorer.
        ExplorerLayout();
        // The tree is only rebuilt when the pane is being shown.
        if (show)
            BuildExplorer();
        if (save)
            AppSettings.Current.Save();
    }

    /// <summary>
    /// Flips the stored setting and saves the change.
    /// </summary>
    private void BrowsePane_Click(object sender, RoutedEventArgs e) => SetExplorerPane(!AppSettings.Current.ShowExplorer);

    /// <summary>A button with a window icon that shows or hides the left pane, marked while the pane is open.</summary>
    private System.Windows.Controls.Button MakePaneButton()
    {
        // An 18 by 16 canvas: a rounded frame, a line across the top, a line splitting off a left
        // column, and a small filled shape in that column.
        var icon = new Canvas { Width = 18, Height = 16 };
        var stroke = (Brush)FindResource("Brand");
        icon.Children.Add(new Rectangle { Width = 18, Height = 16, RadiusX = 2, RadiusY = 2, Stroke = stroke, StrokeThickness = 1.4 });
        icon.Children.Add(new Line { X1 = 0.7, Y1 = 4, X2 = 17.3, Y2 = 4, Stroke = stroke, StrokeThickness = 1.2 });
        icon.Children.Add(new Line { X1 = 7.5, Y1 = 4, X2 = 7.5, Y2 = 15.3, Stroke = stroke, StrokeThickness = 1.2 });
        icon.Children.Add(new System.Windows.Shapes.Path { Fill = (Brush)new SolidColorBrush(Color.FromRgb(0xE0, 0xA1, 0x00)).GetAsFrozen(), Data = Geometry.Parse("M2,7 L3.8,7 L4.6,7.9 L6.2,7.9 L6.2,11.6 L2,11.6 Z") });

        // The border behind the icon is filled while the pane is open.
        var mark = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 2, 3, 2),
            Child = icon,
            Background = AppSettings.Current.ShowExplorer ? (Brush)FindResource("BrandSoft") : Brushes.Transparent,
        };
        var button = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("IconButton"),
            Width = 30,
            Height = 26,
            Content = mark,
            ToolTip = BrowsePaneButton.ToolTip,
        };
        AutomationProperties.SetName(button, "Show or hide folders, tags and saved searches");

        button.Click += BrowsePane_Click;
        // Registered so SetExplorerPane can update this mark and tooltip; nothing here removes
        // them.
        _paneMarks.Add(mark);
        _paneButtons.Add(button);
        return button;
    }

    /// <summary>Shows or hides the left pane and its columns.</summary>
    private void ExplorerLayout()
    {
        // Hidden while review is attached, or when a tab is open and the rail shows productions or
        // reports, even if the setting is on.
        bool show = AppSettings.Current.ShowExplorer && !_reviewAttached
            && (ActiveTab is null || !(_rail == RailObject.Productions || _rail == RailObject.Reports));
        ExplorerPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Shown is 250 wide with a minimum of 150, and a 4-wide splitter; hidden collapses all
        // three to 0.
        ExplorerColumn.Width = show ? new GridLength(250) : new GridLength(0);
        ExplorerColumn.MinWidth = show ? 150 : 0;
        ExplorerSplitColumn.Width = new GridLength(show ? 4 : 0);
    }

    private void BuildExplorerSwitch()
    {
        // Both are cleared so a rebuild does not double the switches.
        ExplorerSwitch.Children.Clear();
        _explorerSwitch.Clear();
        foreach (var (view, icon, title, tip) in new[]
        {
            (ExplorerView.Folders, "\uE8B7", "Folders", "The workspace's folders. Right-click to make one."),
            (ExplorerView.Tags, "\uE8EC", "Tags", "Each tag field and how many documents have each value."),
            (ExplorerView.Searches, "\uE721", "Searches", "Saved searches. Click one to show its documents; right-click to make a new one."),
        })
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            });
            row.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });

            var switcher = new Border
            {
                Child = row,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 2, 0),
                CornerRadius = new CornerRadius(3),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tip,
                Background = Brushes.Transparent,
            };
            AutomationProperties.SetName(switcher, title);
            // A click sets the view, restyles the switches and rebuilds the tree, in that order.
            switcher.MouseLeftButtonUp += (_, _) =>
            {
                _explorerView = view;
                MarkExplorerSwitch();
                BuildExplorer();
            };
            _explorerSwitch.Add((view, switcher));
            ExplorerSwitch.Children.Add(switcher);
        }
        // Marks the view already current when the switch is first built.
        MarkExplorerSwitch();
    }

    /// <summary>Tells the three views apart by which of them is filled, not by colour alone.</summary>
    private void MarkExplorerSwitch()
    {
        foreach (var (view, switcher) in _explorerSwitch)
        {
            var on = view == _explorerView;
            switcher.Background = on ? SwitchFill : Brushes.Transparent;
            // Both the icon and title TextBlocks get the weight, so the chosen view shows in bold
            // as well as by fill.
            foreach (var label in ((StackPanel)switcher.Child).Children.OfType<TextBlock>().ToList())
                label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void SetPropertiesPane(bool show, bool save = true)
    {
        // The pane stays hidden where it has nothing to show, but the setting is kept.
        var fits = show;
        // A hidden pane is computed only when asked to show; hiding needs no check.
        if (show)
        {
            var info = (ActiveTab as FrameworkElement)?.Tag as TabInfo;
            // Without a tab, or with a tab not tagged with TabInfo, only RailShowsProperties
            // decides. The Review page always keeps the pane hidden.
            fits = (info is null || info.PageKey != "Review") && RailShowsProperties;
        }
        PropertiesLayout(fits);

        // The toggle follows the request, not whether the pane fits, so it can stay checked while
        // the pane is hidden.
        if (_propertiesToggle is not null && _propertiesToggle.IsChecked != show)
            _propertiesToggle.IsChecked = show;
        // Called whenever show is true, even when the pane stays hidden.
        if (show)
            UpdateProperties();

        // Passing save false, as ApplyPanes does, leaves the stored setting as it was.
        if (!save)
            return;
        AppSettings.Current.ShowProperties = show;
        AppSettings.Current.Save();
    }

    /// <summary>Shows or hides the right pane and its columns.</summary>
    private void PropertiesLayout(bool show)
    {
        // Shown is 290 wide with a minimum of 200 and a 4-wide splitter; hidden sets all three to
        // 0.
        PropertiesPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        PropertiesColumn.Width = show ? new GridLength(290) : new GridLength(0);
        PropertiesColumn.MinWidth = show ? 200 : 0;
        PropertiesSplitColumn.Width = new GridLength(show ? 4 : 0);
    }

    /// <summary>
    /// Closing saves the setting like any other change.
    /// </summary>
    private void ExplorerClose_Click(object sender, RoutedEventArgs e) => SetExplorerPane(false);

    /// <summary>
    /// The title a page goes by: a set one for some pages, otherwise the page's own
    /// title in sentence case.
    /// </summary>
    private static string OurTitle(NavPage page) => page.Key switch
    {
        "SavedSearches" => "Saved searches",
        "SearchIndexes" => "Search index",
        "ChangeHistory" => "Change history",
        "ReviewerStats" => "Reviewer stats",
        "ProcessingSets" => "Jobs",
        "Fields" => "Tags and fields",
        "Layouts" => "Coding layouts",
        "Views" => "Column sets",
        "ProjectDetails" => "Workspace details",
        _ => page.Title.Length > 1 ? (page.Title[0] + page.Title[1..].ToLower(System.Globalization.CultureInfo.CurrentCulture)).Replace("Ocr ", "OCR ") : page.Title,
    };
}

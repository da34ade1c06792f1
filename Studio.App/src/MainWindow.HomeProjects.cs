/*
 * Builds the home page's workspace list and the details dialog raised over it. HomeProjectsPage
 * describes each column as a function that turns a ProjectListItem into text, and hands those
 * columns and the row actions to a ListPage. The Star toggle, the star, unstar and remove actions,
 * a view change and a successful Save all rebuild the page through ShowHome("Projects"). Facts
 * reads the per-file details (document count, size, owner, created date) and remembers them in the
 * static _projectFacts by path and last-write time, so the list columns and the dialog share one
 * read. ShowProjectDetails lays an overlay on _homeGrid and records it in _homeDetails, which is
 * how CloseProjectDetails later finds and removes it.
 */
using System.Windows;
using System.Globalization;
using System.IO;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Core.Workspaces;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>Home's workspace list: the recent workspaces, one column per fact with the star first, and actions
    /// to open, star, unstar, show, remove, or export them.</summary>
    private FrameworkElement HomeProjectsPage(IReadOnlyList<ProjectListItem> projects)
    {
        // ListPage works with plain object rows, so the items are upcast here and every column and
        // action casts each row back to ProjectListItem.
        var items = projects.Cast<object>().ToList();
        // The export action below captures this variable and passes the same column list to
        // ExportProjectList, so the CSV holds the same text the columns show.
        List<ListColumn>? columns = null;
        columns =
        [
            new()
            {
                // The cell shows one of two glyphs depending on Pinned, and clicking it flips that
                // flag.
                Header = "Star", Value = o => ((ProjectListItem)o).Pinned ? "\uE735" : "\uE734",
                Width = RailNarrow, Icon = true, ClickTip = "Star or unstar. Starred workspaces stay at the top.",
                Click = o =>
                {
                    // The new value is the negation of Pinned as it was when the page was built,
                    // and the rebuild that follows reloads the rows so the starred row moves to
                    // the top.
                    RecentProjects.SetPinned(((ProjectListItem)o).Path, !((ProjectListItem)o).Pinned);
                    ShowHome("Projects");
                }
            },
            new() { Header = "Name", Value = o => ((ProjectListItem)o).Name, Link = true, Width = 220 },
            new() { Header = "Client", Value = o => ((ProjectListItem)o).Client, Width = 140, PickFilter = true },
            new() { Header = "Matter", Value = o => ((ProjectListItem)o).Matter, Width = 130 },
            new() { Header = "Status", Value = o => ((ProjectListItem)o).Exists ? "Ready" : "Can't be found", Width = 110, PickFilter = true },
            new() { Header = "Storage location", Value = o => ((ProjectListItem)o).Location is { Length: > 0 } loc ? loc : StorageLocations.Containing(((ProjectListItem)o).Path)?.Name ?? "Not in a storage location",
                Width = 160, PickFilter = true },
            new() { Header = "Documents", Value = o => Facts((ProjectListItem)o).Documents is { } documents ? documents.ToString("N0", CultureInfo.CurrentCulture) : "", Width = 100 },
            new() { Header = "Size", Value = o => SizeText(Facts((ProjectListItem)o).Size), Width = 90 },
            new() { Header = "Folder", Value = o => Path.GetDirectoryName(((ProjectListItem)o).Path) ?? "", Width = 300 },
            new() { Header = "Created by", Value = o => Facts((ProjectListItem)o).CreatedBy, Width = 120, PickFilter = true },
            new() { Header = "Created on", Value = o => Facts((ProjectListItem)o).CreatedOn is { } created ? created.ToString("MMM d, yyyy", CultureInfo.CurrentCulture) : "", Width = 110 },
            new() { Header = "Last opened", Value = o => ((ProjectListItem)o).LastOpenedText, Width = 130 }
        ];
        // Open uses the clicked row, Edit raises the details dialog, and a view change stores the
        // choice in _homeView before rebuilding so the new page starts in that view.
        return new ListPage(new()
        {
            Noun = "workspaces",
            Views = HomeViews,
            View = _homeView,
            ViewChanged = v => { _homeView = v; ShowHome("Projects"); },
            Columns = columns,
            Items = items,
            Open = o => OpenFromHome((ProjectListItem)o),
            Edit = o => ShowProjectDetails((ProjectListItem)o),
            DefaultAction = new($"Export to file", "Save the list (the selected rows, or all of them) as a CSV file.",
                rows => ExportProjectList(rows.Cast<ProjectListItem>().ToList(), columns!), AlwaysOn: true),
            MoreActions =
            [
                new("Open", "Open the first selected workspace.", rows => OpenFromHome((ProjectListItem)rows[0])),
                new("Star", "Keep the selected workspaces in Starred and at the top.", rows =>
                {
                    // Every selected row is set to starred rather than toggled, so a mixed
                    // selection ends up all starred.
                    foreach (var row in rows) RecentProjects.SetPinned(((ProjectListItem)row).Path, true);
                    ShowHome("Projects");
                }),
                new("Unstar", "Take the selected workspaces out of Starred.", rows =>
                {
                    // As with Star, each selected row is set explicitly, here to unstarred.
                    foreach (var row in rows) RecentProjects.SetPinned(((ProjectListItem)row).Path, false);
                    ShowHome("Projects");
                }),
                new("Show in folder", "Open the folder that holds the first selected workspace.", rows =>
                {
                    // Only the first selected row is used, however many rows are selected.
                    var path = ((ProjectListItem)rows[0]).Path;
                    // Nothing happens when the file is gone; when it exists, Explorer opens its
                    // folder with the file selected through the /select switch.
                    if (File.Exists(path))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }),
                new("Remove from list", "Take the selected workspaces off this list. Their files stay where they are.",
                    rows => { foreach (var row in rows) RecentProjects.Remove(((ProjectListItem)row).Path); ShowHome("Projects"); })
            ],
            EmptyGlyph = "\uE8B7",
            EmptyText = "No workspaces here yet. Use New workspace to start one, or open a load file."
        });
    }

    /// <summary>Writes the given rows to a CSV file the user picks, over every column but Star.</summary>
    private void ExportProjectList(IReadOnlyList<ProjectListItem> rows, IReadOnlyList<ListColumn> columns)
    {
        // If the user cancels the dialog, the method returns before building or writing anything.
        var dialog = new SaveFileDialog { FileName = "Workspaces.csv", Filter = "CSV file|*.csv" };
        if (dialog.ShowDialog(this) != true) return;
        // Star is left out because its values are icon glyphs rather than readable text.
        var cols = columns.Where(c => c.Header != "Star").ToList();
        // A header row comes first, then one line per row built from each column's Value function,
        // so values are exported as displayed; for example, Size is written as "1.5 MB" rather
        // than a byte count.
        var lines = new List<string> { string.Join(",", cols.Select(c => Csv(c.Header))) };
        lines.AddRange(rows.Select(r => string.Join(",", cols.Select(c => Csv(c.Value(r))))));
        try
        {
            File.WriteAllLines(dialog.FileName, lines);
            // The count in the status message is the number of rows passed in, either the
            // selection or the whole list.
            StatusText.Text = $"Saved {rows.Count:N0} workspaces to {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported; other exceptions propagate.
            ShowError("The file couldn't be saved.", ex);
        }
    }

    /// <summary>Workspace size for the list: whole kilobytes below a megabyte, one decimal above it, blank when empty.</summary>
    private static string SizeText(long bytes) => bytes switch
    {
        < (1 << 20) when bytes != 0 => $"{Math.Max(1, bytes / 1024):N0} KB",
        < (1 << 20) => "",
        < (long)1 << 30 => $"{bytes / 1048576.0:N1} MB",
        _ => $"{bytes / 1073741824.0:N1} GB"
    };

    /// <summary>The facts behind a workspace's list row, computed once per workspace file and remembered against its
    /// last-write time - counting the documents opens it read-only, so while the file is locked the count reads as "".</summary>
    private static ProjectFacts Facts(ProjectListItem item)
    {
        var path = item.Path;
        // A missing file gets blank facts that are not cached, so if the file reappears it is read
        // fresh.
        if (!File.Exists(path)) return new ProjectFacts(null, 0, "", null);
        var file = new FileInfo(path);
        // A cached entry is used only while the file's last-write time is unchanged; any write to
        // the workspace file invalidates it.
        if (_projectFacts.TryGetValue(path, out var remembered) && remembered.Stamp == file.LastWriteTimeUtc)
            return remembered.Facts;
        // Null means the count could not be read, and both the list and the dialog show it as
        // blank.
        int? documents = null;
        try
        {
            // The connection is read-only and unpooled, so disposing it releases the file.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM documents";
            // The document count is the number of rows in the documents table.
            documents = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException) { } // locked by its editor - that blank is the answer
        var creator = "";
        // The "creator" is the file's owner from its access-control list, as an account name; any
        // of the listed failures leaves it blank.
        try { creator = file.GetAccessControl().GetOwner(typeof(System.Security.Principal.NTAccount))?.Value ?? ""; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.Principal.IdentityNotMappedException or IOException or InvalidOperationException) { }
        if (creator.Contains('\\'))
            creator = creator[(creator.LastIndexOf('\\') + 1)..];
        // The workspace's own Created value is parsed as a round-trip timestamp and converted to
        // local time; when it is null or doesn't parse, the file system's creation time is used
        // instead.
        var created = DateTime.TryParse(item.Workspace?.Created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stamp)
            ? stamp.ToLocalTime() : (DateTime?)file.CreationTime;
        var facts = new ProjectFacts(documents, file.Length, creator, created);
        // Each successful read, including one with a blank count, is stored with the last-write
        // time it was taken at.
        _projectFacts[path] = (file.LastWriteTimeUtc, facts);
        return facts;
    }

    /// <summary>One of the details dialog's edited values: a plain box, named for screen readers.</summary>
    private static TextBox WorkspaceBox(string text, string name)
    {
        var box = new TextBox { Text = text, Height = 26, MinWidth = 280, VerticalContentAlignment = VerticalAlignment.Center };
        // The box has no label tied to it, so the screen-reader name is set directly.
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>The details dialog raised over the home page: the workspace's name, client, and matter, editable while
    /// the file exists and kept by Save, and the facts read off its file.</summary>
    private void ShowProjectDetails(ProjectListItem item)
    {
        // Any dialog already showing is removed first, so at most one is recorded in _homeDetails.
        CloseProjectDetails();
        if (_homeGrid is null) return;
        // Editing is allowed only while the workspace file exists, which decides both the footer
        // buttons and the note.
        var canEdit = item.Exists;
        // This usually hits the cache, since the list has just computed the same facts.
        var facts = Facts(item);
        // A translucent layer over the whole page holds the white box centered on it and keeps
        // clicks away from the list beneath.
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x66, 0x10, 0x18, 0x28)) };
        var box = new Border
        {
            Background = Brushes.White, Width = 560, CornerRadius = new CornerRadius(4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.25 }
        };
        scrim.Child = box;
        var panel = new DockPanel();
        box.Child = panel;
        // A title strip with the close button on its right.
        var titleBar = new DockPanel { Margin = new Thickness(20, 16, 14, 8) };
        DockPanel.SetDock(titleBar, Dock.Top);
        var close = Ui.Icon("\uE711", "Close without saving", CloseProjectDetails);
        DockPanel.SetDock(close, Dock.Right);
        titleBar.Children.Add(close);
        titleBar.Children.Add(new TextBlock { Text = "Workspace details", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong") });
        panel.Children.Add(titleBar);
        // A stat sheet: the name, client, and matter edited in place, the rest read off the file, and the folder
        // beside a Show in folder link.
        var name = WorkspaceBox(item.Name, "Name"); var client = WorkspaceBox(item.Client, "Client"); var matter = WorkspaceBox(item.Matter, "Matter");
        var folderPath = Path.GetDirectoryName(item.Path) ?? "";
        var folderCell = new DockPanel();
        // The link checks again that the file exists at click time, since it may have moved after
        // the dialog opened.
        var show = Ui.Link("Show in folder", () =>
        {
            if (!File.Exists(item.Path)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{item.Path}\"") { UseShellExecute = true });
        }, "Open the folder that holds this workspace.");
        show.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(show, Dock.Right);
        // The link is added only when the workspace exists at the moment the dialog is built.
        if (item.Exists) folderCell.Children.Add(show);
        folderCell.Children.Add(new TextBlock { Text = folderPath, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        // Unlike the list column, the Storage location row here reads only
        // StorageLocations.Containing and does not look at item.Location.
        var sheet = new List<(string Label, UIElement Value)>
        {
            ("Name", name),
            ("Client", client),
            ("Matter", matter),
            ("Status", Ui.Text(item.Exists ? "Ready" : "Can't be found")),
            ("Storage location", Ui.Text(StorageLocations.Containing(item.Path)?.Name ?? "Not in a storage location")),
            ("Folder", folderCell),
            ("Documents", Ui.Text(facts.Documents is { } count ? count.ToString("N0", CultureInfo.CurrentCulture) : "")),
            ("Size", Ui.Text(SizeText(facts.Size))),
            ("Created by", Ui.Text(facts.CreatedBy)),
            ("Created on", Ui.Text(facts.CreatedOn is { } created ? created.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture) : "")),
            ("Last opened", Ui.Text(item.LastOpenedText))
        };
        var body = new StackPanel { Margin = new Thickness(20, 4, 20, 8) };
        body.Children.Add(Ui.Pairs(sheet));
        var note = Ui.Text(canEdit ? "Changing the name here doesn't rename the file or its folder." : "This workspace can't be found, so its details can't be changed.", true, 12);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(note);
        // Cancel (or Close, when nothing can be edited) and Save along the bottom.
        var footer = new Border { BorderBrush = Ui.Brush("LineLight"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(20, 10, 20, 12) };
        DockPanel.SetDock(footer, Dock.Bottom);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = Ui.Secondary(canEdit ? "Cancel" : "Close", CloseProjectDetails, canEdit ? "Close without saving." : "Close.");
        row.Children.Add(cancel);
        if (canEdit)
        {
            cancel.Margin = new Thickness(0, 0, 8, 0);
            // The three values are read and trimmed when Save is clicked, not when the dialog is
            // built.
            var save = Ui.Primary("Save", () => SaveProjectDetails(item, name.Text.Trim(), client.Text.Trim(), matter.Text.Trim()), "Keep these details.");
            AutomationProperties.SetName(save, "Save");
            row.Children.Add(save);
        }
        footer.Child = row;
        // In a DockPanel the last child fills the remaining space, so the footer must be docked
        // before the body is added last to take the middle.
        panel.Children.Add(footer);
        panel.Children.Add(body);
        // Spanning both grid columns and a z-index of 60 put the overlay over the whole home page.
        Grid.SetColumnSpan(scrim, 2);
        Panel.SetZIndex(scrim, 60);
        _homeGrid.Children.Add(scrim);
        // Stored so that CloseProjectDetails and the next ShowProjectDetails can find and remove
        // this overlay.
        _homeDetails = scrim;
        scrim.PreviewKeyDown += (_, key) =>
        {
            // Escape closes the dialog without saving while focus is anywhere inside the overlay.
            if (key.Key == System.Windows.Input.Key.Escape) { CloseProjectDetails(); key.Handled = true; }
        };
        // Focus is deferred to Input priority so the name box is in the visual tree before it is
        // focused and its text selected.
        Dispatcher.BeginInvoke(new Action(() => { name.Focus(); name.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Removes the details dialog from the home page, if it's showing.</summary>
    private void CloseProjectDetails()
    {
        // Does nothing when no dialog is recorded or the recorded one has already been detached.
        if (_homeDetails?.Parent is Panel panel) panel.Children.Remove(_homeDetails);
        _homeDetails = null;
    }

    /// <summary>Saves a workspace's name, client, and matter: through the open workspace when it's the one being edited
    /// (refreshing its header), else by opening its file - then closes the dialog and rebuilds the page.</summary>
    private void SaveProjectDetails(ProjectListItem item, string name, string client, string matter)
    {
        // An empty name, after trimming, is refused and the dialog stays open with its edits.
        if (name.Length == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "The workspace needs a name", "Type a name, then pick Save.", "OK");
            return;
        }
        try
        {
            // Matches the open workspace by path, ignoring case; an untitled project never
            // matches.
            if (_project is { IsUntitled: false } open && string.Equals(open.FilePath, item.Path, StringComparison.OrdinalIgnoreCase))
            {
                // If the open workspace isn't ready, the method returns quietly and the dialog
                // stays open.
                if (!WorkspaceReady() || _workspace is not { } workspace) return;
                // The with-expression builds a new info record with the three fields replaced,
                // leaving the rest unchanged.
                workspace.SaveInfo(workspace.Info with { Name = name, Client = client, Matter = matter });
                ShowWorkspaceHeader(); // the workspace header shows the same details
            }
            else
            {
                // For a workspace that isn't open, the file is opened and adopted just for this
                // save; both are disposed when the block ends, the workspace first.
                using var project = Project.Open(item.Path);
                using var workspace = Workspace.Adopt(project);
                workspace.SaveInfo(workspace.Info with { Name = name, Client = client, Matter = matter });
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            // On failure the dialog stays open, so the user can retry without retyping.
            ShowError("The workspace's details couldn't be saved.", ex);
            return;
        }
        // Closing, the status message and the page rebuild happen only after a successful save.
        CloseProjectDetails();
        StatusText.Text = $"Saved the details of {name}";
        ShowHome("Projects");
    }

    /// <summary>
    /// Runs the imaging window modally over the current project and hands its result and any undo
    /// request to AfterRun; it does nothing when no project is open.
    /// </summary>
    private void ImageNatives_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        var window = new ImageNativesWindow(_project, ScriptScopes()) { Owner = this };
        // The flag is set while the modal window is up and cleared in a finally block, so it is
        // reset even if ShowDialog throws.
        Viewer.NativeCovered = true;
        try { window.ShowDialog(); } finally { Viewer.NativeCovered = false; }
        AfterRun(window.Result, window.UndoRequested);
    }

    /// <summary>
    /// True for exactly five set kinds: production, imaging, OCR, search term report and batch
    /// sets.
    /// </summary>
    private static bool IsJobKind(SetKind kind) => kind == 
            SetKinds.ProductionSet || kind == SetKinds.ImagingSet || kind == SetKinds.OcrSet
            || kind == SetKinds.SearchTermReport || kind == SetKinds.BatchSet;
}

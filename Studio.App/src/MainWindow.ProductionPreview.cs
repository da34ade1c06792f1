/*
 * Supports production sets in the main window: it resolves which grid rows a production source
 * covers, checks and stages a production, draws a one-page preview, opens its output files and
 * summarises its stored fields. The check and both previews work on a second Project opened from
 * the same file path inside Task.Run, not on _project, and reread the item there by id.
 * CheckProduction runs the steps in order: setup problems, then a preview, then number clashes, a
 * history line, the check dialog, and finally listing rows, reopening the item or staging it. The
 * same file also builds the workspace settings page: SettingsEntries feeds ProjectSettingsPage,
 * which makes a button for each entry through SettingsRow, and each button calls
 * ShowSettingsSection.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fluent;
using Microsoft.Data.Sqlite;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Imaging.Production;
using WpfButton = System.Windows.Controls.Button;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    /// <summary>
    /// A saved search takes precedence over folder and tag. If the named search no longer exists
    /// the result is empty. Otherwise the rows come from the source's filter in load order, and are
    /// empty when SourceFilter can't build that filter.
    /// </summary>
    internal static IReadOnlyCollection<long> SourceRowIds(Project p, ProductionSource s)
    {
        string? search = s.SavedSearch;
        if (search != null)
        {
            SavedSearch? saved = p.SavedSearches.Find(search);
            return saved is null ? [] : p.SavedSearches.Run(saved);
        }
        return SourceFilter(p, s, out FilterNode has) ? p.Grid.RowIds(GridSort.LoadOrder, has, false) : [];
    }
    /// <summary>
    /// Returns a sentence for the user, or null when the source still resolves. It follows the same
    /// precedence as SourceRowIds. If a folder and a tag are both set and the filter fails, the
    /// folder is the one reported.
    /// </summary>
    internal static string? SourceMissing(Project p, ProductionSource s)
    {
        string? name = s.SavedSearch;
        if (name != null) return p.SavedSearches.Find(name) is null ? "the saved search " + name + " isn't in the workspace any more." : null;
        string? folder = s.Folder;
        if (folder != null && !SourceFilter(p, s, out _)) return "the folder " + folder + " isn't in the workspace any more.";
        var tag = s.Tag;
        return tag != null && !SourceFilter(p, s, out _) ? "the tag field " + tag.Value.Field + " isn't in the workspace any more." : null;
    }
    /// <summary>
    /// Null without an open project. Saved-search sources are counted from s.Documents through the
    /// other SourceCount overload, not by rerunning the search. Sources whose filter can't be built
    /// count as 0.
    /// </summary>
    private long? SourceCount(ProductionSource s) =>
        _project is null ? null :
        s.SavedSearch != null ? SourceCount(s.Documents) :
        SourceFilter(_project, s, out var has) ? _project.Grid.Count(has) : 0;
    /// <summary>
    /// Builds the choices for picking a source, each list sorted case-insensitively in the current
    /// culture. Only Choice, Yes and MultiChoice fields give tag pairs. This needs an open project,
    /// because _project is dereferenced without a check.
    /// </summary>
    private (IReadOnlyList<string> Searches, IReadOnlyList<string> Folders,
        IReadOnlyList<(string Field, string Value)> Tags) SourceChoices()
    {
        Project p = _project!;
        var searches = p.SavedSearches.All().Select(s => s.Name)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        var folders = p.Folders.All().Select(f => p.Folders.PathOf(f.Id))
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        var tags = new List<(string Field, string Value)>();
        foreach (Field f in p.Fields.All.Where(f => f.Type is FieldType.Choice or FieldType.Yes
            or FieldType.MultiChoice).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // The cast gives the collection expression a type, so both branches fit
            // IEnumerable<string>. A Yes field offers the fixed pairs (name, "Yes") and (name,
            // "No").
            IEnumerable<string> values = f.Type == FieldType.Yes
                ? (IReadOnlyList<string>)["Yes", "No"] : p.Fields.OrderedChoices(f.Name);
            tags.AddRange(values.Select(v => (f.Name, v)));
        }
        return (searches, folders, tags);
    }
    /// <summary>
    /// A missing output folder becomes an empty string. A blank volume becomes VOL001; otherwise
    /// the trimmed value goes through SafeName, so " 3 " is passed as SafeName("3").
    /// </summary>
    private async Task<Studio.Imaging.Production.ProductionPreview?> PreviewProduction(SetItem item)
    {
        if (_project is null) return null;
        string path = _project.FilePath, output = OutputFolderFor(item) ?? "";
        string v = item["volume"].Trim(), volume = v.Length > 0 ? SafeName(v) : "VOL001";
        Mouse.OverrideCursor = Cursors.Wait;
        StatusText.Text = "Checking " + item.Name + "…";
        try
        {
            return await Task.Run(() =>
            {
                using Project project = Project.Open(path);
                // The item is reread from the fresh copy so the preview sees its latest saved
                // settings, falling back to the passed item if the id isn't found.
                SetItem current = new ItemStore(project).Get(item.Id) ?? item;
                return ProductionRun.Preview(project, PlanFor(project, current, output, volume));
            });
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException
            or ArgumentException or SqliteException) { ShowError("The production couldn't be checked.", e); return null; }
        finally { Mouse.OverrideCursor = null; StatusText.Text = ""; }
    }
    /// <summary>
    /// The history line is always written, even if the dialog is cancelled. Examples: one empty
    /// required field gives "Checked: 1 thing to fix first"; 2 clashes and 1 finding give "Checked:
    /// 3 things to look at".
    /// </summary>
    private async Task CheckProduction(SetItem item, bool stage)
    {
        if (_project is null) return;
        var store = new ItemStore(_project);
        var setup = SetKinds.ProductionSet.Fields.Where(f => f.Required && ProdSetting(item, f.Key).Trim().Length == 0)
            .Select(f => f.Label.Trim() + " is empty.").Concat(ProductionProblems(item)).ToList();
        ProductionPreview? preview = null;
        var clashes = new List<ProductionFinding>();
        // The preview runs only when setup has nothing to fix. A null preview means the error was
        // already shown, so the method returns without writing history.
        if (setup.Count == 0)
        {
            preview = await PreviewProduction(item);
            if (preview is null) return;
            clashes = NumberClashes(item, preview.FirstNumber, preview.LastNumber);
        }
        // Clean also needs a preview, because the pattern match fails when preview is null.
        bool clean = setup.Count == 0 && clashes.Count == 0 && preview?.Findings is { Count: 0 };
        // preview! holds in the last branch: it is reached only when setup was empty, and an empty
        // setup with a null preview has already returned.
        store.AddHistory(item.Id, setup.Count > 0 ? $"Checked: {setup.Count} thing{(setup.Count == 1 ? "" : "s")} to fix first"
            : clean ? "Checked: ready to go" : $"Checked: {clashes.Count + preview!.Findings.Count} thing{(clashes.Count + preview.Findings.Count == 1 ? "" : "s")} to look at");
        ProductionCheckWindow.Choice who = ProductionCheckWindow.Choice.GoAhead;
        IReadOnlyList<long> showRows = [];
        // The dialog is skipped only when staging a clean production; who then stays GoAhead. The
        // third result of the dialog is discarded.
        if (!stage || !clean) (who, showRows, _) = ProductionCheckWindow.Show(this, item.Name, setup, preview, clashes, stage ? "Stage anyway" : null);
        if (who == ProductionCheckWindow.Choice.ShowDocuments)
        {
            await ShowRowsInList(showRows, "documents in " + item.Name + " to look at");
        }
        else if (!stage || who != ProductionCheckWindow.Choice.GoAhead || preview is null) ReopenKindItem(SetKinds.ProductionSet, item.Id);
        else
        {
            // The item is reread from the store so staging builds on its latest saved values. The
            // counts are written with N0 in the current culture.
            SetItem current = store.Get(item.Id) ?? item;
            var sources = ProductionSources.Read(current);
            SetItem updated = ProductionSources.Write(current, sources)
                .With("staged", "Yes").With("status", "Staged")
                .With("doc_count", $"{preview.Documents:N0}").With("will_pages", $"{preview.Pages:N0}")
                .With("will_natives", $"{preview.Natives:N0}")
                .With("will_placeholders", $"{preview.Placeholders:N0}").With("will_redacted", $"{preview.Redacted:N0}")
                .With("will_first", preview.FirstNumber).With("will_last", preview.LastNumber);
            store.Save(updated, $"Staged {preview.Documents:N0} documents from {sources.Count:N0} data source{(sources.Count == 1 ? "" : "s")}: {preview.FirstNumber} to {preview.LastNumber}");
            ReopenKindItem(SetKinds.ProductionSet, item.Id);
        }
    }
    /// <summary>
    /// Returns silently if switching to the document list didn't happen. The current filter is
    /// remembered before being replaced. Families are turned off so the list holds exactly the
    /// given rows. The status text is set only when Resort returns true.
    /// </summary>
    private async Task ShowRowsInList(IReadOnlyCollection<long> rows, string what)
    {
        ShowPage(Docs);
        if (_page != Docs) return;
        RememberFilter();
        _filter = new RowSetFilter(rows, "the " + what);
        _includeFamilies = false;
        if (await Resort(_sort, "Filtering…"))
            StatusText.Text = $"Showing the {rows.Count:N0} {what}. Clear Filter shows every document again.";
    }
    private async Task ShowProductionDocuments(SetItem item)
    {
        if (_project is null) return;
        // Only the plan's sources matter for membership, so the output folder is empty and the
        // volume is the VOL001 default. This runs on the UI thread against _project.
        var rows = ProductionRun.Membership(PlanFor(_project, item, "", "VOL001").Sources).Keys.ToList();
        await ShowRowsInList(rows, "documents in " + item.Name);
    }
    private async Task PreviewProductionPage(SetItem item)
    {
        if (_project is null) return;
        string path = _project.FilePath;
        Document? doc = SelectedDocument();
        // The selected row is null when nothing is selected or the document isn't found in the
        // project. Either way PreviewPage is asked for a page.
        long? selected = doc is null ? null : _project.Documents.Find(doc.DocId)?.RowId;
        // The eight hex characters of a new Guid keep concurrent previews from sharing a file
        // name.
        string target = Path.Combine(Path.GetTempPath(), "Begdocs",
            "production-preview-" + Guid.NewGuid().ToString("N")[..8] + ".tif");
        (string jpeg, string number, string name)? rendered;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            rendered = await Task.Run(() =>
            {
                using Project project = Project.Open(path);
                SetItem current = new ItemStore(project).Get(item.Id) ?? item;
                return ProductionRun.PreviewPage(project, PlanFor(project, current, "", "VOL001"), selected, target);
            });
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException
            or ArgumentException or OutOfMemoryException or ExternalException)
        {
            // The wait cursor is cleared before the error dialog so it doesn't stay on while the
            // dialog is open.
            Mouse.OverrideCursor = null;
            ShowError("The page couldn't be drawn.", e);
            return;
        }
        finally { Mouse.OverrideCursor = null; }
        // A null result means none of the production's documents has a page image or placeholder
        // to render.
        if (rendered is null)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No page to show",
                "None of this production's documents has a page image or a placeholder to show yet.");
            return;
        }
        System.Windows.Media.Imaging.BitmapSource bitmap;
        try
        {
            // OnLoad caching reads every pixel before the stream closes. Freezing the frame lets
            // the file be deleted right after, with the window still showing the bitmap.
            using (FileStream stream = File.OpenRead(rendered.Value.jpeg))
            {
                System.Windows.Media.Imaging.BitmapFrame frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                frame.Freeze();
                bitmap = frame;
            }
            File.Delete(rendered.Value.jpeg);
        }
        catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException or UnauthorizedAccessException)
        { ShowError("The page couldn't be shown.", e); return; }
        var image = new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        AutomationProperties.SetName(image, "Page preview");
        var caption = new System.Windows.Controls.TextBlock
        {
            Text = $"{rendered.Value.name} ({rendered.Value.number}): the first page as it will go out, with this production's stamps and redactions. " +
                (selected is null ? "Select a document in the list first to see that one." : "Pick another document in the list to see it instead."), Foreground = Ui.Muted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 10, 14, 4)
        };
        var panel = new DockPanel();
        DockPanel.SetDock(caption, Dock.Top);
        panel.Children.Add(caption);
        panel.Children.Add(new Border { Background = System.Windows.Media.Brushes.White, Margin = new Thickness(12), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1), Child = image });
        // Modal and centred on the main window. It has no taskbar entry, and ShowDialog keeps the
        // method waiting until it closes.
        var window = new System.Windows.Window
        {
            Title = "Page preview: " + item.Name, Owner = this, Width = 720, Height = 920,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            FontFamily = App.UiFont, FontSize = 13, Background = Ui.Brush("Canvas"), Content = panel
        };
        window.ShowDialog();
    }
    /// <summary>
    /// Opens the summary file and then the log file with the shell, skipping any empty or
    /// nonexistent path. The first failure shows an error and stops the loop, so the log isn't
    /// tried.
    /// </summary>
    private void OpenProductionLog(SetItem item)
    {
        foreach (string file in new[] { item["summary_file"], item["log_file"] })
            if (file.Length > 0 && System.IO.File.Exists(file))
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                { ShowError("The file couldn't be opened.", e); return; }
    }
    /// <summary>
    /// The state decides which figures appear: produced first, then staged, otherwise placeholder
    /// dashes. An item flagged both produced and staged shows the produced figures. Blank values
    /// show "-".
    /// </summary>
    internal static IReadOnlyList<(string Label, string Value)> ProductionSummary(SetItem item)
    {
        static string V(SetItem item, string key) => item[key] is { Length: > 0 } text ? text : "-";
        if (item.Flag("produced"))
            return new[]
            {
                ("First number", V(item, "first_number")), ("Last number", V(item, "last_number")),
                ("Documents", V(item, "doc_count")), ("Pages", V(item, "image_count")),
                ("With page images", V(item, "with_images")), ("Natives", V(item, "native_count")),
                ("Placeholders", V(item, "placeholder_count")), ("Redacted", V(item, "redacted_count")),
                ("Size", long.TryParse(item["image_bytes"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long b) ? ProductionRun.SizeText(b) : "-")
            };
        return item.Flag("staged")
            ? new[] { ("Will start at", V(item, "will_first")), ("Will end at", V(item, "will_last")),
                ("Documents", V(item, "doc_count")), ("Pages", V(item, "will_pages")),
                ("Natives", V(item, "will_natives")),
                ("Placeholders", V(item, "will_placeholders")), ("Redacted", V(item, "will_redacted")) }
            : new[] { ("Documents", "-"), ("Pages", "-"), ("First number", "-") };
    }
    /// <summary>
    /// A null key marks a heading. Processing profiles appear only when ProcessingShown is true.
    /// </summary>
    private IEnumerable<(string? Key, string Label)> SettingsEntries()
    {
        yield return ("Fields", "Tags");
        yield return ("Layouts", "Coding layouts");
        yield return ("Views", "Column sets");
        yield return (null, "Profiles");
        yield return ("ImagingProfiles", "Imaging profiles");
        yield return ("OcrProfiles", "OCR profiles");
        if (ProcessingShown) yield return ("ProcessingProfiles", "Processing profiles");
        yield return ("Placeholders", "Placeholders");
        yield return ("Templates", "Templates");
        yield return (null, "More");
        yield return ("ProjectDetails", "Workspace details");
        yield return ("ReportBranding", "Report branding");
        yield return ("FieldGroups", "Field groups");
        yield return ("Automations", "Automations");
        yield return ("Scripts", "Scripts");
        yield return ("SearchIndexes", "Search index");
        yield return ("DataSources", "Data sources");
        yield return ("Passwords", "Password entries");
    }
    /// <summary>
    /// Three columns: the section list, a 5 px splitter and the host that ShowSettingsSection
    /// fills. _settingsList and _settingsHost are stored for later use.
    /// </summary>
    private FrameworkElement ProjectSettingsPage()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220), MinWidth = 160 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var list = new DockPanel { Background = Ui.Brush("Canvas") };
        var title = new TextBlock { Text = "Workspace settings", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), Margin = new Thickness(16, 14, 12, 10) };
        DockPanel.SetDock(title, Dock.Top);
        list.Children.Add(title);
        _settingsList = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetName(_settingsList, "Workspace settings list");
        foreach ((string? key, string text) in SettingsEntries())
        {
            // Headings are always added; keyed entries only when PageByKey finds a page for them.
            if (key is null) _settingsList.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Muted,
                Margin = new Thickness(16, 12, 12, 4)
            });
            else if (PageByKey(key) is not null) _settingsList.Children.Add(SettingsRow(key, text));
        }
        list.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _settingsList });
        grid.Children.Add(list);
        var divider = new GridSplitter { Width = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Background = Ui.Brush("Line"), ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);
        _settingsHost = new Border { Background = System.Windows.Media.Brushes.White };
        Grid.SetColumn(_settingsHost, 2);
        grid.Children.Add(_settingsHost);
        // Every size change resets the list column: 160 px when the page is under 600 px wide,
        // else 220, which overrides any splitter drag.
        grid.SizeChanged += (_, e) =>
            grid.ColumnDefinitions[0].Width = new GridLength(e.NewSize.Width < 600 ? 160 : 220);
        // Reopens the section held in _settingsSection after the page is rebuilt.
        ShowSettingsSection(_settingsSection);
        return grid;
    }
    /// <summary>
    /// The button is drawn by a template built in code: a border named "Bg" with a transparent 3 px
    /// left edge, wrapping a ContentPresenter.
    /// </summary>
    private WpfButton SettingsRow(string key, string text)
    {
        var bg = new FrameworkElementFactory(typeof(Border), "Bg");
        bg.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        bg.SetValue(Border.BorderThicknessProperty, new Thickness(3, 0, 0, 0));
        bg.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
        // Fields, Layouts, Views, RedactionSets and Templates get 13 px of left padding; every
        // other key gets 25 px.
        bool nested = key is "Fields" or "Layouts" or "Views" or "RedactionSets" or "Templates";
        bg.SetValue(Border.PaddingProperty, new Thickness(nested ? 13 : 25, 6, 12, 6));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        bg.AppendChild(content);
        var template = new ControlTemplate(typeof(WpfButton)) { VisualTree = bg };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // The hover setter targets "Bg" by name, which is why the border factory was given that
        // name.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Ui.Brush("Pane"), "Bg"));
        template.Triggers.Add(hover);
        var button = new WpfButton
        {
            Template = template, Tag = key, Cursor = Cursors.Hand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Content = new TextBlock { Text = text, Foreground = Ui.Brush("TextStrong"), TextTrimming = TextTrimming.CharacterEllipsis },
            ToolTip = PageByKey(key)?.Tip
        };
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => ShowSettingsSection(key);
        return button;
    }
}

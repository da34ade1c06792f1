using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Imaging.Production;

namespace Studio.App;

// The data sources of a production: a row of documents each, which placeholder each one's native is
// sent under, and whether its redactions are burned in. The form asks the whole source at once
// (ProductionSourceDialog).
public partial class MainWindow
{
    // The data sources of a production, as the page shows them. Compact is the table alone, for the
    // Settings card; the full one sits in the Add data source bar.
    // Change, Move and Remove are dimmed while the sources are locked.
    private FrameworkElement ProductionSourcesTable(SetItem item, bool compact)
    {
        var sources = ProductionSources.Read(item);
        var locked = SourcesLockedBecause(item) is not null;
        var table = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Widths over 10 are pixels, the rest are star weights. Star columns get a minimum of 80,
        // or 150 when the weight is over 2, so Name and Placeholder keep 80 and Documents keeps
        // 150.
        double[] widths = [30, 1, 2.2, 70, 120, 0.8, 100, 146];
        foreach (double w in widths)
            table.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w > 10 ? new GridLength(w) : new GridLength(w, GridUnitType.Star),
                MinWidth = w > 10 ? 0 : w > 2 ? 150 : 80,
            });
        int row = 0;
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The header rule goes in row 0 before the header cells so it sits under them; each source
        // row draws its own fainter rule the same way.
        Band(true);
        void Cell(UIElement e, int col, bool span)
        {
            if (e is FrameworkElement f) { f.Margin = new Thickness(8, 8, 8, 8); f.VerticalAlignment = VerticalAlignment.Center; }
            Grid.SetRow(e, row); Grid.SetColumn(e, col);
            // Header cells span every column, so a long header is not clipped by a narrow column.
            // They share row 0 with the rule and are placed by their column index.
            if (span) Grid.SetColumnSpan(e, widths.Length);
            table.Children.Add(e);
        }
        void Band(bool head)
        {
            var line = new Border { BorderBrush = Ui.Muted, BorderThickness = new Thickness(0, 0, 0, 1), Opacity = head ? 0.6 : 0.25 };
            Grid.SetRow(line, row); Grid.SetColumnSpan(line, widths.Length);
            table.Children.Add(line);
        }
        void EndRow()
        {
            row++;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        Button Tool(string glyph, string tip, Action run, bool enabled)
        {
            var b = Ui.Icon(glyph, tip, run);
            b.IsEnabled = enabled;
            return b;
        }
        // The header and the rows share one grid so the columns line up.
        string[] head = ["#", "Name", "Documents", "Count", "Goes out as", "Placeholder", "Redactions", ""];
        for (int i = 0; i < head.Length; i++)
            Cell(new TextBlock { Text = head[i], Foreground = Ui.Muted, FontSize = 12, FontWeight = FontWeights.SemiBold }, i, true);
        for (int i = 0; i < sources.Count; i++)
        {
            var s = sources[i];
            // A copy of the loop index for the button lambdas, so each one keeps its own row's
            // index.
            int at = i;
            EndRow();
            Band(false);
            string? missing = SourceMissing(_project, s);
            Cell(new TextBlock { Text = (at + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Foreground = Ui.Muted }, 0, false);
            Cell(new TextBlock { Text = s.Name, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = s.Name }, 1, false);
            var docs = new DockPanel();
            docs.Children.Add(Ui.Glyph(s.SavedSearch is not null ? "\uE721" : s.Folder is not null ? "\uE8B7" : s.Tag is not null ? "\uE8EC" : "\uE8A9",
                13, missing is null ? Ui.Brush("Brand") : Ui.Brush("Danger")));
            docs.Children.Add(new TextBlock
            {
                // A source that is gone says so, in the danger colour.
                Text = s.DocumentsText + (missing is null ? "" : " (not in the workspace any more)"),
                Foreground = missing is null ? Ui.Brush("TextStrong") : Ui.Brush("Danger"),
                Margin = new Thickness(7, 0, 0, 0), TextWrapping = TextWrapping.Wrap, ToolTip = s.DocumentsText,
            });
            Cell(docs, 2, false);
            // A missing source shows 0 rather than a count; null from SourceCount shows "When
            // run".
            long? count = missing is null ? SourceCount(s) : 0;
            Cell(new TextBlock { Text = count is { } c ? c.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "When run", Foreground = Ui.Brush("TextStrong") }, 3, false);
            Cell(new TextBlock { Text = s.Produce, Foreground = Ui.Brush("TextStrong") }, 4, false);
            Cell(new TextBlock { Text = s.PlaceholderText, Foreground = s.Placeholder.Length == 0 ? Ui.Muted : Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap }, 5, false);
            Cell(new TextBlock { Text = s.RedactionLayer.Length == 0 ? "Not burned in" : "Burned in", Foreground = s.RedactionLayer.Length == 0 ? Ui.Muted : Ui.Brush("TextStrong") }, 6, false);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(Tool("\uE70F", "Change " + s.Name, () => ChangeProductionSource(item, at), !locked));
            // Up is off for the first row and down for the last, so a move never goes outside the
            // list.
            actions.Children.Add(Tool("\uE74A", "Move " + s.Name + " up (earlier sources win)", () => MoveProductionSource(item, at, -1), !locked && at > 0));
            actions.Children.Add(Tool("\uE74B", "Move " + s.Name + " down", () => MoveProductionSource(item, at, 1), !locked && at < sources.Count - 1));
            actions.Children.Add(Tool("\uE8A9", "Show the documents in " + s.Name, () => ShowSourceDocuments(s), missing is null));
            // The last source can't be removed; a production keeps at least one once it has one.
            actions.Children.Add(Tool("\uE74D", "Remove " + s.Name, () => RemoveProductionSource(item, at), !locked && sources.Count > 1));
            Cell(actions, 7, false);
        }
        // With no sources, one row says what adding is for.
        if (sources.Count == 0)
        {
            EndRow();
            var none = new TextBlock
            {
                Text = "No data sources yet. Add data source says which documents go out.",
                Foreground = Ui.Muted, Margin = new Thickness(8, 12, 8, 12)
            };
            Grid.SetRow(none, row);
            Grid.SetColumnSpan(none, widths.Length);
            table.Children.Add(none);
        }
        var total = ProductionDocumentCount(sources);
        var how = new TextBlock
        {
            Text = total is { } total_
                ? $"{total_:N0} document{(total_ == 1 ? "" : "s")} in all, each counted once."
                : "The total is counted when the production is staged (a saved search has words in it).",
            Foreground = Ui.Muted, Margin = new Thickness(8, 8, 0, 0), FontSize = 12
        };
        var withFoot = new StackPanel();
        withFoot.Children.Add(table);
        withFoot.Children.Add(how);
        AutomationProperties.SetName(table, "Data sources");
        // The compact table has no Add data source bar and no scroll viewer.
        if (compact) return withFoot;
        // "Add data source" and the sources, as one package.
        var pkg = new RibbonActionsPanel(() =>
        [
            new("Data sources", "Add data source", "", "Say which documents these get.", () => AddProductionSource(item), true),
        ])
        {
            Background = Brushes.White,
        };
        pkg.Children.Add(new ScrollViewer { Content = withFoot, Padding = new Thickness(8), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return pkg;
    }

    // The settings card under a Design page: its settings, a tab to each group of fields, and its history.
    private Border SettingsCard(SetItem item, IReadOnlyList<SetItem> all, Action? edit)
    {
        var kind = SetKinds.ProductionSet;
        // One tab per group of fields, read-only, and the history last.
        var tabs = ProductionSettingsTabs(item, all);
        var body = new StackPanel();
        // The title and the one-step edit sit above the tabs.
        var h = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (edit is not null)
        {
            var change = Ui.Secondary("Change settings", edit, "Name, folder, numbering, stamps and sorting.");
            // It docks right before the title is added, so the title fills what is left.
            DockPanel.SetDock(change, Dock.Right);
            h.Children.Add(change);
        }
        h.Children.Add(new TextBlock { Text = "Settings", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(h);
        body.Children.Add(Ui.Tabs(tabs, selected: 0));
        return Ui.Card("", body);
    }

    /// <summary>
    /// Keyed by workspace file and id, so the same id in two open workspaces doesn't collide. With
    /// no project the key begins with "|".
    /// </summary>
    private string ProducingKey(long id) => _project?.FilePath + "|" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private RunningProduction? RunningFor(SetItem item) => Producing.GetValueOrDefault(ProducingKey(item.Id));

    // The placeholder names for the source's Placeholder picker.
    private IReadOnlyList<string> PlaceholderNames() => [.. new ItemStore(_project)
        .All(SetKinds.Placeholder.Key).Select(i => i.Name)];

    // The redaction layers' names, in the order the layers page has them, for a source's "Burned in".
    internal IReadOnlyList<string> RedactionLayerNames() => _project is null ? [] :
        new ItemStore(_project).All(SetKinds.RedactionSet.Key)
            .OrderBy(i => i.Number("order") == 0 && i["order"].Length == 0 ? 10L
                : i.Number("order")).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(i => i.Name).ToList();

    // One production's column of a list row.
    private string ListCellText(SetKind kind, SetItem item, string key) => key switch
    {
        "source_count" => ProductionSources.Read(item).Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
        "box_count" => (_project?.Redactions.CountByLayer().GetValueOrDefault(item.Name) ?? 0)
            .ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
        "designed" => item["sheet"].Length > 0 ? "Yes" : "No",
        // When it was last produced.
        "produced_on" => item.Flag("produced")
            && DateTimeOffset.TryParse(item["produced_on"] is { Length: > 0 } t ? t : item["last_run"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at)
                ? at.LocalDateTime.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture)
                : "",
        // The size of the produced images, blank until it's produced.
        "size" => long.TryParse(item["image_bytes"], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long b) && item.Flag("produced")
            ? Studio.Imaging.Production.ProductionRun.SizeText(b) : "",
        _ => CellText(kind, item, key),
    };

    // Why a production's data sources are locked (the Change, Move and Remove buttons), or null.
    private string? SourcesLockedBecause(SetItem item) => RunningFor(item) is not null
        ? "It's producing now."
        : item.Flag("produced") ? "It's been produced. Use Change and run again to change the data sources."
        : item.Flag("staged") ? "It's staged. Unstage it to change the data sources." : null;

    // Writes the sources back into the production and reopens its page.
    private void SaveSources(SetItem item, List<ProductionSource> list, string what)
    {
        var sets = new ItemStore(_project);
        // The stored item, rather than an older copy the editor handed over.
        var current = sets.Get(item.Id) ?? item;
        sets.Save(ProductionSources.Write(current, list), what);
        ReopenKindItem(SetKinds.ProductionSet, item.Id);
    }

    private ProductionSource? AskSource(IReadOnlyList<ProductionSource> sources,
        ProductionSource start, bool isNew, int index)
        => ProductionSourceDialog.Ask(this, start, isNew, SourceChoices(), PlaceholderNames(), SourceCount,
            [.. sources.Where((_, i) => i != index).Select(s => s.Name)]);

    // Manage data sources: Add data source, Change, Remove, and the up and down arrows.
    private void AddProductionSource(SetItem item)
    {
        var sources = ProductionSources.Read(item);
        var start = new ProductionSource
        {
            Name = ProductionSources.NewName(sources), RedactionLayer = "Every layer", Documents = "",
        };
        var s = AskSource(sources, start, true, -1);
        if (s is not null) SaveSources(item, [.. sources, s], "Added the data source " + s.Name);
    }

    private void ChangeProductionSource(SetItem item, int index)
    {
        var sources = ProductionSources.Read(item);
        // The index came from the table when it was built; the stored list may be shorter by now,
        // so an out-of-range index does nothing.
        if (index < 0 || index >= sources.Count) return;
        var s = AskSource(sources, sources[index], false, index);
        if (s is null) return;
        var list = sources.ToList();
        list[index] = s;
        SaveSources(item, list, "Changed the data source " + s.Name);
    }

    private void RemoveProductionSource(SetItem item, int index)
    {
        var sources = ProductionSources.Read(item);
        if (index < 0 || index >= sources.Count) return;
        if (IdDialog.Show(this, IdDialogKind.Question, "Remove the data source " + sources[index].Name + "?",
            "Its documents won't go out with this production, unless another data source picks them.",
            "Remove", null, "Cancel", null) != IdDialogChoice.Primary) return;
        var list = sources.ToList();
        list.RemoveAt(index);
        // The name is read from sources, not list: after RemoveAt, list[index] is the next source
        // (or out of range for the last one).
        SaveSources(item, list, "Removed the data source " + sources[index].Name);
    }

    private void MoveProductionSource(SetItem item, int index, int by)
    {
        var sources = ProductionSources.Read(item);
        int other = index + by;
        // The same check for a stale index, plus the target position; a move off either end does
        // nothing.
        if (index < 0 || other < 0 || other >= sources.Count) return;
        var list = sources.ToList();
        (list[index], list[other]) = (list[other], list[index]);
        // Names the source at its old index, which is the one that moved; the swap changed only
        // the copy.
        SaveSources(item, list, "Moved the data source " + sources[index].Name + " " + (by < 0 ? "up" : "down"));
    }

    // The source's documents: the saved search's results, or the rows its tag or folder selects.
    private void ShowSourceDocuments(ProductionSource s)
    {
        if (_project is null) return;
        if (s.SavedSearch is { } name && _project.SavedSearches.Find(name) is { } search)
        { ShowPage(Docs, false); UseSavedSearch(search, SavedSearchAction.Show); return; }
        ShowRowsInList([.. SourceRowIds(_project, s)], "documents in " + s.Name);
    }

    // The Production tab: the sources table with its full toolbar.
    private FrameworkElement ProductionSourcesTab(SetItem item)
        => ProductionSourcesTable(item, compact: false);

    // How many documents the sources cover, each counted once. Unknown (null) where a saved search has
    // words in it or is missing; a source that picks nothing stands for the whole workspace.
    private long? ProductionDocumentCount(IReadOnlyList<ProductionSource> sources)
    {
        if (_project is null) return null;
        var ids = new HashSet<long>();
        foreach (var s in sources)
        {
            // A source with no saved search, folder or tag picks every document, so the total is
            // the whole workspace and the other sources can add nothing.
            if (s.SavedSearch is null && s.Folder is null && s.Tag is null) return _project.Grid.Count(null, false);
            if (s.SavedSearch is { } sid)
            {
                var search = _project.SavedSearches.Find(sid);
                // A missing search or one with words has no fixed row set, so the total stays
                // unknown rather than being undercounted.
                if (search is null || search.HasWords) return null;
            }
            // The set makes a document picked by two sources count once; with sources over 10, 20
            // and 25 rows sharing 5, the total is 50.
            ids.UnionWith(SourceRowIds(_project, s));
        }
        return ids.Count;
    }

    // Checks the production and stages it.
    private void StageProduction(SetItem item) => CheckProduction(item, stage: true);

    // What will stop a run, in words. Missing data (a search, tag or folder gone), a placeholder that
    // is gone, a source with no documents, a folder that isn't under a storage location, or numbering
    // from a field with no field picked.
    private List<string> ProductionProblems(SetItem item)
    {
        var problems = new List<string>();
        var sets = new ItemStore(_project);
        var sources = ProductionSources.Read(item);
        if (sources.Count == 0)
            problems.Add("There are no data sources. Add one with Add data source.");
        foreach (var s in sources)
        {
            string? missing = SourceMissing(_project, s);
            // A missing source gets only that one problem; its placeholder and count are not
            // checked.
            if (missing is not null) { problems.Add(s.Name + ": " + missing); continue; }
            if (s.Placeholder.Length > 0 && sets.Find(SetKinds.Placeholder.Key, s.Placeholder) is null)
                problems.Add(s.Name + ": the placeholder " + s.Placeholder + " isn't in the workspace any more.");
            // Zero documents is a stop on its own. A count that isn't known yet stays ready.
            if (SourceCount(s) is 0) problems.Add(s.Name + ": " + s.DocumentsText + " has no documents.");
        }
        var folder = OutputFolderFor(item);
        if (folder is null)
            problems.Add("Save to folder is empty. Pick a folder, or save the workspace so productions can go beside it.");
        else if (!StorageLocations.IsInside(folder))
            problems.Add("Save to folder isn't inside a storage location. Pick a folder inside one of them (" + string.Join(", ", StorageLocations.Active().Select(l => l.Name)) + "), or leave it blank to save in the workspace.");
        if (item["numbering"] == "From a field" && item["number_field"].Length == 0)
            problems.Add("Numbering is From a field, but no field is picked.");
        return problems;
    }

    // Where a production's runs go: its own setting, then Productions/<its name> in the workspace's
    // folder - and null before there's a workspace to put it in.
    private string? OutputFolderFor(SetItem item)
    {
        // Surrounding spaces are trimmed; a setting of only spaces counts as empty and the default
        // folder is used.
        string? own = item["output_folder"].Trim();
        if (own is { Length: > 0 }) return own;
        // The default needs a ready workspace; otherwise null, which the checks report as an empty
        // Save to folder.
        return WorkspaceReady() && _workspace is { } ws ? Path.Combine(ws.Folder, "Productions", SafeName(item.Name)) : null;
    }

    // The name with the characters a file name can't hold replaced by '_', or "Production" if nothing is left.
    private static string SafeName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_'. Trim runs afterwards, so a name made only of spaces
        // ends up empty.
        string safe = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "Production" : safe;
    }
}

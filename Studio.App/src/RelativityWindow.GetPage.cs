/*
 * Drives two pages of the Relativity window: the get page, which picks fields to bring in (by hand
 * or from a saved search's columns) and shows the result of a run, and the load page, which fills
 * its choices from the open workspace and maps the project's columns to writable workspace fields.
 * Both pages read the shared _ws and _client, so they act on whichever workspace is open. The get
 * page keeps its field list in _getItems and reorders it there. The load page keeps its mapping in
 * _loadRows. A mapping is saved per profile and workspace in _recent.LoadMaps and re-applied when
 * the page is filled.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Relativity;
using Studio.Relativity.Connections;
using Studio.Relativity.Export;
using Studio.Relativity.Helpers;
using Studio.Relativity.Http;
using Studio.Relativity.Load;

namespace Studio.App;

public partial class RelativityWindow : Window
{
    /// <summary>
    /// Both this and the ticked-only box re-run the same filter with both inputs, so the list
    /// always reflects the search text and the ticked-only setting together.
    /// </summary>
    private void GetSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter(GetFieldList, GetSearch.Text, GetTickedOnly.IsChecked == true);
    }

    private void GetTickedOnly_Click(object sender, RoutedEventArgs e)
    {
        ApplyFilter(GetFieldList, GetSearch.Text, GetTickedOnly.IsChecked == true);
    }

    /// <summary>Ticks the columns of the saved search in the list below, and says so.</summary>
    private async void GetSearchPicker_Picked(object sender, EventArgs e)
    {
        // Stops any column read still running before anything else, so picking no search, or
        // losing the workspace, also keeps an older reply from changing the ticks.
        _searchColumnsCancel?.Cancel();
        // Kept so that, after the await, the reply can be checked against the workspace that is
        // open by then.
        var ws = _ws;
        if (ws is null || _client is not { } client || GetSearchPicker.SelectedItem is not Choice<int?> choice)
        {
            return;
        }

        // A choice with no value means no saved search. The bar is hidden and the ticks are left
        // alone.
        if (choice.Value is not { } searchId)
        {
            GetFromSearchBar.Visibility = Visibility.Collapsed;
            return;
        }

        // Stored in the field so the next pick can cancel this read.
        var cancel = _searchColumnsCancel = new CancellationTokenSource();
        GetFromSearchSpinner.Visibility = Visibility.Visible;
        GetFromSearchText.Text = $"Reading the columns of “{choice.Text}”…";
        GetFromSearchBar.Visibility = Visibility.Visible;

        try
        {
            IReadOnlyList<int> ids =
                await client.ReadSavedSearchFieldIdsAsync(ws.Workspace.ArtifactId, searchId, cancel.Token);
            // The reply is dropped if this read was superseded or a different workspace was opened
            // while it ran. Reference comparison with the snapshot detects the latter.
            if (cancel.IsCancellationRequested || !ReferenceEquals(_ws, ws))
            {
                return;
            }

            // Keyed by artifact id, so _getItems must hold each field id once for ToDictionary to
            // succeed.
            var byId = _getItems.ToDictionary(i => i.Field.ArtifactId);
            // Keeps the search's column order, drops ids with no field in the list and repeats.
            // For example, ids 7, 3, 7, 99 with no field 99 give the fields for 7 then 3.
            var columns = ids.Where(byId.ContainsKey).Distinct().Select(id => byId[id]).ToList();
            GetFromSearchSpinner.Visibility = Visibility.Collapsed;
            // Checked before anything is unticked, so a search with no usable columns leaves the
            // previous ticks exactly as they were.
            if (columns.Count == 0)
            {
                GetFromSearchText.Text =
                    $"“{choice.Text}” has no field columns to tick, so the fields ticked below are unchanged.";
                return;
            }

            // Unticks everything first, so afterwards the ticked set is exactly the search's
            // columns.
            foreach (var item in _getItems)
            {
                item.IsChecked = false;
            }

            foreach (var column in columns)
            {
                column.IsChecked = true;
            }

            // Keep the others in their order, but show the columns first.
            var kept = _getItems;
            // The search's columns come first, then the rest in their previous order. For example,
            // list A, B, C, D with columns C, A becomes C, A, B, D.
            _getItems = columns.Concat(kept.Except(columns)).ToList();
            // A new list gets its own default view, so the filter is applied again to it.
            GetFieldList.ItemsSource = _getItems;
            ApplyFilter(GetFieldList, GetSearch.Text, GetTickedOnly.IsChecked == true);
            // columns[0] exists because an empty result returned above.
            GetFieldList.ScrollIntoView(columns[0]);
            UpdateGetCount();
            GetFromSearchText.Text =
                $"Ticked the {Plural.Of(columns.Count, "column", null)} in “{choice.Text}”. Tick or untick any others below.";
        }
        catch (OperationCanceledException)
        {
            // A new search or workspace was picked on top of this one; its own reply is what matters.
        }
        catch (RelativityException ex)
        {
            // A cancelled read belongs to an older pick, so it must not overwrite the bar text the
            // newer pick set.
            if (cancel.IsCancellationRequested)
            {
                return;
            }

            GetFromSearchSpinner.Visibility = Visibility.Collapsed;
            GetFromSearchText.Text =
                $"Couldn't read the columns of “{choice.Text}”, so the fields ticked below are unchanged. {ex.Message}";
        }
        catch (HttpRequestException)
        {
            // Same rule as above: only the latest pick may report a failure.
            if (cancel.IsCancellationRequested)
            {
                return;
            }

            GetFromSearchSpinner.Visibility = Visibility.Collapsed;
            GetFromSearchText.Text =
                $"Couldn't reach Relativity to read the columns of “{choice.Text}”. The fields ticked below are unchanged.";
        }
    }

    private void GetAll_Click(object sender, RoutedEventArgs e) => TickShown(GetFieldList, true);

    private void GetNone_Click(object sender, RoutedEventArgs e) => TickShown(GetFieldList, false);

    /// <summary>
    /// Ticks through the list's default view, whose enumeration yields only items that pass the
    /// current filter.
    /// </summary>
    private static void TickShown(ListBox list, bool value)
    {
        if (list.ItemsSource is null)
        {
            return;
        }

        // Whatever the filter is hiding stays as it is.
        foreach (var item in CollectionViewSource.GetDefaultView(list.ItemsSource).Cast<FieldItem>())
        {
            item.IsChecked = value;
        }
    }

    private void GetImagesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The production choices are shown only when produced images are chosen.
        GetProductionPanel.Visibility = Vis(
            GetImagesCombo.SelectedItem is Choice<ImageDownload> { Value: ImageDownload.Produced });
    }

    private void GetBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose where to save the downloaded files" };
        // The dialog starts in the typed folder only if that folder exists. Otherwise it uses its
        // own default.
        if (Directory.Exists(GetFolderBox.Text))
        {
            dialog.InitialDirectory = GetFolderBox.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            GetFolderBox.Text = dialog.FolderName;
        }
    }

    private void RenderGet(RelativityExportResult result, string workspace, string search)
    {
        // A stopped run shows no count tiles, but the source and any new fields and warnings are
        // still listed.
        ResetResult(result.Cancelled ? "Stopped before it finished" : "Brought in from Relativity", result.Summary);
        if (!result.Cancelled)
        {
            // The matched and added counts are always shown, even when zero. The other counts
            // appear only when above zero.
            AddTile("matched in Relativity", result.Total, false);
            AddTile("added", result.Added, false);
            if (result.Updated > 0)
            {
                AddTile("updated", result.Updated, false);
            }

            if (result.Skipped > 0)
            {
                AddTile("left as they were", result.Skipped, false);
            }

            if (result.NativesDownloaded > 0)
            {
                AddTile("natives", result.NativesDownloaded, false);
            }

            if (result.ImagesDownloaded > 0)
            {
                AddTile("images", result.ImagesDownloaded, false);
            }

            if (result.TextFilesWritten > 0)
            {
                AddTile("text files", result.TextFilesWritten, false);
            }
        }

        AddSection("Where from", [$"“{search}” in “{workspace}”."], false);
        if (result.FieldsCreated.Count > 0)
        {
            AddSection("New fields in the workspace", [string.Join(", ", result.FieldsCreated)], false);
        }

        AddSection("Worth knowing", result.Warnings.Items, false);
    }

    /// <summary>Fills in the loading page for the workspace.</summary>
    private void FillLoadPage(WorkspaceData ws)
    {
        // True only for a Server profile. With no profile, the RelativityOne hint and settings
        // apply.
        bool desktop = _profile?.Platform == RelativityPlatform.Server;
        LoadDescription.Text = _client is null ? "" : RelativityLoaders.For(_client).Description;
        LoadServerPathHint.Text = desktop
            ? "Leave blank when the Relativity Desktop Client runs on this computer. Otherwise enter the folder's network path, for example \\\\fileserver\\loads\\Matter1."
            : "RelativityOne reads load files from the workspace's file share. Write them to the share (for example a mapped drive) and enter the same folder as Relativity sees it, for example \\\\files\\T001\\StructuredData\\Import\\Matter1.";

        // Only fixed-length text fields can be identifiers. The automatic choice is offered only
        // when the workspace has no identifier.
        LoadIdentifierCombo.ItemsSource = FieldChoices(
            ws.Fields.Where(f => f.Type == RelativityFieldType.FixedLengthText),
            ws.Identifier is null ? "Work it out automatically" : null);
        Select<Choice<RelativityField>>(LoadIdentifierCombo, c => c.Value?.IsIdentifier == true);

        LoadTextCombo.ItemsSource = FieldChoices(
            ws.Fields.Where(f => f.Type == RelativityFieldType.LongText && !f.IsIdentifier),
            "Don't load text");
        // If no extracted text field is found, text is null. The selector then matches the choice
        // whose value is null, which is "Don't load text".
        var text = FieldMatcher.FindExtractedText(ws.Fields);
        Select<Choice<RelativityField>>(LoadTextCombo, c => c.Value?.ArtifactId == text?.ArtifactId);

        // Defaults to ordinary images.
        var productions = new List<Choice<int?>> { new(null, "No, ordinary images") };
        productions.AddRange(ws.Productions.Select(p => new Choice<int?>(p.ArtifactId, p.Name)));
        LoadProductionCombo.ItemsSource = productions;
        LoadProductionCombo.SelectedIndex = 0;

        var folders = new List<Choice<string?>>
        {
            new(null, "Put every document in the workspace's top folder"),
        };
        // Each choice's value is the project field's name, which the load reads the folder from.
        folders.AddRange(_projectFields.Where(f => f.Type is FieldType.Text or FieldType.SingleChoice or FieldType.FolderPath)
            .Select(f => new Choice<string?>(f.Name, $"Use the folder in “{f.Name}”")));
        LoadFolderCombo.ItemsSource = folders;
        LoadFolderCombo.SelectedIndex = 0;

        LoadEncodingCombo.ItemsSource = new List<Choice<string?>>
        {
            new(null, "Work it out from the files"),
            new("utf-8", "Unicode (UTF-8)"),
            new("utf-16", "Unicode (UTF-16)"),
            new("windows-1252", "Western European (Windows)"),
        };
        LoadEncodingCombo.SelectedIndex = 0;

        var groups = new List<Choice<string?>> { new(null, "Don't fill it in") };
        groups.AddRange(_projectFields
            .Where(f => f.Type is FieldType.Text or FieldType.SingleChoice)
            .Select(f => new Choice<string?>(f.Name, f.Name)));
        LoadGroupCombo.ItemsSource = groups;
        LoadGroupCombo.SelectedIndex = 0;

        // One to four parallel jobs. The box is disabled on Server, so it stays at one at a time
        // there.
        LoadJobsCombo.ItemsSource = Enumerable.Range(1, 4)
            .Select(n => new Choice<int>(n, n == 1 ? "One at a time" : $"{n} at once")).ToList();
        LoadJobsCombo.SelectedIndex = 0;
        LoadJobsCombo.IsEnabled = !desktop;

        // The built-in values first, then the project's own columns.
        List<Choice<RelativityField?>> options = WritableOptions(ws);
        // Every row shares the same options list. Built-in sources are typed as text. The link
        // field is left out, compared ignoring case.
        _loadRows = BuiltInSources
            .Select(b => new MapRow(b.Source, b.Target, FieldType.Text, options))
            .Concat(_projectFields
                .Where(f => !string.Equals(f.Name, LinkField, StringComparison.OrdinalIgnoreCase))
                .Select(f => new MapRow(f.Name, f.Name, f.Type, options)))
            .ToList();
        LoadMapGrid.ItemsSource = _loadRows;

        LoadKeyCombo.ItemsSource = FieldChoices(
            ws.Fields.Where(f => f.Type is RelativityFieldType.FixedLengthText or RelativityFieldType.WholeNumber && !f.IsIdentifier),
            "The identifier field");
        LoadKeyCombo.SelectedIndex = 0;

        LoadCopyFiles.Visibility = Vis(desktop);

        // Each fill resets the destination to the top folder, so a folder picked in another
        // workspace is not carried over.
        _loadDestination = null;
        LoadDestinationText.Text = "The workspace's top folder";
        // Automatic matches come first, then the saved mapping overrides them for any source it
        // records.
        MatchRows(_loadRows, ws);
        ApplySavedMap(ws);
    }

    /// <summary>The key this workspace's saved mapping is kept under.</summary>
    private string? MapKey(WorkspaceData ws) =>
        _profile is null ? null : RelativityRecent.MapKey(_profile.Name, ws.Workspace.Name);

    private void ApplySavedMap(WorkspaceData ws)
    {
        string? key = MapKey(ws);
        // Without a profile there is no key, so nothing is restored.
        if (key is null || !_recent.LoadMaps.TryGetValue(key, out Dictionary<string, string>? saved))
        {
            return;
        }

        foreach (MapRow row in _loadRows)
        {
            if (saved.TryGetValue(row.Source, out string? target))
            {
                // An empty saved target means the row was deliberately not sent. A name no longer
                // in the workspace also gives null through FirstOrDefault. Rows missing from the
                // saved map keep their automatic match.
                row.Pick(target.Length == 0
                    ? null
                    : ws.Fields.FirstOrDefault(f => string.Equals(f.Name, target, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }

    private void SaveMap(WorkspaceData ws)
    {
        string? key = MapKey(ws);
        if (key is not null)
        {
            // Replaces the whole saved entry. Unmapped rows are stored as an empty name, so they
            // come back as not sent rather than being matched again.
            _recent.LoadMaps[key] = _loadRows.ToDictionary(
                r => r.Source, r => r.Target?.Name ?? "", StringComparer.OrdinalIgnoreCase);
        }
    }

    private void LoadDestination_Click(object sender, RoutedEventArgs e)
    {
        if (_ws is null || _client is null)
        {
            return;
        }

        var window = new RelativityFolderWindow(_client, _ws.Workspace.ArtifactId, _ws.Workspace.Name) { Owner = this };
        // Cancelling the dialog, or closing it with nothing picked, keeps the current destination.
        if (window.ShowDialog() != true || window.Picked is not { } picked)
        {
            return;
        }

        // An empty path is the workspace's top folder, stored as null like the default.
        _loadDestination = picked.PathBelowWorkspaceRoot.Length == 0 ? null : picked;
        LoadDestinationText.Text = picked.PathBelowWorkspaceRoot.Length == 0 ? "The workspace's top folder" : picked.PathBelowWorkspaceRoot;
    }

    /// <summary>
    /// Identifier fields and types that cannot be written are left out, and the not-sent choice is
    /// added.
    /// </summary>
    private static List<Choice<RelativityField?>> WritableOptions(WorkspaceData ws) =>
        FieldChoices(ws.Fields.Where(f => RelativityFieldTypes.IsWritable(f.Type) && !f.IsIdentifier),
            "(don't send)");

    /// <summary>
    /// Every row is re-picked, so a row with no match is set to null, clearing any earlier pick.
    /// </summary>
    private static void MatchRows(List<MapRow> rows, WorkspaceData ws)
    {
        Dictionary<string, RelativityField> matches = FieldMatcher.MatchForWriting(
            rows.Select(r => (r.Source, r.SourceType)), ws.Fields);
        foreach (MapRow row in rows)
        {
            row.Pick(matches.GetValueOrDefault(row.Source));
        }
    }

    private void LoadMatch_Click(object sender, RoutedEventArgs e)
    {
        if (_ws is not null)
        {
            MatchRows(_loadRows, _ws);
        }
    }

    private void LoadClear_Click(object sender, RoutedEventArgs e)
    {
        foreach (MapRow row in _loadRows)
        {
            row.Pick(null);
        }
    }

    private void LoadModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The extra choices are shown only for append or overlay loads.
        LoadMultiPanel.Visibility = Vis(LoadModeCombo.SelectedItem is Choice<LoadMode> { Value: LoadMode.Append or LoadMode.Overlay });
    }

    private void LoadBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose where to write the load files" };
        // As on the get page, the dialog starts in the typed folder only when it exists.
        if (Directory.Exists(LoadStagingBox.Text))
        {
            dialog.InitialDirectory = LoadStagingBox.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            LoadStagingBox.Text = dialog.FolderName;
        }
    }
}

/*
 * Runs the window's long jobs: it reads a picked workspace to fill the pages, and it exports a Get
 * into the open project. RunBusyAsync lets one run go at a time through the shared _busy source,
 * which Close_Click cancels and UpdateFooter reads. LoadWorkspaceAsync keeps its own _listCancel
 * and checks _client, so a read that a newer one replaced leaves the pages and the loading panel
 * alone. RunGetAsync builds export options from the Get page's pickers, validates them, saves the
 * choices, then hands the export to RunBusyAsync. Small helpers turn fields and scopes into combo
 * choices and read back what was picked.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity;
using Studio.Relativity.Export;
using Studio.Relativity.Http;

namespace Studio.App;

/// <summary>
/// The Relativity window's runs: reading a workspace, bringing its documents in, and the busy
/// state every run goes through; with the pickers' small helpers.
/// </summary>
public partial class RelativityWindow
{
    // ----- A run at a time -----

    /// <summary>
    /// Runs one job with the footer's Close turned into Cancel and its progress in the status
    /// line; a failure is shown under <paramref name="failure"/>.
    /// </summary>
    private async Task RunBusyAsync(string title, string failure, Func<CancellationToken, Progress<ImportProgress>, Task> work)
    {
        // A second run asked for while one is going is dropped, not queued.
        if (_busy is not null) return;
        // The finally below runs before this using disposes the source, so _busy is already null
        // by then and Close_Click can't cancel a disposed source.
        using var busy = _busy = new CancellationTokenSource();
        ProblemText.Text = "";
        StatusText.Text = title + "…";
        // The check drops reports that arrive after this run has ended, so they can't overwrite
        // "Stopped." or a later run's status; a Fraction of 0.42 shows as the stage followed by 42
        // percent.
        var progress = new Progress<ImportProgress>(p =>
        {
            if (_busy == busy) StatusText.Text = p.Fraction is { } fraction ? $"{p.Stage} ({fraction:P0})" : p.Stage;
        });
        // UpdateFooter reads _busy, so _busy has to be set before this call for Cancel to show.
        UpdateFooter();
        try
        {
            // Only the exception types listed below are caught; any other type passes on to the
            // caller.
            await work(busy.Token, progress);
        }
        catch (OperationCanceledException)
        {
            // Close_Click's Cancel ends up here when the work honours the token.
            StatusText.Text = "Stopped.";
        }
        catch (Exception ex) when (ex is RelativityException or HttpRequestException or InvalidOperationException or IOException
            or UnauthorizedAccessException or System.Data.Common.DbException)
        {
            StatusText.Text = "";
            // Network failures get a plain message with the raw exception text as details; a
            // RelativityException gives its own Detail; any other caught type gives no details.
            IdDialog.Show(this, IdDialogKind.Problem, failure,
                ex is HttpRequestException ? "Couldn't reach Relativity. Check the address and your network." : ex.Message, "OK",
                details: (ex as RelativityException)?.Detail ?? (ex is HttpRequestException ? ex.Message : null));
        }
        finally
        {
            // Cleared before UpdateFooter, so the footer goes back to Close.
            _busy = null;
            UpdateFooter();
        }
    }

    /// <summary>While a run is going, Close stops it; otherwise it closes the window.</summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_busy is not null)
        {
            // Cancel only asks the run to stop; _busy is cleared by RunBusyAsync once the work has
            // actually ended.
            _busy.Cancel();
            return;
        }
        Close();
    }

    /// <summary>
    /// Any page not listed, the connections page included, opens the connections topic.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e) => HelpTopics.Show(this, _page switch
    {
        RelativityPage.Get => HelpTopics.RelativityGet,
        RelativityPage.Load => HelpTopics.RelativityLoad,
        RelativityPage.Overlay => HelpTopics.RelativityOverlay,
        RelativityPage.ProductionCheck => HelpTopics.RelativityProductionCheck,
        _ => HelpTopics.RelativityConnections,
    });

    private void SetBarStatus(string text, bool problem = false, string? detail = null, bool addLink = false)
    {
        BarStatusText.Text = text;
        // A null detail clears any earlier tooltip; BarLink shows only when addLink is true.
        BarStatusText.Foreground = (Brush)FindResource(problem ? "Danger" : "TextMuted");
        BarStatusText.ToolTip = detail;
        BarLink.Visibility = Vis(addLink);
    }

    // ----- The workspace -----

    /// <summary>
    /// Reads the workspace's document fields, saved searches and productions, and fills every
    /// page from them. A newer pick or connection cancels it.
    /// </summary>
    private async Task LoadWorkspaceAsync(RelativityClient client, RelativityWorkspace workspace)
    {
        // Kept in _listCancel so a newer read can stop this one, and so the finally can tell
        // whether this read is still the current one.
        var cancel = new CancellationTokenSource();
        _listCancel = cancel;
        // With _ws null, RunGetAsync returns at once until this read completes.
        _ws = null;
        // Results from the previous workspace are dropped for all four pages.
        _results.Remove(RelativityPage.Get);
        _results.Remove(RelativityPage.Load);
        _results.Remove(RelativityPage.Overlay);
        _results.Remove(RelativityPage.ProductionCheck);
        ClearWorkspacePages();
        SetBarStatus("");
        SetLoading(("Reading the workspace", $"Reading the fields, saved searches and productions of “{workspace.Name}”."));
        try
        {
            // The three reads run one after another, each stopping on the same token.
            var fields = await client.ListDocumentFieldsAsync(workspace.ArtifactId, cancel.Token);
            var searches = await client.ListSavedSearchesAsync(workspace.ArtifactId, cancel.Token);
            var productions = await client.ListProductionsAsync(workspace.ArtifactId, cancel.Token);
            // A read that was cancelled, or that belongs to a client no longer current, returns
            // without touching the pages; the finally still runs.
            if (cancel.IsCancellationRequested || _client != client) return;
            var ws = new WorkspaceData(workspace, fields, searches, productions);
            _ws = ws;
            if (_profile is not null)
            {
                // One remembered workspace per profile name, saved to disk straight away.
                _recent.Workspaces[_profile.Name] = workspace.Name;
                _recent.Save(_recentPath);
            }
            FillGetPage(ws);
            FillLoadPage(ws);
            FillOverlayPage(ws);
            FillCheckPage(ws);
        }
        catch (OperationCanceledException) { }
        catch (RelativityException ex) { if (_client == client) SetBarStatus(ex.Message, true, ex.Detail); }
        catch (HttpRequestException ex) { if (_client == client) SetBarStatus("Couldn't reach Relativity. Check the address and your network.", true, ex.Message); }
        finally
        {
            // Only the read still current takes the loading panel down; a newer one owns it.
            if (_listCancel == cancel)
            {
                _listCancel = null;
                // Runs on success and on failure alike, but only for the current read.
                SetLoading(null);
            }
            // The source is disposed in every case, even when a newer read has replaced it.
            cancel.Dispose();
        }
    }

    /// <summary>Empties what the pages show of a workspace, so none of it outlives the workspace.</summary>
    private void ClearWorkspacePages()
    {
        // Unbinding each combo also clears its selection, so no field from the old workspace stays
        // picked.
        foreach (var combo in new[] { GetTypeCombo, GetIdentifierCombo, GetParentCombo, GetTextCombo, GetProductionCombo,
                     LoadIdentifierCombo, LoadTextCombo, LoadProductionCombo, LoadFolderCombo, LoadEncodingCombo, LoadGroupCombo,
                     LoadJobsCombo, LoadKeyCombo, OverlayKeyCombo, OverlayProjectKeyCombo, CheckProductionCombo,
                     CheckProjectKeyCombo, CheckPrivilegeCombo })
            combo.ItemsSource = null;
        GetSearchPicker.Items = null;
        GetFieldList.ItemsSource = null;
        GetFieldCount.Text = "";
        GetFromSearchBar.Visibility = Visibility.Collapsed;
        LoadMapGrid.ItemsSource = null;
        OverlayMapGrid.ItemsSource = null;
        CheckCodingList.ItemsSource = null;
    }

    // ----- Get -----

    /// <summary>Brings the picked search's documents (or the picked kind's records) into the project.</summary>
    private async Task RunGetAsync()
    {
        // Needs a loaded workspace, a client and a project path; if any is missing, nothing
        // happens and no message is shown.
        if (_ws is not { } ws || _client is not { } client || _projectPath is not { } path) return;
        var type = (GetTypeCombo.SelectedItem as Choice<RelativityObjectType?>)?.Value;
        // No kind picked, or a document kind, means a document export; any other kind exports its
        // records, and search, parent, text, natives and images are then left unset.
        var documents = type is null || type.IsDocument;
        var search = GetSearchPicker.SelectedItem as Choice<int?>;
        // Images default to none when nothing is picked.
        var images = documents ? (GetImagesCombo.SelectedItem as Choice<ImageDownload>)?.Value ?? ImageDownload.None : ImageDownload.None;
        var options = new RelativityExportOptions
        {
            WorkspaceId = ws.Workspace.ArtifactId,
            ObjectType = type,
            SavedSearchId = documents ? search?.Value : null,
            IdentifierField = PickedField(GetIdentifierCombo),
            Fields = _getItems?.Where(i => i.IsChecked).Select(i => i.Field).ToList() ?? [],
            ParentField = documents ? PickedField(GetParentCombo) : null,
            TextFileField = documents ? PickedField(GetTextCombo) : null,
            DownloadNatives = documents && GetNatives.IsChecked == true,
            Images = images,
            ProductionId = images == ImageDownload.Produced ? (GetProductionCombo.SelectedItem as RelativityProduction)?.ArtifactId : null,
            FilesFolder = string.IsNullOrWhiteSpace(GetFolderBox.Text) ? null : GetFolderBox.Text.Trim(),
        };
        var problems = options.Validate();
        // Each message from Validate is joined with a space into ProblemText, and the run doesn't
        // start.
        if (problems.Count > 0)
        {
            ProblemText.Text = string.Join(" ", problems);
            return;
        }

        // Kept before the run, so the choices are there next time even if it fails.
        _recent.GetFields = options.Fields.Select(f => f.Name).ToList();
        // The text field and natives are remembered only for document runs, so a records run
        // leaves the last document choices as they were.
        if (documents)
        {
            _recent.GetTextField = options.TextFileField?.Name;
            _recent.GetNatives = options.DownloadNatives;
        }
        _recent.FilesFolder = options.FilesFolder;
        _recent.Save(_recentPath);

        // With no search picked this reads "Every document in the workspace"; a kind whose Name is
        // X gives "Every X record".
        var from = documents ? search?.Text ?? "Every document in the workspace" : $"Every {type!.Name} record";
        var exporter = new RelativityExporter(client);
        await RunBusyAsync("Bringing the documents in", "The documents didn't come in", async (token, progress) =>
        {
            // Opening the project and exporting run off the UI thread; the project is disposed as
            // soon as the export returns.
            var result = await Task.Run(async () =>
            {
                using var project = Project.Open(path);
                return await exporter.ExportAsync(project, options, progress, token);
            });
            // Back on the UI thread here, after the awaited export.
            StatusText.Text = "";
            // The |= keeps an earlier run's change flag set when this run changed nothing.
            ProjectChanged |= result.Added + result.Updated > 0 || result.FieldsCreated.Count > 0;
            ResultMessage = result.Summary;
            // The result page is built later by the delegate, from this run's result and labels.
            ShowResult(RelativityPage.Get, new PageResult(() => RenderGet(result, ws.Workspace.Name, from)) { BackText = "Get more" });
        });
    }

    // ----- The pickers -----

    /// <summary>The fields as choices, with a first entry standing for none when <paramref name="none"/> is given.</summary>
    private static List<Choice<RelativityField?>> FieldChoices(IEnumerable<RelativityField> fields, string? none = null)
    {
        var choices = new List<Choice<RelativityField?>>();
        // The none entry carries a null value, so PickedField returns null for it.
        if (none is not null) choices.Add(new(null, none));
        choices.AddRange(fields.Select(f => new Choice<RelativityField?>(f, f.Name)));
        return choices;
    }

    /// <summary>Picks the first entry that matches; where none does, the first entry.</summary>
    private static void Select<T>(ComboBox combo, Func<T, bool> match) where T : class
    {
        var items = combo.Items.OfType<T>().ToList();
        // When the combo holds no T items, the selection becomes null.
        combo.SelectedItem = items.FirstOrDefault(match) ?? items.FirstOrDefault();
    }

    private static void Select(ComboBox combo, Func<Choice<RelativityField?>, bool> match) => Select<Choice<RelativityField?>>(combo, match);

    /// <summary>
    /// Null when nothing is picked, or when the none entry is.
    /// </summary>
    private static RelativityField? PickedField(ComboBox combo) => (combo.SelectedItem as Choice<RelativityField?>)?.Value;

    private static string? PickedText(ComboBox combo) => (combo.SelectedItem as Choice<string?>)?.Value;

    /// <summary>
    /// Falls back to the first scope, so _scopes needs at least one entry.
    /// </summary>
    private Scope PickedScope(ComboBox combo) => (combo.SelectedItem as Choice<Scope>)?.Value ?? _scopes[0];

    private List<Choice<Scope>> ScopeChoices() => _scopes.Select(s => new Choice<Scope>(s, s.Text)).ToList();

    /// <summary>The DocIDs of the scope's rows; null for every document.</summary>
    private static IReadOnlySet<string>? DocIdsFor(Project project, Scope scope)
    {
        // Null rows stand for every document, and the result is null to match.
        if (scope.Rows is null) return null;
        // A set makes each lookup cheap while every document is walked, and repeated row ids
        // collapse.
        var rows = scope.Rows.ToHashSet();
        // DocIDs are gathered into a set, so a DocID shared by two matching rows counts once.
        return project.Documents.All(DocumentParts.None).Where(d => rows.Contains(d.RowId)).Select(d => d.DocId).ToHashSet();
    }
}

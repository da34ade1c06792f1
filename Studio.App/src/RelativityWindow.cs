using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Studio.Core.Storage;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Formats;
using Studio.Relativity;
using Studio.Relativity.Connections;
using Studio.Relativity.Helpers;
using Studio.Relativity.Http;
using Studio.Relativity.Production;

namespace Studio.App;

public partial class RelativityWindow : Window
{
    /// <summary>
    /// The project's fields, by name and type, which can relate a document to a row.
    /// </summary>
    private List<(string Name, FieldType Type)>? _projectFields;

    // The coding fields the check compares.
    private List<FieldItem>? _codingItems;

    // Counts the reads of the privilege choices; only the newest one fills the page.
    private int _choicesVersion;
    private ConnectionProfile? _editing;
    private string? _testDetail;

    // What the Get page pulls.
    private List<FieldItem>? _getItems;

    // A catalogue being filled into the pickers, which is not an edit.
    private bool _filling;

    // What is reading each picker's object types, and what is reading each picker's fields.
    private CancellationTokenSource? _typeFieldsCancel;
    private CancellationTokenSource? _searchColumnsCancel;

    // The field whose value has to be on both sides before two sets can be lined up.
    private const string LinkField = "Relativity Artifact ID";

    // The rows the load will bring across, and the rows the picker has put
    // across since. The second set stays separate: where the same field is
    // offered twice, the one the person picked must be the one mapped, not the
    // first row of that name.
    private List<MapRow>? _loadRows;
    private List<MapRow>? _overlayRows;
    private (RelativityFolder Folder, string Field)? _loadDestination;

    private readonly string? _projectPath;
    private readonly IReadOnlyList<Scope> _scopes;
    private readonly ConnectionStore _store;
    private readonly RelativityRecent _recent;
    private readonly string _recentPath;
    private readonly Dictionary<RelativityPage, PageResult> _results = new();
    private RelativityPage _page;
    private ConnectionProfile? _profile;
    private RelativityClient? _client;
    private WorkspaceData? _ws;
    private CancellationTokenSource? _listCancel;
    private CancellationTokenSource? _busy;
    private bool _suppress;
    private (string Title, string Text)? _loading;
}

public partial class RelativityWindow
{
    // That workspace's productions, the project fields offered as what to look
    // up by, the coding fields to compare, and the fields which can say a
    // document is privileged, with the one used last time chosen again.
    private void FillCheckPage(WorkspaceData ws)
    {
        CheckProductionCombo.ItemsSource = ws.Productions;
        if (ws.Productions.Count > 0)
            CheckProductionCombo.SelectedIndex = 0;

        // The null key stands for DocID and is always first, so the picker has a choice even when
        // the project has no text fields.
        var projectKeys = new List<Choice<string?>> { new(null, "DocID") };
        projectKeys.AddRange(_projectFields!.Where(f => f.Type is FieldType.Text or FieldType.LongText).Select(f => new Choice<string?>(f.Name, f.Name)));
        CheckProjectKeyCombo.ItemsSource = projectKeys;
        CheckProjectKeyCombo.SelectedIndex = 0;

        _codingItems = ws.Fields.Where(f => !f.IsIdentifier && f.Type != RelativityFieldType.File).Select(f => new FieldItem(f)).ToList();
        CheckCodingList.ItemsSource = _codingItems;
        ApplyFilter(CheckCodingList, CheckSearch.Text);

        CheckPrivilegeCombo.ItemsSource = FieldChoices(ws.Fields.Where(f => f.Type is RelativityFieldType.SingleObject or RelativityFieldType.YesNo or RelativityFieldType.SingleChoice or RelativityFieldType.MultipleChoice), "Don't check privilege");
        // The field used last time is chosen again by name; where it isn't in this workspace, the
        // matcher's guess is used, and where neither finds one, the match is on a null ID and
        // picks the entry whose value is null.
        var priv = ws.Fields.FirstOrDefault(f => FieldMatcher.SameName(f.Name, _recent.PrivilegeField ?? "")) ?? FieldMatcher.FindPrivilege(ws.Fields);
        Select<Choice<RelativityField?>>(CheckPrivilegeCombo, c => c.Value?.ArtifactId == priv?.ArtifactId);
    }

    private void CheckSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter(CheckCodingList, CheckSearch.Text);
    private void CheckNone_Click(object sender, RoutedEventArgs e) { foreach (var item in _codingItems!) item.IsChecked = false; }
    /// <summary>
    /// The project key only applies when matching by identifier; with Bates matching it is sent as
    /// null.
    /// </summary>
    private void CheckMatch_Click(object sender, RoutedEventArgs e) => CheckProjectKeyCombo.IsEnabled = CheckByIdentifier.IsChecked == true;

    /// <summary>
    ///     Offers the chosen privilege field's choices to tick as withheld: what
    ///     was ticked last time, or failing that, whatever reads as a withhold.
    ///     Where the choices can't be read, the values are typed instead.
    /// </summary>
    private async void CheckPrivilegeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each run takes a new number; after the await, a run whose number is no longer the newest
        // leaves the page alone, so a slow read for an earlier field can't overwrite the choices
        // of the one picked since.
        var version = ++_choicesVersion;
        var chosen = PickedField(CheckPrivilegeCombo);
        CheckWithheldPanel.Visibility = Vis(chosen != null);
        CheckWithheldList.Visibility = Visibility.Collapsed;
        CheckWithheldBox.Visibility = Visibility.Collapsed;
        CheckWithheldList.ItemsSource = null;
        if (chosen == null || _ws == null || _client == null) return;

        // Compared without case, so a choice renamed only in case still comes back ticked.
        var remembered = new HashSet<string>(_recent.WithheldValues, StringComparer.OrdinalIgnoreCase);
        // A yes/no field has nothing to tick or type: Yes alone marks privilege, so the withheld
        // list stays empty for it.
        if (chosen.Type == RelativityFieldType.YesNo)
        {
            CheckWithheldLabel.Visibility = Visibility.Collapsed;
            CheckWithheldHint.Text = "Documents coded Yes count as privileged.";
            return;
        }
        CheckWithheldLabel.Visibility = Visibility.Visible;

        if (chosen.Type is RelativityFieldType.SingleChoice or RelativityFieldType.MultipleChoice)
        {
            CheckWithheldHint.Text = "Reading the choices…";
            IReadOnlyList<RelativityChoice>? choices = null;
            try { choices = await _client.ListChoicesAsync(_ws.Workspace.ArtifactId, chosen); }
            catch (RelativityException) { }
            catch (OperationCanceledException) { }
            // A failed or cancelled read leaves choices null and falls through to the typed box
            // below, so the page is never left with nothing to tick or type.
            if (version != _choicesVersion) return;   // another choice was made meanwhile

            if (choices is { Count: > 0 })
            {
                // Remembered values win outright when there are any, even if none of them is among
                // this field's choices; only with nothing remembered does the wording guess which
                // choices withhold.
                CheckWithheldList.ItemsSource = choices
                    .Select(c => new ValueItem(c.Name) { IsChecked = remembered.Count > 0 ? remembered.Contains(c.Name) : LooksWithheld(c.Name) })
                    .ToList();
                CheckWithheldList.Visibility = Visibility.Visible;
                CheckWithheldHint.Text = "Tick the choices that mean the document must not be produced. Tick none to count any choice.";
                return;
            }
        }

        CheckWithheldBox.Visibility = Visibility.Visible;
        CheckWithheldBox.Text = string.Join("; ", _recent.WithheldValues);
        CheckWithheldHint.Text = "Separate several values with semicolons, for example Privileged - Withhold; Attorney-Client. Leave it blank to count any value.";
    }

    /// <summary>
    ///     Whether a choice reads as withholding the document: it says withhold,
    ///     or it says privileged without saying not or redacted.
    /// </summary>
    private static bool LooksWithheld(string choice) =>
        choice.Contains("withh", StringComparison.OrdinalIgnoreCase)
        || choice.Contains("privileged", StringComparison.OrdinalIgnoreCase) && !choice.Contains("not", StringComparison.OrdinalIgnoreCase) && !choice.Contains("redact", StringComparison.OrdinalIgnoreCase);

    // What the person has decided counts as withheld: the ticked choices, or
    // whatever was typed where the choices could not be read.
    private List<string> WithheldValues()
    {
        // Only the visible control counts, so a list left from an earlier field can't feed the
        // check once the typed box has replaced it.
        if (CheckWithheldList.Visibility == Visibility.Visible && CheckWithheldList.ItemsSource is IEnumerable<ValueItem> values)
            return values.Where(i => i.IsChecked).Select(i => i.Name).ToList();
        if (CheckWithheldBox.Visibility == Visibility.Visible)
            return CheckWithheldBox.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return [];
    }


    private async Task RunCheckAsync()
    {
        if (_ws == null || _client == null || _projectPath == null) return;
        if (CheckProductionCombo.SelectedItem is not RelativityProduction production)
        {
            ProblemText.Text = _ws.Productions.Count == 0 ? "This workspace has no productions." : "Choose the production to check.";
            return;
        }

        var options = new ProductionCheckOptions
        {
            WorkspaceId = _ws.Workspace.ArtifactId,
            ProductionId = production.ArtifactId,
            IdentifierField = _ws.Identifier,
            MatchBy = CheckByBates.IsChecked == true ? ProductionMatch.BeginBates : ProductionMatch.Identifier,
            ProjectKeyField = CheckByBates.IsChecked == true ? null : PickedText(CheckProjectKeyCombo),
            PrivilegeField = PickedField(CheckPrivilegeCombo),
            WithheldValues = WithheldValues(),
            AllowRedacted = CheckAllowRedacted.IsChecked == true,
            CodingFields = _codingItems!.Where(i => i.IsChecked).Select(i => i.Field).ToList(),
        };

        // Saved before the run, so the choice is kept even if the check fails or is cancelled. The
        // withheld values are only replaced when a privilege field is set, so picking none keeps
        // the last list for next time.
        _recent.PrivilegeField = options.PrivilegeField?.Name;
        if (options.PrivilegeField != null) _recent.WithheldValues = options.WithheldValues;
        _recent.Save(_recentPath);

        var check = new ProductionCheck(_client);
        await RunBusyAsync("Reading the production", "The check didn't finish", async (token, progress) =>
        {
            // The check sets the production against the project, so the project is open for it.
            using var project = Project.Open(_projectPath);
            var result = await check.RunAsync(project, options, progress, token);
            var rows = ProductionCheckReport.Rows(result);
            var toCheck = rows.Select(r => r.ProjectDocId).OfType<string>().Distinct().ToList();

            // The result offers the report, and the project's documents it names to be checked in
            // the main window.
            Dispatcher.Invoke(() => ShowResult(RelativityPage.ProductionCheck, new PageResult(() => RenderCheck(result, rows))
            {
                Primary = ("Save the report…", () => SaveCheckReport(result), true),
                Extra1 = toCheck.Count > 0 ? ("Check these documents", () => { DocumentsToCheck = toCheck; Close(); }) : null,
            }));
        });
    }

    // The result reads as a report: a tile per kind of finding with its count,
    // the findings and what is worth knowing, and the findings grid where
    // there are rows to show.
    private void RenderCheck(ProductionCheckResult result, List<ProductionFindingRow> rows)
    {
        // A production with nothing produced is not called clean even if no findings came back.
        ResetResult(result.Clean && result.Produced > 0
            ? "Nothing needs looking at"
            : "The check found things to look at", result.ProductionName);

        AddTile("produced", result.Produced);
        AddTile("in the workspace", result.Matched);
        // These four tiles take the extra flag; the two plain counts above do not.
        AddTile("produced, not in the workspace", result.NotInProject.Count, true);
        AddTile("in the workspace, not produced", result.NotInProduction.Count, true);
        AddTile("Bates numbers differ", result.BatesMismatches.Count, true);
        AddTile("privileged but produced", result.PrivilegedProduced.Count, true);

        AddSection("Findings", result.Findings);
        AddSection("Worth knowing", result.Warnings.Items);

        // The grid and its row sizes are only changed when there are rows, so the text result
        // keeps the whole area otherwise.
        if (rows.Count > 0)
        {
            FindingsGrid.ItemsSource = rows.Select(r => new { a = r.Finding, b = r.Document, c = r.BeginBates, d = r.EndBates, e = r.Detail }).ToList();
            FindingsGrid.Visibility = Visibility.Visible;
            ResultTextRow.Height = GridLength.Auto;
            ResultGridRow.Height = new GridLength(1, GridUnitType.Star);
            ResultScroll.MaxHeight = 200;   // the grid has to be in view, not the whole window down it
        }
    }

    // The project's own branding where there is a project, the firm's otherwise.
    private ReportBranding BrandingForReports()
    {
        // Each report opens the project briefly and disposes it at once, so nothing stays open
        // between saves.
        if (_projectPath == null) return FirmBranding.Load();
        using var project = Project.Open(_projectPath);
        return WorkspaceBranding.Resolve(project);
    }

    private ReportContext ReportContextFor(string title)
    {
        if (_projectPath == null) return new ReportContext { Title = title };
        using var project = Project.Open(_projectPath);
        return ReportContext.For(title, project);
    }

    /// <summary>
    ///     Saves the check as a workbook or a CSV, where the person asks for it.
    /// </summary>
    private void SaveCheckReport(ProductionCheckResult result)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the production check",
            FileName = $"Production check {Safe(result.ProductionName)} {DateTime.Now:yyyy-MM-dd}",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The chosen file type's extension decides the format, and the branding and context
            // are read only after the person has picked a file.
            ProductionCheckReport.Write(result, dialog.FileName, BrandingForReports(), ReportContextFor($"Production check: {result.ProductionName}"));
            StatusText.Text = $"Saved {dialog.FileName}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "The report wasn't saved", exception.Message, "OK");
        }
    }

    // Production names may hold characters a file name can't; those become underscores.
    private static string Safe(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    // ---- connections -------------------------------------------------------

    private void LoadConnectionList(string? select)
    {
        List<ConnectionRow> rows;
        // A store that can't be read shows its message and an empty list rather than closing the
        // window.
        try { rows = _store.List().Select(p => new ConnectionRow(p)).ToList(); }
        catch (InvalidDataException exception) { rows = []; ProblemText.Text = exception.Message; }

        ConnectionList.ItemsSource = rows;
        NoConnectionsText.Visibility = Vis(rows.Count == 0);

        // A name asked for by the caller is picked if present; if it isn't, nothing is picked and
        // a new connection opens. Only with no name asked for does the last used connection, then
        // the first, get chosen.
        var pick = rows.FirstOrDefault(r => string.Equals(r.Name, select, StringComparison.OrdinalIgnoreCase))
                   ?? (select != null ? null : rows.FirstOrDefault(r => string.Equals(r.Name, _recent.Connection, StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault());
        if (pick != null) ConnectionList.SelectedItem = pick;
        else EditConnection(null);
    }

    private void ConnectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection, as a new connection does, gives no row here and so leaves the
        // blank form in place.
        if (ConnectionList.SelectedItem is ConnectionRow row)
            EditConnection(row.Profile);
    }

    private void NewConnection_Click(object sender, RoutedEventArgs e)
    {
        ConnectionList.SelectedItem = null;
        EditConnection(null);
        ConnName.Focus();
    }
}

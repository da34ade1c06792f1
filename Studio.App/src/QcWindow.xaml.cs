/*
 * Sets up, runs and shows quality-control checks on one project, in a window with a setup view and
 * a results view. The constructor builds one CheckItem per check from QcChecks, seeding ticks and
 * options from the set last saved on this computer. Run_Click saves that set, reopens the project
 * by its path on a worker thread and hands the ticked checks to QcRunner. ShowReport then fills
 * the summary list, count tables and findings grid from the QcReport, which is kept in _report for
 * filtering, saving and follow-up. While a run is going, _cancel is non-null, and the close and
 * cancel paths rely on that.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Studio.Core;
using Studio.Core.Storage;
using Studio.Qc;

namespace Studio.App;

public partial class QcWindow : Window
{
    /// <summary>
    /// Rewritten on every press of Run, before the run starts, and read only once, when the window
    /// is built.
    /// </summary>
    private static readonly string LastSetFile =
        Path.Combine(AppFolders.Roaming, "Valvarex", "Last QC set.begqc");

    private readonly string _projectPath;
    /// <summary>
    /// A copy of each field's name and type, taken from the project so that options forms can list
    /// fields.
    /// </summary>
    private readonly IReadOnlyList<(string Name, Studio.Core.Model.FieldType Type)> _fields;
    private readonly List<CheckItem> _checks;
    /// <summary>
    /// Non-null only between the start and end of a run; Cancel_Click and OnClosing use that to
    /// tell "stop the run" from "close".
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Null until the first run comes back; later runs replace it.
    /// </summary>
    private QcReport? _report;

    public QcWindow(Project project, IReadOnlyCollection<string>? only = null, string? title = null)
    {
        InitializeComponent();
        _projectPath = project.FilePath;
        _fields = project.Fields.All.Select(f => (f.Name, f.Type)).ToList();
        if (title != null) TitleText.Text = title;

        // The set to start from: the checks you used last time, or the ones asked for.
        var saved = LoadLastSet();
        // Builds fresh check objects each time, so options loaded here belong to this window only.
        _checks = QcChecks.CreateAll()
            .Select(c =>
            {
                // The options you last asked for, if those are the checks you ticked.
                var memory = saved?.Checks.FirstOrDefault(x => x.Id == c.Id);
                // Saved options are applied even when only is given; only the ticks are decided by
                // only.
                if (memory != null)
                {
                    c.LoadOptions(memory.Options);
                }

                // With only = {"a"}, just check "a" is ticked, whatever was saved; with only null,
                // a check ticked last time stays ticked, and a check with no saved entry falls
                // back to OnByDefault.
                return new CheckItem(c)
                {
                    Enabled = only is null
                        ? memory?.Enabled ?? c.OnByDefault
                        : only.Contains(c.Id)
                };
            })
            .ToList();
        CheckList.ItemsSource = _checks;
        // Falls back to the first check when none is ticked, so the options panel is never left on
        // nothing when there are checks.
        CheckList.SelectedItem = _checks.FirstOrDefault(c => c.Enabled) ?? _checks.FirstOrDefault();
    }

    /// <summary>The documents to check when the user reruns on the result of a previous run.</summary>
    public IReadOnlyCollection<string>? DocumentsToCheck { get; private set; }

    /// <summary>The finding whose document should be shown when double-clicked.</summary>
    public string? GoToDocId { get; private set; }

    /// <summary>The checks the user last ran, if that's on this computer.</summary>
    private static QcProfile? LoadLastSet()
    {
        try
        {
            // A missing file gives null, which sends every check to its OnByDefault tick;
            // exception types other than the three caught here still propagate to the constructor.
            return File.Exists(LastSetFile) ? QcProfile.Load(LastSetFile) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The checks you've ticked, as a set you can save and send on.</summary>
    private QcProfile CurrentSet(string name) => QcProfile.FromChecks(name, _checks.Select(c => c.Check),
        _checks.Where(c => c.Enabled).Select(c => c.Check.Id));

    /// <summary>
    /// Rebuilds the options form on every selection change, and is also called directly after a set
    /// is opened so the form shows the newly loaded options.
    /// </summary>
    private void Check_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (CheckList.SelectedItem is not CheckItem item)
        {
            return;
        }

        CheckName.Text = item.Name;
        CheckDescription.Text = item.Description;
        // The form gets the check's own Options object, so edits made in it are what CurrentSet
        // saves and what the run uses.
        FormHost.Content = new OptionsForm(item.Check.Options, _fields);
    }

    /// <summary>
    /// Each Enabled set raises PropertyChanged, which is what makes the ticks in the list update.
    /// </summary>
    private void All_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in _checks)
        {
            c.Enabled = true;
        }
    }

    private void None_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in _checks)
        {
            c.Enabled = false;
        }
    }

    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save this set of checks",
            Filter = "QC set (*.begqc)|*.begqc",
            FileName = "My checks.begqc"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The set is named after the chosen file, e.g. "My checks.begqc" gives the name "My
            // checks".
            CurrentSet(Path.GetFileNameWithoutExtension(dialog.FileName)).Save(dialog.FileName);
            StatusText.Text = "Saved " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProblemText.Text = "The set couldn't be saved: " + ex.Message;
        }
    }

    private void OpenProfile_Click(object sender, RoutedEventArgs e)
    {
        // The filter also accepts .idqc files, which go through the same QcProfile.Load.
        var dialog = new OpenFileDialog
        {
            Title = "Open a set of checks",
            Filter = "QC set (*.begqc)|*.begqc;*.idqc"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var profile = QcProfile.Load(dialog.FileName);
            // A check that the opened set doesn't mention is unticked and given null options, so
            // the set replaces the current ticks rather than adding to them.
            foreach (var item in _checks)
            {
                var setting = profile.Checks.FirstOrDefault(x => x.Id == item.Check.Id);
                item.Check.LoadOptions(setting?.Options);
                item.Enabled = setting?.Enabled ?? false;
            }

            // The event args are never read by Check_Selected, so passing null here is harmless.
            Check_Selected(this, null!);
            StatusText.Text = "Opened " + profile.Name + ".";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            ProblemText.Text = ex.Message;
        }
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked checks run; their options are read from the same check objects the forms
        // edit.
        var chosen = _checks.Where(c => c.Enabled).Select(c => c.Check).ToList();
        if (chosen.Count == 0)
        {
            ProblemText.Text = "Tick at least one check.";
            return;
        }

        ProblemText.Text = "";

        // Remember what was ticked, whether the run goes ahead or not.
        try
        {
            // Creates the folder on first use; the save happens even if the run then fails.
            Directory.CreateDirectory(Path.GetDirectoryName(LastSetFile)!);
            CurrentSet("Last used").Save(LastSetFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not remembering one run to the next isn't worth stopping the run over.
        }
        // Setting _cancel here is what makes Stop and closing the window cancel the run instead of
        // closing.
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;

        Progress.Visibility = Visibility.Visible;
        RunButton.IsEnabled = false;
        SetupView.IsEnabled = false;
        CancelButton.Content = "Stop";

        // Progress is created on the UI thread, so its callback runs there and may set StatusText
        // directly.
        var reporter = new Progress<string>(s =>
        {
            if (s != null)
            {
                StatusText.Text = s;
            }
        });

        try
        {
            // The wait lives on another thread so the window stays usable.
            _report = await Task.Run(() =>
            {
                // The worker opens its own copy of the project from the path and disposes it when
                // the run ends.
                using var project = Project.Open(_projectPath);
                return QcRunner.Run(project, chosen, reporter, token, null, 100000);
            });
            // Only reached when the run returns a report, which can be a stopped run's partial
            // report.
            ShowReport(_report);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or SqliteException)
        {
            ProblemText.Text = "QC couldn't run: " + ex.Message;
        }
        finally
        {
            // Runs after success and failure alike, so the setup controls always come back and
            // Cancel reverts to closing.
            Progress.Visibility = Visibility.Collapsed;
            RunButton.IsEnabled = true;
            SetupView.IsEnabled = true;
            CancelButton.Content = "Close";
            _cancel = null;
        }
    }

    private void ShowReport(QcReport report)
    {
        SetupView.Visibility = Visibility.Collapsed;
        ResultsView.Visibility = Visibility.Visible;
        RunButton.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
        SaveReportButton.Visibility = Visibility.Visible;
        // Shown only when some finding names a document and is above Info, the same filter
        // CheckDocs_Click applies.
        CheckDocsButton.Visibility = report.AllFindings.Any(f => f.DocId != null && f.Severity > QcSeverity.Info)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Passed is false for a run that was stopped, so such a run reads as stopped even when it
        // found nothing; only a finished run with every check passed reads as all clear.
        ResultTitle.Text = report.Passed ? "Everything checked out" : report.Cancelled ? "QC stopped before it finished" : "QC found things to look at";
        ResultSummary.Text = report.Describe() + " Click a check to see only its findings; double-click a finding to go to the document.";

        var green = (Brush)new BrushConverter().ConvertFrom("#2E8B57")!;
        var amber = (Brush)new BrushConverter().ConvertFrom("#D9A400")!;
        var red = (Brush)FindResource("Danger");
        var grey = (Brush)FindResource("TextMuted");
        SummaryList.ItemsSource = report.Results.Select(r => new SummaryRow(
            r,
            r.CheckName,
            r.Status == QcCheckStatus.Failed ? r.Error ?? r.Summary : r.Summary + (r.NotListed > 0 ? $" ({r.NotListed:N0} more not listed)" : ""),
            QcCheckResult.Describe(r.Status),
            r.Status switch
            {
                QcCheckStatus.Passed => green,
                QcCheckStatus.Failed or QcCheckStatus.Cancelled => grey,
                _ => r.ProblemCount > 0 ? red : amber
            }))
            .ToList();

        ShowCounts(report);
        // Null means every finding in the report, not an empty list.
        ShowFindings(null);
        StatusText.Text = "";
    }

    /// <summary>
    /// The counts some checks report (fields filled in, how a field is filled…), shown
    /// as small tables — so the report can be used to look at the data, not only to flag
    /// faults.
    /// </summary>
    private void ShowCounts(QcReport report)
    {
        CountsPanel.Children.Clear();
        // All tables from all checks go into one panel, in result order; with none the area is
        // hidden.
        var tables = report.Results.SelectMany(r => r.Tables).ToList();
        CountsArea.Visibility = tables.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var strong = (Brush)FindResource("TextStrong");
        var muted = (Brush)FindResource("TextMuted");
        var line = (Brush)FindResource("LineLight");

        foreach (var table in tables)
        {
            var grid = new Grid();
            for (var i = 0; i < table.Columns.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // A header row needs at least one non-empty column name and three or more columns, so
            // a two-column table never shows headers.
            var hasHeaders = table.Columns.Any(c => c.Length > 0) && table.Columns.Count > 2;
            void Cell(string text, int row, int col, bool header)
            {
                // Cells after the first that start with a digit are right-aligned, so counts line
                // up.
                var right = col > 0 && text.Length > 0 && char.IsDigit(text[0]);
                var cell = new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(col == 0 ? 0 : 14, 1, 0, 1),
                    Foreground = header || text == "not checked" ? muted : strong,
                    FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                    HorizontalAlignment = right || (header && col > 0) ? HorizontalAlignment.Right : HorizontalAlignment.Left
                };
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, col);
                grid.Children.Add(cell);
            }

            // With headers, data row r goes in grid row r + 1; e.g. 4 rows make 5 row definitions.
            var rowCount = (hasHeaders ? 1 : 0) + table.Rows.Count;
            for (var i = 0; i < rowCount; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            if (hasHeaders)
            {
                for (var c = 0; c < table.Columns.Count; c++)
                {
                    Cell(table.Columns[c], 0, c, header: true);
                }
            }

            for (var r = 0; r < table.Rows.Count; r++)
            for (var c = 0; c < table.Rows[r].Count && c < table.Columns.Count; c++)
            {
                Cell(table.Rows[r][c], r + (hasHeaders ? 1 : 0), c, header: false);
            }

            var box = new StackPanel();
            box.Children.Add(new TextBlock { Text = table.Title, FontWeight = FontWeights.SemiBold, Foreground = strong, Margin = new Thickness(0, 0, 0, 4) });
            box.Children.Add(grid);
            if (table.Note != null)
            {
                // Notes wrap at 340 pixels, so a long note doesn't widen its box.
                box.Children.Add(new TextBlock { Text = table.Note, Foreground = muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 340, Margin = new Thickness(0, 4, 0, 0), FontSize = 11 });
            }

            CountsPanel.Children.Add(new Border
            {
                Child = box,
                BorderBrush = line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 10, 8),
                VerticalAlignment = VerticalAlignment.Top
            });
        }
    }

    private void ShowFindings(QcCheckResult? only)
    {
        if (_report is null)
        {
            return;
        }

        // Used to show check names instead of ids; a finding whose id has no result shows the id
        // itself.
        var names = _report.Results.ToDictionary(r => r.CheckId, r => r.CheckName);
        var rows = only?.Findings ?? _report.AllFindings;
        FindingsGrid.ItemsSource = rows
            .OrderByDescending(f => f.Severity)
            .Select(f => new FindingRow(
                f.Severity.DisplayName(),
                names.GetValueOrDefault(f.CheckId, f.CheckId),
                f.DocId ?? "",
                f.Page ?? "",
                f.Message,
                f.Detail ?? ""))
            .ToList();
    }

    private void Summary_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection passes null, which brings back all findings.
        ShowFindings((SummaryList.SelectedItem as SummaryRow)?.Result);
    }

    /// <summary>Double-clicking a finding closes the window with that document selected.</summary>
    private void Finding_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (FindingsGrid.SelectedItem is not FindingRow row || string.IsNullOrEmpty(row.DocId))
        {
            return;
        }

        GoToDocId = row.DocId;
        // Setting DialogResult closes the window; the caller reads GoToDocId.
        DialogResult = true;
    }

    /// <summary>
    /// Ends the QC window and asks the main window to work through the documents that
    /// QC turned up — the same as running another QC, but on these few documents.
    /// </summary>
    private void CheckDocs_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        // The selected check's findings if one is picked, otherwise everything.
        var findings = (SummaryList.SelectedItem as SummaryRow)?.Result.Findings ?? _report.AllFindings;
        DocumentsToCheck = findings
            .Where(f => f.DocId != null && f.Severity > QcSeverity.Info)
            .Select(f => f.DocId!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        DialogResult = true;
    }

    private void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save the QC report",
            FileName = $"QC report {DateTime.Now:yyyy-MM-dd}",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf|CSV file (*.csv)|*.csv|Web page (*.html)|*.html"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The project is opened again here only to get branding and report context for the
            // writer.
            using var project = Studio.Core.Storage.Project.Open(_projectPath);
            QcReportWriter.Write(_report, dialog.FileName,
                Studio.Core.Reporting.WorkspaceBranding.Resolve(project),
                Studio.Core.Reporting.ReportContext.For("QC report", project) with { RunOn = _report.RunAt });
            StatusText.Text = "Saved " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProblemText.Text = "The report couldn't be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns to setup without clearing _report; the next run replaces it.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        SetupView.Visibility = Visibility.Visible;
        ResultsView.Visibility = Visibility.Collapsed;
        RunButton.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        SaveReportButton.Visibility = Visibility.Collapsed;
        CheckDocsButton.Visibility = Visibility.Collapsed;
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        IdDialog.Show(this, IdDialogKind.Information, "About quality control",
            "Quality control looks for the mistakes that cause trouble when a production goes out or comes in:\n\n" +
            "• Volume check: every image, native and text file is where the documents say, and nothing extra is in the volume. It can also compare against the data file and image file on disk.\n" +
            "• Bates gaps and duplicate Bates numbers.\n" +
            "• Duplicate documents, over-long values, odd dates, broken families, blank pages and empty text.\n\n" +
            "QC only reads; it never changes the documents. Save the report to send it on, or tick the documents with findings to deal with them in the grid.");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // During a run this only asks it to stop; the window stays open until a later press.
        if (_cancel is not null)
        {
            _cancel.Cancel();
            StatusText.Text = "Stopping…";
        }
        else
        {
            // Outside a run, Cancel closes the window with a false result.
            DialogResult = false;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Cancel_Click(sender, e);
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// While a run is going, closing is refused and the run is told to stop; closing works once the
    /// run has ended.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_cancel is not null)
        {
            e.Cancel = true;
            _cancel.Cancel();
        }

        base.OnClosing(e);
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click on the header toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            Maximize_Click(sender, e);
        }
        else if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove needs the left button still down, hence the check above.
            DragMove();
        }
    }

    /// <summary>A check in the list, whether or not it is being run this time.</summary>
    public sealed class CheckItem(Studio.Qc.IQcCheck check) : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _enabled;

        public Studio.Qc.IQcCheck Check { get; } = check;

        public string Name => Check.Name;

        public string Description => Check.Description;

        public bool Enabled
        {
            get => _enabled;
            // Raises the event on every set, even when the value doesn't change.
            set
            {
                _enabled = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Enabled)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Carries the full result so that selecting a row can filter the findings and pick the
    /// documents to check.
    /// </summary>
    private sealed record SummaryRow(QcCheckResult Result, string Name, string Summary, string Status, Brush Dot);

    /// <summary>
    /// Every field is a string, with missing values already turned into "" for the grid.
    /// </summary>
    private sealed record FindingRow(string Severity, string Check, string DocId, string Page, string Message, string Detail);
}

/*
 * Runs a five-step import wizard over a data load file and an optional image load file, keeping
 * the chosen format, header, sample rows and column mappings in fields while the user moves
 * between steps. Picking a data file detects its layout and calls LoadPreview, which reads the
 * header and up to 200 rows, suggests a role for each column and applies a saved mapping if one
 * matches those columns. Every step change goes through ShowStep, which switches panels and
 * rebuilds the step rail; the Linked and Options steps rebuild a summary and file spot-checks from
 * a fresh BuildSettings snapshot. The last step validates the settings and runs Importer on a
 * worker thread against its own Project opened from the same file, with progress reported back to
 * the window, then lists totals, bad records and warnings.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Media;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace Studio.App;

/// <summary>
/// The import dialog. Five steps on one window: pick the files, match the columns, link
/// the natives and text, choose how to update, then watch it run.
/// </summary>
public partial class ImportWindow : Window
{
    /// <summary>
    /// The rail's rows in display order; each entry pairs a Step with its title and the line shown
    /// beneath it, and BuildRail numbers them from 1 by their position here.
    /// </summary>
    private static readonly (Step Step, string Title, string Blurb)[] Steps =
    [
        (Step.Files, "Files", "Pick what to bring in"),
        (Step.Columns, "Columns", "Match the columns"),
        (Step.Linked, "Linked files", "Natives and text"),
        (Step.Options, "Options", "How it's added"),
        (Step.Run, "Bring in", "See what happened"),
    ];

    /// <summary>
    /// The open workspace, used on the UI thread for folders, field lookups and document counts;
    /// the import itself works on a separate Project opened from the same file.
    /// </summary>
    private readonly Project _project;

    /// <summary>True when documents came in and were saved.</summary>
    public bool Changed { get; private set; }

    /// <summary>The settings, for saving as a profile.</summary>
    public ImportSettings UsedSettings { get; private set; }

    /// <summary>
    /// Only changed through ShowStep, which also rebuilds the rail from it.
    /// </summary>
    private Step _step;
    /// <summary>
    /// Null until a data file is read; the character and layout handlers do nothing while it is
    /// null.
    /// </summary>
    private DelimitedFormat? _format;
    private DataFileKind _kind;
    /// <summary>
    /// Null only when no data file has been read, and Next and Back use that to skip the Columns
    /// step for an image-only import.
    /// </summary>
    private string[]? _header;
    /// <summary>
    /// At most 200 rows from LoadPreview; they feed the example values, type guesses, family counts
    /// and path spot-checks.
    /// </summary>
    private List<string[]> _samples = [];
    private List<ColumnRow> _columns = [];
    /// <summary>
    /// Kept after a run so the bad records can still be saved afterwards.
    /// </summary>
    private ImportResult? _result;
    private CancellationTokenSource? _cancel;
    private bool _running;
    /// <summary>
    /// Set while controls are filled from code, so their change handlers don't re-read the file
    /// part-way through.
    /// </summary>
    private bool _loadingLayout;
    private readonly ProfileMenu _profiles;
    /// <summary>
    /// Choices from a saved mapping, held until FillUpdateOptions builds the match list and append
    /// boxes; it reads them in place of the current selections and then clears them.
    /// </summary>
    private string? _pendingMatch;
    private List<string>? _pendingAppend;
    /// <summary>
    /// While set, LinkedColumn_Changed leaves the column roles alone, so filling or resetting the
    /// three linked combos doesn't reassign anything.
    /// </summary>
    private bool _fillingLinked;

    /// <summary>
    /// The order matters: the character combos, image kinds and _profiles must exist before
    /// SetDataFile runs, because loading a file fills those combos and may apply a saved mapping
    /// that sets _profiles.Current.
    /// </summary>
    public ImportWindow(Project project, string? dataFile = null, string? imageFile = null, long? folderId = null)
    {
        InitializeComponent();
        _project = project;
        FillFolders(folderId);

        // The characters, shown by their labels.
        SetUpChars(DelimiterCombo, DelimiterChars.Separators.Select(c => (char?)c), false);
        SetUpChars(QuoteCombo, DelimiterChars.Quotes, true);
        SetUpChars(NewlineCombo, DelimiterChars.Newlines, true);
        SetUpChars(MultiCombo, DelimiterChars.MultiValues.Select(c => (char?)c), false);

        // Preset formats; picking one is what sets the characters.
        ImportPresetCombo.ItemsSource = DelimitedFormat.Presets
            .Select(p => new Choice<DelimitedFormat?>(p.Format, p.Text)).Append(new(null, "Other characters")).ToList();
        EncodingCombo.ItemsSource = TextEncodings.Common
            .Select(e => new Choice<Encoding>(e, TextEncodings.DisplayName(e))).ToList();

        // The image kinds, with what each one is.
        ImageKindCombo.ItemsSource = Enum.GetValues<ImageFileKind>()
            .Select(k => new Choice<ImageFileKind>(k, ImageLoadFile.Describe(k))).ToList();
        // Gives Kind() a selection before any image file has been chosen.
        ImageKindCombo.SelectedIndex = 0;

        // The menu saves the current BuildSettings snapshot as a named mapping and loads one
        // through UseMapping as a manual choice, so the note afterwards says it was used rather
        // than found.
        _profiles = new ProfileMenu(this, ProfilesButton, new ProfileMenu.Source(
            "mapping", LoadFileProfiles.ImportFolder, ".begimport",
            () => LoadFileProfiles.ListImport().Select(p => p.Name).ToList(),
            (name, path) => LoadFileProfiles.Save(ImportProfile.From(name, BuildSettings()), path),
            nameOrPath => UseMapping(LoadFileProfiles.LoadImport(nameOrPath), automatic: false),
            LoadFileProfiles.DeleteImport));
        BuildRail();

        if (dataFile != null) SetDataFile(dataFile);
        if (imageFile != null) SetImageFile(imageFile);
        ShowStep(Step.Files);

        // Handled on the tunnelling preview pass, so F1 opens help for the current step even when
        // a child control has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { Help_Click(this, e); e.Handled = true; }
        };
    }

    /// <summary>The first data file and the first image file in a volume's load file folders.</summary>
    public static (string?, string?) FindVolumeFiles(string folder)
    {
        var places = VolumeFolders.LoadFilePlaces(folder);
        // Searches every load file place for all the given patterns together and takes the name
        // that sorts first regardless of case, or null when none match.
        string? First(string[] patterns) => places
            .SelectMany(p => patterns.SelectMany(pattern => Directory.EnumerateFiles(p, pattern)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        // Delimited files win over XML and workbooks: with both VOL001.dat and VOL001.xml present,
        // the .dat is returned. The image file is searched for separately, so either half of the
        // pair may be null.
        return (First(["*.dat", "*.csv"]) ?? First(["*.xml", "*.xlsx"]), First(["*.opt", "*.lfp", "*.dii", "*.oll"]));
    }

    // ---------------------------------------------------------------- steps

    private void BuildRail()
    {
        // The rail is rebuilt from scratch on every step change rather than updated in place.
        StepRail.Children.Clear();
        for (int i = 0; i < Steps.Length; i++)
        {
            var (step, title, blurb) = Steps[i];
            bool current = step == _step;
            // Step values follow the rail order, so any step before the current one counts as
            // done.
            bool done = step < _step;
            var bullet = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = current ? (Brush)FindResource("Amber") : done ? (Brush)FindResource("Brand") : (Brush)FindResource("InkRaised"),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = done ? "\uE73E" : (i + 1).ToString(),
                    Foreground = current ? (Brush)FindResource("Ink") : Brushes.White,
                    FontSize = done ? 11 : 12,
                    FontFamily = done ? (FontFamily)FindResource("IconFont") : App.UiFont,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal });
            label.Children.Add(new TextBlock { Text = blurb, Foreground = (Brush)FindResource("InkText"), FontSize = 11 });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 10, 18) };
            row.Children.Add(bullet);
            row.Children.Add(label);
            StepRail.Children.Add(row);
        }
    }

    private void ShowStep(Step step)
    {
        _step = step;
        FilesPanel.Visibility = step == Step.Files ? Visibility.Visible : Visibility.Collapsed;
        ColumnsPanel.Visibility = step == Step.Columns ? Visibility.Visible : Visibility.Collapsed;
        LinkedPanel.Visibility = step == Step.Linked ? Visibility.Visible : Visibility.Collapsed;
        OptionsPanel.Visibility = step == Step.Options ? Visibility.Visible : Visibility.Collapsed;
        if (step == Step.Options) FillSubfolderChoices();
        RunPanel.Visibility = step == Step.Run ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed, so the footer buttons keep their places on steps without
        // Back.
        BackButton.Visibility = step is Step.Files or Step.Run ? Visibility.Hidden : Visibility.Visible;
        NextButton.Content = step == Step.Options ? "Bring in" : "Next";
        NextButton.Visibility = step == Step.Run ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Content = step == Step.Run && !_running ? "Close" : "Cancel";
        // Read as (step is Columns or Linked or Options) && _header != null, so profiles are
        // offered only once a data file has been read.
        ProfilesButton.Visibility = step is Step.Columns or Step.Linked or Step.Options && _header != null
            ? Visibility.Visible : Visibility.Collapsed;
        FooterHint.Text = "";

        // The summary and spot-checks are rebuilt on each visit, because earlier steps may have
        // changed the columns or files.
        if (step == Step.Linked) { FillLinkedColumns(); UpdateReady(); }
        if (step == Step.Options) { FillUpdateOptions(); UpdateReady(); }
        BuildRail();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case Step.Files:
                // Either path alone is enough: a data file without images, or an image file
                // without data.
                if (DataPathBox.Text.Length == 0 && ImagePathBox.Text.Length == 0)
                {
                    FooterHint.Text = "Choose a data file, an image file, or both.";
                    break;
                }
                // Page images on their own: no columns to map.
                if (_header == null) ShowStep(Step.Linked);
                else ShowStep(Step.Columns);
                break;
            case Step.Columns:
                // Checked here without the workspace; Run checks again with it. Only the first
                // problem is shown, and the step doesn't change.
                var problems = BuildSettings().Validate(null);
                if (problems.Count > 0) { FooterHint.Text = problems[0]; break; }
                ShowStep(Step.Linked);
                break;
            case Step.Linked:
                ShowStep(Step.Options);
                break;
            case Step.Options:
                // The data file's folder is remembered, or the image file's when there is no data
                // file.
                AppSettings.RememberImportFolder(Folder(DataPathBox.Text) ?? Folder(ImagePathBox.Text));
                Run();
                break;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors Next, skipping the Columns step when no header was read.
        if (_step == Step.Options) ShowStep(Step.Linked);
        else if (_step == Step.Linked) ShowStep(_header == null ? Step.Files : Step.Columns);
        else if (_step == Step.Columns) ShowStep(Step.Files);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While running, Cancel only asks the import to stop; the window stays open until the run
        // ends, when the button reads Close.
        if (_running)
        {
            _cancel?.Cancel();
            RunStatus.Text = "Stopping… nothing will be saved.";
            return;
        }
        // Setting DialogResult closes a window shown with ShowDialog and tells the caller whether
        // anything was saved.
        DialogResult = Changed;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing during a run is refused but still cancels the token, so a second close once the
        // run has ended goes through.
        if (_running)
        {
            e.Cancel = true;
            _cancel?.Cancel();
        }
        base.OnClosing(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // Linked and Options share one help topic; the Run step falls through to the result topic.
        var topic = _step switch
        {
            Step.Files => HelpTopics.ImportFiles,
            Step.Columns => HelpTopics.ImportColumns,
            Step.Linked or Step.Options => HelpTopics.ImportOptions,
            _ => HelpTopics.ImportResult,
        };
        HelpTopics.Show(this, topic);
    }

    // ---------------------------------------------------------------- files

    private void BrowseVolume_Click(object sender, RoutedEventArgs e)
    {
        // Starts one level above the first remembered import folder, whose parent is taken from
        // its path.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the volume folder (the one holding DATA, IMAGES, NATIVES and TEXT)",
            InitialDirectory = AppSettings.ImportFolders.Select(f => Path.GetDirectoryName(f) ?? f).FirstOrDefault(),
        };
        AddRecentPlaces(dialog);
        if (dialog.ShowDialog(this) != true) return;

        var (data, images) = FindVolumeFiles(dialog.FolderName);
        if (data == null && images == null)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No load files there",
                $"No load files were found in {dialog.FolderName} or its load file folders ({string.Join(", ", VolumeFolders.Data)}). " +
                "Use Folder names to add the name your volumes use, or choose the files themselves.");
            return;
        }
        if (data != null) SetDataFile(data);
        if (images != null) SetImageFile(images);
    }

    private void VolumeNames_Click(object sender, RoutedEventArgs e)
    {
        // The current names are shown as "label: names" lines, the same shape the answer is parsed
        // back from.
        var current = $"Load files: {string.Join(", ", VolumeFolders.Data)}\nImages: {string.Join(", ", VolumeFolders.Images)}\n" +
                      $"Natives: {string.Join(", ", VolumeFolders.Natives)}\nText: {string.Join(", ", VolumeFolders.Text)}";
        var answer = IdDialog.Ask(this, "Volume folder names",
            "The folder names that mark each part of a volume, one kind a line. Add your own names after the commas. " +
            "Clear everything to go back to the usual names.",
            current, "Save", multiLine: true);
        // Null means the dialog was dismissed, so nothing changes.
        if (answer == null) return;

        // A blank answer restores the usual names for all four kinds.
        if (answer.Trim().Length == 0) VolumeFolders.Reset();
        else
        {
            // Lines without a colon, with no names after it, or with an unknown label are skipped
            // and leave that kind as it was; "Images: IMAGES, IMG" replaces only the image folder
            // names.
            foreach (var line in answer.Replace("\r", "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                var names = VolumeFolders.Parse(line[(colon + 1)..]);
                if (names.Count == 0) continue;
                switch (line[..colon].Trim().ToLowerInvariant())
                {
                    case "load files": VolumeFolders.Data = names; break;
                    case "images": VolumeFolders.Images = names; break;
                    case "natives": VolumeFolders.Natives = names; break;
                    case "text": VolumeFolders.Text = names; break;
                }
            }
        }
        // The edited names are already in use for this session even when saving them fails.
        try { VolumeFolders.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "Can't save the folder names", ex.Message);
        }
    }

    private void BrowseData_Click(object sender, RoutedEventArgs e)
    {
        // The first filter also admits .xlsm, and the initial folder falls back from the data file
        // to the image file to the first remembered import folder.
        var dialog = new OpenFileDialog
        {
            Title = "Choose the data file",
            Filter = "Data files (*.dat;*.csv;*.txt;*.xlsx;*.xls;*.xml)|*.dat;*.csv;*.txt;*.xlsx;*.xlsm;*.xls;*.xml" +
                     "|Excel workbooks (*.xlsx;*.xls)|*.xlsx;*.xlsm;*.xls|EDRM XML (*.xml)|*.xml|All files (*.*)|*.*",
            InitialDirectory = Folder(DataPathBox.Text) ?? Folder(ImagePathBox.Text) ?? AppSettings.ImportFolders.FirstOrDefault(),
        };
        AddRecentPlaces(dialog);
        if (dialog.ShowDialog(this) == true) SetDataFile(dialog.FileName);
    }

    private void BrowseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the image file",
            Filter = "Image files (*.opt;*.lfp;*.dii;*.oll)|*.opt;*.lfp;*.dii;*.oll|All files (*.*)|*.*",
            InitialDirectory = Folder(ImagePathBox.Text) ?? Folder(DataPathBox.Text) ?? AppSettings.ImportFolders.FirstOrDefault(),
        };
        AddRecentPlaces(dialog);
        if (dialog.ShowDialog(this) == true) SetImageFile(dialog.FileName);
    }

    private static void AddRecentPlaces(CommonItemDialog dialog)
    {
        // At most six remembered import folders are added as shortcuts in the dialog.
        foreach (string folder in AppSettings.ImportFolders.Take(6)) dialog.CustomPlaces.Add(new FileDialogCustomPlace(folder));
    }

    /// <summary>
    /// Returns null for an empty box so callers can fall back with ??.
    /// </summary>
    private static string? Folder(string path) => path.Length > 0 ? Path.GetDirectoryName(path) : null;

    private void ClearData_Click(object sender, RoutedEventArgs e)
    {
        // Resetting _header to null makes Next go straight to the Linked step for an image-only
        // import.
        DataPathBox.Text = "";
        _format = null;
        _kind = DataFileKind.Delimited;
        _header = null;
        _samples = [];
        _columns = [];
        DataSummaryText.Text = "DAT, CSV, TXT, Excel or EDRM XML. Leave empty to bring in just an image file.";
        LayoutExpander.Visibility = HeaderCheck.Visibility = SheetRow.Visibility = Visibility.Collapsed;
        PreviewTitle.Visibility = PreviewGrid.Visibility = Visibility.Collapsed;
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {
        ImagePathBox.Text = "";
        ImageSummaryText.Text = "OPT, LFP, DII or OLL. Optional.";
    }

    private void SetDataFile(string path)
    {
        try
        {
            var kind = DataFiles.KindFromExtension(path);
            // An .xml extension alone isn't enough: the file must also look like EDRM XML, or
            // nothing about the current choice changes.
            if (kind == DataFileKind.EdrmXml && !EdrmXml.Looks(path))
            {
                IdDialog.Show(this, IdDialogKind.Problem, "That XML file isn't an EDRM XML load file.",
                    "Only EDRM XML (with Document entries and their Tags) can be brought in. Check that it's the right file.");
                return;
            }
            _kind = kind;
            // Only delimited files have their format detected; other kinds keep the Concordance
            // defaults in _format.
            _format = kind == DataFileKind.Delimited ? DelimitedFormat.Detect(path) : DelimitedFormat.Concordance;
            DataPathBox.Text = path;

            // With the flag set, filling the characters, encoding, header box and sheet list
            // raises no previews; LoadPreview runs once after.
            _loadingLayout = true;
            ShowChars(_format);
            ImportCharsProblem.Visibility = Visibility.Collapsed;
            // The encoding is matched by code page, so one outside the common list leaves the
            // combo with nothing selected.
            EncodingCombo.SelectedItem = ((List<Choice<Encoding>>)EncodingCombo.ItemsSource)
                .FirstOrDefault(c => c.Value.CodePage == _format!.Encoding.CodePage);
            HeaderCheck.IsChecked = _format.HasHeader;
            SheetCombo.ItemsSource = kind == DataFileKind.Excel
                ? (XlsReader.IsXls(path) ? XlsReader.SheetNames(path) : ExcelReader.SheetNames(path)) : null;
            // The first sheet is used by default; the sheet row itself is shown only when a
            // workbook has more than one sheet.
            SheetCombo.SelectedIndex = kind == DataFileKind.Excel ? 0 : -1;
            _loadingLayout = false;

            LayoutExpander.Visibility = kind == DataFileKind.Delimited ? Visibility.Visible : Visibility.Collapsed;
            HeaderCheck.Visibility = kind == DataFileKind.Delimited ? Visibility.Visible : Visibility.Collapsed;
            SheetRow.Visibility = kind == DataFileKind.Excel && SheetCombo.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            LoadPreview();

            // An image file with the same name next to the data file is picked up too.
            if (ImagePathBox.Text.Length == 0 && kind != DataFileKind.EdrmXml)
            {
                string stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
                // Tries .opt, then .lfp, then .dii with the same name stem, so VOL001.dat picks up
                // VOL001.opt beside it; .oll isn't tried here.
                var found = new[] { ".opt", ".lfp", ".dii" }.Select(x => stem + x).FirstOrDefault(File.Exists);
                if (found != null) SetImageFile(found);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The flag is cleared here too, since the error may come while it is still set.
            _loadingLayout = false;
            IdDialog.Show(this, IdDialogKind.Problem, "That file couldn't be read.",
                ex is InvalidDataException ? "It doesn't look like a working Excel workbook. Open it in Excel and save it again as .xlsx."
                    : "It may be open in another program, or you may not have permission to read it.", details: ex.Message);
        }
        catch (XmlException ex)
        {
            _loadingLayout = false;
            IdDialog.Show(this, IdDialogKind.Problem, "That file couldn't be read.",
                "Part of it isn't written correctly, so it can't be read as a load file.", details: ex.Message);
        }
    }

    private void Sheet_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while the sheet list is filled from code and for files that aren't workbooks.
        if (_loadingLayout || _kind != DataFileKind.Excel || SheetCombo.SelectedItem == null) return;
        LoadPreview();
    }

    // ---------------------------------------------------------------- characters

    private void SetUpChars(ComboBox combo, IEnumerable<char?> choices, bool allowNone)
    {
        // Each combo shows labels from DelimiterChars.Label; Tag records whether "none" is
        // accepted and is read back by ParseChar.
        combo.ItemsSource = choices.Select(DelimiterChars.Label).ToList();
        combo.Tag = allowNone;
        // Typing in an editable combo raises TextChanged from its inner text box, which bubbles up
        // to this handler.
        combo.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => CharsEdited()));
    }

    /// <summary>Shows the format's characters as labels, and selects the matching preset.</summary>
    private void ShowChars(DelimitedFormat f)
    {
        // The earlier flag is restored rather than cleared, so a call from SetDataFile, which
        // already set it, doesn't end that guard early.
        bool was = _loadingLayout;
        _loadingLayout = true;
        DelimiterCombo.Text = DelimiterChars.Label(f.Delimiter);
        QuoteCombo.Text = DelimiterChars.Label(f.Quote);
        NewlineCombo.Text = DelimiterChars.Label(f.NewlineInValue);
        MultiCombo.Text = DelimiterChars.Label(f.MultiValueSeparator);

        var chosen = (List<Choice<DelimitedFormat?>>)ImportPresetCombo.ItemsSource;
        var match = f.MatchingPreset();
        // A format that matches no preset selects the last entry, "Other characters", which is
        // appended after the presets.
        ImportPresetCombo.SelectedItem = chosen.FirstOrDefault(p => match != null && p.Value == match.Format) ?? chosen[^1];
        _loadingLayout = was;
    }

    /// <summary>Picking a preset sets the four characters.</summary>
    private void ImportPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The "Other characters" entry has a null value, so picking it keeps the current
        // characters and changes nothing.
        if (_loadingLayout || _format == null || ImportPresetCombo.SelectedItem is not Choice<DelimitedFormat?> { Value: { } p }) return;
        _format = _format with { Delimiter = p.Delimiter, Quote = p.Quote, NewlineInValue = p.NewlineInValue, MultiValueSeparator = p.MultiValueSeparator };
        ShowChars(_format);
        ImportCharsProblem.Visibility = Visibility.Collapsed;
        LoadPreview();
    }

    /// <summary>The characters were typed. Wrong ones are said, and no preview is redone until they are.</summary>
    private void CharsEdited()
    {
        if (_loadingLayout || _format == null) return;
        var problems = new List<string>();
        var delimiter = ParseChar(DelimiterCombo, "separator");
        var quote = ParseChar(QuoteCombo, "quote");
        var newline = ParseChar(NewlineCombo, "line-break stand-in");
        var multi = ParseChar(MultiCombo, "multi-value separator");

        DelimitedFormat? edited = null;
        // The separator and multi-value combos were set up without a "none" choice; only when both
        // are present and nothing failed to parse is the edited format built and checked as a
        // whole.
        if (problems.Count == 0 && delimiter.HasValue && multi.HasValue)
        {
            edited = _format with { Delimiter = delimiter!.Value, Quote = quote, NewlineInValue = newline, MultiValueSeparator = multi!.Value };
            problems.AddRange(DelimiterChars.Check(edited));
        }

        ImportCharsProblem.Text = string.Join(" ", problems);
        ImportCharsProblem.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Any problem leaves _format and the preview as they were until the characters are
        // corrected.
        if (problems.Count > 0 || edited == null) return;

        _format = edited;
        var choices = (List<Choice<DelimitedFormat?>>)ImportPresetCombo.ItemsSource;
        var match = edited.MatchingPreset();
        // Set under the flag so ImportPreset_Changed doesn't apply a preset back over the typed
        // characters.
        _loadingLayout = true;
        ImportPresetCombo.SelectedItem = choices.FirstOrDefault(p => match != null && p.Value == match.Format) ?? choices[^1];
        _loadingLayout = false;
        LoadPreview();

        // Adds a problem to the enclosing list and returns null for an entry that is neither a
        // character nor a code.
        char? ParseChar(ComboBox combo, string name)
        {
            bool allowNone = combo.Tag is true;
            if (DelimiterChars.TryParse(combo.Text, allowNone, out var c)) return c;
            problems.Add($"The {name} “{combo.Text}” isn't a character or a character code." +
                         " Type one character, or its code, like 20 or 254.");
            return null;
        }
    }

    private void Layout_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingLayout || _format == null) return;
        // Builds a new format from the old one; with no encoding selected the old encoding is
        // kept.
        _format = _format with
        {
            Encoding = (EncodingCombo.SelectedItem as Choice<Encoding>)?.Value ?? _format.Encoding,
            HasHeader = HeaderCheck.IsChecked == true,
        };
        LoadPreview();
    }

    /// <summary>
    /// Each call rereads the file from the start, so every layout, sheet or character change
    /// replaces the header, samples, column rows and any mapping note.
    /// </summary>
    private void LoadPreview()
    {
        if (_format == null) return;
        string path = DataPathBox.Text;
        var rows = new List<string[]>();
        string[]? header;
        long total = 0;

        using (var reader = DataFiles.Open(path, _kind, _format, SheetCombo.SelectedItem as string))
        {
            header = reader.ReadHeader();
            while (reader.Read() is { } r)
            {
                if (rows.Count < 200) rows.Add(r.Values);
                total++;
                // Reading stops at 200 rows, so a large file isn't read through just for the
                // preview.
                if (total >= 200) break;
            }
        }
        // Without a header, names are made up to the widest row: rows of 3 and 5 values give
        // Column 1 to Column 5.
        int width = Math.Max(header?.Length ?? 0, rows.Count > 0 ? rows.Max(r => r.Length) : 0);
        _header = header ?? Enumerable.Range(1, width).Select(i => $"Column {i}").ToArray();
        _samples = rows;

        // Preview grid: the columns as read, showing only text cells.
        PreviewGrid.Columns.Clear();
        for (int i = 0; i < _header.Length; i++)
        {
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = _header[i].Length == 0 ? $"Column {i + 1}" : _header[i],
                Binding = new System.Windows.Data.Binding($"[{i}]"),
                MaxWidth = 320,
                ElementStyle = (Style)FindResource("CellText"),
            });
        }
        PreviewGrid.ItemsSource = rows;
        PreviewTitle.Visibility = PreviewGrid.Visibility = Visibility.Visible;

        long bytes = new FileInfo(path).Length;
        DataSummaryText.Text = _kind switch
        {
            DataFileKind.Excel => $"{_header.Length} columns. Excel workbook, sheet “{SheetCombo.SelectedItem}”. {Size(bytes)}.",
            DataFileKind.EdrmXml => $"{_header.Length} columns (the fields found in the XML). EDRM XML: page images and families come from the file itself. {Size(bytes)}.",
            _ => $"{_header.Length} columns. {_format}. {Size(bytes)}.",
        };

        // Suggest a use for each column.
        var mapped = ImportSettings.SuggestColumns(_header, rows, DateFirst(), _project, true);

        // Each row carries its first non-blank example value and the workspace field of the same
        // name, if there is one.
        _columns = mapped.Select(m => new ColumnRow(m, Example(rows, m.Index),
            _project.Fields.Find(m.FieldName))).ToList();
        ColumnsGrid.ItemsSource = _columns;
        // Type guesses and capitals are applied to the suggestions first; a matching saved mapping
        // applied next rebuilds the rows from its own choices.
        ApplyColumnOptions();
        MappingNote.Visibility = Visibility.Collapsed;

        // A mapping saved for these columns is used on its own.
        var auto = LoadFileProfiles.FindFor(_header);
        if (auto != null) UseMapping(auto, automatic: true);
    }

    /// <summary>
    /// Puts a saved import mapping onto the columns already read, along with its mode,
    /// dates, update and link choices.
    /// </summary>
    private void UseMapping(ImportProfile profile, bool automatic)
    {
        if (_header == null || _columns.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Choose a data file first.",
                "A saved mapping is put onto the columns of the data file.");
            return;
        }
        // The profile updates the current mappings and returns how many columns it matched; the
        // rows are then rebuilt around the updated mappings.
        var cols = _columns.Select(c => c.Mapping).ToList();
        int hit = profile.ApplyTo(cols);
        _columns = [.. cols.Select(m => new ColumnRow(m, Example(_samples, m.Index), _project.Fields.Find(m.FieldName)))];
        ColumnsGrid.ItemsSource = _columns;

        ModeAppend.IsChecked = profile.Mode == ImportMode.Append;
        ModeOverlay.IsChecked = profile.Mode == ImportMode.Overlay;
        ModeBoth.IsChecked = profile.Mode == ImportMode.AppendAndOverlay;
        DayFirst.IsChecked = profile.DateOrder == DateOrder.DayFirst;
        // Any date order other than DayFirst ticks MonthFirst.
        MonthFirst.IsChecked = !(profile.DateOrder == DateOrder.DayFirst);
        PagesFromRangeCheck.IsChecked = profile.PagesFromBatesRange;

        // The update options hold their fields until the Options page is built from them.
        _pendingMatch = profile.MatchField;
        _pendingAppend = [.. profile.AppendFields];
        AppendSeparatorBox.Text = profile.AppendSeparator;
        DuplicatesCheck.IsChecked = profile.DuplicatesLastWins;

        LinkImagesCheck.IsChecked = profile.LinkImages;
        LinkNativesCheck.IsChecked = profile.LinkNatives;
        LinkTextCheck.IsChecked = profile.LinkText;
        PageIdFromNameCheck.IsChecked = profile.PageIdFromImageName;

        // Builds the update options now, so the held match field and append fields are used right
        // away.
        FillUpdateOptions();
        _profiles.Current = profile.Name;

        // With 12 columns and 9 matched, notUsed is 3 and the note ends "3 columns aren't in it,
        // so they keep their suggested use."
        int notUsed = _header.Length - hit;
        MappingNoteText.Text = (automatic ? $"Your saved mapping “{profile.Name}” matches these columns, so it's been used."
                                          : $"Used the saved mapping “{profile.Name}”.")
                             + (notUsed > 0 ? $" {notUsed} column{(notUsed == 1 ? " isn't" : "s aren't")} in it, so {(notUsed == 1 ? "it keeps its" : "they keep their")} suggested use." : "");
        MappingNote.Visibility = Visibility.Visible;
    }

    private void ColumnOptions_Click(object sender, RoutedEventArgs e) => ApplyColumnOptions();

    /// <summary>Guesses the field types from the first rows, and puts new field names in capitals, as ticked.</summary>
    private void ApplyColumnOptions()
    {
        // The named controls are still null while the XAML loads and its check boxes raise their
        // first events.
        if (GuessTypesCheck == null || _columns.Count == 0) return;
        bool guess = GuessTypesCheck.IsChecked == true;
        bool capitals = CapitalsCheck.IsChecked == true;
        foreach (var c in _columns)
        {
            // Only field columns that allow it change type; guesses come from the sample rows,
            // with a blank for a row too short, and with guessing off the type goes back to Text.
            if (c.Role == ColumnRole.Field && c.CanChangeType)
                c.FieldType = guess
                    ? ValueParser.GuessType(_samples.Select(r => c.Mapping.Index < r.Length ? r[c.Mapping.Index] : ""), DateFirst())
                    : FieldType.Text;

            bool named = c.Role is ColumnRole.Field or ColumnRole.GroupId;
            // Only names new to the workspace are touched; unticking restores the default name
            // only while the name is still its upper-case form, so a name typed by hand stays.
            if (named && c.FieldName.Length != 0 && _project.Fields.Find(c.FieldName) == null)
            {
                if (capitals) c.FieldName = c.FieldName.ToUpperInvariant();
                else if (c.FieldName == c.DefaultName.ToUpperInvariant()) c.FieldName = c.DefaultName;
            }
        }
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // The update options may not exist yet while the XAML loads.
        if (UpdateOptions == null) return;
        FillUpdateOptions();
        if (_step is Step.Linked or Step.Options) UpdateReady();
    }

    private void UpdateOption_Changed(object sender, RoutedEventArgs e)
    {
        // Read as IsLoaded && (_step is Linked or Options).
        if (IsLoaded && _step is Step.Linked or Step.Options) UpdateReady();
    }

    /// <summary>
    /// The update options, shown when existing documents can be updated: the field a row
    /// finds its document by, and the fields new values are added after.
    /// </summary>
    private void FillUpdateOptions()
    {
        if (UpdateOptions == null) return;
        // The options apply only to Overlay and Append-and-overlay, and only with a data file.
        bool updating = ModeOverlay.IsChecked == true || ModeBoth.IsChecked == true;
        UpdateOptions.Visibility = updating && _header != null ? Visibility.Visible : Visibility.Collapsed;
        if (_header == null) return;

        var fields = _columns.Where(c => c.Mapping.SavedAsField).Select(c => c.FieldName.Trim()).Where(n => n.Length > 0).ToList();

        // A held mapping choice wins over the current selection; either is kept when it is still
        // offered, and otherwise DocID is selected.
        string? wanted = _pendingMatch ?? (MatchCombo.SelectedItem as Choice<string?>)?.Value;
        // A null value means each row finds its document by DocID.
        var matches = new List<Choice<string?>> { new(null, "DocID") };
        // BegBates is offered only when some column has that role.
        if (_columns.Any(c => c.Role == ColumnRole.BegBates)) matches.Add(new("BegBates", "BegBates (first page)"));
        matches.AddRange(fields.Select(n => new Choice<string?>(n, n)));
        MatchCombo.ItemsSource = matches;
        MatchCombo.SelectedItem = matches.FirstOrDefault(c => string.Equals(c.Value, wanted, StringComparison.OrdinalIgnoreCase)) ?? matches[0];
        _pendingMatch = null;

        // Ticked names are read before the boxes are cleared, so they survive the rebuild; they
        // are matched regardless of case.
        var ticked = _pendingAppend ?? AppendPanel.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
        _pendingAppend = null;
        AppendPanel.Children.Clear();
        foreach (string name in fields)
        {
            var box = new CheckBox
            {
                Content = name,
                Tag = name,
                Margin = new Thickness(0, 2, 18, 2),
                IsChecked = ticked.Contains(name, StringComparer.OrdinalIgnoreCase),
            };
            box.Click += UpdateOption_Changed;
            AppendPanel.Children.Add(box);
        }
        if (fields.Count == 0)
            AppendPanel.Children.Add(new TextBlock { Text = "No columns are brought in as fields.", Foreground = (Brush)FindResource("TextMuted") });
    }

    /// <summary>
    /// Returns the first non-blank value in the column with line breaks shown as ↵: rows "" and
    /// "a\r\nb" give "a ↵ b"; an all-blank column gives "".
    /// </summary>
    private static string Example(List<string[]> rows, int index)
        => rows.Select(r => index < r.Length ? r[index].Replace("\r\n", " ↵ ") : "").FirstOrDefault(v => v.Trim().Length > 0) ?? "";

    private void SetImageFile(string path)
    {
        ImagePathBox.Text = path;
        // An unknown extension leaves the kind as it was; a known one is always in the list, which
        // holds every kind.
        if (ImageLoadFile.KindFromExtension(path) is { } kind)
            ImageKindCombo.SelectedItem = ((List<Choice<ImageFileKind>>)ImageKindCombo.ItemsSource).First(c => c.Value == kind);
        ImageSummaryText.Text = ImageLoadFile.Describe(Kind()) + ", " + Size(new FileInfo(path).Length)
            + ". Pages are matched to documents by their first page number.";
    }

    /// <summary>
    /// Opticon stands in when nothing is selected.
    /// </summary>
    private ImageFileKind Kind() => (ImageKindCombo.SelectedItem as Choice<ImageFileKind>)?.Value ?? ImageFileKind.Opticon;

    /// <summary>
    /// 800 bytes stays in bytes, 1,536 gives "1.5 KB" and 3,670,016 gives "3.5 MB"; gigabytes keep
    /// two decimals.
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024:0.#} MB",
        _ => $"{bytes / 1024.0 / 1024 / 1024:0.##} GB",
    };

    private DateOrder DateFirst() => DayFirst.IsChecked == true ? DateOrder.DayFirst : DateOrder.MonthFirst;

    /// <summary>
    /// A fresh snapshot of the controls on each call, used by validation, the summary, profiles and
    /// Run. MatchField and AppendFields are taken only while the update options are shown, so
    /// Append mode carries neither; an empty separator becomes one space; with no data file the
    /// format falls back to Concordance.
    /// </summary>
    private ImportSettings BuildSettings() => new()
    {
        DataFile = DataPathBox.Text.Length > 0 ? DataPathBox.Text : null,
        DataKind = _kind,
        Sheet = SheetCombo.SelectedItem as string,
        NativesFolder = NullIfBlank(NativesFolderBox.Text),
        TextFolder = NullIfBlank(TextFolderBox.Text),
        ImagesFolder = NullIfBlank(ImagesFolderBox.Text),
        DataFormat = _format ?? DelimitedFormat.Concordance,
        Columns = [.. _columns.Select(c => c.Mapping)],
        ImageFile = ImagePathBox.Text.Length > 0 ? ImagePathBox.Text : null,
        ImageKind = Kind(),
        ImageRead = new ImageReadOptions
        {
            IgnoreDriveLetter = ReadNoDriveCheck.IsChecked == true,
            PageIdFromFileName = ReadIdFromNameCheck.IsChecked == true,
            SkipPages = ReadSkipPagesCheck.IsChecked == true,
            SkipNatives = ReadSkipNativesCheck.IsChecked == true,
            FolderField = ReadFolderFieldBox.Text.Trim(),
            DescriptionField = ReadDescriptionFieldBox.Text.Trim(),
        },
        Mode = ModeOverlay.IsChecked == true ? ImportMode.Overlay :
               ModeBoth.IsChecked == true ? ImportMode.AppendAndOverlay : ImportMode.Append,
        DateOrder = DateFirst(),
        PagesFromBatesRange = PagesFromRangeCheck.IsChecked == true,
        MatchField = UpdateOptions.Visibility == Visibility.Visible ? (MatchCombo.SelectedItem as Choice<string?>)?.Value : null,
        AppendFields = UpdateOptions.Visibility == Visibility.Visible ? [.. AppendPanel.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag!)] : [],
        AppendSeparator = AppendSeparatorBox.Text.Length == 0 ? " " : AppendSeparatorBox.Text,
        DuplicatesLastWins = DuplicatesCheck.IsChecked == true,
        LinkImages = LinkImagesCheck.IsChecked == true,
        LinkNatives = LinkNativesCheck.IsChecked == true,
        LinkText = LinkTextCheck.IsChecked == true,
        PageIdFromImageName = PageIdFromNameCheck.IsChecked == true,
        FolderId = (FolderCombo.SelectedItem as Choice<long?>)?.Value,
        SubfolderField = (SubfolderCombo.SelectedItem as Choice<string?>)?.Value,
    };

    private void FillFolders(long? select)
    {
        // A null id stands for the top of the workspace and stays first; the other folders sort by
        // full path, ignoring case.
        var choices = new List<Choice<long?>> { new(null, "Top of the workspace") };
        choices.AddRange(_project.Folders.All().Select(f => new Choice<long?>(f.Id, _project.Folders.PathOf(f.Id)))
            .OrderBy(c => c.Text, StringComparer.CurrentCultureIgnoreCase));
        FolderCombo.ItemsSource = choices;
        // A requested folder that isn't in the list falls back to the top.
        FolderCombo.SelectedItem = choices.FirstOrDefault(c => c.Value == select) ?? choices[0];
    }

    /// <summary>The column names that usually hold a document's folder path.</summary>
    private static readonly HashSet<string> FolderPathNames = new(StringComparer.OrdinalIgnoreCase)
    { "FolderPath", "Folder Path", "Folder", "RelativityFolder", "Relativity Folder" };

    private void FillSubfolderChoices()
    {
        // The previous choice is read before the list is replaced, so it can be selected again.
        string? was = (SubfolderCombo.SelectedItem as Choice<string?>)?.Value;
        // The columns marked as fields are what a subfolder can be taken from.
        var fields = _columns.Select(c => c.Mapping).Where(m => m.SavedAsField).Select(m => m.FieldName.Trim())
                             .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var choices = new List<Choice<string?>> { new(null, "Don't make subfolders") };
        choices.AddRange(fields.Select(n => new Choice<string?>(n, n)));
        // Selection order: the previous choice if still offered, then the first field named like a
        // folder path, then no subfolders.
        SubfolderCombo.ItemsSource = choices;
        // The folder column (FolderPath and its variants) is the usual one.
        SubfolderCombo.SelectedItem = choices.FirstOrDefault(c => c.Value != null && c.Value.Equals(was, StringComparison.OrdinalIgnoreCase))
            ?? choices.FirstOrDefault(c => c.Value != null && FolderPathNames.Contains(c.Value)) ?? choices[0];
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        long? current = (FolderCombo.SelectedItem as Choice<long?>)?.Value;
        // The new folder goes inside the selected folder, or at the top when none is selected.
        string? name = IdDialog.Ask(this, "New folder", current == null ? "At the top of the workspace." : "Inside “" + _project.Folders.PathOf(current!.Value) + "”.", "", "Make");
        if (name == null) return;
        try
        {
            // The folder is made in the workspace at once, whether or not the import runs, and the
            // list is refilled with it selected.
            var folder = _project.Folders.Create(name, current);
            FoldersMade = true;
            FillFolders(folder.Id);
        }
        catch (ArgumentException ex)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "That folder couldn't be made", ex.Message);
        }
    }

    /// <summary>True when the import made folders, so the workspace tree needs a rebuild.</summary>
    public bool FoldersMade { get; private set; }

    // ---------------------------------------------------------------- summary

    private void UpdateReady()
    {
        // Works from the same snapshot Run would use, so the summary matches what will happen.
        var s = BuildSettings();
        var lines = new List<string>();
        if (s.DataFile != null)
        {
            var mapped = s.Columns.Where(c => c.Role == ColumnRole.Field).ToList();
            // New fields are mapped fields whose names aren't found in the workspace; they are
            // counted for the summary.
            int newFields = mapped.Count(c => _project.Fields.Find(c.FieldName) == null);
            lines.Add($"• Documents from {Path.GetFileName(s.DataFile)}, with {mapped.Count} field{(mapped.Count == 1 ? "" : "s")}" +
                      (newFields > 0 ? $" ({newFields} new to this workspace)." : "."));
            int ignored = s.Columns.Count(c => c.Role == ColumnRole.Skip);
            if (ignored > 0) lines.Add($"• {ignored} column{(ignored == 1 ? " is" : "s are")} left out.");
        }
        // Pages come, in order of preference, from the image file, from the XML, from BegBates to
        // EndBates when both are mapped and that option is ticked, or else one page per document.
        lines.Add(s.ImageFile != null
            ? $"• Pages from {Path.GetFileName(s.ImageFile)}."
            : s.DataKind == DataFileKind.EdrmXml ? "• Pages from the images listed in the XML."
            : s.Columns.Any(c => c.Role == ColumnRole.EndBates) && s.PagesFromBatesRange
                ? "• Pages counted from each BegBates to EndBates (no images)."
                : "• One page per document, named by its first page number (no images).");
        lines.Add($"• The workspace has {_project.Documents.Count:N0} documents now. {ImportSettings.Describe(s.Mode)}.");
        if (s.MatchField != null) lines.Add("• Each row finds its document by " + s.MatchField + ", not by DocID.");
        if (s.AppendFields.Count > 0) lines.Add("• New values are added after what's already in " + string.Join(", ", s.AppendFields) + ".");
        if (s.DuplicatesLastWins) lines.Add("• A DocID listed twice: the later row updates the earlier one.");
        if (!s.LinkImages) lines.Add("• Page images aren't linked.");
        if (!s.LinkNatives) lines.Add("• Natives aren't linked.");
        if (!s.LinkText) lines.Add("• Text files aren't linked.");
        if (s.PageIdFromImageName) lines.Add("• Each page's number is its image's file name.");
        lines.Add("Nothing is saved until the whole file has been read; you can stop at any time.");
        foreach (var (kind, path) in new[] { ("Natives", s.NativesFolder), ("Text files", s.TextFolder), ("Images", s.ImagesFolder) })
            if (path != null) lines.Insert(lines.Count - 2, $"• {kind} are looked for in {path} first.");
        ReadyText.Text = string.Join(Environment.NewLine, lines);

        // The dates card needs a data file; the pages card is shown only when pages can't come
        // from an image file or the XML.
        DatesCard.Visibility = s.DataFile == null ? Visibility.Collapsed : Visibility.Visible;
        PagesCard.Visibility = s.DataFile == null || s.ImageFile != null || s.DataKind == DataFileKind.EdrmXml ? Visibility.Collapsed : Visibility.Visible;
        CheckLinkedFiles(s);
        DescribeFamilies(s);
    }

    private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ---------------------------------------------------------------- linked files

    private (ComboBox Combo, ColumnRole Role)[] LinkedCombos() =>
        [(NativeColumnCombo, ColumnRole.NativePath), (TextColumnCombo, ColumnRole.TextPath), (GroupColumnCombo, ColumnRole.GroupId)];

    private void FillLinkedColumns()
    {
        // The flag is cleared in finally, so a failure can't leave the linked combos ignoring the
        // user.
        _fillingLinked = true;
        try
        {
            // -1 stands for None. Only columns that are fields, skipped or already linked can be
            // chosen, so columns with other roles keep them.
            var choices = new List<Choice<int>> { new(-1, "None") };
            choices.AddRange(_columns.Where(c => c.Role is ColumnRole.Field or ColumnRole.Skip or ColumnRole.GroupId or ColumnRole.NativePath or ColumnRole.TextPath)
                .Select(c => new Choice<int>(c.Mapping.Index, c.Mapping.SourceName)));
            foreach (var (combo, role) in LinkedCombos())
            {
                combo.ItemsSource = choices;
                int current = _columns.FirstOrDefault(c => c.Role == role)?.Mapping.Index ?? -1;
                // Each combo shows the first column holding its role, or None.
                combo.SelectedItem = choices.FirstOrDefault(c => c.Value == current) ?? choices[0];
            }
        }
        finally { _fillingLinked = false; }
    }

    /// <summary>
    /// Picking a column for native, text or family gives it that role; a column that had
    /// the role before goes back to being a field.
    /// </summary>
    private void LinkedColumn_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingLinked) return;
        if (sender is not ComboBox combo || combo.SelectedItem is not Choice<int> chosen) return;
        var role = LinkedCombos().First(c => c.Combo == combo).Role;
        // Moving the native combo from column 4 to column 7 turns column 4 back into a field and
        // gives column 7 NativePath; choosing None (-1) turns every column with that role back
        // into a field.
        foreach (var c in _columns.Where(c => c.Role == role && c.Mapping.Index != chosen.Value))
            c.Role = ColumnRole.Field;
        var mapping = _columns.FirstOrDefault(c => c.Mapping.Index == chosen.Value);
        if (mapping != null) mapping.Role = role;

        // And the same column can't be picked for two roles at once.
        _fillingLinked = true;
        // The column's role was already set above, so resetting the other combo under the flag
        // changes only what it shows.
        foreach (var (other, _) in LinkedCombos())
            if (other != combo && chosen.Value >= 0 && other.SelectedItem is Choice<int> o && o.Value == chosen.Value)
                other.SelectedIndex = 0;
        _fillingLinked = false;

        if (_step is Step.Linked or Step.Options) UpdateReady();
    }

    /// <summary>
    /// Says how the family column groups the first rows, and which other columns the
    /// families also come from.
    /// </summary>
    private void DescribeFamilies(ImportSettings s)
    {
        // Not shown for EDRM XML, whose families come from the file itself.
        FamiliesCard.Visibility = s.DataFile == null || s.DataKind == DataFileKind.EdrmXml ? Visibility.Collapsed : Visibility.Visible;
        string? col(ColumnRole role) => s.Columns.FirstOrDefault(c => c.Role == role)?.SourceName;
        var other = new[] { col(ColumnRole.BegAttach), col(ColumnRole.EndAttach) }.Where(n => n != null).ToList();
        string extra = other.Count > 0 ? " Families also come from " + string.Join(" and ", other) + ", which are used first." : "";

        var group = s.Columns.FirstOrDefault(c => c.Role == ColumnRole.GroupId);
        if (group == null)
        {
            FamiliesCheck.Text = other.Count > 0 ? "Families come from " + string.Join(" and ", other) + "." : "Documents won't be linked into families.";
            return;
        }
        string Value(string[] r) => group.Index < r.Length ? r[group.Index].Trim() : "";
        var values = _samples.Select(Value).Where(v => v.Length > 0).ToList();
        // Counts the values seen more than once, ignoring case: A, a, B, C, C, C give 2 groups.
        // Only the sample rows are counted.
        int groups = values.GroupBy(v => v, StringComparer.OrdinalIgnoreCase).Count(g => g.Count() > 1);
        FamiliesCheck.Text = values.Count == 0
            ? $"{group.SourceName} is empty in the first {_samples.Count:N0} rows.{extra}"
            : $"In the first {_samples.Count:N0} rows, {groups:N0} {(groups == 1 ? "group has" : "groups have")} more than one document.{extra}";
    }

    private void LinkedFolder_Changed(object sender, TextChangedEventArgs e)
    {
        if (_step is Step.Linked or Step.Options) UpdateReady();
    }

    private void BrowseLinked_Click(object sender, RoutedEventArgs e)
    {
        // Each browse button's Tag holds the text box it fills.
        if (sender is not Button { Tag: TextBox target }) return;
        string kind = target == NativesFolderBox ? "natives" : target == TextFolderBox ? "text files" : "images";
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the folder the " + kind + " are in now",
            InitialDirectory = NullIfBlank(target.Text) ?? Folder(DataPathBox.Text) ?? Folder(ImagePathBox.Text),
        };
        if (dialog.ShowDialog(this) == true) target.Text = dialog.FolderName;
    }

    /// <summary>
    /// Spot-checks that the linked files can be found, from the first rows' paths and the
    /// chosen folders.
    /// </summary>
    private void CheckLinkedFiles(ImportSettings s)
    {
        // The natives and text rows exist only when there is a data file.
        bool dataFile = s.DataFile != null;
        foreach (var c in new UIElement[] { NativesLabel, NativeColumnCombo, NativesFolderBox, NativesCheck,
                                            TextLabel, TextColumnCombo, TextFolderBox, TextCheck })
            c.Visibility = dataFile ? Visibility.Visible : Visibility.Collapsed;
        NativesBrowse.Visibility = TextBrowse.Visibility = dataFile ? Visibility.Visible : Visibility.Collapsed;

        // The paths in the first rows of the column with the given role.
        IEnumerable<(string One, string? Two)> Paths(ColumnRole role)
        {
            // Up to 50 sample rows from the first column with the role; the second item is null
            // because data rows carry no volume.
            var col = s.Columns.FirstOrDefault(c => c.Role == role);
            return col == null ? [] : _samples.Take(50).Select(r => ((string One, string? Two))
                (col.Index < r.Length ? r[col.Index] : "", null));
        }
        void Show(TextBlock text, LinkedKind kind, IEnumerable<(string One, string? Two)> paths, string noun)
        {
            var list = paths.ToList();
            // With no paths, the image line stays empty unless pages were expected from an image
            // file or XML; for natives and text it tells a column with no values apart from no
            // column at all.
            if (list.Count == 0)
            {
                text.Foreground = (Brush)FindResource("TextMuted");
                text.Text = kind == LinkedKind.Images ? (s.ImageFile != null || s.DataKind == DataFileKind.EdrmXml ? "No image paths in the first documents." : "")
                    : s.Columns.Any(c => c.Role == (kind == LinkedKind.Natives ? ColumnRole.NativePath : ColumnRole.TextPath))
                        ? "No " + noun + " paths in the first rows." : "No " + noun + " files will be linked.";
                return;
            }
            // Returns how many paths were found, how many were checked, a found example and a
            // missing one.
            var (found, total, folder, missed) = LinkedFileCheck.Check(s, kind, list);
            text.Foreground = (Brush)FindResource(total == 0 || found == total ? "TextMuted" : "Danger");
            text.ToolTip = folder != null ? "For example: " + folder : null;
            string samples = total == 1 ? "the first " + noun + " file" : $"the first {total:N0} {noun} files";
            string where = folder == null ? "" : ", in " + Path.GetDirectoryName(folder);
            text.Text = total == 0 ? "No " + noun + " paths in the first rows."
                : found == total ? (total == 1 ? $"Spot check: {samples} was found{where}." : $"Spot check: {samples} were all found{where}.")
                : found == 0 ? $"Spot check: none of {samples} could be found, for example {missed}. Choose the folder they're in now."
                : $"Spot check: {found:N0} of {samples} were found. One that wasn't: {missed}";
        }
        Show(NativesCheck, LinkedKind.Natives, Paths(ColumnRole.NativePath), "native");
        Show(TextCheck, LinkedKind.Text, Paths(ColumnRole.TextPath), "text");

        // Images: the first page of the first documents, from the image file or the XML.
        var imagePaths = new List<(string, string?)>();
        try
        {
            // Only the first page of each of the first 50 documents is checked, with its volume
            // where the image file gives one.
            if (s.ImageFile != null)
                imagePaths.AddRange(ImageLoadFile.Read(s.ImageFile, s.ImageKind, [], s.ImageRead).Take(50)
                    .SelectMany(d => d.Pages.Take(1)).Select(p => (p.ImagePath ?? "", p.Volume)));
            else if (s.DataKind == DataFileKind.EdrmXml && s.DataFile != null)
                imagePaths.AddRange(EdrmXml.ReadImages(s.DataFile).Take(50).Select(d => (d.Pages[0].ImagePath ?? "", (string?)null)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException) { }
        ImagesSourceText.Text = s.ImageFile != null ? Path.GetFileName(s.ImageFile)
            : s.DataKind == DataFileKind.EdrmXml ? "The XML file" : "No image file";
        ImagesSourceText.ToolTip = s.ImageFile;
        // The images folder can be set when there are image paths to check, and stays editable
        // once a folder has been typed.
        ImagesFolderBox.IsEnabled = ImagesBrowse.IsEnabled = imagePaths.Count > 0 || s.ImagesFolder != null;
        Show(ImagesCheck, LinkedKind.Images, imagePaths, "image");
    }

    private async void Run()
    {
        var settings = BuildSettings();
        // Validated here against the workspace; on any problem the first one is shown and nothing
        // starts.
        var problems = settings.Validate(_project);
        if (problems.Count > 0) { FooterHint.Text = problems[0]; return; }

        // Kept so the caller can save the settings actually used as a profile.
        UsedSettings = settings;
        _running = true;
        _cancel = new CancellationTokenSource();
        ShowStep(Step.Run);
        RunTitle.Text = "Bringing in documents…";
        RunProgress.IsIndeterminate = true;
        ResultActions.Visibility = ProblemList.Visibility = Visibility.Collapsed;

        // Created on the UI thread, so its reports arrive there; a null Fraction makes the bar
        // indeterminate, and 0.42 shows 42.
        var progress = new Progress<ImportProgress>(p =>
        {
            RunProgress.IsIndeterminate = p.Fraction == null;
            if (p.Fraction != null) RunProgress.Value = p.Fraction.Value * 100;
            RunStatus.Text = p.Records > 0 ? $"{p.Stage}: {p.Records:N0} so far" : p.Stage + "…";
        });

        // The path and token are taken on the UI thread; the worker opens its own Project from
        // that path and disposes it once Importer.Run returns.
        string filePath = _project.FilePath;
        var token = _cancel.Token;
        try
        {
            _result = await Task.Run(() =>
            {
                using var project = Project.Open(filePath);
                return Importer.Run(project, settings, progress, token);
            });
            _running = false;
            // Changed is set only for a finished run that added or updated at least one document.
            Changed = !_result.Cancelled && _result.Added + _result.Updated > 0;
            ShowResult(_result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException
                                       or KeyNotFoundException or SqliteException or XmlException or InvalidDataException)
        {
            _running = false;
            Changed = true;
            RunTitle.Text = "Nothing was brought in";
            RunProgress.IsIndeterminate = false;
            RunProgress.Value = 0;
            RunStatus.Text = "Something went wrong part-way, so none of the documents were saved.";
            IdDialog.Show(this, IdDialogKind.Problem, "The load file couldn't be brought in.", "None of its documents were saved. Check the file and the column settings, then try again.", details: ex.Message);
        }
        finally
        {
            // Runs on every path, including errors, so the flag is cleared and Close is offered.
            _running = false;
            CancelButton.Content = "Close";
        }
    }

    private void ShowResult(ImportResult r)
    {
        RunProgress.IsIndeterminate = false;
        RunProgress.Value = 100;
        // A cancelled run shows no totals or problem list.
        if (r.Cancelled)
        {
            RunTitle.Text = "Stopped. Nothing was saved.";
            RunStatus.Text = "The workspace is just as it was before.";
            return;
        }
        RunTitle.Text = r.Added + r.Updated > 0 ? "Done" : "Nothing was brought in";

        // Into the app's event log, so what happened is kept.
        AppEventLog.Report("Import", [
            .. r.BadRecords.Select(b => (EventSeverity.Problem, (string?)null, $"Line {b.LineNumber:N0}: {b.Message}")),
            .. r.Warnings.Select(w => (EventSeverity.Warning, (string?)null, w.LineNumber > 0 ? $"Line {w.LineNumber:N0}: {w.Message}" : w.Message)),
            (EventSeverity.Note, null, r.Describe() + "."),
        ]);

        // Missing files and unresolved parents are mentioned only when there are some.
        var status = new List<string> { r.Describe() + "." };
        if (r.MissingFiles > 0) status.Add($"{r.MissingFiles:N0} linked file{(r.MissingFiles == 1 ? " wasn't" : "s weren't")} found on disk.");
        if (r.UnresolvedParents > 0) status.Add($"{r.UnresolvedParents:N0} document{(r.UnresolvedParents == 1 ? "'s" : "s'")} parent isn't in the workspace.");
        RunStatus.Text = string.Join(" ", status);
        ShowTotals(r.Resources);

        var items = r.BadRecords.Select(b => new ProblemItem(b.LineNumber, b.Message, true))
            .Concat(r.Warnings.Select(w => new ProblemItem(w.LineNumber, w.Message, false)))
            .OrderBy(p => p.SortLine).Take(5000).ToList();
        if (items.Count > 0)
        {
            ProblemList.ItemsSource = items;
            ProblemList.Visibility = ResultActions.Visibility = Visibility.Visible;
            // Saving bad records is offered only when some exist, not for warnings alone.
            SaveBadButton.Visibility = r.BadRecords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The totals table as a grid, so the columns line up.</summary>
    private void ShowTotals(IReadOnlyList<ResourceCount> rows)
    {
        TotalsTable.Children.Clear();
        TotalsTable.RowDefinitions.Clear();
        TotalsTable.ColumnDefinitions.Clear();
        // The grid is emptied first, so each result replaces the last; an empty list hides the
        // table.
        if (rows.Count == 0) { TotalsTable.Visibility = Visibility.Collapsed; return; }

        string[] headings = ["", "In the load file", "Added or found", "Updated", "Not brought in or not found"];
        // One auto-width column per heading, the first for the row names.
        foreach (var _ in headings) TotalsTable.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TotalsTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < headings.Length; c++) Cell(0, c, headings[c], bold: true);

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            TotalsTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(i + 1, 0, r.What, bold: true);
            Cell(i + 1, 1, r.InLoadFile.ToString("N0"));
            Cell(i + 1, 2, r.Done.ToString("N0"));
            // Only the Documents row has an Updated figure; other rows leave that cell blank.
            Cell(i + 1, 3, r.What == "Documents" ? r.Updated.ToString("N0") : "");
            Cell(i + 1, 4, r.Problems.ToString("N0"), bad: r.Problems > 0);
        }
        TotalsTable.Visibility = Visibility.Visible;
    }

    private void Cell(int row, int col, string text, bool bold = false, bool bad = false)
    {
        // The first column is left-aligned and the numbers right-aligned; problems show in the
        // danger colour, headings and row names strong, the rest muted.
        var t = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0, 2, 22, 2),
            TextAlignment = col == 0 ? TextAlignment.Left : TextAlignment.Right,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = (Brush)FindResource(bad ? "Danger" : bold ? "TextStrong" : "TextMuted"),
        };
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        TotalsTable.Children.Add(t);
    }

    private void SaveBad_Click(object sender, RoutedEventArgs e)
    {
        if (_result == null || _result.BadRecords.Count == 0) return;
        string path = DataPathBox.Text;
        // EDRM XML records are saved as a .dat; other kinds keep the data file's extension, so
        // VOL001.csv gives VOL001_not_loaded.csv.
        string ext = _kind == DataFileKind.EdrmXml ? ".dat" : Path.GetExtension(path);
        var dialog = new SaveFileDialog
        {
            Title = "Save the records that weren't brought in",
            FileName = Path.GetFileNameWithoutExtension(path) + "_not_loaded" + ext,
            InitialDirectory = Folder(path),
            Filter = (_kind == DataFileKind.EdrmXml ? "DAT file" : "Same type as the data file") + "|*" + ext + "|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;

        // Workbook records go to a new sheet, with the header always written and an empty one when
        // the result has none.
        if (_kind == DataFileKind.Excel)
        {
            using var xw = new ExcelWriter(dialog.FileName, "Not brought in");
            xw.WriteHeader(_result.Header ?? Array.Empty<string>());
            foreach (var b in _result.BadRecords) xw.Write(b.Values);
        }
        else
        {
            // Delimited files reuse the chosen format, and EDRM XML uses the Concordance defaults;
            // the header is written only when that format has one.
            var format = _kind == DataFileKind.Delimited ? _format ?? DelimitedFormat.Concordance : DelimitedFormat.Concordance;
            using var writer = DelimitedWriter.Create(dialog.FileName, format);
            if (format.HasHeader && _result.Header != null) writer.Write(_result.Header);
            foreach (var b in _result.BadRecords) writer.Write(b.Values);
        }
        RunStatus.Text = $"Saved {_result.BadRecords.Count:N0} records to {dialog.FileName}. Fix them and bring that file in.";
    }

    /// <summary>The warnings and problems, to a file.</summary>
    private void SaveProblems_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is saved until a result has filled the list.
        if (ProblemList.ItemsSource is not List<ProblemItem> items) return;
        var dialog = new SaveFileDialog { Title = "Save this list", FileName = "import problems.txt", Filter = "Text file (*.txt)|*.txt" };
        if (dialog.ShowDialog(this) != true) return;
        // One tab-separated line per item: the line number (blank for 0), whether the record was
        // brought in, and the message, in UTF-8.
        File.WriteAllLines(dialog.FileName, items.Select(i =>
            $"{i.Line}\t{(i.IsBad ? "Not brought in" : "Note")}\t{i.Message}"), Encoding.UTF8);
    }

    /// <summary>
    /// One entry in the problem list, bound by the window's list for its line, glyph and colour.
    /// </summary>
    private sealed record ProblemItem(long LineNumber, string Message, bool IsBad)
    {
        public string Line => LineNumber > 0 ? LineNumber.ToString("N0") : "";
        /// <summary>
        /// Items without a line number sort after all numbered ones.
        /// </summary>
        public long SortLine => LineNumber == 0 ? long.MaxValue : LineNumber;
        public string Glyph => IsBad ? "\uE711" : "\uE946";
        /// <summary>
        /// A new brush on each read: a red for records not brought in, another colour for notes.
        /// </summary>
        public Brush Brush => IsBad ? new SolidColorBrush(Color.FromRgb(180, 35, 24)) : new SolidColorBrush(Color.FromRgb(15, 82, 87));
    }

    /// <summary>
    /// The order matches the Steps table and is relied on by BuildRail's done comparison.
    /// </summary>
    private enum Step { Files, Columns, Linked, Options, Run }
}

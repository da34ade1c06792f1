/*
 * Lets the user build an exhibit stamp design from built-in and saved styles, edit it in the
 * boxes, preview it on a page of the project, and run the stamping script over a chosen scope.
 * ShowDesign writes a design into the controls and ReadDesign reads them back. Two flags keep
 * those writes from counting as edits: _showing is set while code changes the boxes, and _ready
 * stays false until the constructor has filled them. Each user edit goes through Setting_Changed,
 * which updates ShowEnabled and queues a delayed preview; RefreshPreview draws on a worker thread
 * and drops results that a newer drawing has overtaken. Build turns the boxes into a configured
 * script, and Run_Click runs it on a worker thread with its own Project opened from the path, then
 * shows a report page.
 */
using System.IO;
using System.Globalization;

namespace Studio.App;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
    using Studio.Core.Model;
    using Studio.Core.Storage;
using Studio.Imaging;
using Studio.Imaging.Scripts;
using Studio.Scripting;
using ImageScript = Studio.Imaging.Scripts.ExhibitStamps;
using Options = Studio.Imaging.Scripts.ExhibitStamps.Options;
using Page = Studio.Core.Model.Page;

/// <summary>
/// Pick a style for the exhibit stamps, change anything about it, see it on a page, save it as a new
/// style, share it — then stamp the document set.
///
/// The preview shows a real page as it will be stamped, or a blank page with the first number when
/// there is no page to show. The settings are the style boxes, the grid of nine stamping spots, three
/// wording boxes with chips that put a placeholder where the insertion point is, and the text styling.
/// </summary>
public partial class ExhibitStampsWindow : Window
{
    /// <summary>
    /// The prompt shown as the first entry of FieldCombo. Choosing it inserts nothing, and
    /// FieldCombo_SelectionChanged returns the list to it after each pick, so the same field can be
    /// picked twice in a row.
    /// </summary>
    private const string AddField = "Add a field…";

    /// <summary>
    /// The nine stamping spots in reading order, three per row. The constructor adds one radio
    /// button per entry to SpotGrid in this order, and PickSpot looks up a spot's label here, so
    /// every StampSpot a design can hold needs an entry.
    /// </summary>
    private static readonly (StampSpot C, string Where)[] Spots =
    [
        (StampSpot.TopLeft, "Top left"), (StampSpot.TopCentre, "Top center"), (StampSpot.TopRight, "Top right"),
        (StampSpot.MiddleLeft, "Middle left"), (StampSpot.Centre, "Center"), (StampSpot.MiddleRight, "Middle right"),
        (StampSpot.BottomLeft, "Bottom left"), (StampSpot.BottomCentre, "Bottom center"), (StampSpot.BottomRight, "Bottom right"),
    ];

    /// <summary>
    /// Outline choices, used by list position. BorderCombo shows the names, ShowDesign finds a
    /// design's border here and falls back to the first entry when it isn't listed, and ReadDesign
    /// maps the selected index back to the value.
    /// </summary>
    private static readonly (string Name, StickerBorder Value)[] Borders =
    [
        ("No outline", StickerBorder.None), ("Box", StickerBorder.Box), ("Rounded box", StickerBorder.Rounded), ("Double box", StickerBorder.Double),
    ];

    /// <summary>
    /// Line widths offered in BorderWidthCombo. A design whose BorderWidth matches none of these
    /// gets an extra entry after the three, and its value is kept in _customThickness.
    /// </summary>
    private static readonly (string Name, decimal Inches)[] Thicknesses =
    [
        ("Thin", .75m), ("Medium", 1.5m), ("Thick", 3m),
    ];

    /// <summary>
    /// Zero-padding choices. A Digits of 0 is the "As is" entry, and a design with a count that
    /// isn't listed here is also shown as that entry.
    /// </summary>
    private static readonly (string Name, int Digits)[] DigitChoices =
    [
        ("As is", 0), ("2 (01)", 2), ("3 (001)", 3), ("4 (0001)", 4), ("5", 5), ("6", 6),
    ];

    /// <summary>
    /// Point sizes offered in the three size boxes. The boxes also take typed text, which
    /// ReadDesign parses.
    /// </summary>
    private static readonly string[] Sizes = ["6", "7", "8", "9", "10", "11", "12", "14", "16", "18", "20", "22", "24", "28", "32", "36", "48"];

    private readonly Project _project;
    /// <summary>
    /// The project file is opened again from this path, on worker threads, to read the preview list
    /// and to run the script.
    /// </summary>
    private readonly string _projectPath;
    /// <summary>
    /// The document to preview first, used until a document has been loaded.
    /// </summary>
    private readonly string _previewDocId;
    /// <summary>
    /// Remembered settings, loaded once in the constructor and written back by SaveSettings.
    /// </summary>
    private readonly ExhibitSettings _saved;
    /// <summary>
    /// Spot buttons by spot, so ShowDesign can check the one for a design and SetDragged can clear
    /// them all.
    /// </summary>
    private readonly Dictionary<StampSpot, RadioButton> _spotButtons = [];

    /// <summary>
    /// False until the constructor has filled every box. Until then Setting_Changed, QueuePreview,
    /// Scope_Changed and the save handlers ignore the events that the filling raises.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while code, not the user, is changing the boxes; Setting_Changed and
    /// StyleCombo_SelectionChanged ignore events then. RefreshStyles and SetDragged put back the
    /// earlier value rather than clearing it, so a nested use doesn't end an outer one early.
    /// </summary>
    private bool _showing;
    /// <summary>
    /// The wording box that last had focus, where chips and fields are inserted; it starts as the
    /// number line.
    /// </summary>
    private TextBox _wordingBox;
    /// <summary>
    /// Set only while a run is in progress. Run_Click, Cancel_Click and OnClosing check it to tell
    /// whether a run is going.
    /// </summary>
    private CancellationTokenSource _cancel;
    /// <summary>
    /// A border width from the shown design that isn't one of Thicknesses. It is read back when the
    /// extra list entry is selected, and it is null when the width is a listed one.
    /// </summary>
    private decimal? _customThickness;

    /// <summary>Drag handles on the stamp in the preview.</summary>
    private readonly StickerHandles _handles;

    /// <summary>
    /// The last stamping spot picked. It is still written into the design after the stamp has been
    /// dragged.
    /// </summary>
    private StampSpot _spot = StampSpot.BottomRight;
    /// <summary>
    /// Where the stamp was dragged, as fractions of the page from 0 to 1. Both are null while a
    /// stamping spot is in use.
    /// </summary>
    private decimal? _atLeft;
    private decimal? _atTop;
    /// <summary>
    /// The folder of stamped copies from the last run. It is null when the run placed stamps or
    /// replaced the originals, and it decides whether Open folder is offered.
    /// </summary>
    private string _resultFolder;
    private List<ExhibitDesign> _styles = [];
    /// <summary>
    /// Has no box of its own: it is taken from the shown design and written back unchanged.
    /// </summary>
    private decimal _padding = .08m;
    /// <summary>
    /// The sentence naming the scope of the current run, shown on the run page while it works and
    /// again when it finishes.
    /// </summary>
    private string _runScope = "";
    /// <summary>
    /// Whether the current run only places stamps in the workspace instead of writing images. It
    /// chooses the wording of the finished page.
    /// </summary>
    private bool _placed;

    /// <summary>Width of the rendered preview. It is redrawn from the project's images as you
    /// move a stamp, so it is kept smaller than the original; close enough to judge where it is.</summary>
    private const int PreviewPixels = 1200;

    /// <summary>
    /// Delays a redraw until 250 ms after the last change; each new change restarts the wait.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// DocIds of the documents in scope that have at least one page image, in the order they were
    /// read.
    /// </summary>
    private List<string> _previewDocs = [];
    private int _previewIndex;
    private Document _previewDoc;
    /// <summary>
    /// Whether _previewDoc is current for _previewIndex. It is cleared whenever the document has to
    /// be read again.
    /// </summary>
    private bool _previewLoaded;
    /// <summary>
    /// Zero-based page within _previewDoc.
    /// </summary>
    private int _previewPage;
    /// <summary>
    /// Raised at the start of each drawing. A drawing that finds a larger number after its await
    /// throws its result away.
    /// </summary>
    private int _previewVersion;

    /// <summary>
    /// Fills every box from the remembered settings and the picked style, and only then sets
    /// _ready. The steps before that raise change events, and those events have to be ignored. The
    /// preview list is read once the window has loaded.
    /// </summary>
    public ExhibitStampsWindow(Project project, IReadOnlyList<ScriptsWindow.ScopeChoice> scopes, string previewDocId)
    {
        this.InitializeComponent();

        this._project = project;
        this._projectPath = project.FilePath;
        this._previewDocId = previewDocId;
        this._saved = ExhibitSettings.Load();
        this._wordingBox = this.NumberBox;

        foreach ((StampSpot spot, string where) in Spots)
        {
            // Tag keeps the spot on the button, and the automation name gives screen readers the
            // same label as the tooltip.
            RadioButton button = new() { Style = (Style)this.FindResource("SpotButton"), ToolTip = where, Tag = spot };
            AutomationProperties.SetName(button, where);
            button.Checked += (_, _) => this.PickSpot(spot);
            this._spotButtons[spot] = button;
            this.SpotGrid.Children.Add(button);
        }

        // Font names without duplicates, sorted ignoring case. ShowDesign matches a design's font
        // against this list, also ignoring case.
        this.FontCombo.ItemsSource = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Distinct()
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (ComboBox size in new[] { this.HeadingSizeCombo, this.NumberSizeCombo, this.DetailSizeCombo })
        {
            size.ItemsSource = Sizes;
            // The size boxes take typed text, so text changed events from their inner text box are
            // caught here as they bubble up. Picking a size from the list changes the text too.
            size.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => this.Setting_Changed(this, new RoutedEventArgs())));
        }

        this.DigitsCombo.ItemsSource = DigitChoices.Select(d => d.Name).ToList();
        this.BorderCombo.ItemsSource = Borders.Select(b => b.Name).ToList();
        this.BorderWidthCombo.ItemsSource = Thicknesses.Select(t => t.Name).ToList();

        List<string> fieldNames = project.Fields.All.Select(f => f.Name).ToList();
        this.NumberFieldCombo.ItemsSource = fieldNames;
        this.SaveFieldCombo.ItemsSource = fieldNames;
        // The prompt entry goes first, so index 0 always means no field.
        this.FieldCombo.ItemsSource = new[] { AddField }.Concat(fieldNames).ToList();
        this.FieldCombo.SelectedIndex = 0;
        // With no fields there is nothing to insert, so the list is greyed out.
        this.FieldCombo.IsEnabled = fieldNames.Count > 0;

        // Placeholder chips; the tooltip says what each one stands for.
        string[] corner = ["Exhibit", "DocID", "Page ID", "Case", "Witness", "Date", "Reporter"];
        foreach (string name in corner)
        {
            // Tag holds the placeholder exactly as it is inserted, in square brackets.
            Button chip = new() { Style = (Style)this.FindResource("Chip"), Content = "[" + name + "]", Tag = "[" + name + "]" };
            // For names not handled here, the tooltip is the script's meaning for that stamp name
            // with its first letter capitalised. When no meaning is found there is no tooltip.
            chip.ToolTip = name switch
            {
                "Page ID" => "The page's Bates number",
                "DocID" => "The document's DocID",
                _ => ImageScript.StampNames.FirstOrDefault(n => n.Name == name).Means is { } meaning ? char.ToUpperInvariant(meaning[0]) + meaning[1..] : null,
            };
            chip.Click += (_, _) => this.Insert((string)chip.Tag);
            // Inserting before the panel's last child keeps that child at the end, with the chips
            // in order ahead of it.
            this.ChipPanel.Children.Insert(this.ChipPanel.Children.Count - 1, chip);
        }

        this.ScopeCombo.ItemsSource = scopes;
        // This raises Scope_Changed, which does nothing yet because _ready is still false.
        this.ScopeCombo.SelectedIndex = 0;

        // Changing a colour afterwards keeps the style it came from, so it is shown as being one
        // that has been changed, with anything else that changed it.
        foreach (ColourPicker picker in new[] { this.ColourPick, this.FillPick, this.OutlinePick })
            picker.ValueChanged += (_, _) => this.Setting_Changed(this, new RoutedEventArgs());

        this._handles = new StickerHandles(this.PreviewLayer);
        this._handles.Moved += (left, top) =>
        {
            // Positions are rounded to four places, so 0.123456 becomes 0.1235. SetDragged queues
            // a delayed redraw, and the immediate redraw asked for here replaces it, so the stamp
            // follows the drag.
            this.SetDragged((decimal)Math.Round(left, 4), (decimal)Math.Round(top, 4));
            this.QueuePreview(now: true);
        };
        this._handles.Resized += (by, left, top) =>
        {
            this.SetDragged((decimal)Math.Round(left, 4), (decimal)Math.Round(top, 4));
            // The size is scaled by the resize factor, rounded to a multiple of 5 and kept within
            // the slider's range. At 100% a factor of 1.23 gives 123, which is 24.6 fives; that
            // rounds to 25, so the size becomes 125%.
            this.SizeSlider.Value = Math.Clamp(Math.Round(this.SizeSlider.Value * by / 5) * 5, this.SizeSlider.Minimum, this.SizeSlider.Maximum);
            this.QueuePreview(now: true);
        };

        this.CaseBox.Text = this._saved.Case;
        this.WitnessBox.Text = this._saved.Witness;
        this.DateBox.Text = this._saved.Date;
        this.ReporterBox.Text = this._saved.Reporter;
        this.StartBox.Text = this._saved.StartAt;
        this.SaveNumberCheck.IsChecked = this._saved.SaveNumber;
        this.SaveFieldCombo.Text = this._saved.SaveField;
        this.JpegCheck.IsChecked = this._saved.ColourAsJpeg;
        // Set while _ready is false, so Folder_Changed doesn't switch to copies just because a
        // folder was remembered.
        this.FolderBox.Text = this._saved.Folder;
        (this._saved.BrandNow ? this._saved.Replace ? this.ReplaceRadio : this.CopiesRadio : this.PlaceRadio).IsChecked = true;
        // The line above checks the remembered save option: not branding now means place, and
        // branding now means replace when Replace is set, otherwise copies. Save_Changed is then
        // run by hand so the folder row and hints match. With _ready still false, it leaves the
        // problem text alone.
        this.Save_Changed(this, new RoutedEventArgs());

        // The style list is filled before any design is shown, so ShowEnabled can compare the
        // boxes with the picked style. When no design was remembered, the first style is shown,
        // which needs the list to have at least one entry.
        this.RefreshStyles(this._saved.StyleName);
        this.ShowDesign(this._saved.Design ?? this._styles[0]);
        // Only from here on do changes count as edits.
        this._ready = true;
        this.ShowEnabled();

        // The timer is created after _ready is set, which is why QueuePreview also checks it for
        // null.
        this._previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        this._previewTimer.Tick += async (_, _) =>
        {
            this._previewTimer.Stop();
            await this.RefreshPreview();
        };

        // The list of documents to preview is read off the UI thread, so the window shows straight away.
        this.Loaded += async (_, _) =>
        {
            // LoadPreviewList has to finish before drawing, because RefreshPreview reads from the
            // list it fills.
            await this.LoadPreviewList();
            this.QueuePreview(now: true);
        };
    }

    /// <summary>The result of the last run that finished; null if none did.</summary>
    public ScriptRunResult Result { get; private set; }

    /// <summary>True when the user chose Undo; the dialog result is true then too, so the caller needs to ask.</summary>
    public bool UndoRequested { get; private set; }

    /// <summary>The style picked in the list: a built-in one or a saved one.</summary>
    private ExhibitDesign? PickedStyle => this.StyleCombo.SelectedIndex >= 0 && this.StyleCombo.SelectedIndex < this._styles.Count ? this._styles[this.StyleCombo.SelectedIndex] : null;

    /// <summary>
    /// Reloads the built-in and saved styles and selects the one named select, ignoring case; a
    /// name that isn't found, or null, selects the first. Saved styles carry a suffix in the shown
    /// list, so the code finds styles in _styles by index, not by the text shown.
    /// </summary>
    private void RefreshStyles(string select)
    {
        this._styles = ExhibitPresets.All();
        bool first = this._showing;
        // Set while the list changes so StyleCombo_SelectionChanged doesn't load the newly
        // selected style into the boxes. The earlier value is put back afterwards.
        this._showing = true;
        this.StyleCombo.ItemsSource = this._styles.Select(s => ExhibitDesign.IsBuiltIn(s.Name) ? s.Name : s.Name + "  (saved)").ToList();
        int index = this._styles.FindIndex(s => string.Equals(s.Name, select, StringComparison.OrdinalIgnoreCase));
        // FindIndex gives -1 for no match, which becomes 0.
        this.StyleCombo.SelectedIndex = Math.Max(0, index);
        this._showing = first;
    }

    private void StyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by code, and an index outside the list, are ignored.
        if (this._showing || this.PickedStyle is not { } style)
            return;

        // A copy of the list entry is shown, and messages from earlier actions are cleared.
        this.ShowDesign(style.Copy());
        this.ProblemText.Text = "";
        this.StatusText.Text = "";
        this.QueuePreview();
    }

    /// <summary>Writes one style's settings into the boxes; ReadDesign reads them back.</summary>
    private void ShowDesign(ExhibitDesign d)
    {
        // Set for the whole fill so none of the change events raised by the boxes reaches
        // Setting_Changed. The finally block clears it even if a step throws, and ShowEnabled then
        // runs once.
        this._showing = true;
        try
        {
            (d.Layout == ExhibitLayout.OneLine ? this.OneLineRadio : this.StackedRadio).IsChecked = true;
            this.HeadingBox.Text = d.Heading;
            this.NumberBox.Text = d.NumberLine;
            // Carriage returns are dropped and each line feed becomes the platform's line break,
            // so text stored with either kind of break shows the same.
            this.DetailsBox.Text = d.Details.Replace("\r", "").Replace("\n", Environment.NewLine);

            (d.Numbering == ExhibitNumbering.Letters ? this.LettersRadio : d.Numbering == ExhibitNumbering.FromField ? this.FromFieldRadio : this.NumbersRadio).IsChecked = true;
            this.PrefixBox.Text = d.Prefix;
            this.SuffixBox.Text = d.Suffix;
            int digit = Array.FindIndex(DigitChoices, c => c.Digits == d.Digits);
            // A digit count not found in DigitChoices shows as the first entry.
            this.DigitsCombo.SelectedIndex = digit < 0 ? 0 : digit;
            // Null when no project field matches, ignoring case, so no field is selected.
            this.NumberFieldCombo.SelectedItem = ((IEnumerable<string>)this.NumberFieldCombo.ItemsSource).FirstOrDefault(f => string.Equals(f, d.NumberField, StringComparison.OrdinalIgnoreCase));

            IEnumerable<string> fonts = (IEnumerable<string>)this.FontCombo.ItemsSource;
            // A font that isn't installed falls back to Arial, or to no selection when Arial isn't
            // listed either.
            this.FontCombo.SelectedItem = fonts.FirstOrDefault(f => string.Equals(f, d.Font, StringComparison.OrdinalIgnoreCase)) ?? fonts.FirstOrDefault(f => f == "Arial");
            this.HeadingSizeCombo.Text = Number(d.HeadingSize);
            this.NumberSizeCombo.Text = Number(d.NumberSize);
            this.DetailSizeCombo.Text = Number(d.DetailSize);
            this.BoldCheck.IsChecked = d.Bold;
            this.ColourPick.Value = d.Colour;
            this.FillPick.Value = d.Fill;
            this.OutlinePick.Value = d.OutlineColour;

            // Kept within 25–400%, so a size of 500 shows as 400.
            this.SizeSlider.Value = (double)Math.Clamp(d.Size, 25, 400);
            this.SizeText.Text = $"{this.SizeSlider.Value:0}%";
            this.SameSizeCheck.IsChecked = d.SameSize;
            this.BorderCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Borders, b => b.Value == d.Border));
            int thickness = Array.FindIndex(Thicknesses, t => t.Inches == d.BorderWidth);
            // A width that isn't a listed one is added as a fourth entry. For example, 2 becomes
            // "2 points" at index 3, which is Thicknesses.Length. ReadDesign reads any index past
            // the listed ones from _customThickness.
            this.BorderWidthCombo.ItemsSource = thickness >= 0 ? Thicknesses.Select(t => t.Name).ToList() : Thicknesses.Select(t => t.Name).Append(Number(d.BorderWidth) + " points").ToList();
            this.BorderWidthCombo.SelectedIndex = thickness >= 0 ? thickness : Thicknesses.Length;
            this._customThickness = thickness < 0 ? d.BorderWidth : null;
            this.WidthBox.Text = Number(d.MinWidth);
            this.DividerCheck.IsChecked = d.Divider;
            this._padding = d.Padding;

            // Checking the button calls PickSpot through its Checked handler, but not when the
            // button was already checked. PickSpot is therefore also called directly, so the
            // labels are always reset and any drag position is cleared.
            this._spotButtons[d.Place].IsChecked = true;
            this.PickSpot(d.Place);
            this.AcrossBox.Text = Number(d.Across);
            this.UpDownBox.Text = Number(d.UpDown);
            // Applied after PickSpot, which clears the drag position. A design marked as dragged
            // is expected to carry both AtLeft and AtTop.
            if (d.Dragged)
                this.SetDragged(d.AtLeft!.Value, d.AtTop!.Value);
            (d.Pages == ExhibitPages.EveryPage ? this.EveryPageRadio : this.FirstPageRadio).IsChecked = true;
        }
        finally
        {
            this._showing = false;
        }

        this.ShowEnabled();
    }

    /// <summary>
    /// Formats up to two decimal places in the user's culture, so the text reads back through
    /// Decimal. For example, 0.75 gives "0.75", 3 gives "3" and 1.234 gives "1.23".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>Records where the stamp was dragged to; it is ignored when a stamping spot is used
    /// instead (the script only uses one of the two).</summary>
    private void SetDragged(decimal left, decimal top)
    {
        // Fractions of the page are kept within 0 to 1; a drag past the right edge that gives 1.2
        // is stored as 1. _spot is left as it was.
        this._atLeft = Math.Clamp(left, 0m, 1m);
        this._atTop = Math.Clamp(top, 0m, 1m);

        bool first = this._showing;
        // The spot buttons are cleared while _showing is set, so clearing them isn't taken as an
        // edit.
        this._showing = true;
        foreach (RadioButton button in this._spotButtons.Values)
            button.IsChecked = false;
        this._showing = first;

        this.SpotLabel.Text = "Where you dragged it";
        this.DragHint.Text = "Pick a spot on the left to put it back in a corner or along an edge.";
        // The across and up-down distances belong to a stamping spot, so they are greyed out while
        // a drag position is used.
        this.DistanceGrid.IsEnabled = false;

        // When ShowDesign applies a stored drag position, this isn't an edit; a drag by the user
        // is.
        if (!this._showing)
            this.Setting_Changed(this, new RoutedEventArgs());
    }

    private void SizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can be raised while the XAML is still loading, before SizeText exists.
        if (this.SizeText == null)
            return;

        this.SizeText.Text = $"{e.NewValue:0}%";
        this.Setting_Changed(sender, e);
    }

    /// <summary>Reads everything into a style; the problem text stands for the box that needs fixing.</summary>
    private (ExhibitDesign? Design, string? Problem) ReadDesign()
    {
        // A new design is built on every call. Its name is the picked style's, or "My style" when
        // no style is picked.
        ExhibitDesign d = new() { Name = this.PickedStyle?.Name ?? "My style" };
        d.Layout = this.OneLineRadio.IsChecked!.Value ? ExhibitLayout.OneLine : ExhibitLayout.Stacked;
        d.Heading = this.HeadingBox.Text.Trim();
        d.NumberLine = this.NumberBox.Text.Trim();
        // Carriage returns are dropped and trailing line feeds trimmed, so two lines followed by a
        // break read back as the two lines joined by one line feed. SameLook normalises in the
        // same way.
        d.Details = this.DetailsBox.Text.Replace("\r", "").TrimEnd('\n');

        d.Numbering = this.LettersRadio.IsChecked!.Value ? ExhibitNumbering.Letters : this.FromFieldRadio.IsChecked!.Value ? ExhibitNumbering.FromField : ExhibitNumbering.Numbers;
        d.Prefix = this.PrefixBox.Text;
        d.Suffix = this.SuffixBox.Text;
        d.Digits = DigitChoices[Math.Max(0, this.DigitsCombo.SelectedIndex)].Digits;
        d.NumberField = this.NumberFieldCombo.SelectedItem as string ?? "";
        d.Font = this.FontCombo.SelectedItem as string ?? "Arial";
        d.Bold = this.BoldCheck.IsChecked!.Value;
        // An empty colour means black text, and an empty fill means none.
        d.Colour = this.ColourPick.Value.Length == 0 ? "black" : this.ColourPick.Value;
        d.Fill = this.FillPick.Value.Length == 0 ? "none" : this.FillPick.Value;
        d.OutlineColour = this.OutlinePick.Value;

        d.Size = (decimal)Math.Round(this.SizeSlider.Value);
        d.SameSize = this.SameSizeCheck.IsChecked!.Value;
        d.AtLeft = this._atLeft;
        d.AtTop = this._atTop;
        d.Border = Borders[Math.Max(0, this.BorderCombo.SelectedIndex)].Value;
        // An index past the listed widths is the extra custom entry, read from _customThickness,
        // or 1.5 when there is none.
        d.BorderWidth = this.BorderWidthCombo.SelectedIndex >= 0 && this.BorderWidthCombo.SelectedIndex < Thicknesses.Length ? Thicknesses[this.BorderWidthCombo.SelectedIndex].Inches : this._customThickness ?? 1.5m;
        d.Divider = this.DividerCheck.IsChecked!.Value;
        d.Padding = this._padding;
        d.Place = this._spot;
        d.Pages = this.EveryPageRadio.IsChecked!.Value ? ExhibitPages.EveryPage : ExhibitPages.FirstPage;

        // The sizes are checked before the width and the distances, and only the first failure is
        // reported, with no design.
        if (Decimal(this.HeadingSizeCombo.Text) is not { } heading
            || Decimal(this.NumberSizeCombo.Text) is not { } number
            || Decimal(this.DetailSizeCombo.Text) is not { } detail)
            return (null, "Type the text sizes as numbers of points, e.g. 10.");
        else
        {
            d.HeadingSize = heading;
            d.NumberSize = number;
            d.DetailSize = detail;
        }

        if (Decimal(this.WidthBox.Text) is not { } width)
            return (null, "Type the width as a number of inches, e.g. 1.5 (or 0 to fit the text).");
        else if (Decimal(this.AcrossBox.Text) is not { } across || Decimal(this.UpDownBox.Text) is not { } up)
            return (null, "Type the distances as numbers of inches, e.g. 0.3.");
        else
        {
            d.MinWidth = width;
            d.Across = across;
            d.UpDown = up;
        }

        // Once every box parses, the design is returned with its first problem, if it has one.
        // Callers that build or save treat any problem as a stop, while ShowEnabled still uses the
        // design.
        return (d, d.Problems().FirstOrDefault());
    }

    /// <summary>A number typed in the user's own culture, or null when it isn't one.</summary>
    private static decimal? Decimal(string text) => decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal value) ? value : null;

    /// <summary>
    /// A built-in style offers no name, and the dialog refuses a blank name or a built-in one.
    /// Saving under the picked saved style's own name overwrites it without asking. Any other name
    /// that a saved style already has, ignoring case, asks first.
    /// </summary>
    private void SaveStyle_Click(object sender, RoutedEventArgs e)
    {
        (ExhibitDesign? design, string? problem) = this.ReadDesign();
        if (design == null || problem != null)
        {
            this.ProblemText.Text = problem;
            return;
        }

        ExhibitDesign? picked = this.PickedStyle;
        string offered = picked == null || ExhibitDesign.IsBuiltIn(picked.Name) ? "" : picked.Name;
        string? name = IdDialog.Ask(this, "Save this style", "Name the style. It's listed with the others next time, and you can share it as a file.", offered, "Save",
            n => n.Trim().Length == 0 ? "Type a name."
                : ExhibitDesign.IsBuiltIn(n) ? "That's the name of a built-in style. Pick another name." : null);
        if (name == null)
            return;

        // Only saved styles are checked here, because the dialog has already refused built-in
        // names.
        bool replacing = ExhibitPresets.Saved().Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (replacing && !string.Equals(name, offered, StringComparison.OrdinalIgnoreCase)
            && IdDialog.Show(this, IdDialogKind.Warning, "Replace the saved style?", "There's already a style called “" + name + "”. Replace it with these settings?",
                "Replace it", null, "Cancel", null) != IdDialogChoice.Primary)
            return;

        design.Name = name;
        try
        {
            // Only IO, access and argument errors are reported in the window.
            ExhibitPresets.Save(design);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            this.ProblemText.Text = "The style couldn't be saved: " + ex.Message;
            return;
        }

        // Reselecting by name marks the new style as picked without reloading the boxes, so the
        // hint then describes an unchanged saved style.
        this.RefreshStyles(name);
        this.ShowEnabled();
        this.ProblemText.Text = "";
        this.StatusText.Text = "Saved the style “" + name + "”.";
    }

    private void DeleteStyle_Click(object sender, RoutedEventArgs e)
    {
        // Built-in styles can't be deleted; ShowEnabled also greys out the button for them.
        if (this.PickedStyle is not { } style || ExhibitDesign.IsBuiltIn(style.Name))
            return;
        if (IdDialog.Show(this, IdDialogKind.Warning, "Delete this style?", "“" + style.Name + "” is taken off the list. Pages already stamped with it aren't changed.",
                "Delete it", null, "Cancel", null) != IdDialogChoice.Primary)
            return;

        // The first style in the list is selected then; the boxes keep their settings.
        ExhibitPresets.Delete(style.Name);
        this.RefreshStyles(null);
        this.StatusText.Text = "Deleted the style “" + style.Name + "”. Your settings are still on screen.";
        // Run again because the picked style changed while the boxes didn't, so the hint compares
        // the boxes with the new pick.
        this.ShowEnabled();
    }

    /// <summary>
    /// Exports what is on screen, not the stored copy of the picked style, under the picked style's
    /// name or "My style".
    /// </summary>
    private void ShareStyle_Click(object sender, RoutedEventArgs e)
    {
        (ExhibitDesign? design, string? problem) = this.ReadDesign();
        if (design == null || problem != null)
        {
            this.ProblemText.Text = problem;
            return;
        }

        // Characters that aren't allowed in file names become underscores in the suggested name,
        // so A/B gives A_B.json.
        SaveFileDialog dialog = new()
        {
            Title = "Share this style",
            Filter = "Exhibit stamp style (*.json)|*.json",
            FileName = new string(design.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".json",
        };
        if (dialog.ShowDialog(this) is not true)
            return;

        try
        {
            // Only IO and access errors from the export are reported here.
            ExhibitPresets.Export(design, dialog.FileName);
            this.StatusText.Text = "Saved the style to " + dialog.FileName + ". Others can add it with Bring in.";
            this.ProblemText.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this.ProblemText.Text = "The style couldn't be saved there: " + ex.Message;
        }
    }

    private void ImportStyle_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Title = "Bring in a style", Filter = "Exhibit stamp style (*.json)|*.json|All files|*.*" };
        if (dialog.ShowDialog(this) is not true)
            return;

        try
        {
            // Import returns the style it added, which is then selected by name and shown in the
            // boxes. A file that isn't a style raises InvalidDataException, which gets its own
            // message.
            ExhibitDesign style = ExhibitPresets.Import(dialog.FileName);
            this.RefreshStyles(style.Name);
            this.ShowDesign(style);
            this.ProblemText.Text = "";
            this.StatusText.Text = "Added the style “" + style.Name + "”.";
            this.QueuePreview();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            this.ProblemText.Text = ex is InvalidDataException ? "That file isn't an exhibit stamp style." : "The style couldn't be brought in: " + ex.Message;
        }
    }

    /// <summary>A stamping spot replaces whatever was dragged; the label names where the stamp went.</summary>
    private void PickSpot(StampSpot spot)
    {
        // A spot replaces any drag position, and the distance boxes become usable again.
        this._spot = spot;
        this._atLeft = null;
        this._atTop = null;
        this.DistanceGrid.IsEnabled = true;
        this.DragHint.Text = "Or drag the stamp on the preview to put it anywhere.";
        this.SpotLabel.Text = Spots.First(s => s.C == spot).Where;

        // Names what each number is measured from, for corners and edges alike.
        int column = (int)spot % 3, row = (int)spot / 3;
        // The spot's value is read as a cell of a 3×3 grid counted row by row. A value of 5 gives
        // column 2 and row 1, so the labels read "From the right" and "Below the middle".
        this.AcrossLabel.Text = column switch { 0 => "From the left (inches)", 2 => "From the right (inches)", _ => "Right of center (inches)" };
        this.UpDownLabel.Text = row switch { 0 => "From the top (inches)", 2 => "From the bottom (inches)", _ => "Below the middle (inches)" };
        // Runs on every spot change, including changes made by ShowDesign, where Setting_Changed
        // returns at once.
        this.Setting_Changed(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Clicking a chip moves focus to the chip, so the last wording box to have focus is remembered
    /// here.
    /// </summary>
    private void Wording_GotFocus(object sender, RoutedEventArgs e) => this._wordingBox = (TextBox)sender;

    /// <summary>Goes in where the insertion point was, whether that was in the number line, the text
    /// above it, or the words under it, replacing any selection.</summary>
    private void Insert(string text)
    {
        // The selection is replaced by the text, and the insertion point goes just after it. With
        // "Ex " and the point at 3, inserting "[Case]" gives "Ex [Case]" with the point at 9.
        TextBox box = this._wordingBox;
        int at = box.SelectionStart;
        box.Text = box.Text.Remove(at, box.SelectionLength).Insert(at, text);
        box.SelectionStart = at + text.Length;
        // Focus goes back to the box so typing can carry on there.
        box.Focus();
    }

    private void FieldCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (this.FieldCombo.SelectedItem is not string name || name == AddField)
            return;

        this.Insert("[" + name + "]");
        // Returning to the prompt raises this handler again, which then returns at the first
        // check.
        this.FieldCombo.SelectedIndex = 0;
    }

    /// <summary>Every change to a box looks like the style changing, so the preview and the
    /// "Save as…" hint follow it.</summary>
    private void Text_Changed(object sender, TextChangedEventArgs e) => this.Setting_Changed(sender, e);
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores events from the constructor's filling and from code that has set _showing.
        if (!this._ready || this._showing)
            return;

        this.ShowEnabled();
        this.ProblemText.Text = "";
        // A delayed redraw, so a run of keystrokes draws only once.
        this.QueuePreview();
    }

    /// <summary>Greys out or hides what the other choices make irrelevant, and says whether the
    /// picked style has been changed.</summary>
    private void ShowEnabled()
    {
        // When the number is read from a field, the counting settings don't apply and the field
        // row is shown instead.
        bool fromField = this.FromFieldRadio.IsChecked == true;
        this.CountingArea.IsEnabled = !fromField;
        this.NumberFieldRow.Visibility = fromField ? Visibility.Visible : Visibility.Collapsed;
        this.SaveFieldCombo.IsEnabled = this.SaveNumberCheck.IsChecked == true;
        // The heading size is greyed out for the one-line layout.
        this.HeadingSizeCombo.IsEnabled = this.OneLineRadio.IsChecked != true;

        // Reads the whole design on every call. A box that doesn't parse gives no design, which
        // hides the JPEG choice and counts as unchanged.
        ExhibitDesign? design = this.ReadDesign().Design;
        this.JpegCheck.Visibility = design?.HasColour == true ? Visibility.Visible : Visibility.Collapsed;

        ExhibitDesign? picked = this.PickedStyle;
        this.DeleteStyleButton.IsEnabled = picked != null && !ExhibitDesign.IsBuiltIn(picked.Name);
        // Changed means the boxes differ from the picked style in anything but its name.
        bool changed = picked != null && design != null && !SameLook(picked, design);
        this.StyleHint.Text = picked == null ? ""
            : changed ? ExhibitDesign.IsBuiltIn(picked.Name)
                ? "Changed from the built-in style. Save as… keeps these settings as a style of your own."
                : "Changed. Save as… keeps the changes."
            : ExhibitDesign.IsBuiltIn(picked.Name) ? "A built-in style. Change anything below, then Save as… to keep it as your own."
                : "One of your saved styles.";
    }

    /// <summary>Whether two designs look the same, whatever their names.</summary>
    private static bool SameLook(ExhibitDesign a, ExhibitDesign b)
    {
        // Copies are compared, so the names can be blanked and the details normalised without
        // touching either design.
        ExhibitDesign x = a.Copy(), y = b.Copy();
        x.Name = y.Name = "";
        x.Details = x.Details.Replace("\r", "").TrimEnd('\n');
        y.Details = y.Details.Replace("\r", "").TrimEnd('\n');
        // Equal JSON means every serialised setting matches. Two designs that differ only in name,
        // or in carriage returns or trailing line feeds in Details, therefore compare equal.
        return x.ToJson() == y.ToJson();
    }

    private void Scope_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The constructor's first selection raises this before _ready is set; the list is loaded
        // on Loaded instead.
        if (!this._ready)
            return;

        // The task is discarded; LoadPreviewList catches the read errors it expects.
        _ = this.ReloadPreviewList();
    }

    private async Task ReloadPreviewList()
    {
        await this.LoadPreviewList();
        this.QueuePreview(now: true);
    }

    /// <summary>The documents offered to preview, in the order the workspace shows them, and only
    /// those in the chosen scope that have page images.</summary>
    private async Task LoadPreviewList()
    {
        // Null rows means no restriction, so every document with page images is listed.
        IReadOnlyCollection<long>? rows = (this.ScopeCombo.SelectedItem as ScriptsWindow.ScopeChoice)?.Rows;
        // Taken before the list is replaced, so the document that was showing can be found again.
        string wanted = this._previewDoc?.DocId ?? this._previewDocId;

        try
        {
            // The project is opened again from its path inside the worker and disposed once the
            // list is read.
            this._previewDocs = await Task.Run(() =>
            {
                // A set keeps each membership test quick for large scopes.
                HashSet<long>? only = rows == null ? null : new HashSet<long>(rows);
                using Project reader = Project.Open(this._projectPath);
                return reader.Documents.All(DocumentParts.PagesOnly)
                    .Where(d => (only == null || only.Contains(d.RowId)) && d.Pages.Any(p => !string.IsNullOrWhiteSpace(p.ImagePath)))
                    .Select(d => d.DocId)
                    .ToList();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // A read error leaves an empty list, which RefreshPreview answers with the blank
            // sample page.
            this._previewDocs = [];
        }

        // The document that was showing stays if it is still in the new scope; otherwise the
        // preview starts at the first one.
        this._previewIndex = Math.Max(0, wanted == null ? 0 : this._previewDocs.FindIndex(d => string.Equals(d, wanted, StringComparison.OrdinalIgnoreCase)));
        // The next drawing has to read the document again, starting at its first page.
        this._previewPage = 0;
        this._previewLoaded = false;
    }

    /// <summary>Re-draws the page after a wait, so a run of changes isn't a run of drawings;
    /// `now` is for the cases that asked for a document or a page to be shown.</summary>
    private void QueuePreview(bool now = false)
    {
        // Does nothing before the constructor has finished, including before the timer exists.
        if (!this._ready || this._previewTimer == null)
            return;

        // Stopping the timer first drops any delayed redraw that is already waiting, so an
        // immediate redraw isn't followed by a second one.
        this._previewTimer.Stop();
        // An immediate redraw still goes through the dispatcher at Background priority. It runs
        // after input and rendering already queued, not inside the event that asked for it.
        if (now)
            this.Dispatcher.BeginInvoke(this.RefreshPreview, System.Windows.Threading.DispatcherPriority.Background);
        else
            this._previewTimer.Start();
    }

    private void PreviewPrev_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the first page. Only the page changes, so the cached document is used again.
        if (this._previewPage <= 0)
            return;

        this._previewPage--;
        this.QueuePreview(now: true);
    }

    private void PreviewNext_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the last page, or when no document is loaded.
        if (this._previewDoc == null || this._previewPage >= this._previewDoc.Pages.Count - 1)
            return;

        this._previewPage++;
        this.QueuePreview(now: true);
    }

    private void PreviewPrevDoc_Click(object sender, RoutedEventArgs e) => this.StepDocument(-1);
    private void PreviewNextDoc_Click(object sender, RoutedEventArgs e) => this.StepDocument(1);

    private void StepDocument(int by)
    {
        int at = this._previewIndex + by;
        // Steps past either end are ignored. A new document starts at its first page and is read
        // again.
        if (at < 0 || at >= this._previewDocs.Count)
            return;

        this._previewIndex = at;
        this._previewPage = 0;
        this._previewLoaded = false;
        this.QueuePreview(now: true);
    }

    /// <summary>Draws the chosen page as it will be stamped, or a blank sample page when there is
    /// no page to show; a newer drawing makes an older one drop its picture.</summary>
    private async Task RefreshPreview()
    {
        // Each drawing takes a new number. After each await it checks that the number is still the
        // latest before touching the window, so a slow drawing can't replace a newer one.
        int version = ++this._previewVersion;
        // Reads the document on the UI thread the first time it is needed; later pages of the same
        // document use the cached copy.
        Document? document = this.LoadPreviewDocument();
        this.PreviewPrev.IsEnabled = document != null && this._previewPage > 0;
        this.PreviewNext.IsEnabled = document != null && this._previewPage < document.Pages.Count - 1;
        this.PreviewPrevDoc.IsEnabled = this._previewIndex > 0;
        this.PreviewNextDoc.IsEnabled = this._previewIndex < this._previewDocs.Count - 1;

        (ImageScript? script, string? problem) = this.Build();

        // With no document that has pages, a blank page is drawn, as long as the boxes make a
        // design.
        if (document == null)
        {
            (ExhibitDesign? design, _) = this.ReadDesign();
            if (design == null)
            {
                this.ShowPreviewMessage("", "There are no pages with images to preview.");
                return;
            }

            // With no page to show, a blank page shows the stamp with the first number.
            long number = ExhibitNumbers.ParseStart(this.StartBox.Text) ?? 1;
            // A start box that doesn't parse counts as 1, so an empty box gives the label for 1.
            string label = ExhibitNumbers.Label(number, design);
            (byte[] png, (double L, double T, double W, double H)? box) = await Task.Run(() => ImageScript.SampleWithBox(design!, label, PreviewPixels));
            // A newer drawing started during the wait, so this result is dropped.
            if (version != this._previewVersion)
                return;

            this.ShowPicture(png, "A blank page (there are no pages with images to preview)", box);
            return;
        }

        // _previewPage is in range here: LoadPreviewDocument resets it when it is past the end,
        // and the arrows stop at both ends.
        Page page = document.Pages[this._previewPage];
        // Counts are formatted with group separators, for example "document 1,204 of 3,000".
        string hunted = $"document {this._previewIndex + 1:N0} of {this._previewDocs.Count:N0}";
        string caption = $"{document.DocId} · page {this._previewPage + 1} of {document.Pages.Count} · {hunted}";
        // A missing image file gives a message instead of a picture, and the caption still names
        // the page.
        if (string.IsNullOrWhiteSpace(page.ImagePath) || !File.Exists(page.ImagePath))
        {
            this.ShowPreviewMessage(caption, "This page's image can't be found, so it can't be previewed.");
            return;
        }

        // Formats that ImageEditor can't edit are reported as left unstamped.
        if (!ImageEditor.CanEdit(page.ImagePath))
        {
            this.ShowPreviewMessage(caption, Path.GetExtension(page.ImagePath) + " images can't be stamped, so this page would be left as it is.");
            return;
        }

        PageEdit edit;
        try
        {
            // The script works out the stamp for this page only. Without a script, or when the
            // wording or numbering throws, the page is drawn unstamped.
            edit = script?.PreviewEdit(document, this._previewPage) ?? new PageEdit();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            edit = new PageEdit();
        }

        // While a box needs fixing, the page is drawn without a stamp and the caption gets no note
        // about stamping.
        if (problem != null)
            edit = new PageEdit();
        // An empty edit with valid settings means this page gets no stamp. On a later page with
        // first-page stamping the caption says only first pages are stamped; otherwise it says
        // there is no stamp.
        if (edit.IsEmpty && problem == null)
            caption += this._previewPage > 0 && this.EveryPageRadio.IsChecked != true ? " · only first pages are stamped" : " · no stamp on this page";

        // Pages that share a multi-page image file are told apart by their frame in it.
        string path = page.ImagePath!;
        bool inColour = script?.PreviewInColour == true;
        // The frame number is the count of earlier pages with the same image path, ignoring case.
        // When pages 0 to 2 share one TIFF, page 2 is frame 2.
        int frame = document.Pages.Take(this._previewPage).Count(p => string.Equals(p.ImagePath, path, StringComparison.OrdinalIgnoreCase));
        try
        {
            (byte[] png, (double L, double T, double W, double H)? box) = await Task.Run<(byte[], (double, double, double, double)?)>(() =>
            {
                PagePreview picture = ImageEditor.PreviewPage(path, frame, edit, PreviewPixels, inColour);
                // Drag handles get a box only when the page has exactly one sticker, placed using
                // the picture's size in inches.
                return (picture.Png, edit.Stickers.Count == 1 ? ImageScript.Box(edit.Stickers[0], picture.WidthInches, picture.HeightInches) : null);
            });
            if (version != this._previewVersion)
                return;

            this.ShowPicture(png, caption, box);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException or InvalidOperationException or NotSupportedException)
        {
            // Failures from an outdated drawing are dropped as well.
            if (version != this._previewVersion)
                return;

            // An OutOfMemoryException is reported as an unreadable image instead of showing its
            // own message.
            this.ShowPreviewMessage(caption, "This page can't be previewed: " + (ex is OutOfMemoryException ? "the file isn't a readable image." : ex.Message));
        }
    }

    /// <summary>`box` is where the stamp is on the page, for the drag handles drawn over the picture.</summary>
    private void ShowPicture(byte[] png, string caption, (double L, double T, double W, double H)? box)
    {
        // The handles are placed before the picture is swapped.
        this._handles.Show(box);

        BitmapImage bitmap = new();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the bitmap doesn't depend on the
        // stream afterwards; Freeze then makes it read-only.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        this.PreviewImage.Source = bitmap;
        this.PreviewFrame.Visibility = Visibility.Visible;
        this.PreviewMessage.Text = "";
        this.PreviewCaption.Text = caption;
    }

    private void ShowPreviewMessage(string caption, string message)
    {
        this.PreviewCaption.Text = caption;
        this.PreviewImage.Source = null;
        // With no picture, the drag handles are hidden too.
        this._handles.Hide();
        this.PreviewFrame.Visibility = Visibility.Collapsed;
        this.PreviewMessage.Text = message;
    }

    /// <summary>The document at `_previewIndex` from the documents in the chosen scope; cached so
    /// stepping between its pages doesn't read the project again.</summary>
    private Document? LoadPreviewDocument()
    {
        // Returns the cached result, including a null one, until _previewLoaded is cleared by a
        // change of document or scope, or by a finished run.
        if (this._previewLoaded)
            return this._previewDoc;

        // Marked as loaded before reading, so a document that can't be read isn't tried again on
        // every redraw.
        this._previewLoaded = true;
        this._previewDoc = null;
        if (this._previewDocs.Count == 0)
            return null;

        try
        {
            using Project reader = Project.Open(this._projectPath);
            // The index is clamped into the list, which isn't empty at this point.
            this._previewDoc = reader.Documents.Find(this._previewDocs[Math.Clamp(this._previewIndex, 0, this._previewDocs.Count - 1)]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            this._previewDoc = null;
        }

        // A document without pages shows the sample page instead.
        if (this._previewDoc == null || this._previewPage >= this._previewDoc.Pages.Count)
            this._previewPage = 0;

        // A document with no pages counts as none, and the blank sample page is drawn instead.
        return this._previewDoc?.Pages is { Count: > 0 } ? this._previewDoc : null;
    }

    private void Save_Changed(object sender, RoutedEventArgs e)
    {
        bool replace = this.ReplaceRadio.IsChecked!.Value;
        bool copies = this.CopiesRadio.IsChecked!.Value;
        // Only the copies option uses the folder row, and the replace hint shows only for
        // replacing.
        this.FolderRow.IsEnabled = copies;
        this.FolderHint.Visibility = copies ? Visibility.Visible : Visibility.Collapsed;
        this.ReplaceHint.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;

        if (this._ready)
            this.ProblemText.Text = "";
    }

    private void Folder_Changed(object sender, TextChangedEventArgs e)
    {
        // Typing a folder selects saving copies, the only option that uses a folder.
        if (this._ready && this.FolderBox.Text.Trim().Length > 0 && this.CopiesRadio.IsChecked != true)
            this.CopiesRadio.IsChecked = true;
        if (this._ready)
            this.Save_Changed(sender, e);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = "Choose a folder for the stamped images" };
        // The dialog starts in the typed folder only when that folder exists.
        if (Directory.Exists(this.FolderBox.Text))
            dialog.InitialDirectory = this.FolderBox.Text;

        if (dialog.ShowDialog(this) == true)
            this.FolderBox.Text = dialog.FolderName;
    }

    /// <summary>Everything the script needs from the boxes, with the problem text standing in for the
    /// box that needs fixing.</summary>
    private (ImageScript? Script, string? Problem) Build()
    {
        (ExhibitDesign? design, string? problem) = this.ReadDesign();
        // A design that doesn't read, or has a problem, gives no script and returns that problem.
        if (design == null || problem != null)
            return (null, problem);

        // A start is needed unless numbers come from a field; ParseStart returns null when the
        // start box doesn't parse.
        if (design.Numbering != ExhibitNumbering.FromField && ExhibitNumbers.ParseStart(this.StartBox.Text) == null)
            return (null, "Start at a number (such as 1 or 25) or letters (such as A).");
        if (this.SaveNumberCheck.IsChecked == true && this.SaveFieldCombo.Text.Trim().Length == 0)
            return (null, "Type the field to save the exhibit numbers in, or untick that box.");

        ImageScript script = new();
        Options options = script.Settings;
        // Use applies the design first, and the settings for this run fill in the rest.
        options.Use(design);
        options.StartAt = this.StartBox.Text.Trim();
        options.Case = this.CaseBox.Text.Trim();
        options.Witness = this.WitnessBox.Text.Trim();
        options.Date = this.DateBox.Text.Trim();
        options.Reporter = this.ReporterBox.Text.Trim();
        options.SaveNumberIn = this.SaveNumberCheck.IsChecked == true ? this.SaveFieldCombo.Text.Trim() : "";
        options.ColourAsJpeg = this.JpegCheck.IsChecked == true;
        // Any option other than place writes images now.
        options.BrandNow = this.PlaceRadio.IsChecked != true;
        options.ReplaceOriginals = this.ReplaceRadio.IsChecked == true;
        // An output folder is set only when saving copies; placing and replacing leave it empty.
        options.OutputFolder = options.BrandNow && !options.ReplaceOriginals ? this.FolderBox.Text.Trim() : "";
        // The script is told which document the preview shows.
        script.PreviewPosition = this._previewIndex;

        return (script, null);
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // A run is already in progress.
        if (this._cancel != null)
            return;

        (ImageScript? script, string? problem) = this.Build();
        if (script == null)
        {
            this.ProblemText.Text = problem;
            return;
        }

        bool replace = script.Settings.ReplaceOriginals;
        bool placed = !script.Settings.BrandNow;
        // Saving copies needs a folder. Build fills OutputFolder from this same box, so an empty
        // box is caught here.
        if (!placed && !replace && string.IsNullOrWhiteSpace(this.FolderBox.Text))
        {
            this.ProblemText.Text = "Choose a folder for the stamped images, or choose to replace the originals.";
            return;
        }

        ScriptsWindow.ScopeChoice? scope = this.ScopeCombo.SelectedItem as ScriptsWindow.ScopeChoice;
        // A scope without text is described as "the documents", lower-cased to fit into sentences.
        string areWhat = (scope?.Text ?? "the documents").ToLowerInvariant();
        if (replace && IdDialog.Show(this, IdDialogKind.Warning, "Replace the original images?",
                "The images of " + areWhat + " are stamped where they are. The originals can't be got back afterwards, and Undo can't change them back.\n\nTo keep the originals, save to a new folder instead.",
                "Replace them", null, "Cancel", null) != IdDialogChoice.Primary)
            return;

        // Settings are remembered before the run starts, whatever its outcome.
        this.SaveSettings();
        this.ProblemText.Text = "";
        this.StatusText.Text = "";
        this._cancel = new CancellationTokenSource();
        // Only a run that saves copies has a folder to open afterwards.
        this._resultFolder = placed || replace ? null : this.FolderBox.Text.Trim();
        this._placed = placed;
        // The first letter is capitalised and a full stop added, so "the documents" becomes "The
        // documents.".
        this._runScope = char.ToUpperInvariant(areWhat[0]) + areWhat[1..] + ".";

        this.ShowRunPage(placed ? "Placing the exhibit stamps…" : "Stamping the exhibits…", this._runScope + (placed ? " They go on the pages when you export images or PDFs." : replace ? " The original images are replaced." : " Saved in " + this._resultFolder));
        this.RunButton.IsEnabled = false;
        this.CancelButton.Content = "Stop";

        // Created on the UI thread, so its reports are posted back there and can update the
        // controls directly. A total of 0 means the count isn't known yet, and the bar runs
        // without a fixed end.
        Progress<ScriptProgress> progress = new(p =>
        {
            this.RunProgress.IsIndeterminate = p.Total == 0;
            if (p.Total > 0)
            {
                this.RunProgress.Maximum = p.Total;
                this.RunProgress.Value = p.Done;
            }
            this.RunCount.Text = p.Total > 0 ? $"{p.Done:N0} of {p.Total:N0} documents" : "Getting ready…";
        });

        CancellationToken token = this._cancel.Token;
        IReadOnlyCollection<long>? rows = scope?.Rows;

        try
        {
            // The run gets its own Project, opened from the path on a worker thread and disposed
            // when the run returns.
            ScriptRunResult result = await Task.Run(() =>
            {
                using Project project = Project.Open(this._projectPath);
                return ScriptRunner.Run(project, script, rows, progress, token, name: "Stamp exhibits");
            });

            // Result is set only when a run finishes; a stopped or failed run leaves the earlier
            // result in place.
            this.Result = result;
            this.ShowFinished(result);

            // The pages may have changed, so the preview reads the document again.
            this._previewLoaded = false;
            this.QueuePreview(now: true);
        }
        catch (OperationCanceledException)
        {
            // A stop, a script failure and a read or write error all return to the settings page
            // with a message.
            this.ShowSetupPage();
            this.StatusText.Text = "Stopped. Nothing was changed.";
        }
        catch (ScriptFailedException ex)
        {
            this.ShowSetupPage();
            this.ProblemText.Text = ex.Message;
            this.StatusText.Text = "Nothing was changed.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            this.ShowSetupPage();
            this.ProblemText.Text = "The changes couldn't be saved: " + ex.Message;
            this.StatusText.Text = "Nothing was changed.";
        }
        finally
        {
            // Whatever the outcome, the window can run again and the cancel button closes the
            // window once more.
            this._cancel = null;
            this.RunButton.IsEnabled = true;
            this.CancelButton.Content = "Close";
        }
    }

    /// <summary>
    /// Switches to the progress view and hides every action button until the run ends. ShowFinished
    /// or ShowSetupPage then shows the buttons that apply.
    /// </summary>
    private void ShowRunPage(string title, string what)
    {
        this.SetupPage.Visibility = Visibility.Collapsed;
        this.RunPage.Visibility = Visibility.Visible;
        this.RunTitle.Text = title;
        this.RunWhat.Text = what;
        this.RunIcon.Text = "\uE895";
        this.RunIcon.Foreground = (Brush)this.FindResource("Brand");
        this.RunIconBox.Background = (Brush)this.FindResource("PickedFill");
        this.RunProgress.IsIndeterminate = true;
        this.RunProgress.Value = 0;
        this.RunCount.Text = "Getting ready…";
        this.RunProgressArea.Visibility = Visibility.Visible;
        this.RunReport.Visibility = Visibility.Collapsed;
        this.RunNotesArea.Visibility = Visibility.Collapsed;
        this.RunButton.Visibility = Visibility.Collapsed;
        this.BackButton.Visibility = Visibility.Collapsed;
        this.OpenFolderButton.Visibility = Visibility.Collapsed;
        this.UndoButton.Visibility = Visibility.Collapsed;
    }

    private void ShowFinished(ScriptRunResult result)
    {
        // The run is also written to the app's event log.
        string task = this._placed ? "Exhibit stamps placed" : "Exhibits stamped";
        int notes = result.Messages.Count;
        // Each note goes to the log as a warning with its DocId, followed by the run's summary as
        // a plain note.
        AppEventLog.Report("Exhibit stamps: " + task,
            result.Messages.Select(m => (EventSeverity.Warning, (string?)m.DocId, m.Text)).Append((EventSeverity.Note, null, result.Describe())));

        // One note gives "…, with 1 note" and three give "…, with 3 notes".
        this.RunTitle.Text = notes == 0 ? task : $"{task}, with {notes:N0} note{(notes == 1 ? "" : "s")}";
        this.RunIcon.Text = notes == 0 ? "\uE73E" : "\uE7BA";
        this.RunIcon.Foreground = (Brush)this.FindResource(notes == 0 ? "Brand" : "Danger");
        this.RunIconBox.Background = notes == 0 ? (Brush)this.FindResource("PickedFill") : new SolidColorBrush(Color.FromRgb(247, 231, 232));
        this.RunProgressArea.Visibility = Visibility.Collapsed;
        this.RunWhat.Text = this._runScope;

        // Shows the report lines, or "Done." when there are none.
        this.RunReport.Text = result.Report.Lines.Count > 0 ? string.Join(Environment.NewLine, result.Report.Lines) : "Done.";
        this.RunReport.Visibility = Visibility.Visible;

        if (notes > 0)
        {
            this.RunNotesTitle.Text = notes == 1 ? "Check this:" : "Check these:";
            // Notes tied to a document start with its DocId.
            this.RunNotes.Text = string.Join(Environment.NewLine, result.Messages.Select(m => (m.DocId == null ? "" : m.DocId + ": ") + m.Text));
            this.RunNotesArea.Visibility = Visibility.Visible;
        }

        this.BackButton.Visibility = Visibility.Visible;
        // Undo is offered only when the run kept a backup and changed something.
        this.UndoButton.Visibility = result.BackupPath != null && result.ChangedAnything ? Visibility.Visible : Visibility.Collapsed;
        // Open folder appears only for a copies run whose folder exists.
        this.OpenFolderButton.Visibility = !string.IsNullOrEmpty(this._resultFolder) && Directory.Exists(this._resultFolder) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowSetupPage()
    {
        this.RunPage.Visibility = Visibility.Collapsed;
        this.SetupPage.Visibility = Visibility.Visible;
        // The run button, hidden by ShowRunPage, comes back here.
        this.RunButton.Visibility = Visibility.Visible;
        this.BackButton.Visibility = Visibility.Collapsed;
        this.OpenFolderButton.Visibility = Visibility.Collapsed;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        this.ShowSetupPage();
        // Shows the first report line of the last finished run, or nothing.
        this.StatusText.Text = this.Result?.Report.Lines.FirstOrDefault() ?? "";
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(this._resultFolder) || !Directory.Exists(this._resultFolder))
            return;
        try
        {
            // The folder is passed to Explorer in quotes, so a path with spaces stays one
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + this._resultFolder + "\"") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            this.StatusText.Text = "The folder couldn't be opened.";
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window, and OnClosing then saves the settings. The
        // caller reads UndoRequested to tell Undo apart from an ordinary finish.
        this.UndoRequested = true;
        this.DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (this._cancel != null)
        {
            // While a run is going, a click only asks it to stop, and the run's finally block
            // turns the button back into Close.
            this._cancel.Cancel();
            this.RunCount.Text = "Stopping…";
            return;
        }
        this.Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (this._cancel != null)
        {
            // Closing during a run is refused and becomes a stop request instead; the window can
            // be closed once the run has ended.
            e.Cancel = true;
            this._cancel.Cancel();
            return;
        }
        // Settings are saved on every close that goes ahead.
        this.SaveSettings();
        base.OnClosing(e);
    }

    /// <summary>Remembers the settings; a changed starting number clears the next number kept for
    /// the viewer.</summary>
    private void SaveSettings()
    {
        (ExhibitDesign? design, _) = this.ReadDesign();
        // When a box doesn't parse, the previously remembered design is kept.
        if (design != null)
            this._saved.Design = design;
        this._saved.StyleName = this.PickedStyle?.Name ?? "";
        this._saved.Case = this.CaseBox.Text;
        this._saved.Witness = this.WitnessBox.Text;
        this._saved.Date = this.DateBox.Text;
        this._saved.Reporter = this.ReporterBox.Text;
        // The starts are compared trimmed and ignoring case, so retyping the same start with
        // spaces or in another case keeps NextInViewer.
        if (!string.Equals(this._saved.StartAt.Trim(), this.StartBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            this._saved.NextInViewer = "";
        this._saved.StartAt = this.StartBox.Text;
        this._saved.SaveNumber = this.SaveNumberCheck.IsChecked == true;
        this._saved.SaveField = this.SaveFieldCombo.Text;
        this._saved.ColourAsJpeg = this.JpegCheck.IsChecked == true;
        this._saved.Folder = this.FolderBox.Text.Trim();
        this._saved.Replace = this.ReplaceRadio.IsChecked == true;
        // Stored the way the constructor reads it back: BrandNow off means place, and Replace
        // chooses between replacing and copies.
        this._saved.BrandNow = this.PlaceRadio.IsChecked != true;
        this._saved.Save();
    }

    /// <summary>
    /// Fixed help text; each bullet covers one part of the settings page.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e) => IdDialog.Show(this, IdDialogKind.Information, "About exhibit stamps",
        "Exhibit stamps put a sticker, box or label on each document with its exhibit number or letter." +
        "\n\n• Pick a style, change anything you like, and see it on a real page in the preview. The arrows step through pages and documents." +
        "\n• The number counts up from “Start at”, one per document, in workspace order. Or read each document's number from a field." +
        "\n• [Case], [Witness], [Date] and [Reporter] are filled in from “Details for this set”. Any [field name] works too." +
        "\n• Save as… keeps your settings as a named style. Share… saves it to a file for someone else, who adds it with Bring in…." +
        "\n• It works on TIFF, JPEG, PNG, BMP and PDF pages. PDF text stays searchable, and black-and-white pages stay black and white unless the stamp has color." +
        "\n• Usually the stamps are kept in the workspace and put on the pages when you export the images or PDFs, so the images aren't changed. They show in the viewer, where you can move, resize, recolor or remove them." +
        "\n• Or save stamped copies now: a new folder keeps your originals, and Undo points the documents back at them.",
        "OK", null, null, null);

    /// <summary>
    /// The title bar's close goes through Cancel_Click, so during a run it stops the run instead of
    /// closing the window.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => this.Cancel_Click(sender, e);
    private void Maximize_Click(object sender, RoutedEventArgs e) => this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click on the header toggles maximised, and a single press drags the window.
        if (e.ClickCount == 2)
            this.Maximize_Click(sender, e);
        else if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            this.DragMove();
    }
}

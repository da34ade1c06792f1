/*
 * Supplies the main window's fixed tables and small shared helpers. The tables cover dock colours
 * and shortcut keys, how panel actions are grouped, the accepted file extensions, the explorer's
 * set kinds, named page sets, the workspace rail, and which ribbon commands change the workspace
 * and which only look at it. AddFolderNodes builds the folder tree recursively and uses IsUnder to
 * open the path to `_currentFolderId`. AppendRow writes one row of copied values as CSV,
 * Concordance or tab text. The remaining helpers walk the element tree to find an enclosing
 * button, or build labelled boxes, checks, radios and grid cells for forms.
 */
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Formats;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Timer = System.Timers.Timer;

namespace Studio.App;

public partial class MainWindow
{
    private static readonly Color DockTop = Color.FromRgb(22, 107, 113);
    private static readonly Color DockBottom = Color.FromRgb(10, 58, 62);
    private static readonly Color DockAmber = Color.FromRgb(224, 161, 0);
    private static readonly Brush DockSubText = Frozen(new SolidColorBrush(Color.FromRgb(184, 216, 217)));

    /// <summary>
    /// Looks up a dock action's label to get its shortcut key. The dictionary uses the default
    /// case-sensitive comparer, so a label must match exactly: "Make PDFs" is found, but "make
    /// pdfs" is not.
    /// </summary>
    private static readonly Dictionary<string, Key> DockKeys = new()
    {
        ["Edit"] = Key.E,
        ["Export"] = Key.X,
        ["Make images"] = Key.I,
        ["OCR"] = Key.O,
        ["Make PDFs"] = Key.D,
        ["Print"] = Key.P,
        ["Move to a folder"] = Key.M,
        ["Tally"] = Key.T,
        ["More"] = Key.A,
        ["Uncheck all"] = Key.U
    };

    /// <summary>
    /// Panel groups in display order, each title followed by its action labels in order. An action
    /// appears in one group only, and Delete sits in a group of its own.
    /// </summary>
    private static readonly (string Title, string[] Actions)[] PanelGroups =
    [
        ("Make and send", ["Export", "Make images", "OCR", "Make PDFs", "Stamp images", "Print", "Add to trial binder"]),
        ("Change", ["Edit", "Find and replace", "Convert dates", "Move to a folder"]),
        ("Text and counts", ["Tally", "Text from natives", "Translate"]),
        ("Review", ["Email threads", "Near-duplicates"]),
        ("Delete", ["Delete"])
    ];

    /// <summary>
    /// Extensions are kept lower case with their leading dot, unlike ExtensionList's output, which
    /// drops the dot; ".DAT" or "dat" must be normalised before comparing.
    /// </summary>
    private static readonly string[] DataExtensions = [".dat", ".csv", ".txt", ".xlsx", ".xlsm", ".xls", ".xml"];
    private static readonly string[] ImageExtensions = [".opt", ".lfp", ".dii"];

    private static readonly SetKind[] ExplorerKinds =
    [
        SetKinds.ProductionSet, SetKinds.ImagingSet, SetKinds.OcrSet, SetKinds.SearchTermReport,
        SetKinds.HighlightSet, SetKinds.BatchSet, SetKinds.RedactionSet, SetKinds.TrialBinder
    ];

    /// <summary>
    /// GetAsFrozen returns an unchangeable copy, so this one brush can be shared by every element
    /// and used from any thread.
    /// </summary>
    private static readonly Brush SwitchFill = (Brush)new SolidColorBrush(Color.FromRgb(227, 235, 246)).GetAsFrozen();

    internal static readonly bool ProcessingShown = true;

    internal static readonly bool PrivilegeLogShown = false;

    /// <summary>
    /// A page name can sit in both this set and SettingsPages, as ProcessingProfiles, Passwords and
    /// DataSources do; lookups are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> ProcessingPages = ["ProcessingSets", "Passwords", "DataSources", "ProcessingProfiles"];

    /// <summary>
    /// Starts empty and can be replaced only from inside MainWindow; other code reads the current
    /// list.
    /// </summary>
    internal static IReadOnlyList<string> FindTerms { get; private set; } = [];

    /// <summary>
    /// Each project's facts, kept with the modification time they were read at.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Stamp, ProjectFacts Facts)> _projectFacts = new(StringComparer.OrdinalIgnoreCase);

    private static readonly IReadOnlyList<string> HomeViews = ["All workspaces"];

    /// <summary>
    /// Compared with the default ordinal, case-sensitive comparer, so "fields" is not a settings
    /// page.
    /// </summary>
    private static readonly HashSet<string> SettingsPages =
    [
        "Fields", "Layouts", "Views", "RedactionSets", "ImagingProfiles", "OcrProfiles", "ProcessingProfiles",
        "Placeholders", "Templates", "ProjectDetails", "ReportBranding", "FieldGroups", "Automations", "Scripts",
        "SearchIndexes", "DataSources", "Passwords"
    ];

    /// <summary>
    /// The workspace's rail, in the order it goes down, each entry answering to a page of its own.
    /// </summary>
    private static readonly RailEntry[] RailEntries =
    [
        new RailEntry(RailObject.Documents, "\uE8A5", "Documents",
            "Every document: folders, tags, saved searches and column sets.", "Documents", false),
        new RailEntry(RailObject.Jobs, "\uE823", "Processing",
            "Turn folders, PSTs and ZIPs into documents: each job, what went in and what came out.", "ProcessingSets", false),
        new RailEntry(RailObject.ShortMessages, "\uE8BD", "Short messages",
            "Chat, texts and phones: bring them in and export them as RSMF.", "ShortMessages", false),
        new RailEntry(RailObject.Transcripts, "\uE8D2", "Transcripts",
            "Deposition transcripts by witness and date, with their designations.", "Transcripts", false),
        new RailEntry(RailObject.Exhibits, "\uE723", "Exhibits",
            "Every exhibit across all the transcripts: where it was marked and the document it is.", "Exhibits", false),
        new RailEntry(RailObject.PrivilegeLog, "\uE72E", "Privilege log",
            "The privilege log's entries and the logs served.", "PrivilegeLog", false),
        new RailEntry(RailObject.Productions, "\uE7B8", "Productions",
            "Productions and the documents in each.", "ProductionSets", false),
        new RailEntry(RailObject.Binders, SetKinds.TrialBinder.Glyph, "Trial binders",
            "Trial binders: tabs of documents with an index, exported to a folder that works offline.", SetKinds.TrialBinder.Page, false),
        new RailEntry(RailObject.Received, "\uE896", "Received",
            "Productions the other side sent: load them, check them and draft a deficiency letter.", "ReceivedProductions", false),
        new RailEntry(RailObject.Processing, "\uE9F5", "Image runs",
            "Image runs, OCR runs and the files the workspace keeps.", "ImagingSets", false),
        new RailEntry(RailObject.Reports, "\uE9F9", "Reports",
            "Term reports, checks, reviewer stats and change history.", "Reports", false),
        new RailEntry(RailObject.Settings, "\uE713", "Workspace settings",
            "Tags and fields, coding layouts, column sets, profiles and templates.", "ProjectSettings", true)
    ];

    /// <summary>
    /// The ribbon commands that change the workspace.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> EditingCommands = new()
    {
        "MoveWorkspace_Click",
        "LoadFile_Click", "Volume_Click", "ImportFolder_Click",
        "Process_Click", "BatchUpdate_Click", "ConvertDates_Click", "FindReplace_Click", "Undo_Click",
        "ImageNatives_Click", "SearchablePdfs_Click", "OcrImages_Click", "ConvertImages_Click",
        "Placeholders_Click", "SheetDesigner_Click", "Redact_Click", "FindRedact_Click", "BurnRedactions_Click", "PiiScan_Click",
        "SheetRedactions_Click", "BrandImages_Click", "ExhibitStamps_Click", "TrimImages_Click",
        "RotateImages_Click", "AddMargins_Click", "CleanUpImages_Click",
        "Export_Click", "Package_Click", "CheckFiles_Click", "FamiliesFromField_Click",
        "TextFromNatives_Click", "NumberDocuments_Click", "RenumberPages_Click",
        "FilePaths_Click", "Transcribe_Click", "Translate_Click",
        "LoadToRelativity_Click", "GetFromRelativity_Click", "SendCodingBack_Click", "BringInChat_Click",
        "ScriptLibrary_Click", "ScriptPacks_Click", "ScriptEditor_Click",
        "ColorRules_Click", "DeleteDocuments_Click"
    };

    /// <summary>
    /// Rows whose command only looks at the workspace, wherever they are offered.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> LookingActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Open document", "Open change history", "Open output folder", "Clear filters", "Filter row",
        "Fit columns", "Check all shown", "Remove checked", "Uncheck all", "Search words",
        "Cancel", "Verify every copy", "Back up now"
    };

    // The handler store WPF keeps on each element, read once rather than by reflection per call.
    private static readonly System.Reflection.PropertyInfo HandlersStore =
        typeof(System.Windows.UIElement).GetProperty("EventHandlersStore",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    // Adds a tree node for each folder under the given parent, opening the ones on the way to the current folder.
    private void AddFolderNodes(ItemsControl parent, long? parentId, ILookup<long?, WorkspaceFolder> children,
        IReadOnlyDictionary<long, long> counts, Func<long, string> pathOf, IEnumerable<WorkspaceFolder> all)
    {
        // An ILookup returns an empty sequence for a key it lacks, so a folder with no children
        // ends the recursion without any check.
        foreach (var folder in children[parentId])
        {
            // A folder missing from counts shows a count of 0.
            var node = new TreeViewItem
            {
                Header = TreeHeader("\uE8B7", folder.Name, counts.GetValueOrDefault(folder.Id)),
                Tag = folder,
                ToolTip = pathOf(folder.Id)
            };
            // Opens the current folder and every folder above it. For example, with current folder
            // 7 under 3 under 1, folders 1 and 3 open through IsUnder and folder 7 opens through
            // the equality test.
            node.IsExpanded = folder.Id == _currentFolderId || IsUnder(folder.Id, _currentFolderId, all);
            // Children are filled in before the node is attached, so each subtree is complete by
            // the time it joins the tree; recursion goes as deep as the deepest folder.
            AddFolderNodes(node, folder.Id, children, counts, pathOf, all);
            parent.Items.Add(node);
        }
    }

    /// <summary>
    /// Returns true when ancestor is reached by climbing from id's parent. A folder is not under
    /// itself, and a null or unknown id gives false.
    /// </summary>
    private bool IsUnder(long ancestor, long? id, IEnumerable<WorkspaceFolder> all)
    {
        // ToDictionary throws if two folders share an Id.
        var byId = all.ToDictionary(x => x.Id);
        // Starts at the parent, not at id itself, which is why a folder never counts as being
        // under itself.
        long? at = id is { } start && byId.TryGetValue(start, out var folder) ? folder.ParentId : null;
        // The climb stops at a root (null ParentId) or at a parent that is not in all.
        while (at is { } current)
        {
            if (current == ancestor) return true;
            at = byId.TryGetValue(current, out var parent) ? parent.ParentId : null;
        }
        return false;
    }

    private static void AppendRow(IEnumerable<string> values, StringBuilder sb, CopyFormat format)
    {
        var line = format switch
        {
            CopyFormat.Csv => string.Join(',', values.Select(Csv)),
            CopyFormat.Concordance => string.Join('\u0014',
                values.Select(v => "þ" + (v ?? "").Replace("\r\n", "®").Replace('\n', '®') + "þ")),
            _ => string.Join('\t', values.Select(v => (v ?? "").Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ')))
        };
        // Every row, the last one included, ends in CRLF whatever the format.
        sb.Append(line).Append("\r\n");
    }

    /// <summary>
    /// Returns true if d or any of its ancestors is a ButtonBase, which covers checkboxes, radios
    /// and toggles as well as buttons; null gives false.
    /// </summary>
    internal static bool IsInButton(DependencyObject d)
    {
        // Visual parents are used where they exist; otherwise the walk takes the logical parent,
        // so content elements such as a Run inside a TextBlock still reach their button.
        for (var at = d; at is not null;
             at = at is Visual or Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
        {
            if (at is ButtonBase) return true;
        }
        return false;
    }

    /// <summary>
    /// A direct cast, so an object of any other type throws InvalidCastException.
    /// </summary>
    internal static ProjectTemplate AsTemplate(object o) => (ProjectTemplate)o;

    internal static ProjectListItem AsProjectItem(object o) => (ProjectListItem)o;

    /// <summary>
    /// Doubles any inner quotes and wraps the whole in quotes, so say "hi" becomes "say ""hi""". A
    /// null v throws.
    /// </summary>
    internal static string Quote(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Compares by reference against the Documents tab.
    /// </summary>
    private bool IsNotDocumentsTab(TabItem t) => t != DocumentsTab;

    internal static string QuoteField(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";

    private void VerifyStoredFiles(IReadOnlyList<object> rows) => CheckStoredFiles_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Joins the names of the search's folder path with " › ", such as A › B; a search not in any
    /// folder gets "".
    /// </summary>
    private string SearchFolderPath(SavedSearch s) =>
        s.FolderId.HasValue ? string.Join(" › ", _project.SavedSearches.FolderPath(s.FolderId)) : "";

    /// <summary>
    /// Switches to the documents page first, so the search's results appear there once
    /// UseSavedSearch runs.
    /// </summary>
    private async void OpenSavedSearch(SavedSearch s)
    {
        ShowPage(Docs, false);
        await UseSavedSearch(s, SavedSearchAction.Show);
    }

    /// <summary>
    /// The Grid attached values take effect only when table is a Grid. Header cells get 6 points of
    /// vertical margin and body cells 9; an element that is not a FrameworkElement gets only its
    /// grid position.
    /// </summary>
    private static void PlaceCell(UIElement e, int col, Panel table, int row, bool header = false)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        if (e is FrameworkElement fe)
        {
            fe.Margin = new Thickness(8, header ? 6 : 9, 8, header ? 6 : 9);
            fe.VerticalAlignment = VerticalAlignment.Center;
        }
        table.Children.Add(e);
    }

    /// <summary>
    /// Draws a bottom rule across all columns, filled with the Canvas brush for the header.
    /// Children added later draw on top of it, so adding it before the row's cells keeps the fill
    /// behind them.
    /// </summary>
    private static void AddRowLine(bool header, Panel table, int row, int columns)
    {
        var line = new Border
        {
            Background = header ? Ui.Brush("Canvas") : Brushes.Transparent,
            BorderBrush = Ui.Brush("LineLight"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(line, row);
        Grid.SetColumnSpan(line, columns);
        table.Children.Add(line);
    }

    /// <summary>
    /// A value of exactly "-" is drawn muted, as an empty marker; any other text, including "", is
    /// drawn in the strong colour.
    /// </summary>
    internal static UIElement CellText(string text) => new TextBlock
    {
        Text = text,
        Foreground = text == "-" ? Ui.Muted : Ui.Brush("TextStrong"),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// A width of 0 or less stretches the box to fill its column. The label is not shown; it
    /// becomes the automation name, so that assistive tools can name the box.
    /// </summary>
    internal static TextBox LabeledBox(string text, string label, double width = 0)
    {
        var box = new TextBox
        {
            Text = text,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch
        };
        if (width > 0) box.Width = width;
        AutomationProperties.SetName(box, label);
        return box;
    }

    internal static CheckBox Check(string text, bool on, string? tip = null) => new()
    {
        Content = text,
        IsChecked = on,
        ToolTip = tip,
        Margin = new Thickness(0, 3, 0, 3)
    };

    /// <summary>
    /// Radios that share a group name allow only one of them to be checked at a time.
    /// </summary>
    internal static RadioButton Radio(string text, string group, bool on, string? tip = null) => new()
    {
        Content = text,
        GroupName = group,
        IsChecked = on,
        ToolTip = tip,
        Margin = new Thickness(0, 3, 0, 3)
    };

    internal static StackPanel Stack(params UIElement[] items)
    {
        var panel = new StackPanel();
        foreach (var item in items) panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Splits on commas, semicolons, spaces and line breaks, strips leading * and ., lowercases,
    /// drops empty entries and removes duplicates while keeping first-seen order. For example,
    /// "*.PDF; .txt, doc pdf" gives pdf, txt, doc, and a lone "*" is dropped.
    /// </summary>
    internal static List<string> ExtensionList(string text) =>
        text.Split([',', ';', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('*', '.').ToLowerInvariant())
            .Where(t => t.Length > 0)
            .Distinct()
            .ToList();

    /// <summary>
    /// Shows "-" muted the same way CellText does.
    /// </summary>
    internal static UIElement ValueText(string text) => new TextBlock
    {
        Text = text,
        Foreground = text == "-" ? Ui.Muted : Ui.Brush("TextStrong"),
        TextWrapping = TextWrapping.Wrap
    };
}

/*
 * Holds the helper objects behind several of the main window's panels, plus small static helpers
 * for ribbon actions, progress text, searching and seat checks. The nested classes are plain
 * holders: whoever builds one fills in its fields (the null! ones included), then wires its public
 * methods up as event handlers. Each one keeps an Owner reference back to the window and calls
 * into it or reads its state, such as the open project or whether a clawback is running. BatchPlan
 * is the exception: it opens its own project from a path and returns batches without touching the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Studio.App.Pages;
using Studio.Core.Clawbacks;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Licensing;
using Studio.Qc.Received;
using Studio.Search;
using RibbonWindow = Fluent.RibbonWindow;

namespace Studio.App;

public partial class MainWindow : RibbonWindow
{
    /// <summary>The dialogs this window owns that are on screen, leaving out ID dialogs.</summary>
    List<Window> VisibleOwnedWindows() => OwnedWindows.Cast<Window>().Where(w => w.IsVisible && w is not IdDialog).ToList();

    static bool HasPrefix(KeyValuePair<string, RunningProduction> entry, string prefix) => entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The action without its command, so it only shows <paramref name="tip"/>; menus are handled item by item. Actions named in <see cref="LookingActions"/> stay as they are.</summary>
    static RibbonAction Inert(RibbonAction action, string tip)
    {
        // Actions listed in LookingActions are returned unchanged, still runnable, even inside a
        // menu that is being made inert.
        if (LookingActions.Contains(action.Label)) return action;
        // An action with nothing to run and no menu keeps its own tip, since there is nothing to
        // switch off.
        if (action.Run == null && action.Menu == null) return action;
        // The record is copied with `with`, so the caller's action is left as it was; each menu
        // entry goes through Inert in turn, so nested menus at any depth lose their commands and
        // take the same tip.
        return action with { Run = null, Tip = tip, Menu = action.Menu?.Select(a => Inert(a, tip)).ToList() };
    }

    void ShowCheckProgress(ReceivedProduction production, string step) => BusyText.Text = "Checking " + production.Tag + ": " + step;

    static ReceivedCheckResult CheckReceived(ReceivedProduction production, IReadOnlyList<ReceivedProduction> earlier, IProgress<string> progress) =>
        ReceivedCheck.Run(production, earlier, progress, default, null);

    /// <summary>
    /// A total of zero or less means the count is not known yet, so no numbers are shown; N0 adds
    /// group separators in the current culture, for example 12345 as "12,345" in English.
    /// </summary>
    void ShowIndexProgress(IndexProgress p) =>
        StatusText.Text = p.Total > 0 ? $"Indexing the text before searching: {p.Done:N0} of {p.Total:N0} documents…" : "Indexing the text before searching…";

    /// <summary>Rows whose text matches <paramref name="terms"/>, limited to the saved search when one is given.</summary>
    static IReadOnlyCollection<long> FindRowsIn(string path, string terms, SavedSearch? search, IProgress<IndexProgress> progress)
    {
        // The project is opened from the path just for this call and disposed on return, so the
        // method reads no window state.
        using var project = Project.Open(path);
        IReadOnlyList<long> rows = SearchIndex.FindRows(project, terms, default, progress);
        if (search == null) return rows;
        // The saved search's rows go into a hash set so each matching row is checked in constant
        // time.
        var inSearch = project.SavedSearches.Run(search.Id).ToHashSet();
        // The result keeps the order FindRows gave; rows outside the saved search are dropped.
        return rows.Where(inSearch.Contains).ToList();
    }

    static bool SeatCanBeTaken(SeatHolder holder, DateTimeOffset now) => holder.CanBeTaken(now);

    static int SeatIdleMinutes(SeatHolder holder, DateTimeOffset now) => holder.IdleMinutes(now);

    /// <summary>Suggestions under a text box from a fixed list of choices. With <see cref="Multi"/> the box holds several values separated by semicolons.</summary>
    sealed class SuggestionList
    {
        public bool Multi;
        public TextBox Box = null!;
        public ListBox List = null!;
        public IReadOnlyList<string> Choices = [];
        public Popup Popup = null!;
        public MainWindow Owner = null!;

        /// <summary>
        /// In Multi mode only the text after the last semicolon counts as typed, so "Alpha; Be"
        /// gives "Be".
        /// </summary>
        string Typed() => Multi ? Box.Text.Split(';').Last().Trim() : Box.Text.Trim();

        public void Refresh()
        {
            string typed = Typed();
            // Values already in the box are left out of the suggestions, ignoring case; in single
            // mode nothing is left out.
            HashSet<string> have = Multi
                ? Box.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>();
            List.Items.Clear();
            // A choice is offered when nothing is typed yet or when it contains the typed text,
            // ignoring case.
            foreach (string choice in Choices.Where(c => !have.Contains(c) && (typed.Length == 0 || c.Contains(typed, StringComparison.OrdinalIgnoreCase) || (!Multi && c.Equals(Box.Text.Trim(), StringComparison.OrdinalIgnoreCase)))))
            {
                List.Items.Add(choice);
            }
            // In single mode, once the box already holds an exact choice and at most one
            // suggestion is left, the list is emptied so the popup does not offer what is already
            // there; typing "Draft" with "Draft" and "Drafted" as choices still leaves two items,
            // so the list stays.
            if (!Multi && typed.Length > 0 && Choices.Any(c => c.Equals(typed, StringComparison.OrdinalIgnoreCase)) && List.Items.Count <= 1)
            {
                List.Items.Clear();
            }
            // The popup opens only while the box has keyboard focus, so a refresh from code does
            // not pop it up elsewhere.
            Popup.IsOpen = List.Items.Count > 0 && Box.IsKeyboardFocusWithin;
        }

        public void Pick(string value)
        {
            if (Multi)
            {
                var values = Box.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                // A last value that is only partly typed (no trailing semicolon, not a known
                // choice) is replaced by the pick: "Alpha; Be" picking "Beta" gives "Alpha; Beta",
                // while "Alpha;" keeps Alpha and appends.
                if (values.Count > 0 && !Box.Text.TrimEnd().EndsWith(';') && !Choices.Contains(values[^1], StringComparer.OrdinalIgnoreCase))
                {
                    values.RemoveAt(values.Count - 1);
                }
                values.Add(value);
                Box.Text = string.Join("; ", values);
            }
            else
            {
                Box.Text = value;
            }
            // The caret goes to the end and focus returns to the box before Refresh, because
            // Refresh opens the popup only when the box has focus.
            Box.CaretIndex = Box.Text.Length;
            Box.Focus();
            Refresh();
        }

        public void ListClicked(object sender, MouseButtonEventArgs e)
        {
            // A click counts only when the clicked element's DataContext is a string, which is the
            // case for a list item; clicks on other parts of the list are ignored.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is string value) Pick(value);
        }

        public void TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        public void KeyDown(object sender, KeyEventArgs e)
        {
            // With the popup closed, every key goes to the box as usual.
            if (!Popup.IsOpen) return;
            if (e.Key == Key.Down)
            {
                // From no selection (-1) Down goes to the first item; it stops at the last one.
                List.SelectedIndex = Math.Min(List.Items.Count - 1, List.SelectedIndex + 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up)
            {
                // Up stops at the first item; from no selection it also lands on the first.
                List.SelectedIndex = Math.Max(0, List.SelectedIndex - 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                return;
            }
            // In single mode a selection that already matches the box text is not picked again, so
            // Tab or Enter keeps its normal effect.
            if (e.Key is Key.Tab or Key.Enter && List.SelectedItem is string value && (Multi || !value.Equals(Box.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                Pick(value);
                // Tab is always handled so focus stays in the box; Enter in single mode goes on
                // routing after the pick, Enter in Multi mode does not.
                e.Handled = Multi || e.Key == Key.Tab;
                return;
            }
            if (e.Key == Key.Escape) Popup.IsOpen = false;
        }

        /// <summary>
        /// Closing is put off through the dispatcher so that, when focus is moving into the list
        /// (for example a click on an item), the check sees it and leaves the popup open.
        /// </summary>
        public void FocusLost(object sender, KeyboardFocusChangedEventArgs e) => Owner.Dispatcher.BeginInvoke(new Action(CloseIfUnfocused));

        void CloseIfUnfocused()
        {
            if (!Box.IsKeyboardFocusWithin && !List.IsKeyboardFocusWithin) Popup.IsOpen = false;
        }

        public void Close(object sender, RoutedEventArgs e) => Popup.IsOpen = false;
    }

    /// <summary>The workspace's report branding choice, saved as soon as it changes.</summary>
    sealed class BrandingPanel
    {
        /// <summary>
        /// The choice in effect when the panel was built; it only sets which option starts checked.
        /// </summary>
        public BrandingChoice Choice;
        public RadioButton UseCustom = null!;
        public RadioButton UseNone = null!;
        /// <summary>
        /// Delays saving while the editor is being changed; each change restarts it.
        /// </summary>
        public DispatcherTimer Timer = null!;
        public MainWindow Owner = null!;
        public Project Project = null!;
        public BrandingEditor Editor = null!;
        public CheckBox Show = null!;
        public TextBlock Saved = null!;

        /// <summary>
        /// All options share the group "ReportBranding", so checking one unchecks the others; Tag
        /// carries the option's value.
        /// </summary>
        public RadioButton Option(string text, BrandingChoice value) => new()
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            GroupName = "ReportBranding",
            IsChecked = Choice == value,
            Margin = new Thickness(0, 8, 0, 0),
            Tag = value,
        };

        BrandingChoice Selected()
        {
            if (UseCustom.IsChecked == true) return BrandingChoice.Custom;
            if (UseNone.IsChecked == true) return BrandingChoice.None;
            // With neither custom nor none checked, the default choice is saved.
            return BrandingChoice.Default;
        }

        void Save()
        {
            // Stopping the timer first keeps a pending tick from saving the same state again.
            Timer.Stop();
            // If the window has switched to another project since this panel was built, nothing is
            // saved to this panel's project.
            if (Owner._project != Project) return;
            BrandingChoice choice = Selected();
            // The editor's value is passed only for Custom; the other choices save null with the
            // show setting.
            WorkspaceBranding.Save(Project, choice, choice == BrandingChoice.Custom ? Editor.Value : null, Show.IsChecked == true);
            Saved.Text = "Saved. New reports from this workspace use this choice.";
        }

        void ShowEditor() => Editor.Visibility = UseCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        public void OptionChecked(object sender, RoutedEventArgs e)
        {
            ShowEditor();
            Save();
        }

        public void ShowChanged(object sender, RoutedEventArgs e) => Save();

        public void TimerTick(object? sender, EventArgs e) => Save();

        public void EditorChanged(object? sender, EventArgs e)
        {
            // Stop then Start restarts the interval, so the save happens only after edits pause
            // for one full interval.
            Timer.Stop();
            Timer.Start();
        }

        public void Unloaded(object sender, RoutedEventArgs e)
        {
            // A still-running timer means an edit has not been saved yet, so it is saved when the
            // panel leaves the screen.
            if (Timer.IsEnabled) Save();
        }
    }

    /// <summary>The list of clawbacks, the chosen one's documents and history, and its ribbon actions.</summary>
    sealed class ClawbackPanel
    {
        public DataGrid Grid = null!;
        public TextBlock Details = null!;
        public IReadOnlyList<Clawback> All = [];
        public ClawbackStore Store = null!;
        public MainWindow Owner = null!;

        public void AddColumn(string header, string path, double width) =>
            Grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width });

        /// <summary>
        /// Null when no row is selected or the selected item is not a ClawbackRow.
        /// </summary>
        Clawback? Selected() => (Grid.SelectedItem as ClawbackRow)?.Clawback;

        public void ShowDetails()
        {
            // Inlines are cleared first so lines from the last clawback do not pile up; the empty
            // case replaces the content through Text instead.
            Details.Inlines.Clear();
            Clawback? clawback = Selected();
            if (clawback == null)
            {
                Details.Text = All.Count == 0
                    ? "No clawbacks yet. When a privileged or protected document was produced by mistake, click New clawback, pick it by its production number, and say what replaces it."
                    : "Pick a clawback to see its documents and history.";
                return;
            }
            Details.Inlines.Add(new Run(clawback.Name) { FontWeight = FontWeights.SemiBold, FontSize = 14 });
            Details.Inlines.Add(new LineBreak());
            foreach (ClawbackDocument document in clawback.Documents)
            {
                // Any treatment other than Redact is shown as withheld.
                Details.Inlines.Add(new Run($"{document.Range}  {document.DocId}  ({(document.Treatment == ClawbackTreatment.Redact ? "produced again redacted" : "withheld")})"));
                Details.Inlines.Add(new LineBreak());
            }
            foreach (string problem in clawback.Problems)
            {
                Details.Inlines.Add(new Run(problem) { Foreground = Ui.Brush("AmberText") });
                Details.Inlines.Add(new LineBreak());
            }
            Details.Inlines.Add(new LineBreak());
            Details.Inlines.Add(new Run("History") { FontWeight = FontWeights.SemiBold });
            foreach (var entry in Store.History(clawback.Id))
            {
                Details.Inlines.Add(new LineBreak());
                // History times are parsed with the invariant culture and shown in local time as
                // abbreviated month, day and year, then the short time; a value that does not
                // parse is shown as stored.
                string when = DateTimeOffset.TryParse(entry.When, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                    ? $"{at.LocalDateTime:MMM d, yyyy} {at.LocalDateTime:t}"
                    : entry.When;
                Details.Inlines.Add(new Run(when + "   " + entry.What) { Foreground = Ui.Muted });
            }
        }

        public void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowDetails();
            // The ribbon is told to rebuild because several actions depend on which clawback is
            // selected.
            RibbonActionsHub.Changed();
        }

        public IReadOnlyList<RibbonAction> Actions()
        {
            Clawback? clawback = Selected();
            // An action whose Run is null is shown but cannot be used: New clawback while one is
            // running, Letter until the clawback has run, Open volume until its folder exists on
            // disk, and Show documents when no document has a RowId above zero; Privilege log can
            // always be used.
            return
            [
                new RibbonAction(ClawbacksKey, "New clawback", "\uE7A7", "Take back produced documents: pick them by production number, say why, and what replaces each one.",
                    Owner._clawbackRunning ? null : () => Owner.NewClawback(null), true, null),
                new RibbonAction(ClawbacksKey, "Letter", "\uE8A5", "The letter to the other side, filled in and editable, saved as Word or PDF.",
                    clawback != null && clawback.HasRun ? () => Owner.ClawbackLetter(clawback) : null, false, null),
                new RibbonAction(ClawbacksKey, "Open volume", "\uE838", "Open the replacement volume's folder.",
                    clawback != null && !string.IsNullOrEmpty(clawback.VolumeFolder) && Directory.Exists(clawback.VolumeFolder) ? () => OpenFolder(clawback.VolumeFolder) : null, false, null),
                new RibbonAction(ClawbacksKey, "Show documents", "\uE8A9", "Show the clawed-back documents in the document list.",
                    clawback != null && clawback.Documents.Any(d => d.RowId > 0)
                        ? () => Owner.ShowRowsInList(clawback.Documents.Where(d => d.RowId > 0).Select(d => d.RowId).ToList(), "documents in " + clawback.Name)
                        : null, false, null),
                new RibbonAction(ClawbacksKey, "Privilege log", "\uE8F1", "Open the privilege log, where the clawed-back documents were added.",
                    () => Owner.ShowPage(PrivilegeLogKey, false), false, null),
            ];
        }
    }

    /// <summary>A menu of saved-search folders to move an item to, indented by depth.</summary>
    sealed class FolderMenu
    {
        public MainWindow Owner = null!;
        public Action<long?> Move = null!;
        public IReadOnlyList<SearchFolder> Folders = [];
        /// <summary>
        /// The item's current folder, where null means the top of saved searches.
        /// </summary>
        public long? Now;
        public MenuItem Menu = null!;
        /// <summary>
        /// The folder being moved; it is skipped together with all its subfolders, so a folder
        /// cannot be moved into itself or below itself.
        /// </summary>
        public long? MovingFolder;

        public void Add(string header, long? to)
        {
            MenuItem item = Ui.MenuItem(header, () => MoveTo(to), null);
            // The current location is shown checked and disabled so it cannot be picked again.
            if (to == Now)
            {
                item.IsChecked = true;
                item.IsEnabled = false;
            }
            Menu.Items.Add(item);
        }

        public void AddFolders(long? parent, int depth)
        {
            // Children of the parent come sorted by name, ignoring case in the current culture,
            // each followed at once by its own subfolders, four spaces deeper per level.
            foreach (SearchFolder folder in Folders.Where(f => f.ParentId == parent).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The continue also skips the recursion, which is how the moving folder's subtree
                // drops out.
                if (folder.Id == MovingFolder) continue;
                Add(new string(' ', depth * 4) + folder.Name, folder.Id);
                AddFolders(folder.Id, depth + 1);
            }
        }

        void MoveTo(long? to)
        {
            // No move is made while the project is read-only.
            if (Owner.BlockedWhileReadOnly(null)) return;
            // The message names the destination folder, or the top when the target is null.
            Owner.SearchFolderChange(() => Move(to),
                to is long id ? "Moved to " + Folders.First(f => f.Id == id).Name + "." : "Moved to the top of saved searches.");
        }
    }

    /// <summary>Splits the source's documents into batches of at most <see cref="Size"/>, in document order, keeping families and documents that share the unit field together.</summary>
    sealed partial class BatchPlan
    {
        public string ProjectPath = "";
        public string Source = "";
        public bool KeepFamilies;
        public string UnitField = "";
        public string Prefix = "";
        public int Size;

        /// <summary>
        /// Returns the batches, how many rows were batched, and a flag that is true only when
        /// SourceRows gave null.
        /// </summary>
        public (List<BatchInfo>, int, bool) Build()
        {
            using var project = Project.Open(ProjectPath);
            long[]? source = SourceRows(project, Source);
            if (source == null) return (new List<BatchInfo>(), 0, true);
            var wanted = source.ToHashSet();
            // Rows are taken in natural DocId order, so "DOC2" comes before "DOC10", and kept only
            // when they are in the source.
            List<long> rows = project.Grid.RowIds(GridSort.By(BuiltInColumn.DocId, false) with { Natural = true }).Where(wanted.Contains).ToList();
            // Without KeepFamilies the map is empty, so each row counts as its own root.
            IReadOnlyDictionary<long, long> roots = KeepFamilies ? project.Grid.FamilyRoots() : new Dictionary<long, long>();
            var units = new Dictionary<long, string>();
            // The unit field is looked up by its position in the project's fields, and that
            // position is used to read grid values; -1 when no unit field is set or none matches.
            int unitIndex = UnitField.Length == 0 ? -1 : project.Fields.All.ToList().FindIndex(IsUnitField);
            if (unitIndex >= 0)
            {
                // Values are read 2000 rows at a time instead of one query per row.
                foreach (long[] chunk in rows.Chunk(2000))
                {
                    foreach (GridRow gridRow in project.Grid.Rows(chunk))
                    {
                        // Rows with an empty or missing unit value get no unit and are grouped by
                        // family only.
                        if (unitIndex < gridRow.Values.Length && gridRow.Values[unitIndex]?.ToString() is { Length: > 0 } unit)
                        {
                            units[gridRow.RowId] = unit;
                        }
                    }
                }
            }
            var unitRoots = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var groups = new List<List<long>>();
            var byRoot = new Dictionary<long, List<long>>();
            foreach (long row in rows)
            {
                // The first row with a given unit fixes the root for that unit and later rows with
                // the same unit join it: if row A (root A) and then row B (root B) both have unit
                // "X", B goes into A's group.
                long root = roots.TryGetValue(row, out long familyRoot) ? familyRoot : row;
                if (units.TryGetValue(row, out string? unit))
                {
                    if (unitRoots.TryGetValue(unit, out long unitRoot)) root = unitRoot;
                    else unitRoots[unit] = root;
                }
                if (!byRoot.TryGetValue(root, out var members))
                {
                    members = [];
                    byRoot[root] = members;
                    // Groups are kept in the order their first row appears, so batches follow
                    // document order.
                    groups.Add(members);
                }
                members.Add(row);
            }
            var batches = new List<BatchInfo>();
            var current = new List<long>();
            foreach (List<long> group in groups)
            {
                // A group is never split: with Size 100, 90 rows gathered and a group of 20, the
                // 90 become a batch and the 20 start the next; a group larger than Size becomes
                // one batch of its own.
                if (current.Count > 0 && current.Count + group.Count > Size) CloseBatch(project, batches, ref current);
                current.AddRange(group);
            }
            // The last rows gathered become the final, possibly smaller, batch.
            CloseBatch(project, batches, ref current);
            return (batches, rows.Count, false);
        }

        bool IsUnitField(Field field) => field.Name.Equals(UnitField, StringComparison.OrdinalIgnoreCase);

        /// <summary>Adds the rows gathered so far as the next batch, named "Prefix 001", and starts an empty one.</summary>
        void CloseBatch(Project project, List<BatchInfo> batches, ref List<long> current)
        {
            // An empty list adds nothing, so an empty source gives no batches.
            if (current.Count == 0) return;
            // Each DocId is read with its own single-row query; a row that is not found gives an
            // empty string.
            string DocId(long row) => project.Grid.Rows([row]).FirstOrDefault()?.DocId ?? "";
            // Numbers are padded to three digits: the second batch with prefix "Review" is "Review
            // 002", and past 999 the number just grows.
            batches.Add(new BatchInfo($"{Prefix} {batches.Count + 1:D3}", current.Count, DocId(current[0]), DocId(current[^1]), current));
            // A new list is assigned through ref, so the batch keeps the old list and later rows
            // do not change it.
            current = [];
        }
    }
}

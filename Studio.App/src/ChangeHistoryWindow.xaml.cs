/*
 * Shows the workspace's change journal as a filterable list with a details pane, and lets the user
 * go back to before a step or undo one step on its own. Typing in the Words or DocID boxes is
 * debounced by a 350 ms timer, while the other filters reload at once; every load and action goes
 * through Run, where a one-slot semaphore lets only one journal operation run at a time on the
 * thread pool. Version counters make a load drop its result when a newer load has started since.
 * Selecting a row loads that step's lines and whether it can be undone alone, and ShowDetails
 * enables the buttons to match. GoBack and UndoAlone go through Act, which locks the UI, runs the
 * journal operation, swaps in the Project returned by the afterChange callback, and reloads the
 * list with the new step selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// What changed, and when: the record of everything done to the workspace,
/// newest first. Pick an entry to see what it did; put the workspace back to
/// how it was before that — and undo that last again if it wasn't worth it.
/// Everything here is also a change, so going back never destroys what it
/// undoes: it's just another entry that can be undone in its turn.
/// </summary>
internal sealed partial class ChangeHistoryWindow : Window
{
    /// <summary>
    /// When a load returns this many steps, the count line tells the user to narrow the list.
    /// LineLimit caps the detail lines fetched for one step in the same way.
    /// </summary>
    private const int ListLimit = 2000;
    private const int LineLimit = 1000;
    /// <summary>
    /// First entry of the Field box; it stands for no field filter, and PickedField turns it into
    /// null.
    /// </summary>
    private const string AnyField = "Any field";

    /// <summary>
    /// Called after a go-back or undo-alone succeeds, with a status message; the Project it returns
    /// replaces _project, so every later query runs against it.
    /// </summary>
    private readonly Func<string, Project> _afterChange;
    private readonly TextBox _words, _docId;
    private readonly ComboBox _field;
    private readonly DatePicker _from, _to;
    private readonly CheckBox _all;
    private readonly DataGrid _list, _lines;
    private readonly TextBlock _count, _title, _subtitle, _summary, _shown, _reason, _status;
    private readonly ProgressBar _busy;
    private readonly Button _goBack, _undoAlone;
    private readonly Panel _filters;
    private readonly FrameworkElement _detailsBody;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// One slot, so Run lets a single journal or database operation in at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Each load bumps its counter and keeps its own copy; if the counter has moved on by the time
    /// the awaited work returns, a newer load owns the screen and the result is dropped.
    /// </summary>
    private int _listVersion, _detailsVersion;
    /// <summary>
    /// True while Act runs; it blocks closing and keeps both action buttons disabled.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Both come from the last list load. Steps with an Id below _firstStep no longer have their
    /// contents kept, and _firstKeptAt is the time of that first kept step, used in the reason
    /// text.
    /// </summary>
    private DateTime? _firstKeptAt;
    private long _firstStep;
    private Project _project;
    /// <summary>
    /// Set as soon as a journal operation succeeds, even if reopening the workspace fails
    /// afterwards.
    /// </summary>
    public bool Changed { get; private set; }

    public ChangeHistoryWindow(Project project, Func<string, Project> afterChange)
    {
        _project = project;
        _afterChange = afterChange;
        Title = "Change History";
        Width = 1140;
        Height = 760;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.White;
        Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Assets/valvarex.ico"));

        _words = new TextBox { Width = 180, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        _docId = new TextBox { Width = 150, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        _field = new ComboBox { Width = 180, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        _from = new DatePicker { Width = 125, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        _to = new DatePicker { Width = 125, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        _all = new CheckBox
        {
            Content = "Show entries that changed nothing",
            VerticalAlignment = VerticalAlignment.Center
        };
        _list = NewGrid(DataGridSelectionMode.Single);
        _lines = NewGrid(DataGridSelectionMode.Extended);
        _count = ToolUi.Note("");
        _title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap };
        _subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0) };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0) };
        _shown = ToolUi.Note("", 6);
        _reason = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center };
        _busy = new ProgressBar { Width = 120, Height = 6, IsIndeterminate = true,
            Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center };
        // Debounce for typing: each keystroke restarts this interval, so the list reloads only
        // after a 350 ms pause.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _gate = new SemaphoreSlim(1, 1);

        // Needs _project and _field to exist first. Act calls it again because the reopened
        // workspace may have other fields.
        FillFields();

        var root = new StackPanel { Margin = new Thickness(16, 14, 16, 8) };
        root.Children.Add(ToolUi.Note(
            "Everything done to this workspace, newest first. Pick a change to see "
            + "what it did. You can put the workspace back to how it was before any "
            + "change, or undo one change on its own."));
        var filters = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        filters.Children.Add(Labeled("Words", _words));
        filters.Children.Add(Labeled("Document (DocID)", _docId));
        filters.Children.Add(Labeled("Field", _field));
        filters.Children.Add(Labeled("From", _from));
        filters.Children.Add(Labeled("To", _to));
        var clear = new Button { Content = "Clear",
            Style = (Style)FindResource("SecondaryButton"), MinWidth = 70, Height = 28,
            Margin = new Thickness(0, 18, 14, 6), VerticalAlignment = VerticalAlignment.Top };
        clear.Click += (_, _) => ClearFilters();
        filters.Children.Add(clear);
        _all.Margin = new Thickness(0, 22, 0, 6);
        filters.Children.Add(_all);
        _filters = filters;
        root.Children.Add(filters);

        // Text boxes wait for the timer; combo box, date and checkbox changes reload at once.
        _words.TextChanged += (_, _) => FiltersChanged();
        _docId.TextChanged += (_, _) => FiltersChanged();
        _field.SelectionChanged += (_, _) => FiltersChanged(now: true);
        _from.SelectedDateChanged += (_, _) => FiltersChanged(now: true);
        _to.SelectedDateChanged += (_, _) => FiltersChanged(now: true);
        _all.Click += (_, _) => FiltersChanged(now: true);
        // Stopping the timer first makes each pause in typing cause exactly one load.
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            _ = LoadSteps();
        };

        _list.Columns.Add(new DataGridTextColumn { Header = "When",
            Binding = new System.Windows.Data.Binding("When"), Width = 140 });
        _list.Columns.Add(new DataGridTextColumn { Header = "What",
            Binding = new System.Windows.Data.Binding("What"), Width = 280,
            ElementStyle = Ellipsis() });
        _list.Columns.Add(new DataGridTextColumn { Header = "Details",
            Binding = new System.Windows.Data.Binding("Details"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = Ellipsis() });
        _list.Columns.Add(new DataGridTextColumn { Header = "Size",
            Binding = new System.Windows.Data.Binding("Size"), Width = 180 });
        // The discard makes this fire-and-forget; LoadDetails uses its own version counter to
        // ignore selections that were replaced while it was loading.
        _list.SelectionChanged += (_, _) => _ = LoadDetails();

        _goBack = new Button { Content = "Go back to before this change",
            Style = (Style)FindResource("PrimaryButton"),
            Margin = new Thickness(0, 0, 8, 0), IsEnabled = false };
        _goBack.Click += (_, _) => _ = GoBack();
        _undoAlone = new Button { Content = "Undo just this change",
            Style = (Style)FindResource("SecondaryButton"),
            Margin = new Thickness(0), IsEnabled = false };
        _undoAlone.Click += (_, _) => _ = UndoAlone();
        // Without this, a disabled button would hide the tooltip that explains why it is disabled.
        ToolTipService.SetShowOnDisabled(_goBack, true);
        ToolTipService.SetShowOnDisabled(_undoAlone, true);
        _goBack.ToolTip = "Undo this change and every change made after it.";
        _undoAlone.ToolTip = "Undo this change only, leaving the changes made after it as they are.";

        _reason.Foreground = ToolUi.Muted;

        _lines.Columns.Add(new DataGridTextColumn { Header = "Document",
            Binding = new System.Windows.Data.Binding("Document"), Width = 150 });
        _lines.Columns.Add(new DataGridTextColumn { Header = "Field / what",
            Binding = new System.Windows.Data.Binding("What"), Width = 190 });
        _lines.Columns.Add(new DataGridTextColumn { Header = "Before",
            Binding = new System.Windows.Data.Binding("Before"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = Ellipsis() });
        _lines.Columns.Add(new DataGridTextColumn { Header = "After",
            Binding = new System.Windows.Data.Binding("After"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = Ellipsis() });

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var info = new StackPanel();
        info.Children.Add(_title);
        info.Children.Add(_subtitle);
        info.Children.Add(_summary);
        info.Children.Add(_shown);
        top.Children.Add(info);
        var buttons = new StackPanel { Margin = new Thickness(16, 0, 0, 0), MaxWidth = 420 };
        _subtitle.Foreground = ToolUi.Muted;
        _summary.Foreground = (Brush)FindResource("TextStrong");
        var bar = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(_goBack);
        bar.Children.Add(_undoAlone);
        buttons.Children.Add(bar);
        buttons.Children.Add(_reason);
        Grid.SetColumn(buttons, 1);
        top.Children.Add(buttons);

        DockPanel.SetDock(top, Dock.Top);
        var detailsDock = new DockPanel();
        detailsDock.Children.Add(top);
        _lines.Margin = new Thickness(0, 8, 0, 0);
        detailsDock.Children.Add(_lines);
        _detailsBody = detailsDock;

        var detailsBorder = new Border
        {
            BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Background = (Brush)FindResource("Canvas"),
            Padding = new Thickness(14, 12, 14, 12), Child = detailsDock
        };

        var middle = new Grid { Margin = new Thickness(16, 0, 16, 0) };
        middle.RowDefinitions.Add(new RowDefinition
            { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
        middle.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        middle.RowDefinitions.Add(new RowDefinition
            { Height = new GridLength(1.25, GridUnitType.Star), MinHeight = 200 });
        middle.Children.Add(_list);
        var splitter = new GridSplitter
        {
            Height = 10, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };
        Grid.SetRow(splitter, 1);
        middle.Children.Add(splitter);
        Grid.SetRow(detailsBorder, 2);
        middle.Children.Add(detailsBorder);

        var doc = new DockPanel { Margin = new Thickness(16, 10, 16, 14) };
        // Clicks are ignored while an action runs. The Closing handler below covers the title-bar
        // close in the same way.
        var close = ToolUi.Button("Close", (_, _) => { if (!_working) Close(); });
        close.IsCancel = true;
        close.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(close, Dock.Right);
        doc.Children.Add(close);
        var help = ToolUi.Button("Help", (_, _) => HelpTopics.Show(this, HelpTopics.ChangeHistory));
        help.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(help, Dock.Right);
        doc.Children.Add(help);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        _count.VerticalAlignment = VerticalAlignment.Center;
        _count.Margin = new Thickness(0, 0, 16, 0);
        left.Children.Add(_count);
        left.Children.Add(_busy);
        left.Children.Add(_status);
        doc.Children.Add(left);

        var outer = new DockPanel();
        DockPanel.SetDock(root, Dock.Top);
        DockPanel.SetDock(doc, Dock.Bottom);
        outer.Children.Add(root);
        outer.Children.Add(doc);
        outer.Children.Add(middle);
        Content = outer;
        // Puts the details pane into its "pick a change" state before anything is loaded.
        ShowStep(null);

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.F1)
            {
                HelpTopics.Show(this, HelpTopics.ChangeHistory);
                e.Handled = true;
            }
        };
        Closing += (_, e) => { if (_working) e.Cancel = true; };
        // First load. Before this, FiltersChanged returns early, so selection events raised while
        // the constructor fills the Field box start no load.
        Loaded += (_, _) => _ = LoadSteps();
    }

    /// <summary>
    /// Read-only grids with hand-made columns; row virtualization keeps up to ListLimit rows cheap
    /// to show.
    /// </summary>
    private static DataGrid NewGrid(DataGridSelectionMode mode) => new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, CanUserAddRows = false,
        SelectionMode = mode, Background = Brushes.White, RowBackground = Brushes.White,
        BorderThickness = new Thickness(1),
        BorderBrush = new SolidColorBrush(Color.FromRgb(220, 226, 234)),
        HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(227, 232, 238)),
        EnableRowVirtualization = true
    };

    /// <summary>
    /// Long cell text is cut with an ellipsis instead of wrapping and growing the row.
    /// </summary>
    private static Style Ellipsis()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        return style;
    }

    /// <summary>
    /// Puts a small muted caption above a filter control.
    /// </summary>
    private static StackPanel Labeled(string label, FrameworkElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 3),
            Foreground = ToolUi.Muted, FontSize = 12 });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>"Any field", plus every field by name once the workspace is known.</summary>
    private void FillFields()
    {
        // Keeps the earlier choice when the new workspace still has that field, matched
        // case-insensitively and taking the new list's spelling: a picked "status" becomes
        // "Status". Otherwise it falls back to AnyField.
        var picked = _field.SelectedItem as string;
        var names = new List<string> { AnyField };
        names.AddRange(_project.Fields.All.Select(f => f.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        _field.ItemsSource = names;
        _field.SelectedItem = picked is not null && names.Contains(picked, StringComparer.OrdinalIgnoreCase)
            ? names.First(n => string.Equals(n, picked, StringComparison.OrdinalIgnoreCase)) : AnyField;
    }

    private string? PickedField => _field.SelectedItem is string name && name != AnyField ? name : null;

    /// <summary>Whether words, a document, a field or dates narrow the list.</summary>
    private bool Filtered => _words.Text.Trim().Length > 0 || _docId.Text.Trim().Length > 0 || PickedField is not null
        || _from.SelectedDate is not null || _to.SelectedDate is not null;

    /// <summary>
    /// Each assignment can raise its own change event and start its own load; the version counter
    /// keeps only the last result. The final call stops any pending timer and makes sure one load
    /// runs even if nothing actually changed.
    /// </summary>
    private void ClearFilters()
    {
        _words.Text = "";
        _docId.Text = "";
        _field.SelectedItem = AnyField;
        _from.SelectedDate = null;
        _to.SelectedDate = null;
        _all.IsChecked = false;
        FiltersChanged(now: true);
    }

        private void FiltersChanged(bool now = false)
        {
            // Events raised during construction arrive before Loaded; the Loaded handler does the
            // first load instead.
            if (!IsLoaded)
            {
                return;
            }
            // Stopping first means an immediate load is not followed by a second one from an
            // earlier keystroke.
            _timer.Stop();
            if (now) _ = LoadSteps();
            else _timer.Start();
        }

    // --------------------------------------------------------------- loading

    /// <summary>
    /// Runs one operation against the workspace, one at a time, so two
    /// database operations never run at once.
    /// </summary>
    private async Task<T> Run<T>(Func<Project, T> work)
    {
        // Waits asynchronously, so the UI thread is never blocked, and captures _project once so
        // the work sees a single workspace even if Act replaces it meanwhile. The release in
        // finally frees the slot when the work throws.
        await _gate.WaitAsync();
        try
        {
            var project = _project;
            return await Task.Run(() => work(project));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Errors the change history raises on purpose: a human message, shown as such.</summary>
    private static bool Expected(Exception ex) =>
        ex is InvalidOperationException or ArgumentException or System.IO.IOException
            or FormatException or System.Text.Json.JsonException
            or Microsoft.Data.Sqlite.SqliteException;

    /// <summary>
    /// Reloads the list from the current filters. `select` is the step to put
    /// back in view afterwards (the one just undone or undone alone), or null
    /// to leave the selection where it was.
    /// </summary>
    private async Task LoadSteps(long? select = null)
    {
        // Claims the newest version before any await, so an older load still running will discard
        // its own result.
        _listVersion++;
        var version = _listVersion;
        // An explicit select wins; otherwise the step selected now is reselected after the reload
        // if it is still listed.
        long? keep = select ?? (_list.SelectedItem as StepRow)?.Step.Id;
        var docId = _docId.Text.Trim();
        // To becomes an exclusive bound, the start of the following day. From and To set to the
        // same day D cover D 00:00 up to D+1 00:00, so from >= to only when From is a later day
        // than To.
        DateTime? to = _to.SelectedDate is { } t ? t.Date.AddDays(1) : null;
        DateTime? from = _from.SelectedDate is { } f ? f.Date : null;
        if (from is not null && to is not null && from >= to)
        {
            // This path never reaches Run; filling an empty list also resets the details pane.
            Fill(Array.Empty<ChangeStep>(), keep);
            _count.Text = "The From date is after the To date.";
            return;
        }
        // A blank Words box becomes null, so it adds no text filter. Entries that changed nothing
        // are left out unless the checkbox is ticked.
        var filter = new ChangeFilter
        {
            Text = string.IsNullOrWhiteSpace(_words.Text) ? null : _words.Text.Trim(),
            From = from, To = to, FieldName = PickedField,
            OnlyChanges = _all.IsChecked != true
        };
        _count.Text = "Looking…";
        try
        {
            var (steps, found, first, firstAt) = await Run(p =>
            {
                var f = filter;
                // An unknown DocID is not an error; it returns found = false with no steps, and
                // the count line names the DocID.
                if (docId.Length > 0)
                {
                    var document = p.Documents.Find(docId);
                    if (document is null)
                    {
                        return (steps: (IReadOnlyList<ChangeStep>)Array.Empty<ChangeStep>(),
                            found: false, first: 0L, firstAt: (DateTime?)null);
                    }
                    // The filter is a record, so `with` makes a copy carrying the document's row
                    // id.
                    f = f with { DocumentRowId = document.RowId };
                }
                var list = p.Journal.Steps(f, ListLimit);
                long first = p.Journal.FirstStep;
                DateTime? firstAt = null;
                // The time of the first kept step is looked up only when some listed step is older
                // than it, by searching History.Recent(int.MaxValue) for that id. It stays null if
                // no entry matches.
                if (list.Any(s => s.Id < first))
                {
                    firstAt = p.History.Recent(int.MaxValue).FirstOrDefault(e => e.Id == first)?.At;
                }
                return (list, true, first, firstAt);
            });
            // Stale result: a newer load has started, so neither the list nor the first-kept
            // values are touched.
            if (version != _listVersion) return;
            _firstKeptAt = firstAt;
            _firstStep = first;
            Fill(steps, keep);
            // Messages in priority order: unknown DocID; no steps, told apart by whether any
            // filter is set; hitting ListLimit; otherwise the plain count.
            _count.Text = !found ? $"No document has the DocID “{docId}”."
                : steps.Count == 0 ? (Filtered ? "No changes match." : "No changes yet.")
                : steps.Count >= ListLimit
                    ? $"Showing the newest {ListLimit:N0} changes. Narrow the list to see older ones."
                    : FilterText.Count(steps.Count, "change");
        }
        catch (Exception ex) when (Expected(ex))
        {
            if (version != _listVersion) return;
            _count.Text = "The change history couldn't be read.";
            IdDialog.Show(this, IdDialogKind.Problem, "The change history couldn't be read",
                "Try closing this window and opening it again.", "OK", details: ex.Message);
        }
    }

    private void Fill(IReadOnlyList<ChangeStep> steps, long? keep)
    {
        // Steps older than _firstStep show "No longer kept" in the Size column instead of a size.
        var rows = steps.Select(s => new StepRow(s, Friendly(s.At), s.Action, s.Detail ?? "",
            s.Id < _firstStep ? "No longer kept" : Size(s))).ToList();
        _list.ItemsSource = rows;
        // Reselects the kept id, or else the newest row. Setting SelectedItem raises
        // SelectionChanged, which loads the details; an empty list resets the details pane
        // directly here.
        var pick = rows.FirstOrDefault(r => r.Step.Id == keep) ?? rows.FirstOrDefault();
        _list.SelectedItem = pick;
        if (pick is not null) _list.ScrollIntoView(pick);
        else ShowStep(null);
    }

    /// <summary>Date and time, written the way this computer writes them.</summary>
    public static string Friendly(DateTime at)
    {
        // Utc and Unspecified times both go through ToLocalTime, which treats Unspecified as UTC.
        // The year is written only for times outside the current year.
        var local = at.Kind == DateTimeKind.Local ? at : at.ToLocalTime();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // "t" is the current culture's short time pattern, so the clock is 12- or 24-hour as that
        // culture writes it.
        var time = local.ToString("t", culture);
        var today = DateTime.Today;
        if (local.Date == today) return "Today " + time;
        if (local.Date == today.AddDays(-1)) return "Yesterday " + time;
        return local.Year == today.Year
            ? local.ToString("MMM d, ", culture) + time
            : local.ToString("MMM d, yyyy, ", culture) + time;
    }

    public static string Size(ChangeStep s)
    {
        // Checks run in order: no records, a bring-in action with documents (counted by document
        // only), no documents, one record per document, and otherwise both counts joined with " in
        // ".
        if (s.Records == 0) return "Nothing changed";
        if (ChangeJournal.IsBringIn(s.Action) && s.Documents > 0)
        {
            return FilterText.Count(s.Documents, "document");
        }
        if (s.Documents == 0) return FilterText.Count(s.Records, "change");
        if (s.Records == s.Documents) return FilterText.Count(s.Documents, "document");
        return FilterText.Count(s.Records, "change") + " in " + FilterText.Count(s.Documents, "document");
    }

    /// <summary>
    /// Each row keeps its ChangeStep for the actions, plus the display strings the columns bind to
    /// by name.
    /// </summary>
    public sealed record StepRow(ChangeStep Step, string When, string What, string Details, string Size);
    public sealed record LineRow(string Document, string What, string Before, string After);

    // --------------------------------------------------------------- details

    private async Task LoadDetails()
    {
        _detailsVersion++;
        var version = _detailsVersion;
        // No selection, as after an empty fill, resets the pane.
        if (_list.SelectedItem is not StepRow row)
        {
            ShowStep(null);
            return;
        }
        var step = row.Step;
        // Clears the previous step's lines and disables the buttons right away, so stale details
        // and actions never show while this step loads.
        ShowStep(step);
        _summary.Text = "Looking…";
        var field = PickedField;
        try
        {
            var (details, whyNotAlone) = await Run(p =>
            {
                var d = p.Journal.Details(step.Id, LineLimit, field);
                // Asked only for steps that can go back; null means the step may also be undone on
                // its own.
                string? why = step.CanGoBack ? p.Journal.WhyNotAlone(step.Id) : null;
                return (d, why);
            });
            // Another row was picked while this one loaded.
            if (version != _detailsVersion) return;
            ShowDetails(step, details, whyNotAlone);
        }
        catch (Exception ex) when (Expected(ex))
        {
            if (version != _detailsVersion) return;
            _summary.Text = "What this change did couldn't be read.";
            _shown.Text = ex.Message;
            Tidy();
        }
    }

    private void ShowStep(ChangeStep? step)
    {
        _lines.ItemsSource = null;
        _shown.Text = "";
        _reason.Text = "";
        _summary.Text = "";
        _goBack.IsEnabled = false;
        _undoAlone.IsEnabled = false;
        if (step is null)
        {
            _title.Text = "Pick a change in the list";
            _subtitle.Text = "Its details show here.";
            Tidy();
            return;
        }
        _title.Text = step.Action;
        _subtitle.Text = string.IsNullOrWhiteSpace(step.Detail)
            ? Friendly(step.At) : Friendly(step.At) + "  ·  " + step.Detail;
        Tidy();
    }

    private void ShowDetails(ChangeStep step, ChangeDetails details, string? whyNotAlone)
    {
        // With no summary lines, the text explains why: the step is older than the first kept
        // step, or it had no records; otherwise it stays empty.
        _summary.Text = details.Summary.Count == 0
            ? step.Id < _firstStep ? "What this change did is no longer kept."
                : step.Records == 0 ? "This entry didn't change anything in the workspace." : ""
            : string.Join("\n", Plain(details.Summary).Select(s => "•  " + Capital(s)));
        _lines.ItemsSource = details.Lines.Select(l =>
        {
            // A line with neither Before nor After is not a value change, so both cells stay
            // empty. Otherwise a null side shows as "(blank)".
            bool changed = l.Before is not null || l.After is not null;
            return new LineRow(string.IsNullOrEmpty(l.DocId) ? "" : l.DocId, l.What,
                changed ? l.Before ?? "(blank)" : "", changed ? l.After ?? "(blank)" : "");
        }).ToList();
        _lines.Visibility = details.Lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        var shownOf = PickedField is { } f ? " to " + f : "";
        // With 2,500 lines in total, 1,000 fetched and the field Status picked, this reads
        // "Showing the first 1,000 of 2,500 changes to Status."
        _shown.Text = details.TotalLines > details.Lines.Count
            ? $"Showing the first {details.Lines.Count:N0} of {details.TotalLines:N0} changes{shownOf}."
            : details.Lines.Count == 0 ? ""
                : FilterText.Count(details.TotalLines, "change") + shownOf + ".";
        if (!step.CanGoBack)
        {
            _goBack.IsEnabled = false;
            _undoAlone.IsEnabled = false;
            // A kept step with no records has nothing to put back; any other step that can't go
            // back is too old. The Replace calls lower-case "Today" and "Yesterday" for use
            // mid-sentence.
            _reason.Text = step.Records == 0 && step.Id >= _firstStep
                ? "This entry didn't change anything that can be put back."
                : _firstKeptAt is { } at
                    ? "Changes from before " + Friendly(at).Replace("Today", "today").Replace("Yesterday", "yesterday")
                        + " aren't kept, so the workspace can't go back past them."
                    : "Changes this old aren't kept, so the workspace can't go back past them.";
            _goBack.ToolTip = _reason.Text;
            _undoAlone.ToolTip = _reason.Text;
            Tidy();
            return;
        }
        // The tooltips are reset because an earlier step may have replaced them with a reason
        // text.
        _goBack.IsEnabled = !_working;
        _goBack.ToolTip = "Undo this change and every change made after it.";
        _undoAlone.IsEnabled = !_working && whyNotAlone is null;
        _undoAlone.ToolTip = whyNotAlone is null
            ? "Undo this change only, leaving the changes made after it as they are."
            : "This change can't be undone on its own. " + whyNotAlone;
        _reason.Text = whyNotAlone is null
            ? "" : "Can't undo just this change: " + Lower(whyNotAlone) + " Go back to before it instead.";
        Tidy();
    }

    private void Tidy()
    {
        // Empty notes are collapsed so they take no space in the pane.
        _shown.Visibility = _shown.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _reason.Visibility = _reason.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static IEnumerable<string> Plain(IReadOnlyList<string> summary)
    {
        // "Fields' columns changed" is dropped when another line already mentions a field, and is
        // otherwise written as "Fields changed". Thus ["Fields' columns changed", "Added field
        // Status"] yields only "Added field Status".
        bool fieldLine = summary.Any(s => s != "Fields' columns changed"
            && s.Contains("field", StringComparison.OrdinalIgnoreCase));
        foreach (var line in summary)
        {
            if (line != "Fields' columns changed") yield return line;
            else if (!fieldLine) yield return "Fields changed";
        }
    }
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
    /// <summary>
    /// Lower-cases the first letter only when the second is not upper case, so "The step" becomes
    /// "the step" but "ID is missing" stays as it is.
    /// </summary>
    private static string Lower(string s) =>
        s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1]) ? char.ToLower(s[0]) + s[1..] : s;

    // --------------------------------------------------------------- actions

    private async Task GoBack()
    {
        // Acts only on a selected step that can go back. The dialog result must be 0, the "Go
        // back" button; any other result cancels.
        if (_list.SelectedItem is not StepRow { Step: { CanGoBack: true } step }) return;
        if (IdDialog.Show(this, IdDialogKind.Question,
            $"Go back to before “{step.Action}”?",
            "The workspace is put back to exactly how it was just before this change: "
            + "this change and every change made after it are undone.\n\n"
            + "Going back is added to the change history too, so you can undo it "
            + "if you change your mind.", "Go back", null, "Cancel") != 0) return;
        await Act("Going back…", p => p.Journal.GoBackTo(step.Id), "The workspace couldn't go back");
    }

    private async Task UndoAlone()
    {
        // Undoing one step alone asks for no confirmation.
        if (_list.SelectedItem is not StepRow { Step: { CanGoBack: true } step }) return;
        await Act("Undoing…", p => p.Journal.UndoAlone(step.Id), "That change couldn't be undone");
    }

    private async Task Act(string doing, Func<Project, ChangeStep> work, string failed)
    {
        SetWorking(true, doing + " This can take a little while on a big workspace.");
        ChangeStep undone;
        try
        {
            // If the journal operation throws an expected error, the status is cleared and
            // "Nothing was changed" is reported, and the steps after it never run.
            undone = await Run(work);
        }
        catch (Exception ex) when (Expected(ex))
        {
            SetWorking(false, "");
            IdDialog.Show(this, IdDialogKind.Problem, failed,
                "Nothing was changed.", "OK", details: ex.Message);
            return;
        }
        // The journal operation has succeeded, so Changed is set before the workspace is reopened,
        // even if reopening then fails.
        Changed = true;
        var done = undone.Action + ".";
        try
        {
            // Runs on the UI thread, outside the gate. The returned Project is what later queries
            // use, so FillFields and LoadSteps must come after it.
            _project = _afterChange(done + " Change History can undo it.");
        }
        catch (Exception ex) when (Expected(ex))
        {
            SetWorking(false, "");
            IdDialog.Show(this, IdDialogKind.Problem,
                "The workspace couldn't be opened again",
                "Close this window and open the workspace again.", "OK", details: ex.Message);
            return;
        }
        FillFields();
        // Working is cleared before the reload so the list is enabled again; LoadSteps then
        // selects the new step, and its details enable the buttons.
        SetWorking(false, "Done: " + undone.Action + ". It's at the top of the list, so it can be undone too.");
        await LoadSteps(select: undone.Id);
    }

    private void SetWorking(bool working, string status)
    {
        _working = working;
        _busy.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = status;
        _status.Foreground = (Brush)FindResource("TextStrong");
        _filters.IsEnabled = !working;
        _list.IsEnabled = !working;
        _detailsBody.IsEnabled = !working;
        // The buttons are not turned back on here when work ends; they stay disabled until
        // ShowDetails sets them for the reloaded selection.
        if (working)
        {
            _goBack.IsEnabled = false;
            _undoAlone.IsEnabled = false;
        }
        // Null returns the window to its default cursor.
        Cursor = working ? System.Windows.Input.Cursors.Wait : null;
    }
}

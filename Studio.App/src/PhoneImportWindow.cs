/*
 * Runs a three-page import wizard over a list of phone extractions. The constructor builds the
 * input controls once, and `Go` rebuilds the current page on each step, placing those same
 * controls again so choices survive Back and Next. Merges and Keep ticks live in `_merges` and
 * `_keep`, because the people table is recreated often. `Snapshot` and `BuildOptions` turn all the
 * choices into `PhoneImportOptions`, and `PhoneImport.People` and `PhoneImport.Plan` recompute the
 * people list and document plan from them. On the last page `Next` stores `Options` and sets
 * `DialogResult`, and the caller then reads `Options`, `Plan` and `Phones`.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Studio.Formats.Chat.Phone;
using UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger;
using VerticalAlignment = System.Windows.VerticalAlignment;

// Brings phone extractions into a case in three steps: what each phone held and which custodian
// goes with it, who was on the phones, and the documents that will be made.
// "Nothing is brought in until the last step" is load-bearing: a human reviewing privileged
// phone data must be able to change a name, merge two people, or leave out a conversation
// without having already produced documents to throw away.
namespace Studio.App;

/// <summary>
/// A modal wizard window; all state lives in its fields and controls, and nothing is written to the
/// case from here.
/// </summary>
internal sealed class PhoneImportWindow : Window
{
    // Light grey for the borders around the cards, the grids and between the window's parts.
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0xDC, 0xE2, 0xEA));

    /// <summary>
    /// The window's own list of phones; it grows when "Add another phone…" returns one, and each
    /// phone's `Source` keys its custodian box.
    /// </summary>
    private readonly List<PhoneExtraction> _phones;
    /// <summary>
    /// Returns null when no phone was read, and the list is then left unchanged.
    /// </summary>
    private readonly Func<Task<PhoneExtraction?>>? _addPhone;
    /// <summary>
    /// Kept one level deep: when a swallowed id already had names merged under it, `Merge` points
    /// those straight at the new kept id. For example, with A→B, merging B into C gives A→C and
    /// B→C.
    /// </summary>
    private readonly Dictionary<string, string> _merges = new();       // secondary id -> kept id
    /// <summary>
    /// Survives rebuilds of the people table; an id with no entry counts as kept.
    /// </summary>
    private readonly Dictionary<string, bool> _keep = new();           // person id -> keep
    /// <summary>
    /// Filled lazily by `PhoneCard`; the same box is reused on every rebuild, so typed names
    /// persist across Back and Next.
    /// </summary>
    private readonly Dictionary<string, TextBox> _custodians = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled lazily by `SummaryPage`, keyed by app name; a tick persists across rebuilds, and a
    /// new app appears ticked.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _apps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A blank picker leaves that end of the date range open.
    /// </summary>
    private readonly DatePicker _from = new() { Width = 150 };
    private readonly DatePicker _to = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Shows each `TimeZoneInfo` by its `DisplayName`.
    /// </summary>
    private readonly ComboBox _zone = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "DisplayName" };
    /// <summary>
    /// The item order must match the index switch in `BuildOptions`.
    /// </summary>
    private readonly ComboBox _split = new() { Height = 28, Width = 260, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Ticked gives a one-hour `QuietGap` in `BuildOptions`; unticked gives zero.
    /// </summary>
    private readonly CheckBox _quiet = new()
    { Content = "Keep a run of messages together past the line when each comes within an hour of the one before", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// The two `GroupName` values make two independent pairs, so a call choice never clears an
    /// attachment choice.
    /// </summary>
    private readonly RadioButton _callsOwn = new() { Content = "Each call and voicemail is its own document", IsChecked = true, GroupName = "calls" };
    private readonly RadioButton _callsChat = new() { Content = "Put them in the conversation with that person", GroupName = "calls", Margin = new Thickness(16, 0, 0, 0) };
    private readonly RadioButton _filesInside = new() { Content = "Keep attachments inside the conversation", IsChecked = true, GroupName = "files" };
    private readonly RadioButton _filesOwn = new() { Content = "Also bring in each attachment as its own document, attached to its conversation", GroupName = "files", Margin = new Thickness(16, 0, 0, 0) };
    private readonly CheckBox _calls = new() { Content = "Calls", IsChecked = true };
    private readonly CheckBox _voicemail = new() { Content = "Voicemail", IsChecked = true, Margin = new Thickness(16, 0, 0, 0) };
    private readonly CheckBox _emails = new() { Content = "Email", IsChecked = true, Margin = new Thickness(16, 0, 0, 0) };
    private readonly CheckBox _records = new() { Content = "Contacts, calendar and locations as spreadsheets", Margin = new Thickness(16, 0, 0, 0) };
    private readonly CheckBox _dupes = new() { Content = "Leave out duplicate messages (same time, sender, text and attachments)", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Both grids use full-row selection, so Ctrl+click adds whole rows to `SelectedItems` for
    /// `Merge` and `Unmerge`.
    /// </summary>
    private readonly DataGrid _people = Grid(selectRows: true);
    private readonly DataGrid _docs = Grid(selectRows: true);
    /// <summary>
    /// Its text is replaced by `Replan` on every change.
    /// </summary>
    private readonly TextBlock _planSummary = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) };
    /// <summary>
    /// Holds one message at a time; `Go` clears it on every page change.
    /// </summary>
    private readonly TextBlock _problem = new() { Foreground = (Brush)Application.Current.FindResource("Danger"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _page = new() { Margin = new Thickness(20, 12, 20, 6) };
    private readonly StackPanel _steps = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 14, 20, 10) };
    private readonly System.Windows.Controls.Button _back;
    private readonly System.Windows.Controls.Button _next;
    /// <summary>
    /// The current page, from 0 to 2.
    /// </summary>
    private int _step;

    // What was chosen. `Options` is null until the last step is completed; `Plan` is the plan as
    // shown.
    public PhoneImportOptions? Options { get; private set; }
    /// <summary>
    /// Set by `Replan`, so it reflects the last choices made on the documents page; it is null
    /// until that page is first shown.
    /// </summary>
    public PhonePlan? Plan { get; private set; }
    /// <summary>
    /// Includes any phones added from the first page.
    /// </summary>
    public IReadOnlyList<PhoneExtraction> Phones => _phones;

    /// <summary>
    /// `phones` is copied, so adding a phone here never changes the caller's sequence.
    /// </summary>
    public PhoneImportWindow(IEnumerable<PhoneExtraction> phones, Func<Task<PhoneExtraction?>>? addPhone = null)
    {
        _phones = phones.ToList();
        // When given, the first page offers to read another phone without leaving the window.
        _addPhone = addPhone;
        Title = "Bring in phones";
        Width = 940; Height = 700; MinWidth = 780; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        ShowInTaskbar = false;

        // The picker lists every system zone and starts on the first phone's report zone, as
        // resolved by `ZoneFor`.
        List<TimeZoneInfo> zones = TimeZoneInfo.GetSystemTimeZones().ToList();
        _zone.ItemsSource = zones;
        _zone.SelectedItem = ZoneFor(_phones.FirstOrDefault()?.ReportTimeZone, zones);
        _split.ItemsSource = new[] { "Every hour", "Every day", "Every week, Monday to Sunday", "Don't split: one for each conversation" };
        // Index 1 is "Every day", which `BuildOptions` maps to `PhoneSplit.Day`.
        _split.SelectedIndex = 1;

        // Screen readers name a combo box and a date picker from their own text, which is empty
        // here.
        foreach (var box in (IEnumerable<Control>)new Control[] { _split, _zone, _from, _to })
        {
            // Picks the accessible name by comparing control references.
            AutomationProperties.SetName(box, box == _split ? "Split" : box == _zone ? "Time zone" : box == _from ? "From" : "To");
        }

        // Column types and widths are fixed here.
        _people.Columns.Add(new DataGridCheckBoxColumn { Header = "Keep", Binding = new System.Windows.Data.Binding("Keep") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 50 });
        _people.Columns.Add(Text("Name", "Name", star: 1.4));
        _people.Columns.Add(Text("Number or account", "Handle", star: 1.2));
        _people.Columns.Add(Text("Messages", "Messages", width: 80));
        _people.Columns.Add(Text("Calls", "Calls", width: 60));
        _people.Columns.Add(Text("Merged in", "Merged", star: 1.2));
        // Only 'Keep' is editable.
        _people.IsReadOnly = false;
        // Skipping the first column assumes 'Keep' was added first; the text columns are already
        // read-only through `Text`.
        foreach (var col in _people.Columns.Skip(1))
        {
            col.IsReadOnly = true;
        }

        // Each binding path names a `DocRow` property.
        _docs.Columns.Add(Text("#", "Number", width: 50));
        _docs.Columns.Add(Text("Kind", "Kind", width: 80));
        _docs.Columns.Add(Text("Title", "Title", star: 2));
        _docs.Columns.Add(Text("App", "App", width: 90));
        _docs.Columns.Add(Text("People", "People", star: 1.4));
        _docs.Columns.Add(Text("First", "First", width: 135));
        _docs.Columns.Add(Text("Last", "Last", width: 135));
        _docs.Columns.Add(Text("Messages", "Messages", width: 75));
        _docs.Columns.Add(Text("Files", "Attachments", width: 50));
        _docs.Columns.Add(Text("Deleted", "Deleted", width: 60));
        _docs.IsReadOnly = true;

        // On the first page `Go(-1)` returns without doing anything, although the button is also
        // disabled there.
        _back = ToolUi.Button("Back", (_, _) => Go(_step - 1), false, width: 0);
        _next = ToolUi.Button("Next", (_, _) => Next(), true, width: 0);
        var cancel = ToolUi.Button("Cancel", (_, _) => Close(), false, width: 0);
        // `IsCancel` lets Esc close the window just as the Cancel button does.
        cancel.IsCancel = true;

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { _back, _next, cancel } };
        DockPanel.SetDock(buttons, Dock.Right);
        // `_problem` is the last child, so it fills the width left of the buttons.
        var bar = new DockPanel { LastChildFill = true, Margin = new Thickness(20, 10, 20, 16), Children = { buttons, _problem } };

        var top = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = _steps };
        DockPanel.SetDock(top, Dock.Top);
        var bottom = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        DockPanel.SetDock(bottom, Dock.Bottom);

        // `_page` is added last and is not docked, so it fills the space between the two bars.
        Content = new DockPanel
        {
            Children = { top, bottom, _page },
        };

        // Builds the first page and the step header.
        Go(0);
    }

    /// <summary>
    /// Both grids build their columns by hand, and rows can't be added or deleted from the UI.
    /// </summary>
    private static DataGrid Grid(bool selectRows) => new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        Background = Brushes.White,
        RowBackground = Brushes.White,
        SelectionUnit = selectRows ? DataGridSelectionUnit.FullRow : DataGridSelectionUnit.Cell,
        SelectionMode = DataGridSelectionMode.Extended,
        HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xE8, 0xEE)),
        BorderBrush = Line,
    };

    /// <summary>
    /// A positive `star` wins and shares spare width in proportion: Name at 1.4 gets 1.4/2.6 of the
    /// space it shares with Handle at 1.2. Otherwise `width` is a fixed size.
    /// </summary>
    private static DataGridTextColumn Text(string header, string path, double star = 0, double width = 0) => new()
    {
        Header = header,
        Binding = new System.Windows.Data.Binding(path),
        IsReadOnly = true,
        Width = star > 0 ? new DataGridLength(star, DataGridLengthUnitType.Star) : new DataGridLength(width),
    };

    // The phone's time zone: the report's own first (its IANA id) so the picker starts where the
    // reporting tool was; the machine's otherwise.
    internal static TimeZoneInfo ZoneFor(string? id, IReadOnlyList<TimeZoneInfo> zones)
    {
        // Tries the id exactly as given first, which matches when the system zone ids are IANA
        // ids. Next it converts the IANA id to a Windows id, for example from "Europe/London" to
        // "GMT Standard Time". Last it falls back to the local zone, even if the list lacks it.
        if (!string.IsNullOrEmpty(id))
        {
            var byId = zones.FirstOrDefault(z => z.Id == id);
            if (byId is not null)
            {
                return byId;
            }

            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var win))
            {
                var byWin = zones.FirstOrDefault(z => z.Id == win);
                if (byWin is not null)
                {
                    return byWin;
                }
            }
        }

        return zones.FirstOrDefault(z => z.Id == TimeZoneInfo.Local.Id) ?? TimeZoneInfo.Local;
    }

    /// <summary>
    /// `Go` accepts steps 0 to 2, which matches these three names.
    /// </summary>
    private static readonly string[] StepNames = ["What's on the phones", "People", "Documents"];

    /// <summary>
    /// Rebuilds the header and the page from scratch each time; shared controls are re-parented by
    /// the page builders.
    /// </summary>
    private void Go(int step)
    {
        // Any out-of-range step is ignored, which keeps Back on the first page harmless.
        if (step < 0 || step > 2)
        {
            return;
        }

        _problem.Text = "";
        _step = step;
        _steps.Children.Clear();

        var brand = (Brush)Application.Current.FindResource("Brand");

        for (var i = 0; i < StepNames.Length; i++)
        {
            if (i > 0)
            {
                _steps.Children.Add(new TextBlock { Text = "›", Foreground = ToolUi.Muted, Margin = new Thickness(12, 0, 12, 0), FontSize = 15 });
            }

            _steps.Children.Add(new TextBlock
            {
                Text = $"{i + 1}  {StepNames[i]}",
                FontSize = 15,
                FontWeight = i == step ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = i == step ? brand : ToolUi.Muted,
            });
        }

        _back.IsEnabled = step > 0;
        // The last page turns Next into the button that finishes the wizard.
        _next.Content = step == 2 ? (object)"Bring in" : "Next";

        // Each page builder detaches the shared controls before placing them, so entering a page
        // twice doesn't throw.
        _page.Content = step switch
        {
            0 => SummaryPage(),
            1 => PeoplePage(),
            _ => DocumentsPage(),
        };
    }

    /// <summary>
    /// Only the first page validates input; the people page has no required fields.
    /// </summary>
    private void Next()
    {
        // A blank or whitespace-only custodian for any phone blocks moving on.
        if (_step == 0 && _custodians.Values.Any(t => t.Text.Trim().Length == 0))
        {
            _problem.Text = "Give each phone a custodian.";
            return;
        }

        // With every app cleared nothing would be brought in, so at least one has to be ticked.
        if (_step == 0 && _apps.Count > 0 && _apps.Values.All(c => c.IsChecked != true))
        {
            _problem.Text = "Pick at least one app.";
            return;
        }

        // Equal days pass, because both ends are inclusive, and only a reversed range is refused.
        if (_step == 0 && _from.SelectedDate is { } f && _to.SelectedDate is { } t && t < f)
        {
            _problem.Text = "The last day is before the first.";
            return;
        }

        // Steps 0 and 1 only advance.
        if (_step < 2)
        {
            Go(_step + 1);
            return;
        }

        // `Plan` comes from `Replan`, which ran on entering this page and after every change on
        // it.
        if (Plan is null || Plan.Documents.Count == 0)
        {
            _problem.Text = "Nothing would be brought in with these choices.";
            return;
        }

        // Reads the controls again; these are the same controls `Replan` used, so the options
        // match the plan shown.
        Options = BuildOptions();
        // Setting `DialogResult` closes a window that was opened with `ShowDialog`.
        DialogResult = true;
    }

    /// <summary>
    /// Shared controls such as the app boxes, the date pickers and the zone picker are detached and
    /// added again here.
    /// </summary>
    private FrameworkElement SummaryPage()
    {
        var stack = new StackPanel();
        stack.Children.Add(ToolUi.Note("Here is what was found. Nothing is brought in until the last step."));

        for (var i = 0; i < _phones.Count; i++)
        {
            stack.Children.Add(PhoneCard(_phones[i], i));
        }

        // The window stays open while another phone is read; the page is then rebuilt with it.
        if (_addPhone is not null)
        {
            // The whole window is disabled while the phone is read, so no navigation or second
            // click can happen mid-read. `finally` re-enables it even if reading throws.
            var another = ToolUi.Button("Add another phone…", async (_, _) =>
            {
                IsEnabled = false;
                try
                {
                    // `ConfigureAwait(true)` resumes on the UI thread, which `Go` needs to touch
                    // controls.
                    if (await _addPhone().ConfigureAwait(true) is { } added)
                    {
                        _phones.Add(added);
                        // Rebuilding the page adds a card for the new phone, while the existing
                        // custodian boxes and app ticks are kept.
                        Go(0);
                    }
                }
                finally
                {
                    IsEnabled = true;
                }
            }, width: 0);
            another.HorizontalAlignment = HorizontalAlignment.Left;
            another.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(another);
        }

        stack.Children.Add(Heading("Apps to bring in", 18));
        var apps = new WrapPanel();
        // Sums each app's count across all phones and lists the apps by total, largest first. For
        // example, WhatsApp with 120 on one phone and 30 on another shows "WhatsApp (150)".
        foreach (var (name, count) in _phones.SelectMany(p => p.Apps()).GroupBy(a => a.App).Select(g => (g.Key, g.Sum(x => x.Count))).OrderByDescending(a => a.Item2))
        {
            if (!_apps.TryGetValue(name, out var box))
            {
                _apps[name] = box = new CheckBox { IsChecked = true };
            }

            box.Content = $"{name} ({count:N0})";
            box.Margin = new Thickness(0, 0, 18, 4);
            (box.Parent as Panel)?.Children.Remove(box);
            apps.Children.Add(box);
        }
        stack.Children.Add(apps);

        stack.Children.Add(Heading("Dates", 14));
        var range = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Detach(_from);
        Detach(_to);
        range.Children.Add(_from);
        range.Children.Add(new TextBlock { Text = "to", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        range.Children.Add(_to);
        stack.Children.Add(range);
        stack.Children.Add(ToolUi.Note("Leave blank to bring in everything. Both days are included.", top: 4));

        stack.Children.Add(Heading("Time zone", 14));
        Detach(_zone);
        stack.Children.Add(_zone);
        stack.Children.Add(ToolUi.Note(
            "Used for dates, for where each day starts when documents are split, and for times shown. Changes for daylight saving are handled.", top: 4));

        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // A FrameworkElement has one parent at a time, and the same controls are placed again each
    // time a page is rebuilt.
    private static void Detach(FrameworkElement e) => (e.Parent as Panel)?.Children.Remove(e);

    private static TextBlock Heading(string text, double top) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, top, 0, 6),
    };

    /// <summary>
    /// Dates use the zone picked when the card is built; changing the zone redraws the card only
    /// when the page is rebuilt.
    /// </summary>
    private Border PhoneCard(PhoneExtraction x, int index)
    {
        var zone = _zone.SelectedItem as TimeZoneInfo ?? TimeZoneInfo.Local;
        var (first, last) = x.Range();

        var card = new StackPanel();
        card.Children.Add(new TextBlock { Text = $"Phone {index + 1}: {x.Device}", FontSize = 15, FontWeight = FontWeights.SemiBold });
        // Trimming a trailing backslash makes a folder path give its folder name rather than an
        // empty string.
        card.Children.Add(ToolUi.Note($"{System.IO.Path.GetFileName(x.Source.TrimEnd('\\'))}, read as {x.Format}", top: 2));

        // The phone's own number: the first of the owner's ids that is all digits and at least
        // seven long.
        var number = x.OwnerIds.FirstOrDefault(id =>
            PhoneText.Key(id).All(char.IsAsciiDigit) && PhoneText.Key(id).Length >= 7);
        // Builds one line each for the owner, the counts, the date range and the apps, plus
        // optional lines for missing attachments and other records.
        List<string> detail = ["Owner: " + (x.OwnerName is { Length: > 0 } owner ? owner : "not named in the extraction") + (number is null ? "" : ", " + number),
            $"{Plural(x.Chat.Conversations.Count, "conversation")}, {Plural(x.Chat.Events.Count, "message")}, " +
            $"{Plural(x.Calls.Count, "call")}, {Plural(x.Voicemails.Count, "voicemail")}, {Plural(x.Emails.Count, "email")}",
            first is { } start && last is { } end ? $"From {Day(start, zone)} to {Day(end, zone)}" : "No dates found",
            "Apps: " + string.Join(", ", x.Apps().Select(a => $"{a.App} {a.Count:N0}"))];

        // Missing attachments are counted by `Kind`, with each kind shown in lower case.
        if (x.Missing.Count > 0)
        {
            detail.Add($"{Plural(x.Missing.Count, "attachment")} named but not in the extraction: " +
                string.Join(", ", x.Missing.GroupBy(m => m.Kind).Select(g => $"{g.Count():N0} {g.Key.ToLowerInvariant()}")));
        }

        if (x.Tables.Count > 0)
        {
            detail.Add("Other records: " + string.Join(", ", x.Tables.Select(t => $"{t.Name.ToLowerInvariant()} {t.Rows.Count:N0}")));
        }

        foreach (var line in detail)
        {
            card.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }

        var custodian = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        custodian.Children.Add(new TextBlock { Text = "Custodian", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Width = 90 });

        // A box defaults to the suggested custodian, or else the owner's name; if both are empty
        // it starts blank and `Next` blocks.
        if (!_custodians.TryGetValue(x.Source, out var box))
        {
            _custodians[x.Source] = box = new TextBox { Text = x.SuggestedCustodian.Length > 0 ? x.SuggestedCustodian : x.OwnerName, Width = 280, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(box, $"Custodian for phone {index + 1}");
        }
        Detach(box);
        custodian.Children.Add(box);
        custodian.Children.Add(ToolUi.Note("  The phone's owner is shown with this name."));
        // The note sits on the same line as the box.
        ((TextBlock)custodian.Children[^1]).VerticalAlignment = VerticalAlignment.Center;
        card.Children.Add(custodian);

        return new Border
        {
            Child = card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 10, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xFA, 0xFA)),
        };
    }

    // Numbers are not grammar: '1 attachment', '2 attachments'.
    private static string Plural(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// Formats with the invariant culture as short month, day and four-digit year, so the format
    /// doesn't change with the machine's language.
    /// </summary>
    private static string Day(DateTimeOffset t, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(t, zone).ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing time gives an empty cell rather than a placeholder.
    /// </summary>
    private static string When(DateTimeOffset? t, TimeZoneInfo zone) => t is { } v
        ? TimeZoneInfo.ConvertTime(v, zone).ToString("yyyy-MM-dd h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
        : "";

    /// <summary>
    /// Recomputes the people on every visit, so custodian changes on the first page appear here.
    /// </summary>
    private FrameworkElement PeoplePage()
    {
        RefreshPeople();
        var page = new DockPanel();

        var head = new StackPanel();
        head.Children.Add(ToolUi.Note(
            "Names come from the phone's contacts. Untick people to leave out conversations with only them. When one person shows up under two names "+
            "or numbers, select both rows and merge them: the first row selected keeps its name."));
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
        buttons.Children.Add(ToolUi.Button("Merge selected", (_, _) => Merge()));
        buttons.Children.Add(ToolUi.Button("Undo merge", (_, _) => Unmerge()));
        buttons.Children.Add(ToolUi.Button("Keep everyone", (_, _) =>
        {
            // Saving first keeps the rows and `_keep` consistent before every entry is set to
            // true.
            SaveKeep();
            foreach (var row in Rows())
            {
                row.Keep = true;
                _keep[row.Id] = true;
            }
            RefreshPeople();
        }));
        head.Children.Add(buttons);
        // The head is docked on top and the table gets all the height that's left.
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);

        Detach(_people);
        page.Children.Add(_people);
        return page;
    }

    /// <summary>
    /// Yields nothing before the table has rows.
    /// </summary>
    private IEnumerable<PersonRow> Rows() => _people.ItemsSource as IEnumerable<PersonRow> ?? [];

    // Called before the table is rebuilt: `RefreshPeople` recreates the rows, and the ticks
    // live only here.
    private void SaveKeep()
    {
        // Ends any pending cell edit, so a tick still in edit mode reaches the row before it is
        // read.
        _people.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var row in Rows())
        {
            _keep[row.Id] = row.Keep;
        }
    }

    /// <summary>
    /// Uses `Snapshot`, which carries merges and custodians but no Keep filter, so unticked people
    /// stay listed and can be ticked again.
    /// </summary>
    private void RefreshPeople()
    {
        SaveKeep();
        var names = new Dictionary<string, string>();
        var people = PhoneImport.People(_phones, Snapshot());
        foreach (var p in people)
        {
            names[p.Id] = p.Name;
        }

        // A person not yet in `_keep` starts ticked.
        _people.ItemsSource = people.Select(p => new PersonRow
        {
            Id = p.Id,
            Name = p.Owner ? p.Name + " (phone owner)" : p.Name,
            Handle = p.Handle,
            Messages = p.Messages,
            Calls = p.Calls,
            Owner = p.Owner,
            Merged = p.MergedIds.Count == 0 ? "" : Plural(p.MergedIds.Count, "other name") ?? "",
            Keep = _keep.GetValueOrDefault(p.Id, true),
        }).ToList();
    }

    /// <summary>
    /// `picked[0]` is kept and every other selected row is pointed at it.
    /// </summary>
    private void Merge()
    {
        SaveKeep();
        var picked = _people.SelectedItems.OfType<PersonRow>().ToList();
        if (picked.Count < 2)
        {
            _problem.Text = "Select two or more rows to merge (Ctrl+click).";
            return;
        }

        _problem.Text = "";
        var keptId = picked[0].Id;
        // When B is merged into A and C was already merged into B, C is redirected to A, so no
        // entry points at a row that vanished.
        foreach (var row in picked.Skip(1))
        {
            // Anything already merged under the row being swallowed follows it.
            foreach (var key in _merges.Where(m => m.Value == row.Id).Select(m => m.Key).ToList())
            {
                _merges[key] = keptId;
            }
            _merges[row.Id] = keptId;
        }
        RefreshPeople();
    }

    /// <summary>
    /// Separates every name merged into each selected kept row at once.
    /// </summary>
    private void Unmerge()
    {
        SaveKeep();
        var picked = _people.SelectedItems.OfType<PersonRow>().ToList();
        var removed = 0;
        foreach (var row in picked)
        {
            foreach (var key in _merges.Where(m => m.Value == row.Id).Select(m => m.Key).ToList())
            {
                _merges.Remove(key);
                removed++;
            }
        }

        // Nothing removed means no selected row had names merged in.
        _problem.Text = removed == 0 ? "Select a row that has other names merged in." : "";
        RefreshPeople();
    }

    /// <summary>
    /// Shared controls are re-placed here, and the event handlers are first removed and then added,
    /// so revisiting the page doesn't subscribe twice and replan on every click more than once.
    /// </summary>
    private FrameworkElement DocumentsPage()
    {
        SaveKeep();
        var stack = new StackPanel();

        var split = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        split.Children.Add(new TextBlock { Text = "One document for each conversation, split", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        Detach(_split);
        split.Children.Add(_split);
        stack.Children.Add(split);

        Detach(_quiet);
        stack.Children.Add(_quiet);
        // `{10000:N0}` shows the limit with the current culture's digit grouping.
        stack.Children.Add(ToolUi.Note($"A document is also split at {10000:N0} messages or 2 GB of attachments. The pieces of one conversation share an ID that ties them together.", top: 2));

        stack.Children.Add(Heading("Attachments", 12));
        var files = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (FrameworkElement option in new FrameworkElement[] { _filesInside, _filesOwn })
        {
            Detach(option);
            files.Children.Add(option);
        }
        stack.Children.Add(files);
        stack.Children.Add(ToolUi.Note("Either way the files stay in the conversation. As their own documents they can be searched, reviewed and produced like any file, numbered under the conversation (for example PH0003.0001).", top: 2));

        stack.Children.Add(Heading("Also bring in", 12));
        var these = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (FrameworkElement option in new FrameworkElement[] { _calls, _voicemail, _emails, _records })
        {
            Detach(option);
            these.Children.Add(option);
        }
        stack.Children.Add(these);

        var calls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (FrameworkElement option in new FrameworkElement[] { _callsOwn, _callsChat })
        {
            Detach(option);
            calls.Children.Add(option);
        }
        stack.Children.Add(calls);

        Detach(_dupes);
        stack.Children.Add(_dupes);

        var bottom = new DockPanel();
        var save = ToolUi.Button("Save the list to Excel…", (_, _) => SaveList(), width: 0);
        DockPanel.SetDock(save, Dock.Right);
        save.VerticalAlignment = VerticalAlignment.Center;
        bottom.Children.Add(save);
        Detach(_planSummary);
        bottom.Children.Add(_planSummary);
        stack.Children.Add(bottom);

        foreach (var box in (IEnumerable<CheckBox>)new[] { _quiet, _calls, _voicemail, _emails, _records, _dupes })
        {
            box.Checked -= Replan;
            box.Unchecked -= Replan;
            box.Checked += Replan;
            box.Unchecked += Replan;
        }
        // Only `Checked` is hooked: checking one button in a group unchecks the other, so each
        // change raises exactly one `Checked`.
        foreach (var box in (IEnumerable<RadioButton>)new[] { _callsOwn, _callsChat, _filesInside, _filesOwn })
        {
            box.Checked -= Replan;
            box.Checked += Replan;
        }
        _split.SelectionChanged -= Replan;
        _split.SelectionChanged += Replan;

        var page = new DockPanel();
        DockPanel.SetDock(stack, Dock.Top);
        page.Children.Add(stack);
        Detach(_docs);
        page.Children.Add(_docs);
        // Makes the first plan as the page opens, so `Plan` and the table are filled before any
        // change.
        Replan(null, null);
        return page;
    }

    // Replaces _planSummary rather than appending to it: every change of the choices would
    // otherwise leave the old numbers beside the new ones.
    private void Replan(object? sender, RoutedEventArgs? e)
    {
        // The options also carry the dates, apps and Keep ticks from the earlier pages.
        var options = BuildOptions();
        Plan = PhoneImport.Plan(_phones, options);
        var plan = Plan;
        var conversations = plan.Documents.Count(d => d.Kind == PhoneDocKind.Messages);
        var summary = new List<string> { $"{Plural(plan.Documents.Count, "document")}: {conversations:N0} of messages ({plan.MessagesKept:N0} messages)" };
        // Kinds other than messages are counted separately under their `KindName`, in lower case
        // and plural where needed.
        foreach (var group in plan.Documents.Where(d => d.Kind != PhoneDocKind.Messages).GroupBy(d => d.KindName))
        {
            summary.Add(Plural(group.Count(), group.Key.ToLowerInvariant()));
        }

        var asideText = new List<string>();
        // With 4 duplicates within a phone and 2 across phones, this shows "6 duplicates left out
        // (4 within a phone, 2 across phones)"; the split is shown only when there is more than
        // one phone.
        if (plan.DuplicatesWithinPhone + plan.DuplicatesAcrossPhones > 0)
        {
            asideText.Add($"{plan.DuplicatesWithinPhone + plan.DuplicatesAcrossPhones:N0} duplicate{(plan.DuplicatesWithinPhone + plan.DuplicatesAcrossPhones == 1 ? "" : "s")} left out" +
                (_phones.Count > 1 ? $" ({plan.DuplicatesWithinPhone:N0} within a phone, {plan.DuplicatesAcrossPhones:N0} across phones)" : ""));
        }
        if (plan.LeftOutByChoice > 0)
        {
            asideText.Add($"{plan.LeftOutByChoice:N0} left out by your choices");
        }
        if (plan.Missing.Count > 0)
            asideText.Add(Plural(plan.Missing.Count, "attachment") + " not in the extraction (listed in the Excel file)");

        _planSummary.Text = string.Join(", ", summary) + "." + (asideText.Count > 0 ? " " + string.Join("; ", asideText) + "." : "");

        var zone = options.TimeZone;
        // `Number` is the document's 1-based position in the plan.
        _docs.ItemsSource = plan.Documents.Select((d, i) => new DocRow
        {
            Number = i + 1,
            Kind = d.KindName,
            Custodian = d.Custodian,
            Title = d.Title,
            App = d.App,
            People = d.People,
            First = When(d.First, zone),
            Last = When(d.Last, zone),
            Messages = d.Messages,
            Attachments = d.Attachments,
            Deleted = d.Deleted,
        }).ToList();
    }

    /// <summary>
    /// Only file-system and access errors are caught, and they are shown in `_problem`.
    /// </summary>
    private void SaveList()
    {
        if (Plan is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { Title = "Save the list of documents", Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "Phone documents.xlsx" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            Plan.SaveExcel(dialog.FileName);
            _problem.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _problem.Text = "The list couldn't be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies only merges and custodians; `RefreshPeople` uses it directly, and `BuildOptions` adds
    /// the rest.
    /// </summary>
    private PhoneImportOptions Snapshot()
    {
        var options = new PhoneImportOptions();
        foreach (var kv in _merges)
        {
            options.Merges[kv.Key] = kv.Value;
        }

        foreach (var x in _phones)
        {
            // Falls back to the suggested custodian when a phone has no custodian box yet.
            options.Custodians[x.Source] = _custodians.TryGetValue(x.Source, out var box) ? box.Text.Trim() : x.SuggestedCustodian;
        }
        return options;
    }

    /// <summary>
    /// Reads every control into a fresh options object; `Replan` and the last `Next` both call it.
    /// </summary>
    internal PhoneImportOptions BuildOptions()
    {
        var options = Snapshot();
        options.TimeZone = _zone.SelectedItem as TimeZoneInfo ?? TimeZoneInfo.Local;
        options.From = _from.SelectedDate;
        options.To = _to.SelectedDate;
        // `Apps` is set only when some app is unticked, so with all ticked it stays at its
        // default.
        if (_apps.Values.Any(c => c.IsChecked != true))
        {
            options.Apps = _apps.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // `People` is computed with the options built so far, so the ids are those after merging.
        // For example, with 10 people and 2 unticked, the set holds 8 ids.
        if (_keep.Values.Any(k => !k))
        {
            // Only rows that are kept; the rest stay out of `People`.
            var people = PhoneImport.People(_phones, options).Select(p => p.Id);
            options.People = people.Where(id => _keep.GetValueOrDefault(id, true)).ToHashSet();
        }

        foreach (var x in _phones)
        {
            options.Custodians[x.Source] = _custodians.TryGetValue(x.Source, out var box) ? box.Text.Trim() : x.SuggestedCustodian;
        }

        // Index 0 is Hour, 2 is Week and 3 is Whole; index 1, or no selection at -1, gives Day.
        options.Split = _split.SelectedIndex switch { 0 => PhoneSplit.Hour, 2 => PhoneSplit.Week, 3 => PhoneSplit.Whole, _ => PhoneSplit.Day };
        options.QuietGap = _quiet.IsChecked == true ? TimeSpan.FromHours(1) : TimeSpan.Zero;
        // Calls go into the conversation only when that radio button is checked; otherwise each
        // call gets its own document.
        options.CallMode = _callsChat.IsChecked == true ? PhoneCallMode.InChat : PhoneCallMode.OwnDocuments;
        options.Calls = _calls.IsChecked == true;
        options.Voicemail = _voicemail.IsChecked == true;
        options.Emails = _emails.IsChecked == true;
        options.Records = _records.IsChecked == true;
        options.RemoveDuplicates = _dupes.IsChecked == true;
        options.AttachmentsAsDocuments = _filesOwn.IsChecked == true;
        return options;
    }

    /// <summary>
    /// One row of the people table, bound by property name; only `Keep` has a setter, for the
    /// checkbox column.
    /// </summary>
    public sealed class PersonRow
    {
        public required string Id { get; init; }
        public string Name { get; init; } = "";
        public string Handle { get; init; } = "";
        public int Messages { get; init; }
        public int Calls { get; init; }
        public string Merged { get; init; } = "";
        public bool Owner { get; init; }
        public bool Keep { get; set; } = true;
    }

    /// <summary>
    /// One row of the documents table, filled by `Replan` from the plan with times already
    /// converted to text.
    /// </summary>
    public sealed class DocRow
    {
        public int Number { get; init; }
        public string Kind { get; init; } = "";
        public string Custodian { get; init; } = "";
        public string Title { get; init; } = "";
        public string App { get; init; } = "";
        public string People { get; init; } = "";
        public string First { get; init; } = "";
        public string Last { get; init; } = "";
        public int Messages { get; init; }
        public int Attachments { get; init; }
        public int Deleted { get; init; }
    }
}

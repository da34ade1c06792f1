/*
 * Shows a project's privilege log as a sortable table, an editor for the selected entry, and a
 * list of checker findings underneath, and supplies the ribbon actions that work on the log.
 * Reload is the single refresh path: it reads every entry from the project's store, reruns the
 * checks, rebuilds the display rows, restores the previous selection by entry id, and rewrites
 * both summaries. Most ribbon actions open a dialog or call a log operation, then call Reload if
 * anything changed. Table selection drives the editor and whether Open document is available.
 * Choosing a finding selects its row. When the project is an offline copy opened from a package,
 * the ribbon offers Save to package instead of Fill from tags, and passes no action for numbering,
 * sending, merging and opening documents.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using Microsoft.Win32;

using Studio.App.Pages;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// The privilege log: a sortable table on the left, one entry's fields on the right, and the checker's
/// findings underneath. Everything comes from the owner window's ribbon.
/// </summary>
internal sealed class PrivilegeLogView : DockPanel, IRibbonActions
{
    /// <summary>
    /// Parent window for every dialog this view opens.
    /// </summary>
    private readonly Window _owner;
    private readonly Project _project;
    /// <summary>
    /// Called with the path of the workspace that OpenPackage unpacks, so the host can open it.
    /// </summary>
    private readonly Action<string> _openWorkspace;
    /// <summary>
    /// Computed once in the constructor. The ribbon reads it each time it is rebuilt.
    /// </summary>
    private readonly bool _offline;
    /// <summary>
    /// The number of selected rows decides what the editor shows and whether Open document is
    /// offered.
    /// </summary>
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Extended,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE9, 0xEE)),
        Background = Brushes.White,
        BorderThickness = new Thickness(0),
        RowHeaderWidth = 0,
        CanUserAddRows = false,
    };

    /// <summary>
    /// Lists every finding from the last check run. Selecting one jumps to its table row.
    /// </summary>
    private readonly ListView _checks = new() { BorderThickness = new Thickness(0) };
    private readonly TextBlock _summary = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = Ui.Muted,
        Margin = new Thickness(12, 0, 0, 0),
    };
    private readonly TextBlock _checksTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly EntryEditor _editor;
    /// <summary>
    /// Replaced on every Reload, and empty before the first one.
    /// </summary>
    private IReadOnlyList<CheckIssue> _issues = Array.Empty<CheckIssue>();
    /// <summary>
    /// Stays null until the host sets OpenDocument. While it is null, Open document has no action.
    /// </summary>
    private Action<long>? _openDocument;

    public PrivilegeLogView(Window owner, Project project, Action<string> openWorkspace)
    {
        _owner = owner;
        _project = project;
        _openWorkspace = openWorkspace;
        _offline = OfflinePackages.IsOfflineCopy(project);
        Background = Ui.Brush("Canvas");
        // The editor's save callback reloads the whole view, so the row text and the findings
        // reflect the edit.
        _editor = new EntryEditor(project, Saved);

        if (_offline && OfflinePackages.OfflineInfo(project) is { } copy)
        {
            // Docked before the summary bar, so the banner sits above it. The split added last is
            // undocked, so it fills what remains.
            Add(Banner(copy), Dock.Top);
        }

        Add(SummaryBar(), Dock.Top);

        // Table and fields side by side, checks underneath.
        var split = new Grid { Margin = new Thickness(12, 0, 12, 12) };
        // The table gets three shares and the findings one, around a 5 px splitter. With 400 px of
        // height, that is 395 × 3/4 ≈ 296 px and ≈ 99 px, subject to the 160 and 90 px minimums.
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 160 });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 90 });

        var upper = new Grid();
        upper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        upper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        // The editor column starts at 380 px. The splitter in column 1 lets the user trade width
        // between it and the table.
        upper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380), MinWidth = 280 });

        upper.Children.Add(Framed(_grid));
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        upper.Children.Add(splitter);
        var right = Framed(_editor);
        Grid.SetColumn(right, 2);
        upper.Children.Add(right);
        split.Children.Add(upper);

        var splitter2 = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(splitter2, 1);
        split.Children.Add(splitter2);

        var checks = new DockPanel();
        DockPanel.SetDock(_checksTitle, Dock.Top);
        checks.Children.Add(_checksTitle);
        checks.Children.Add(_checks);
        var checksFramed = Framed(checks, new Thickness(10, 8, 10, 8));
        Grid.SetRow(checksFramed, 2);
        split.Children.Add(checksFramed);

        Children.Add(split);
        Columns();

        // The editor receives an entry only when exactly one row is selected. Otherwise it gets
        // null together with the count. The ribbon is refreshed because Open document depends on
        // the selection.
        _grid.SelectionChanged += (_, _) =>
        {
            _editor.Show(_grid.SelectedItems.Count == 1 ? (_grid.SelectedItem as Row)?.Entry : null, _grid.SelectedItems.Count);
            RibbonActionsHub.Changed();
        };
        _checks.SelectionChanged += (_, _) =>
        {
            var picked = _checks.SelectedItem as CheckIssue;
            // Selection on the findings list becomes null when it is cleared, for example when
            // Reload replaces its items.
            if (picked is null)
            {
                return;
            }
            // No row matches when the finding's entry is hidden by the Only filter. In that case
            // nothing happens.
            var row = (_grid.ItemsSource as IEnumerable<Row>)?.FirstOrDefault(r => r.Entry.Id == picked.EntryId);
            if (row is not null)
            {
                // Setting SelectedItem replaces the whole selection. The grid's own
                // SelectionChanged then shows this entry in the editor.
                _grid.SelectedItem = row;
                _grid.ScrollIntoView(row);
            }
        };
        Reload();
    }

    private void Add(UIElement child, Dock dock)
    {
        DockPanel.SetDock(child, dock);
        Children.Add(child);
    }

    private static Border Framed(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Background = Brushes.White,
        BorderBrush = Ui.Brush("Line"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = padding ?? new Thickness(0),
    };

    private static Border Banner(OfflinePackages.OfflineCopy info)
    {
        // The expiry is parsed as UTC and shown as a local date. If the text does not parse, it is
        // shown exactly as stored.
        var until = DateTime.TryParse(info.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal
            | DateTimeStyles.AssumeUniversal, out var d) ? d.ToLocalTime().ToString("MMMM d, yyyy", CultureInfo.CurrentCulture) : info.ExpiresUtc;
        var text = $"This is an offline copy of the privilege log for {info.Workspace}, sent by {info.CreatedBy}. It can be opened until {until}. " +
            "Edit the rows here, then use Save to package and send the package file back.";
        // The sender's note is appended on its own line only when it has text.
        if (info.Note.Length > 0)
        {
            text += "\nNote from the sender: " + info.Note;
        }
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xF3, 0xD6)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xA1, 0x00)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 8, 14, 8),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("TextStrong") },
        };
    }

    private UIElement SummaryBar()
    {
        // Clears the left margin set in the field initialiser, because the border's padding
        // supplies the spacing here.
        _summary.Margin = new Thickness(0);
        return new Border { Padding = new Thickness(12, 10, 12, 8), Child = _summary };
    }

    /// <summary>
    /// The list is rebuilt on every call, so each condition below is evaluated at that moment. Any
    /// state change that affects availability must call RibbonActionsHub.Changed. A null action
    /// marks an action as not available.
    /// </summary>
    IReadOnlyList<RibbonAction> IRibbonActions.RibbonActions() => new[]
    {
        _offline
            ? new RibbonAction("Log", "Save to package", "\uE74E", "Write your changes into the package file, ready to send back.", SaveBack, true)
            : new RibbonAction("Log", "Fill from tags", "\uE8EC", "Add every document tagged privileged or redacted to the log, keeping families and threads together.",
                Fill, true),
        new RibbonAction("Log", "Number rows", "\uE8FD", "Give log numbers to rows that don't have one yet.", _offline ? null : Number, false),
        new RibbonAction("Log", "Save log", "\uE792", "Save the log as Excel, PDF or CSV, including supplemental, amended and cumulative logs.", Export, true),
        new RibbonAction("Edit", "Descriptions", "\uE70F", "Write descriptions from templates for the picked rows, or every row.", Describe, false),
        new RibbonAction("Edit", "People", "\uE716", "Everyone named on the log: their other names and addresses, and who is an attorney.", People, false),
        new RibbonAction("Edit", "Protocol", "\uE713", "The logging method agreed for this matter: what a row describes, threads, attachments, columns.", Protocol, false),
        new RibbonAction("Offline review", "Send for review", "\uE72E", "Make an encrypted package of the log someone can work on away from this workspace.", _offline ? null : Package, false),
        new RibbonAction("Offline review", "Bring back review", "\uE8B5", "Merge a package that came back, field by field, choosing where both sides changed a row.",
            _offline ? null : Merge, false),
        new RibbonAction("Offline review", "Open package", "\uE8E5", "Open a privilege log package you were sent, to work on it offline.", OpenPackage, false),
        new RibbonAction("Document", "Open document", "\uE8A5", "Show the picked entry's document on Documents. Back returns here.",
            _openDocument is null || _offline || _grid.SelectedItems.Count != 1 || (_grid.SelectedItem as Row)?.Entry?.DocumentIds is not { Count: > 0 }
                ? null : OpenPickedDocument, true),
    };

    /// <summary>Switches to Documents with the picked entry's first document; Back returns here.</summary>
    private void OpenPickedDocument()
    {
        // Checks the selection again because it may have changed since the ribbon was built, then
        // opens the entry's first document id.
        if ((_grid.SelectedItem as Row)?.Entry is { DocumentIds: [{ } documentId, ..] })
        {
            _openDocument?.Invoke(documentId);
        }
    }

    private void Columns()
    {
        // Binding paths name properties of Row. Log no. shows Control, which falls back to the
        // first document id.
        _grid.Columns.Add(Column("Log no.", "Control", 118));
        _grid.Columns.Add(Column("Date", "Date", 84));
        _grid.Columns.Add(Column("Type", "Type", 84));
        _grid.Columns.Add(Column("From", "From", 130));
        _grid.Columns.Add(Column("Privilege", "Privilege", 120));
        _grid.Columns.Add(Column("Withheld / redacted", "Status", 128));
        // A width of 0 makes Description a star column that fills the remaining width and wraps.
        _grid.Columns.Add(Column("Description", "Description", 0, true));
        _grid.Columns.Add(Column("Checks", "Flags", 150));

        var view = new GridView();
        // These bindings read properties of CheckIssue directly.
        view.Columns.Add(new GridViewColumn { Header = "Log no.", Width = 120, DisplayMemberBinding = new Binding("ControlNumber") });
        // Shows the display name of each check kind rather than its enum value.
        view.Columns.Add(new GridViewColumn { Header = "Check", Width = 210, DisplayMemberBinding = new Binding("Kind") { Converter = new KindName() } });
        view.Columns.Add(new GridViewColumn { Header = "What to look at", Width = 980, DisplayMemberBinding = new Binding("Message") });
        _checks.View = view;
    }

    /// <summary>
    /// Restricts the table to entries the predicate keeps. Withheld and redacted lists are views on the one log -
    /// the same columns, checks and ribbon, without splitting the data into copies.
    /// </summary>
    public Func<LogEntry, bool>? Only { get; set; }

    /// <summary>
    /// Switches to Documents showing a document of this log. Back on Documents returns here.
    /// </summary>
    public Action<long>? OpenDocument
    {
        get => _openDocument;
        // Notifies the ribbon because Open document is offered only once a callback is set.
        set { _openDocument = value; RibbonActionsHub.Changed(); }
    }

    /// <summary>Selects and scrolls to the table row showing one entry.</summary>
    public void Select(long entryId)
    {
        // Does nothing when the entry is not among the shown rows, for example when Only filters
        // it out.
        if ((_grid.ItemsSource as IEnumerable<Row>)?.FirstOrDefault(r => r.Entry.Id == entryId) is not { } row)
        {
            return;
        }
        // Cleared first because extended selection would otherwise keep the rows that were already
        // selected.
        _grid.SelectedItems.Clear();
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
    }

    /// <summary>Reloads the table and the findings from the project's ledger.</summary>
    public void Reload()
    {
        // What was selected goes away and comes back in the reload, matching by entry.
        var keep = _grid.SelectedItems.OfType<Row>().Select(r => r.Entry.Id).ToHashSet();

        var store = _project.PrivilegeLog;
        var protocol = store.Protocol;
        var entries = store.Entries(true);
        // The checks run over the whole project and are not limited by Only. Findings for hidden
        // rows still appear in the list, but clicking them selects nothing.
        _issues = PrivilegeLogChecks.Run(_project);
        // Groups the findings per entry so each row's Flags column can name its own checks.
        var byEntry = _issues.GroupBy(i => i.EntryId).ToDictionary(g => g.Key, g => g.ToList());
        // Built over all entries, not just the filtered ones, so a derived row can still name its
        // parent when the parent is hidden.
        var byId = entries.ToDictionary(e => e.Id);

        // Builds each row as follows. From is the first parsed author's name, or their email when
        // the name is empty, or blank when there is none. A withdrawn entry shows "Withdrawn" and
        // its reason. A derived entry whose parent is found gets "(from <parent control number>)"
        // before its description. Flags lists each check name once, so findings of kinds A, A, B
        // give "A, B".
        var rows = entries.Where(e => Only is null || Only(e)).Select(e => new Row(e,
            e.ControlNumber.Length > 0 ? e.ControlNumber : e.FirstDocId,
            PrivilegeLogTable.FormatDate(e.Date, protocol.DateFormat),
            e.DocType,
            PrivilegeText.ParseAddresses(e.Author).Select(a => a.Name.Length > 0 ? a.Name : a.Email).FirstOrDefault() ?? "",
            PrivilegeText.Name(e.Privilege, e.OtherPrivilege),
            e.Withdrawn ? "Withdrawn" : PrivilegeText.Name(e.Status),
            e.Withdrawn ? e.WithdrawnWhy
                : e.Derived && e.ParentEntryId is { } parent && byId.TryGetValue(parent, out var source) ? $"(from {source.ControlNumber}) {e.Description}" : e.Description,
            byEntry.TryGetValue(e.Id, out var flags) ? string.Join(", ", flags.Select(i => PrivilegeLogChecks.Name(i.Kind)).Distinct()) : ""))
            .ToList();

        // Every Reload creates new Row instances, so the selection is restored by matching entry
        // ids rather than row objects.
        _grid.ItemsSource = rows;
        foreach (var row in rows.Where(r => keep.Contains(r.Entry.Id)))
        {
            _grid.SelectedItems.Add(row);
        }
        // When no kept row survives, the editor is cleared explicitly.
        if (_grid.SelectedItems.Count == 0)
        {
            _editor.Show(null, 0);
        }

        _checks.ItemsSource = _issues;
        // A serious finding (to fix before serving) stands out from a thing to look at.
        var serious = _issues.Count(i => i.Serious);
        // With 12 findings, 3 of them serious, the title reads "Checks: 12 things to look at (3
        // need fixing before the log is served). Click one to go to its row."
        _checksTitle.Text = _issues.Count == 0 ? "Checks: nothing to look at."
            : $"Checks: {_issues.Count:N0} things to look at" + (serious > 0 ? $" ({serious:N0} need fixing before the log is served)" : "") + ". Click one to go to its row.";

        // The summary counts the whole log, ignoring Only.
        var active = entries.Where(e => !e.Withdrawn).ToList();
        var withdrawn = entries.Count - active.Count;
        // Each active row counts for at least one document, so rows with 3, 0 and 2 document ids
        // give 6. The withdrawn clause appears only when some row is withdrawn.
        _summary.Text = entries.Count == 0 ? "The log is empty. Fill from tags to start it."
            : $"{active.Count:N0} rows covering {active.Sum(e => Math.Max(1, e.DocumentIds.Count)):N0} documents"
              + (withdrawn > 0 ? $", {withdrawn:N0} withdrawn" : "") + "  ·  " + PrivilegeText.Name(protocol.LogType);
        RibbonActionsHub.Changed();
    }

    /// <summary>An editor's save changed a row underneath.</summary>
    private void Saved() => Reload();

    /// <summary>
    /// The entries behind the selected rows. It is passed to the dialogs that work on a selection.
    /// </summary>
    private IReadOnlyList<LogEntry> Picked => _grid.SelectedItems.OfType<Row>().Select(r => r.Entry).ToList();

    /// <summary>Runs an action and reports what went wrong in one sentence rather than a stack trace.</summary>
    private bool Try(string what, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the action silently. SaveBack relies on this when the passphrase
            // prompt is dismissed.
            return false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException
            or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or InvalidDataException
            or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException or NotSupportedException)
        {
            // Only the listed exception types are turned into a dialog, showing the message with
            // the full exception as detail. Any other exception propagates to the caller.
            IdDialog.Show(_owner, IdDialogKind.Problem, what, exception.Message, "OK", null, null, exception.ToString());
            return false;
        }
    }

    private void Fill()
    {
        var fill = new FillLogWindow(_project) { Owner = _owner };
        // Filling happens only when the dialog is confirmed and returns options.
        if (fill.ShowDialog() != true || fill.Options is not { } options)
        {
            return;
        }
        FillResult? result = null;
        if (!Try("The log couldn't be filled", () => { result = new PrivilegeLogFill(_project, options, null).Run(); }))
        {
            return;
        }
        // Reloads before the result dialog, so the table behind it is already current.
        Reload();
        // Any notes are placed after a blank line, one per line.
        var notes = result!.Notes.Count > 0 ? "\n\n" + string.Join("\n", result.Notes) : "";
        IdDialog.Show(_owner, IdDialogKind.Information, "The log is filled", result.Describe() + "." + notes, "OK", null, null, null);
    }

    private void Number()
    {
        var added = 0;
        // Numbering follows the project's stored protocol and returns how many rows received a
        // number.
        if (!Try("The rows couldn't be numbered", () => { added = _project.PrivilegeLog.Number(_project.PrivilegeLog.Protocol); }))
        {
            return;
        }
        Reload();
        IdDialog.Show(_owner, IdDialogKind.Information, added == 0 ? "Every row already has a number" : $"Numbered {added:N0} rows", "", "OK", null, null, null);
    }

    private void Describe()
    {
        var window = new DescriptionsWindow(_project, Picked) { Owner = _owner };
        window.ShowDialog();
        // Reloads only when the window reports a change.
        if (window.Changed)
        {
            Reload();
        }
    }

    private void People()
    {
        var window = new PeopleWindow(_project) { Owner = _owner };
        window.ShowDialog();
        if (window.Changed)
        {
            Reload();
        }
    }

    private void Protocol()
    {
        // Reloads on OK because the protocol's date format and log type appear in the rows and the
        // summary.
        if (new ProtocolWindow(_project) { Owner = _owner }.ShowDialog() == true)
        {
            Reload();
        }
    }

    private void Export()
    {
        if (new SaveLogWindow(_project, Picked) { Owner = _owner }.ShowDialog() == true)
        {
            Reload();
        }
    }

    /// <summary>
    /// Sending a package is not followed by a reload.
    /// </summary>
    private void Package() => new SendForReviewWindow(_project, Picked) { Owner = _owner }.ShowDialog();

    /// <summary>
    /// Runs the steps in order: pick a file, read its info, ask for the passphrase, read the
    /// package, plan the merge, confirm a repeat merge, then review. A failure or cancellation at
    /// any step ends the merge.
    /// </summary>
    private void Merge()
    {
        var open = new OpenFileDialog { Filter = "Privilege log package|*.begpriv", Title = "Bring back a review" };
        if (open.ShowDialog(_owner) != true)
        {
            return;
        }
        PackageInfo? info = null;
        if (!Try("That file can't be read", () => { info = OfflinePackages.Info(open.FileName); }))
        {
            return;
        }
        // The package's creation date from its info identifies which passphrase is needed.
        var pass = IdDialog.AskSecret(_owner, "Unlock the package", $"Type the passphrase for the package sent on {info!.CreatedUtc.ToLocalTime():MMMM d, yyyy}.", "Unlock");
        if (pass is null)
        {
            return;
        }
        PackageLog? package = null;
        if (!Try("The package couldn't be opened", () => { package = OfflinePackages.Read(open.FileName, pass, true); }))
        {
            return;
        }
        MergePlan? plan = null;
        if (!Try("The package couldn't be compared", () => { plan = PrivilegeLogMerge.Plan(_project, package!); }))
        {
            return;
        }
        // Continues only when the user picks the primary Merge button.
        if (plan!.AlreadyMerged && IdDialog.Show(_owner, IdDialogKind.Question, "This package was merged before",
            "Merging it again only brings in what changed since. Go on?", "Merge", null, "Cancel", null) != IdDialogChoice.Primary)
        {
            return;
        }
        // An empty plan means there is nothing to review, so the user is told and no merge window
        // opens.
        if (plan.Items.Count == 0)
        {
            IdDialog.Show(_owner, IdDialogKind.Information, "Nothing to bring back", "The reviewer's copy matches the log here.", "OK", null, null, null);
            return;
        }
        var window = new MergeWindow(_project, plan) { Owner = _owner };
        if (window.ShowDialog() == true)
        {
            Reload();
            IdDialog.Show(_owner, IdDialogKind.Information, "The review is merged", window.Summary, "OK", null, null, null);
        }
    }

    private void OpenPackage()
    {
        var open = new OpenFileDialog { Filter = "Privilege log package|*.begpriv", Title = "Open a privilege log package" };
        if (open.ShowDialog(_owner) != true)
        {
            return;
        }
        PackageInfo? info = null;
        if (!Try("That file can't be read", () => { info = OfflinePackages.Info(open.FileName); }))
        {
            return;
        }
        // An expired package is refused before any passphrase is asked for.
        if (info!.ExpiresUtc < DateTime.UtcNow)
        {
            IdDialog.Show(_owner, IdDialogKind.Problem, "This package has expired",
                $"It could be opened until {info.ExpiresUtc.ToLocalTime():MMMM d, yyyy}. Ask {info.CreatedBy} to send a new one.", "OK", null, null, null);
            return;
        }
        var pass = IdDialog.AskSecret(_owner, "Unlock the package",
            $"{info.Entries:N0} rows of the privilege log for {info.Workspace}, from {info.CreatedBy}. Type the passphrase they gave you.", "Open");
        if (pass is null)
        {
            return;
        }
        // Each package unpacks into its own folder under My Documents, keyed by its shortened id.
        // Reopening the same package uses the same folder.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Begdocs", "Offline reviews", OfflinePackages.Short(info.PackageId));
        string? path = null;
        if (!Try("The package couldn't be opened", () =>
        {
            // The workspace is disposed when the lambda ends, before its path is passed to the
            // host to open.
            using var workspace = OfflinePackages.OpenAsWorkspace(open.FileName, pass, folder);
            path = workspace.FilePath;
        }))
        {
            return;
        }
        _openWorkspace(path!);
    }

    private void SaveBack()
    {
        if (Try("The package couldn't be saved", () =>
        {
            try
            {
                // First tries with an empty passphrase.
                OfflinePackages.SaveBack(_project, "");
            }
            catch (UnauthorizedAccessException)
            {
                // Asks for the passphrase only after access is refused. Dismissing the prompt
                // throws a cancellation, which Try swallows without a message. A refusal on the
                // second attempt is reported.
                var pass = IdDialog.AskSecret(_owner, "Unlock the package", "Type the package's passphrase to save your changes into it.", "Save") ?? throw new OperationCanceledException();
                OfflinePackages.SaveBack(_project, pass);
            }
        }))
        {
            var copy = OfflinePackages.OfflineInfo(_project);
            // Both values come from OfflineInfo, and either is blank in the message if that
            // returns null.
            IdDialog.Show(_owner, IdDialogKind.Information, "Saved to the package", $"Your changes are in {copy?.PackagePath}. Send that file back to {copy?.CreatedBy}.", "OK", null, null, null);
        }
    }

    /// <summary>
    /// Holds flat display strings for the grid, plus the entry itself so selection and lookups can
    /// map back by id.
    /// </summary>
    public sealed record Row(LogEntry Entry, string Control, string Date, string Type, string From, string Privilege, string Status, string Description, string Flags)
    {
        /// <summary>Withdrawn rows read in italics and greyed.</summary>
        public FontStyle Style => Entry.Withdrawn ? FontStyles.Italic : FontStyles.Normal;
        /// <summary>
        /// Read through the Ink binding that Column sets on every cell.
        /// </summary>
        public Brush Ink => Entry.Withdrawn ? Ui.Muted : Brushes.Black;
    }

    private sealed class KindName : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is CheckKind kind ? PrivilegeLogChecks.Name(kind) : "";

        /// <summary>
        /// The findings list only displays names, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// A width of 0 or less gives a star column. The cell style binds FontStyle and Foreground to
    /// the row's Style and Ink properties, so any grid using this method needs items that expose
    /// both.
    /// </summary>
    internal static DataGridTextColumn Column(string header, string path, double width, bool wrap = false)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, wrap ? TextWrapping.Wrap : TextWrapping.NoWrap));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(6, 3, 6, 3)));
        style.Setters.Add(new Setter(TextBlock.FontStyleProperty, new Binding("Style")));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding("Ink")));
        column.ElementStyle = style;
        return column;
    }
}

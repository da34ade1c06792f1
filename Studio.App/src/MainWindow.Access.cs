using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Core.Sets;
using Studio.Core.Transcripts;
using Studio.Core.PrivilegeLogs;
using Studio.Formats;

namespace Studio.App;

public partial class MainWindow
{
    private FrameworkElement ExhibitsPage()
    {
        // The cached rows are dropped so each build of the page reads the exhibits again.
        _exhibitRows = null;
        var all = ExhibitRows();
        var shown = _exhibitView switch
        {
            "Linked to a document" => all.Where(r => r.Link is not null),
            "Not linked yet" => all.Where(r => r.Link is null),
            _ => all,
        };
        return new ListPage(
            new ListPageSpec
            {
                Noun = "exhibits",
                Views = ["All exhibits", "Linked to a document", "Not linked yet"],
                View = _exhibitView,
                ViewChanged = view =>
                {
                    _exhibitView = view;
                    ShowPage(ExhibitsKey, true);
                },
                Columns =
                [
                    new ListColumn
                    {
                        Header = "Exhibit",
                        Value = o => ((ExhibitRow)o).Name,
                        Link = true,
                        Width = 130,
                    },
                    new ListColumn { Header = "Description", Value = o => ((ExhibitRow)o).Description, Width = 240 },
                    new ListColumn { Header = "Document", Value = o => ((ExhibitRow)o).LinkedTo, Width = 160 },
                    new ListColumn { Header = "Marked in", Value = o => ((ExhibitRow)o).Where, Width = 260 },
                    new ListColumn
                    {
                        Header = "Also in",
                        Value = o => string.Join(
                            ", ",
                            ((ExhibitRow)o).In.Where(t => t != ((ExhibitRow)o).MarkedIn).Select(t => t.Title)),
                        Width = 200,
                    },
                    new ListColumn { Header = "Bates", Value = o => ((ExhibitRow)o).Bates, Width = 150 },
                ],
                Items = shown.Cast<object>().ToList(),
                Open = o => OpenExhibit((ExhibitRow)o),
                DefaultAction = new ListAction(
                    "Show in transcript",
                    "Open the transcript where the exhibit was marked, at that line.",
                    picked =>
                    {
                        // Only exhibits with a transcript they were marked in can jump there;
                        // picking nothing does nothing.
                        if (picked.FirstOrDefault() is ExhibitRow { MarkedIn: { } t } row)
                        {
                            OpenTranscript(t.Id, row.At);
                        }
                    },
                    true),
                MoreActions =
                [
                    new ListAction(
                        "Open document",
                        "Show the document the exhibit is linked to.",
                        picked =>
                        {
                            if (picked.FirstOrDefault() is ExhibitRow { Link.DocumentId: { } id })
                            {
                                OpenDocumentRow(id);
                            }
                        },
                        true),
                ],
                EmptyGlyph = "\uE723",
                EmptyText = "No exhibits yet. Exhibits show here once transcripts that mention them are loaded; link them to documents from the transcript.",
            });
    }

    /// <summary>Turns the chosen exhibit (from either of its menus) into a jump: open the linked document, or
    /// failing that take the transcript page to where it was marked.</summary>
    private void OpenExhibit(ExhibitRow row)
    {
        if (row.Link?.DocumentId is { } doc)
        {
            OpenDocumentRow(doc);
        }
        else if (row.MarkedIn is { } t)
        {
            OpenTranscript(t.Id, row.At);
        }
    }

    /// <summary>Turns the dropdown's choice (or its "All entries" line) into the privilege log's filter and
    /// shows the log, with a line to say what's filtered and how to clear it; "All" clears and says so.</summary>
    private void ShowLog(LogPick pick)
    {
        ShowPage(PrivilegeLogKey, false);
        if (ActiveTab?.Content is not PrivilegeLogView view)
        {
            return;
        }
        // "all" clears the filter. Any other value has to parse as an EntryStatus; values that
        // don't parse also clear it.
        view.Only = pick.What switch
        {
            "all" => null,
            "withdrawn" => e => e.Withdrawn,
            _ when Enum.TryParse<EntryStatus>(pick.What, out var status) => e => e.Status == status,
            _ => null,
        };
        view.Reload();
        // The label is lower-cased to fit inside the sentence, for example "Showing withdrawn
        // entries."
        StatusText.Text = pick.What == "all"
            ? ""
            : "Showing " + pick.Label.ToLower() + " entries. Click All entries to show every row.";
    }

    /// <summary>Opens <paramref name="rowId"/> from anywhere: brings the Documents page up, and clears the
    /// filter when it's hiding the document, rather than saying so and going nowhere.</summary>
    private async void OpenDocumentRow(long rowId)
    {
        if (_project is null)
        {
            return;
        }
        ShowPage(Docs, false);
        // The filter, folder and family settings are dropped only when the row isn't in the
        // current list. They're remembered first so they can be restored later.
        if (_rows is not null && _rows.IndexOfRow(rowId) < 0)
        {
            RememberFilter();
            _filter = null;
            _currentFolderId = null;
            _includeFamilies = false;
            await Resort(_sort, "Showing the document…", false);
        }
        // Even with the filter cleared, the column set's own filter can still hide the row, so the
        // check is made again after the resort.
        if (_rows is not null && _rows.IndexOfRow(rowId) < 0)
        {
            StatusText.Text = "That document isn't in the list. The column set's filter may hide it.";
            return;
        }
        GoToRow(rowId);
    }

    private RailLinkData RailLinksData()
    {
        // The links data is built once and cached. An empty result when there's no project is not
        // cached.
        if (_railLinks is not null)
        {
            return _railLinks;
        }
        var data = new RailLinkData();
        var project = _project;
        if (project is null)
        {
            return data;
        }
        try
        {
            foreach (var entry in project.PrivilegeLog.Entries(false))
            {
                foreach (var id in entry.DocumentIds)
                {
                    // When a document appears in more than one log entry, TryAdd keeps the first
                    // entry and ignores the rest.
                    data.Log.TryAdd(id, entry);
                }
            }
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
        }
        try
        {
            foreach (var set in new ItemStore(project).All(SetKinds.ProductionSet.Key))
            {
                // Only production sets that were produced, written back and given a first number
                // can link to a document.
                if (set["produced"] != "Yes" || set["written_back"] != "Yes" || set["first_number"].Length == 0)
                {
                    continue;
                }
                var field = set["beg_field"].Trim();
                if (field.Length == 0)
                {
                    continue;
                }
                // A built-in column name gets "Production " in front of it, so the chip doesn't
                // read as the plain column.
                data.Productions.Add((set, BuiltInColumns.IsBuiltIn(field) ? "Production " + field : field));
            }
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
        }
        return _railLinks = data;
    }

    /// <summary>The wrapping for the coding pane: a strip of link chips above the coding property list, the
    /// two stacked. The strip takes its height only while there's something to show.</summary>
    private FrameworkElement DocumentPropertiesHost(FrameworkElement coding)
    {
        if (_docPropsHost is null)
        {
            _chipStrip = new WrapPanel { Margin = new Thickness(10, 2, 10, 6) };
            AutomationProperties.SetName(_chipStrip, "Links to other objects");
            _docPropsHost = new DockPanel();
            DockPanel.SetDock(_chipStrip, Dock.Top);
            _docPropsHost.Children.Add(_chipStrip);
        }
        // Once in the host the coding pane stays there.
        if (!_docPropsHost.Children.Contains(coding))
        {
            (coding.Parent as Panel)?.Children.Remove(coding);
            _docPropsHost.Children.Add(coding);
        }
        return _docPropsHost;
    }

    /// <summary>Puts the chips for <paramref name="rowId"/> above its properties, each opening what it points
    /// at; clears the strip when the row has none, so a blank appears rather than last document's.</summary>
    private void ShowDocumentLinks(long? rowId, string? docId)
    {
        if (_chipStrip is null)
        {
            return;
        }
        // The strip is cleared before any early return, so a document without links never shows
        // the previous document's chips.
        _chipStrip.Children.Clear();
        if (_project is null || rowId is not { } row || docId is null)
        {
            _chipStrip.Visibility = Visibility.Collapsed;
            return;
        }
        List<RailLink> links = [];
        try
        {
            links.AddRange(RailLinks(row, docId));
        }
        catch (Exception e) when (e is IOException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
        }
        foreach (var link in links)
        {
            _chipStrip.Children.Add(Chip(link));
        }
        _chipStrip.Visibility = links.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Button Chip(RailLink link)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = link.Glyph,
            FontFamily = Ui.Res<FontFamily>("IconFont"),
            FontSize = 11,
            Foreground = Ui.Brush("Brand"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 5, 0),
        });
        content.Children.Add(new TextBlock
        {
            Text = link.Text,
            Foreground = Ui.Brush("Brand"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 230,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Border pill = new()
        {
            Child = content,
            Background = Ui.Brush("BrandSoft"),
            BorderBrush = Ui.Brush("BrandLight"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(8, 2, 9, 3),
            Margin = new Thickness(0, 4, 6, 0),
        };
        var button = Ui.Plain(pill, link.Open, link.Tip);
        AutomationProperties.SetName(button, link.Text);
        return button;
    }

    /// <summary>True while the open workspace is one this window can't write to: it was opened read-only, or
    /// the person has no seat.</summary>
    private bool ReadOnlyMode => (_project?.IsReadOnly ?? false) || (_project is not null && !Seats.CanEdit);

    /// <summary>What a read-only window says about why: a seat running out, or a workspace someone else has open.</summary>
    private string ReadOnlyTip => Seats.CanEdit
        ? "You can't change this workspace while " + OwnerWords(WorkspaceLock.ReadOwner(_project?.FilePath ?? "")) +
          " is editing it. Use Request Control to ask for it."
        : NoSeatTip;

    /// <summary>Takes the workspace's lock before the window reads it, so an open that can't get the lock (or
    /// has no seat) is marked read-only from the start.</summary>
    private static void TakeLockBeforeOpening(string path)
    {
        if (!Project.IsWorkspaceFile(path) || !File.Exists(path))
        {
            return;
        }
        if (!Seats.CanEdit)
        {
            WorkspaceLock.MarkReadOnly(path);
            return;
        }
        // An open that fails to get the lock is marked read-only; one that gets it clears any mark
        // left behind by an earlier read-only open.
        if (WorkspaceLock.TryAcquire(path, out _, false) is null)
        {
            WorkspaceLock.MarkReadOnly(path);
        }
        else
        {
            WorkspaceLock.ClearReadOnly(path);
        }
    }

    /// <summary>Sets the window up for the workspace's access: an untitled workspace goes by the seat alone, an
    /// editable one holds the lock (or reopens read-only without it or without a seat), and a read-only one
    /// shows the access bar and polls the lock.</summary>
    private void ApplyAccess(Project project)
    {
        StopAccessWatch();
        string path = project.FilePath;
        if (project.IsUntitled)
        {
            // An unsaved workspace has no file to share a lock beside, so only the seat decides whether it
            // can be edited.
            ShowAccessBar(!Seats.CanEdit);
            SetEditing(Seats.CanEdit);
            if (!Seats.CanEdit)
            {
                UpdateAccessBar();
            }
            return;
        }
        // Without a seat, an editable saved workspace is reopened through the dispatcher rather
        // than here, so the reopen runs after ApplyAccess has returned.
        if (!project.IsReadOnly && !Seats.CanEdit)
        {
            // Without a seat a saved workspace opens again, read-only.
            Dispatcher.BeginInvoke(() => Reopen(path, readOnly: true));
            return;
        }
        if (!project.IsReadOnly)
        {
            // Front door opens already hold the lock (taken before the first layout); anything else that gets
            // here takes it now.
            if ((WorkspaceLock.HeldFor(path) ?? WorkspaceLock.TryAcquire(path, out _, false)) is not { } lock0)
            {
                Dispatcher.BeginInvoke(() => Reopen(path, readOnly: true));
                return;
            }
            HookLock(lock0);
            ShowAccessBar(false);
            SetEditing(true);
            return;
        }
        // Read-only window: poll the lock.
        WorkspaceLock.MarkReadOnly(path);
        SetEditing(false);
        ShowAccessBar(true);
        UpdateAccessBar();
        // The timer is stopped by StopAccessWatch at the start of ApplyAccess and in
        // ReleaseAccess, so only one poll runs at a time.
        _accessTimer = new DispatcherTimer { Interval = WorkspaceLock.PollEvery };
        _accessTimer.Tick += (_, _) => AccessTick();
        _accessTimer.Start();
    }

    private void ReleaseAccess()
    {
        StopAccessWatch();
        var path = _project?.FilePath;
        // A request still pending is withdrawn before the lock is released, so the other window
        // isn't left waiting on a request that will never be answered.
        if (path is not null && _asking is not null)
        {
            WorkspaceLock.Withdraw(path, _asking);
        }
        _asking = null;
        if (_lock is { } l)
        {
            UnhookLock(l);
            // The lock's events are unhooked before Release, so this window's own release doesn't
            // come back as a lost lock.
            l.Release();
            _lock = null;
        }
        if (path is not null)
        {
            WorkspaceLock.ClearReadOnly(path);
        }
        ShowAccessBar(false);
        SetEditing(true);
    }

    /// <summary>What the status line says (and a dialog repeats) when an edit is refused because the workspace
    /// is read-only, so the person learns it up front instead of from a file that isn't there.</summary>
    internal void ShowReadOnlyNotice()
    {
        if (!Seats.CanEdit)
        {
            StatusText.Text = "Nothing was changed: there's no Begdocs seat for you right now.";
            // And the seat flow goes in now, not when the person goes looking for it.
            AskForSeat();
            return;
        }
        var who = OwnerWords(_project is null ? null : WorkspaceLock.ReadOwner(_project.FilePath));
        StatusText.Text = "Nothing was changed: this workspace is read-only right now.";
        IdDialog.Show(this, IdDialogKind.Information,
            "This workspace is read-only right now.",
            who + " is editing it, so nothing was changed. Use Request Control on the yellow bar to ask for it.",
            primary: "OK");
    }

    private void StopAccessWatch()
    {
        _accessTimer?.Stop();
        _accessTimer = null;
    }

    /// <summary>Subscribes to <paramref name="l"/>'s events once per lock.</summary>
    private void HookLock(WorkspaceLock l)
    {
        // Hooking the same lock twice would add the handlers twice; a different lock has the
        // previous one's handlers removed first.
        if (ReferenceEquals(_lock, l))
        {
            return;
        }
        if (_lock is not null)
        {
            UnhookLock(_lock);
        }
        _lock = l;
        l.ControlRequested += OnControlRequested;
        l.Lost += OnLockLost;
    }

    private void UnhookLock(WorkspaceLock l)
    {
        l.ControlRequested -= OnControlRequested;
        l.Lost -= OnLockLost;
    }

    /// <summary>Closes this window's workspace and opens the saved file again, marked read-only first when
    /// <paramref name="readOnly"/> is set; used after a takeover, a hand-over or a lost lock.</summary>
    private void Reopen(string path, bool readOnly = false)
    {
        CommitGridEdit();
        // Any grid edit in progress is committed before the project is closed, so it isn't lost
        // when the workspace reopens.
        CloseProject(quitting: false);
        if (readOnly)
        {
            WorkspaceLock.MarkReadOnly(path);
        }
        try
        {
            Show(Project.Open(path));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
                                    or Microsoft.Data.Sqlite.SqliteException)
        {
            // When the reopen fails, the half-opened state is closed as if quitting, and the error
            // is shown.
            CloseProject(quitting: true);
            ShowError("That workspace couldn't be opened again.", e);
        }
    }

    private void OnControlRequested(WorkspaceLock l, ControlRequest request)
    {
        // The request arrives off the UI thread; it's answered on it.
        Dispatcher.BeginInvoke(new Func<Task>(async () => await AnswerRequest(l, request)));
    }

    /// <summary>The holder's answer to a request: asks the person, and on yes stops what's still writing, hands
    /// the lock over and reopens the workspace read-only; otherwise answers that they're still working in it.</summary>
    private async Task AnswerRequest(WorkspaceLock l, ControlRequest request)
    {
        if (!ReferenceEquals(_lock, l) || _project is null)
        {
            return;
        }
        var who = OwnerWords(request.From);
        if (IdDialog.Show(this, IdDialogKind.Question, who + " is asking to edit this workspace.",
                "If you hand over, everything you've done is kept and this window stays open read-only.",
                primary: "Hand over", cancel: "Keep editing") is not IdDialogChoice.Primary
            || !await StopRunningWrites() || !ReferenceEquals(_lock, l))
        {
            l.Answer(request, false);
            return;
        }
        CommitGridEdit();
        string path = _project.FilePath;
        UnhookLock(l);
        _lock = null;
        if (!l.Answer(request, true))
        {
            HookLock(l);
            StatusText.Text = who + " stopped asking, so you're still editing.";
            return;
        }
        Reopen(path, readOnly: true);
        StatusText.Text = who + " is editing this workspace now.";
    }

    /// <summary>Before a hand-over, stops this workspace's running productions and closes the tool windows this
    /// window owns, once the person agrees, then waits up to 30 seconds for them to finish. Returns false when
    /// the person keeps editing or something is still finishing.</summary>
    private async Task<bool> StopRunningWrites()
    {
        // Only this workspace's productions count: one running on another workspace carries on.
        string? prefix = _project?.FilePath + "|";
        // The key prefix is the workspace path plus "|", matched case-insensitively, so only
        // productions whose key begins with this path count. When there's no project the prefix is
        // just "|".
        bool producing() => Producing.Keys.Any(k => k.StartsWith(prefix!, StringComparison.OrdinalIgnoreCase));
        List<Window> open() => OwnedWindows.Cast<Window>().ToList();
        if (!producing() && open().Count == 0)
        {
            return true;
        }
        // The names are gathered before anything is stopped, so the warning lists what is about to
        // be closed. Untitled windows are left out, and "a production" is added only when one of
        // this workspace's runs is going.
        string names = string.Join(", ", open().Select(w => w.Title).Where(t => t.Length > 0)
            .Concat(producing() ? ["a production"] : []));
        if (IdDialog.Show(this, IdDialogKind.Warning, "Something is still running.",
            (names.Length > 0 ? names : "A tool") + " is open. It has to stop before you hand over, and anything it hasn't finished will need to be run again.",
            primary: "Stop it and hand over", cancel: "Not now") is not IdDialogChoice.Primary)
        {
            return false;
        }
        foreach (var run in Producing.Where(p => p.Key.StartsWith(prefix!, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value).ToList())
        {
            run.Cancel.Cancel();
        }
        foreach (var w in open())
        {
            w.Close();
        }
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        // A cancelled production or a closed tool window may take a moment to finish, so this
        // polls every 200 ms for up to 30 seconds; returning true before they are gone would hand
        // over while something could still be writing.
        while ((producing() || open().Count > 0) && DateTime.UtcNow < until)
        {
            await Task.Delay(200);
        }
        if (!producing() && open().Count == 0)
        {
            return true;
        }
        IdDialog.Show(this, IdDialogKind.Information, "It couldn't be stopped yet.", "Something is still finishing, so editing wasn't handed over. Try again in a moment.", primary: "OK");
        return false;
    }

    private void OnLockLost(WorkspaceLock l, WorkspaceOwner taker)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // When the lock this window holds is no longer the one that was lost, the loss belongs
            // to a release this window already made, so nothing is reopened and nothing is shown.
            if (!ReferenceEquals(_lock, l) || _project is null)
            {
                // This window already gave the lock up on its own (a hand-over or an exit); its release's own
                // file-loss notice would otherwise say the same thing a second time.
                return;
            }
            string path = _project.FilePath;
            UnhookLock(l);
            _lock = null;
            // The workspace is reopened read-only before the warning appears, so the dialog sits
            // over the new read-only window rather than one that still looks editable.
            Reopen(path, readOnly: true);
            IdDialog.Show(this, IdDialogKind.Warning,
                OwnerWords(taker) + " took over editing.",
                "Your copy of Begdocs didn't answer for a while, so they took over. Everything you did before that is saved. You can keep looking, or use Request Control to ask for it back.",
                primary: "OK");
        }));
    }

    /// <summary>The read-only window's poll while it waits on a request: a hand-over (or the writer gone)
    /// starts editing, a refusal says so and ends the wait, and a request left unanswered too long offers a
    /// takeover.</summary>
    private void AccessTick()
    {
        if (!ReadOnlyMode || _project is null)
        {
            return;
        }
        string path = _project.FilePath;
        WorkspaceOwner? owner = WorkspaceLock.ReadOwner(path);
        if (_asking is { } asking)
        {
            ControlReply? reply = WorkspaceLock.ReadReply(path, asking);
            // A missing owner counts the same as a hand-over: the writer is gone, so there's
            // nothing left to wait for.
            if (reply?.HandedOver == true || owner is null)
            {
                _asking = null;
                // The writer has let go: take the lock once its hand-over has finished.
                StartEditing(force: false);
                return;
            }
            // Any reply that isn't a hand-over is a refusal. The request is withdrawn so the
            // writer isn't asked again for a request that has already been answered.
            if (reply is not null)
            {
                _asking = null;
                WorkspaceLock.Withdraw(path, asking);
                UpdateAccessBar();
                IdDialog.Show(this, IdDialogKind.Information,
                    OwnerWords(owner) + " isn't ready to hand over yet.",
                    "They're still working in it. You can keep looking, and ask again a little later.",
                    primary: "OK");
                return;
            }
            // When no answer comes within AnswerWithin, the request is withdrawn before the
            // takeover is offered, so a late hand-over can't race the takeover.
            if (DateTime.UtcNow - _askedAt >= WorkspaceLock.AnswerWithin)
            {
                _asking = null;
                WorkspaceLock.Withdraw(path, asking);
                UpdateAccessBar();
                OfferTakeOver(owner, noAnswer: true);
                return;
            }
        }
        UpdateAccessBar();
    }

    /// <summary>The bar's button, by what this window (and the other one) is doing: ask for the control, take
    /// it over from a stale holder, or just start editing when it's free.</summary>
    private void AccessButton_Click()
    {
        if (_project is null)
        {
            return;
        }
        if (!Seats.CanEdit)
        {
            // Without a seat there's nothing to request: the button asks for a seat instead.
            TryForSeatFromBar();
            return;
        }
        var path = _project.FilePath;
        // Re-read at the click: a hold that's let go since the last poll means the workspace's free right now,
        // so acquiring it edits directly instead of asking.
        var owner = WorkspaceLock.ReadOwner(path);
        // A free workspace, or one held by this same session, is opened for editing directly
        // instead of sending a request to itself.
        if (owner is null || owner.IsThisSession)
        {
            StartEditing(force: false);
            return;
        }
        // A stale holder can't answer, so asking would only wait out AnswerWithin; a takeover is
        // offered instead.
        if (WorkspaceLock.IsStale(path, owner))
        {
            OfferTakeOver(owner, noAnswer: false);
            return;
        }
        try
        {
            // Ask writes a request beside the workspace and can fail on IO or access. The time is
            // kept so AccessTick can measure how long the request has gone unanswered.
            _asking = WorkspaceLock.Ask(path);
            _askedAt = DateTime.UtcNow;
            UpdateAccessBar();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowError("The request couldn't be sent.", e);
        }
    }

    private void OfferTakeOver(WorkspaceOwner owner, bool noAnswer)
    {
        var who = OwnerWords(owner);
        if (IdDialog.Show(this, IdDialogKind.Warning,
                noAnswer ? who + " hasn't answered." : who + "'s copy of Begdocs has stopped answering.",
                (noAnswer ? "They may be away from their desk. " : "It may have closed unexpectedly, or the computer may be asleep. ") +
                "If you take over and " + who + " is still working in it, changes they make after this won't be saved. Only take over if you're sure they've stopped.",
                primary: "Take over", cancel: "Keep looking") == IdDialogChoice.Primary)
        {
            StartEditing(force: true);
        }
    }

    /// <summary>Tries for the lock (taking it over when <paramref name="force"/> is set) and reopens the
    /// workspace editable; a losing race puts the wait back up instead.</summary>
    private void StartEditing(bool force)
    {
        if (_project is null)
        {
            return;
        }
        string path = _project.FilePath;
        // After a hand-over the lock is waited for, up to ten seconds.
        if ((force ? WorkspaceLock.TryAcquire(path, out _, true)
            : WorkspaceLock.AcquireAfterHandOver(path, TimeSpan.FromSeconds(10))) is null)
        {
            UpdateAccessBar();
            IdDialog.Show(this, IdDialogKind.Information,
                "Someone else got there first.",
                OwnerWords(WorkspaceLock.ReadOwner(path)) + " is editing it now. You can keep looking, or ask for control.",
                primary: "OK");
            return;
        }
        // The read-only mark is cleared before reopening, because Reopen opens whatever the file
        // is marked as.
        WorkspaceLock.ClearReadOnly(path);
        Reopen(path);
        // Reopen can fail and close the project, or open it read-only, so the message is shown
        // only when an editable workspace actually came up.
        if (_project is { IsReadOnly: false })
        {
            StatusText.Text = "You're editing this workspace now.";
        }
    }
}

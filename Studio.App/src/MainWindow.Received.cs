using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Qc.Received;

namespace Studio.App;

//  RECEIVED PRODUCTIONS. Logging what the other side sent, bringing the load
//  file in, checking the volume and keeping the letter written about what's
//  missing.
//
//     main window
//     contents       received productions page, explorer
//     editing        details window, switching read-only off

public partial class MainWindow
{
    #region ----- access bar -----

    //  THE ACCESS BAR. A stripe between the ribbon and the page that says
    //  whether this one is editing, and (when it isn't) who's holding the
    //  seat. The button is Request Control while somebody else is editing
    //  the file, Take over once their copy has gone quiet wihout
    //  closing, Enter a key or Try again when there's no seat, and Start
    //  editing when it's just sitting open.
    private void ShowAccessBar(bool show)
    {
        // The bar is built only on the first call that shows it. Later calls only change whether
        // it is visible, and hiding before it exists does nothing.
        if (show && _accessBar == null)
        {
            _accessText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping      = TextWrapping.Wrap,
                Foreground        = Ui.Res<Brush>("AmberText"),
                FontSize          = 13,
            };

            _accessButton = new Button
            {
                Padding             = new Thickness(14, 4, 14, 4),
                Margin              = new Thickness(12, 0, 0, 0),
                VerticalAlignment   = VerticalAlignment.Center,
                Background          = Ui.Res<Brush>("Brand"),
                Foreground          = Brushes.White,
                BorderThickness     = new Thickness(0),
                FontWeight          = FontWeights.SemiBold,
                Cursor              = Cursors.Hand,
            };
            _accessButton.Click += (_, _) => AccessButton_Click();

            //  The lock, and the words, then the button down the right.
            var lockGlyph = new TextBlock
            {
                Text              = "\uE72E",
                FontFamily        = new FontFamily("Segoe MDL2 Assets"),
                FontSize          = 16,
                Margin            = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = Ui.Res<Brush>("AmberText"),
            };

            // The text is added last, so LastChildFill gives it the room between the glyph on the
            // left and the button on the right. Changing the order of the Add calls changes what
            // fills.
            var grid = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(lockGlyph, Dock.Left);
            DockPanel.SetDock(_accessButton, Dock.Right);
            grid.Children.Add(lockGlyph);
            grid.Children.Add(_accessButton);
            grid.Children.Add(_accessText);

            _accessBar = new Border
            {
                Background      = Ui.Res<Brush>("AmberSoft"),
                BorderBrush     = Ui.Res<Brush>("Amber"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding         = new Thickness(14, 7, 10, 7),
                Child           = grid,
            };
            AutomationProperties.SetName(_accessBar, "Read-only notice");

            //  Puts the bar under the ribbon, above the page.
            DockPanel.SetDock(_accessBar, Dock.Top);
            // The bar goes in just after the ribbon in the shell's children, so it sits under the
            // ribbon and above the page.
            ProjectShell.Children.Insert(ProjectShell.Children.IndexOf(Ribbon) + 1, _accessBar);
        }

        if (_accessBar != null)
            _accessBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    //  WHAT THE BAR SAYS, AND WHAT ITS BUTTON DOES.
    private void UpdateAccessBar()
    {
        if (_accessText == null || _accessButton == null || _project == null)
            return;

        string  path  = _project.FilePath;
        var     owner = WorkspaceLock.ReadOwner(path);
        string  name  = _workspace?.Info.Name ?? _project.Name;

        // Without a seat, nothing can be edited whoever holds the lock, so the seat is checked
        // before the lock.
        if (!Seats.CanEdit)
        {
            _accessText.Text = Seats.Current.BarText()
                ?? "There's no Valvarex seat for you right now. You can look but not change anything.";

            if (NeedsKey(Seats.Current))
                SetAccessButton("Enter a key", "Open File > License to enter a license key.");
            else
                SetAccessButton("Try again", "Ask valvarex.example for a seat again.");
            return;
        }

        // With no lock, or a lock held by this session, no one else is in the way, and only Start
        // editing is offered.
        if (owner == null || owner.IsThisSession)
        {
            _accessText.Text = $"Nobody is editing {name} now. You can look but not change anything until you start editing.";
            SetAccessButton("Start editing", "Open it for editing.");
            return;
        }

        // A stale lock is checked before a pending request, so Take over is offered even while a
        // hand-over is still being asked for.
        if (WorkspaceLock.IsStale(path, owner))
        {
            _accessText.Text = $"Open by {OwnerWords(owner)} on {owner.Machine}, but their copy of Valvarex hasn't answered since {Clock(owner.HeartbeatUtc)}. " +
                               "You can look but not change anything.";
            SetAccessButton("Take over", "Take over editing, after a warning.");
            return;
        }

        if (_asking != null)
        {
            _accessText.Text = $"Asking {OwnerWords(owner)} to hand over {name}. You'll switch to editing as soon as they do.";
            SetAccessButton("Waiting…", "Waiting for an answer.", enabled: false);
            return;
        }

        _accessText.Text = $"Open by {OwnerWords(owner)} on {owner.Machine} since {Clock(owner.OpenedUtc)}. " +
                           "You can look but not change anything.";
        SetAccessButton("Request Control", "Ask " + OwnerWords(owner) + " to hand over editing.");
    }

    /// <summary>
    /// The automation name follows the button text, so a screen reader announces the current
    /// action, not a stale one.
    /// </summary>
    private void SetAccessButton(string text, string tip, bool enabled = true)
    {
        _accessButton.Content   = text;
        _accessButton.ToolTip   = tip;
        _accessButton.IsEnabled = enabled;

        //  Read-only text reads as flat grey to a screen reader, so the
        //  button says what it does.
        AutomationProperties.SetName(_accessButton, text);
    }

    private static string OwnerWords(WorkspaceOwner owner)
    {
        if (owner == null)
            return "someone else";

        // A display name is preferred to the user account. When both are empty the owner is
        // "someone else".
        if (owner.Name.Length > 0)
            return owner.Name;

        return owner.User.Length > 0 ? owner.User : "someone else";
    }

    private static string Clock(DateTime utc)
    {
        DateTime local = utc.ToLocalTime();
        // A time from today shows only the clock, as "3:05 PM". An earlier day also shows the
        // date, as "Mar 4, 3:05 PM".
        return local.Date == DateTime.Today ? local.ToString("t") : $"{local:MMM d}, {local:t}";
    }

    #endregion

    #region ----- switching read-only off -----

    //  Read-only means OFF, not HIDDEN, to a screen reader as much as to a
    //  sighted reader, so every control that's switched off says WHY.

    private void SetEditing(bool on)
    {
        if (on)
        {
            // Each control gets back the enabled state and tooltip it had before the first
            // read-only pass. The store is then emptied so the next read-only pass records afresh.
            foreach (var (tool, was) in _switchedOff)
            {
                tool.IsEnabled = was.Item1;
                tool.ToolTip   = was.Item2;
            }
            _switchedOff.Clear();
            // Restoring can switch undo and redo back on even when there is nothing to undo, so
            // their state is worked out again from the history.
            UpdateUndo();    //  undo and redo are editing too
        }
        else
        {
            string why = ReadOnlyTip;
            var editing = RibbonButtons()
                .Where(b => HandlerNames(b).Any(EditingCommands.Contains));
            foreach (var button in editing)
            {
                // Only the first read-only pass records a control's state. A second pass would
                // otherwise store the already-disabled state and tooltip, and going back to
                // editing would leave the control off.
                if (!_switchedOff.ContainsKey(button))
                    _switchedOff[button] = (button.IsEnabled, button.ToolTip);
                button.IsEnabled = false;

                //  A ScreenTip keeps its title and takes the read-only note
                //  as its text; any other tip becomes the note.
                button.ToolTip = button.ToolTip is Fluent.ScreenTip existing
                    ? new Fluent.ScreenTip { Title = existing.Title, Text = why }
                    : why;
                // WPF shows no tooltip on a disabled control unless this is set, so without it the
                // read-only note would never appear.
                ToolTipService.SetShowOnDisabled(button, true);
            }

            // A surface that hasn't been built yet is skipped rather than recorded.
            foreach (FrameworkElement surface in new FrameworkElement[] { RecordPanel, _coding })
            {
                if (surface == null)
                    continue;
                if (!_switchedOff.ContainsKey(surface))
                    _switchedOff[surface] = (surface.IsEnabled, surface.ToolTip);
                surface.IsEnabled  = false;
                surface.ToolTip    = why;
                ToolTipService.SetShowOnDisabled(surface, true);
            }
        }

        // The grid and drag-and-drop follow the editing state on both paths, including a repeated
        // call.
        DocGrid.IsReadOnly = !on;
        AllowDrop          = on;
        RibbonActionsHub.Changed();
    }

    //  TOOLS THAT STOP BEING TOOLS without editing. While read-only every
    //  action is offered switched off, with the read-only note as why.
    private IReadOnlyList<RibbonAction> ForAccess(IReadOnlyList<RibbonAction> actions)
    {
        if (!ReadOnlyMode)
            return actions;

        // Inert makes changed copies (menus included, actions that only look kept), so the
        // caller's list and its actions keep their own Run and Tip.
        return actions.Select(a => Inert(a, ReadOnlyTip)).ToList();
    }

    private bool BlockedWhileReadOnly(string handler)
    {
        // A null handler counts as editing and is blocked. Only a named handler outside
        // EditingCommands gets through while read-only.
        if (!ReadOnlyMode || (handler != null && !EditingCommands.Contains(handler)))
            return false;

        ShowReadOnlyNotice();
        return true;
    }

    #region ----- recovering a click's identity from its handlers -------

    //  Whether a tool's click handler is an editing command while read-only.
    private bool OffWhileReadOnly(RoutedEventHandler tool)
        => ReadOnlyMode && EditingCommands.Contains(tool.Method.Name);

    private string ToolTipWhileReadOnly(RoutedEventHandler tool, string tip)
        => OffWhileReadOnly(tool) ? ReadOnlyTip : tip;

    //  EVERY BUTTON ON THE RIBBON, reachable or not. A contextual tab is
    //  collapsed until its object is picked but its buttons, and so their
    //  handlers, are already built; the quick access items are walked too.
    private IEnumerable<ButtonBase> RibbonButtons()
    {
        // The same element can be reached as a tab, as an item and as a logical child. Tracking
        // what was seen keeps any button from being yielded twice and stops the walk from cycling.
        var seen  = new HashSet<object>();
        var stack = new Stack<object>();
        stack.Push(Ribbon);
        foreach (var tab in Ribbon.Tabs)
            stack.Push(tab);
        foreach (var qa in Ribbon.QuickAccessItems)
            stack.Push(qa);

        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!seen.Add(node))
                continue;

            if (node is ButtonBase button)
                yield return button;

            if (node is Fluent.RibbonTabItem tab)
            {
                foreach (var group in tab.Groups)
                    stack.Push(group);
            }

            if (node is ItemsControl items)
            {
                foreach (var item in items.Items)
                    if (item is DependencyObject)
                        stack.Push(item);
            }

            if (node is DependencyObject dependency)
                foreach (var child in LogicalTreeHelper.GetChildren(dependency).OfType<DependencyObject>())
                    stack.Push(child);
        }
    }

    //  The names of the methods handling a button's Click. Handlers added
    //  through AddHandler live in the element's internal handlers store, so
    //  that store is read by reflection.
    private static IEnumerable<string> HandlerNames(ButtonBase b)
    {
        // Buttons are matched by the method names of their Click handlers. With no handler store,
        // or no readable handler list, a button yields no names and is never switched off.
        var store = HandlersStore?.GetValue(b);
        if (store == null)
            yield break;

        var all = store.GetType()
            .GetMethod("GetRoutedEventHandlers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(store, new object[] { ButtonBase.ClickEvent }) as RoutedEventHandlerInfo[];
        if (all == null)
            yield break;

        foreach (var h in all)
            yield return h.Handler.Method.Name;
    }

    #endregion

    #endregion

    #region ----- received productions -----

    /// <summary>
    /// Each read makes a new store over the current project, and it is null while no project is
    /// open.
    /// </summary>
    private Studio.Qc.Received.ReceivedProductionStore ReceivedStore
        => _project == null ? null : new Studio.Qc.Received.ReceivedProductionStore(_project);

    private static Studio.Qc.Received.ReceivedProduction Rp(object o) => (Studio.Qc.Received.ReceivedProduction)o;

    private static string I(long n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    private static string ReceivedProblemsText(Studio.Qc.Received.ReceivedProduction p)
    {
        if (!p.CheckedAt.HasValue)
            return "";
        if (p.Problems.Count == 0)
            return "None found";
        // Unchecked shows blank, and checked with nothing shows "None found". One problem shows
        // its title, and three show as "3 kinds: A, B, C".
        return p.Problems.Count == 1 ? p.Problems[0].Issue : $"{p.Problems.Count} kinds: {string.Join(", ", p.Problems.Select(x => x.Issue))}";
    }

    //  THE RECEIVED PRODUCTIONS PAGE. Every production the other side sent,
    //  kept with what came with it, with loading, checking and a deficiency
    //  letter for each.
    private FrameworkElement ReceivedProductionsPage()
    {
        var all = ReceivedStore?.All() ?? Array.Empty<Studio.Qc.Received.ReceivedProduction>();
        var pick = _receivedPick;
        // The party filter trims and ignores case, the same way the explorer groups parties, so a
        // picked group shows the same productions it counted. The status filter compares exactly.
        var productions = pick == null ? all
            : pick.Kind == "party"  ? all.Where(r => string.Equals(r.ProducedBy.Trim(), pick.Value, StringComparison.OrdinalIgnoreCase))
            : pick.Kind == "status" ? all.Where(r => r.Status == pick.Value)
            : all;

        return new ListPage(new ListPageSpec
        {
            Noun      = "received productions",
            NewLabel  = "Log received",
            New       = () => EditReceived(null),
            NewMenu   = new[]
            {
                ("Log an earlier load",
                 "Log a load file you brought in earlier as a received production. " +
                 "Its documents are marked with it and it's checked.",
                 new Action(LogEarlierLoad)),
            },
            InfoBar   = pick == null ? null
                      : "Showing the productions " + (pick.Kind == "party"
                            ? "from " + pick.Value : "marked " + pick.Value) + ". Click All received on the left to show every one.",
            Columns   = new[]
            {
                new ListColumn { Header = "Volume",        Value = o => Rp(o).Volume,  Link = true, Width = 130 },
                new ListColumn { Header = "Produced by",   Value = o => Rp(o).ProducedBy, PickFilter = true, Width = 170 },
                new ListColumn { Header = "Received",      Value = o => Rp(o).ReceivedOn, Width = 100 },
                new ListColumn { Header = "Bates range",   Value = o => Rp(o).BatesText, Width = 210 },
                new ListColumn { Header = Docs,            Value = o => I(Rp(o).Documents), Width = 85 },
                new ListColumn { Header = "Pages",         Value = o => I(Rp(o).Pages), Width = 75 },
                new ListColumn { Header = "Status",        Value = o => Rp(o).Status, PickFilter = true, Width = 115 },
                new ListColumn { Header = "Problems found", Value = o => ReceivedProblemsText(Rp(o)), Width = 240 },
                new ListColumn { Header = "Notes",         Value = o => Rp(o).Notes, Width = 220 },
            },
            Items         = productions.Cast<object>().ToList(),
            Open          = o => OpenReceived(Rp(o)),
            Edit          = o => EditReceived(Rp(o)),
            DefaultAction = new ListAction("Load",
                "Bring the volume's load files in. Its documents go into Documents, marked with this production.",
                picked => { if (picked.FirstOrDefault() is Studio.Qc.Received.ReceivedProduction r) LoadReceived(r.Id); }, true),
            MoreActions   = new[]
            {
                new ListAction("Check",
                    "Look for Bates gaps and overlaps, missing images, natives and text, load-file errors, split families, missing agreed fields and files that can't be opened.",
                    picked => { if (picked.FirstOrDefault() is Studio.Qc.Received.ReceivedProduction r) CheckReceived(r.Id); }, true),
                new ListAction("Problems found", "See what the last check found.",
                    picked => { if (picked.FirstOrDefault() is Studio.Qc.Received.ReceivedProduction r) ShowReceivedProblems(r.Id); }, true),
                new ListAction("Deficiency letter", "Draft a letter listing the problems found, to edit and save as Word or PDF.",
                    picked => { if (picked.FirstOrDefault() is Studio.Qc.Received.ReceivedProduction r) ReceivedLetter(r.Id); }, true),
                new ListAction("Show documents", "Show this production's documents in Documents.",
                    picked => { if (picked.FirstOrDefault() is Studio.Qc.Received.ReceivedProduction r) ShowReceivedDocuments(r); }, true),
                new ListAction("Edit details", "Change who produced it, the date, the volume, the agreed fields, the status or the notes.",
                    picked => { if (picked.FirstOrDefault() is Studio.Qc.Received.ReceivedProduction r) EditReceived(r); }, true),
                new ListAction("Remove from the list", "Take it off this list. Its documents stay in Documents.",
                    picked =>
                    {
                        if (picked.FirstOrDefault() is not Studio.Qc.Received.ReceivedProduction r || ReceivedStore is not { } s)
                            return;
                        // Anything but the primary choice, including closing the dialog, keeps the
                        // production.
                        if (IdDialog.Show(this, IdDialogKind.Warning, "Remove " + r.Tag + " from the list?",
                                "Its details, check results and letter are taken off this list. Its documents stay in Documents.", "Remove", null, "Keep it", null) != IdDialogChoice.Primary)
                            return;
                        s.Delete(r.Id);
                        ReceivedChanged();
                    }, true),
            },
            EmptyGlyph    = "\uE896",
            EmptyText     = "No received productions yet. Use Log received to note a production the other side sent, then Load to bring it in. Already brought it in? Use Log an earlier load.",
        });
    }

    //  WHAT OPENING A RECEIVED PRODUCTION DOES. Its problems once it's been
    //  checked, its documents once it's been loaded, otherwise its details.
    private void OpenReceived(Studio.Qc.Received.ReceivedProduction r)
    {
        // A check result takes precedence over a load, and a load over the details. A checked
        // production always opens on its problems.
        if (r.CheckedAt.HasValue)
            ShowReceivedProblems(r.Id);
        else if (r.Load != null)
            ShowReceivedDocuments(r);
        else
            EditReceived(r);
    }

    //  After anything that changes the list, the page and its counts.
    private void ReceivedChanged()
    {
        // The explorer is rebuilt only while it shows received productions, and the page is
        // redrawn only while it is the active tab. The rail counts are always refreshed.
        if (_rail == RailObject.Received)
            BuildExplorer();
        if (ActiveTab?.Tag is TabInfo { PageKey: var k } && k == ReceivedKey)
            ShowPage(ReceivedKey, true);
        QueueRailCounts();
    }

    //  THE RECEIVED PRODUCTIONS EXPLORER GROUP. Every production, and every
    //  party and every status there is one of, each with how many it is.
    private void BuildReceivedExplorer()
    {
        var all = ReceivedStore?.All() ?? Array.Empty<Studio.Qc.Received.ReceivedProduction>();

        void Group(string title, string kind, Func<Studio.Qc.Received.ReceivedProduction, string> key, string tip)
        {
            // Keys are trimmed and compared ignoring case, so " Acme" and "acme" make one group. A
            // production with a blank key joins no group.
            var groups = all.GroupBy(r => key(r).Trim(), StringComparer.OrdinalIgnoreCase)
                            .Where(g => g.Key.Length > 0).ToList();
            // A group with nothing in it is left out of the tree.
            if (groups.Count == 0)
                return;
            var node = Node("", title, null, null, tip);
            node.IsExpanded = true;
            foreach (var g in groups)
                node.Items.Add(Node("", g.Key, g.Count(), new ReceivedPick(kind, g.Key), "Show only these productions."));
            ExplorerTree.Items.Add(node);
        }

        // "All received" is always shown, even with no productions, so there is somewhere to go
        // back to the full list.
        var everything = Node("\uE896", "All received", all.Count, new ReceivedPick("all", ""), "Every production the other side sent.");
        everything.IsExpanded = true;
        if (all.Count == 0)
            everything.Items.Add(Empty("None yet", "Use Log received on the Received productions page."));
        ExplorerTree.Items.Add(everything);

        Group("By party",  "party",   r => r.ProducedBy, "Productions by who sent them.");
        Group("By status", "status",  r => r.Status,     "Productions by where they've got to.");
    }

    //  A group in the received productions explorer, and what it shows.
    private sealed record ReceivedPick(string Kind, string Value);

    private void ShowReceivedPick(ReceivedPick pick)
    {
        // Picking "all" clears the filter, so the page shows every production and no info bar.
        _receivedPick = pick.Kind == "all" ? null : pick;
        ShowPage(ReceivedKey, true);
    }

    //  LOG A RECEIVED PRODUCTION. Who produced it, when, what range it
    //  claims, what came with it, and where its files are. Saving keeps it
    //  and offers to load it straight away.
    private void EditReceived(Studio.Qc.Received.ReceivedProduction existing)
    {
        if (ReceivedStore is not { } store)
            return;

        // The dialog edits a copy, so cancelling leaves the listed production as it was.
        var editing = existing?.Copy();
        var dialog  = new ReceivedDetailsWindow(editing, store) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } saved)
            return;

        //  A new one is told apart up front, once it's been saved it's both
        //  new AND unloaded, so the offer couldn't be asked for after.
        bool isNew = existing == null;

        // The record the store returns is the one used from here on, for its Id and Tag.
        saved = store.Save(saved);

        //  A RENUMBERED ONE'S DOCUMENTS come along. An edit that gave a
        //  received production a new tag left every document still carrying
        //  the old one, and the Received production column with it, so the
        //  table and the production stopped meeting, one of them having
        //  moved. A renumber is a correction to one production, so the
        //  mark on its documents is corrected too. Through the edit
        //  history, since it's a change to many documents.
        if (existing is { Tag: var oldTag } && oldTag != saved.Tag && existing.Load != null
            && _project is { } project && project.Fields.Find("Received production") != null)
        {
            try
            {
                // The rows are found by the old tag, and the change goes through the edit history
                // so it can be undone as one step.
                project.Edits.Apply(new BatchUpdate
                {
                    FieldName   = "Received production",
                    Action      = BatchAction.FindReplace,
                    Value       = existing.Tag,
                    RenameTo    = saved.Tag,
                }, RowsOf(project, existing.Tag), true, 200,
                   "Renamed " + existing.Tag + " to " + saved.Tag);
            }
            catch (ArgumentException ex)
            {
                // A rename the batch rejects leaves the production saved under its new tag, and
                // the documents keep the old one.
                ShowError("The documents' production mark couldn't be renamed.", ex);
            }
        }

        ReceivedChanged();
        StatusText.Text = isNew
            ? "Logged " + saved.Tag + ". Use Load to bring its documents in."
            : "Saved " + saved.Tag + ".";

        //  Nothing else to offer until its files exist on this machine.
        if (isNew && saved.Folder.Length > 0 && Directory.Exists(saved.Folder)
            && IdDialog.Show(this, IdDialogKind.Information, "Load " + saved.Tag + " now?",
                    "Its documents go into Documents, marked with this production, and then it's checked.",
                    "Load now", null, "Later", null) == IdDialogChoice.Primary)
            LoadReceived(saved.Id);
    }

    //  The rows already marked with a received production's tag.
    private static List<long> RowsOf(Studio.Core.Storage.Project project, string tag)
        => project.Grid.RowIds(Studio.Core.Storage.GridSort.LoadOrder,
            new Studio.Core.Storage.FilterCondition(Studio.Core.Storage.GridColumn.Field("Received production"),
                Studio.Core.Storage.FilterOp.Equals, tag, null), false).ToList();

    #endregion
}

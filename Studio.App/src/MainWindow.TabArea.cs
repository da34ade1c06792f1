/*
 * Moves a workspace to another storage location, arranges the document tabs into a main strip and
 * an optional right-hand split, and runs the Transcripts page. A move checks free space, asks for
 * confirmation and closes the project. It then copies the files on a background task and reopens
 * the workspace from wherever it ends up. SetUpTabArea wraps DocTabs once in a three-column grid
 * with a hidden splitter and a second strip. Drag, drop and menu moves all go through MoveTab,
 * which keeps the selection and _page in step and shows or hides the right side. Loading, removing
 * or editing transcripts ends in TranscriptsChanged, which rebuilds the list page, the explorer
 * and the rail counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.Core.Workspaces;

namespace Studio.App;

public partial class MainWindow : Fluent.RibbonWindow
{
    private async Task MoveWorkspaceAsync()
    {
        // Read-only mode stops here, before any dialog, with its own notice.
        if (ReadOnlyMode) { ShowReadOnlyNotice(); return; }
        // The pattern captures the current workspace into ws, so every later step uses that one
        // instance.
        if (!NeedWorkspace("Moving the workspace") || _workspace is not { } ws)
        {
            return;
        }

        NewWorkspaceWindow form = new(NewWorkspaceWindow.Mode.Move, ws.Info, currentPath: ws.ProjectPath) { Owner = this };
        // Cancelling, or a dialog that returns no target path or no location, ends the move with
        // nothing changed.
        if (form.ShowDialog() != true || form.ProjectPath is not { } target || form.Location is not { } location)
        {
            return;
        }

        string from = ws.ProjectPath;
        string name = ws.Info.Name;
        MoveSize size = WorkspaceMover.Measure(from);
        // free is null when the location's free space can't be read; then the room check is
        // skipped. Example: 5 GB needed against 3 GB free stops here, while unknown free space
        // lets the move go on.
        long? free = StorageLocations.FreeSpace(location.Path);
        if (free is { } room && room < size.Bytes)
        {
            IdDialog.Show(this, IdDialogKind.Problem, "There isn't room there", $"Moving {name} needs {StorageLocationsEditor.Size(size.Bytes)}, and {location.Name} has {StorageLocationsEditor.Size(room)} free. Make room there or pick another location.", "OK");
            return;
        }

        // The question mentions free space only when it is known, and any answer but the primary
        // Move button cancels.
        if (IdDialog.Show(this, IdDialogKind.Question, $"Move {name} to {location.Name}?",
                          $"{size.Files:N0} files ({StorageLocationsEditor.Size(size.Bytes)}) are copied to {Path.GetDirectoryName(target)}{(free is { } room2 ? $", where {StorageLocationsEditor.Size(room2)} is free" : "")}. Every copy is checked before the old one is removed. The workspace closes while it moves and opens again afterward.",
                          "Move", null, "Cancel") != IdDialogChoice.Primary)
        {
            return;
        }

        // The order matters: the pending grid edit is committed before the project closes, so it
        // isn't lost. Clearing the SQLite pools afterward leaves no pooled connection holding the
        // workspace's database files while they are copied and removed.
        CommitGridEdit();
        CloseProject(false);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try
        {
            // The mover runs on a thread-pool task, and its MakeProgress reports are passed on as
            // Done counts against size.Files. ConfigureAwait(true) resumes on the UI thread, which
            // the registry, OpenProject and dialog calls below need.
            MoveResult moved = await RunWithProgress("Moving " + name, size.Files,
                                                     progress => Task.Run(() => WorkspaceMover.Move(from, target, new Progress<MakeProgress>(p => progress(p.Done))))).ConfigureAwait(true);
            // The registry and OpenProject use moved.NewPath, the path the mover reports, rather
            // than the dialog's target.
            WorkspaceRegistry.Remove(from);
            WorkspaceRegistry.Add(moved.NewPath);
            OpenProject(moved.NewPath);
            StatusText.Text = $"Moved {name} to {location.Name}.";
            // Files still in use in the old folder don't undo the move. They are only reported,
            // and the details list is capped at the first 200 paths.
            if (moved.LeftBehind.Count > 0)
            {
                IdDialog.Show(this, IdDialogKind.Information, "Some old files couldn't be removed", $"{name} moved and opens from {location.Name} now. {moved.LeftBehind.Count:N0} files in the old folder were in use and are still there; you can delete them once they're closed.", "OK", null, null, string.Join(Environment.NewLine, moved.LeftBehind.Take(200)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A failed move reopens the workspace from its old path, so the window isn't left
            // without a project.
            OpenProject(from);
            IdDialog.Show(this, IdDialogKind.Problem, "The workspace wasn't moved", "Nothing changed: it's still where it was. A file may be open in another program, or the location may have stopped answering. Close any open files and try again.", "OK", null, null, ex.Message);
        }
    }

    private void SetUpTabArea()
    {
        // Runs once: a second call, or a DocTabs not placed directly in a Grid, leaves the layout
        // alone.
        if (DocTabs.Parent is not Grid parent || _sideTabs is not null)
        {
            return;
        }

        // The new holder takes DocTabs' old column in the parent, so the surrounding layout stays
        // as it was.
        int col = Grid.GetColumn(DocTabs);

        parent.Children.Remove(DocTabs);
        Grid holder = new();
        // Holder columns: main tabs (star, at least 240), then splitter, then side tabs. The last
        // two start at zero width until UpdateSideVisibility widens them.
        holder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 240 });
        _sideSplitColumn = new ColumnDefinition { Width = new GridLength(0) };
        _sideColumn = new ColumnDefinition { Width = new GridLength(0) };
        holder.ColumnDefinitions.Add(_sideSplitColumn);
        holder.ColumnDefinitions.Add(_sideColumn);
        Grid.SetColumn(holder, col);
        parent.Children.Add(holder);

        Grid.SetColumn(DocTabs, 0);
        holder.Children.Add(DocTabs);

        // The split hint is a translucent overlay over the right part of DocTabs. It isn't
        // hit-testable, so drag events still reach DocTabs beneath it, and ShowSplitHint sets its
        // size, offset and visibility.
        holder.Children.Add(_splitHint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0x0F, 0x52, 0x57)),
            BorderBrush = Ui.Brush("Brand"), BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Right, Width = 0,
            Margin = new Thickness(0, 34, 0, 0),
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = "Show on the right", Foreground = Ui.Brush("Brand"), FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        // PreviousAndNext makes the splitter in column 1 resize the main and side columns on
        // either side of it.
        holder.Children.Add(_sideSplitter = new GridSplitter
        {
            Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Ui.Brush("Line"), Visibility = Visibility.Collapsed,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        });
        Grid.SetColumn(_sideSplitter, 1);

        // The side strip uses the same styles as the main strip, so a moved tab looks unchanged,
        // and AllowDrop lets it take dragged tabs.
        _sideTabs = new TabControl { Style = Ui.Res<Style>("DocTabControl"), ItemContainerStyle = Ui.Res<Style>("DocTab"), Visibility = Visibility.Collapsed, AllowDrop = true };
        AutomationProperties.SetName(_sideTabs, "Tabs on the right");
        Grid.SetColumn(_sideTabs, 2);
        holder.Children.Add(_sideTabs);

        DocTabs.AllowDrop = true;
        // Both strips share one set of drag handlers. DragLeave hides the hint, and DragOver shows
        // it again while the pointer is in the split zone.
        foreach (TabControl strip in new[] { DocTabs, _sideTabs })
        {
            strip.DragOver += Tabs_DragOver;
            strip.DragLeave += (_, _) => ShowSplitHint(false);
            strip.Drop += Tabs_Drop;
        }

        // Clicking on a tab that's already selected keeps that tab's page.
        _sideTabs.PreviewMouseDown += (_, _) =>
        {
            // _page follows the selected tab's TabInfo page key; a tab without that tag leaves
            // _page as it was.
            if (_sideTabs.SelectedItem is TabItem t && t.Tag is TabInfo { } info)
            {
                _page = info.PageKey;
            }
        };
        _sideTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from selectors inside tab contents, and the
            // OriginalSource check keeps only the side strip's own changes.
            if (e.OriginalSource == _sideTabs && _sideTabs.SelectedItem is TabItem t && t.Tag is TabInfo { } info)
            {
                _page = info.PageKey;
            }
        };
        DocTabs.PreviewMouseDown += (_, _) =>
        {
            if (ActiveTab?.Tag is TabInfo { } info)
            {
                _page = info.PageKey;
            }
        };

        foreach (TabControl strip in new[] { DocTabs, _sideTabs })
        {
            strip.PreviewMouseMove += (_, e) =>
            {
                // A drag starts only after a header press has set _dragTab, with the button still
                // down and the tab movable. The pointer must also have gone twice the system
                // minimum drag distance on either axis, for example 8 pixels when the minimum is
                // 4.
                if (_dragTab is { } tab && e.LeftButton == MouseButtonState.Pressed && CanMove(tab) &&
                    (Math.Abs((e.GetPosition(this) - _dragStart).X) >= SystemParameters.MinimumHorizontalDragDistance * 2 ||
                     Math.Abs((e.GetPosition(this) - _dragStart).Y) >= SystemParameters.MinimumVerticalDragDistance * 2))
                {
                    // _dragTab is cleared before the modal DoDragDrop, so later mouse moves can't
                    // start a second drag. The hint is hidden once the drop or cancel returns.
                    _dragTab = null;
                    DragDrop.DoDragDrop(strip, new DataObject(typeof(TabItem), tab), DragDropEffects.Move);
                    ShowSplitHint(false);
                }
            };
            // Releasing the button without dragging forgets the pending tab.
            strip.PreviewMouseLeftButtonUp += (_, _) => _dragTab = null;
        }
    }

    /// <summary>
    /// Any tab not in the side strip counts as DocTabs', including while the side strip doesn't
    /// exist yet.
    /// </summary>
    private TabControl OwnerOf(TabItem tab) => _sideTabs?.Items.Contains(tab) == true ? _sideTabs : DocTabs;

    private void SelectTab(TabItem tab) => OwnerOf(tab).SelectedItem = tab;

    // Every tab but All documents and Review can move between the two sides.
    private bool CanMove(TabItem tab) => tab != DocumentsTab && tab.Tag is TabInfo { PageKey: not "Review" };

    // A tab's drag starts on a press and ends anywhere on the tab bar with the tab where it's dropped.
    private void HookTabHeader(FrameworkElement header, TabItem tab)
    {
        // The press point is kept in window coordinates, the same frame PreviewMouseMove measures
        // against.
        header.PreviewMouseLeftButtonDown += (_, e) => { _dragStart = e.GetPosition(this); _dragTab = tab; };
        // The menu is rebuilt at each opening, so its move item matches the side the tab is on at
        // that moment.
        header.ContextMenuOpening += (_, _) => header.ContextMenu = TabMenu(tab);
        header.ContextMenu = new ContextMenu();  // forces the opening event
    }

    private ContextMenu TabMenu(TabItem tab)
    {
        ContextMenu menu = new();
        // onRight decides whether the move item sends the tab left or right.
        bool onRight = OwnerOf(tab) == _sideTabs;
        if (CanMove(tab))
        {
            menu.Items.Add(onRight
                               ? Ui.MenuItem("Move to the left", () => MoveTab(tab, DocTabs, null), "Put this tab back with the others.")
                               : Ui.MenuItem("Show on the right", () => MoveTab(tab, _sideTabs, null), "Show this tab side by side with the others."));
        }
        // Both "Close the other tabs" actions skip Review tabs and snapshot the list with ToList
        // before closing, because CloseTab may change PageTabs while the loop runs.
        if (tab != DocumentsTab)
        {
            menu.Items.Add(Ui.MenuItem("Close", () => CloseTab(tab), "Close this tab (Ctrl+W)."));
            menu.Items.Add(Ui.MenuItem("Close the other tabs", () =>
            {
                foreach (TabItem other in PageTabs.Where(t => t != tab && t.Tag is TabInfo { PageKey: not "Review" }).ToList())
                {
                    CloseTab(other);
                }
            }, "Close every tab but this one and All documents."));
        }
        else
        {
            menu.Items.Add(Ui.MenuItem("Close the other tabs", () =>
            {
                foreach (TabItem other in PageTabs.Where(t => t.Tag is TabInfo { PageKey: not "Review" }).ToList())
                {
                    CloseTab(other);
                }
            }, "Close every tab but All documents."));
        }
        return menu;
    }

    /// <summary>
    /// A drag carrying anything other than a TabItem, such as files, gives null.
    /// </summary>
    private static TabItem Dragged(DragEventArgs e) => e.Data.GetDataPresent(typeof(TabItem)) ? e.Data.GetData(typeof(TabItem)) as TabItem : null;

    // Dropping on the right part of the tab area, below the tab strip, is the split gesture.
    private bool InSplitZone(DragEventArgs e, object sender)
    {
        // Only the main strip has a split zone: below its tab strip and in its right 30 percent.
        // Example: on a 1000-pixel-wide DocTabs with a 34-pixel strip, (750, 100) is inside, but
        // (650, 100) and (750, 20) are not.
        if (sender != DocTabs)
        {
            return false;
        }
        Point p = e.GetPosition(DocTabs);
        return p.Y > StripHeight(DocTabs) && p.X > DocTabs.ActualWidth * 0.7;
    }

    private void Tabs_DragOver(object sender, DragEventArgs e)
    {
        TabItem tab = Dragged(e);
        // Marking the event handled keeps the bubbling DragOver from reaching parent elements. The
        // hint never shows for a tab that is already on the right.
        e.Effects = tab is not null && CanMove(tab) ? DragDropEffects.Move : DragDropEffects.None;
        ShowSplitHint(tab is not null && InSplitZone(e, sender) && OwnerOf(tab) != _sideTabs);
        e.Handled = true;
    }

    private void Tabs_Drop(object sender, DragEventArgs e)
    {
        ShowSplitHint(false);
        // Other data, unmovable tabs and senders that aren't TabControls are ignored.
        if (Dragged(e) is not { } tab || !CanMove(tab) || sender is not TabControl strip)
        {
            return;
        }
        // A drop in the split zone wins over any tab position under the pointer.
        if (InSplitZone(e, sender) && OwnerOf(tab) != _sideTabs)
        {
            MoveTab(tab, _sideTabs, null);
            e.Handled = true;
            return;
        }
        // A tab under the pointer that belongs to the other strip is discarded, and a null target
        // makes MoveTab put the tab last.
        TabItem target = FindUp<TabItem>(e.OriginalSource as System.Windows.DependencyObject);
        if (target is not null && !strip.Items.Contains(target))
        {
            target = null;
        }
        // Dropping a tab on itself leaves it where it is.
        if (target == tab)
        {
            return;
        }
        MoveTab(tab, strip, target);
        e.Handled = true;
    }

    private static double StripHeight(TabControl tabs)
    {
        // Reads the template part named TabStrip and falls back to 34 pixels before the template
        // is applied or when the part is missing.
        FrameworkElement strip = tabs.Template?.FindName("TabStrip", tabs) as FrameworkElement;
        return strip?.ActualHeight ?? 34;
    }

    private void ShowSplitHint(bool show)
    {
        if (_splitHint is null)
        {
            return;
        }
        // The width matches InSplitZone's 30 percent with a floor of 120: 300 pixels on a
        // 1000-wide area, 120 on a 300-wide one.
        _splitHint.Width = Math.Max(120, DocTabs.ActualWidth * 0.3);
        _splitHint.Margin = new Thickness(0, StripHeight(DocTabs), 0, 0);
        _splitHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // Moves the tab with its content. With no tab to go before, it goes last; on the left it never goes
    // before All documents.
    private void MoveTab(TabItem tab, TabControl target, TabItem before)
    {
        // The old index and whether the tab was selected are read before it is removed, because
        // the removal changes both.
        TabControl source = OwnerOf(tab);
        int from = source.Items.IndexOf(tab);
        int at = before is null ? -1 : target.Items.IndexOf(before);
        bool picked = source.SelectedItem == tab;

        source.Items.Remove(tab);
        // A missing target tab (index -1) or an index past the end puts the tab last.
        if (at < 0 || at > target.Items.Count)
        {
            at = target.Items.Count;
        }
        // Index 0 of DocTabs is kept for All documents, so an insert at 0 becomes 1.
        if (target == DocTabs)
        {
            at = Math.Max(1, at);
        }
        target.Items.Insert(at, tab);
        target.SelectedItem = tab;
        // When the tab leaves a strip that is then left with no selection, the tab now at its old
        // index is picked, or the last tab. Example: moving index 3 out of four tabs selects index
        // 2.
        if (source != target && source.Items.Count > 0 && source.SelectedItem is null)
        {
            source.SelectedIndex = Math.Max(0, Math.Min(from, source.Items.Count - 1));
        }
        // OnTabChanged is called explicitly when the main strip's selected tab leaves it.
        if (picked && source == DocTabs && source != target)
        {
            OnTabChanged();
        }
        // Every move ends here, so the right side appears with its first tab and disappears with
        // its last.
        UpdateSideVisibility();
    }

    // The split shows only while it has tabs - an empty one would waste a third of the window.
    private void UpdateSideVisibility()
    {
        if (_sideTabs is null || _sideColumn is null || _sideSplitColumn is null || _sideSplitter is null)
        {
            return;
        }
        bool any = _sideTabs.Items.Count > 0;
        // Returning when nothing changes keeps widths the user set with the splitter from being
        // reset on every move.
        if (any == (_sideTabs.Visibility == Visibility.Visible))
        {
            return;
        }
        _sideTabs.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        _sideSplitter.Visibility = _sideTabs.Visibility;
        _sideSplitColumn.Width = new GridLength(any ? 5 : 0);
        // When shown, both sides get equal star widths with a 5-pixel splitter; when hidden, all
        // three collapse to zero.
        _sideColumn.Width = any ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        _sideColumn.MinWidth = any ? 240 : 0;
    }

    private NavPage TranscriptsNavPage()
    {
        // OpenItem accepts only plain digits (NumberStyles.None), so "42" opens transcript 42 if
        // it exists, while "-1", " 42" or an unknown id give null.
        const string Key = TranscriptsKey;
        return new NavPage(Key, Key, "Review", false, TranscriptsPage, "Deposition transcripts: read, search, note, designate and link exhibits.")
        {
            OpenItem = id =>
                long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long tid) && _project?.Transcripts.Get(tid) is not null
                    ? TranscriptTab(tid) : null
        };
    }

    private FrameworkElement TranscriptsPage()
    {
        // The list is read once, when the page is built; TranscriptsChanged rebuilds the page to
        // refresh it.
        TranscriptStore store = _project.Transcripts;
        IReadOnlyList<Transcript> all = store.All();
        // Pages shows FirstPage-LastPage, such as 1-212, and stays blank when LastPage is below
        // FirstPage; Case and Video offer pick filters.
        return new ListPage(new ListPageSpec
        {
            Noun = "transcripts",
            NewLabel = "Load transcript",
            New = LoadTranscripts,
            Views = new List<string> { "All transcripts" },
            Columns = new List<ListColumn>
            {
                new() { Header = "Deponent", Value = o => ((Transcript)o).Deponent, Link = true, Width = 220 },
                new() { Header = "Taken", Value = o => ((Transcript)o).TakenOn, Width = 110 },
                new() { Header = "Volume", Value = o => ((Transcript)o).Volume, Width = 80 },
                new() { Header = "Case", Value = o => ((Transcript)o).CaseName, PickFilter = true, Width = 220 },
                new() { Header = "Pages", Value = o => ((Transcript)o).LastPage >= ((Transcript)o).FirstPage ? $"{((Transcript)o).FirstPage}-{((Transcript)o).LastPage}" : "", Width = 90 },
                new() { Header = "Lines", Value = o => ((Transcript)o).LineCount.ToString("N0", CultureInfo.CurrentCulture), Width = 80 },
                new() { Header = "Video", Value = o => ((Transcript)o).HasSync ? "Synced" : "", PickFilter = true, Width = 80 },
                new() { Header = "From", Value = o => Path.GetFileName(((Transcript)o).SourceFile), Width = 200 }
            },
            Items = all.Cast<object>().ToList(),
            Open = o => OpenTranscript(((Transcript)o).Id),
            DefaultAction = new ListAction("Remove", "Take the picked transcripts, with their notes and designations, out of the workspace.", rows =>
            {
                // The question names the count when more than one transcript is picked, and
                // anything but Remove cancels.
                List<Transcript> chosen = rows.Cast<Transcript>().ToList();
                if (IdDialog.Show(this, IdDialogKind.Warning, chosen.Count == 1 ? "Remove this transcript?" : $"Remove {chosen.Count} transcripts?",
                                  "Their notes, designations and exhibit links come out too. Change history can put them back.", "Remove", null, "Cancel") != IdDialogChoice.Primary)
                {
                    return;
                }
                // Each transcript is deleted by id, then the views are refreshed once for the
                // whole batch.
                foreach (Transcript tp in chosen) store.Delete(tp.Id);
                TranscriptsChanged();
            }, true),
            MoreActions = new List<ListAction> { new ListAction("Search every transcript…", "Find words across all the transcripts", _ =>
            {
                // Search opens the first transcript of the list as it was when the page was built;
                // with no transcripts it does nothing.
                Transcript first = all.FirstOrDefault();
            if (first is not null)
            {
                    OpenTranscript(first.Id);
            }
            }) },
            EmptyGlyph = "\uE8BD",
            EmptyText = "No transcripts yet. Load a deposition transcript (.txt, .ptf, .xmptf or a reporter's zipped bundle) to read, search, note and designate it."
        });
    }

    /// <summary>Loads deposition transcripts (.txt, .ptf, .xmptf or a reporter's zipped bundle), as
    /// `transcript import` does; a file that can't be read is named and the rest still load.</summary>
    private void LoadTranscripts()
    {
        // Without a project nothing happens, and read-only mode shows its notice before any file
        // dialog.
        if (_project is null) return;
        if (ReadOnlyMode) { ShowReadOnlyNotice(); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load deposition transcripts",
            Multiselect = true,
            Filter = "Transcripts (*.txt;*.ptf;*.xmptf;*.zip)|*.txt;*.ptf;*.xmptf;*.zip|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        var loaded = new List<string>();
        var problems = new List<string>();
        // A planned entry's Note is recorded as a problem, but its path is still loaded.
        foreach (var planned in Studio.Formats.Transcripts.TranscriptFiles.Plan(dialog.FileNames))
        {
            if (planned.Note is not null) problems.Add(planned.Note);
            try
            {
                // One file may yield several transcripts, and each title is recorded. A
                // TranscriptImportException is caught per file, so one bad file doesn't stop the
                // rest.
                foreach (var (transcript, _) in Studio.Formats.Transcripts.TranscriptLoader.Load(_project, planned.Path, new Studio.Formats.Transcripts.TranscriptImportOptions()))
                    loaded.Add(transcript.Title);
            }
            catch (Studio.Formats.Transcripts.TranscriptImportException ex)
            {
                problems.Add(Path.GetFileName(planned.Path) + ": " + ex.Message);
            }
        }
        // The refresh runs even when nothing loaded.
        TranscriptsChanged();
        // One transcript is named by title; any other count, including "Loaded 0 transcripts.", is
        // given as a number.
        StatusText.Text = loaded.Count == 1 ? $"Loaded {loaded[0]}." : $"Loaded {loaded.Count:N0} transcripts.";
        // The details list every problem, one per line.
        if (problems.Count > 0)
            IdDialog.Show(this, IdDialogKind.Warning, loaded.Count == 0 ? "No transcript was loaded" : "Some files weren't loaded",
                "The rest were loaded.", "OK", details: string.Join(Environment.NewLine, problems));
    }

    /// <summary>The transcripts changed: the Transcripts page, the explorer and the rail's counts follow.</summary>
    private void TranscriptsChanged()
    {
        if (_project is null) return;
        _exhibitRows = null;
        // Only the Transcripts list tab (IsItem false) is rebuilt in place, and open transcript
        // tabs keep their views.
        if (PageTabs.FirstOrDefault(t => t.Tag is TabInfo { IsItem: false, PageKey: TranscriptsKey }) is { } tab && PageByKey(TranscriptsKey) is { } page)
            tab.Content = BuildPage(page);
        BuildExplorer();
        QueueRailCounts();
    }

    private TranscriptView TranscriptTab(long id)
    {
        // Each view sends its requests to open another transcript through OpenTranscript and its
        // edits through TranscriptsChanged, so views and list stay in step.
        TranscriptView view = new(_project, id);
        view.OpenTranscriptRequested += (other, at) => OpenTranscript(other, at);
        view.TranscriptChanged += TranscriptsChanged;
        return view;
    }

    private void OpenTranscript(long id, PageLine? at = null)
    {
        // With no project, or an unknown id, nothing opens.
        if (_project?.Transcripts.Get(id) is not { } transcript)
        {
            return;
        }
        // Item tabs are keyed by the id in invariant digits, the same form OpenItem parses.
        string key = id.ToString(CultureInfo.InvariantCulture);
        if (_page != TranscriptsKey)
        {
            ShowPage(TranscriptsKey, false);
        }
        // An open tab with this key is reused: it is selected, _page is set, and it jumps to the
        // requested page and line.
        TabItem already = PageTabs.FirstOrDefault(x => x.Tag is TabInfo { IsItem: true, PageKey: TranscriptsKey, Id: var xid } && xid == key);
        if (already?.Content is TranscriptView open)
        {
            SelectTab(already);
            _page = TranscriptsKey;
            if (at is { } spot)
            {
                open.ShowHit(spot);
            }
            return;
        }
        TranscriptView view = TranscriptTab(id);
        // Otherwise a new view opens as an item tab titled with the transcript's title, and the
        // jump follows once it exists.
        ShowItem(transcript.Title, view, key);
        if (at is { } place)
        {
            view.ShowHit(place);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fluent;
using SavedSearch = Studio.Core.Storage.SavedSearch;
using FilterNode = Studio.Core.Storage.FilterNode;
using Project = Studio.Core.Storage.Project;
using CodingLayout = Studio.Core.Storage.CodingLayout;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>
    /// The ribbon's Review tab: the document walk, check marks, saved searches, the coding layout
    /// and templates.
    /// </summary>
    private RibbonTabItem ReviewTab()
    {
        _codingToggle = new ToggleButton
        {
            Header = "Coding layout", LargeIcon = Glyph("\uE70F", large:true), SizeDefinition = new RibbonControlSizeDefinition("Large"),
            ToolTip = new ScreenTip { Title = "Coding layout (F9)", Text = "Show the coding layout beside the viewer: the tags on a coding layout, with Save and next to walk the documents shown." },
        };
        _codingToggle.Checked += (_, _) => SetCoding(true);
        _codingToggle.Unchecked += (_, _) => SetCoding(false);

        return new RibbonTabItem
        {
            Header = "Review",
            Groups =
            {
                new RibbonGroupBox
                {
                    Header = "Document",
                    Items =
                    {
                        RibbonButton("Open review", "\uE8A1", "Open the selected document in the Review tab: the viewer, with the coding layout beside it.", delegate
                        {
                            // Review needs a workspace and at least one shown document to step
                            // through.
                            if (_project is not null && _rows?.Count > 0)
                            {
                                // A grid with no selection gives -1, which is raised to the first
                                // document.
                                EnterReview(Math.Max(0, DocGrid.SelectedIndex));
                            }
                        }),
                        RibbonButton("Previous", "\uE76B", "The previous document (Alt+Page Up).", delegate { GoTo(Math.Max(0, DocGrid.SelectedIndex - 1)); }, large:false),
                        RibbonButton("Next", "\uE76C", "The next document (Alt+Page Down).", delegate { GoTo(DocGrid.SelectedIndex + 1); }, large:false),
                        RibbonButton("Close review", "\uE711", "Close the Review tab and go back to All documents (Esc).", delegate { ExitReview(); }, large:false),
                    },
                },
                new RibbonGroupBox
                {
                    Header = "Check marks",
                    Items =
                    {
                        RibbonButton("Check All", "\uE73A", "Tick every document shown in the list.", CheckAll_Click, large:false),
                        RibbonButton("Uncheck All", "\uE739", "Clear every tick in the list.", UncheckAll_Click, large:false),
                        RibbonButton("Check Selected", "\uE762", "Tick the rows you have selected in the list.", CheckSelected_Click, large:false),
                    },
                },
                new RibbonGroupBox
                {
                    Header = "Saved searches",
                    Items =
                    {
                        RibbonButton("Saved searches", "\uE8FD", "Searches kept in the workspace: show one in the grid, or export, image or change its documents. They run again each time, so they keep up with tagging.", SavedSearches_Click),
                        RibbonButton("Save current filter", "\uE74E", "Keep the grid's current filter as a saved search.", SaveFilterAsSearch_Click, large:false),
                        RibbonButton("New search", "\uE710", "Make a saved search from field conditions, words in the text, or both.", NewSavedSearch_Click, large:false),
                    }
                },
                new RibbonGroupBox
                {
                    Header = "Tagging",
                    Items =
                    {
                        _codingToggle,
                        RibbonButton("Coding layouts", "\uE8A9", "Make or change coding layouts: which tags the coding layout shows, in what order, and which must be filled in.", CodingLayouts_Click),
                    },
                },
                new RibbonGroupBox
                {
                    // Templates carry a whole workspace set-up - its fields, choices and layouts - so a new
                    // matter can start where another one left off.
                    Header = "Templates",
                    Items =
                    {
                        RibbonButton("New from Template", "\uE8A5", "Start a new workspace set up from a template: fields, choices, coding layouts, saved searches and export profiles.", NewFromTemplate_Click),
                        RibbonButton("Save as Template", "\uE792", "Keep this workspace's fields, choices, coding layouts and saved searches as a template for new workspaces.", SaveAsTemplate_Click, large:false),
                        RibbonButton("Template from Workspace", "\uE753", "Make a template from a workspace's fields, choices and coding layouts. Only reads; nothing in the workspace changes.", TemplateFromWorkspace_Click, large:false),
                        RibbonButton("Tag Overlay File", "\uE898", "Write the coding as an overlay load file, to load onto the documents where they came from. External Data › Send Coding Back sends it straight to a workspace instead.", CodingOverlayFile_Click, large:false),
                    },
                },
            },
        };
    }

    private TextBlock Glyph(string glyph, bool large) => new()
    {
        Style = (Style)FindResource(large ? "LargeGlyph" : "SmallGlyph"), Text = glyph, Foreground = (Brush)FindResource("Brand"),
    };

    private Fluent.Button RibbonButton(string header, string glyph, string tip, RoutedEventHandler click, bool large = true)
    {
        Fluent.Button b = new()
        {
            Header = header,
            // Large buttons take the group's full height; the others sit in rows beside them.
            SizeDefinition = new RibbonControlSizeDefinition(large ? "Large" : "Middle"),
            ToolTip = new ScreenTip { Title = header, Text = tip },
        };

        if (large)
        {
            b.LargeIcon = Glyph(glyph, true);
        }
        else
        {
            b.Icon = Glyph(glyph, false);
        }

        b.Click += click;
        return b;
    }

    private async void SavedSearches_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null)
        {
            return;
        }

        SavedSearchesWindow dialog = new(_project, ColumnInfos) { Owner = this };
        dialog.ShowDialog();
        // Called even when the dialog was cancelled, since searches may have been renamed, moved
        // or deleted inside it.
        SavedSearchesChanged();

        if (dialog.AddedField)
        {
            await AfterFieldsChanged();
        }

        // Runs after the field refresh so a search that uses a newly added field finds it known to
        // the grid.
        if (dialog.Chosen is (var search, var action))
        {
            await UseSavedSearch(search, action);
        }
    }

    private async void NewSavedSearch_Click(object sender, RoutedEventArgs e) => await NewSavedSearchIn(null);

    /// <summary>The saved-searches folder to create the search in when it is made from the list there
    /// (<see cref="NewSavedSearch_Click"/> passes null, and so puts it at the top level).</summary>
    private async Task NewSavedSearchIn(long? folder)
    {
        if (_project is null)
        {
            return;
        }

        SavedSearchEditWindow dialog = new(_project, ColumnInfos, null, folder)
        {
            Owner = this, ListColumns = ListColumnNames(),
        };

        if (dialog.ShowDialog() == true && dialog.Result is { } search)
        {
            UpdateUndo();
            SavedSearchesChanged();

            if (dialog.ShowAfter)
            {
                ShowPage(Docs, false);
                await UseSavedSearch(search, SavedSearchAction.Show);
            }
            else
            {
                StatusText.Text = $"Saved “{search.Name}”";
            }
        }
    }

    /// <summary>Keep the grid's current filter as a saved search. The filter is built the way the
    /// grid runs it (<see cref="SetFilter"/>).</summary>
    private async void SaveFilterAsSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null)
        {
            return;
        }

        FilterNode? conditions = SetFilter();

        // A null filter means the grid is unfiltered; saving it would make a search that matches
        // every document.
        if (conditions is null)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No filter to save", "Filter the grid first (Home › Filter), or use New Search.", "OK");
            return;
        }

        SavedSearch draft = new() { Name = "", Conditions = conditions, IncludeFamilies = _includeFamilies };
        SavedSearchEditWindow dialog = new(_project, ColumnInfos, draft) { Owner = this, ListColumns = ListColumnNames() };

        if (dialog.ShowDialog() == true && dialog.Result is { } search)
        {
            UpdateUndo();
            SavedSearchesChanged();
            StatusText.Text = $"Saved the filter as “{search.Name}”";

            if (dialog.ShowAfter)
            {
                await UseSavedSearch(search, SavedSearchAction.Show);
            }
        }
    }

    /// <summary>Does what a saved search was picked for: <see cref="SavedSearchAction.Show"/>
    /// replaces the grid's filter with it; the others run it and hand the documents it finds to the
    /// export, image or batch-update tool, named in the tool scope while they work.</summary>
    private async Task UseSavedSearch(SavedSearch search, SavedSearchAction action)
    {
        if (_project is null)
        {
            return;
        }

        if (action == SavedSearchAction.Show)
        {
            // The current filter is remembered first so it can be gone back to after the saved
            // search replaces it.
            RememberFilter();
            _filter = _project.SavedSearches.Filter(search.Id);
            // A saved search carries its own family setting in its filter, so the grid's own
            // family and quick filters are reset to keep them from narrowing it further.
            _includeFamilies = false;
            _quick.Clear();
            _quickText.Clear();
            MarkWordHits(search.Words ?? "");
            ShowSearchFields(search);

            if (await Resort(_sort, $"Running the saved search…", false))
            {
                StatusText.Text = $"Showing the {_rows.Count:N0} documents in “{search.Name}”. Clear Filter shows every document again.";
            }

            return;
        }

        long[] ids;

        try
        {
            string path = _project.FilePath;
            long id = search.Id;
            // The search runs on a worker thread against its own connection opened from the file
            // path, so the UI's project object is not touched off the UI thread. Only the path and
            // id are captured for that reason.
            ids = await Task.Run(() =>
            {
                using Project work = Project.Open(path);
                return work.SavedSearches.Run(id);
            });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException or IOException)
        {
            // A search's conditions may name a field that no longer exists; that is shown, not assumed away.
            ShowError($"“{search.Name}” couldn't be run.", ex);
            return;
        }

        // An empty result stops here so no tool opens with an empty scope.
        if (ids.Length == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No documents", $"“{search.Name}” finds no documents right now.", "OK");
            return;
        }

        // The export, image and batch-update tools work on the tool scope while it is set, so they
        // act on the documents the search found.
        _toolScope = ($"Saved search “{search.Name}” ({ids.Length:N0})", ids);

        // The scope is cleared in finally so a tool that throws does not leave later exports,
        // images or updates limited to this search's documents.
        try
        {
            switch (action)
            {
                case SavedSearchAction.Export:
                    ExportRows(ids);
                    break;
                case SavedSearchAction.Image:
                    ImageNatives_Click(this, new RoutedEventArgs());
                    break;
                case SavedSearchAction.BatchUpdate:
                    BatchUpdate_Click(this, new RoutedEventArgs());
                    break;
            }
        }
        finally
        {
            _toolScope = null;
        }
    }

    /// <summary>A saved search that keeps its own columns shows just those; one without leaves the grid's columns as they are.</summary>
    private void ShowSearchFields(SavedSearch search)
    {
        if (search.Columns.Count > 0)
        {
            FieldsPanel.ShowOnly(search.Columns.ToList());
        }
    }

    /// <summary>Export the given documents.</summary>
    private void ExportRows(IReadOnlyList<long> rows)
    {
        if (_project is null)
        {
            return;
        }

        // Document ids are matched ignoring case, so ids differing only in letter case count as
        // one.
        HashSet<string> picked = _project.Grid.Rows(rows)
            .Select(r => r.DocId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        new ExportWindow(_project, picked) { Owner = this }.ShowDialog();
    }

    private void SetCoding(bool show)
    {
        // With no workspace the toggle is pushed back off, so the ribbon never shows the panel as
        // on when nothing can be coded.
        if (_project is null && show)
        {
            if (_codingToggle is not null)
            {
                _codingToggle.IsChecked = false;
            }

            return;
        }

        // The panel is built on first use, so the column fields below are set whenever it is
        // shown.
        EnsureCodingPanel();

        if (_codingToggle is not null)
        {
            _codingToggle.IsChecked = show;
        }

        if (show)
        {
            _codingColumn!.Width = new GridLength(_codingWidth);
            // The minimum is set only while shown and zeroed on hide, otherwise the hidden column
            // would still hold 240 pixels.
            _codingColumn.MinWidth = 240;
            _codingSplitterColumn!.Width = new GridLength(5);
            _coding!.Visibility = Visibility.Visible;
            UpdateCoding();
        }
        else
        {
            // Remember the dragged width only when the column is actually laid out; a zero
            // ActualWidth would otherwise make the next show open a zero-width panel.
            if (_codingColumn?.ActualWidth > 0)
            {
                _codingWidth = _codingColumn.ActualWidth;
            }

            if (_codingColumn is not null)
            {
                _codingColumn.MinWidth = 0;
                _codingColumn.Width = new GridLength(0);
            }

            if (_codingSplitterColumn is not null)
            {
                _codingSplitterColumn.Width = new GridLength(0);
            }

            if (_coding is not null)
            {
                _coding.Visibility = Visibility.Collapsed;
            }
        }

        UpdateReviewToggles();
    }

    /// <summary>The coding panel and the splitter beside it, added as two new columns at the end of
    /// the documents body's grid the first time they are wanted.</summary>
    private void EnsureCodingPanel()
    {
        // Built once; a second call must not add another pair of columns and another panel.
        if (_coding is not null)
        {
            return;
        }

        Grid body = (Grid)ViewerHost.Parent;
        // Both columns start at zero width so adding them changes nothing on screen until the
        // panel is shown.
        _codingSplitterColumn = new ColumnDefinition { Width = new GridLength(0) };
        _codingColumn = new ColumnDefinition { Width = new GridLength(0) };
        body.ColumnDefinitions.Add(_codingSplitterColumn);
        body.ColumnDefinitions.Add(_codingColumn);

        GridSplitter splitter = new()
        {
            Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = (Brush)FindResource("Line"), ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        };

        // The splitter takes the second-to-last column and the panel the last, which are the two
        // just added; ResizeBehavior PreviousAndNext lets the splitter trade width between the
        // column before it and the coding column.
        Grid.SetColumn(splitter, body.ColumnDefinitions.Count - 2);
        body.Children.Add(splitter);
        _coding = new CodingPanel { Visibility = Visibility.Collapsed };
        Grid.SetColumn(_coding, body.ColumnDefinitions.Count - 1);
        body.Children.Add(_coding);

        // The busy overlay spans the new columns too.
        Grid.SetColumnSpan(BusyOverlay, body.ColumnDefinitions.Count);

        _coding.CloseRequested += (_, _) => SetCoding(false);
        _coding.Saved += (_, rowId) =>
        {
            // Only the saved row is read again, not every row shown.
            if (_project?.Grid.Rows([rowId])is [{ } row])
            {
                _rows?.Refresh(row);
            }

            UpdateUndo();
            UpdateRecord();
        };
        _coding.StepRequested += (_, step) => StepFromViewer(step);
        _coding.EditLayoutsRequested += (_, _) => CodingLayouts_Click(this, new RoutedEventArgs());
        _coding.FieldAdded += async (_, _) => await AfterFieldsChanged();
    }

    /// <summary>The coding panel for the current selection, while the panel is shown.</summary>
    private void UpdateCoding()
    {
        if (_coding is not { Visibility: Visibility.Visible })
        {
            return;
        }

        Studio.Core.Storage.GridRow? row = (DocGrid.SelectedItem as RowView)?.Row;
        int index = DocGrid.SelectedIndex;
        _coding.Show(_project, row?.RowId, row?.DocId, index, _rows?.Count ?? 0);

        // Widen the column to what the layout asks for, once per larger width; a smaller wish only
        // lowers the mark.
        double wanted = _coding.PreferredWidth;

        // Only an absolute width is widened, so a star or auto width set elsewhere is left alone.
        // The mark lets a reviewer narrow the column by hand without a same-sized layout widening
        // it again on the next document; e.g. after widening to 320, moving to a layout asking 280
        // lowers the mark, and a later 320 widens again.
        if (_codingColumn is { Width.IsAbsolute: true } column && wanted > _codingWidenedTo)
        {
            if (column.Width.Value < wanted)
            {
                column.Width = new GridLength(wanted);
            }

            _codingWidenedTo = wanted;
        }
        else if (wanted < _codingWidenedTo)
        {
            _codingWidenedTo = wanted;
        }
    }

    /// <summary>Make or change coding layouts: opens the layout builder on the layout in use, or on
    /// the first one.</summary>
    private void CodingLayouts_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null)
        {
            return;
        }

        long? id = _coding?.LayoutId ?? _project.CodingLayouts.InUse;
        CodingLayout? layout = id.HasValue
            ? _project.CodingLayouts.Get(id.Value)
            : _project.CodingLayouts.All().FirstOrDefault();

        OpenLayoutBuilder(layout);
    }

    /// <summary>
    /// Start a new workspace set up from a template: the template's fields, choices, coding
    /// layouts, saved searches and export profiles.
    /// </summary>
    private void NewFromTemplate_Click(object sender, RoutedEventArgs e)
    {
        TemplatesWindow picker = new(TemplatesWindow.Mode.Pick) { Owner = this };

        if (picker.ShowDialog() != true || picker.Chosen is not { } template)
        {
            return;
        }

        if (!CreateEmptyForTemplate())
        {
            return;
        }

        try
        {
            Studio.Formats.TemplateResult result = template.ApplyTo(_project!);
            ReloadProject($"New workspace from the template “{template.Name}”. {result.Describe()}.");

            // Skipped parts are listed after the reload, so the new workspace is already open when
            // the reviewer reads what was left out.
            if (result.Skipped.Count > 0)
            {
                IdDialog.Show(this, IdDialogKind.Information, "Some parts weren't added", "The rest of the template was used.", "OK",
                    details: string.Join(Environment.NewLine, result.Skipped));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or System.IO.InvalidDataException)
        {
            ShowError("The template couldn't be used.", ex);
        }
    }

    /// <summary>
    /// New blank workspace for a template to fill. False when the dialog was cancelled and no new
    /// workspace is open.
    /// </summary>
    private bool CreateEmptyForTemplate()
    {
        string? before = _project?.FilePath;
        CreateEmpty();
        // CreateEmpty gives no result, so success is read from the workspace path changing; an
        // unchanged path means the dialog was cancelled and the template must not be applied to
        // the workspace already open.
        return _project is not null && _project.FilePath != before;
    }

    private void SaveAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null)
        {
            return;
        }

        TemplatesWindow window = new(TemplatesWindow.Mode.Save, _project) { Owner = this };

        if (window.ShowDialog() == true && window.SavedName is { } name)
        {
            StatusText.Text = $"Saved the template “{name}”. Use it with Review › New from Template.";
        }
    }

    /// <summary>Make a template from a chosen workspace file, for setting up new workspaces the same
    /// way. Only reads the workspace.</summary>
    private void TemplateFromWorkspace_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTemplateWindow window = new() { Owner = this };

        if (window.ShowDialog() == true && window.SavedName is { } name)
        {
            StatusText.Text = $"Saved the template “{name}”. Use it with Review › New from Template.";
        }
    }

    /// <summary>Write the coding as an overlay load file, for all documents or one of the list's
    /// scopes.</summary>
    private void CodingOverlayFile_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null)
        {
            return;
        }

        // All documents is offered with a null row list, meaning no restriction; the list's own
        // All scope is dropped so it is not offered twice.
        List<(string Label, IReadOnlyCollection<long>? Rows)> scopes =
        [
            ($"All documents ({_total:N0})", null),
            .. ScopeRows().Where(s => s.Kind != DocScope.All).Select(s => (s.Label, (IReadOnlyCollection<long>?)s.RowIds)),
        ];

        new SendCodingBackWindow(_project, scopes, _coding?.LayoutId) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Assumes the list is the body grid's third column.
    /// </summary>
    private ColumnDefinition ListColumn => DocumentsBody.ColumnDefinitions[2];

    /// <summary>Show the review tab and the document at <paramref name="index"/> in it. The tab is
    /// made the first time; entering again just selects it and moves to <paramref name="index"/>.</summary>
    private void EnterReview(int index)
    {
        if (_project is null || _rows is null || _rows.Count == 0)
        {
            return;
        }

        HookReview();

        // The coding panel is built with the review, so its steps are wired before the walk starts.
        EnsureCodingPanel();

        // Entering from the documents tab remembers that spot, once, so Back returns to it.
        if (!_reviewMode && ActiveTab == DocumentsTab)
        {
            // Recorded only on the first entry and only from the documents tab, so repeated Open
            // review clicks do not stack spots for Back.
            PushRailSpot();
        }
        if (!_reviewMode)
        {
            _reviewMode = true;
            // The state is captured only on first entry; re-entering while already in review must
            // not overwrite it with the review's own collapsed widths, or Close review could not
            // restore the documents tab.
            _beforeReview =
            (
                PanelColumn.Width, PanelSplitterColumn.Width, ListColumn.Width, ListColumn.MinWidth,
                ViewerColumn.ActualWidth > 0,
                _coding?.Visibility == Visibility.Visible
            );

            BuildReviewBar();

            // Take the bar from wherever it is and host it in row 0 of the review tab; the body goes
            // in row 1, under the bar.
            if (_reviewBar.Parent is Panel bar)
            {
                bar.Children.Remove(_reviewBar);
            }

            _reviewGrid = new Grid();
            _reviewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _reviewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _reviewGrid.Children.Add(_reviewBar);
            _reviewTab = NewTab(new TabInfo { PageKey = "Review" }, "Review", _reviewGrid);

            // Goes just after the documents tab.
            DocTabs.Items.Remove(_reviewTab);
            // Removed before inserting so the tab sits only once, directly after the documents
            // tab, wherever NewTab placed it.
            DocTabs.Items.Insert(DocTabs.Items.IndexOf(DocumentsTab) + 1, _reviewTab);
        }

        DocTabs.SelectedItem = _reviewTab;
        AttachReview();
        GoTo(index);
        UpdateReviewBar();
    }

    /// <summary>
    /// Closes the Review tab and puts the documents tab back the way it was before the review, then
    /// scrolls the grid to the selected document.
    /// </summary>
    private void ExitReview()
    {
        if (!_reviewMode)
        {
            return;
        }

        // Cleared before the tab switch so anything reacting to the selection change sees review
        // as over and does not re-attach it.
        _reviewMode = false;
        if (_reviewTab is not null && DocTabs.SelectedItem == _reviewTab)
        {
            DocTabs.SelectedItem = DocumentsTab;
        }

        // DetachReview runs before the tab is removed so the body is back in the documents area
        // while the review tab still exists; removing the tab first would drop the body with it.
        DetachReview();

        if (_reviewTab is not null)
        {
            DocTabs.Items.Remove(_reviewTab);
        }
        // The body has already been moved back by DetachReview, so clearing here removes only the
        // bar; clearing first would orphan the body with its viewer and list.
        _reviewGrid?.Children.Clear();   // the body detaches before the tab goes; this takes the bar with it
        _reviewTab = null;
        _reviewGrid = null;

        if (DocGrid.SelectedItem is { } at)
        {
            DocGrid.ScrollIntoView(at);
        }
    }

    private void AttachReview()
    {
        void Hide(UIElement item)
        {
            _reviewHidden.Add((item, item.Visibility));
            item.Visibility = Visibility.Collapsed;
        }

        if (!_reviewMode || _reviewAttached || _reviewGrid is null)
        {
            return;
        }

        // Set before any layout changes so a nested call from SetViewer or SetCoding returns early
        // instead of moving the body twice.
        _reviewAttached = true;
        Grid body = DocumentsBody;
        if (body.Parent is Panel parent)
        {
            parent.Children.Remove(body);
        }

        Grid.SetRow(body, 1);
        _reviewGrid.Children.Add(body);

        // Cleared before hiding so DetachReview restores exactly the items hidden on this attach,
        // each to the visibility it had then.
        _reviewHidden.Clear();

        // The bars docked above and below the grid.
        if (GridBar.Parent is DockPanel dock)
        {
            foreach (UIElement e in dock.Children.OfType<UIElement>().Where(c =>
                     DockPanel.GetDock(c) is Dock.Top or Dock.Bottom && c is Border).ToList())
            {
                Hide(e);
            }
        }

        Hide(StatusBarHost);

        PanelColumn.Width = new GridLength(0);
        PanelSplitterColumn.Width = new GridLength(0);
        ListColumn.MinWidth = 0;
        ApplyReviewList();
        SetViewer(true);
        SetCoding(true);
        Viewer.NativeCovered = false;
        ExplorerLayout();
    }

    /// <summary>The reverse of <see cref="AttachReview"/>: the body back in the documents area, the
    /// hidden bars back, the columns their width, the viewer and the coding panel as they were.</summary>
    private void DetachReview()
    {
        if (!_reviewAttached)
        {
            return;
        }

        // Set first, matching AttachReview, so re-entrant calls during the restore do nothing.
        _reviewAttached = false;
        Grid body = DocumentsBody;
        if (body.Parent is Panel parent)
        {
            parent.Children.Remove(body);
        }

        Grid.SetRow(body, 0);
        DocumentsArea.Children.Add(body);

        // Each item returns to its own remembered visibility, not to Visible, so a bar that was
        // already hidden stays hidden.
        foreach ((UIElement item, Visibility was) in _reviewHidden)
        {
            item.Visibility = was;
        }

        _reviewHidden.Clear();

        if (ListHost is { } search)
        {
            search.Visibility = Visibility.Visible;
        }

        PanelColumn.Width = _beforeReview.Item1;
        PanelSplitterColumn.Width = _beforeReview.Item2;
        ListColumn.Width = _beforeReview.Item3;
        ListColumn.MinWidth = _beforeReview.Item4;
        // The coding panel and viewer go back to how they were before review, not to a fixed
        // state; a reviewer who had the panel closed finds it closed again.
        SetCoding(_beforeReview.Item6);
        SetViewer(_beforeReview.Item5);
        ExplorerLayout();
    }
}

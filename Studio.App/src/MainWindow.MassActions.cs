/*
 * Runs document tools ("mass actions") on a chosen set of rows. It builds the tool menu and ribbon
 * actions, picks whether tools act on the checked rows or on every row shown, prints page images,
 * lists the search conditions in force, and handles files dropped on the window or handed to it.
 * RunMass and RunOn put the chosen rows in `_toolScope`, call the tool synchronously, and clear
 * the scope afterwards. `_checked`, `_massScope` and `_massScopePicked` are shared by the menus,
 * the ribbon and UpdateMassBar, so all of them agree on which rows a tool will touch.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fluent;
using Studio.App.Pages;
using Studio.Core.Storage;
using Microsoft.Web.WebView2.Wpf;
using Studio.Licensing;
using Studio.Relativity;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using CheckBox = System.Windows.Controls.CheckBox;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>The tools that can run against a chosen set of documents, in menu order;
    /// a null marks a separator.</summary>
    (string Label, RoutedEventHandler Run, string Glyph, string Tip)?[] MassTools() =>
    [
        ("Export", Export_Click, "\uEDE1", "Export these documents with a load file."),
        ("Make images", ImageNatives_Click, "\uEB9F", "Turn natives into page images."),
        ("OCR", OcrImages_Click, "\uE8D2", "Read the words on page images."),
        ("Make PDFs", SearchablePdfs_Click, "\uEA90", "Make searchable PDFs."),
        ("Stamp images", BrandImages_Click, "\uE8EC", "Put numbers and words on the page images."),
        ("Print", PrintDocuments_Click, "\uE749", "Print the images."),
        ("Add to trial binder", AddToBinder_Click, "\uE8F1", "Put these documents in a tab of a trial binder."),
        null,
        ("Move to a folder", MoveToFolderMass_Click, "\uE8DE", "Put these documents in a workspace folder."),
        ("Find and replace", FindReplace_Click, "\uE8EE", "Change text in a field."),
        ("Convert dates", ConvertDates_Click, "\uE787", "Turn date text into real dates."),
        ("Tally", Tally_Click, "\uE9D2", "Count the values of a field."),
        ("Text from natives", TextFromNatives_Click, "\uE8C1", "Pull the text out of the native files."),
        ("Transcribe", Transcribe_Click, "\uE720", "Write down what's said in audio and video. Other documents are skipped."),
        ("Translate", Translate_Click, "\uE8C1", "Translate the text."),
        ("Email threads", EmailThreads_Click, "\uE715", "Group emails into conversations and mark the inclusive ones."),
        ("Near-duplicates", NearDupes_Click, "\uE8C8", "Group documents whose text is mostly the same."),
        null,
        ("Delete", DeleteDocuments_Click, "\uE74D", "Delete these documents, or only their images or natives, from the workspace and from disk."),
    ];

    /// <summary>Makes searchable PDFs of the documents, through the Make PDFs script.</summary>
    private void SearchablePdfs_Click(object sender, RoutedEventArgs e) => OpenScript("Make PDFs");

    /// <summary>Puts the documents in a workspace folder.</summary>
    private void MoveToFolderMass_Click(object sender, RoutedEventArgs e) => MoveToFolder(ScopeRows()[0].RowIds);

    /// <summary>Prints the page images of the documents the tool is run on (or the checked, else all shown), one
    /// picture a sheet, as the viewer prints one document.</summary>
    private async void PrintDocuments_Click(object sender, RoutedEventArgs e)
    {
        // With no open workspace there is nothing to print, so this returns before the print
        // dialog is shown.
        if (_project is null) return;
        // The rows are read before the first await. RunMass clears `_toolScope` as soon as this
        // async method first yields.
        var rows = ScopeRows()[0].RowIds;
        var dialog = new PrintDialog();
        // Cancelling the dialog (false or null) stops the method before any image is loaded.
        if (dialog.ShowDialog() != true) return;
        // Every sheet and every image box is sized from the printer's printable area, in
        // device-independent units.
        var size = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        var fixedDoc = new System.Windows.Documents.FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = size;
        StatusText.Text = "Getting the pages ready to print…";
        int printed = 0;
        // Each grid row is matched to its document. Rows with no document are skipped without a
        // message.
        foreach (var row in _project.Grid.Rows(rows.ToList()))
        {
            if (_project.Documents.Find(row.DocId) is not { } doc) continue;
            // This counts how many pages of this document have used each image file, ignoring
            // case, so a multipage file yields its frames in order. For example, three pages that
            // point at "a.tif", "A.TIF" and "a.tif" load frames 0, 1 and 2. The count starts again
            // for each document.
            var frames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var page in doc.Pages)
            {
                // A page with no image path is skipped and does not move any frame count forward.
                if (string.IsNullOrWhiteSpace(page.ImagePath)) continue;
                var frame = frames.GetValueOrDefault(page.ImagePath);
                frames[page.ImagePath] = frame + 1;
                BitmapSource bitmap;
                // A page that can't be read is left out rather than stopping the printout.
                try { bitmap = await Task.Run(() => ViewerPanel.Thumbnail(page.ImagePath, frame, (int)(size.Width * 2))); }
                catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or ArgumentException or InvalidOperationException) { continue; }
                // A landscape picture on a portrait sheet is turned a quarter turn. Its box swaps
                // width and height so that after the turn it fills the sheet inside a 24-unit
                // margin. For example, on an 816 by 1056 sheet the box is 1008 by 768, which
                // becomes 768 by 1008 once turned.
                var rotate = bitmap.PixelWidth > bitmap.PixelHeight && size.Height > size.Width;
                var image = new Image { Source = bitmap, Stretch = Stretch.Uniform,
                    Width = (rotate ? size.Height : size.Width) - 48, Height = (rotate ? size.Width : size.Height) - 48 };
                if (rotate)
                    image.LayoutTransform = new RotateTransform(90);
                // Each image gets its own sheet, so one picture prints per page.
                var sheet = new System.Windows.Documents.FixedPage { Width = size.Width, Height = size.Height };
                System.Windows.Documents.FixedPage.SetLeft(image, 24);
                System.Windows.Documents.FixedPage.SetTop(image, 24);
                sheet.Children.Add(image);
                fixedDoc.Pages.Add(new System.Windows.Documents.PageContent { Child = sheet });
                printed++;
            }
        }
        // If no page could be loaded, no print job is sent and the status line explains why.
        if (printed == 0)
        {
            StatusText.Text = "Those documents have no page images to print.";
            return;
        }
        // The print job is named after the workspace.
        dialog.PrintDocument(fixedDoc.DocumentPaginator, _project.Name);
        StatusText.Text = $"Sent {printed:N0} pages to the printer.";
    }

    /// <summary>
    /// The Documents tab's actions are "Save as search" followed by the check actions. Without a
    /// workspace or a row list the tab gets no actions.
    /// </summary>
    List<RibbonAction> DocumentsRibbonActions()
    {
        if (_project is null || _rows is null) return [];
        List<RibbonAction> actions =
        [
            new("Search", "Save as search", "\uE721", "Keep the search and conditions in force as a saved search.",
                () => SaveFilterAsSearch_Click(this, new RoutedEventArgs()), true)
        ];
        actions.AddRange(CheckRibbonActions());
        return actions;
    }

    /// <summary>The actions that work on documents you've checked, for any tab that lists
    /// them.</summary>
    List<RibbonAction> CheckRibbonActions()
    {
        // "Remove checked" is passed no action while nothing is checked.
        var remove = new RibbonAction("Checks", "Remove checked", "\uE74D",
            "Take the checked documents out of the workspace.",
            _checked.Count > 0 ? RemoveChecked : null);
        // While nothing is checked, only "Check all shown" and the remove action are offered.
        if (_checked.Count == 0)
            return [new RibbonAction("Checks", "Check all shown", "\uE73A",
                "Check every document in the list.", () => CheckAll_Click(this, new RoutedEventArgs())), remove];
        // A `_massScope` of 0 means checked rows only, and 1 means all rows shown. The two entries
        // swap glyphs and the "(In use.)" note to mark which scope is active.
        bool checkedOn = _massScope == 0;
        return
        [
            new RibbonAction("Checks", $"Only checked ({_checked.Count:N0})", checkedOn ? "\uECCB" : "\uECCA",
                $"Mass actions work on the {_checked.Count:N0} checked documents only."
                    + (checkedOn ? " (In use.)" : ""), () => PickScope(0)),
            new RibbonAction("Checks", $"All shown ({_rows?.Count ?? 0:N0})", checkedOn ? "\uECCA" : "\uECCB",
                $"Mass actions work on all {_rows?.Count ?? 0:N0} documents shown, checked or not."
                    + (checkedOn ? "" : " (In use.)"), () => PickScope(1)),
            remove
        ];
    }

    /// <summary>Keeps the totals line, the mass scope, and the shared action dock current.</summary>
    void UpdateMassBar()
    {
        // The totals line is blank rather than "0 documents" when no row list exists.
        int count = _rows?.Count ?? 0;
        TotalText.Text = _rows is null ? "" : $"{count:N0} documents";
        // The list count line is cleared only when the Documents tab or no tab is active.
        if (ActiveTab is null || ActiveTab == DocumentsTab) ListCountText.Text = "";
        // Unless the user has picked a scope, the scope follows the checks: checked-only while
        // anything is checked, otherwise all shown. Once the checks drop to zero the pick is
        // forgotten. For example, if the user picks "All shown" with 5 checked, the scope stays 1
        // while the checks remain. After all are unchecked, the next check switches the scope back
        // to 0.
        if (!_massScopePicked || _checked.Count == 0)
            _massScope = _checked.Count > 0 ? 0 : 1;
        if (_checked.Count == 0) _massScopePicked = false;
        UpdateActionDock();
        RibbonActionsHub.Changed();
    }

    void RunMass(RoutedEventHandler tool)
    {
        if (_project is null || _rows is null) return;
        // The read-only gate is checked by the tool's method name before any scope is worked out.
        if (BlockedWhileReadOnly(tool.Method.Name)) return;
        // Checked-only scope needs both mode 0 and at least one check; otherwise the tool gets
        // every row shown. The checked set is copied into a new collection, so checks changed
        // while the tool runs do not change its rows.
        bool checkedScope = _massScope == 0 && _checked.Count > 0;
        IReadOnlyCollection<long> rows = checkedScope ? [.. _checked] : _rows.Ids;
        // An empty scope can only mean no rows are shown, because checked scope already requires
        // at least one check.
        if (rows.Count == 0)
        {
            IdDialog.Show(this, IdDialogKind.Information, "No documents shown",
                "Clear the search or conditions to see documents.");
            return;
        }
        string label = checkedScope
            ? $"Checked documents ({rows.Count:N0})"
            : $"All documents shown ({rows.Count:N0})";
        // `_toolScope` holds the rows only for the synchronous part of the tool call. The finally
        // block clears it even if the tool throws.
        _toolScope = (label, rows);
        try { tool(this, new RoutedEventArgs()); }
        finally { _toolScope = null; }
    }

    /// <summary>Adds the list's mass tools to a row menu: imaging for the selected rows,
    /// a submenu of tools on the checked or shown documents, and a field change.</summary>
    void AddMassItems(ContextMenu menu)
    {
        // This wording repeats RunMass's choice, so the submenu header names the rows the tools
        // will actually use.
        string who = _massScope == 0 && _checked.Count > 0
            ? $"the {_checked.Count:N0} checked documents"
            : $"all {_rows?.Count ?? 0:N0} documents shown";
        var more = new System.Windows.Controls.MenuItem { Header = "Actions on " + who };
        // Items are moved out of a fresh MassMenu, not rebuilt. Each item is removed from its old
        // menu before it is added to the submenu, and the list is copied first because the loop
        // changes the collection it walks.
        var source = MassMenu();
        foreach (object item in source.Items.Cast<object>().ToList())
        {
            source.Items.Remove(item);
            more.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // The grid selection is captured now, so the imaging item acts on the rows selected when
        // the menu was built.
        List<long> selected = [.. DocGrid.SelectedItems.OfType<RowView>().Select(r => r.Row.RowId)];
        if (selected.Count > 0)
        {
            string label = selected.Count == 1 ? "Image this document…" : $"Image the {selected.Count:N0} selected documents…";
            string scopeText = selected.Count == 1 ? "Selected document (1)" : $"Selected documents ({selected.Count:N0})";
            // This path goes through RunOn with the selected rows, leaving the checks and
            // `_massScope` aside.
            menu.Items.Add(Ui.MenuItem(label,
                () => RunOn(selected, scopeText, ImageNatives_Click),
                "Turn the native files of the selected rows (chat included) into page images."));
        }
        menu.Items.Add(more);
        // The field change goes through RunMass, so it uses the same scope named in `who`.
        menu.Items.Add(Ui.MenuItem("Change a field on them…", () => RunMass(BatchUpdate_Click), $"Change a field on {who}."));
    }

    /// <summary>Run a tool on a fixed set of rows (the selection), a right-click only path.</summary>
    void RunOn(IReadOnlyCollection<long> rows, string text, RoutedEventHandler tool)
    {
        // An empty selection does nothing and shows no message, unlike RunMass.
        if (_project is null || rows.Count == 0) return;
        _toolScope = (text, rows);
        try { tool(this, new RoutedEventArgs()); }
        finally { _toolScope = null; }
    }

    /// <summary>The mass tools as a menu, followed by the check commands.</summary>
    ContextMenu MassMenu()
    {
        var menu = new ContextMenu();
        foreach (var entry in MassTools())
        {
            // A null entry in MassTools becomes a separator.
            if (entry is not { } tool) { menu.Items.Add(new Separator()); continue; }
            // Every tool runs through RunMass. In read-only mode the item is disabled, but its
            // tooltip still shows so the user can see why.
            var item = Ui.MenuItem(tool.Label, () => RunMass(tool.Run), ToolTipWhileReadOnly(tool.Run, tool.Tip));
            item.IsEnabled = !OffWhileReadOnly(tool.Run);
            ToolTipService.SetShowOnDisabled(item, true);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.MenuItem("Check all shown", () => CheckAll_Click(this, new RoutedEventArgs()),
            "Check every document in the list."));
        menu.Items.Add(Ui.MenuItem("Uncheck all", () => UncheckAll_Click(this, new RoutedEventArgs()),
            "Clear every check."));
        var remove = Ui.MenuItem("Remove checked documents…", RemoveChecked,
            "Take the checked documents out of the workspace.");
        // Removing is enabled only when something is checked and the workspace is not read-only.
        remove.IsEnabled = _checked.Count > 0 && !ReadOnlyMode;
        menu.Items.Add(remove);
        return menu;
    }

    /// <summary>The search conditions in force, as a panel that lists each one with a way to drop it.</summary>
    void RefreshConditions()
    {
        // Nothing is built until the Documents chrome that holds ConditionsPanel exists.
        if (!_docsChromeBuilt) return;
        var panel = new StackPanel { Margin = new Thickness(10, 6, 10, 8) };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var add = Ui.Link("+ Condition", () => Filter_Click(this, new RoutedEventArgs()),
            "Add a condition: a field, how to compare, and a value.");
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(Ui.Glyph(_conditionsOpen ? "\uE70D" : "\uE76C", 10, Ui.Muted));
        title.Children.Add(new TextBlock
        {
            Text = "  Search conditions",
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("TextStrong")
        });
        // Toggling flips `_conditionsOpen` and rebuilds the whole panel, chevron included.
        var toggle = Ui.Plain(title, () =>
        {
            _conditionsOpen = !_conditionsOpen;
            RefreshConditions();
        }, "Show or hide the conditions");
        head.Children.Add(toggle);
        panel.Children.Add(head);

        if (_conditionsOpen)
        {
            // Each condition comes with its own removal action, taken from Conditions.
            var items = Conditions();
            if (items.Count == 0)
                panel.Children.Add(Ui.Text("None. Every document shows.", true, 12, false));
            foreach ((string text, var remove) in items)
            {
                var row = new Border
                {
                    Background = Ui.Brush("Canvas"),
                    BorderBrush = Ui.Brush("Line"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(8, 5, 4, 5),
                    Margin = new Thickness(0, 3, 0, 3)
                };
                var line = new DockPanel();
                // The current filter is remembered before the removal. The list is then re-sorted
                // with filtering on, and the panel is rebuilt because the list of conditions has
                // changed.
                var drop = Ui.Icon("\uE711", "Drop this condition", async () =>
                {
                    RememberFilter();
                    remove();
                    await Resort(_sort, "Filtering…", true);
                    RefreshConditions();
                });
                drop.FontSize = 9;
                DockPanel.SetDock(drop, Dock.Right);
                line.Children.Add(drop);
                line.Children.Add(new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Ui.Brush("TextStrong"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = text
                });
                row.Child = line;
                panel.Children.Add(row);
            }
            if (items.Count > 0)
            {
                var clearAll = Ui.Link("Clear all", () => ClearFilter_Click(this, new RoutedEventArgs()),
                    "Drop every condition and show every document.");
                clearAll.Margin = new Thickness(0, 4, 0, 0);
                clearAll.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Children.Add(clearAll);
            }
        }

        // Each rebuild replaces the panel's content. The scroll viewer caps its height at 260 so a
        // long list scrolls.
        ConditionsPanel.Child = new ScrollViewer { MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
    }

    /// <summary>
    /// Conditions are gathered from four sources: the view filter, the main filter, quick filters
    /// and header filters. The removal actions only change state; the caller re-sorts and redraws.
    /// </summary>
    List<(string Text, Action Remove)> Conditions()
    {
        var result = new List<(string Text, Action Remove)>();
        if (_viewFilter is not null)
            result.Add(("View " + _viewName + ": " + _viewFilter.Describe(), () =>
            {
                _viewFilter = null;
                _viewName = null;
                RefreshViewPicker();
            }));
        // Only a plain "all of" group (not Any, not Not) is split into one entry per item. Any
        // other filter is listed and dropped as a single condition.
        if (_filter is FilterGroup g && !g.Any && !g.Not)
        {
            for (int i = 0; i < g.Items.Count; i++)
            {
                // `at` keeps this pass's index for the closure, so each removal drops its own
                // item.
                int at = i;
                result.Add((g.Items[i].Describe(), () =>
                {
                    List<FilterNode> rest = g.Items.Where((_, j) => j != at).ToList();
                    // The remaining items are rebuilt. None leaves no filter, one leaves that node
                    // alone, and more leave a new group. For example, dropping index 1 of three
                    // items keeps items 0 and 2 as a group, and dropping one of two keeps the
                    // other bare.
                    _filter = rest.Count == 0 ? null : rest.Count == 1 ? rest[0] : new FilterGroup(rest);
                }));
            }
        }
        else if (_filter is not null)
            result.Add((_filter.Describe(), () => _filter = null));

        // The keys are copied because each removal action edits the dictionary.
        foreach (string column in _quick.Keys.ToList())
        {
            string col = column;
            result.Add((_quick[col].Describe(), () =>
            {
                _quick.Remove(col);
                _quickText.Remove(col);
                // Dropping a quick filter also clears its typed text. Columns are rebuilt only
                // while the filter row is showing.
                if (FilterRowToggle.IsChecked == true) BuildColumns();
            }));
        }

        foreach (string column in _headerFilters.Keys.ToList())
        {
            string col = column;
            result.Add((_headerFilters[col].Describe(), () =>
            {
                _headerFilters.Remove(col);
                // Dropping a header filter always rebuilds the columns.
                BuildColumns();
            }));
        }
        return result;
    }

    /// <summary>Lets files and folders be dropped on the window to open or import them.</summary>
    void SetUpFileDrop()
    {
        AllowDrop = true;
        // Preview events let the window see the drag before its child controls do.
        PreviewDragEnter += FileDrag_Over;
        PreviewDragOver += FileDrag_Over;
        // Leaving hides the hint only after 150 ms. A drag-over event stops the timer, so crossing
        // from one child element to another does not make the hint flicker.
        _dropHintTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _dropHintTimer.Tick += (_, _) => HideDropHint();
        PreviewDragLeave += (_, _) =>
        {
            if (DropHint.Visibility == Visibility.Visible)
            {
                _dropHintTimer.Stop();
                _dropHintTimer.Start();
            }
        };
        PreviewDrop += FileDrop;
        PreviewMouseMove += (_, _) =>
        {
            if (DropHint.Visibility == Visibility.Visible) HideDropHint();
        };
    }

    void HideDropHint()
    {
        _dropHintTimer?.Stop();
        DropHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only file-drop data gives paths; any other dragged data gives null.
    /// </summary>
    static string[]? DraggedPaths(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

    void FileDrag_Over(object sender, DragEventArgs e)
    {
        string[]? paths = DraggedPaths(e);
        // A drag that carries no files is left unhandled and shows no hint.
        if (paths is not { Length: > 0 }) return;
        DropPlan plan = PlanDrop(paths);
        // A drop that can't be used is refused with no effect and drawn with the danger brush; any
        // other drop is offered as a copy.
        e.Effects = plan.Kind == DropKind.None ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
        _dropHintTimer?.Stop();
        DropHintIcon.Text = plan.Kind switch { DropKind.None => "\uE711", DropKind.Project => "\uE838", _ => "\uE896" };
        DropHintIcon.Foreground = (System.Windows.Media.Brush)FindResource(plan.Kind == DropKind.None ? "Danger" : "Brand");
        DropHintTitle.Text = plan.Title;
        DropHintText.Text = plan.Text;
        DropHint.Visibility = Visibility.Visible;
    }

    void FileDrop(object sender, DragEventArgs e)
    {
        HideDropHint();
        string[]? paths = DraggedPaths(e);
        if (paths is not { Length: > 0 }) return;
        e.Handled = true;
        DropPlan plan = PlanDrop(paths);
        // An unusable drop is explained on the status line rather than in a dialog.
        if (plan.Kind == DropKind.None)
        {
            StatusText.Text = plan.Title + " " + plan.Text;
            return;
        }
        // The window is still mid-drag; act once it's back at rest.
        Dispatcher.BeginInvoke(() =>
        {
            Activate();
            // The plan's kind picks the action: a project opens, a folder imports, and anything
            // else starts an import with the plan's image setting.
            if (plan.Kind == DropKind.Project) OpenProject(plan.Project);
            else if (plan.Kind == DropKind.Folder) ImportFolder(plan.Data);
            else StartImport(plan.Data, plan.Image);
        });
    }

    /// <summary>Open a path handed to the program: a project file opens, a folder or other
    /// importable file imports, anything else is explained.</summary>
    public void OpenPath(string path)
    {
        // This uses the same planning as a drop, but an unusable path is explained in a dialog,
        // with the plan's text.
        DropPlan plan = PlanDrop([path]);
        switch (plan.Kind)
        {
            case DropKind.Project: OpenProject(plan.Project); break;
            case DropKind.Folder: ImportFolder(plan.Data); break;
            case DropKind.Import: StartImport(plan.Data, plan.Image); break;
            default:
                IdDialog.Show(this, IdDialogKind.Information, "That file can't be opened here",
                    plan.Text);
                break;
        }
    }

    /// <summary>
    /// The window counts as busy exactly while the busy overlay is visible.
    /// </summary>
    bool IsBusy => BusyOverlay.Visibility == Visibility.Visible;
}

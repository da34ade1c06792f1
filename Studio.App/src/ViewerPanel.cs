using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Imaging.Scripts;
using Studio.Media;

namespace Studio.App;

public partial class ViewerPanel : UserControl
{
    public Func<string, string>? LayerText { get; set; }

    /// <summary>The host opening the "set up layers" dialog.</summary>
    public event EventHandler? SetUpLayersRequested { add { } remove { } }

    /// <summary>The name convention the analyst has picked, empty for the converted name.</summary>
    public string CurrentLayer => "";

    public void RefreshLayers()
    {

        // The tools shown when the file is a picture, with the kind of box the next
        // drag will draw. The ToolTip names the words rather than the family, since
        // the words are what makes one box's legend differ from another's.
        var text = _kind == "text";
        // A white swatch marks text boxes and a black one marks black boxes, matching the fill
        // drawn on the page.
        RedactSwatch.Background = text ? Brushes.White : Brushes.Black;
        RedactSwatch.ToolTip = text ? $"Text box: {_boxText}" : "Black box";
        RedactButton.ToolTip = (text ? $"Redact with text boxes ({_boxText})" : "Redact with black boxes")
            + ": drag across the page to draw a box. Right-click a box to remove it.";
        // Every drawing and search tool needs the store, so all of them are enabled or disabled
        // together.
        foreach (var button in new UIElement[] { RedactButton, RedactTypeButton, WholePageButton, UndoBoxButton, ClearPageButton, FindTools })
            button.IsEnabled = Redactions != null;

        ShowRedactions();
    }

    /// <summary>
    /// The kind the next drag draws: <c>black</c> for a blacked-out box, <c>text</c> for a
    /// white box with the analyst's own words.
    /// </summary>
    public string BoxKind => _kind;

    /// <summary>
    /// Asks which kind of box to draw: the black one, or a white one with words the analyst
    /// types, such as Privileged, Confidential, Personal information, or P5 for an
    /// exemption. The menu lists each kind with a swatch, so the choice reads at a glance.
    /// </summary>
    private void RedactType_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = RedactButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var black = new MenuItem { Header = "Black box", IsCheckable = true, IsChecked = _kind == "black", ToolTip = "A plain black box" };
        black.Icon = Swatch(Brushes.Black);
        // Choosing black keeps the last words, so switching back to a text box offers them again.
        black.Click += (_, _) => { _kind = "black"; RefreshLayers(); };

        var text = new MenuItem { Header = _kind == "text" ? $"Text box: {_boxText}" : "Text box…", IsCheckable = true, IsChecked = _kind == "text", ToolTip = "A white box with your own words in black, such as Privileged" };
        text.Icon = Swatch(Brushes.White);
        text.Click += (_, _) => AskBoxText();

        menu.Items.Add(black);
        menu.Items.Add(text);

        // Editing the words is only offered once a text box is chosen, otherwise the menu
        // shows the bare command and the prompt opens when the box is picked.
        if (_kind == "text")
        {
            var words = new MenuItem { Header = "Change the words…" };
            words.Click += (_, _) => AskBoxText();
            menu.Items.Add(words);
        }

        menu.IsOpen = true;
    }

    private static Border Swatch(Brush fill) => new()
    {
        Width = 12, Height = 12, Background = fill,
        BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
    };

    /// <summary>Asks for the words a new text box prints, then chooses that box kind.</summary>
    private void AskBoxText()
    {
        var words = IdDialog.Ask(Window.GetWindow(this), "Text box",
            "The words written in each text box you draw, such as Privileged or Personal information.",
            _boxText, "Use these words");
        // A cancelled or blank answer keeps the previous words and kind. The tools are still
        // refreshed.
        if (words is not null && words.Trim().Length > 0) { _boxText = words.Trim(); _kind = "text"; }
        RefreshLayers();

        // Choosing the words is what the analyst came for, so drawing is switched on too.
        if (!_redactMode) RedactMode_Click(this, new());
    }

    /// <summary>The words a new box carries: the chosen text, or nothing for a black box.</summary>
    private string NewBoxLabel => _kind == "text" ? _boxText : "";

    // One click blacks out the whole page: a box over all of it, of the kind chosen.
    private void WholePage_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null || Redactions is null || _bitmap is null) return;
        // The values 0, 0, 1, 1 in page fractions cover the whole page at any size.
        Redactions.Add(_doc.RowId, _page, 0, 0, 1, 1, NewBoxLabel, "drawn", "", _kind);
        ImagesTab.IsChecked = true; // the analyst judges the page in its own tab
        AfterChange();
    }

    // Undoes the last redaction made to this document, whichever way it was made (drawn,
    // whole page, or Find & Redact).
    private void UndoBox_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null || Redactions is null) return;
        var last = Redactions.For(_doc.RowId).OrderByDescending(r => r.Id).FirstOrDefault();
        if (last is null) return;
        Redactions.Remove(last.Id);
        // The view only navigates when the undone box's page is within the document's page count.
        if (last.Page != _page && last.Page < _doc.Pages.Count) GoToPage(last.Page); // show the page it came off
        AfterChange();
    }

    // Removes the boxes on the page being shown, after asking once when there is more
    // than one, so a page is not redone box by box.
    private void ClearPage_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null || Redactions is null) return;
        var boxes = Redactions.For(_doc.RowId).Where(r => r.Page == _page).ToList();
        if (boxes.Count == 0) return;
        // A single box is removed without asking. Only two or more need confirming.
        if (boxes.Count > 1 && IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question,
            $"Remove the boxes on this page?",
            $"All {boxes.Count} boxes on page {_page + 1} are taken away.",
            "Remove them", null, "Cancel") != IdDialogChoice.Primary) return;

        foreach (var r in boxes) Redactions.Remove(r.Id);
        AfterChange();
    }

    private void FindRedactBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking the key handled stops the Enter going on to any default button.
        e.Handled = true; // the Enter searches, as clicking Find & Redact does
        FindRedact_Click(sender, new());
    }

    /// <summary>
    /// Finds the typed text on every page and draws a box over each place it is found.
    /// The search is the part that takes the time, so it runs off the thread, and each box
    /// is added with the page it was found on.
    /// </summary>
    private async void FindRedact_Click(object sender, RoutedEventArgs e)
    {
        var doc = _doc;
        if (doc is null || Redactions is null) return;
        var term = FindRedactBox.Text.Trim();
        if (term.Length == 0) return;

        if (doc.Pages.Count == 0)
        {
            // A container with no page images has nothing the pixels can be read from,
            // so the search would come out empty for a reason the analyst cannot see.
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information, "No page images",
                $"{doc.DocId} has no page images to search.", "OK");
            return;
        }

        // A search still running is cancelled, so only the latest term's results are applied.
        _finding?.Cancel();
        var cancel = new CancellationTokenSource();
        _finding = cancel;

        // The kind is read before the search starts, so changing it while the
        // pages are being read does not change the boxes already on the way.
        var kind = _kind;
        var label = NewBoxLabel;
        FindTools.IsEnabled = false;
        // The count is formatted with separators, and the plural drops its "s" for a single page.
        PageText.Text = $"Looking for “{term}” on {doc.Pages.Count:N0} page{(doc.Pages.Count == 1 ? "" : "s")}…";

        try
        {
            var found = await Task.Run(
                () => FindAndRedact.FindOnPages(doc, term, true, cancel.Token), cancel.Token);
            // The results are dropped if this search was cancelled or the pane moved to another
            // document while the pages were read. Otherwise the boxes would land on a document
            // that is no longer shown.
            if (cancel.IsCancellationRequested || !ReferenceEquals(_doc, doc)) return;

            int added = 0;
            foreach (var (page, box) in found)
            {
                // Add may hand back null. Only boxes it actually stored are counted.
                if (Redactions.Add(doc.RowId, page, box.Left, box.Top, box.Width, box.Height,
                    label, "found", "", kind) is not null) added++;
            }

            // Move to the page that matched, so the boxes are seen where they are.
            if (added > 0 && found[0].Item1 != _page) GoToPage(found[0].Item1);

            AfterChange();

            if (added == 0)
            {
                IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information, "Not found",
                    $"“{term}” wasn't found on {doc.DocId}'s pages.", "OK");
                return;
            }
            PageText.Text += $"  ·  {added} found";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Warning, "Couldn't search the pages", ex.Message, "OK");
        }
        finally
        {
            // The field is cleared only if it still holds this search. A newer search that
            // replaced it keeps its own source.
            if (ReferenceEquals(_finding, cancel)) _finding = null;
            FindTools.IsEnabled = Redactions != null;
            // A cancelled search skips the redraw. The search that replaced it, or the new
            // document, does its own.
            if (!cancel.IsCancellationRequested) ShowRedactions(); // the page may have moved the boxes
        }
    }

    #region Media redaction

    /// <summary>The store of the zones marked in recordings, handed over by the host.</summary>
    public MediaRedactionStore? MediaRedactions { get; set; }

    /// <summary>A marked zone was added, taken back, or the project moved.</summary>
    public event EventHandler? MediaRedactionsChanged;

    /// <summary>The recording view the pane is showing, if there is one.</summary>
    internal MediaRedactView? MediaView => MediaHost.Child as MediaRedactView;

    /// <summary>
    /// Transcribes a recording and hands back the document it produced. Null on a pane that
    /// has no source for one, which leaves the tool off.
    /// </summary>
    public Func<Document, IProgress<RunProgress>, Task<Document?>>? Transcribe { get; set; }

    private static bool IsRecording(string path) => MediaFiles.IsMedia(path);

    private void ShowMedia(string path)
    {
        var doc = _doc;
        if (doc is null) return;

        // The zones and the transcription are offered only while the redaction tools are showing.
        bool redacting = EditTools.Visibility == Visibility.Visible;
        // With the redaction tools hidden, the view gets no store and no transcriber, so zones and
        // transcription stay off.
        var store = redacting ? MediaRedactions : null;
        var transcribe = redacting ? Transcribe : null;
        // The transcription can take long. The shown document is compared by DocId afterwards, so
        // a pane that has moved on is not switched back.
        async Task<bool> produce(IProgress<RunProgress> progress)
        {
            // The value false tells the view that nothing was produced.
            var produced = transcribe == null ? null : await transcribe(doc, progress);
            if (produced == null) return false;

            // When the pane is still on the same document, it shows the transcribed version
            // with the transcript brought into view.
            if (_doc?.DocId == doc.DocId)
            {
                _transcriptIntoView = doc.DocId;
                ShowDocument(produced);
            }
            return true;
        }

        MediaHost.Child = new MediaRedactView(store, doc, path, () => MediaRedactionsChanged?.Invoke(this, EventArgs.Empty),
            transcribe == null ? null : produce)
        {
            TranscriptIntoView = _transcriptIntoView == doc.DocId,
        };
        // The flag is used once. Only the view built right after a transcription scrolls to the
        // transcript.
        _transcriptIntoView = null;
        MediaHost.Visibility = Visibility.Visible;
    }

    private void HideMedia()
    {
        MediaHost.Child = null;
        MediaHost.Visibility = Visibility.Collapsed;
    }
    #endregion

    #region Box redaction on a scanned page

    public RedactionStore? Redactions { get; set; }

    // Reports a change of the drawn boxes (add, remove, undo, clear), so the bundle
    // preview can pick them up. The host redraws the open page itself; this is for the
    // rest that want to know one was drawn or taken back.
    public event EventHandler? RedactionsChanged;

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }

    // Redaction is a mode, since a drag has to be free to draw a box. Switching it on
    // hands the drag to the drawing surface.
    private void RedactMode_Click(object sender, RoutedEventArgs e)
    {
        // A toggle. It can only switch on while a redaction store is present, so with no store
        // every click leaves the mode off.
        _redactMode = !_redactMode && Redactions != null;
        RedactButton.Background = _redactMode ? ModeOn : Brushes.Transparent;
        RedactButton.BorderBrush = _redactMode ? ModeEdge : Brushes.Transparent;
        RedactButton.BorderThickness = new Thickness(_redactMode ? 1 : 0);
        RedactButtonText.Text = _redactMode ? "Stop redacting" : "Redact";
        // A transparent background makes the canvas hit-testable, so it receives the drag. A null
        // background lets clicks fall through to the page beneath.
        RedactLayer.Background = _redactMode ? Brushes.Transparent : null;
        RedactLayer.Cursor = _redactMode ? Cursors.Cross : null;
        if (_redactMode) ImagesTab.IsChecked = true; // the analyst marks this page's own boxes
    }

    // The boxes drawn on the open page, each its own border over the picture. They are
    // redrawn from the ledger after a drag, an undo, or any other change, so this does no
    // bookkeeping of its own to drift from what is saved. Each box carries its own context
    // menu, so a single one can be removed without undoing the page's last action too.
    private void ShowRedactions()
    {
        RedactLayer.Children.Clear();
        RedactLayer.Width = PageImage.Width;
        RedactLayer.Height = PageImage.Height;
        // The layer is sized and emptied before the early return, so with no document, store or
        // picture it shows no stale boxes.
        if (_doc is null || Redactions is null || _bitmap is null || double.IsNaN(PageImage.Width)) return;

        var boxes = Redactions.For(_doc.RowId).Where(r => r.Page == _page).ToList();
        foreach (var r in boxes)
        {
            // Stored values are fractions of the page. A width of 0.25 on an 800-pixel image is
            // 200 pixels. The floor of 1 keeps a very thin box visible and clickable.
            var w = Math.Max(1, r.Width * PageImage.Width);
            var h = Math.Max(1, r.Height * PageImage.Height);

            // The kind picks the colour: a black box hides what is under it, a text box is
            // white with the analyst's words in black, sized to finish before the edge.
            string legend = r.IsTextBox ? r.Label : "";
            bool text = r.IsTextBox;

            // The words sit centred inside the box, sized to fill it without bleeding
            // past the edge: a narrow box gets small words, a wide low one large words.
            // The width of the box is left to the page rather than a fixed font, so a row
            // far wider than tall still carries its words, only smaller.
            var box = new Border
            {
                Width = w,
                Height = h,
                Background = text ? TextBoxFill : BoxFill,
                BorderBrush = BoxEdge,
                BorderThickness = new Thickness(1.5),
                Tag = r,
                ToolTip = (text ? "Text box" : "Black box") + (legend.Length > 0 ? $": {legend}" : "")
                    + (r.Source == "found" ? ", found by searching" : "") + ". Right-click to remove it.",
                Child = new Viewbox
                {
                    StretchDirection = StretchDirection.DownOnly,
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = legend,
                        FontWeight = FontWeights.Bold,
                        FontSize = Math.Clamp(h * 0.45, 8, 18),
                        Margin = new Thickness(3, 0, 3, 0),
                        Foreground = text ? Brushes.Black : Brushes.White,
                    },
                },
            };

            var menu = new ContextMenu();
            var remove = new MenuItem { Header = "Remove this box" };
            remove.Click += (_, _) => RemoveBox(r);
            menu.Items.Add(remove);

            var clear = new MenuItem { Header = "Remove every box on this page" };
            clear.Click += (_, _) =>
            {
                foreach (var other in boxes) Redactions.Remove(other.Id);
                AfterChange();
            };
            menu.Items.Add(clear);

            box.ContextMenu = menu;
            Canvas.SetLeft(box, r.Left * PageImage.Width);
            Canvas.SetTop(box, r.Top * PageImage.Height);
            RedactLayer.Children.Add(box);
        }

        // The page carries the number of boxes drawn on it, so it can be read without
        // having to find the page that holds them.
        if (_doc.Pages.Count > 0 && _page < _doc.Pages.Count)
        {
            PageText.Text = $"Page {_page + 1:N0} of {_doc.Pages.Count:N0}"
                + (boxes.Count > 0 ? $"  ·  {boxes.Count} box{(boxes.Count == 1 ? "" : "es")}" : "");
            // The page identifier heads the tooltip, with the number of boxes added when the page
            // has any.
            PageText.ToolTip = _doc.Pages[_page].Identifier + (boxes.Count > 0 ? $": {boxes.Count} redaction{(boxes.Count == 1 ? "" : "s")}" : "");
        }
    }

    private void RemoveBox(Redaction r)
    {
        Redactions?.Remove(r.Id);
        AfterChange();
    }

    private void AfterChange()
    {
        ShowRedactions();
        RedactionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RedactLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_redactMode || _bitmap is null) return;
        // A drag that begins on one of the redaction boxes themselves is not a new box.
        if (e.OriginalSource is FrameworkElement fe && fe.Tag is Redaction) return;

        _dragStart = e.GetPosition(RedactLayer);
        _dragBox = new Rectangle
        {
            Stroke = DrawEdge,
            StrokeThickness = 1.5,
            StrokeDashArray = [4, 2],
            Fill = Freeze(new SolidColorBrush(Color.FromArgb(51, 15, 82, 87))),
        };
        Canvas.SetLeft(_dragBox, _dragStart.Value.X);
        Canvas.SetTop(_dragBox, _dragStart.Value.Y);
        RedactLayer.Children.Add(_dragBox);
        // The mouse is captured so the button-up still reaches the layer when the drag ends
        // outside it, and the box is always finished.
        RedactLayer.CaptureMouse();
        e.Handled = true;
    }

    private void RedactLayer_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || _dragBox is null) return;
        var now = e.GetPosition(RedactLayer);
        Canvas.SetLeft(_dragBox, Math.Min(start.X, now.X));
        Canvas.SetTop(_dragBox, Math.Min(start.Y, now.Y));
        _dragBox.Width = Math.Abs(now.X - start.X);
        _dragBox.Height = Math.Abs(now.Y - start.Y);
    }

    private void RedactLayer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } start) return;
        RedactLayer.ReleaseMouseCapture();
        var end = e.GetPosition(RedactLayer);
        // The drag state is cleared before the box is stored, so a later move event cannot grow a
        // rectangle that is already done.
        _dragStart = null;
        _dragBox = null;

        // The box is normalised against the size of the redaction layer, which is the
        // picture, so it means the same thing at any zoom.
        var width = RedactLayer.Width;
        var height = RedactLayer.Height;
        // Both sides must pass 4 pixels. A plain click or a thin stray drag adds nothing. The box
        // is stored as fractions of the picture: a drag from x 100 to 300 on an 800-wide layer
        // gives left 0.125 and width 0.25.
        if (_doc is not null && Redactions is not null && width > 0 && height > 0
            && Math.Abs(end.X - start.X) > 4 && Math.Abs(end.Y - start.Y) > 4)
        {
            Redactions.Add(_doc.RowId, _page,
                Math.Min(start.X, end.X) / width, Math.Min(start.Y, end.Y) / height,
                Math.Abs(end.X - start.X) / width, Math.Abs(end.Y - start.Y) / height,
                _kind == "text" ? _boxText : "", "drawn", "", _kind);
        }
        // This runs even when no box was added, because ShowRedactions clears the layer and so
        // takes away the dashed drag rectangle.
        AfterChange();
        e.Handled = true;
    }

    private void CancelDrag()
    {
        // With no drag under way there is nothing to release or redraw.
        if (_dragStart is null) return;
        _dragStart = null;
        RedactLayer.ReleaseMouseCapture();
        ShowRedactions();
    }
    #endregion

    #region Related emails
    // The project the open document sits in, so its thread and its near-dupes can be read back
    // out of it. Set by the host with the same project the tree and the transform are working
    // in; null leaves both tabs off, as on the redaction case where there is no project.
    public string? RelatedProjectPath { get; set; }

    /// <summary>
    /// Reads the thread and the near-dupe group of the document now shown, and shows the tabs
    /// that have something behind them. A checked tab left with nothing to show hands over to
    /// another tab.
    /// </summary>
    private void RelatedDocumentShown(Document? doc)
    {
        EnsureRelatedTabs();
        if (_threadTab is null || _dupesTab is null) return;

        string? thread = null, group = null;
        if (doc is not null && RelatedProjectPath is not null)
        {
            thread = Text(doc, ["Email Thread ID", "Email Thread ID 2"]);
            group = Text(doc, ["Near-Dupe Group", "Near-Dupe Group 2"]);
        }
        _threadId = thread;
        _groupId = group;
        _threadTab.Visibility = thread is null ? Visibility.Collapsed : Visibility.Visible;
        _dupesTab.Visibility = group is null ? Visibility.Collapsed : Visibility.Visible;
        // && binds tighter than ||, so this asks whether either checked tab has lost its value.
        if (_threadTab.IsChecked == true && thread is null || _dupesTab.IsChecked == true && group is null) PickTab();
    }

    /// <summary>The first of the named columns the document has a value in, or null.</summary>
    private static string? Text(Document doc, string[] names)
        => names.Select(n => doc[n] as string)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>Rebuilds both tabs from the project again, so a transform that has just
    /// run shows its own column rather than the columns the pane last read.</summary>
    public void RelatedChanged()
    {
        if (_doc is null || RelatedProjectPath is null) return;
        try
        {
            // The project is opened for this read only and disposed at once. _doc is replaced only
            // when the document is still found there.
            using var project = Project.Open(RelatedProjectPath);
            // The document's own columns are read again from the project, so its thread and
            // group are the ones just written rather than the pane's remembered copy.
            var fresh = project.Documents.Find(_doc.DocId);
            if (fresh is not null) _doc = fresh;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The columns of the document already shown are enough.
        }
        RelatedDocumentShown(_doc);
        RefreshViews();
    }

    /// <summary>Builds the two tabs and the host they show in, once.</summary>
    private void EnsureRelatedTabs()
    {
        // The tabs are siblings of the Translation tab, so its panel is the one to add them
        // to: no second layout pass, and they leave with the document.
        if (_threadTab != null || TranslationTab.Parent is not Panel panel || ChatHost.Parent is not Panel chat) return;

        var tabStyle = (Style)FindResource("ViewTab");
        _threadTab = new RadioButton { Content = "Thread", Style = tabStyle, Visibility = Visibility.Collapsed,
            ToolTip = "The email conversation this email is part of, with the inclusive emails marked" };
        _dupesTab = new RadioButton { Content = "Near-dupes", Style = tabStyle, Visibility = Visibility.Collapsed,
            ToolTip = "Documents whose text is mostly the same as this one, and what differs" };
        _threadTab.Checked += Tab_Checked;
        _dupesTab.Checked += Tab_Checked;
        panel.Children.Add(_threadTab);
        panel.Children.Add(_dupesTab);

        _relatedHost = new Border { Background = Brushes.White, Visibility = Visibility.Collapsed };
        chat.Children.Add(_relatedHost);
    }

    /// <summary>Whether either of the two tabs is checked on this pane.</summary>
    private bool RelatedTabShown => _threadTab?.IsChecked == true || _dupesTab?.IsChecked == true;

    /// <summary>
    /// Shows the related host when either of the two tabs is checked, and builds the one
    /// that is; a tab nobody has clicked is not built.
    /// </summary>
    private bool RefreshRelated()
    {
        // Before the tabs are built there is no host, so nothing is shown.
        if (_relatedHost is null) return false;
        bool shown = _doc != null && RelatedTabShown;
        _relatedHost.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return false;

        // Only the checked tab is built.
        if (_threadTab?.IsChecked == true) LoadThread();
        else LoadDupes();
        return true;
    }
    #endregion
}

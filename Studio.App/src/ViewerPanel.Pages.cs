/*
 * Shows the open document's page images, paging, zoom and rotation, switches between the viewer's
 * tabs, and loads the translation tab with its side-by-side original and its find box.
 * ShowDocument resets the per-document state and calls Refresh. RefreshViews then sets which views
 * are visible and calls one loader for the checked tab. The page and translation loaders run
 * asynchronously, and each takes a new value of the shared _version counter, so a result that
 * comes back after a newer load or a document change is dropped. StepDocument raises
 * DocumentStepRequested with _openAtEnd set, so a ShowDocument call made during that event opens
 * the document at its last page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Studio.Core.Model;

namespace Studio.App;

/// <summary>
/// The viewer for the open document: its page images, text, translation, native file and chat,
/// one tab at a time.
/// </summary>
public partial class ViewerPanel
{
    private ExhibitSettings _exhibit = new();
    private Studio.Imaging.ExhibitDesign _exhibitDesign = Studio.Imaging.ExhibitDesign.BuiltIn[0].Copy();
    private List<Studio.Imaging.ExhibitDesign> _exhibitStyles = new();
    private string _kind = "black";
    private string _boxText = "Privileged";
    private IReadOnlyList<ProducedCopy> _produced = Array.Empty<ProducedCopy>();
    private bool _registerAsBreak = true;
    private string _rawText = "";
    private int _hitAt = -1;
    private List<(int Start, int Length)> _hits = new();
    /// <summary>
    /// Index into _translationHits of the selected hit; -1 means none is selected yet, so the next
    /// forward Enter selects the first hit.
    /// </summary>
    private int _translationHitAt = -1;
    private List<(int Start, int Length)> _translationHits = new();
    /// <summary>
    /// Scale from image pixels to on-screen size; while _fit is true, ApplyZoom works it out again
    /// from the viewport width.
    /// </summary>
    private double _zoom = 1;
    private bool _fit = true;

    public IReadOnlyList<string> LongTextFields { get; set; } = Array.Empty<string>();

    public event EventHandler? CloseRequested;
    public event EventHandler<int>? DocumentStepRequested;
    public event EventHandler<int>? TurnRequested;

    public ViewerPanel()
    {
        InitializeComponent();
        // Each key case returns as soon as it handles the key, so Escape during a drag is checked
        // first and takes priority over the others.
        PreviewKeyDown += (_, e) =>
        {
            bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
            if (e.Key == Key.Escape && _dragStart.HasValue)
            {
                CancelDrag();
                e.Handled = true;
                return;
            }

            // Alt+Left / Alt+Right turn the view of the page.
            if (e.Key == Key.System && Keyboard.Modifiers == ModifierKeys.Alt
                && e.SystemKey is (Key.Left or Key.Right) && ImagesTab.IsChecked == true)
            {
                // WPF reports Alt combinations as Key.System, with the real key in SystemKey.
                // Adding 270 is a quarter turn back kept within 0 to 359; for example, 0 becomes
                // 270 and 90 becomes 0.
                _rotation = (_rotation + (e.SystemKey == Key.Right ? 90 : 270)) % 360;
                PageFrame.LayoutTransform = new RotateTransform(_rotation);
                ApplyZoom();
                e.Handled = true;
                return;
            }

            if (ctrl && e.Key == Key.P && _doc?.Pages is { Count: > 0 })
            {
                Print();
                e.Handled = true;
                return;
            }

            // Ctrl+PageUp/PageDown steps between documents from any tab, but PageUp/PageDown alone
            // pages only when the images tab is showing.
            if (e.Key is not (Key.PageUp or Key.PageDown))
                return;
            if (!ctrl && ImagesTab.IsChecked != true)
                return;

            bool forward = e.Key == Key.PageDown;
            if (ctrl)
                StepDocument(forward ? 1 : -1, false);
            else if (forward)
                NextPage_Click(this, e);
            else
                PrevPage_Click(this, e);
            e.Handled = true;
        };
        ShowDocument(null);
    }

    public Document? CurrentDocument => _doc;

    public int CurrentPage => _page;

    public bool ReadOnlyView
    {
        get => EditTools.Visibility != Visibility.Visible;
        set => EditTools.Visibility = FindTools.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool NativeCovered
    {
        set => NativeWeb.Covered = value;
    }

    public void ShowDocument(Document? doc)
    {
        _doc = doc;
        // _openAtEnd is true only while StepDocument is raising its event; for a 12-page document
        // reached by paging back, the view starts on index 11.
        _page = _openAtEnd && doc?.Pages is { Count: > 0 } ? doc.Pages.Count - 1 : 0;
        _rotation = 0;
        DocText.Text = doc?.DocId ?? "";
        NativeHost.Unload();
        NativeWeb.Clear();
        HideMedia();
        _sheetPath = null;
        PageFrame.LayoutTransform = Transform.Identity;
        EmptyMessage.Visibility = doc is null ? Visibility.Visible : Visibility.Collapsed;
        ExhibitDocumentShown();
        ChatDocumentShown(doc);
        RelatedDocumentShown(doc);
        UpdateTabs(doc);
        Refresh();
        FillThumbs();
    }

    public void GoToPage(int index)
    {
        if (_doc is null || _doc.Pages.Count == 0)
            return;
        // Out-of-range indexes are clamped rather than rejected; asking for page 15 of a 10-page
        // document shows page index 9.
        _page = Math.Clamp(index, 0, _doc.Pages.Count - 1);
        LoadPage();
    }

    private void StepDocument(int step, bool atEnd)
    {
        _openAtEnd = atEnd;
        try
        {
            DocumentStepRequested?.Invoke(this, step);
        }
        finally
        {
            // The reset is in finally, so a throwing handler can't leave later ShowDocument calls
            // opening at the last page.
            _openAtEnd = false;
        }
    }

    private void PrevDoc_Click(object sender, RoutedEventArgs e) => StepDocument(-1, false);

    private void NextDoc_Click(object sender, RoutedEventArgs e) => StepDocument(1, false);

    /// <summary>
    /// 270 degrees is sent as a quarter turn to the left, matching the Alt+Left handling above.
    /// </summary>
    private void TurnLeft_Click(object sender, RoutedEventArgs e) => TurnRequested?.Invoke(this, 270);

    private void TurnRight_Click(object sender, RoutedEventArgs e) => TurnRequested?.Invoke(this, 90);

    private void Refresh()
    {
        // The translation tab can't stay selected for a document with no translation path, so the
        // view falls back to the text tab.
        if (_doc is not null && TranslationTab.IsChecked == true && TranslationPath(_doc) is null)
        {
            TextTab.IsChecked = true;
            // When the switch takes effect, Tab_Checked has already run, and it refreshes unless a
            // tab is being picked; returning avoids a second refresh. If the check did not take,
            // the views are refreshed here instead.
            if (TextTab.IsChecked == true && TranslationTab.IsChecked != true)
                return;
        }
        RefreshViews();
    }

    private void RefreshViews()
    {
        ImagesView.Visibility = ImagesTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TextView.Visibility = TextTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NativeView.Visibility = NativeTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (NativeTab.IsChecked != true)
            HideMedia();
        TranslationView.Visibility = TranslationTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ChatHost.Visibility = ChatTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateTranslationTab();

        bool shownElsewhere = RefreshRelated();
        // The compound assignment still calls RefreshProduced when RefreshRelated has already
        // returned true.
        shownElsewhere |= RefreshProduced();

        if (_doc is null)
        {
            // Bumping the version makes any page or translation load still in flight discard its
            // result.
            _version++;
            ImagesView.Visibility = TextView.Visibility = NativeView.Visibility
                = TranslationView.Visibility = ChatHost.Visibility = Visibility.Collapsed;
            _bitmap = null;
            PageImage.Source = null;
            PageText.Text = "";
            TextBody.Text = "";
            return;
        }
        if (shownElsewhere)
            return;

        // Only the visible tab is loaded; the final else covers the native tab.
        if (ChatTab.IsChecked == true)
            LoadChat();
        else if (ImagesTab.IsChecked == true)
            LoadPage();
        else if (TextTab.IsChecked == true)
            LoadText(false);
        else if (TranslationTab.IsChecked == true)
            LoadTranslation();
        else
            LoadNative();
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        RememberTab(sender);
        if (_pickingTab)
            return;
        if (IsInitialized && EmptyMessage is not null)
            Refresh();
    }

    private void SelectThumb()
    {
        if (ThumbStrip.Visibility != Visibility.Visible || _page >= ThumbStrip.Items.Count)
            return;

        // The flag stops the SelectionChanged raised by this programmatic selection from calling
        // GoToPage again.
        _syncingThumbs = true;
        ThumbStrip.SelectedIndex = _page;
        ThumbStrip.ScrollIntoView(ThumbStrip.SelectedItem);
        _syncingThumbs = false;
    }

    private void ThumbStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingThumbs || ThumbStrip.SelectedIndex < 0)
            return;
        GoToPage(ThumbStrip.SelectedIndex);
    }

    private async void LoadPage()
    {
        Document? doc = _doc;
        if (doc is null)
            return;
        // This load's version is captured so the checks after each await can tell whether a newer
        // load has started.
        int version = ++_version;
        // The landing request is taken once and cleared; null leaves the scroll position alone,
        // while true or false scrolls to the bottom or top after the image is shown.
        bool? land = _landAtEnd;
        _landAtEnd = null;

        if (doc.Pages.Count == 0)
        {
            PageText.Text = "No pages";
            ShowImageMessage("This document has no pages.");
            return;
        }

        Studio.Core.Model.Page page = doc.Pages[_page];
        PageText.Text = $"Page {_page + 1:N0} of {doc.Pages.Count:N0}";
        PageText.ToolTip = page.Identifier;
        SelectThumb();
        if (string.IsNullOrWhiteSpace(page.ImagePath))
        {
            ShowImageMessage(page.Identifier + " has no image file linked to it.");
            return;
        }

        // Pages that share one multi-page file are its frames, in order.
        int frame = doc.Pages.Take(_page)
            .Count(p => string.Equals(p.ImagePath, page.ImagePath, StringComparison.OrdinalIgnoreCase));
        string path = page.ImagePath;
        try
        {
            // Decoding runs off the UI thread. Decode freezes its bitmap, which lets the result be
            // used back on the UI thread.
            BitmapSource bitmap = await Task.Run(() => Decode(path, frame));
            if (version != _version)
                return;

            _bitmap = bitmap;
            PageImage.Source = Shown(bitmap);
            ImageMessage.Visibility = Visibility.Collapsed;
            PageFrame.Visibility = Visibility.Visible;
            ApplyZoom();
            if (land is { } atEnd)
            {
                // Layout is brought up to date so the scroll extent reflects the new image size
                // before scrolling to an end.
                ImageScroll.UpdateLayout();
                if (atEnd)
                    ImageScroll.ScrollToBottom();
                else
                    ImageScroll.ScrollToTop();
            }
            RefreshExhibit();
        }
        catch (FileNotFoundException)
        {
            // Error messages are shown only if this is still the latest load, so a stale failure
            // can't overwrite a newer page.
            if (version == _version)
                ShowImageMessage("The image isn't there:\n" + path);
        }
        catch (DirectoryNotFoundException)
        {
            if (version == _version)
                ShowImageMessage("The image's folder isn't there:\n" + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or FileFormatException or ArgumentException or InvalidOperationException
                                       or System.Runtime.InteropServices.COMException)
        {
            if (version == _version)
            {
                string extension = Path.GetExtension(path).ToLowerInvariant();
                bool heic = extension is ".heic" or ".heif";
                ShowImageMessage(heic
                    ? "This HEIC photo can't be shown until Windows has the free HEIF Image Extensions from the Microsoft Store.\n" + Path.GetFileName(path)
                    : "This image can't be shown here.\n" + Path.GetFileName(path) + "\n\n" + ex.Message);
            }
        }
    }

    private void ShowImageMessage(string message)
    {
        // Clearing _bitmap makes ApplyZoom do nothing until an image loads again.
        _bitmap = null;
        PageImage.Source = null;
        PageFrame.Visibility = Visibility.Collapsed;
        RedactLayer.Children.Clear();
        _exhibitHandles?.Hide();
        ExhibitPreviewImage.Visibility = Visibility.Collapsed;
        if (_exhibitMode)
            ExhibitHint.Text = "There's no page image here to stamp.";
        ImageMessage.Text = message;
        ImageMessage.Visibility = Visibility.Visible;
    }

    private static BitmapSource Decode(string path, int frame)
    {
        // For PDFs the frame is the page index, and the render is awaited synchronously because
        // this already runs on a worker thread.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return PdfPages.Render(path, frame, null).GetAwaiter().GetResult();

        using MemoryStream stream = new(File.ReadAllBytes(path));
        BitmapDecoder decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        // If the file has fewer frames than pages point at it, the last frame is shown instead of
        // failing.
        BitmapFrame picked = decoder.Frames[Math.Min(frame, decoder.Frames.Count - 1)];
        // 1-bit black-and-white and 1-bit indexed images are widened to 8-bit gray before being
        // copied into a writeable bitmap.
        BitmapSource source = picked.Format == PixelFormats.BlackWhite || picked.Format == PixelFormats.Indexed1
            ? new FormatConvertedBitmap(picked, PixelFormats.Gray8, null, 0)
            : picked;
        WriteableBitmap bitmap = new(source);
        bitmap.Freeze();
        return bitmap;
    }

    private void ApplyZoom()
    {
        if (_bitmap is null)
            return;

        // At 90 or 270 degrees the image's height becomes its on-screen width, so fitting uses the
        // height.
        bool turned = _rotation % 180 != 0;
        double width = _bitmap.PixelWidth;
        double height = _bitmap.PixelHeight;
        if (_fit)
        {
            // The usable width is the viewport less a 32-pixel margin, or the control width less
            // 50 before the viewport is known, and never below 50. For example, an 832-pixel
            // viewport and an upright 1600-pixel-wide image give a zoom of 0.5.
            double room = Math.Max(50, ImageScroll.ViewportWidth > 0 ? ImageScroll.ViewportWidth - 32 : ImageScroll.ActualWidth - 50);
            _zoom = room / (turned ? height : width);
            FitWholePage();
        }
        // Sizes are set before rotation; the LayoutTransform on PageFrame turns the result.
        PageImage.Width = width * _zoom;
        PageImage.Height = height * _zoom;
        ShowRedactions();
        SizeExhibitLayer();
        SyncSlider();
    }

    private void ImageScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_fit)
            ApplyZoom();
    }

    private void ImageScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Each Ctrl+wheel notch scales by 1.2 in or out and leaves fit mode.
            Zoom(e.Delta > 0 ? 1.2 : 1 / 1.2);
            e.Handled = true;
            return;
        }

        Document? doc = _doc;
        // Page flipping by wheel applies only with no modifier keys and at least two pages.
        if (Keyboard.Modifiers != ModifierKeys.None || doc?.Pages is not { Count: > 1 } || e.Delta == 0)
            return;

        // Wheeling past the top or bottom of a page flips to the next one, once enough has been pushed.
        bool down = e.Delta < 0;
        // A one-pixel tolerance treats a position within a pixel of the end as being at the edge.
        bool atEdge = down
            ? ImageScroll.VerticalOffset >= ImageScroll.ScrollableHeight - 1
            : ImageScroll.VerticalOffset <= 1;
        bool canFlip = down ? _page < doc.Pages.Count - 1 : _page > 0;
        if (!atEdge || !canFlip)
        {
            // Any scroll away from an edge, or at the first or last page, clears the accumulated
            // push.
            _wheelPush = 0;
            return;
        }

        // At an edge the wheel is consumed even when no flip happens yet.
        e.Handled = true;
        // A flip is followed by a 250 ms pause, so one long wheel gesture doesn't skip several
        // pages.
        if (Environment.TickCount64 - _wheelFlippedAt < 250)
            return;
        _wheelPush += Math.Abs(e.Delta);
        // 120 is one standard wheel notch, so one notch at the edge flips; smaller deltas of 40
        // take three events.
        if (_wheelPush < 120)
            return;

        _wheelPush = 0;
        _wheelFlippedAt = Environment.TickCount64;
        // Going down lands at the top of the next page, and going up lands at the bottom of the
        // previous one.
        _landAtEnd = !down;
        GoToPage(_page + (down ? 1 : -1));
    }

    private void Zoom(double by)
    {
        _fit = false;
        // Zoom is kept between 5% and 800%.
        _zoom = Math.Clamp(_zoom * by, 0.05, 8);
        ApplyZoom();
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(1.25);

    /// <summary>
    /// 0.8 is the reciprocal of 1.25, so zooming in then out returns to the same scale.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(0.8);

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        _fit = true;
        _fitPage = false;
        ApplyZoom();
    }

    private void Rotate_Click(object sender, RoutedEventArgs e)
    {
        _rotation = (_rotation + 90) % 360;
        PageFrame.LayoutTransform = new RotateTransform(_rotation);
        ApplyZoom();
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Paging back from the first page opens the previous document at its last page, while
        // paging forward from the last page opens the next document at its start.
        if (_doc is not null && _page <= 0)
        {
            StepDocument(-1, true);
            return;
        }
        GoToPage(_page - 1);
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is not null && _page >= _doc.Pages.Count - 1)
        {
            StepDocument(1, false);
            return;
        }
        GoToPage(_page + 1);
    }

    private void ShowTextMessage(string message)
    {
        TextBody.Text = "";
        TextBody.Visibility = Visibility.Collapsed;
        TextInfo.Text = "";
        TextMessage.Text = message;
        TextMessage.Visibility = Visibility.Visible;
    }

    private static string? TranslationPath(Document? doc) =>
        doc?["Translation Path"] as string is { Length: > 0 } path ? path : null;

    private static string? OriginalPath(Document doc, string translation)
    {
        // An explicit original-text field takes precedence. Otherwise the first text file whose
        // full path differs from the translation's, ignoring case, is used.
        if (doc["Original Text Path"] as string is { Length: > 0 } linked)
            return linked;
        return doc.TextFiles
            .Select(f => f.Path)
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)
                && !string.Equals(Path.GetFullPath(p), Path.GetFullPath(translation), StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateTranslationTab()
    {
        bool translated = TranslationPath(_doc) is not null;
        TranslationTab.Visibility = translated ? Visibility.Visible : Visibility.Collapsed;
        TranslationTab.ToolTip = "The document's translated text, on its own or side by side with the original";
    }

    private async void LoadTranslation()
    {
        Document? doc = _doc;
        if (doc is null)
            return;
        int version = ++_version;

        string? path = TranslationPath(doc);
        if (path is null)
        {
            ShowTranslationMessage("This document hasn't been translated. Use Translate (Process tab) to translate it.");
            return;
        }

        string? original = OriginalPath(doc, path);
        try
        {
            (string translated, string? originalText) = await Task.Run(() =>
                (ReadTextFile(path), original is not null && File.Exists(original) ? ReadTextFile(original) : null));
            if (version != _version)
                return;

            string? language = doc["Source Language"] as string;
            // A language recorded as "Unknown" is handled like a missing one.
            bool known = language is { Length: > 0 } && language != "Unknown";
            TranslationInfo.Text = (known ? "Translated from " + language : "Translated text")
                + $"  ·  {translated.Length:N0} characters";
            OriginalHeader.Text = known ? "Original (" + language + ")" : "Original";
            OriginalBody.Text = originalText ?? (original is null
                ? "There's no original text file linked to this document."
                : "The original text file isn't there:\n" + original);
            TranslationBody.Text = translated;
            TranslationMessage.Visibility = Visibility.Collapsed;
            TranslationBody.ScrollToHome();
            OriginalBody.ScrollToHome();
            ApplySideBySide();
            // The hit index is reset before recounting, so the next Enter starts from the first
            // hit of the new text.
            _translationHitAt = -1;
            CountTranslationHits();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (version == _version)
            {
                // A missing file or folder gets its own message, and other read errors show the
                // exception text.
                bool missing = ex is FileNotFoundException or DirectoryNotFoundException;
                ShowTranslationMessage(missing
                    ? "The translation file isn't there:\n" + path
                    : "The translation file can't be read.\n\n" + ex.Message);
            }
        }
    }

    /// <summary>A whole text file, read in the encoding it is found to be in.</summary>
    private static string ReadTextFile(string path) => File.ReadAllText(path, Studio.Formats.TextEncodings.Detect(path));

    private void ShowTranslationMessage(string message)
    {
        TranslationInfo.Text = "";
        TranslationBody.Text = OriginalBody.Text = "";
        TranslationHits.Text = "";
        TranslationMessage.Text = message;
        TranslationMessage.Visibility = Visibility.Visible;
    }

    private void SideBySide_Changed(object sender, RoutedEventArgs e) => ApplySideBySide();

    private void ApplySideBySide()
    {
        bool both = SideBySide.IsChecked == true;
        OriginalColumn.Width = both ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        OriginalPane.Visibility = TranslationSplitter.Visibility = TranslationHeader.Visibility
            = both ? Visibility.Visible : Visibility.Collapsed;
        if (both)
            SyncScroll(TranslationBody, OriginalBody);
    }

    private void TranslationBody_ScrollChanged(object sender, ScrollChangedEventArgs e) => SyncScroll(TranslationBody, OriginalBody);

    private void OriginalBody_ScrollChanged(object sender, ScrollChangedEventArgs e) => SyncScroll(OriginalBody, TranslationBody);

    /// <summary>Keeps the two side-by-side texts at the same fraction of their length.</summary>
    private void SyncScroll(TextBox from, TextBox to)
    {
        // The flag stops the ScrollChanged raised on the target from syncing back to the source.
        if (_syncingScroll || SideBySide.IsChecked != true)
            return;

        // Scrolling is matched by fraction of the scrollable range. For example, offset 300 of a
        // 600 range is halfway, which puts the other box at 500 of its 1000 range.
        double fromRange = from.ExtentHeight - from.ViewportHeight;
        double toRange = to.ExtentHeight - to.ViewportHeight;
        // If either text fits without scrolling, there is no range to match, and dividing would be
        // invalid.
        if (fromRange <= 0 || toRange <= 0)
            return;

        _syncingScroll = true;
        try
        {
            to.ScrollToVerticalOffset(from.VerticalOffset / fromRange * toRange);
        }
        finally
        {
            _syncingScroll = false;
        }
    }

    private void TranslationFind_TextChanged(object sender, TextChangedEventArgs e)
    {
        _translationHitAt = -1;
        CountTranslationHits();
    }

    private void CountTranslationHits()
    {
        _translationHits = new();
        // Each space-separated term is searched for on its own, ignoring case.
        string[] terms = TranslationFind.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string text = TranslationBody.Text;
        if (terms.Length == 0 || text.Length == 0)
        {
            TranslationHits.Text = "";
            return;
        }

        foreach (string term in terms)
        {
            int at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                _translationHits.Add((at, term.Length));
                // The search resumes after each match, so overlapping occurrences of one term are
                // not counted; "aa" in "aaaa" gives 2 hits.
                at = text.IndexOf(term, at + term.Length, StringComparison.OrdinalIgnoreCase);
            }
        }
        // Sorting by start lets Enter walk through hits from all terms in text order.
        _translationHits.Sort((a, b) => a.Start.CompareTo(b.Start));
        TranslationHits.Text = _translationHits.Count == 1 ? "1 hit" : $"{_translationHits.Count:N0} hits";
    }

    private void TranslationFind_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _translationHits.Count == 0)
            return;

        bool back = Keyboard.Modifiers == ModifierKeys.Shift;
        // The selection wraps at both ends. Shift+Enter from no selection or the first hit goes to
        // the last hit, and Enter from no selection goes to the first.
        _translationHitAt = back
            ? _translationHitAt <= 0 ? _translationHits.Count - 1 : _translationHitAt - 1
            : (_translationHitAt + 1) % _translationHits.Count;
        (int start, int length) = _translationHits[_translationHitAt];
        TranslationBody.Focus();
        TranslationBody.Select(start, length);
        // The line lookup can return -1 when the text box has no layout yet, and then the scroll
        // is skipped.
        int line = TranslationBody.GetLineIndexFromCharacterIndex(start);
        if (line >= 0)
            TranslationBody.ScrollToLine(line);
        TranslationHits.Text = $"{_translationHitAt + 1:N0} of {_translationHits.Count:N0}";
        e.Handled = true;
    }
}

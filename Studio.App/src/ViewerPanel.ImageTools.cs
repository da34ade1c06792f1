/*
 * Runs the tools that work on the shown page picture and its text body. Find counts
 * case-insensitive hits for each space-separated word and Enter steps through them. Zoom comes
 * from the slider, the percentage box, Fit page, Actual size or a Ctrl-dragged box, and a plain
 * drag pans. Invert, save, print and the page thumbnails are also here. Most picture tools do
 * nothing while `_bitmap` is null, and every manual zoom clears `_fit` and `_fitPage` before
 * calling ApplyZoom. Thumbnail filling and PageSources give each picture file a running frame
 * number, so repeated paths map to successive frames.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Imaging;
using Studio.Processing;

namespace Studio.App;

/// <summary>
/// Displays one page of a document, with zoom, pan, invert and exhibit
/// stamps laid on it. The document's page thumbnails sit beside it to jump
/// between. The viewing controls above it drive this.
/// </summary>
public partial class ViewerPanel : UserControl
{
    /// <summary>The counts under the find box, and Enter's jump through the words Find's split found.</summary>
    private void CountHits()
    {
        // The hit list is rebuilt on every count, but `_hitAt` is kept, so the next Enter carries
        // on from the old position number.
        _hits = new();
        // Empty pieces are dropped and the rest trimmed, so " cat  dog " gives the two words "cat"
        // and "dog".
        var words = TextFind.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var body = TextBody.Text;
        if (words.Length == 0 || body.Length == 0)
        {
            // With no words, CountSearchHits gets the body first. If it returns true, the label is
            // left as it set it.
            if (words.Length == 0 && CountSearchHits(body)) return;
            TextHits.Text = "";
            TextHits.ToolTip = null;
            return;
        }
        ClearSearchMarks();

        var detail = new List<string>();
        foreach (var word in words)
        {
            var count = 0;
            // Each word is searched ordinally and case-insensitively. After a match the search
            // resumes at its end, so "aa" in "aaaa" gives two hits, at 0 and 2. Different words
            // that hit the same span are each listed.
            var at = body.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                _hits.Add((at, word.Length));
                count++;
                at = body.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase);
            }
            detail.Add($"{word}: {count:N0}");
        }
        // Document order, so Enter keeps moving down the page as the caret keeps moving.
        _hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        // Uses the singular only for exactly one hit. The number uses group separators, e.g.
        // "1,204 hits".
        TextHits.Text = _hits.Count == 1 ? "1 hit" : $"{_hits.Count:N0} hits";
        // A per-word breakdown such as "cat: 3" is shown only when more than one word was
        // searched.
        TextHits.ToolTip = words.Length > 1 ? string.Join("\n", detail) : null;
    }

    private void TextFind_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter with no hits is left unhandled and passes on.
        if (e.Key != Key.Enter || _hits.Count == 0) return;
        // Shift+Enter steps back and wraps from the first hit (or an unset -1) to the last. Plain
        // Enter steps forward modulo the count, so with 3 hits, 2 goes to 0 and -1 goes to 0.
        _hitAt = Keyboard.Modifiers == ModifierKeys.Shift
            ? (_hitAt <= 0 ? _hits.Count - 1 : _hitAt - 1)
            : (_hitAt + 1) % _hits.Count;
        var (start, length) = _hits[_hitAt];
        TextBody.Select(start, length);
        // The selection alone doesn't scroll, so the hit's line is brought into view.
        var line = TextBody.GetLineIndexFromCharacterIndex(start);
        if (line >= 0) TextBody.ScrollToLine(line);
        // The label changes from a total to a 1-based position, e.g. "2 of 5".
        TextHits.Text = $"{_hitAt + 1:N0} of {_hits.Count:N0}";
        e.Handled = true;
    }

    private void TextBody_SelectionChanged(object sender, RoutedEventArgs e)
    {
        var position = TextBody.CaretIndex;
        var line = TextBody.GetLineIndexFromCharacterIndex(position);
        if (line < 0) { TextPosition.Text = ""; return; }   // an empty body
        // Column is the caret's offset from the first character of its line. A caret at 12 on a
        // line starting at 10 shows column 3.
        var column = position - TextBody.GetCharacterIndexFromLineIndex(line);
        TextPosition.Text = $"Line {line + 1:N0}, column {column + 1:N0}";
    }

    // ---------------------------------------------------------------------
    // Zoom. The slider and box read and write the same percentage.
    // ---------------------------------------------------------------------

    private void SyncSlider()
    {
        // Setting ZoomSlider.Value raises ValueChanged. The flag makes that handler ignore it
        // instead of clearing the fit modes and reapplying zoom.
        _syncingSlider = true;
        // The slider can't hold a value outside its range, so a fit zoom below the minimum just
        // shows at the minimum. `_zoom` itself is not changed.
        ZoomSlider.Value = Math.Clamp(_zoom * 100, ZoomSlider.Minimum, ZoomSlider.Maximum);
        // The box text is not overwritten while the user is typing in it.
        if (!ZoomBox.IsKeyboardFocusWithin)
            ZoomBox.Text = $"{_zoom * 100:N0}%";
        _syncingSlider = false;
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingSlider || _bitmap == null) return;
        // Any slider move leaves both fit modes.
        _fit = _fitPage = false;
        // The slider is in percent, so 150 becomes a zoom of 1.5.
        _zoom = e.NewValue / 100;
        ApplyZoom();
    }

    private void ZoomBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ApplyZoomBox();
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the box applies what was typed, just as Enter does.
    /// </summary>
    private void ZoomBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => ApplyZoomBox();

    private void ApplyZoomBox()
    {
        // Accepts "150%", " 150 % " or "150", parsed with the current culture. Zero, negative or
        // unparseable text leaves the zoom as it was.
        if (_bitmap != null && double.TryParse(ZoomBox.Text.Trim().TrimEnd('%').Trim(), out var percent)
            && percent > 0)
        {
            _fit = _fitPage = false;
            // The typed percentage is held to the slider's range before being turned into a
            // factor.
            _zoom = Math.Clamp(percent, ZoomSlider.Minimum, ZoomSlider.Maximum) / 100;
            ApplyZoom();
        }
        // Always rewritten from `_zoom`, so rejected input snaps back to the current zoom.
        ZoomBox.Text = $"{_zoom * 100:N0}%";
    }

    private void FitPage_Click(object sender, RoutedEventArgs e) => FitPage();

    private void FitPage()
    {
        // Sets both fit flags and leaves ApplyZoom to act on them.
        _fit = _fitPage = true;
        ApplyZoom();
    }

    private void ActualSize()
    {
        _fit = _fitPage = false;
        // 1 is 100%: one bitmap pixel per display unit.
        _zoom = 1;
        ApplyZoom();
    }

    /// <summary>
    /// "Fit page" shows the whole page top to bottom: the zoom shrinks just
    /// enough for the page's height to fit the view.
    /// </summary>
    private void FitWholePage()
    {
        // Only acts in page-fit mode. It can lower `_zoom` but never raise it, so it caps a zoom
        // already worked out.
        if (!_fitPage || _bitmap == null) return;
        // At 90 or 270 degrees, the page's on-screen height is the bitmap's width. A 2550×3300
        // page turned 90 degrees is 2550 high.
        var height = _rotation % 180 == 0 ? _bitmap.PixelHeight : _bitmap.PixelWidth;
        // Takes the viewport height less a 32-unit margin, using ActualHeight before the viewport
        // is measured, and never below 50. With a viewport of 832 and a page 3300 high, the zoom
        // is capped at 800/3300 ≈ 0.242.
        var viewport = Math.Max(50, (ImageScroll.ViewportHeight > 0 ? ImageScroll.ViewportHeight : ImageScroll.ActualHeight) - 32);
        _zoom = Math.Min(_zoom, viewport / height);
    }

    // ---------------------------------------------------------------------
    // Picture controls: pan (hand), zoom box (Ctrl+drag).
    // ---------------------------------------------------------------------

    private bool OnPage(object source) =>
        source is DependencyObject d && (d == PageImage || d == PageFrame || IsInside(d, PageFrame));

    private static bool IsInside(DependencyObject d, DependencyObject parent)
    {
        // Starts at d itself and walks up the visual tree until the parent is met or the root is
        // passed.
        for (var p = d; p != null; p = VisualTreeHelper.GetParent(p))
            if (p == parent) return true;
        return false;
    }

    /// <summary>Pan, or with Ctrl draw a box to zoom to; in Redact, and on the exhibit tool's stamps, nothing starts here.</summary>
    private void ImageScroll_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // In Redact mode, with no picture, or on a click off the page, the event is left unhandled
        // for other handlers.
        if (_redactMode || _bitmap == null || !OnPage(e.OriginalSource)) return;
        if (_exhibitMode && e.OriginalSource is DependencyObject o && (o == ExhibitLayer || IsInside(o, ExhibitLayer)))
            return;                               // a stamp is dragged where it starts
        // Only Control on its own starts a zoom box. Ctrl+Shift falls through to panning.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // The box starts in ZoomLayer's coordinates, and a dashed, translucent rectangle is
            // added there to be stretched by mouse moves.
            _boxFrom = e.GetPosition(ZoomLayer);
            _zoomBox = new Rectangle { Stroke = DrawEdge, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(34, 0x0F, 0x52, 0x57)) };
            ZoomLayer.Children.Add(_zoomBox);
        }
        else
        {
            // Panning records the pointer and both scroll offsets at the start. Moves are measured
            // against these, not step by step.
            _panFrom = e.GetPosition(ImageScroll);
            _panOffset = new Point(ImageScroll.HorizontalOffset, ImageScroll.VerticalOffset);
            ImageScroll.Cursor = Cursors.SizeAll;
        }
        // Capture keeps move and up events coming to ImageScroll when the pointer leaves it.
        ImageScroll.CaptureMouse();
        e.Handled = true;
    }

    private void ImageScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Scrolls opposite to the pointer so the page follows the hand. From offset 300, a 40-unit
        // drag right scrolls to 260.
        if (_panFrom is { } from)
        {
            var now = e.GetPosition(ImageScroll);
            ImageScroll.ScrollToHorizontalOffset(_panOffset.X - (now.X - from.X));
            ImageScroll.ScrollToVerticalOffset(_panOffset.Y - (now.Y - from.Y));
        }
        else if (_boxFrom is { } start && _zoomBox != null)
        {
            // The rectangle is normalised so a drag up or left works. From (100,80) to (60,120) it
            // gives left 60, top 80, and a 40×40 box.
            var now = e.GetPosition(ZoomLayer);
            Canvas.SetLeft(_zoomBox, Math.Min(start.X, now.X));
            Canvas.SetTop(_zoomBox, Math.Min(start.Y, now.Y));
            _zoomBox.Width = Math.Abs(now.X - start.X);
            _zoomBox.Height = Math.Abs(now.Y - start.Y);
        }
    }

    /// <summary>
    /// A box dragged over the page zooms in until it fills the view, scrolled
    /// to its corner. The box itself is cleared again; one too small to mean
    /// anything is dropped.
    /// </summary>
    private void ImageScroll_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // An up without a drag this control started is ignored.
        if (_panFrom == null && _boxFrom == null) return;
        ImageScroll.ReleaseMouseCapture();
        ImageScroll.Cursor = null;
        _panFrom = null;
        if (_boxFrom != null && _zoomBox != null)
        {
            // Position and size are read before the layer is cleared and the rectangle dropped.
            var x = Canvas.GetLeft(_zoomBox);
            var y = Canvas.GetTop(_zoomBox);
            var w = _zoomBox.Width;
            var h = _zoomBox.Height;
            ZoomLayer.Children.Clear();
            _boxFrom = null;
            _zoomBox = null;
            // Canvas.GetLeft is NaN when the mouse never moved after the press, and a box under 8
            // units on a side counts as a click.
            if (double.IsNaN(x) || w < 8 || h < 8) return;
            // Uses the smaller of the two ratios so the whole box fits inside a 24-unit margin. A
            // 1024×824 viewport and a 200×100 box give min(5, 8) = 5.
            var scale = Math.Min((ImageScroll.ViewportWidth - 24) / w, (ImageScroll.ViewportHeight - 24) / h);
            _fit = _fitPage = false;
            // The new zoom is held between 0.05 and 8, whatever the box asked for.
            _zoom = Math.Clamp(_zoom * scale, 0.05, 8);
            ApplyZoom();
            // Layout is updated so the scroll extent reflects the new zoom. Otherwise the offsets
            // below would be limited to the old, smaller extent.
            ImageScroll.UpdateLayout();
            // The box's corner, multiplied by the same factor, becomes the new scroll position.
            ImageScroll.ScrollToHorizontalOffset(x * scale);
            ImageScroll.ScrollToVerticalOffset(y * scale);
        }
        e.Handled = true;
    }

    // ---------------------------------------------------------------------
    // Invert: black ink on white paper becomes white on black, which some
    // screens read more easily.
    // ---------------------------------------------------------------------

    /// <summary>What goes on screen: the picture, inverted when Invert is on.</summary>
    private BitmapSource Shown(BitmapSource bitmap) => _invert ? Inverted(bitmap) : bitmap;

    private static BitmapSource Inverted(BitmapSource source)
    {
        // Converting to Bgra32 makes every pixel four bytes (blue, green, red, alpha), whatever
        // the source format.
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i += 4)        // alpha (every 4th) stays as it is
        {
            // Each colour byte is reflected, so 0 becomes 255 and 30 becomes 225.
            pixels[i] = (byte)(255 - pixels[i]);
            pixels[i + 1] = (byte)(255 - pixels[i + 1]);
            pixels[i + 2] = (byte)(255 - pixels[i + 2]);
        }
        // Keeps the source DPI so the inverted picture shows at the same size.
        var inverted = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, source.DpiX, source.DpiY,
            PixelFormats.Bgra32, null, pixels, stride);
        // Frozen bitmaps can't change and can be used from any thread.
        inverted.Freeze();
        return inverted;
    }

    private void ToggleInvert()
    {
        _invert = !_invert;
        // The picture is rebuilt from `_bitmap`, which holds the uninverted page, so toggling
        // twice returns the original.
        if (_bitmap != null) PageImage.Source = Shown(_bitmap);
        RefreshExhibit();
    }

    // ---------------------------------------------------------------------
    // The ⋯ card: everything that works on the picture rather than on the text.
    // ---------------------------------------------------------------------

    private void ImageMore_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click, so enabled and checked states are read fresh each
        // time, and it opens below the button.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var hasPage = _bitmap != null;
        // The document items need at least one page, while the page items need a loaded picture.
        var hasDoc = _doc is { Pages.Count: > 0 };
        Item("Actual size (100%)", ActualSize, hasPage);
        menu.Items.Add(new Separator());
        Item("Invert (white on black)", ToggleInvert, hasPage, check: true).IsChecked = _invert;
        // Toggles the thumbnail strip against its current visibility.
        Item("Page thumbnails", () => ShowThumbs(ThumbStrip.Visibility != Visibility.Visible), hasDoc, check: true)
            .IsChecked = ThumbStrip.Visibility == Visibility.Visible;
        menu.Items.Add(new Separator());
        Item("Save this page as…", SavePageAs, hasPage);
        Item("Save the document as…", SaveDocumentAs, hasDoc);
        Item("Print…", Print, hasDoc, key: "Ctrl+P");
        menu.IsOpen = true;

        // Checkable items wire their own Click, and the rest go through Command. Enabled is then
        // set on both kinds, since the checkable path doesn't set it.
        MenuItem Item(string text, Action action, bool enabled, bool check = false, string? key = null)
        {
            MenuItem item;
            if (check) { item = new MenuItem { Header = text, IsCheckable = true }; item.Click += (_, _) => action(); }
            else item = Command(text, action, enabled);
            if (key != null) item.InputGestureText = key;
            menu.Items.Add(item);
            item.IsEnabled = enabled;
            return item;
        }
    }

    /// <summary>A menu item that runs its action when clicked.</summary>
    private static MenuItem Command(string text, Action action, bool enabled)
    {
        var item = new MenuItem { Header = text, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    private string? Ask(string title, string filter, string fileName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title, Filter = filter, FileName = fileName
        };
        // The owner is this panel's window. A cancelled dialog returns null.
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
    }

    /// <summary>The current page's picture, saved as PNG, TIFF or JPEG by the chosen extension.</summary>
    private void SavePageAs()
    {
        if (_bitmap == null || _doc == null) return;
        // The default file name is the page's Identifier.
        var path = Ask("Save this page", "PNG picture (*.png)|*.png|TIFF image (*.tif)|*.tif|JPEG picture (*.jpg)|*.jpg",
            _doc.Pages[_page].Identifier);
        if (path == null) return;
        // The encoder follows the extension typed, not the filter picked. Anything other than
        // .tif/.tiff or .jpg/.jpeg, including no extension, is written as PNG, and JPEG uses
        // quality 90.
        BitmapEncoder encoder = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 90 },
            _ => new PngBitmapEncoder(),
        };
        // Encodes `_bitmap`, so Invert never reaches the saved file.
        encoder.Frames.Add(BitmapFrame.Create(_bitmap));
        // Only write and access failures are reported. Other exceptions are not caught here.
        try
        {
            // File.Create replaces an existing file of that name.
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "The page wasn't saved",
                "The file couldn't be written.", "OK", details: ex.Message);
        }
    }

    /// <summary>The whole document, paper pages joined as their real file kind.</summary>
    private async void SaveDocumentAs()
    {
        if (_doc == null) return;
        var pages = PageSources();
        // A document with no pictured pages saves nothing.
        if (pages.Count == 0) return;
        var path = Ask("Save the document", "PDF (*.pdf)|*.pdf|Multi-page TIFF (*.tif)|*.tif", _doc.DocId);
        if (path == null) return;
        // Only a .pdf extension, in any case, gives a PDF. Every other name is written as
        // multi-page TIFF.
        var pdf = System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        var doc = _doc;                          // the stamp and its saved place are this document's
        // With no ExhibitStore, `mark` is null and no question is asked.
        var mark = ExhibitStore?.For(doc.RowId);
        if (mark != null)
        {
            var choice = IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question,
                "Put the exhibit stamp on the saved pages?",
                $"{doc.DocId} has exhibit stamp {mark.Label}. It can be drawn on the pages of the saved {(pdf ? "PDF" : "TIFF")}, where it was placed. The document's own images aren't changed.",
                "With the stamp", "Without the stamp", "Cancel");
            // Cancel abandons the save, and "Without the stamp" drops the mark so nothing is
            // burned in.
            if (choice == IdDialogChoice.Cancel) return;
            if (choice == IdDialogChoice.Secondary) mark = null;
        }
        // Lists the document page indices that have pictures, in order, so page n of the written
        // file maps back to inFile[n]. With pages 0, 2 and 3 pictured it is [0, 2, 3].
        var inFile = Enumerable.Range(0, doc.Pages.Count)
            .Where(i => !string.IsNullOrWhiteSpace(doc.Pages[i].ImagePath)).ToList();
        try
        {
            // Writing runs off the UI thread. Because the work is awaited, its listed exceptions
            // are caught below instead of escaping the async void method.
            await Task.Run(() =>
            {
                using (var renderer = new PageReader(200))
                {
                    // The renderer is disposed before the stamp is burned into the finished file.
                    if (pdf) ImageConverter.WritePdf(pages, path, PageColour.Keep, renderer);
                    else ImageConverter.WriteTiff(pages, path, PageColour.Keep, renderer);
                }
                if (mark != null) ExhibitMarks.BurnInto(path, mark, doc, inFile);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "The document wasn't saved",
                "Its pages couldn't be written to that file.", "OK", details: ex.Message);
        }
    }

    private async void Print()
    {
        if (_doc == null) return;
        var doc = _doc;
        var sources = PageSources();
        if (sources.Count == 0) return;
        // The dialog's page numbers count pictured pages only, 1 to sources.Count.
        var dialog = new PrintDialog
        {
            UserPageRangeEnabled = true, CurrentPageEnabled = true,
            MinPage = 1, MaxPage = (uint)sources.Count,
        };
        // A cancelled print dialog prints nothing.
        if (dialog.ShowDialog() != true) return;
        // The dialog's page numbers are 1-based, while sources are 0-based; the current page is
        // counted among the pictured pages, as PageSources skips pages with no picture.
        var current = doc.Pages.Take(_page).Count(p => !string.IsNullOrWhiteSpace(p.ImagePath));
        var (from, to) = dialog.PageRangeSelection switch
        {
            System.Windows.Controls.PageRangeSelection.UserPages => (dialog.PageRange.PageFrom - 1, dialog.PageRange.PageTo - 1),
            System.Windows.Controls.PageRangeSelection.CurrentPage => (current, current),
            _ => (0, sources.Count - 1),
        };
        // The range is held inside the list and `to` is kept at or after `from`.
        from = Math.Clamp(from, 0, sources.Count - 1);
        to = Math.Clamp(to, from, sources.Count - 1);
        var size = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        var fixedDoc = new System.Windows.Documents.FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = size;
        for (var i = from; i <= to; i++)
        {
            var source = sources[i];
            BitmapSource bitmap;
            // Each page is decoded off the UI thread. A page that fails to decode is skipped, so
            // the printout can have fewer pages than chosen.
            try { bitmap = await Task.Run(() => Decode(source.Path, source.Frame)); }
            catch (Exception ex) when (ex is IOException or NotSupportedException
                or System.IO.FileFormatException or ArgumentException or InvalidOperationException) { continue; }

            // A landscape picture on portrait paper is turned 90 degrees. Its box is laid out with
            // width and height swapped, so after turning it fills the page less a 24-unit margin
            // on each side. On an 816×1056 area the box is 1008×768 before turning.
            var landscape = bitmap.PixelWidth > bitmap.PixelHeight;
            var rotate = landscape && size.Height > size.Width;
            var image = new Image { Source = bitmap, Stretch = Stretch.Uniform,
                Width = (rotate ? size.Height : size.Width) - 48, Height = (rotate ? size.Width : size.Height) - 48 };
            if (rotate)
                image.LayoutTransform = new RotateTransform(90);
            var pageOut = new System.Windows.Documents.FixedPage { Width = size.Width, Height = size.Height };
            System.Windows.Documents.FixedPage.SetLeft(image, 24);
            System.Windows.Documents.FixedPage.SetTop(image, 24);
            pageOut.Children.Add(image);
            fixedDoc.Pages.Add(new System.Windows.Documents.PageContent { Child = pageOut });
        }
        // The print job is named after the DocId.
        dialog.PrintDocument(fixedDoc.DocumentPaginator, doc.DocId);
    }

    /// <summary>The page pictures as converter inputs, frames numbered per file.</summary>
    private List<PageSource> PageSources()
    {
        var sources = new List<PageSource>();
        if (_doc == null) return sources;
        // Counts pages per path without regard to case, so pages on a.tif, a.tif, b.pdf, a.tif get
        // frames 0, 1, 0, 2. Pages without a picture are skipped.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in _doc.Pages)
        {
            if (string.IsNullOrWhiteSpace(page.ImagePath)) continue;
            var frame = seen.GetValueOrDefault(page.ImagePath);
            seen[page.ImagePath] = frame + 1;
            sources.Add(new PageSource(page.ImagePath, frame));
        }
        return sources;
    }

    // ---------------------------------------------------------------------
    // Page thumbnails: below the picture, click one to go to that page.
    // TIFF pages each have their own frame; a PDF page is drawn by PdfPages.
    // Rendered on a background thread — a file is read whole, nothing is locked.
    // ---------------------------------------------------------------------

    private void ShowThumbs(bool on)
    {
        ThumbStrip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on) FillThumbs();
    }

    private async void FillThumbs()
    {
        if (ThumbStrip.Visibility != Visibility.Visible) return;
        // Each fill takes a new version number. An older fill still awaiting sees the mismatch and
        // stops instead of writing into the new cards.
        var version = ++_thumbVersion;
        ThumbStrip.Items.Clear();
        if (_doc == null) return;
        // pass 1: the shapes, at once — the page pictures follow behind them
        var sources = new List<(string Identifier, PageSource? Source)>();
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in _doc.Pages)
        {
            // A page with no picture still gets a card, left blank, so card positions match
            // document page positions.
            if (string.IsNullOrWhiteSpace(page.ImagePath)) { sources.Add((page.Identifier, null)); continue; }
            var frame = seen.GetValueOrDefault(page.ImagePath);
            seen[page.ImagePath] = frame + 1;
            sources.Add((page.Identifier, new PageSource(page.ImagePath, frame)));
        }
        var images = new List<Image>();
        // One card per page in document order, so images[i] and sources[i] refer to the same page.
        foreach (var (identifier, _) in sources)
        {
            var image = new Image { Width = 64, Height = 82, Stretch = Stretch.Uniform };
            var card = new StackPanel { Margin = new Thickness(4, 4, 4, 2) };
            card.Children.Add(new Border { Background = Brushes.White,
                BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1), Child = image });
            card.Children.Add(new TextBlock { Text = identifier, FontSize = 10, MaxWidth = 70,
                TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
            ThumbStrip.Items.Add(card);
            images.Add(image);
        }
        SelectThumb();
        // pass 2: one decode per file, one page at a time
        for (var i = 0; i < sources.Count; i++)
        {
            if (sources[i].Source is not { } source) continue;
            try
            {
                // Pages are rendered one after another, each on a background task, with the strip
                // already shown.
                var thumb = await Task.Run(() => Thumbnail(source.Path, source.Frame));
                // Checked after every await, since the strip may have been refilled meanwhile.
                if (version != _thumbVersion) return;
                images[i].Source = thumb;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException
                or System.IO.FileFormatException or ArgumentException or InvalidOperationException
                or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
        }
    }

    /// <summary>The page at <paramref name="frame"/>, shrunk to <paramref name="width"/> — a file is read whole so nothing is held open.</summary>
    internal static BitmapSource Thumbnail(string path, int frame, int width = 120)
    {
        // PDF files, chosen by extension, go to PdfPages.Render, and the call blocks on its
        // result.
        if (System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return PdfPages.Render(path, frame, width).GetAwaiter().GetResult();
        // The whole file is read into memory, and with OnLoad the decoder needs nothing more from
        // disk, so no file handle is left open.
        var bytes = File.ReadAllBytes(path);
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        // A frame number past the end falls back to the file's last frame.
        var full = decoder.Frames[Math.Min(frame, decoder.Frames.Count - 1)];
        // The scale never exceeds 1: a 2550-wide page scales by about 0.047 to 120, and a 100-wide
        // one stays as it is.
        var scale = Math.Min(1.0, width / (double)full.PixelWidth);
        BitmapSource small = new TransformedBitmap(full, new ScaleTransform(scale, scale));
        // 1-bit pictures are widened to 8-bit grey before the copy below.
        if (small.Format == PixelFormats.BlackWhite || small.Format == PixelFormats.Indexed1)
            small = new FormatConvertedBitmap(small, PixelFormats.Gray8, null, 0);
        // The WriteableBitmap holds its own copy of the scaled pixels. Freezing it lets the UI
        // thread use a bitmap made on the background task.
        var resized = new WriteableBitmap(small);
        resized.Freeze();
        return resized;
    }
}

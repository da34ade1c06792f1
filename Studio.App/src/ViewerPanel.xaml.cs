using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Imaging;
using Studio.Natives;
using Studio.Relativity;
using Studio.Search;

namespace Studio.App;

/// <summary>
/// Views the document selected in the All Documents grid: its extracted text (every
/// encoding detected, switchable) and its page image (pan and zoom).
/// </summary>
public partial class ViewerPanel : UserControl
{
    /// <summary>Text files larger than this are shown truncated rather than fully.</summary>
    private const long MaxTextBytes = 4L * 1024 * 1024;

    private Document? _doc;
    private int _page;
    private int _rotation;
    private int _version;
    private BitmapSource? _bitmap;
    private bool _openAtEnd;
    private int _wheelPush;
    private long _wheelFlippedAt;
    private bool? _landAtEnd;
    private int _nativeVersion;

    public const string NoLayer = "No layer";
    private CancellationTokenSource? _finding;
    private string? _transcriptIntoView;
    private bool _redactMode;
    private Point? _dragStart;
    private System.Windows.Shapes.Rectangle? _dragBox;
    private RadioButton? _threadTab;
    private RadioButton? _dupesTab;
    private Border? _relatedHost;
    private int _relatedVersion;
    private string? _threadId;
    private string? _groupId;
    private string? _compareWith;
    private QueryNode? _search;
    private string? _searchText;
    private HitMarks? _marks;
    private int _searchVersion;
    private bool _sheetHooked;
    private string? _sheetPath;
    private RadioButton? _producedTab;
    private Border? _producedHost;
    private ComboBox? _producedPick;
    private ViewerPanel? _producedViewer;
    private RadioButton? _wantedTab;
    private bool _pickingTab;
    private const string AllPages = "\u0001pages";
    private Encoding? _forcedEncoding;
    private bool _fillingSources;
    private bool _fitPage;
    private bool _invert;
    private bool _syncingSlider;
    private Point? _panFrom;
    private Point _panOffset;
    private Point? _boxFrom;
    private System.Windows.Shapes.Rectangle? _zoomBox;
    private int _thumbVersion;
    private bool _syncingThumbs;
    private bool _syncingScroll;

    public Func<IReadOnlyList<string>>? LayerNames { get; set; }

    /// <summary>The chat help's saved conversations. Set by the host window.</summary>
    public ChatStore? Chat { get; set; }

    /// <summary>
    /// Edits a saved conversation from its title: the title, the opening message the
    /// people read, the looks kept, and the list limits. True when something was saved.
    /// Set by the host window.
    /// </summary>
    public Func<string, bool>? EditChat { get; set; }

    /// <summary>
    /// Remakes the document around the chosen looks, kept in the order asked for.
    /// Null saved means the looks themselves are to be kept. Asked with the
    /// conversation the looks came from. True when the document was remade. Set by
    /// the host window.
    /// </summary>
    public Func<string, IReadOnlyCollection<int>, bool, bool>? MakeChatPieces { get; set; }

    /// <summary>Shows a document by row id, through the main grid. Set by the host window.</summary>
    public Action<string>? OpenDocId { get; set; }

    /// <summary>The saved reading help this tab is showing, or null for an ordinary document.</summary>
    private string? _chatDocId;
    private string? _conversationId;
    private RadioButton? _tabBeforeChat;

    /// <summary>The Chat tab's view, once it has been opened; null until then.</summary>
    internal ChatDocumentView? ChatView => ChatHost.Child as ChatDocumentView;

    /// <summary>Opens this document's saved conversation: its looks and the help.</summary>
    public void ShowConversationTab()
    {
        if (_conversationId is not null)
            ChatTab.IsChecked = true;
    }

    private void ChatDocumentShown(Document? doc)
    {
        // Kept before the reset, so the tab is switched to the conversation only when moving from
        // a document without one.
        var hadChat = _conversationId is not null;
        _conversationId = null;
        _chatDocId = doc?.DocId;
        try
        {
            if (doc is not null && Chat is not null)
                _conversationId = Chat.ConversationOf(doc.DocId);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // The chat store could not be opened; the tab simply has nothing to show.
            _conversationId = null;
        }
        // The other documents' views are taken off while this one is shown, so they
        // let go of the files they had open. Showing one again makes a new one.
        ChatHost.Child = null;
        ChatTab.Visibility = _conversationId is null ? Visibility.Collapsed : Visibility.Visible;
        if (_conversationId is not null && !hadChat)
        {
            // Only a document that has a conversation opens on it: the tab is about
            // that conversation, and other documents show the tab they were showing.
            if (ChatTab.IsChecked != true)
            {
                // The tab shown before is remembered so that leaving a conversation document goes
                // back to it; the Images tab is used when none was checked.
                _tabBeforeChat = new[] { ImagesTab, NativeTab, TextTab, TranslationTab }
                    .FirstOrDefault(t => t.IsChecked == true);
                ChatTab.IsChecked = true;
            }
        }
        else if (_conversationId is null && ChatTab.IsChecked == true)
        {
            // A document without one shows whatever tab the reader had last, not the
            // chat they were looking at for the one they had before.
            (_tabBeforeChat ?? ImagesTab).IsChecked = true;
        }
    }

    private void LoadChat()
    {
        if (_conversationId is null || Chat is null)
        {
            ChatHost.Child = null;
            return;
        }
        // A view already shown is kept, so reopening the tab does not reload the conversation.
        if (ChatHost.Child is ChatDocumentView)
            return;
        // The id is captured now, so a later edit acts on this conversation even if another
        // document is shown by then.
        var id = _conversationId;
        Action? edit = EditChat is { } editChat ? () =>
        {
            // The same tab, on the same conversation, after the change has been made.
            if (!editChat(id))
                return;
            // The view is dropped first, since the check above would otherwise keep the stale one.
            ChatHost.Child = null;
            LoadChat();
        } : null;
        var docId = _chatDocId;
        // The hooks are only made when both host callbacks and a document id are present;
        // otherwise the view gets none.
        ChatPieceHooks? hooks = MakeChatPieces is { } make && OpenDocId is { } open && docId is not null
            ? new ChatPieceHooks(docId, (picks, saved) => make(docId, picks, saved), open)
            : null;
        ChatHost.Child = new ChatDocumentView(Chat, id, edit, hooks);
    }

    /// <summary>The place the exhibit stamps are kept; null when there isn't one.</summary>
    public ExhibitStampStore? ExhibitStore { get; set; }

    /// <summary>Raised when the reader asks to stamp this document.</summary>
    public event EventHandler<ExhibitStampRequest>? ExhibitStampRequested;

    /// <summary>Raised when the reader asks to remove this document's stamp.</summary>
    public event EventHandler<ExhibitMark>? ExhibitRemoveRequested;

    /// <summary>Raised when the reader wants the exhibit-stamp settings.</summary>
    public event EventHandler? ExhibitSettingsRequested;

    /// <summary>The current document's stamp, or null while it isn't stamped.</summary>
    private ExhibitMark? _mark;

    /// <summary>True while the exhibit stamp mode is on.</summary>
    public bool ExhibitMode => _exhibitMode;

    private bool _exhibitMode;
    private StickerHandles? _exhibitHandles;
    private bool _exhibitShowing;
    private int _exhibitVersion;

    /// <summary>The fractions of the shown page the stamp box covers.</summary>
    private (double Left, double Top, double Width, double Height)? _exhibitBox;

    /// <summary>Turns the stamp mode on and off, from the viewer or the windows.</summary>
    private void ExhibitMode_Click(object sender, RoutedEventArgs e) => SetExhibitMode(!_exhibitMode);

    /// <summary>Reads the stamp settings and shows the current document's stamp.</summary>
    public void ReloadExhibit()
    {
        if (_exhibitMode)
            LoadExhibitSettings();
        RefreshExhibit();
    }

    /// <summary>Sets the stamp mode on or off.</summary>
    public void SetExhibitMode(bool on)
    {
        // Only one mode works with the picture at a time.
        if (on && _redactMode)
            RedactMode_Click(this, new RoutedEventArgs());
        _exhibitMode = on;
        ExhibitButton.Background = on ? ExhibitOn : Brushes.Transparent;
        ExhibitBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The handles are made once and reused, so the colour pickers are hooked only once.
        _exhibitHandles ??= MakeExhibitHandles();
        if (on)
        {
            // The stamp is about the picture of a document.
            ImagesTab.IsChecked = true;
            LoadExhibitSettings();
            // The stamp is fractions of the page; the page must be on screen whole,
            // so the box and the stamp are made for what is shown.
            Dispatcher.BeginInvoke(FitPage, System.Windows.Threading.DispatcherPriority.Loaded);
            // A stamp on the first page only is placed there; show the first page then.
            if (_exhibitDesign!.Pages == ExhibitPages.FirstPage && _page != 0 &&
                _doc is { Pages: { Count: > 0 } })
            {
                // Going to the page refreshes the stamp itself, so returning here skips a second
                // refresh.
                GoToPage(0);
                return;
            }
        }
        RefreshExhibit();
    }

    /// <summary>Makes the handles that move and resize the stamp, and hooks the colour pickers.</summary>
    private StickerHandles MakeExhibitHandles()
    {
        var handles = new StickerHandles(ExhibitLayer);
        handles.Moved += (left, top) => ChangeMark(d =>
        {
            // Positions are kept to four decimal places of the page fraction, so small drags do
            // not write long noisy values into the saved look.
            d.AtLeft = (decimal)Math.Round(left, 4);
            d.AtTop = (decimal)Math.Round(top, 4);
        });
        handles.Resized += (by, left, top) => ChangeMark(d =>
        {
            // A drag-resize scales the size by the factor and snaps it to steps of 5 within
            // 25..400; for example size 100 dragged by 1.23 gives 123, rounded to 25 steps of 5,
            // so 125.
            d.Size = Math.Clamp(Math.Round(d.Size * (decimal)by / 5) * 5, 25, 400);
            d.AtLeft = (decimal)Math.Round(left, 4);
            d.AtTop = (decimal)Math.Round(top, 4);
        });
        ExhibitColourPick.ValueChanged += (_, _) =>
        {
            if (!_exhibitShowing)
                ChangeLook(d => d.Colour = ExhibitColourPick.Value.Length == 0 ? "black" : ExhibitColourPick.Value);
        };
        ExhibitFillPick.ValueChanged += (_, _) =>
        {
            if (!_exhibitShowing)
                ChangeLook(d => d.Fill = ExhibitFillPick.Value.Length == 0 ? "none" : ExhibitFillPick.Value);
        };
        ExhibitOutlinePick.ValueChanged += (_, _) =>
        {
            if (!_exhibitShowing)
                ChangeLook(d => d.OutlineColour = ExhibitOutlinePick.Value);
        };
        // A spot picked puts the stamp there, in place of a place it was dragged to.
        ExhibitSpotPick.SpotChanged += (_, _) => ChangeLook(d =>
        {
            d.Place = ExhibitSpotPick.Spot;
            d.AtLeft = d.AtTop = null;
        });
        return handles;
    }

    /// <summary>Reads the stamp settings into the fields.</summary>
    private void LoadExhibitSettings()
    {
        _exhibit = ExhibitSettings.Load();
        _exhibitDesign = _exhibit.CurrentDesign();
        // The flag stays up through the whole fill, and the finally lowers it even if the presets
        // fail to load, so the pickers never stay deaf.
        _exhibitShowing = true;
        try
        {
            _exhibitStyles = ExhibitPresets.All();
            ExhibitStyleCombo.ItemsSource =
                _exhibitStyles.Select(s => ExhibitDesign.IsBuiltIn(s.Name) ? s.Name : s.Name + "  (saved)")
                    .ToList();
            // A style name not in the presets gives -1; the first preset is picked then instead of
            // no selection.
            ExhibitStyleCombo.SelectedIndex = Math.Max(0,
                _exhibitStyles.FindIndex(s => string.Equals(s.Name, _exhibit.StyleName,
                    StringComparison.OrdinalIgnoreCase)));
            ExhibitLabelBox.Text = LabelFor(_doc);
            ShowExhibitLook();
        }
        finally { _exhibitShowing = false; }
    }

    /// <summary>Shows the look of the current document's stamp, or the settings'.</summary>
    private void ShowExhibitLook()
    {
        var look = _mark is not null
            ? ExhibitMarkStyle.FromJson(_mark.Style).Design
            : _exhibitDesign!;
        // Setting the pickers raises their change events; with the flag up, those handlers do not
        // take the shown values as a change by the reader. The earlier flag value is restored,
        // since callers may already hold it up.
        var was = _exhibitShowing;
        _exhibitShowing = true;
        ExhibitColourPick.Value = look.Colour;
        ExhibitFillPick.Value = look.Fill;
        ExhibitOutlinePick.Value = look.OutlineColour;
        ExhibitSpotPick.Spot = look.Place;
        ExhibitSizeText.Text = $"{look.Size:0}%";
        _exhibitShowing = was;
    }

    /// <summary>The exhibit label a document gets, by the settings' numbering.</summary>
    private string LabelFor(Document? doc)
    {
        // Any numbering other than from a field, no document, or a blank field name falls back to
        // the settings' running label.
        if (_exhibitDesign!.Numbering != ExhibitNumbering.FromField || doc is null ||
            _exhibitDesign.NumberField.Trim().Length == 0)
            return _exhibit!.NextLabel(_exhibitDesign);
        try
        {
            // A field that is present but empty gives an empty label, which the stamp button
            // refuses until a label is typed.
            return doc[_exhibitDesign.NumberField.Trim()]?.ToString()?.Trim() ?? "";
        }
        catch (ArgumentException)
        {
            // The document has no such field.
            return "";
        }
    }

    /// <summary>A look was changed; remember the settings and re-show.</summary>
    private void ChangeLook(Action<ExhibitDesign> change)
    {
        // The settings' look is changed first and saved, so the next new stamp gets the change
        // even when this document is stamped.
        change(_exhibitDesign!);
        SaveExhibitDefaults();
        // A stamped document keeps its own look: change that too.
        if (_mark is not null)
        {
            ChangeMark(change);
            return;
        }
        ShowExhibitLook();
        RefreshExhibit();
    }

    /// <summary>Rewrites the open document's stamp with the new look.</summary>
    private void ChangeMark(Action<ExhibitDesign> change)
    {
        var mark = _mark;
        if (mark is null || _doc is null || ExhibitStore is null) return;
        var style = ExhibitMarkStyle.FromJson(mark.Style);
        change(style.Design);
        // The box and the size live in the stamp's own look.
        _exhibitDesign!.AtLeft = style.Design.AtLeft;
        _exhibitDesign.AtTop = style.Design.AtTop;
        _exhibitDesign.Size = style.Design.Size;
        SaveExhibitDefaults();
        _mark = ExhibitStore.Set(mark.RowId, mark.Label, style.ToJson());
        ShowExhibitLook();
        RefreshExhibit();
    }

    /// <summary>The current look is what the next new stamp uses.</summary>
    private void SaveExhibitDefaults()
    {
        _exhibit!.Design = _exhibitDesign!.Copy();
        _exhibit.Save();
    }

    /// <summary>A style was chosen; it becomes the current look.</summary>
    private void ExhibitStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_exhibitShowing || ExhibitStyleCombo.SelectedIndex < 0 ||
            ExhibitStyleCombo.SelectedIndex >= _exhibitStyles.Count) return;
        var look = _exhibitStyles[ExhibitStyleCombo.SelectedIndex].Copy();
        // The stamp keeps its picked place.
        look.AtLeft = _exhibitDesign!.AtLeft;
        look.AtTop = _exhibitDesign.AtTop;
        _exhibitDesign = look;
        _exhibit!.StyleName = look.Name;
        if (look.Numbering == ExhibitNumbering.FromField)
        {
            _exhibitShowing = true;
            ExhibitLabelBox.Text = LabelFor(_doc);
            _exhibitShowing = false;
        }
        SaveExhibitDefaults();
        // A stamped document keeps its own look: re-apply the style to it too.
        if (_mark is not null && ExhibitStore is not null)
        {
            var style = ExhibitMarkStyle.FromJson(_mark.Style);
            var design = look.Copy();
            // The stamped document keeps its own place when restyled, not the place held in the
            // settings.
            design.AtLeft = style.Design.AtLeft;
            design.AtTop = style.Design.AtTop;
            style.Design = design;
            _mark = ExhibitStore.Set(_mark.RowId, _mark.Label, style.ToJson());
        }
        ShowExhibitLook();
        RefreshExhibit();
    }

    /// <summary>The label changed: show the stamp it gives.</summary>
    private void ExhibitLabel_Changed(object sender, TextChangedEventArgs e)
    {
        if (_exhibitShowing) return;
        ShowExhibitState();
    }

    /// <summary>Makes the stamp smaller.</summary>
    private void ExhibitSmaller_Click(object sender, RoutedEventArgs e) => ResizeExhibit(-10);

    /// <summary>Makes the stamp bigger.</summary>
    private void ExhibitBigger_Click(object sender, RoutedEventArgs e) => ResizeExhibit(10);

    private void ResizeExhibit(decimal by) => ChangeLook(d =>
        d.Size = Math.Clamp(d.Size + by, 25, 400));

    /// <summary>Asks the host for the exhibit-stamp settings.</summary>
    private void ExhibitMore_Click(object sender, RoutedEventArgs e) =>
        ExhibitSettingsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Puts or removes the exhibit stamp on the current document.</summary>
    private void ExhibitStamp_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null) return;
        if (_mark is not null)
        {
            // A stamped document's button removes the stamp; the host does the removal and is
            // expected to refresh.
            ExhibitRemoveRequested?.Invoke(this, _mark);
            return;
        }
        var label = ExhibitLabelBox.Text.Trim();
        if (label.Length == 0)
        {
            ExhibitHint.Text = "Type the exhibit number or letter for this document first.";
            ExhibitLabelBox.Focus();
            return;
        }
        // Only the first problem with the look is shown, and nothing is sent to the host while
        // there is one.
        var problem = _exhibitDesign!.Problems().FirstOrDefault();
        if (problem is not null)
        {
            ExhibitHint.Text = problem;
            return;
        }
        ExhibitStampRequested?.Invoke(this, new ExhibitStampRequest(_exhibitDesign.Copy(), label));
    }

    /// <summary>The host stamped the document: move the settings on for the next one.</summary>
    public void ExhibitStamped(string label)
    {
        // The settings are read again, so the next label builds on what the host saved when
        // stamping.
        _exhibit = ExhibitSettings.Load();
        var next = ExhibitSettings.After(label, _exhibitDesign!);
        _exhibit.NextInViewer = next;
        _exhibit.Save();
        _exhibitShowing = true;
        // Field numbering shows the next document's field value, not the running label.
        ExhibitLabelBox.Text = _exhibitDesign!.Numbering == ExhibitNumbering.FromField
            ? LabelFor(_doc) : next;
        _exhibitShowing = false;
        RefreshExhibit();
    }

    /// <summary>The shown document changed: the next one gets a new label.</summary>
    private void ExhibitDocumentShown()
    {
        // The old document's stamp must not stay shown; the next refresh reads the new one from
        // the store.
        _mark = null;
        if (!_exhibitMode) return;
        if (_exhibitDesign!.Numbering == ExhibitNumbering.FromField)
        {
            _exhibitShowing = true;
            ExhibitLabelBox.Text = LabelFor(_doc);
            _exhibitShowing = false;
        }
    }

    /// <summary>The overlay copies the page image's size.</summary>
    private void SizeExhibitLayer()
    {
        // An image with no set size yields NaN; the overlay gets zero then, and the clip below is
        // empty.
        ExhibitLayer.Width = double.IsNaN(PageImage.Width) ? 0 : PageImage.Width;
        ExhibitLayer.Height = double.IsNaN(PageImage.Height) ? 0 : PageImage.Height;
        ExhibitPreviewImage.Width = ExhibitLayer.Width;
        ExhibitPreviewImage.Height = ExhibitLayer.Height;
        // The preview is clipped to the stamp box, turned from page fractions into overlay pixels;
        // a box of 0.1 wide on a 800-wide page is 80 pixels wide.
        ExhibitPreviewImage.Clip = _exhibitBox is var (l, t, w, h) && ExhibitLayer.Width > 0
            ? new RectangleGeometry(new Rect(l * ExhibitLayer.Width, t * ExhibitLayer.Height,
                w * ExhibitLayer.Width, h * ExhibitLayer.Height))
            : Geometry.Empty;
    }

    /// <summary>Shows whether the current document is stamped, and says why when it isn't.</summary>
    private void ShowExhibitState(string? note = null)
    {
        if (!_exhibitMode) return;
        var stamped = _mark is not null;
        ExhibitStampButton.Content = stamped ? "Remove stamp" : "Stamp this document";
        ExhibitStampButton.Style = (Style)FindResource(stamped ? "SecondaryButton" : "PrimaryButton");
        ExhibitLabelBox.IsEnabled = !stamped;
        if (note is not null)
        {
            ExhibitHint.Text = note;
            return;
        }
        var label = ExhibitLabelBox.Text.Trim();
        ExhibitHint.Text = _mark is not null
            ? "This document is exhibit " + _mark.Label + ". Drag the stamp to move it or a corner to resize it. It goes on the pages when you export images or PDFs."
            : label.Length > 0
                ? "No stamp on this document yet. Press Stamp this document to put exhibit " + label + " on it."
                : _exhibitDesign!.Numbering == ExhibitNumbering.FromField
                    ? "This document has no " + _exhibitDesign.NumberField + ". Type its exhibit number to stamp it."
                    : "Type the exhibit number or letter for this document.";
    }

    /// <summary>Picks out the stamp just to show it; drawing makes it too.</summary>
    private async void RefreshExhibit()
    {
        // Each refresh takes a new number; an older preview that finishes late sees a different
        // number and drops its result instead of drawing over the newer one.
        var version = ++_exhibitVersion;
        var handles = _exhibitHandles;
        // The stamp is read again from the store on each refresh, so a stamp set or removed by the
        // host shows here.
        _mark = _doc is null ? null : ExhibitStore?.For(_doc.RowId);
        ShowExhibitLook();
        if (_doc is null || _bitmap is null || _doc.Pages.Count == 0 || _page >= _doc.Pages.Count)
        {
            Reset(_exhibitMode ? "Pick a document with page images." : null);
            return;
        }
        var mark = _mark;
        if (mark is null)
        {
            Reset(null);
            return;
        }
        var page = _doc.Pages[_page];
        // A document's stamp is shown on its first page, cover or not.
        var sticker = ExhibitMarks.StickerFor(mark, _doc, _page);
        // No sticker for this page means the stamp lives on another page, so only the hint names
        // it.
        if (sticker is null)
        {
            Reset(_exhibitMode ? "This document is exhibit " + mark.Label + ". Its stamp is on page 1." : null);
            return;
        }
        if (string.IsNullOrWhiteSpace(page.ImagePath) || !ImageEditor.CanEdit(page.ImagePath))
        {
            Reset(_exhibitMode
                ? "This document is exhibit " + mark.Label + ", but this page's image can't show the stamp."
                : null);
            return;
        }
        var path = page.ImagePath;
        // Pages that share a multi-page image file are told apart by their frame in it: the
        // earlier pages of the document in the same file.
        var frame = _doc.Pages.Take(_page).Count(p => string.Equals(p.ImagePath, path, StringComparison.OrdinalIgnoreCase));
        var edit = new PageEdit { Stickers = new[] { sticker } };
        // The preview is made as big as the page shown, since it lies over it.
        var pixels = Math.Max(_bitmap.PixelWidth, _bitmap.PixelHeight);
        try
        {
            // The preview comes from the image file; all the processing is off the UI thread.
            var (img, box) = await Task.Run(() =>
            {
                var preview = ImageEditor.PreviewPage(path, frame, edit, pixels);
                // The stamp's box comes in inches and is turned into fractions of the page.
                (double, double, double, double)? box = Studio.Imaging.Scripts.ExhibitStamps.Box(sticker, preview.WidthInches, preview.HeightInches) is var (l, t, r, b)
                    ? (l / preview.WidthInches, t / preview.HeightInches, (r - l) / preview.WidthInches, (b - t) / preview.HeightInches)
                    : null;
                return (preview.Png, box);
            });
            // The await may have let another refresh start; only the newest one may touch the
            // preview, the box and the handles.
            if (version != _exhibitVersion) return; // the reader moved on
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = new MemoryStream(img);
            source.EndInit();
            // Frozen, with the bytes read at load, the bitmap no longer needs the stream and can
            // be used from any thread.
            source.Freeze();
            ExhibitPreviewImage.Source = Shown(source);
            _exhibitBox = box;
            SizeExhibitLayer();
            ExhibitPreviewImage.Visibility = Visibility.Visible;
            // Outside stamp mode the stamp is still previewed, but it cannot be moved or resized.
            if (_exhibitMode)
                handles?.Show(box);
            else
                handles?.Hide();
            ShowExhibitState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or ExternalException or OutOfMemoryException
            or InvalidOperationException or NotSupportedException)
        {
            // A failure from a refresh that has been overtaken stays silent, so it does not wipe
            // out the newer preview.
            if (version == _exhibitVersion)
                Reset(_exhibitMode ? "This page can't be shown with the stamp: " + ex.Message : null);
        }

        // No stamp to show: the preview and the handles go, and the hint says why.
        void Reset(string? note)
        {
            ExhibitPreviewImage.Source = null;
            ExhibitPreviewImage.Visibility = Visibility.Collapsed;
            _exhibitBox = null;
            handles?.Hide();
            ShowExhibitState(note);
        }
    }
}

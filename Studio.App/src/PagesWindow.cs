using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Page-range mode: every page of the current search laid out as thumbnails.
/// Double-click a page to go to its document. The size slider sets the
/// thumbnail size.
/// </summary>
internal sealed class PagesWindow : Window
{
    private readonly ListBox _rows = new()
    {
        BorderThickness = new Thickness(0),
        Background = new SolidColorBrush(Color.FromRgb(233, 237, 242)),
    };
    private readonly Slider _size = new() { Minimum = 60, Maximum = 260, Value = 110, Width = 160, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly Action<long> _goTo;
    private readonly Dictionary<(string Path, int Frame), BitmapSource> _cache = [];
    private List<Tile> _tiles = [];
    private int _perRow = 1;

    /// <summary>rowIds are the search results, in order; goTo jumps to one of them.</summary>
    public PagesWindow(Project project, IReadOnlyList<long> rowIds, Action<long> goTo)
    {
        _goTo = goTo;
        Title = "Pages View · Begdocs";
        Width = 1100; Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        ShowInTaskbar = false;
        _count.Foreground = ToolUi.Muted;

        var bar = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
        bar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = "Size", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                _size,
            },
        });
        // The size controls are docked right before the other items are added. The last child, the
        // count, then fills the remaining space.
        DockPanel.SetDock(bar.Children[0]!, Dock.Right);
        bar.Children.Add(new TextBlock { Text = "Double-click a page to go to its document.", VerticalAlignment = VerticalAlignment.Center, Foreground = ToolUi.Muted });
        bar.Children.Add(_count);

        // One line per row of pages; as many pages per row as fit the width.
        // Virtualized so a 500-page range is not 500 visuals.
        VirtualizingPanel.SetIsVirtualizing(_rows, true);
        VirtualizingPanel.SetVirtualizationMode(_rows, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(_rows, ScrollBarVisibility.Disabled);
        _rows.ItemContainerStyle = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(FocusVisualStyleProperty, null),
                new Setter(Control.TemplateProperty, RowTemplate()),
            },
        };

        var content = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        content.Children.Add(_rows);
        Content = content;

        _size.ValueChanged += (_, _) => Layout();
        _rows.SizeChanged += (_, e) => { if (e.WidthChanged) Layout(); };
        Loaded += async (_, _) => await LoadTiles(project.FilePath, rowIds);
    }

    /// <summary>A bare ContentPresenter: rows carry their own frames, so the
    /// default item template (which would box them) is not wanted.</summary>
    private static ControlTemplate RowTemplate() => new(typeof(ListBoxItem))
    {
        VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
    };

    /// <summary>Every page per document, in result order. Only the
    /// identifiers and paths — the pixels load lazily as rows scroll into view.</summary>
    private async Task LoadTiles(string path, IReadOnlyList<long> rowIds)
    {
        _count.Text = "Reading the pages…";
        // Maps each row id to its position in the results, so documents keep search order. If an
        // id appears twice, the later position wins.
        var order = rowIds.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        _tiles = await Task.Run(() =>
        {
            // The project is opened again on the worker thread and disposed there, so the loading
            // work never touches the caller's instance.
            using var project = Project.Open(path);
            var docs = project.Documents.All(DocumentParts.Pages).Where(d => order.ContainsKey(d.RowId))
                .OrderBy(d => order[d.RowId]).ToList();
            var all = new List<Tile>();
            bool shade = false;
            foreach (var doc in docs)
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < doc.Pages.Count; i++)
                {
                    var p = doc.Pages[i];
                    int frame = 0;
                    if (p.ImagePath is not null)
                    {
                        // Each image file's pages are numbered from 0 in the order they appear in
                        // this document, so a file shared by several pages yields frames 0, 1, 2
                        // and so on. Paths differing only in case count as the same file.
                        frame = counts.GetValueOrDefault(p.ImagePath);
                        counts[p.ImagePath] = frame + 1;
                    }
                    all.Add(new Tile(doc.RowId, doc.DocId, p.Identifier, p.ImagePath, frame, i == 0, shade));
                }
                shade = !shade;                            // shading alternates per document
            }
            return all;
        });
        int documents = _tiles.Select(t => t.RowId).Distinct().Count();
        _count.Text = $"{_tiles.Count:N0} pages in {documents:N0} documents";
        // Layout runs again once the tiles are known, because the earlier size and width events
        // may have built rows over an empty list.
        Layout();
    }

    private sealed record Tile(long RowId, string DocId, string PageId, string? Path, int Frame, bool First, bool Shade);

    /// <summary>Pages per row from the width and the size; the docid band sits
    /// above each document's first frame.</summary>
    private void Layout()
    {
        double width = _size.Value + 12;             // frame + margin → one "slot"
        // Thirty pixels are kept back for the scrollbar and the row margins. The viewport is never
        // narrower than one slot, so at least one page fits per row.
        double viewport = Math.Max(width, _rows.ActualWidth - 30);
        // For example, a 1000 px list at size 110 gives a 122 px slot, so 970 / 122 puts 7 pages
        // in each row.
        _perRow = Math.Max(1, (int)(viewport / width));
        // Every row is rebuilt whenever the width or size changes, because each row's start index
        // depends on _perRow.
        _rows.Items.Clear();
        for (int i = 0; i < _tiles.Count; i += _perRow)
        {
            int start = i;
            // Row content is built lazily, when the row is realized.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };
            // The start index is copied into a local, so each handler keeps its own row's start
            // rather than the loop variable's final value.
            row.Loaded += (_, _) => FillRow(row, start);
            _rows.Items.Add(row);
        }
    }

    private async void FillRow(StackPanel row, int start)
    {
        // A recycled or reparented row raises Loaded again. It is filled once and keeps the tiles
        // it already has.
        if (row.Children.Count > 0) return;          // Loaded can fire again on reparenting
        double size = _size.Value;
        var pending = new List<(Image Image, Tile Tile)>();
        for (int j = start; j < Math.Min(start + _perRow, _tiles.Count); j++)
        {
            var tile = _tiles[j];
            var image = new Image { Width = size, Height = size * 1.3, Stretch = Stretch.Uniform };
            var column = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // Non-first pages get a single space rather than empty text, which keeps
                        // the band's height and lines the frames up across the row.
                        Text = tile.First ? tile.DocId : " ",      // the band, on the document's first page
                        FontWeight = FontWeights.SemiBold, FontSize = 11, Width = size,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = (Brush)Application.Current.FindResource("Brand"),
                    },
                    new Border
                    {
                        Background = Brushes.White,
                        BorderBrush = (Brush)Application.Current.FindResource(tile.First ? "Brand" : "Line"),
                        BorderThickness = new Thickness(tile.First ? 2 : 1),
                        Child = image,
                    },
                    new TextBlock
                    {
                        Text = tile.PageId, FontSize = 10, Width = size,
                        TextTrimming = TextTrimming.CharacterEllipsis, Foreground = ToolUi.Muted,
                    },
                },
            };
            var slot = new Border
            {
                Child = column, Padding = new Thickness(4), Margin = new Thickness(2),
                Background = tile.Shade ? new SolidColorBrush(Color.FromRgb(220, 229, 241)) : Brushes.Transparent,
                ToolTip = $"{tile.DocId}  ·  {tile.PageId}",
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The row id is copied into a local, so the double-click handler refers to this tile's
            // document.
            long rowId = tile.RowId;
            slot.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) _goTo(rowId); };
            row.Children.Add(slot);
            pending.Add((image, tile));
        }
        // Thumbnails are cached per file and frame, so scrolling back does not
        // render them again unless the size has grown.
        int px = (int)Math.Min(400, size * 1.5);
        foreach (var (image, tile) in pending)
        {
            if (tile.Path is null) continue;
            // A cached bitmap is reused only if it is at least 90% of the width now wanted.
            // Growing the slider therefore decodes again, while shrinking it reuses the larger
            // bitmap.
            if (_cache.TryGetValue((tile.Path, tile.Frame), out var cached) && cached.PixelWidth >= px * 0.9)
            {
                image.Source = cached; continue;
            }
            try
            {
                // Decoding runs off the UI thread, and each tile is awaited in turn, so a row's
                // thumbnails appear one after another.
                var decoded = await Task.Run(() => ViewerPanel.Thumbnail(tile.Path, tile.Frame, px));
                _cache[(tile.Path, tile.Frame)] = decoded;
                image.Source = decoded;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException
                or ArgumentException or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
        }
    }
}

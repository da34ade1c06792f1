/*
 * Reads a production's output folder into a list of documents and shows them in a window, with a
 * filterable list on the left and a read-only viewer on the right. Read finds .dat and .opt files
 * and pairs them by folder and base name. It hands each pair to ReadVolume, which keys image pages
 * by their first page identifier and attaches them to control records by production number. Make
 * then turns each document into a Produced item with its range text and summary line. The
 * constructor reads the folder once into _all. Filter rebinds the list from _all on every
 * keystroke, and the viewer's step requests move through whatever the list currently shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Studio.Core.Model;
using Studio.Formats;

namespace Studio.App;

/// <summary>Shows a production as it was written to its folder — every document, the ID it had before
/// numbering, its pages in their numbered order, and the native and extracted text behind it.</summary>
internal sealed class ProductionViewerWindow : Window
{
    /// <summary>
    /// Items are Produced records, drawn by ItemTemplate through bindings to their Range and Line
    /// properties.
    /// </summary>
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _find = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Show only documents whose production number or original document ID has this in it" };
    private readonly TextBlock _count = new() { Foreground = ToolUi.Muted, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly ViewerPanel _viewer = new() { ReadOnlyView = true };
    /// <summary>
    /// Every document read at construction, in volume order and then record order; Filter only
    /// takes subsets of it.
    /// </summary>
    private readonly List<Produced> _all;

    public ProductionViewerWindow(string name, string outputFolder)
    {
        Title = "Production: " + name;
        Width = 1250;
        Height = 820;
        MinWidth = 800;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        ShowInTaskbar = false;
        // Read returns an empty list for a missing folder, and volumes counts only the load file
        // pairs that yielded at least one document.
        _all = Read(outputFolder, out var volumes);

        var head = new DockPanel { Margin = new Thickness(16, 12, 16, 10) };
        var open = ToolUi.Button("Open folder", (_, _) => OpenFolder(outputFolder), false, 0);
        open.ToolTip = outputFolder;
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        var title = new StackPanel();
        title.Children.Add(new TextBlock { Text = name, FontSize = 17, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var pages = _all.Sum(p => p.Document.Pages.Count);
        // Empty when nothing was read; otherwise, for example, "ABC0001 to ABC0450 · 12 documents
        // · 450 pages", with a volume count added only when there is more than one.
        title.Children.Add(new TextBlock
        {
            Foreground = ToolUi.Muted,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = _all.Count == 0 ? ""
                : $"{_all[0].Document.DocId} to {LastNumber(_all[^1].Document)}  ·  {_all.Count:N0} document{(_all.Count == 1 ? "" : "s")}  ·  {pages:N0} page{(pages == 1 ? "" : "s")}"
                  + (volumes > 1 ? $"  ·  {volumes} volumes" : "")
        });
        head.Children.Add(title);

        var left = new DockPanel { Width = 300 };
        var findPanel = new StackPanel { Margin = new Thickness(12, 0, 12, 8) };
        findPanel.Children.Add(_find);
        findPanel.Children.Add(_count);
        DockPanel.SetDock(findPanel, Dock.Top);
        left.Children.Add(findPanel);
        left.Children.Add(_list);
        _list.ItemTemplate = ItemTemplate();
        var split = new Grid();
        // The Auto column takes the left panel's fixed 300 width, column 1 is the one-pixel
        // divider, and the viewer fills the rest.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var divider = new Border { Background = (Brush)Application.Current.FindResource("Line") };
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(_viewer, 2);
        split.Children.Add(left);
        split.Children.Add(divider);
        split.Children.Add(_viewer);
        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(head);
        var under = new Border { Height = 1, Background = (Brush)Application.Current.FindResource("Line") };
        DockPanel.SetDock(under, Dock.Top);
        body.Children.Add(under);
        // With nothing read, a message replaces the split, telling a missing folder apart from a
        // folder with no readable load files.
        if (_all.Count == 0)
            body.Children.Add(new TextBlock
            {
                Margin = new Thickness(16),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ToolUi.Muted,
                Text = Directory.Exists(outputFolder)
                    ? "There are no produced load files in the production's folder:\n" + outputFolder + "\n\nThey may have been moved or deleted. Produce it again to write them."
                    : "The production's folder isn't there:\n" + outputFolder + "\n\nIt may have been moved or deleted. Produce it again to write it."
            });
        else
            body.Children.Add(split);
        Content = body;

        _find.TextChanged += (_, _) => Filter();
        // When the filter leaves no selection, SelectedItem is null and the viewer is passed null.
        _list.SelectionChanged += (_, _) => _viewer.ShowDocument((_list.SelectedItem as Produced)?.Document);
        _viewer.DocumentStepRequested += (_, step) =>
        {
            // The step is added to the index within the currently filtered list; a move past
            // either end is ignored.
            var to = _list.SelectedIndex + step;
            if (to < 0 || to >= _list.Items.Count) return;
            _list.SelectedIndex = to;
            _list.ScrollIntoView(_list.SelectedItem);
        };
        _viewer.CloseRequested += (_, _) => Close();
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        // Showing null on close clears the viewer's document.
        Closed += (_, _) => _viewer.ShowDocument(null);
        // Binds the full list before the first item is selected.
        Filter();
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to the document ID when the document has no end number.
    /// </summary>
    private static string LastNumber(Document d) => d.EndBates ?? d.DocId;

    private void Filter()
    {
        var q = _find.Text.Trim();
        // Matches case-insensitively on the ID, the range text, the original ID or any page
        // identifier, so "ABC0042" finds the document "ABC0040 – ABC0045" through its page
        // identifiers.
        var shown = q.Length == 0 ? _all
            : _all.Where(p => p.Document.DocId.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || p.Range.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || (p.OriginalId?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                              || p.Document.Pages.Any(pg => pg.Identifier.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        var was = _list.SelectedItem;
        _list.ItemsSource = shown;
        // The previous selection is kept while it is still in the filtered list; otherwise the
        // first match is selected.
        if (was is Produced kept && shown.Contains(kept)) _list.SelectedItem = kept;
        else if (shown.Count > 0) _list.SelectedIndex = 0;
        // The count line appears only while a query is in effect.
        _count.Text = q.Length == 0 ? "" : $"{shown.Count:N0} of {_all.Count:N0} documents";
        _count.Visibility = q.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Builds each list row in code: the range in semibold above the muted, smaller summary line,
    /// both trimmed with an ellipsis.
    /// </summary>
    private static DataTemplate ItemTemplate()
    {
        var panel = new System.Windows.FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(MarginProperty, new Thickness(8, 5, 8, 5));
        var beg = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        beg.SetBinding(TextBlock.TextProperty, new Binding("Range"));
        beg.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        beg.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var n = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        n.SetBinding(TextBlock.TextProperty, new Binding("Line"));
        n.SetValue(TextBlock.ForegroundProperty, ToolUi.Muted);
        n.SetValue(TextBlock.FontSizeProperty, 11.5);
        n.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        panel.AppendChild(beg);
        panel.AppendChild(n);
        return new DataTemplate { VisualTree = panel };
    }

    private static void OpenFolder(string folder)
    {
        // Nothing happens for a folder that no longer exists, and a failure to start Explorer is
        // ignored.
        try { if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // Reads the load files in a production's folder and the folders under it,
    // pairing each control file with the image file of the same name.
    internal static List<Produced> Read(string folder, out int volumes)
    {
        var all = new List<Produced>();
        volumes = 0;
        if (!Directory.Exists(folder)) return all;
        // The search goes only as deep below the folder as MaxRecursionDepth allows, skipping
        // folders that can't be opened.
        var loads = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true };
        // Sorting by full path makes volumes load in name order, so VOL001 comes before VOL002.
        var named = Directory.EnumerateFiles(folder, "*.*", loads)
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".dat" or ".opt")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        // Grouping by folder plus base name pairs PROD.dat with PROD.opt; a lone .dat or .opt
        // forms a group whose other member is null.
        foreach (var pair in named.GroupBy(f => Path.Combine(Path.GetDirectoryName(f)!, Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase))
        {
            var dat = pair.FirstOrDefault(f => f.EndsWith(".dat", StringComparison.OrdinalIgnoreCase));
            var opt = pair.FirstOrDefault(f => f.EndsWith(".opt", StringComparison.OrdinalIgnoreCase));
            // A read failure of the listed kinds drops only that volume; other exceptions
            // propagate.
            try
            {
                var docs = ReadVolume(dat, opt);
                // Volumes with no documents are neither added nor counted.
                if (docs.Count == 0) continue;
                volumes++;
                all.AddRange(docs);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidDataException) { }
        }
        return all;
    }

    private static List<Produced> ReadVolume(string? dat, string? opt)
    {
        var pagesByName = new Dictionary<string, IReadOnlyList<Studio.Core.Model.Page>>(StringComparer.OrdinalIgnoreCase);
        var imageOrder = new List<string>();
        if (opt is not null)
        {
            var dir = Path.GetDirectoryName(opt)!;
            // Problems the reader reports are collected into a list that is then discarded.
            foreach (var d in ImageLoadFile.Read(opt, ImageFileKind.Opticon, new List<LoadFileProblem>(), null))
            {
                // Image paths are resolved against the .opt file's own folder.
                var pages = d.Pages.Select(p => p with { ImagePath = Resolve(dir, p.ImagePath) }).ToList();
                // Empty image documents are skipped, and the first image document for an
                // identifier wins over later ones.
                if (pages.Count == 0 || pagesByName.ContainsKey(pages[0].Identifier)) continue;
                pagesByName[pages[0].Identifier] = pages;
                imageOrder.Add(pages[0].Identifier);
            }
        }
        var result = new List<Produced>();
        if (dat is not null)
        {
            var dir = Path.GetDirectoryName(dat)!;
            using var reader = DelimitedReader.Open(dat, DelimitedFormat.Detect(dat));
            // Without a header, idCol falls back to column 0 and every other Find returns -1.
            var header = reader.ReadHeader() ?? Array.Empty<string>();
            // Returns the first listed name present in the header, compared trimmed and
            // case-insensitively, so earlier names take priority.
            int Find(params string[] names)
            {
                foreach (var n in names)
                {
                    var i = Array.FindIndex(header, h => string.Equals(h.Trim(), n, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) return i;
                }
                return -1;
            }
            var idCol = Find("BegBates", "BegDoc", "BeginBates", "ProdBeg", "Production BegBates", "Bates Begin", "BEGNO");
            if (idCol < 0) idCol = 0;
            var endCol = Find("EndBates", "EndDoc", "ProdEnd", "Production EndBates", "Bates End", "ENDNO");
            var originalCol = Find("DocID", "Document ID", "Control Number", "ControlNumber");
            var nativeCol = Find("NativePath", "Native Path", "Native", "NativeLink", "Native File");
            var textCol = Find("TextPath", "Text Path", "Text", "TextLink", "Extracted Text", "OCR Path");
            var sourceCol = Find("Production Source");
            // Gives the trimmed cell, or null for a blank cell or a column index outside the
            // record.
            string? Cell(string[] v, int i) => i >= 0 && i < v.Length && v[i].Trim() is { Length: > 0 } s ? s.Trim() : null;
            while (reader.Read() is { } record)
            {
                var values = record.Values;
                var name = Cell(values, idCol);
                /// <summary>
                /// Records with a blank production number are skipped.
                /// </summary>
                if (name is null) continue;
                var doc = new Document(name);
                for (var i = 0; i < header.Length && i < values.Length; i++) doc.Values[header[i]] = values[i];
                if (pagesByName.TryGetValue(name, out var pages)) doc.Pages.AddRange(pages);
                var data = Resolve(dir, Cell(values, nativeCol));
                if (data is not null) doc.Files.Add(new LinkedFile(FileKind.Native, data));
                var text = Resolve(dir, Cell(values, textCol));
                if (text is not null) doc.Files.Add(new LinkedFile(FileKind.Text, text));
                /// <summary>
                /// Removing the entry means a later record with the same number gets no pages, and
                /// whatever remains afterwards is exactly the images without a record.
                /// </summary>
                pagesByName.Remove(name);
                /// <summary>
                /// The end number is taken from the end column, then the document's own EndBates,
                /// then the production number itself.
                /// </summary>
                var last = Cell(values, endCol) ?? doc.EndBates ?? name;
                /// <summary>
                /// The original ID is kept only when it differs from the production number,
                /// ignoring case.
                /// </summary>
                result.Add(Make(doc, Cell(values, originalCol) is { } original && !string.Equals(original, name, StringComparison.OrdinalIgnoreCase) ? original : null, last, Cell(values, sourceCol)));
            }
        }
        // Images with no control record of their own (some image-only sets).
        foreach (var name in imageOrder.Where(pagesByName.ContainsKey))
        {
            var doc = new Document(name);
            doc.Pages.AddRange(pagesByName[name]);
            // Image-only documents have no original ID or source.
            result.Add(Make(doc, null, doc.EndBates ?? name, null));
        }
        return result;
    }

    private static Produced Make(Document doc, string? original, string last, string? source)
    {
        // Produces "ABC0001 – ABC0003", or the ID alone when the end number equals it ignoring
        // case.
        var range = string.Equals(last, doc.DocId, StringComparison.OrdinalIgnoreCase) ? doc.DocId : doc.DocId + " – " + last;
        var line = new List<string>();
        if (original is not null) line.Add("From " + original);
        // For example, original DOC-7 with three pages, a native file, text present and no source
        // gives "From DOC-7 · 3 pages · native".
        line.Add(doc.Pages.Count > 0 ? $"{doc.Pages.Count:N0} page{(doc.Pages.Count == 1 ? "" : "s")}" : "No images");
        if (doc.Native is not null) line.Add("native");
        if (!doc.TextFiles.Any()) line.Add("no text");
        if (source is { Length: > 0 }) line.Add(source);
        return new Produced(doc, original, range, string.Join("  ·  ", line));
    }

    private static string? Resolve(string dir, string? path)
    {
        // Blank paths give null, so the caller adds no linked file.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Fully qualified paths are returned as they are, without checking that they exist.
            if (Path.IsPathFullyQualified(path)) return path;
            // A relative path is tried against the load file's folder and against its parent.
            var byPath = Path.GetFullPath(Path.Combine(dir, path));
            var fromParent = Path.GetDirectoryName(dir) is { } drive ? Path.GetFullPath(Path.Combine(drive, path)) : byPath;
            // The parent is used only when the first candidate is missing and the parent candidate
            // exists. For dir D:\Prod\VOL001 and "NATIVES\a.xls", D:\Prod\NATIVES\a.xls is chosen
            // only when D:\Prod\VOL001\NATIVES\a.xls is absent.
            return File.Exists(byPath) || !File.Exists(fromParent) ? byPath : fromParent;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>
    /// Range and Line are the two texts the list template binds, and OriginalId is also searched by
    /// Filter.
    /// </summary>
    internal sealed record Produced(Document Document, string? OriginalId, string Range, string Line);
}

/*
 * Opens an OpenDocument zip, loads its content.xml with DTDs prohibited, and chooses a renderer
 * from the first body element it finds, checking spreadsheet, presentation, text and drawing in
 * that order. Spreadsheets become lettered grids, and presentations and drawings become one
 * section per page. Both use PlainText to flatten paragraphs, and the caller escapes the result.
 * Text documents go to a Writer that walks block and inline elements, writes escaped HTML directly
 * and embeds pictures read from the same archive. The archive therefore has to stay open until the
 * Writer finishes.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using File = System.IO.File;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// OpenDocument files: the content is a few plain XML parts inside a zip, so no office suite is needed.
/// Spreadsheet, text, presentation and drawing documents are shown; the result is for reading.
/// </summary>
internal static class OpenDocumentViewer
{
    /// <summary>How far a row is read before the grid stops counting columns.</summary>
    public const int MaxColumns = 200;

    /// <summary>
    /// Cap on the total bytes of all pictures one Writer embeds; Frame also rejects any single
    /// entry of 10,000,000 bytes or more.
    /// </summary>
    private const long MaxPictureBytes = 30_000_000;

    /// <summary>
    /// Elements are matched by namespace plus local name, so whatever prefix the file uses for
    /// these namespaces makes no difference.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace Presentation = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";

    /// <summary>Reads the content and shows it: the cells of each sheet, the text of each text document, or the title and text of each slide.</summary>
    public static NativeRendering Render(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // A missing content.xml raises InvalidDataException; the usings dispose this stream before
        // the zip.
        using var content = (zip.GetEntry("content.xml") ?? throw new InvalidDataException("The file has no content inside.")).Open();
        // With DTD processing prohibited, a document type declaration makes Load throw instead of
        // expanding entities.
        using var reader = XmlReader.Create(content, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        var document = XDocument.Load(reader);
        if (document.Root?.Element(Office + "body") is not { } body) throw new InvalidDataException("The file has no content inside.");
        var name = Path.GetFileName(path);
        // The order of these checks decides the result if a body held more than one kind.
        if (body.Element(Office + "spreadsheet") is { } spreadsheet)
            return ViewerKit.Html(name, Spreadsheet(spreadsheet), "Values from the spreadsheet; formatting and charts aren't shown.");
        if (body.Element(Office + "presentation") is { } presentation)
            return ViewerKit.Html(name, Slides(presentation), "Text from the slides; layout and pictures aren't shown.");
        if (body.Element(Office + "text") is { } text)
        {
            // The Writer reads picture entries from this zip, so it must finish before Render
            // returns and the using disposes the archive.
            var writer = new Writer(zip);
            writer.Blocks(text.Elements());
            return ViewerKit.Html(name, "<div class='odt'>" + writer.Html + "</div>",
                "Shown without the program that made it, so page layout and some formatting may differ.");
        }
        if (body.Element(Office + "drawing") is { } drawing)
            return ViewerKit.Html(name, Slides(drawing), "Text from the drawing; shapes and pictures aren't shown.");
        throw new InvalidDataException("The file's content isn't a kind this viewer knows.");
    }

    /// <summary>Renders the sheets inside <paramref name="spreadsheet"/> as a table, with each sheet's name over its grid.</summary>
    private static string Spreadsheet(XElement spreadsheet)
    {
        var sb = new StringBuilder();
        foreach (var sheet in spreadsheet.Elements(Table + "table"))
        {
            sb.Append("<h2>").Append(ViewerKit.E(sheet.Attribute(Table + "name")?.Value ?? "Sheet")).Append("</h2>");
            var rows = new List<List<string>>();
            var clipped = false;
            // Descendants rather than Elements, so rows nested inside row groups or header-row
            // elements are collected too.
            foreach (var row in sheet.Descendants(Table + "table-row"))
            {
                var cells = new List<string>();
                // Covered cells are kept so a merged cell doesn't shift the columns after it.
                foreach (var cell in row.Elements().Where(c => c.Name == Table + "table-cell" || c.Name == Table + "covered-table-cell"))
                {
                    var text = string.Join("\n", cell.Elements(Text + "p").Select(PlainText));
                    // The repeat count is clamped, and the loop below also stops at MaxColumns. A
                    // trailing empty cell repeated 16384 times adds at most 200 empty strings,
                    // which the trim below then removes.
                    var repeated = Math.Min(int.TryParse(cell.Attribute(Table + "number-columns-repeated")?.Value, out var r) ? r : 1,
                        MaxColumns);
                    for (var i = 0; i < repeated && cells.Count < MaxColumns; i++) cells.Add(text);
                }
                while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
                // Each row repeats at most 1001 times, and the same list instance is added each
                // time. An empty row repeated 1,048,000 times adds 1001 references, and the loop
                // stops once more than 4000 rows are collected.
                var repeats = int.TryParse(row.Attribute(Table + "number-rows-repeated")?.Value, out var n) ? n : 1;
                for (var i = 0; i < Math.Min(repeats, 1001); i++) rows.Add(cells);
                if (rows.Count > 4000) break;
            }
            while (rows.Count > 0 && rows[^1].Count == 0) rows.RemoveAt(rows.Count - 1);
            // Trailing empty rows are dropped first, so only real content beyond row 1000 sets the
            // clipped note.
            if (rows.Count > 1000) { rows = rows.Take(1000).ToList(); clipped = true; }
            // Width is the longest row; shorter rows are padded with empty cells when the grid is
            // written.
            var width = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
            if (width == 0) { sb.Append("<p class='more'>This sheet is empty.</p>"); continue; }
            sb.Append("<table class='grid'><tr><th></th>");
            for (var c = 0; c < width; c++) sb.Append("<th>").Append(ColumnName(c)).Append("</th>");
            sb.Append("</tr>");
            for (var r = 0; r < rows.Count; r++)
            {
                sb.Append("<tr><th>").Append(r + 1).Append("</th>");
                // Text is escaped before newlines become <br>, so the break tags themselves aren't
                // escaped.
                for (var c = 0; c < width; c++) sb.Append("<td>").Append(c < rows[r].Count ? ViewerKit.E(rows[r][c]).Replace("\n", "<br>") : "").Append("</td>");
                sb.Append("</tr>");
            }
            // The extra column in the colspan covers the row-number header.
            if (clipped) sb.Append($"<tr><td colspan='{width + 1}' class='more'>Only the first {1000:N0} rows are shown.</td></tr>");
            sb.Append("</table>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Turns a zero-based column index into spreadsheet letters, with no zero digit. For index 27
    /// it starts at 28, and (28-1)%26 gives 'B'. Then index becomes 27/26 = 1, and (1-1)%26 gives
    /// 'A', so the result is "AB", the 28th column.
    /// </summary>
    private static string ColumnName(int index)
    {
        var letters = "";
        for (index++; index > 0; index = (index - 1) / 26)
        {
            var c = (char)('A' + (index - 1) % 26);
            letters = c + letters;
        }
        return letters;
    }

    /// <summary>Renders the slides (or drawn pages) inside <paramref name="presentation"/> as numbered sections with each slide's text and notes.</summary>
    private static string Slides(XElement presentation)
    {
        var sb = new StringBuilder();
        var number = 0;
        foreach (var page in presentation.Elements(Draw + "page"))
        {
            // The page's draw:name is used as its title when it doesn't look like a default name.
            var title = (string?)page.Attribute(Draw + "name");
            sb.Append("<section class='slide'><div class='label'>Slide ").Append(++number);
            // Names beginning with "page" or "Slide", in any case, are treated as automatic names
            // and left off the label.
            if (title != null && !title.StartsWith("page", StringComparison.OrdinalIgnoreCase)
                && !title.StartsWith("Slide", StringComparison.OrdinalIgnoreCase)) sb.Append(" · ").Append(ViewerKit.E(title));
            sb.Append("</div>");
            // Paragraphs and headings are collected at any depth, including inside frames, but not
            // inside notes, so speaker notes appear only in the Notes line.
            foreach (var paragraph in page.Descendants().Where(e => (e.Name == Text + "p" || e.Name == Text + "h")
                     && !e.Ancestors(Presentation + "notes").Any()))
            {
                var line = PlainText(paragraph);
                // Lines that are empty or only whitespace are skipped.
                if (line.Trim().Length > 0) sb.Append("<p>").Append(ViewerKit.E(line)).Append("</p>");
            }
            if (page.Element(Presentation + "notes") is { } notes)
            {
                // Only a notes element directly under the page is read; its non-blank paragraphs
                // are joined with spaces into one line.
                var said = notes.Descendants(Text + "p").Select(PlainText).Where(t => t.Trim().Length > 0).ToList();
                if (said.Count > 0) sb.Append("<p class='more'>Notes: ").Append(ViewerKit.E(string.Join(" ", said))).Append("</p>");
            }
            sb.Append("</section>");
        }
        return sb.ToString();
    }

    /// <summary>The text of a paragraph as typed, keeping tabs and repeated spaces.</summary>
    private static string PlainText(XElement element)
    {
        var sb = new StringBuilder();
        // Recursive local walker; spans and other wrappers are descended into, while a few
        // elements stand for characters.
        static void Walk(XElement e, StringBuilder into)
        {
            foreach (var node in e.Nodes())
            {
                switch (node)
                {
                    case XText t:
                        into.Append(t.Value);
                        break;
                    case XElement child:
                        // text:s becomes its count of spaces, clamped to 1..200; a missing or
                        // unparsable count gives one space. Notes and annotations are skipped so
                        // their bodies don't run into the paragraph.
                        if (child.Name == Text + "s")
                            into.Append(' ', Math.Clamp(int.TryParse(child.Attribute(Text + "c")?.Value, out var n) ? n : 1, 1, MaxColumns));
                        else if (child.Name == Text + "tab") into.Append('\t');
                        else if (child.Name == Text + "line-break") into.Append('\n');
                        else if (child.Name != Text + "note" && child.Name != Office + "annotation") Walk(child, into);
                        break;
                }
            }
        }
        Walk(element, sb);
        return sb.ToString();
    }

    /// <summary>Builds the HTML for a document's text by walking its content elements, reading the images inside it as it goes.</summary>
    private sealed class Writer
    {
        /// <summary>
        /// The archive belongs to the caller; the Writer only reads entries from it and never
        /// disposes it.
        /// </summary>
        private readonly ZipArchive _zip;
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// Running total of embedded picture bytes, counted only for pictures actually written.
        /// </summary>
        private long _pictureBytes;

        /// <summary>Creates a writer that reads pictures from the given open archive.</summary>
        public Writer(ZipArchive zip) => _zip = zip;

        /// <summary>The HTML built so far.</summary>
        public string Html => _sb.ToString();

        /// <summary>Writes out each element in order as a block of the document.</summary>
        public void Blocks(IEnumerable<XElement> elements)
        {
            // Blocks recurses through lists, table cells, sections and text boxes, so nested
            // structures share the same output buffer.
            foreach (var e in elements) Block(e);
        }

        /// <summary>Writes one block element; text inside it is turned into the kind of block it is.</summary>
        private void Block(XElement e)
        {
            if (e.Name == Text + "h")
            {
                // Outline level maps to h1–h6; a missing or unparsable level gives 1, and a level
                // of 9 becomes h6.
                var level = Math.Clamp(int.TryParse(e.Attribute(Text + "outline-level")?.Value, out var l) ? l : 1, 1, 6);
                _sb.Append("<h").Append(level).Append('>');
                Inline(e);
                _sb.Append("</h").Append(level).Append('>');
            }
            else if (e.Name == Text + "p")
            {
                _sb.Append("<p>");
                // The length is compared after Inline, so a paragraph that produced nothing gets a
                // non-breaking space and keeps its blank line's height.
                var length = _sb.Length;
                Inline(e);
                if (_sb.Length == length) _sb.Append("&nbsp;");
                _sb.Append("</p>");
            }
            else if (e.Name == Text + "list")
            {
                _sb.Append("<ul>");
                // Every list becomes a bulleted list; an item's children go through Blocks, so a
                // nested list becomes a nested ul.
                foreach (var item in e.Elements().Where(i => i.Name == Text + "list-item" || i.Name == Text + "list-header"))
                {
                    _sb.Append("<li>");
                    Blocks(item.Elements());
                    _sb.Append("</li>");
                }
                _sb.Append("</ul>");
            }
            else if (e.Name == Table + "table")
            {
                _sb.Append("<table>");
                foreach (var row in e.Descendants(Table + "table-row"))
                {
                    // Descendants also reaches rows of tables nested in cells. Only rows whose
                    // nearest table is this one are written here, and nested tables are written
                    // when their cell is walked.
                    if (row.Ancestors(Table + "table").First() != e) continue;
                    _sb.Append("<tr>");
                    // Covered cells are skipped because the spanning cell's colspan already fills
                    // their place.
                    foreach (var cell in row.Elements(Table + "table-cell"))
                    {
                        var span = (string?)cell.Attribute(Table + "number-columns-spanned");
                        // The span value is escaped because it is placed inside an attribute.
                        _sb.Append(span is null or "1" ? "<td>" : "<td colspan='" + ViewerKit.E(span) + "'>");
                        Blocks(cell.Elements());
                        _sb.Append("</td>");
                    }
                    _sb.Append("</tr>");
                }
                _sb.Append("</table>");
            }
            else if (e.Name == Text + "section" || e.Name == Text + "index-body" || e.Name.LocalName is "table-of-content" or "alphabetical-index" or "illustration-index" or "bibliography")
                Blocks(e.Name == Text + "section" || e.Name == Text + "index-body" ? e.Elements() : e.Elements(Text + "index-body"));
            else if (e.Name == Draw + "frame")
                Frame(e);
        }

        /// <summary>Writes the text and line breaks inside an element, turning image frames into images and reading down into styling spans.</summary>
        private void Inline(XElement e)
        {
            foreach (var node in e.Nodes())
            {
                switch (node)
                {
                    case XText t:
                        // Text is HTML-escaped here, unlike PlainText, whose callers escape its
                        // result.
                        _sb.Append(ViewerKit.E(t.Value));
                        break;
                    case XElement child:
                        // Repeated spaces use the same 1..200 rule as PlainText and become &nbsp;
                        // so the browser doesn't collapse them.
                        if (child.Name == Text + "s")
                            _sb.Append(string.Concat(Enumerable.Repeat("&nbsp;",
                                Math.Clamp(int.TryParse(child.Attribute(Text + "c")?.Value, out var n) ? n : 1, 1, MaxColumns))));
                        else if (child.Name == Text + "tab") _sb.Append("&emsp;");
                        else if (child.Name == Text + "line-break") _sb.Append("<br>");
                        else if (child.Name == Text + "note" || child.Name == Office + "annotation" || child.Name == Office + "annotation-end") { }
                        else if (child.Name == Draw + "frame") Frame(child);
                        else Inline(child);
                        break;
                }
            }
        }

        /// <summary>Writes a picture carried in the archive as an embedded image; a spot without one shows whatever text it contains instead.</summary>
        private void Frame(XElement frame)
        {
            // Only links without "://" are looked up, meaning pictures stored inside the archive.
            if (frame.Element(Draw + "image")?.Attribute(XLink + "href")?.Value is { } href && !href.Contains("://"))
            {
                // TrimStart removes every leading dot and slash, so "./Pictures/a.png" becomes
                // "Pictures/a.png".
                var entry = _zip.GetEntry(href.TrimStart('.', '/'));
                // Both limits check the entry's uncompressed length before anything is read.
                if (entry != null && entry.Length < 10_000_000 && _pictureBytes + entry.Length < MaxPictureBytes)
                {
                    using var read = entry.Open();
                    using var stored = new MemoryStream();
                    read.CopyTo(stored);
                    var bytes = stored.ToArray();
                    // If the bytes aren't a recognised picture type, the budget is untouched and
                    // the frame falls through to its text box.
                    var mime = ViewerKit.PictureMime(bytes);
                    if (mime != null)
                    {
                        _pictureBytes += bytes.Length;
                        _sb.Append("<img alt='' style='max-width:100%' src='").Append(ViewerKit.ImageUri(mime, bytes)).Append("'>");
                        return;
                    }
                }
            }
            // A frame with neither a usable picture nor a text box writes nothing.
            if (frame.Element(Draw + "text-box") is { } box) Blocks(box.Elements());
        }
    }
}

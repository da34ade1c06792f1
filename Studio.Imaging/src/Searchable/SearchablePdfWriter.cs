/*
 * Writes a searchable PDF from scanned images and pages of existing PDFs by laying OCR words over
 * each page as invisible text. Write picks one of two paths. When the pages are every page of one
 * PDF in order and PDF/A is not requested, that file is opened and each page gets a text layer;
 * otherwise a new document is built from images and imported pages. Both paths build one glyphless
 * Type0 font per document on first use and pass it along by ref. TextLayer turns OCR boxes into
 * text matrices through an Affine map from image pixels to page points, and the result is saved to
 * a temporary file before being moved over the target.
 */
using System.IO.Compression;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace Studio.Imaging.Searchable;

public static class SearchablePdfWriter
{
    // The invisible font every page shares.
    private const string FontKey = "/FIdwbOcr";

    /// <summary>
    /// The target's folder is created if missing. If saving throws, the finally removes the partial
    /// temp file and an existing target is left untouched. After a successful move the temp file is
    /// gone, so the finally does nothing.
    /// </summary>
    public static void Write(IReadOnlyList<SearchablePage> pages, string target, bool pdfA = false)
    {
        if (pages.Count == 0) throw new ArgumentException("A PDF needs at least one page.", nameof(pages));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // The finished file appears only once it is complete.
        var temp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
        // The cast to PdfSourcePage holds because WholePdf returns a path only when every page is
        // a PdfSourcePage.
        try
        {
            // PDF/A is always written as a new document. Otherwise a whole source PDF is edited in place.
            if (!pdfA && WholePdf(pages) is { } pdf) WriteOver(pdf, pages.Cast<PdfSourcePage>().ToList(), temp);
            else WriteNew(pages, temp, pdfA);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Returns the shared path only when page i is page index i of the same file for every i, with
    /// paths compared ignoring case. For example, a.pdf pages 0,1,2 gives a.pdf, while 0,2,1, a
    /// page of b.pdf or any ImagePage gives null. pages[0] exists because Write rejects an empty
    /// list.
    /// </summary>
    private static string? WholePdf(IReadOnlyList<SearchablePage> pages)
    {
        if (pages[0] is not PdfSourcePage first) return null;
        for (var i = 0; i < pages.Count; i++)
            if (pages[i] is not PdfSourcePage p || p.PageIndex != i || !string.Equals(p.Path, first.Path, StringComparison.OrdinalIgnoreCase)) return null;
        return first.Path;
    }

    // The original document stays as it is, with its annotations, form fields, bookmarks and embedded files.
    // If its page count differs from the pages given, a new document is built instead.
    private static void WriteOver(string source, IReadOnlyList<PdfSourcePage> pages, string temp)
    {
        // Modify mode keeps everything else in the source when it is saved to the temp file.
        using var doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        // For example, a ten-page file given only pages 0 to 6 passes WholePdf but fails here, so
        // the output holds just those seven pages. The modify copy is released before WriteNew
        // reopens the same path for import.
        if (doc.PageCount != pages.Count)
        {
            doc.Dispose();
            WriteNew(pages, temp);
            return;
        }

        // Stays null until the first page with words, so a document without any words gets no font
        // objects.
        PdfReference? font = null;
        for (var i = 0; i < pages.Count; i++)
        {
            var words = pages[i].Words;
            // Pages whose OCR result is null or has no words are saved unchanged.
            if (words is { WordCount: > 0 }) AddWordsToPdfPage(doc, doc.Pages[i], words, ref font);
        }
        Finish(doc);
        doc.Save(temp);
    }

    /// <summary>
    /// Pages are added in list order. A PdfSourcePage is copied with its words added to the copy,
    /// and any page that is neither an ImagePage nor a PdfSourcePage adds nothing.
    /// </summary>
    private static void WriteNew(IReadOnlyList<SearchablePage> pages, string temp, bool pdfA = false)
    {
        using var doc = new PdfDocument();
        // Each distinct source path, ignoring case, is opened once and reused for all its pages.
        // The finally disposes every source after the save, or after a failure.
        var opened = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            PdfReference? font = null;
            foreach (var page in pages)
            {
                switch (page)
                {
                    case ImagePage ip:
                        AddImagePage(doc, ip, ref font);
                        break;
                    case PdfSourcePage sp:
                    {
                        if (!opened.TryGetValue(sp.Path, out var source)) opened[sp.Path] = source = PdfReader.Open(sp.Path, PdfDocumentOpenMode.Import);
                        // AddPage with a page from another document imports a copy, so the words
                        // go onto the copy and the source file is not changed.
                        var imported = doc.AddPage(source.Pages[sp.PageIndex]);
                        if (sp.Words is { WordCount: > 0 } words) AddWordsToPdfPage(doc, imported, words, ref font);
                        break;
                    }
                }
            }
            Finish(doc);
            // Runs after Finish and before Save, so the PDF/A settings apply to the finished
            // document.
            if (pdfA) doc.SetPdfA();
            doc.Save(temp);
        }
        finally
        {
            foreach (var s in opened.Values) s.Dispose();
        }
    }

    /// <summary>
    /// Shared by both paths. Streams built in this class are already deflated by SetCompressed
    /// before this flag is set.
    /// </summary>
    private static void Finish(PdfDocument doc)
    {
        doc.Info.Creator = "Begdocs";
        doc.Options.CompressContentStreams = true;
    }

    /// <summary>Makes <paramref name="page"/> over as <paramref name="picture"/> alone, with its words as invisible
    /// text: nothing the page drew before stays in it. The page takes the picture's size, unturned.</summary>
    internal static void Repaint(PdfDocument doc, PdfPage page, ImagePage picture, ref PdfReference? font)
    {
        // The old drawing, its fonts and images, the boxes that could clip to the old geometry,
        // and a thumbnail of the old look are all dropped. The rotation is reset because
        // AddImagePage lays the picture out unturned and sets the MediaBox size itself.
        page.Contents.Elements.Clear();
        page.Elements["/Resources"] = new PdfDictionary(doc);
        foreach (var key in new[] { "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox", "/Thumb" }) page.Elements.Remove(key);
        page.Rotate = 0;
        AddImagePage(doc, picture, ref font, page);
    }

    // The scan becomes a page of its own, with the words as invisible text over it. An inverted image gets a reversed decode.
    private static void AddImagePage(PdfDocument doc, ImagePage page, ref PdfReference? font, PdfPage? onto = null)
    {
        var image = page.Image;
        // A DPI of zero or less falls back to 300. For example, 2550 by 3300 pixels at 300 dpi
        // gives 612 by 792 points, while 2550 pixels at 200 dpi gives 918 points.
        var dpiX = page.DpiX > 0 ? page.DpiX : 300;
        var dpiY = page.DpiY > 0 ? page.DpiY : 300;
        var width = image.Width * 72.0 / dpiX;
        var height = image.Height * 72.0 / dpiY;

        var pdf = onto ?? doc.AddPage();
        pdf.Width = XUnit.FromPoint(width);
        pdf.Height = XUnit.FromPoint(height);

        var xobject = new PdfDictionary(doc);
        xobject.Elements["/Type"] = new PdfName("/XObject");
        xobject.Elements["/Subtype"] = new PdfName("/Image");
        xobject.Elements["/Width"] = new PdfInteger(image.Width);
        xobject.Elements["/Height"] = new PdfInteger(image.Height);
        xobject.Elements["/BitsPerComponent"] = new PdfInteger(image.BitsPerComponent);
        xobject.Elements["/ColorSpace"] = new PdfName("/" + image.ColorSpace);
        xobject.Elements["/Filter"] = new PdfName("/" + image.Filter);
        // K of -1 selects Group 4 coding, and Columns and Rows tell the decoder the bitmap size.
        if (image.Filter == "CCITTFaxDecode")
        {
            var parms = new PdfDictionary(doc);
            parms.Elements["/K"] = new PdfInteger(-1);
            parms.Elements["/Columns"] = new PdfInteger(image.Width);
            parms.Elements["/Rows"] = new PdfInteger(image.Height);
            xobject.Elements["/DecodeParms"] = parms;
        }
        if (image.Invert)
        {
            // One reversed range per colour component.
            var decode = new PdfArray(doc);
            // For example, DeviceRGB gives [1 0 1 0 1 0]. Any colour space other than CMYK or RGB
            // is treated as one component.
            var components = image.ColorSpace switch { "DeviceCMYK" => 4, "DeviceRGB" => 3, _ => 1 };
            for (var i = 0; i < components; i++) { decode.Elements.Add(new PdfInteger(1)); decode.Elements.Add(new PdfInteger(0)); }
            xobject.Elements["/Decode"] = decode;
        }
        // The data is stored as given, already encoded with the named filter. AddObject makes the
        // dictionary indirect so its Reference can be put in the resources.
        xobject.CreateStream(image.Data);
        doc.Internals.AddObject(xobject);

        var resources = Resources(doc, pdf);
        // The name is always /Im0, which is safe because the page is either new or has the empty
        // resources Repaint gave it.
        SubDictionary(doc, resources, "/XObject").Elements["/Im0"] = xobject.Reference;

        var content = new StringBuilder();
        // The image is drawn into the unit square, so cm scales that square to the full page, for
        // example q 612 0 0 792 0 0 cm. q and Q keep this matrix out of the text layer.
        content.Append($"q {N(width)} 0 0 {N(height)} 0 0 cm /Im0 Do Q\n");
        // Affine(1,0,0,-1,0,height) maps (x, y) to (x, height minus y), so pixel (0,0) lands on
        // the page's top left corner (0, height).
        if (page.Words is { WordCount: > 0 } words)
        {
            SubDictionary(doc, resources, "/Font").Elements[FontKey] = FontReference(doc, ref font);
            // Image pixels run y down, the page runs y up.
            content.Append(TextLayer(words, new Affine(1, 0, 0, -1, 0, height), width, height));
        }
        // AppendContent adds a new stream after whatever the page already holds.
        SetCompressed(pdf.Contents.AppendContent(), content.ToString());
    }

    // The words are placed as they appear on the page after its rotation, so the mapping undoes the page's /Rotate.
    private static void AddWordsToPdfPage(PdfDocument doc, PdfPage page, OcrPage words, ref PdfReference? font)
    {
        // A CropBox is used only when the page dictionary has its own, and a zero box falls back
        // to the MediaBox.
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        var (x0, y0, w, h) = Rect(box.IsZero ? page.MediaBox : box);
        // The rotation is normalised into 0 to 359, so -90 becomes 270 and 450 becomes 90.
        var rotation = ((page.Rotate % 360) + 360) % 360;

        // Words live in image pixels, top left, y down; a page lives in points, bottom left, y up.
        var map = rotation switch
        {
            90 => new Affine(0, 1, 1, 0, x0, y0),
            180 => new Affine(-1, 0, 0, 1, x0 + w, y0),
            270 => new Affine(0, -1, -1, 0, x0 + w, y0 + h),
            _ => new Affine(1, 0, 0, -1, x0, y0 + h),
        };
        // With rotation 0, pixel (0,0) maps to (x0, y0+h), the box's top left. With 180 it maps to
        // (x0+w, y0), which shows as top left once the page is turned. For 90 and 270 the shown
        // page is h wide and w tall, so those sizes swap before the words are scaled.
        var axis = rotation is 90 or 270;
        var (imageWidth, imageHeight) = axis ? (h, w) : (w, h);

        var pdf = Resources(doc, page);
        SubDictionary(doc, pdf, "/Font").Elements[FontKey] = FontReference(doc, ref font);

        // The existing content is wrapped in q/Q so its graphics state does not reach the text layer.
        SetCompressed(page.Contents.PrependContent(), "q\n");
        // The text layer comes after Q, so it starts from the default graphics state.
        SetCompressed(page.Contents.AppendContent(), "Q\n" + TextLayer(words, map, imageWidth, imageHeight));
    }

    /// <summary>
    /// Normalises a box given with its corners in any order, for example (100, 700, 0, 0) becomes
    /// (0, 0, 100, 700).
    /// </summary>
    private static (double X, double Y, double W, double H) Rect(PdfRectangle r) =>
        (Math.Min(r.X1, r.X2), Math.Min(r.Y1, r.Y2), Math.Abs(r.X2 - r.X1), Math.Abs(r.Y2 - r.Y1));

    /// <summary>
    /// Returns the page's own /Resources dictionary, adding an empty one when the page has none.
    /// SubDictionary does the same one level down.
    /// </summary>
    private static PdfDictionary Resources(PdfDocument doc, PdfPage page)
    {
        var res = page.Elements.GetDictionary("/Resources");
        if (res is null) { res = new PdfDictionary(doc); page.Elements["/Resources"] = res; }
        return res;
    }

    private static PdfDictionary SubDictionary(PdfDocument doc, PdfDictionary parent, string key)
    {
        var d = parent.Elements.GetDictionary(key);
        if (d is null) { d = new PdfDictionary(doc); parent.Elements[key] = d; }
        return d;
    }

    /// <summary>
    /// ASCII is enough because text layers carry their words as hex codes.
    /// </summary>
    private static void SetCompressed(PdfDictionary stream, string content)
    {
        stream.CreateStream(Deflate(Encoding.ASCII.GetBytes(content)));
        stream.Elements["/Filter"] = new PdfName("/FlateDecode");
    }

    /// <summary>
    /// ZLibStream writes the zlib header and checksum that FlateDecode expects. The inner using
    /// closes it before ToArray so the final block is flushed, and leaveOpen keeps the memory
    /// stream readable.
    /// </summary>
    private static byte[] Deflate(byte[] bytes)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(bytes);
        return ms.ToArray();
    }

    /// <summary>
    /// Scales OCR pixels to the shown size, and the Max of 1 avoids division by zero. For example,
    /// a 2550-pixel-wide OCR image shown at 612 points gives scaleX 0.24. The word layout is
    /// rotated by the OCR angle about the image centre.
    /// </summary>
    internal static string TextLayer(OcrPage words, Affine m, double shownWidth, double shownHeight)
    {
        var scaleX = shownWidth / Math.Max(1, words.Width);
        var scaleY = shownHeight / Math.Max(1, words.Height);
        var angle = words.Angle * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var (centreX, centreY) = (words.Width / 2.0, words.Height / 2.0);
        // Directions along the line and across it, in page space.
        var (tx, ty) = m.Vector((cos * scaleX), (sin * scaleY));
        var (nx, ny) = m.Vector((sin * scaleX), (-cos * scaleY));
        // The baseline sits 80 percent down the line, which matches Ascent 800 and Descent -200.
        // With the font scaled to the line height, each glyph box spans from line top to line
        // bottom. AveragePairWidth equals DW 500 divided by 1000, the advance of every code.
        const double LineTop = 0.8;
        const double AveragePairWidth = 0.5;
        // Render mode 3 draws nothing, and the font size of 1 leaves all scaling to each Tm.
        var content = new StringBuilder("BT\n3 Tr\n");
        content.Append(FontKey).Append(" 1 Tf\n");
        foreach (var line in words.Lines)
        {
            if (line.Words.Count == 0) continue;
            // Every word in a line shares the line's top and height, so all its words sit on one
            // baseline, and the height is at least one pixel.
            var top = line.Words.Min(w => w.Box.Top);
            var height = Math.Max(1, line.Words.Max(w => w.Box.Bottom) - top);
            for (var i = 0; i < line.Words.Count; i++)
            {
                var w = line.Words[i];
                var body = w.Text.Trim();
                if (body.Length == 0) continue;
                var box = w.Box;
                var pxLeft = box.Left - centreX;
                var pxTop = top + height * LineTop - centreY;
                // Rotates the point at the word's left edge on the baseline about the image
                // centre. At angle 0 this leaves along equal to box.Left and across equal to the
                // baseline.
                var along = pxLeft * cos - pxTop * sin + centreX;
                var across = pxTop * cos + pxLeft * sin + centreY;
                var (px, py) = m.Point(along * scaleX, across * scaleY);
                // For example, cat in a 60-pixel box gives 60 divided by 1.5, which is 40, so each
                // glyph is 20 pixels and three glyphs fill the box exactly.
                var stretch = box.Width / (AveragePairWidth * body.Length);
                // The first Tm column is the along-line direction scaled by stretch, the second is
                // the across direction scaled by line height, and the last is the origin point.
                var (bx, by) = (tx * stretch, ty * stretch);
                var (cx, cy) = (nx * height, ny * height);
                content.Append(N(bx)).Append(' ').Append(N(by)).Append(' ')
                    .Append(N(cx)).Append(' ').Append(N(cy)).Append(' ')
                    .Append(N(px)).Append(' ').Append(N(py)).Append(" Tm <");
                // Each UTF-16 unit is written as its own two-byte code, followed by a space.
                foreach (var c in body) content.Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
                // The trailing space code keeps words apart in extracted text and is mapped back
                // to a space by the ToUnicode map.
                content.Append("0020");
                content.Append("> Tj\n");
            }
        }
        content.Append("ET\n");
        return content.ToString();
    }

    /// <summary>
    /// Values are rounded to four places and use the invariant culture so the decimal separator is
    /// always a dot. For example, 612.0 gives 612 and 1/3 gives 0.3333.
    /// </summary>
    private static string N(double v) => Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the font file, descriptor, CIDToGIDMap, CID font, ToUnicode map and Type0 font once,
    /// stores the Type0 reference in cached, and returns that same reference on later calls for the
    /// document.
    /// </summary>
    private static PdfReference FontReference(PdfDocument doc, ref PdfReference? cached)
    {
        if (cached is not null) return cached;

        var bytes = Deflate(GlyphlessFont.Bytes);
        var fontFile = new PdfDictionary(doc);
        fontFile.CreateStream(bytes);
        fontFile.Elements["/Filter"] = new PdfName("/FlateDecode");
        // Length1 gives the uncompressed size of the font program, as FontFile2 requires.
        fontFile.Elements["/Length1"] = new PdfInteger(GlyphlessFont.Bytes.Length);
        doc.Internals.AddObject(fontFile);

        var descriptor = new PdfDictionary(doc);
        descriptor.Elements["/Type"] = new PdfName("/FontDescriptor");
        descriptor.Elements["/FontName"] = new PdfName("/GlyphLessFont");
        descriptor.Elements["/Flags"] = new PdfInteger(0x04 | 0x01); // symbolic | fixed pitch
        descriptor.Elements["/FontBBox"] = Numbers(doc, 0, -200, 500, 800);
        descriptor.Elements["/ItalicAngle"] = new PdfInteger(0);
        descriptor.Elements["/Ascent"] = new PdfInteger(800);
        descriptor.Elements["/Descent"] = new PdfInteger(-200);
        descriptor.Elements["/CapHeight"] = new PdfInteger(800);
        descriptor.Elements["/StemV"] = new PdfInteger(80);
        descriptor.Elements["/FontFile2"] = fontFile.Reference;
        doc.Internals.AddObject(descriptor);

        // Every two-byte code maps to glyph 1.
        var cidToGid = new byte[256 * 2 * 256];
        // The map holds 65536 big-endian two-byte entries, and setting each odd byte makes every
        // entry 00 01. For example, code 0x0041 uses bytes 130 and 131.
        for (var gid = 1; gid < cidToGid.Length; gid += 2) cidToGid[gid] = 1;
        var map = new PdfDictionary(doc);
        map.CreateStream(Deflate(cidToGid));
        map.Elements["/Filter"] = new PdfName("/FlateDecode");
        doc.Internals.AddObject(map);

        var systemInfo = new PdfDictionary(doc);
        systemInfo.Elements["/Registry"] = new PdfString("Adobe");
        systemInfo.Elements["/Ordering"] = new PdfString("Identity");
        systemInfo.Elements["/Supplement"] = new PdfInteger(0);

        var cidFont = new PdfDictionary(doc);
        cidFont.Elements["/Type"] = new PdfName("/Font");
        cidFont.Elements["/Subtype"] = new PdfName("/CIDFontType2");
        cidFont.Elements["/BaseFont"] = new PdfName("/GlyphLessFont");
        cidFont.Elements["/CIDSystemInfo"] = systemInfo;
        cidFont.Elements["/FontDescriptor"] = descriptor.Reference;
        // A default width of 500 makes every glyph half the font size wide, which is the 0.5 used
        // in TextLayer.
        cidFont.Elements["/DW"] = new PdfInteger(500);
        cidFont.Elements["/CIDToGIDMap"] = map.Reference;
        doc.Internals.AddObject(cidFont);

        // Maps each two-byte code back to the same Unicode unit.
        var cmap = new PdfDictionary(doc);
        cmap.CreateStream(Deflate(Encoding.ASCII.GetBytes(ToUnicodeCMap())));
        cmap.Elements["/Filter"] = new PdfName("/FlateDecode");
        doc.Internals.AddObject(cmap);

        var type0 = new PdfDictionary(doc);
        type0.Elements["/Type"] = new PdfName("/Font");
        type0.Elements["/Subtype"] = new PdfName("/Type0");
        type0.Elements["/BaseFont"] = new PdfName("/GlyphLessFont");
        // Identity-H takes each two-byte code directly as the CID, written horizontally.
        type0.Elements["/Encoding"] = new PdfName("/Identity-H");
        var descendants = new PdfArray(doc);
        descendants.Elements.Add(cidFont.Reference);
        type0.Elements["/DescendantFonts"] = descendants;
        type0.Elements["/ToUnicode"] = cmap.Reference;
        doc.Internals.AddObject(type0);

        cached = type0.Reference;
        return cached;
    }

    private static PdfArray Numbers(PdfDocument doc, params int[] values)
    {
        var a = new PdfArray(doc);
        foreach (var v in values) a.Elements.Add(new PdfInteger(v));
        return a;
    }

    /// <summary>
    /// Builds ranges for the 248 high bytes outside D8 to DF, in blocks of at most 100 ranges each,
    /// giving blocks of 100, 100 and 48. Each range stays within one high byte because a bfrange
    /// destination is incremented in its last byte only.
    /// </summary>
    internal static string ToUnicodeCMap()
    {
        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        cmap.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        cmap.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // Surrogate units stand for nothing by themselves, and a high one followed by anything but a low one is invalid UTF-16 whatever we map it to.
        var units = Enumerable.Range(0, 256).Where(hi => hi < 0xD8 || hi > 0xDF).ToList();
        for (var offset = 0; offset < units.Count; offset += 100)
        {
            var chunk = units.Skip(offset).Take(100).ToList();
            cmap.Append(chunk.Count).Append(" beginbfrange\n");
            foreach (var hi in chunk) cmap.Append($"<{hi:X2}00> <{hi:X2}FF> <{hi:X2}00>\n");
            cmap.Append("endbfrange\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return cmap.ToString();
    }

    // A matrix without the library, so the same numbers go through the scale and the coordinate of a box.
    internal readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        /// <summary>
        /// Uses the PDF matrix order, where x' equals A times x plus C times y plus E. Vector drops
        /// E and F so directions and sizes are not shifted.
        /// </summary>
        public (double X, double Y) Point(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
        public (double X, double Y) Vector(double x, double y) => (A * x + C * y, B * x + D * y);
    }
}

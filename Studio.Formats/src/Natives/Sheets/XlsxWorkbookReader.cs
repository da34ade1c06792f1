/*
 * Turns an Office Open XML spreadsheet package into a WorkbookModel. The public Read overloads
 * check for a compound-file header, open the ZIP, and hand a Package to the private Reader; the
 * Package is a case-insensitive index of parts with cached relationship lookups. Reader.Read loads
 * theme colours, styles, shared strings and persons first, because each sheet's cells, fonts and
 * threaded comments look them up, and only then walks the sheet list. Each worksheet is streamed
 * with an XmlReader that materialises only the small elements it needs. Comments, drawings and
 * conditional formats are read after the cells and each is guarded on its own. Cell coordinates
 * are zero-based throughout, and drawing positions are converted from EMUs to pixels.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Studio.Formats.Natives.Sheets;

/// <summary>
/// Reads .xlsx (and .xlsm / .xltx / .xltm) into a <see cref="WorkbookModel"/>: the ZIP and XML are
/// opened by hand, because nothing in the .NET runtime reads them. Honours <c>date1904</c>, shared
/// formulas (every cell of a range gets the shifted formula, not just the first), frozen panes, merges,
/// both border diagonals, character-level fonts, RTL, <c>dxfs</c> conditional formats, threaded comments,
/// pictures, shapes and charts.
///
/// The reader is forgiving on purpose: a bad part makes one sheet show a "couldn't read this" note,
/// never the whole workbook.
/// </summary>
public static class XlsxWorkbookReader
{
    /// <summary>Open a workbook from disk.</summary>
    public static WorkbookModel Read(string path, int maxCellsPerSheet = 1000000)
    {
        using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Delegates to the stream overload. FileShare.ReadWrite lets the file be opened while
        // another process still has it open for writing, and the using closes it after parsing,
        // because the stream overload leaves the stream open.
        return Read(stream, maxCellsPerSheet);
    }

    /// <summary>
    /// Reads a workbook from a stream holding an .xlsx part archive (see the class summary for what's
    /// supported).
    /// </summary>
    /// <param name="maxCellsPerSheet">Per sheet; the rest is dropped and flagged.</param>
    /// <exception cref="InvalidDataException">The stream isn't a readable workbook.</exception>
    public static WorkbookModel Read(Stream stream, int maxCellsPerSheet = 1000000)
    {
        // An encrypted .xlsx is a compound file, not a ZIP, and a password isn't a problem to solve - so name it.
        if (stream.CanSeek && stream.Length >= 8)
        {
            // Only the first eight bytes are peeked, and only for seekable streams at least that
            // long, so the stream can be rewound before the ZIP reader sees it.
            Span<byte> head = stackalloc byte[8];
            stream.ReadExactly(head);
            // The rewind is required; otherwise ZipArchive would start reading eight bytes into
            // the archive.
            stream.Position = 0;
            // These four bytes begin the compound-file signature named above. A ZIP archive starts
            // with "PK" instead, so a match can't be an ordinary workbook.
            if (head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0)
                throw new InvalidDataException("This workbook is password protected, so it can't be shown.");
        }

        // The constructor's InvalidDataException is rewrapped with a readable message, and the
        // original is kept as the inner exception. Other exception types pass through unchanged.
        ZipArchive zip;
        try { zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException e) { throw new InvalidDataException("This file isn't an Excel workbook, or it's damaged.", e); }

        // Disposing the archive releases its entries but, because of leaveOpen, not the caller's
        // stream. Every part is read inside Reader.Read, before this dispose.
        using (zip)
        {
            Reader reader = new(new Package(zip), maxCellsPerSheet);
            return reader.Read();
        }
    }
    /// <summary>An A1 ref to (row, col), or null when it isn't one (full-column ranges collapse here).</summary>
    internal static (int Row, int Col)? ParseCell(string s)
    {
        // Letters are read as a bijective base-26 number (A=1 … Z=26, AA=27) and shifted to
        // zero-based at the end. For "$B$3" the leading $ is skipped, B gives col 2, the second $
        // is skipped, and the row parses as 3, so the result is (2, 1). "XFD" gives exactly 16384,
        // the largest column accepted.
        int i = 0, col = 0;
        if (i < s.Length && s[i] == '$') i++;
        int start = i;
        while (i < s.Length && char.IsAsciiLetter(s[i])) { col = col * 26 + (char.ToUpperInvariant(s[i]) - 64); i++; }
        // Null is returned when there are no letters, as in a row-only ref such as "3", or when
        // the column is past 16384.
        if (i == start || col > 16384) return null;
        if (i < s.Length && s[i] == '$') i++;
        // NumberStyles.None admits digits only, so signs, spaces or trailing text fail. A bare
        // column such as "A" and row 0 also give null, which is how full-column ranges drop out.
        if (i >= s.Length || !int.TryParse(s.AsSpan(i), NumberStyles.None, CultureInfo.InvariantCulture, out int row) || row < 1) return null;
        return (row - 1, col - 1);
    }

    /// <summary>
    /// Splits on ':' and orders the corners so Row1 and Col1 are the minimums: "C5:A1" becomes rows
    /// 0–4 and columns 0–2. A single ref gives a one-cell range. If either end fails ParseCell the
    /// whole range is null, and any part after a second colon is ignored.
    /// </summary>
    internal static CellRange? ParseRange(string s)
    {
        string[] parts = s.Split(':');
        (int Row, int Col)? a = ParseCell(parts[0]);
        if (a is null) return null;
        (int Row, int Col)? b = parts.Length > 1 ? ParseCell(parts[1]) : a;
        if (b is null) return null;
        return new CellRange(Math.Min(a.Value.Row, b.Value.Row), Math.Min(a.Value.Col, b.Value.Col),
            Math.Max(a.Value.Row, b.Value.Row), Math.Max(a.Value.Col, b.Value.Col));
    }

    /// <summary>
    /// Does the inverse of the letter part of ParseCell. The zero-based column is made one-based,
    /// then letters are peeled from the right with (col - 1) % 26. Column 26 becomes 27, which
    /// gives 'A' with 1 left, then 'A' again, so the result is "AA". Column 0 gives "A".
    /// </summary>
    internal static string ColumnName(int col)
    {
        StringBuilder sb = new();
        col++;
        while (col > 0) { int r = (col - 1) % 26; sb.Insert(0, (char)('A' + r)); col = (col - 1) / 26; }
        return sb.ToString();
    }

    // ---------- the package ----------

    internal sealed record Rel(string Id, string Type, string Target, bool External);

    /// <summary>
    /// A lookup of the archive's parts by normalised name, plus a per-part cache of parsed
    /// relationships. Lookups ignore case, and a missing part yields null rather than an exception,
    /// so callers can chain optional parts.
    /// </summary>
    internal sealed class Package
    {
        private readonly Dictionary<string, ZipArchiveEntry> _entries;
        /// <summary>
        /// Keyed by source part name and filled lazily by Rels. Nothing removes entries, so each
        /// .rels file is parsed at most once per read.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Rel>> _rels = new(StringComparer.OrdinalIgnoreCase);

        public Package(ZipArchive zip)
        {
            // Backslashes become slashes and a leading slash is dropped, so keys match the form
            // Resolve produces. When two entries collapse to the same name, only the first in the
            // archive is kept.
            _entries = zip.Entries.GroupBy(e => e.FullName.Replace('\\', '/').TrimStart('/'), StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts null, so a RelOfType(...)?.Target that found nothing simply reports false.
        /// </summary>
        public bool Has(string part) => part is not null && _entries.ContainsKey(part);

        /// <summary>
        /// Each call opens a fresh entry stream, and the caller must dispose it.
        /// </summary>
        public Stream? Open(string part) => part is not null && _entries.TryGetValue(part, out ZipArchiveEntry? entry) ? entry.Open() : null;

        /// <summary>
        /// Returns null both for a missing part and for XML that fails to parse. Exceptions of any
        /// other kind still propagate.
        /// </summary>
        public XDocument? Xml(string part)
        {
            using Stream? stream = Open(part);
            if (stream is null) return null;
            try { return OoXml.LoadXml(stream); }
            catch (XmlException) { return null; }
        }

        /// <summary>
        /// Copies the whole part into memory. Pictures use this to get their payload.
        /// </summary>
        public byte[]? Bytes(string part)
        {
            using Stream? stream = Open(part);
            if (stream is null) return null;
            using MemoryStream ms = new();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// The relationships of a part live in the part's folder, under _rels/, as the part's file
        /// name plus ".rels". For example, "xl/workbook.xml" maps to "xl/_rels/workbook.xml.rels".
        /// The package itself is asked for with "", which maps to "_rels/.rels".
        /// </summary>
        public Dictionary<string, Rel> Rels(string part)
        {
            if (_rels.TryGetValue(part, out Dictionary<string, Rel>? cached)) return cached;
            string dir = Dir(part);
            string relsPart = (dir.Length > 0 ? dir + "/" : "") + "_rels/" + Path.GetFileName(part) + ".rels";
            Dictionary<string, Rel> result = new(StringComparer.Ordinal);
            XDocument? doc = Xml(relsPart);
            if (doc?.Root is not null)
                foreach (XElement e in doc.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
                {
                    string? id = OoXml.Attr(e, "Id"), target = OoXml.Attr(e, "Target");
                    // Entries without an Id or a Target are skipped, and when an Id repeats the
                    // last one wins.
                    if (id is null || target is null) continue;
                    bool external = OoXml.Attr(e, "TargetMode") == "External";
                    // Internal targets are resolved against the source part's folder, so they can
                    // be passed straight to Has, Open and Xml. External targets are kept verbatim.
                    result[id] = new Rel(id, OoXml.Attr(e, "Type") ?? "", external ? target : Resolve(dir, target), external);
                }
            // The result is cached even when the .rels part is missing or empty, so that part
            // isn't looked up again.
            return _rels[part] = result;
        }

        /// <summary>
        /// Returns the first internal relationship whose type URI ends with the suffix, ignoring
        /// case. Callers include the leading '/' in the suffix, so it matches a whole final
        /// segment.
        /// </summary>
        public Rel? RelOfType(string part, string typeSuffix)
            => Rels(part).Values.FirstOrDefault(r => !r.External && r.Type.EndsWith(typeSuffix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns the folder of a part: "xl/worksheets/sheet1.xml" gives "xl/worksheets", and a
        /// part at the root gives "".
        /// </summary>
        public static string Dir(string part)
        {
            int i = part.LastIndexOf('/');
            return i < 0 ? "" : part[..i];
        }

        /// <summary>
        /// The target is percent-decoded and split into segments. A relative target starts from
        /// dir's segments, while a leading '/' makes it relative to the package root. For example,
        /// dir "xl/worksheets" with target "../drawings/drawing1.xml" yields
        /// "xl/drawings/drawing1.xml".
        /// </summary>
        public static string Resolve(string dir, string target)
        {
            target = Uri.UnescapeDataString(target.Replace('\\', '/'));
            List<string> segs = [];
            if (!target.StartsWith('/') && dir.Length > 0) segs.AddRange(dir.Split('/'));
            foreach (string s in target.TrimStart('/').Split('/'))
                switch (s)
                {
                    case "" or ".": break;
                    // A ".." at the root has nothing to pop and is ignored, so a path can't climb
                    // above the package root. Empty and "." segments are dropped on the line
                    // above.
                    case "..": if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); break;
                    default: segs.Add(s); break;
                }
            return string.Join('/', segs);
        }
    }

    /// <summary>
    /// Lookup tables built once from the styles part. They are indexed by a cell's s attribute,
    /// which is the cell's position in cellXfs.
    /// </summary>
    internal sealed class Styles
    {
        /// <summary>
        /// Both arrays start with one entry so index 0, the default for a cell without s, is valid
        /// even when the workbook has no styles part.
        /// </summary>
        public int[] XfLook = [0];        // cellXfs index to look index
        public string[] XfFormat = [null!]; // cellXfs index to number format code (null = General)
        /// <summary>
        /// Differential formats in document order, which is how conditional formatting refers to
        /// them.
        /// </summary>
        public List<DxfStyle> Dxfs = [];
        public string DefaultFont = "Calibri";
        /// <summary>
        /// Taken from the first font in the styles part when one exists. MaxDigitWidth is computed
        /// from this size.
        /// </summary>
        public double DefaultFontSize = 11;
    }

    /// <summary>
    /// The plain text of a string item plus its formatted runs. Runs is null when the item has no
    /// formatting.
    /// </summary>
    internal sealed record SharedString(string Text, List<TextRun>? Runs);

    /// <summary>
    /// Intermediate records for the fonts, fills and borders tables; ReadStyles copies their fields
    /// into each cell look.
    /// </summary>
    private sealed record FontInfo(string Name, double Size, bool Bold, bool Italic, string? Underline, bool Strike, string? Color, string? VertAlign);
    private sealed record FillInfo(string? Fill, string? Pattern, string? PatternColor);
    /// <summary>
    /// Down and Up hold the diagonal border only when the matching diagonal flag is set.
    /// </summary>
    private sealed record BorderInfo(Border? Left, Border? Right, Border? Top, Border? Bottom, Border? Down, Border? Up);

    // ---------- the reader ----------

    private sealed class Reader(Package pkg, int maxCells)
    {
        /// <summary>
        /// EMUs per pixel at 96 DPI (914,400 per inch divided by 96). Drawing coordinates are
        /// divided by this to get pixels.
        /// </summary>
        private const double Emu = 9525;

        private readonly WorkbookModel _book = new();
        /// <summary>
        /// Must be loaded before styles, because ReadStyles resolves every font, fill and border
        /// colour through it.
        /// </summary>
        private readonly SheetColors _colors = new();
        private Styles _styles = new();
        private List<SharedString> _strings = [];
        private bool _date1904;
        /// <summary>
        /// The maximum digit width in pixels, which is the unit of saved column widths. The value 7
        /// matches an 11 pt default font and is recomputed once styles are known.
        /// </summary>
        private double _mdw = 7;
        /// <summary>
        /// Maps a personId to a display name, for threaded comments.
        /// </summary>
        private Dictionary<string, string> _persons = new(StringComparer.OrdinalIgnoreCase);

        public WorkbookModel Read()
        {
            // The main document is found through the package-level relationships. If there is
            // none, the conventional path is tried before giving up.
            string wbPart = pkg.RelOfType("", "/officeDocument")?.Target ?? "xl/workbook.xml";
            if (!pkg.Has(wbPart)) throw new InvalidDataException("This file isn't an Excel workbook, or it's damaged.");
            // An unparseable workbook part is fatal, unlike damage inside a single sheet.
            XElement root = pkg.Xml(wbPart)?.Root ?? throw new InvalidDataException("This workbook is damaged and can't be read.");
            XElement wb = root;
            Dictionary<string, Rel> rels = pkg.Rels(wbPart);

            // Read first, because every date value in every sheet depends on which epoch is in
            // use.
            _date1904 = OoXml.Bool(OoXml.El(wb, "workbookPr"), "date1904");
            _colors.LoadTheme(pkg.Xml(pkg.RelOfType(wbPart, "/theme")?.Target));
            // A styles part that throws leaves every cell with the default look instead of failing
            // the workbook. OutOfMemoryException is let through.
            try { _styles = ReadStyles(pkg.Xml(pkg.RelOfType(wbPart, "/styles")?.Target)); }
            catch (Exception e) when (e is not OutOfMemoryException) { _styles = new Styles(); }
            // Must follow the styles read, because the default font size set there drives the
            // column-width unit for every sheet.
            _mdw = MaxDigitWidth(_styles.DefaultFontSize);
            // Shared strings and persons are loaded before any sheet, because cells refer to
            // strings by index and threaded comments refer to persons by id.
            _strings = ReadSharedStrings(pkg.RelOfType(wbPart, "/sharedStrings")?.Target);
            ReadPersons(pkg.RelOfType(wbPart, "/person")?.Target);

            // The zero-based index of the tab that was selected when the workbook was saved.
            int activeTab = OoXml.Int(OoXml.Path(wb, "bookViews", "workbookView"), "activeTab") ?? 0;

            foreach (XElement el in OoXml.Els(OoXml.El(wb, "sheets"), "sheet"))
            {
                // Each sheet element gets a model even when its part is missing or unreadable, so
                // tab positions stay aligned with the sheet list. An unnamed sheet is named after
                // its position, so the third one is "Sheet3".
                string name = OoXml.Attr(el, "name") ?? $"Sheet{_book.Sheets.Count + 1}";
                SheetModel model = new() { Name = name, Visibility = OoXml.Attr(el, "state") switch
                {
                    "hidden" => SheetVisibility.Hidden,
                    "veryHidden" => SheetVisibility.VeryHidden,
                    _ => SheetVisibility.Visible,
                } };
                _book.Sheets.Add(model);

                string? rid = OoXml.RelAttr(el, "id");
                // A missing r:id, an unknown relationship and a target absent from the archive all
                // end in the same note.
                if (rid is null || !rels.TryGetValue(rid, out Rel? rel) || !pkg.Has(rel.Target))
                {
                    model.Problem = "This sheet couldn't be found in the file.";
                    continue;
                }
                // The relationship type's suffix decides the parser. Any type other than chart
                // sheet or worksheet is recorded as unsupported rather than parsed.
                if (rel.Type.EndsWith("/chartsheet", StringComparison.OrdinalIgnoreCase))
                    TryRead(model, () => ReadChartSheet(rel.Target, model));
                else if (!rel.Type.EndsWith("/worksheet", StringComparison.OrdinalIgnoreCase))
                    model.Problem = "This kind of sheet (an old macro or dialog sheet) can't be shown.";
                else
                    TryRead(model, () => ReadSheet(rel.Target, model));
            }

            // An out-of-range active tab is clamped: activeTab 5 with three sheets selects index
            // 2, and a workbook with no sheets gives 0.
            _book.ActiveSheet = Math.Clamp(activeTab, 0, Math.Max(0, _book.Sheets.Count - 1));
            return _book;
        }

        /// <summary>Parse one sheet and catch whatever goes wrong, so one bad part doesn't hide the workbook.</summary>
        private static void TryRead(SheetModel sheet, Action read)
        {
            // Any exception from read becomes the sheet's Problem note. Whatever the sheet model
            // received before the failure stays in it.
            try { read(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                sheet.Problem = "This sheet couldn't be read; part of the file may be damaged.";
            }
        }

        /// <summary>
        /// Estimates the digit width from the font size alone: points become pixels at 96 DPI, are
        /// multiplied by 0.53, truncated, and floored at 5. For 11 pt that is 11 × 96 / 72 = 14.67
        /// px, then × 0.53 = 7.77, which gives 7.
        /// </summary>
        private static double MaxDigitWidth(double fontSize)
        {
            double px = fontSize * 96.0 / 72.0;
            return Math.Max(5, Math.Truncate(px * 0.53));
        }

        /// <summary>A saved column width, in pixels, the way Excel rounds it.</summary>
        internal double ColumnPx(double width)
            => Math.Truncate((256.0 * width + Math.Truncate(128.0 / _mdw)) / 256.0 * _mdw);

        /// <summary>
        /// Converts points to pixels at 96 DPI and rounds, so a 15 pt row becomes 20 px.
        /// </summary>
        private static double RowPx(double points) => Math.Round(points * 96.0 / 72.0);

        // ---------- styles ----------

        private Styles ReadStyles(XDocument? doc)
        {
            // Without a styles part, the result keeps its one-entry default tables and the default
            // font name at size 11.
            Styles result = new();
            XElement? root = doc?.Root;
            if (root is null) return result;

            // A custom indexedColors list replaces the palette before any font, fill or border
            // colour below is resolved.
            List<string?> custom = OoXml.Els(OoXml.Path(root, "colors", "indexedColors"), "rgbColor").Select(c => OoXml.Attr(c, "rgb")).ToList();
            if (custom.Count > 0) _colors.LoadPalette(custom);

            // Custom number formats by id. A cellXfs entry whose id isn't listed here falls back
            // to the built-in formats.
            Dictionary<int, string> numFmts = new();
            foreach (XElement nf in OoXml.Els(OoXml.El(root, "numFmts"), "numFmt"))
            {
                int? id = OoXml.Int(nf, "numFmtId");
                string? code = OoXml.Attr(nf, "formatCode");
                if (id is not null && code is not null) numFmts[id.Value] = code;
            }

            List<FontInfo> fonts = OoXml.Els(OoXml.El(root, "fonts"), "font").Select(ReadFont).ToList();
            // Font 0 is the workbook's default font. It also supplies the fallback for xf entries
            // whose fontId is out of range.
            if (fonts.Count > 0) { result.DefaultFont = fonts[0].Name; result.DefaultFontSize = fonts[0].Size; }

            List<FillInfo?> fills = OoXml.Els(OoXml.El(root, "fills"), "fill").Select(f => ReadFill(f, false)).ToList();
            List<BorderInfo> borders = OoXml.Els(OoXml.El(root, "borders"), "border").Select(ReadBorder).ToList();

            List<XElement> xfs = OoXml.Els(OoXml.El(root, "cellXfs"), "xf").ToList();
            // At least one entry is allocated even when cellXfs is empty, so index 0 stays valid.
            result.XfLook = new int[Math.Max(1, xfs.Count)];
            result.XfFormat = new string[Math.Max(1, xfs.Count)];

            for (int i = 0; i < xfs.Count; i++)
            {
                XElement xf = xfs[i];
                // Pick returns null for an out-of-range id. A broken fontId then gets a plain
                // default font, and a broken fill or border id gets none.
                FontInfo font = Pick(fonts, OoXml.Int(xf, "fontId") ?? 0) ?? new FontInfo(result.DefaultFont, result.DefaultFontSize, false, false, null, false, null, null);
                FillInfo? fill = Pick(fills, OoXml.Int(xf, "fillId") ?? 0);
                BorderInfo? border = Pick(borders, OoXml.Int(xf, "borderId") ?? 0);
                XElement? align = OoXml.El(xf, "alignment");

                // Flattens font, fill, border and alignment into one look. A missing alignment
                // element means horizontal "general" and vertical "bottom", with no wrap, shrink,
                // indent or rotation.
                CellLook look = new()
                {
                    Font = font.Name, Size = font.Size, Bold = font.Bold, Italic = font.Italic,
                    Underline = font.Underline, Strike = font.Strike, Color = font.Color, VertAlign = font.VertAlign,
                    Fill = fill?.Fill, Pattern = fill?.Pattern, PatternColor = fill?.PatternColor,
                    Left = border?.Left, Right = border?.Right, Top = border?.Top, Bottom = border?.Bottom,
                    DiagonalDown = border?.Down, DiagonalUp = border?.Up,
                    HAlign = align is null ? "general" : OoXml.Attr(align, "horizontal") ?? "general",
                    VAlign = align is null ? "bottom" : OoXml.Attr(align, "vertical") ?? "bottom",
                    Wrap = OoXml.Bool(align, "wrapText"), Shrink = OoXml.Bool(align, "shrinkToFit"),
                    Indent = OoXml.Int(align, "indent") ?? 0,
                    Rotation = OoXml.Int(align, "textRotation") ?? 0,
                };

                // The look is registered with the workbook, and the returned index is what cells
                // carry as Look. XfLook maps an xf position to that index.
                result.XfLook[i] = _book.Look(look);
                int fmtId = OoXml.Int(xf, "numFmtId") ?? 0;
                // A custom code takes priority over a built-in one with the same id.
                result.XfFormat[i] = numFmts.TryGetValue(fmtId, out string? code) ? code : SheetNumberFormat.BuiltIn(fmtId);
            }

            // dxfs: differential formats used by conditional formatting
            foreach (XElement dxf in OoXml.Els(OoXml.El(root, "dxfs"), "dxf"))
            {
                XElement? f = OoXml.El(dxf, "font");
                XElement? fl = OoXml.El(dxf, "fill");
                // Differential mode changes how a fill without patternType is read; see ReadFill.
                FillInfo? fill = fl is null ? null : ReadFill(fl, true);
                // A dxf stores only what it overrides. Bold, italic and strike are passed on
                // without comparing to true, unlike in ReadFont, so an unset flag stays distinct
                // from an explicit false.
                result.Dxfs.Add(new DxfStyle(
                    _colors.Sheet(OoXml.El(f, "color")),
                    OoXml.Flag(f, "b"), OoXml.Flag(f, "i"), OoXml.Flag(f, "strike"),
                    fill?.Fill,
                    OoXml.El(dxf, "numFmt") is { } numFmt ? OoXml.Attr(numFmt, "formatCode") : null));
            }
            return result;
        }

        /// <summary>
        /// Any out-of-range index, including a negative one, gives null rather than throwing.
        /// </summary>
        private static T? Pick<T>(List<T> list, int i) where T : class => i < 0 || i >= list.Count ? null : list[i];

        /// <summary>
        /// The name comes from name or, in run-style properties, rFont, and defaults to the usual
        /// font name. The size defaults to 11.
        /// </summary>
        private FontInfo ReadFont(XElement f)
        {
            XElement? u = OoXml.El(f, "u");
            // A u element without val means a single underline. The value "none" is turned back
            // into no underline below.
            string? underline = u is null ? null : OoXml.Attr(u, "val") ?? "single";
            return new FontInfo(
                OoXml.Val(f, "name") ?? OoXml.Val(f, "rFont") ?? "Calibri",
                OoXml.Num(OoXml.El(f, "sz"), "val") ?? 11,
                OoXml.Flag(f, "b") == true,
                OoXml.Flag(f, "i") == true,
                underline == "none" ? null : underline,
                OoXml.Flag(f, "strike") == true,
                _colors.Sheet(OoXml.El(f, "color")),
                OoXml.Val(f, "vertAlign") is "superscript" or "subscript" ? OoXml.Val(f, "vertAlign") : null);
        }

        /// <summary>
        /// For a patternFill, "none" yields null, "solid" yields a single colour, and any other
        /// pattern keeps bgColor as the fill and fgColor as the pattern colour, black if absent.
        /// Differential fills treat a missing patternType as solid.
        /// </summary>
        private FillInfo? ReadFill(XElement fill, bool differential)
        {
            XElement? pattern = OoXml.El(fill, "patternFill");
            if (pattern is not null)
            {
                string type = OoXml.Attr(pattern, "patternType") ?? (differential ? "solid" : "none");
                string? fg = _colors.Sheet(OoXml.El(pattern, "fgColor"));
                string? bg = _colors.Sheet(OoXml.El(pattern, "bgColor"));
                if (type == "none") return null;
                // A cell fill tries fgColor, then bgColor, then black. A differential fill tries
                // bgColor first and has no black fallback, so its Fill can be null.
                if (type == "solid") return new FillInfo(differential ? bg ?? fg : fg ?? bg ?? "#000000", null, null);
                return new FillInfo(bg, type, fg ?? "#000000");
            }
            XElement? gradient = OoXml.El(fill, "gradientFill");
            if (gradient is not null)
            {
                // A gradient is reduced to the colour of its first stop.
                XElement? stop = OoXml.Els(gradient, "stop").FirstOrDefault();
                return new FillInfo(_colors.Sheet(OoXml.El(stop, "color")), null, null);
            }
            return null;
        }

        /// <summary>
        /// Left and right fall back to the start and end elements. A side with no style, or with
        /// style "none", has no border, and a side without a colour is drawn black.
        /// </summary>
        private BorderInfo ReadBorder(XElement b)
        {
            Border? Side(string name)
            {
                XElement? el = OoXml.El(b, name);
                string? s = el is null ? null : OoXml.Attr(el, "style");
                return el is not null && s is not null && s != "none" ? new Border(s, _colors.Sheet(OoXml.El(el, "color")) ?? "#000000") : null;
            }
            // One diagonal definition serves both directions. Each direction keeps it only if its
            // own diagonalDown or diagonalUp flag is set.
            Border? diagonal = Side("diagonal");
            return new BorderInfo(Side("left") ?? Side("start"), Side("right") ?? Side("end"), Side("top"), Side("bottom"),
                OoXml.Bool(b, "diagonalDown") ? diagonal : null, OoXml.Bool(b, "diagonalUp") ? diagonal : null);
        }

        // ---------- shared strings ----------

        private List<SharedString> ReadSharedStrings(string? part)
        {
            // Streams the part so that only one <si> at a time becomes an XElement. The result's
            // order is the zero-based index that a cell's "s" value refers to.
            List<SharedString> result = [];
            using Stream? stream = pkg.Open(part!);
            if (stream is null) return result;
            using XmlReader reader = XmlReader.Create(stream, OoXml.ReaderSettings);
            reader.MoveToContent();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
                {
                    // ReadFrom consumes the whole element and leaves the reader after it, which is
                    // why this branch doesn't call Read.
                    XElement si = (XElement)XNode.ReadFrom(reader);
                    result.Add(RichText(si));
                }
                else reader.Read();
            }
            return result;
        }

        /// <summary>
        /// An item without &lt;r&gt; runs is plain text and is returned with null runs. Otherwise
        /// the runs' text is joined in order, and each run keeps its own font properties, with
        /// unset ones left null.
        /// </summary>
        internal SharedString RichText(XElement si)
        {
            List<XElement> runs = OoXml.Els(si, "r").ToList();
            if (runs.Count == 0)
                return new SharedString(OoXml.Unescape(string.Concat(OoXml.Els(si, "t").Select(t => t.Value))), null);

            // Text that sits directly in the item, outside any `<r>`, is still part of the cell's text,
            // so it leads, as a run with no face of its own.
            List<TextRun> result = [];
            StringBuilder all = new();
            foreach (XElement r in runs)
            {
                string t = OoXml.Unescape(string.Concat(OoXml.Els(r, "t").Select(t => t.Value)));
                all.Append(t);
                XElement? rPr = OoXml.El(r, "rPr");
                XElement? u = OoXml.El(rPr, "u");
                result.Add(new TextRun(t, OoXml.Val(rPr, "rFont") ?? OoXml.Val(rPr, "name"),
                    OoXml.Num(OoXml.El(rPr, "sz"), "val"),
                    OoXml.Flag(rPr, "b"), OoXml.Flag(rPr, "i"),
                    u is null ? null : OoXml.Attr(u, "val") ?? "single",
                    OoXml.Flag(rPr, "strike"),
                    _colors.Sheet(OoXml.El(rPr, "color")),
                    OoXml.Val(rPr, "vertAlign") is "superscript" or "subscript" ? OoXml.Val(rPr, "vertAlign") : null));
            }
            // For example, <si><t>Total: </t><r><t>42</t></r></si> gives the text "Total: 42" and
            // two runs, with the unformatted "Total: " first.
            string stray = string.Concat(OoXml.Els(si, "t").Select(t => t.Value));
            if (stray.Length > 0)
            {
                stray = OoXml.Unescape(stray);
                result.Insert(0, new TextRun(stray, null, null, null, null, null, null, null, null));
                all.Insert(0, stray);
            }
            return new SharedString(all.ToString(), result);
        }

        /// <summary>
        /// With no persons part there are no names, and threaded comment authors come out empty. A
        /// person without displayName maps to an empty name.
        /// </summary>
        private void ReadPersons(string? part)
        {
            XDocument? doc = pkg.Xml(part!);
            if (doc?.Root is null) return;
            foreach (XElement p in doc.Root.Elements().Where(e => e.Name.LocalName == "person"))
            {
                string? id = OoXml.Attr(p, "id");
                // When an id repeats, the last display name wins.
                if (id is not null) _persons[id] = OoXml.Attr(p, "displayName") ?? "";
            }
        }

        // ---------- chart sheets ----------

        private void ReadChartSheet(string part, SheetModel sheet)
        {
            // A chart sheet has no cells. Gridlines are turned off, and its only content is the
            // drawing it references, read the same way as a worksheet's drawing.
            XElement? root = pkg.Xml(part)?.Root;
            sheet.ShowGridLines = false;
            XElement? tab = OoXml.Path(root, "sheetPr", "tabColor");
            if (tab is not null) sheet.TabColor = _colors.Sheet(tab);
            string? rid = OoXml.El(root, "drawing") is { } drawing ? OoXml.RelAttr(drawing, "id") : null;
            if (rid is not null && pkg.Rels(part).TryGetValue(rid, out Rel? rel)) ReadDrawing(rel.Target, sheet);
            // The used range is grown to cover each drawing, so the chart isn't clipped to an
            // empty grid.
            foreach (DrawingModel d in sheet.Drawings) Extend(sheet, d.Anchor);
        }

        // ---------- worksheets ----------

        private void ReadSheet(string part, SheetModel sheet)
        {
            // Collects the raw conditionalFormatting elements, because their rules are applied
            // only after all cells exist.
            List<XElement> conditional = [];
            // Maps a shared-formula si to the master cell's position and formula text.
            Dictionary<string, (int Row, int Col, string Formula)> shared = new(StringComparer.Ordinal);
            string? drawingId = null;
            bool sawView = false;
            // The last row and column seen, for rows and cells that omit their r attribute. A
            // value of -1 means nothing has been seen yet.
            int autoRow = -1, autoCol = -1;

            // The caller checked this part with Has, so Open returns a stream here.
            using (Stream s = pkg.Open(part)!)
            using (XmlReader reader = XmlReader.Create(s, OoXml.ReaderSettings))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    // Only element starts are dispatched. Text, whitespace and end tags just
                    // advance the reader.
                    if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                    switch (reader.LocalName)
                    {
                        // These small elements are materialised whole with ReadFrom, which also
                        // moves the reader past them. Containers such as cols, mergeCells and
                        // sheetData fall to the default case, whose Read steps into their
                        // children.
                        case "sheetPr":
                        case "drawing":
                        case "sheetFormatPr":
                        case "col":
                        case "mergeCell":
                        case "conditionalFormatting":
                            {
                                string kind = reader.LocalName;
                                XElement el = (XElement)XNode.ReadFrom(reader);
                                switch (kind)
                                {
                                    case "mergeCell":
                                        // A merge whose ref doesn't parse is skipped.
                                        if (OoXml.Attr(el, "ref") is { } mr && XlsxWorkbookReader.ParseRange(mr) is { } m)
                                            sheet.Merges.Add(m);
                                        break;
                                    case "conditionalFormatting":
                                        conditional.Add(el);
                                        break;
                                    case "drawing":
                                        drawingId = OoXml.RelAttr(el, "id");
                                        break;
                                    case "sheetPr":
                                        if (OoXml.El(el, "tabColor") is { } tab) sheet.TabColor = _colors.Sheet(tab);
                                        break;
                                    case "sheetFormatPr":
                                        // Converts the default row height from points to pixels.
                                        // It must be set before rows are read, which the
                                        // worksheet's element order ensures, since sheetFormatPr
                                        // comes before sheetData.
                                        if (OoXml.Num(el, "defaultRowHeight") is { } height) sheet.DefaultRowHeight = RowPx(height);
                                        // An explicit defaultColWidth uses the saved-width
                                        // rounding: 8.43 with a 7 px digit gives trunc((256 × 8.43
                                        // + 18) / 256 × 7) = 59. Otherwise the base width in
                                        // digits is padded by 5 px and rounded up to a multiple of
                                        // 8, so base 8 gives ceil(61 / 8) × 8 = 64.
                                        if (OoXml.Num(el, "defaultColWidth") is { } w) sheet.DefaultColumnWidth = ColumnPx(w);
                                        else sheet.DefaultColumnWidth = Math.Ceiling(((OoXml.Num(el, "baseColWidth") ?? 8) * _mdw + 5) / 8) * 8;
                                        break;
                                    case "col":
                                        // min and max are one-based and inclusive. They become
                                        // zero-based columns, the end is capped at 16383, and a
                                        // missing max makes the span a single column.
                                        int from = (OoXml.Int(el, "min") ?? 1) - 1;
                                        int to = Math.Min((OoXml.Int(el, "max") ?? from + 1) - 1, 16383);
                                        double? width = OoXml.Num(el, "width") is { } cw ? ColumnPx(cw) : null;
                                        bool hidden = OoXml.Bool(el, "hidden");
                                        int look = OoXml.Int(el, "style") is { } st ? XfLook(st) : 0;
                                        // A col with no width, not hidden and with the default
                                        // look changes nothing, so it is skipped.
                                        if (width is null && !hidden && look == 0) break;
                                        // A span of more than 2000 columns that carries only a
                                        // width, such as min 1 to max 16384, becomes the sheet's
                                        // default width instead of thousands of entries.
                                        if (to - from > 2000 && look == 0 && !hidden && width is not null)
                                        {
                                            sheet.DefaultColumnWidth = width.Value; // a blanket format, not per-column
                                            break;
                                        }
                                        // Each column in the span gets its own entry, which
                                        // replaces any earlier col element for that column.
                                        for (int c = from; c <= to && c - from <= 16384; c++)
                                            sheet.Columns[c] = new LineInfo(width, hidden, look);
                                        break;
                                }
                            }
                            break;
                        case "sheetView":
                            {
                                // Only the first sheetView is used; any later one is skipped
                                // whole.
                                if (sawView) { reader.Skip(); break; }
                                sawView = true;
                                XElement view = (XElement)XNode.ReadFrom(reader);
                                // Gridlines and headers are shown when their attributes are
                                // absent. A zoom outside 10–400 percent is clamped, and a zero or
                                // negative zoom is ignored.
                                sheet.ShowGridLines = OoXml.Bool(view, "showGridLines", true);
                                sheet.ShowHeaders = OoXml.Bool(view, "showRowColHeaders", true);
                                sheet.RightToLeft = OoXml.Bool(view, "rightToLeft");
                                if (OoXml.Int(view, "zoomScale") is { } zoom && zoom > 0) sheet.Zoom = Math.Clamp(zoom, 10, 400);
                                if (OoXml.Attr(view, "topLeftCell") is { } origin && XlsxWorkbookReader.ParseCell(origin) is { } o)
                                    (sheet.TopRow, sheet.LeftColumn) = o;
                                // Only frozen panes are honoured; a plain split leaves both frozen
                                // counts at zero. xSplit and ySplit count frozen columns and rows,
                                // so ySplit 1 freezes the top row.
                                if (OoXml.El(view, "pane") is { } pane
                                    && OoXml.Attr(pane, "state") is "frozen" or "frozenSplit")
                                {
                                    sheet.FrozenColumns = (int)OoXml.Num(pane, "xSplit").GetValueOrDefault();
                                    sheet.FrozenRows = (int)OoXml.Num(pane, "ySplit").GetValueOrDefault();
                                    // The pane's topLeftCell overrides the view's, but only on the
                                    // axes that are frozen.
                                    if (OoXml.Attr(pane, "topLeftCell") is { } tl && XlsxWorkbookReader.ParseCell(tl) is { } at)
                                    {
                                        if (sheet.FrozenRows > 0) sheet.TopRow = at.Row;
                                        if (sheet.FrozenColumns > 0) sheet.LeftColumn = at.Col;
                                    }
                                }
                                break;
                            }
                        case "row":
                            {
                                // Once the cell limit is reached, every remaining row and cell is
                                // skipped whole.
                                if (sheet.Truncated) { reader.Skip(); break; }
                                string? r = reader.GetAttribute("r");
                                // r is one-based. A row without r follows the previous row, so
                                // after r="5" the next unnumbered row gets index 5. Resetting
                                // autoCol makes a cell without r start at column A.
                                autoRow = r is not null && int.TryParse(r, out int rr) ? rr - 1 : autoRow + 1;
                                autoCol = -1;
                                string? ht = reader.GetAttribute("ht");
                                bool hidden = reader.GetAttribute("hidden") is "1" or "true";
                                // A row's s attribute counts only when customFormat is set.
                                bool custom = reader.GetAttribute("customFormat") is "1" or "true";
                                int look = 0;
                                if (custom && reader.GetAttribute("s") is { } rs && int.TryParse(rs, out int rsi)) look = XfLook(rsi);
                                double? height = ht is not null && double.TryParse(ht, NumberStyles.Float, CultureInfo.InvariantCulture, out double hh) ? RowPx(hh) : null;
                                // A row Excel saved at exactly its default height is not really customized;
                                // storing the height would make autofit pass over everyone else's.
                                if (height == sheet.DefaultRowHeight) height = null;
                                // A row is stored only when it differs from the default: it has a
                                // custom height, is hidden, or has a look.
                                if (height is not null || hidden || look != 0) sheet.Rows[autoRow] = new LineInfo(height, hidden, look);
                                // The row needs Read here, not Skip or ReadFrom, so the reader
                                // steps into it and its <c> children reach the "c" case.
                                reader.Read();
                                break;
                            }
                        case "c":
                            {
                                if (sheet.Truncated) { reader.Skip(); break; }
                                XElement cellEl = (XElement)XNode.ReadFrom(reader);
                                (int Row, int Col)? at = OoXml.Attr(cellEl, "r") is { } ref_ ? XlsxWorkbookReader.ParseCell(ref_) : null;
                                // A cell without a parsable r continues from the previous cell in
                                // the row. A cell that comes before any row lands on row 0.
                                int row = at?.Row ?? autoRow, col = at?.Col ?? autoCol + 1;
                                if (row < 0) row = 0;
                                autoRow = row; autoCol = col;
                                // Cell returns null for an empty, unformatted cell, and such cells
                                // don't count toward maxCells.
                                CellModel? cell = Cell(cellEl, row, col, shared);
                                if (cell is null) break;
                                // The first cell past the limit is dropped and marks the sheet as
                                // truncated. The row and cell cases above then skip the rest.
                                if (sheet.Cells.Count >= maxCells) { sheet.Truncated = true; break; }
                                sheet.Cells.Add(cell);
                                if (row > sheet.MaxRow) sheet.MaxRow = row;
                                if (col > sheet.MaxColumn) sheet.MaxColumn = col;
                                break;
                            }
                        default:
                            reader.Read();
                            break;
                    }
                }
            }

            // Merged areas extend the used range even where no cells are stored.
            foreach (CellRange m in sheet.Merges)
            {
                if (m.Row2 > sheet.MaxRow) sheet.MaxRow = m.Row2;
                if (m.Col2 > sheet.MaxColumn) sheet.MaxColumn = m.Col2;
            }

            // Comments, the drawing and conditional formats are each guarded separately, so a
            // damaged one loses only that feature and the cells stay intact.
            Dictionary<string, Rel> rels = pkg.Rels(part);
            try { ReadComments(part, rels, sheet); }
            catch (Exception e) when (e is not OutOfMemoryException) { }

            if (drawingId is not null && rels.TryGetValue(drawingId, out Rel? rel))
            {
                try { ReadDrawing(rel.Target, sheet); }
                catch (Exception e) when (e is not OutOfMemoryException) { }
                // Runs even after a failed drawing read, so drawings added before the failure are
                // still covered.
                foreach (DrawingModel d in sheet.Drawings) Extend(sheet, d.Anchor);
            }

            // Applied last, when every cell and the dxf list are available.
            if (conditional.Count > 0)
                try { ConditionalFormats.Apply(sheet, conditional, _styles.Dxfs, _colors); }
                catch (Exception e) when (e is not OutOfMemoryException) { }
        }

        /// <summary>Grow the used range to cover an anchor, so floating objects aren't clipped.</summary>
        private static void Extend(SheetModel sheet, Anchor a)
        {
            // Absolute anchors have X set. Anchors with a Width, which are one-cell anchors and
            // group children, grow the range to their From cell; two-cell anchors grow it to their
            // To cell.
            if (a.X is not null) return; // free-floating: there is no cell to grow to
            int row = a.Width is null ? a.ToRow : a.FromRow, col = a.Width is null ? a.ToCol : a.FromCol;
            if (row > sheet.MaxRow) sheet.MaxRow = row;
            if (col > sheet.MaxColumn) sheet.MaxColumn = col;
        }

        /// <summary>
        /// An out-of-range style index falls back to look 0 and to the General format (null)
        /// instead of throwing.
        /// </summary>
        private int XfLook(int xf) => xf < 0 || xf >= _styles.XfLook.Length ? 0 : _styles.XfLook[xf];
        private string? XfFormat(int xf) => xf < 0 || xf >= _styles.XfFormat.Length ? null : _styles.XfFormat[xf];

        /// <summary>
        /// Builds a cell from a &lt;c&gt; element. The style index s gives its look and number
        /// format, t gives the value type (numeric when absent), &lt;v&gt; holds the raw value and
        /// &lt;f&gt; the formula.
        /// </summary>
        private CellModel? Cell(XElement c, int row, int col, Dictionary<string, (int Row, int Col, string Formula)> shared)
        {
            int xf = OoXml.Int(c, "s") ?? 0;
            int look = XfLook(xf);
            string? code = XfFormat(xf);
            string type = OoXml.Attr(c, "t") ?? "n";
            string? value = OoXml.El(c, "v")?.Value;

            string? formula = null;
            XElement? f = OoXml.El(c, "f");
            if (f is not null)
            {
                string text = f.Value;
                string? kind = OoXml.Attr(f, "t");
                // The master cell of a shared formula carries the text and is remembered by si.
                // Later cells in the group have an empty <f> and get the master's formula shifted
                // by their distance from it: a master at B2 and a follower at B5 shift by 3 rows
                // and 0 columns. A follower read before its master ends up without a formula.
                if (kind == "shared" && OoXml.Attr(f, "si") is { } si)
                {
                    if (text.Length > 0) shared[si] = (row, col, text);
                    else if (shared.TryGetValue(si, out (int Row, int Col, string Formula) src))
                        text = SharedFormula.Shift(src.Formula, row - src.Row, col - src.Col);
                }
                // Formulas are stored with a leading "=", and array formulas are wrapped as
                // "{=...}". An empty formula text leaves Formula null.
                if (text.Length > 0) formula = kind == "array" ? "{=" + text + "}" : "=" + text;
            }

            CellModel cell = new() { Row = row, Col = col, Look = look, Formula = formula };

            switch (type)
            {
                case "s":
                    // An index that doesn't parse or falls outside the shared-string table leaves
                    // the cell without text.
                    if (value is not null && int.TryParse(value, out int i) && i >= 0 && i < _strings.Count)
                    {
                        SharedString s = _strings[i];
                        SetText(cell, s.Text, code);
                        cell.Runs = s.Runs;
                    }
                    break;
                case "inlineStr":
                    // An inline string reads its <is> element like a shared-string item. Without
                    // one, the <v> value is used as plain text.
                    SharedString inline = OoXml.El(c, "is") is { } inlineEl ? RichText(inlineEl) : new SharedString(value ?? "", null);
                    SetText(cell, inline.Text, code);
                    cell.Runs = inline.Runs;
                    break;
                case "str": // formula result
                    SetText(cell, OoXml.Unescape(value ?? ""), code);
                    break;
                case "b":
                    if (value is not null)
                    {
                        cell.Kind = 'b';
                        // Only "1" or "true" read as TRUE; any other value is FALSE.
                        cell.Text = value == "1" || value == "true" ? "TRUE" : "FALSE";
                    }
                    break;
                case "e":
                    if (value is not null) { cell.Kind = 'e'; cell.Text = value; }
                    break;
                case "d": // strict-conformance files store a date literally
                    if (value is not null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                    {
                        // ToOADate gives a 1900-based serial, so a 1904 workbook subtracts 1462
                        // days and the 1904 epoch becomes serial 0. A date format is assumed when
                        // the cell has none, and Kind stays 'd' afterwards.
                        double serial = dt.ToOADate(), basis = _date1904 ? 1462 : 0;
                        SetNumber(cell, serial - basis, code ?? "m/d/yyyy");
                        cell.Kind = 'd';
                    }
                    else if (value is not null) cell.Text = value;
                    break;
                default: // numeric
                    // Numbers are parsed with the invariant culture. A value that isn't a number
                    // is kept as text.
                    if (value is not null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                        SetNumber(cell, n, code);
                    else if (!string.IsNullOrEmpty(value))
                        cell.Text = value;
                    break;
            }

            // an empty cell that carries nothing and no formatting isn't really there
            if (cell.Text.Length == 0 && cell.Number is null && formula is null && look == 0) return null;
            // A cell gets here if it has a value, a formula or a non-default look, so styled blank
            // cells are kept.
            return cell;
        }

        /// <summary>
        /// The text also passes through the cell's number format, which can change it or give it a
        /// colour. The original text is kept in Raw only when the displayed text differs.
        /// </summary>
        private static void SetText(CellModel cell, string text, string? code)
        {
            cell.Kind = 's';
            FormattedValue formatted = SheetNumberFormat.Text(text, code);
            cell.Text = formatted.Text;
            cell.FormatColor = formatted.Color;
            if (formatted.Text != text) cell.Raw = text;
        }

        /// <summary>
        /// Kind becomes 'd' when the format turns out to be a date. Raw keeps the G15 form only
        /// when the displayed text differs: if 0.5 is displayed as "50%", Raw becomes "0.5".
        /// </summary>
        private void SetNumber(CellModel cell, double value, string? code)
        {
            FormattedValue formatted = SheetNumberFormat.Number(value, code, _date1904);
            cell.Kind = formatted.IsDate ? 'd' : 'n';
            cell.Number = value;
            cell.Text = formatted.Text;
            cell.FormatColor = formatted.Color;
            string plain = value.ToString("G15", CultureInfo.InvariantCulture);
            if (plain != formatted.Text) cell.Raw = plain;
        }

        // ---------- comments ----------

        private void ReadComments(string part, Dictionary<string, Rel> rels, SheetModel sheet)
        {
            // Notes are keyed by (row, column), so each cell keeps at most one. Legacy comments
            // are read first and threaded ones second, so a threaded comment replaces a legacy one
            // on the same cell.
            Dictionary<(int, int), CommentModel> notes = new();

            // Every comments relationship of the sheet is read, not just the first.
            foreach (Rel rel in rels.Values.Where(r => !r.External && r.Type.EndsWith("/comments", StringComparison.OrdinalIgnoreCase)))
            {
                XElement? doc = pkg.Xml(rel.Target)?.Root;
                if (doc is null) continue;
                List<string> authors = OoXml.Els(OoXml.El(doc, "authors"), "author").Select(a => a.Value).ToList();
                foreach (XElement comment in OoXml.Els(OoXml.El(doc, "commentList"), "comment"))
                {
                    string? reff = OoXml.Attr(comment, "ref");
                    if (reff is null) continue;
                    if (XlsxWorkbookReader.ParseCell(reff) is not { } at) continue;
                    int authorId = OoXml.Int(comment, "authorId") ?? -1;
                    // authorId indexes the authors list. A missing or out-of-range id gives an
                    // empty author.
                    string author = authorId >= 0 && authorId < authors.Count ? authors[authorId] : "";
                    XElement? body = OoXml.El(comment, "text");
                    // The comment body is read as a rich-text item, and only its plain text is
                    // kept.
                    string text = body is null ? "" : RichText(body).Text;
                    notes[(at.Row, at.Col)] = new CommentModel(at.Row, at.Col, author, text);
                }
            }

            foreach (Rel rel in rels.Values.Where(r => !r.External && r.Type.EndsWith("/threadedComment", StringComparison.OrdinalIgnoreCase)))
            {
                XElement? doc = pkg.Xml(rel.Target)?.Root;
                if (doc is null) continue;
                List<XElement> threads = doc.Elements().Where(e => e.Name.LocalName == "threadedComment").ToList();
                // Only top-level entries, those without parentId, become notes. Replies are folded
                // into their thread's body.
                foreach (XElement top in threads.Where(i => OoXml.Attr(i, "parentId") is null))
                {
                    string? reff = OoXml.Attr(top, "ref");
                    if (reff is null || XlsxWorkbookReader.ParseCell(reff) is not { } at) continue;
                    StringBuilder body = new(OoXml.El(top, "text")?.Value ?? "");
                    string? topId = OoXml.Attr(top, "id");
                    // Each reply whose parentId matches the top entry's id, ignoring case, is
                    // appended on a new line as "name: text", in document order.
                    foreach (XElement reply in threads.Where(i => topId is not null && string.Equals(OoXml.Attr(i, "parentId"), topId, StringComparison.OrdinalIgnoreCase)))
                        body.Append('\n').Append(Person(reply)).Append(": ").Append(OoXml.El(reply, "text")?.Value ?? "");
                    notes[(at.Row, at.Col)] = new CommentModel(at.Row, at.Col, Person(top), body.ToString());
                }
            }

            // Notes are added sorted by row, then by column.
            sheet.Comments.AddRange(notes.Values.OrderBy(c => c.Row).ThenBy(c => c.Col));
        }

        /// <summary>
        /// Returns the name for a threaded comment's personId, or an empty name when the id is
        /// missing or unknown.
        /// </summary>
        private string Person(XElement tc) => OoXml.Attr(tc, "personId") is { } id && _persons.TryGetValue(id, out string? name) ? name : "";

        // ---------- drawings ----------

        private void ReadDrawing(string part, SheetModel sheet)
        {
            // Walks the anchors of a drawing part. Each anchor places at most one object: its
            // first pic, sp, cxnSp, grpSp or graphicFrame child, after Unwrap has resolved
            // AlternateContent.
            XElement? root = pkg.Xml(part)?.Root;
            if (root is null) return;
            Dictionary<string, Rel> rels = pkg.Rels(part);

            foreach (XElement el in Unwrap(root.Elements()))
            {
                switch (el.Name.LocalName)
                {
                    case "twoCellAnchor":
                        // Two-cell anchors store zero-based cell indices plus offsets in EMUs
                        // within the cell. The offsets become pixels, so a colOff of 95250 EMU is
                        // 10 px.
                        Anchor a = new(
                            Mark(OoXml.El(el, "from"), "row"), Mark(OoXml.El(el, "from"), "rowOff") / Emu,
                            Mark(OoXml.El(el, "from"), "col"), Mark(OoXml.El(el, "from"), "colOff") / Emu,
                            Mark(OoXml.El(el, "to"), "row"), Mark(OoXml.El(el, "to"), "rowOff") / Emu,
                            Mark(OoXml.El(el, "to"), "col"), Mark(OoXml.El(el, "to"), "colOff") / Emu);
                        XElement? content = Unwrap(el.Elements()).FirstOrDefault(e =>
                            e.Name.LocalName is "pic" or "sp" or "cxnSp" or "grpSp" or "graphicFrame");
                        if (content is not null) AddContent(content, a, null, rels, sheet);
                        break;
                    case "oneCellAnchor":
                        Anchor one = OneCell(el);
                        XElement? more = Unwrap(el.Elements()).FirstOrDefault(e =>
                            e.Name.LocalName is "pic" or "sp" or "cxnSp" or "grpSp" or "graphicFrame");
                        if (more is not null) AddContent(more, one, null, rels, sheet);
                        break;
                    case "absoluteAnchor":
                        // Absolute anchors leave every cell field at zero and carry a pixel
                        // position and size in X, Y, Width and Height. Extend and Sub test whether
                        // X is set.
                        Anchor ab = new(0, 0, 0, 0, 0, 0, 0, 0)
                        {
                            X = OoXml.Num(OoXml.El(el, "pos"), "x").GetValueOrDefault() / Emu,
                            Y = OoXml.Num(OoXml.El(el, "pos"), "y").GetValueOrDefault() / Emu,
                            Width = OoXml.Num(OoXml.El(el, "ext"), "cx").GetValueOrDefault() / Emu,
                            Height = OoXml.Num(OoXml.El(el, "ext"), "cy").GetValueOrDefault() / Emu,
                        };
                        XElement? content2 = Unwrap(el.Elements()).FirstOrDefault(e =>
                            e.Name.LocalName is "pic" or "sp" or "cxnSp" or "grpSp" or "graphicFrame");
                        if (content2 is not null) AddContent(content2, ab, null, rels, sheet);
                        break;
                }
            }
        }

        /// <summary>
        /// A one-cell anchor starts and ends at its from cell. Its size comes from ext, converted
        /// to pixels, and is stored in Width and Height.
        /// </summary>
        private static Anchor OneCell(XElement el)
        {
            XElement? from = OoXml.El(el, "from");
            int row = Mark(from, "row");
            double rowOff = Mark(from, "rowOff") / Emu;
            int col = Mark(from, "col");
            double colOff = Mark(from, "colOff") / Emu;
            return new Anchor(row, rowOff, col, colOff, row, rowOff, col, colOff)
            {
                Width = OoXml.Num(OoXml.El(el, "ext"), "cx").GetValueOrDefault() / Emu,
                Height = OoXml.Num(OoXml.El(el, "ext"), "cy").GetValueOrDefault() / Emu,
            };
        }

        /// <summary>
        /// Reads a marker child as an integer. A missing or unparsable value gives 0, and a value
        /// beyond int range is clamped rather than overflowing.
        /// </summary>
        private static int Mark(XElement? marker, string local)
        {
            XElement? e = OoXml.El(marker, local);
            return e is not null && long.TryParse(e.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)
                ? (int)Math.Clamp(v, int.MinValue, int.MaxValue) : 0;
        }

        /// <summary>Prefer the fallback when the chosen branch holds a graphic frame other than a chart.</summary>
        private static IEnumerable<XElement> Unwrap(IEnumerable<XElement> elements)
        {
            // Ordinary elements pass through unchanged. The chosen branch is unwrapped
            // recursively, so nested AlternateContent is flattened as well.
            foreach (XElement e in elements)
            {
                if (e.Name.LocalName != "AlternateContent") { yield return e; continue; }
                XElement? choice = OoXml.El(e, "Choice");
                XElement? fallback = OoXml.El(e, "Fallback");
                // Choice is used unless it holds an unsupported frame and a Fallback exists. With
                // no Choice, Fallback is used; with neither, the element contributes nothing.
                XElement? chosen = choice is not null && UnsupportedFrame(choice) ? fallback ?? choice : choice ?? fallback;
                if (chosen is not null) foreach (XElement c in Unwrap(chosen.Elements())) yield return c;
            }
        }

        /// <summary>
        /// True when any graphicData below the branch has a uri not ending in "/chart". A
        /// graphicData without a uri doesn't count.
        /// </summary>
        private static bool UnsupportedFrame(XElement branch)
            => branch.Descendants().Any(d => d.Name.LocalName == "graphicData" && OoXml.Attr(d, "uri") is { } uri
               && !uri.EndsWith("/chart", StringComparison.OrdinalIgnoreCase));

        /// <summary>A child's anchor inside a group: the group's anchor plus the mapped child transform.</summary>
        private static Anchor Sub(Anchor group, double dx, double dy, double w, double h)
        {
            // For an absolute group, the mapped offset is added to the group's pixel position. For
            // a cell-anchored group, it is added to the from cell's offsets, and the child starts
            // and ends at that cell with the mapped size, so Extend treats it like a one-cell
            // anchor.
            if (group.X is not null)
                return new Anchor(0, 0, 0, 0, 0, 0, 0, 0) { X = group.X + dx, Y = group.Y + dy, Width = w, Height = h };
            return new Anchor(group.FromRow, group.FromRowOff + dy, group.FromCol, group.FromColOff + dx,
                              group.FromRow, group.FromRowOff + dy, group.FromCol, group.FromColOff + dx) { Width = w, Height = h };
        }

        /// <summary>
        /// Returns the raw EMU offset and size from an spPr's xfrm, in the parent group's child
        /// coordinates. Missing values are 0, and no xfrm gives null.
        /// </summary>
        private static (double X, double Y, double Width, double Height)? Xfrm(XElement? spPr)
        {
            XElement? xfrm = OoXml.El(spPr, "xfrm");
            if (xfrm is null) return null;
            XElement? off = OoXml.El(xfrm, "off"), ext = OoXml.El(xfrm, "ext");
            return (OoXml.Num(off, "x").GetValueOrDefault(), OoXml.Num(off, "y").GetValueOrDefault(),
                    OoXml.Num(ext, "cx").GetValueOrDefault(), OoXml.Num(ext, "cy").GetValueOrDefault());
        }

        /// <summary>Add one drawing child; <paramref name="map"/> carries the group transform for its children.</summary>
        private void AddContent(XElement content, Anchor anchor, GroupMap? map, Dictionary<string, Rel> rels, SheetModel sheet)
        {
            // A group shape recurses into its children with a composed GroupMap. Pictures, shapes,
            // connectors and chart frames each add at most one model, placed through Place. Any
            // other element is ignored.
            switch (content.Name.LocalName)
            {
                case "grpSp":
                    XElement? grp = OoXml.Path(content, "grpSpPr", "xfrm");
                    (double X, double Y) off = (OoXml.Num(OoXml.El(grp, "off"), "x").GetValueOrDefault(),
                                                OoXml.Num(OoXml.El(grp, "off"), "y").GetValueOrDefault());
                    (double Width, double Height) ext = (OoXml.Num(OoXml.El(grp, "ext"), "cx").GetValueOrDefault(),
                                                OoXml.Num(OoXml.El(grp, "ext"), "cy").GetValueOrDefault());
                    (double X, double Y) ch = (OoXml.Num(OoXml.El(grp, "chOff"), "x") ?? off.X, OoXml.Num(OoXml.El(grp, "chOff"), "y") ?? off.Y);
                    (double Width, double Height) chr = (OoXml.Num(OoXml.El(grp, "chExt"), "cx") ?? ext.Width, OoXml.Num(OoXml.El(grp, "chExt"), "cy") ?? ext.Height);
                    // Scales from child space (chExt) to group space (ext). A missing chOff or
                    // chExt defaults to off or ext, which means scale 1, and a zero child extent
                    // also gives 1 rather than a division by zero.
                    double sx = chr.Width > 0 ? ext.Width / chr.Width : 1, sy = chr.Height > 0 ? ext.Height / chr.Height : 1;
                    // The top-level map yields pixels relative to the anchor and drops the group's
                    // own off: x maps to (x - chOff.x) × sx / Emu. With ext cx 1905000, chExt cx
                    // 952500 and chOff 0, sx is 2, so a child at x 952500 lands 200 px from the
                    // anchor. A nested group first maps into its parent's child space with off -
                    // chOff × sx, then applies the parent's map.
                    GroupMap child = map is null
                        ? new GroupMap(sx / Emu, sy / Emu, -ch.X * sx / Emu, -ch.Y * sy / Emu)
                        : new GroupMap(sx * map.Sx, sy * map.Sy,
                            (off.X - ch.X * sx) * map.Sx + map.Tx,
                            (off.Y - ch.Y * sy) * map.Sy + map.Ty);
                    // Each child receives the group's anchor and the composed map, and its own
                    // xfrm then decides where it lands.
                    foreach (XElement el in Unwrap(content.Elements()))
                        if (el.Name.LocalName is "pic" or "sp" or "cxnSp" or "grpSp" or "graphicFrame")
                            AddContent(el, anchor, child, rels, sheet);
                    break;

                case "pic":
                    string? doc = OoXml.Path(content, "nvPicPr", "cNvPr") is { } cnv ? OoXml.Attr(cnv, "name") : null;
                    Anchor place = Place(OoXml.El(content, "spPr"), anchor, map);
                    string? embed = OoXml.Path(content, "blipFill", "blip") is { } blip ? OoXml.RelAttr(blip, "embed") : null;
                    // Only embedded pictures are shown. A missing embed id, an unknown
                    // relationship or a linked external image adds nothing.
                    if (embed is not null && rels.TryGetValue(embed, out Rel? img) && !img.External)
                    {
                        // The MIME type comes from the file extension. An unrecognised extension
                        // gives null, which leads to the placeholder shape below.
                        string? mime = Path.GetExtension(img.Target).ToLowerInvariant() switch
                        {
                            ".png" => "image/png",
                            ".jpg" or ".jpe" or ".jpeg" => "image/jpeg",
                            ".gif" => "image/gif",
                            ".bmp" or ".dib" => "image/bmp",
                            ".svg" => "image/svg+xml",
                            ".webp" => "image/webp",
                            ".ico" => "image/x-icon",
                            _ => null,
                        };
                        // The image bytes are inlined as a base64 data URI. If the part can't be
                        // read, the placeholder shape is used, as it is for unknown types.
                        byte[]? data = mime is null ? null : pkg.Bytes(img.Target);
                        if (data is not null && mime is not null)
                            sheet.Drawings.Add(new PictureModel(place, doc, $"data:{mime};base64,{Convert.ToBase64String(data)}"));
                        else
                            sheet.Drawings.Add(new ShapeModel(place, doc, "rect", "#F2F2F2", "#A6A6A6", 1, "Picture that can't be shown here", "#595959", 9, false, "center"));
                    }
                    break;

                case "sp" or "cxnSp":
                    bool connector = content.Name.LocalName == "cxnSp";
                    XElement? nv = OoXml.Path(content, connector ? "nvCxnSpPr" : "nvSpPr", "cNvPr");
                    XElement? pr = OoXml.El(content, "spPr");
                    XElement? style = OoXml.El(content, "style");
                    // Preset geometry defaults to "rect" for shapes and "line" for connectors. Any
                    // connector preset is drawn as a plain line.
                    string prst = (OoXml.El(pr, "prstGeom") is { } geom ? OoXml.Attr(geom, "prst") : null) ?? (connector ? "line" : "rect");
                    if (connector && prst.Contains("Connector", StringComparison.OrdinalIgnoreCase)) prst = "line";

                    string? fill = null;
                    // Connectors get no fill. A shape takes its solid fill, else its gradient's
                    // first stop, else the style's fillRef when idx is above 0 and noFill isn't
                    // set; otherwise fill stays null.
                    if (!connector)
                    {
                        if (OoXml.El(pr, "solidFill") is { } solid) fill = _colors.Drawing(solid);
                        else if (OoXml.El(pr, "gradFill") is { } grad) fill = _colors.Drawing(OoXml.El(grad, "gsLst") is { } gsLst ? gsLst.Elements().FirstOrDefault() : null);
                        else if (OoXml.El(pr, "noFill") is null && OoXml.El(style, "fillRef") is { } fr && OoXml.Int(fr, "idx") > 0)
                            fill = _colors.Drawing(fr);
                    }

                    string? stroke = null; double weight = 0;
                    XElement? line = OoXml.El(pr, "ln");
                    // An explicit noFill on the outline means no stroke. Otherwise the colour
                    // comes from the outline's solidFill or from the style's lnRef with idx above
                    // 0. The width is converted from EMUs, is at least 1 px, and is 1 px when w is
                    // absent.
                    if (OoXml.El(line, "noFill") is null)
                    {
                        XElement? lnColor = OoXml.El(line, "solidFill");
                        stroke = lnColor is not null ? _colors.Drawing(lnColor) : OoXml.El(style, "lnRef") is { } lr && OoXml.Int(lr, "idx") > 0 ? _colors.Drawing(lr) : null;
                        if (stroke is not null) weight = Math.Max(1, OoXml.Num(line, "w").GetValueOrDefault(Emu) / Emu);
                    }

                    string? text = null, color = null, align = "left";
                    double size = 11;
                    bool bold = false;
                    XElement? body = OoXml.El(content, "txBody");
                    if (body is not null)
                    {
                        // Paragraphs are joined with newlines, and each <br> adds one. Runs and
                        // fields contribute their text, and the first run's properties set the
                        // font for the whole shape.
                        List<XElement> paras = OoXml.Els(body, "p").ToList();
                        StringBuilder all = new();
                        XElement? lead = null;
                        for (int p = 0; p < paras.Count; p++)
                        {
                            if (p > 0) all.Append('\n');
                            foreach (XElement run in paras[p].Elements())
                                switch (run.Name.LocalName)
                                {
                                    case "r" or "fld":
                                        all.Append(OoXml.El(run, "t")?.Value);
                                        lead ??= OoXml.El(run, "rPr");
                                        break;
                                    case "br":
                                        all.Append('\n');
                                        break;
                                }
                        }
                        // Trailing newlines left by empty final paragraphs are trimmed, and text
                        // that ends up empty becomes null.
                        text = all.ToString().TrimEnd('\n');
                        if (text.Length == 0) text = null;
                        XElement? first = paras.FirstOrDefault();
                        // Font properties fall back from the first run, to the first paragraph's
                        // defRPr, to its endParaRPr. sz is in hundredths of a point, so 1400 gives
                        // 14.
                        XElement? defrpr = lead ?? OoXml.Path(first, "pPr", "defRPr") ?? OoXml.El(first, "endParaRPr");
                        if (OoXml.Num(defrpr, "sz") is { } pt) size = pt / 100;
                        bold = OoXml.Bool(defrpr, "b");
                        color = _colors.Drawing(OoXml.El(defrpr, "solidFill"));
                        // Only the first paragraph's alignment is used.
                        align = (OoXml.El(first, "pPr") is { } ppr ? OoXml.Attr(ppr, "algn") : null) switch
                        {
                            "ctr" => "center",
                            "r" => "right",
                            "just" or "dist" => "justify",
                            _ => "left",
                        };
                    }
                    // Text colour falls back to the style's fontRef, then to black.
                    if (color is null) color = OoXml.El(style, "fontRef") is { } fr2 ? _colors.Drawing(fr2) : null;
                    if (color is null) color = "#000000";

                    sheet.Drawings.Add(new ShapeModel(Place(pr, anchor, map), nv is null ? null : OoXml.Attr(nv, "name"), prst, fill, stroke, weight, text, color, size, bold, align));
                    break;

                case "graphicFrame":
                    // Only a frame whose graphicData holds a chart reference produces a model; any
                    // other frame adds nothing.
                    string? framed = OoXml.Path(content, "nvGraphicFramePr", "cNvPr") is { } frameNv ? OoXml.Attr(frameNv, "name") : null;
                    XElement? graphic = OoXml.Path(content, "graphic", "graphicData");
                    XElement? chartEl = graphic?.Elements().FirstOrDefault(e => e.Name.LocalName == "chart");
                    string? chartId = chartEl is null ? null : OoXml.RelAttr(chartEl, "id");
                    // Outside a group the anchor is used as is. Inside a group, the frame's xfrm
                    // is wrapped in a temporary spPr element so Place and Xfrm can read it like a
                    // shape's.
                    Anchor where = map is null ? anchor : Place(OoXml.El(content, "xfrm") is { } fx ? new XElement("spPr", fx) : null, anchor, map);
                    if (chartId is not null && rels.TryGetValue(chartId, out Rel? chart))
                    {
                        XDocument? doc2 = pkg.Xml(chart.Target);
                        // A missing or unparseable chart part, or a chart that ChartReader fails
                        // on, skips the frame without failing the drawing.
                        if (doc2 is null) break;
                        ChartSpec spec;
                        try { spec = ChartReader.Read(doc2, _colors); }
                        catch (Exception e) when (e is not OutOfMemoryException) { break; }
                        sheet.Drawings.Add(new ChartModel(where, framed, spec));
                    }
                    break;
            }
        }

        /// <summary>Where a shape with its own transform lands.</summary>
        private static Anchor Place(XElement? spPr, Anchor anchor, GroupMap? map)
        {
            // Top-level objects take the anchor unchanged, and so does a grouped object without
            // its own xfrm. Otherwise the xfrm is mapped to pixels and turned into a child anchor
            // by Sub.
            if (map is null) return anchor;
            (double X, double Y, double Width, double Height)? x = Xfrm(spPr);
            if (x is null) return anchor;
            (double X, double Y, double Width, double Height) mapped = map.Apply(x.Value.X, x.Value.Y, x.Value.Width, x.Value.Height);
            return Sub(anchor, mapped.X, mapped.Y, mapped.Width, mapped.Height);
        }

        /// <summary>Map from a group's child coordinates to the sheet.</summary>
        private sealed record GroupMap(double Sx, double Sy, double Tx, double Ty)
        {
            /// <summary>
            /// Positions are scaled and shifted, while sizes are only scaled: with Sx 2 and Tx 10,
            /// x 5 and width 3 become 20 and 6.
            /// </summary>
            public (double X, double Y, double Width, double Height) Apply(double x, double y, double w, double h)
                => (x * Sx + Tx, y * Sy + Ty, w * Sx, h * Sy);
        }
    }
}

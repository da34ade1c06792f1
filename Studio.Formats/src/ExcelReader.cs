using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Studio.Formats
{
    /// <summary>An OfficeOpenXml spreadsheet, as streaming <see cref="DelimitedRecord"/>s.
    /// The sheet XML runs through a forward-only reader (bounded memory at any sheet size);
    /// the shared string table is read up front — it's a helper part, usually far smaller
    /// than the sheet. Cells are resolved as they stream: strings through the shared table,
    /// booleans as Yes/No, and numbers <i>as the workbook formatted them</i> — a cell carrying
    /// a date or time style comes out as ISO text; everything else with up to 15 significant
    /// digits, so 128 comes out 128 and 0.1 comes out 0.1. Formulas come out as their
    /// cached value, as laid down on the sheet.</summary>
    public sealed class ExcelReader : IRecordReader
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        private readonly ZipArchive _zip;
        private readonly Stream _sheet;
        private readonly XmlReader _xml;
        private readonly List<string> _strings;
        private readonly List<CellKind> _styles;
        private readonly DateTime _epoch;

        private int _width;

        private ExcelReader(ZipArchive zip, ZipArchiveEntry sheet, List<string> strings,
            List<CellKind> styles, bool date1904)
        {
            _zip = zip;
            _strings = strings;
            _styles = styles;
            // Serial numbers count days from this epoch. The 1899-12-30 base absorbs the phantom
            // 1900-02-29 of the 1900 system, so serial 61 comes out as 1900-03-01. In the 1904
            // system, serial 0 is 1904-01-01.
            _epoch = date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30);
            _sheet = sheet.Open();
            _xml = XmlReader.Create(_sheet, new XmlReaderSettings
            {
                IgnoreWhitespace = false, // inlineStr text is leading/trailing-space significant
                DtdProcessing = DtdProcessing.Prohibit,
            });
        }

        /// <summary>Rows aren't mapped to byte offsets over a zip entry.</summary>
        public long? BytePosition => null;

        /// <param name="path">The xlsx file.</param>
        /// <param name="sheet">The sheet to read, or <c>null</c> for the first.</param>
        public static ExcelReader Open(string path, string? sheet = null)
        {
            var zip = ZipFile.OpenRead(path);
            try
            {
                var sheets = ReadSheets(zip, out var date1904);
                if (sheets.Count == 0)
                    throw new InvalidDataException("The workbook has no sheets.");
                // Names are matched case-insensitively. When nothing matches, FirstOrDefault
                // returns a default tuple whose Part is null, which the next check reports.
                var entry = sheet == null ? sheets[0] : sheets.FirstOrDefault(s => s.Name.Equals(sheet, StringComparison.OrdinalIgnoreCase));
                if (entry.Part == null)
                    throw new InvalidDataException($"The workbook has no sheet called “{sheet}”.");
                return new ExcelReader(zip, entry.Part, ReadStrings(zip), ReadStyles(zip), date1904);
            }
            catch
            {
                zip.Dispose();
                throw;
            }
        }

        /// <summary>The sheet names, in workbook order.</summary>
        public static List<string> SheetNames(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            return ReadSheets(zip, out _).Select(s => s.Name).ToList();
        }

        public string[]? ReadHeader()
        {
            var record = Read();
            if (record == null)
                return null;
            var header = record.Values.Select(v => v.Trim()).ToList();
            // Trailing blank header cells are trimmed, so an empty column at the right never sets
            // the width.
            while (header.Count > 0 && header[^1].Length == 0)
                header.RemoveAt(header.Count - 1);
            _width = header.Count;
            return header.ToArray();
        }

        public DelimitedRecord? Read()
        {
            while (_xml.Read())
            {
                if (_xml.NodeType != XmlNodeType.Element || _xml.LocalName != "row")
                    continue;
                // A row without a usable "r" attribute gets row number 0 rather than a guess.
                var row = long.TryParse(_xml.GetAttribute("r"), out var number) ? number : 0;
                var values = ReadRow();
                // Rows whose cells are all empty are skipped entirely. Row numbers therefore can
                // jump.
                if (values.All(v => v.Length == 0))
                    continue; // a blank row
                // _width is 0 until ReadHeader runs. Before that, rows come back at their own
                // length.
                if (_width > 0)
                {
                    // Pad to the header's width; trailing empty cells past it are dropped.
                    var last = values.FindLastIndex(v => v.Length > 0);
                    // Columns past the header survive only while they hold text. With a width of 3
                    // and a non-empty fifth cell, the row keeps 5 values.
                    var width = Math.Max(_width, last + 1);
                    while (values.Count < width)
                        values.Add("");
                    if (values.Count > width)
                        values.RemoveRange(width, values.Count - width);
                }
                return new DelimitedRecord(row, values.ToArray());
            }
            return null;
        }

        private List<string> ReadRow()
        {
            var values = new List<string>();
            if (_xml.IsEmptyElement)
                return values;
            var depth = _xml.Depth;
            while (_xml.Read() && !(_xml.NodeType == XmlNodeType.EndElement && _xml.Depth == depth))
            {
                if (_xml.NodeType != XmlNodeType.Element || _xml.LocalName != "c")
                    continue;
                // A cell without a reference, or with one past XFD, takes the next free position
                // in the row.
                var index = ColumnIndex(_xml.GetAttribute("r")) ?? values.Count;
                var type = _xml.GetAttribute("t");
                var style = int.TryParse(_xml.GetAttribute("s"), out var s) ? s : 0;
                var value = ReadCell(type, style);
                // Gaps between referenced cells fill with empty strings, so index equals the
                // column number.
                while (values.Count < index)
                    values.Add("");
                if (values.Count == index)
                    values.Add(value);
                else
                    values[index] = value; // repeat-declared cells: the last one wins
            }
            return values;
        }

        /// <summary>One cell's value, resolved to text.</summary>
        private string ReadCell(string? type, int style)
        {
            if (_xml.IsEmptyElement)
                return "";
            var depth = _xml.Depth;
            string? raw = null;
            var inline = new StringBuilder();
            // Steps past the <c> start tag. The loop then stops at the matching end tag, found by
            // depth, and leaves nested elements it doesn't use unread.
            _xml.Read();
            while (!_xml.EOF && !(_xml.NodeType == XmlNodeType.EndElement && _xml.Depth == depth))
            {
                if (_xml.NodeType == XmlNodeType.Element && _xml.LocalName == "v")
                    raw = _xml.ReadElementContentAsString();
                else if (_xml.NodeType == XmlNodeType.Element && _xml.LocalName == "t" && type == "inlineStr")
                    inline.Append(_xml.ReadElementContentAsString());
                else
                    _xml.Read();
            }

            switch (type)
            {
                // A shared-string index that doesn't parse or falls out of range yields an empty
                // cell rather than an exception.
                case "s" when int.TryParse(raw, out var i) && i >= 0 && i < _strings.Count:
                    return _strings[i];
                case "s":
                    return "";
                case "inlineStr":
                    return Unescape(inline.ToString());
                case "b":
                    // Any boolean value other than 1 or 0 comes out empty.
                    return raw == "1" ? "Yes" : raw == "0" ? "No" : "";
                case "str":
                case "e": // a formula's cached result, or an error code
                    return raw ?? "";
                default:
                    if (raw == null)
                        return "";
                    // Numbers come out with up to 15 significant digits; dates and times —
                    // cells carrying a date/time number style — as ISO text.
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                        return raw;
                    // A style index outside cellXfs is treated as plain. With no styles.xml, every
                    // number is plain.
                    var kind = style >= 0 && style < _styles.Count ? _styles[style] : CellKind.Plain;
                    // 2958466 is the serial for 10000-01-01, so this bound keeps AddDays inside
                    // DateTime's range. Negative serials stay numbers.
                    if (kind != CellKind.Plain && number >= 0 && number < 2958466)
                    {
                        var date = _epoch.AddDays(number);
                        // Rounds to the nearest whole second, because a serial number rarely lands
                        // exactly on one. With a .5 second fraction or more, 0.5 + 1/86400 × 0.6
                        // days gives 12:00:01, not 12:00:00.
                        date = new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond
                            + (date.Millisecond >= 500 ? TimeSpan.TicksPerSecond : 0));
                        return kind switch
                        {
                            CellKind.Date when date.TimeOfDay == TimeSpan.Zero => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            CellKind.Time => date.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                            CellKind.Elapsed => $"{(long)(date - _epoch).TotalHours}:{date - _epoch:mm\\:ss}",
                            _ => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                                CultureInfo.InvariantCulture),
                        };
                    }
                    // G15 drops float noise, so 0.1 + 0.2 stored as 0.30000000000000004 comes out
                    // 0.3.
                    return number.ToString("G15", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Decodes OOXML's <c>_x####_</c> escapes — how the shared string table and
        /// inline strings carry control characters XML can't express directly
        /// (e.g. <c>_x000D_</c> for a carriage return).</summary>
        internal static string Unescape(string s) =>
            s.Contains("_x", StringComparison.Ordinal)
                ? Escaped.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())
                : s;

        private static readonly Regex Escaped = new("_x([0-9A-Fa-f]{4})_", RegexOptions.Compiled);

        /// <summary>A sheet's column count: A through XFD.</summary>
        private const int MaxColumns = 16384;

        /// <summary>"B12" → 1; <c>null</c> if the reference has no leading letters, or its
        /// letters name a column past XFD.</summary>
        private static int? ColumnIndex(string? reference)
        {
            if (string.IsNullOrEmpty(reference))
                return null;
            var n = 0;
            foreach (var ch in reference)
            {
                if (ch >= 'A' && ch <= 'Z')
                    n = n * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z')
                    n = n * 26 + (ch - 'a' + 1);
                else
                    break;
                // Checked on every letter so that a long run of letters stops before it can
                // overflow.
                if (n > MaxColumns)
                    return null;
            }
            // Letters are base-26 with no zero digit: "A" is 1, "Z" is 26 and "AA" is 27. One is
            // subtracted for a zero-based index, so "B12" gives 1.
            return n == 0 ? null : n - 1;
        }

        private static XmlReader Xml(ZipArchiveEntry entry) => XmlReader.Create(entry.Open(),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, CloseInput = true });

        /// <summary>
        /// Falls back to a case-insensitive match for packages whose entry names differ in case.
        /// </summary>
        private static ZipArchiveEntry? Entry(ZipArchive zip, string path) =>
            zip.GetEntry(path) ?? zip.Entries.FirstOrDefault(e => e.FullName.Equals(path, StringComparison.OrdinalIgnoreCase));

        /// <summary>The sheets in tab order, each paired with its part — resolved from the
        /// workbook's relationships, falling back on the conventional name when a sheet
        /// has no known relationship.</summary>
        private static List<(string Name, ZipArchiveEntry? Part)> ReadSheets(ZipArchive zip, out bool date1904)
        {
            date1904 = false;
            var workbook = Entry(zip, "xl/workbook.xml")
                ?? throw new InvalidDataException("This isn't an Excel workbook (.xlsx).");

            var parts = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Entry(zip, "xl/_rels/workbook.xml.rels") is { } rels)
            {
                using var r = Xml(rels);
                while (r.Read())
                    if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship" &&
                        r.GetAttribute("Id") is { } id && r.GetAttribute("Target") is { } target)
                        parts[id] = target.StartsWith('/') ? target.TrimStart('/') : $"xl/{target}";
            }

            var sheets = new List<(string, ZipArchiveEntry?)>();
            using var x = Xml(workbook);
            while (x.Read())
            {
                if (x.NodeType != XmlNodeType.Element)
                    continue;
                if (x.LocalName == "workbookPr")
                    date1904 = x.GetAttribute("date1904") is "1" or "true";
                if (x.LocalName != "sheet")
                    continue;
                var name = x.GetAttribute("name") ?? $"Sheet{sheets.Count + 1}";
                var id = x.GetAttribute("id", Rel);
                var entry = id != null && parts.TryGetValue(id, out var target)
                    ? Entry(zip, target)
                    : Entry(zip, $"xl/worksheets/sheet{sheets.Count + 1}.xml");
                // A sheet whose part is missing is left out entirely. It appears neither in
                // SheetNames nor as an option for Open.
                if (entry != null)
                    sheets.Add((name, entry));
            }
            return sheets;
        }

        /// <summary>sharedStrings.xml: one item per <c>&lt;si&gt;</c>. Plain items carry their
        /// text in direct <c>&lt;t&gt;</c> children; rich-text items split it across runs —
        /// phonetic readings (<c>&lt;rPh&gt;</c>) are excluded, only the real text counts.</summary>
        private static List<string> ReadStrings(ZipArchive zip)
        {
            var strings = new List<string>();
            if (Entry(zip, "xl/sharedStrings.xml") is not { } entry)
                return strings;
            using var x = Xml(entry);
            var text = new StringBuilder();
            var phonetic = 0;
            x.Read();
            // The loop advances by hand because ReadElementContentAsString already moves past
            // </t>. An extra Read there would skip a sibling.
            while (!x.EOF)
            {
                if (x.NodeType == XmlNodeType.Element && x.LocalName == "t" && phonetic == 0)
                    text.Append(x.ReadElementContentAsString());
                else
                {
                    if (x.NodeType == XmlNodeType.Element && x.LocalName == "si")
                    {
                        text.Clear();
                        // An empty <si/> has no end tag, so it is added here to keep later indices
                        // aligned.
                        if (x.IsEmptyElement)
                            strings.Add("");
                    }
                    else if (x.NodeType == XmlNodeType.Element && x.LocalName == "rPh" && !x.IsEmptyElement)
                        phonetic++;
                    else if (x.NodeType == XmlNodeType.EndElement && x.LocalName == "rPh")
                        phonetic--;
                    else if (x.NodeType == XmlNodeType.EndElement && x.LocalName == "si")
                        strings.Add(Unescape(text.ToString()));
                    x.Read();
                }
            }
            return strings;
        }

        /// <summary>What matters about styles.xml: which cellXfs records mean a date/time.
        /// Built-in number formats 14–22, 27–36, 45–47 and 50–58 are date/time; any other
        /// format may carry a custom one that might be — so its code gets a look too.</summary>
        private static List<CellKind> ReadStyles(ZipArchive zip)
        {
            var kinds = new List<CellKind>();
            if (Entry(zip, "xl/styles.xml") is not { } entry)
                return kinds;
            var custom = new Dictionary<int, string>();
            using var x = Xml(entry);
            var inXfs = false;
            while (x.Read())
            {
                if (x.NodeType == XmlNodeType.Element && x.LocalName == "numFmt" &&
                    int.TryParse(x.GetAttribute("numFmtId"), out var id))
                    custom[id] = x.GetAttribute("formatCode") ?? "";
                else if (x.NodeType == XmlNodeType.Element && x.LocalName == "cellXfs")
                    inXfs = !x.IsEmptyElement;
                else if (x.NodeType == XmlNodeType.Element && x.LocalName == "xf" && inXfs)
                    kinds.Add(KindOf(int.TryParse(x.GetAttribute("numFmtId"), out var f) ? f : 0, custom));
                else if (x.NodeType == XmlNodeType.EndElement && x.LocalName == "cellXfs")
                    inXfs = false;
            }
            return kinds;
        }

        private static CellKind KindOf(int id, Dictionary<int, string> custom)
        {
            return id switch
            {
                14 or 15 or 16 or 17 or 27 or 28 or 29 or 30 or 31 or 34 or 35 or 36
                    or 50 or 51 or 52 or 53 or 54 or 57 or 58 => CellKind.Date,
                22 => CellKind.DateTime,
                46 => CellKind.Elapsed,
                18 or 19 or 20 or 21 or 32 or 33 or 45 or 47 or 55 or 56 => CellKind.Time,
                _ => Classify(custom.TryGetValue(id, out var code) ? code : null),
            };
        }

        /// <summary>A custom number format's code, classified by its own date/time codes
        /// (d, y, h, s; m counts as a month only when neither hour nor second sits beside it —
        /// "mm/dd/yy hh:mm" is date and time both), ignoring quoted text, escaped characters
        /// and bracketed sections such as [Color] or [Locale].</summary>
        private static CellKind Classify(string? code)
        {
            if (code == null)
                return CellKind.Plain;
            var trimmed = new StringBuilder();
            var quoted = false;
            var bracketed = false;
            var elapsed = false;
            for (var i = 0; i < code.Length; i++)
            {
                var ch = code[i];
                if (ch == '"')
                    quoted = !quoted;
                else if (quoted)
                    continue;
                else if (ch == '\\')
                    i++; // the escaped character is literal text
                else if (ch == '[')
                {
                    bracketed = true;
                    var end = code.IndexOf(']', i);
                    var inner = end > i + 1 ? code.Substring(i + 1, end - i - 1).ToLowerInvariant() : "";
                    if (inner.Length > 0 && "hms".Contains(inner[0]) && inner.All(c => c == inner[0]))
                        elapsed = true;
                }
                else if (ch == ']')
                    bracketed = false;
                else if (!bracketed)
                    trimmed.Append(char.ToLowerInvariant(ch));
            }
            var f = trimmed.ToString();
            // A format that still contains General after trimming is plain, whatever letters it
            // holds; this also keeps its 'e' from counting.
            if (f.Contains("general"))
                return CellKind.Plain;
            // An 'm' with no h or s present means month. Beside h or s it means minutes, so
            // "mm:ss" is a time only.
            var hasDate = f.IndexOfAny(['d', 'y']) >= 0 || (f.Contains('m') && !f.Contains('h') && !f.Contains('s'));
            var hasTime = f.IndexOfAny(['h', 's']) >= 0;
            return elapsed ? CellKind.Elapsed : hasDate && hasTime ? CellKind.DateTime : hasDate ? CellKind.Date : hasTime ? CellKind.Time : CellKind.Plain;
        }

        private enum CellKind { Plain, Date, DateTime, Time, Elapsed }

        public void Dispose()
        {
            // Readers are disposed before the streams and archive beneath them.
            _xml.Dispose();
            _sheet.Dispose();
            _zip.Dispose();
        }
    }
}

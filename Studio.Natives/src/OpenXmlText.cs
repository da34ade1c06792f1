using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Studio.Natives;

/// Pulls text out of OOXML packages (docx, pptx, xlsx and their template and macro variants) and XPS packages: zip → known parts → text.
/// Part names and element shapes come from the OOXML package and WordprocessingML/PresentationML/SpreadsheetML specs.
internal static partial class OpenXmlText
{
    public enum Kind
    {
        Unknown,
        Word,
        PowerPoint,
        Excel,
        Xps
    }

    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Pr = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

    /// Which kind of package this is: the package's own main part - word/, ppt/, xl/ - is the authority, and the fixed names are the fallback
    /// for a package that doesn't name its main part. Anything else is reported as Unknown.
    public static Kind KindOf (ZipArchive zip)
    {
        string? main = MainPart(zip);
        if (main is not null)
        {
            // The main part's folder decides even if other fixed names are also present.
            if (main.StartsWith("word/", StringComparison.OrdinalIgnoreCase)) return Kind.Word;
            if (main.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase)) return Kind.PowerPoint;
            if (main.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) return Kind.Excel;
        }

        // XML Paper Specification: a package whose pages are .fpage parts.
        if (zip.Entries.Any(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))) return Kind.Xps;
        if (zip.GetEntry("word/document.xml") is not null) return Kind.Word;
        if (zip.GetEntry("ppt/presentation.xml") is not null) return Kind.PowerPoint;
        if (zip.GetEntry("xl/workbook.xml") is not null || zip.GetEntry("xl/workbook.bin") is not null) return Kind.Excel;
        return Kind.Unknown;
    }

    /// The whole Word document as text: the main part, then headers/footers in part-name order (identical ones once),
    /// then footnotes, endnotes and comments. Table cells separate with a tab, table rows and paragraphs end a line.
    /// `autoDates` collects the date fields found along the way.
    public static string Word (ZipArchive zip, ISet<string> autoDates)
    {
        // A package without a main-part relationship falls back to the fixed Word path.
        string main = MainPart(zip) ?? "word/document.xml";
        // The folder keeps its trailing slash, so "word/document.xml" gives "word/" and headers
        // are matched as "word/header1.xml".
        string folder = main.Contains('/') ? main[..(main.LastIndexOf('/') + 1)] : "";
        var sb = new StringBuilder();
        WordPart(zip, main, sb, autoDates);
        // Ordinal part-name order puts "header10.xml" before "header2.xml".
        var extra = zip.Entries.Where(e => e.FullName.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
            && HeaderFooter().IsMatch(e.FullName[folder.Length..])).OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase);
        // Comparison is on trimmed text, so two headers that differ only in surrounding whitespace
        // also appear once.
        var seen = new HashSet<string>(); // identical headers and footers appear once
        foreach (ZipArchiveEntry e in extra)
        {
            var sub = new StringBuilder();
            WordPart(zip, e.FullName, sub, autoDates);
            string body = sub.ToString().Trim();
            if (body.Length > 0 && seen.Add(body)) sb.Append('\n').Append(body).Append('\n');
        }
        // Then footnotes, endnotes and comments; empty ones add nothing.
        foreach (string f in new[] { "footnotes.xml", "endnotes.xml", "comments.xml" })
        {
            var sub = new StringBuilder();
            WordPart(zip, folder + f, sub, autoDates);
            string body = sub.ToString().Trim();
            if (body.Length > 0) sb.Append('\n').Append(body).Append('\n');
        }
        return sb.ToString();
    }

    [GeneratedRegex(@"^(header|footer)\d*\.xml$", RegexOptions.IgnoreCase)]
    private static partial Regex HeaderFooter ();

    private static void WordPart (ZipArchive zip, string name, StringBuilder sb, ISet<string> autoDates)
    {
        ZipArchiveEntry? e = zip.GetEntry(name);
        if (e is null) return;
        using Stream s = e.Open();
        using XmlReader r = XmlReader.Create(s, Settings);
        var field = new StringBuilder(); // a complex field's instruction text is its own run
        while (!r.EOF)
        {
            // The check runs before the W-namespace switch so that nothing inside a Fallback is
            // read.
            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == Mc && r.LocalName == "Fallback")
            {
                r.Skip(); // mc:Fallback repeats the mc:Choice content
                continue;
            }
            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == W)
            {
                switch (r.LocalName)
                {
                    // Deleted text is kept too, so tracked deletions appear inline with the
                    // surviving text.
                    case "t": case "delText": sb.Append(r.ReadElementContentAsString()); continue; // ReadElementContentAsString consumes the element, so the Read below is skipped
                    case "instrText": field.Append(r.ReadElementContentAsString()); continue;
                    case "fldSimple": DateField(r.GetAttribute("instr", W), autoDates); break;
                    case "fldChar":
                        // Instruction text can span several instrText runs between begin and end,
                        // so it is only judged at the end marker and then cleared for the next
                        // field. Nested fields share this one buffer.
                        if (r.GetAttribute("fldCharType", W) == "end") { DateField(field.ToString(), autoDates); field.Clear(); }
                        break;
                    case "tab": sb.Append('\t'); break;
                    case "br": case "cr": sb.Append('\n'); break;
                    case "noBreakHyphen": sb.Append('-'); break;
                    case "p": if (r.IsEmptyElement) sb.Append('\n'); break; // a self-closing paragraph has no end element
                }
            }
            // Table cells read across left to right, rows down: a table flows as tab-then-newline.
            if (r.NodeType == XmlNodeType.EndElement && r.NamespaceURI == W)
            {
                if (r.LocalName == "p") sb.Append('\n');
                else if (r.LocalName == "tc") { if (sb.Length > 0 && sb[^1] == '\n') sb.Length--; sb.Append('\t'); }
                else if (r.LocalName == "tr" && sb.Length > 0 && sb[^1] == '\t') sb[^1] = '\n';
            }
            r.Read();
        }
    }

    /// Field codes whose result is a date or time.
    private static readonly HashSet<string> WordDateFields = new(StringComparer.OrdinalIgnoreCase) { "DATE", "TIME", "SAVEDATE", "PRINTDATE", "CREATEDATE", "EDITTIME" };

    internal static void DateField (string? instruction, ISet<string> autoDates)
    {
        if (string.IsNullOrWhiteSpace(instruction)) return;
        // Only the first word counts: for "DATE \@ \"d MMMM\"" the keyword is "DATE". Leading
        // spaces are trimmed first, so " TIME" still matches.
        string keyword = instruction.Trim().Split(' ', '\\', '"')[0];
        if (WordDateFields.Contains(keyword)) autoDates.Add(keyword.ToUpperInvariant() + " field");
    }

    /// PresentationML and DrawingML: slides in display order, each <c>&lt;a:t&gt;</c> run's text with paragraphs ending a line,
    /// and each slide's speaker notes reached through the slide's own relationship.
    public static string PowerPoint (ZipArchive zip, ISet<string> autoDates)
    {
        string main = MainPart(zip) ?? "ppt/presentation.xml";
        Dictionary<string, (string Target, string Type)> rels = Relationships(zip, main);
        // sldIdLst lists the slides in display order.
        var order = new List<string>();
        ZipArchiveEntry? pres = zip.GetEntry(main);
        if (pres is not null)
        {
            using Stream s = pres.Open();
            using XmlReader r = XmlReader.Create(s, Settings);
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element && r.LocalName == "sldId" && r.NamespaceURI == P)
                {
                    string? rid = r.GetAttribute("id", R);
                    if (rid is not null && rels.TryGetValue(rid, out (string Target, string Type) t)) order.Add(t.Target);
                }
            }
        }
        // Without a slide list, take the slide parts ordered by slide number.
        if (order.Count == 0) order = zip.Entries.Select(e => e.FullName).Where(n => SlideName().IsMatch(n)).OrderBy(n => int.Parse(SlideName().Match(n).Groups[1].Value)).ToList();
        var sb = new StringBuilder();
        foreach (string slide in order)
        {
            var one = new StringBuilder();
            DrawingText(zip, slide, one, autoDates);
            // Speaker notes through the slide's own relationship.
            (string Target, string Type) notes = Relationships(zip, slide).Values.FirstOrDefault(r => r.Type.EndsWith("/notesSlide", StringComparison.Ordinal));
            if (notes.Target is not null)
            {
                var n = new StringBuilder();
                // Notes pages get a throwaway set, so a date field on a notes page is not reported
                // as an automatic date.
                DrawingText(zip, notes.Target, n, new HashSet<string>(), true);
                if (n.ToString().Trim().Length > 0) one.Append('\n').Append(n.ToString().Trim()).Append('\n');
            }
            // One blank line separates slides; the first slide gets none in front.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(one.ToString().Trim()).Append('\n');
        }
        return sb.ToString();
    }

    [GeneratedRegex(@"^ppt/slides/slide(\d+)\.xml$", RegexOptions.IgnoreCase)]
    private static partial Regex SlideName ();

    private static void DrawingText (ZipArchive zip, string name, StringBuilder sb, ISet<string> autoDates, bool skipSlideNumbers = false)
    {
        ZipArchiveEntry? e = zip.GetEntry(name);
        if (e is null) return;
        using Stream s = e.Open();
        using XmlReader r = XmlReader.Create(s, Settings);
        while (!r.EOF)
        {
            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == Mc && r.LocalName == "Fallback") { r.Skip(); continue; } // mc:Fallback repeats the mc:Choice content
            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == A)
            {
                if (r.LocalName == "fld")
                {
                    // DrawingML fld carries @type, not @instr.
                    string ft = r.GetAttribute("type") ?? "";
                    if (ft.StartsWith("datetime", StringComparison.OrdinalIgnoreCase)) autoDates.Add("date on a slide");
                    if (skipSlideNumbers && ft == "slidenum") { r.Skip(); continue; } // the notes page's own slide number is not the notes text
                }
                else if (r.LocalName == "t") { sb.Append(r.ReadElementContentAsString()); continue; }
                else if (r.LocalName == "br") sb.Append('\n');
            }
            else if (r.NodeType == XmlNodeType.EndElement && r.NamespaceURI == A && r.LocalName == "p")
                sb.Append('\n');
            r.Read();
        }
    }

    // Spreadsheet.
    /// Auto-date evidence in the worksheets: a <c>NOW()</c>/<c>TODAY()</c> formula, or a date code in a header or footer.
    public static void ExcelDates (ZipArchive zip, ISet<string> autoDates)
    {
        foreach (ZipArchiveEntry e in zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            using Stream s = e.Open();
            using XmlReader r = XmlReader.Create(s, Settings);
            while (!r.EOF)
            {
                // Every non-element node and every element outside SpreadsheetML just advances;
                // formula and header elements are read whole below.
                if (r.NodeType != XmlNodeType.Element || r.NamespaceURI != S) { r.Read(); continue; }
                if (r.LocalName == "f")
                {
                    string f = r.ReadElementContentAsString();
                    if (NowOrToday().IsMatch(f)) autoDates.Add("NOW() or TODAY() formula");
                    continue;
                }
                if (r.LocalName is "oddHeader" or "oddFooter" or "evenHeader" or "evenFooter" or "firstHeader" or "firstFooter")
                {
                    if (HeaderDate(r.ReadElementContentAsString())) autoDates.Add("date in a header or footer");
                    continue;
                }
                r.Read();
            }
        }
    }

    // NOW()/TODAY() as function calls. Case-insensitive; whitespace allowed before the paren.
    [GeneratedRegex(@"\b(NOW|TODAY)\s*\(", RegexOptions.IgnoreCase)]
    internal static partial Regex NowOrToday ();

    /// The date and time codes &amp;D and &amp;T in a header or footer. &amp;&amp; is an escaped ampersand, so the character after it is plain text.
    internal static bool HeaderDate (string text)
    {
        // The loop stops one short of the end, so a lone '&' as the last character is ignored
        // rather than read past the string.
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] == '&')
            {
                char c = char.ToUpperInvariant(text[i + 1]);
                if (c == 'D' || c == 'T') return true;
                // Skipping the next character is what keeps "&&D" from counting: the second '&' is
                // consumed as the escaped one and 'D' is then plain text.
                i++;
            }
        }
        return false;
    }

    // XPS: pages are .fpage parts, usually under Documents/N/Pages/; the visible text is the UnicodeString of the Glyphs elements.

    /// The XML Paper Specification package as text: one form feed between pages, one line per Glyphs element.
    /// Pages are ordered by document number, then page number, then part name.
    public static string Xps (ZipArchive zip)
    {
        IOrderedEnumerable<ZipArchiveEntry> ordered = zip.Entries.Where(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => DocNumber(e.FullName)).ThenBy(e => PageNumber(e.FullName)).ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (ZipArchiveEntry e in ordered)
        {
            if (sb.Length > 0) sb.Append('\f');
            using Stream s = e.Open();
            using XmlReader r = XmlReader.Create(s, Settings);
            while (r.Read())
            {
                if (r.NodeType != XmlNodeType.Element || r.LocalName != "Glyphs") continue;
                string? t = r.GetAttribute("UnicodeString");
                // A UnicodeString that begins with "{}" has that escape prefix dropped, so
                // "{}{abc}" yields "{abc}".
                if (t is { Length: > 0 }) sb.Append(t.StartsWith("{}", StringComparison.Ordinal) ? t[2..] : t).Append('\n');
            }
        }
        return sb.ToString();
    }

    private static int DocNumber (string name)
    {
        Match m = XpsNumber().Match(name);
        // The regex only matches digits, so int.Parse fails only on a number too large for an int.
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }
    private static int PageNumber (string name) => int.TryParse(Path.GetFileNameWithoutExtension(name), out int n) ? n : 0;
    [GeneratedRegex(@"Documents/(\d+)/", RegexOptions.IgnoreCase)]
    private static partial Regex XpsNumber ();

    // Relationships. package/2006/relationships is the one vocabulary all three formats share.

    private static string? MainPart (ZipArchive zip) =>
        Relationships(zip, "").Values.FirstOrDefault(r => r.Type.EndsWith("/officeDocument", StringComparison.Ordinal)).Target;

    /// Every internal relationship of a part, its target resolved to a package path. '' names the package itself, whose relationships live at <c>_rels/.rels</c>; any other part's are beside it, in its own folder.
    private static Dictionary<string, (string Target, string Type)> Relationships (ZipArchive zip, string part)
    {
        // For "word/document.xml" the folder is "word" and the relationships file is
        // "word/_rels/document.xml.rels"; for "" it is "_rels/.rels".
        string folder = part.Contains('/') ? part[..part.LastIndexOf('/')] : "";
        string relsName = (folder.Length > 0 ? folder + "/" : "") + "_rels/" + Path.GetFileName(part) + ".rels";
        var rels = new Dictionary<string, (string, string)>();
        ZipArchiveEntry? e = zip.GetEntry(relsName);
        if (e is null) return rels;
        using Stream s = e.Open();
        using XmlReader r = XmlReader.Create(s, Settings);
        while (r.Read())
        {
            if (r.NodeType != XmlNodeType.Element || r.LocalName != "Relationship" || r.NamespaceURI != Pr) continue;
            if (r.GetAttribute("TargetMode") == "External") continue; // a URL is not a package part
            string? id = r.GetAttribute("Id"), target = r.GetAttribute("Target");
            // A repeated Id keeps the later relationship.
            if (id is not null && target is not null) rels[id] = (Resolve(folder, target), r.GetAttribute("Type") ?? "");
        }
        return rels;
    }

    /// A relationship Target is relative to the folder of the part that names it; a leading '/' makes it absolute.
    private static string Resolve (string folder, string target)
    {
        var parts = new List<string>();
        // With folder "ppt" and target "slides/slide1.xml" this gives "ppt/slides/slide1.xml";
        // "/ppt/x.xml" ignores the folder.
        if (!target.StartsWith('/') && folder.Length > 0) parts.AddRange(folder.Split('/'));
        foreach (string seg in target.TrimStart('/').Split('/'))
        {
            // A ".." past the package root is dropped rather than kept, so the result never climbs
            // above the root.
            if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (seg != "." && seg.Length > 0) parts.Add(Uri.UnescapeDataString(seg));
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// DTDs are refused and no external resources are resolved, so a part cannot pull in other
    /// content while being read.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
}

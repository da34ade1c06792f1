/*
 * Renders the main part of a Word package as an HTML fragment. Html opens the package as a zip,
 * loads document.xml along with two lookup maps: relationship ids to targets, and style ids to
 * display names. It then walks the body top-down: Blocks hands off to Paragraph or Table,
 * Paragraph to Runs, Runs to Run, and Run to Pictures and Picture. A single Context carries the
 * open zip, both maps and the list tag that is currently open. List paragraphs append into that
 * open list, and any other paragraph or table closes it first. The markup assumes the classes
 * defined in Styles.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Studio.Formats.Natives;

/// <summary>
/// Word documents rendered as HTML from the package's own OOXML, read as a zip with
/// standard types: relationship targets resolved inside the package, remote targets
/// dropped rather than fetched, pictures embedded as data URIs capped in size.
/// </summary>
public static class WordRenderer
{
    /// <summary>
    /// Namespaces in use: W for document markup, R for relationship-id attributes, A for DrawingML
    /// blips, V for legacy VML image data, and Rel for the .rels parts.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main",
        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
        A = "http://schemas.openxmlformats.org/drawingml/2006/main",
        V = "urn:schemas-microsoft-com:vml",
        Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Pictures longer than this sit behind a marker rather than be base64'd.</summary>
    private const long MaxPictureBytes = 8 * 1024 * 1024;

    /// <summary>The stylesheet the rendered page, its lists, pictures and tables expect.</summary>
    public const string Styles = """
        body.word { background: #E9ECF1; padding: 18px 12px; }
        .page { background: #fff; max-width: 816px; margin: 0 auto; padding: 72px 80px; box-shadow: 0 1px 4px rgba(0,0,0,.18);
                font-family: Calibri, 'Segoe UI', sans-serif; font-size: 11pt; line-height: 1.35; color: #111; box-sizing: border-box; }
        .page p { margin: 0 0 8px; }
        .page h1 { font-size: 26pt; font-weight: 400; margin: 0 0 10px; color: #17365D; }
        .page h2 { font-size: 16pt; font-weight: 400; margin: 16px 0 6px; color: #2F5496; }
        .page h3 { font-size: 13pt; font-weight: 400; margin: 14px 0 4px; color: #1F3763; }
        .page h4, .page h5, .page h6 { font-size: 11pt; font-weight: 600; margin: 12px 0 4px; color: #2F5496; }
        .page ul, .page ol { margin: 0 0 8px; padding-left: 28px; }
        .page .tab { display: inline-block; width: 48px; }
        .page .link { color: #0563C1; text-decoration: underline; }
        .page hr.break { border: 0; border-top: 1px dashed #C5CBD3; margin: 24px -80px; }
        .page img { max-width: 100%; height: auto; vertical-align: middle; }
        .page .pic { color: #6B7280; font-style: italic; }
        table.wtable { border-collapse: collapse; margin: 0 0 10px; width: 100%; }
        table.wtable td { border: 1px solid #BFC5CD; padding: 4px 6px; vertical-align: top; }
        table.wtable td p { margin: 0; }
        table.wtable td.merged { border-top: 0; }
        """;

    /// <summary>The package's main document part as HTML; throws when there is no document or body.</summary>
    public static string Html(string path)
    {
        // The zip must stay open for the whole walk, because Picture reads media entries lazily
        // through ctx.Zip.
        using var zip = ZipFile.OpenRead(path);
        var main = Load(zip.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("There's no document inside the file."));
        // If the rels part is missing, the map is empty, so every picture lookup misses and
        // renders nothing.
        var rels = Relationships(zip, "word/_rels/document.xml.rels");
        var styleNames = StyleNames(zip);
        var body = main.Root?.Element(W + "body")
            ?? throw new InvalidDataException("The document has no body.");
        // The Context created here is shared by the whole body walk; table cells get their own.
        var ctx = new Context(zip, rels, styleNames);
        var sb = new StringBuilder("<div class='page'>");
        Blocks(body.Elements(), sb, ctx);
        // If the body ends on a list item, its ul or ol is still open and is closed here.
        ctx.CloseList(sb);
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// OpenList holds "ul" or "ol" while list items are being emitted, and null otherwise.
    /// </summary>
    private sealed class Context(ZipArchive zip, Dictionary<string, string> rels, Dictionary<string, string> styles)
    {
        public ZipArchive Zip { get; } = zip;
        public Dictionary<string, string> Rels { get; } = rels;
        public Dictionary<string, string> Styles { get; } = styles;
        public string? OpenList;

        /// <summary>
        /// Calling this with no open list does nothing, so callers can invoke it freely before any
        /// non-list output.
        /// </summary>
        public void CloseList(StringBuilder sb)
        {
            if (OpenList is null) return;
            sb.Append("</").Append(OpenList).Append('>');
            OpenList = null;
        }
    }

    // Paragraphs, tables and whatever sits between them — body, cells and sdt wrappers share one walk.
    private static void Blocks(IEnumerable<XElement> elements, StringBuilder sb, Context ctx)
    {
        foreach (var el in elements)
        {
            // Elements not matched here, such as section properties, are skipped. A table closes
            // any open list first, because a table cannot sit inside ul or ol.
            if (el.Name == W + "p") Paragraph(el, sb, ctx);
            else if (el.Name == W + "tbl") { ctx.CloseList(sb); Table(el, sb, ctx); }
            else if (el.Name == W + "sdt")
                Blocks(el.Element(W + "sdtContent")?.Elements() ?? Array.Empty<XElement>(), sb, ctx);
        }
    }

    /// <summary>
    /// The style id is mapped to its display name, falling back to the id itself. For example, id
    /// "Heading2" named "heading 2" becomes an h3.
    /// </summary>
    private static void Paragraph(XElement p, StringBuilder sb, Context ctx)
    {
        var pPr = p.Element(W + "pPr");
        var style = pPr?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? "";
        var name = ctx.Styles.TryGetValue(style, out var n) ? n : style;
        var tag = HeadingTag(name);

        // A paragraph is treated as a list item if it has numbering properties or a style name
        // starting with "List". Its list kind comes only from the name: "List Number" gives ol,
        // while a numbered "Normal" paragraph gives ul.
        if (pPr?.Element(W + "numPr") is not null || name.StartsWith("List", StringComparison.OrdinalIgnoreCase))
        {
            var list = name.Contains("Number", StringComparison.OrdinalIgnoreCase) ? "ol" : "ul";
            // Consecutive items of the same kind share one list element. A change of kind closes
            // the old list and opens a new one.
            if (ctx.OpenList != list)
            {
                ctx.CloseList(sb);
                sb.Append('<').Append(list).Append('>');
                ctx.OpenList = list;
            }
            // Nesting is shown as an indent of 24px per level instead of nested lists; ilvl 2
            // gives margin-left:48px. A missing or unparsable ilvl counts as level 0.
            var level = int.TryParse(pPr?.Element(W + "numPr")?.Element(W + "ilvl")?.Attribute(W + "val")?.Value, out var l) ? l : 0;
            sb.Append("<li").Append(level > 0 ? $" style='margin-left:{level * 24}px'" : "").Append('>');
            Runs(p, sb, ctx);
            sb.Append("</li>");
            return;
        }

        // Any non-list paragraph ends the open list.
        ctx.CloseList(sb);
        var css = new List<string>();
        switch (pPr?.Element(W + "jc")?.Attribute(W + "val")?.Value)
        {
            case "center": css.Add("text-align:center"); break;
            case "right" or "end": css.Add("text-align:right"); break;
            case "both" or "distribute": css.Add("text-align:justify"); break;
        }
        // The left indent is read from "left" or, failing that, "start". It is converted from
        // twips to pixels, so 720 becomes 48px; zero and negative indents are dropped.
        if (Twips(pPr?.Element(W + "ind")?.Attribute(W + "left") ?? pPr?.Element(W + "ind")?.Attribute(W + "start")) is { } indent and > 0)
            css.Add($"margin-left:{indent}px");
        // Shading is applied only when the fill is exactly six hex digits, so a value such as
        // "auto" adds no background.
        if (pPr?.Element(W + "shd")?.Attribute(W + "fill")?.Value is { } fill && IsColor(fill))
            css.Add("background:#" + fill);

        sb.Append('<').Append(tag);
        if (css.Count > 0) sb.Append(" style='").Append(string.Join(';', css)).Append('\'');
        sb.Append('>');
        // If the runs produced nothing, the paragraph gets a non-breaking space so it keeps its
        // height as a blank line.
        var before = sb.Length;
        Runs(p, sb, ctx);
        if (sb.Length == before) sb.Append("&nbsp;");
        sb.Append("</").Append(tag).Append('>');
    }

    /// <summary>
    /// Title maps to h1 and Subtitle to h3. "heading N" maps to h(N+1), clamped to 2..6: "heading
    /// 1" gives h2 and "heading 9" gives h6. Skipping seven characters and trimming means
    /// "Heading1" also parses, while plain "heading" falls through to p.
    /// </summary>
    private static string HeadingTag(string style)
    {
        if (style.Equals("Title", StringComparison.OrdinalIgnoreCase)) return "h1";
        if (style.Equals("Subtitle", StringComparison.OrdinalIgnoreCase)) return "h3";
        if (style.StartsWith("heading", StringComparison.OrdinalIgnoreCase) && int.TryParse(style.AsSpan(7).Trim(), out var n))
            return $"h{Math.Clamp(n + 1, 2, 6)}";
        return "p";
    }

    /// <summary>
    /// Hyperlinks get only the link styling, with no target. Insertions, smart tags, simple fields
    /// and content controls are unwrapped. Any element not listed here, including deletions,
    /// contributes nothing.
    /// </summary>
    private static void Runs(XElement container, StringBuilder sb, Context ctx)
    {
        foreach (var el in container.Elements())
        {
            if (el.Name == W + "r") Run(el, sb, ctx);
            else if (el.Name == W + "hyperlink")
            {
                sb.Append("<span class='link'>");
                Runs(el, sb, ctx);
                sb.Append("</span>");
            }
            else if (el.Name == W + "ins" || el.Name == W + "smartTag" || el.Name == W + "fldSimple")
                Runs(el, sb, ctx);
            else if (el.Name == W + "sdt")
                Runs(el.Element(W + "sdtContent") ?? el, sb, ctx);
        }
    }

    /// <summary>
    /// Formatting is collected into inline CSS first, then the run's content is built separately,
    /// and both are combined only if the content is non-empty.
    /// </summary>
    private static void Run(XElement r, StringBuilder sb, Context ctx)
    {
        var rPr = r.Element(W + "rPr");
        if (On(rPr?.Element(W + "vanish"))) return; // hidden text stays hidden, as in the editor

        var css = new List<string>();
        if (On(rPr?.Element(W + "b"))) css.Add("font-weight:600");
        if (On(rPr?.Element(W + "i"))) css.Add("font-style:italic");
        var under = rPr?.Element(W + "u")?.Attribute(W + "val")?.Value;
        var strike = On(rPr?.Element(W + "strike")) || On(rPr?.Element(W + "dstrike"));
        // Underline and strike share a single declaration. A u val of "single" together with
        // strike gives text-decoration:underline line-through.
        if (under is not null and not "none" || strike)
            css.Add("text-decoration:" + string.Join(' ',
                new[] { under is not null and not "none" ? "underline" : null, strike ? "line-through" : null }
                    .OfType<string>()));
        // Black is left out so the run inherits the page's text color; "auto" fails IsColor.
        if (rPr?.Element(W + "color")?.Attribute(W + "val")?.Value is { } color && IsColor(color)
            && color is not "000000")
            css.Add("color:#" + color);
        // The highlight value is a named color and is written HTML-encoded into the style.
        if (rPr?.Element(W + "highlight")?.Attribute(W + "val")?.Value is { } hl and not "none")
            css.Add("background:" + E(hl));
        // Sizes are stored in half-points: 22 gives 11pt and 23 gives 11.5pt. Values outside
        // 1..399 are ignored.
        if (int.TryParse(rPr?.Element(W + "sz")?.Attribute(W + "val")?.Value, out var half) && half is > 0 and < 400)
            css.Add($"font-size:{half / 2.0:0.#}pt");
        if (rPr?.Element(W + "caps") is { } caps && On(caps)) css.Add("text-transform:uppercase");
        var script = rPr?.Element(W + "vertAlign")?.Attribute(W + "val")?.Value;

        // What the run carries, in order.
        var text = new StringBuilder();
        // Children are handled in document order. For sym, the char attribute is parsed as hex:
        // codes at or above 0xF000 become a bullet, and lower codes become the encoded character.
        foreach (var el in r.Elements())
        {
            if (el.Name == W + "t") text.Append(E(el.Value));
            else if (el.Name == W + "tab") text.Append("<span class='tab'></span>");
            else if (el.Name == W + "br")
                text.Append(el.Attribute(W + "type")?.Value == "page" ? "<hr class='break'>" : "<br>");
            else if (el.Name == W + "cr") text.Append("<br>");
            else if (el.Name == W + "noBreakHyphen") text.Append('-');
            else if (el.Name == W + "sym"
                     && el.Attribute(W + "char")?.Value is { } ch
                     && int.TryParse(ch, NumberStyles.HexNumber, null, out var code))
                text.Append(code >= 0xF000 ? "•" : E(char.ConvertFromUtf32(code)));
            else if (el.Name == W + "drawing" || el.Name == W + "pict" || el.Name.LocalName == "AlternateContent")
                Pictures(el, text, ctx);
        }
        // A run with nothing renderable, such as a picture whose id does not resolve, adds no
        // wrapper at all.
        if (text.Length == 0) return;

        // Plain runs with no styling and no vertical alignment are appended bare, without a span.
        var tag = script == "superscript" ? "sup" : script == "subscript" ? "sub" : "span";
        if (css.Count == 0 && tag == "span") { sb.Append(text); return; }
        sb.Append('<').Append(tag);
        if (css.Count > 0) sb.Append(" style='").Append(string.Join(';', css)).Append('\'');
        sb.Append('>').Append(text).Append("</").Append(tag).Append('>');
    }

    /// <summary>
    /// DrawingML blip ids are tried first, then VML imagedata ids. Only one distinct id is used per
    /// element, so an AlternateContent whose branches name the same picture yields one image. The
    /// width comes from the first extent's cx.
    /// </summary>
    private static void Pictures(XElement el, StringBuilder sb, Context ctx)
    {
        var ids = el.Descendants(A + "blip").Select(b => b.Attribute(R + "embed")?.Value).OfType<string>().ToList();
        if (ids.Count == 0)
            ids = el.Descendants(V + "imagedata").Select(i => i.Attribute(R + "id")?.Value).OfType<string>().ToList();
        foreach (var rid in ids.Distinct().Take(1))
            sb.Append(Picture(rid, el.Descendants().FirstOrDefault(d => d.Name.LocalName == "extent")?.Attribute("cx")?.Value, ctx));
    }

    /// <summary>
    /// An unknown id renders nothing. A missing entry, one over MaxPictureBytes, or an unlisted
    /// extension renders the placeholder. The target resolves against word/, so "media/image1.png"
    /// becomes "word/media/image1.png".
    /// </summary>
    private static string Picture(string relId, string? emuWidth, Context ctx)
    {
        if (!ctx.Rels.TryGetValue(relId, out var target)) return "";
        var entry = ctx.Zip.GetEntry(Resolve("word/", target));
        if (entry is null || entry.Length > MaxPictureBytes) return "<span class='pic'>[picture]</span>";
        var mime = Path.GetExtension(entry.Name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            _ => null,
        };
        if (mime is null) return "<span class='pic'>[picture]</span>";
        using var src = entry.Open();
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        // At 96 dpi a pixel is 9525 EMU, so a cx of 1905000 gives width:200px. An absent or
        // non-positive cx leaves the width unset.
        var style = long.TryParse(emuWidth, out var emu) && emu > 0 ? $" style='width:{emu / 9525}px'" : "";
        return $"<img src='data:{mime};base64,{Convert.ToBase64String(ms.ToArray())}'{style} alt=''>";
    }

    // Tables, vertically merged cells flagged so the surface can stitch them.
    private static void Table(XElement tbl, StringBuilder sb, Context ctx)
    {
        // A vMerge cell whose val is anything other than "restart", including one with no val,
        // becomes an empty cell of class merged, which Styles draws with no top border. No rowspan
        // is emitted.
        sb.Append("<table class='wtable'>");
        foreach (var tr in tbl.Elements(W + "tr"))
        {
            sb.Append("<tr>");
            foreach (var tc in tr.Elements(W + "tc"))
            {
                var pr = tc.Element(W + "tcPr");
                if (pr?.Element(W + "vMerge") is { } vm && vm.Attribute(W + "val")?.Value != "restart")
                {
                    sb.Append("<td class='merged'></td>");
                    continue;
                }
                // A gridSpan above 1 becomes a colspan; 1, missing or unparsable adds nothing.
                var span = int.TryParse(pr?.Element(W + "gridSpan")?.Attribute(W + "val")?.Value, out var sp) && sp > 1 ? $" colspan='{sp}'" : "";
                var cssStyle = pr?.Element(W + "shd")?.Attribute(W + "fill")?.Value is { } fill && IsColor(fill) ? " style='background:#" + fill + "'" : "";
                sb.Append("<td").Append(span).Append(cssStyle).Append('>');
                // Each cell gets its own Context, so a list inside the cell opens and closes
                // within its td. The zip and both maps are shared.
                var cellCtx = new Context(ctx.Zip, ctx.Rels, ctx.Styles);
                Blocks(tc.Elements(), sb, cellCtx);
                cellCtx.CloseList(sb);
                sb.Append("</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>
    /// With DTD processing prohibited, a part carrying a DOCTYPE throws instead of being loaded.
    /// </summary>
    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        using var reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        return XDocument.Load(reader);
    }

    /// <summary>
    /// A missing part yields an empty map. A repeated Id keeps the last target seen.
    /// </summary>
    private static Dictionary<string, string> Relationships(ZipArchive zip, string part)
    {
        var map = new Dictionary<string, string>();
        var entry = zip.GetEntry(part);
        if (entry is null) return map;
        foreach (var r in Load(entry).Root?.Elements(Rel + "Relationship") ?? [])
        {
            if (r.Attribute("TargetMode")?.Value == "External") continue; // remote targets stay remote
            if (r.Attribute("Id")?.Value is { } id && r.Attribute("Target")?.Value is { } target)
                map[id] = target;
        }
        return map;
    }

    /// <summary>
    /// Maps style ids to display names, compared without case; styles lacking either attribute are
    /// skipped.
    /// </summary>
    private static Dictionary<string, string> StyleNames(ZipArchive zip)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entry = zip.GetEntry("word/styles.xml");
        if (entry is null) return map;
        foreach (var s in Load(entry).Root?.Elements(W + "style") ?? [])
            if (s.Attribute(W + "styleId")?.Value is { } id && s.Element(W + "name")?.Attribute(W + "val")?.Value is { } name)
                map[id] = name;
        return map;
    }

    /// <summary>
    /// A leading slash means the package root. Otherwise segments apply to the folder: ".." pops
    /// one segment and "." is dropped, so "../media/x.png" from "word/" becomes "media/x.png".
    /// </summary>
    private static string Resolve(string folder, string target)
    {
        if (target.StartsWith('/')) return target.TrimStart('/');
        var parts = new List<string>(folder.TrimEnd('/').Split('/'));
        foreach (var segment in target.Split('/'))
        {
            if (segment == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (segment != ".") parts.Add(segment);
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// Toggle properties count as on when the element is present with no val. They are off when val
    /// is "0", "false", "none" or "off", so a w:b with val "0" is not bold.
    /// </summary>
    private static bool On(XElement? el)
    {
        if (el is null) return false;
        var v = el.Attribute(W + "val")?.Value;
        return v is not ("0" or "false" or "none" or "off");
    }

    /// <summary>
    /// Integer division truncates toward zero, so 100 twips becomes 6px.
    /// </summary>
    private static int? Twips(XAttribute? a) => int.TryParse(a?.Value, out var t) ? t / 15 : null;

    private static bool IsColor(string value) => value.Length == 6 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Every piece of document text and every attribute-derived string written into markup passes
    /// through here.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
}

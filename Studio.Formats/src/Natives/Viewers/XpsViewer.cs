/*
 * Turns an XPS file into HTML that holds the text of each page. PageOrder follows the zip's
 * sequence and document parts to list page entries in reading order, or falls back to sorting page
 * file names. Render asks Lines for each page's text; Lines reads the Glyphs placements, groups
 * them into rows with GroupRows and joins each row left to right. All XML goes through Load, and
 * Entry resolves the relative part names that the XML points to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Studio.Formats.Natives.Viewers;

// XPS and OpenXPS: a zip of little XML pages, each carrying the words it paints. A page
// is a flat list of <Glyphs> placements, so the text comes back in page order without
// anything being laid out or rendered.

internal static class XpsViewer
{
    /// <summary>
    /// Render emits at most this many pages, and its note says how many were left out.
    /// </summary>
    public const int MaxPages = 500;

    public static NativeRendering Render(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var pages = PageOrder(zip);
        // Neither the sequence nor the file-name fallback found a page.
        if (pages.Count == 0)
            throw new InvalidDataException("The document has no pages inside.");

        var body = new StringBuilder();
        int page = 0;
        foreach (var entry in pages.Take(MaxPages))
        {
            body.Append("<section class='slide'><div class='label'>Page ").Append(++page).Append("</div>");
            // Nothing guards this call, so an XML error in a page leaves Render as an exception.
            var lines = Lines(entry);
            if (lines.Count == 0) body.Append("<p class='more'>No text on this page.</p>");
            foreach (var line in lines) body.Append("<p>").Append(ViewerKit.E(line)).Append("</p>");
            body.Append("</section>");
        }

        string note = "Text from the pages; layout and pictures aren't shown.";
        // pages.Count is the full list, so with 812 pages the note reads "Only the first 500 of
        // 812 pages are shown."
        if (pages.Count > MaxPages) note = $"Only the first {MaxPages:N0} of {pages.Count:N0} pages are shown. " + note;
        return ViewerKit.Html(Path.GetFileName(path), body.ToString(), note);
    }

    // XML without external downloads: a crafted file has no business fetching anything.
    private static XDocument Load(ZipArchiveEntry e)
    {
        using var stream = e.Open();
        // Prohibit makes any DTD throw XmlException, which PageOrder catches and Lines does not.
        using var reader = XmlReader.Create(stream,
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        return XDocument.Load(reader);
    }

    private static ZipArchiveEntry? Entry(ZipArchive zip, string from, string target)
    {
        // A leading slash means the zip root; otherwise the target is relative to the folder of
        // the referring part. So "Pages/1.fpage" from "Documents/1/FixedDoc.fdoc" becomes
        // "Documents/1/Pages/1.fpage", with backslashes from Path.Combine turned back into zip
        // separators.
        string rooted = target.StartsWith('/')
            ? target.TrimStart('/')
            : Path.Combine(Path.GetDirectoryName(from) ?? "", target).Replace('\\', '/');
        // Percent-encoded part names are decoded before lookup, so %20 becomes a space.
        string name = Uri.UnescapeDataString(rooted);
        // Tries the exact name first, then a case-insensitive scan of all entries.
        return zip.GetEntry(name)
            ?? zip.Entries.FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    // Pages follow the documents listed in the .fdseq, each document's own pages in its
    // order -- which is reading order even when file names disagree with it (page 10 vs 2).
    private static List<ZipArchiveEntry> PageOrder(ZipArchive zip)
    {
        var pages = new List<ZipArchiveEntry>();
        try
        {
            // Only the first .fdseq in the zip is followed.
            var fdseq = zip.Entries.FirstOrDefault(e =>
                e.FullName.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase));
            if (fdseq is not null)
            {
                var root = Load(fdseq);
                foreach (var reference in root.Descendants().Where(e => e.Name.LocalName == "DocumentReference"))
                {
                    var document = Entry(zip, fdseq.FullName, (string?)reference.Attribute("Source") ?? "");
                    // Missing documents and pages are skipped rather than treated as fatal.
                    if (document is null) continue;
                    foreach (var content in Load(document).Descendants().Where(e => e.Name.LocalName == "PageContent"))
                    {
                        var page = Entry(zip, document.FullName, (string?)content.Attribute("Source") ?? "");
                        if (page is not null) pages.Add(page);
                    }
                }
            }
        }
        catch (XmlException) { pages.Clear(); }

        // The fallback sorts by name length and then by name, so Page2.fpage comes before
        // Page10.fpage. It also runs when the sequence led to no pages.
        return pages.Count > 0 ? pages : zip.Entries
            .Where(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName.Length)
            .ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Each placement carries its own text. Sorted by the baseline, joined into lines,
    // and placements on one line are separated by one space.
    private static List<string> Lines(ZipArchiveEntry page)
    {
        var pieces = new List<(double X, double Y, double Size, string Text)>();
        foreach (var glyphs in Load(page).Descendants().Where(e => e.Name.LocalName == "Glyphs"))
        {
            string? text = (string?)glyphs.Attribute("UnicodeString");
            if (string.IsNullOrEmpty(text)) continue;
            // Drops a leading {} escape so it doesn't show up in the text.
            if (text.StartsWith("{}", StringComparison.Ordinal)) text = text[2..];
            // Missing or unreadable coordinates count as 0. Size is at least 1 so that GroupRows'
            // tolerance stays positive.
            pieces.Add((Number(glyphs, "OriginX"), Number(glyphs, "OriginY"),
                        Math.Max(1, Number(glyphs, "FontRenderingEmSize")), text));
        }

        var lines = new List<string>();
        foreach (var row in GroupRows(pieces))
        {
            var sb = new StringBuilder();
            double? previousEnd = null;
            foreach (var piece in row.OrderBy(p => p.X))
            {
                // A space goes between pieces unless one is already there. So "Hello" and "world"
                // become "Hello world", "Hello " and "world" get no second space, and the first
                // piece gets none.
                if (previousEnd is { } end && sb.Length > 0 && !sb.ToString().EndsWith(' ') && !piece.Text.StartsWith(' '))
                    sb.Append(' ');
                sb.Append(piece.Text);
                previousEnd = piece.X;
            }
            // Rows that are only whitespace are dropped.
            string line = sb.ToString().Trim();
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    // Same baseline (a little slack for punctuation sitting lower); top to bottom.
    private static IEnumerable<List<(double X, double Y, double Size, string Text)>> GroupRows(
        List<(double X, double Y, double Size, string Text)> pieces)
    {
        List<(double X, double Y, double Size, string Text)>? current = null;
        double currentY = 0;
        // Pieces are visited top to bottom, and pieces with equal Y keep document order because
        // OrderBy is stable.
        foreach (var p in pieces.OrderBy(p => p.Y))
        {
            // A piece joins the row when it lies within 0.4 of its own size from the row's first
            // baseline, which never moves. At size 10 with a row at 100, a piece at 103 joins,
            // while one at 105 starts a new row.
            if (current is not null && Math.Abs(p.Y - currentY) <= p.Size * 0.4)
            {
                current.Add(p);
                continue;
            }
            if (current is not null) yield return current;
            current = [p];
            currentY = p.Y;
        }
        if (current is not null) yield return current;
    }

    /// <summary>
    /// Uses the invariant culture so "12.5" parses the same under every system locale. Anything
    /// unparsable gives 0.
    /// </summary>
    private static double Number(XElement e, string name) =>
        double.TryParse((string?)e.Attribute(name),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n)
            ? n : 0;
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// A Visio drawing, which this program cannot draw. What the file does say is
/// the text its pages put on them, page by page, with the page named where it
/// names one, so that is what is shown.
/// </summary>
internal static class VisioViewer
{
    private static readonly XNamespace Rel =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static NativeRendering Render(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        List<(string Name, ZipArchiveEntry Entry)> pages = Pages(zip);
        if (pages.Count == 0)
            throw new InvalidDataException("The drawing has no pages inside.");

        StringBuilder body = new();
        int number = 0;
        foreach ((string name, ZipArchiveEntry entry) in pages)
        {
            // Numbering counts only pages actually listed, starting at 1, so skipped background
            // pages leave no gaps.
            body.Append($"<section class='slide'><div class='label'>Page {++number}");
            if (!string.IsNullOrWhiteSpace(name))
                body.Append($" · {ViewerKit.E(name)}");
            body.Append("</div>");

            // Matching on the local name accepts Text elements under any namespace or prefix.
            List<string> lines = Load(entry).Descendants()
                .Where(e => e.Name.LocalName == "Text")
                .Select(t => string.Concat(t.DescendantNodes().OfType<XText>().Select(x => x.Value)).Trim())
                .Where(t => t.Length > 0)
                .ToList();

            if (lines.Count == 0)
                body.Append("<p class='more'>No text on this page.</p>");
            foreach (string line in lines)
                body.Append($"<p>{ViewerKit.E(line).Replace("\n", "<br>")}</p>");
            body.Append("</section>");
        }
        return ViewerKit.Html(Path.GetFileName(path), body.ToString(),
            "Text from the shapes on each page; the drawing itself isn't shown.");
    }

    /// <summary>
    /// DTD processing is prohibited, so a document carrying a DOCTYPE throws instead of loading.
    /// </summary>
    private static XDocument Load(ZipArchiveEntry e)
    {
        using Stream stream = e.Open();
        using System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream,
            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit });
        return XDocument.Load(reader);
    }

    /// <summary>
    /// The pages in the order the document's own index lists them, found by the
    /// file the index names and not by where the zip happens to put them; or, when
    /// the index yields none, every page file in the pages folder.
    /// </summary>
    private static List<(string Name, ZipArchiveEntry Entry)> Pages(ZipArchive zip)
    {
        List<(string Name, ZipArchiveEntry Entry)> result = [];
        ZipArchiveEntry? index = zip.GetEntry("visio/pages/pages.xml");
        ZipArchiveEntry? wiring = zip.GetEntry("visio/pages/_rels/pages.xml.rels");
        if (index is not null && wiring is not null)
        {
            // Ids in the rels file must be unique, because ToDictionary throws on a repeated key.
            // A file with no root element gives an empty map.
            Dictionary<string, string> files = (Load(wiring).Root?
                .Elements().Where(e => e.Name.LocalName == "Relationship")
                .ToDictionary(
                    e => (string?)e.Attribute("Id") ?? "",
                    e => (string?)e.Attribute("Target") ?? ""))
                ?? [];

            foreach (XElement page in Load(index).Root?.Elements().Where(e => e.Name.LocalName == "Page")
                ?? Array.Empty<XElement>())
            {
                if ((string?)page.Attribute("Background") == "1")
                    continue;          // A pattern that draws behind the rest, not a page in it.
                string? rid = (string?)page.Elements().FirstOrDefault(e => e.Name.LocalName == "Rel")?.Attribute(Rel + "id");
                if (rid is null || !files.TryGetValue(rid, out string? target))
                    continue;
                // A target may be relative ("page1.xml") or rooted ("/visio/pages/page1.xml");
                // both forms become "visio/pages/page1.xml".
                ZipArchiveEntry? entry = zip.GetEntry("visio/pages/" + target.TrimStart('/').Replace("visio/pages/", ""));
                if (entry is not null)
                    result.Add(((string?)page.Attribute("Name") ?? (string?)page.Attribute("NameU"), entry)!);
            }
        }
        if (result.Count > 0)
            return result;

        return zip.Entries
            .Where(e => e.FullName.StartsWith("visio/pages/page", StringComparison.OrdinalIgnoreCase)
                && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && !e.Name.Equals("pages.xml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName)
            .Select(e => ((string)null!, e))
            .ToList();
    }
}

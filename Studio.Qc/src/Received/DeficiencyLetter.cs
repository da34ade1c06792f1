using System.IO.Compression;
using System.Security;
using System.Text;
using Studio.Core.Reporting;
using Studio.Formats.Reporting;

namespace Studio.Qc.Received;

/// <summary>The letter that tells the producing party what is wrong with a production they sent.</summary>
public static class DeficiencyLetter
{
    /// <summary>The letter's text, listing the problems not yet resolved.</summary>
    public static string Draft(ReceivedProduction item, IReadOnlyList<ReceivedProblem> problems, LetterDetails details)
    {
        // Resolved problems are dropped here, so when every problem is resolved the letter says no
        // deficiencies were found.
        var open = problems.Where(p => !p.Resolved).ToList();
        var text = new StringBuilder();
        void Line(string? s = null) => text.AppendLine(s ?? "");
        // With no date given, today's date is used in the current culture, since no culture is
        // passed: full month name, day without a leading zero, four-digit year.
        Line(string.IsNullOrWhiteSpace(details.Date) ? DateTime.Today.ToString("MMMM d, yyyy") : details.Date);
        Line();
        if (!string.IsNullOrWhiteSpace(details.To)) { Line(details.To); Line(); }
        if (!string.IsNullOrWhiteSpace(details.Matter)) { Line("Re: " + details.Matter); Line(); }
        Line("Dear Counsel:");
        Line();
        // Each part appears only when it is non-empty. For example, Volume "VOL003" and BatesText
        // "ABC0001-ABC0100" with no ReceivedOn give "the production VOL003 (ABC0001-ABC0100)".
        var what = "the production" + (item.Volume.Length > 0 ? " " + item.Volume : "")
                   + (item.BatesText.Length > 0 ? " (" + item.BatesText + ")" : "")
                   + (item.ReceivedOn.Length > 0 ? ", received " + item.ReceivedOn : "");
        if (open.Count == 0)
            Line($"We have reviewed {what} and found no deficiencies.");
        else
        {
            Line($"We have reviewed {what} and found the following deficiencies:");
            Line();
            for (int i = 0; i < open.Count; i++)
            {
                var p = open[i];
                // Items are numbered from 1. The category prefix shows only when set, and the
                // count shows only above 1, with group separators: a count of 1200 gives " (1,200
                // instances)" in an English culture.
                Line($"{i + 1}. {(p.Category.Length > 0 ? p.Category + ": " : "")}{p.Issue}" + (p.Count > 1 ? $" ({p.Count:N0} instances)" : ""));
                // The three-space indent puts the suggestion under its item's text.
                if (!string.IsNullOrWhiteSpace(p.Suggestion)) Line("   " + p.Suggestion);
            }
            Line();
            Line("Please correct these deficiencies and provide a replacement production.");
        }
        Line();
        Line("Sincerely,");
        Line();
        if (!string.IsNullOrWhiteSpace(details.From)) Line(details.From);
        return text.ToString();
    }

    /// <summary>Writes the letter as a Word document, one paragraph a line.</summary>
    public static void WriteWord(string text, string path)
    {
        var body = new StringBuilder();
        // CRLF is reduced to LF first so no stray \r ends a paragraph. Draft's closing AppendLine
        // leaves one last, empty paragraph. Escape keeps <, &, quotes and > in the text from
        // breaking the XML, and xml:space="preserve" keeps leading spaces such as the suggestion
        // indent.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            body.Append("<w:p><w:r><w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(line)).Append("</w:t></w:r></w:p>");
        // In Create mode ZipFile.Open uses FileMode.CreateNew, so it throws if the file already
        // exists.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml)
        {
            // UTF-8 without a byte-order mark, to match the encoding each part declares.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        // The smallest package Word opens: the content types, the root relationship naming the
        // main document, and the document itself.
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        Part("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
    }

    /// <summary>Writes the letter as a PDF.</summary>
    public static void WritePdf(string text, string path)
    {
        PdfReportFrame.UseWindowsFonts();
        using var writer = new PdfReportWriter(ReportBranding.None, new ReportContext { Title = "Deficiency letter" });
        // Blank lines become a fixed gap, because empty text would add no space.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            if (line.Length == 0) writer.Gap(10);
            else writer.Text(line);
        writer.Save(path);
    }
}

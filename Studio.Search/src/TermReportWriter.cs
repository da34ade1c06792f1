using System.Globalization;
using Studio.Core.Reporting;
using Studio.Formats;
using Studio.Formats.Reporting;

namespace Studio.Search;

/// <summary>
/// Writes the terms report to a file: a CSV, or the same report on paper -- a PDF, or an Excel
/// workbook -- carrying the report's branding and context.
/// </summary>
public static class TermReportWriter
{
    /// <summary>The kinds of file the report can be written as, offered when the page asks for one.</summary>
    public const string SaveFilter = "Excel workbook (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf|CSV file (*.csv)|*.csv";

    /// <summary>The context a report with no case attached is written under.</summary>
    public static ReportContext DefaultContext() => new() { Title = "Search term report" };

    /// <summary>Writes the report to <paramref name="path"/>, in the format its extension names.</summary>
    public static void Write(TermReportResult report, string path, ReportBranding branding = null,
        ReportContext context = null)
    {
        context ??= DefaultContext();
        // The full path is taken first, so a bare file name resolves to the working folder and
        // needs no folder created.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The extension is lower-cased, so "Report.PDF" is written as a PDF.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xlsx": WriteExcel(report, path, branding, context); break;
            case ".pdf": WritePdf(report, path, branding, context); break;
            // A UTF-8 byte-order mark is written so that Excel opens the CSV as UTF-8 rather than
            // the local code page.
            case ".csv": File.WriteAllText(path, report.ToCsv(), new System.Text.UTF8Encoding(true)); break;
            default: throw new ArgumentException("Save the search term report as an Excel workbook (.xlsx), a PDF (.pdf) or a CSV file (.csv).");
        }
    }

    /// <summary>
    /// A null count gives an empty cell, as in the any-term row's unique hits; the invariant
    /// culture keeps group separators the same on every machine.
    /// </summary>
    static string N(long? n) => n?.ToString("N0", CultureInfo.InvariantCulture) ?? "";

    // The columns when families were counted, and the columns without them.
    static string[] Header(TermReportResult r) => r.HasFamilies
        ? ["Term", "Documents with hits", "Unique hits", "Documents with family", "Problem"]
        : ["Term", "Documents with hits", "Unique hits", "Problem"];
    /// <summary>
    /// Cells keeps its column order in step with Header: both leave out the family column when the
    /// report has no families.
    /// </summary>
    static string[] Cells(TermReportResult r, string term, long? docs, long? unique, long? family, string problem) => r.HasFamilies
        ? [term, N(docs), N(unique), N(family), problem]
        : [term, N(docs), N(unique), problem];

    static void WriteExcel(TermReportResult r, string path, ReportBranding branding, ReportContext context)
    {
        using var x = new ExcelWriter(path, "Search terms");
        x.Brand(branding, context);
        x.WriteHeader(Header(r));
        foreach (var l in r.Lines) x.Write(Cells(r, l.Term, l.Documents, l.Unique, l.WithFamily, l.Problem ?? ""));
        x.Write(Cells(r, "Any term", r.AnyTerm, null, r.AnyTermWithFamily, ""));
        // An empty row separates the table from the searched-documents note.
        x.Write(Array.Empty<string>());
        x.Write(new[] { N(r.Searched) + " documents searched." });
    }

    // The PDF carries the same table the sheet does: the term column takes the width the document and
    // problem columns leave.
    static void WritePdf(TermReportResult r, string path, ReportBranding branding, ReportContext context)
    {
        using var pdf = new PdfReportWriter(branding, context);
        // Two or three 80-point count columns, so the term column gets pdf.Width minus 310 or 390
        // points.
        var fams = r.HasFamilies ? 3 : 2;      // document columns per table
        const double problemW = 150;
        var widths = new List<double> { pdf.Width - fams * 80 - problemW };
        widths.AddRange(Enumerable.Repeat(80d, fams));
        widths.Add(problemW);
        var tableWidths = widths.ToArray();
        var header = Header(r);
        // The header and the any-term row are drawn bold, the term rows plain.
        pdf.Row(header, tableWidths, true, 1, fams);
        foreach (var l in r.Lines)
        {
            pdf.Row(Cells(r, l.Term, l.Documents, l.Unique, l.WithFamily, l.Problem ?? ""), tableWidths, false, 1, fams);
        }
        pdf.Row(Cells(r, "Any term", r.AnyTerm, null, r.AnyTermWithFamily, ""), tableWidths, true, 1, fams);
        pdf.Gap(6);
        pdf.Note(N(r.Searched) + " documents searched. Unique hits are documents that hit that term and no other term in this report.");
        pdf.Save(path);
    }
}

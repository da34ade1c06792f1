/*
 * Turns a finished QC report into a file whose format is chosen by the path's extension: Write
 * sends the report to the Excel, CSV or HTML writers here, or to the separate PDF writer. The
 * Excel and HTML outputs share the same layout: the Details label/value pairs, one summary row per
 * check, then every measurement table the checks produced. Excel and CSV also share
 * FindingColumns, Row, Ordered and Names, so their findings lists line up column for column. HTML
 * instead groups findings under one heading per check. Every writer calls EnsureFolder before it
 * opens the file, so the target folder need not exist yet.
 */
using System.Globalization;
using System.IO;
using Studio.Core.Reporting;
using Studio.Formats;

namespace Studio.Qc;

/// <summary>
/// Writes a <see cref="QcReport"/> to an Excel workbook, a CSV file or a
/// self-contained web page. PDF is handled by <see cref="QcPdfWriter"/>.
/// </summary>
public static class QcReportWriter
{
    /// <summary>Filter for the save dialog - Excel first, it's the one anyone opens.</summary>
    public const string SaveFilter =
        "Excel workbook (*.xlsx)|*.xlsx|" +
        "PDF (*.pdf)|*.pdf|" +
        "CSV file (*.csv)|*.csv|" +
        "Web page (*.html)|*.html";

    /// <summary>
    /// The extension is lowercased first, so ".XLSX" or ".Html" also match. A path with no
    /// extension, or one not listed here, throws ArgumentException before any folder is created or
    /// file opened.
    /// </summary>
    public static void Write(QcReport report, string path,
        ReportBranding? branding = null, ReportContext? context = null)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xlsx":
                WriteExcel(report, path, branding, context);
                break;

            case ".csv":
                WriteCsv(report, path);
                break;

            case ".html":
            case ".htm":
                WriteHtml(report, path, branding, context);
                break;

            // The other writers create the folder themselves, but the PDF writer lives elsewhere,
            // so the folder is made here before handing it the path.
            case ".pdf":
                EnsureFolder(path);
                QcPdfWriter.Write(report, path, branding, context);
                break;

            default:
                throw new ArgumentException(
                    "Save the QC report as an Excel workbook (.xlsx), a PDF (.pdf), a CSV file (.csv) or a web page (.html).");
        }
    }

    /// <summary>The default face of a QC report - its own title, stamped on everything.</summary>
    public static ReportContext DefaultContext(QcReport report) =>
        new() { Title = "QC report", Workspace = report.ProjectName, RunOn = report.RunAt };

    /// <summary>
    /// Writes two sheets. Summary holds the per-check rows, a blank row, the Details pairs, then
    /// each measurement table after its own blank row and title. Findings holds every listed
    /// finding in Ordered order, followed by one row per check whose extra findings were only
    /// counted.
    /// </summary>
    public static void WriteExcel(QcReport report, string path,
        ReportBranding? branding = null, ReportContext? context = null)
    {
        EnsureFolder(path);
        using var excel = new ExcelWriter(path, "Summary");
        // With no context given, the sheet is stamped with DefaultContext, titled "QC report" with
        // the project name and run time. Branding may stay null here.
        excel.Brand(branding, context ?? DefaultContext(report));
        excel.WriteHeader("Check", "Result", "Problems", "Warnings", "Info", "Summary");
        foreach (var result in report.Results)
            excel.Write(result.CheckName, QcCheckResult.Describe(result.Status),
                N(result.ProblemCount), N(result.WarningCount), N(result.InfoCount), result.Summary);

        // The measurements behind the checks - volume, date ranges, duplicates - since
        // the point of QC is knowing what you have, not just what's wrong with it.
        excel.Write();
        foreach (var (label, value) in Details(report))
            excel.Write(label, value);
        foreach (var table in report.Results.SelectMany(r => r.Tables))
        {
            excel.Write();
            excel.Write(table.Title);
            excel.Write(table.Columns.ToArray());
            foreach (var values in table.Rows)
                excel.Write(values.ToArray());
            if (table.Note is not null)
                excel.Write(table.Note);
        }

        excel.AddSheet("Findings");
        excel.WriteHeader(FindingColumns);
        // Counts rows already used on the Findings sheet, starting at 1 for the header. An Excel
        // sheet holds at most 1,048,576 rows.
        long rows = 1;
        var names = Names(report);
        foreach (var finding in Ordered(report))
        {
            // Stops one row early to leave room for the notice. Findings fill rows 2 to 1,048,575,
            // which is 1,048,574 findings. At that point rows is 1,048,575, so the notice goes in
            // the last row and rows becomes 1,048,576.
            if (rows >= 1_048_575)
            {
                excel.Write("", "", "", "", "More findings were left out: an Excel sheet can't hold them all. Save the report as CSV to get every finding.");
                rows++;
                break;
            }
            excel.Write(Row(finding, names));
            rows++;
        }
        foreach (var result in report.Results.Where(r => r.NotListed > 0))
        {
            // After a truncation rows is already 1,048,576, so no counted-but-not-listed rows are
            // added. Otherwise each one takes a row until the sheet is full.
            if (rows >= 1_048_576)
                break;
            excel.Write("", result.CheckName, "", "",
                $"{result.NotListed:N0} more findings were counted but not listed.");
            rows++;
        }
    }

    /// <summary>
    /// The CSV has no row cap, so it always carries every listed finding and every not-listed
    /// count. It has no summary, details or measurement tables.
    /// </summary>
    public static void WriteCsv(QcReport report, string path)
    {
        EnsureFolder(path);
        using var csv = DelimitedWriter.Create(path, DelimitedFormat.Csv);
        csv.Write(FindingColumns);
        var names = Names(report);
        foreach (var finding in Ordered(report))
            csv.Write(Row(finding, names));
        foreach (var result in report.Results.Where(r => r.NotListed > 0))
            csv.Write(["", result.CheckName, "", "",
                $"{result.NotListed:N0} more findings were counted but not listed."]);
    }

    public static void WriteHtml(QcReport report, string path,
        ReportBranding? branding = null, ReportContext? context = null)
    {
        EnsureFolder(path);
        branding ??= ReportBranding.None;
        context ??= DefaultContext(report);
        // UTF-8 is written without a byte-order mark; the meta charset tag below declares the
        // encoding instead.
        using var writer = new StreamWriter(path, append: false, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.WriteLine("<!DOCTYPE html>");
        writer.WriteLine("<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        writer.WriteLine("<title>QC report - " + Html(report.ProjectName) + "</title>");
        writer.WriteLine(
            """
            <style>
            body { background: #fff; color: #222; font: 14px/1.45 "Segoe UI", Arial, sans-serif; margin: 24px; }
            h1, h2 { font-weight: 600; }
            h1 { font-size: 22px; margin: 0 0 4px; }
            h2 { font-size: 17px; margin: 28px 0 8px; }
            table { border-collapse: collapse; width: 100%; margin-bottom: 8px; }
            th, td { border: 1px solid #d9dde3; padding: 5px 8px; text-align: left; vertical-align: top; }
            th { background: #f3f5f8; font-weight: 600; }
            td.n { text-align: right; white-space: nowrap; }
            table.counts { width: auto; min-width: 380px; }
            .details td:first-child { width: 160px; color: #555; }
            .Problem { color: #B42318; font-weight: 600; }
            .Warning { color: #8a5a00; font-weight: 600; }
            .Info { color: #555; }
            .muted { color: #666; }
            .detail { color: #555; word-break: break-all; }
            """);
        // The branding styles go inside the same style element after the built-in rules. They
        // therefore win over any rule of equal specificity.
        writer.WriteLine(HtmlReportFrame.Style(branding));
        writer.WriteLine("</style></head><body>");
        writer.WriteLine(HtmlReportFrame.Header(branding, context));
        writer.WriteLine("<p class=\"muted\">" + Html(report.Describe()) + "</p>");

        writer.WriteLine("<table class=\"details\">");
        foreach (var (label, value) in Details(report))
            writer.WriteLine($"<tr><td>{Html(label)}</td><td>{Html(value)}</td></tr>");
        writer.WriteLine("</table>");

        writer.WriteLine("<h2>Checks</h2><table><tr><th>Check</th><th>Result</th><th>Problems</th><th>Warnings</th><th>Info</th><th>Summary</th></tr>");
        foreach (var result in report.Results)
            writer.WriteLine($"<tr><td>{Html(result.CheckName)}</td><td>{Html(QcCheckResult.Describe(result.Status))}</td><td class=\"n\">{N(result.ProblemCount)}</td>" +
                $"<td class=\"n\">{N(result.WarningCount)}</td><td class=\"n\">{N(result.InfoCount)}</td><td>{Html(result.Summary)}</td></tr>");
        writer.WriteLine("</table>");

        // The measurements - volume, date ranges, the duplicate list - which is what
        // a report is for, not just a list of things that are wrong.
        foreach (var table in report.Results.SelectMany(r => r.Tables))
        {
            writer.WriteLine($"<h2>{Html(table.Title)}</h2><table class=\"counts\"><tr>" +
                string.Concat(table.Columns.Select(c => "<th>" + Html(c) + "</th>")) + "</tr>");
            // Any cell after the first that starts with a digit gets the right-aligned "n" class.
            // A value like "1,204" lines up as a number, while "n/a" stays left-aligned. The first
            // column is always treated as a label.
            foreach (var values in table.Rows)
                writer.WriteLine("<tr>" + string.Concat(values.Select((v, i) =>
                    i > 0 && v.Length > 0 && char.IsDigit(v[0]) ? "<td class=\"n\">" + Html(v) + "</td>" : "<td>" + Html(v) + "</td>")) + "</tr>");
            writer.WriteLine("</table>");
            if (table.Note is not null)
                writer.WriteLine("<p class=\"muted\">" + Html(table.Note) + "</p>");
        }

        // Only checks with at least one listed finding get a section. Within a section the
        // findings run most severe first.
        foreach (var result in report.Results.Where(r => r.Findings.Count > 0))
        {
            writer.WriteLine("<h2>" + Html(result.CheckName) + "</h2>");
            writer.WriteLine("<table><tr><th>Severity</th><th>DocID</th><th>Page</th><th>Finding</th><th>Detail</th></tr>");
            // The severity's own name becomes the cell's class, which picks up the .Problem,
            // .Warning and .Info colours defined above.
            foreach (var finding in result.Findings.OrderByDescending(f => f.Severity))
                writer.WriteLine($"<tr><td class=\"{finding.Severity}\">{Html(finding.Severity.DisplayName())}</td><td>{Html(finding.DocId)}</td><td>{Html(finding.Page)}</td>" +
                    $"<td>{Html(finding.Message)}</td><td class=\"detail\">{Html(finding.Detail)}</td></tr>");
            writer.WriteLine("</table>");
            if (result.NotListed > 0)
                writer.WriteLine($"<p class=\"muted\">{result.NotListed:N0} more findings were counted but not listed.</p>");
        }
        writer.WriteLine(HtmlReportFrame.Footer(branding));
        writer.WriteLine("</body></html>");
    }

    // -------------------------------------------------------------------------

    /// <summary>Columns for the findings list in Excel and CSV.</summary>
    public static IReadOnlyList<string> FindingColumns { get; } =
        ["Severity", "Check", "DocID", "Page", "Finding", "Detail"];

    /// <summary>
    /// Yields the report's identifying facts as label/value pairs for both the Excel summary and
    /// the HTML details table. The Profile line appears only when a profile name is present. The
    /// run time uses the invariant culture, so month names and AM/PM stay in English on any
    /// machine.
    /// </summary>
    static IEnumerable<(string Label, string Value)> Details(QcReport report)
    {
        yield return ("Project", report.ProjectName);
        yield return ("Project file", report.ProjectPath);
        if (!string.IsNullOrWhiteSpace(report.ProfileName))
            yield return ("Profile", report.ProfileName);
        yield return ("Run on", report.RunAt.ToString("d MMMM yyyy, h:mm tt", CultureInfo.InvariantCulture));
        yield return ("Documents", N(report.DocumentCount));
        yield return ("Pages", N(report.PageCount));
        yield return ("Result", report.Describe());
    }

    /// <summary>Each check's findings, most severe first.</summary>
    static IEnumerable<QcFinding> Ordered(QcReport report) =>
        report.Results.SelectMany(r => r.Findings.OrderByDescending(f => f.Severity));

    /// <summary>Maps the id each check ran under, which is what a finding carries, to its name.</summary>
    static Dictionary<string, string> Names(QcReport report)
    {
        // The lookup ignores case, matching how Create finds checks by id. If two results share an
        // id, the later one's name wins.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var result in report.Results)
            names[result.CheckId] = result.CheckName;
        return names;
    }

    /// <summary>
    /// The cell order matches FindingColumns. A finding whose check id isn't in the map shows the
    /// raw id, and missing values become empty cells.
    /// </summary>
    static string[] Row(QcFinding finding, Dictionary<string, string> names) =>
    [
        finding.Severity.DisplayName(),
        names.GetValueOrDefault(finding.CheckId, finding.CheckId),
        finding.DocId ?? "",
        finding.Page ?? "",
        finding.Message,
        finding.Detail ?? ""
    ];

    /// <summary>
    /// Uses the invariant culture, so 1234567 always prints as "1,234,567" whatever the machine's
    /// regional settings.
    /// </summary>
    static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    static void EnsureFolder(string path)
    {
        // A relative path is resolved against the current directory first. When the path is a bare
        // root there is no folder part, and the create step is skipped.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// A null input becomes an empty string, so callers can pass optional fields straight in.
    /// Characters such as &lt;, &gt; and &amp; are encoded before reaching the page.
    /// </summary>
    internal static string Html(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
}

/*
 * Renders a QcReport into a Letter-size PDF with a details block, a results table with one row per
 * check, each check's own tables, and then findings grouped by check and sorted by severity.
 * Findings are capped at MaxFindings across the whole report, not per check. Write draws
 * everything through the private Pager, which owns the current page, its graphics and a vertical
 * cursor, and starts a new page whenever the next line or row would pass its bottom limit.
 * PdfReportFrame draws a header on each new page, and draws footers over the collected pages only
 * in Finish, so Finish must run before Save.
 */
using System.Globalization;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Studio.Core.Reporting;
using Studio.Formats.Reporting;

namespace Studio.Qc;

internal static class QcPdfWriter
{
    // A report with hundreds of thousands of findings is plausible if somebody points it
    // at a garbage folder; the PDF is for reading, the Excel file is the one with all of them.
    public const int MaxFindings = 5000;

    private const double Margin = 40;

    private static readonly XColor Red = XColor.FromArgb(180, 35, 24);
    private static readonly XColor Amber = XColor.FromArgb(138, 90, 0);
    private static readonly XColor Muted = XColor.FromArgb(102, 102, 102);
    private static readonly XColor Rule = XColor.FromArgb(217, 221, 227);
    private static readonly XColor HeadFill = XColor.FromArgb(243, 245, 248);

    public static void Write(QcReport report, string path, ReportBranding? branding = null,
        ReportContext? context = null)
    {
        // Called before the Pager is built, because the Pager creates its Arial fonts as field
        // initialisers.
        PdfReportFrame.UseWindowsFonts();
        using var doc = new PdfDocument();
        // When no context is passed, one is derived from the report itself.
        var frame = new PdfReportFrame(branding, context ?? QcReportWriter.DefaultContext(report));
        frame.SetInfo(doc);
        var pager = new Pager(doc, frame);

        pager.Text(report.Describe(), pager.Body, Muted);
        pager.Gap(8);
        foreach (var (key, value) in Details(report))
            pager.Row([key, value], [110, pager.Width - 110], pager.Body,
                [Muted, XColors.Black]);

        pager.Heading("Checks");
        // The fixed widths add up to 375 points, and Summary takes the rest: a Letter page is 612
        // points wide, minus two 40-point margins gives 532, so Summary gets 157.
        double[] checkWidths = { 150, 75, 55, 55, 40, pager.Width - 375 };
        pager.Row(["Check", "Result", "Problems", "Warnings", "Info", "Summary"],
            checkWidths, pager.Bold, null, fill: true);
        foreach (var r in report.Results)
            pager.Row([r.CheckName, QcCheckResult.Describe(r.Status),
                    N(r.ProblemCount), N(r.WarningCount), N(r.InfoCount), r.Error ?? r.Summary],
                checkWidths, pager.Body, null);

        // What each check found, first - this is usually what the person reading it came for.
        foreach (var table in report.Results.SelectMany(r => r.Tables))
        {
            pager.Heading(table.Title);
            // With more than two columns, the first is 180 points and each other is 75, so four
            // columns take 405. Otherwise the widths are 280 and 200.
            double[] w = table.Columns.Count > 2
                ? [180, .. Enumerable.Repeat(75.0, table.Columns.Count - 1)]
                : [280, 200];
            pager.Row(table.Columns.ToArray(), w, pager.Bold, null, fill: true);
            foreach (var row in table.Rows)
                pager.Row(row.ToArray(), w, pager.Body, null);
            if (table.Note != null)
                pager.Text(table.Note, pager.Body, Muted);
        }

        // Shared by every check, so the cap counts findings in all checks together.
        int listed = 0;
        double[] findingWidths = { 55, 110, 90, pager.Width - 255 };
        foreach (var r in report.Results.Where(r => r.Findings.Count > 0))
        {
            pager.Heading(r.CheckName);
            pager.Row(["Severity", "DocID", "Page", "Finding"], findingWidths,
                pager.Bold, null, fill: true);
            foreach (var f in r.Findings.OrderByDescending(f => f.Severity))
            {
                // Post-increment: after 5000 rows have been drawn, the next attempt breaks, and
                // listed is left at 5001, which the check after the inner loop relies on.
                if (listed++ >= MaxFindings)
                    break;
                // Only the severity cell is coloured; the other cells stay black.
                var colour = f.Severity switch
                {
                    QcSeverity.Problem => Red,
                    QcSeverity.Warning => Amber,
                    _ => Muted,
                };
                // The detail goes on its own line, because Wrap starts a new line at each newline
                // character.
                var message = string.IsNullOrWhiteSpace(f.Detail) ? f.Message : f.Message + "\n" + f.Detail;
                pager.Row([f.Severity.DisplayName(), f.DocId ?? "", f.Page ?? "", message],
                    findingWidths, pager.Body, [colour, XColors.Black, XColors.Black, XColors.Black]);
            }
            // NotListed counts findings that the check tallied but did not include in Findings,
            // which is separate from the PDF cap.
            if (r.NotListed > 0)
                pager.Text($"{r.NotListed:N0} more findings were counted but not listed.",
                    pager.Body, Muted);
            // Once the cap is reached, the notice is printed once and the remaining checks are
            // skipped, headings included.
            if (listed >= MaxFindings)
            {
                pager.Text($"This PDF lists the first {MaxFindings:N0} findings. Save the report as Excel or CSV to see them all.",
                    pager.Body, Muted);
                break;
            }
        }

        pager.Finish();
        doc.Save(path);
    }

    /// <summary>
    /// The Check set row appears only when the profile name is not blank. The date uses the
    /// invariant culture, so month names stay in English.
    /// </summary>
    private static IEnumerable<(string Key, string Value)> Details(QcReport r)
    {
        yield return ("Project file", r.ProjectPath);
        if (!string.IsNullOrWhiteSpace(r.ProfileName))
            yield return ("Check set", r.ProfileName!);
        yield return ("Run on", r.RunAt.ToString("d MMMM yyyy, h:mm tt", CultureInfo.InvariantCulture));
        yield return ("Documents", N(r.DocumentCount));
        yield return ("Pages", N(r.PageCount));
    }

    /// <summary>
    /// Formats with thousands separators in the invariant culture, so 12345 becomes "12,345".
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    // Pagination is tracked here rather than in PdfReportFrame. Rows never split across pages.
    private sealed class Pager
    {
        private readonly PdfDocument _doc;
        private readonly PdfReportFrame _frame;
        private readonly List<PdfPage> _pages = new();
        /// <summary>
        /// Set by NewPage, which the constructor calls, so both are non-null once construction
        /// finishes.
        /// </summary>
        private PdfPage _page = null!;
        private XGraphics _g = null!;
        /// <summary>
        /// The cursor's distance from the top of the current page, in points.
        /// </summary>
        private double _y;

        public readonly XFont Title = new("Arial", 16, XFontStyleEx.Bold);
        public readonly XFont Head = new("Arial", 12, XFontStyleEx.Bold);
        public readonly XFont Bold = new("Arial", 8.5, XFontStyleEx.Bold);
        public readonly XFont Body = new("Arial", 8.5, XFontStyleEx.Regular);

        public Pager(PdfDocument doc, PdfReportFrame frame)
        {
            _doc = doc;
            _frame = frame;
            NewPage();
        }

        public double Width => _page.Width.Point - Margin * 2;

        /// <summary>
        /// The lowest y that content may reach; on Letter this is 792 − 40 − 16 = 736.
        /// </summary>
        private double Bottom => _page.Height.Point - Margin - 16;

        private void NewPage()
        {
            // Disposes the previous page's graphics; on the first call _g is still null.
            _g?.Dispose();
            _page = _doc.AddPage();
            _page.Size = PageSize.Letter;
            _pages.Add(_page);
            _g = XGraphics.FromPdfPage(_page);
            // The header draws first, and its return value becomes the starting y; only the first
            // page gets the first-page header.
            _y = _frame.DrawHeader(_g, _page, Margin, firstPage: _pages.Count == 1);
        }

        /// <summary>
        /// The last page's graphics are disposed before the footers are drawn across every page in
        /// _pages.
        /// </summary>
        public void Finish()
        {
            _g.Dispose();
            _frame.DrawFooters(_pages, Margin);
        }

        public void Gap(double h) => _y += h;

        public void Heading(string text)
        {
            // A heading needs 60 points of room so that it is not stranded at the foot of a page.
            // When it already starts a new page, the 12-point gap above it is skipped.
            if (_y + 60 > Bottom)
                NewPage();
            else
                _y += 12;
            Text(text, Head, _frame.Accent);
            _y += 2;
        }

        public void Text(string text, XFont font, XColor colour)
        {
            foreach (var line in Wrap(text, font, Width))
            {
                // Each wrapped line may trigger its own page break, so long text can flow across
                // pages.
                var h = font.GetHeight() * 1.15;
                if (_y + h > Bottom)
                    NewPage();
                _g.DrawString(line, font, new XSolidBrush(colour),
                    new XRect(Margin, _y, Width, h), XStringFormats.TopLeft);
                _y += h;
            }
        }

        // Laid out column by column so a long message wraps inside its own column.
        public void Row(IReadOnlyList<string> cells, IReadOnlyList<double> widths, XFont font,
            IReadOnlyList<XColor>? colours, bool fill = false)
        {
            // Each cell wraps to its column width minus 6, which leaves the 3-point padding on
            // each side used when drawing.
            var lines = cells.Select((c, i) => Wrap(c, font, widths[i] - 6)).ToList();
            double lineH = font.GetHeight() * 1.15;
            // The row is as tall as its cell with the most lines. For example, a 4-line cell at
            // 8.5 pt Arial is 4 × lineH + 6.
            double height = lines.Max(l => l.Count) * lineH + 6;

            // A single cell taller than a page (a huge message with no spaces in it) must be
            // cut rather than handed to a fresh page that is no taller - that is what loops.
            double capacity = Bottom - Margin;
            if (height > capacity)
            {
                // Cells longer than keep lines are cut to keep − 1 lines plus an ellipsis, so the
                // row fits within capacity.
                int keep = (int)((capacity - 6) / lineH);
                lines = lines.Select(l => l.Count <= keep
                    ? l
                    : [.. l.Take(keep - 1), "…"]).ToList();
                height = keep * lineH + 6;
            }

            // The whole row moves to a new page if it does not fit, so rows are never split.
            if (_y + height > Bottom)
                NewPage();

            double x = Margin;
            var pen = new XPen(Rule, 0.5);
            for (int i = 0; i < cells.Count; i++)
            {
                var rect = new XRect(x, _y, widths[i], height);
                if (fill)
                    _g.DrawRectangle(new XSolidBrush(HeadFill), rect);
                _g.DrawRectangle(pen, rect);
                // Cells without a given colour are drawn in black.
                var brush = new XSolidBrush(colours?[i] ?? XColors.Black);
                for (int l = 0; l < lines[i].Count; l++)
                    _g.DrawString(lines[i][l], font, brush,
                        new XRect(x + 3, _y + 3 + l * lineH, widths[i] - 6, lineH),
                        XStringFormats.TopLeft);
                x += widths[i];
            }
            _y += height;
        }

        // Greedy word wrap that copes with words longer than the column - those are broken
        // at whatever fits, or they run off the page.
        private List<string> Wrap(string text, XFont font, double width)
        {
            var result = new List<string>();
            // Carriage returns are dropped and null becomes empty. Each paragraph adds at least
            // one line, even if that line is empty.
            foreach (var paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var trial = line.Length == 0 ? word : line + " " + word;
                    // Words are added greedily while the line still fits the width.
                    if (_g.MeasureString(trial, font).Width <= width)
                    {
                        line = trial;
                        continue;
                    }
                    if (line.Length > 0)
                        result.Add(line);
                    line = word;
                    // An over-long word is broken at the longest prefix that fits, trimming one
                    // character at a time. The loop stops at one character, so a single glyph
                    // wider than the column is kept as it is and the loop always ends.
                    while (line.Length > 1 && _g.MeasureString(line, font).Width > width)
                    {
                        int cut = line.Length - 1;
                        while (cut > 1 && _g.MeasureString(line[..cut], font).Width > width)
                            cut--;
                        result.Add(line[..cut]);
                        line = line[cut..];
                    }
                }
                // Adds the paragraph's last line, which may be empty.
                result.Add(line);
            }
            return result;
        }
    }
}

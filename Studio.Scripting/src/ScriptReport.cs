using System.Net;
using System.Text;
using Studio.Core.Reporting;
using Studio.Formats;

namespace Studio.Scripting;

/// <summary>A table a script has put findings into - named columns, rows of cells, shown and saved in that form.</summary>
public sealed class ReportTable
{
    internal ReportTable(string title, IReadOnlyList<string> columns)
    {
        Title = title;
        Columns = columns;
    }

    public string Title { get; }
    public IReadOnlyList<string> Columns { get; }
    public List<IReadOnlyList<string>> Rows { get; } = new();

    /// <summary>A row - any values are shown the way a number or a date is meant to be shown.</summary>
    public ReportTable Add(params object[] values)
    {
        Rows.Add(values.Select(ScriptDocument.Format).ToList());
        return this;
    }
}

/// <summary>
/// What a script has found - written lines, which are shown and saved in the order they
/// were written - plus tables the dedicated methods (<see cref="Table"/>, <see cref="Count"/>)
/// add to, shown beneath them and saved as their own files.
///
/// <see cref="Count"/> raises a counts table on its own, so a script that only counts never
/// has to think of one.
/// </summary>
public sealed class ScriptReport
{
    internal ScriptReport(string title) => Title = title;

    public string Title { get; set; }
    public List<string> Lines { get; } = new();
    public List<ReportTable> Tables { get; } = new();
    /// <summary>
    /// Categories and keys ignore letter case: "Error" and "error" add to one count, under the
    /// spelling used first.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, long>> _counts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _countOrder = new();

    /// <summary>The frame this report is printed in (the host sets it); null – no banner.</summary>
    public ReportBranding? Branding { get; set; }

    /// <summary>What this report is, whatever frame it ends up in.</summary>
    public ReportContext? Context { get; set; }

    /// <summary>
    /// Report Title always wins over any title in Context, even after Title is changed.
    /// </summary>
    private ReportContext SavedContext => (Context ?? new ReportContext { Title = Title }) with { Title = Title };

    public bool IsEmpty => Lines.Count == 0 && Tables.Count == 0 && _counts.Count == 0;

    /// <summary>One more line of the report.</summary>
    public void Line(string text) => Lines.Add(text);

    /// <summary>
    /// A named table, kept in the order the scripts ask for them; called again with the same
    /// title, the same table is returned - collecting rows as it's reached, not laid out in
    /// advance.
    /// </summary>
    public ReportTable Table(string title, params string[] columns)
    {
        // Titles match exactly here, case included, unlike count categories.
        var existing = Tables.FirstOrDefault(t => t.Title == title);
        if (existing is not null) return existing;
        var table = new ReportTable(title, columns);
        Tables.Add(table);
        return table;
    }

    /// <summary>
    /// One more of something counted, under a category - each category becomes a counts table
    /// of its own.
    /// </summary>
    public void Count(string category, string key, long by = 1)
    {
        if (!_counts.TryGetValue(category, out Dictionary<string, long>? table))
        {
            // The first use of a category fixes its place, so counts tables appear in the order
            // categories were first counted.
            _counts[category] = table = new(StringComparer.OrdinalIgnoreCase);
            _countOrder.Add(category);
        }
        // A missing key starts at 0; a negative by lowers the count.
        table[key] = table.GetValueOrDefault(key) + by;
    }

    /// <summary>
    /// The tables a script added plus one for each category counted (the highest count first) -
    /// made fresh each time, not kept on the report.
    /// </summary>
    public IReadOnlyList<ReportTable> AllTables
    {
        get
        {
            var tables = new List<ReportTable>(Tables);
            foreach (string category in _countOrder)
            {
                // A new ReportTable on every read, so rows added to one won't appear next time.
                var table = new ReportTable(category, new[] { category, "Count" });
                // Highest count first; equal counts go in alphabetical key order, so the table
                // reads the same every time.
                foreach (var (key, count) in _counts[category].OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    table.Add(key, count);
                tables.Add(table);
            }
            return tables;
        }
    }

    public string ToText()
    {
        var sb = new StringBuilder();
        foreach (string h in HtmlReportFrame.TextHeader(Branding ?? ReportBranding.None, SavedContext)) sb.AppendLine(h);
        foreach (string line in Lines) sb.AppendLine(line);
        foreach (var table in AllTables)
        {
            sb.AppendLine().AppendLine(table.Title);
            // Each column is as wide as its widest cell or header, up to 60; longer values
            // overflow, unpadded. With "Name" and cells of 3 and 9 characters the width is 9.
            int[] widths = table.Columns.Select((c, i) => Math.Min(60,
                Math.Max(c.Length, table.Rows.Select(r => i < r.Count ? r[i].Length : 0).DefaultIfEmpty().Max()))).ToArray();
            sb.AppendLine(string.Join("  ", table.Columns.Select((c, i) => c.PadRight(widths[i]))));
            foreach (var row in table.Rows)
                sb.AppendLine(string.Join("  ", row.Select((v, i) => i < widths.Length ? v.PadRight(widths[i]) : v)));
        }
        if (!string.IsNullOrWhiteSpace(Branding?.Footer))
            sb.AppendLine().AppendLine(Branding!.Footer!.Trim());
        return sb.ToString();
    }

    public void SaveText(string path) => File.WriteAllText(path, ToText(), Formats.TextEncodings.Utf8WithBom);

    /// <summary>One readable page: the report's lines, then each table as an HTML table.</summary>
    public void SaveHtml(string path)
    {
        // Every title, header and cell is encoded, so text from a script can't add markup to the
        // page.
        static string E(string s) => WebUtility.HtmlEncode(s);

        var branding = Branding ?? ReportBranding.None;
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>").Append(E(Title)).Append("</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#222;background:#fff}h1{font-size:22px}")
          .Append("h2{font-size:16px;margin-top:28px}table{border-collapse:collapse;font-size:13px}")
          .Append("th{background:#F1F4F8;text-align:left}th,td{border:1px solid #D9DEE5;padding:4px 8px;vertical-align:top}")
          .Append(HtmlReportFrame.Style(branding))
          .Append("</style></head><body>").Append(HtmlReportFrame.Header(branding, SavedContext));
        foreach (string line in Lines) sb.Append("<p>").Append(E(line)).Append("</p>");
        foreach (var table in AllTables)
        {
            sb.Append("<h2>").Append(E(table.Title)).Append("</h2><table><tr>");
            foreach (string c in table.Columns) sb.Append("<th>").Append(E(c)).Append("</th>");
            sb.Append("</tr>");
            foreach (var row in table.Rows)
            {
                sb.Append("<tr>");
                foreach (string cell in row)
                    sb.Append("<td>").Append(E(cell)).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");
        }
        sb.Append(HtmlReportFrame.Footer(branding)).Append("</body></html>");
        File.WriteAllText(path, sb.ToString(), Formats.TextEncodings.Utf8);
    }

    /// <summary>One file per table - a workbook, or a .csv each if <paramref name="excel"/> is off.</summary>
    public IReadOnlyList<string> SaveTables(string folder, bool excel)
    {
        Directory.CreateDirectory(folder);
        var saved = new List<string>();
        foreach (var table in AllTables)
        {
            // Characters not allowed in file names become underscores; two tables whose titles
            // clean up the same write to the same file, the later one winning.
            string file = Path.Combine(folder, string.Concat(table.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + (excel ? ".xlsx" : ".csv"));
            if (excel)
            {
                using var excelFile = new ExcelWriter(file, table.Title);
                // Each workbook carries the report's title and the table's, as in "Scan: Errors".
                excelFile.Brand(Branding, SavedContext with { Title = Title + ": " + table.Title });
                excelFile.WriteHeader(table.Columns);
                foreach (var row in table.Rows) excelFile.Write(row);
            }
            else
            {
                // UTF-8 with a byte order mark, so Excel opening the CSV reads non-English
                // characters correctly.
                using var w = new StreamWriter(file, false, TextEncodings.Utf8WithBom);
                w.WriteLine(string.Join(",", table.Columns.Select(Csv)));
                foreach (var row in table.Rows) w.WriteLine(string.Join(",", row.Select(Csv)));
            }
            saved.Add(file);
        }
        return saved;
    }

    /// <summary>
    /// Quotes a value only if it holds a comma, quote or line break, doubling inner quotes: a"b,c
    /// becomes "a""b,c".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}

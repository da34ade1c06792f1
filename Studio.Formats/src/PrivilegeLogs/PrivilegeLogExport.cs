using Studio.Core.PrivilegeLogs;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Formats.Reporting;

namespace Studio.Formats.PrivilegeLogs;

/// <summary>
/// Saves the privilege log as an Excel workbook or a PDF, branded with the workspace's report branding, or as a
/// plain CSV for another review tool. The format follows the file's extension.
/// </summary>
public static class PrivilegeLogExport
{
    public static LogFormat FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xlsx" => LogFormat.Xlsx,
        ".pdf" => LogFormat.Pdf,
        ".csv" => LogFormat.Csv,
        var other => throw new ArgumentException($"A privilege log is saved as .xlsx, .pdf or .csv, not '{other}'."),
    };

    /// <summary>Saves an edition of the log; <paramref name="picked"/> (row ids) limits the rows when given.</summary>
    public static LogTable Save(Project project, LogEdition edition, string path, IEnumerable<long>? picked = null)
    {
        var format = FormatOf(path);
        var table = PrivilegeLogTable.Build(project, edition, picked);
        var protocol = table.Protocol;
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        if (format == LogFormat.Csv)
        {
            using var csv = DelimitedWriter.Create(full, DelimitedFormat.Csv);
            csv.Write(table.Headers);
            foreach (var row in table.Rows) csv.Write(row);
            return table;
        }

        var branding = WorkspaceBranding.Resolve(project);
        var context = ReportContext.For(table.Title, project);
        var lead = new[] { protocol.Caption, protocol.ProducingParty.Length > 0 ? "Producing party: " + protocol.ProducingParty : "" }
            .Where(l => l.Length > 0).ToList();
        if (format == LogFormat.Xlsx)
        {
            using var xlsx = new ExcelWriter(full, "Privilege log");
            xlsx.Brand(branding, context);
            foreach (var line in lead) xlsx.Write(line);
            if (lead.Count > 0) xlsx.Write();
            xlsx.WriteHeader(table.Headers);
            foreach (var row in table.Rows) xlsx.Write(row);
            return table;
        }

        using var pdf = new PdfReportWriter(branding, context, landscape: true);
        foreach (var line in lead) pdf.Text(line);
        pdf.Note($"{table.Rows.Count:N0} entries covering {table.DocumentCount:N0} documents. {PrivilegeText.Name(protocol.LogType)}."
            + (protocol.AttorneyMarking != AttorneyMarking.None ? $" Attorneys are marked {(protocol.AttorneyMarking == AttorneyMarking.Esq ? "“Esq.”" : "with an asterisk (*)")}." : ""));
        pdf.Gap(8);
        // The description takes the most room, the numbers and dates the least.
        var weights = table.Headers.Select(h => h switch
        {
            "Description" => 4.0,
            "Author / From" or "Recipients" or "CC" or "BCC" or "Subject / Title" => 1.6,
            "Privilege Asserted" or "Bates / Doc ID" => 1.3,
            _ => 1.0,
        }).ToList();
        var widths = weights.Select(w => pdf.Width * w / weights.Sum()).ToList();
        pdf.RepeatHeader(table.Headers, widths);
        pdf.Row(table.Headers, widths, header: true);
        foreach (var row in table.Rows) pdf.Row(row, widths);
        pdf.Save(full);
        return table;
    }
}

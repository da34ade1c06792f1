using System.Globalization;
using System.Text;
using ExcelDataReader;
using Studio.Core.Storage;

namespace Studio.Formats.Natives.Sheets;

/// <summary>
/// Writes a redacted copy of a spreadsheet. The copy is built again from the cells' shown values
/// alone, so nothing the marks cover survives in a formula, a comment, a hidden sheet or a cached
/// part: a marked area's cells hold the label, and a marked text is replaced by the label wherever
/// it stands, in a cell or a sheet's name. The copy is always an .xlsx workbook.
/// </summary>
public static class SpreadsheetRedactor
{
    /// <param name="OutputPath">The copy written.</param>
    /// <param name="Cleaned">What else was taken out, one line each; null when nothing is counted.</param>
    public sealed record Result(string OutputPath, IReadOnlyList<string>? Cleaned);

    /// <summary>The workbooks a redacted copy can be made of.</summary>
    public static bool CanRedact(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xlsm" or ".xls";

    /// <summary>The extension of the redacted copy of <paramref name="path"/>.</summary>
    public static string RedactedExtension(string path) => ".xlsx";

    public static Result Redact(string source, string target, IReadOnlyList<NativeRedaction> marks, string label)
    {
        var sheets = Sheets.Read(source);
        using (var excel = new ExcelWriter(target, sheets.Count == 0 ? "Sheet1" : Apply(sheets[0].Name, sheets[0].Name, marks, label)))
            for (var s = 0; s < sheets.Count; s++)
            {
                var (name, rows) = sheets[s];
                if (s > 0) excel.AddSheet(Apply(name, name, marks, label));
                for (var r = 0; r < rows.Count; r++)
                    excel.Write(rows[r].Select((value, c) => Covered(name, r, c, marks) is { } mark
                        ? (mark.Label.Length > 0 ? mark.Label : label)
                        : Apply(name, value, marks, label)));
            }
        return new Result(target, null);
    }

    /// <summary>The area mark that covers a cell, if any.</summary>
    private static NativeRedaction? Covered(string sheet, int row, int column, IReadOnlyList<NativeRedaction> marks) =>
        marks.FirstOrDefault(m => m.Text is null && OnSheet(m, sheet) && Contains(m.Area, row, column));

    /// <summary>The text with every marked text on its sheet replaced by the label.</summary>
    private static string Apply(string sheet, string text, IReadOnlyList<NativeRedaction> marks, string label)
    {
        foreach (var m in marks)
            if (m.Text is { Length: > 0 } find && OnSheet(m, sheet))
                text = text.Replace(find, m.Label.Length > 0 ? m.Label : label, StringComparison.OrdinalIgnoreCase);
        return text;
    }

    private static bool OnSheet(NativeRedaction m, string sheet) =>
        m.Sheet == "*" || m.Sheet.Length == 0 || m.Sheet.Equals(sheet, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether an area ("B4", "B4:D9", "*") holds the zero-based cell.</summary>
    private static bool Contains(string area, int row, int column)
    {
        if (area.Trim() == "*") return true;
        var ends = area.Replace("$", "").Split(':', StringSplitOptions.TrimEntries);
        if (Cell(ends[0]) is not { } a || Cell(ends[^1]) is not { } b) return false;
        return row >= Math.Min(a.Row, b.Row) && row <= Math.Max(a.Row, b.Row)
            && column >= Math.Min(a.Column, b.Column) && column <= Math.Max(a.Column, b.Column);
    }

    /// <summary>"C7" as zero-based row 6, column 2.</summary>
    private static (int Row, int Column)? Cell(string reference)
    {
        var letters = reference.TakeWhile(char.IsLetter).Count();
        if (letters == 0 || !int.TryParse(reference[letters..], NumberStyles.None, CultureInfo.InvariantCulture, out var row) || row < 1) return null;
        var column = 0;
        foreach (var ch in reference[..letters].ToUpperInvariant()) column = column * 26 + (ch - 'A' + 1);
        return (row - 1, column - 1);
    }
}

/// <summary>The text of a spreadsheet: each sheet's name, then its rows with the cells split by tabs.</summary>
public static class SpreadsheetText
{
    public static string Extract(string path)
    {
        var text = new StringBuilder();
        foreach (var (name, rows) in Sheets.Read(path))
        {
            text.AppendLine(name);
            foreach (var row in rows) text.AppendLine(string.Join('\t', row).TrimEnd('\t'));
            text.AppendLine();
        }
        return text.ToString();
    }

    /// <summary>Writes the text to a file, making its folder when it isn't there yet.</summary>
    public static void Write(string path, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        File.WriteAllText(target, Extract(path), TextEncodings.Utf8);
    }
}

/// <summary>Every sheet of a workbook as the text its cells show.</summary>
internal static class Sheets
{
    public static List<(string Name, List<string[]> Rows)> Read(string path)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var sheets = new List<(string, List<string[]>)>();
        do
        {
            var rows = new List<string[]>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) switch
                {
                    null => "",
                    DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    var v => v.ToString() ?? "",
                }).ToArray());
            sheets.Add((reader.Name, rows));
        } while (reader.NextResult());
        return sheets;
    }
}

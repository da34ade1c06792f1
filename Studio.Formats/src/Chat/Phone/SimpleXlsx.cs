using System.IO.Compression;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Writes a small .xlsx workbook with one or more sheets, each with a header row and its rows.
/// </summary>
public static class SimpleXlsx
{
    /// <summary>One worksheet: its name, its column names, and its rows.</summary>
    public sealed record Sheet(string Name, IReadOnlyList<string> Columns, IEnumerable<IReadOnlyList<string>> Rows);

    /// <summary>
    /// Sheets are written in the order given; the first one names the workbook's opening sheet.
    /// </summary>
    public static void Write(string path, params Sheet[] sheets)
    {
        // An empty array is rejected before any file or folder is touched.
        if (sheets.Length == 0) throw new ArgumentException("A workbook needs at least one sheet.", nameof(sheets));
        // Creates the target folder first, so a path into a new folder still works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // The writer is built around the first sheet, so only later sheets need AddSheet.
        using var excel = new ExcelWriter(path, SheetName(sheets[0].Name));
        for (var s = 0; s < sheets.Length; s++)
        {
            if (s > 0) excel.AddSheet(SheetName(sheets[s].Name));
            // Every sheet gets its header row before its rows, even when it has no rows.
            excel.WriteHeader(sheets[s].Columns);
            foreach (var row in sheets[s].Rows)
                excel.Write(row);
        }
    }

    /// <summary>Excel worksheet names: at most 31 characters, no / \ ? * [ ] :</summary>
    private static string SheetName(string name)
    {
        // Two sheets whose names clean to the same text are not told apart here.
        var clean = new string(name.Where(ch => ch is not ('*' or '/' or ':' or '?' or '[' or ']' or '\\')).ToArray())
                    .Trim('\'', ' ');
        // A name made only of removed characters, such as "[?]", becomes "Sheet".
        if (clean.Length == 0) clean = "Sheet";
        // A 40-character name keeps its first 31 characters.
        return clean.Length <= 31 ? clean : clean[..31];
    }
}

using System.Globalization;

namespace Studio.Formats.Natives.Sheets;

/// <summary>Opens the workbooks a search can look through.</summary>
public static class SpreadsheetReader
{
    /// <summary>Whether the file is a workbook this reads (by its extension).</summary>
    public static bool IsSpreadsheet(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xlsm" or ".xltx" or ".xltm" or ".xls";

    /// <summary>The workbook: an Open XML one in full, an old .xls one as its sheets' shown values.</summary>
    public static WorkbookModel Read(string path)
    {
        if (!Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase)) return XlsxWorkbookReader.Read(path);
        var book = new WorkbookModel();
        foreach (var (name, rows) in Sheets.Read(path))
        {
            var sheet = new SheetModel { Name = name };
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                {
                    if (rows[r][c].Length == 0) continue;
                    bool number = double.TryParse(rows[r][c], NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                    sheet.Cells.Add(new CellModel { Row = r, Col = c, Text = rows[r][c], Kind = number ? 'n' : 's', Number = number ? value : null });
                    sheet.MaxRow = Math.Max(sheet.MaxRow, r);
                    sheet.MaxColumn = Math.Max(sheet.MaxColumn, c);
                }
            book.Sheets.Add(sheet);
        }
        return book;
    }
}

/// <summary>One place in a workbook that holds text: a cell (<see cref="Cell"/> is its A1 reference), or a sheet's
/// name, a comment, a text box or a chart's titles (a comment keeps its cell; the others have none).</summary>
public sealed record SheetPlace(string Sheet, string Cell, string Text, bool Numeric);

/// <summary>Lists the places of a workbook a search looks through.</summary>
public static class SpreadsheetSearch
{
    public static IReadOnlyList<SheetPlace> Places(WorkbookModel workbook)
    {
        var places = new List<SheetPlace>();
        foreach (var sheet in workbook.Sheets)
        {
            places.Add(new SheetPlace(sheet.Name, "", sheet.Name, false));
            foreach (var cell in sheet.Cells.Where(c => c.Text.Length > 0))
                places.Add(new SheetPlace(sheet.Name, Reference(cell.Row, cell.Col), cell.Text, cell.Kind is 'n' or 'd'));
            foreach (var comment in sheet.Comments)
                places.Add(new SheetPlace(sheet.Name, Reference(comment.Row, comment.Col), comment.Text, false));
            foreach (var drawing in sheet.Drawings)
            {
                string? text = drawing switch
                {
                    ShapeModel shape => shape.Text,
                    ChartModel chart => string.Join("\n", new[] { chart.Chart.Title, chart.Chart.CategoryTitle, chart.Chart.ValueTitle }
                        .Concat(chart.Chart.Series.Select(s => s.Name)).Where(t => !string.IsNullOrEmpty(t))),
                    _ => null,
                };
                if (!string.IsNullOrEmpty(text)) places.Add(new SheetPlace(sheet.Name, "", text, false));
            }
        }
        return places;
    }

    private static string Reference(int row, int col) => XlsxWorkbookReader.ColumnName(col) + (row + 1).ToString(CultureInfo.InvariantCulture);
}

/*
 * Builds the JSON for one sheet of the viewer page, alongside the options the page takes.
 * SheetJson writes the sheet's view settings, then each cell as a seven-slot array, then row and
 * column lines, merges, comments and drawings. WriteExtras fills the seventh cell slot. Grid,
 * headers, right-to-left and truncation appear only when they differ from their usual value.
 */
using System.Text;
using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Formats.Natives.Sheets;

/// <summary>What the viewer page is built with besides the workbook.</summary>
public sealed class SheetPageOptions
{
    public string Title { get; init; } = "";
    /// <summary>A line shown above the sheets, or null for none.</summary>
    public string? Banner { get; init; }
    /// <summary>Whether the page offers its redaction tools.</summary>
    public bool CanRedact { get; init; }
    /// <summary>Whether this is the redacted copy being previewed.</summary>
    public bool Preview { get; init; }
    /// <summary>The start of the sheet files' names, when the sheets are too big to inline.</summary>
    public string FilePrefix { get; init; } = "sheet";
    /// <summary>
    /// An empty list unless set.
    /// </summary>
    public IReadOnlyList<NativeRedaction> Marks { get; init; } = [];
}

public static partial class SheetPage
{
    /// <summary>One sheet as the page's loader reads it: cells as [row, col, look, text, kind, number, extras], the row and
    /// column lines, merges, comments, drawings and the sheet's view.</summary>
    private static string SheetJson(SheetModel sheet, JsonWriterOptions options)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so its buffered output is flushed into the
        // stream before ToArray reads it.
        using (var w = new Utf8JsonWriter(stream, options))
        {
            w.WriteStartObject();
            w.WriteString("name", sheet.Name);
            if (sheet.Problem is { } problem) w.WriteString("problem", problem);
            w.WriteNumber("maxR", sheet.MaxRow);
            w.WriteNumber("maxC", sheet.MaxColumn);
            w.WriteNumber("dcw", Math.Round(sheet.DefaultColumnWidth, 2));
            w.WriteNumber("drh", Math.Round(sheet.DefaultRowHeight, 2));
            // grid and hdr are written only when false, rtl and trunc only when true.
            if (!sheet.ShowGridLines) w.WriteBoolean("grid", false);
            if (!sheet.ShowHeaders) w.WriteBoolean("hdr", false);
            if (sheet.RightToLeft) w.WriteBoolean("rtl", true);
            w.WriteNumber("zoom", sheet.Zoom);
            w.WriteNumber("fr", sheet.FrozenRows);
            w.WriteNumber("fc", sheet.FrozenColumns);
            w.WriteNumber("top", sheet.TopRow);
            w.WriteNumber("left", sheet.LeftColumn);
            if (sheet.Truncated) w.WriteBoolean("trunc", true);

            // Slot order is fixed: row, col, look, text, kind, number, extras; extras is null
            // rather than left out, so every cell array has seven entries.
            w.WriteStartArray("cells");
            foreach (var c in sheet.Cells)
            {
                w.WriteStartArray();
                w.WriteNumberValue(c.Row);
                w.WriteNumberValue(c.Col);
                w.WriteNumberValue(c.Look);
                w.WriteStringValue(c.Text);
                // The kind character is written as a one-letter string, e.g. 'n' becomes "n".
                w.WriteStringValue(c.Kind.ToString());
                // JSON has no NaN or infinity, so those and a missing number are written as null.
                if (c.Number is { } n && double.IsFinite(n)) w.WriteNumberValue(n); else w.WriteNullValue();
                WriteExtras(w, c);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            Lines(w, "rows", sheet.Rows);
            Lines(w, "cols", sheet.Columns);
            w.WriteStartArray("merges");
            foreach (var m in sheet.Merges)
            {
                w.WriteStartArray();
                // A merge is [row1, col1, row2, col2].
                w.WriteNumberValue(m.Row1); w.WriteNumberValue(m.Col1); w.WriteNumberValue(m.Row2); w.WriteNumberValue(m.Col2);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteStartArray("comments");
            foreach (var c in sheet.Comments)
            {
                w.WriteStartArray();
                // A comment is [row, col, author, text].
                w.WriteNumberValue(c.Row); w.WriteNumberValue(c.Col); w.WriteStringValue(c.Author); w.WriteStringValue(c.Text);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteStartArray("drawings");
            foreach (var d in sheet.Drawings) WriteDrawing(w, d);
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>A cell's formula, stored text, text runs and conditional formats, or null when it has none.</summary>
    private static void WriteExtras(Utf8JsonWriter w, CellModel c)
    {
        // When none of these is set, the slot is JSON null; BarColor is not checked because it is
        // only written with Bar.
        if (c.Formula is null && c.Raw is null && c.Runs is null && c.CfFill is null && c.FormatColor is null && c.CfColor is null
            && c.CfBold is null && c.CfItalic is null && c.CfStrike is null && c.Bar is null)
        {
            w.WriteNullValue();
            return;
        }
        w.WriteStartObject();
        if (c.Formula is { } f) w.WriteString("f", f);
        if (c.Raw is { } raw) w.WriteString("raw", raw);
        // Each run is an object with one-letter keys, and only its set properties are written.
        if (c.Runs is { } runs)
        {
            w.WriteStartArray("runs");
            foreach (var r in runs)
            {
                w.WriteStartObject();
                w.WriteString("t", r.Text);
                if (r.Font is { } font) w.WriteString("f", font);
                if (r.Size is { } size) w.WriteNumber("s", size);
                if (r.Bold is { } b) w.WriteBoolean("b", b);
                if (r.Italic is { } i) w.WriteBoolean("i", i);
                if (r.Underline is { } u) w.WriteString("u", u);
                if (r.Strike is { } k) w.WriteBoolean("k", k);
                if (r.Color is { } color) w.WriteString("c", color);
                if (r.VertAlign is { } va) w.WriteString("va", va);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        if (c.CfFill is { } cf) w.WriteString("cf", cf);
        if (c.FormatColor is { } fc) w.WriteString("fc", fc);
        if (c.CfColor is { } cc) w.WriteString("cc", cc);
        if (c.CfBold is { } cb) w.WriteBoolean("cb", cb);
        if (c.CfItalic is { } ci) w.WriteBoolean("ci", ci);
        if (c.CfStrike is { } ck) w.WriteBoolean("ck", ck);
        // The bar value is rounded to four decimals, and its colour falls back to "#638EC6" when
        // the cell gives none.
        if (c.Bar is { } bar) { w.WriteNumber("bar", Math.Round(bar, 4)); w.WriteString("barc", c.BarColor ?? "#638EC6"); }
        w.WriteEndObject();
    }
}

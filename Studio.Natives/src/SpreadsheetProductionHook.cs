using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Imaging.Production;
using Studio.Formats.Natives.Sheets;
using System.Text.RegularExpressions;

namespace Studio.Natives;

/// <summary>
/// Wires <see cref="SpreadsheetRedactor"/> (which lives in Studio.Formats and cannot see
/// <see cref="Project"/>) into the production. The redaction records are the project's, so the
/// delegate is built from the project.
/// </summary>
public static class SpreadsheetProductionHook
{
    /// <summary>
    /// A spreadsheet the delegate redacts writes its own native and its own text: the
    /// whiteouts the viewer paints on the rendered tabs are geometry, and what redaction
    /// means for a workbook is that the cell text is gone.
    /// </summary>
    public static Func<Document, string, RedactedNative> For(Project project) =>
        (document, stem) =>
        {
            // Redaction works from the native file, so a document without one cannot be produced
            // this way.
            var native = document.Native?.Path
                ?? throw new InvalidOperationException("The document has no native.");

            // The redactor picks the extension, and the stem supplies the rest of the name.
            var path = SpreadsheetRedactor.RedactedExtension(native) switch
            {
                var extension => stem + extension,
            };
            var result = SpreadsheetRedactor.Redact(
                native, path, project.NativeRedactions.For(document.RowId), "REDACTED");

            // The text is read from the redacted native, so it carries none of what was taken.
            var text = SpreadsheetText.Extract(result.OutputPath);
            var cleaned = new List<string>();
            // A null Cleaned list means no metrics.
            foreach (var sheet in result.Cleaned ?? [])
            {
                // A leading count and any parenthetical are dropped: the metric,
                // not the count or the arithmetic behind it
                var metric = Regex.Replace(
                    Regex.Replace(sheet, @"^[\d,]+\s+", ""), @"\s*\([^)]*\)", "");

                // An empty result stays empty. Only the first character is lowercased.
                cleaned.Add(metric.Length > 0 ? char.ToLowerInvariant(metric[0]) + metric[1..] : metric);
            }

            return new RedactedNative(result.OutputPath, text, cleaned);
        };
}

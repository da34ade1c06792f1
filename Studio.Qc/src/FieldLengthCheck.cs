/*
 * Measures the text in every chosen text and choice field of every document. For each field it
 * records the longest value and the document holding it, and it warns about each value over the
 * field's limit. Limits are settled and configured names checked before any document is read. The
 * scan then fills the longest and over dictionaries, and those dictionaries drive the optional
 * longest-value notes and the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Qc;

/// <summary>
/// Finds values that are too long for the field they're in – everything over 255
/// characters in a text field by default, with a separate limit for long text
/// fields – and records the longest value in each field. Some review platforms
/// reject longer values, so it's worth catching this before a load file goes out.
/// </summary>
public sealed class FieldLengthCheck : QcCheck<FieldLengthCheckOptions>
{
    public override string Id => "field-lengths";

    public override string Name => "Field lengths";

    public override string Description =>
        "Finds the longest value in each text field and lists values longer than the limit (255 characters "
        + "for text fields unless you change it), for example before loading into a review platform.";

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        FieldLengthCheckOptions options = Options;
        Project project = context.Project;

        // Per-field limits are copied into a case-insensitive dictionary so that lookups match
        // project field names regardless of case.
        var limits = new Dictionary<string, int>(options.FieldLimits ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
        // Any name in FieldLimits or Fields that the project lacks stops the check with a setup
        // error before anything is scanned.
        foreach (string unknown in limits.Keys.Concat(options.Fields).Where(n => !project.Fields.Contains(n)))
        {
            throw new QcSetupException("There is no field called “" + unknown + "” in this project.");
        }

        List<(Field Field, int Limit)> fields = project.Fields.All
            .Where(f => f.Type.IsText() || f.Type.IsChoice())
            .Where(f => options.Fields.Count == 0 || options.Fields.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
            .Select(f =>
            {
                // An explicit per-field limit wins. Otherwise long text uses LongTextLimit, choice
                // fields get 0 (no limit), and other text fields use TextLimit; a limit of 0 still
                // leaves the field measured for its longest value.
                int limit = limits.TryGetValue(f.Name, out int explicitLimit)
                    ? explicitLimit
                    : f.Type == FieldType.LongText ? options.LongTextLimit
                    : f.Type == FieldType.Choice ? 0
                    : options.TextLimit;
                return (f, limit);
            })
            .ToList();
        if (fields.Count == 0)
        {
            return "There are no text fields to check.";
        }

        // Every field starts at length 0 with no document, so only a value of at least one
        // character is ever recorded as the longest.
        var longest = fields.ToDictionary(f => f.Field.Name, _ => (Length: 0, DocId: (string?)null), StringComparer.OrdinalIgnoreCase);
        var over = fields.ToDictionary(f => f.Field.Name, _ => 0L, StringComparer.OrdinalIgnoreCase);

        long scanned = 0;
        long total = context.DocumentCount;
        foreach (Document document in project.Documents.All(DocumentParts.Header))
        {
            context.Tick(++scanned, total, "Measuring field values");
            foreach ((Field field, int limit) in fields)
            {
                string? value = QcHelpers.Text(document[field.Name]);
                if (value is null)
                {
                    continue;
                }
                int length = value.Length;
                // The comparison is strictly greater, so when lengths tie, the first document read
                // keeps the record.
                if (length > longest[field.Name].Length)
                {
                    longest[field.Name] = (length, document.DocId);
                }
                // For example, with a limit of 255, a 300-character value is reported and one of
                // exactly 255 is not.
                if (limit > 0 && length > limit)
                {
                    over[field.Name]++;
                    findings.Warning(
                        $"{field.Name} is {length:N0} characters long, over the limit of {limit:N0}.",
                        docId: document.DocId,
                        detail: QcHelpers.Clip(value, 120));
                }
            }
        }

        if (options.ReportLongestValues)
        {
            foreach ((Field field, int limit) in fields)
            {
                (int length, string? docId) = longest[field.Name];
                // A field whose values were all null or empty has no document and gets no
                // longest-value note.
                if (docId is not null)
                {
                    findings.Info(
                        $"Longest value in {field.Name}: {length:N0} characters" + (limit > 0 ? $" (limit {limit:N0})." : "."),
                        docId: docId);
                }
            }
        }

        // The summary counts every value over its limit and the number of fields that had at least
        // one.
        long offending = over.Values.Sum();
        int fieldsWithOffences = over.Count(kv => kv.Value > 0);
        if (offending > 0)
        {
            return $"{QcHelpers.Plural(offending, "value")} over the limit in {QcHelpers.Plural(fieldsWithOffences, "field")}.";
        }
        return $"{QcHelpers.Plural(fields.Count, "field")} checked; no values over their limit.";
    }
}

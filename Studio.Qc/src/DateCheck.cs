using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Qc;

/// <summary>Options for <see cref="DateCheck"/>.</summary>
public sealed class DateCheckOptions
{
    /// <summary>Judge real date fields?</summary>
    [DisplayName("Check date fields")]
    [Description("Judge the values of every date and date-and-time field, and read it back if it's possible.")]
    public bool CheckDateFields { get; set; } = true;

    /// <summary>Judge date-shaped text fields too?</summary>
    [DisplayName("Check date-looking text fields")]
    public bool CheckTextFields { get; set; } = true;

    /// <summary>Which text fields to read as dates. Leave empty to use every text field whose name contains "date".</summary>
    [DisplayName("Text fields to check")]
    [Description("Leave empty to check every text field whose name contains “date”. Pick one or more to check only those.")]
    [Editor("Studio.App.FieldCheckListEditor, Studio.App", "System.Drawing.Design.UITypeEditor, System.Windows.Forms")]
    public List<string> TextFields { get; set; } = new();

    /// <summary>Dates before this are reported.</summary>
    [DisplayName("Earliest expected date")]
    public DateOnly Earliest { get; set; } = new DateOnly(1980, 1, 1);

    /// <summary>Dates after this are reported; blank means today, so a date in the future is found too.</summary>
    [DisplayName("Latest expected date")]
    [Description("Blank means today, so a date still to come is found too.")]
    public DateOnly? Latest { get; set; }

    /// <summary>How an all-numeric date is read: month/day/year, or day/month/year.</summary>
    [DisplayName("Read all-numeric dates as")]
    public DateOrder DateOrder { get; set; } = DateOrder.MonthFirst;
}

/// <summary>
/// Checks dates: a real date or date-and-time field holding a day outside the expected span is
/// reported, while a date-shaped text field that can't be made sense of as a date is reported too.
/// </summary>
public sealed partial class DateCheck : QcCheck<DateCheckOptions>
{
    /// <inheritdoc />
    public override string Id => "dates";

    /// <inheritdoc />
    public override string Name => "Dates";

    /// <inheritdoc />
    public override string Description =>
        "Finds dates that are too early (before 1980 unless you change it) or in the future, and date text that can't be read as a real date.";

    /// <summary>Something that looks like a date, tried when reading text as one.</summary>
    [GeneratedRegex(@"^\s*\d{1,4}[/\-.]\d{1,2}[/\-.]\d{1,4}(?:[ T]\d{1,2}:\d{2}(?::\d{2}(?:\.\d+)?)?(?:\s*[AaPp][Mm])?)?\s*$")]
    private static partial Regex DateLike();

    /// <inheritdoc />
    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        var o = Options;
        var project = context.Project;

        // A blank Latest is pinned to today once per run, so every document is judged against the
        // same day even if the run passes midnight.
        var latest = o.Latest ?? DateOnly.FromDateTime(DateTime.Today);
        // Both ends are inclusive; a span of one day (Latest equal to Earliest) is allowed.
        if (latest < o.Earliest)
        {
            throw new QcSetupException("The latest expected date is before the earliest one.");
        }

        var dateFields = project.Fields.All
                                .Where(f => o.CheckDateFields && f.Type is FieldType.Date or FieldType.DateTime)
                                .ToList();

        var textFields = new List<Field>();
        if (o.CheckTextFields)
        {
            if (o.TextFields.Count > 0)
            {
                foreach (var name in o.TextFields)
                {
                    var field = project.Fields.Find(name)
                                ?? throw new QcSetupException($"There is no field called “{name}” in this project.");
                    // A named field that exists but isn't text or a collection is skipped silently
                    // rather than failing the run.
                    if (field.Type.IsText() || field.Type == FieldType.Collection)
                    {
                        textFields.Add(field);
                    }
                }
            }
            else
            {
                // With no names picked, only text fields match here; collection fields are only
                // checked when named.
                textFields.AddRange(project.Fields.All.Where(
                                        f => f.Type.IsText()
                                             && f.Name.Contains("date", StringComparison.OrdinalIgnoreCase)));
            }
        }

        if (dateFields.Count + textFields.Count == 0)
        {
            return "There are no date fields to check.";
        }

        long done = 0;
        long outOfRange = 0, unparsed = 0;
        long total = context.DocumentCount;
        string earliestText = Show(o.Earliest);
        // Only an explicit Latest is shown as a date; a blank one is reported as "today" to match
        // the future-date wording.
        string latestText = o.Latest is null ? "today" : Show(latest);

        void CheckRange(string field, DateOnly day, string shown, string docId)
        {
            if (day < o.Earliest)
            {
                outOfRange++;
                findings.Warning($"{field} is {shown}, before {earliestText}.", docId);
            }
            else if (day > latest)
            {
                outOfRange++;
                findings.Warning(o.Latest is null
                                     ? $"{field} is {shown}, which is in the future."
                                     : $"{field} is {shown}, after {latestText}.", docId);
            }
        }

        foreach (var doc in project.Documents.All(DocumentParts.Fields))
        {
            context.Tick(++done, total, "Checking dates");

            // Real date and date-and-time fields hold the day (and time) as real values, which the
            // document reader gives back already parsed.
            foreach (var field in dateFields)
            {
                // Any other stored value, including an empty one, gives no day and is skipped
                // without a finding.
                DateOnly? day = doc[field.Name] switch
                {
                    DateOnly d => d,
                    DateTime dt => DateOnly.FromDateTime(dt),
                    _ => null
                };

                if (day is not null)
                {
                    // The warning shows the field's own text, while the comparison uses only the
                    // day, so a time part never moves a date in or out of range.
                    CheckRange(field.Name, day.Value, QcHelpers.Text(doc[field.Name]), doc.DocId);
                }
            }

            foreach (var field in textFields)
            {
                string? value = QcHelpers.Text(doc[field.Name])?.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // A parsed date goes straight to the range check; the time of day is dropped, so
                // 31/12/2024 23:59 still counts as 31 December.
                if (ValueParser.TryDate(value, o.DateOrder, out var date))
                {
                    CheckRange(field.Name, DateOnly.FromDateTime(date), value, doc.DocId);
                    continue;
                }

                // Text shaped like a date but not parsed, such as 13/13/2020 in month-first order,
                // is a problem; other text is only a warning. Both count as unparsed.
                if (DateLike().IsMatch(value))
                {
                    unparsed++;
                    findings.Problem(
                        $"{field.Name} looks like a date but isn't a real one: “{QcHelpers.Clip(value)}”.",
                        doc.DocId,
                        detail: $"Read as {(o.DateOrder is DateOrder.MonthFirst ? "month first" : "day first")}.");
                }
                else
                {
                    unparsed++;
                    findings.Warning($"{field.Name} holds “{QcHelpers.Clip(value)}”, which isn't a date.", doc.DocId);
                }
            }
        }

        int checkedFields = dateFields.Count + textFields.Count;
        // The all-clear message counts fields, while the other message counts individual values
        // found.
        return outOfRange + unparsed == 0
                   ? $"{QcHelpers.Plural(checkedFields, "date field")} checked; every date is between {earliestText} and {latestText}."
                   : $"{QcHelpers.Plural(outOfRange, "date")} outside {earliestText} to {latestText}; "
                     + $"{QcHelpers.Plural(unparsed, "value")} that can't be read as a date.";
    }

    /// <summary>
    /// Invariant culture keeps month names in English whatever the machine's locale, e.g. "1
    /// January 1980".
    /// </summary>
    private static string Show(DateOnly d) => d.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
}

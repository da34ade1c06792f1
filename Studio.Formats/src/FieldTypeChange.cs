using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

/// <summary>One thing that won't carry across a type change, and how many values it covers.</summary>
/// <param name="Value">How the value reads now.</param>
/// <param name="Count">How many documents hold it.</param>
/// <param name="Reason">Why it can't carry across.</param>
public sealed record TypeChangeProblem(string Value, long Count, string Reason);

/// <summary>What changing a field to another type would do, before it's done.</summary>
/// <param name="Filled">Documents with a value in the field at all.</param>
/// <param name="Converts">Of those, how many carry across cleanly.</param>
/// <param name="Problems">What doesn't, by value.</param>
public sealed record TypeChangePreview(long Filled, long Converts, IReadOnlyList<TypeChangeProblem> Problems)
{
    /// <summary>How many documents don't carry across cleanly.</summary>
    public long WontConvert => Filled - Converts;
}

/// <summary>A field's values, the same way everywhere they're looked at.</summary>
public static class FieldTypeChange
{
    /// <summary>One value as text — the rule uses this whether or not it's run, so a run does
    /// exactly what the dialog said it would.</summary>
    public static string? AsText(object? value) => value switch
    {
        null => null,
        string s => s,
        string[] arr => string.Join(";", arr),
        bool b => b ? "Yes" : "No",
        DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// Goes through the same text form the preview uses, so a value the preview counted as
    /// converting converts on apply too. The ';' joins string arrays in AsText and splits them
    /// again here.
    /// </summary>
    private static bool TryConvert(object value, FieldType to, DateOrder order,
                                   out object? result, out string? problem)
        => ValueParser.TryParse(to, AsText(value), order, ';', out result, out problem);

    /// <summary>What changing the field would do — before anything is changed at all.</summary>
    /// <param name="project">The matter.</param>
    /// <param name="fieldName">The field.</param>
    /// <param name="to">The type it's to become.</param>
    /// <param name="order">How dates are written, where they need reading.</param>
    /// <param name="most">How many problems to list at most.</param>
    public static TypeChangePreview Preview(Project project, string fieldName, FieldType to, DateOrder order, int most = 200)
    {
        var field = project.Fields.Get(fieldName);
        long filled = 0, converts = 0;
        var byValue = new Dictionary<string, (long Count, string Reason)>(StringComparer.Ordinal);

        foreach (var item in project.Grid.Tally(GridColumn.Field(field.Name)))
        {
            // Empty documents aren't counted as filled, so they never show up as problems.
            if (item.Value is null) continue;
            filled += item.Count;
            if (TryConvert(item.Value, to, order, out _, out var problem)) converts += item.Count;
            else
            {
                // Different values can read the same once they're text; they share one row and
                // their counts add up. The reason kept is the one from the last value that failed.
                var text = AsText(item.Value) ?? "";
                byValue[text] = ((byValue.TryGetValue(text, out var had) ? had.Count : 0) + item.Count,
                                problem ?? "doesn't fit");
            }
        }

        // Sorted by count, so when there are more than `most` distinct values, the most common
        // ones are listed. Filled and Converts still count every document.
        return new TypeChangePreview(filled, converts,
            byValue.OrderByDescending(p => p.Value.Count).Take(most)
                   .Select(p => new TypeChangeProblem(p.Key, p.Value.Count, p.Value.Reason)).ToList());
    }

    /// <summary>Changing a field type — what choosing a new type in the Field Manager does. A
    /// value that can't be carried across is dropped; what was there before goes in the history
    /// and is still in the file (ADR 0030's discipline).</summary>
    public static Field Apply(Project project, string fieldName, FieldType to, DateOrder order)
    {
        // A value that fails to convert becomes null. The preview counts those same values in
        // WontConvert.
        var changed = project.Fields.ChangeType(fieldName, to, v => TryConvert(v, to, order, out var result, out _) ? result : null);
        project.History.Add("Changed a field's type", changed.Name + " now holds " + to.DisplayName() + " values");
        return changed;
    }
}

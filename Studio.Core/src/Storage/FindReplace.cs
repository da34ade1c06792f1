using System.Text.RegularExpressions;
using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>What to find, what to put in its place, and in which fields.</summary>
public sealed class FindReplaceSpec
{
    public string Find { get; init; } = "";
    public string Replace { get; init; } = "";
    public List<string> Fields { get; init; } = [];
    public bool MatchCase { get; init; }
    /// <summary>Only a value (a choice) that is the text as a whole; nothing to find stands for a blank value.</summary>
    public bool WholeValue { get; init; }
    /// <summary><see cref="Find"/> is a regular expression, and <see cref="Replace"/> may name its groups ($1).</summary>
    public bool UsePattern { get; init; }
}

public sealed partial class EditStore
{
    /// <summary>
    /// Replaces the text in the spec's fields of the given rows (every document when null), <paramref name="chunkSize"/>
    /// rows a transaction, as one edit. Without <paramref name="apply"/> it is a dry run: nothing is written, and the
    /// result counts every change and shows the first <paramref name="chunkSize"/>.
    /// </summary>
    public EditResult FindReplace(FindReplaceSpec spec, IReadOnlyCollection<long>? rows, bool apply, int chunkSize = 500)
    {
        var fields = spec.Fields.Select(_project.Fields.Get).ToList();
        var ignoreCase = spec.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
        var pattern = spec.UsePattern ? spec.Find : Regex.Escape(spec.Find);
        // A bad pattern is an ArgumentException here, before anything is read.
        var regex = new Regex(spec.WholeValue ? $"^(?:{pattern})$" : pattern, ignoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        string? Replaced(string text)
        {
            if (spec.WholeValue) return regex.IsMatch(text) ? (spec.UsePattern ? regex.Replace(text, spec.Replace) : spec.Replace) : text;
            if (spec.Find.Length == 0) return text;
            return spec.UsePattern ? regex.Replace(text, spec.Replace) : regex.Replace(text, spec.Replace.Replace("$", "$$"));
        }
        object? NewValue(Field field, object? held)
        {
            if (held is null) return spec.WholeValue && spec.Find.Length == 0 && spec.Replace.Length > 0
                ? (field.Type == FieldType.MultiValue ? new[] { spec.Replace } : spec.Replace) : null;
            if (held is string[] many)
                return many.Select(v => Replaced(v) ?? "").Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return Replaced(ValueCodec.Text(held));
        }

        var all = rows ?? _project.Grid.EnumerateActive().ToList();
        long documents = 0, values = 0;
        var changedRows = new HashSet<long>();
        var preview = new List<EditPreview>();
        foreach (var chunk in all.Chunk(Math.Max(1, chunkSize)))
        {
            using var transaction = _project.Begin();
            foreach (var row in chunk)
            {
                if (_project.Scalar("SELECT 1 FROM documents WHERE id = $r", ("$r", row)) is null) continue;
                var counted = false;
                foreach (var field in fields)
                {
                    var held = Held(row, field);
                    var value = NewValue(field, held);
                    if (Equals(ValueCodec.Encode(field.Type, held), ValueCodec.Encode(field.Type, value))) continue;
                    values++;
                    if (!counted) { documents++; counted = true; }
                    if (!apply)
                    {
                        if (preview.Count < chunkSize) preview.Add(new EditPreview(DocIdOf(row), field.Name, held, value));
                        continue;
                    }
                    DocumentWriter.StoreValue(_project, row, field, value);
                    changedRows.Add(row);
                }
            }
            transaction.Commit();
        }
        var result = new EditResult(documents, values) { Preview = preview };
        if (!apply || values == 0) return result;
        var find = spec.WholeValue && spec.Find.Length == 0 ? "blank values" : $"“{spec.Find}”";
        Done(_project.History.Add($"Replaced {find} with “{spec.Replace}”", result.Describe()), changedRows, fields.Select(f => f.Name).ToList());
        return result;
    }
}

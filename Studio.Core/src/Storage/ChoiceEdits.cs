using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>Changes to a choice field's values across the documents: rename, merge and delete.</summary>
public static class ChoiceEdits
{
    /// <summary>Each of the field's choices, in their set order, with how many documents hold it.</summary>
    public static IReadOnlyList<TallyItem> Usage(Project project, string fieldName)
    {
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, values) in Held(project, project.Fields.Get(fieldName)))
            foreach (var value in values.Distinct(StringComparer.OrdinalIgnoreCase))
                counts[value] = counts.GetValueOrDefault(value) + 1;
        return [.. project.Fields.OrderedChoices(fieldName).Select(c => new TallyItem(c, counts.GetValueOrDefault(c)))];
    }

    /// <summary>
    /// Puts <paramref name="to"/> in place of each of the values <paramref name="from"/> on every document (null takes
    /// them off); with <paramref name="updateList"/> the field's list of choices changes the same way, the new value
    /// taking the place of the first one replaced.
    /// </summary>
    public static EditResult Replace(Project project, string fieldName, IReadOnlyCollection<string> from, string? to, bool updateList)
    {
        var field = project.Fields.Get(fieldName);
        if (!field.Type.IsChoice()) throw new ArgumentException($"“{field.Name}” isn't a choice field.");
        to = to?.Trim();
        bool Replaced(string v) => from.Contains(v, StringComparer.OrdinalIgnoreCase);
        var cells = new List<(long Row, string Field, object? Value)>();
        foreach (var (row, values) in Held(project, field))
        {
            if (!values.Any(Replaced)) continue;
            var kept = values.Select(v => Replaced(v) ? to : v).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            cells.Add((row, field.Name, field.Type == FieldType.MultiValue ? kept : kept.LastOrDefault()));
        }
        var order = project.Fields.OrderedChoices(field.Name).ToList();
        var result = cells.Count == 0 ? new EditResult(0, 0)
            : project.Edits.SetCells(cells, to is null ? $"Deleted values of {field.Name}" : $"Replaced values of {field.Name} with {to}");
        if (!updateList) return result;
        int at = order.FindIndex(Replaced);
        foreach (var value in from)
            project.Execute("DELETE FROM field_choices WHERE field_id = $id AND value = $v", ("$id", field.Id), ("$v", value.Trim()));
        if (to is not null)
        {
            project.Fields.AddChoice(field.Name, to);
            order.Insert(at < 0 ? order.Count : at, to);
        }
        project.Fields.SetChoiceOrder(field.Name, order.Where(v => !Replaced(v) || v.Equals(to, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>The field's values on each document that has any, as lists.</summary>
    private static List<(long Row, string[] Values)> Held(Project project, Field field)
    {
        var held = new List<(long, string[])>();
        using var command = project.Command("SELECT document_id, value FROM document_values WHERE field_id = $f", ("$f", field.Id));
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (ValueCodec.Decode(field.Type, reader.GetValue(1)) is { } value)
                held.Add((reader.GetInt64(0), value is string[] many ? many : [ValueCodec.Text(value)]));
        return held;
    }
}

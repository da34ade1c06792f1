using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>The project's fields, and the choices of its choice fields.</summary>
public sealed class FieldStore
{
    private readonly Project _project;
    private List<Field>? _all;

    internal FieldStore(Project project) => _project = project;

    /// <summary>Names the document itself holds (id, family, first and last page), which no field may take.</summary>
    public static IReadOnlySet<string> ReservedNames { get; } =
        new HashSet<string>(["DocId", "ParentDocId", "BegBates", "EndBates"], StringComparer.OrdinalIgnoreCase);

    public int Count => All.Count;

    /// <summary>Every field, in the order they were added.</summary>
    public IReadOnlyList<Field> All => _all ??= Read();

    private void Forget() => (_all, _byName) = (null, null);

    public Field? Find(string name)
    {
        _byName ??= All.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        return name is not null && _byName.TryGetValue(name.Trim(), out var field) ? field : null;
    }

    private Dictionary<string, Field>? _byName;

    public bool Contains(string name) => Find(name) is not null;

    /// <summary>The field of that name; there must be one.</summary>
    public Field Get(string name) =>
        Find(name) ?? throw new InvalidOperationException($"There's no field “{name}” in this project.");

    /// <summary>The field of that name, added with the given type when there's none yet.</summary>
    public Field GetOrAdd(string name, FieldType type = FieldType.Text) => Find(name) ?? Add(name, type);

    public Field Add(string name, FieldType type, bool locked = false)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("A field needs a name.");
        if (ReservedNames.Contains(name)) throw new ArgumentException($"“{name}” is a built-in column name. Pick another name.");
        if (Contains(name)) throw new InvalidOperationException($"There's already a field “{name}”.");
        _project.Execute("INSERT INTO fields (name, type, locked) VALUES ($name, $type, $locked)",
            ("$name", name), ("$type", (int)type), ("$locked", locked ? 1 : 0));
        var field = new Field(_project.Connection.LastInsertRowId(), name, type, locked) { Position = All.Count };
        Forget();
        return field;
    }

    public void Remove(string name)
    {
        var field = Get(name);
        if (field.Locked) throw new InvalidOperationException($"“{field.Name}” is locked, so it can't be removed.");
        using var transaction = _project.Begin();
        _project.Execute("DELETE FROM document_values WHERE field_id = $id", ("$id", field.Id));
        _project.Execute("DELETE FROM field_choices WHERE field_id = $id", ("$id", field.Id));
        _project.Execute("DELETE FROM fields WHERE id = $id", ("$id", field.Id));
        transaction.Commit();
        Forget();
    }

    public void SetLocked(string name, bool locked)
    {
        _project.Execute("UPDATE fields SET locked = $locked WHERE id = $id", ("$locked", locked ? 1 : 0), ("$id", Get(name).Id));
        Forget();
    }

    /// <summary>Adds a choice to a choice field's list (once, case ignored).</summary>
    public void AddChoice(string field, string choice) =>
        _project.Execute("INSERT OR IGNORE INTO field_choices (field_id, value) VALUES ($id, $value)",
            ("$id", Get(field).Id), ("$value", choice.Trim()));

    /// <summary>The field's listed choices and every value its documents hold, sorted.</summary>
    public IReadOnlyList<string> Choices(string field)
    {
        var f = Get(field);
        var choices = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = _project.Command("SELECT value FROM field_choices WHERE field_id = $id", ("$id", f.Id)))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) choices.Add(reader.GetString(0));
        using (var command = _project.Command("SELECT DISTINCT value FROM document_values WHERE field_id = $id", ("$id", f.Id)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                if (ValueCodec.Decode(f.Type, reader.GetValue(0)) is { } value)
                    foreach (var one in value is string[] many ? many : [ValueCodec.Text(value)])
                        if (one.Length > 0) choices.Add(one);
        return choices.ToList();
    }

    /// <summary>
    /// Gives a field another type, converting every value with <paramref name="convert"/>; a value it
    /// turns to null is cleared.
    /// </summary>
    public Field ChangeType(string name, FieldType to, Func<object?, object?> convert)
    {
        var field = Get(name);
        using var transaction = _project.Begin();
        var converted = new List<(long Row, object? Value)>();
        using (var command = _project.Command("SELECT document_id, value FROM document_values WHERE field_id = $id", ("$id", field.Id)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                converted.Add((reader.GetInt64(0), convert(ValueCodec.Decode(field.Type, reader.GetValue(1)))));
        foreach (var (row, value) in converted)
        {
            if (ValueCodec.Encode(to, value) is { } stored)
                _project.Execute("UPDATE document_values SET value = $v WHERE document_id = $d AND field_id = $f",
                    ("$v", stored), ("$d", row), ("$f", field.Id));
            else
                _project.Execute("DELETE FROM document_values WHERE document_id = $d AND field_id = $f", ("$d", row), ("$f", field.Id));
        }
        _project.Execute("UPDATE fields SET type = $type WHERE id = $id", ("$type", (int)to), ("$id", field.Id));
        transaction.Commit();
        Forget();
        return field with { Type = to };
    }

    /// <summary>Gives a field another name; its values and export mask stay with it.</summary>
    public void Rename(string name, string newName)
    {
        var field = Get(name);
        newName = newName.Trim();
        if (newName.Length == 0) throw new ArgumentException("A field needs a name.");
        if (ReservedNames.Contains(newName)) throw new ArgumentException($"“{newName}” is a built-in column name. Pick another name.");
        if (Find(newName) is { } other && other.Id != field.Id) throw new InvalidOperationException($"There's already a field “{newName}”.");
        _project.Execute("UPDATE fields SET name = $name WHERE id = $id", ("$name", newName), ("$id", field.Id));
        if (FieldMasks.Load(_project).TryGetValue(field.Name, out var mask)) FieldMasks.Set(_project, newName, mask);
        Forget();
    }

    private const string OrderKey = "field_order";

    /// <summary>Moves a field to another place in the order (clamped to the ends), which the grid and exports follow.</summary>
    public void Move(string name, int index)
    {
        var field = Get(name);
        var order = All.Select(f => f.Id).Where(id => id != field.Id).ToList();
        order.Insert(Math.Clamp(index, 0, order.Count), field.Id);
        _project.SetMeta(OrderKey, System.Text.Json.JsonSerializer.Serialize(order));
        Forget();
    }

    /// <summary>The field's choices in the order set for them; choices with no place yet follow, sorted.</summary>
    public IReadOnlyList<string> OrderedChoices(string field)
    {
        var choices = Choices(field);
        var set = _project.GetMeta("choice_order." + Get(field).Id) is { } json
            ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? [] : [];
        var ordered = set.Where(c => choices.Contains(c, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        ordered.AddRange(choices.Where(c => !ordered.Contains(c, StringComparer.OrdinalIgnoreCase)));
        return ordered;
    }

    /// <summary>Keeps the order the field's choices are listed in.</summary>
    public void SetChoiceOrder(string field, IEnumerable<string> order) =>
        _project.SetMeta("choice_order." + Get(field).Id, System.Text.Json.JsonSerializer.Serialize(order.Select(c => c.Trim()).ToList()));

    /// <summary>Forgets what was read, after another store changed the fields table.</summary>
    internal void Reload() => Forget();

    private List<Field> Read()
    {
        using var command = _project.Command("SELECT id, name, type, locked FROM fields ORDER BY id");
        using var reader = command.ExecuteReader();
        var fields = new List<Field>();
        while (reader.Read())
            fields.Add(new Field(reader.GetInt64(0), reader.GetString(1), (FieldType)reader.GetInt32(2), reader.GetInt64(3) != 0));
        var order = _project.GetMeta(OrderKey) is { } json ? System.Text.Json.JsonSerializer.Deserialize<List<long>>(json) ?? [] : [];
        return [.. fields.OrderBy(f => order.IndexOf(f.Id) is var at and >= 0 ? at : int.MaxValue).Select((f, i) => f with { Position = i })];
    }
}

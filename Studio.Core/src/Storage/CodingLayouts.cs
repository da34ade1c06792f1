using System.Text.Json;

namespace Studio.Core.Storage;

/// <summary>A field on a coding layout, with how the panel shows it.</summary>
public sealed record CodingField(string FieldName, string? Label = null, bool Required = false, string? Help = null,
    bool ReadOnly = false, string? Default = null, string? Shown = null)
{
    /// <summary>The section it sits in (null: the first).</summary>
    public string? Section { get; init; }
}

/// <summary>A titled block of a coding layout.</summary>
public sealed record CodingSection(string Name, int Columns, bool Collapsed);

/// <summary>A coding layout: the fields a reviewer codes, in sections.</summary>
public sealed record CodingLayout
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public List<CodingField> Fields { get; set; } = [];
    public IReadOnlyList<CodingSection> Sections { get; set; } = [];

    /// <summary>Each section with its fields; a field naming no section sits in the first (an unnamed one when there are none).</summary>
    public IReadOnlyList<(CodingSection Section, List<CodingField> Fields)> Categories()
    {
        var sections = Sections.Count > 0 ? Sections : Fields.Count > 0 ? [new CodingSection("", 1, false)] : [];
        CodingSection Of(CodingField f) => sections.FirstOrDefault(s => s.Name.Equals(f.Section ?? "", StringComparison.OrdinalIgnoreCase)) ?? sections[0];
        return [.. sections.Select(s => (s, Fields.Where(f => Of(f) == s).ToList()))];
    }
}

/// <summary>The project's coding layouts.</summary>
public sealed class CodingLayoutRepository
{
    private readonly Project _project;
    private bool _ready;

    internal CodingLayoutRepository(Project project) => _project = project;

    private Project P
    {
        get
        {
            if (!_ready)
            {
                _project.Execute("CREATE TABLE IF NOT EXISTS coding_layouts (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, layout TEXT NOT NULL)");
                _ready = true;
            }
            return _project;
        }
    }

    /// <summary>The layout the review page codes with (null: none chosen).</summary>
    public long? InUse
    {
        get => long.TryParse(_project.GetMeta(InUseKey), out var id) ? id : null;
        set => _project.SetMeta(InUseKey, value?.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private const string InUseKey = "coding_layout_in_use";

    public IReadOnlyList<CodingLayout> All()
    {
        using var command = P.Command("SELECT id, layout FROM coding_layouts ORDER BY name");
        using var reader = command.ExecuteReader();
        var layouts = new List<CodingLayout>();
        while (reader.Read()) layouts.Add(Read(reader.GetInt64(0), reader.GetString(1)));
        return layouts;
    }

    public CodingLayout? Find(string name) =>
        P.Scalar("SELECT id FROM coding_layouts WHERE name = $n", ("$n", name.Trim())) is long id ? Get(id) : null;

    public CodingLayout? Get(long id) =>
        P.Scalar("SELECT layout FROM coding_layouts WHERE id = $i", ("$i", id)) is string json ? Read(id, json) : null;

    /// <summary>Saves a new layout (Id 0) or the changes to one; returns its id.</summary>
    public long Save(CodingLayout layout)
    {
        if (string.IsNullOrWhiteSpace(layout.Name)) throw new ArgumentException("A coding layout needs a name.");
        var json = JsonSerializer.Serialize(layout);
        if (layout.Id == 0)
        {
            if (Find(layout.Name) is not null) throw new InvalidOperationException($"There's already a coding layout “{layout.Name.Trim()}”.");
            P.Execute("INSERT INTO coding_layouts (name, layout) VALUES ($n, $l)", ("$n", layout.Name.Trim()), ("$l", json));
            layout.Id = _project.Connection.LastInsertRowId();
        }
        else
            P.Execute("UPDATE coding_layouts SET name = $n, layout = $l WHERE id = $i", ("$n", layout.Name.Trim()), ("$l", json), ("$i", layout.Id));
        return layout.Id;
    }

    public void Delete(long id)
    {
        P.Execute("DELETE FROM coding_layouts WHERE id = $i", ("$i", id));
        if (InUse == id) InUse = null;
    }

    /// <summary>Saves a copy of the layout under a free name ("X (copy)", "X (copy 2)", ...) and returns it.</summary>
    public CodingLayout Duplicate(long id)
    {
        var layout = Get(id) ?? throw new InvalidOperationException($"There's no coding layout {id}.");
        var name = layout.Name + " (copy)";
        for (int n = 2; Find(name) is not null; n++) name = $"{layout.Name} (copy {n})";
        var copy = layout with { Id = 0, Name = name, Fields = [.. layout.Fields], Sections = [.. layout.Sections] };
        return Get(Save(copy))!;
    }

    /// <summary>The layout's required fields that have no value among these.</summary>
    public IReadOnlyList<CodingField> Missing(CodingLayout layout, IReadOnlyDictionary<string, object?> values) =>
        [.. layout.Fields.Where(f => f.Required && CodingLayoutStore.IsBlank(values.GetValueOrDefault(f.FieldName)))];

    /// <summary>Writes one document's coded values (the ones that changed), noting the layout; returns how many changed.</summary>
    public long SaveCoding(long rowId, IReadOnlyDictionary<string, object?> values, string layoutName)
    {
        var cells = values.Select(v => (rowId, v.Key, v.Value)).ToList();
        var changed = _project.Edits.SetCells(cells, preview: Math.Max(1, cells.Count)).Preview;
        if (changed.Count == 0) return 0;
        return _project.Edits.SetCells([.. changed.Select(c => (rowId, c.FieldName, c.After))], "Coded with " + layoutName).Values;
    }

    private static CodingLayout Read(long id, string json)
    {
        var layout = JsonSerializer.Deserialize<CodingLayout>(json) ?? new CodingLayout();
        layout.Id = id;
        return layout;
    }
}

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
public sealed class CodingLayout
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public List<CodingField> Fields { get; set; } = [];
    public IReadOnlyList<CodingSection> Sections { get; set; } = [];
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

    private static CodingLayout Read(long id, string json)
    {
        var layout = JsonSerializer.Deserialize<CodingLayout>(json) ?? new CodingLayout();
        layout.Id = id;
        return layout;
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Core.Storage;

/// <summary>The rows a saved search finds.</summary>
public sealed record SavedSearchFilter(long Id, string Name) : FilterNode
{
    public override string Describe() => $"the saved search “{Name}”";
}

/// <summary>A search kept with the project: its conditions, where it's filed and the columns it shows.</summary>
public sealed class SavedSearch
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public FilterNode? Conditions { get; set; }
    /// <summary>Words to search for in the documents' text (the search index runs them).</summary>
    public string? Words { get; set; }
    /// <summary>Whole families of the documents found.</summary>
    public bool IncludeFamilies { get; set; }
    public string? Notes { get; set; }
    public long? FolderId { get; set; }
    public IReadOnlyList<string> Columns { get; set; } = [];

    public bool HasWords => !string.IsNullOrWhiteSpace(Words);

    /// <summary>The search in words: its conditions, its words and whether it takes families.</summary>
    public string Describe() =>
        string.Join(" and ", new[] { Conditions?.Describe(), HasWords ? "text has “" + Words!.Trim() + "”" : null }.Where(p => p is not null))
            is { Length: > 0 } what ? what + (IncludeFamilies ? ", with families" : "") : "every document";
}

/// <summary>A folder saved searches are filed in.</summary>
public sealed record SearchFolder(long Id, string Name, long? ParentId);

/// <summary>Filters as JSON, for saved searches and templates.</summary>
public static class FilterJson
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public static string Write(FilterNode node) => JsonSerializer.Serialize(node, Options);

    /// <summary>The filter the text holds (null for none).</summary>
    public static FilterNode? Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<FilterNode>(json, Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new InvalidDataException("The filter couldn't be read: " + ex.Message, ex);
        }
    }
}

/// <summary>The project's saved searches and their folders.</summary>
public sealed partial class SavedSearchStore
{
    private readonly Project _project;
    private bool _ready;

    internal SavedSearchStore(Project project) => _project = project;

    private Project P
    {
        get
        {
            if (!_ready)
            {
                _project.Execute("""
                    CREATE TABLE IF NOT EXISTS saved_searches (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, search TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS saved_search_folders (id INTEGER PRIMARY KEY, name TEXT NOT NULL, parent_id INTEGER);
                    """);
                _ready = true;
            }
            return _project;
        }
    }

    public IReadOnlyList<SavedSearch> All()
    {
        using var command = P.Command("SELECT id, name, search FROM saved_searches ORDER BY name");
        using var reader = command.ExecuteReader();
        var searches = new List<SavedSearch>();
        while (reader.Read()) searches.Add(Read(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        return searches;
    }

    public SavedSearch? Find(string name) =>
        P.Scalar("SELECT id FROM saved_searches WHERE name = $n", ("$n", name.Trim())) is long id ? Get(id) : null;

    public SavedSearch? Get(long id)
    {
        using var command = P.Command("SELECT name, search FROM saved_searches WHERE id = $i", ("$i", id));
        using var reader = command.ExecuteReader();
        return reader.Read() ? Read(id, reader.GetString(0), reader.GetString(1)) : null;
    }

    /// <summary>Saves a new search (Id 0) or the changes to one; returns its id.</summary>
    public long Save(SavedSearch search)
    {
        if (string.IsNullOrWhiteSpace(search.Name)) throw new ArgumentException("A saved search needs a name.");
        var json = JsonSerializer.Serialize(new Stored(search.Conditions is null ? null : FilterJson.Write(search.Conditions),
            search.Words, search.IncludeFamilies, search.Notes, search.FolderId, search.Columns));
        if (search.Id == 0)
        {
            if (Find(search.Name) is not null) throw new InvalidOperationException($"There's already a saved search “{search.Name.Trim()}”.");
            P.Execute("INSERT INTO saved_searches (name, search) VALUES ($n, $s)", ("$n", search.Name.Trim()), ("$s", json));
            search.Id = _project.Connection.LastInsertRowId();
        }
        else
            P.Execute("UPDATE saved_searches SET name = $n, search = $s WHERE id = $i", ("$n", search.Name.Trim()), ("$s", json), ("$i", search.Id));
        return search.Id;
    }

    /// <summary>A filter standing for the saved search, to use in other filters.</summary>
    public SavedSearchFilter Filter(long id) =>
        new(id, Get(id)?.Name ?? throw new InvalidOperationException("That saved search isn't in this project any more."));

    /// <summary>
    /// Finds the rows whose words match a query; the search index lives above this library, so the program
    /// that has it sets this at start.
    /// </summary>
    public static Func<Project, string, IReadOnlyCollection<long>>? WordSearch { get; set; }

    /// <summary>The rows the search finds, in load order.</summary>
    public long[] Run(SavedSearch search)
    {
        var rows = _project.Grid.RowIds(GridSort.LoadOrder, search.Conditions);
        if (!string.IsNullOrWhiteSpace(search.Words))
        {
            var found = (WordSearch ?? throw new InvalidOperationException($"“{search.Name}” searches the documents' words, which needs the search index."))
                (_project, search.Words).ToHashSet();
            rows = rows.Where(found.Contains).ToArray();
        }
        if (!search.IncludeFamilies) return rows;
        var roots = _project.Grid.FamilyRoots();
        var wanted = rows.Select(r => roots.GetValueOrDefault(r, r)).ToHashSet();
        return _project.Grid.RowIds(GridSort.LoadOrder).Where(r => wanted.Contains(roots.GetValueOrDefault(r, r))).ToArray();
    }

    /// <summary>The rows the saved search with this id finds, in load order.</summary>
    public long[] Run(long id) => Run(Get(id) ?? throw new InvalidOperationException("That saved search isn't in this project any more."));

    public void Delete(long id) => P.Execute("DELETE FROM saved_searches WHERE id = $i", ("$i", id));

    private int _depth;

    /// <summary>The rows of a saved search used inside another filter.</summary>
    internal HashSet<long> Rows(SavedSearchFilter filter)
    {
        var search = Get(filter.Id) ?? Find(filter.Name) ?? throw new InvalidOperationException($"The saved search “{filter.Name}” isn't in this project any more.");
        if (_depth > 20) throw new InvalidOperationException("Saved searches refer to each other in a circle.");
        _depth++;
        try { return [.. Run(search)]; }
        finally { _depth--; }
    }

    public IReadOnlyList<SearchFolder> Folders()
    {
        using var command = P.Command("SELECT id, name, parent_id FROM saved_search_folders ORDER BY id");
        using var reader = command.ExecuteReader();
        var folders = new List<SearchFolder>();
        while (reader.Read()) folders.Add(new SearchFolder(reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetInt64(2)));
        return folders;
    }

    /// <summary>The folder's names from the top down.</summary>
    public IReadOnlyList<string> FolderPath(long? folderId)
    {
        var byId = Folders().ToDictionary(f => f.Id);
        var path = new List<string>();
        for (var id = folderId; id is { } at && byId.TryGetValue(at, out var f) && path.Count <= byId.Count; id = f.ParentId)
            path.Insert(0, f.Name);
        return path;
    }

    /// <summary>The folder at this path, made where it isn't there yet; returns its id.</summary>
    public long? EnsureFolder(IReadOnlyList<string> path)
    {
        var folders = Folders().ToList();
        long? at = null;
        foreach (var part in path.Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            var parent = at;
            var found = folders.FirstOrDefault(f => f.ParentId == parent && string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                P.Execute("INSERT INTO saved_search_folders (name, parent_id) VALUES ($n, $p)", ("$n", part), ("$p", parent));
                folders.Add(found = new SearchFolder(_project.Connection.LastInsertRowId(), part, parent));
            }
            at = found.Id;
        }
        return at;
    }

    private sealed record Stored(string? Conditions, string? Words, bool IncludeFamilies, string? Notes, long? FolderId, IReadOnlyList<string>? Columns);

    private static SavedSearch Read(long id, string name, string json)
    {
        var stored = JsonSerializer.Deserialize<Stored>(json)!;
        return new SavedSearch
        {
            Id = id,
            Name = name,
            Conditions = FilterJson.Read(stored.Conditions),
            Words = stored.Words,
            IncludeFamilies = stored.IncludeFamilies,
            Notes = stored.Notes,
            FolderId = stored.FolderId,
            Columns = stored.Columns ?? [],
        };
    }
}

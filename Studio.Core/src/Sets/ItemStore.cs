/*
 * Keeps a project's saved sets in database tables: each set is one row holding its kind, name, a
 * timestamp and its values as a JSON object, and each Save adds a row to set_history. The
 * constructor creates the tables and two views by kind when they are missing, so it runs before
 * any query here. Read turns rows back into SetItem records that carry the project, which lets a
 * set look up its own history. Create, Copy and Update all end in Save, which inserts or updates
 * the row and then logs the change.
 */
using System.Globalization;
using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Core.Sets;

/// <summary>The project's saved sets, in the table sets, with their history in set_history.</summary>
public sealed class ItemStore
{
    private readonly Project _project;

    public ItemStore(Project project)
    {
        _project = project;
        // The views pick rows by the exact kind strings 'production-set' and 'binder-set'; a set
        // saved under any other kind appears in neither.
        _project.Execute("""
            CREATE TABLE IF NOT EXISTS sets (id INTEGER PRIMARY KEY, kind TEXT NOT NULL, name TEXT NOT NULL, modified TEXT NOT NULL, settings TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS set_history (id INTEGER PRIMARY KEY, set_id INTEGER NOT NULL, at TEXT NOT NULL, what TEXT NOT NULL);
            CREATE VIEW IF NOT EXISTS production_sets AS SELECT * FROM sets WHERE kind = 'production-set';
            CREATE VIEW IF NOT EXISTS trial_binders AS SELECT * FROM sets WHERE kind = 'binder-set';
            """);
    }

    public IReadOnlyList<SetItem> All() => Read("SELECT id, kind, name, modified, settings FROM sets ORDER BY name");

    public IReadOnlyList<SetItem> All(string kind) =>
        Read("SELECT id, kind, name, modified, settings FROM sets WHERE kind = $kind ORDER BY name", ("$kind", kind));

    /// <summary>A set by id, or null when it has been deleted.</summary>
    public SetItem? Get(long id) =>
        Read("SELECT id, kind, name, modified, settings FROM sets WHERE id = $id", ("$id", id)).FirstOrDefault();

    /// <summary>
    /// NOCASE covers only the name, so kind must match exactly while a search for "exhibits" still
    /// finds a set named "Exhibits".
    /// </summary>
    public SetItem? Find(string kind, string name) =>
        Read("SELECT id, kind, name, modified, settings FROM sets WHERE kind = $kind AND name = $name COLLATE NOCASE", ("$kind", kind), ("$name", name)).FirstOrDefault();

    /// <summary>A new, saved set of a kind, with the next free name.</summary>
    public SetItem Create(string kind) => Save(new SetItem { Kind = kind, Name = NewName(kind, "New") }, "Created");

    public SetItem Copy(SetItem item) => Save(item with { Id = 0, Name = NewName(item.Kind, item.Name) }, "Copied from " + item.Name);

    /// <summary>Saves a set (a new one when its Id is 0) and records what changed.</summary>
    public SetItem Save(SetItem item, string what)
    {
        // Local time in a fixed text format; AddHistory takes its own reading, so the two stamps
        // can differ slightly.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var settings = JsonSerializer.Serialize(item.Values);
        long id = item.Id;
        // An Id above zero whose row has since been deleted falls through to the insert, so the
        // set is saved again under a new id instead of failing.
        if (id > 0 && Read("SELECT id, kind, name, modified, settings FROM sets WHERE id = $id", ("$id", id)).Count > 0)
            _project.Execute("UPDATE sets SET kind = $kind, name = $name, modified = $modified, settings = $settings WHERE id = $id",
                ("$kind", item.Kind), ("$name", item.Name), ("$modified", now), ("$settings", settings), ("$id", id));
        else
        {
            _project.Execute("INSERT INTO sets (kind, name, modified, settings) VALUES ($kind, $name, $modified, $settings)",
                ("$kind", item.Kind), ("$name", item.Name), ("$modified", now), ("$settings", settings));
            // This reads the id the insert just made, so nothing else may insert on the connection
            // in between.
            id = _project.Connection.LastInsertRowId();
        }
        AddHistory(id, what);
        // The caller's record is unchanged; they must keep the returned copy, or saving the old
        // one again inserts a duplicate.
        return item with { Id = id, Modified = now };
    }

    /// <summary>Puts the values into the set of this kind with this name, and records the edit.</summary>
    public SetItem Update(string kind, string name, IReadOnlyDictionary<string, string> values)
    {
        var item = Find(kind, name) ?? throw new KeyNotFoundException($"There's no {kind} called “{name}”.");
        var updated = item.With(values);
        // A non-blank "name" value renames the set after trimming, and it also stays in Values as
        // an ordinary key.
        if (values.TryGetValue("name", out var renamed) && !string.IsNullOrWhiteSpace(renamed)) updated = updated with { Name = renamed.Trim() };
        return Save(updated, "Edited");
    }

    public SetItem Update(string kind, string name, SetItem item) => Update(kind, name, item.Values);

    public void Delete(long id)
    {
        // Once the row is gone, saving a SetItem that is still held reinserts it under a new id.
        _project.Execute("DELETE FROM sets WHERE id = $id", ("$id", id));
        _project.Execute("DELETE FROM set_history WHERE set_id = $id", ("$id", id));
    }

    public void AddHistory(long id, string what) =>
        _project.Execute("INSERT INTO set_history (set_id, at, what) VALUES ($id, $at, $what)",
            ("$id", id), ("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), ("$what", what));

    /// <summary>A set's history, newest first.</summary>
    public IReadOnlyList<SetHistoryEntry> History(long id)
    {
        // Ids rise with each insert, so descending id gives newest first.
        using var command = _project.Command("SELECT at, what FROM set_history WHERE set_id = $id ORDER BY id DESC", ("$id", id));
        using var reader = command.ExecuteReader();
        var entries = new List<SetHistoryEntry>();
        while (reader.Read()) entries.Add(new SetHistoryEntry(reader.GetString(0), reader.GetString(1)));
        return entries;
    }

    private string NewName(string kind, string stem)
    {
        var taken = All(kind).Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = stem;
        // With "New" and "New (2)" taken, this tries "New (2)" and then settles on "New (3)";
        // copying "Report (2)" gives "Report (2) (2)".
        for (var n = 2; taken.Contains(name); n++) name = $"{stem} ({n})";
        return name;
    }

    private List<SetItem> Read(string sql, params (string, object?)[] values)
    {
        using var command = _project.Command(sql, values);
        using var reader = command.ExecuteReader();
        var items = new List<SetItem>();
        while (reader.Read())
            items.Add(new SetItem
            {
                Project = _project, Id = reader.GetInt64(0), Kind = reader.GetString(1), Name = reader.GetString(2), Modified = reader.GetString(3),
                Values = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(4)) ?? [], StringComparer.OrdinalIgnoreCase),
            });
        return items;
    }
}

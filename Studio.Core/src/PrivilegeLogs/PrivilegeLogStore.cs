/*
 * Keeps a project's privilege log in SQLite tables, using the project's own command and
 * transaction methods. Every query goes through Command, which creates the tables on its first
 * run, so no separate setup call is needed. Rows, people and served logs are stored as JSON, with
 * the id kept only in the table column and copied back onto the record when read; settings are
 * JSON values under a text key. Save and SavePeople wrap their writes in a transaction and add a
 * history line, and Number, MergePeople and the merge code build on them. Entries returns numbered
 * rows first, in control-number order ignoring case, then unnumbered ones by id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Studio.Core.Storage;

namespace Studio.Core.PrivilegeLogs;

/// <summary>
/// A project's privilege log (<see cref="Project.PrivilegeLog"/>): its protocol and fill settings, its rows,
/// the people named on it, the description templates, the logs served and the history of changes. Each row
/// keeps its item as JSON.
/// </summary>
public sealed class PrivilegeLogStore
{
    /// <summary>
    /// Enums are written as their names, not numbers, so stored JSON keeps reading the same if enum
    /// members are reordered.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly Project _project;
    /// <summary>
    /// Whether the tables have been created during this store's lifetime.
    /// </summary>
    private bool _ready;

    internal PrivilegeLogStore(Project project) => _project = project;

    /// <summary>A log number: the prefix and the number padded to the digits, e.g. PRIV00001.</summary>
    public static string Control(string prefix, int digits, int number) => prefix + number.ToString("D" + Math.Clamp(digits, 1, 12));

    /// <summary>
    /// Every statement of the store passes through here. The first call runs CREATE TABLE IF NOT
    /// EXISTS for each table, so an existing database is left as it is.
    /// </summary>
    internal SqliteCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        if (!_ready)
        {
            // Set before creating because creating the tables calls Command itself; with the flag
            // still false, that call would recurse without end.
            _ready = true;
            using var create = Command("""
                CREATE TABLE IF NOT EXISTS privilege_entries (id INTEGER PRIMARY KEY AUTOINCREMENT, control_number TEXT NOT NULL DEFAULT '',
                    released_at TEXT, superseded_at TEXT, redacted_at TEXT, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS privilege_settings (key TEXT PRIMARY KEY, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS privilege_people (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS privilege_templates (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL COLLATE NOCASE, text TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS privilege_served (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS privilege_history (id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT NOT NULL, source TEXT NOT NULL,
                    note TEXT NOT NULL, by TEXT NOT NULL, machine TEXT NOT NULL, rows INTEGER NOT NULL);
                """);
            create.ExecuteNonQuery();
        }
        return _project.Command(sql, values);
    }

    private int Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        return command.ExecuteNonQuery();
    }

    private List<T> Read<T>(string sql, Func<SqliteDataReader, T> row, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        using var reader = command.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(row(reader));
        return list;
    }

    /// <summary>
    /// A missing key, or JSON that deserializes to null, gives the fallback; e.g. Protocol returns
    /// a new LogProtocol until one is saved.
    /// </summary>
    private T Setting<T>(string key, T fallback) where T : class =>
        Read("SELECT json FROM privilege_settings WHERE key = $k", r => r.GetString(0), ("$k", key)).FirstOrDefault() is { } json
            ? JsonSerializer.Deserialize<T>(json, Json) ?? fallback : fallback;

    private void SetSetting<T>(string key, T value)
    {
        // Inserts or replaces in one statement, keyed on the setting name.
        using var command = Command("INSERT INTO privilege_settings (key, json) VALUES ($k, $j) ON CONFLICT(key) DO UPDATE SET json = excluded.json",
            ("$k", key), ("$j", JsonSerializer.Serialize(value, Json)));
        command.ExecuteNonQuery();
    }

    // ----- protocol and fill settings -----

    public LogProtocol Protocol => Setting("protocol", new LogProtocol());

    public void SaveProtocol(LogProtocol protocol)
    {
        SetSetting("protocol", protocol);
        // Recorded with 0 rows, since no row changes.
        AddHistory("Protocol", "Changed the log protocol", 0);
    }

    /// <summary>The matter's fill choices, stored so a later fill reuses them.</summary>
    public FillOptions FillSettings
    {
        // Each read deserializes a fresh copy, so changing a property of the returned object
        // stores nothing until it is assigned back.
        get => Setting("fill", new FillOptions());
        set => SetSetting("fill", value);
    }

    // ----- rows -----

    /// <summary>How many rows the log holds, withdrawn ones included.</summary>
    public int Count => Read("SELECT COUNT(*) FROM privilege_entries", r => r.GetInt32(0))[0];

    /// <summary>The rows in log order. With <paramref name="matchable"/> the withdrawn rows come too, so they can be matched again.</summary>
    public List<LogEntry> Entries(bool matchable = false) =>
        Read("SELECT id, json FROM privilege_entries ORDER BY id", r => JsonSerializer.Deserialize<LogEntry>(r.GetString(1), Json)! with { Id = r.GetInt64(0) })
            .Where(e => matchable || !e.Withdrawn).OrderBy(e => e.ControlNumber.Length == 0).ThenBy(e => e.ControlNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Id).ToList();

    /// <summary>Saves rows (new ones have Id 0) and records the change with who made it and on which computer.</summary>
    public IReadOnlyList<LogEntry> Save(IEnumerable<LogEntry> rows, string source, string note, string? by = null, string? machine = null)
    {
        // Returns the rows as written, new ones with the ids the database gave them. The history
        // line counts every row passed in, inserts and updates alike.
        var saved = new List<LogEntry>();
        using var transaction = _project.Begin();
        foreach (var row in rows) saved.Add(Put(row));
        AddHistory(source, note, saved.Count, by, machine);
        transaction.Commit();
        return saved;
    }

    /// <summary>Writes one row as it is, keeping its id when it has one (an offline copy keeps the ids of the log it came from).</summary>
    internal LogEntry Put(LogEntry row, bool keepId = false)
    {
        // A withdrawn row gets the current UTC time as a candidate release stamp: the insert
        // stores it as is, and the update keeps any earlier stamp.
        var released = row.Withdrawn ? DateTime.UtcNow.ToString("O") : null;
        // Inserts when the row is new or when keepId asks to keep its id. A null $id lets
        // autoincrement pick an id, and RETURNING gives back the id actually used. The JSON is
        // written with Id 0 because the id lives only in the column.
        if (row.Id == 0 || keepId)
        {
            using var insert = Command("INSERT INTO privilege_entries (id, control_number, released_at, json) VALUES ($id, $c, $r, $j) RETURNING id",
                ("$id", row.Id == 0 ? null : row.Id), ("$c", row.ControlNumber), ("$r", released), ("$j", JsonSerializer.Serialize(row with { Id = 0 }, Json)));
            return row with { Id = Convert.ToInt64(insert.ExecuteScalar()) };
        }
        // released_at becomes NULL when the row is no longer withdrawn and otherwise keeps its
        // first withdrawal time, so a row withdrawn on one save and saved again later keeps its
        // earlier stamp.
        using var update = Command("UPDATE privilege_entries SET control_number = $c, released_at = CASE WHEN $r IS NULL THEN NULL ELSE COALESCE(released_at, $r) END, json = $j WHERE id = $id",
            ("$id", row.Id), ("$c", row.ControlNumber), ("$r", released), ("$j", JsonSerializer.Serialize(row with { Id = 0 }, Json)));
        // An id that matches no row throws instead of inserting a new one.
        if (update.ExecuteNonQuery() == 0) throw new ArgumentException($"There's no privilege log row {row.Id}.");
        return row;
    }

    internal void Delete(IEnumerable<long> ids)
    {
        // Deletes one id at a time and adds no history line; ids that don't exist change nothing.
        foreach (var id in ids) Execute("DELETE FROM privilege_entries WHERE id = $id", ("$id", id));
    }

    /// <summary>Gives every row without a log number the next one under the protocol, in log order. Returns how many were numbered.</summary>
    public int Number(LogProtocol protocol)
    {
        // Withdrawn rows are included when finding the highest number, so a withdrawn row's number
        // under this prefix is not handed out again.
        var rows = Entries(true);
        // next is one past the highest integer after the prefix, matched ignoring case. A number
        // with another prefix, or with text after the prefix that isn't an integer, counts as 0.
        // With PRIV00007 and PRIV00012 on the log, next is 13; with none, it is 1.
        var next = 1 + rows.Select(e => e.ControlNumber.StartsWith(protocol.ControlPrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(e.ControlNumber[protocol.ControlPrefix.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // Unnumbered live rows are ordered by Bates number, or by first document id when there is
        // none, ignoring case. Each row takes next and advances it. Control pads the number to the
        // protocol's digits, clamped to 1..12: prefix PRIV with 5 digits and 13 gives PRIV00013.
        var numbered = rows.Where(e => e.ControlNumber.Length == 0 && !e.Withdrawn)
            .OrderBy(e => e.Bates.Length > 0 ? e.Bates : e.FirstDocId, StringComparer.OrdinalIgnoreCase)
            .Select(e => e with { ControlNumber = Control(protocol.ControlPrefix, protocol.ControlDigits, next++) }).ToList();
        // When every live row already has a number, nothing is saved and no history is added.
        if (numbered.Count > 0) Save(numbered, "Numbering", $"Numbered {numbered.Count:N0} rows");
        return numbered.Count;
    }

    // ----- people -----

    public IReadOnlyList<LogPerson> People() =>
        Read("SELECT id, json FROM privilege_people ORDER BY id", r => JsonSerializer.Deserialize<LogPerson>(r.GetString(1), Json)! with { Id = r.GetInt64(0) });

    /// <summary>Saves people (new ones have Id 0); returns them as saved, with their ids.</summary>
    public IReadOnlyList<LogPerson> SavePeople(IEnumerable<LogPerson> people, string note, bool keepIds = false)
    {
        // Works like Save and Put for people: a person with Id 0, or any person when keepIds is
        // set, is inserted and gets its new id back; others are updated in place.
        var saved = new List<LogPerson>();
        using var transaction = _project.Begin();
        foreach (var p in people)
        {
            var json = JsonSerializer.Serialize(p with { Id = 0 }, Json);
            if (p.Id == 0 || keepIds)
            {
                using var insert = Command("INSERT INTO privilege_people (id, json) VALUES ($id, $j) RETURNING id", ("$id", p.Id == 0 ? null : p.Id), ("$j", json));
                saved.Add(p with { Id = Convert.ToInt64(insert.ExecuteScalar()) });
            }
            else
            {
                // The update doesn't check how many rows matched, so a person whose id is no
                // longer on the list changes nothing but is still returned and counted in the
                // history.
                Execute("UPDATE privilege_people SET json = $j WHERE id = $id", ("$id", p.Id), ("$j", json));
                saved.Add(p);
            }
        }
        AddHistory("People", note, saved.Count);
        transaction.Commit();
        return saved;
    }

    public void DeletePeople(IEnumerable<long> ids)
    {
        // Deletes one id at a time and adds no history line.
        foreach (var id in ids) Execute("DELETE FROM privilege_people WHERE id = $id", ("$id", id));
    }

    /// <summary>Joins people who are the same person: the first keeps its name and takes the others' addresses and names.</summary>
    public void MergePeople(IReadOnlyList<long> ids)
    {
        var all = People().ToDictionary(p => p.Id);
        // The picked people keep the order of ids, so the first id decides whose name and record
        // survive. An id not on the list throws before anything changes.
        var picked = ids.Select(id => all.TryGetValue(id, out var p) ? p : throw new ArgumentException($"There's no person {id} on the list.")).ToList();
        // The count check follows the lookup, so an unknown id is reported before too few ids.
        if (picked.Count < 2) throw new ArgumentException("Pick two or more people to join.");
        var first = picked[0];
        // The joined record takes the emails of all picked people with case-insensitive duplicates
        // removed; the other names and every alias as aliases, minus blanks and the first person's
        // own name; attorney if any of them was; and the first non-empty organization.
        var joined = first with
        {
            Emails = [.. picked.SelectMany(p => p.Emails).Distinct(StringComparer.OrdinalIgnoreCase)],
            Aliases = [.. picked.Skip(1).Select(p => p.Name).Concat(picked.SelectMany(p => p.Aliases))
                .Where(n => n.Length > 0 && !n.Equals(first.Name, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase)],
            IsAttorney = picked.Any(p => p.IsAttorney),
            Organization = picked.Select(p => p.Organization).FirstOrDefault(o => o.Length > 0) ?? "",
        };
        // The others are deleted first. The first person is then updated in place with the joined
        // record, keeping its id and adding one history line.
        DeletePeople(picked.Skip(1).Select(p => p.Id));
        SavePeople([joined], $"Joined {picked.Count:N0} people as {first.Name}");
    }

    // ----- description templates -----

    public IReadOnlyList<DescriptionTemplate> Templates() =>
        Read("SELECT id, name, text FROM privilege_templates ORDER BY id", r => new DescriptionTemplate { Id = r.GetInt64(0), Name = r.GetString(1), Text = r.GetString(2) });

    public DescriptionTemplate SaveTemplate(DescriptionTemplate template)
    {
        // Id 0 inserts a new template and returns it with its id; any other id updates that
        // template's name and text. The table compares names without case but doesn't require them
        // to be unique.
        if (template.Id == 0)
        {
            using var insert = Command("INSERT INTO privilege_templates (name, text) VALUES ($n, $t) RETURNING id", ("$n", template.Name), ("$t", template.Text));
            return template with { Id = Convert.ToInt64(insert.ExecuteScalar()) };
        }
        Execute("UPDATE privilege_templates SET name = $n, text = $t WHERE id = $id", ("$id", template.Id), ("$n", template.Name), ("$t", template.Text));
        return template;
    }

    public void DeleteTemplate(long id) => Execute("DELETE FROM privilege_templates WHERE id = $id", ("$id", id));

    /// <summary>Adds the starting set of templates, the first time only.</summary>
    public void AddStartingTemplates()
    {
        // The marker is stored as a JSON string. Once it reads "yes", later calls add nothing,
        // even if the templates have since been deleted.
        if (Setting<string>("templates-started", "") == "yes") return;
        foreach (var (name, text) in DescriptionTemplates.Starting) SaveTemplate(new DescriptionTemplate { Name = name, Text = text });
        SetSetting("templates-started", "yes");
    }

    // ----- served logs and history -----

    public IReadOnlyList<ServedLog> Served() =>
        Read("SELECT id, json FROM privilege_served ORDER BY id", r => JsonSerializer.Deserialize<ServedLog>(r.GetString(1), Json)! with { Id = r.GetInt64(0) });

    internal ServedLog AddServed(ServedLog served)
    {
        // The served log is stored as JSON and its id comes from the table; the history line
        // counts its rows.
        using var insert = Command("INSERT INTO privilege_served (json) VALUES ($j) RETURNING id", ("$j", JsonSerializer.Serialize(served, Json)));
        var saved = served with { Id = Convert.ToInt64(insert.ExecuteScalar()) };
        AddHistory("Served", $"Served log {saved.Number} ({saved.Kind}) with {saved.Rows.Count:N0} rows", saved.Rows.Count);
        return saved;
    }

    /// <summary>
    /// Each history line is stamped with the UTC time. When by or machine is not given, the current
    /// user name and machine name are recorded.
    /// </summary>
    internal void AddHistory(string source, string note, int rows, string? by = null, string? machine = null) =>
        Execute("INSERT INTO privilege_history (at, source, note, by, machine, rows) VALUES ($at, $s, $n, $b, $m, $r)",
            ("$at", DateTime.UtcNow.ToString("O")), ("$s", source), ("$n", note), ("$b", by ?? Environment.UserName),
            ("$m", machine ?? Environment.MachineName), ("$r", rows));


    /// <summary>
    /// A missing setting reads as an empty string, which is what the merge marker check relies on.
    /// </summary>
    internal string GetSetting(string key) => Setting<string>(key, "");
    internal void PutSetting(string key, string value) => SetSetting(key, value);
}

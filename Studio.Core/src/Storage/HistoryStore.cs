using System.Globalization;

namespace Studio.Core.Storage;

/// <summary>One change made to the project, as its history lists it.</summary>
public sealed record HistoryEntry(long Id, DateTime At, string Action, string? Detail);

/// <summary>The project's history: every change, newest last.</summary>
public sealed class HistoryStore
{
    private readonly Project _project;

    internal HistoryStore(Project project) => _project = project;

    /// <summary>Records a change; its id is the project's latest change from then on.</summary>
    public long Add(string action, string? detail = null)
    {
        _project.Execute("INSERT INTO history (at, action, detail) VALUES ($at, $action, $detail)",
            ("$at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$action", action), ("$detail", detail));
        var id = _project.Connection.LastInsertRowId();
        // The changes made since the last entry are what this one did; an open journal group keeps them for itself.
        if (_project.Journal.Current is null) _project.Journal.Claim(id);
        return id;
    }

    /// <summary>The latest <paramref name="count"/> entries, newest first.</summary>
    public IReadOnlyList<HistoryEntry> Recent(int count)
    {
        using var command = _project.Command("SELECT id, at, action, detail FROM history ORDER BY id DESC LIMIT $n", ("$n", count));
        using var reader = command.ExecuteReader();
        var entries = new List<HistoryEntry>();
        while (reader.Read())
            entries.Add(new HistoryEntry(reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
        return entries;
    }
}

internal static class ConnectionExtensions
{
    public static long LastInsertRowId(this Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT last_insert_rowid()";
        return (long)command.ExecuteScalar()!;
    }
}

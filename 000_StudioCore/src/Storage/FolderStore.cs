namespace Studio.Core.Storage;

/// <summary>A folder of the project's folder tree; a document sits in one folder or none.</summary>
public sealed record Folder(long Id, string Name, long? ParentId);

/// <summary>The project's folder tree and which documents are in which folder.</summary>
public sealed class FolderStore
{
    private readonly Project _project;
    internal FolderStore(Project project) => _project = project;

    private Project P => _project;

    public IReadOnlyList<Folder> All()
    {
        using var command = P.Command("SELECT id, name, parent_id FROM folders ORDER BY id");
        using var reader = command.ExecuteReader();
        var folders = new List<Folder>();
        while (reader.Read()) folders.Add(new Folder(reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetInt64(2)));
        return folders;
    }

    public Folder Create(string name, long? parentId)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("A folder needs a name.");
        P.Execute("INSERT INTO folders (name, parent_id) VALUES ($n, $p)", ("$n", name), ("$p", parentId));
        return new Folder(_project.Connection.LastInsertRowId(), name, parentId);
    }

    /// <summary>The folder's path from the top, parts joined with '\'.</summary>
    public string PathOf(long folderId)
    {
        var byId = All().ToDictionary(f => f.Id);
        var parts = new List<string>();
        for (long? id = folderId; id is { } at && byId.TryGetValue(at, out var f) && parts.Count <= byId.Count; id = f.ParentId)
            parts.Insert(0, f.Name);
        return string.Join('\\', parts);
    }

    /// <summary>The documents in the folder and the folders under it.</summary>
    public FolderFilter Filter(long folderId) => new(folderId, PathOf(folderId));

    /// <summary>Puts the documents in a folder (null takes them out of every folder); returns how many moved.</summary>
    public long MoveDocuments(IReadOnlyCollection<long> rowIds, long? folderId)
    {
        long moved = 0;
        using var transaction = P.Begin();
        foreach (var row in rowIds)
            moved += folderId is null
                ? _project.Execute("DELETE FROM document_folders WHERE document_id = $d", ("$d", row))
                : _project.Execute("INSERT INTO document_folders (document_id, folder_id) VALUES ($d, $f) " +
                                   "ON CONFLICT(document_id) DO UPDATE SET folder_id = excluded.folder_id WHERE folder_id <> excluded.folder_id",
                    ("$d", row), ("$f", folderId));
        transaction.Commit();
        return moved;
    }

    /// <summary>
    /// Places the documents added after row <paramref name="afterRowId"/> in <paramref name="folderId"/>, or in
    /// a folder under it named by each document's value of <paramref name="subfolderField"/> ('\' or '/' nest).
    /// </summary>
    public long PlaceNew(long afterRowId, long? folderId, string? subfolderField)
    {
        var rows = NewRows(afterRowId);
        var field = subfolderField is null ? null : _project.Fields.Find(subfolderField);
        var places = new string?[rows.Count];
        if (field is not null)
            for (int i = 0; i < rows.Count; i++)
                places[i] = ValueCodec.Text(ValueCodec.Decode(field.Type,
                    _project.Scalar("SELECT value FROM document_values WHERE document_id = $d AND field_id = $f", ("$d", rows[i]), ("$f", field.Id))));
        return Place(rows, folderId, places);
    }

    /// <summary>Places the documents added after row <paramref name="afterRowId"/>, in row order, each in the folder path <paramref name="places"/> gives it under <paramref name="folderId"/>.</summary>
    public long PlaceNew(long afterRowId, long? folderId, string?[] places) => Place(NewRows(afterRowId), folderId, places);

    private List<long> NewRows(long afterRowId)
    {
        using var command = P.Command("SELECT id FROM documents WHERE id > $a ORDER BY id", ("$a", afterRowId));
        using var reader = command.ExecuteReader();
        var rows = new List<long>();
        while (reader.Read()) rows.Add(reader.GetInt64(0));
        return rows;
    }

    private long Place(List<long> rows, long? folderId, IReadOnlyList<string?> places)
    {
        var made = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
        var existing = All();
        long placed = 0;
        using var transaction = P.Begin();
        for (int i = 0; i < rows.Count; i++)
        {
            var path = i < places.Count ? places[i]?.Trim() ?? "" : "";
            if (!made.TryGetValue(path, out var target))
            {
                target = folderId;
                foreach (var part in path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var parent = target;
                    var found = existing.FirstOrDefault(f => f.ParentId == parent && string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase));
                    if (found is null) existing = [.. existing, found = Create(part, parent)];
                    target = found.Id;
                }
                made[path] = target;
            }
            if (target is null) continue;
            placed += _project.Execute("INSERT INTO document_folders (document_id, folder_id) VALUES ($d, $f) " +
                                       "ON CONFLICT(document_id) DO UPDATE SET folder_id = excluded.folder_id", ("$d", rows[i]), ("$f", target));
        }
        transaction.Commit();
        return placed;
    }

    /// <summary>The rows in the folder and every folder under it.</summary>
    internal HashSet<long> RowsUnder(long folderId)
    {
        var all = All();
        var wanted = new HashSet<long> { folderId };
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var f in all)
                if (f.ParentId is { } p && wanted.Contains(p) && wanted.Add(f.Id)) grew = true;
        }
        var rows = new HashSet<long>();
        using var command = P.Command("SELECT document_id, folder_id FROM document_folders");
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (wanted.Contains(reader.GetInt64(1))) rows.Add(reader.GetInt64(0));
        return rows;
    }
}

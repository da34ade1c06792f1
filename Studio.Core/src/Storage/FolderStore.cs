namespace Studio.Core.Storage;

/// <summary>A folder of the project's folder tree; a document sits in one folder or none.</summary>
public sealed record WorkspaceFolder(long Id, string Name, long? ParentId);

/// <summary>The project's folder tree and which documents are in which folder.</summary>
public sealed class FolderStore
{
    private readonly Project _project;
    internal FolderStore(Project project) => _project = project;

    private Project P => _project;

    public IReadOnlyList<WorkspaceFolder> All()
    {
        using var command = P.Command("SELECT id, name, parent_id FROM folders ORDER BY id");
        using var reader = command.ExecuteReader();
        var folders = new List<WorkspaceFolder>();
        while (reader.Read()) folders.Add(new WorkspaceFolder(reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetInt64(2)));
        return folders;
    }

    public WorkspaceFolder Create(string name, long? parentId)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("A folder needs a name.");
        P.Execute("INSERT INTO folders (name, parent_id) VALUES ($n, $p)", ("$n", name), ("$p", parentId));
        return new WorkspaceFolder(_project.Connection.LastInsertRowId(), name, parentId);
    }

    public WorkspaceFolder? Get(long id) => All().FirstOrDefault(f => f.Id == id);

    public void Rename(long id, string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("A folder needs a name.");
        if (P.Execute("UPDATE folders SET name = $n WHERE id = $i", ("$n", name), ("$i", id)) == 0)
            throw new KeyNotFoundException("That folder is no longer in the workspace.");
    }

    /// <summary>Puts the folder inside another (null: at the top); never inside itself or a folder under it.</summary>
    public void Move(long id, long? parentId)
    {
        var byId = All().ToDictionary(f => f.Id);
        if (!byId.ContainsKey(id)) throw new KeyNotFoundException("That folder is no longer in the workspace.");
        for (long? at = parentId; at is { } a && byId.TryGetValue(a, out var f); at = f.ParentId)
            if (a == id) throw new InvalidOperationException("A folder can't go inside itself or a folder inside it.");
        P.Execute("UPDATE folders SET parent_id = $p WHERE id = $i", ("$p", parentId), ("$i", id));
    }

    /// <summary>Deletes the folder and the folders under it; their documents move up to the folder's parent.</summary>
    public void Delete(long id)
    {
        var folder = Get(id) ?? throw new KeyNotFoundException("That folder is no longer in the workspace.");
        var all = All();
        var gone = new HashSet<long> { id };
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var f in all)
                if (f.ParentId is { } p && gone.Contains(p) && gone.Add(f.Id)) grew = true;
        }
        using var transaction = P.Begin();
        foreach (var f in gone)
        {
            if (folder.ParentId is { } up)
                P.Execute("UPDATE document_folders SET folder_id = $u WHERE folder_id = $f", ("$u", up), ("$f", f));
            else
                P.Execute("DELETE FROM document_folders WHERE folder_id = $f", ("$f", f));
            P.Execute("DELETE FROM folders WHERE id = $f", ("$f", f));
        }
        transaction.Commit();
    }

    /// <summary>How many documents sit directly in each folder that holds any.</summary>
    public IReadOnlyDictionary<long, long> Counts()
    {
        using var command = P.Command("SELECT folder_id, COUNT(*) FROM document_folders GROUP BY folder_id");
        using var reader = command.ExecuteReader();
        var counts = new Dictionary<long, long>();
        while (reader.Read()) counts[reader.GetInt64(0)] = reader.GetInt64(1);
        return counts;
    }

    /// <summary>
    /// Puts each document that is in no folder into folders made from where its file came from (below
    /// the part the paths all share); returns how many were placed.
    /// </summary>
    public long MakeFromPaths()
    {
        var placed = new HashSet<long>();
        using (var command = P.Command("SELECT document_id FROM document_folders"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) placed.Add(reader.GetInt64(0));
        var all = DocumentFolders.Paths(_project);
        var common = DocumentFolders.Common(all.Values);
        var paths = all.Where(p => !placed.Contains(p.Key)).OrderBy(p => p.Key).ToList();
        if (paths.Count == 0) return 0;
        return Place([.. paths.Select(p => p.Key)], null, [.. paths.Select(p => string.Join('\\', p.Value.Skip(Math.Max(0, common - 1))))]);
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

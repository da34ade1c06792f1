namespace Studio.Core.Storage;

// The folders the saved searches are kept in: made, renamed, moved between and deleted with what they hold.
public sealed partial class SavedSearchStore
{
    public SearchFolder? GetFolder(long id) => Folders().FirstOrDefault(f => f.Id == id);

    /// <summary>Makes a folder inside <paramref name="parentId"/> (null: at the top); returns its id.</summary>
    public long AddFolder(string name, long? parentId)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A folder needs a name.");
        if (parentId is { } parent && GetFolder(parent) is null) throw new KeyNotFoundException("That folder isn't there any more.");
        P.Execute("INSERT INTO saved_search_folders (name, parent_id) VALUES ($n, $p)", ("$n", name.Trim()), ("$p", parentId));
        return _project.Connection.LastInsertRowId();
    }

    public void RenameFolder(long id, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A folder needs a name.");
        if (GetFolder(id) is null) throw new KeyNotFoundException("That folder isn't there any more.");
        P.Execute("UPDATE saved_search_folders SET name = $n WHERE id = $i", ("$n", name.Trim()), ("$i", id));
    }

    /// <summary>The folder and every folder inside it, at any depth.</summary>
    private HashSet<long> FolderTree(long id)
    {
        var folders = Folders();
        var tree = new HashSet<long> { id };
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var f in folders)
                if (f.ParentId is { } parent && tree.Contains(parent) && tree.Add(f.Id)) grew = true;
        }
        return tree;
    }

    /// <summary>The saved searches in the folder or any folder inside it.</summary>
    public IReadOnlyList<SavedSearch> SearchesIn(long folderId)
    {
        var tree = FolderTree(folderId);
        return All().Where(s => s.FolderId is { } f && tree.Contains(f)).ToList();
    }

    /// <summary>Deletes the folder, the folders inside it and the saved searches they hold.</summary>
    public void DeleteFolder(long id)
    {
        var searches = SearchesIn(id);
        var tree = FolderTree(id);
        using var transaction = _project.Begin();
        foreach (var search in searches) Delete(search.Id);
        foreach (var folder in tree) P.Execute("DELETE FROM saved_search_folders WHERE id = $i", ("$i", folder));
        transaction.Commit();
    }

    /// <summary>Puts a saved search in another folder (null: at the top).</summary>
    public void MoveSearch(long searchId, long? folderId)
    {
        var search = Get(searchId) ?? throw new KeyNotFoundException("That saved search isn't there any more.");
        if (folderId is { } f && GetFolder(f) is null) throw new KeyNotFoundException("That folder isn't there any more.");
        search.FolderId = folderId;
        Save(search);
    }
}

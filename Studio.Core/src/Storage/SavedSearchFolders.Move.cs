namespace Studio.Core.Storage;

public sealed partial class SavedSearchStore
{
    /// <summary>Puts a folder, with everything in it, inside another folder (null: at the top). A folder
    /// can't go inside itself or one of its own folders.</summary>
    public void MoveFolder(long id, long? parentId)
    {
        if (GetFolder(id) is null) throw new KeyNotFoundException("That folder isn't there any more.");
        if (parentId is { } parent)
        {
            if (GetFolder(parent) is null) throw new KeyNotFoundException("That folder isn't there any more.");
            if (FolderTree(id).Contains(parent)) throw new InvalidOperationException("A folder can't go inside itself or one of its own folders.");
        }
        P.Execute("UPDATE saved_search_folders SET parent_id = $p WHERE id = $i", ("$p", parentId), ("$i", id));
    }
}

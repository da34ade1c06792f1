/*
 * Tests untitled projects and saved-search folders, each in a uniquely named folder under the temp
 * path. Dispose clears the SQLite connection pools so that pooled connections let go of the
 * database files before the folder is deleted, and it ignores an IOException from that delete.
 */
using Studio.Core.Storage;

namespace Studio.Tests;

public sealed class UntitledAndFoldersTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "untitled-tests-" + Guid.NewGuid().ToString("N"));

    public UntitledAndFoldersTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void AnUntitledProjectStaysUntitledUntilASavedCopyIsMarked()
    {
        string path;
        // An untitled project is created in an "Untitled" subfolder. A backup copy keeps the
        // untitled flag until MarkSaved is called on it, while the first file stays untitled, and
        // a project made with Create is never untitled.
        using (var untitled = Project.CreateUntitled(_folder, "Load: 1"))
        {
            path = untitled.FilePath;
            Assert.True(untitled.IsUntitled);
            Assert.Equal(Path.Combine(_folder, "Untitled"), Path.GetDirectoryName(path));
            untitled.BackupTo(Path.Combine(_folder, "saved.begwb"));
        }
        using (var again = Project.Open(path)) Assert.True(again.IsUntitled);
        using (var copy = Project.Open(Path.Combine(_folder, "saved.begwb"))) copy.MarkSaved();
        using var saved = Project.Open(Path.Combine(_folder, "saved.begwb"));
        Assert.False(saved.IsUntitled);
        using var plain = Project.Create(Path.Combine(_folder, "plain.begwb"));
        Assert.False(plain.IsUntitled);
    }

    [Fact]
    public void DeletingASavedSearchFolderTakesItsFoldersAndSearchesWithIt()
    {
        using var project = Project.Create(Path.Combine(_folder, "folders.begwb"));
        var store = project.SavedSearches;
        var top = store.AddFolder("Cases", null);
        var inner = store.AddFolder("Emails", top);
        var keep = store.Save(new SavedSearch { Name = "Kept" });
        var gone = store.Save(new SavedSearch { Name = "Gone", FolderId = inner });

        // SearchesIn(top) includes searches in nested folders, so Gone counts under Cases, and
        // Kept does too once it is moved into Emails.
        Assert.Equal([gone], store.SearchesIn(top).Select(s => s.Id));
        store.MoveSearch(keep, inner);
        Assert.Equal(2, store.SearchesIn(top).Count);
        // Kept is moved back to the root first so that deleting Cases, which also removes Emails
        // and Gone, leaves it in place. Adding to the deleted folder then throws.
        store.MoveSearch(keep, null);
        store.DeleteFolder(top);

        Assert.Empty(store.Folders());
        Assert.Null(store.Get(gone));
        Assert.NotNull(store.Get(keep));
        Assert.Throws<KeyNotFoundException>(() => store.AddFolder("Lost", inner));
    }
}

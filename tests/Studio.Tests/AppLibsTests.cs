/*
 * Exercises the storage jobs behind deleting documents, batch and pasted edits, and folders. Each
 * test creates a project in a fresh temp folder and loads a few documents in one completed write.
 * It then checks the counts that a plan or edit reports against what is on disk and in the grid
 * afterwards. Row ids are read once in load order and reused after later deletions and edits.
 */
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Tests;

/// <summary>The library jobs the app's delete and folder commands rest on.</summary>
public sealed class AppLibsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "applibs-tests-" + Guid.NewGuid().ToString("N"));

    public AppLibsTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // An IOException during cleanup is ignored, so a file still in use does not fail the test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Writes a file whose content is its own relative name, creating its folders first, and
    /// returns the full path.
    /// </summary>
    private string Made(string name)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void DeletingAParentTakesItsAttachmentsAndKeepsFilesOthersUse()
    {
        using var project = Project.Create(Path.Combine(_folder, "case.begwb"));
        var shared = Made("Mail/shared.txt");
        using (var writer = project.Documents.BeginWrite("load"))
        {
            // P1 owns a page image, a native and a text file that O1 also links; P1.1 is attached
            // to P1 through ParentDocId.
            var parent = new Document("P1") { Pages = { new Page { Identifier = "B1", ImagePath = Made("img/B1.tif") } } };
            parent.Files.Add(new LinkedFile(FileKind.Native, Made("Mail/p1.msg")));
            parent.Files.Add(new LinkedFile(FileKind.Text, shared));
            var child = new Document("P1.1") { ParentDocId = "P1" };
            child.Files.Add(new LinkedFile(FileKind.Native, Made("Mail/att.pdf")));
            var other = new Document("O1");
            other.Files.Add(new LinkedFile(FileKind.Native, Made("Other/o1.doc")));
            other.Files.Add(new LinkedFile(FileKind.Text, shared));
            writer.Add(parent);
            writer.Add(child);
            writer.Add(other);
            writer.Complete();
        }
        var rows = project.Grid.RowIds(GridSort.LoadOrder);

        // Planning on P1 alone pulls in its attachment, so the plan holds 2 documents, and it
        // lists the text file as shared because O1 still links it.
        var plan = DocumentDelete.Plan(project, [rows[0]], DeleteMode.Everything);
        Assert.Equal(2, plan.Documents.Count);
        Assert.Equal(1, plan.Attachments);
        Assert.Equal([shared], plan.SharedFiles);
        var result = DocumentDelete.Run(project, plan);

        Assert.Equal(2, result.Documents);
        // The 3 deleted files are B1.tif, p1.msg and att.pdf; the shared text file is kept.
        Assert.Equal(3, result.FilesDeleted);
        Assert.True(File.Exists(shared));
        Assert.False(File.Exists(Path.Combine(_folder, "Mail/att.pdf")));
        Assert.Equal(["O1"], project.Documents.DocIds());

        // Only natives: the document stays, its native goes, and a second plan finds nothing left.
        var natives = DocumentDelete.Plan(project, [rows[2]], DeleteMode.Natives);
        Assert.False(natives.IsEmpty);
        DocumentDelete.Run(project, natives);
        Assert.Equal(1, project.Documents.Count);
        Assert.True(DocumentDelete.Plan(project, [rows[2]], DeleteMode.Natives).IsEmpty);
    }

    [Fact]
    public void ABatchUpdateDryRunShowsTheChangesAndWritesNothing()
    {
        using var project = Project.Create(Path.Combine(_folder, "dry.begwb"));
        using (var writer = project.Documents.BeginWrite("load"))
        {
            writer.Add(new Document("A") { ["Note"] = "old" });
            writer.Add(new Document("B") { ["Note"] = "new" });
            writer.Complete();
        }
        var rows = project.Grid.RowIds(GridSort.LoadOrder);
        var update = new BatchUpdate { FieldName = "Note", Value = "new" };

        // The test name makes this the dry run. Only A differs from the target value, so 1
        // document and one preview entry are reported, and the count of "old" values below shows
        // that nothing was written.
        var dry = project.Edits.Apply(update, rows, false, 500);
        Assert.Equal(1, dry.Documents);
        Assert.Equal(new EditPreview("A", "Note", "old", "new"), Assert.Single(dry.Preview));
        Assert.Equal(1, project.Grid.Count(new FilterCondition(GridColumn.Field("Note"), FilterOp.Equals, "old")));

        // B already holds "new", so only A's cell counts as a change. Unlike the dry run, this
        // paste is written: the real update next finds A differing again and changes exactly 1
        // document.
        var paste = project.Edits.SetCells([(rows[0], "Note", (object?)"pasted"), (rows[1], "Note", "new")], "Pasted", false, 8);
        Assert.Equal((1L, 1L), (paste.Documents, paste.Values));
        Assert.Equal(1, project.Edits.Apply(update, rows).Documents);
        Assert.Equal(2, project.Grid.Count(new FilterCondition(GridColumn.Field("Note"), FilterOp.Equals, "new")));
    }

    [Fact]
    public void FoldersFromPathsNestAndDeletingOneMovesItsDocumentsUp()
    {
        using var project = Project.Create(Path.Combine(_folder, "folders.begwb"));
        using (var writer = project.Documents.BeginWrite("load"))
        {
            foreach (var (id, file) in new[] { ("A", @"X:\Collect\Smith\Inbox\a.msg"), ("B", @"X:\Collect\Smith\Inbox\b.msg"), ("C", @"X:\Collect\Smith\c.doc") })
            {
                var document = new Document(id);
                document.Files.Add(new LinkedFile(FileKind.Native, file));
                writer.Add(document);
            }
            writer.Complete();
        }
        // The tree starts at Smith, not at the drive, and counts the 3 documents below it; its one
        // child, Inbox, holds 2.
        var root = Assert.Single(DocumentFolders.Build(project));
        Assert.Equal(("Smith", 3L), (root.Name, root.Count));
        Assert.Equal(2, Assert.Single(root.Children).Count);
        Assert.Equal(2, project.Grid.Count(DocumentFolders.FilterFor(project, root.Children[0])));

        // A second run returns 0, so running it again does not repeat its work.
        Assert.Equal(3, project.Folders.MakeFromPaths());
        Assert.Equal(0, project.Folders.MakeFromPaths());
        var inbox = project.Folders.All().Single(f => f.Name == "Inbox");
        // Moving a folder into its own child is refused.
        Assert.Throws<InvalidOperationException>(() => project.Folders.Move(inbox.ParentId!.Value, inbox.Id));
        // Deleting Inbox moves its documents up, so its parent then counts all 3.
        project.Folders.Delete(inbox.Id);
        Assert.Equal(3, project.Folders.Counts()[inbox.ParentId!.Value]);
    }
}

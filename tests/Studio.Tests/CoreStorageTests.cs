/*
 * Tests the project store end to end. It covers creating and reopening a project file, the lock
 * file that keeps a workspace to one session, page-number parsing, and typed document writes with
 * parent links. It also covers the seeded sample generator, folders and grid filters, saved
 * searches and batch updates. Each test works in its own temp folder and checks what a freshly
 * written project reports back through its Documents, Grid, Folders and History members.
 */
using System.Diagnostics;
using System.Text.Json;
using Studio.Core.Model;
using Studio.Core.Samples;
using Studio.Core.Storage;

namespace Studio.Tests;

public sealed class CoreStorageTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

    public CoreStorageTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// This helper hides System.IO.File inside the class, which is why the file calls below are
    /// written out in full.
    /// </summary>
    private string File(string name) => Path.Combine(_folder, name);

    [Fact]
    public void NewProjectOpensAgainWithItsNameCountsAndCreationEntry()
    {
        var path = File("case.begwb");
        using (var created = Project.Create(path, "Smith"))
            Assert.Equal("Smith", created.Name);

        using var project = Project.Open(path);
        Assert.Equal("Smith", project.Name);
        Assert.Equal(0, project.Documents.Count);
        Assert.Equal(0, project.Documents.PageCount);
        var entry = Assert.Single(project.History.Recent(10));
        Assert.Equal("Created the project", entry.Action);

        // Creating over an existing project throws IOException. Opening a missing path throws
        // FileNotFoundException, and opening a file that is not a project throws
        // InvalidDataException.
        Assert.Throws<IOException>(() => Project.Create(path));
        Assert.Throws<FileNotFoundException>(() => Project.Open(File("nothing.begwb")));
        System.IO.File.WriteAllText(File("text.begwb"), "not a project");
        Assert.Throws<InvalidDataException>(() => Project.Open(File("text.begwb")));
    }

    [Fact]
    public void WorkspaceLockRefusesALiveHolderAndTakesAStaleOne()
    {
        var path = File("held.begwb");
        Project.Create(path).Dispose();
        // Writes the lock file next to the project, naming this machine, another session and the
        // given process id.
        void HeldBy(int process) => System.IO.File.WriteAllText(path + ".lock", JsonSerializer.Serialize(
            new WorkspaceOwner("Pat", "pat", Environment.MachineName, "another-session", process, DateTime.UtcNow)));

        HeldBy(Environment.ProcessId);
        // The holder is this test's own live process but in another session, so the lock is
        // refused and the holder is handed back through owner.
        Assert.Null(WorkspaceLock.TryAcquire(path, out var owner, exclusive: false));
        Assert.Equal("Pat", owner!.Name);
        Assert.False(owner.IsThisSession);

        // The id of a process that has already exited belongs to no live holder, so the lock
        // counts as stale and is taken over for this session.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        HeldBy(gone.Id);
        var taken = WorkspaceLock.TryAcquire(path, out owner, exclusive: false);
        Assert.NotNull(taken);
        Assert.True(WorkspaceLock.ReadOwner(path)!.IsThisSession);
        // After Release, no owner is read back.
        taken!.Release();
        Assert.Null(WorkspaceLock.ReadOwner(path));
    }

    [Fact]
    public void PageNumbersSplitAroundTheLastDigitsAndCountOnInTheSameWidth()
    {
        // The number is the last run of digits, 001, kept with its width of 3; everything before
        // it, dots included, is the prefix.
        var n = PageNumber.Parse("ABC.000099.001");
        Assert.Equal("ABC.000099.", n.Prefix);
        Assert.Equal(1, n.Number);
        Assert.Equal(3, n.Digits);

        var page = PageNumber.Parse("SMITH0099A");
        // Counting keeps the width and the trailing letter: 0099 plus one gives 0100, and minus
        // two gives 0097. Series compare their prefix and suffix without regard to case.
        Assert.Equal("SMITH0100A", page.Next().ToString());
        Assert.Equal("SMITH0097A", page.Next(-2).ToString());
        Assert.True(page.SameSeries(PageNumber.Parse("smith1234a")));
        Assert.False(page.SameSeries(PageNumber.Parse("JONES0001A")));

        var none = PageNumber.Parse("COVER");
        // Without digits there is nothing to count, so Next throws.
        Assert.False(none.HasNumber);
        Assert.Equal("COVER", none.ToString());
        Assert.Throws<InvalidOperationException>(() => none.Next());
    }

    [Fact]
    public void WritesKeepTypedValuesSettleParentsByFirstPageAndDropWhenNotCompleted()
    {
        using var project = Project.Create(File("write.begwb"));
        project.Fields.Add("Sent", FieldType.Date);
        project.Fields.Add("Tags", FieldType.MultiChoice);
        using (var writer = project.Documents.BeginWrite("Loaded"))
        {
            // Pages is not a declared field; its long value makes the store add it as an Integer
            // field.
            var parent = new Document("DOC1") { ["Sent"] = new DateOnly(2020, 5, 1), ["Tags"] = new[] { "Hot", "Key" }, ["Pages"] = 2L };
            parent.Pages.AddRange([new Page { Identifier = "ABC001" }, new Page { Identifier = "ABC002" }]);
            writer.Add(parent);
            // DOC2 names a page, ABC001, as its parent and is settled onto DOC1, the document that
            // starts at that page. DOC3's parent matches nothing and stays unresolved.
            writer.Add(new Document("DOC2") { ParentDocId = "ABC001" });
            writer.Add(new Document("DOC3") { ParentDocId = "NOWHERE" });
            var summary = writer.Complete();
            Assert.Equal(2, summary.PagesWritten);
            Assert.Equal(1, summary.UnresolvedParents);
        }

        // This write is disposed without Complete, so the removal is dropped: DOC1 is still found,
        // and the history's latest entry is still "Loaded".
        using (var dropped = project.Documents.BeginWrite("Never kept"))
            dropped.Remove("DOC1");

        // Lookup by DocId ignores case.
        var doc = project.Documents.Find("doc1")!;
        Assert.Equal(new DateOnly(2020, 5, 1), doc["Sent"]);
        Assert.Equal(["Hot", "Key"], (string[])doc["Tags"]!);
        Assert.Equal(2L, doc["Pages"]);
        Assert.Equal(FieldType.Integer, project.Fields.Get("Pages").Type);
        // EndBates is the identifier of the document's last page.
        Assert.Equal("ABC002", doc.EndBates);
        Assert.Equal("DOC1", project.Documents.Find("DOC2")!.ParentDocId);
        Assert.Equal(1, project.Documents.OrphanCount);
        Assert.Equal("Loaded", project.History.Recent(1)[0].Action);
    }

    [Fact]
    public void SampleSetRepeatsForItsSeedAndGoesToAVolumeAndAProject()
    {
        var options = new SampleOptions { DocumentCount = 20, Seed = 7, Defects = true };
        var set = SampleGenerator.Generate(options);
        var again = SampleGenerator.Generate(options);
        Assert.Equal(set.Documents.Select(d => d.DocId), again.Documents.Select(d => d.DocId));
        Assert.Equal(["Bates gap", "Duplicate page", "Missing image", "Bad date", "Orphan attachment"], set.Defects.Select(d => d.Kind));
        var pageIds = set.Documents.SelectMany(d => d.Pages).Select(p => p.Identifier).ToList();
        // The duplicate-page defect reuses one page id, so the distinct ids number one fewer than
        // the pages.
        Assert.Equal(pageIds.Count - 1, pageIds.Distinct().Count());

        var volume = SampleWriter.WriteVolume(set, File("out"), files: true);
        // The files written are the distinct page ids plus 40, two more for each of the 20
        // documents. The image file has a line for every page, duplicate included, and the data
        // file has one line more than the 20 documents.
        Assert.Equal(pageIds.Count - 1 + 40, volume.FilesWritten);
        Assert.Equal(pageIds.Count, System.IO.File.ReadAllLines(volume.ImageFile).Length);
        Assert.Equal(21, System.IO.File.ReadAllLines(volume.DataFile).Length);

        using var project = Project.Create(File("sample.begwb"));
        var summary = SampleWriter.WriteToProject(set, project);
        Assert.Equal(20, summary.Added);
        Assert.Equal(set.PageCount, project.Documents.PageCount);
        // WriteToProject leaves the first document with an image and a text file that both exist
        // on disk.
        var first = project.Documents.All(DocumentParts.All)[0];
        Assert.True(System.IO.File.Exists(first.Pages[0].ImagePath));
        Assert.True(System.IO.File.Exists(first.TextFiles[0].Path));
    }

    [Fact]
    public void FoldersConditionsAndSavedSearchesPickTheirRows()
    {
        using var project = Project.Create(File("grid.begwb"));
        using (var writer = project.Documents.BeginWrite("Loaded"))
        {
            // A's custodian is a two-level path, and C's repeats its first level in lower case.
            writer.Add(new Document("A") { ["Custodian"] = "Smith\\Mail", ["Note"] = "salt", ["Sent"] = new DateOnly(2020, 1, 9) });
            writer.Add(new Document("B") { ["Custodian"] = "Jones", ["Note"] = "altered", ["Sent"] = new DateOnly(2020, 1, 10) });
            writer.Add(new Document("C") { ["Custodian"] = "smith", ["Note"] = "ALT" });
            writer.Complete();
        }
        // Folders are built from Custodian: C merges into A's Smith folder, Mail sits under it,
        // and Jones is the second root. The call returns 3.
        Assert.Equal(3, project.Folders.PlaceNew(0, null, "Custodian"));
        var smith = project.Folders.All().Single(f => f.Name == "Smith");
        Assert.Equal(2, project.Folders.All().Count(f => f.ParentId is null));
        Assert.Equal(@"Smith\Mail", project.Folders.PathOf(project.Folders.All().Single(f => f.ParentId == smith.Id).Id));

        var rows = project.Grid.RowIds(GridSort.LoadOrder);
        // The Smith filter also picks A, which lives in the Mail subfolder, so a folder's filter
        // takes in its subfolders.
        Assert.Equal([rows[0], rows[2]], project.Grid.RowIds(GridSort.LoadOrder, project.Folders.Filter(smith.Id)));
        var alt = new FilterCondition(GridColumn.Field("Note"), FilterOp.Equals, "alt");
        // Equals ignores case but not partial matches, so only C's "ALT" matches "alt". Contains
        // finds salt, altered and ALT, while NotContains "ter" leaves out B's altered.
        Assert.Equal([rows[2]], project.Grid.RowIds(GridSort.LoadOrder, alt));
        Assert.Equal(rows, project.Grid.RowIds(GridSort.LoadOrder, alt with { Op = FilterOp.Contains }));
        Assert.Equal([rows[0], rows[2]], project.Grid.RowIds(GridSort.LoadOrder, alt with { Op = FilterOp.NotContains, Value = "ter" }));
        var sent = new FilterCondition(GridColumn.Field("Sent"), FilterOp.Between, "2020-01-02", "2020-01-09");
        // Between includes its upper bound, so A, sent on that day, matches while B, a day later,
        // does not; IsBlank picks C, which has no Sent value.
        Assert.Equal([rows[0]], project.Grid.RowIds(GridSort.LoadOrder, sent));
        Assert.Equal([rows[2]], project.Grid.RowIds(GridSort.LoadOrder, sent with { Op = FilterOp.IsBlank }));

        // The conditions pass through a JSON round trip before saving. The saved group returns A
        // and C, the only rows meeting both the folder and the Contains condition, so the
        // conditions combine as all-must-hold.
        var conditions = FilterJson.Read(FilterJson.Write(new FilterGroup([project.Folders.Filter(smith.Id), alt with { Op = FilterOp.Contains }])));
        var id = project.SavedSearches.Save(new SavedSearch { Name = "Smith alt", Conditions = conditions });
        Assert.Equal([rows[0], rows[2]], project.Grid.RowIds(GridSort.LoadOrder, project.SavedSearches.Filter(id)));
        // The saved search is found by name without regard to case.
        Assert.Equal(["A", "C"], project.Grid.Rows(project.SavedSearches.Run(project.SavedSearches.Find("smith ALT")!)).Select(r => r.DocId));
    }

    [Fact]
    public void BatchUpdatesChangeOnlyWhatDiffersAndCountThoseDocuments()
    {
        using var project = Project.Create(File("edits.begwb"));
        project.Fields.Add("Tags", FieldType.MultiChoice);
        project.Fields.Add("Note", FieldType.Text);
        using (var writer = project.Documents.BeginWrite("Loaded"))
        {
            writer.Add(new Document("A") { ["Tags"] = new[] { "Hot" }, ["Note"] = "seen" });
            writer.Add(new Document("B"));
            writer.Complete();
        }
        var rows = project.Grid.RowIds(GridSort.LoadOrder);
        var add = new BatchUpdate { FieldName = "Tags", Action = BatchAction.AppendChoice, Value = "hot; Key" };
        // AppendChoice splits "hot; Key" into two choices and matches them against existing ones
        // regardless of case. A gains only Key and B gains both, so 2 documents change, and the
        // repeat changes none.
        Assert.Equal(2, project.Edits.Apply(add, rows).Documents);
        Assert.Equal(0, project.Edits.Apply(add, rows).Documents);
        // The rename matches key to Key regardless of case, while the existing Hot keeps its
        // original spelling.
        project.Edits.Apply(new BatchUpdate { FieldName = "Tags", Action = BatchAction.RenameChoice, Value = "key", RenameTo = "Kept" }, rows);
        project.Edits.Apply(new BatchUpdate { FieldName = "Note", Action = BatchAction.Append, Value = "twice", Separator = "; " }, rows);

        var a = project.Documents.Find("A")!;
        Assert.Equal(["Hot", "Kept"], (string[])a["Tags"]!);
        Assert.Equal("seen; twice", a["Note"]);
        // B had no note, so the separator only goes between an existing value and the appended
        // one.
        Assert.Equal("twice", project.Documents.Find("B")!["Note"]);
    }
}

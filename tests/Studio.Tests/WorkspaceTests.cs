/*
 * Runs workspace operations: create, peek and open, making a workspace from a project, backup and
 * restore, moving, and templates. A workspace is a project file plus a sibling "<name> Files"
 * folder holding content stored by SHA-1. SampleProject builds each source from the same sample
 * options, and the tests count on its one missing page image. Each test works in its own temporary
 * folder, which Dispose removes.
 */
using System.Security.Cryptography;
using Studio.Core.Samples;
using Studio.Core.Storage;
using Studio.Core.Workspaces;
using Studio.Formats;

namespace Studio.Tests;

public sealed class WorkspaceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "workspace-tests-" + Guid.NewGuid().ToString("N"));

    public WorkspaceTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private string At(string name) => Path.Combine(_folder, name);

    /// <summary>A project of sample documents whose files were written to disk, one page image planted missing.</summary>
    private string SampleProject()
    {
        // The same seed and options are used every time, and the counts asserted below (12
        // documents, one missing file) come from this set.
        var set = SampleGenerator.Generate(new SampleOptions { DocumentCount = 12, Defects = true, Seed = 3 });
        // files: true writes real files into the volume, so making a workspace has content to copy
        // and hash.
        SampleWriter.WriteVolume(set, At("volume"), files: true);
        using var project = Project.Create(At("sample.begwb"));
        SampleWriter.WriteToProject(set, project);
        // The project is disposed when the method returns, so callers reopen it from this path.
        return project.FilePath;
    }

    /// <summary>
    /// Lower case, to match the Sha1 strings the store reports.
    /// </summary>
    private static string Sha1Of(string path) => Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    [Fact]
    public void CreatedWorkspaceReadsBackItsDetailsAndHasItsFilesFolder()
    {
        var path = At("case.begwb");
        // The files folder sits next to the project file and is named after it: case.begwb gives
        // "case Files".
        using (var made = Workspace.Create(path, new WorkspaceInfo { Name = "Case", Client = "Acme", Matter = "M-1" }))
            Assert.Equal(At("case Files"), made.Folder);

        Assert.True(Directory.Exists(At("case Files")));
        // Peek reads the details without opening the workspace; a null result would fall to
        // default and fail the comparison.
        Assert.Equal(("Case", "Acme", "M-1"), Workspace.Peek(path) is { } peeked ? (peeked.Name, peeked.Client, peeked.Matter) : default);
        using var workspace = Workspace.Open(path);
        Assert.Equal("Case", workspace.Info.Name);
        Assert.Equal("Case", workspace.Database.Name);
        Assert.Equal(0, workspace.Store.Count);

        // Peek gives null for a plain project and for a missing file, where Open throws.
        Project.Create(At("plain.begwb")).Dispose();
        Assert.Null(Workspace.Peek(At("plain.begwb")));
        Assert.Null(Workspace.Peek(At("nothing.begwb")));
        Assert.Throws<InvalidDataException>(() => Workspace.Open(At("plain.begwb")));
    }

    [Fact]
    public void MakingAWorkspaceStoresEveryFileByHashAndVerifyNamesAnAlteredOne()
    {
        using var project = Project.Open(SampleProject());
        var reports = new List<MakeProgress>();
        // SyncProgress records each report before Make returns, so reports[^1] is the final count.
        var (workspace, result) = WorkspaceMaker.Make(project, new WorkspaceInfo { Name = "Sample" }, new SyncProgress(reports));
        using (workspace)
        {
            Assert.Equal(12, result.Documents);
            Assert.Single(result.Missing);
            // Every file is counted exactly once, as newly stored, already stored, or missing.
            // AlreadyStored above zero shows files with the same content share one stored copy.
            Assert.Equal(reports[^1].Total, result.Stored + result.AlreadyStored + result.Missing.Count);
            Assert.True(result.AlreadyStored > 0);

            var stored = workspace.Store.All();
            Assert.Equal(result.Stored, stored.Count);
            foreach (var file in stored)
            {
                // Store layout: the first two hex characters of the hash name a subfolder, and the
                // file is named hash plus extension.
                Assert.Equal(Path.Combine(At("sample Files"), file.Sha1[..2], file.Sha1 + file.Extension), file.FullPath);
                Assert.Equal(file.Sha1, Sha1Of(file.FullPath));
            }
            foreach (var document in project.Documents.All())
            {
                Assert.All(document.Files, f => Assert.StartsWith(workspace.Folder, f.Path));
                // After Make, every document file and every page image points into the workspace,
                // except the missing image, which keeps its old path.
                Assert.All(document.Pages.Where(p => p.ImagePath != result.Missing[0]), p => Assert.StartsWith(workspace.Folder, p.ImagePath));
            }
            // That missing image is the one file still outside the workspace.
            Assert.Equal(1, WorkspaceMaker.FilesOutside(workspace));

            Assert.True(workspace.Files.VerifyAll().Ok);
            // Appending text makes the hash differ (Changed) and deleting gives Missing. Checked
            // still counts every stored file, and problems come back in store order.
            File.AppendAllText(stored[0].FullPath, "changed by hand");
            File.Delete(stored[1].FullPath);
            var check = workspace.Files.VerifyAll();
            Assert.Equal(stored.Count, check.Checked);
            Assert.Equal([(stored[0].Sha1, FileCheckResult.Changed), (stored[1].Sha1, FileCheckResult.Missing)],
                check.Problems.Select(p => (p.Sha1, p.Result)));
        }
    }

    [Fact]
    public void BackupRestoresIntoANewFolderAndADamagedBackupIsRefused()
    {
        string backup;
        using (var project = Project.Open(SampleProject()))
        using (var workspace = WorkspaceMaker.Make(project, new WorkspaceInfo { Name = "Sample", Client = "Acme" }).Workspace)
        {
            // The backup records one entry per stored file.
            var result = WorkspaceArchive.Backup(workspace, At("sample.begbackup"));
            Assert.Equal(workspace.Store.Count, result.Files);
            backup = result.Path;
        }

        using (var restored = WorkspaceArchive.Restore(backup, At("restored")))
        {
            // Restore puts the project, under its original file name, inside the target folder,
            // and points every file into the restored files folder.
            Assert.Equal(At("restored/sample.begwb"), restored.ProjectPath);
            Assert.Equal("Acme", restored.Info.Client);
            Assert.Equal(12, restored.Database.Documents.Count);
            Assert.True(restored.Files.VerifyAll().Ok);
            Assert.All(restored.Database.Documents.All().SelectMany(d => d.Files), f => Assert.StartsWith(restored.Folder, f.Path));
        }

        var bytes = File.ReadAllBytes(backup);
        // Flipping 64 bytes in the middle damages the content. Restore must refuse with a list of
        // problems before creating the target folder.
        for (int i = bytes.Length / 2; i < bytes.Length / 2 + 64; i++) bytes[i] ^= 0xFF;
        File.WriteAllBytes(At("damaged.begbackup"), bytes);
        var refused = Assert.Throws<BackupCheckException>(() => WorkspaceArchive.Restore(At("damaged.begbackup"), At("again")));
        Assert.NotEmpty(refused.Problems);
        Assert.False(Directory.Exists(At("again")));

        // A backup cut off after 1000 bytes is refused as well.
        File.WriteAllBytes(At("cut.begbackup"), bytes[..1000]);
        Assert.Throws<BackupCheckException>(() => WorkspaceArchive.Restore(At("cut.begbackup"), At("again")));
    }

    [Fact]
    public void MovedWorkspaceOpensFromItsNewPlaceWithEveryFileAndTheOldOneIsGone()
    {
        var from = SampleProject();
        using (var project = Project.Open(from))
            WorkspaceMaker.Make(project, new WorkspaceInfo { Name = "Sample" }).Workspace.Dispose();
        // Measured before the move, because afterwards the source is gone.
        var size = WorkspaceMover.Measure(from);

        var reports = new List<MakeProgress>();
        // The final report's Done equals the measured file count. The old project file and its
        // files folder are both removed.
        var moved = WorkspaceMover.Move(from, At("elsewhere/sample.begwb"), new SyncProgress(reports));
        Assert.Empty(moved.LeftBehind);
        Assert.Equal(size.Files, reports[^1].Done);
        Assert.False(File.Exists(from));
        Assert.False(Directory.Exists(Workspace.FolderFor(from)));

        using var workspace = Workspace.Open(moved.NewPath);
        Assert.True(workspace.Files.VerifyAll().Ok);
        Assert.All(workspace.Database.Documents.All().SelectMany(d => d.Files), f => Assert.StartsWith(workspace.Folder, f.Path));
    }

    [Fact]
    public void TemplateFromAWorkspaceMakesTheNextOneAndAnUnknownNameIsNotListed()
    {
        using (var source = Workspace.Create(At("source.begwb"), new WorkspaceInfo { Name = "Source" }))
        {
            source.Database.Fields.Add("Privilege", Studio.Core.Model.FieldType.Choice);
            source.Database.Fields.AddChoice("Privilege", "Attorney-Client");
            ColumnViews.Save(source.Database, new ColumnView("Review", [new ColumnViewColumn("Privilege", 120)]));
        }
        // ProjectTemplate.Folder is static, so the finally block restores it for other tests.
        var folder = ProjectTemplate.Folder;
        try
        {
            ProjectTemplate.Folder = At("templates");
            // Saves a template taken from the workspace file into the test's own templates folder.
            WorkspaceTemplates.FromWorkspaceFile(At("source.begwb")).Save();
            Assert.DoesNotContain(ProjectTemplate.List(), t => t.Name == "Nope");
            var template = Assert.Single(ProjectTemplate.List(), t => t.Name == "Source");

            // The new workspace gets the field, its choice and the column view from the template.
            // It records the template's name, which Peek can also read.
            var (workspace, result) = WorkspaceTemplates.Create(At("next.begwb"), new WorkspaceInfo { Name = "Next" }, template);
            using (workspace)
            {
                Assert.Equal("Source", workspace.Info.Template);
                Assert.Equal(["Attorney-Client"], workspace.Database.Fields.Choices("Privilege"));
                Assert.Equal("Review", Assert.Single(ColumnViews.All(workspace.Database)).Name);
                Assert.Equal(1, result.Fields);
            }
            Assert.Equal("Source", Workspace.Peek(At("next.begwb"))!.Template);
        }
        finally
        {
            ProjectTemplate.Folder = folder;
        }
    }

    /// <summary>Reports at once, on the caller's thread.</summary>
    private sealed class SyncProgress(List<MakeProgress> reports) : IProgress<MakeProgress>
    {
        /// <summary>
        /// Adds straight to the list, unlike Progress&lt;T&gt;, which can post reports to a
        /// captured context later.
        /// </summary>
        public void Report(MakeProgress value) => reports.Add(value);
    }
}

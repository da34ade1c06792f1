using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>How far a copy into the store has come: files done of the total.</summary>
public readonly record struct MakeProgress(int Done, int Total);

/// <summary>What making a workspace did: its documents, the files copied in, those the store had already, and those not found.</summary>
public sealed record MakeResult(long Documents, int Stored, int AlreadyStored, IReadOnlyList<string> Missing);

/// <summary>Turns a project into a workspace: copies every file its documents use into the store and points them there.</summary>
public static class WorkspaceMaker
{
    /// <summary>
    /// Makes the open project a workspace. The workspace wraps the same project; files that can't be found
    /// keep pointing where they were.
    /// </summary>
    public static (Workspace Workspace, MakeResult Result) Make(Project project, WorkspaceInfo info,
        IProgress<MakeProgress>? progress = null, CancellationToken cancel = default)
    {
        var workspace = Workspace.Adopt(project, Workspace.IsWorkspace(project) ? Workspace.ReadInfo(project) : info);
        workspace.SaveInfo(info with { Created = workspace.Info.Created ?? info.Created ?? DateTime.UtcNow.ToString("O") });
        Directory.CreateDirectory(workspace.Folder);

        var paths = FilesOutsideList(workspace);
        int stored = 0, already = 0, done = 0;
        var missing = new List<string>();
        progress?.Report(new MakeProgress(0, paths.Count));
        foreach (var path in paths)
        {
            cancel.ThrowIfCancellationRequested();
            if (File.Exists(path))
            {
                using var transaction = project.Begin();
                StoredFile file;
                bool added;
                using (var stream = File.OpenRead(path))
                    (file, added) = workspace.Files.Store(stream, Path.GetFileName(path), cancel);
                if (added) stored++; else already++;
                project.Execute("UPDATE files SET path = $new WHERE path = $old", ("$new", file.FullPath), ("$old", path));
                project.Execute("UPDATE pages SET image_path = $new WHERE image_path = $old", ("$new", file.FullPath), ("$old", path));
                transaction.Commit();
            }
            else missing.Add(path);
            progress?.Report(new MakeProgress(++done, paths.Count));
        }
        project.History.Add("Made a workspace", $"{stored:N0} files stored, {already:N0} already there, {missing.Count:N0} not found");
        return (workspace, new MakeResult(project.Documents.Count, stored, already, missing));
    }

    /// <summary>How many of the files the documents use are not in the workspace's store.</summary>
    public static int FilesOutside(Workspace workspace) => FilesOutsideList(workspace).Count;

    private static List<string> FilesOutsideList(Workspace workspace)
    {
        using var command = workspace.Database.Command(
            "SELECT path FROM files UNION SELECT image_path FROM pages WHERE image_path IS NOT NULL AND image_path <> ''");
        using var reader = command.ExecuteReader();
        var paths = new List<string>();
        while (reader.Read())
            if (!workspace.Files.Holds(reader.GetString(0))) paths.Add(reader.GetString(0));
        return paths;
    }
}

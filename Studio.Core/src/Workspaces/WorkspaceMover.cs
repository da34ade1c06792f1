using System.Security.Cryptography;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>How much a move copies: the project file and every file in the files folder.</summary>
public sealed record MoveSize(int Files, long Bytes);

/// <summary>Where the workspace opens from now, and the old files that couldn't be removed.</summary>
public sealed record MoveResult(string NewPath, IReadOnlyList<string> LeftBehind);

/// <summary>Moves a closed workspace, with its files folder, to another place, checking every copy before the old one goes.</summary>
public static class WorkspaceMover
{
    public static MoveSize Measure(string projectPath)
    {
        var files = Sources(projectPath);
        return new MoveSize(files.Count, files.Sum(f => new FileInfo(f).Length));
    }

    /// <summary>Where the workspace goes in <paramref name="locationPath"/>: the same place under it as under its present location, else a folder of its own.</summary>
    public static string TargetFor(string projectPath, string locationPath)
    {
        projectPath = Path.GetFullPath(projectPath);
        if (StorageLocations.Containing(projectPath) is { } here)
            return Path.Combine(locationPath, Path.GetRelativePath(here.Path, projectPath));
        return Workspace.PathIn(locationPath, Workspace.Peek(projectPath)?.Client ?? "", Path.GetFileNameWithoutExtension(projectPath));
    }

    public static MoveResult Move(string from, string to, IProgress<MakeProgress>? progress = null)
    {
        from = Path.GetFullPath(from);
        to = Path.GetFullPath(to);
        if (File.Exists(to) || Directory.Exists(Workspace.FolderFor(to)))
            throw new IOException($"There's already a workspace at “{to}”.");
        var oldFolder = Workspace.FolderFor(from);
        var files = Sources(from).Skip(1).ToList();
        int done = 0;
        try
        {
            using (var project = Project.Open(from)) project.BackupTo(to);
            progress?.Report(new MakeProgress(++done, files.Count + 1));
            foreach (var file in files)
            {
                var target = Path.Combine(Workspace.FolderFor(to), Path.GetRelativePath(oldFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
                if (!Sha1Of(file).SequenceEqual(Sha1Of(target)))
                    throw new IOException($"The copy of “{file}” doesn't match the original.");
                progress?.Report(new MakeProgress(++done, files.Count + 1));
            }
            using (var moved = Workspace.Open(to)) moved.Repoint(oldFolder);
        }
        catch
        {
            Project.DeleteFiles(to);
            if (Directory.Exists(Workspace.FolderFor(to))) Directory.Delete(Workspace.FolderFor(to), true);
            throw;
        }

        var leftBehind = new List<string>();
        foreach (var file in Sources(from))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { leftBehind.Add(file); }
        }
        Project.DeleteFiles(from);
        try { Directory.Delete(oldFolder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new MoveResult(to, leftBehind);
    }

    /// <summary>The project file first, then every file in its files folder.</summary>
    private static List<string> Sources(string projectPath)
    {
        var folder = Workspace.FolderFor(projectPath);
        return [Path.GetFullPath(projectPath), .. Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories) : []];
    }

    private static byte[] Sha1Of(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA1.HashData(stream);
    }
}

using System.Text.Json;
using Microsoft.Data.Sqlite;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>What a processing job needs of a workspace: its database, its file store and a folder for the job's own files.</summary>
public interface IWorkspaceBackend
{
    Project Database { get; }
    IFileStore Files { get; }
    string JobFolder(string jobName);
}

/// <summary>
/// A project kept for the long haul: the project file, its details (a meta entry), and a copy of every file it
/// uses, stored by hash in the "Name Files" folder beside it.
/// </summary>
public sealed class Workspace : IWorkspaceBackend, IDisposable
{
    private const string InfoKey = "workspace";

    private Workspace(Project database, WorkspaceInfo info)
    {
        Database = database;
        Info = info;
        Files = new FileStore(database, FolderFor(database.FilePath));
    }

    public Project Database { get; }
    public WorkspaceInfo Info { get; private set; }
    public string ProjectPath => Database.FilePath;
    /// <summary>The folder the stored files are kept in.</summary>
    public string Folder => Files.Folder;
    public FileStore Files { get; }
    public FileStore Store => Files;
    IFileStore IWorkspaceBackend.Files => Files;

    /// <summary>The files folder of the workspace at <paramref name="projectPath"/>: "Name Files" beside it.</summary>
    public static string FolderFor(string projectPath)
    {
        projectPath = Path.GetFullPath(projectPath);
        return Path.Combine(Path.GetDirectoryName(projectPath)!, Path.GetFileNameWithoutExtension(projectPath) + " Files");
    }

    /// <summary>Where workspaces were kept before there were storage locations, and the one location when none is set.</summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Begdocs Workspaces");

    /// <summary>The project file of a workspace named <paramref name="name"/> in a location: in a folder of its own, inside its client's.</summary>
    public static string PathIn(string locationPath, string client, string name)
    {
        var folder = client.Trim().Length == 0 ? locationPath : Path.Combine(locationPath, Safe(client));
        return Path.Combine(folder, Safe(name), Safe(name) + Project.FileExtensions[0]);
    }

    /// <summary>Makes a new, empty workspace and its files folder.</summary>
    public static Workspace Create(string path, WorkspaceInfo info)
    {
        var project = Project.Create(path, info.Name);
        try
        {
            var workspace = new Workspace(project, info);
            workspace.SaveInfo(info with { Created = info.Created ?? DateTime.UtcNow.ToString("O") });
            Directory.CreateDirectory(workspace.Folder);
            return workspace;
        }
        catch
        {
            project.Dispose();
            Project.DeleteFiles(project.FilePath);
            throw;
        }
    }

    public static Workspace Open(string path)
    {
        var project = Project.Open(path);
        if (IsWorkspace(project)) return Adopt(project);
        project.Dispose();
        throw new InvalidDataException($"“{path}” isn't a workspace.");
    }

    /// <summary>The open project as a workspace; disposing the workspace closes the project.</summary>
    public static Workspace Adopt(Project project) => new(project, ReadInfo(project));

    internal static Workspace Adopt(Project project, WorkspaceInfo info) => new(project, info);

    public static bool IsWorkspace(Project project) => project.GetMeta(InfoKey) is not null;

    public static WorkspaceInfo ReadInfo(Project project) =>
        JsonSerializer.Deserialize<WorkspaceInfo>(project.GetMeta(InfoKey)
            ?? throw new InvalidDataException($"“{project.FilePath}” isn't a workspace."))!;

    /// <summary>The details of the workspace at <paramref name="path"/>, or null when it isn't one.</summary>
    public static WorkspaceInfo? Peek(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var project = Project.Open(path);
            return IsWorkspace(project) ? ReadInfo(project) : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or SqliteException or JsonException)
        {
            return null;
        }
    }

    public void SaveInfo(WorkspaceInfo info)
    {
        Database.SetMeta(InfoKey, JsonSerializer.Serialize(info));
        Database.SetMeta("name", info.Name);
        Info = info;
    }

    /// <summary>The folder a processing job keeps its own files in, inside the files folder.</summary>
    public string JobFolder(string jobName)
    {
        var name = Safe(jobName);
        var folder = Path.Combine(Folder, "Jobs", name.Length == 0 ? "Job" : name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Points the documents' files that were under <paramref name="oldFolder"/> at the same files under this
    /// workspace's folder (after a restore or a move).
    /// </summary>
    internal void Repoint(string oldFolder)
    {
        oldFolder = Path.TrimEndingDirectorySeparator(oldFolder) + Path.DirectorySeparatorChar;
        var newFolder = Path.TrimEndingDirectorySeparator(Folder) + Path.DirectorySeparatorChar;
        if (oldFolder == newFolder) return;
        (string, object?)[] values = [("$old", oldFolder), ("$new", newFolder), ("$n", oldFolder.Length)];
        Database.Execute("UPDATE files SET path = $new || substr(path, $n + 1) WHERE substr(path, 1, $n) = $old", values);
        Database.Execute("UPDATE pages SET image_path = $new || substr(image_path, $n + 1) WHERE substr(image_path, 1, $n) = $old", values);
    }

    /// <summary>The text as a file or folder name: characters a name can't hold become underscores.</summary>
    private static string Safe(string part) => string.Concat(part.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();

    public void Dispose() => Database.Dispose();
}

/*
 * Keeps a JSON list of workspace project paths in the roaming folder and merges it with a scan of
 * the storage folders. Add and Remove each load the file, change the Known list and write it back,
 * comparing paths without regard to case. All scans every storage location plus the old root, then
 * adds any remembered path the scan missed. Read failures fall back to an empty list, and write
 * failures are ignored.
 */
using System.IO;
using System.Text.Json;
using Studio.Core;
using Studio.Core.Workspaces;

namespace Studio.App;

/// <summary>Remembers every workspace this machine has opened, so that one which searching the
/// storage locations no longer finds is still listed.</summary>
internal static class WorkspaceRegistry
{
    private static readonly string FilePath = Path.Combine(AppFolders.Roaming, "Valvarex", "workspaces.json");

    /// <summary>
    /// The file is read on each access. A Root that is missing or empty falls back to
    /// Workspace.DefaultRoot.
    /// </summary>
    private static string OldRoot
    {
        get
        {
            string? root = Load().Root;
            return string.IsNullOrEmpty(root) ? Workspace.DefaultRoot : root;
        }
    }

    public static void Add(string projectPath)
    {
        Data data = Load();
        // A path that is already known, in any letter case, leaves the file untouched.
        if (data.Known.Any(k => string.Equals(k, projectPath, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        data.Known.Add(projectPath);
        Save(data);
    }

    public static void Remove(string projectPath)
    {
        Data data = Load();
        // Every case-insensitive match is dropped, and the file is rewritten only when at least
        // one match was removed.
        if (data.Known.RemoveAll(k => string.Equals(k, projectPath, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Save(data);
        }
    }

    public static IReadOnlyList<FoundWorkspace> All()
    {
        Dictionary<string, FoundWorkspace> found = new(StringComparer.OrdinalIgnoreCase);

        // The storage locations and the older root folder.
        string[] folders = StorageLocations.All()
            .Select(location => location.Path)
            .Append(OldRoot)
            .ToArray();
        foreach (string root in folders)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            // A folder that cannot be read must not stop the rest from showing.
            try
            {
                foreach (FoundWorkspace workspace in WorkspaceList.Find(root, maxDepth: 3))
                {
                    // The dictionary ignores case, so a workspace found under two roots is listed
                    // once, and the entry from the later root wins.
                    found[workspace.ProjectPath] = workspace;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Remembered ones that searching did not find.
        foreach (string projectPath in Load().Known)
        {
            // A remembered path that can't be read is skipped for this listing but stays in the
            // file.
            if (!found.ContainsKey(projectPath) && WorkspaceList.TryRead(projectPath) is { } workspace)
            {
                found[workspace.ProjectPath] = workspace;
            }
        }
        return [.. found.Values];
    }

    private static Data Load()
    {
        try
        {
            // A missing file, a file holding JSON null, and unreadable or malformed content all
            // give an empty Data. A later Add then overwrites a corrupt file.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data()
                : new Data();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Data();
        }
    }

    private static void Save(Data data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Purely a convenience, the locations search is still the answer.
        }
    }

    /// <summary>
    /// Save writes back the Root value it loaded, so Add and Remove keep it unchanged.
    /// </summary>
    private sealed class Data
    {
        public string? Root { get; set; }
        public List<string> Known { get; set; } = [];
    }
}

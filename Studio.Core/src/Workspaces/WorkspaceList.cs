using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>A workspace found on disk: its project file and its details.</summary>
public sealed record FoundWorkspace(string ProjectPath, WorkspaceInfo Info);

/// <summary>Finds the workspaces under a folder.</summary>
public static class WorkspaceList
{
    /// <summary>The workspaces at most <paramref name="maxDepth"/> folders below <paramref name="root"/>; files folders aren't searched.</summary>
    public static IReadOnlyList<FoundWorkspace> Find(string root, int maxDepth)
    {
        var found = new List<FoundWorkspace>();
        void Search(string folder, int depth)
        {
            foreach (var file in Directory.EnumerateFiles(folder).Where(Project.IsWorkspaceFile))
                if (TryRead(file) is { } workspace) found.Add(workspace);
            if (depth >= maxDepth) return;
            foreach (var sub in Directory.EnumerateDirectories(folder))
                if (!sub.EndsWith(" Files", StringComparison.Ordinal)) Search(sub, depth + 1);
        }
        Search(root, 0);
        return found;
    }

    /// <summary>The workspace at the path, or null when there's none or it can't be read.</summary>
    public static FoundWorkspace? TryRead(string projectPath) =>
        Workspace.Peek(projectPath) is { } info ? new FoundWorkspace(Path.GetFullPath(projectPath), info) : null;
}

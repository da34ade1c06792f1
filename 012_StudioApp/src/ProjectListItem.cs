using Studio.Core.Workspaces;

namespace Studio.App;

/// <summary>A project as the start view and the home page list it: its recent entry, the workspace facts
/// read from the file when it is a workspace, and the storage location it lists under.</summary>
public sealed class ProjectListItem
{
    public required RecentProject Recent { get; init; }
    public WorkspaceInfo? Workspace { get; init; }
    public string Location { get; init; } = "";

    public string Path => Recent.Path;
    public string Name => Workspace is { Name.Length: > 0 } w ? w.Name : Recent.Name;
    public string Client => Workspace?.Client ?? "";
    public string Matter => Workspace?.Matter ?? "";
    public bool Exists => Recent.Exists;
    public bool Pinned => Recent.Pinned;
    public string LastOpenedText => Recent.LastOpened == default ? "" : Recent.LastOpenedText;

    /// <summary>The kind's label, or nothing when the recent entry doesn't say.</summary>
    public string KindText => Recent.Kind is null ? "" : ProjectKinds.Label(ProjectKinds.Parse(Recent.Kind));
}

namespace Studio.Core.Workspaces;

/// <summary>What a workspace says about itself: its name, the client and matter it is for, and the template it was made from.</summary>
public sealed record WorkspaceInfo
{
    public string Name { get; init; } = "";
    public string Client { get; init; } = "";
    public string Matter { get; init; } = "";
    /// <summary>The name of the template the workspace was made from, if any.</summary>
    public string? Template { get; init; }
    public string? Created { get; init; }
}

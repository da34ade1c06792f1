using System.Net.Http;
using System.Text.Json.Nodes;
using Studio.Relativity.Http;
using Studio.Relativity.Json;

namespace Studio.Relativity.Helpers;

/// <summary>A folder in a workspace.</summary>
public sealed record RelativityFolder(int ArtifactId, string Name, bool HasChildren)
{
    public override string ToString() => Name;
}

public static class RelativityFolders
{
    private const string Module = "/Relativity.Rest/api/Relativity.Services.Folder.IFolderModule/Folder%20Manager/";

    /// <summary>The workspace's top folder. It takes no folder ID — this is a different method from GetSubfoldersAsync, not the parameterless form of it.</summary>
    internal const string FolderManager = Module + "GetWorkspaceRootAsync";

    /// <summary>The workspace's top folder.</summary>
    /// <remarks>
    /// GetSubfoldersAsync asks about the children of one folder, so asking it for "the folder" only ever returns a folder's children.
    /// </remarks>
    public static async Task<int> GetWorkspaceRootFolderIdAsync(this RelativityClient client, int workspaceId, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        var json = await client.Http.PostJsonAsync(FolderManager, new JsonObject { ["workspaceArtifactID"] = workspaceId }, "find the workspace's top folder", cancel).ConfigureAwait(false);
        var id = ObjectValues.ArtifactId(json);
        // "is not > 0" rejects both a missing ID and zero or negative ones.
        if (id is not > 0) throw new RelativityException("Couldn't find the workspace's top folder.", "GetWorkspaceRootAsync returned no ArtifactID.", status: null);
        return id.Value;
    }

    /// <summary>The workspace's top folder, with its name.</summary>
    public static async Task<RelativityFolder> GetWorkspaceRootFolderAsync(this RelativityClient client, int workspaceId, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        var json = await client.Http.PostJsonAsync(FolderManager, new JsonObject { ["workspaceArtifactID"] = workspaceId }, "find the workspace's top folder", cancel).ConfigureAwait(false);
        return Folder(json) ?? throw new RelativityException("Couldn't find the workspace's top folder.", "GetWorkspaceRootAsync returned no ArtifactID.", status: null);
    }

    /// <summary>The subfolders directly under a folder, sorted by name.</summary>
    public static async Task<IReadOnlyList<RelativityFolder>> ListSubfoldersAsync(this RelativityClient client, int workspaceId, int folderId, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        var json = await client.Http.PostJsonAsync(Module + "GetSubfoldersAsync",
            new JsonObject { ["workspaceArtifactID"] = workspaceId, ["artifactID"] = folderId }, "list the folders", cancel).ConfigureAwait(false);
        // The answer may be a bare array or an object with a Results array; anything else gives an
        // empty list.
        var array = json as JsonArray ?? json?["Results"] as JsonArray ?? [];
        return array.Select(Folder).OfType<RelativityFolder>().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Creates a folder under a parent in a workspace, naming its parent folder. The returned artifact ID
    /// is what an import's <c>FOLDER_ID</c> column takes.
    /// </summary>
    /// <param name="parentId">The parent folder's ArtifactID — the workspace's <see cref="GetWorkspaceRootFolderIdAsync"/> for its top folder.</param>
    public static async Task<RelativityFolder> CreateFolderAsync(this RelativityClient client, int workspaceId, int parentId, string name, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var body = new JsonObject
        {
            ["workspaceArtifactID"] = workspaceId,
            // A folder's parent relation is "ParentFolder", not "Parent".
            ["folder"] = new JsonObject { ["Name"] = name.Trim(), ["ParentFolder"] = new JsonObject { ["ArtifactID"] = parentId } },
        };
        var json = await client.Http.PostJsonAsync(Module + "CreateSingleAsync", body, "make the folder", cancel).ConfigureAwait(false);
        // CreateSingle returns the artifact ID as a bare number, not a wrapper object.
        var id = json is JsonValue v && v.TryGetValue<int>(out var n) ? n : ObjectValues.ArtifactId(json).GetValueOrDefault();
        if (id is not > 0) throw new RelativityException("Relativity didn't make the folder.", "CreateSingleAsync returned no ArtifactID.", status: null);
        // A new folder is reported with no children without asking the server.
        return new RelativityFolder(id, name.Trim(), false);
    }

    internal static RelativityFolder? Folder(JsonNode? node)
    {
        if (node is not JsonObject obj) return null;
        var id = ObjectValues.ArtifactId(obj);
        if (id is not > 0) return null;
        // A missing HasChildren counts as true, so a tree view still offers to expand the folder
        // and finds out by listing it.
        return new RelativityFolder(id.Value, ObjectValues.String(obj["Name"]) ?? "", ObjectValues.Bool(obj["HasChildren"]) ?? true);
    }
}

using System.IO;
using System.Text.Json;
using Studio.Core;

namespace Studio.App;

/// <summary>
/// What the Relativity window chose last time, kept per user so the next visit starts from it: the
/// connection and workspace, the Get page's fields and folders, the load's staging folders and
/// column maps, and the production check's privilege field and withheld values.
/// </summary>
public sealed class RelativityRecent
{
    private static readonly string DefaultPath = Path.Combine(AppFolders.Roaming, "Valvarex", "relativity-recent.json");

    public string? Connection { get; set; }

    /// <summary>The workspace used last, by connection name.</summary>
    public Dictionary<string, string> Workspaces { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> GetFields { get; set; } = [];
    public string? GetTextField { get; set; }
    public bool GetNatives { get; set; }
    public string? FilesFolder { get; set; }

    public string? StagingFolder { get; set; }
    public string? StagingServerPath { get; set; }

    /// <summary>Each saved load map, under <see cref="MapKey"/>: project column to Relativity field name, "" for not sent.</summary>
    public Dictionary<string, Dictionary<string, string>> LoadMaps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string? PrivilegeField { get; set; }
    public List<string> WithheldValues { get; set; } = [];

    public static string MapKey(string connection, string workspace) => connection + " | " + workspace;

    public string? WorkspaceFor(string? connection) =>
        connection is not null && Workspaces.TryGetValue(connection, out var name) ? name : null;

    /// <summary>A missing or unreadable file starts afresh.</summary>
    public static RelativityRecent Load(string? path)
    {
        path ??= DefaultPath;
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<RelativityRecent>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>Not being able to write it loses only the remembered choices.</summary>
    public void Save(string? path)
    {
        path ??= DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

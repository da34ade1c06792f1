using System.IO;
using System.Text.Json;
using Studio.Core;

namespace Studio.App;

/// <summary>
/// A project the reviewer opened before.
/// </summary>
public sealed class RecentProject
{
    /// <summary>Where the file is.</summary>
    public required string Path { get; set; }
    /// <summary>When it was last opened.</summary>
    public DateTime LastOpened { get; set; }
    /// <summary>Kept on the list however many other projects are opened.</summary>
    public bool Pinned { get; set; }
    /// <summary>The project's kind, when it was given.</summary>
    public string? Kind { get; set; }

    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    /// <summary>
    /// This checks the disk each time it is read.
    /// </summary>
    public bool Exists => File.Exists(Path);
    /// <summary>Earlier today shows the time; anything older shows the date.</summary>
    public string LastOpenedText => LastOpened.Date == DateTime.Today
        ? $"Today, {LastOpened:t}"
        : LastOpened.ToString("MMMM d");
}

/// <summary>
/// The reviewer's recent projects, kept beside the other per-user data so the front door can offer
/// them again without searching the disk.
/// </summary>
public static class RecentProjects
{
    private static readonly string FilePath = System.IO.Path.Combine(AppFolders.Roaming, "Valvarex", "recent.json");
    private const int MaxUnpinned = 20;

    /// <summary>What's on the list.</summary>
    public static List<RecentProject> Load()
    {
        try
        {
            // A missing, unreadable or corrupt file, or one holding a JSON null, gives an empty
            // list rather than an error.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<RecentProject>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Records a project as just opened.</summary>
    public static void Touch(string path, ProjectKind? kind = null)
    {
        var list = Load();
        // Paths are matched ignoring case, as Windows paths are, so the same project opened with
        // different casing keeps one entry.
        var existing = list.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new RecentProject { Path = path };
            list.Add(existing);
        }
        existing.LastOpened = DateTime.Now;
        // Passing no kind keeps the kind recorded earlier.
        if (kind is not null)
        {
            existing.Kind = kind.ToString();
        }
        Save(list);
    }

    /// <summary>Pins or unpins a project.</summary>
    public static void SetPinned(string path, bool pinned)
    {
        var list = Load();
        var existing = list.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // Unpinning a project that isn't listed changes nothing and writes no file.
            if (!pinned)
            {
                return;
            }
            existing = new RecentProject { Path = path };
            list.Add(existing);
        }
        existing.Pinned = pinned;
        Save(list);
    }

    /// <summary>Takes a project off the list, for one that has been moved or deleted.</summary>
    public static void Remove(string path)
    {
        var list = Load();
        list.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        Save(list);
    }

    private static void Save(List<RecentProject> list)
    {
        // All pinned projects are kept. Only the 20 most recently opened unpinned ones survive,
        // and the result is sorted newest first. With 25 unpinned, the 5 oldest are dropped on
        // this save.
        var keep = list.Where(r => r.Pinned)
            .Concat(list.Where(r => !r.Pinned).OrderByDescending(r => r.LastOpened).Take(MaxUnpinned))
            .OrderByDescending(r => r.LastOpened)
            .ToList();
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(keep, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

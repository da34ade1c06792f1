using System;
using System.IO;
using System.Linq;
using Studio.Core;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// Keeps one JSON file per script entry under the roaming folder; every file error is swallowed so
/// that remembering never gets in the way of the script.
/// </summary>
public static class ScriptSettingsMemory
{
    private static readonly string Folder = Path.Combine(AppFolders.Roaming, "Valvarex", "Script settings");

    private static string FileFor(ScriptEntry entry)
    {
        // Every character the file system rejects becomes an underscore, so two ids that differ
        // only in such characters share one file.
        var name = new string([.. entry.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);

        return Path.Combine(Folder, name + ".json");
    }

    /// <summary>
    /// Scripts with no options (GetOptions returns null) are skipped and leave no file behind; an
    /// existing file is overwritten whole.
    /// </summary>
    public static void Remember(ScriptEntry entry, Script script)
    {
        var options = script.GetOptions();
        if (options is null) return;

        try
        {
            // The folder may not exist on first use; CreateDirectory does nothing when it already
            // does.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileFor(entry), OptionsJson.Write(options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The state this remembers is a convenience; a write that cannot happen (a full
            // disk, a locked file) is not a reason to fail.
        }
    }

    /// <summary>
    /// Reads the stored values into the options the script already holds. With no file, or a file
    /// that fails to read, those options stay as they were.
    /// </summary>
    public static void Restore(ScriptEntry entry, Script script)
    {
        var options = script.GetOptions();
        if (options is null) return;

        var file = FileFor(entry);
        // A missing file is the usual first-run case and is not an error, so it returns before the
        // try.
        if (!File.Exists(file)) return;

        try
        {
            OptionsJson.Read(File.ReadAllText(file), options);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                      or NotSupportedException or InvalidOperationException)
        {
            // A file this no longer reads is a file this does not use; the script keeps
            // the defaults it would have had with no history at all.
        }
    }
}

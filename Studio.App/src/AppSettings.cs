using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Core;
using Studio.Formats;
using Studio.Imaging;
using Studio.Natives.Scripts;
using Studio.Scripting;

namespace Studio.App;

/// <summary>What the user asked for in the File ▸ Options dialog.</summary>
public sealed class AppSettings {
    /// <summary>Where the settings are kept.</summary>
    public static string FilePath { get; set; } =
        Path.Combine(AppFolders.Roaming, "Valvarex", "settings.json");

    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    /// <summary>
    /// Filled on first use of Current and replaced by whichever instance saves successfully, so a
    /// new object only takes over after Save.
    /// </summary>
    private static AppSettings? _current;

    /// <summary>The settings the rest of the program is using.</summary>
    public static AppSettings Current => _current ??= Load();

    public bool SortByDocIdOnOpen { get; set; }
    public bool NavCollapsed { get; set; }
    public int MaxThreads { get; set; }
    public bool DetailedLog { get; set; }
    public bool RibbonExpanded { get; set; }
    public bool ExplorerHidden { get; set; }

    /// <summary>Works the way a show/hide menu item checks and unchecks.</summary>
    [JsonIgnore]
    public bool ShowExplorer { get => !ExplorerHidden; set => ExplorerHidden = !value; }
    public bool RailNamesShown { get; set; }

    /// <summary>
    /// Same inversion as ShowExplorer; the rail starts collapsed because RailNamesShown defaults to
    /// false.
    /// </summary>
    [JsonIgnore]
    public bool RailCollapsed { get => !RailNamesShown; set => RailNamesShown = !value; }
    public bool HomeAsList { get; set; }
    public bool SortFieldLists { get; set; }
    public string? TranscriptionModel { get; set; }
    public string? SpeechChoice { get; set; }
    public bool EarlyVersions { get; set; }
    public string? PendingUpdateVersion { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedUpdate { get; set; }
    public string? LastRunVersion { get; set; }
    public bool HidePinTip { get; set; }
    public string? WindowBounds { get; set; }
    public bool OpenEventLogAfterProblems { get; set; } = true;
    public bool ShowBrowser { get; set; } = true;
    public List<string> FavoritePages { get; set; } = [];
    public List<string> RecentPages { get; set; } = [];
    public int PdfPictureDpi { get; set; } = 300;
    public string SharedScriptsFolder { get; set; } = "";
    public List<string> FavoriteScripts { get; set; } = [];
    public string HelperFolder { get; set; } = "";
    public int HasTextMinimum { get; set; } = 1;
    public string LogFolder { get; set; } = "";
    public string TempFolder { get; set; } = "";
    public bool RibbonPinned { get; set; } = true;
    public bool ShowProperties { get; set; } = true;
    public double JobBottomHeight { get; set; } = 170;
    public int FolderDigits { get; set; } = 4;
    public List<string> ExtraNativeNames { get; set; } = [];
    public List<string> ExtraTextNames { get; set; } = [];
    public List<string> RecentImportFolders { get; set; } = [];
    public string SupportEmail { get; set; } = "";
    public string UpdateFeed { get; set; } = "";
    public bool SendErrorReports { get; set; } = true;
    public bool WindowMaximized { get; set; } = true;

    /// <summary>Reads the settings, or gives defaults if none have been saved yet.</summary>
    public static AppSettings Load() {
        try {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            /* a damaged file doesn't stop the program starting */
        }
        return new();
    }

    /// <summary>Saves the settings and makes them take effect.</summary>
    public bool Save() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
            _current = this;
            Apply();
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>Windows' own temporary folder, so it can be put back.</summary>
    static string? _windowsTemp;

    /// <summary>Points the program's temporary files at one folder, or back again.</summary>
    static void UseTempFolder(string folder) {
        // The value found the first time is kept for good, so later calls can restore it even
        // after TMP has been pointed at our own folder.
        _windowsTemp ??= Environment.GetEnvironmentVariable("TMP") ?? Path.GetTempPath();
        // A folder that is blank or no longer exists falls back to the Windows value rather than
        // leaving TMP unchanged.
        var wanted = !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder.Trim())
            ? folder.Trim() : _windowsTemp;
        Environment.SetEnvironmentVariable("TMP", wanted);
        Environment.SetEnvironmentVariable("TEMP", wanted);
    }

    /// <summary>Remembers a folder an import was read from, most recent first.</summary>
    public static void RememberImportFolder(string folder) {
        if (string.IsNullOrWhiteSpace(folder)) return;
        var settings = Current;
        // Case-insensitive so the same folder typed with other capitals is moved to the front, not
        // listed twice.
        settings.RecentImportFolders.RemoveAll(
            f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
        settings.RecentImportFolders.Insert(0, folder);
        // Keeps at most 10 folders; with 12 entries, RemoveRange(10, 2) drops the two oldest.
        if (settings.RecentImportFolders.Count > 10)
            settings.RecentImportFolders.RemoveRange(10, settings.RecentImportFolders.Count - 10);
        settings.Save();
    }

    /// <summary>The folders that are still there, most recent first.</summary>
    public static IEnumerable<string> ImportFolders =>
        Current.RecentImportFolders.Where(Directory.Exists);

    /// <summary>Applies the settings to the areas of the program they control.</summary>
    public void Apply() {
        // Out-of-range values are pinned rather than refused, e.g. 50 becomes 72 and 2400 becomes
        // 1200.
        PageReader.StandardPdfDpi = Math.Clamp(PdfPictureDpi, 72, 1200);

        // Taking off the ones this app put up in an earlier version, so File
        // Explorer no longer offers old loadfiles as a way of "opening" a document.
        FileAssociation.RemoveLoadFileLinks();
        ScriptLibrary.SharedFolder = string.IsNullOrWhiteSpace(SharedScriptsFolder)
            ? null : SharedScriptsFolder.Trim();
        // Negative counts are passed on as 0.
        Performance.MaxThreads = Math.Max(0, MaxThreads);
        TextFromNatives.MinimumCharacters = Math.Max(1, HasTextMinimum);
        VolumeOptions.DefaultSubfolderDigits = Math.Clamp(FolderDigits, 1, 9);

        // Copies the lists so later edits to these settings don't reach the import rules until the
        // next Apply.
        ImportSettings.ExtraNames[ColumnRole.NativePath] = ExtraNativeNames.ToList();
        ImportSettings.ExtraNames[ColumnRole.TextPath] = ExtraTextNames.ToList();

        // The log folder is null unless detailed logging is on; a blank LogFolder uses the folder
        // of the error log.
        AppEventLog.LogFolder = DetailedLog
            ? string.IsNullOrWhiteSpace(LogFolder)
                ? Path.GetDirectoryName(ErrorLog.FilePath)
                : LogFolder.Trim()
            : null;
        UseTempFolder(TempFolder);
    }
}

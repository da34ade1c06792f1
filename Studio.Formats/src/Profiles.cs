using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Formats;

/// <summary>A load file's export spec (.begexport) — column list and formatting options.</summary>
public sealed class ExportProfile
{
    [JsonPropertyOrder(-3)] public string? Format { get; set; }                  // "<App>.ExportProfile" — namespaced per app so another's file is rejected
    [JsonPropertyOrder(-2)] public int Version { get; set; }
    public string? Name { get; set; }
    public string? VolumeName { get; set; }
    public bool WriteData { get; set; }
    public DataFileKind DataKind { get; set; }
    public CharsProfile Chars { get; set; } = null!;
    public string DataExtension { get; set; } = null!;
    public List<ExportColumn>? Columns { get; set; } // null or empty → use the project's defaults
    public string DateFormat { get; set; } = null!;
    public string TimeFormat { get; set; } = null!;
    public string YesText { get; set; } = null!;
    public string NoText { get; set; } = null!;
    public List<ImageFileKind>? ImageFiles { get; set; }
    public ImageFileOptions ImageOptions { get; set; } = null!;
    public bool WriteControlList { get; set; }
    public EdrmOptions Edrm { get; set; } = null!;
    public int ImageCodePage { get; set; }
    public bool CopyFiles { get; set; }
    public bool CopyImages { get; set; }
    public bool CopyNatives { get; set; }
    public bool CopyText { get; set; }
    public bool RedactSpreadsheets { get; set; }
    public int FilesPerFolder { get; set; }
    public PathStyle PathStyle { get; set; }
    public VolumeOptions Volume { get; set; } = null!;

    public static ExportProfile From(string name, ExportSettings s, bool keepColumns = true) => new()
    {
        Format = FormatName, Version = 1,
        Name = name, VolumeName = s.VolumeName, WriteData = s.WriteData, DataKind = s.DataKind,
        Chars = CharsProfile.From(s.DataFormat), DataExtension = s.DataExtension,
        Columns = keepColumns ? [.. s.Columns] : null,
        DateFormat = s.DateFormat, TimeFormat = s.TimeFormat, YesText = s.YesText, NoText = s.NoText,
        ImageFiles = [.. s.ImageFiles.Order()], ImageOptions = s.ImageOptions, WriteControlList = s.WriteControlList, Edrm = s.Edrm,
        ImageCodePage = s.ImageEncoding.CodePage,
        CopyFiles = s.CopyFiles, CopyImages = s.CopyImages, CopyNatives = s.CopyNatives, CopyText = s.CopyText,
        RedactSpreadsheets = s.RedactSpreadsheets, FilesPerFolder = s.FilesPerFolder, PathStyle = s.PathStyle,
        Volume = s.Volume.IsDefault ? null : s.Volume.Clone()
    };

    public void ApplyTo(ExportSettings s, Core.Storage.Project project)
    {
        s.VolumeName = VolumeName;
        s.WriteData = WriteData;
        s.DataKind = DataKind;
        s.DataFormat = Chars.ToFormat();
        s.DataExtension = DataExtension;
        // An empty or missing column list falls back to the project's defaults rather than
        // exporting no columns, so a profile saved with keepColumns false adapts to whichever
        // project loads it.
        s.Columns = Columns is { Count: > 0 } ? [.. Columns] : ExportSettings.DefaultColumns(project);
        s.DateFormat = DateFormat;
        s.TimeFormat = TimeFormat;
        s.YesText = YesText;
        s.NoText = NoText;
        s.ImageFiles = [.. ImageFiles];
        s.ImageOptions = ImageOptions ?? new ImageFileOptions();
        s.WriteControlList = WriteControlList;
        s.Edrm = Edrm ?? new EdrmOptions();
        s.ImageEncoding = LoadFileProfiles.EncodingFor(ImageCodePage, noBom: false);
        s.CopyFiles = CopyFiles;
        s.CopyImages = CopyImages;
        s.CopyNatives = CopyNatives;
        s.CopyText = CopyText;
        s.RedactSpreadsheets = RedactSpreadsheets;
        s.FilesPerFolder = FilesPerFolder;
        s.PathStyle = PathStyle;
        // The volume options are cloned so later edits to the settings never reach back into this
        // profile; a profile saved with default volume options carries null and gets fresh
        // defaults here.
        s.Volume = Volume?.Clone() ?? new VolumeOptions();
    }

    public const string FileExtension = ".begexport";

    /// <summary>What kind of JSON this is — each app's profile format clearly its own.</summary>
    internal const string FormatName = "ID.Workbench.ExportProfile";
}

/// <summary>Saving, finding and loading load-file profiles — the "I've done this before" helper (.begimport / .begexport).</summary>
public static class LoadFileProfiles
{
    private static readonly JsonSerializerOptions Json = new();

    public static string DefaultFolder { get; set; } = Directory.GetCurrentDirectory();

    public static string ImportFolder => Path.Combine(DefaultFolder, "Import");
    public static string ExportFolder => Path.Combine(DefaultFolder, "Export");

    /// <summary>The encoding for a code page — the common ones in TextEncodings, anything else from the system.</summary>
    internal static Encoding EncodingFor(int codePage, bool noBom)
    {
        // Code page 65001 is handled before the common list so the caller's BOM choice decides
        // between the two UTF-8 encodings instead of whichever one the list holds first.
        if (codePage == 65001) return noBom ? TextEncodings.Utf8NoBom : TextEncodings.Utf8; // the BOM matters
        var listed = TextEncodings.Common.FirstOrDefault(e => e.CodePage == codePage);
        if (listed is not null) return listed;
        // A code page the system can't supply falls back to UTF-8 rather than failing the whole
        // profile load.
        try { return Encoding.GetEncoding(codePage); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException) { return TextEncodings.Utf8; }
    }

    public static string ToJson(ImportProfile p) => JsonSerializer.Serialize(p, Json);
    public static string ToJson(ExportProfile p) => JsonSerializer.Serialize(p, Json);

    public static ImportProfile ImportFromJson(string json) => Read<ImportProfile>(json, "ID.Workbench.ImportProfile", "an import profile",
        p => p.Format, p => p.Columns ??= []);

    public static ExportProfile ExportFromJson(string json) => Read<ExportProfile>(json, ExportProfile.FormatName, "an export profile",
        p => p.Format, p => { p.Chars ??= new CharsProfile(); p.ImageFiles ??= []; });

    static T Read<T>(string json, string format, string what, Func<T, string?> formatOf, Action<T> fix) where T : class
    {
        T profile;
        try { profile = JsonSerializer.Deserialize<T>(json, Json)!; }
        catch (JsonException ex) { throw new InvalidDataException("This isn't " + what + ", or it is damaged.", ex); }
        // A file that parses as JSON but carries another format name, or a JSON null, is rejected,
        // so one app's profile or an unrelated JSON file never loads as this one.
        if (profile is null || formatOf(profile) != format) throw new InvalidDataException("This isn't " + what + ".");
        // Fills gaps that JSON may leave null and that ApplyTo or later readers would otherwise
        // dereference.
        fix(profile);
        return profile;
    }

    public static ImportProfile LoadImport(string nameOrPath) => ImportFromJson(File.ReadAllText(Locate(nameOrPath, ImportFolder, ".begimport")));

    /// <summary>A path or saved profile of that name wins; failing both, the built-in export profile of that name.</summary>
    public static ExportProfile LoadExport(string nameOrPath)
        => !File.Exists(nameOrPath) && !File.Exists(PathFor(ExportFolder, nameOrPath, ExportProfile.FileExtension))
           && BuiltIn(nameOrPath) is { } b ? b
           : ExportFromJson(File.ReadAllText(Locate(nameOrPath, ExportFolder, ExportProfile.FileExtension)));

    /// <summary>
    /// Saving under a name whose safe form matches an existing file replaces that file, since
    /// PathFor maps both to the same path.
    /// </summary>
    public static string Save(ImportProfile p, string? path = null) => Write(path ?? PathFor(ImportFolder, p.Name, ".begimport"), ToJson(p));
    public static string Save(ExportProfile p, string? path = null) => Write(path ?? PathFor(ExportFolder, p.Name, ExportProfile.FileExtension), ToJson(p));

    public static IReadOnlyList<ImportProfile> ListImport() => List(ImportFolder, ".begimport", ImportFromJson);

    /// <summary>The built-ins that weren't saved under the same name (case aside — filenames), then the saved profiles.</summary>
    public static IReadOnlyList<ExportProfile> ListExport()
    {
        var saved = List(ExportFolder, ExportProfile.FileExtension, ExportFromJson);
        // A saved profile hides the built-in of the same name, compared case-insensitively because
        // the saved file's name is what decides the clash.
        var all = new List<ExportProfile>(BuiltInExport.Where(b => !saved.Any(s => string.Equals(s.Name, b.Name, StringComparison.OrdinalIgnoreCase))));
        all.AddRange(saved);
        return all;
    }

    public static void DeleteImport(string name) => Delete(PathFor(ImportFolder, name, ".begimport"));
    public static void DeleteExport(string name) => Delete(PathFor(ExportFolder, name, ExportProfile.FileExtension));

    /// <summary>Ready-made export profiles the apps ship with. Fixed: not saved, not deleted; <see cref="LoadExport"/> finds them by name.</summary>
    public static IReadOnlyList<ExportProfile> BuiltInExport { get; } = [];

    /// <summary>
    /// Returns a copy made by a JSON round trip, so changes to a loaded built-in never alter the
    /// shared list.
    /// </summary>
    static ExportProfile? BuiltIn(string name)
        => BuiltInExport.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { } p
           ? ExportFromJson(ToJson(p)) : null;

    /// <summary>The saved import profile that fits the header — the last one written when several do.</summary>
    public static ImportProfile? FindFor(IEnumerable<string> header)
    {
        // The header is materialised once because Fits runs against every saved profile.
        var names = header.ToList();
        // ListImport returns oldest write first, so LastOrDefault picks the newest profile among
        // several that fit.
        return ListImport().LastOrDefault(p => p.Fits(names));
    }

    /// <summary>A name made safe to use as a filename.</summary>
    public static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid filename characters become hyphens, and leading or trailing spaces and dots are
        // removed; for example " a/b. " becomes "a-b". A name left empty becomes "Profile".
        var safe = new string(name.Trim().Select(c => bad.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
        return safe.Length > 0 ? safe : "Profile";
    }

    public static string PathFor(string folder, string name, string extension) => Path.Combine(folder, SafeName(name) + extension);

    /// <summary>A full or relative path as given; otherwise a name in the saved-profiles folder, extension added.</summary>
    static string Locate(string nameOrPath, string folder, string extension)
    {
        // An existing path is used exactly as given, so a relative path resolves against the
        // current directory, not the profiles folder.
        if (File.Exists(nameOrPath)) return nameOrPath;
        var named = PathFor(folder, nameOrPath, extension);
        if (File.Exists(named)) return named;
        throw new FileNotFoundException("There's no saved profile called “" + nameOrPath + "”.", nameOrPath);
    }

    static string Write(string path, string json)
    {
        // Creates the folder first so saving into a not-yet-existing Import or Export folder
        // succeeds; the full path is taken so a bare filename still has a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written as UTF-8 without a BOM.
        File.WriteAllText(path, json, new UTF8Encoding(false));
        return path;
    }

    /// <summary>The folder's profile files, oldest write first — so resaving a profile moves it to the end, and "FindFor" ties go to the newer one.</summary>
    static IReadOnlyList<T> List<T>(string folder, string extension, Func<string, T> read)
    {
        if (!Directory.Exists(folder)) return [];
        var found = new List<(DateTime When, T Profile)>();
        foreach (var file in Directory.EnumerateFiles(folder, "*" + extension))
        {
            // Unreadable, locked or foreign files are skipped one by one, so a single bad file
            // leaves the rest of the list intact.
            try { found.Add((File.GetLastWriteTimeUtc(file), read(File.ReadAllText(file)))); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { } // a stray or damaged file shouldn't hide the rest
        }
        return [.. found.OrderBy(p => p.When).Select(p => p.Profile)];
    }

    static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Studio.Qc;

/// <summary>A profile's entry for one check: which check, whether it runs, and its settings.</summary>
public sealed class QcProfileCheck
{
    public required string Id { get; set; }
    public bool Enabled { get; set; } = true;
    public JsonObject? Options { get; set; }
}

/// <summary>
/// A saved set of checks and their settings, so a team runs the same QC every time
/// ("Force-majeure amendments", "Departmental delivery standard").
/// </summary>
/// <remarks>
/// Only what makes a run repeatable is saved - which checks, with which options. The report's
/// name, footer text and accent colour travel with <see cref="QcReportWriter.DefaultContext"/>
/// instead, so one profile does not pin one firm's branding on every delivery.
/// </remarks>
public sealed class QcProfile
{
    /// <summary>Extension for saved profile files.</summary>
    public const string FileExtension = ".begqc";

    internal const string FormatName = "ID.Workbench.QcProfile";
    internal const int CurrentVersion = 1;

    /// <summary>'ID.Workbench.QcProfile'.</summary>
    [JsonPropertyOrder(-3)]
    public string Format { get; set; } = FormatName;

    [JsonPropertyOrder(-2)]
    public int Version { get; set; } = CurrentVersion;

    /// <summary>Shown in the run list.</summary>
    public string Name { get; set; } = "QC profile";

    public string? Description { get; set; }

    public List<QcProfileCheck> Checks { get; set; } = new();

    /// <summary>The standard set, each check on with its default options.</summary>
    public static QcProfile Default(string name = "Standard QC") =>
        FromChecks(name, QcChecks.CreateAll());

    /// <summary>Captures a configuration the person has just set up.</summary>
    public static QcProfile FromChecks(string name, IEnumerable<IQcCheck> checks,
        IEnumerable<string>? enabledIds = null)
    {
        // Null means "use each check's default". An empty list means every check is off. Ids are
        // matched without regard to case.
        var enabled = enabledIds == null
            ? null
            : new HashSet<string>(enabledIds, StringComparer.OrdinalIgnoreCase);
        return new QcProfile
        {
            Name = name,
            Checks = checks.Select(c => new QcProfileCheck
            {
                Id = c.Id,
                Enabled = enabled?.Contains(c.Id) ?? c.OnByDefault,
                Options = c.SaveOptions(),
            }).ToList(),
        };
    }

    /// <summary>The checks this profile turns on, with their settings applied.</summary>
    public IReadOnlyList<IQcCheck> CreateChecks(bool includeDisabled = false)
    {
        var result = new List<IQcCheck>();
        foreach (var entry in Checks)
        {
            if (!entry.Enabled && !includeDisabled)
                continue;
            // Ids the app doesn't recognise are skipped silently. UnknownChecks is where they show
            // up.
            var check = QcChecks.Create(entry.Id);
            if (check == null)
                continue;
            // A clone - the options node belongs to the profile, not to this run.
            check.LoadOptions(entry.Options?.DeepClone() as JsonObject);
            result.Add(check);
        }

        // When disabled checks are included, checks the profile never mentions are appended with
        // default options, so the list covers every known check.
        if (includeDisabled)
            result.AddRange(QcChecks.CreateAll().Where(c => !Checks.Any(e =>
                string.Equals(e.Id, c.Id, StringComparison.OrdinalIgnoreCase))));
        return result;
    }

    [JsonIgnore]
    public IEnumerable<string> EnabledIds =>
        Checks.Where(c => c.Enabled).Select(c => c.Id);

    /// <summary>Entries this version of the app does not know about - a newer profile, or a typo.</summary>
    [JsonIgnore]
    public IEnumerable<string> UnknownChecks =>
        Checks.Where(c => QcChecks.Create(c.Id) == null).Select(c => c.Id);

    public string ToJson() => JsonSerializer.Serialize(this, QcJson.Options);

    public static QcProfile FromJson(string json)
    {
        QcProfile? profile;
        try
        {
            profile = JsonSerializer.Deserialize<QcProfile>(json, QcJson.Options);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("This isn't a QC profile, or it is damaged.", e);
        }
        // The Format marker is compared exactly. A JSON file that merely parses as this shape is
        // still rejected.
        if (profile == null || profile.Format != FormatName)
            throw new InvalidDataException("This isn't a QC profile.");
        // Older or equal versions are accepted. Only a newer version is refused, because it may
        // carry settings this build would drop.
        if (profile.Version > CurrentVersion)
            throw new InvalidDataException(
                "This QC profile was saved by a newer version of the app. Update it to use the profile.");
        // Guards against "Checks": null in the file, which deserialisation would otherwise leave
        // as a null list.
        profile.Checks ??= new();
        return profile;
    }

    public void Save(string path)
    {
        // The path is made full first so that a bare file name still yields a folder, and the
        // folder is created if it is missing.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        // UTF-8 is written without a byte-order mark.
        File.WriteAllText(path, ToJson(), new UTF8Encoding(false));
    }

    public static QcProfile Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("No QC profile at " + path + ".", path);
        return FromJson(File.ReadAllText(path));
    }
}

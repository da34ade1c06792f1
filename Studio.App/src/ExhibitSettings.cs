using System.IO;
using System.Linq;
using System.Text.Json;

using Studio.Core;
using Studio.Imaging;
using Studio.Imaging.Scripts;

namespace Studio.App;

/// <summary>
/// Remembers the choices for exhibit stamping.
///
/// <para>The restrained choices are the defaults: the words wait for the click, the
/// number is saved in the document, and the originals are never replaced.</para>
///
/// <para>One set of defaults rather than one per window, because the case is the case
/// wherever it is open.</para>
/// </summary>
internal sealed class ExhibitSettings
{
    /// <summary>
    /// The settings file lives in the roaming profile, so there is one file per user and not one
    /// per window or machine.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppFolders.Roaming, "Valvarex", "Exhibit stamp settings.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>Set when the user has tailored the style: it travels with the settings
    /// rather than being looked up by name (so a custom letterhead is not lost when the
    /// name is not registered, and so customising a preset does not quietly replace it).</summary>
    public ExhibitDesign? Design { get; set; }

    /// <summary>Which name the letterhead uses, when it is not one of the tailored ones.</summary>
    public string StyleName { get; set; } = "Exhibit sticker";

    /// <summary>The design these settings apply, copied so that callers may adjust it.</summary>
    public ExhibitDesign CurrentDesign()
    {
        // A tailored design comes first, then the named preset, then the first built-in design. A
        // style name that no longer resolves still gives a design to stamp with.
        return (Design ?? ExhibitPresets.Find(StyleName) ?? ExhibitDesign.BuiltIn[0]).Copy();
    }

    /// <summary>The case the exhibits belong to.</summary>
    public string Case { get; set; } = "";

    /// <summary>Builds the script these settings describe.</summary>
    public ExhibitStamps ScriptFor(ExhibitDesign design)
    {
        ExhibitStamps stamps = new();
        ExhibitStamps.Options options = stamps.Settings;

        options.Use(design);

        options.StartAt = StartAt.Trim();
        options.Case = Case.Trim();
        options.Witness = Witness.Trim();
        options.Date = Date.Trim();
        options.Reporter = Reporter.Trim();

        // When saving is off, the field name is passed as empty rather than as the remembered
        // name, which is kept for the next time saving is switched on.
        options.SaveNumberIn = SaveNumber ? SaveField.Trim() : "";
        options.ColourAsJpeg = ColourAsJpeg;
        options.BrandNow = BrandNow;
        options.ReplaceOriginals = Replace;
        options.OutputFolder = Folder.Trim();

        return stamps;
    }

    /// <summary>Where the next document starts, where that can be said from here.</summary>
    public string NextLabel(ExhibitDesign design)
    {
        // Whatever the viewer gave takes the place of the start number, as long as it is not
        // blank.
        if (NextInViewer.Trim().Length > 0)
        {
            return NextInViewer.Trim();
        }

        // A table does not know its own value until it is read along: it is said in the
        // viewer rather than here.
        return design.Numbering != ExhibitNumbering.FromField
            ? ExhibitNumbers.Label(ExhibitNumbers.ParseStart(StartAt) ?? 1, design)
            : "";
    }

    /// <summary>The number that follows <paramref name="label"/> at <paramref name="design"/>.</summary>
    public static string After(string label, ExhibitDesign design)
    {
        string value = label.Trim();

        // The prefix and the suffix are removed without regard to case, so that "ex. 12" and "EX.
        // 12" both leave "12" to parse.
        if (design.Prefix.Length > 0 && value.StartsWith(design.Prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            value = value[design.Prefix.Length..];
        }

        if (design.Suffix.Length > 0 && value.EndsWith(design.Suffix, System.StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^design.Suffix.Length];
        }

        // An empty label or one that cannot be parsed gives "", so the caller has no next label to
        // show rather than a wrong one.
        if (value.Length == 0 || ExhibitNumbers.ParseStart(value) is not long number)
        {
            return "";
        }

        ExhibitDesign next = design.Copy();
        // A label made only of ASCII letters counts on as letters, and anything else as a number.
        // That way "B" follows on with letters even when the design was set to number.
        next.Numbering = value.All(char.IsAsciiLetter) ? ExhibitNumbering.Letters : ExhibitNumbering.Numbers;

        // A number that was typed with its zeros keeps them, so that the counter sorts.
        if (next.Numbering == ExhibitNumbering.Numbers)
        {
            // Zeros are kept only when the label was typed with a leading zero: "007" gives at
            // least three digits, so the next label is "008", while "7" keeps the design's own
            // digit count.
            next.Digits = System.Math.Max(design.Digits, value.Length > 1 && value[0] == '0' ? value.Length : 0);
        }

        return ExhibitNumbers.Label(number + 1, next);
    }

    public static ExhibitSettings Load()
    {
        try
        {
            if (File.Exists(FilePath) &&
                System.Text.Json.JsonSerializer.Deserialize<ExhibitSettings>(File.ReadAllText(FilePath), Json) is { } settings)
            {
                // A file may hold null where a string is expected. Each null is brought back to
                // its default so that the Trim calls in ScriptFor and NextLabel cannot throw.
                settings.StyleName ??= "";
                settings.Case ??= "";
                settings.Witness ??= "";
                settings.Date ??= "";
                settings.Reporter ??= "";
                settings.StartAt ??= "1";
                settings.NextInViewer ??= "";
                settings.SaveField ??= "Exhibit";
                settings.Folder ??= "";

                // Settings saved by an earlier version had the save off: they are brought
                // to the current defaults once.
                if (settings.DefaultsVersion < 1)
                {
                    settings.SaveNumber = true;

                    // A field left blank under the old save would switch saving on with nowhere to
                    // save the number, so it is given the default name.
                    if (settings.SaveField.Trim().Length == 0)
                    {
                        settings.SaveField = "Exhibit";
                    }

                    // The version is raised only in memory. The file keeps the old version until
                    // the next save, so the upgrade runs again on each load until then.
                    settings.DefaultsVersion = 1;
                }

                // Copied so that editing the style in the window cannot reach the settings
                // until they are applied.
                settings.Design = settings.Design is null ? null : ExhibitDesign.FromJson(settings.Design.ToJson());
                return settings;
            }
        }
        catch (System.Exception exception) when (exception is System.UnauthorizedAccessException or IOException or JsonException or InvalidDataException)
        {
            // A settings file that cannot be read is replaced by the next save rather than
            // stopping stamping.
        }

        return new ExhibitSettings();
    }

    /// <summary>The version at which these defaults were last reviewed: a file saved
    /// under an older one is brought up to it on loading.</summary>
    public int DefaultsVersion { get; set; }

    public bool BrandNow { get; set; }
    public string Date { get; set; } = "";

    public string Folder { get; set; } = "";

    public bool ColourAsJpeg { get; set; } = true;

    public bool Replace { get; set; }

    public string Reporter { get; set; } = "";

    /// <summary>The next label as given in the viewer: when it is set, it is used in
    /// place of the start.</summary>
    public string NextInViewer { get; set; } = "";

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The file is overwritten whole without a temporary copy. If a write breaks off
            // partway, the damaged file is caught by Load, which falls back to defaults.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, Json));
        }
        catch (System.Exception exception) when (exception is System.UnauthorizedAccessException or IOException)
        {
            // Not saving the defaults costs the reporter a few keystrokes next time: it
            // is not a reason to fail the stamping itself.
        }
    }

    public string SaveField { get; set; } = "Exhibit";

    public bool SaveNumber { get; set; } = true;

    public string StartAt { get; set; } = "1";

    public string Witness { get; set; } = "";
}

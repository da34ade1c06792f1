using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>
/// The reusable half of an import setup: where each column goes and which settings to run the load with,
/// saved under a name to reach for whenever a similar load file comes along. The file paths are left out —
/// those belong to the next file to be imported, not the last.
/// </summary>
public sealed class ImportProfile
{
    public const string FileExtension = ".begimport";
    /// <summary>
    /// Written into every saved profile as its format name, which tells profile files apart from
    /// other JSON.
    /// </summary>
    internal const string FormatName = "ID.Workbench.ImportProfile";

    /// <summary>
    /// These negative orders put Format and Version first in the saved JSON, ahead of the other
    /// properties.
    /// </summary>
    [JsonPropertyOrder(-3)] public string Format { get; set; } = FormatName;
    [JsonPropertyOrder(-2)] public int Version { get; set; } = 1;

    /// <summary>Whatever the user calls it; offered as the default when saving and shown in the profile list.</summary>
    public string Name { get; set; } = "Import profile";

    public List<ColumnProfile> Columns { get; set; } = [];
    public ImportMode Mode { get; set; }
    public DateOrder DateOrder { get; set; }
    public bool PagesFromBatesRange { get; set; } = true;
    public string? MatchField { get; set; }
    public bool PageIdFromImageName { get; set; }
    public List<string> AppendFields { get; set; } = [];
    public string AppendSeparator { get; set; } = "; ";
    public bool DuplicatesLastWins { get; set; }
    public bool LinkImages { get; set; } = true;
    public bool LinkNatives { get; set; } = true;
    public bool LinkText { get; set; } = true;

    /// <summary>The delimited layout the data file was read with; null when the profile wasn't saved from a delimited data file.</summary>
    public CharsProfile? Chars { get; set; }

    /// <summary>Works out a profile from the settings that are set.</summary>
    public static ImportProfile From(string name, ImportSettings s) => new()
    {
        Name = name,
        Columns = s.Columns.Select(c => new ColumnProfile
        {
            Source = c.SourceName,
            Role = c.Role,
            FieldName = c.FieldName,
            FieldType = c.FieldType,
        }).ToList(),
        Mode = s.Mode,
        DateOrder = s.DateOrder,
        PagesFromBatesRange = s.PagesFromBatesRange,
        MatchField = s.MatchField,
        AppendFields = [.. s.AppendFields],
        AppendSeparator = s.AppendSeparator,
        DuplicatesLastWins = s.DuplicatesLastWins,
        LinkImages = s.LinkImages,
        LinkNatives = s.LinkNatives,
        LinkText = s.LinkText,
        PageIdFromImageName = s.PageIdFromImageName,
        Chars = s.DataKind == DataFileKind.Delimited && s.DataFile is not null ? CharsProfile.From(s.DataFormat) : null,
    };

    /// <summary>The share of a file's header names that are ones this profile maps (0 to 1).</summary>
    public double Match(IEnumerable<string> header)
    {
        List<string> names = header.ToList();
        // An empty header returns 0 instead of dividing by zero.
        if (names.Count == 0) return 0;

        HashSet<string> known = new(Columns.Select(c => c.Source), StringComparer.OrdinalIgnoreCase);
        // Each header name counts once per time it appears. For example, 3 known names out of 4
        // headers gives 0.75.
        return names.Count(known.Contains) / (double)names.Count;
    }

    /// <summary>True when the file's header has as many names as this profile's columns, all of them known to it.</summary>
    public bool Fits(IEnumerable<string> header)
    {
        List<string> names = header.ToList();
        // Both the count and the full match are required, so a file with a missing column or an
        // unknown one doesn't fit.
        return names.Count == Columns.Count && Match(names) == 1;
    }

    /// <summary>
    /// Copies the saved column roles and fields onto whichever of a run's columns carry the same names; returns how many matched.
    /// A saved name that isn't in the file is just left out, and the file's extra columns keep the roles they were guessed.
    /// </summary>
    public int ApplyTo(IList<ColumnMapping> mappings)
    {
        Dictionary<string, ColumnProfile> byName = new(StringComparer.OrdinalIgnoreCase);
        foreach (ColumnProfile column in Columns)
            byName.TryAdd(column.Source, column);

        int matched = 0;
        foreach (ColumnMapping mapping in mappings)
            if (byName.TryGetValue(mapping.SourceName, out ColumnProfile? saved))
            {
                mapping.Role = saved.Role;
                mapping.FieldName = saved.FieldName;
                mapping.FieldType = saved.FieldType;
                matched++;
            }
        return matched;
    }

    /// <summary>Sets the chosen form's settings from the profile (columns matched by name, as <see cref="ApplyTo(IList{ColumnMapping})"/> does).</summary>
    public void ApplyTo(ImportSettings s)
    {
        // Columns are applied first. The settings that follow replace the run's own, but the file
        // paths and data format are left as they are.
        ApplyTo(s.Columns);
        s.Mode = Mode;
        s.DateOrder = DateOrder;
        s.PagesFromBatesRange = PagesFromBatesRange;
        s.MatchField = MatchField;
        // The list is copied so that later edits to the settings don't change the profile.
        s.AppendFields = [.. AppendFields];
        s.AppendSeparator = AppendSeparator;
        s.DuplicatesLastWins = DuplicatesLastWins;
        s.LinkImages = LinkImages;
        s.LinkNatives = LinkNatives;
        s.LinkText = LinkText;
        s.PageIdFromImageName = PageIdFromImageName;
    }
}

/// <summary>A delimited layout as a profile remembers it, with its characters stored as numbers.</summary>
public sealed class CharsProfile
{
    /// <summary>
    /// The defaults are the character codes of the Concordance layout, matching DataFormat's
    /// Concordance default; a null Quote or NewlineInValue means that character isn't used.
    /// </summary>
    public int Delimiter { get; set; } = 20;
    public int? Quote { get; set; } = 254;
    public int? NewlineInValue { get; set; } = 174;
    public int MultiValueSeparator { get; set; } = 59;
    public int CodePage { get; set; } = 65001;
    public bool NoBom { get; set; }
    public bool HasHeader { get; set; } = true;
    public string LineEnding { get; set; } = "\r\n";
    public QuoteInValue QuoteInValue { get; set; }

    public static CharsProfile From(DelimitedFormat f) => new()
    {
        Delimiter = f.Delimiter,
        Quote = f.Quote,
        NewlineInValue = f.NewlineInValue,
        MultiValueSeparator = f.MultiValueSeparator,
        CodePage = f.Encoding.CodePage,
        NoBom = ReferenceEquals(f.Encoding, TextEncodings.Utf8NoBom),
        HasHeader = f.HasHeader,
        LineEnding = f.LineEnding,
        QuoteInValue = f.QuoteInValue,
    };

    public DelimitedFormat ToFormat() => new()
    {
        Delimiter = (char)Delimiter,
        Quote = (char?)Quote,
        NewlineInValue = (char?)NewlineInValue,
        MultiValueSeparator = (char)MultiValueSeparator,
        Encoding = LoadFileProfiles.EncodingFor(CodePage, NoBom),
        HasHeader = HasHeader,
        LineEnding = LineEnding == "\n" ? "\n" : "\r\n",
        QuoteInValue = QuoteInValue,
    };
}

/// <summary>One file column as a profile remembers it: what it's called, the role it plays, and the field it feeds if any.</summary>
public sealed class ColumnProfile
{
    public string Source { get; set; } = "";
    public ColumnRole Role { get; set; }
    public string FieldName { get; set; } = "";
    public FieldType FieldType { get; set; } = FieldType.Text;
}

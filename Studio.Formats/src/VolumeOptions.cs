using System.Text.RegularExpressions;

namespace Studio.Formats;

/// <summary>
/// How a volume is laid out: the folders the images, natives and text go in, how they are split
/// into subfolders, how the files are named and which natives and text files are written.
/// </summary>
public sealed class VolumeOptions
{
    // === Folders ===
    public string ImagesFolder { get; set; } = "IMAGES";
    public string NativesFolder { get; set; } = "NATIVES";
    public string TextFolder { get; set; } = "TEXT";

    // === Subfolders ===
    public bool Subfolders { get; set; } = true;
    /// <summary>What the subfolder name starts with, ahead of its number.</summary>
    public string SubfolderPrefix { get; set; } = "";
    public int SubfolderStart { get; set; } = 1;
    /// <summary>How many digits the subfolder number has, zero-padded.</summary>
    public int SubfolderDigits { get; set; } = DefaultSubfolderDigits;

    /// <summary>How many digits a subfolder number gets unless told otherwise.</summary>
    public static int DefaultSubfolderDigits { get; set; } = 4;

    // === File names ===
    public FileNaming ImageNaming { get; set; } = FileNaming.DocId;
    public FileNaming NativeNaming { get; set; } = FileNaming.DocId;
    public FileNaming TextNaming { get; set; } = FileNaming.DocId;
    public string NamePattern { get; set; } = "{DocID}";

    /// <summary>
    /// Matches "{Name}" or "{Name:digits}"; a name can't hold braces or a colon, so "{a:b}" stays
    /// as typed.
    /// </summary>
    private static readonly Regex Token = new(@"\{([^{}:]+)(?::(\d+))?\}", RegexOptions.Compiled);

    /// <summary>Extensions whose natives are kept; empty keeps every kind.</summary>
    public List<string> NativeOnly { get; set; } = new();
    /// <summary>Extensions whose natives are left out.</summary>
    public List<string> NativeSkip { get; set; } = new();

    /// <summary>
    /// Leave a document's native out when it also has images.
    /// </summary>
    public bool SkipNativesWithImages { get; set; }
    public bool BlankTextFiles { get; set; }
    /// <summary>The code page the text files are written in.</summary>
    public int? TextCodePage { get; set; }

    public bool TextWithImages { get; set; }
    public bool PathsStartWithVolume { get; set; }

    // === Text and what's in it ===
    public bool PageRecords { get; set; }
    public bool JoinTextFiles { get; set; }
    /// <summary>Wrap text files to this many characters a line. 0 leaves the text alone.</summary>
    public int WrapTextAt { get; set; }
    public bool TextList { get; set; }

    /// <summary>
    /// True when every setting still has its default value.
    /// </summary>
    public bool IsDefault =>
        ImagesFolder == "IMAGES" && NativesFolder == "NATIVES" && TextFolder == "TEXT"
        && Subfolders && SubfolderPrefix.Length == 0 && SubfolderStart == 1
        && SubfolderDigits == DefaultSubfolderDigits
        && ImageNaming == FileNaming.DocId && NativeNaming == FileNaming.DocId
        && TextNaming == FileNaming.DocId
        && NativeOnly.Count == 0 && NativeSkip.Count == 0
        && !SkipNativesWithImages && !BlankTextFiles && TextCodePage is null
        && !TextWithImages && !PathsStartWithVolume && !PageRecords && !JoinTextFiles
        && WrapTextAt == 0 && !TextList;

    public VolumeOptions Clone()
    {
        // MemberwiseClone shares the lists, so both are copied to keep edits to the clone off this
        // instance.
        var copy = (VolumeOptions)MemberwiseClone();
        copy.NativeOnly = NativeOnly.ToList();
        copy.NativeSkip = NativeSkip.ToList();
        return copy;
    }

    /// <param name="text">"doc, xlsx pst eml" — spaces, commas, semicolons and bars all work</param>
    public static List<string> ParseExtensions(string text) =>
        text.Split([',', ';', ' ', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.TrimStart('*').TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length > 0)
            .Distinct()
            .ToList();

    /// <summary>True if the document goes in NATIVES under these rules.</summary>
    public bool KeepsNative(string path, bool hasImages)
    {
        // A document with images loses its native here before the extension lists are looked at.
        if (SkipNativesWithImages && hasImages) return false;
        var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Extensions compare lower-case and without the dot, the form ParseExtensions gives; a
        // file with no extension has "" and is dropped whenever NativeOnly has entries.
        if (NativeOnly.Count > 0 && !NativeOnly.Contains(ext)) return false;
        // NativeSkip is checked even for kept kinds, so an extension in both lists is left out.
        return !NativeSkip.Contains(ext);
    }

    public List<string> Validate()
    {
        var problems = new List<string>();
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        foreach (var (name, what) in new[] {
            (ImagesFolder, "images"), (NativesFolder, "natives"), (TextFolder, "text"),
            (SubfolderPrefix, "subfolder start") })
        {
            if (name.IndexOfAny(invalid) >= 0)
                problems.Add($"The {what} folder name can't contain \\ / : * ? \" < > |");
        }
        // Widths 1 to 19 are refused while 0 is allowed, since 0 means no wrapping; negative
        // widths pass.
        if (WrapTextAt is > 0 and < 20) problems.Add("Wrap text at 20 characters or more (or 0 to leave lines alone).");
        if (SubfolderDigits is < 1 or > 9) problems.Add("Subfolder numbers need 1 to 9 digits.");
        if (SubfolderStart < 0) problems.Add("Subfolder numbers can't start below 0.");
        // The pattern is only required when natives or text are named by it; image naming doesn't
        // count here.
        if (NativeNaming == FileNaming.Pattern || TextNaming == FileNaming.Pattern)
        {
            if (NamePattern.Trim().Length == 0) problems.Add("Type a file name pattern, for example {DocID} or {Custodian}_{DocID}.");
        }
        return problems;
    }

    /// <summary>
    /// Fills in a name pattern for one document. <c>{Custodian}</c> and any other field find its
    /// value, <c>{DocID}</c>, <c>{BegBates}</c> and <c>{EndBates}</c> are the document's own, and
    /// <c>{N}</c> is the counter passed in. <c>{N:6}</c> pads it to six digits.
    /// </summary>
    public string Expand(Studio.Core.Model.Document doc, long counter, Func<object, string> format)
    {
        var name = Token.Replace(NamePattern, m =>
        {
            var field = m.Groups[1].Value.Trim();
            // The digit group only ever matches digits, so this parse fails only on a number too
            // large for an int.
            var digits = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            return field.ToUpperInvariant() switch
            {
                "DOCID" => doc.DocId,
                "BEGBATES" => doc.BegBates ?? doc.DocId,
                "ENDBATES" => doc.EndBates ?? doc.DocId,
                "N" => counter.ToString(digits > 0 ? new string('0', digits) : "0", System.Globalization.CultureInfo.InvariantCulture),
                _ => format(doc[field]),
            };
        });
        // Characters a file name can't hold become '_'; a name left empty falls back to the DocID.
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var clean = new System.Text.StringBuilder(name.Length);
        foreach (var c in name) clean.Append(invalid.Contains(c) ? '_' : c);
        // Trailing dots and spaces are dropped as well, since a Windows file name can't end in
        // either.
        var result = clean.ToString().Trim().TrimEnd('.');
        return result.Length > 0 ? result : doc.DocId;
    }
}

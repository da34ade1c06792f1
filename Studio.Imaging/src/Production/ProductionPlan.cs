using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Imaging.Scripts;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using InternalSize = Studio.Imaging.Scripts.MakePlaceholders.Size;

namespace Studio.Imaging.Production;

/// <summary>What a placeholder page says. The rule decides WHICH documents take one; the wording is
/// written once per job, and document fields can stand in for numbers and dates.</summary>
public sealed class ProductionPlaceholder
{
    public const string NoImages = "Documents with no images";
    public const string Every = "Every document";
    public const string FileTypes = "These file types";
    public const string FieldHasValue = "When a field has a value";
    public const string FieldMatches = "When a field matches";

    public string Name { get; init; } = "";
    public string Wording { get; init; } =
        "Document produced in native form\n\n[Production number]";
    public string Header { get; init; } = "";
    public string Footer { get; init; } = "";
    /// <summary>
    /// Rule holds one of the constants above as plain text, so a saved plan keeps working if this
    /// list is reordered.
    /// </summary>
    public string Rule { get; init; } = NoImages;
    public IReadOnlyCollection<string> Types { get; init; } = [];
    public string Field { get; init; } = "";
    public string FieldValue { get; init; } = "";
    public string PageSize { get; init; } = "Letter";
    public int FontSize { get; init; } = 24;

    public static readonly IReadOnlyList<string> Rules =
    [
        NoImages, Every, FileTypes, FieldHasValue,
        FieldMatches
    ];

    private static readonly JsonSerializerOptions SheetJsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>A placeholder can draw the page itself: a JSON sheet. Empty or missing means the
    /// plain wording page</summary>
    public string? SheetJson { get; init; }

    /// <summary>Does this placeholder apply to this document?</summary>
    public bool AppliesTo(Document doc)
    {
        // Only the first four rules are matched here; the switch falls through for NoImages and
        // for any other string.
        switch (Rule)
        {
            case Every:
                return true;
            case FileTypes:
                {
                    string ext = FileType(doc);
                    // Entries may be written ".msg", "*.msg" or "msg": trimming spaces, dots and
                    // asterisks lets all three match the extension "msg", case ignored. A document
                    // with no native never matches.
                    return ext.Length > 0 && Types.Any(t => string.Equals(t.Trim().TrimStart('.', '*'), ext,
                        StringComparison.OrdinalIgnoreCase));
                }
            case FieldHasValue:
                // A field holding only spaces counts as empty; a list counts once its joined text
                // is not blank.
                return Field.Length > 0 && Text(doc[Field]).Trim().Length > 0;
            case FieldMatches:
                if (Field.Length == 0) return false;
                // A multi-valued field is tested value by value, so one matching entry is enough;
                // any other value is compared through its Text form.
                var matched = doc[Field] as string[] ?? [Text(doc[Field])];
                return matched.Any(v => string.Equals(v.Trim(), FieldValue.Trim(),
                    StringComparison.OrdinalIgnoreCase));
        }

        // Reached for NoImages and for any unknown rule: a document with no pages, or whose pages
        // all lack an image path, takes a placeholder.
        return doc.Pages.Count == 0 || doc.Pages.All(p => string.IsNullOrEmpty(p.ImagePath));
    }

    /// <summary>The native's extension, without the dot</summary>
    public static string FileType(Document doc)
    {
        var native = doc.Native;
        return native == null ? "" : Path.GetExtension(native.Path).TrimStart('.');
    }

    /// <summary>
    /// Numbers and dates are formatted with the invariant culture, so placeholder text and rule
    /// matches do not shift with the machine's locale.
    /// </summary>
    internal static string Text(object? value) => value switch
    {
        null => "",
        string[] many => string.Join("; ", many),
        bool b => b ? "Yes" : "No",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>The sheet read from its JSON, or null when there is none or it does not read</summary>
    public SheetTemplate? Sheet()
    {
        if (string.IsNullOrWhiteSpace(SheetJson)) return null;
        // A sheet that fails to parse gives null, and Draw then falls back to the wording page
        // instead of failing the run.
        try { return JsonSerializer.Deserialize<SheetTemplate>(SheetJson, SheetJsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>The placeholder page, one bitmap: the sheet, made bilevel, when there is one,
    /// otherwise the wording page.</summary>
    public Bitmap Draw(Func<string, string> value, int dpi = 300)
    {
        if (Sheet() is { } sheet)
        {
            // The colour sheet bitmap is disposed once its bilevel copy is made; the caller owns
            // only the returned bitmap.
            using var c = sheet.Draw(value, dpi);
            return RasterEditor.ToBilevel(c);
        }

        // Page size is matched case-insensitively; anything other than A4 or Legal, an empty value
        // included, draws Letter.
        var size = PageSize.ToUpperInvariant() switch
        {
            "A4" => InternalSize.A4,
            "LEGAL" => InternalSize.Legal,
            _ => InternalSize.Letter
        };
        return MakePlaceholders.Draw(new MakePlaceholders.Options
        {
            Text = Wording, Header = Header, Footer = Footer, PageSize = size, Dpi = dpi,
            FontSize = Math.Clamp(FontSize, 6, 96)
        }, value);
    }

    internal static void SaveTiff(Bitmap page, string path)
    {
        // The folder is created before saving, since the save needs it to exist. The path must
        // have a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Saved as a Group 4 TIFF.
        RasterEditor.SaveTiff(page, path);
    }
}

/// <summary>One source as it will be drawn and stamped.</summary>
public sealed record PlannedSource(
    ProductionSource Source,
    IReadOnlyCollection<long> RowIds,
    ProductionPlaceholder Placeholder,
    IReadOnlyList<Redaction> Boxes,
    IReadOnlyList<TextRedactionMark>? TextMarks = null);

/// <summary>One production run.</summary>
public sealed class ProductionPlan
{
    // What it is called, and where it goes
    public required string Name { get; init; }
    /// <summary>
    /// The volume name and the file numbers both go into the produced set's folder and file names.
    /// </summary>
    public string VolumeName { get; init; } = "VOL001";
    public required string OutputFolder { get; init; }

    /// <summary>Goes before the number</summary>
    public string Prefix { get; init; } = "PROD";

    /// <summary>Goes after the number</summary>
    public string Suffix { get; init; } = "";

    /// <summary>Numbers</summary>
    public NumberingMode Numbering { get; init; }

    /// <summary>Writes each number on the pages it numbers.</summary>
    public bool PageNumbers { get; init; }

    /// <summary>The order the documents are produced in</summary>
    public GridSort Sort { get; init; }

    /// <summary>Sequential mode's first number</summary>
    public long Start { get; init; } = 1;

    /// <summary>Digits in the number</summary>
    public int Digits { get; init; } = 7;

    /// <summary>The joint between prefix, number and suffix</summary>
    public string Separator { get; init; } = ".";

    /// <summary>The intake's document number, or empty when numbering is sequential</summary>
    public string NumberField { get; init; } = "";

    /// <summary>Attachment numbering: the document a family belongs to</summary>
    public string FamilyField { get; init; } = "";

    /// <summary>Stickers at fixed spots: what goes there, "%Field%" where a value goes</summary>
    public IReadOnlyDictionary<StampSpot, string> Stamps { get; init; }
        = new Dictionary<StampSpot, string>();

    /// <summary>What the stickers are set in</summary>
    public string Font { get; init; } = "Arial";
    /// <summary>
    /// In points, in the Font named above.
    /// </summary>
    public double FontSize { get; init; } = 10;

    /// <summary>The load file field names (the Relativity standard names by default)</summary>
    public string BegField { get; init; } = "BegBates";
    /// <summary>
    /// These names become load file column headers, so they need to match what the receiving review
    /// platform expects.
    /// </summary>
    public string EndField { get; init; } = "EndBates";
    public string BegAttachField { get; init; } = "BegAttach";
    public string EndAttachField { get; init; } = "EndAttach";

    /// <summary>The documents to produce, their placeholder rules and redactions</summary>
    public IReadOnlyList<PlannedSource> Sources { get; init; } = [];

    /// <summary>Folders hold at most this many files</summary>
    public int FilesPerFolder { get; init; } = 1000;

    /// <summary>The DPI placeholder pages are drawn at</summary>
    public int PlaceholderDpi { get; init; } = 300;

    /// <summary>
    /// Off unless set.
    /// </summary>
    public bool WriteBack { get; init; }

    /// <summary>Makes a redacted copy of a document's native to swap in</summary>
    public Func<Document, string, RedactedNative>? RedactNative { get; init; }
}

/// <summary>A redacted native to swap into the load file</summary>
public sealed record RedactedNative(string Path, string Text, IReadOnlyList<string> Cleaned);

/// <summary>What a run produced.</summary>
public sealed class ProductionResult
{
    public long Documents { get; internal set; }
    public long Images { get; internal set; }
    public long Natives { get; internal set; }
    public long TextFiles { get; internal set; }
    public long Placeholders { get; internal set; }
    public string FirstNumber { get; internal set; } = "";
    public string LastNumber { get; internal set; } = "";
    /// <summary>Per source: how many documents it contributed</summary>
    public List<(string Source, long Documents)> BySource { get; } = [];
    public long Redacted { get; internal set; }
    public long RedactedNatives { get; internal set; }
    /// <summary>
    /// Problems that did not stop the run are collected here; Notes holds remarks that are not
    /// errors.
    /// </summary>
    public List<string> Errors { get; } = [];
    public List<string> Notes { get; } = [];
    public bool Cancelled { get; internal set; }
    public string LogFile { get; internal set; } = "";
    public string SummaryFile { get; internal set; } = "";

    /// <summary>The volume folder's own name, the file names, and the space the set takes up</summary>
    public string VolumeFolder { get; internal set; } = "";
    public string DataFile { get; internal set; } = "";
    public string ImageFile { get; internal set; } = "";
    /// <summary>
    /// WithImages counts documents that have images; Images counts image files.
    /// </summary>
    public long WithImages { get; internal set; }
    public long ImageBytes { get; internal set; }
}

/// <summary>One thing the preview found about a run, with the rows it concerns.</summary>
public sealed record ProductionFinding(bool Serious, string Problem, string Fix,
    IReadOnlyList<long> RowIds);

/// <summary>What a run would produce, with every problem it found.</summary>
public sealed class ProductionPreview
{
    public long Documents { get; internal set; }
    public long Pages { get; internal set; }
    public long WithImages { get; internal set; }
    public long Natives { get; internal set; }
    public long Placeholders { get; internal set; }
    public string FirstNumber { get; internal set; } = "";
    public string LastNumber { get; internal set; } = "";
    public List<ProductionFinding> Findings { get; } = [];

    /// <summary>Redactions the run would burn in</summary>
    public long Redacted { get; internal set; }

    /// <summary>In page order: the same order the writer numbers and writes in</summary>
    public IReadOnlyList<long> Order { get; internal set; } = [];
}

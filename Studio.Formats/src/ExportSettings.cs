using System.Text;
using Studio.Core.Storage;
using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>
/// Writing a load file — what an ECA or review platform reads back in. You
/// choose what it holds and where the text files go.
/// </summary>
public sealed class ExportSettings
{
    /// <summary>The folder to save to. The volume folder goes inside it.</summary>
    public required string OutputFolder { get; set; }

    /// <summary>The volume's name — the folder the load file and the files are written in.</summary>
    public string VolumeName
    {
        get;
        set;
    } = "VOL001";

    /// <summary>The documents to write. Leaving it out writes every document in the project.</summary>
    public IReadOnlySet<string>? OnlyDocIds { get; set; }

    /// <summary>Whether to write the data file — for a volume that carries only images, that is switched off.</summary>
    public bool WriteData { get; set; } = true;

    public DataFileKind DataKind { get; set; }
    public DelimitedFormat DataFormat { get; set; } = DelimitedFormat.Concordance;

    /// <summary>The data file's extension, such as ".dat".</summary>
    public string DataExtension { get; set; } = ".dat";

    /// <summary>Masks applied to fields, by field name.</summary>
    public Dictionary<string, FieldMask> FieldMasks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ExportColumn> Columns { get; set; } = [];

    /// <summary>The format strings for a field whose own format is left to the convention.</summary>
    public string DateFormat { get; set; } = "MM/dd/yyyy";
    public string TimeFormat { get; set; } = "HH:mm:ss";

    /// <summary>What a Yes or a No is written as.</summary>
    public string YesText { get; set; } = "Yes";
    public string NoText { get; set; } = "No";

    /// <summary>The image load files to write.</summary>
    public HashSet<ImageFileKind> ImageFiles { get; set; } =
    [
        ImageFileKind.Opticon,
    ];
    public ImageFileOptions ImageOptions { get; set; } = new();

    /// <summary>The encoding of the image load files.</summary>
    public System.Text.Encoding ImageEncoding { get; set; } = TextEncodings.Utf8;

    /// <summary>How paths in the load files are written.</summary>
    public PathStyle PathStyle { get; set; }

    /// <summary>Whether the image files are written into the volume's own folder, beside the load file.</summary>
    public bool CopyImages { get; set; } = true;

    /// <summary>Whether to copy the natives.</summary>
    public bool CopyNatives { get; set; } = true;

    /// <summary>Whether to copy extracted text.</summary>
    public bool CopyText { get; set; } = true;

    /// <summary>Whether redacted spreadsheets are produced.</summary>
    public bool RedactSpreadsheets { get; set; } = true;

    /// <summary>At most this many documents in one folder; a folder fills, and the next is opened.</summary>
    public int FilesPerFolder { get; set; } = 1000;

    /// <summary>The volume's options.</summary>
    public VolumeOptions Volume { get; set; } = new();

    /// <summary>Whether the files are copied into the volume folder.</summary>
    public bool CopyFiles
    {
        get;
        set;
    }
    public EdrmOptions Edrm { get; set; } = new();

    /// <summary>An optional image processor the caller supplies.</summary>
    public IExportImageProcessor? ImageProcessor { get; set; }

    /// <summary>An optional image writer the caller supplies.</summary>
    public IExportImageWriter? ImageWriter { get; set; }

    /// <summary>Whether to write a control list.</summary>
    public bool WriteControlList { get; set; }

    /// <summary>
    /// The folder the load file sits in.
    /// </summary>
    /// <remarks>
    /// When the files are copied, they go into the volume folder itself and the load
    /// file goes in beside them. When they are not, the load file goes in the output folder.
    /// </remarks>
    public string LoadFileFolder => CopyFiles
        ? Path.Combine(OutputFolder, VolumeName)
        : OutputFolder;

    /// <summary>The file extension for an image load file of the given kind.</summary>
    public static string Extension(ImageFileKind kind) => kind switch
    {
        ImageFileKind.Opticon => ".opt",
        ImageFileKind.Ipro => ".lfp",
        ImageFileKind.TrialDirector => ".oll",
        _ => ".dii",
    };

    /// <summary>
    /// Builds a starting column list where each header matches its source name.
    /// </summary>
    public static List<ExportColumn> DefaultColumns(Project project)
    {
        var columns = new List<ExportColumn>();
        // The Bates and attachment range columns always come first, ahead of the project's own
        // fields.
        columns.AddRange(new[] { "BegBates", "EndBates", "BegAttach", "EndAttach" }.Select(c => new ExportColumn(c, c)));
        // Built-in fields are skipped here so that none appears twice.
        columns.AddRange(project.Fields.All.Where(f => !BuiltInColumns.IsBuiltIn(f.Name))
            .Select(f => new ExportColumn(f.Name, f.Name)));
        // The paths a native or text file was copied to.
        columns.Add(new ExportColumn("NativePath", "NativePath"));
        columns.Add(new ExportColumn("TextPath", "TextPath"));
        return columns;
    }

    /// <summary>
    /// Gathers every problem rather than stopping at the first, so the caller can show them all
    /// together. An empty list means no problem was found.
    /// </summary>
    public List<string> Validate(Project project)
    {
        var problems = new List<string>();

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            problems.Add("Choose a folder to save to.");
        }

        // The volume name becomes a folder name, so blank names and characters a file name can't
        // hold are refused.
        if (string.IsNullOrWhiteSpace(VolumeName) || VolumeName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            problems.Add("The volume name can't be blank or contain \\ / : * ? \" < > |");
        }

        // Each output alone is enough: a data file, any image load file, or copied files. Only
        // when all three are off is nothing left to write.
        if (!WriteData && ImageFiles.Count == 0 && !CopyFiles)
        {
            problems.Add("Choose at least one file to write.");
        }

        if (WriteData && Columns.Count == 0)
        {
            problems.Add("Choose at least one column for the data file.");
        }

        // Delimiter and encoding checks apply only to delimited data files that are actually
        // written; other kinds skip them.
        if (WriteData && DataKind == DataFileKind.Delimited)
        {
            problems.AddRange(DelimiterChars.Check(DataFormat));

            // OfType<char> drops the separators that are null, so an unset quote or separator
            // never counts against the encoding.
            var characters = new[] { DataFormat.Delimiter, DataFormat.Quote, DataFormat.NewlineInValue, DataFormat.MultiValueSeparator }
                .OfType<char>();
            // Every character the layout writes must be one the chosen encoding can hold, or the
            // data file could not round-trip the separators.
            if (!TextEncodings.CanHold(DataFormat.Encoding, characters))
            {
                problems.Add($"{TextEncodings.DisplayName(DataFormat.Encoding)} can't hold the characters this layout uses " +
                    $"({string.Join(" ", characters.Distinct().Select(c => DelimiterChars.Glyph(c)))}). Choose UTF-8 or Western European, or other characters.");
            }
        }

        // Built-in and extra column sources need no project field; any other source must name a
        // field that Find returns. One problem is added per unmatched column, so the same source
        // listed twice is reported twice.
        foreach (var column in Columns.Where(c => !BuiltInColumns.IsBuiltIn(c.Source) && !BuiltInColumns.IsExtra(c.Source)
            && project.Fields.Find(c.Source) is null))
        {
            problems.Add($"There is no field called “{column.Source}”.");
        }

        // A header made only of spaces counts as blank, since it is trimmed before its length is
        // checked.
        if (Columns.Any(c => c.Header.Trim().Length == 0))
        {
            problems.Add("Every column needs a name for the header row.");
        }

        // The volume's own checks are added to the same list.
        problems.AddRange(Volume.Validate());

        // A limit below 1 would leave no room for any document, so a folder could never be filled.
        if (FilesPerFolder < 1)
        {
            problems.Add("Files per folder must be at least 1.");
        }

        // An Excel file carries a fixed number of rows — over a million.
        if (WriteData && DataKind == DataFileKind.Excel
            && (OnlyDocIds?.Count ?? project.Documents.Count) >= 1048576L)
        {
            // Excel's sheet limit is 1,048,576 rows, and the header row takes one of them, so
            // 1,048,575 is the most documents that fit. The check above rejects counts of
            // 1,048,576 and up.
            problems.Add($"An Excel sheet holds at most {1048575:N0} documents. Export fewer, or choose a DAT or CSV file.");
        }

        return problems;
    }
}

public sealed class ExportResult
{
    public long Documents { get; internal set; }
    public long Pages { get; internal set; }

    /// <summary>How many native or text files were copied, if any.</summary>
    public long FilesCopied { get; internal set; }

    /// <summary>How many text files were written blank.</summary>
    public long BlankTextFiles { get; internal set; }

    public long RedactedSpreadsheets { get; internal set; }

    /// <summary>Natives or text a load file was asked for but whose file was not there.</summary>
    public List<string> MissingFiles { get; } = [];

    /// <summary>Everything written.</summary>
    public List<string> WrittenFiles { get; } = [];

    public List<string> Warnings { get; } = [];
    public bool Cancelled { get; internal set; }
}

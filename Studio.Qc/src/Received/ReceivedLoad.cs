using Studio.Formats;

namespace Studio.Qc.Received;

/// <summary>
/// An <see cref="ImportSettings"/> fixed and named — the local import setup that could
/// also load someone's else's files, borrowed for the length of the check without being
/// saved anywhere of their own.
/// </summary>
public sealed class ReceivedLoad
{
    /// <summary>
    /// Null when the volume came with no load file; ToSettings passes it through unchanged, so a
    /// null here reaches the wizard as null.
    /// </summary>
    public string? DataFile { get; set; }
    public DataFileKind DataKind { get; set; }
    public string? Sheet { get; set; }

    /// <summary>The production's own Concordance punctuation, when it has any. Left unset,
    /// the load uses the Concordance default — which a received load must not silently
    /// override a production made with other marks and other codes. Null on a load that
    /// has no load file at all, where it would mean nothing.</summary>
    public CharsProfile? Chars { get; set; }

    /// <summary>The fields the received volume actually carries, in its own order.</summary>
    public List<ReceivedColumn> Columns { get; set; } = new();

    /// <summary>
    /// The image cross-reference, read the way ImageKind and ImageRead say; null when the volume
    /// carries none.
    /// </summary>
    public string? ImageFile { get; set; }
    public ImageFileKind ImageKind { get; set; }
    public ImageReadOptions ImageRead { get; set; } = new();
    public string? ImagesFolder { get; set; }
    public string? NativesFolder { get; set; }
    public string? TextFolder { get; set; }

    /// <summary>Path remaps the producing party wrote their paths under — folding the
    /// received volume back to wherever it now lives on disk.</summary>
    public List<PathRemap> PathRemaps { get; set; } = new();

    /// <summary>
    /// Month first unless the production is known to write its dates day first.
    /// </summary>
    public DateOrder DateOrder { get; set; } = DateOrder.MonthFirst;

    /// <summary>On when a range was given and the volume has no image companion — one page
    /// per agreed Bates value, read in the same order.</summary>
    public bool PagesFromBatesRange { get; set; } = true;

    /// <summary>The production's own linking decisions, to be checked rather than repeated.
    /// A volume that arrived without the companion it promised is a missing-companion
    /// problem, not a different import.</summary>
    public bool LinkImages { get; set; } = true;
    public bool LinkNatives { get; set; } = true;
    public bool LinkText { get; set; } = true;

    /// <summary>
    /// Copied as given rather than defaulted, so a reload reads page ids exactly as the first load
    /// did.
    /// </summary>
    public bool PageIdFromImageName { get; set; }
    /// <summary>
    /// When two rows carry the same id, the later row replaces the earlier; off keeps the first
    /// seen.
    /// </summary>
    public bool DuplicatesLastWins { get; set; }

    /// <summary>The setup as it was agreed, carrying the received volume's own field list.</summary>
    public static ReceivedLoad From(ImportSettings s) => new()
    {
        DataFile = s.DataFile,
        DataKind = s.DataKind,
        Sheet = s.Sheet,
        // Only where there is a load file: the profile exists to interpret one, and
        // recording an empty one otherwise would say more than was agreed.
        Chars = s.DataKind == DataFileKind.Delimited && s.DataFile != null
            ? CharsProfile.From(s.DataFormat)
            : null,
        Columns = s.Columns.Select(c => new ReceivedColumn
        {
            Index = c.Index, Source = c.SourceName, Role = c.Role,
            FieldName = c.FieldName, FieldType = c.FieldType,
        }).ToList(),
        ImageFile = s.ImageFile,
        ImageKind = s.ImageKind,
        ImageRead = s.ImageRead,
        ImagesFolder = s.ImagesFolder,
        NativesFolder = s.NativesFolder,
        TextFolder = s.TextFolder,
        PathRemaps = s.PathRemaps.ToList(),
        DateOrder = s.DateOrder,
        PagesFromBatesRange = s.PagesFromBatesRange,
        LinkImages = s.LinkImages,
        LinkNatives = s.LinkNatives,
        LinkText = s.LinkText,
        PageIdFromImageName = s.PageIdFromImageName,
        DuplicatesLastWins = s.DuplicatesLastWins,
    };

    /// <summary>Back into an <see cref="ImportSettings"/>, to be handed to <see cref="ImportWizard"/>.</summary>
    public ImportSettings ToSettings() => new()
    {
        DataFile = DataFile,
        DataKind = DataKind,
        Sheet = Sheet,
        DataFormat = Chars?.ToFormat() ?? DelimitedFormat.Concordance,
        Columns = Columns.Select(c => new ColumnMapping
        {
            Index = c.Index, SourceName = c.Source, Role = c.Role,
            FieldName = c.FieldName, FieldType = c.FieldType,
        }).ToList(),
        ImageFile = ImageFile,
        ImageKind = ImageKind,
        ImageRead = ImageRead,
        ImagesFolder = ImagesFolder,
        NativesFolder = NativesFolder,
        TextFolder = TextFolder,
        PathRemaps = PathRemaps.ToList(),
        Mode = ImportMode.Append,     // chosen when actually loading, into the new studio
        DateOrder = DateOrder,
        PagesFromBatesRange = PagesFromBatesRange,
        LinkImages = LinkImages,
        LinkNatives = LinkNatives,
        LinkText = LinkText,
        PageIdFromImageName = PageIdFromImageName,
        DuplicatesLastWins = DuplicatesLastWins,
    };

    /// <summary>The field names the received volume carries.</summary>
    public IReadOnlyList<string> Header =>
        [.. Columns.OrderBy(c => c.Index).Select(c => c.Source)];
}

/// <summary>One column of a received load file, as the import mapped it.</summary>
public sealed class ReceivedColumn
{
    public int Index { get; set; }
    public string Source { get; set; } = "";
    public ColumnRole Role { get; set; }
    public string FieldName { get; set; } = "";
    public Studio.Core.Model.FieldType FieldType { get; set; } = Studio.Core.Model.FieldType.Text;
}

using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Imaging;

/// <summary>What to do to one document's pages as they are saved as images: clean-up, stamps, exhibit stamps, redactions and black and white.</summary>
public sealed class ExportImages : Formats.IExportImageProcessor
{
    /// <summary>What to clean up with, or null. Empty cleans nothing.</summary>
    public CleanUp? CleanUp { get; init; }

    /// <summary>Which pages to stamp on, when any are stamped.</summary>
    public StampPages StampOn { get; init; }

    /// <summary>What to write on each corner of a page. Blank ones are dropped.</summary>
    public IReadOnlyDictionary<StampSpot, string> Stamps { get; init; } = new Dictionary<StampSpot, string>();

    /// <summary>The look of the stamps.</summary>
    public StampStyle Style { get; init; } = new();

    /// <summary>How far in from the page's edges each stamp sits.</summary>
    public Edges EdgeGaps { get; init; } = Edges.All(0.25);

    /// <summary>Stamp landscape pages as though they were portrait.</summary>
    public bool LandscapeAsPortrait { get; init; }

    /// <summary>Save every page as black and white.</summary>
    public bool BlackAndWhite { get; init; }

    /// <summary>The exhibit stamp of each document, by its row id.</summary>
    public IReadOnlyDictionary<long, ExhibitMark> Exhibits { get; init; } = new Dictionary<long, ExhibitMark>();

    /// <summary>Whether exhibit stamps are put on in their colour.</summary>
    public bool ExhibitsInColour { get; init; } = true;

    /// <summary>The recorded redactions of each document, by its row id.</summary>
    public IReadOnlyDictionary<long, IReadOnlyList<Redaction>> Redactions { get; init; } = new Dictionary<long, IReadOnlyList<Redaction>>();

    /// <summary>Whether saving would change anything.</summary>
    public bool IsEmpty =>
        (CleanUp is null || CleanUp.IsEmpty)
        && !Stamps.Values.Any(s => !string.IsNullOrWhiteSpace(s))
        && !BlackAndWhite
        && Exhibits.Count == 0
        && Redactions.Count == 0;

    /// <summary>Adds the project's exhibit stamps to these changes, in colour or not.</summary>
    public static ExportImages? WithExhibits(ExportImages? changes, Project project, bool inColour = true) =>
        WithMarks(changes, project, exhibits: true, exhibitsInColour: inColour, redactions: false);

    /// <summary>Takes the page graphics off their documents — the exhibit stamps, in their colour or not, and the redactions as black boxes.</summary>
    public static ExportImages? WithMarks(ExportImages? changes, Project project, bool exhibits, bool exhibitsInColour, bool redactions, string? layer = null)
    {
        IReadOnlyDictionary<long, ExhibitMark> stamps = exhibits ? project.ExhibitStamps.All() : new Dictionary<long, ExhibitMark>();
        // With a layer, only that layer's redactions are kept, grouped by row id exactly as
        // RedactionsByDocument groups them for the whole project.
        Dictionary<long, IReadOnlyList<Redaction>> boxes = !redactions ? new Dictionary<long, IReadOnlyList<Redaction>>() : layer is null ? RedactionsByDocument(project)
            : project.Redactions.OnLayer(layer).GroupBy(r => r.RowId).ToDictionary(g => g.Key, g => (IReadOnlyList<Redaction>)g.ToList());
        // Both counts are zero either when nothing was asked for or when the project has no
        // exhibit stamps and no redactions.
        if (stamps.Count == 0 && boxes.Count == 0)
        {
            // Without stamps or boxes the changes are given back as they came, and empty changes
            // become null, so callers can treat null as "save the pages untouched".
            return changes is null || changes.IsEmpty ? null : changes;
        }

        // A fresh object is built because the properties are init-only; every other setting is
        // carried over, while exhibits, and redactions when asked for, are replaced, not merged,
        // and an empty set clears what the changes had.
        changes ??= new ExportImages();
        return new ExportImages
        {
            CleanUp = changes.CleanUp,
            Stamps = changes.Stamps,
            Style = changes.Style,
            StampOn = changes.StampOn,
            EdgeGaps = changes.EdgeGaps,
            LandscapeAsPortrait = changes.LandscapeAsPortrait,
            BlackAndWhite = changes.BlackAndWhite,
            Exhibits = stamps,
            ExhibitsInColour = exhibitsInColour,
            Redactions = redactions ? boxes : changes.Redactions,
        };
    }

    /// <summary>Every recorded redaction in the project, by document.</summary>
    public static Dictionary<long, IReadOnlyList<Redaction>> RedactionsByDocument(Project project) =>
        project.Redactions.All().GroupBy(r => r.RowId).ToDictionary(g => g.Key, g => (IReadOnlyList<Redaction>)g.ToList());

    /// <summary>One recorded redaction as a box to draw: black, or white with its label when it is a text box.</summary>
    public static RedactBox BoxFor(Redaction r) => new(r.Left, r.Top, r.Width, r.Height, r.IsTextBox ? new Rgb(255, 255, 255) : Rgb.Black, r.IsTextBox ? r.Label : "") { OfPage = true };

    /// <summary>The black boxes recorded on one page of a document.</summary>
    public List<RedactBox> RedactionsFor(Document doc, int pageIndex) =>
        pageIndex < 0 || !Redactions.TryGetValue(doc.RowId, out var list) ? [] : [.. list.Where(r => r.Page == pageIndex).Select(BoxFor)];

    /// <summary>A page becomes a JPEG when it is a bitonal TIFF that gets a colour exhibit stamp.</summary>
    public bool PageAsJpeg(string source, int frame, Document doc, int pageIndex)
    {
        // Black and white output or grey exhibit stamps never need colour, and only TIFF sources
        // are checked, so other formats never turn into JPEG here.
        if (!ExhibitsInColour || BlackAndWhite || !IsTiff(source))
        {
            return false;
        }
        // A JPEG is only worth making when this page actually gets a colour sticker: a document
        // with a colour mark may still put no sticker on some of its pages.
        if (!Exhibits.TryGetValue(doc.RowId, out var mark) || !ExhibitMarks.InColour(mark) || ExhibitFor(doc, pageIndex) is null)
        {
            return false;
        }

        try
        {
            using var reader = new PageReader(0f);
            using var picture = reader.Read(new PageSource(source, frame));
            // Only a bilevel frame is switched to JPEG, since a colour stamp cannot show on a
            // black and white TIFF; a greyscale or colour TIFF keeps its own format.
            return picture.Bilevel;
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A page that cannot be read stays in its own format, so one bad source file does not
            // stop the export.
            return false;
        }
    }

    /// <summary>Writes one page as a JPEG with its redactions, clean-up, stamps and exhibit stamp.</summary>
    public void WritePageJpeg(string source, int frame, string target, Document doc, int pageIndex)
    {
        // Pages saved as JPEG are stamped as portrait, since StampsFor is given false for wide.
        Sticker? exhibit = ExhibitFor(doc, pageIndex);
        PageEdit edit = new()
        {
            Redactions = RedactionsFor(doc, pageIndex),
            CleanUp = CleanUp,
            Stamps = StampsFor(doc, pageIndex, false),
            Stickers = exhibit is null ? [] : [exhibit],
            Style = Style,
            EdgeGaps = EdgeGaps,
        };
        using var reader = new PageReader(0f);
        // Passing null when the edit is empty lets the converter write the page with no edits at
        // all.
        ImageConverter.WriteEditedJpeg(new PageSource(source, frame), edit.IsEmpty ? null : edit, target, reader);
    }

    /// <summary>Copies one image file of a document to <paramref name="target"/> with each of its pages'
    /// redactions, clean-up, stamps and exhibit stamp; <paramref name="pageIndexes"/> gives the document
    /// page each frame of the file is. A file with nothing to change is copied as it is.</summary>
    public void Process(string source, string target, Document doc, IReadOnlyList<int> pageIndexes)
    {
        // The edit is written beside the target first, so a failure leaves no half-written file.
        var temp = Temp(target);
        try
        {
            using var reader = new PageReader(0f);
            var changed = ImageEditor.Process(source, temp, frame =>
            {
                var pageIndex = frame < pageIndexes.Count ? pageIndexes[frame] : -1;
                var exhibit = ExhibitFor(doc, pageIndex);
                // Only the stamps that depend on the page's shape need it measured.
                var wide = !LandscapeAsPortrait && StampOn is StampPages.Portrait or StampPages.Landscape
                    && reader.Describe(new PageSource(source, frame)) is var d && d.Width > d.Height;
                return new PageEdit
                {
                    Redactions = RedactionsFor(doc, pageIndex),
                    CleanUp = CleanUp,
                    Stamps = StampsFor(doc, pageIndex, wide),
                    Stickers = exhibit is null ? [] : [exhibit],
                    Style = Style,
                    EdgeGaps = EdgeGaps,
                };
            });
            if (changed == 0) File.Copy(source, target, true);
            else File.Move(temp, target, true);
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>The chosen changes in words, separated by semicolons.</summary>
    public string Describe()
    {
        List<string> parts = [];
        if (CleanUp is { IsEmpty: false } cleanUp)
        {
            parts.Add(cleanUp.Describe());
        }
        // Only stamps with visible text count, matching IsEmpty and StampsFor, which skip blank
        // ones.
        if (Stamps.Values.Any(s => !string.IsNullOrWhiteSpace(s)))
        {
            parts.Add("stamped");
        }
        if (Redactions.Count > 0)
        {
            parts.Add("redactions blacked out");
        }
        if (Exhibits.Count > 0)
        {
            parts.Add("exhibit stamps put on");
        }
        if (BlackAndWhite)
        {
            parts.Add("saved black and white");
        }
        return string.Join("; ", parts);
    }

    /// <summary>The exhibit stamp carried by one page, or null when it has none.</summary>
    public Sticker? ExhibitFor(Document doc, int pageIndex)
    {
        return pageIndex < 0 || !Exhibits.TryGetValue(doc.RowId, out var mark) ? null : ExhibitMarks.StickerFor(mark, doc, pageIndex);
    }

    /// <summary>The corner stamps of one page, with the document's values filled in.</summary>
    public List<Stamp> StampsFor(Document doc, int pageIndex, bool wide)
    {
        List<Stamp> stamps = [];
        // A negative page index gets no stamps, the same as in RedactionsFor and ExhibitFor.
        if (pageIndex >= 0 && Wanted(pageIndex, wide))
        {
            foreach (var (spot, text) in Stamps)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Field names inside the text are filled from this document and page, so
                    // "page" on the third page gives "3".
                    stamps.Add(new Stamp(spot, StampText.Fill(text, n => Value(doc, pageIndex, n)), null));
                }
            }
        }
        return stamps;
    }

    /// <summary>Whether a page is one to stamp on. Odd and even are counted from page 1.</summary>
    private bool Wanted(int pageIndex, bool wide) => StampOn switch
    {
        StampPages.FirstOnly => pageIndex == 0,
        StampPages.Odd => pageIndex % 2 == 0,
        StampPages.Even => pageIndex % 2 == 1,
        StampPages.Portrait => !wide,
        StampPages.Landscape => wide,
        _ => true,
    };

    /// <summary>
    /// The extension alone decides, so a TIFF with another extension is not treated as one.
    /// </summary>
    private static bool IsTiff(string path) => Path.GetExtension(path).ToLowerInvariant() is ".tif" or ".tiff";

    /// <summary>A scratch file name beside <paramref name="target"/>, with its extension.</summary>
    private static string Temp(string target) =>
        Path.Combine(Path.GetDirectoryName(target)!,
            $"~{Guid.NewGuid().ToString("N")[..8]}{Path.GetExtension(target)}");

    /// <summary>Gets a scratch file off the disk, best effort.</summary>
    private static void TryDelete(string path)
    {
        // Failures are swallowed because a scratch file left behind must not fail the page that
        // used it.
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>What a field stamps, given the document and the page — null when the document has no value for it or the page is past its end.</summary>
    public static string? Value(Document doc, int pageIndex, string name)
    {
        List<Page> pages = doc.Pages;
        // Built-in field names match in any case, while other fields are looked up by the name as
        // given.
        string label = name.ToLowerInvariant();
        // Page ids are the only value read from the page list, so a page past the list's end
        // yields null here instead of an out-of-range exception; the "page" and "pages" fields
        // still answer for it.
        if (label == "page id" && pageIndex >= pages.Count)
        {
            return null;
        }

        return label switch
        {
            "docid" => doc.DocId,
            "page id" => pages[pageIndex].Identifier,
            "page" => (pageIndex + 1).ToString(),
            "pages" => pages.Count.ToString(),
            "begbates" => doc.BegBates,
            "endbates" => doc.EndBates,
            _ => doc[name] switch
            {
                null => null,
                DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("MM/dd/yyyy") : d.ToString("MM/dd/yyyy HH:mm"),
                DateOnly d => d.ToString("MM/dd/yyyy"),
                bool b => b ? "Yes" : "No",
                string[] items => string.Join("; ", items),
                var v => v.ToString(),
            },
        };
    }
}

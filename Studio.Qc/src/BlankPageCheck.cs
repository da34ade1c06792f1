using System.ComponentModel;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Qc;

/// <summary>Options for <see cref="BlankPageCheck"/>.</summary>
public sealed class BlankPageCheckOptions
{
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("Largest TIFF thought blank (bytes)")]
    [Description(
        "A one-page TIFF smaller than this is reported as possibly blank. A blank black-and-white page is usually 1 to 2 KB.")]
    public long TiffMaxBytes { get; set; } = 2048;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("Largest JPG / PNG thought blank (bytes)")]
    [Description("A JPG, PNG, GIF or BMP page smaller than this is reported as possibly blank.")]
    public long OtherImageMaxBytes { get; set; } = 1536;
}

/// <summary>
/// Estimates which pages might be blank from the size of their one-page image file: most blank
/// pages are rendered to very small files.
/// </summary>
/// <remarks>
/// This check only measures file size; it doesn't look at the image. Pages that share a single
/// multi-page image aren't judged, because their individual size isn't available. Treat every
/// finding as something to go and look at.
/// </remarks>
public sealed class BlankPageCheck : QcCheck<BlankPageCheckOptions>
{
    private static readonly HashSet<string> Tiff = new(StringComparer.OrdinalIgnoreCase) { ".tif", ".tiff" };
    private static readonly HashSet<string> OtherImages = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

    public override string Id => "blank-pages";
    public override string Name => "Blank pages (estimate)";

    public override string Description =>
        "Estimates which pages may be blank from the size of their image files: very small single-page images are usually blank. This is an estimate, not a look at the image itself.";

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        BlankPageCheckOptions options = Options;

        // Pages that share an image file can't be judged one at a time, so only single-page images count.
        var pagesPerImage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var single = new List<(string DocId, string Page, string Path)>();
        long documentsRead = 0, toRead = context.DocumentCount;

        foreach (Document document in context.Project.Documents.All(DocumentParts.Pages))
        {
            context.Tick(++documentsRead, toRead, "Reading pages");

            foreach (Page page in document.Pages)
            {
                if (string.IsNullOrWhiteSpace(page.ImagePath)) continue;

                string localPath = QcHelpers.NormalisePath(page.ImagePath);
                // Paths are normalised before counting, so two pages pointing at the same file
                // through differently written paths still count as sharing it.
                pagesPerImage[localPath] = pagesPerImage.GetValueOrDefault(localPath) + 1;
                single.Add((document.DocId, page.Identifier, localPath));
            }
        }

        long measured = 0, possiblyBlank = 0, empty = 0;
        long done = 0;
        foreach ((string docId, string pageId, string path) in single)
        {
            context.Tick(++done, single.Count, "Measuring page images");
            // The count is only complete once every document has been read, which is why measuring
            // is a second pass.
            if (pagesPerImage[path] > 1) continue;

            string extension = Path.GetExtension(path);
            long limit = Tiff.Contains(extension)
                ? options.TiffMaxBytes
                : OtherImages.Contains(extension)
                    ? options.OtherImageMaxBytes
                    : -1;

            // Other file types have no limit, so they are skipped and not counted as measured.
            if (limit < 0) continue;

            long length;
            try
            {
                var info = new FileInfo(path);
                // Missing or unreadable files are skipped without a finding and are left out of
                // the measured count.
                if (!info.Exists) continue;
                length = info.Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            measured++;

            // A zero-byte file is always a problem, whatever the limit, and is not also counted as
            // possibly blank.
            if (length == 0)
            {
                empty++;
                findings.Problem($"The image for page {pageId} is an empty file (0 bytes).", docId, pageId, path);
            }
            else if (length < limit)
            {
                possiblyBlank++;
                findings.Warning(
                    $"Page {pageId} may be blank: its image is only {QcHelpers.Size(length)} (estimated from file size).",
                    docId, pageId, path);
            }
        }

        return $"{QcHelpers.Plural(measured, "page image")} measured: {QcHelpers.Plural(possiblyBlank, "page")} may be blank"
               + (empty > 0 ? $", {QcHelpers.Plural(empty, "empty image file")}" : "") + ". This is an estimate from file sizes.";
    }
}

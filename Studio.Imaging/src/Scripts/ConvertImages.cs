/*
 * Converts each selected document's page images into new PDF, TIFF or JPEG files and repoints the
 * pages at them. Run works in two passes. The first pass builds one Job per convertible document,
 * listing the pages, sources and target for each output file. The second pass writes the files
 * through one shared PageReader and updates the pages only after all of a document's files
 * succeed. When originals are replaced, Run deletes any old image that no remaining document still
 * references, then reports the counts.
 */
using Studio.Core.Model;
using Studio.Scripting;
using System.ComponentModel;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Saves each document's pages as a single PDF or multi-page TIFF (one file per document), or as
/// single-page TIFFs or JPEGs (one file per page), and points each document at the new files.
/// </summary>
[Script("Convert Images",
    Category = "Image Tools", Version = "1.0", Tool = true,
    Id = "Studio.Imaging.ConvertImages",
    Description = "Saves the pages as PDFs or multi-page TIFFs (one file per document), "
        + "or as single-page TIFFs or JPEGs (one file per page), and points the documents at the new files.")]
public sealed class ConvertImages : Script<ConvertImages.Options>
{
    public enum Output
    {
        [Description("PDF, one file per document")]
        Pdf = 0,
        [Description("Multi-page TIFF, one file per document")]
        MultiTiff = 1,
        [Description("Single-page TIFFs, one file per page")]
        SingleTiff = 2,
        [Description("JPEGs, one file per page")]
        Jpeg = 3,
    }

    public sealed class Options : ImageScriptOptions
    {
        [Option("Save as", Order = 1)]
        public Output To { get; set; }

        [Option("Color", Order = 2,
            Help = "Automatic: for TIFFs, each page is checked; pages with color are saved as JPEGs and the rest as "
                + "black-and-white Group IV TIFFs, as Relativity requires. For PDFs, black-and-white pages stay black "
                + "and white and color pages stay in color. JPEGs are always color.")]
        public PageColour Colour { get; set; }

        [Option("Dots per inch for PDF pages", Order = 3,
            Help = "When a PDF page has to become a picture (for a TIFF or JPEG, or black and white), it's drawn at this resolution.")]
        public int PdfDpi { get; set; } = 300;

        /// <summary>
        /// Yields the base class's problems first, then this script's own, so the caller sees every
        /// problem at once.
        /// </summary>
        public override IEnumerable<string> Check(ScriptContext context)
        {
            foreach (var problem in base.Check(context))
                yield return problem;

            // Both bounds are inclusive, so 72 and 600 are accepted.
            if (PdfDpi < 72 || PdfDpi > 600)
                yield return "The dots per inch for PDF pages must be between 72 and 600.";

            // Only the TIFF outputs reject Colour; PDF and JPEG accept any colour setting.
            if (To is Output.MultiTiff or Output.SingleTiff && Colour == PageColour.Colour)
                yield return "Relativity doesn't accept color TIFFs. Choose Automatic (color pages become JPEGs) or Black and white.";
        }
    }

    public ConvertImages()
    {

    }

    public override void Run(ScriptContext context)
    {
        var o = Settings;
        // PDF and multi-page TIFF make one file per document; the other two outputs make one file
        // per page.
        var perDocument = o.To is Output.Pdf or Output.MultiTiff;
        // Absolute paths of every page image in the run, with blank paths dropped; FolderFor uses
        // their common folder to rebuild the same subfolders under the output folder.
        var root = ImagePaths.CommonFolder([.. context.Documents.SelectMany(d => d.Pages).Select(p => p.ImagePath)
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.GetFullPath(p!))]);
        // The new files go beside the originals when they replace them, otherwise under the output
        // folder laid out the way the case's folder is.
        string FolderFor(string source) => o.ReplaceOriginals ? Path.GetDirectoryName(source)!
            : Path.Combine(Path.GetFullPath(o.OutputFolder), ImagePaths.RelativeFolder(root, source));

        // One reader serves every conversion and colour check and is disposed when Run ends;
        // PdfDpi sets how finely PDF pages are rasterised.
        using var reader = new PageReader(o.PdfDpi);
        var jobs = new List<Job>();
        long noPages = 0, missing = 0;
        foreach (var doc in context.Documents)
        {
            var sources = ImagePaths.Sources(doc);
            // A single page without a source skips the whole document, so no document is ever half
            // converted.
            if (sources.Count == 0 || sources.Any(s => s is null)) { noPages++; continue; }
            // Only the first missing file is named in the note, and the document is skipped before
            // anything is written.
            if (sources.Select(s => s!.Path).FirstOrDefault(p => !File.Exists(p)) is { } gone)
            {
                missing++;
                context.Note(doc, "The image can't be found, so the pages weren't converted: " + gone);
                continue;
            }
            // BegBates names the files, with DocId used when BegBates is null.
            var name = ImagePaths.SafeName(doc.BegBates ?? doc.DocId);
            var files = new List<(int[] Pages, PageSource[] Sources, string Target, string[] Targets)>();
            if (perDocument)
            {
                // All of a document's pages go to one file in the first page's folder, so a
                // three-page document gives one entry with pages [0, 1, 2].
                var target = Path.Combine(FolderFor(sources[0]!.Path), name + (o.To == Output.Pdf ? ".pdf" : ".tif"));
                files.Add(([.. Enumerable.Range(0, sources.Count)], [.. sources!], target, []));
            }
            else
            {
                // sources[i] is taken to belong to doc.Pages[i], so both lists must line up.
                for (var i = 0; i < sources.Count; i++)
                {
                    // A page without an identifier is named after the document and its one-based
                    // number, so the third page of "X" becomes "X_0003".
                    var page = ImagePaths.SafeName(string.IsNullOrWhiteSpace(doc.Pages[i].Identifier) ? $"{name}_{i + 1:0000}" : doc.Pages[i].Identifier);
                    files.Add(([i], [sources[i]!], Path.Combine(FolderFor(sources[i]!.Path), page + (o.To == Output.Jpeg ? ".jpg" : ".tif")), []));
                }
            }
            jobs.Add(new Job(doc, files));
        }

        long written = 0, asJpeg = 0, failed = 0;
        // Collects the replaced image paths from every document, compared without regard to case,
        // for the clean-up after the loop.
        var old = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            // Progress advances and cancellation is checked once per document, before any of its
            // files are written.
            context.Step();
            context.ThrowIfCancelled();
            // Indexed by page; null means the page keeps its current image.
            var paths = new string?[job.Document.Pages.Count];
            try
            {
                foreach (var (pages, sources, target, _) in job.Files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (o.To == Output.Pdf)
                    {
                        // Every page of the group points at the same PDF.
                        var file = rn(target);
                        ImageConverter.WritePdf(sources, file, o.Colour, reader);
                        foreach (var p in pages) paths[p] = file;
                        written++;
                        continue;
                    }
                    if (o.To == Output.Jpeg)
                    {
                        var file = rn(target);
                        ImageConverter.WriteJpeg(sources[0], file, reader);
                        paths[pages[0]] = file;
                        written++;
                        continue;
                    }
                    // TIFFs: with Automatic colour, a page with colour becomes a JPEG of its own,
                    // named after its page, and the rest stay black and white.
                    var tiffPages = new List<int>();
                    for (var k = 0; k < pages.Length; k++)
                    {
                        // Pages are tested for colour only when Colour is Keep, and each test
                        // reads the page again through the reader.
                        if (o.Colour == PageColour.Keep && InColour(reader, sources[k]))
                        {
                            var page = job.Document.Pages[pages[k]].Identifier;
                            var jpeg = rn(Path.Combine(Path.GetDirectoryName(target)!,
                                ImagePaths.SafeName(string.IsNullOrWhiteSpace(page) ? $"{Path.GetFileNameWithoutExtension(target)}_{k + 1:0000}" : page) + ".jpg"));
                            ImageConverter.WriteJpeg(sources[k], jpeg, reader);
                            paths[pages[k]] = jpeg;
                            asJpeg++;
                        }
                        else tiffPages.Add(k);
                    }
                    // When every page went to a JPEG, no TIFF is written and written is not
                    // counted.
                    if (tiffPages.Count == 0) continue;
                    var tiff = rn(target);
                    // Any setting other than Colour, including Keep, gives black-and-white TIFF
                    // pages.
                    ImageConverter.WriteTiff([.. tiffPages.Select(k => sources[k])], tiff, o.Colour == PageColour.Colour ? PageColour.Colour : PageColour.BlackAndWhite, reader);
                    foreach (var k in tiffPages) paths[pages[k]] = tiff;
                    written++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException
                                        or System.Runtime.InteropServices.ExternalException or OutOfMemoryException or PdfSharp.Pdf.IO.PdfReaderException)
            {
                failed++;
                context.Note(job.Document, "The pages couldn't be converted: " + ex.Message);
                // Deletes whatever this document already wrote, ignoring IOException; its pages
                // still show the old images because they are only updated after the try. Other
                // exception types are not caught here and leave Run.
                foreach (var made in paths.OfType<string>().Distinct()) try { File.Delete(made); } catch (IOException) { }
                continue;
            }
            for (var i = 0; i < paths.Length; i++)
            {
                if (paths[i] is not { } path) continue;
                // The replaced path is stored in absolute form so it matches the entries in inUse.
                if (job.Document.Pages[i].ImagePath is { } before) old.Add(Path.GetFullPath(before));
                job.Document.Pages[i] = job.Document.Pages[i] with { ImagePath = path };
            }
        }

        // Replacing the originals deletes the old files no document shows any more.
        long deleted = 0;
        // Nothing is deleted unless at least one file, TIFF, PDF or JPEG, was written.
        if (o.ReplaceOriginals && written + asJpeg > 0)
        {
            context.MarkFilesChanged();
            // Built from all documents that are not removed, not only the ones in this run, and
            // after the pages were repointed. An old file still shown by any other document is
            // kept.
            var inUse = new HashSet<string>(context.AllDocuments.Where(d => !d.IsRemoved).SelectMany(d => d.Pages)
                .Select(p => p.ImagePath).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.GetFullPath(p!)), StringComparer.OrdinalIgnoreCase);
            foreach (var file in old.Where(f => !inUse.Contains(f)))
            {
                // A failed delete is only noted, so one locked file doesn't stop the others from
                // being deleted.
                try { File.Delete(file); deleted++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { context.Note($"The old image couldn't be deleted ({ex.Message}): {file}"); }
            }
        }

        // The document count leaves out failed documents as well as skipped ones, which are never
        // in jobs; written doesn't include the JPEGs made for colour pages.
        context.Report.Line($"{ImagePaths.Count(written, "file")} written for {ImagePaths.Count(jobs.Count - failed, "document")}"
            + (o.ReplaceOriginals ? $"; {ImagePaths.Count(deleted, "old image")} deleted." : $", saved in {Path.GetFullPath(o.OutputFolder)}."));
        if (asJpeg > 0) context.Report.Line($"{ImagePaths.Count(asJpeg, "page")} with color saved as JPEGs.");
        if (noPages > 0) context.Report.Line($"{ImagePaths.Count(noPages, "document")} had pages without images and weren't converted.");
        if (missing > 0) context.Report.Line($"{ImagePaths.Count(missing, "document")} had images that couldn't be found; see the notes.");
        if (failed > 0) context.Report.Line($"{ImagePaths.Count(failed, "document")} couldn't be converted; see the notes.");
    }

    /// <summary>Whether a page has colour in it.</summary>
    private static bool InColour(PageReader reader, PageSource source)
    {
        using var picture = reader.Read(source);
        // A bilevel picture never counts as colour; only other pictures have their bitmap checked.
        return !picture.Bilevel && RasterEditor.HasColour(picture.Bitmap);
    }

    /// <summary>
    /// One document and the files its pages are saved to. Each file holds a group of pages; a group
    /// with per-page targets (single-page output) lists them besides its main target.
    /// </summary>
    private sealed record Job(
        ScriptDocument Document,
        List<(int[] Pages, PageSource[] Sources, string Target, string[] Targets)> Files);

    /// <summary>
    /// The file to save to: the target itself when nothing is there yet, otherwise the target's name
    /// with a random suffix added.
    /// </summary>
    internal static string rn(string target)
    {
        // The check happens only at call time; an existing "a.tif" gives "a.tif.new-" followed by
        // the first eight hex characters of a new Guid.
        if (!File.Exists(target)) return target;
        return target + ".new-" + Guid.NewGuid().ToString("N")[..8];
    }

}

using System.Diagnostics.CodeAnalysis;
using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Changes the picture of every chosen page and points the documents at the result. Each source image
/// is edited once, however many pages show it, and Undo points the documents back at the originals.
/// </summary>
/// <remarks>
/// Where each image ends up:
/// <list type="bullet">
///   <item><description>under the chosen output folder, laid out the way the case's folder is, so the
///     originals stay as they were;</description></item>
///   <item><description>or in place, replacing the original image and keeping its name;</description></item>
///   <item><description>and, when <see cref="BilevelAsJpeg"/> is true, a black-and-white TIFF becomes one
///     JPEG per page, named after the page's identifier, in the folder the image would have gone to.</description></item>
/// </list>
/// </remarks>
/// <typeparam name="TOptions">The script's Settings.</typeparam>
public abstract class ImageScript<TOptions> : Script<TOptions>, IImagePreview
    where TOptions : ImageScriptOptions, new()
{
    /// <summary>The edit for one page; null or empty leaves the page as it is.
    /// <paramref name="value"/> reads a field — <see cref="Value"/>.</summary>
    protected abstract PageEdit EditFor(Func<string, string> value);

    /// <summary>What the script did to a page, as used in the notes and the report.</summary>
    protected abstract string Verb { get; }

    /// <summary>Runs before <see cref="Run"/> and <see cref="PreviewEdit"/>, for anything both need.</summary>
    protected virtual void Prepare() { }

    /// <inheritdoc/>
    public PageEdit PreviewEdit(Document document, int pageIndex)
    {
        // Prepare runs on every preview as well as every run, so it has to be safe to call
        // repeatedly.
        Prepare();
        return EditFor(name => name.ToUpperInvariant() switch
        {
            "DOCID" => document.DocId,
            "BEGBATES" => document.BegBates,
            "ENDBATES" => document.EndBates,
            "PAGES" => document.Pages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "PAGE" => (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            "PAGEID" or "PAGE ID" => document.Pages[pageIndex].Identifier,
            _ => document[name] switch
            {
                null => null,
                DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "MM/dd/yyyy" : "MM/dd/yyyy HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture),
                string text => text,
                IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                System.Collections.IEnumerable items => string.Join("; ", items.Cast<object>()),
                var other => other.ToString()
            }
        });
    }

    /// <summary>Adds to the report once the images are written and the documents point at them.</summary>
    protected virtual void Finish(ScriptContext context) { }

    /// <summary>True when a black-and-white TIFF is saved as color JPEGs, one per page, rather than
    /// edited as it is.</summary>
    protected virtual bool BilevelAsJpeg => false;

    /// <inheritdoc/>
    public override void Run(ScriptContext context)
    {
        Prepare();
        var used = new Dictionary<string, List<Use>>(StringComparer.OrdinalIgnoreCase);
        var chosen = new List<(ScriptDocument Document, List<string> Sources)>();
        // Pages without an image path are skipped, counted, and reported as having no image.
        var unset = 0L;
        foreach (var doc in context.Documents)
        {
            var five = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var sources = new List<string>();
            for (var index = 0; index < doc.Pages.Count; index++)
            {
                var path = doc.Pages[index].ImagePath;
                if (string.IsNullOrWhiteSpace(path)) { unset++; continue; }
                var full = Path.GetFullPath(path);
                // Frame counts how many times this document has already shown the same image. The
                // 1st page showing it gets 0 and the 2nd gets 1. That number later selects the
                // picture inside a multi-page file, so pages are taken to show the file's pictures
                // in order.
                var frame = five.GetValueOrDefault(full);
                five[full] = frame + 1;
                // Each image is listed once per document, at its first page, so the edit loop
                // visits it only once for that document.
                if (frame is 0) { sources.Add(full); }
                if (!used.TryGetValue(full, out var uses)) { used[full] = uses = []; }
                uses.Add(new Use(doc, index, frame));
            }
            chosen.Add((doc, sources));
        }
        var replace = Settings.ReplaceOriginals;
        Dictionary<string, string> targets = replace
            ? used.Keys.ToDictionary(k => k, k => k, StringComparer.OrdinalIgnoreCase) : Targets(used.Keys);
        var written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var multi = new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The reader is made only when TIFFs may become JPEGs, and the finally block disposes it
        // on every path.
        var reader = BilevelAsJpeg ? new PageReader() : null;
        try
        {
            var pages = 0L;
            var unreadable = 0L;
            var missing = 0L;
            var shared = 0L;
            foreach (var (doc, sources) in chosen)
            {
                context.Step();
                foreach (var input in sources)
                {
                    // An image shared by several documents is edited only the first time it comes
                    // up. Later documents reuse the result instead of editing it a second time.
                    if (written.ContainsKey(input)) { continue; }
                    var uses = used[input];
                    if (!File.Exists(input))
                    {
                        missing++;
                        context.Note(doc, "The image can't be found, so it wasn't " + Verb + ": " + input);
                        continue;
                    }
                    if (!ImageEditor.CanEdit(input))
                    {
                        unreadable++;
                        context.Note(doc, $"{Path.GetExtension(input)} images can't be {Verb} (TIFF, JPEG, PNG, BMP and PDF can): {input}");
                        continue;
                    }
                    // An image counts as shared once, when more than one distinct document shows
                    // it.
                    if (uses.Select(u => u.Document).Distinct().Count() > 1) { shared++; }
                    var byFrame = new Dictionary<int, Use>();
                    // TryAdd keeps the first use of each frame. When documents share an image, the
                    // first chosen document's fields drive the edit, which is what the
                    // shared-image report line says.
                    foreach (var u in uses) { byFrame.TryAdd(u.Frame, u); }
                    try
                    {
                        PageEdit editFor(int f) => byFrame.TryGetValue(f, out var u)
                            ? EditFor(n => Value(u.Document, u.PageIndex, n)) : null;
                        // When every frame's edit is null or empty, nothing is written and no file
                        // is marked changed. The documents keep pointing at the original image.
                        if (byFrame.Keys.All(f => editFor(f)?.IsEmpty ?? true)) { continue; }
                        if (reader is not null && IsBilevelTiff(reader, input))
                        {
                            // With originals replaced, the JPEGs go beside the TIFF. Otherwise
                            // they go in the folder the TIFF's target path would have used.
                            var folder = Path.GetDirectoryName(replace ? input : targets[input])!;
                            var jpegs = WriteJpegs(reader, input, folder, byFrame, editFor, taken, () =>
                            {
                                // Files are marked changed only after every JPEG name has been
                                // checked free, so a name clash leaves no change recorded.
                                if (replace) { context.MarkFilesChanged(); }
                            });
                            multi[input] = jpegs;
                            pages += jpegs.Count;
                            // The first JPEG stands in for the TIFF in the written map. This lets
                            // the written count and the scan of documents that weren't chosen
                            // treat it like any other written image.
                            written[input] = jpegs[0];
                            context.Report.Count("Image files", Cap(Verb), 1);
                            continue;
                        }
                        if (replace)
                        {
                            // This is marked before the in-place edit, since the original may
                            // already be altered if the edit fails partway.
                            context.MarkFilesChanged();
                            var changed = ImageEditor.ProcessInPlace(input, editFor);
                            if (changed is 0) { continue; }
                            pages += changed;
                            written[input] = input;
                        }
                        else
                        {
                            var output = targets[input];
                            var changed = ImageEditor.Process(input, output, editFor);
                            // A copy with no changed pages is deleted, so the output folder holds
                            // only images that differ from their originals.
                            if (changed is 0) { File.Delete(output); continue; }
                            pages += changed;
                            written[input] = output;
                        }
                        context.Report.Count("Image files", Cap(Verb), 1);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                                or ArgumentException or System.Runtime.InteropServices.ExternalException
                                                or OutOfMemoryException or InvalidOperationException or PdfSharp.Pdf.IO.PdfReaderException)
                    {
                        unreadable++;
                        context.Note(doc, $"Not {Verb} ({Plain(ex)}): {input}");
                        context.Report.Count("Image files", "Couldn't be " + Verb, 1);
                    }
                }
            }
            // When originals are replaced in place, the paths don't change, so there's nothing to
            // repoint and an empty set is walked.
            foreach (var (old, uses) in replace ? new Dictionary<string, List<Use>>() : used)
            {
                if (!written.TryGetValue(old, out var newPath)) { continue; }
                foreach (var u in uses)
                {
                    u.Document.Pages[u.PageIndex] = u.Document.Pages[u.PageIndex] with { ImagePath = newPath };
                }
            }
            // This runs after the loop above, so per-page JPEG paths override the first-JPEG path.
            // A use whose frame has no JPEG keeps the path set above.
            foreach (var (source, frames) in multi)
            {
                foreach (var u in used[source])
                {
                    if (frames.TryGetValue(u.Frame, out var newPath))
                    {
                        u.Document.Pages[u.PageIndex] = u.Document.Pages[u.PageIndex] with { ImagePath = newPath };
                    }
                }
            }
            var choseAll = new HashSet<ScriptDocument>(context.Documents, ReferenceEqualityComparer.Instance);
            // These are documents outside the choice that show a written source, matched by full
            // path. With originals replaced they now show the edits; otherwise they still show the
            // originals.
            var also = context.AllDocuments.Count(d => !d.IsRemoved && !choseAll.Contains(d)
                && d.Pages.Any(p => p.ImagePath is { } path && !string.IsNullOrWhiteSpace(path) && written.ContainsKey(Path.GetFullPath(path))));
            // An originals run deletes the old TIFFs that no document uses any more.
            var deleted = 0L;
            // This runs after repointing, so a TIFF still named by any document that isn't removed
            // is kept. Only TIFFs turned into JPEGs are considered for deletion.
            if (replace)
            {
                foreach (var source in multi.Keys)
                {
                    if (context.AllDocuments.Any(d => !d.IsRemoved && d.Pages.Any(p => p.ImagePath is { } path && !string.IsNullOrWhiteSpace(path)
                        && string.Equals(Path.GetFullPath(path), source, StringComparison.OrdinalIgnoreCase))))
                    { continue; }
                    try { File.Delete(source); deleted++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        context.Note($"The old image couldn't be deleted ({ex.Message}): {source}");
                    }
                }
            }
            if (replace)
            {
                context.Report.Line($"{Count(pages, "page")} {Verb} in {Count(written.Count, "image file")}. The original images were replaced.");
            }
            else
            {
                context.Report.Line($"{Count(pages, "page")} {Verb} in {Count(written.Count, "image file")}, saved in {Path.GetFullPath(Settings.OutputFolder)}.");
                context.Report.Line("The documents now show the new images. The original images weren't changed; Undo points the documents back at them.");
            }
            if (multi.Count > 0)
            {
                context.Report.Line(Count(multi.Values.Sum(m => m.Count), "black-and-white page")
                    + " " + (multi.Values.Sum(m => m.Count) is 1 ? "was" : "were") + " saved as color JPEGs, one per page, so the color shows"
                    + (replace ? $"; {Count(deleted, "old TIFF")} no longer used {(deleted is 1 ? "was" : "were")} deleted." : "."));
            }
            if (missing > 0) { context.Report.Line(Count(missing, "image file") + " couldn't be found."); }
            if (unreadable > 0) { context.Report.Line(Count(unreadable, "image file") + " couldn't be " + Verb + "; see the notes."); }
            if (unset > 0) { context.Report.Line(Count(unset, "page") + " had no image."); }
            if (shared > 0) { context.Report.Line(Count(shared, "image file") + " belonged to more than one document; each was " + Verb + " once, with its first document's details."); }
            if (also > 0) { context.Report.Line(replace
                ? Count(also, "document") + " that weren't chosen use some of the same images, so they show the changed images too."
                : Count(also, "document") + " that weren't chosen use some of the same images and still show the originals."); }
            Finish(context);
        }
        finally { reader?.Dispose(); }
    }

    /// <summary>Where each source image is written when the originals are kept. Each sits under
    /// <see cref="ImageScriptOptions.OutputFolder"/>, laid out the way the case's folder is — under the
    /// deepest folder the sources share — so two images with the same name can't be written to one
    /// place. Throws when a target would be the original file itself, or when a target already exists.</summary>
    private Dictionary<string, string> Targets(IEnumerable<string> sources)
    {
        var inputs = sources.ToList();
        var output = Path.GetFullPath(Settings.OutputFolder);
        var root = CommonFolder(inputs);
        // Without a shared folder, the full path goes under the output folder with its colon and
        // leading slashes removed. For example, C:\cases\a.tif with output D:\out becomes
        // D:\out\C\cases\a.tif.
        var targets = inputs.ToDictionary(s => s, s => Path.Combine(output,
            root is null ? s.Replace(":", "").TrimStart('\\', '/') : Path.GetRelativePath(root, s)),
            StringComparer.OrdinalIgnoreCase);
        // Both checks throw before any image is written, so a bad folder choice changes nothing.
        if (targets.Any(t => string.Equals(t.Key, t.Value, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ScriptFailedException("The new images would replace the originals. Choose a different folder to save them in.", null);
        }
        // An existing target stops the whole run rather than risk overwriting a file.
        var outside = targets.Values.FirstOrDefault(File.Exists);
        if (outside is not null)
        {
            throw new ScriptFailedException(
                "The folder already has " + Path.GetRelativePath(output, outside) + ". Choose an empty or new folder, so nothing is replaced.", null);
        }
        return targets;
    }

    /// <summary>The deepest folder every source sits under, or null when there's none — then the
    /// source's full name, without its colon, goes under the output folder.</summary>
    internal static string? CommonFolder(IReadOnlyList<string> paths) => ImagePaths.CommonFolder(paths);

    /// <summary>True when the source is a TIFF whose first page is black and white.</summary>
    private static bool IsBilevelTiff(PageReader reader, string source)
    {
        var extension = Path.GetExtension(source);
        if (!extension.StartsWith(".tif", StringComparison.OrdinalIgnoreCase)) { return false; }
        // Only frame 0 is read, so the first page alone decides whether the whole TIFF is treated
        // as black and white.
        using var pages = reader.Read(new PageSource(source, 0));
        return pages.Bilevel;
    }

    /// <summary>Writes the source's pages as JPEGs, one per page, each with its page's edit applied, into
    /// <paramref name="folder"/>, named after the page's identifier, or after the source and the page's
    /// four-digit number when no page has one. Throws when the name a page needs is taken;
    /// <paramref name="beforeWriting"/> runs once every name is free, before anything is written.</summary>
    private static Dictionary<int, string> WriteJpegs(PageReader reader, string source, string folder,
        Dictionary<int, Use> byFrame, Func<int, PageEdit?> editFor, HashSet<string> taken, Action beforeWriting)
    {
        var pageCount = reader.PageCount(source);
        var needed = new Dictionary<int, string>();
        for (var page = 0; page < pageCount; page++)
        {
            // A page's identifier is used only when some document shows that frame. Otherwise the
            // name falls back to the source name, with a suffix such as _0003 for the third page
            // when there's more than one page.
            var name = byFrame.TryGetValue(page, out var use) && !string.IsNullOrWhiteSpace(use.Document.Pages[use.PageIndex].Identifier)
                ? use.Document.Pages[use.PageIndex].Identifier
                : Path.GetFileNameWithoutExtension(source) + (pageCount > 1 ? $"_{page + 1:0000}" : "");
            var target = Path.Combine(folder, ImagePaths.SafeName(name) + ".jpg");
            // The taken set is shared across every source in the run. This stops two TIFFs writing
            // into one folder from claiming the same JPEG name.
            if (File.Exists(target) || !taken.Add(target))
            {
                throw new IOException("there's already a file called " + Path.GetFileName(target) + ", so the page can't be saved as a JPEG");
            }
            needed[page] = target;
        }
        beforeWriting();
        var written = new List<string>();
        try
        {
            foreach (var (page, target) in needed)
            {
                // The edit may be null for a frame no document shows; that page is still
                // converted.
                ImageConverter.WriteEditedJpeg(new PageSource(source, page), editFor(page), target, reader);
                written.Add(target);
            }
        }
        catch
        {
            // A run is all or nothing; the source — and a TIFF's other pages — are untouched.
            foreach (var part in written)
            {
                try { File.Delete(part); } catch (IOException) { }
            }
            // The names are released so a later source may use them after this one fails.
            foreach (var target in needed.Values) { taken.Remove(target); }
            throw;
        }
        return needed;
    }

    /// <summary>
    /// A field's value for this page: the document's BegBates/EndBates/DocID/Pages, the page's
    /// PageID, the page's own number — <paramref name="doc"/>[<paramref name="name"/>] for everything else.
    /// </summary>
    protected static string Value(ScriptDocument doc, int pageIndex, string name) => name.ToUpperInvariant() switch
    {
        "DOCID" => doc.DocId,
        "BEGBATES" => doc.BegBates,
        "ENDBATES" => doc.EndBates,
        "PAGES" => doc.PageCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "PAGEID" or "PAGE ID" => doc.Pages[pageIndex].Identifier,
        "PAGE" => (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => doc.Text(name)
    };

    /// <summary>
    /// The field-name problems in a line of text: each {Name} that's no page property and isn't a
    /// field the documents have (<see cref="ScriptContext.HasField"/>).
    /// </summary>
    protected static IEnumerable<string> CheckNames(ScriptContext context, string label, string text) =>
        StampText.Names(text).Where(n => !StampText.IsPageName(n) && !n.Equals("PageID", StringComparison.OrdinalIgnoreCase)
                                         && !context.HasField(n))
            .Select(n => $"“{label}”: there's no field called {n}.");

    /// <summary>A measurement can't be negative or more than <paramref name="most"/> inches.</summary>
    protected static IEnumerable<string> CheckInches(string label, decimal value, decimal most)
    {
        if (value < 0) { yield return $"“{label}” can't be less than 0."; }
        else if (value > most) { yield return $"“{label}” can't be more than {most} inches."; }
    }

    /// <summary>How many, with thousands separators; a <paramref name="noun"/> ending in <c>x</c>
    /// takes "es" in the plural.</summary>
    protected static string Count(long n, string noun) =>
        n == 1 ? "1 " + noun : $"{n:N0} {noun}{(noun.EndsWith('x') ? "es" : "s")}";

    /// <summary>
    /// This turns a verb such as "cropped" into "Cropped" for the report's column heading. An empty
    /// string is returned unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// An out-of-memory exception is reported as an unreadable image instead of showing its
    /// message.
    /// </summary>
    private static string Plain(Exception ex) => ex is OutOfMemoryException
        ? "the file isn't a readable image" : ex.Message;

    /// <summary>A page that shows a source image; <paramref name="Frame"/> is which picture of the image
    /// it is — 0 the first time the document shows the image, 1 the next, and so on.</summary>
    private sealed record Use(ScriptDocument Document, int PageIndex, int Frame);
}

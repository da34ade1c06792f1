using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using Studio.Core.Model;
using Studio.Core.Pii;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Imaging.Production;

/// <summary>
/// Produces a complete document production: numbered page images with the redactions burned in and
/// the stamps applied, natives, extracted text, and the load files, all in one volume folder.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Numbers are assigned first, to every document in every source, before anything is
/// written. <see cref="Number"/> takes the documents in that order and is the only part of this class
/// that is pure enough to test without a project or a file on disk.</description></item>
/// <item><description>A page image with boxes is burned into a scratch copy, which is stamped into the
/// volume and then deleted, so only burned images go out.</description></item>
/// <item><description>A document with redactions marked on its native goes out as a redacted copy of it,
/// and its text is read from that copy.</description></item>
/// </list>
/// </remarks>
public static class ProductionRun
{
    /// <summary>Which data source each document belongs to. Every document in any source goes out, in
    /// the order the sources are given, with the first source taking a document that more than one
    /// source picked.</summary>
    public static Dictionary<long, int> Membership(IReadOnlyList<PlannedSource> sources)
    {
        var result = new Dictionary<long, int>();

        for (int s = 0; s < sources.Count; s++)
            foreach (long id in sources[s].RowIds)
                result.TryAdd(id, s);
        return result;
    }

    /// <summary>The production number for the <paramref name="n"/>-th document, in the plan's form.</summary>
    public static string Format(ProductionPlan plan, long n) =>
        plan.Prefix + n.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(plan.Digits, 1, 18), '0') + plan.Suffix;

    /// <summary>
    /// Assigns every document its production numbers, in order. Pure: no project, no disk. The
    /// documents come in already sorted and with how many pages each one goes out as, and the
    /// result is one <see cref="NumberedDocument"/> per document.
    /// </summary>
    public static List<NumberedDocument> Number(ProductionPlan plan,
        IReadOnlyList<(Document Doc, int Source, int Pages, bool Placeholder)> docs)
    {
        var result = new List<NumberedDocument>(docs.Count);
        long next = plan.Start;
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (doc, source, pages, placeholder) in docs)
        {
            // A document with no page images, and so planned at zero pages, still takes one
            // number, so every document has a Beg and an End.
            int count = Math.Max(1, pages);   // a document goes out as its pages, or as one page
            var numbers = new List<string>(count);

            switch (plan.Numbering)
            {
                case NumberingMode.Original:
                    for (int i = 0; i < count; i++)
                        numbers.Add(!placeholder && i < doc.Pages.Count
                            ? doc.Pages[i].Identifier
                            : i == 0 ? doc.DocId : doc.DocId + plan.Separator + (i + 1).ToString("D4"));
                    break;

                case NumberingMode.DocumentLevel:
                case NumberingMode.FromField:
                    string id = plan.Numbering == NumberingMode.FromField ? ProductionPlaceholder.Text(doc[plan.NumberField]).Trim() : "";
                    // In FromField mode a blank field falls back to the DocID and never uses the
                    // counter, so only DocumentLevel advances next, and by one per document.
                    string doc_number = id.Length > 0 ? id : plan.Numbering == NumberingMode.FromField ? doc.DocId : Format(plan, next++);
                    for (int i = 0; i < count; i++)
                        numbers.Add(i == 0 && !plan.PageNumbers ? doc_number : doc_number + plan.Separator + (i + 1).ToString("D4"));
                    break;

                default:
                    for (int i = 0; i < count; i++)
                        numbers.Add(Format(plan, next++));
                    break;
            }

            // Nothing goes out twice, even if the document's own DocID is messy
            for (int i = 0; i < numbers.Count; i++)
            {
                string number = numbers[i];
                // The counter restarts at 2 for every number, so a third clash of "A" yields "A_3"
                // only after "A_2" is found taken; the set ignores case, so "abc" and "ABC" count
                // as the same number.
                for (int suffix = 2; !taken.Add(number); suffix++)
                    number = numbers[i] + "_" + suffix;
                numbers[i] = number;
            }

            result.Add(new NumberedDocument(doc.RowId, doc.DocId, source, numbers, placeholder));
        }
        return result;
    }

    /// <summary>The documents that have redactions marked on their natives or their media, as a set.</summary>
    private static HashSet<long> MarkedNatives(Project project) => [.. project.NativeRedactions.Documents(), .. project.MediaRedactions.Documents()];

    /// <summary>Produces the volume and its load files, writes the production log and summary, and then
    /// writes the numbers back to the documents.</summary>
    public static ProductionResult Run(Project project, ProductionPlan plan,
        IProgress<(long Done, long Total, string Label)>? progress = null, CancellationToken cancel = default)
    {
        int replaced = 0;
        var result = new ProductionResult();
        var owner = Membership(plan.Sources);
        // Returning before Arrange means no volume folder or load files are created for an empty
        // plan.
        if (owner.Count == 0) { result.Notes.Add("None of the data sources has any documents."); return result; }

        // ---------- the order, and the numbers ----------
        progress?.Report((0, owner.Count, "Putting the documents in order"));
        var (order, docs, familyOf, numbered) = Arrange(project, plan, owner);
        var numberOf = numbered.ToDictionary(n => n.RowId);
        var volumeNumbers = new Dictionary<string, string>();
        var volumeEnds = new Dictionary<string, string>();
        foreach (var n in numbered)
        {
            string volume = familyOf[n.RowId];
            // These are read for every document while the load file is written, so they must be
            // complete before the loop starts.
            volumeNumbers.TryAdd(volume, n.Beg);
            volumeEnds[volume] = n.End;
        }

        // ---------- the volume ----------
        string volumeFolder = Path.Combine(plan.OutputFolder, plan.VolumeName);
        Directory.CreateDirectory(volumeFolder);
        result.VolumeFolder = volumeFolder;
        result.DataFile = Path.Combine(volumeFolder, plan.VolumeName + ".dat");
        result.ImageFile = Path.Combine(volumeFolder, plan.VolumeName + ".opt");

        var stamps = plan.Stamps.Where(s => !string.IsNullOrWhiteSpace(s.Value)).ToDictionary(s => s.Key, s => StampWording(s.Value));
        var style = new StampStyle { Font = plan.Font, Size = Math.Clamp(plan.FontSize, 4, 72), Bold = true };
        var perSource = new long[plan.Sources.Count];

        // Each source's boxes and marks are grouped by document once, so producing one means looking up
        // its document, never sifting a list of everyone's.
        var boxesBy = plan.Sources.Select(s => s.Boxes.GroupBy(b => b.RowId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Redaction>)g.ToList())).ToList();
        var marksBy = plan.Sources.Select(s => (s.TextMarks ?? []).GroupBy(t => t.RowId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<TextRedactionMark>)g.ToList())).ToList();

        long textLeftOut = 0, textRedacted = 0;
        var log = new List<ProductionLogLine>(order.Count);
        var marked = MarkedNatives(project);
        var cleaned = new SortedSet<string>(StringComparer.Ordinal);

        // ---------- the load file ----------
        using (var load = DelimitedWriter.Create(result.DataFile, DelimitedFormat.Concordance))
        using (var images = new StreamWriter(result.ImageFile, false, TextEncodings.Utf8) { NewLine = "\r\n" })
        {
            load.Write(["BegBates", "EndBates", "BegAttach", "EndAttach", "PageCount", "DocID", "Production Source", "NativePath", "TextPath", "Native Redacted"]);

            long readIndex = 0;
            foreach (long rowId in order)
            {
                if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
                var doc = docs[rowId];
                var number = numberOf[rowId];
                var source = plan.Sources[number.SourceIndex];
                // Folders are numbered from 0001 and fill by documents written, not by pages;
                // FilesPerFolder 500 puts the 501st document in 0002, and a zero setting is
                // treated as 1.
                long subdirectory = readIndex / Math.Max(1, plan.FilesPerFolder) + 1;
                string folder = subdirectory.ToString("D4", CultureInfo.InvariantCulture);
                progress?.Report((readIndex, order.Count, "Producing " + doc.DocId));

                var boxes = boxesBy[number.SourceIndex].TryGetValue(rowId, out var mine) ? mine : null;
                bool boxesBurned = false;
                var imagePaths = new List<string>();
                try
                {
                    // ---------- the page images ----------
                    if (number.Placeholder)
                    {
                        string image = Path.Combine(volumeFolder, "IMAGES", folder, Safe(number.Beg) + ".tif");
                        using (var bitmap = source.Placeholder!.Draw(Values(doc, number.Beg, number.End, 1), plan.PlaceholderDpi))
                            ProductionPlaceholder.SaveTiff(bitmap, image);
                        if (stamps.Count > 0)
                        {
                            string stamped = Path.Combine(Path.GetDirectoryName(image)!, "~" + Path.GetFileName(image));
                            // The stamper reads the page identifier from the document, so the
                            // placeholder stands in as its only page under the Beg number.
                            doc.Pages.Clear();
                            doc.Pages.Add(new Page { Identifier = number.Beg, ImagePath = image });
                            var stamper = new ExportImages { Stamps = stamps, Style = style };
                            stamper.Process(image, stamped, doc, [0]);
                            // Stamping goes to a "~" copy and is moved over the original, since
                            // the stamper can't write onto the file it reads.
                            File.Move(stamped, image, true);
                        }
                        imagePaths.Add(image);
                        result.Placeholders++; result.Images++; result.ImageBytes += SizeOf(image);
                    }
                    else if (source.Source.WantsImages && doc.Pages.Any(p => !string.IsNullOrEmpty(p.ImagePath)))
                    {
                        result.WithImages++;
                        var originalPages = doc.Pages.ToList();
                        doc.Pages.Clear();
                        // The pages are renumbered in place so the stamper prints production
                        // numbers rather than the originals.
                        for (int p = 0; p < originalPages.Count; p++)
                            doc.Pages.Add(originalPages[p] with { Identifier = number.PageNumbers[p] });

                        var processor = new ExportImages { Stamps = stamps, Style = style };
                        for (int p = 0; p < originalPages.Count;)
                        {
                            string original = originalPages[p].ImagePath!;
                            // Consecutive pages that share one image file, such as a multi-page
                            // TIFF, are burned and stamped together as one target named after the
                            // first page's number.
                            int end = p; while (end + 1 < originalPages.Count && originalPages[end + 1].ImagePath == original) end++;
                            var indexes = Enumerable.Range(p, end - p + 1).ToList();

                            if (string.IsNullOrEmpty(original) || !File.Exists(original))
                            {
                                result.Errors.Add(doc.DocId + ": the image for page " + (p + 1) + " isn't there"
                                    + (string.IsNullOrEmpty(original) ? "" : " (" + original + ")") + ".");
                                // A blank path keeps imagePaths in step with the page numbers;
                                // blanks are skipped in the image load file but still counted in
                                // PageCount.
                                foreach (var _ in indexes) imagePaths.Add("");
                                p = end + 1;
                                continue;
                            }

                            string target = Path.Combine(volumeFolder, "IMAGES", folder,
                                Safe(number.PageNumbers[p]) + Path.GetExtension(original).ToLowerInvariant());
                            Burn(original, target, indexes.Select(i => boxes?.Where(b => b.Page == i).ToList() ?? []).ToList(), processor, doc, indexes);
                            foreach (var _ in indexes) imagePaths.Add(target);
                            result.Images += indexes.Count; result.ImageBytes += SizeOf(target);
                            p = end + 1;
                        }

                        if (boxes is { Count: > 0 }) { result.Redacted++; boxesBurned = true; }
                    }
                    else if (source.Source.WantsImages && !source.Source.WantsNatives)
                        result.Errors.Add(doc.DocId + ": it has no images and its source has no placeholder for it, so it went out with nothing but its number.");
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or OutOfMemoryException or ExternalException)
                { result.Errors.Add(doc.DocId + ": its images couldn't be made (" + error.Message + ")."); }

                // ---------- the native ----------
                string native = "";
                // Only a native file that exists is redacted; a marked document whose native is
                // missing goes the plain path below.
                bool nativeRedacted = marked.Contains(rowId) && doc.Native is { } linked && File.Exists(linked.Path);
                RedactedNative? redactedNative = null;
                string? scratch = null;
                if (nativeRedacted && (source.Source.WantsNatives || source.Source.Text))
                {
                    if (plan.RedactNative == null)
                        result.Errors.Add(doc.DocId + ": it has redactions marked on its native that couldn't be applied here, so its native and text were left out.");
                    else
                    {
                        string working;
                        if (!source.Source.WantsNatives)
                        {
                            // When the source wants text but not natives, the redacted copy is
                            // made in a scratch folder that is deleted once its text is read.
                            working = Path.Combine(volumeFolder, "~redacting", Safe(number.Beg));
                            scratch = working;
                        }
                        else
                            working = Path.Combine(volumeFolder, "NATIVES", folder, Safe(number.Beg));
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(working)!);
                            redactedNative = plan.RedactNative(doc, working);
                            cleaned.UnionWith(redactedNative.Cleaned);
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or XmlException or NotSupportedException or ArgumentException or FormatException)
                        { result.Errors.Add(doc.DocId + ": its native's redactions couldn't be applied (" + error.Message + "), so its native and text were left out."); }
                    }
                }

                if (nativeRedacted)
                {
                    // A native redacted only for its text never goes out as a native, and a failed
                    // redaction leaves the document with no native at all rather than the
                    // unredacted original.
                    if (source.Source.WantsNatives && redactedNative is not null && scratch is null)
                    { native = redactedNative.Path; result.Natives++; result.RedactedNatives++; }
                }
                else if (source.Source.WantsNatives)
                {
                    if (doc.Native is { } nativeFile && File.Exists(nativeFile.Path))
                    {
                        native = Path.Combine(volumeFolder, "NATIVES", folder, Safe(number.Beg) + Path.GetExtension(nativeFile.Path));
                        try { Directory.CreateDirectory(Path.GetDirectoryName(native)!); File.Copy(nativeFile.Path, native, true); result.Natives++; }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        { result.Errors.Add(doc.DocId + ": its native couldn't be copied (" + error.Message + ")."); native = ""; }
                    }
                    else if (doc.Native is { } missing)
                        result.Errors.Add(doc.DocId + ": its native isn't there (" + missing.Path + ").");
                    else if (!number.Placeholder && imagePaths.Count == 0)
                        result.Errors.Add(doc.DocId + ": it has no native and no images, so it went out with nothing but its number.");
                }

                // ---------- the text ----------
                string text = "";
                if (nativeRedacted)
                {
                    // Boxes marked "auto" come from automatic redaction, whose text marks are
                    // applied to the text below; any other box means words the text would still
                    // show, so the text is left out unless the document went out as a placeholder.
                    bool manualBoxes = boxes is { Count: > 0 } && boxes.Any(x => x.Source != "auto");
                    if (source.Source.Text && redactedNative is not null)
                    {
                        if (manualBoxes && !number.Placeholder)
                            textLeftOut++;
                        else
                        {
                            text = Path.Combine(volumeFolder, "TEXT", folder, Safe(number.Beg) + ".txt");
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(text)!);
                                string content = redactedNative.Text;
                                if (marksBy[number.SourceIndex].TryGetValue(rowId, out var marks) && marks.Count > 0)
                                    content = TextRedaction.Apply(content, marks.Select(x => (x.Value, x.Label)), ref replaced);
                                File.WriteAllText(text, content, TextEncodings.Utf8);
                                result.TextFiles++;
                            }
                            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                            { result.Errors.Add(doc.DocId + ": its text couldn't be written (" + error.Message + ")."); text = ""; }
                        }
                    }

                    // A native redacted only for its text was made in a scratch folder, which goes.
                    if (scratch is not null)
                    {
                        // This deletes the whole "~redacting" folder, not only this document's
                        // copy, so each document's scratch starts fresh.
                        try { Directory.Delete(Path.GetDirectoryName(scratch)!, true); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
                else if (source.Source.Text)
                {
                    var textFile = doc.TextFiles.FirstOrDefault();
                    if (textFile is not null && File.Exists(textFile.Path))
                    {
                        var marks = marksBy[number.SourceIndex].TryGetValue(rowId, out var found) ? found : null;
                        // The same rule as for redacted natives: manual boxes hold the text back,
                        // since the text file still has the words under them.
                        if (boxes is { Count: > 0 } && boxes.Any(x => x.Source != "auto") && !number.Placeholder)
                            textLeftOut++;
                        else
                        {
                            text = Path.Combine(volumeFolder, "TEXT", folder, Safe(number.Beg) + ".txt");
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(text)!);
                                if (marks is { Count: > 0 })
                                {
                                    string content = File.ReadAllText(textFile.Path);
                                    File.WriteAllText(text, TextRedaction.Apply(content, marks.Select(x => (x.Value, x.Label)), ref replaced), TextEncodings.Utf8);
                                    textRedacted++;
                                }
                                else
                                    File.Copy(textFile.Path, text, true);
                                result.TextFiles++;
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                result.Errors.Add(doc.DocId + ": its text couldn't be copied (" + ex.Message + ").");
                                text = "";
                            }
                        }
                    }
                }

                // ---------- the load file, and the tally ----------
                int pages = imagePaths.Count(x => x.Length > 0);
                int firstImage = imagePaths.FindIndex(x => x.Length > 0);
                for (int page = 0; page < imagePaths.Count; page++)
                {
                    if (imagePaths[page].Length == 0)
                        continue;
                    // Opticon lines: page number, volume, path, "Y" on a document's first written page,
                    // two blanks, and on that page the number of images written for the document.
                    images.WriteLine(string.Join(",", number.PageNumbers[page], plan.VolumeName, Relative(volumeFolder, imagePaths[page]),
                        page == firstImage ? "Y" : "", "", "", page == firstImage ? pages.ToString(CultureInfo.InvariantCulture) : ""));
                }

                string family = familyOf[rowId];
                load.Write([
                    number.Beg, number.End, volumeNumbers[family], volumeEnds[family],
                    imagePaths.Count.ToString(CultureInfo.InvariantCulture), doc.DocId, source.Source.Name,
                    native.Length > 0 ? Relative(volumeFolder, native) : "",
                    text.Length > 0 ? Relative(volumeFolder, text) : "",
                    nativeRedacted && native.Length > 0 ? "Yes" : ""]);
                log.Add(new ProductionLogLine(number.Beg, number.End, doc.DocId, source.Source.Name, pages, number.Placeholder,
                    native.Length > 0, boxesBurned, text.Length > 0, nativeRedacted && native.Length > 0));

                perSource[number.SourceIndex]++;
                result.Documents++;
                // FirstNumber is set once, from the first document actually written, so a
                // cancelled run reports the range it got through.
                if (result.FirstNumber.Length == 0) result.FirstNumber = number.Beg;
                result.LastNumber = number.End;
                readIndex++;
            }
            progress?.Report((readIndex, order.Count, "Writing the load files"));
        }

        for (int s = 0; s < plan.Sources.Count; s++)
            result.BySource.Add((plan.Sources[s].Source.Name, perSource[s]));

        // The sources' lists added together, less the distinct documents, counts every extra
        // appearance; a document in three sources counts as 2.
        long repeated = plan.Sources.Sum(s => (long)s.RowIds.Count) - owner.Count;
        if (repeated > 0)
            result.Notes.Add($"{repeated:N0} document{(repeated == 1 ? " was" : "s were")}"
                             + " in more than one data source and went out once, with the first source's settings.");
        if (result.RedactedNatives > 0)
            result.Notes.Add(result.RedactedNatives.ToString("N0") + " native" + (result.RedactedNatives == 1 ? " went" : "s went")
                             + " out as a redacted copy (marked \"Yes\" in the Native Redacted column), with text read from the copy. "
                             + "Also taken out of the copies: " + string.Join("; ", cleaned.DefaultIfEmpty("nothing else")) + ".");
        if (textRedacted > 0)
            result.Notes.Add("Text went out for " + textRedacted.ToString("N0") + " redacted document" + (textRedacted == 1 ? "" : "s")
                             + " with what automatic redaction found blacked out in it.");
        if (textLeftOut > 0)
            result.Notes.Add("Text was left out for " + textLeftOut.ToString("N0") + " redacted document" + (textLeftOut == 1 ? "" : "s") + ", since it still has the words under the boxes. "
                             + "Read the produced images with OCR to give them text.");

        // ---------- the log ----------
        try
        {
            WriteLog(plan, result, log);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { result.Notes.Add("The production log couldn't be written (" + error.Message + ")."); }

        // ---------- the numbers, mirrored back where the data lives ----------
        WriteBackNumbers(project, plan, result, order, numberOf, familyOf, progress);
        return result;
    }

    /// <summary>
    /// Which documents go out, in which order, and the production numbers they're given. One list
    /// per document, plus the family each one belongs to and the numbered sequence itself.
    /// </summary>
    /// <remarks>
    /// Every document in every source is chosen, in the grid's sort order and grouped by family.
    /// A document in more than one source goes out once, with the first source's settings, same as
    /// <see cref="Membership"/>.
    /// </remarks>
    private static (List<long> Order, Dictionary<long, Document> Docs, Dictionary<long, string> FamilyOf, List<NumberedDocument> Numbered) Arrange(Project project, ProductionPlan plan, Dictionary<long, int> owner)
    {
        var order = project.Grid.RowIds(plan.Sort ?? GridSort.LoadOrder).Where(owner.ContainsKey).ToList();
        var docs = new Dictionary<long, Document>(owner.Count);
        var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every document is read to build the parent map, since a family's root may be outside the
        // chosen sources.
        foreach (var d in project.Documents.All(DocumentParts.Pages | DocumentParts.Native | DocumentParts.TextFiles))
        { parents[d.DocId] = d.ParentDocId; if (owner.ContainsKey(d.RowId)) docs[d.RowId] = d; }
        // Rows the grid lists but the document store didn't return are dropped, so docs has every
        // row in order.
        order = order.Where(docs.ContainsKey).ToList();

        // A family is the family field's value, or else the root of the chain of parent links.
        string Family(Document d)
        {
            // The "f:" and "p:" prefixes keep a family field value from colliding with a DocID of
            // the same text.
            if (plan.FamilyField.Length > 0)
            {
                string f = ProductionPlaceholder.Text(d[plan.FamilyField]).Trim();
                if (f.Length > 0) return "f:" + f;
            }
            string id = d.DocId;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
            // seen stops a loop of parent links; the chain ends at the last document before a
            // repeat, a blank parent, or a parent with no document.
            while (parents.TryGetValue(id, out string? p) && p is { Length: > 0 } && seen.Add(p))
                id = p;
            return "p:" + id;
        }
        var familyOf = order.ToDictionary(r => r, r => Family(docs[r]));

        // Each family goes where its first member is, documents without a parent first, and
        // otherwise in the order given.
        var firstAt = new Dictionary<string, int>();
        for (int i = 0; i < order.Count; i++)
            firstAt.TryAdd(familyOf[order[i]], i);
        // A stable sort: families keep the position of their first member, parents come before
        // children within a family, and otherwise the grid order holds.
        order = order.Select((r, i) => (r, i))
            .OrderBy(x => firstAt[familyOf[x.r]])
            .ThenBy(x => string.IsNullOrEmpty(docs[x.r].ParentDocId) ? 0 : 1)
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();

        // How many pages each document goes out as, and whether it goes out as a placeholder
        var planned = new List<(Document Doc, int Source, int Pages, bool Placeholder)>(order.Count);
        foreach (long rowId in order)
        {
            var doc = docs[rowId];
            var source = plan.Sources[owner[rowId]];
            // A placeholder is one page; otherwise a document goes out as its page images if its
            // source produces images, or as none.
            bool placeholder = source.Placeholder is { } pp && pp.AppliesTo(doc);
            bool wantsImages = source.Source.WantsImages && doc.Pages.Any(p => !string.IsNullOrEmpty(p.ImagePath));
            // This page count must match what Run writes: a placeholder is one page, a document
            // with images is all its pages, and anything else is planned at zero, which Number
            // turns into one number.
            planned.Add((doc, owner[rowId], placeholder ? 1 : wantsImages ? doc.Pages.Count : 0, placeholder));
        }
        var numbered = Number(plan, planned);
        return (order, docs, familyOf, numbered);
    }

    /// <summary>
    /// Writes the production numbers back to the documents' fields: Beg/End numbers and the family's
    /// first and last numbers, to fields of those names, or to "Production ..." ones where the name is
    /// a built-in column.
    /// </summary>
    private static void WriteBackNumbers(Project project, ProductionPlan plan, ProductionResult result,
        List<long> order, Dictionary<long, NumberedDocument> numberOf, Dictionary<long, string> familyOf, IProgress<(long Done, long Total, string Label)>? progress)
    {
        if (!plan.WriteBack || result.Cancelled || result.Documents == 0)
            return;

        progress?.Report((result.Documents, result.Documents, "Writing the numbers back"));

        // The first production number of each family, so every member of it can carry the whole run it's in
        var volumeNumbers = new Dictionary<string, string>();
        var volumeEnds = new Dictionary<string, string>();
        foreach (long rowId in order)
        {
            string family = familyOf[rowId];
            volumeNumbers.TryAdd(family, numberOf[rowId].Beg);
            volumeEnds[family] = numberOf[rowId].End;
        }
        var targetFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string field in new[] { plan.BegField, plan.EndField, plan.BegAttachField, plan.EndAttachField }
                     .Select(f => f.Trim()).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Built-in columns are worked out and can't be written, so their values go to a
            // "Production ..." field instead.
            string name = BuiltInColumns.IsBuiltIn(field) ? "Production " + field : field;
            try { project.Fields.GetOrAdd(name, FieldType.Varchar); }
            catch (ArgumentException error) { result.Notes.Add("The numbers couldn't be written to " + field + ": " + error.Message); continue; }
            if (name != field)
                result.Notes.Add(field + " is worked out from the pages, so the numbers were written to " + name + ".");
            targetFields[field] = name;
        }

        using var writer = project.Documents.BeginWrite("Production numbers from " + plan.Name);
        // Take keeps to the documents actually written; Run only completes with every document
        // when not cancelled, which is checked above.
        foreach (long rowId in order.Take((int)result.Documents))
        {
            var number = numberOf[rowId];
            string family = familyOf[rowId];
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Put looks up the trimmed name, matching how targetFields was keyed, and skips fields
            // that were blank or couldn't be added.
            void Put(string field, string value) { if (targetFields.TryGetValue(field.Trim(), out string? name)) values[name] = value; }
            Put(plan.BegField, number.Beg);
            Put(plan.EndField, number.End);
            Put(plan.BegAttachField, volumeNumbers[family]);
            Put(plan.EndAttachField, volumeEnds[family]);
            writer.SetValues(number.DocId, values);
        }
        writer.Complete();
    }

    /// <summary>Burns the boxes into a copy of the image and stamps the production numbers on it.</summary>
    /// <remarks>The boxes are burned into a scratch copy beside the target, which is deleted once the stamped image is written.</remarks>
    private static void Burn(string source, string target, IReadOnlyList<List<Redaction>> pageBoxes,
        ExportImages processor, Document doc, List<int> indexes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string? scratch = null;
        if (pageBoxes.Any(l => l.Count > 0))
        {
            // The scratch name is random so several bursts into one folder don't overwrite each
            // other, and it keeps the source's extension so the editor writes the same format.
            scratch = Path.Combine(Path.GetDirectoryName(target)!, "~" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(source));
            // f counts the frames of this image file, which lines up with pageBoxes because both
            // start at the run's first page.
            ImageEditor.Process(source, scratch, f => f < pageBoxes.Count && pageBoxes[f].Count > 0 ? new PageEdit { Redactions = pageBoxes[f].Select(Box).ToList() } : null);
        }
        try { processor.Process(scratch ?? source, target, doc, indexes); }
        finally { if (scratch is not null && File.Exists(scratch)) File.Delete(scratch); }
    }

    private static long SizeOf(string path)
    {
        // A missing or unreadable file counts as zero bytes rather than stopping the run.
        try { return new FileInfo(path).Length; }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Writes the production log and summary beside the volume and records their paths.</summary>
    private static void WriteLog(ProductionPlan plan, ProductionResult result, IReadOnlyList<ProductionLogLine> lines)
    {
        result.LogFile = Path.Combine(result.VolumeFolder, plan.VolumeName + " production log.csv");
        using (var writer = new StreamWriter(result.LogFile, false, TextEncodings.Utf8) { NewLine = "\r\n" })
        {
            writer.WriteLine("First number,Last number,DocID,Data source,Pages,Placeholder,Native,Redacted,Text,Native redacted");
            foreach (var l in lines)
                writer.WriteLine(Csv(l.Beg) + "," + Csv(l.End) + "," + Csv(l.DocId) + "," + Csv(l.Source) + "," + l.Pages.ToString(CultureInfo.InvariantCulture) + ","
                                 + Yes(l.Placeholder) + "," + Yes(l.Native) + "," + Yes(l.Redacted) + "," + Yes(l.Text) + "," + Yes(l.NativeRedacted));
        }

        result.SummaryFile = Path.Combine(result.VolumeFolder, plan.VolumeName + " summary.txt");
        var lines_result = new List<string>
        {
            "Production: " + plan.Name,
            "Volume: " + plan.VolumeName,
            "Produced: " + DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture),
            "Numbers: " + result.FirstNumber + " to " + result.LastNumber,
            "",
            $"Documents: {result.Documents:N0}",
            $"Page images: {result.Images:N0} ({SizeText(result.ImageBytes)})",
            $"Documents with page images: {result.WithImages:N0}",
            $"Placeholder pages: {result.Placeholders:N0}",
            $"Natives: {result.Natives:N0}",
            $"Text files: {result.TextFiles:N0}",
            $"Redacted documents: {result.Redacted:N0}",
            $"Redacted natives (sent as redacted copies): {result.RedactedNatives:N0}",
            "",
            "Load files:",
            "  " + Path.GetFileName(result.DataFile) + " (data, Concordance delimiters)",
            "  " + Path.GetFileName(result.ImageFile) + " (images, Opticon)",
            "  " + Path.GetFileName(result.LogFile) + " (one line per document)",
        };
        if (result.BySource.Count > 1)
        {
            lines_result.Add("");
            lines_result.Add("By data source:");
            lines_result.AddRange(result.BySource.Select(b => $"  {b.Source}: {b.Documents:N0} documents"));
        }
        File.WriteAllLines(result.SummaryFile, lines_result, TextEncodings.Utf8);

        // CSV quoting as usual: a field with a comma, quote or line break is wrapped in quotes
        // with its quotes doubled.
        static string Csv(string i) => i.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + i.Replace("\"", "\"\"") + "\"" : i;
        static string Yes(bool b) => b ? "Yes" : "No";
    }

    /// <summary>A byte count as something a coordinator says, not 6,832,051,712.</summary>
    public static string SizeText(long bytes) => bytes switch
    {
        >= 1_073_741_824 => (bytes / 1_073_741_824.0).ToString("0.0", CultureInfo.CurrentCulture) + " GB",
        >= 1_048_576 => (bytes / 1_048_576.0).ToString("0", CultureInfo.CurrentCulture) + " MB",
        > 0 => Math.Max(1, bytes / 1024).ToString("N0", CultureInfo.CurrentCulture) + " KB",
        _ => "0 KB",
    };

    // ==================================================================
    // ---- preview ----
    // ==================================================================

    /// <summary>
    /// What a production would do if it ran now, without producing anything: the counts, the range of
    /// numbers, and the findings, worst first.
    /// </summary>
    public static ProductionPreview Preview(Project project, ProductionPlan plan, CancellationToken cancel = default)
    {
        var result = new ProductionPreview();
        var owner = Membership(plan.Sources);
        if (owner.Count == 0)
        {
            result.Findings.Add(new ProductionFinding(true, "None of the data sources picks any documents.", "Check each data source's documents on the Data sources tab.", []));
            return result;
        }

        var (order, docs, _, numbered) = Arrange(project, plan, owner);

        // Redactions on any layer count here, so boxes the chosen sources don't burn show up as a
        // finding.
        var everythingRedacted = project.Redactions.OnLayer("Every layer")
            .Select(r => r.RowId).ToHashSet();
        var sourceRedacted = plan.Sources.Select(s => s.Boxes.Select(b => b.RowId).ToHashSet()).ToList();
        var privilegeFields = project.Fields.All
            .Where(f => f.Name.Contains("privilege", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Name).ToList();
        string Docs(int count) => count != 1 ? $"{count:N0} documents" : "1 document";
        static string One(int count, string one, string many) => count != 1 ? many : one;

        // Whether a privilege value says the document isn't privileged
        static bool NotPrivileged(string id)
        {
            string value = id.Trim().ToUpperInvariant();
            // Only these exact values, in any case and trimmed, count as not privileged; anything
            // else non-blank is flagged.
            return value is "NO" or "FALSE" or "NONE" or "NOT PRIVILEGED" or "NON-PRIVILEGED"
                or "NOT PRIV" or "NONPRIVILEGED" or "PRODUCE" or "0" or "N";
        }

        List<long>
            missingFiles = [], noSend = [], noNative = [], stripped = [], nativeToo = [],
            privileged = [], spreadsheets = [];
        var examples = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);

        // The documents with redactions marked on their natives, asked once rather than per document.
        var markedNatives = MarkedNatives(project);

        foreach (var number in numbered)
        {
            if (cancel.IsCancellationRequested) break;
            var doc = docs[number.RowId];
            var source = plan.Sources[number.SourceIndex];
            result.Documents++;

            // ---------- the documents themselves ----------
            bool usable = !number.Placeholder && source.Source.WantsImages && doc.Pages.Any(p => !string.IsNullOrEmpty(p.ImagePath));
            if (number.Placeholder) { result.Placeholders++; result.Pages++; }
            else if (usable)
            {
                result.WithImages++;
                result.Pages += doc.Pages.Count;
                if (doc.Pages.Any(p => string.IsNullOrEmpty(p.ImagePath) || !File.Exists(p.ImagePath)))
                    missingFiles.Add(number.RowId);
            }
            else if (source.Source.WantsImages && !source.Source.WantsNatives)
                noSend.Add(number.RowId);

            bool native = source.Source.WantsNatives && doc.Native is { } n && File.Exists(n.Path);
            if (native) result.Natives++;
            else if (source.Source.WantsNatives && doc.Native is not null) noNative.Add(number.RowId);
            else if (source.Source.WantsNatives && !number.Placeholder && !usable) noSend.Add(number.RowId);

            bool isRedacted = everythingRedacted.Contains(number.RowId);
            bool burned = sourceRedacted[number.SourceIndex].Contains(number.RowId);
            // A burned document that also goes out as a native is flagged, since the native shows
            // what's under the boxes.
            if (usable && burned) { result.Redacted++; if (native) nativeToo.Add(number.RowId); }
            if (isRedacted && !burned && !number.Placeholder && (usable || native))
                stripped.Add(number.RowId);
            // A document marked on its native but going out as images without boxes would show the
            // original content in the pictures.
            if (usable && !burned && markedNatives.Contains(number.RowId)) spreadsheets.Add(number.RowId);

            // ---------- privilege ----------
            foreach (string field in privilegeFields)
            {
                string value = ProductionPlaceholder.Text(doc[field]).Trim();
                if (value is not { Length: > 0 } || NotPrivileged(value))
                    continue;
                privileged.Add(number.RowId);
                // Examples are capped at four distinct values of at most 40 characters, so the
                // finding's text stays short.
                if (examples.Count < 4) examples.Add(value.Length > 40 ? value[..40] + "..." : value);
                break;
            }
        }

        result.FirstNumber = numbered.Count > 0 ? numbered[0].Beg : "";
        result.LastNumber = numbered.Count > 0 ? numbered[^1].End : "";
        result.Order = order;

        // ---------- findings, worst first ----------
        if (stripped.Count > 0)
            result.Findings.Add(new ProductionFinding(true, $"{Docs(stripped.Count)} {One(stripped.Count, "has", "have")} redactions, but {One(stripped.Count, "its", "their")} data source doesn't burn redactions in, so {One(stripped.Count, "it", "they")} would go out unredacted.",
                "On the Data sources tab, change the source and tick Burn in the redactions. Or, if they should go out as they are, remove the boxes first.", stripped));
        if (nativeToo.Count > 0)
            result.Findings.Add(new ProductionFinding(true, $"{Docs(nativeToo.Count)} {One(nativeToo.Count, "is", "are")} redacted but would also go out as {One(nativeToo.Count, "a native", "natives")}, which still show what's under the boxes.",
                "Put redacted documents in their own data source that produces images only (move it above the others), or give them a placeholder.", nativeToo));
        if (spreadsheets.Count > 0)
            result.Findings.Add(new ProductionFinding(true, Docs(spreadsheets.Count) + " " + One(spreadsheets.Count, "is a spreadsheet", "are spreadsheets") + " with redactions, but would also go out as page images, which show the original cells.",
                "Produce them as natives only (the redacted copy goes out), or put them in a data source that gives them a placeholder.", spreadsheets));
        if (privileged.Count > 0)
            result.Findings.Add(new ProductionFinding(false, $"{Docs(privileged.Count)} {One(privileged.Count, "has", "have")} a value in {string.Join(" or ", privilegeFields)} ({string.Join(", ", examples)}).",
                "Check they should go out. To hold them back, point the data sources at a saved search that leaves them out.", privileged));
        if (missingFiles.Count > 0)
            result.Findings.Add(new ProductionFinding(false, Docs(missingFiles.Count) + " " + One(missingFiles.Count, "has", "have") + " page images that aren't on disk, so those pages would be left out.",
                "Run Check Files (Home tab) to find them, image the documents again, or give the source a placeholder.", missingFiles));
        if (noNative.Count > 0)
            result.Findings.Add(new ProductionFinding(false, "The native file isn't on disk for " + Docs(noNative.Count) + ".",
                "Run Check Files (Home tab) to find the files, or produce these documents as images.", noNative));
        if (noSend.Count > 0)
            result.Findings.Add(new ProductionFinding(false, $"{Docs(noSend.Count)} {One(noSend.Count, "has", "have")} nothing to send (no page images, and no native or placeholder), so {One(noSend.Count, "it", "they")} would go out as a number only.",
                "Give the data source a placeholder for documents with no images, or produce natives too.", noSend));
        return result;
    }

    /// <summary>
    /// What one page would look like once produced, for the preview pane, without producing a
    /// whole volume. Works out the numbers the way <see cref="Run"/> would, burns that page's boxes
    /// and writes it to <paramref name="target"/> with the plan's stamps. The page shown is the first
    /// page of the selected document if it has one to show, or else of the first document that has;
    /// null when none has.
    /// </summary>
    public static (string Path, string DocId, string Number)? PreviewPage(Project project, ProductionPlan plan, long? rowId, string target)
    {
        var owner = Membership(plan.Sources);
        if (owner.Count == 0) return null;
        var (_, docs, _, numbered) = Arrange(project, plan, owner);

        bool PageImage(NumberedDocument x) => x.Placeholder
            || plan.Sources[x.SourceIndex].Source.WantsImages && docs[x.RowId].Pages.Count > 0 && File.Exists(docs[x.RowId].Pages[0].ImagePath);
        var selected = rowId is { } r ? numbered.FirstOrDefault(x => x.RowId == r) : null;
        var number = selected is not null && PageImage(selected) ? selected : numbered.FirstOrDefault(PageImage);
        if (number is null) return null;
        var doc = docs[number.RowId];
        var source = plan.Sources[number.SourceIndex];
        var stamps = plan.Stamps.Where(s => !string.IsNullOrWhiteSpace(s.Value))
            .ToDictionary(s => s.Key, s => StampWording(s.Value));
        var style = new StampStyle { Font = plan.Font, Size = Math.Clamp(plan.FontSize, 4, 72), Bold = true };
        var processor = new ExportImages { Stamps = stamps, Style = style };
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        if (number.Placeholder)
        {
            string image = Path.Combine(Path.GetDirectoryName(target)!, "~raw" + Guid.NewGuid().ToString("N")[..8] + ".tif");
            using (var bitmap = source.Placeholder!.Draw(Values(doc, number.Beg, number.End, 1), plan.PlaceholderDpi))
                ProductionPlaceholder.SaveTiff(bitmap, image);
            // The document's pages are replaced here as in Run, so the caller's document is
            // changed.
            doc.Pages.Clear();
            doc.Pages.Add(new Page { Identifier = number.Beg, ImagePath = image });
            try { processor.Process(image, target, doc, [0]); }
            finally { File.Delete(image); }
            return (target, doc.DocId, number.Beg);
        }

        var first = doc.Pages[0];
        var original = doc.Pages.ToList();
        doc.Pages.Clear();
        for (int p = 0; p < original.Count; p++)
            doc.Pages.Add(original[p] with { Identifier = number.PageNumbers[p] });
        // Only the pages sharing the first page's image file are burned, as one file the way Run
        // would do them.
        var indexes = Enumerable.Range(0, original.Count).TakeWhile(i => original[i].ImagePath == first.ImagePath).ToList();
        var boxes = source.Boxes.Where(b => b.RowId == number.RowId).ToList();
        Burn(first.ImagePath, target, [.. indexes.Select(i => boxes.Where(b => b.Page == i).ToList())], processor, doc, indexes);
        return (target, doc.DocId, number.Beg);
    }

    /// <summary>
    /// A stamp's text in the wording the stamp renderer uses: {FIELD} becomes [FIELD], and
    /// [production number], [bates number] and [bates] become [Page ID].
    /// </summary>
    public static string StampWording(string text)
    {
        // Braces are turned into brackets first, so "{bates}" also becomes "[Page ID]".
        string t = Regex.Replace(text, @"\{([^{}]+)\}", "[$1]");
        return Regex.Replace(t, @"\[(production number|bates number|bates)\]", "[Page ID]", RegexOptions.IgnoreCase);
    }

    /// <summary>A box saved in the document's own pixel coordinates, as the image editor draws one.</summary>
    private static RedactBox Box(Redaction r) => ExportImages.BoxFor(r)!;

    /// <summary>
    /// The value of a field for a (placeholder) document, by field name : the Bates and document
    /// fields and a handful of file attributes are the document's own, anything else is one of its
    /// fields. An unknown field gives null.
    /// </summary>
    private static Func<string, string?> Values(Document doc, string beg, string end, int pages) => name =>
        name.Trim().ToUpperInvariant() switch
        {
            "PRODUCTION NUMBER" or "PAGE ID" or "PAGEID" or "BEGBATES" or "BATES" or "BATES NUMBER" => beg,
            "ENDBATES" => end,
            "DOCID" => doc.DocId,
            "FILE TYPE" or "EXTENSION" => ProductionPlaceholder.FileType(doc).ToUpperInvariant(),
            "PAGE" => "1",
            "PAGES" => pages.ToString(CultureInfo.InvariantCulture),
            _ => doc[name] is null ? null : ProductionPlaceholder.Text(doc[name]),
        };

    // ---------------- helpers ----------------

    /// <summary>The path relative to the volume folder, as "." and the separator followed by the folders.</summary>
    private static string Relative(string volume, string path) =>
        "." + Path.DirectorySeparatorChar + Path.GetRelativePath(volume, path);

    private static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Characters that can't be in a file name become underscores, so two numbers differing
        // only in those characters can share a file name.
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
    }
}

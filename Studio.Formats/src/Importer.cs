using System.Text.Json;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

public static class Importer
{
    private const string SourcesKey = "import_sources";
    public const int MaxWarnings = 5000;
    private const int MaxPagesFromRange = 100_000;

    /// <summary>Where the folder's documents came from, earliest first.</summary>
    public static IReadOnlyList<ImportSource> SourcesOf(Project project)
    {
        var json = project.GetMeta(SourcesKey);
        if (string.IsNullOrWhiteSpace(json)) return [];
        // Unreadable stored metadata counts as no history, so a damaged entry never blocks an
        // import.
        try { return JsonSerializer.Deserialize<List<ImportSource>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    private static void RememberSource(Project project, ImportSettings settings)
    {
        var source = new ImportSource(Path(settings.DataFile), Path(settings.ImageFile));
        // Re-importing the same pair moves it to the end instead of listing it twice. Only the 50
        // most recent entries are kept.
        var sources = SourcesOf(project).Where(s => s != source).Append(source).TakeLast(50).ToList();
        project.SetMeta(SourcesKey, JsonSerializer.Serialize(sources));
    }

    public static ImportResult Run(Project project, ImportSettings settings, IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        var problems = settings.Validate(project);
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));

        var result = new ImportResult();
        var files = LinkedFiles.For(settings);

        // Image-only brings in everything in the image file. Data-file modes bring in exactly the
        // documents the data file lists, no matter how many images the image file has: an image file
        // covers (say) a thousand documents, and sweeping the unused ones into the folder would be a
        // lot of documents the user never asked for.
        Dictionary<string, ImageDocument>? imageDocs = null;
        List<ImageDocument>? imageOrder = null;

        if (settings.ImageFile is not null)
        {
            progress?.Report(new ImportProgress(0, null, "Reading the image file"));
            var imageProblems = new List<LoadFileProblem>();
            imageOrder = ImageLoadFile.Read(settings.ImageFile, settings.ImageKind, imageProblems, settings.ImageRead).ToList();
            // A malformed row is a warning, not a bad document: it carries no key to be bad about.
            foreach (var p in imageProblems) Warn(result, p.LineNumber, "Image file: " + p.Message);
            imageDocs = new(StringComparer.OrdinalIgnoreCase);

            // A key listed twice is a warning; the first entry is used.
            foreach (var d in imageOrder)
                if (!imageDocs.TryAdd(d.Key, d))
                    Warn(result, d.LineNumber, "Image file: " + d.Key + " is listed twice; the first one is used.");
        }
        else if (settings.DataKind == DataFileKind.EdrmXml && settings.DataFile is { } xmlFile)
        {
            // An EDRM XML volume lists its page images in the same file as its documents: read them
            // from there, so the user is not asked for a separate image file.
            // A delivery without them still imports: pages are then made from the data file's page
            // range (PagesFromRange).
            progress?.Report(new ImportProgress(0, null, "Reading the page images listed in the XML"));
            imageOrder = EdrmXml.ReadImages(xmlFile).ToList();
            if (imageOrder.Count > 0)
            {
                imageDocs = new(StringComparer.OrdinalIgnoreCase);
                // Unlike the separate image file, duplicate keys in the XML are dropped silently
                // and the first one wins.
                foreach (var d in imageOrder) imageDocs.TryAdd(d.Key, d);
            }
            else imageOrder = null;
        }

        // Register the fields before opening the write transaction. A field the user keeps is a
        // field even when no row gives it a value.
        if (settings.DataFile is not null)
        {
            foreach (var c in settings.Columns.Where(c => c.SavedAsField))
                project.Fields.GetOrAdd(c.FieldName.Trim(), c.FieldType);
        }
        else if (imageOrder is not null)
        {
            // Image-only import: the names of the image file's own values become fields.
            foreach (var name in imageOrder.SelectMany(d => d.Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
                project.Fields.GetOrAdd(FieldStore.ReservedNames.Contains(name) ? name + " (loaded)" : name);
        }

        var label = settings.DataFile is not null
            ? "Brought in " + System.IO.Path.GetFileName(settings.DataFile) + (settings.ImageFile is not null ? " and " + System.IO.Path.GetFileName(settings.ImageFile) : "")
            : $"Brought in {System.IO.Path.GetFileName(settings.ImageFile)}";

        // Keyed lookup updates find their documents by one field's value: read the whole column once,
        // now, rather than running a query per row.
        var lookup = settings.DataFile is not null ? OverlayLookup.Read(project, settings) : null;
        // Recorded before the write starts so PlaceNew can tell which rows this import created.
        var firstIdBefore = project.Documents.LastRowId();

        using var writer = project.Documents.BeginWrite(label);
        var fields = project.Fields.All.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

        if (settings.DataFile is not null)
            ImportData(writer, settings, fields, imageDocs, files, lookup, result, progress, cancel);
        else
            ImportImagesOnly(writer, settings, imageOrder!, files, result, progress, cancel);

        if (result.Cancelled) return result; // an unfinished import is not a saved change

        // Give the new documents a place in the folder tree.
        if (settings.FolderId is not null || !string.IsNullOrWhiteSpace(settings.SubfolderField))
        {
            progress?.Report(new ImportProgress(result.Added + result.Updated, 1, "Putting the documents in their folders"));
            project.Folders.PlaceNew(firstIdBefore, settings.FolderId,
                string.IsNullOrWhiteSpace(settings.SubfolderField) ? null : settings.SubfolderField.Trim());
        }

        progress?.Report(new ImportProgress(result.Added + result.Updated, 1, "Saving"));
        var summary = writer.Complete();
        // Only after the file committed: an import that failed should not be offered as "latest".
        RememberSource(project, settings);

        result.Pages = summary.PagesWritten;
        result.UnresolvedParents = summary.UnresolvedParents;
        result.MissingFiles = files.Missing;

        result.Resources =
        [
            new("Documents", result.Added + result.Updated + result.BadRecords.Count, result.Added, result.Updated, result.BadRecords.Count),
            .. new[]
            {
                ("Images", files.Images),
                ("Natives", files.Natives),
                ("Text files", files.Text),
            }.Where(k => k.Item2.Looked > 0).Select(k => new ResourceCount(k.Item1, k.Item2.Looked, k.Item2.Looked - k.Item2.Missing, 0, k.Item2.Missing)),
        ];
        return result;
    }

    // -----------------------------------------------------------------------------------------

    private static void ImportData(
        DocumentWriter writer, ImportSettings settings, Dictionary<string, Field> fields,
        Dictionary<string, ImageDocument>? images, LinkedFiles files, OverlayLookup? lookup,
        ImportResult result, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        int? Index(ColumnRole role) => settings.Columns.FirstOrDefault(c => c.Role == role)?.Index;

        var format = settings.DataFormat;
        var fileLength = new FileInfo(settings.DataFile!).Length;

        using var reader = DataFiles.Open(settings.DataFile!, settings.DataKind, format, settings.Sheet);
        var header = reader.ReadHeader();
        result.Header = header ?? [.. settings.Columns.OrderBy(c => c.Index).Select(c => c.SourceName)];

        var columns = header is null ? settings.Columns.Count : header.Length;
        var docIdIndex = Index(ColumnRole.DocId);
        var beginIndex = Index(ColumnRole.BegBates);
        var endIndex = Index(ColumnRole.EndBates);
        var parentIndex = Index(ColumnRole.ParentDocId);
        var attachIndex = Index(ColumnRole.BegAttach);
        var groupIndex = Index(ColumnRole.GroupId);
        var nativeIndex = settings.LinkNatives ? Index(ColumnRole.NativePath) : null;
        var textIndex = settings.LinkText ? Index(ColumnRole.TextPath) : null;

        // The group column's values, each with the documents that carry it.
        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Must run after the fields were registered in Run; otherwise the indexer throws for a new
        // field name.
        var mapped = settings.Columns.Where(c => c.SavedAsField).Select(c => (c.Index, Field: fields[c.FieldName.Trim()])).ToList();

        // A first page identifier, with the document it begins.
        var lastAttachment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parentLabels = new List<(string Child, string Label, long Line)>();

        var seenInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long rows = 0;

        while (reader.Read() is { } record)
        {
            if (cancel.IsCancellationRequested) { result.Cancelled = true; return; }
            rows++;
            if (rows % 500 == 0)
                progress?.Report(new ImportProgress(rows, fileLength > 0 && reader.BytePosition is { } at ? Math.Min(1, (double)at / fileLength) : null, "Bringing in documents"));

            var values = record.Values;
            string Get(int? index) => index is not null && index < values.Length ? values[index.Value].Trim() : "";

            /// <summary>
            /// A row with the wrong number of values is rejected whole, since its values cannot be
            /// matched to columns by position.
            /// </summary>
            if (values.Length != columns)
            {
                result.BadRecords.Add(new BadRecord(record.LineNumber, $"Has {values.Length} values but the file has {columns} columns.", values));
                continue;
            }

            var docId = Get(beginIndex);                     // the document's first page identifier
            var key = docIdIndex is not null ? Get(docIdIndex) : docId;

            // Keyed lookup: the match column's value finds the document to update.
            var lookupColumn = lookup?.MatchColumn;
            if (lookupColumn is not null)
            {
                var match = Get(lookupColumn.Index);
                var found = "";
                // A blank match value is treated as not found. It never reaches the lookup, so
                // blank values across many documents cannot count as ambiguous.
                var outcome = match.Length == 0 ? OverlayLookup.Outcome.NotFound : lookup!.Find(match, out found);
                if (outcome == OverlayLookup.Outcome.Ambiguous)
                {
                    result.BadRecords.Add(new BadRecord(record.LineNumber, $"More than one document has {lookup!.MatchName} {match}, so it's not clear which to update.", values));
                    continue;
                }
                // The matched document's key replaces the row's own key. Everything below,
                // including duplicate detection, then works on the project's key.
                if (outcome == OverlayLookup.Outcome.Found) key = found;
                else if (settings.Mode == ImportMode.Overlay)
                {
                    // Nothing in the project carries this value: an overlay updates, it does not add.
                    result.BadRecords.Add(new BadRecord(record.LineNumber, match.Length == 0 ? "Has no " + lookup!.MatchName + " to find the document by." : $"No document in the project has {lookup!.MatchName} {match}, so there's nothing to update.", values));
                    continue;
                }
                // else: a new document, and the key stands on its own
            }


            if (key.Length == 0)
            {
                result.BadRecords.Add(new BadRecord(record.LineNumber, "Has no DocID.", values));
                continue;
            }

            var repeat = seenInFile.Contains(key);
            if (repeat && !settings.DuplicatesLastWins)
            {
                result.BadRecords.Add(new BadRecord(record.LineNumber, key + " appears more than once in the file; only the first was brought in.", values));
                continue;
            }

            /// <summary>
            /// A key seen earlier in this file counts as existing even before the write commits, so
            /// with last-wins a repeat updates the document its first row added instead of adding
            /// it twice. The add-only check below skips repeats for the same reason.
            /// </summary>
            var exists = repeat || writer.Contains(key);
            if (exists && !repeat && settings.Mode == ImportMode.Append)
            {
                result.BadRecords.Add(new BadRecord(record.LineNumber, key + " is already in the project.", values));
                continue;
            }
            if (!exists && settings.Mode == ImportMode.Overlay)
            {
                result.BadRecords.Add(new BadRecord(record.LineNumber, key + " isn't in the project, so there's nothing to update.", values));
                continue;
            }

            seenInFile.Add(key);

            var metadata = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (index, field) in mapped)
            {
                // The fallback is only defensive, since rows of the wrong length were already
                // rejected.
                var raw = index < values.Length ? values[index] : null;
                // A value that fails to parse is still written, left blank, and the failure is
                // reported as a warning.
                if (!ValueParser.TryParse(field.Type, raw, settings.DateOrder, format.MultiValueSeparator, out var value, out var problem))
                    Warn(result, record.LineNumber, $"{key}, {field.Name}: {problem} Left blank.");
                metadata[field.Name] = value;
            }

            // Where the document's pages are: the image file, or else its page range in the data file.
            List<Page>? pages = null;
            if (images is not null)
            {
                // The image file may be keyed on the document's first page or on its key.
                var imageKey = docId.Length > 0 && images.ContainsKey(docId) ? docId : key;
                if (images.TryGetValue(imageKey, out var imageDoc))
                {
                    usedImages.Add(imageKey);
                    pages = PagesFrom(imageDoc, files, settings);
                }
                else if (docId.Length > 0 || !exists)
                {
                    Warn(result, record.LineNumber, $"{key}: no pages for it in the image file.");
                }
            }
            /// <summary>
            /// Pages come from the page range when the image file gave none, but for an existing
            /// document only when there is no image file at all and an end column is mapped.
            /// Otherwise an update with no new pages leaves the document's pages as they are.
            /// </summary>
            if (pages is null && docId.Length > 0
                && (!exists || images is null && endIndex is not null))
            {
                pages = PagesFromRange(docId, Get(endIndex), settings.PagesFromBatesRange, key, record.LineNumber, result);
            }

            // Parent and group.
            string? parent = null;
            var parentGiven = parentIndex is not null || attachIndex is not null;
            if (parentIndex is not null)
            {
                parent = NullIfBlank(Get(parentIndex));
            }
            else if (attachIndex is not null)
            {
                var range = Get(attachIndex);
                var first = pages is null || pages.Count == 0 ? docId : pages[0].Identifier;
                // The attachment column names the family's first page; the document's own first page
                // or key names no parent.
                if (range.Length > 0 && !range.Equals(first, StringComparison.OrdinalIgnoreCase)
                    && !range.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    // A parent not seen yet is settled once the whole file has been read.
                    if (lastAttachment.TryGetValue(range, out var named)) parent = named;
                    else parentLabels.Add((key, range, record.LineNumber));
                }
            }
            else if (groupIndex is not null)
            {
                var group = Get(groupIndex);
                if (group is not null && group.Length > 0)
                {
                    if (!groups.TryGetValue(group, out var members)) groups[group] = members = [];
                    members.Add(key);
                }
            }

            /// <summary>
            /// A document never becomes its own parent, whichever column named it.
            /// </summary>
            if (parent is not null && parent.Equals(key, StringComparison.OrdinalIgnoreCase)) parent = null;
            var native = nativeIndex is not null ? files.Natives.Resolve(NullIfBlank(Get(nativeIndex))) : null;
            var text = textIndex is not null ? files.Text.Resolve(NullIfBlank(Get(textIndex))) : null;

            // Children name their parent by its first page: remember whose first page this is.
            if (pages is { Count: > 0 })
                lastAttachment.TryAdd(pages[0].Identifier, key);
            else if (docId.Length > 0)
                lastAttachment.TryAdd(docId, key);

            if (exists)
            {
                if (lookup is not null && settings.AppendFields.Count > 0)
                {
                    foreach (var name in settings.AppendFields)
                    {
                        if (fields.TryGetValue(name, out var field) && metadata.TryGetValue(field.Name, out var added))
                            metadata[field.Name] = OverlayLookup.Combine(field.Type, lookup.Current(key, field.Name), added, settings.AppendSeparator);
                    }
                }

                writer.SetValues(key, metadata);
                lookup?.Remember(key, metadata, settings.AppendFields);
                // A parent column that is present but blank clears the document's parent (parent
                // is null here). An attachment column only ever sets one, since a blank there
                // means "no change", not "no parent".
                if (parentGiven && parentIndex is not null) writer.SetParent(key, parent);
                else if (parent is not null) writer.SetParent(key, parent);
                if (pages is not null) writer.ReplacePages(key, pages);
                if (native is not null) writer.ReplaceFiles(key, FileKind.Native, [native]);
                if (text is not null) writer.ReplaceFiles(key, FileKind.Text, [text]);
                result.Updated++;
            }
            else
            {
                // A new document's parent is only known when the parent row came earlier; later
                // ones are set after the loop.
                var label = new Document(key) { ParentDocId = parent };
                foreach (var (name, value) in metadata) label.Values[name] = value;
                if (pages is not null) label.Pages.AddRange(pages);
                if (native is not null) label.Files.Add(new LinkedFile(FileKind.Native, native));
                if (text is not null) label.Files.Add(new LinkedFile(FileKind.Text, text));
                writer.Add(label);
                lookup?.Remember(key, metadata, settings.AppendFields);

                result.Added++;
            }
        }

        // A child whose family line came later in the file: now it can point at that document.
        foreach (var (child, label, line) in parentLabels)
        {
            // A label that no document in this file begins is kept as the parent anyway. It may
            // name a document already in the project, and the writer settles it when it commits
            // (see UnresolvedParents).
            var owner = lastAttachment.GetValueOrDefault(label) ?? label;
            if (!owner.Equals(child, StringComparison.OrdinalIgnoreCase))
                writer.SetParent(child, owner);
        }

        // Group column: the member whose key is the group's value (or else the group's value itself,
        // when that document is in the project, or else the first member) is the parent of the rest.
        foreach (var (group, members) in groups)
        {
            // A lone member is skipped only when it is the group's own document. A lone member
            // with a different group value still gets linked below, to the group's value if that
            // document exists.
            if (members.Count < 2 && members[0].Equals(group, StringComparison.OrdinalIgnoreCase)) continue;
            var parent = members.FirstOrDefault(m => m.Equals(group, StringComparison.OrdinalIgnoreCase))
                ?? (writer.Contains(group) ? group : members[0]);
            foreach (var member in members)
                if (!member.Equals(parent, StringComparison.OrdinalIgnoreCase))
                    writer.SetParent(member, parent);
        }

        // Image pages nothing named: report them, up to a limit. Each row of the data file has been
        // read now, so every key still unused belongs to no document there.
        if (images is not null)
        {
            const int ReportLimit = 100;
            var orphans = images.Keys.Where(k => !usedImages.Contains(k)).ToList();
            foreach (var key in orphans.Take(ReportLimit))
                Warn(result, images[key].LineNumber, "Image file: pages starting at " + key + " don't belong to any document in the data file.");
            // For example, 250 orphan groups give 100 listed warnings plus one saying 150 more.
            if (orphans.Count > ReportLimit)
                Warn(result, 0, $"Image file: {orphans.Count - ReportLimit:N0} more page groups don't belong to any document in the data file.");
        }

        progress?.Report(new ImportProgress(rows, 1, "Bringing in documents"));
    }

    private static void ImportImagesOnly(DocumentWriter writer, ImportSettings settings, List<ImageDocument> imageDocs, LinkedFiles files, ImportResult result, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        long rows = 0;
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var imageDoc in imageDocs)
        {
            if (cancel.IsCancellationRequested) { result.Cancelled = true; return; }
            if (++rows % 500 == 0 && progress is not null)
                progress.Report(new ImportProgress(rows, (double)rows / imageDocs.Count, "Bringing in documents"));

            var key = imageDoc.Key;
            // A key listed twice was already warned about in Run; only its first entry is used.
            if (!seenKeys.Add(key)) continue;
            var exists = writer.Contains(key);
            // The key is the only value an image row has to show in a rejection.
            var values = new[] { key };

            if (exists && settings.Mode == ImportMode.Append)
            {
                result.BadRecords.Add(new BadRecord(imageDoc.LineNumber, key + " is already in the project.", values));
                continue;
            }
            if (!exists && settings.Mode == ImportMode.Overlay)
            {
                result.BadRecords.Add(new BadRecord(imageDoc.LineNumber, key + " isn't in the project, so there's nothing to update.", values));
                continue;
            }

            var pages = PagesFrom(imageDoc, files, settings);
            var metadata = imageDoc.Values.ToDictionary(kv => FieldStore.ReservedNames.Contains(kv.Key) ? kv.Key + " (loaded)" : kv.Key, kv => (object?)kv.Value, StringComparer.OrdinalIgnoreCase);
            var native = files.Natives.Resolve(imageDoc.NativePath);

            if (exists)
            {
                writer.ReplacePages(key, pages);
                // An image row with no values leaves the document's existing field values
                // untouched.
                if (metadata.Count > 0) writer.SetValues(key, metadata);
                if (native is not null) writer.ReplaceFiles(key, FileKind.Native, [native]);
                result.Updated++;
            }
            else
            {
                var label = new Document(key);
                label.Pages.AddRange(pages);
                foreach (var (name, value) in metadata) label.Values[name] = value;
                if (native is not null) label.Files.Add(new LinkedFile(FileKind.Native, native));

                writer.Add(label);
                result.Added++;
            }
        }
    }

    /// <summary>The pages of one volume image document, with the links resolved against that volume's root.</summary>
    private static List<Page> PagesFrom(ImageDocument imageDoc, LinkedFiles files, ImportSettings settings) =>
        imageDoc.Pages.Select(p =>
        {
            // When asked, a page takes its identifier from its image's file name.
            var name = !settings.PageIdFromImageName || string.IsNullOrWhiteSpace(p.ImagePath)
                ? p.Identifier
                : System.IO.Path.GetFileNameWithoutExtension(p.ImagePath.Replace('/', '\\').Split('\\')[^1]);
            return p with
            {
                Identifier = string.IsNullOrWhiteSpace(name) ? p.Identifier : name,
                ImagePath = settings.LinkImages ? files.Images.Resolve(p.ImagePath, p.Volume) : null,
            };
        }).ToList();

    /// <summary>
    /// The pages a document is made of, counted across its Bates range. A range that cannot be read
    /// gives just the first page and a warning, so nothing downstream sees an empty document the
    /// data file had pages for.
    /// </summary>
    private static List<Page> PagesFromRange(string beg, string end, bool fromRange, string docId, long line, ImportResult result)
    {
        var first = PageNumber.Parse(beg);
        // A missing end, an end equal to the start, or counting turned off gives exactly one page.
        if (!fromRange || end.Length == 0 || end.Equals(beg, StringComparison.OrdinalIgnoreCase))
            // No range to count across: the page the identifier names, nothing to invent beyond it.
            return [new Page { Identifier = beg }];

        var last = PageNumber.Parse(end);
        // A range across different prefixes, or one that runs backwards, cannot be counted.
        if (!first.SameSeries(last) || last.Number < first.Number)
        {
            Warn(result, line, $"{docId}: can't count pages from {beg} to {end}; only the first page was added.");
            return [new Page { Identifier = beg }];
        }

        // Past the point where a range is plainly a typo or a column meant for something else, the
        // first page stands and the rest is reported.
        var count = last.Number.Value - first.Number.Value + 1;
        if (count > MaxPagesFromRange)
        {
            Warn(result, line, $"{docId}: {beg} to {end} is {count:N0} pages, too many to be right; only the first page was added.");
            return [new Page { Identifier = beg }];
        }

        // The cast is in range, because count is at most MaxPagesFromRange here.
        var pages = new List<Page>((int)count);
        var current = first;
        while (pages.Count < count)
        {
            pages.Add(new Page { Identifier = current.ToString() });
            current = current.Next();
        }
        return pages;
    }

    /// <summary>Bounded so pathological input cannot grow the list without limit.</summary>
    private static void Warn(ImportResult result, long line, string message)
    {
        // Exactly one overflow note is added, at MaxWarnings; after that, further warnings are
        // dropped. The list therefore holds at most MaxWarnings + 1 entries.
        if (result.Warnings.Count < MaxWarnings)
            result.Warnings.Add(new LoadFileProblem(line, message));
        else if (result.Warnings.Count == MaxWarnings)
            result.Warnings.Add(new LoadFileProblem(0, "There are more warnings than can be listed; only the first ones are shown."));
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Paths are stored in full so the same file is recognised as one source whatever relative path
    /// was given.
    /// </summary>
    private static string? Path(string? p) => string.IsNullOrWhiteSpace(p) ? null : System.IO.Path.GetFullPath(p);
}

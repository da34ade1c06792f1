using Studio.Core.Model;
using Studio.Formats;

namespace Studio.Relativity.Export;

/// <summary>
/// Brings a saved search, or a whole set of records, from a Relativity workspace into a project:
/// records and fields become documents and fields, and, if asked to, the natives, images, and
/// extracted text come down and become files on those documents.
///
/// It works out the workspace's identifier field, then pulls the results in blocks of rows,
/// merging each block into the project as it arrives. Long Text fields that arrive as tokens are
/// streamed on the side; downloads run in parallel, and each is added to its document before the
/// block is merged.
/// </summary>
public sealed class RelativityExporter
{
    private readonly RelativityClient _client;

    /// <summary>An exporter that works the given connection.</summary>
    public RelativityExporter(RelativityClient client) => _client = client;

    /// <summary>
    /// Exports the search or the records into <paramref name="project"/>, reporting progress and
    /// able to stop.
    /// </summary>
    public async Task<RelativityExportResult> ExportAsync(
        Studio.Core.Storage.Project project,
        RelativityExportOptions options,
        IProgress<ImportProgress>? progress = null,
        CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(options);

        var problems = options.Validate();
        if (problems.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, problems));

        var result = new RelativityExportResult();
        progress?.Report(new ImportProgress(0, null, "Connecting to Relativity"));

        // --- work out what to ask for ------------------------------------------------------------
        var identifier = options.IdentifierField;
        if (identifier is null)
        {
            // Artifact type 10 is the type used when no object type is chosen; the same value is
            // used for the query below so the fields listed match the rows fetched.
            var fields = await _client.ListFieldsAsync(options.WorkspaceId, options.ObjectType?.ArtifactTypeId ?? 10, cancel);
            // The field Relativity marks as the identifier wins; "Control Number" comes next, and
            // "Name" is tried only for non-document objects.
            identifier = fields.FirstOrDefault(f => f.IsIdentifier)
                ?? fields.FirstOrDefault(f => f.Name.Equals("Control Number", StringComparison.OrdinalIgnoreCase))
                ?? fields.FirstOrDefault(f => !options.IsDocuments && f.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Couldn't tell which field is the workspace's identifier. Choose the field to use as the DocID.");
        }

        // the fields the query asks for, in order (the document identifier first, then the rest):
        // the parent, the Long Text field for the text files, and every field chosen
        var requested = new List<RelativityField> { identifier };
        // Returns the column of a field in the query, adding it once if it isn't there yet; -1
        // means no field was given. Because the identifier is added first, row.Value(0) is always
        // the identifier.
        int FieldIndex(RelativityField? field)
        {
            if (field is null) return -1;
            var at = requested.FindIndex(f => f.ArtifactId == field.ArtifactId);
            if (at >= 0) return at;
            requested.Add(field);
            return requested.Count - 1;
        }

        int parentIndex = FieldIndex(options.ParentField);
        int textIndex = FieldIndex(options.TextFileField);   // a Long Text field, when one's chosen

        // Fields already requested as the parent or text field reuse that column rather than being
        // asked for twice.
        var targets = options.Fields
            .DistinctBy(f => f.ArtifactId)                  // chosen twice? once is enough
            .Select(f => (Source: f, Index: FieldIndex(f)))
            .ToList();

        // --- the project's fields -----------------------------------------------------------------
        var created = new List<string>();
        var columns = new List<(RelativityField Source, int Index, Studio.Core.Model.Field Target)>();
        foreach (var (field, index) in targets)
        {
            var name = ProjectFieldName(field.Name);
            var existing = project.Fields.Find(name);
            if (existing is null)
            {
                existing = project.Fields.Add(name, field.ProjectType);
                created.Add(name);
            }
            else if (existing.Type != field.ProjectType && !existing.Type.IsText())
            {
                result.Warnings.Add($"“{name}” is already in the project as a " +
                    $"{existing.Type.DisplayName().ToLowerInvariant()} field; Relativity's values are " +
                    $"{field.ProjectType.DisplayName().ToLowerInvariant()}, so any that don't fit are left out.");
            }
            columns.Add((field, index, existing));
        }

        var artifactField = string.IsNullOrWhiteSpace(options.ArtifactIdField)
            ? null
            : project.Fields.Find(options.ArtifactIdField!);
        if (!string.IsNullOrWhiteSpace(options.ArtifactIdField) && artifactField is null)
        {
            // A newly created Artifact ID field is numeric, so IDs can be sorted as numbers.
            artifactField = project.Fields.Add(options.ArtifactIdField!, Studio.Core.Model.FieldType.Number);
            created.Add(artifactField.Name);
        }
        else if (artifactField is not null && artifactField.Type != Studio.Core.Model.FieldType.Number
                                           && !artifactField.Type.IsText())
        {
            result.Warnings.Add($"“{artifactField.Name}” isn't a number or text field, so Relativity Artifact IDs weren't kept.");
            artifactField = null;
        }
        result.FieldsCreated.AddRange(created);

        // --- the query ------------------------------------------------------------------------------
        var condition = options.SavedSearchId is { } searchId
            ? Json.Conditions.InSavedSearch(searchId)
            : null;                                         // no search: every record of the kind

        // downloads are spread over numbered folders so that no one folder gets too large
        var files = options.NeedsFilesFolder
            ? new FileSlots(options.FilesFolder!, options.FilesPerFolder)
            : null;

        var skipped = new ProblemTally();

        try
        {
            progress?.Report(new ImportProgress(0, null, "Asking Relativity for the documents"));
            var export = await _client.InitializeExportAsync(
                    options.WorkspaceId,
                    RelativityClient.TypeById(options.ObjectType?.ArtifactTypeId ?? 10),
                    requested.Select(f => RelativityClient.ById(f.ArtifactId)).ToList(),
                    condition,
                    "export documents from Relativity",
                    cancel);

            result.Total = export.RecordCount;

            string importDescription = options.IsDocuments
                ? (options.SavedSearchId is null ? "Brought documents in from Relativity" : "Brought documents in from a Relativity saved search")
                : "Brought " + options.ObjectType!.Name + " records in from Relativity";
            using var writer = project.Documents.BeginWrite(importDescription);
            long done = 0;
            while (true)
            {
                var block = await export.NextBlockAsync(options.BatchSize, cancel);
                if (block is null) break;
                cancel.ThrowIfCancellationRequested();

                // the documents of the block first, then their files downloaded alongside
                // (each document with its files, so live work shows as each one is done)
                var docs = new Studio.Core.Model.Document[block.Count];
                for (int r = 0; r < block.Count; r++)
                    docs[r] = await BuildDocumentAsync(block[r], options, identifier, parentIndex, columns, artifactField, skipped, result, cancel);

                if (files is not null)
                {
                    // Each worker touches only its own doc and row, so the docs array needs no
                    // lock; shared counters on result are locked inside AddFilesAsync.
                    await Parallel.ForEachAsync(
                        Enumerable.Range(0, block.Count),
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.DownloadParallelism), CancellationToken = cancel },
                        async (r, ct) => await AddFilesAsync(
                                docs[r], block[r], textIndex, options, requested, files, result, ct));
                }

                // and merge the block (with its files) into the project in write order
                foreach (var doc in docs)
                {
                    if (writer.Contains(doc.DocId))
                    {
                        // Existing documents are matched on DocId within the writer; when
                        // ExistingDocuments is Skip, the block's work, downloads included, is
                        // already done and is simply dropped.
                        if (options.ExistingDocuments == ExistingDocumentAction.Skip) { result.Skipped++; continue; }
                        writer.SetValues(doc.DocId, doc.Values);
                        if (doc.ParentDocId is { } parent) writer.SetParent(doc.DocId, parent);
                        // Pages and files are replaced only when this run brought some, so an
                        // update without downloads keeps what the document already had.
                        if (doc.Pages.Count > 0) writer.ReplacePages(doc.DocId, doc.Pages);
                        // Files are replaced one kind at a time, so downloading only natives
                        // leaves existing text or image links of other kinds in place.
                        foreach (var kind in doc.Files.Select(f => f.Kind).Distinct())
                            writer.ReplaceFiles(doc.DocId, kind, doc.Files.Where(f => f.Kind == kind).Select(f => f.Path).ToList());
                        result.Updated++;
                    }
                    else
                    {
                        writer.Add(doc);
                        result.Added++;
                    }
                }

                done += block.Count;
                progress?.Report(new ImportProgress(done,
                    result.Total <= 0 ? null : Math.Min(1, done / (double)result.Total),
                    "Bringing documents in from Relativity"));
            }
            // A cancel that arrives after the last block must still stop Complete, so nothing is
            // committed once cancelling has been asked for.
            cancel.ThrowIfCancellationRequested();
            writer.Complete();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            result.Cancelled = true;
            // A cancelled run reports no documents added, updated or skipped, because Complete was
            // never called on the writer; the downloaded-file counters are left as they are so the
            // warning below can tell whether files remain.
            result.Updated = result.Skipped = result.Added = 0;
            // Removal errors are swallowed so that one field that can no longer be removed doesn't
            // stop the others or hide the cancellation.
            foreach (var name in created)            // the fields this run created are removed again
            {
                try { project.Fields.Remove(name); }
                catch (InvalidOperationException) { }
            }
            result.FieldsCreated.Clear();
            if (files is not null && result.NativesDownloaded + result.ImagesDownloaded + result.TextFilesWritten > 0)
                result.Warnings.Add($"Files downloaded before the export was canceled are still in {options.FilesFolder}.");
            return result;
        }
        catch
        {
            // any other failure removes the fields this run created, then passes the error on
            foreach (var name in created)
            {
                try { project.Fields.Remove(name); }
                catch (InvalidOperationException) { }
            }
            throw;
        }

        foreach (var sentence in skipped.Sentences((field, n) =>
                     $"{Plural.Of(n, "value")} in “{field}” couldn't be stored in the project field and {(n == 1 ? "was" : "were")} left out."))
            result.Warnings.Add(sentence);

        progress?.Report(new ImportProgress(result.Added + result.Updated + result.Skipped, 1, "Done"));
        return result;
    }

    // --- naming the project fields --------------------------------------------------------------

    /// <summary>
    /// The name a Relativity field gets in a project - its own name, unless that's one a project
    /// keeps reserved (its own columns, or the import's built-in ones), in which case a
    /// "(Relativity)" suffix keeps the two apart.
    /// </summary>
    public static string ProjectFieldName(string relativityName)
    {
        var name = relativityName.Trim();
        // The suffix is added after trimming, so "  Name " and "Name" map to the same project
        // field.
        if (Studio.Core.Storage.FieldStore.ReservedNames.Contains(name)
            || Studio.Formats.BuiltInColumns.IsBuiltIn(name))
            name = name + " (Relativity)";
        // Names are cut to 200 characters, so two long Relativity names sharing the first 200
        // characters end up on the same project field.
        return name.Length <= 200
            ? name
            : name[..200];
    }

    // --- turning a row into a document ------------------------------------------------------------

    private async Task<Studio.Core.Model.Document> BuildDocumentAsync(
        RelativityClient.QueryRow row,
        RelativityExportOptions options,
        RelativityField identifier,
        int parentIndex,
        List<(RelativityField Source, int Index, Studio.Core.Model.Field Target)> targets,
        Studio.Core.Model.Field? artifactField,
        ProblemTally skipped,
        RelativityExportResult result,
        CancellationToken cancel)
    {
        // Column 0 is the identifier; an empty or missing one falls back to the Artifact ID with a
        // warning, so every row still gets a DocID.
        string docId = Json.ObjectValues.String(row.Value(0))?.Trim() ?? "";
        if (docId.Length == 0)
        {
            docId = "ArtifactID " + row.ArtifactId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            result.Warnings.Add($"A document had no {identifier.Name}, so it was brought in as “{docId}”.");
        }

        var doc = new Studio.Core.Model.Document(docId);
        if (parentIndex >= 0)
        {
            var parent = Json.ObjectValues.String(row.Value(parentIndex))?.Trim();
            // A parent equal to the document's own ID, compared without case, is ignored so a
            // document is never its own parent.
            if (!string.IsNullOrEmpty(parent) && !string.Equals(parent, docId, StringComparison.OrdinalIgnoreCase))
                doc.ParentDocId = parent;
        }
        if (artifactField is not null)
            doc[artifactField.Name] = artifactField.Type == Studio.Core.Model.FieldType.Number
                ? (object)(long)row.ArtifactId
                : row.ArtifactId.ToString(System.Globalization.CultureInfo.InvariantCulture);

        foreach (var (source, index, target) in targets)
        {
            var value = row.Value(index);
            if (Json.ObjectValues.IsLongTextToken(value))
            {
                // A Long Text token stands in for a value too long to come inline; the full text
                // is fetched separately and then converted like any other value.
                value = System.Text.Json.Nodes.JsonValue.Create(await _client.StreamLongTextAsync(
                        options.WorkspaceId, row.ArtifactId, source.ArtifactId, cancel));
                result.LongTextsStreamed++;
            }
            // A value that can't be read as the Relativity field's own type is counted against the
            // project field and left out, never stored partly converted.
            if (!Json.ObjectValues.TryToProject(value, source.ProjectType, out var projected)) { skipped.Add(target.Name, docId); continue; }
            if (projected is null) continue;   // nothing to store
            // This only happens when the project already had the field with a different type;
            // fields created by this run always match.
            if (target.Type != source.ProjectType)             // the project field has another type; fit it
            {
                if (!TryFit(projected, target.Type, out projected)) { skipped.Add(target.Name, docId); continue; }
                if (projected is null) continue;
            }
            doc[target.Name] = projected;
        }
        return doc;
    }

    /// <summary>
    /// Turns a value into the target field type - as text, or parsed from its text form into a
    /// number / date / yes-or-no / choice. Multi-choice values join their pieces with "; ".
    /// </summary>
    internal static bool TryFit(object? value, Studio.Core.Model.FieldType target, out object? fitted)
    {
        fitted = null;
        var text = value switch
        {
            null => "",
            string s => s,
            string[] many => string.Join("; ", many),
            bool b => b ? "Yes" : "No",
            DateTime d => d.TimeOfDay == TimeSpan.Zero
                ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            TimeOnly t => t.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            System.IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        if (target.IsText()) { fitted = text; return true; }
        // Checked after the text case, so a text field gets "a; b" while a multi-choice field
        // keeps the separate pieces.
        if (target == Studio.Core.Model.FieldType.MultiChoice && value is string[] values)
        { fitted = values; return true; }   // a multi-choice field's value is its pieces, not one run-together string
        if (target == Studio.Core.Model.FieldType.Choice
            && value is string[] only && only.Length == 1)
        { fitted = only[0]; return true; }
        // Anything else is parsed from its invariant text form, month first and ';' separated, so
        // a DateTime comes in as "yyyy-MM-dd" and a number without group separators.
        return Studio.Formats.ValueParser.TryParse(target, text, Studio.Formats.DateOrder.MonthFirst, ';', out fitted, out _);
    }

    // --- downloading a document's files -------------------------------------------------------------

    private async Task AddFilesAsync(
        Studio.Core.Model.Document doc,
        RelativityClient.QueryRow row,
        int textIndex,
        RelativityExportOptions options,
        List<RelativityField> requested,
        FileSlots slots,
        RelativityExportResult result,
        CancellationToken cancel)
    {
        // extracted text - taken from the row, with a Long Text token streamed over
        var safe = FileSlots.Safe(doc.DocId);
        if (textIndex >= 0)
        {
            var node = row.Value(textIndex);
            string? text;
            if (Json.ObjectValues.IsLongTextToken(node))
            {
                text = await _client.StreamLongTextAsync(options.WorkspaceId, row.ArtifactId,
                    requested[textIndex].ArtifactId, cancel);
                if (text is not null)
                    lock (result) result.LongTextsStreamed++;
            }
            else
            {
                text = Json.ObjectValues.String(node);
            }

            if (!string.IsNullOrEmpty(text))
            {
                var textPath = slots.Next("TEXT", safe + ".txt");
                await File.WriteAllTextAsync(textPath, text, new System.Text.UTF8Encoding(false), cancel);
                doc.Files.Add(new Studio.Core.Model.LinkedFile(Studio.Core.Model.FileKind.Text, textPath));
                lock (result) result.TextFilesWritten++;
            }
        }

        // natives and images are listed together, so one round trip settles both
        if (!options.DownloadNatives && options.Images == ImageDownload.None)
            return;

        IReadOnlyList<RelativityDocumentFile> files;
        try
        {
            files = await _client.FileInfoAsync(options.WorkspaceId, row.ArtifactId, cancel);
        }
        catch (Http.RelativityException ex)
        {
            // A failed listing costs this document its natives and images only; the extracted text
            // above has already been written.
            result.Warnings.Add("Couldn't list the files of " + doc.DocId + ": " + ex.Message);
            return;
        }

        if (options.DownloadNatives)
        {
            var native = files.FirstOrDefault(f => f.FileType.Equals("Native", StringComparison.OrdinalIgnoreCase));
            if (native is not null)
            {
                var path = slots.Next("NATIVES", safe + Extension(native.FileName, ""));
                try
                {
                    await _client.DownloadNativeAsync(options.WorkspaceId, row.ArtifactId, path, cancel);
                    doc.Files.Add(new Studio.Core.Model.LinkedFile(Studio.Core.Model.FileKind.Native, path));
                    lock (result) result.NativesDownloaded++;
                }
                catch (Http.RelativityException ex)
                {
                    result.Warnings.Add("Couldn't download the native of " + doc.DocId + ": " + ex.Message);
                }
            }
        }

        if (options.Images == ImageDownload.None)
            return;

        // the images are this document's pages, in order
        var pages = files
            .Where(f => options.Images == ImageDownload.Original
                ? f.FileType.Equals("OriginalImage", StringComparison.OrdinalIgnoreCase)
                : f.FileType.Equals("ProducedImage", StringComparison.OrdinalIgnoreCase)
                            && f.ProductionArtifactId == options.ProductionId)
            .OrderBy(f => f.Order)
            .ToList();

        for (int i = 0; i < pages.Count; i++)
        {
            // the first page goes by the document's own identifier, the others get a number
            var identifier = i == 0 ? doc.DocId : doc.DocId + "_" + (i + 1).ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
            var path = slots.Next("IMAGES", FileSlots.Safe(identifier) + Extension(pages[i].FileName, ".tif"));
            try
            {
                await _client.DownloadFileAsync(options.WorkspaceId, pages[i].Guid, path, cancel);
                doc.Pages.Add(new Studio.Core.Model.Page { Identifier = identifier, ImagePath = path });
                lock (result) result.ImagesDownloaded++;
            }
            catch (Http.RelativityException ex)
            {
                result.Warnings.Add($"Couldn't download page {i + 1} of {doc.DocId}: {ex.Message}");
                // A page that failed to download is still added, without an image, so later pages
                // keep their places.
                doc.Pages.Add(new Studio.Core.Model.Page { Identifier = identifier });
            }
        }
    }

    /// <summary>The file's extension, confined to characters a file name can hold.</summary>
    private static string Extension(string fileName, string fallback)
    {
        var ext = Path.GetExtension(fileName);
        // Extensions longer than 10 characters or holding characters not allowed in a file name
        // give way to the fallback, ".tif" for images and none for natives.
        return !string.IsNullOrEmpty(ext) && ext.Length <= 10 && ext.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            ? ext
            : fallback;
    }

    /// <summary>
    /// Spreads files over numbered folders under <c>root/kind/</c>. Names that collide within a
    /// folder get a " (2)" style suffix.
    /// </summary>
    internal sealed class FileSlots
    {
        private readonly string _root;
        private readonly int _perFolder;
        private readonly Dictionary<string, (int Folder, int Count)> _slots;  // kind -> current folder and how many it has
        private readonly HashSet<string> _used;

        /// <summary>A slot allocator that spreads files over numbered folders `perFolder` at a time.</summary>
        public FileSlots(string root, int perFolder)
        {
            _root = root;
            _perFolder = perFolder;
            _slots = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
            _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The next free path for a file of this kind, made unique.</summary>
        public string Next(string kind, string fileName)
        {
            lock (_slots)
            {
                // A kind's first file lands in folder 0001; once a folder holds perFolder files
                // the next one starts at the following number, so with 500 per folder the 501st
                // image goes to IMAGES/0002.
                var (folder, count) = _slots.GetValueOrDefault(kind, (1, 0));
                if (count >= _perFolder) { folder++; count = 0; }
                _slots[kind] = (folder, count + 1);

                var dir = Path.Combine(_root, kind, folder.ToString("0000", System.Globalization.CultureInfo.InvariantCulture));
                var path = Path.Combine(dir, fileName);
                // Collisions are tracked in memory only, per run and without regard to case; a
                // file already on disk from an earlier run is not seen here, so the same path can
                // be handed out again.
                for (var n = 2; !_used.Add(path); n++)
                    path = Path.Combine(dir, Path.GetFileNameWithoutExtension(fileName) + $" ({n})" + Path.GetExtension(fileName));
                // The folder is created while the lock is held, so a parallel download never
                // writes into a folder that doesn't exist yet.
                Directory.CreateDirectory(dir);
                return path;
            }
        }

        /// <summary>The document identifier, safe to use as (part of) a file name.</summary>
        public static string Safe(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var safe = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
            // A name made only of spaces or invalid characters still yields a usable file name.
            return safe.Length == 0 ? "_" : safe;
        }
    }
}

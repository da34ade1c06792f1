using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Relativity.Http;
using Studio.Relativity.Json;
using Studio.Relativity.Connections;

namespace Studio.Relativity.Load;

/// <summary>
/// Delivers a load to a Relativity One workspace: writes the load files to the staging folder, then
/// has its Import Service load them.
/// </summary>
/// <remarks>
/// Each job lives at <c>/Relativity.REST/api/import-service/v1/workspaces/&lt;id&gt;/import-jobs/{guid}</c>,
/// with <c>/documents-configurations/</c>, <c>/sources/{guid}</c>, <c>/begin/</c>, <c>/end/</c> and
/// <c>/cancel/</c> below it. Progress is the source's own state, read from <c>/sources/{guid}/details</c>,
/// and the rows Relativity turned down from <c>/sources/{guid}/itemerrors</c>.
/// </remarks>
public sealed class RelativityOneLoader : IRelativityLoader
{
    private readonly RelativityClient gw;

    /// <summary>One part of the load: its number, its options, the row it starts at, and the documents and images it carries.</summary>
    internal sealed record Part(int Number, LoadOptions Options, int Start, long Documents, long Images);

    /// <summary>How one of the load's jobs ended.</summary>
    /// <param name="State">The job's final state as the Import Service names it, or <c>Failed</c>.</param>
    /// <param name="Loaded">Rows the job loaded: what was sent, less what Relativity turned down.</param>
    private sealed record JobOutcome(string State, long Loaded);

    private static readonly string[] Finished =
        ["Completed", "CompletedWithItemErrors", "Failed", "Canceled", "Cancelled", "InvalidConfiguration"];

    /// <summary>A load that goes straight to Relativity One's Import Service.</summary>
    public RelativityOneLoader(RelativityClient client) => gw = client;

    public RelativityPlatform Platform => RelativityPlatform.RelativityOne;

    /// <inheritdoc />
    public bool LoadsDirectly => true;

    /// <inheritdoc />
    public string Description =>
        "The load files, natives, images and text are written to the staging folder, which must be on "
        + "the workspace's file share (Relativity reads them from there). Relativity's Import Service "
        + "then loads the documents, and the images in a second job.";

    /// <summary>
    /// Checks the load against the workspace without sending anything, and warns when the staging
    /// folder isn't given as a file share path (see <see cref="IRelativityLoader.PreviewAsync"/>).
    /// </summary>
    public async Task<LoadPreview> PreviewAsync(Project project, LoadOptions options,
                                                IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        var preview = await LoadValidator.CheckAsync(gw, project, options, progress, cancel);
        // The server path, when given, is what Relativity will read, so that is the one checked
        // for a file share prefix.
        var staging = string.IsNullOrWhiteSpace(options.StagingServerPath) ? options.StagingFolder : options.StagingServerPath;
        if (!string.IsNullOrWhiteSpace(staging) && !staging.StartsWith(@"\\", StringComparison.Ordinal))
            preview.Warnings.Add(@"Relativity reads the load files from the workspace's file share. "
                                 + @"Put the staging folder there and give its file share path (it starts with \\, for example "
                                 + @"\\files\T001\StructuredData\Import\...).");
        return preview;
    }

    /// <summary>
    /// Writes the load files to the staging area, then has Relativity One load them with Import
    /// Service jobs: the documents first, then the images into the documents that have them.
    /// Relativity reads the load files where they sit, so the staging folder has to be on the
    /// workspace's file share.
    /// </summary>
    public async Task<LoadResult> LoadAsync(Project project, LoadOptions options,
                                            IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        var preview = await PreviewAsync(project, options, progress, cancel);
        if (!preview.CanLoad)
            throw new InvalidOperationException(preview.Problems.Count > 0 ? string.Join(Environment.NewLine, preview.Problems) : preview.Summary);

        var result = new LoadResult();
        // Big loads are cut into parts that go to Relativity at the same time, each in a job of its
        // own; a small one is loaded in a single job.
        var parts = Parts(project, options, preview);
        var written = new List<(Part Part, LoadFileSet.Written Files)>();
        try
        {
            foreach (var part in parts)
            {
                progress?.Report(new ImportProgress(0, null, parts.Count == 1 ? "Writing the load files" : $"Writing the load files ({part.Number} of {parts.Count})"));
                written.Add((part, LoadFileSet.Write(project, part.Options, preview, progress, cancel)));
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Nothing has gone to Relativity yet.
            result.Cancelled = true;
            result.Message = "The load was canceled before anything was sent to Relativity.";
            return result;
        }

        // The first part's files are what the result points at; every part's files are listed.
        result.DataFile = written[0].Files.DataFile;
        result.ImageFile = written[0].Files.ImageFile;
        foreach (var (_, files) in written)
        {
            result.LoadFiles.Add(files.DataFile);
            if (files.ImageFile is not null) result.LoadFiles.Add(files.ImageFile);
        }
        result.Jobs = written.Count;

        try
        {
            progress?.Report(new ImportProgress(0, null, written.Count == 1 ? "Relativity is loading the documents" : $"Relativity is loading the documents in {written.Count} jobs at once"));
            var documents = await Task.WhenAll(written.Select(async w =>
            {
                var r = new LoadResult();
                var job = await RunJobAsync(options.WorkspaceId, DocumentSettings(w.Part.Options, preview),
                                            DataSource(w.Files.ServerPath(w.Files.DataFile), opticon: false),
                                            w.Part.Documents, "documents", progress, r, cancel, documents: true);
                return (w.Part, Job: job, Result: r);
            }));
            // Every job's errors and counts are gathered; only when all of them failed is the load
            // given up before the images.
            foreach (var (part, job, r) in documents)
            {
                Merge(result, r);
                result.DocumentsLoaded += job.Loaded;
                // A part's line numbers are shifted by the rows before it, so they count in the whole load.
                foreach (var line in r.RejectedLines) result.RejectedLines.Add(line - 2 + part.Start + 2);
            }
            // The images are skipped only when every documents job failed; if any part loaded, its
            // images still go in.
            if (documents.All(j => j.Job.State == "Failed"))
            {
                result.Message = "Relativity couldn't load the documents. The reasons are listed below; nothing was loaded.";
                return result;
            }

            // Only parts whose load files include an image file get an images job.
            var withImages = written.Where(w => w.Files.ImageFile is not null).ToList();
            if (withImages.Count > 0)
            {
                progress?.Report(new ImportProgress(0, null, @"Relativity is loading the images"));
                // Image jobs always overlay onto the documents just loaded, matched on the
                // identifier field.
                foreach (var (job, r) in await Task.WhenAll(withImages.Select(async w =>
                {
                    var x = new LoadResult();
                    var outcome = await RunJobAsync(options.WorkspaceId, ImageSettings(w.Part.Options, preview),
                                                    DataSource(w.Files.ServerPath(w.Files.ImageFile!), opticon: true),
                                                    w.Part.Images, "images", progress, x, cancel, documents: false);
                    return (Job: outcome, Result: x);
                })))
                {
                    Merge(result, r);
                    result.ImagesLoaded += job.Loaded;
                }
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            result.Cancelled = true;
            result.Message = "The load was canceled. Anything Relativity had already loaded stays in the workspace.";
            return result;
        }

        CountCreatedAndUpdated(result, preview);
        result.LoadedIntoRelativity = result.DocumentsLoaded > 0 || result.ImagesLoaded > 0;
        // The new and updated split is shown only for overlay modes and only when both counts were
        // worked out.
        var split = result.Created is { } c && result.Updated is { } u && options.Mode != LoadMode.Append
            ? $" ({c:N0} new, {u:N0} updated)" : "";
        result.Message = result.ItemErrors == 0
            ? $"Relativity loaded {Plural.Of(result.DocumentsLoaded, "document")}{split}"
              + (result.ImagesLoaded > 0 ? $" and {Plural.Of(result.ImagesLoaded, "image")}." : ".")
            : $"Relativity loaded {Plural.Of(result.DocumentsLoaded, "document")}{split}"
              + (result.ImagesLoaded > 0 ? $" and {Plural.Of(result.ImagesLoaded, "image")}" : "")
              + $", and turned down {Plural.Of(result.ItemErrors, "row")}. The reasons are listed below.";
        return result;
    }

    /// <summary>
    /// Cuts the load into the parts that go to Relativity: a single part when only one job is asked
    /// for or the load is below <see cref="LoadOptions.ParallelThreshold"/> documents, otherwise up to
    /// <see cref="LoadOptions.ParallelJobs"/> (at most four) parts of about equal size. A part never
    /// ends between a parent document and its children, and each part's volume is named after its
    /// number (<c>_01</c>, <c>_02</c>, …).
    /// </summary>
    internal static List<Part> Parts(Project project, LoadOptions options, LoadPreview preview)
    {
        var size = Math.Clamp(options.ParallelJobs, 1, 4);
        // Fewer than two documents can't be split, whatever threshold is set.
        if (size == 1 || preview.Documents < Math.Max(2, options.ParallelThreshold))
            return [new Part(1, options, 0, preview.Documents, preview.Images)];

        var rows = new List<(string DocId, string Parent, int Attachments)>();
        foreach (var d in project.Documents.All(DocumentParts.Pages))
        {
            if (options.OnlyDocIds is not null && !options.OnlyDocIds.Contains(d.DocId)) continue;
            // A document without a parent is its own parent, so it starts a family of its own;
            // image counts are zero when images aren't loaded.
            rows.Add((d.DocId, d.ParentDocId ?? d.DocId, options.LoadImages ? d.Pages.Count(p => p.ImagePath is not null) : 0));
        }
        // Example: 1,001 rows over 4 jobs gives 251 per part, so the last part may be smaller or,
        // once families stretch parts, there may be fewer than four.
        var per = (int)Math.Ceiling(rows.Count / (double)size);
        var parts = new List<Part>();
        for (var i = 0; i < rows.Count;)
        {
            var end = Math.Min(rows.Count, i + per);
            var together = new HashSet<string>(rows.Skip(i).Take(end - i).Select(d => d.Parent), StringComparer.OrdinalIgnoreCase);
            // The part keeps growing past its even share while the next row is a child of a parent
            // already inside, or a child of a row just added, so a family is never split across
            // two jobs.
            while (end < rows.Count && (together.Contains(rows[end].Parent) || together.Contains(rows[end].DocId)))
                together.Add(rows[end++].DocId);

            var chunk = rows.Skip(i).Take(end - i).ToList();
            var number = parts.Count + 1;
            parts.Add(new Part(number, options.Part($"{options.VolumeName}_{number:00}", chunk.Select(d => d.DocId).ToHashSet(StringComparer.OrdinalIgnoreCase)), i, chunk.Count, chunk.Sum(d => d.Attachments)));
            i = end;
        }
        return parts;
    }

    private static void Merge(LoadResult into, LoadResult from)
    {
        into.ItemErrors += from.ItemErrors;
        foreach (var e in from.Errors.Items) into.Errors.Add(e);
    }

    /// <summary>
    /// The jobs don't say how many of their rows were new and how many were overlays, but the preview
    /// does: its count of each is taken, less the rows Relativity turned down on either side.
    /// </summary>
    internal static void CountCreatedAndUpdated(LoadResult result, LoadPreview preview)
    {
        // With no per-row existence from the preview, Created and Updated stay unset and the
        // message leaves out the split.
        if (preview.AlreadyThere is null || preview.Exists.Count == 0) return;
        long created = preview.Exists.Count(e => !e), updated = preview.Exists.Count(e => e);
        // Distinct keeps a row turned down in more than one error from being taken off twice.
        foreach (var line in result.RejectedLines.Distinct())
        {
            // Example: load file line 2 is the first data row, index 0 in preview.Exists; lines
            // before it, or past the preview's rows, are skipped.
            var row = (int)(line - 2); // data rows, not load file lines (header row plus a one-based file)
            if (row < 0 || row >= preview.Exists.Count) continue;
            if (preview.Exists[row]) updated--;
            else created--;
        }
        // Clamped at zero so rejected rows the preview didn't count can't push a count below
        // nothing.
        result.Created = Math.Max(0, created);
        result.Updated = Math.Max(0, updated);
    }

    // importSettings → Overlay: none for an append; otherwise the mode, the key field the rows are
    // matched on, and how multiple choice fields that already have values are treated.
    private static JsonObject? Overlay(LoadOptions options, string keyField, LoadMode mode) => mode == LoadMode.Append ? null : new JsonObject
    {
        ["Mode"] = mode == LoadMode.Overlay ? "Overlay" : "AppendOverlay",
        ["KeyField"] = keyField,
        ["MultiFieldOverlayBehaviour"] = options.MultiChoiceOverlay.ToString(),
    };

    internal static JsonObject DocumentSettings(LoadOptions options, LoadPreview preview)
    {
        var columns = preview.Columns;
        var mappings = new JsonArray();
        JsonObject? native = null, folder = null;
        for (var i = 0; i < columns.Count; i++)
        {
            var (name, _, mapped) = columns[i];
            if (name == "Native File") native = new JsonObject { ["FilePathColumnIndex"] = i, ["FileNameColumnIndex"] = null };
            else if (name == "Folder Path") folder = new JsonObject { ["RootFolderID"] = options.RootFolderId, ["FolderPathColumnIndex"] = i };
            else
            {
                var text = name == "Extracted Text File";
                var mapping = new JsonObject
                {
                    ["ColumnIndex"] = i,
                    ["Field"] = mapped,
                    ["ContainsID"] = false,
                    ["ContainsFilePath"] = text && !options.TextInline,
                };
                // Inline text carries no file encoding; text loaded from files is read in the
                // encoding the preview found.
                if (text) mapping["Encoding"] = options.TextInline ? null : preview.TextEncoding;
                mappings.Add(mapping);
            }
        }
        // Without a folder path column, documents still go under the root folder when one is
        // given.
        folder ??= options.RootFolderId is { } id ? new JsonObject { ["RootFolderID"] = id, ["FolderPathColumnIndex"] = null } : null;

        return new JsonObject
        {
            ["importSettings"] = new JsonObject
            {
                ["Overlay"] = Overlay(options, options.OverlayKeyField?.Name ?? preview.Identifier.Name, options.Mode),
                ["Native"] = native,
                ["Image"] = null,
                ["Fields"] = new JsonObject { ["FieldMappings"] = mappings },
                ["Folder"] = folder,
            },
        };
    }

    internal static JsonObject ImageSettings(LoadOptions options, LoadPreview preview) => new()
    {
        ["importSettings"] = new JsonObject
        {
            ["Overlay"] = Overlay(options, preview.Identifier.Name, LoadMode.Overlay),
            ["Native"] = null,
            ["Image"] = new JsonObject
            {
                ["PageNumbering"] = "ReadPageIDsFromInput",
                ["ProductionID"] = options.ProductionId,
                ["LoadExtractedText"] = false,
            },
            ["Fields"] = null,
            ["Folder"] = null,
        },
    };

    internal static JsonObject DataSource(string path, bool opticon)
    {
        var settings = new JsonObject
        {
            ["Path"] = path,
            ["FirstLineContainsColumnNames"] = !opticon,
            ["StartLine"] = opticon ? 0 : 1,
            ["EndOfLine"] = 0,
            ["Encoding"] = "UTF-8",
            ["CultureInfo"] = "en-US",
            ["Type"] = opticon ? 1 : 2, // Opticon / delimited
        };
        if (!opticon)
        {
            // These delimiters have to match the ones the load file was written with, or
            // Relativity reads the columns wrongly.
            settings["ColumnDelimiter"] = '\u0014'.ToString(); // ASCII 20
            settings["QuoteDelimiter"] = 'þ'.ToString();
            settings["NewLineDelimiter"] = '®'.ToString();
            settings["MultiValueDelimiter"] = ";";
            settings["NestedValueDelimiter"] = @"\";
        }
        return new JsonObject { ["dataSourceSettings"] = settings };
    }

    /// <summary>
    /// Posts one import job — create, settings, source, begin, end, then poll the source's details
    /// until it stops running — and cancels the job if the load is canceled once it has begun. When
    /// the job ends with item errors or fails, the rows Relativity turned down are read from the
    /// source's <c>itemerrors</c> endpoint.
    /// </summary>
    /// <param name="documents">Whether this is a documents load, whose turned-down line numbers are kept in <see cref="LoadResult.RejectedLines"/>.</param>
    private async Task<JobOutcome> RunJobAsync(int workspaceId, JsonObject settings, JsonObject source,
                                               long expected, string what, IProgress<ImportProgress>? progress,
                                               LoadResult result, CancellationToken cancel, bool documents = false)
    {
        var id = Guid.NewGuid();
        var sourceId = Guid.NewGuid();
        // A fresh GUID per job and per source keeps parallel jobs in the same workspace from
        // clashing.
        var job = $"/Relativity.REST/api/import-service/v1/workspaces/{RelativityClient.Ws(workspaceId)}/import-jobs/{id:D}";

        var http = gw.Http;
        await Expect(http.PostJsonAsync(job, new JsonObject
        {
            ["applicationName"] = gw.Options.ApplicationName,
            ["correlationID"] = "idwb-" + id.ToString("N")[..12],
        }, "create the import job", cancel), "create the import job");

        // Once the job is begun, anything that stops waiting has to stop the job as well, or it
        // would carry on loading on its own.
        var begun = false;
        try
        {
            await Expect(http.PostJsonAsync(job + "/documents-configurations/", settings, "set up the import job", cancel), "set up the import job");
            await Expect(http.PostJsonAsync(job + "/sources/" + sourceId.ToString("D"), source, "add the load file to the import job", cancel), "add the load file to the import job");

            // The job is told to begin only once its settings and source are in, and ended straight after.
            await Expect(http.PostJsonAsync(job + "/begin/", new JsonObject(), "start the import job", cancel), "start the import job");
            // Set right after begin succeeds, so a cancel from here on also cancels the job in
            // Relativity.
            begun = true;
            await Expect(http.PostJsonAsync(job + "/end/", new JsonObject(), "finish setting up the import job", cancel), "finish setting up the import job");

            string state;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                var hit = await http.GetJsonAsync(job + "/sources/" + sourceId.ToString("D") + "/details", "check the import job", cancel);
                state = ObjectValues.String(hit?["Value"]?["State"]) ?? "Unknown";
                // JobLevelErrors are the reasons the file itself was refused.
                if (hit?["Value"]?["JobLevelErrors"] is JsonArray jobErrors && jobErrors.Count > 0)
                    foreach (var error in jobErrors.OfType<JsonObject>()) result.Errors.Add(ErrorText(error, what));
                // Both spellings of the canceled state are in the finished list, and the match
                // ignores case.
                if (Finished.Contains(state, StringComparer.OrdinalIgnoreCase)) break;

                progress?.Report(new ImportProgress(0, null, $"Relativity is loading the {what} ({Describe(state)})"));
                // The delay uses the client's time source and the caller's token, so a cancel ends
                // the wait at once.
                await Task.Delay(gw.Options.PollInterval, gw.Time, cancel);
            }

            long itemErrors = 0;
            if (state.Equals("CompletedWithItemErrors", StringComparison.OrdinalIgnoreCase) || state.Equals("Failed", StringComparison.OrdinalIgnoreCase))
                itemErrors = await ReadItemErrorsAsync(job + "/sources/" + sourceId.ToString("D") + "/itemerrors", what, result, cancel, documents);
            result.ItemErrors += itemErrors;

            // Failed and InvalidConfiguration both report nothing loaded, whatever the job counted
            // before it stopped.
            if (state.Equals("Failed", StringComparison.OrdinalIgnoreCase) || state.Equals("InvalidConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                // Gives a failed job at least one reason, so the result never reports a failure
                // with an empty error list.
                if (result.Errors.Count == 0) result.Errors.Add($"Relativity stopped the {what} load without saying why.");
                return new JobOutcome("Failed", 0);
            }
            // A job canceled on the other side is treated like the caller's own cancellation, so
            // the load stops before the images.
            if (state.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase)) throw new OperationCanceledException();

            // Loaded is what was sent less what was turned down; a total larger than the rows sent
            // gives zero, not a negative count.
            return new JobOutcome(state, Math.Max(0, expected - itemErrors));
        }
        catch (OperationCanceledException) when (begun)
        {
            // CancellationToken.None lets the cancel request go out even though the caller's token
            // has already fired.
            try { await http.PostJsonAsync(job + "/cancel/", new JsonObject(), "cancel the import job", CancellationToken.None); }
            catch (RelativityException) { /* the job's already gone on the other side — nothing more to do */ }
            throw;
        }
    }

    private static async Task Expect(Task<JsonNode?> call, string action)
    {
        var response = await call;
        // Only an explicit IsSuccess of false is an error; a response without that flag passes.
        if (response?["IsSuccess"] is JsonValue success && success.TryGetValue(out bool ok) && !ok)
        {
            var why = ObjectValues.String(response["ErrorMessage"]);
            var message = $"Couldn't {action}: " + (string.IsNullOrWhiteSpace(why) ? "Relativity turned it down." : $"Relativity said: {why}");
            throw new RelativityException(message, ObjectValues.String(response["ErrorCode"]) is { Length: > 0 } code ? $"Import Service error {code}" : null);
        }
    }

    /// <summary>
    /// Everything Relativity turned down, 200 at a time. For a documents load each row's line number
    /// in the load file is kept in <see cref="LoadResult.RejectedLines"/>, and every page is read;
    /// otherwise reading stops once the error list is full.
    /// </summary>
    /// <returns>How many the job says it turned down in all (the endpoint's own <c>TotalCount</c>).</returns>
    private async Task<long> ReadItemErrorsAsync(string path, string what, LoadResult result,
                                                 CancellationToken cancel, bool documents = false)
    {
        long total = 0;
        int start = 0;
        JsonArray? batch;
        do
        {
            var page = await gw.Http.GetJsonAsync($"{path}?start={start.ToString(CultureInfo.InvariantCulture)}&length={200.ToString(CultureInfo.InvariantCulture)}", "read the rows Relativity turned down", cancel);
            var value = page?["Value"];
            batch = value?["Errors"] as JsonArray ?? new JsonArray();
            // The largest TotalCount seen is kept, so a later page reporting less can't cut the
            // reading short.
            total = Math.Max(total, ObjectValues.Long(value?["TotalCount"]) ?? 0);
            foreach (var error in batch.OfType<JsonObject>())
            {
                result.Errors.Add(ErrorText(error, what));
                if (documents && ObjectValues.Long(error["LineNumber"]) is { } line && line > 0) result.RejectedLines.Add(line);
            }
            start += batch.Count;
        }
        while (batch.Count > 0 && start < total && (documents || result.Errors.Count < result.Errors.Limit));
        // If the endpoint reports fewer than were actually read, the count read wins.
        return Math.Max(total, start);
    }

    /// <summary>
    /// One problem with the load file or one of its rows, as Relativity put it: the row's worded
    /// reasons where it gives them, otherwise its own message, with the line number in front when
    /// there is one.
    /// </summary>
    private static string ErrorText(JsonObject error, string what)
    {
        var reasons = error["ErrorDetails"] is JsonArray details
            ? details.OfType<JsonObject>().Select(d => ObjectValues.String(d["ErrorMessage"])).Where(m => !string.IsNullOrWhiteSpace(m)).ToList()
            : [];
        // A row's detailed reasons are preferred over its general message; with neither, a stock
        // sentence is used.
        var message = reasons.Count > 0 ? string.Join(" ", reasons) : ObjectValues.String(error["ErrorMessage"]) ?? "Relativity turned this row down.";
        return ObjectValues.Long(error["LineNumber"]) is { } line and > 0
            ? $"{Capital(what)} load file, line {line:N0}: {message}"
            : message;
    }

    /// <summary>A job state in plain language.</summary>
    private static string Describe(string state) => state switch
    {
        "New" or "Configured" or "Scheduled" or "Idle" or "PendingCompletion_Scheduled" => "waiting to start",
        "Inserting" or "PendingCompletion_Inserting" or "PendingInserting" => "loading",
        "Paused" => "paused",
        _ => state,
    };

    /// <summary>The word with its first letter in upper case.</summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}

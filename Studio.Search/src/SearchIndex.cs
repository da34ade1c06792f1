/*
 * Keeps a Lucene full-text index inside the project file and answers queries with sorted project
 * row ids. Update is the only writer here: it reads the fingerprint stored for each live indexed
 * row, passes the project's documents through a bounded queue to worker tasks that re-sign each
 * one and add, replace or skip it, then deletes rows that have left the project. It commits format
 * version, index id, field names, time and project change as commit user data. Open gives a reader
 * that Refresh swaps under a lock whenever that data shows a newer or rebuilt index, and FindRows
 * updates first when the index is behind.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;
using Document = Studio.Core.Model.Document;
using Field = Studio.Core.Model.Field;
using LuceneDocument = Lucene.Net.Documents.Document;
using FieldStore = Lucene.Net.Documents.Field.Store;

namespace Studio.Search;

/// <summary>The full-text index kept inside a project file.</summary>
public sealed class SearchIndex : IDisposable
{
    /// <summary>
    /// Stored in every commit; Exists and Update compare against it, and any other value in the
    /// file makes Update rebuild from scratch.
    /// </summary>
    internal const string FormatVersion = "1";
    /// <summary>The field that holds every document's text and field values together.</summary>
    internal const string BodyField = QueryCompiler.Body;

    /// <summary>
    /// Shown when another IndexWriter already holds the Lucene write lock on this project file.
    /// </summary>
    internal const string BusyMessage = "The search index is being updated somewhere else (another window or the command line). Try again when that finishes.";
    /// <summary>
    /// Row id as an indexed, untokenized string, so one Term finds the single Lucene document to
    /// replace or delete for a row.
    /// </summary>
    private const string RowKey = "_row";
    /// <summary>
    /// Row id as numeric doc values, read back per segment by RowCollector and by Update when it
    /// loads known rows.
    /// </summary>
    private const string RowValue = "_rowv";
    /// <summary>
    /// Binary doc values holding the fingerprint from Sign; Update skips a document whose
    /// fingerprint has not changed.
    /// </summary>
    private const string Signature = "_sig";

    /// <summary>
    /// Owned by this instance from Open onward and released in Dispose after the reader.
    /// </summary>
    private readonly ProjectFileDirectory _directory;

    /// <summary>
    /// Replaced by Refresh and Reopen; always read or swapped while holding _gate.
    /// </summary>
    private DirectoryReader _reader;
    /// <summary>
    /// Guards every swap of _reader; Reopen takes it again from inside Refresh, which works because
    /// C# locks are reentrant.
    /// </summary>
    private readonly object _gate = new();

    private SearchIndex(string projectPath, ProjectFileDirectory directory, DirectoryReader reader)
    {
        ProjectPath = projectPath;
        _directory  = directory;
        _reader     = reader;
    }

    /// <summary>The project file the index belongs to.</summary>
    public string ProjectPath { get; }

    /// <summary>Whether the project file holds an index of the current format.</summary>
    public static bool Exists(string projectPath)
    {
        if (!File.Exists(projectPath)) return false;

        using var directory = ProjectFileDirectory.Open(projectPath, false);

        // A file whose tables exist but whose last commit carries another version counts as having
        // no index, so Open refuses it and Update rebuilds it.
        return directory.HasTables && Info(directory)?.Version == FormatVersion;
    }

    /// <summary>The size of the index inside the project file, or 0 if there is no file.</summary>
    public static long SizeInBytes(string projectPath)
    {
        if (!File.Exists(projectPath)) return 0;

        using var directory = ProjectFileDirectory.Open(projectPath, false);

        return directory.SizeInBytes;
    }

    /// <summary>The rows matching a query, bringing the index up to date first if it is behind the project.</summary>
    public static IReadOnlyList<long> FindRows(
        Project project, string query, CancellationToken cancel = default,
        IProgress<IndexProgress>? progress = null)
    {
        // Parsed once and reused by both the up-to-date search and the search after an update.
        var node = QueryParser.Parse(query);

        if (Exists(project.FilePath))
        {
            using var index = Open(project.FilePath);

            // Fast path: the index matches the project's latest change and document count, so no
            // update is needed.
            if (!index.IsBehind(project)) return index.Search(node, query).RowIds;
        }

        cancel.ThrowIfCancellationRequested();

        // A stopped update commits only part of the work, so the search is abandoned instead of
        // returning incomplete rows.
        if (Update(project.FilePath, progress, cancel).Stopped)
            throw new OperationCanceledException(cancel);

        using var fresh = Open(project.FilePath);

        return fresh.Search(node, query).RowIds;
    }

    /// <summary>Opens the file's index for searching; fails if the file has no index.</summary>
    public static SearchIndex Open(string projectPath)
    {
        // Normalised so ProjectPath is absolute whatever form the caller passed.
        projectPath = Path.GetFullPath(projectPath);

        if (!Exists(projectPath))
            throw new InvalidOperationException(
                "This project's text hasn't been indexed yet. Build the search index first.");

        // If reading fails the directory is disposed below; on success SearchIndex owns it and
        // Dispose releases it.
        var directory = ProjectFileDirectory.Open(projectPath, false);

        try
        {
            return new SearchIndex(projectPath, directory, DirectoryReader.Open(directory));
        }
        catch
        {
            directory.Dispose();

            throw;
        }
    }

    /// <summary>The number of indexed documents.</summary>
    public int DocumentCount { get { Refresh(); return _reader.NumDocs; } }

    /// <summary>The fields the index was built over.</summary>
    public IReadOnlyList<string> Fields { get { Refresh(); return Info(_reader)?.Fields ?? []; } }

    /// <summary>When the index was last brought up to date with the project.</summary>
    public DateTime? Updated { get { Refresh(); return Info(_reader)?.Updated; } }

    /// <summary>The project change the index was built to, or -1 if unknown.</summary>
    public long ProjectChange { get { Refresh(); return Info(_reader)?.Change ?? -1; } }

    /// <summary>True if the project has changed since the index was last built.</summary>
    public bool IsBehind(Project project) =>
        ProjectChange != LatestChange(project) || DocumentCount != project.Documents.Count;

    /// <summary>The id of the project's latest history entry, or 0 if there is none.</summary>
    internal static long LatestChange(Project project)
    {
        // Asks for just the newest entry; an empty history gives 0, which IsBehind then compares
        // with the stored change.
        var entries = project.History.Recent(1);

        return entries is { Count: >= 1 } ? entries[0].Id : 0;
    }

    /// <summary>Makes sure the reader matches the index as it is now in the file.</summary>
    private void Refresh()
    {
        lock (_gate)
        {
            // Reads the newest commit's data straight from the file, which can be ahead of what
            // _reader sees.
            var newer = Info(_directory);

            if (newer is null)
            {
                throw new InvalidOperationException(
                    "The search index is being built again. Search when it's finished.");
            }

            // A different id means Update rebuilt the index with a fresh id, so the old reader's
            // files cannot be reopened incrementally and a full open is needed.
            if (newer.Id != Info(_reader)?.Id)
            {
                Reopen();
                return;
            }

            DirectoryReader? changed;

            try
            {
                // Same index, possibly with newer commits: returns a new reader only if something
                // changed, otherwise null.
                changed = DirectoryReader.OpenIfChanged(_reader);
            }
            catch (IOException)
            {
                // If the incremental reopen hits file errors, a full open from a cleared cache is
                // tried instead.
                Reopen();

                return;
            }

            // Null means no new commit, so the current reader stays.
            if (changed is null) return;

            _reader.Dispose();
            _reader = changed;
        }
    }

    /// <summary>Reopens over whatever's now in the file, replacing the reader.</summary>
    private void Reopen()
    {
        lock (_gate)
        {
            // Drops anything the directory cached from the file so the new reader sees its current
            // contents.
            _directory.ClearCache();

            var read = DirectoryReader.Open(_directory);

            _reader.Dispose();
            _reader = read;
        }
    }

    /// <summary>Searches the index for a query.</summary>
    public SearchHits Search(string query) => Search(QueryParser.Parse(query), query);

    /// <summary>Searches the index for a parsed query.</summary>
    public SearchHits Search(QueryNode node, string? text = null)
    {
        try
        {
            return SearchOnce(node, text);
        }
        catch (IOException)
        {
            // One retry after a full reopen; a second IOException reaches the caller.
            Reopen();

            return SearchOnce(node, text);
        }
    }

    private SearchHits SearchOnce(QueryNode node, string? text)
    {
        Refresh();

        DirectoryReader reader;

        lock (_gate)
        {
            // Taken under the lock together with IncRef, so a Refresh on another thread may
            // dispose its own reference but cannot close this reader mid-search.
            reader = _reader;

            reader.IncRef();
        }

        try
        {
            // Compiled against the field names recorded in the current commit's data.
            var query    = new QueryCompiler(Fields).Compile(node);
            var searcher = new IndexSearcher(reader);

            var collector = new RowCollector();

            // Scores are ignored; the collector only gathers row ids, so every match counts
            // equally.
            searcher.Search(new ConstantScoreQuery(query), collector);

            // Segments and out-of-order collection give rows in no set order, so they are sorted
            // ascending by row id.
            collector.Rows.Sort();

            return new SearchHits(text ?? node.ToString(), collector.Rows, reader.NumDocs);
        }
        finally
        {
            // Releases the pin taken by IncRef; the reader closes once the last reference goes.
            reader.DecRef();
        }
    }

    /// <summary>Updates the index: only documents added, removed or changed since the last update are touched, unless <paramref name="rebuild"/> asks for a fresh index.</summary>
    public static IndexUpdateResult Update(string projectPath, IProgress<IndexProgress>? progress = null, CancellationToken cancel = default, bool rebuild = false)
    {
        var stopwatch = Stopwatch.StartNew();

        projectPath = Path.GetFullPath(projectPath);

        using var project = Project.Open(projectPath);

        var  fields = project.Fields.All;
        long total  = project.Documents.Count;
        var  change = LatestChange(project);

        using var directory = ProjectFileDirectory.Open(projectPath, true);

        var info = Info(directory);

        // An index written in another format cannot be updated in place, so the run becomes a
        // rebuild.
        if (info is not null && info.Version != FormatVersion) rebuild = true;

        // Clearing the tables also sets info to null, which below makes the writer CREATE and the
        // commit get a new id.
        if (rebuild && directory.ListAll().Length != 0)
        {
            directory.DropTables();
            directory.CreateTables();
            info = null;
        }

        // MaxThreads above 0 is clamped to the machine, e.g. 64 on 8 cores gives 8 workers; 0 or
        // less uses every core.
        var threads = Performance.MaxThreads > 0
            ? Math.Clamp(Performance.MaxThreads, 1, Environment.ProcessorCount)
            : Environment.ProcessorCount;

        // Each worker thread needs its own thread state in the writer, so MaxThreadStates follows
        // the worker count.
        var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, SearchAnalyzer.Instance)
        {
            OpenMode        = rebuild || info is null ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND,
            RAMBufferSizeMB = 256,
            MaxThreadStates = Math.Max(1, threads),
        };

        IndexWriter writer;

        try
        {
            writer = new IndexWriter(directory, config);
        }
        catch (LockObtainFailedException)
        {
            throw new InvalidOperationException(BusyMessage);
        }

        long indexed = 0, unchanged = 0, missing = 0, done = 0, lastReport = 0;
        long removed = 0;
        var  stopped = false;
        Exception? failure = null;
        Dictionary<long, string> known;
        HashSet<long> seen;

        try
        {
            // Row id to stored fingerprint for every live document; stays empty when the index is
            // being created.
            known = new Dictionary<long, string>();

            if (config.OpenMode != OpenMode.CREATE)
            {
                using var existing = DirectoryReader.Open(directory);

                foreach (var leaf in existing.Leaves)
                {
                    // Null live docs means the segment has no deletions; otherwise deleted
                    // documents are skipped so replaced rows keep only their newest fingerprint.
                    var live       = leaf.AtomicReader.LiveDocs;
                    var rows       = leaf.AtomicReader.GetNumericDocValues(RowValue);
                    var signatures = leaf.AtomicReader.GetBinaryDocValues(Signature);
                    var bytes      = new BytesRef();

                    for (var doc = 0; doc < leaf.AtomicReader.MaxDoc; doc++)
                    {
                        if (live is null || live.Get(doc))
                        {
                            signatures.Get(doc, bytes);
                            known[rows.Get(doc)] = bytes.Utf8ToString();
                        }
                    }
                }
            }

            seen = new HashSet<long>();

            // Bounded at 64 documents per worker, e.g. 512 for 8 threads, so reading the project
            // blocks when the workers fall behind instead of loading all documents at once.
            using var queue = new BlockingCollection<Document>(threads * 64);

            // LongRunning gives each worker a dedicated thread, since each one blocks on the queue
            // for the whole run.
            var workers = Enumerable.Range(0, threads)
                .Select(_ => Task.Factory.StartNew(Work, TaskCreationOptions.LongRunning))
                .ToArray();

            try
            {
                foreach (var document in project.Documents.All(DocumentParts.Files))
                {
                    // Stops feeding on cancel or on the first worker error; documents already
                    // queued are drained by the workers.
                    if (cancel.IsCancellationRequested) break;
                    if (failure is not null) break;

                    seen.Add(document.RowId);
                    queue.Add(document);
                }
            }
            finally
            {
                // CompleteAdding ends each worker's consuming loop once the queue is empty;
                // without it WaitAll would never return.
                queue.CompleteAdding();
                Task.WaitAll(workers);
            }

            // Reported only after all workers finish, so no writer call is still running; the
            // commit below is skipped.
            if (failure is not null)
                throw new IOException("The search index couldn't be built: " + failure.Message, failure);

            stopped = cancel.IsCancellationRequested;

            // After a cancel, seen lacks the rows never reached, so deleting by it would remove
            // rows that are still in the project.
            if (!stopped)
            {
                foreach (var row in known.Keys.Where(row => !seen.Contains(row)))
                {
                    writer.DeleteDocuments(new Term(RowKey, Key(row)));
                    removed++;
                }
            }

            var names = new List<string> { "DocID" };
            names.AddRange(fields.Select(field => field.Name));

            // The id is kept across incremental updates so open readers can use OpenIfChanged;
            // change is -1 after a cancel, so the commit does not claim the project's latest
            // change.
            writer.SetCommitData(new Dictionary<string, string>
            {
                ["version"] = FormatVersion,
                ["id"]      = info?.Id ?? Guid.NewGuid().ToString("N"),
                ["fields"]  = string.Join('\u001F', names),
                ["updated"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["change"]  = (stopped ? -1 : change).ToString(CultureInfo.InvariantCulture),
            });

            writer.Commit();

            // Runs on each worker thread, sharing known, the counters and the writer; failure
            // keeps only the first error.
            void Work()
            {
                foreach (var document in queue.GetConsumingEnumerable())
                {
                    // Items keep being taken after a cancel or error but are not processed, so the
                    // queue drains and the producer is never left blocked.
                    if (cancel.IsCancellationRequested || failure is not null) continue;

                    try
                    {
                        var (signature, isMissing) = Sign(document, fields);

                        if (isMissing) Interlocked.Increment(ref missing);

                        // Same row with an identical fingerprint: nothing is written and the
                        // document counts as unchanged.
                        if (known.TryGetValue(document.RowId, out var previous) && previous == signature)
                        {
                            Interlocked.Increment(ref unchanged);
                            Advance();
                            continue;
                        }

                        var built = Build(document, fields, signature);

                        // A row already indexed is replaced through its RowKey term; a new row is
                        // simply added.
                        if (previous is not null)
                            writer.UpdateDocument(new Term(RowKey, Key(document.RowId)), built);
                        else
                            writer.AddDocument(built);

                        Interlocked.Increment(ref indexed);
                        Advance();
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        // Only the first error is recorded; later errors are dropped because
                        // failure is no longer null.
                        Interlocked.CompareExchange(ref failure, error, null);
                    }
                }
            }

            // Counts a finished document and reports progress at most every 200 ms, plus always at
            // the last one, e.g. count 1000 of total 1000.
            void Advance()
            {
                var count = Interlocked.Increment(ref done);
                var now   = Environment.TickCount64;

                if (progress is null) return;

                if (count == total || now - Interlocked.Read(ref lastReport) > 200)
                {
                    Interlocked.Exchange(ref lastReport, now);
                    progress.Report(new IndexProgress(count, total,
                        Interlocked.Read(ref indexed), Interlocked.Read(ref unchanged), Interlocked.Read(ref missing)));
                }
            }
        }
        finally
        {
            writer.Dispose();
        }

        progress?.Report(new IndexProgress(done, total, indexed, unchanged, missing));

        return new IndexUpdateResult(total, indexed, unchanged, removed, missing, stopped, stopwatch.Elapsed);
    }

    /// <summary>Deletes a project's index, if it has one.</summary>
    public static void Delete(string projectPath)
    {
        if (!File.Exists(projectPath)) return;

        using var directory = ProjectFileDirectory.Open(projectPath, true);
        directory.DropTables();
    }

    /// <summary>
    /// Invariant formatting keeps the term identical in every culture, e.g. row 42 is always "42".
    /// </summary>
    private static string Key(long row) => row.ToString(CultureInfo.InvariantCulture);

    /// <summary>A fingerprint of a document's fields and linked text files, and whether any of those files is missing.</summary>
    private static (string Signature, bool Missing) Sign(Document doc, IReadOnlyList<Field> fields)
    {
        // The fingerprint covers each text file's path, length and last write time, the DocId and
        // every non-null field value, so changing any of them forces a re-index.
        var signer  = new Signer();
        var missing = false;

        // Blank paths are skipped in both Sign and Build, so they never affect the fingerprint or
        // the text.
        foreach (var file in doc.TextFiles)
        {
            if (string.IsNullOrWhiteSpace(file.Path)) continue;

            signer.Add(file.Path);

            var found = new FileInfo(file.Path);

            if (!found.Exists)
            {
                missing = true;
                signer.Add("missing");
            }
            else
            {
                signer.Add(found.Length.ToString(CultureInfo.InvariantCulture));
                signer.Add(found.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            }
        }

        signer.Add("\u0001" + doc.DocId);

        foreach (var field in fields)
        {
            var value = doc[field.Name];

            if (value is null) continue;

            signer.Add("\u0002" + field.Name);
            signer.Add(Show(value));
        }

        return (signer.ToString(), missing);
    }

    private static LuceneDocument Build(Document doc, IReadOnlyList<Field> fields, string signature)
    {
        // Row key, row value and fingerprint let later updates find, replace and compare this
        // document.
        var lucene = new LuceneDocument
        {
            new StringField(RowKey, Key(doc.RowId), FieldStore.YES),
            new NumericDocValuesField(RowValue, doc.RowId),
            new BinaryDocValuesField(Signature, new BytesRef(signature)),
        };

        // Texts of several files are joined with a blank line between them, in the order of
        // doc.TextFiles.
        var body = new StringBuilder();

        foreach (var file in doc.TextFiles)
        {
            if (string.IsNullOrWhiteSpace(file.Path) || !File.Exists(file.Path)) continue;

            try
            {
                var text = TextFiles.Read(file.Path);

                if (body.Length > 0) body.Append("\n\n");

                body.Append(text);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An empty fingerprint never matches, so the next update reads the text again.
                lucene.RemoveField(Signature);
                lucene.Add(new BinaryDocValuesField(Signature, new BytesRef(string.Empty)));
            }
        }

        // A document with no readable text gets no body field at all, only its field values.
        if (body.Length > 0)
            lucene.Add(new TextField("body", body.ToString(), FieldStore.YES));

        AddValue(lucene, "DocID", doc.DocId);

        foreach (var field in fields)
        {
            var value = doc[field.Name];

            if (value is not null) AddValue(lucene, field.Name, Show(value), value);
        }

        return lucene;
    }

    private static void AddValue(LuceneDocument lucene, string name, string text, object? value = null)
    {
        // An empty value adds no fields at all, so it can never be matched by value.
        if (text.Length == 0) return;

        lucene.Add(new TextField(QueryCompiler.TextField(name), text, FieldStore.YES));

        // The exact-match key keeps at most the first 300 characters, lowercased, e.g. a
        // 350-character value is keyed by its first 300.
        var key = text.Length > 300 ? text.Substring(0, 300) : text;

        lucene.Add(new StringField(QueryCompiler.KeyField(name), key.ToLowerInvariant(), FieldStore.YES));

        // Typed dates index directly; other values are tried as dates only when their text is at
        // most 40 characters.
        long? date = value switch
        {
            DateTime dateTime     => QueryCompiler.Date(dateTime),
            DateOnly day          => QueryCompiler.Date(day.ToDateTime(TimeOnly.MinValue)),
            DateTimeOffset offset => QueryCompiler.Date(offset.DateTime),
            _                     => text.Length > 40 ? null : QueryCompiler.Date(text),
        };

        if (date is { } ticks)
            lucene.Add(new Int64Field(QueryCompiler.DateField(name), ticks, FieldStore.YES));

        // Numeric types index directly; text is tried as a number only when it is at most 40
        // characters and did not already yield a date.
        double? number = value switch
        {
            long whole     => whole,
            int small      => small,
            decimal amount => (double)amount,
            double real    => real,
            _              => text.Length > 40 || date.HasValue ? null : QueryCompiler.Number(text),
        };

        if (number is { } quantity)
            lucene.Add(new DoubleField(QueryCompiler.NumberField(name), quantity, FieldStore.YES));
    }

    /// <summary>
    /// Gives one culture-independent text per value, used for both the fingerprint and the index,
    /// so the same value signs the same everywhere; a DateTime at midnight shows date only.
    /// </summary>
    private static string Show(object value) => value switch
    {
        string text              => text,
        string[] list            => string.Join("; ", list),
        bool flag                => flag ? "Yes" : "No",
        DateTime date            => date.TimeOfDay == TimeSpan.Zero
                                        ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                        : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _                        => value.ToString() ?? "",
    };

    /// <summary>
    /// Null when the directory is empty, holds no index, or cannot be read; otherwise the last
    /// listed commit's data.
    /// </summary>
    private static IndexInfo? Info(Lucene.Net.Store.Directory dir)
    {
        try
        {
            if (dir.ListAll().Length == 0 || !DirectoryReader.IndexExists(dir)) return null;

            var commits = DirectoryReader.ListCommits(dir);

            return commits.Count == 0 ? null : Info(commits[commits.Count - 1].UserData);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static IndexInfo? Info(DirectoryReader reader) => Info(reader.IndexCommit.UserData);

    /// <summary>
    /// Data without a "version" key yields null and counts as no index; a missing or unparsable
    /// time gives null and a missing change gives -1.
    /// </summary>
    private static IndexInfo? Info(IDictionary<string, string>? data)
    {
        if (data is null || !data.TryGetValue("version", out var version)) return null;

        var fields = data.TryGetValue("fields", out var joined) && joined.Length > 0
            ? joined.Split('\u001F')
            : Array.Empty<string>();

        DateTime? updated = data.TryGetValue("updated", out var stamp)
            && DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when)
                ? when
                : null;

        var change = data.TryGetValue("change", out var number)
            && long.TryParse(number, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : -1L;

        return new IndexInfo(version, data.TryGetValue("id", out var id) ? id : null, fields, updated, change);
    }

    public void Dispose()
    {
        // The reader is disposed under the lock so no search can pin it at the same moment, and
        // before the directory it reads from.
        lock (_gate)
        {
            _reader.Dispose();
        }

        _directory.Dispose();
    }

    /// <summary>
    /// Gathers the row id of each match from the RowValue doc values of the current segment.
    /// </summary>
    private sealed class RowCollector : ICollector
    {
        private NumericDocValues? _rows;

        public List<long> Rows { get; } = new();

        /// <summary>
        /// Row order doesn't matter here because SearchOnce sorts the rows afterwards.
        /// </summary>
        public bool AcceptsDocsOutOfOrder => true;

        public void SetScorer(Scorer scorer)
        {
        }

        public void Collect(int doc)
        {
            // A segment without RowValue doc values leaves _rows null, so its matches add nothing.
            if (_rows is not null) Rows.Add(_rows.Get(doc));
        }

        public void SetNextReader(AtomicReaderContext context)
        {
            _rows = context.AtomicReader.GetNumericDocValues(RowValue);
        }
    }

    /// <summary>A 64-bit FNV-1a hash over the parts added, each followed by a separator.</summary>
    private sealed class Signer
    {
        /// <summary>
        /// Starts from the standard 64-bit FNV-1a offset basis; each character is XORed in and then
        /// multiplied by the FNV prime.
        /// </summary>
        private ulong _hash = 14695981039346656037ul;

        public void Add(string text)
        {
            foreach (var c in text)
            {
                _hash ^= c;
                _hash *= 1099511628211ul;
            }

            // The separator after each part makes Add("ab") then Add("c") hash differently from
            // Add("a") then Add("bc").
            _hash ^= 0xFFFF;
            _hash *= 1099511628211ul;
        }

        public override string ToString() => _hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parsed form of a commit's user data; Change is -1 when the change was unknown or the update
    /// stopped.
    /// </summary>
    private sealed record IndexInfo(string Version, string? Id, IReadOnlyList<string> Fields, DateTime? Updated, long Change);
}

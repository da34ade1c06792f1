using System.Collections.Concurrent;
using System.Diagnostics;
using Studio.Core;
using Studio.Core.Storage;

namespace Studio.Search.Analytics;

/// <summary>
/// Finds the entries of a project that say the same thing over and over, and
/// keeps the answer as analytics fields. Pick similarity threshold from 0.5 to 1.
/// </summary>
public static class NearDuplicates
{
    /// <param name="rows">The entries to look at, or <c>null</c> for all of them.</param>
    /// <param name="threshold">How closely two entries have to agree, from 0.5 to 1.</param>
    /// <param name="minWords">Entries with fewer words than this are not compared.</param>
    public static NearDupeSummary Run(string projectPath, IReadOnlyCollection<long>? rows,
        double threshold = 0.9, int minWords = 10,
        IProgress<AnalyticsProgress>? progress = null, CancellationToken cancel = default)
    {
        if (threshold is < 0.5 or > 1.0)
            throw new ArgumentOutOfRangeException(nameof(threshold),
                "Pick a similarity between 50% and 100%.");

        var timer = Stopwatch.StartNew();
        using var project = Project.Open(projectPath);

        // A set passed in is used as it is; any other collection is copied into one for the
        // lookups below.
        var wanted = rows is null ? null : rows as IReadOnlySet<long> ?? rows.ToHashSet();

        var rowIds = new List<long>();
        var docIds = new List<string>();
        var texts  = new List<string[]>();
        foreach (var document in project.Documents.All(DocumentParts.Text))
        {
            cancel.ThrowIfCancellationRequested();
            if (wanted is not null && !wanted.Contains(document.RowId)) continue;
            rowIds.Add(document.RowId);
            docIds.Add(document.DocId);
            texts.Add(document.TextFiles.Select(f => f.Path).ToArray());
        }
        int n = rowIds.Count;

        var signatures = new NearDupeSignature[n];
        var keys = new string[n];
        var fresh = new bool[n];                    // signed this run, not reused
        var cache = new ConcurrentDictionary<int, uint[]>();   // kept for comparing later in this run
        long cached = 0;
        const long CacheBudget = 40_000_000;

        var kept = SignatureCache.Load(projectPath);
        long done = 0;
        long lastReport = 0;

        // A signature is kept under the key of the text files it was made from, so an
        // entry is signed again only when its text has changed. Each worker writes only
        // its own slots of the arrays.
        Parallel.For(0, n, new ParallelOptions { CancellationToken = cancel, MaxDegreeOfParallelism = Threads }, i =>
        {
            keys[i] = SignatureCache.Key(texts[i]);
            if (kept.TryGetValue(rowIds[i], out var old) && old.Key == keys[i])
                signatures[i] = old.Signature;
            else
            {
                // An entry with no text files gets an empty hash list and is signed rather than
                // read.
                uint[] hashes = texts[i].Length == 0
                    ? System.Array.Empty<uint>()
                    : AnalyticsText.WordHashes(AnalyticsText.Read(texts[i]), int.MaxValue);
                signatures[i] = NearDuplicateFinder.Sign(hashes);
                fresh[i] = true;
                // Only texts that will be compared are kept, and no text over 20,000 hashes, since
                // the comparison reads at most 20,000; hashes past the budget are counted but the
                // array is dropped.
                if (hashes.Length >= minWords && hashes.Length <= 20_000
                    && Interlocked.Add(ref cached, hashes.Length) <= CacheBudget)
                    cache[i] = hashes;
            }
            long now = Interlocked.Increment(ref done);
            long tick = Environment.TickCount64;
            // Progress is reported at most every 200 ms; two workers can pass the check together
            // and both report, which only means an extra report.
            if (tick - Interlocked.Read(ref lastReport) > 200)
            {
                Interlocked.Exchange(ref lastReport, tick);
                progress?.Report(new("Reading the text", now, n));
            }
        });

        // Save the read fingerprints, and drop records of entries deleted since.
        progress?.Report(new("Keeping the fingerprints", 0, 0));
        // Only fresh signatures are written; reused ones are already stored under the same key,
        // and Save also drops records of entries no longer in the documents table.
        SignatureCache.Save(projectPath, Enumerable.Range(0, n).Where(i => fresh[i])
            .Select(i => (rowIds[i], keys[i], signatures[i])));

        // Keep the judgement each pair was reached with, so entries that did not
        // change are not read again on the next run.
        var memory = new PairMemory(rowIds, fresh, SignatureCache.LoadPairs(projectPath));

        uint[] ReadText(int i) => AnalyticsText.WordHashes(AnalyticsText.Read(texts[i]), 20_000);

        var placements = NearDuplicateFinder.Group(signatures, i =>
            cache.TryGetValue(i, out var hashes) ? hashes : ReadText(i),
            threshold, minWords,
            new SyncProgress((p) => progress?.Report(new("Comparing", p.Done, p.Total))), cancel,
            needed =>
            {
                // The entries about to be compared. The ones whose text was kept from
                // the word count stay in memory; the rest are read now, in parallel,
                // so that no thread stops to wait for a disk.
                var missing = needed.Where(i => !cache.ContainsKey(i)).ToList();
                long read = 0;
                // The report clock is reset so the first batch of this stage reports at once
                // instead of waiting on the time left from the signing stage.
                lastReport = 0;
                Parallel.ForEach(missing, new ParallelOptions { CancellationToken = cancel,
                    MaxDegreeOfParallelism = Threads },
                    i =>
                    {
                        // A cheap check before reading: once the budget is spent, nothing more is
                        // fetched into the cache, and the comparison reads the text itself when it
                        // needs it.
                        if (Interlocked.Read(ref cached) <= CacheBudget)
                        {
                            var fetched = ReadText(i);
                            // The add is counted even when it overshoots, so a later worker sees
                            // the spent budget; the entry that overshoots is not kept, and the
                            // cache stays within 40,000,000 hashes.
                            if (Interlocked.Add(ref cached, fetched.Length) <= CacheBudget)
                                cache[i] = fetched;
                        }
                        long now = Interlocked.Increment(ref read);
                        long tick = Environment.TickCount64;
                        if (tick - Interlocked.Read(ref lastReport) > 200)
                        {
                            Interlocked.Exchange(ref lastReport, tick);
                            progress?.Report(new("Reading the text to compare", now, missing.Count));
                        }
                    });
            }, memory);
        // The kept hashes are released before the results are saved and the fields written.
        cache.Clear();
        progress?.Report(new("Keeping the results", 0, 0));
        SignatureCache.SavePairs(projectPath, memory.Learned);

        // Add the fields where they are missing.
        progress?.Report(new("Getting the fields ready", 0, 0));
        var fields = AnalyticsFields.EnsureNearDupe(project);

        progress?.Report(new("Saving", 0, 0));
        var sizes = new Dictionary<int, long>();
        foreach (var placement in placements)
            if (placement.Pivot >= 0)
                sizes[placement.Pivot] = sizes.GetValueOrDefault(placement.Pivot) + 1;

        var edits = new List<(long RowId, string Field, object? Value)>(n * 4);
        long shared = 0;
        for (int i = 0; i < n; i++)
        {
            var placement = placements[i];
            // A negative pivot means the entry belongs to no group.
            if (placement.Pivot < 0)
            {
                // Keep none of the fields on an entry outside any group, so it is not
                // found in one.
                foreach (string id in fields.All)
                    edits.Add((rowIds[i], id, null));
                continue;
            }
            shared++;
            string group = docIds[placement.Pivot];
            edits.Add((rowIds[i], fields.Group, group));
            edits.Add((rowIds[i], fields.Pivot, placement.Pivot == i));
            // The similarity is stored as a whole percentage, rounded down; the 1e-9 keeps a value
            // such as 0.29 stored just below it from landing on 28.
            edits.Add((rowIds[i], fields.Similarity, (long)System.Math.Floor(placement.Similarity * 100 + 1e-9)));
            // The group size counts every entry placed under this lead, the lead included, so a
            // lead with two copies stores 3 on all three.
            edits.Add((rowIds[i], fields.Count, sizes[placement.Pivot]));
        }
        cancel.ThrowIfCancellationRequested();
        // With no entries there is nothing to write, and the saved count is then 0.
        var result = edits.Count == 0 ? null : project.Edits.SetCells(edits,
            action: "Found near-duplicates");

        // Compared entries are those with at least minWords words; the groups are the distinct
        // leads.
        var summary = new NearDupeSummary(n, signatures.LongCount(s => s.Words >= minWords),
            sizes.Count, shared, result?.Values ?? 0, timer.Elapsed);
        project.History.Add("Found near-duplicates", $"{summary.Describe()} At least {threshold:0%} alike.");
        return summary;
    }

    /// <summary>
    /// A setting of zero or less uses every processor; otherwise the setting is held between 1 and
    /// the processor count.
    /// </summary>
    private static int Threads => Performance.MaxThreads <= 0
        ? Environment.ProcessorCount
        : System.Math.Clamp(Performance.MaxThreads, 1, Environment.ProcessorCount);

    /// <summary>Reports at once, on the thread that reports.</summary>
    private sealed class SyncProgress : IProgress<(long Done, long Total)>
    {
        private readonly Action<(long Done, long Total)> _report;

        public SyncProgress(Action<(long Done, long Total)> report)
        {
            _report = report;
        }

        public void Report((long Done, long Total) value) => _report(value);
    }
}

/// <summary>
/// The judgements kept from an earlier run, for the pairs that were read, entry by
/// entry, to decide. On the next run the pairs between entries that did not change
/// are answered from here instead of being read again.
/// </summary>
public sealed class PairMemory
{
    private readonly Dictionary<(long, long), (double Similarity, double Minimum)> _known;
    private readonly bool[] _changed;
    private readonly ConcurrentDictionary<(long, long), (double, double)> _learned = new();

    public PairMemory(IReadOnlyList<long> rowIds, bool[] changed,
        Dictionary<(long, long), (double Similarity, double Minimum)> known)
    {
        RowIds = rowIds;
        _changed = changed;
        _known = known;
    }

    /// <summary>The entries, in row order, the indices below refer to.</summary>
    public IReadOnlyList<long> RowIds { get; }

    /// <summary>Whether this entry's text has changed since last time.</summary>
    public bool Changed(int doc) => _changed[doc];

    private (long, long) Key(int a, int b)
    {
        long x = RowIds[a], y = RowIds[b];
        // The pair key is ordered by row id, so a and b give the same key whichever way round they
        // are asked.
        return x < y ? (x, y) : (y, x);
    }

    /// <summary>
    /// What is known about this pair from an earlier run, or <c>null</c> if either
    /// entry has changed or nothing was kept for it. A pair kept without a similarity
    /// is answered with <c>0</c> only while the threshold is no lower than the minimum
    /// it was kept with.
    /// </summary>
    public double? Recall(int a, int b, double threshold)
    {
        // A judgement is trusted only when neither entry was re-signed this run.
        if (_changed[a] || _changed[b]) return null;
        if (!_known.TryGetValue(Key(a, b), out var known)) return null;
        // A stored similarity above zero is a measured value and holds at any threshold.
        if (known.Similarity > 0) return known.Similarity;
        // A pair kept with no similarity was only ruled out below its minimum, so the answer 0
        // holds only while the threshold has not dropped under that minimum; the 1e-9 absorbs
        // rounding, so a threshold of 0.9 still matches a kept minimum of 0.9000000001.
        return threshold + 1e-9 >= known.Minimum ? 0 : null;
    }

    /// <summary>Remember this pair, with its similarity and minimum, for the next run.</summary>
    public void Learn(int a, int b, double similarity, double minimum)
        => _learned[Key(a, b)] = (similarity, minimum);

    /// <summary>Everything this run has learned, for keeping.</summary>
    public IEnumerable<(long A, long B, double Similarity, double Minimum)> Learned
        => _learned.Select(p => (p.Key.Item1, p.Key.Item2, p.Value.Item1, p.Value.Item2));
}

/// <summary>
/// Word counts and fingerprints, kept in the project file between runs so that an
/// entry whose text files have not changed is not read again.
/// <para>
/// The key carries the size and time of each text file as well as its path, so a
/// changed file behind an unchanged path is seen.
/// </para>
/// </summary>
internal static class SignatureCache
{
    private const string Version = "1";

    public static string Key(IReadOnlyList<string> paths)
    {
        // The version leads the key, so changing it makes every kept signature miss and be signed
        // again.
        var sb = new System.Text.StringBuilder(Version);
        foreach (string path in paths)
        {
            sb.Append('|').Append(path);
            var info = new System.IO.FileInfo(path);
            // Size and write time go into the key, and a missing file is marked with a dash, so a
            // file that appears, vanishes or changes gives a new key.
            sb.Append(info.Exists
                ? $":{info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                : ":-");
        }
        return sb.ToString();
    }

    // The tables are created the first time either is used, so no existing project
    // needs anything done to it.
    private static Microsoft.Data.Sqlite.SqliteConnection Open(string projectPath)
    {
        var connection = new Microsoft.Data.Sqlite.SqliteConnection(
            new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = projectPath,
                Mode       = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
                Pooling    = false, DefaultTimeout = 120,
            }.ToString());
        connection.Open();

        using var setup = connection.CreateCommand();
        setup.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS analytics_minhash (
                document_id INTEGER PRIMARY KEY,
                source      TEXT NOT NULL,
                words       INTEGER NOT NULL,
                hashes      BLOB NOT NULL
            );
            CREATE TABLE IF NOT EXISTS analytics_neardupe_pairs (
                a          INTEGER NOT NULL,
                b          INTEGER NOT NULL,
                similarity REAL NOT NULL,
                minimum    REAL NOT NULL,
                PRIMARY KEY (a, b)
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS analytics_neardupe_pairs_b ON analytics_neardupe_pairs(b);
            """;
        setup.ExecuteNonQuery();
        return connection;
    }

    public static Dictionary<long, (string Key, NearDupeSignature Signature)> Load(string projectPath)
    {
        var map = new Dictionary<long, (string, NearDupeSignature)>();
        try
        {
            using var connection = Open(projectPath);
            using var select = connection.CreateCommand();
            select.CommandText = "SELECT document_id, source, words, hashes FROM analytics_minhash";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var blob = (byte[])reader.GetValue(3);
                // A record of any other length than 128 four-byte hashes is skipped, and that
                // entry is signed again.
                if (blob.Length != 512) continue;         // a different record size
                var hashes = new uint[128];
                System.Buffer.BlockCopy(blob, 0, hashes, 0, blob.Length);
                map[reader.GetInt64(0)] = (reader.GetString(1), new NearDupeSignature(reader.GetInt32(2), hashes));
            }
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
        return map;
    }

    /// <summary>The judgements kept from earlier runs, keyed by the pair.</summary>
    public static Dictionary<(long, long), (double Similarity, double Minimum)> LoadPairs(string projectPath)
    {
        var map = new Dictionary<(long, long), (double, double)>();
        try
        {
            using var connection = Open(projectPath);
            using var select = connection.CreateCommand();
            select.CommandText = "SELECT a, b, similarity, minimum FROM analytics_neardupe_pairs";
            using var reader = select.ExecuteReader();
            while (reader.Read())
                map[(reader.GetInt64(0), reader.GetInt64(1))] =
                    (reader.GetDouble(2), reader.GetDouble(3));
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
        return map;
    }

    /// <summary>
    /// Adds what the run learned to the kept judgements, after dropping those of
    /// entries that no longer exist.
    /// </summary>
    public static void SavePairs(string projectPath,
        IEnumerable<(long A, long B, double Similarity, double Minimum)> learned)
    {
        try
        {
            using var connection = Open(projectPath);
            using var transaction = connection.BeginTransaction();
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                // Judgements naming an entry that no longer exists are dropped before this run's
                // are added.
                clear.CommandText = "DELETE FROM analytics_neardupe_pairs WHERE a NOT IN (SELECT id FROM documents) OR b NOT IN (SELECT id FROM documents);";
                clear.ExecuteNonQuery();
            }
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT OR REPLACE INTO analytics_neardupe_pairs(a, b, similarity, minimum) VALUES ($a, $b, $s, $m)";
            var pa = insert.Parameters.Add("$a", Microsoft.Data.Sqlite.SqliteType.Integer);
            var pb = insert.Parameters.Add("$b", Microsoft.Data.Sqlite.SqliteType.Integer);
            var ps = insert.Parameters.Add("$s", Microsoft.Data.Sqlite.SqliteType.Real);
            var pm = insert.Parameters.Add("$m", Microsoft.Data.Sqlite.SqliteType.Real);
            foreach (var (a, b, similarity, minimum) in learned)
            {
                pa.Value = a; pb.Value = b; ps.Value = similarity; pm.Value = minimum;
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
    }

    public static void Save(string projectPath, IEnumerable<(long RowId, string Key, NearDupeSignature Signature)> items)
    {
        try
        {
            using var connection = Open(projectPath);
            using var transaction = connection.BeginTransaction();

            // A record is dropped with its entry, or it would sit there for good.
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM analytics_minhash WHERE document_id NOT IN (SELECT id FROM documents)";
                clear.ExecuteNonQuery();
            }

            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT OR REPLACE INTO analytics_minhash(document_id, source, words, hashes) VALUES ($id, $src, $w, $h)";
            var pid = insert.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Integer);
            var psrc = insert.Parameters.Add("$src", Microsoft.Data.Sqlite.SqliteType.Text);
            var pw = insert.Parameters.Add("$w", Microsoft.Data.Sqlite.SqliteType.Integer);
            var ph = insert.Parameters.Add("$h", Microsoft.Data.Sqlite.SqliteType.Blob);

            using var drop = connection.CreateCommand();
            drop.Transaction = transaction;
            drop.CommandText = "DELETE FROM analytics_neardupe_pairs WHERE a = $id OR b = $id";
            var pdrop = drop.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Integer);

            foreach (var (rowId, key, signature) in items)
            {
                var blob = new byte[signature.Hashes.Length * 4];
                System.Buffer.BlockCopy(signature.Hashes, 0, blob, 0, blob.Length);
                pid.Value = rowId; psrc.Value = key; pw.Value = signature.Words; ph.Value = blob;
                // A judgement about an entry means nothing once the entry has been read again.
                pdrop.Value = rowId;
                drop.ExecuteNonQuery();
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
    }
}

using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Studio.Formats;

namespace Studio.Processing;

/// <summary>
/// The sorted SHA-1 list taken from NIST's RDS. One hash followed by another, binary order, so a lookup is a search and not a hash table that doesn't fit in memory.
///
/// The file has a sixteen-byte header: the eight bytes IDWBNIST, then the count. Everything after the header is the hashes, 20 bytes each, sorted. Opening it maps the file read-only.
/// </summary>
public sealed class NistList : IDisposable
{
    private const string Magic = "IDWBNIST";
    private const int HeaderSize = 16, HashSize = 20;

    /// <summary>Where NIST publishes the current release, for the case where Valvarex doesn't have one yet.</summary>
    public const string DownloadPage = "https://www.nist.gov/itl/ssd/software-quality-group/national-software-reference-library-nsrl/nsrl-download/current-rds";

    private readonly MemoryMappedFile? _map;
    private readonly MemoryMappedViewAccessor? _view;

    /// <summary>Where the NIST list is kept: under the user's local application data, which needs no administrator rights for writing.</summary>
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "NIST");

    /// <summary>The list's file in that folder.</summary>
    public static string DefaultPath => Path.Combine(DefaultFolder, "nist-sha1.bin");

    /// <summary>The given path, or the default one when none is given.</summary>
    public static string PathOrDefault(string? path) => string.IsNullOrWhiteSpace(path) ? DefaultPath : path;

    /// <summary>The note about a list sits beside it, as .json.</summary>
    private static string InfoPath(string listPath) => Path.ChangeExtension(listPath, ".json");

    /// <summary>Hashes in it, as the header counts them.</summary>
    public long Count { get; }

    /// <summary>Where the list came from, or Unknown when no note was written beside it.</summary>
    public NistListInfo Info { get; }

    /// <summary>Path the .bin is at.</summary>
    public string Path_ { get; }

    private NistList(string path)
    {
        Path_ = path;
        var n = new FileInfo(path).Length;

        using (var f = File.OpenRead(path))
        {
            var h = new byte[HeaderSize];
            f.ReadExactly(h);
            if (Encoding.ASCII.GetString(h, 0, 8) != Magic)
                throw new InvalidDataException("This isn't a NIST list made by Valvarex.");
            Count = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(8));
        }
        // This only checks that the file isn't too short. Check is the one that refuses extra
        // bytes and disorder.
        if (HeaderSize + Count * HashSize > n)
            throw new InvalidDataException("The NIST list is cut short. Add it again.");

        Info = ReadInfo(path) ?? new NistListInfo("Unknown", "", File.GetLastWriteTimeUtc(path), Count);
        // An empty list maps nothing, since a file of only a header has no hashes to view; _view
        // stays null and every lookup has to allow for that.
        if (Count > 0)
        {
            _map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            _view = _map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        }
    }

    public static NistList Open(string? path = null) => new(PathOrDefault(path));

    /// <summary>What this list came from and when, or null when Import never ran - a list copied in by hand, rather than made here.</summary>
    public static NistListInfo? ReadInfo(string? path = null)
    {
        var p = InfoPath(PathOrDefault(path));
        if (!File.Exists(p)) return null;
        // A note that isn't valid JSON is treated like no note, so the list still opens with Info
        // set to Unknown.
        try { return JsonSerializer.Deserialize<NistListInfo>(File.ReadAllText(p)); }
        catch (JsonException) { return null; }
    }

    /// <summary>Whether the SHA-1 (hex) is on the list: a binary search over the sorted hashes.</summary>
    public bool Contains(string sha1)
    {
        if (_view == null || !Key.TryParse(sha1, out var wanted)) return false;
        var b = new byte[HashSize];
        long low = 0, high = Count - 1;
        while (low <= high)
        {
            var mid = low + (high - low) / 2;
            _view.ReadArray(HeaderSize + mid * HashSize, b, 0, HashSize);
            var order = Key.Read(b).CompareTo(wanted);
            if (order == 0) return true;
            if (order < 0) low = mid + 1; else high = mid - 1;
        }
        return false;
    }

    public void Dispose()
    {
        _view?.Dispose();
        _map?.Dispose();
    }

    /// <summary>
    /// The list out of what NIST publishes, as a database, a hash list or a list already in the format this reads. A zip with the one in it is taken apart first: this takes the largest database out of it, or failing that the largest hash list, and works on that.
    ///
    /// What's kept is every SHA-1 in the file, with duplicates dropped.
    /// </summary>
    public static NistListInfo Import(string source, string? target = null,
        IProgress<(long, string)>? progress = null, CancellationToken cancel = default) => Import([source], target, progress, cancel);

    /// <summary>
    /// <para>The list out of one or more NIST files - databases, hash lists or lists of ours, each possibly in a zip. The hashes of all of them go in together.</para>
    /// <para>An SQL update that takes files out or changes them is refused.</para>
    /// <para>Everything is written to <paramref name="target"/>.new and only made the list if every step went through, so what's there stays until it's replaced.</para>
    /// </summary>
    public static NistListInfo Import(IReadOnlyList<string> sources, string? target = null,
        IProgress<(long, string)>? progress = null, CancellationToken cancel = default, string? version = null)
    {
        if (sources.Count == 0) throw new ArgumentException("Give at least one NIST file.", nameof(sources));
        target = PathOrDefault(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var sourceName = string.Join(" + ", sources.Select(Path.GetFileName));
        version ??= sources.Select(VersionFrom).FirstOrDefault(v => v.Length > 0) ?? "";

        if (sources.Count == 1 && IsOurs(sources[0]))
        {
            // Already in the format. Checking it reads it through and that's what the check is worth.
            progress?.Report((0, "Checking the list"));
            var n = Check(sources[0]);
            // Copying to .new and then going through Keep replaces the list the same way a built
            // one does.
            File.Copy(sources[0], target + ".new", true);
            return Keep(target, new(sourceName, version, DateTime.UtcNow, n));
        }

        using var collector = new Collector();
        long entries;
        var extracted = new List<string>();  // unpacked from zips, removed after
        try
        {
            foreach (var given in sources)
            {
                cancel.ThrowIfCancellationRequested();
                var path = given;
                // The extension alone decides whether to unpack. Other files are told apart by
                // their first bytes further down.
                if (Path.GetExtension(given).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var zip = System.IO.Compression.ZipFile.OpenRead(given);
                    // A database is preferred to a text list; among several of the same kind, the
                    // largest is taken. A .schema.sql holds no rows, so it is passed over.
                    var entry = zip.Entries.Where(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                                   .OrderByDescending(e => e.Length).FirstOrDefault()
                             ?? zip.Entries.Where(e => e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                                                    || e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                                                    || e.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase) && !e.Name.EndsWith(".schema.sql", StringComparison.OrdinalIgnoreCase))
                                   .OrderByDescending(e => e.Length).FirstOrDefault()
                             ?? throw new InvalidDataException("The zip has no NIST database (.db) or hash list (.txt) in it.");
                    // Unpacking next to the target puts the large temporary file on the same disk
                    // as the list that will be written.
                    path = Path.Combine(Path.GetDirectoryName(target)!, "unpacking-" + entry.Name);
                    extracted.Add(path);
                    progress?.Report((collector.Total, $"Unpacking {entry.Name} ({entry.Length / 1048576.0:N0} MB)"));
                    entry.ExtractToFile(path, true);
                }
                if (IsOurs(path))
                    ReadOurs(path, collector, cancel);
                else if (IsSqlite(path))
                    ReadDatabase(path, collector, progress, cancel);
                else
                    ReadText(path, collector, progress, cancel);
                foreach (var p in extracted) try { File.Delete(p); } catch (IOException) { }
            }

            progress?.Report((collector.Total, "Sorting"));
            entries = collector.WriteSorted(target + ".new", cancel);
            return Keep(target, new(sourceName, version, DateTime.UtcNow, entries));
        }
        finally
        {
            // A working list and what was unpacked, whether it got as far as a new one or not.
            foreach (var p in extracted) try { File.Delete(p); } catch (IOException) { }
            // After Keep has moved .new into place this finds nothing; it only clears a
            // half-written list left by a failure or a cancel.
            try { File.Delete(target + ".new"); } catch (IOException) { }
        }
    }

    /// <summary>Makes the .new file the list and writes the note about it beside it.</summary>
    internal static NistListInfo Keep(string target, NistListInfo info)
    {
        // Replacing with a move leaves the old list whole until the new one takes its place. While
        // a job has the old one mapped, the move fails, and that gets a clearer message.
        try { File.Move(target + ".new", target, true); }
        catch (IOException e) when (File.Exists(target))
        {
            throw new IOException("The NIST list is in use by a processing job. Try again when it has finished.", e);
        }
        // The note is written only after the move, so a failed move leaves the old note with the
        // old list.
        File.WriteAllText(InfoPath(target), JsonSerializer.Serialize(info));
        return info;
    }

    /// <summary>Whether the file is one of ours and can be taken as it stands. Only its first bytes are looked at.</summary>
    public static bool IsOurs(string path)
    {
        using var f = File.OpenRead(path);
        var h = new byte[8];
        return f.Read(h) == 8 && Encoding.ASCII.GetString(h) == Magic;
    }

    /// <summary>
    /// Checks that what's on disk is what the header claims about it, and that the hashes sort: the list is far too large to prove against each time it's used, so a backup or a disk that dropped some bytes would otherwise only show up as wrong lookups. Here the wrong length or a hash that isn't greater than the one before it are refused.
    /// </summary>
    public static long Check(string path, CancellationToken cancel = default)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var h = new byte[HeaderSize];
        if (f.Read(h) != HeaderSize || Encoding.ASCII.GetString(h, 0, 8) != Magic)
            throw new InvalidDataException("This isn't a NIST list made by Valvarex.");
        var n = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(8));
        // The length must match exactly, while opening the list only checks that it isn't too
        // short.
        if (n < 0 || f.Length != HeaderSize + n * HashSize)
            throw new InvalidDataException("The NIST list is cut short or has extra bytes. Download it again.");

        var prev = new byte[HashSize];
        var cur = new byte[1_000_000];  // a multiple of the hash size
        long at = 0;
        int got;
        while ((got = f.Read(cur)) > 0)
        {
            if (got % HashSize != 0)
            {
                // A read may stop partway through a hash. Reading the rest of it keeps every hash
                // whole inside the buffer, which only works because 1,000,000 is a multiple of 20.
                f.ReadExactly(cur, got, HashSize - got % HashSize);
                got += HashSize - got % HashSize;
            }
            for (int i = 0; i < got; i += HashSize)
            {
                var key = cur.AsSpan(i, HashSize);
                // Requiring each hash to be strictly greater also refuses duplicates, not only
                // disorder.
                if (at > 0 && key.SequenceCompareTo(prev) <= 0)
                    throw new InvalidDataException("The NIST list is out of order. Download it again.");
                key.CopyTo(prev);
                at++;
            }
            cancel.ThrowIfCancellationRequested();
        }
        return n;
    }

    // A release's version, for the note, from a name the source usually still has it in.
    private static string VersionFrom(string source)
    {
        // Matches a four-digit, dot, two-digit release number with an optional third part, such as
        // 2024.03.1. The first one in the file name wins.
        var m = Regex.Match(Path.GetFileName(source), @"(\d{4}\.\d{2}(\.\d+)?)");
        return m.Success ? m.Value : "";
    }

    private static void ReadOurs(string path, Collector collector, CancellationToken cancel)
    {
        using var input = Open(path);
        var key = new byte[HashSize];
        for (long i = 0; i < input.Count; i++)
        {
            // Reads through the mapped view of the other list, one 20-byte hash at a time, after
            // its 16-byte header.
            input._view!.ReadArray(HeaderSize + i * HashSize, key, 0, HashSize);
            collector.Add(Convert.ToHexString(key));
            if (i % 1_000_000 == 0) cancel.ThrowIfCancellationRequested();
        }
    }

    // SQLite files all start the same; NIST's are this.
    private static bool IsSqlite(string path)
    {
        using var f = File.OpenRead(path);
        var h = new byte[HeaderSize];
        // The first 16 bytes hold the SQLite header string, so a text file that merely begins with
        // the same words would also pass.
        return f.Read(h) == HeaderSize && Encoding.ASCII.GetString(h).StartsWith("SQLite format 3", StringComparison.Ordinal);
    }

    private static void ReadDatabase(string path, Collector collector, IProgress<(long, string)>? progress, CancellationToken cancel)
    {
        // read-only: nothing here writes to NIST's database.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        // Pick a column holding SHA-1 hashes explicitly. A support release also carries MD5, SHA-256 and SHA-512; taking the first BLOB column can silently build the list from the wrong algorithm.
        string? fileTable = null;
        using (var cmd = connection.CreateCommand())
        {
            // FILE is tried first, then the rest by name, so a database with several tables that
            // have a sha1 column reads the FILE table.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') ORDER BY CASE upper(name) WHEN 'FILE' THEN 0 ELSE 1 END, name";
            using (var r = cmd.ExecuteReader())
            {
                var tables = new List<string>();
                while (r.Read()) tables.Add(r.GetString(0));
                foreach (var table in tables)
                {
                    using var info = connection.CreateCommand();
                    // The name is used inside a quoted string, so its quotes are doubled.
                    info.CommandText = $"SELECT name FROM pragma_table_info('{table.Replace("'", "''")}')";
                    using var infoReader = info.ExecuteReader();
                    bool hasSha1 = false;
                    while (infoReader.Read())
                    {
                        if (infoReader.GetString(0).Equals("sha1", StringComparison.OrdinalIgnoreCase)) hasSha1 = true;
                    }
                    if (hasSha1) { fileTable = table; break; }
                }
            }
        }
        if (fileTable is null) throw new InvalidDataException("The database has no table of SHA-1 hashes. Choose the NIST RDS database.");
        using var select = connection.CreateCommand();
        // Table names are quoted as identifiers with double quotes doubled, since they come from
        // the database.
        select.CommandText = $"SELECT sha1 FROM \"{fileTable.Replace("\"", "\"\"")}\"";
        // A timeout of 0 means no limit; reading the whole table can take longer than the default.
        select.CommandTimeout = 0;
        using var reader = select.ExecuteReader();
        string? last = null;
        long n = 0;
        while (reader.Read())
        {
            if (++n % 5_000_000 == 0)
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Report((collector.Total, "Reading hashes"));
            }
            if (reader.IsDBNull(0)) continue;
            var hash = reader.GetString(0);
            // Only a hash equal to the one just before it is skipped here; repeats further apart
            // are folded later by the Collector.
            if (string.Equals(hash, last, StringComparison.OrdinalIgnoreCase)) continue;
            last = hash;
            collector.Add(hash);
        }
    }

    private static void ReadText(string path, Collector collector, IProgress<(long, string)>? progress, CancellationToken cancel)
    {
        using var reader = new StreamReader(path, Encoding.UTF8, true, 1 << 20);
        int sha1Column = -1;  // from FILE's column list
        long n = 0;
        while (reader.ReadLine() is { } line)
        {
            if (++n % 1_000_000 == 0)
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Report((collector.Total, "Reading hashes"));
            }
            if (line.StartsWith("INSERT INTO FILE(", StringComparison.OrdinalIgnoreCase))
            {
                int open = line.IndexOf('('), close = line.IndexOf(')', open);
                // Searching for VALUES( only after the column list's ')' keeps a column name from
                // being taken for it.
                int values = close < 0 ? -1 : line.IndexOf("VALUES(", close, StringComparison.OrdinalIgnoreCase);
                if (close < 0 || values < 0) continue;
                // The column position is taken from the first INSERT and reused for every later
                // line, so all inserts are expected to list their columns in the same order.
                if (sha1Column < 0)
                    sha1Column = Array.FindIndex(line[(open + 1)..close].Split(','), c => c.Trim().Equals("sha1", StringComparison.OrdinalIgnoreCase));
                if (sha1Column < 0) throw new InvalidDataException("The NIST update has no SHA-1 column.");
                // Skips the 7 characters of "VALUES(" to start at the first value.
                var sha1 = SqlValue(line.AsSpan(values + 7), sha1Column);
                if (sha1.Length == 40 && IsHex(sha1)) collector.Add(sha1.ToString());
            }
            else if (line.StartsWith("DELETE FROM FILE", StringComparison.OrdinalIgnoreCase)
                  || line.StartsWith("UPDATE FILE", StringComparison.OrdinalIgnoreCase))
            {
                // Importing only adds hashes, so an update that removes or changes files would
                // leave a list that no longer matches the release.
                throw new InvalidDataException("This NIST update takes files out or changes them, which this list can't follow yet. Build from a full NIST release instead.");
            }
            else
            {
                var s = line.AsSpan().TrimStart().TrimStart('"');
                // A bare hash line may be quoted or be the first field of a CSV row. The 41st
                // character must not be hex, so a longer hash such as SHA-256 isn't cut down to 40
                // characters.
                if (s.Length >= 40 && IsHex(s[..40]) && (s.Length == 40 || !Uri.IsHexDigit(s[40]))) collector.Add(s[..40].ToString());
            }
        }
    }

    // The value at the given column, quoted or not: spaces before a value are skipped and a quoted one may hold doubled quotes.
    private static ReadOnlySpan<char> SqlValue(ReadOnlySpan<char> s, int index)
    {
        int i = 0, col = 0;
        while (true)
        {
            while (i < s.Length && s[i] == ' ') i++;
            int start, end;
            if (i < s.Length && s[i] == '\'')
            {
                start = ++i;
                while (i < s.Length && (s[i] != '\'' || i + 1 < s.Length && s[i + 1] == '\'')) i += s[i] == '\'' ? 2 : 1;
                end = i++;
            }
            else
            {
                start = i;
                while (i < s.Length && s[i] != ',' && s[i] != ')') i++;
                end = i;
            }
            // A quoted value missing its closing quote ends at the end of the line rather than
            // past it.
            if (col == index) return s.Slice(start, Math.Min(end, s.Length) - start);
            // Reaching ')' before a comma means the row has fewer values than the index asked for,
            // and the result is empty.
            while (i < s.Length && s[i] != ',') { if (s[i] == ')') return default; i++; }  // last column, and too short
            if (++i >= s.Length) return default;
            col++;
        }
    }

    private static bool IsHex(ReadOnlySpan<char> s)
    {
        foreach (var c in s) if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>A SHA-1 hash as three big-endian integers, so comparing them compares the bytes.</summary>
    private readonly record struct Key(ulong A, ulong B, uint C) : IComparable<Key>
    {
        /// <summary>
        /// Big-endian parts compare in the same order as the raw bytes, so sorting Keys gives the
        /// byte order that the file and Check rely on.
        /// </summary>
        public int CompareTo(Key o) => A != o.A ? A.CompareTo(o.A) : B != o.B ? B.CompareTo(o.B) : C.CompareTo(o.C);

        public static bool TryParse(string hex, out Key key)
        {
            Span<byte> b = stackalloc byte[HashSize];
            key = default;
            if (Convert.FromHexString(hex, b, out _, out _) != OperationStatus.Done) return false;
            key = Read(b);
            return true;
        }

        /// <summary>A Key from the 20 bytes of a SHA-1, as the list's file holds them.</summary>
        public static Key Read(ReadOnlySpan<byte> b) =>
            // The third part starts at byte 16, which happens to equal HeaderSize: 8 bytes for A,
            // 8 for B and the last 4 for C make the 20 of a SHA-1.
            new(BinaryPrimitives.ReadUInt64BigEndian(b),
                BinaryPrimitives.ReadUInt64BigEndian(b[8..]),
                BinaryPrimitives.ReadUInt32BigEndian(b[HeaderSize..]));

        public void Write(Span<byte> b)
        {
            BinaryPrimitives.WriteUInt64BigEndian(b, A);
            BinaryPrimitives.WriteUInt64BigEndian(b[8..], B);
            // Same 8 + 8 + 4 split as TryParse, so a Key written here reads back through the
            // list's byte order unchanged.
            BinaryPrimitives.WriteUInt32BigEndian(b[HeaderSize..], C);
        }
    }

    /// <summary>
    /// 1.58 billion 40-character strings do not fit in a Dictionary's slots or any sane RAM. So: read hashes in runs of eight million, sort a run, fold its duplicates, write it to a temporary file; then k-way merge the runs into the file. One run's duplicates are folded when it's sealed, and the merge folds what the runs couldn't see.
    /// </summary>
    private sealed class Collector : IDisposable
    {
        private const int RunSize = 8_000_000;
        private readonly List<Key[]> _runs = [];
        private readonly List<FileStream> _files = [];
        private Key[] _current = new Key[1024];
        private int _n;

        public long Total { get; private set; }

        public void Add(string hex)
        {
            // Anything that isn't 40 hex digits (20 bytes) after trimming is dropped without
            // counting, so Total only counts parsed hashes.
            if (!Key.TryParse(hex.Trim(), out var key)) return;
            if (_n == _current.Length)
            {
                // The buffer doubles from 1024 up to RunSize and only seals once full at that
                // size, so each run holds exactly eight million keys before folding, about 160 MB
                // of Keys.
                if (_n >= RunSize) Seal();
                else Array.Resize(ref _current, Math.Min(RunSize, _current.Length * 2));
            }
            _current[_n++] = key;
            Total++;
        }

        // Sorts the current run, folds its duplicates and writes only what's left to a temporary file, then starts a new small buffer.
        private void Seal()
        {
            // An empty buffer adds no run, so an import with no hashes writes only a header with a
            // count of 0.
            if (_n == 0) return;
            var span = _current.AsSpan(0, _n);
            span.Sort();
            int w = 0;
            for (int i = 0; i < span.Length; i++)
                if (w == 0 || span[i] != span[w - 1]) span[w++] = span[i];
            // Writing out only the folded part means a run with many repeats takes less disk
            // than the full buffer.
            var file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
            _files.Add(file);
            Span<byte> b = stackalloc byte[HashSize];
            foreach (var k in span[..w]) { k.Write(b); file.Write(b); }
            _current = new Key[1024];
            _n = 0;
        }

        // Reads the next keys of run i from its file into its buffer; returns how many, none once the run is used up.
        private int Fill(int i)
        {
            Span<byte> b = stackalloc byte[HashSize];
            int k = 0;
            while (k < _runs[i].Length && _files[i].ReadAtLeast(b, HashSize, false) == HashSize)
                _runs[i][k++] = Key.Read(b);
            return k;
        }

        public void Dispose()
        {
            foreach (var f in _files) f.Dispose();
        }

        public long WriteSorted(string path, CancellationToken cancel)
        {
            Seal();
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            // A zeroed placeholder keeps the hashes at offset 16 while the count is still unknown.
            // A file cut off before the header is filled has no magic and is refused on open.
            output.Write(new byte[HeaderSize]);  // the header, once the count's known: the rest is streamed

            foreach (var f in _files) { f.Position = 0; _runs.Add(new Key[4096]); }
            var cursor = new int[_runs.Count];
            var count = new int[_runs.Count];
            for (int i = 0; i < _runs.Count; i++) count[i] = Fill(i);
            var hash = new byte[HashSize];
            Key? prev = null;
            long written = 0;
            while (true)
            {
                int pick = -1;
                Key best = default;
                // A linear scan over every run per output hash. With runs of eight million, 1.58
                // billion hashes make about two hundred runs to scan for each one written.
                for (int i = 0; i < _runs.Count; i++)
                {
                    if (cursor[i] >= count[i]) continue;
                    if (pick < 0 || _runs[i][cursor[i]].CompareTo(best) < 0) { pick = i; best = _runs[i][cursor[i]]; }
                }
                if (pick < 0) break;
                if (++cursor[pick] == count[pick]) { count[pick] = Fill(pick); cursor[pick] = 0; }
                // Runs are each free of duplicates, but two runs can hold the same hash; since the
                // merge emits in order, equal keys arrive next to each other and comparing with
                // the previous one drops them.
                if (prev == best) continue;
                prev = best;
                best.Write(hash);
                output.Write(hash);
                if (++written % 1_000_000 == 0) cancel.ThrowIfCancellationRequested();
            }

            // Fill the header now the count is known.
            output.Position = 0;
            var header = new byte[HeaderSize];
            Encoding.ASCII.GetBytes(Magic.AsSpan(), header);
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), written);
            output.Write(header);
            return written;
        }
    }
}

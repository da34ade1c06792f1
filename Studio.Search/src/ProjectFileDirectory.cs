using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Microsoft.Data.Sqlite;

namespace Studio.Search;

// A Lucene directory that lives in two tables of a project file: "search_files" names each file and says how long it
// is (-1 while it's still being written); "search_chunks" holds the bytes in numbered pieces.
//
// Locks are native file locks in a folder under the temp path, so every copy of the program sees the same lock for
// the same project.
internal sealed class ProjectFileDirectory : BaseDirectory
{
	public string ProjectPath { get; }

	// One connection, used by one caller at a time.
	private readonly object _dbGate = new();
	private readonly SqliteConnection _db;

	// Chunks read are cached up to a total size; past it the cache starts over.
	private const long CacheBytes = 128L * 1024 * 1024;
	private readonly ConcurrentDictionary<(long File, long Seq), byte[]> _cache = new();
	private long _cached;

	internal const string FilesTable = "search_files";
	internal const string ChunksTable = "search_chunks";

	// The largest piece of a file kept in a row.
	internal const int ChunkSize = 256 * 1024;

	private ProjectFileDirectory(string projectPath, SqliteConnection db)
	{
		ProjectPath = projectPath;
		_db = db;
		// Every process on the machine builds the same folder, so they share locks.
		string lockDir = Path.Combine(Path.GetTempPath(), "Valvarex", "search-locks");
		System.IO.Directory.CreateDirectory(lockDir); // the lock factory wants it to exist
		SetLockFactory(new NativeFSLockFactory(lockDir));
	}

	// `write` opens the project writable and makes sure the tables exist.
	public static ProjectFileDirectory Open(string projectPath, bool write)
	{
		// A full path gives the same lock id and open-reading key whichever relative form a caller
		// uses.
		projectPath = Path.GetFullPath(projectPath);
		SqliteConnection db = new(new SqliteConnectionStringBuilder
		{
			DataSource = projectPath,
			Mode = write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly,
			Pooling = false,
			DefaultTimeout = 120,
		}.ToString());
		try
		{
			db.Open();
			// NORMAL sync and in-memory temp storage trade some durability for write speed.
			Run(db, "PRAGMA synchronous = NORMAL; PRAGMA temp_store = MEMORY;");
			ProjectFileDirectory dir = new(projectPath, db);
			if (write) dir.CreateTables();
			return dir;
		}
		catch
		{
			db.Dispose();
			throw;
		}
	}

	// Whether the index is in the project at all. A project that hasn't been indexed has neither table.
	public bool HasTables
	{
		get
		{
			lock (_dbGate)
				using (SqliteCommand count = Command("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('search_files', 'search_chunks')"))
					return (long)count.ExecuteScalar()! == 2;
		}
	}

	// Everything the index keeps, for the folder's size. Zero where there's no index.
	public long SizeInBytes
	{
		get
		{
			if (!HasTables) return 0;
			lock (_dbGate)
				using (SqliteCommand total = Command("SELECT COALESCE(SUM(MAX(length, 0)), 0) FROM " + FilesTable))
					return (long)total.ExecuteScalar()!;
		}
	}

	public void CreateTables()
	{
		lock (_dbGate)
			Run(_db, $"""
				CREATE TABLE IF NOT EXISTS {FilesTable} (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE, length INTEGER NOT NULL DEFAULT -1);
				CREATE TABLE IF NOT EXISTS {ChunksTable} (file INTEGER NOT NULL, seq INTEGER NOT NULL, data BLOB NOT NULL, PRIMARY KEY (file, seq));
				""");
	}

	// Removes the whole index from the project, holding the index's write lock while it does.
	public void DropTables()
	{
		EnsureOpen();
		using Lucene.Net.Store.Lock write = MakeLock(IndexWriter.WRITE_LOCK_NAME);
		// The lock is released when `write` is disposed at the end of the method, after the tables
		// are gone.
		if (!write.Obtain()) throw new InvalidOperationException("The search index is being updated somewhere else (another window or the command line). Try again when that finishes.");
		lock (_dbGate)
			Run(_db, $"DROP TABLE IF EXISTS {ChunksTable}; DROP TABLE IF EXISTS {FilesTable};");
		// Cached chunks belonged to files that no longer exist.
		ClearCache();
	}

	public void ClearCache()
	{
		_cache.Clear();
		Interlocked.Exchange(ref _cached, 0);
	}

	private static void Run(SqliteConnection db, string sql)
	{
		using SqliteCommand command = db.CreateCommand();
		command.CommandText = sql;
		command.ExecuteNonQuery();
	}

	// A command on the connection. Callers hold _dbGate.
	private SqliteCommand Command(string sql)
	{
		SqliteCommand command = _db.CreateCommand();
		command.CommandText = sql;
		return command;
	}

	// The key a file is counted under while it is open for reading.
	private string OpenKey(string name) => this.ProjectPath + "|" + name;

	// The same project gives the same lock id, whichever instance asks.
	public override string GetLockID() => "idwb-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ProjectPath.ToUpperInvariant()))).Substring(0, 24);

	public override string[] ListAll()
	{
		EnsureOpen();
		if (!HasTables) return [];
		lock (_dbGate)
			using (SqliteCommand list = Command("SELECT name FROM " + FilesTable))
			using (SqliteDataReader reader = list.ExecuteReader())
			{
				List<string> names = [];
				while (reader.Read()) names.Add(reader.GetString(0));
				return [.. names];
			}
	}

	public override bool FileExists(string name) => Find(name) is not null;

	/// <summary>
	/// An unfinished file's length of -1 is reported as 0.
	/// </summary>
	public override long FileLength(string name) => Find(name) is { } file ? Math.Max(0L, file.Length) : throw new FileNotFoundException($"{name} isn't in the search index.");

	private (long Id, long Length)? Find(string name)
	{
		EnsureOpen();
		lock (_dbGate)
			using (SqliteCommand find = Command("SELECT id, length FROM " + FilesTable + " WHERE name = $n"))
			{
				find.Parameters.AddWithValue("$n", name);
				using SqliteDataReader reader = find.ExecuteReader();
				return !reader.Read() ? null : (reader.GetInt64(0), reader.GetInt64(1));
			}
	}

	public override void DeleteFile(string name)
	{
		EnsureOpen();
		// Only counts from this process are seen here; a reader in another process doesn't stop
		// the delete.
		if (OpenForReading.TryGetValue(OpenKey(name), out int open) && open > 0) throw new IOException($"{name} is being read.");
		lock (_dbGate)
		{
			(long id, _) = this.Find(name) ?? throw new FileNotFoundException($"{name} isn't in the search index.");
			Remove(id);
		}
	}

	// Everything kept of a file, including an unfinished one.
	private void Remove(long id)
	{
		using SqliteTransaction transaction = _db.BeginTransaction();
		using SqliteCommand remove = Command($"DELETE FROM {ChunksTable} WHERE file = $f; DELETE FROM {FilesTable} WHERE id = $f;");
		remove.Transaction = transaction;
		remove.Parameters.AddWithValue("$f", id);
		remove.ExecuteNonQuery();
		transaction.Commit();
	}

	public override IndexOutput CreateOutput(string name, IOContext context)
	{
		EnsureOpen();
		lock (_dbGate)
		{
			// Replaced: the old file's chunks go first, and the new file gets a fresh id rather than adopting
			// the old one, so neither reads as the other's bytes.
			(long oldId, _) = this.Find(name) ?? default;
			// The old file is gone before the new row is inserted, so the unique name never
			// clashes.
			if (oldId != 0) Remove(oldId);
			// A random positive id.
			long id = (long)(BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) >> 1) + 1;
			using SqliteCommand create = Command("INSERT INTO " + FilesTable + " (id, name, length) VALUES ($i, $n, -1)");
			create.Parameters.AddWithValue("$i", id);
			create.Parameters.AddWithValue("$n", name);
			create.ExecuteNonQuery();
			return new Output(this, name, id);
		}
	}

	public override void Sync(ICollection<string> names) => EnsureOpen();

	/// <summary>
	/// A file still being written has length -1 and is treated as not there.
	/// </summary>
	public override IndexInput OpenInput(string name, IOContext context) =>
		this.Find(name) is { Length: >= 0 } file
			? new Input(this, name, file.Id, file.Length, BufferedIndexInput.GetBufferSize(context))
			: throw new FileNotFoundException($"{name} isn't in the search index.");

	protected override void Dispose(bool disposing)
	{
		// Only the first real dispose closes the connection; later calls and finalizer calls
		// return at once.
		if (!disposing || !CompareAndSetIsOpen(true, false)) return;
		lock (_dbGate)
			_db.Dispose();
		_cache.Clear();
	}

	// How many inputs are open on each file, across every instance in this process.
	private static readonly ConcurrentDictionary<string, int> OpenForReading = new(StringComparer.OrdinalIgnoreCase);

	// Written start to end, a chunk at a time.
	private sealed class Output : BufferedIndexOutput
	{
		public Output(ProjectFileDirectory dir, string name, long id) : base(ChunkSize) { _dir = dir; _name = name; _file = id; _chunk = new byte[ChunkSize]; }
		private readonly ProjectFileDirectory _dir;
		private readonly string _name;
		private readonly long _file;
		private readonly byte[] _chunk;
		private int _used;
		private long _seq;
		private long _length;
		private bool _closed;

		protected override void FlushBuffer(byte[] b, int offset, int len)
		{
			while (len > 0)
			{
				int take = Math.Min(len, ChunkSize - _used);
				Buffer.BlockCopy(b, offset, _chunk, _used, take);
				_used += take;
				offset += take;
				len -= take;
				_length += take;
				// Only a full chunk is written here; a part chunk waits for more bytes or for
				// dispose.
				if (_used == ChunkSize) Save();
			}
		}

		// Writes what's in the chunk as the next row.
		private void Save()
		{
			if (_used == 0) return;
			_dir.WriteChunk(_file, _seq++, _chunk, _used);
			_used = 0;
		}

		public override long Length => _length;

		[Obsolete("Index files are written start to end.")]
		public override void Seek(long pos) => throw new NotSupportedException(_name + " can only be written start to end.");

		protected override void Dispose(bool disposing)
		{
			if (_closed) return;
			_closed = true;
			base.Dispose(disposing);
			// A finalizer only marks the output closed; the last chunk and the final length are
			// written only on a real dispose, so an abandoned file keeps its -1 length.
			if (!disposing) return;
			// The last part chunk is saved before the length is set, so the file never looks
			// finished with bytes missing.
			Save();
			_dir.Finish(_file, _length);
		}
	}

	// A clone reads the same chunks and doesn't count as another open input.
	private sealed class Input : BufferedIndexInput
	{
		private readonly ProjectFileDirectory _dir;
		private readonly string _name;
		private readonly long _file;
		private readonly long _length;
		private bool _isClone;
		private bool _closed;

		public Input(ProjectFileDirectory dir, string name, long file, long length, int bufferSize) : base(name + " in the project file", bufferSize)
		{
			_dir = dir;
			_name = name;
			_file = file;
			_length = length;
			OpenForReading.AddOrUpdate(dir.OpenKey(name), 1, (_, n) => n + 1);
		}

		public override long Length => _length;

		protected override void ReadInternal(byte[] b, int offset, int length)
		{
			long position = this.Position;
			// A read that would run past the recorded length fails before any chunk is fetched.
			if (position + length > _length) throw new EndOfStreamException($"Read past the end of {_name}.");
			while (length > 0)
			{
				// Chunk n holds bytes n*ChunkSize up to (n+1)*ChunkSize; position 300000 is chunk
				// 1, offset 37856.
				byte[] chunk = _dir.ReadChunk(_name, _file, position / ChunkSize);
				int inChunk = (int)(position % ChunkSize);
				int take = Math.Min(length, chunk.Length - inChunk);
				// A stored chunk shorter than expected would leave take at zero and loop forever
				// without this check.
				if (take <= 0) throw new EndOfStreamException($"{_name} is shorter than it should be.");
				Buffer.BlockCopy(chunk, inChunk, b, offset, take);
				offset += take;
				length -= take;
				position += take;
			}
		}

		protected override void SeekInternal(long pos)
		{
			if (pos > _length) throw new EndOfStreamException($"Read past the end of {_name}.");
		}

		public override object Clone()
		{
			Input clone = (ProjectFileDirectory.Input)base.Clone();
			clone._isClone = true;
			return clone;
		}

		protected override void Dispose(bool disposing)
		{
			// A clone never added to the count, so it must not take one away.
			if (_isClone || _closed) return;
			_closed = true;
			// The count never drops below zero, even if the same key was cleared elsewhere.
			OpenForReading.AddOrUpdate(_dir.OpenKey(_name), 0, (_, n) => Math.Max(0, n - 1));
		}
	}

	private void WriteChunk(long file, long seq, byte[] data, int length)
	{
		lock (_dbGate)
		{
			using SqliteCommand write = Command("INSERT INTO " + ChunksTable + " (file, seq, data) VALUES ($f, $s, $d)");
			write.Parameters.AddWithValue("$f", file);
			write.Parameters.AddWithValue("$s", seq);
			// The chunk buffer is reused, so a short final chunk is copied out at its own length.
			write.Parameters.Add("$d", SqliteType.Blob, length).Value = length == data.Length ? data : data.AsSpan(0, length).ToArray();
			write.ExecuteNonQuery();
		}
	}

	private void Finish(long file, long length)
	{
		lock (_dbGate)
		{
			using SqliteCommand done = Command("UPDATE " + FilesTable + " SET length = $l WHERE id = $f");
			done.Parameters.AddWithValue("$f", file);
			done.Parameters.AddWithValue("$l", length);
			done.ExecuteNonQuery();
		}
	}

	private byte[] ReadChunk(string name, long file, long seq)
	{
		// A cached chunk is returned without checking that the directory is still open.
		if (_cache.TryGetValue((file, seq), out byte[]? cached)) return cached;
		byte[]? data;
		lock (_dbGate)
		{
			this.EnsureOpen();
			using SqliteCommand read = Command("SELECT data FROM " + ChunksTable + " WHERE file = $f AND seq = $s");
			read.Parameters.AddWithValue("$f", file);
			read.Parameters.AddWithValue("$s", seq);
			data = read.ExecuteScalar() as byte[];
		}
		if (data is null) throw new FileNotFoundException($"{name} was taken out of the search index.");
		// The total is raised before the check, so with several threads the cache can briefly hold
		// a little more than the limit before one of them clears it.
		if (Interlocked.Add(ref _cached, data.Length) > CacheBytes)
		{
			_cache.Clear();
			// After clearing, the count restarts at the chunk about to be added, which stays
			// cached.
			Interlocked.Exchange(ref _cached, data.Length);
		}
		_cache[(file, seq)] = data;
		return data;
	}
}

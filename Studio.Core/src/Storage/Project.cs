/*
 * Opens or creates one SQLite file per project and gives all its stores a single shared
 * connection, opened unpooled in WAL mode. Create and Open both build the connection and make the
 * Project, which makes its fixed stores. Both then run CreateSchema so every core table exists,
 * and dispose the connection if any step fails. Stores reach the file only through Command,
 * Execute and Scalar. They group their writes with Begin, whose transactions nest as savepoints by
 * counting depth on the project.
 */
using Microsoft.Data.Sqlite;

namespace Studio.Core.Storage;

/// <summary>
/// A project (workspace): one SQLite file holding the documents, their fields, pages and files, and
/// everything else the program keeps about them. The other namespaces hang their own stores on it
/// (partial files in their folders); each creates its tables when first used, over <see cref="Connection"/>.
/// </summary>
public sealed partial class Project : IDisposable
{
    /// <summary>The extensions a workspace file has; the first is the one new files get.</summary>
    public static IReadOnlyList<string> FileExtensions { get; } = [".begwb"];

    /// <summary>The open connection every store of this project uses.</summary>
    internal SqliteConnection Connection { get; }

    /// <summary>
    /// Always a full path, because Create and Open pass it through Path.GetFullPath first.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Runs before CreateSchema; the connection is already open when each store is handed the
    /// project.
    /// </summary>
    private Project(string path, SqliteConnection connection)
    {
        FilePath = path;
        Connection = connection;
        Documents = new DocumentStore(this);
        Fields = new FieldStore(this);
        History = new HistoryStore(this);
        Folders = new FolderStore(this);
        Grid = new GridStore(this);
        Edits = new EditStore(this);
        Journal = new Journal(this);
        NativeRedactions = new NativeRedactionStore(this);
        CodingLayouts = new CodingLayoutRepository(this);
        SavedSearches = new SavedSearchStore(this);
    }

    public DocumentStore Documents { get; }
    public FieldStore Fields { get; }
    public HistoryStore History { get; }
    public FolderStore Folders { get; }
    public GridStore Grid { get; }
    public EditStore Edits { get; }
    public Journal Journal { get; }
    public NativeRedactionStore NativeRedactions { get; }
    public CodingLayoutRepository CodingLayouts { get; }
    public SavedSearchStore SavedSearches { get; }

    /// <summary>The name people know the project by.</summary>
    public string Name => GetMeta("name") ?? Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>
    /// Compares only the extension, ignoring case, so "Case.BEGWB" counts; the file itself is not
    /// read.
    /// </summary>
    public static bool IsWorkspaceFile(string path) =>
        FileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Makes a new project file; its name is the file's name unless one is given.</summary>
    public static Project Create(string path, string? name = null)
    {
        path = Path.GetFullPath(path);
        // Refuses to overwrite, so Create never opens or empties an existing project.
        if (File.Exists(path)) throw new IOException($"“{path}” already exists.");
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var project = new Project(path, Connect(path, SqliteOpenMode.ReadWriteCreate));
        // If any step after connecting fails, the connection is closed and the new file with its
        // WAL and journal files is deleted before the exception goes on, so no half-made project
        // is left behind.
        try
        {
            project.CreateSchema();
            // A blank or whitespace name falls back to the file name without its extension:
            // "C:/x/Case A.begwb" gives "Case A".
            name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name.Trim();
            project.SetMeta("name", name);
            project.SetMeta("created", DateTime.UtcNow.ToString("O"));
            project.History.Add("Created the project", name);
            return project;
        }
        catch
        {
            project.Dispose();
            DeleteFiles(path);
            throw;
        }
    }

    /// <summary>Opens an existing project file.</summary>
    public static Project Open(string path)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException($"There's no project at “{path}”.", path);
        SqliteConnection connection;
        // ReadWrite, not ReadWriteCreate, so a missing file isn't created here; open errors become
        // InvalidDataException.
        try { connection = Connect(path, SqliteOpenMode.ReadWrite); }
        catch (SqliteException ex) { throw new InvalidDataException($"“{path}” isn't a project file: {ex.Message}", ex); }
        var project = new Project(path, connection);
        try
        {
            // A SQLite file without a meta table is taken as some other database and rejected
            // before anything is written to it.
            using var check = project.Command("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'meta'");
            if ((long)check.ExecuteScalar()! == 0) throw new InvalidDataException($"“{path}” isn't a project file.");
            // Every statement is CREATE ... IF NOT EXISTS, so opening an older file adds the
            // tables it lacks and leaves existing ones untouched.
            project.CreateSchema();
            project.ApplyReadOnlyMark();
            return project;
        }
        catch (SqliteException ex)
        {
            // SQLite errors while checking or creating tables are reported as the file not being a
            // project, with the original as the inner exception.
            project.Dispose();
            throw new InvalidDataException($"“{path}” isn't a project file: {ex.Message}", ex);
        }
        catch
        {
            // Any other failure, including the meta check above, still closes the connection
            // before rethrowing.
            project.Dispose();
            throw;
        }
    }

    /// <summary>Deletes a project file and the journal files SQLite keeps beside it.</summary>
    public static void DeleteFiles(string path)
    {
        // The WAL, shared-memory and rollback journal files sit beside the database with these
        // suffixes; each is removed only if present.
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
            if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Writes a consistent copy of the whole project to another file.</summary>
    public void BackupTo(string path)
    {
        path = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Clears any old file and its leftover WAL and shared-memory files first, so the copy is
        // written into a fresh database.
        DeleteFiles(path);
        using var target = Connect(path, SqliteOpenMode.ReadWriteCreate);
        // SQLite's online backup copies every page this connection sees, including changes still
        // in the WAL, into the target. The target connection closes when the method returns.
        Connection.BackupDatabase(target);
    }

    public string? GetMeta(string key)
    {
        using var command = Command("SELECT value FROM meta WHERE key = $key", ("$key", key));
        // Null when the key is absent, or when the stored value is not text.
        return command.ExecuteScalar() as string;
    }

    public void SetMeta(string key, string? value)
    {
        // A null value deletes the key, so GetMeta then returns null; otherwise the row is
        // inserted or its value is replaced.
        using var command = value is null
            ? Command("DELETE FROM meta WHERE key = $key", ("$key", key))
            : Command("INSERT INTO meta (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                ("$key", key), ("$value", value));
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Connection.Dispose();
    }

    public override string ToString() => Name;

    private static SqliteConnection Connect(string path, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            // Unpooled, so closing the project lets go of the file.
            Pooling = false,
            DefaultTimeout = 60,
        }.ToString());
        try
        {
            connection.Open();
            using var pragmas = connection.CreateCommand();
            // WAL lets readers go on while a write is in progress, and NORMAL sync avoids syncing
            // the WAL on every commit; the journal mode is kept in the file.
            pragmas.CommandText = "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;";
            pragmas.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private void CreateSchema()
    {
        // After the tables, the journal_from key is set only when it is missing, to one past the
        // highest history id: with ids up to 41 it becomes "42", and with an empty history it
        // becomes "1".
        Execute("""
            CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE IF NOT EXISTS history (
                id     INTEGER PRIMARY KEY,
                at     TEXT NOT NULL,
                action TEXT NOT NULL,
                detail TEXT);
            CREATE TABLE IF NOT EXISTS fields (
                id     INTEGER PRIMARY KEY,
                name   TEXT NOT NULL UNIQUE COLLATE NOCASE,
                type   INTEGER NOT NULL,
                locked INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS field_choices (
                field_id INTEGER NOT NULL,
                value    TEXT NOT NULL COLLATE NOCASE,
                PRIMARY KEY (field_id, value)) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS documents (
                id            INTEGER PRIMARY KEY,
                doc_id        TEXT NOT NULL UNIQUE COLLATE NOCASE,
                parent_doc_id TEXT COLLATE NOCASE,
                load_order    INTEGER NOT NULL DEFAULT 0,
                beg_bates     TEXT,
                end_bates     TEXT,
                page_count    INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS documents_parent ON documents(parent_doc_id);
            CREATE TABLE IF NOT EXISTS document_values (
                document_id INTEGER NOT NULL,
                field_id    INTEGER NOT NULL,
                value,
                PRIMARY KEY (document_id, field_id)) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS document_values_field ON document_values(field_id);
            CREATE TABLE IF NOT EXISTS pages (
                document_id INTEGER NOT NULL,
                seq         INTEGER NOT NULL,
                identifier  TEXT NOT NULL,
                image_path  TEXT,
                volume      TEXT,
                PRIMARY KEY (document_id, seq)) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS files (
                document_id INTEGER NOT NULL,
                seq         INTEGER NOT NULL,
                kind        INTEGER NOT NULL,
                path        TEXT NOT NULL,
                PRIMARY KEY (document_id, seq)) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS folders (id INTEGER PRIMARY KEY, name TEXT NOT NULL, parent_id INTEGER);
            CREATE TABLE IF NOT EXISTS document_folders (document_id INTEGER PRIMARY KEY, folder_id INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS document_folders_folder ON document_folders(folder_id);
            CREATE TABLE IF NOT EXISTS change_lines (id INTEGER PRIMARY KEY, step INTEGER, document_id INTEGER NOT NULL,
                doc_id TEXT NOT NULL, field_id INTEGER, what TEXT NOT NULL, before, after);
            CREATE INDEX IF NOT EXISTS change_lines_step ON change_lines(step);
            CREATE INDEX IF NOT EXISTS change_lines_document ON change_lines(document_id, step);
            CREATE TABLE IF NOT EXISTS change_steps (id INTEGER PRIMARY KEY, kind TEXT NOT NULL, undone_by INTEGER);
            """);
        // The change journal keeps what each change did from here on.
        if (GetMeta("journal_from") is null) SetMeta("journal_from", Convert.ToString(Scalar("SELECT COALESCE(MAX(id), 0) + 1 FROM history"), System.Globalization.CultureInfo.InvariantCulture));
    }

    // ----- helpers every store uses -----

    /// <summary>A command on the project's connection with its parameters set.</summary>
    internal SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        // The caller owns and disposes the command. A null parameter value is sent as DBNull, so
        // it binds as SQL NULL.
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    internal int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        // Returns the number of rows changed; in a batch of several statements, such as
        // CreateSchema's, every statement runs.
        return command.ExecuteNonQuery();
    }

    internal object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        var value = command.ExecuteScalar();
        // Null when the query returns no row or a NULL value, so callers need not test for DBNull.
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// How many transactions from Begin are open on this project. At 0, Begin uses BEGIN and the
    /// last finish uses COMMIT or ROLLBACK; above 0, savepoints are used.
    /// </summary>
    private int _depth;

    /// <summary>
    /// Starts a transaction that commits when completed and rolls back when disposed before that.
    /// Nested ones are savepoints inside the outer one. Plain SQL, so every store's commands take
    /// part without being handed a transaction object.
    /// </summary>
    internal Transaction Begin() => new(this);

    /// <summary>
    /// Transactions must be finished innermost first: each takes its savepoint name from the depth
    /// when it starts and gives the depth back when it finishes.
    /// </summary>
    internal sealed class Transaction : IDisposable
    {
        private readonly Project _project;
        private readonly string _name;
        private bool _done;

        internal Transaction(Project project)
        {
            _project = project;
            // Names follow depth: the outer transaction is "s0" and uses no savepoint, the first
            // nested one is "s1", and the next is "s2".
            _name = "s" + project._depth;
            // IMMEDIATE takes the write lock at the start, so a competing writer is waited on at
            // Begin rather than at the first write.
            project.Execute(project._depth == 0 ? "BEGIN IMMEDIATE" : "SAVEPOINT " + _name);
            project._depth++;
        }

        public void Commit()
        {
            if (_done) return;
            _done = true;
            _project._depth--;
            // Depth is lowered first, so 1 becomes 0 and commits, while 2 becomes 1 and only
            // releases "s1", whose work is still undone if the outer transaction rolls back.
            _project.Execute(_project._depth == 0 ? "COMMIT" : "RELEASE " + _name);
        }

        public void Dispose()
        {
            // After Commit, the Dispose at the end of a using block is a no-op.
            if (_done) return;
            _done = true;
            _project._depth--;
            // An outer transaction rolls back everything. A nested one rolls back to its savepoint
            // and then releases it, because ROLLBACK TO alone leaves the savepoint open.
            if (_project._depth == 0) _project.Execute("ROLLBACK");
            else _project.Execute("ROLLBACK TO " + _name + "; RELEASE " + _name);
            // Fields added inside are gone again.
            _project.Fields.Reload();
        }
    }
}

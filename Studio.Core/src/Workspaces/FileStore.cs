using System.Security.Cryptography;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>Where a job puts the files it keeps: each is stored once, by its hash, and never changed.</summary>
public interface IFileStore
{
    StoredFile Add(string path, CancellationToken cancel = default);
    StoredFile Add(Stream stream, string name, CancellationToken cancel = default);
}

/// <summary>A file in the store: its hashes, its size, the extension it came with and where it is.</summary>
public sealed record StoredFile(string Sha1, string Md5, long Size, string Extension, string FullPath);

public enum FileCheckResult { Missing, Changed }

public sealed record FileProblem(string Sha1, FileCheckResult Result, string Detail);

public sealed record FileCheck(int Checked, IReadOnlyList<FileProblem> Problems)
{
    public bool Ok => Problems.Count == 0;
}

/// <summary>
/// The workspace's file store: the files sit in its folder as &lt;sha1&gt;&lt;extension&gt; under a sub-folder
/// named for the hash's first two characters; the project's stored_files table keeps their hashes and sizes.
/// </summary>
public sealed class FileStore : IFileStore
{
    private readonly Project _project;
    private readonly Lock _gate = new();
    private bool _ready;

    internal FileStore(Project project, string folder)
    {
        _project = project;
        Folder = folder;
    }

    public string Folder { get; }

    public long Count
    {
        get { lock (_gate) { Ready(); return (long)_project.Scalar("SELECT COUNT(*) FROM stored_files")!; } }
    }

    public IReadOnlyList<StoredFile> All()
    {
        lock (_gate)
        {
            Ready();
            using var command = _project.Command("SELECT sha1, md5, size, extension FROM stored_files ORDER BY rowid");
            using var reader = command.ExecuteReader();
            var files = new List<StoredFile>();
            while (reader.Read())
                files.Add(Row(reader.GetString(0), reader.GetString(1), reader.GetInt64(2), reader.GetString(3)));
            return files;
        }
    }

    /// <summary>True when the path is a file of this store.</summary>
    public bool Holds(string path) =>
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    public StoredFile Add(string path, CancellationToken cancel = default)
    {
        using var stream = File.OpenRead(path);
        return Add(stream, Path.GetFileName(path), cancel);
    }

    public StoredFile Add(Stream stream, string name, CancellationToken cancel = default) => Store(stream, name, cancel).File;

    /// <summary>Stores the bytes; New is false when the store had them already.</summary>
    internal (StoredFile File, bool New) Store(Stream stream, string name, CancellationToken cancel)
    {
        Directory.CreateDirectory(Folder);
        var temp = Path.Combine(Folder, "adding-" + Guid.NewGuid().ToString("N"));
        string sha1, md5;
        long size;
        try
        {
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
            using (var md = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
            using (var target = File.Create(temp))
            {
                var buffer = new byte[1 << 16];
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, read);
                    md.AppendData(buffer, 0, read);
                    target.Write(buffer, 0, read);
                }
                size = target.Length;
                sha1 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                md5 = Convert.ToHexString(md.GetHashAndReset()).ToLowerInvariant();
            }
            lock (_gate)
            {
                Ready();
                using (var command = _project.Command("SELECT md5, size, extension FROM stored_files WHERE sha1 = $sha1", ("$sha1", sha1)))
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                        return (Row(sha1, reader.GetString(0), reader.GetInt64(1), reader.GetString(2)), false);

                var file = Row(sha1, md5, size, Path.GetExtension(name).ToLowerInvariant());
                Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!);
                // The same bytes may be there from an add whose record was rolled back.
                if (!File.Exists(file.FullPath)) File.Move(temp, file.FullPath);
                _project.Execute("INSERT INTO stored_files (sha1, md5, size, extension, added) VALUES ($sha1, $md5, $size, $ext, $at)",
                    ("$sha1", sha1), ("$md5", md5), ("$size", size), ("$ext", file.Extension), ("$at", DateTime.UtcNow.ToString("O")));
                return (file, true);
            }
        }
        finally
        {
            File.Delete(temp);
        }
    }

    /// <summary>Hashes every stored file again and compares it with the hashes it was stored with.</summary>
    public FileCheck VerifyAll(CancellationToken cancel = default)
    {
        var files = All();
        var problems = new List<FileProblem>();
        foreach (var file in files)
        {
            cancel.ThrowIfCancellationRequested();
            if (!File.Exists(file.FullPath))
            {
                problems.Add(new(file.Sha1, FileCheckResult.Missing, file.FullPath));
                continue;
            }
            using var stream = File.OpenRead(file.FullPath);
            var sha1 = Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
            stream.Position = 0;
            var md5 = Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
            if (sha1 != file.Sha1 || md5 != file.Md5 || stream.Length != file.Size)
                problems.Add(new(file.Sha1, FileCheckResult.Changed, file.FullPath));
        }
        return new FileCheck(files.Count, problems);
    }

    private StoredFile Row(string sha1, string md5, long size, string extension) =>
        new(sha1, md5, size, extension, Path.Combine(Folder, sha1[..2], sha1 + extension));

    private void Ready()
    {
        if (_ready) return;
        _project.Execute("""
            CREATE TABLE IF NOT EXISTS stored_files (
                sha1      TEXT PRIMARY KEY,
                md5       TEXT NOT NULL,
                size      INTEGER NOT NULL,
                extension TEXT NOT NULL,
                added     TEXT NOT NULL)
            """);
        _ready = true;
    }
}

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>What a backup wrote.</summary>
public sealed record BackupResult(int Files, long Bytes, string Path);

/// <summary>A backup that failed its checks: what didn't match.</summary>
public sealed class BackupCheckException(string message, IReadOnlyList<string> problems) : Exception(message)
{
    public IReadOnlyList<string> Problems { get; } = problems;
}

/// <summary>
/// Backs a workspace up to one .begbackup file (a zip: the manifest, a copy of the project file and every stored
/// file) and restores one into a new folder, checking every file against the hashes the backup holds.
/// </summary>
public static class WorkspaceArchive
{
    /// <summary>
    /// Entry names and the extension are what Restore looks for, so backups already written depend
    /// on them.
    /// </summary>
    public const string Extension = ".begbackup";
    private const string ManifestEntry = "manifest.json";
    private const string FilesEntry = "files/";

    private sealed record Manifest(string ProjectFile, string Folder, string ProjectSha1, List<StoredFile> Files);

    public static BackupResult Backup(Workspace workspace, string path)
    {
        path = System.IO.Path.GetFullPath(path);
        // A database copy under a new name in the temp folder is zipped, not the project file
        // itself.
        var copy = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N") + ".begwb");
        // The zip is built beside the target as .part and moved over it only when complete.
        var temp = path + ".part";
        try
        {
            workspace.Database.BackupTo(copy);
            var files = workspace.Store.All().ToList();
            // The hash is of the copy that goes into the zip, and Restore checks the extracted
            // project against it.
            var manifest = new Manifest(System.IO.Path.GetFileName(workspace.ProjectPath), workspace.Folder, Sha1Of(copy), files);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                using (var stream = zip.CreateEntry(ManifestEntry).Open())
                    JsonSerializer.Serialize(stream, manifest);
                // The project copy is compressed with Optimal and the stored files with Fastest.
                zip.CreateEntryFromFile(copy, manifest.ProjectFile, CompressionLevel.Optimal);
                foreach (var file in files)
                    zip.CreateEntryFromFile(file.FullPath, FilesEntry + file.Sha1 + file.Extension, CompressionLevel.Fastest);
            }
            File.Move(temp, path, overwrite: true);
            // Bytes is the stored files' total size. It counts neither the project copy nor the
            // zip.
            return new BackupResult(files.Count, files.Sum(f => f.Size), path);
        }
        finally
        {
            // Runs on success too. After the move the .part is gone, and File.Delete on a missing
            // file doesn't throw.
            Project.DeleteFiles(copy);
            File.Delete(temp);
        }
    }

    /// <summary>
    /// Restores the backup into <paramref name="folder"/>, which must be new or empty. Every file is checked
    /// against the backup's hashes; when any fails, nothing is kept and <see cref="BackupCheckException"/> names them.
    /// </summary>
    public static Workspace Restore(string backupPath, string folder)
    {
        folder = System.IO.Path.GetFullPath(folder);
        // A folder with anything in it is refused before anything is written.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException($"“{folder}” isn't empty. Restore into a new folder.");
        var problems = new List<string>();
        string? projectPath = null;
        Manifest manifest = null!;
        try
        {
            using var zip = ZipFile.OpenRead(backupPath);
            using (var stream = (zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("it has no manifest")).Open())
                manifest = JsonSerializer.Deserialize<Manifest>(stream) ?? throw new InvalidDataException("its manifest is empty");
            Directory.CreateDirectory(folder);
            // Only the manifest's file name is used, so the project always lands directly in the
            // folder.
            projectPath = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(manifest.ProjectFile));
            Extract(zip, manifest.ProjectFile, projectPath, manifest.ProjectSha1, problems);
            var store = Workspace.FolderFor(projectPath);
            // Each file goes to its store under a folder named by the first two hash characters: a
            // hash "ab12…" with ".pdf" goes to ab/ab12….pdf.
            foreach (var file in manifest.Files)
                Extract(zip, FilesEntry + file.Sha1 + file.Extension,
                    System.IO.Path.Combine(store, file.Sha1[..2], file.Sha1 + file.Extension), file.Sha1, problems);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException && projectPath is not null)
        {
            // Once extraction has begun (projectPath is set), a failure is one more problem, so
            // the folder is removed below.
            problems.Add(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            // Failing before anything was extracted means the file isn't a readable backup.
            throw new BackupCheckException($"“{backupPath}” isn't a workspace backup, or it is damaged.", [ex.Message]);
        }

        if (problems.Count == 0)
        {
            var workspace = Workspace.Open(projectPath!);
            // The restored workspace is pointed at the folder the manifest recorded.
            workspace.Repoint(manifest.Folder);
            return workspace;
        }
        // The folder was new or empty when the restore began, so removing it leaves nothing
        // behind.
        Directory.Delete(folder, true);
        throw new BackupCheckException($"{problems.Count:N0} files in the backup don't match, so nothing was restored.", problems);
    }

    private static void Extract(ZipArchive zip, string name, string target, string sha1, List<string> problems)
    {
        var entry = zip.GetEntry(name);
        if (entry is null)
        {
            problems.Add($"{name}: not in the backup");
            return;
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
        try
        {
            // ExtractToFile doesn't overwrite: a file already at the target throws.
            entry.ExtractToFile(target);
            // A mismatch is recorded and the extraction goes on, so every bad file gets named.
            if (!string.Equals(Sha1Of(target), sha1, StringComparison.OrdinalIgnoreCase))
                problems.Add($"{name}: its bytes don't match the hash it was backed up with");
        }
        catch (InvalidDataException ex)
        {
            problems.Add($"{name}: {ex.Message}");
        }
    }

    private static string Sha1Of(string path)
    {
        using var stream = File.OpenRead(path);
        // The hash is lowercase hex, the form used in the zip entry names.
        return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
    }
}

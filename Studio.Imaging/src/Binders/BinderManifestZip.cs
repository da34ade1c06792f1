using ICSharpCode.SharpZipLib.Zip;

namespace Studio.Imaging.Binders;

public static partial class BinderManifest
{
    /// <summary>
    /// Zips the finished binder folder, next to it, with the same name and .zip; with a password,
    /// with AES-256. Path names are UTF-8, so nobody's file names come out broken. A native or a
    /// recording that is already compressed by its file type is deflated only lightly, so it does not
    /// spend a long minute shrinking something that will not shrink, while the manifests and checksums
    /// compress well.
    /// </summary>
    public static string Zip(string folder, string password, CancellationToken cancel = default)
    {
        // Without trimming, a trailing separator would make GetFileName return an empty name.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        var name = Path.GetFileName(folder);
        // The zip sits beside the folder, not in it, so Files never picks it up.
        var zipPath = Path.Combine(Path.GetDirectoryName(folder)!, name + ".zip");
        // Writing to ".part" and moving at the end means a cancelled or failed run never leaves a
        // half-written zip under the final name. The finally removes the leftover.
        var partial = zipPath + ".part";
        try
        {
            using (var stream = File.Create(partial))
            using (var zip = new ZipOutputStream(stream) { IsStreamOwner = false, UseZip64 = UseZip64.Dynamic })
            {
                if (!string.IsNullOrEmpty(password)) zip.Password = password;
                foreach (var (full, rel) in Files(folder))
                {
                    cancel.ThrowIfCancellationRequested();
                    var already = Path.GetExtension(full).ToLowerInvariant() is ".pdf" or ".jpg" or ".png" or ".zip"
                        or ".mp4" or ".mp3" or ".jpeg" or ".docx" or ".xlsx" or ".pptx";
                    // The level must be set before PutNextEntry to apply to that entry.
                    zip.SetLevel(already ? 1 : 6);
                    // Entries sit under the folder's name, so unzipping recreates the folder.
                    var entry = new ZipEntry($"{name}/{rel}") { DateTime = File.GetLastWriteTime(full), Size = new FileInfo(full).Length, IsUnicodeText = true };
                    if (!string.IsNullOrEmpty(password)) entry.AESKeySize = 256;
                    zip.PutNextEntry(entry);
                    using (var input = File.OpenRead(full)) input.CopyTo(zip);
                    zip.CloseEntry();
                }
                zip.Finish();
            }
            // A zip from an earlier build of the same folder is replaced.
            File.Move(partial, zipPath, overwrite: true);
            return zipPath;
        }
        finally { try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { } }
    }
}

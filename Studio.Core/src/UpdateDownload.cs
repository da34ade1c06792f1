/*
 * Downloads an update's installer from a web address, or copies it from a path, into a folder,
 * writing a .part file that is renamed to the installer's name only after the optional SHA-256
 * check passes. CopyAsync streams the bytes and reports progress, and MatchesAsync is the same
 * check callers can run on a file already present.
 */
using System.Security.Cryptography;

namespace Studio.Core;

/// <summary>Fetches an update's installer into a folder and checks it against the feed's hash.</summary>
public static class UpdateDownload
{
    /// <summary>
    /// SpecialFolderOption.Create makes the local application data folder exist; the subfolders are
    /// left to the CreateDirectory call in DownloadAsync.
    /// </summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Valvarex", "Updates");

    /// <summary>Downloads the installer (reporting 0..1) and returns its path.</summary>
    /// <exception cref="UpdateMismatchException">Its hash isn't the feed's; the file is deleted.</exception>
    /// <exception cref="IOException">It couldn't be fetched or written.</exception>
    public static async Task<string> DownloadAsync(UpdateInfo update, string folder, Version current, IProgress<double>? progress = null,
        HttpMessageHandler? handler = null)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, update.InstallerFileName);
        var part = target + ".part";
        try
        {
            await using (var output = File.Create(part))
            {
                if (Uri.TryCreate(update.Installer, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    using var client = UpdateCheck.Client(handler, current);
                    // ResponseHeadersRead returns once headers arrive, so the body streams through
                    // CopyAsync and progress moves as bytes come in; a non-success status throws
                    // HttpRequestException.
                    using var reply = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                    reply.EnsureSuccessStatusCode();
                    await using var input = await reply.Content.ReadAsStreamAsync();
                    await CopyAsync(input, output, reply.Content.Headers.ContentLength, progress);
                }
                else
                {
                    await using var input = File.OpenRead(update.Installer);
                    await CopyAsync(input, output, input.Length, progress);
                }
            }
            // With no hash in the feed the file is accepted unchecked.
            if (update.Sha256.Length > 0 && !await MatchesAsync(part, update.Sha256))
                throw new UpdateMismatchException($"The downloaded file's SHA-256 isn't {update.Sha256}.");
            File.Move(part, target, overwrite: true);
            return target;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UnauthorizedAccessException or IOException)
        {
            // UpdateMismatchException is an IOException, so a failed hash lands here too; the
            // .part file has been closed by then and is deleted, an IOException is rethrown as it
            // is and other failures are wrapped in one.
            try { File.Delete(part); } catch (IOException) { }
            throw ex as IOException ?? new IOException(ex.Message, ex);
        }
    }

    /// <summary>Whether the file exists and its SHA-256 is the given hex.</summary>
    public static async Task<bool> MatchesAsync(string file, string sha256)
    {
        try
        {
            if (!File.Exists(file)) return false;
            await using var input = File.OpenRead(file);
            // ToHexString gives uppercase hex, so the comparison ignores case and trims the
            // expected value.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(input));
            return hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static async Task CopyAsync(Stream input, Stream output, long? length, IProgress<double>? progress)
    {
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            // Progress is reported only when the length is known and positive: a 200,000-byte file
            // read in full 81,920-byte chunks reports about 0.41, 0.82 and 1.0. The final 1 is
            // always sent, even when the length was unknown.
            if (length > 0) progress?.Report((double)done / length.Value);
        }
        progress?.Report(1);
    }
}

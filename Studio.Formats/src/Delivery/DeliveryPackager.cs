/*
 * Packs a folder into one or more zip files for sending, then writes a CSV manifest and a text
 * receipt beside them. Plan checks the options, lists the files in ordinal path order and shares
 * them out over the parts. PlannedFiles and Make both call it, so the paths listed before packing
 * are the ones Make writes. Make streams each file once, taking SHA-256 and MD5 while compressing,
 * and records each zip's own hash. It then writes the manifest and a receipt that also hashes the
 * manifest. Check, when asked, reopens the zips, compares every entry with the manifest and
 * returns problems as text rather than throwing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Studio.Formats.Delivery;

/// <summary>What to send and how: the folder, where the package goes, its name, its password (null for none), the part size (0 for one zip), whether to read it back, and whether an old package of that name is replaced.</summary>
public sealed class DeliveryOptions
{
    public string SourceFolder { get; init; } = "";
    public string OutputFolder { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Any non-null value, even an empty one, turns on AES-256 encryption.
    /// </summary>
    public string? Password { get; init; }
    /// <summary>
    /// 0 gives one zip named Name.zip. Above 0, Plan starts a new part whenever the next file would
    /// push the current part past this size.
    /// </summary>
    public long PartBytes { get; init; }
    public bool Check { get; init; } = true;
    public bool Replace { get; init; }
}

/// <summary>One delivered file: its path inside the zip, its size, its hashes, and the zip it is in.</summary>
public sealed record DeliveryFile(string Path, long Bytes, string Sha256, string Md5, string Part);

/// <summary>
/// Zips a folder for sending, locked with AES-256 when it has a password, split into parts of up to a size that each
/// open on their own (no file is spread over two), with a manifest of every file's size, SHA-256 and MD5 and a receipt
/// with each zip's hash. Unless told not to, every file is then read back from the zips and checked against the manifest.
/// </summary>
public static class DeliveryPackager
{
    /// <summary>
    /// 57 characters, leaving out I, O, l, 0 and 1. Twenty of them give about 116.6 bits of
    /// randomness.
    /// </summary>
    private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

    /// <summary>A new random password: four groups of five letters and digits, with none that read alike.</summary>
    public static string NewPassword() =>
        string.Join("-", Enumerable.Range(0, 4).Select(_ => RandomNumberGenerator.GetString(Letters, 5)));

    /// <summary>A size for people: 512 bytes, 3.4 KB, 12.0 MB, 4.00 GB (binary units).</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString("N0", CultureInfo.CurrentCulture) + " bytes",
        < 1024L * 1024 => (bytes / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " KB",
        < 1024L * 1024 * 1024 => (bytes / 1048576d).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
        _ => (bytes / 1073741824d).ToString("0.00", CultureInfo.CurrentCulture) + " GB",
    };

    /// <summary>Every file making the package would write: the zips, the manifest and the receipt.</summary>
    public static IReadOnlyList<string> PlannedFiles(DeliveryOptions options)
    {
        // Goes through Plan, so it throws the same argument errors that Make would.
        var (parts, _) = Plan(options);
        return [.. parts.Select(p => p.Path), ManifestPath(options), ReceiptPath(options)];
    }

    public static DeliveryResult Make(DeliveryOptions options, IProgress<DeliveryProgress>? progress = null, CancellationToken token = default)
    {
        var (parts, root) = Plan(options);
        var planned = PlannedFiles(options);
        // Any Name.*.zip counts, so parts left by an earlier run with a different part count are
        // found and removed too, along with any planned file that already exists.
        var old = Directory.Exists(options.OutputFolder)
            ? Directory.GetFiles(options.OutputFolder, options.Name + ".*").Where(f => f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).Concat(planned).Where(File.Exists).Distinct().ToList()
            : [];
        if (old.Count > 0 && !options.Replace)
            throw new ArgumentException($"There's already a package called {options.Name} in {options.OutputFolder}. Give --replace to make it again.");
        Directory.CreateDirectory(options.OutputFolder);
        // Old files are deleted only after the Replace check, so without --replace nothing is
        // touched.
        foreach (var file in old) File.Delete(file);

        int filesTotal = parts.Sum(p => p.Files.Count), filesDone = 0;
        long bytesTotal = parts.Sum(p => p.Files.Sum(f => f.Length)), bytesDone = 0;
        var files = new List<DeliveryFile>();
        var made = new List<DeliveryPart>();
        // One 1 MiB buffer is reused for every file and every part.
        var buffer = new byte[1 << 20];
        try
        {
            foreach (var part in parts)
            {
                var partName = Path.GetFileName(part.Path);
                // The stream is closed at the end of this block, before the zip's size and hash
                // are taken below.
                using (var zip = new ZipOutputStream(File.Create(part.Path)))
                {
                    zip.SetLevel(6);
                    if (options.Password is not null) zip.Password = options.Password;
                    foreach (var file in part.Files)
                    {
                        token.ThrowIfCancellationRequested();
                        // The relative path with forward slashes. This same string goes in the
                        // manifest and is looked up by Check.
                        var name = Path.GetRelativePath(root, file.FullName).Replace('\\', '/');
                        progress?.Report(new DeliveryProgress("Packing", filesDone, filesTotal, bytesDone, bytesTotal, name));
                        var entry = new ZipEntry(ZipEntry.CleanName(name)) { DateTime = file.LastWriteTime, Size = file.Length };
                        // Encryption is set per entry, so every file in every part gets AES-256
                        // when a password is given.
                        if (options.Password is not null) entry.AESKeySize = 256;
                        zip.PutNextEntry(entry);
                        // Both hashes are fed from the same buffer that goes into the zip, so each
                        // file is read once and the manifest describes exactly the bytes packed.
                        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
                        using (var input = file.OpenRead())
                        {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                sha.AppendData(buffer, 0, read);
                                md5.AppendData(buffer, 0, read);
                                zip.Write(buffer, 0, read);
                                bytesDone += read;
                            }
                        }
                        zip.CloseEntry();
                        files.Add(new DeliveryFile(name, file.Length, Hex(sha.GetHashAndReset()), Hex(md5.GetHashAndReset()), partName));
                        filesDone++;
                    }
                }
                // Measured and hashed after the zip is closed, so the receipt matches the file on
                // disk.
                var zipBytes = new FileInfo(part.Path).Length;
                using var stream = File.OpenRead(part.Path);
                made.Add(new DeliveryPart(part.Path, zipBytes, part.Files.Count, Hex(SHA256.HashData(stream))));
            }
            // A final report with every file done and no current name.
            progress?.Report(new DeliveryProgress("Packing", filesDone, filesTotal, bytesDone, bytesTotal, ""));
        }
        catch (OperationCanceledException)
        {
            // Only cancellation removes the parts made so far. The manifest and receipt aren't
            // written yet at this point.
            foreach (var part in parts.Where(p => File.Exists(p.Path))) File.Delete(part.Path);
            throw;
        }

        var manifest = ManifestPath(options);
        // UTF-8 without a byte order mark.
        using (var writer = new StreamWriter(manifest, false, new UTF8Encoding(false)))
        {
            writer.WriteLine("Path,Bytes,SHA-256,MD5,Zip");
            // Only the path and the part name can need quoting. Sizes and hex hashes never do.
            foreach (var f in files) writer.WriteLine(string.Join(",", Csv(f.Path), f.Bytes.ToString(CultureInfo.InvariantCulture), f.Sha256, f.Md5, Csv(f.Part)));
        }
        var receipt = ReceiptPath(options);
        var lines = new List<string>
        {
            $"Delivery {options.Name}",
            $"Made {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} by {Environment.UserName} on {Environment.MachineName}",
            $"From {root}",
            $"{files.Count:N0} files, {Size(files.Sum(f => f.Bytes))}, in {made.Count:N0} zip file{(made.Count == 1 ? "" : "s")}"
                + (options.Password is null ? ", with no password." : ", locked with AES-256 (the password is sent separately)."),
            "",
        };
        lines.AddRange(made.Select(p => $"{Path.GetFileName(p.Path)}  {p.Files:N0} file{(p.Files == 1 ? "" : "s")}  {p.Bytes.ToString(CultureInfo.InvariantCulture)} bytes  SHA-256 {p.Sha256}"));
        // The receipt holds the manifest's hash, and the manifest holds every file's hash, so the
        // receipt covers the whole package.
        using (var stream = File.OpenRead(manifest)) lines.Add($"{Path.GetFileName(manifest)}  SHA-256 {Hex(SHA256.HashData(stream))}");
        File.WriteAllLines(receipt, lines, new UTF8Encoding(false));

        // With checking off, problems is empty. The Check flag is passed on so that "not checked"
        // can be told apart from "no problems".
        var problems = options.Check ? Check(made, files, options.Password, progress, token) : [];
        return new DeliveryResult(made, files, manifest, receipt, options.Check, problems);
    }

    /// <summary>Reads every file back from the zips and compares it with the manifest.</summary>
    private static List<string> Check(IReadOnlyList<DeliveryPart> parts, IReadOnlyList<DeliveryFile> files, string? password,
        IProgress<DeliveryProgress>? progress, CancellationToken token)
    {
        var problems = new List<string>();
        // Keyed by zip and path, so a file found in the wrong part is reported as not in the
        // manifest there and also as missing from its own part.
        var expected = files.ToDictionary(f => (f.Part, f.Path));
        var seen = new HashSet<(string, string)>();
        long bytesTotal = files.Sum(f => f.Bytes), bytesDone = 0;
        int done = 0;
        foreach (var part in parts)
        {
            var partName = Path.GetFileName(part.Path);
            try
            {
                using var zip = new ZipFile(part.Path);
                if (password is not null) zip.Password = password;
                foreach (ZipEntry entry in zip)
                {
                    token.ThrowIfCancellationRequested();
                    // Directory entries are skipped. Only files are compared.
                    if (!entry.IsFile) continue;
                    progress?.Report(new DeliveryProgress("Checking", done, files.Count, bytesDone, bytesTotal, entry.Name));
                    if (!expected.TryGetValue((partName, entry.Name), out var file)) { problems.Add($"{partName} holds {entry.Name}, which isn't in the manifest."); continue; }
                    seen.Add((partName, entry.Name));
                    using var stream = zip.GetInputStream(entry);
                    var hash = Hex(SHA256.HashData(stream));
                    if (hash != file.Sha256) problems.Add($"{entry.Name} in {partName} doesn't match the original (SHA-256 {hash}, expected {file.Sha256}).");
                    // Progress counts the manifest's byte sizes, which is why it is added only for
                    // files that are in the manifest.
                    bytesDone += file.Bytes;
                    done++;
                }
            }
            catch (Exception e) when (e is ZipException or IOException)
            {
                // One unreadable zip adds a single problem and checking goes on with the next
                // part. Its files are then also reported as missing below.
                problems.Add($"{partName} couldn't be read back: {e.Message}");
            }
        }
        // Every manifest file never seen in its own zip is reported.
        problems.AddRange(files.Where(f => !seen.Contains((f.Part, f.Path))).Select(f => $"{f.Path} is missing from {f.Part}."));
        return problems;
    }

    /// <summary>The files to send, in order, shared out over the parts; a file bigger than a part has a part of its own.</summary>
    private static (List<(string Path, List<FileInfo> Files)> Parts, string Root) Plan(DeliveryOptions options)
    {
        var root = Path.GetFullPath(options.SourceFolder);
        if (!Directory.Exists(root)) throw new ArgumentException($"The folder to send, {options.SourceFolder}, isn't there.");
        if (options.Name.Length == 0 || options.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{options.Name}' can't be a file name; give the package another --name.");
        // 0 means no split. Anything below 0 is refused.
        if (options.PartBytes < 0) throw new ArgumentException("The part size can't be below 0.");
        var output = Path.GetFullPath(options.OutputFolder);
        // The separator is appended so that "C:\data2" isn't taken as inside "C:\data". An output
        // folder equal to the source is caught as well.
        if ((output + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Save the package outside the folder being sent.");
        // Ordinal order of relative paths, so the same folder always gives the same order and the
        // same parts.
        var files = new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
            .OrderBy(f => Path.GetRelativePath(root, f.FullName), StringComparer.Ordinal).ToList();
        if (files.Count == 0) throw new ArgumentException($"There are no files in {root}.");
        var groups = new List<List<FileInfo>> { new() };
        long size = 0;
        foreach (var file in files)
        {
            // With PartBytes 100, sizes 40, 50, 30, 150, 20 give the parts [40, 50], [30], [150],
            // [20]. The Count check keeps a part from ever being empty, so a file bigger than the
            // part size gets a part of its own.
            if (options.PartBytes > 0 && groups[^1].Count > 0 && size + file.Length > options.PartBytes) { groups.Add([]); size = 0; }
            groups[^1].Add(file);
            size += file.Length;
        }
        // Only one group with PartBytes 0 is called Name.zip. Otherwise parts are numbered from 1
        // with two digits below 100 parts and three from there on: 12 parts run Name.part01.zip to
        // Name.part12.zip, and a split that fits in one part is still Name.part01.zip.
        var parts = groups.Select((g, i) => (Path.Combine(output, groups.Count == 1 && options.PartBytes == 0
            ? options.Name + ".zip" : $"{options.Name}.part{(i + 1).ToString(groups.Count < 100 ? "D2" : "D3", CultureInfo.InvariantCulture)}.zip"), g)).ToList();
        return (parts, root);
    }

    private static string ManifestPath(DeliveryOptions o) => Path.Combine(Path.GetFullPath(o.OutputFolder), o.Name + " manifest.csv");
    private static string ReceiptPath(DeliveryOptions o) => Path.Combine(Path.GetFullPath(o.OutputFolder), o.Name + " receipt.txt");
    /// <summary>
    /// Lower-case hex, so hashes in the manifest, the receipt and Check compare as plain strings.
    /// </summary>
    private static string Hex(byte[] hash) => Convert.ToHexStringLower(hash);
    /// <summary>
    /// Quotes a value holding a comma, quote or newline and doubles its quotes: a"b,c becomes
    /// "a""b,c".
    /// </summary>
    private static string Csv(string value) => value.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}

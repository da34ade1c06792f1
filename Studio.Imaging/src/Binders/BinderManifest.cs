using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Imaging.Binders;

/// <summary>
/// One item of a built binder, as saved in "Binder files\binder.json" beside the binder's other files.
/// </summary>
public sealed record BinderManifestEntry(long RowId, string DocId, string Tab, string TabFolder, string Exhibit,
    string BaseName, string Form, string Pdf, string Native, int Pages, string Problem, string Fingerprint);

public sealed record BinderManifestFile(string Name, string Made, string MadeBy,
    IReadOnlyList<BinderManifestEntry> Entries)
{
    public int Version { get; init; } = 1;
}

public static partial class BinderManifest
{
    /// <summary>
    /// Read and Write share these options, so the camelCase names ("rowId", "docId") round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Where a binder folder keeps its manifest, beside its index and its checksums.</summary>
    public static string PathIn(string folder) => Path.Combine(folder, "Binder files", "binder.json");

    public static BinderManifestFile? Read(string folder)
    {
        var path = PathIn(folder);
        // A missing file, an unreadable one or malformed JSON all give null. Any other exception
        // still propagates.
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<BinderManifestFile>(File.ReadAllText(path), Json); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    internal static void Write(BinderPlan plan, IReadOnlyList<BinderEntry> entries)
    {
        // Local time with no offset, written in the invariant culture so the text does not follow
        // the machine's settings.
        var file = new BinderManifestFile(plan.Name, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Environment.UserName,
            entries.Select(e => new BinderManifestEntry(e.RowId, e.DocId, e.Tab, e.TabFolder, e.Exhibit,
                e.BaseName, e.Form, e.PdfFile, e.NativeFile, e.Pages, e.Problem, e.Fingerprint)).ToList());
        var path = PathIn(plan.Folder);
        // The first build of a folder has no "Binder files" directory yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF-8 with no byte-order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(file, Json), new UTF8Encoding(false));
    }

    /// <summary>
    /// Writes checksums.txt, the SHA-256 of every file in the binder. A reviewer who has the checksums
    /// can confirm a copy is the copy that was produced; one who does not still gets a manifest of
    /// what was in the binder. Hashed by stream, so a video is not read into memory.
    /// </summary>
    internal static List<(string Full, long Size)> WriteChecksums(string folder)
    {
        var target = Path.Combine(folder, "Binder files", "checksums.txt");
        // checksums.txt is rewritten by this call, so it is left out of its own list. Case is
        // ignored to match Windows paths.
        var files = Files(folder).Where(f => !f.Full.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
        var text = new StringBuilder("SHA-256 of every file in this binder. Paths are relative to the binder folder.\r\n\r\n");
        foreach (var (full, rel) in files)
        {
            using var stream = File.OpenRead(full);
            // Lowercase hex, two spaces, then the forward-slash relative path, the layout
            // sha256sum prints. Lines follow the sorted order of Files.
            text.Append(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()).Append("  ").Append(rel).Append("\r\n");
        }
        File.WriteAllText(target, text.ToString(), new UTF8Encoding(false));
        // Sizes are taken after hashing. The checksum file is appended last with its final size,
        // so the list covers every file.
        return files.Select(f => (f.Rel, (long)new FileInfo(f.Full).Length))
            .Append(("Binder files/checksums.txt", new FileInfo(target).Length)).ToList();
    }

    /// <summary>Every file under the binder folder, working copies left out.</summary>
    public static List<(string Full, string Rel)> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => (Full: f, Rel: Path.GetRelativePath(folder, f).Replace('\\', '/')))
            .Where(f => !f.Rel.Contains("/~work/", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Rel, StringComparer.OrdinalIgnoreCase).ToList();
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Studio.Formats.Chat;

/// <summary>
/// Reads an exported message archive whichever way it came handed over: as a folder,
/// or as one of the zip files Slack and Google make of it. Everything downstream of
/// here works with folder-relative paths, so a reader does not need to know which.
/// </summary>
internal sealed class ChatSource : IDisposable
{
    private readonly ZipArchive? _zip;
    /// <summary>
    /// Zip paths are stored with / and compared ignoring case, matching how Find and the folder
    /// listing treat them.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _folder;

    private ChatSource(string? folder, ZipArchive? zip)
    {
        _folder = folder;
        _zip = zip;
        if (zip != null)
            foreach (ZipArchiveEntry e in zip.Entries.Where(e => e.Name.Length > 0))
                _entries[e.FullName.Replace('\\', '/')] = e;

        Entries = zip != null
            ? [.. _entries.Keys]
            : [.. Directory.EnumerateFiles(folder!, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder!, f).Replace('\\', '/'))];
    }

    /// <summary>A folder, or the .zip file that keeps one.</summary>
    public static ChatSource Open(string path) =>
        Directory.Exists(path)
            ? new ChatSource(path, null)
            : new ChatSource(null, ZipFile.OpenRead(path));

    /// <summary>A zip read from a stream.</summary>
    public static ChatSource FromZip(Stream stream) =>
        new(null, new ZipArchive(stream, ZipArchiveMode.Read));

    public void Dispose() => _zip?.Dispose();

    /// <summary>
    /// Every file, as a path relative to the export folder, using /.
    /// </summary>
    public IReadOnlyList<string> Entries { get; }

    public bool Has(string entry) => Find(entry) != null;

    /// <summary>
    /// The file at <paramref name="entry"/>, ignoring case, or the one whose last
    /// part is that name, which finds channel.json inside a zip that is one folder deep.
    /// </summary>
    public string? Find(string entry) =>
        Entries.FirstOrDefault(e => e.Equals(entry, StringComparison.OrdinalIgnoreCase)) ??
        Entries.FirstOrDefault(e => e.EndsWith("/" + entry, StringComparison.OrdinalIgnoreCase));

    /// <summary>The bytes of a file. The caller disposes it.</summary>
    public Stream OpenRead(string entry) =>
        _zip != null ? _entries[entry].Open() : File.OpenRead(Path.Combine(_folder!, entry));

    public string ReadText(string entry)
    {
        using Stream s = OpenRead(entry);
        using var r = new StreamReader(s, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return r.ReadToEnd();
    }

    /// <summary>A file as JSON, or null where it is not JSON.</summary>
    public JsonNode? ReadJson(string entry)
    {
        try { return JsonNode.Parse(ReadText(entry)); }
        catch (JsonException) { return null; }   // an export is not always clean
    }

    public long Size(string entry) =>
        _zip != null ? _entries[entry].Length : new FileInfo(Path.Combine(_folder!, entry)).Length;

    /// <summary>Writes one file into a folder and returns where it is now.</summary>
    public string? Extract(string entry, string? outFolder)
    {
        // A folder's files are already on disk, so their own path is returned and nothing is
        // copied.
        if (_zip == null) return Path.GetFullPath(Path.Combine(_folder!, entry));
        // A zip entry with no folder to write to has no path and yields null.
        if (outFolder == null) return null;

        // The entry's folders are flattened into the name, so a/b.png becomes a_b.png. An existing
        // file of that name is reused rather than written again.
        string path = Path.Combine(outFolder, ChatText.SafeName(entry.Replace('/', '_')));
        Directory.CreateDirectory(outFolder);
        if (!File.Exists(path))
        {
            using Stream src = OpenRead(entry);
            using FileStream dst = File.Create(path);
            src.CopyTo(dst);
        }
        return path;
    }
}

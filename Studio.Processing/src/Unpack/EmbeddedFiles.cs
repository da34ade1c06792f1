using System.IO.Compression;

namespace Studio.Processing.Unpack;

/// <summary>What was taken out of a file: the embedded files, and notes on what couldn't be.</summary>
public sealed record EmbeddedContents(IReadOnlyList<Unpacked> Files, IReadOnlyList<string> Notes);

/// <summary>
/// Files embedded in Office files (their embeddings folder) and, when asked, the pictures in them
/// (their media folder), and files attached to PDFs. Each becomes a child document of the file it was in.
/// </summary>
public static class EmbeddedFiles
{
    public static EmbeddedContents Read(string path, FileType type, bool files, bool pictures, CancellationToken cancel)
    {
        var found = new List<Unpacked>();
        var notes = new List<string>();
        if (type.Extension == "pdf")
        {
            // Files attached to a PDF are files; a PDF holds no pictures as files of their own.
            if (!files) return new EmbeddedContents(found, notes);
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            if (pdf.Advanced.TryGetEmbeddedFiles(out var attached))
                foreach (var file in attached)
                    found.Add(new Unpacked(file.FileSpecification is { Length: > 0 } named ? named : file.Name, file.Bytes.ToArray()));
            return new EmbeddedContents(found, notes);
        }
        // Office 97-2003 files keep their embedded objects in OLE storages this doesn't read.
        if (type.Extension is "doc" or "xls") return new EmbeddedContents(found, notes);

        using var zip = ZipFile.OpenRead(path);
        foreach (var entry in zip.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            cancel.ThrowIfCancellationRequested();
            var parts = entry.FullName.Split('/');
            if (parts.Length < 3 || entry.Name.Length == 0) continue;
            var wanted = parts[^2] switch { "embeddings" => files, "media" => pictures, _ => false };
            if (!wanted) continue;
            try
            {
                using var stream = entry.Open();
                using var held = new MemoryStream();
                stream.CopyTo(held);
                found.Add(new Unpacked(entry.Name, held.ToArray(), "", entry.LastWriteTime.UtcDateTime.Year > 1980 ? entry.LastWriteTime.UtcDateTime : null));
            }
            catch (InvalidDataException ex)
            {
                notes.Add($"The embedded file {entry.Name} couldn't be taken out ({ex.Message})");
            }
        }
        return new EmbeddedContents(found, notes);
    }
}

/*
 * Writes a generated sample set out as a loadable production, or adds it to a project. WriteVolume
 * writes a Concordance DAT with one row per document and an Opticon OPT with one line per page,
 * and it can also write the page images and text files. It then stores the root folder and whether
 * files were written on the set. WriteToProject reads those values to decide whether to make paths
 * absolute and to link text and natives, so the order of the two calls matters.
 */
using System.Globalization;
using System.Text;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Core.Samples;

/// <summary>Where a sample volume went.</summary>
public sealed record SampleVolume(string VolumeFolder, string DataFile, string ImageFile, int FilesWritten);

/// <summary>Writes a sample set out as a load-file volume, or into a project.</summary>
public static class SampleWriter
{
    /// <summary>
    /// The Concordance field separator (character 20) and text qualifier.
    /// </summary>
    private const char Delimiter = '\u0014', Quote = 'þ';

    /// <summary>
    /// Writes a Concordance DAT and an Opticon OPT into <paramref name="folder"/>, beside the volume folder they
    /// point into; with <paramref name="files"/> the volume gets the page images (drawn by the registered
    /// <see cref="SamplePage.Renderer"/>, else left blank), each document's text and a placeholder native holding it.
    /// </summary>
    public static SampleVolume WriteVolume(SampleSet set, string folder, bool files, IProgress<long>? progress = null)
    {
        // A relative folder resolves against the current directory; this full root is what the set
        // keeps for later paths.
        var root = Path.GetFullPath(folder);
        var volume = Path.Combine(root, set.Options.Volume);
        Directory.CreateDirectory(volume);
        // The load files sit in the root beside the volume folder and take the volume's name, e.g.
        // VOL001.dat and VOL001.opt.
        var dataFile = Path.Combine(root, set.Options.Volume + ".dat");
        var imageFile = Path.Combine(root, set.Options.Volume + ".opt");

        // The DAT gets a UTF-8 byte-order mark; the OPT below is written without one.
        using (var dat = new StreamWriter(dataFile, false, new UTF8Encoding(true)))
        {
            // Any qualifier character inside a value is removed so it can't close the field early.
            string Row(IEnumerable<string> values) => string.Join(Delimiter, values.Select(v => Quote + v.Replace(Quote.ToString(), "") + Quote));
            // The header has the Bates range and parent first, then the sample fields in column
            // order, then the two file paths. Data rows follow the same order.
            dat.Write(Row(new[] { "BegBates", "EndBates", "ParentDocID" }.Concat(SampleGenerator.Fields.Select(f => f.Name)).Append("NativePath").Append("TextPath")) + "\r\n");
            // Each document needs at least one page, a native and a text file, as generated sets
            // have. Values that aren't strings are written empty.
            foreach (var d in set.Documents)
                dat.Write(Row(new[] { d.Pages[0].Identifier, d.Pages[^1].Identifier, d.ParentDocId ?? "" }
                    .Concat(SampleGenerator.Fields.Select(f => d.Values.GetValueOrDefault(f.Name) as string ?? ""))
                    .Append(d.Native!.Path.Replace('/', '\\')).Append(d.TextFiles[0].Path.Replace('/', '\\'))) + "\r\n");
        }

        // Counts the images, text files and natives written, for progress and the returned total.
        int written = 0;
        using (var opt = new StreamWriter(imageFile, false, new UTF8Encoding(false)))
            foreach (var d in set.Documents)
                for (int p = 0; p < d.Pages.Count; p++)
                {
                    // Every page gets an OPT line. The first page carries Y as the document break
                    // and the page count; the folder and box break fields stay empty.
                    var page = d.Pages[p];
                    // Load files keep Windows paths.
                    opt.Write(string.Join(',', page.Identifier, set.Options.Volume, page.ImagePath!.Replace('/', '\\'),
                        p == 0 ? "Y" : "", "", "", p == 0 ? d.Pages.Count.ToString(CultureInfo.InvariantCulture) : "") + "\r\n");
                    // Pages marked as missing images stay listed in the OPT but get no file.
                    if (!files || set.MissingImages.Contains(page.Identifier)) continue;
                    var target = Path.Combine(root, page.ImagePath!);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Image paths are relative to the root, so images land under the volume
                    // folder.
                    File.WriteAllBytes(target, SamplePage.Renderer is { } render ? render(set.Content[page.Identifier]) : BlankTiff());
                    written++;
                    progress?.Report(written);
                }
        if (files)
            foreach (var d in set.Documents)
            foreach (var file in d.Files)
            {
                var target = Path.Combine(root, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The native and the text file both get the document's page lines in page order,
                // so the placeholder native holds the same text.
                File.WriteAllLines(target, d.Pages.SelectMany(p => set.Content[p.Identifier].Lines), new UTF8Encoding(false));
                written++;
                progress?.Report(written);
            }
        // WriteToProject relies on these three values.
        set.VolumeFolder = volume;
        set.Root = root;
        set.FilesWritten = files;
        return new SampleVolume(volume, dataFile, imageFile, written);
    }

    /// <summary>Adds the set's documents (those not there yet) to a project, its fields first.</summary>
    public static WriteSummary WriteToProject(SampleSet set, Project project, IProgress<long>? progress = null)
    {
        // GetOrAdd leaves any field the project already has as it is.
        foreach (var (name, type) in SampleGenerator.Fields) project.Fields.GetOrAdd(name, type);
        using var writer = project.Documents.BeginWrite($"Added {set.Documents.Count:N0} sample documents");
        long done = 0;
        foreach (var source in set.Documents)
        {
            // Documents already in the project are skipped, so a second run adds nothing.
            if (writer.Contains(source.DocId)) continue;
            var document = new Document(source.DocId) { ParentDocId = source.ParentDocId };
            foreach (var (k, v) in source.Values) document.Values[k] = v;
            // Before any volume is written, Root is null and image paths stay relative.
            document.Pages.AddRange(source.Pages.Select(p => set.Root is null ? p
                : p with { ImagePath = Path.Combine(set.Root, p.ImagePath!) }));
            // Text and natives are linked once the volume holds them.
            if (set.Root is not null && set.FilesWritten)
                document.Files.AddRange(source.Files.Select(f => f with { Path = Path.Combine(set.Root, f.Path) }));
            writer.Add(document);
            // Progress is reported every 100 documents, then once more with the final count.
            if (++done % 100 == 0) progress?.Report(done);
        }
        progress?.Report(done);
        return writer.Complete();
    }

    private static byte[]? _blank;

    /// <summary>A white letter page, 1700 by 2200 at 200 DPI, one bit a pixel, PackBits rows.</summary>
    private static byte[] BlankTiff()
    {
        // The image is built once, and the same array is returned after that.
        if (_blank is not null) return _blank;
        const int width = 1700, height = 2200;
        // A row of 213 zero bytes (white) is two PackBits runs: 128 and 85.
        byte[] row = [unchecked((byte)-127), 0, unchecked((byte)-84), 0];
        // 4 bytes a row times 2200 rows gives 8800 bytes of strip data.
        var data = new byte[row.Length * height];
        for (int y = 0; y < height; y++) row.CopyTo(data, y * row.Length);
        // TIFF tags in ascending order: the size, 1 bit a sample, PackBits (32773), and
        // photometric 0 so that zero bits are white. The image is one strip of all rows, with
        // resolution in inches. Tags 273, 282 and 283 get their offsets below.
        var tags = new (ushort Tag, ushort Type, uint Value)[]
        {
            (256, 3, width), (257, 3, height), (258, 3, 1), (259, 3, 32773), (262, 3, 0), (273, 4, 0),
            (277, 3, 1), (278, 3, height), (279, 4, (uint)data.Length), (282, 5, 0), (283, 5, 0), (296, 3, 2),
        };
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // The IFD starts at byte 8 and takes 2 + 12 × 12 + 4 = 150 bytes, so strip data starts at
        // 158 and the shared resolution at 158 + 8800 = 8958.
        uint ifd = 8, dataAt = ifd + 2 + (uint)tags.Length * 12 + 4, resolutionAt = dataAt + (uint)data.Length;
        // "II" marks little-endian, which matches BinaryWriter's byte order, followed by the magic
        // 42 and the IFD offset.
        w.Write("II"u8); w.Write((ushort)42); w.Write(ifd);
        w.Write((ushort)tags.Length);
        foreach (var (tag, type, value) in tags)
        {
            w.Write(tag); w.Write(type); w.Write(1u);
            uint v = tag switch { 273 => dataAt, 282 or 283 => resolutionAt, _ => value };
            // A SHORT value fills the first two bytes of the four-byte field, and zero pads the
            // rest.
            if (type == 3) { w.Write((ushort)v); w.Write((ushort)0); } else w.Write(v);
        }
        // A next-IFD offset of zero means the file holds one image.
        w.Write(0u);
        w.Write(data);
        // 200/1 is the rational that both resolution tags point at.
        w.Write(200u); w.Write(1u);
        return _blank = stream.ToArray();
    }
}

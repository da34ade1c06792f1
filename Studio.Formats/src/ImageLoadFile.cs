/*
 * Reads a production image load file into documents of pages. Read picks a parser by kind, feeds
 * it the file's non-blank lines with their line numbers, and passes each document it yields
 * through Adjust to apply the read options. All of this is lazy, so the file stays open while the
 * caller enumerates. Malformed lines go into the caller's problems list as they are reached, so
 * that list is complete only once enumeration ends.
 */
using System.Globalization;
using System.Text;
using Studio.Core.Model;

namespace Studio.Formats;

/// <summary>The supported image load file formats.</summary>
public enum ImageFileKind
{
    /// <summary>
    /// Describe and Read send any value not matched by the other three cases to the Summation
    /// handling.
    /// </summary>
    Opticon,
    Ipro,
    Summation,
    TrialDirector
}

/// <summary>
/// Reads production image load files: Opticon (.opt, comma separated,
/// break=Y marks a document start), IPRO (.lfp, IM lines, a D or C break
/// starts a document), Summation (.dii, @T starts a document) and
/// Trial Director (.oll, semicolon separated, a new DocID starts a document).
/// </summary>
public static class ImageLoadFile
{
    /// <summary>image kind for a path, or null if not a known image file.</summary>
    public static ImageFileKind? KindFromExtension(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".opt" => ImageFileKind.Opticon,
            ".lfp" => ImageFileKind.Ipro,
            ".dii" => ImageFileKind.Summation,
            ".oll" => ImageFileKind.TrialDirector,
            _ => null
        };

    /// <summary>name shown for an image kind.</summary>
    public static string Describe(ImageFileKind kind) =>
        kind switch
        {
            ImageFileKind.Opticon => "Opticon (.opt)",
            ImageFileKind.Ipro => "IPRO (.lfp)",
            ImageFileKind.TrialDirector => "Trial Director (.oll)",
            _ => "Summation (.dii)"
        };

    /// <summary>Parses an image load file; problems are collected per line.</summary>
    public static IEnumerable<ImageDocument> Read(string path, ImageFileKind kind,
        List<LoadFileProblem> problems, ImageReadOptions? options = null)
    {
        // With no options, ImageReadOptions.Default applies, and Adjust returns documents
        // unchanged unless one of its four flags is set.
        ImageReadOptions o = options ?? ImageReadOptions.Default;
        Encoding encoding = TextEncodings.Detect(path);
        // A byte order mark in the file takes precedence over the detected encoding.
        using var reader = new StreamReader(path, encoding, detectEncodingFromByteOrderMarks: true);
        IEnumerable<(long number, string text)> lines = ReadLines(reader);
        IEnumerable<ImageDocument> docs = kind switch
        {
            ImageFileKind.Opticon => ReadOpticon(lines, problems),
            ImageFileKind.Ipro => ReadIpro(lines, problems, o),
            ImageFileKind.TrialDirector => ReadTrialDirector(lines, problems, o),
            _ => ReadSummation(lines, problems)
        };
        // Because this is an iterator, the file is not opened until the first document is
        // requested, and the reader is disposed when enumeration finishes or the enumerator is
        // disposed.
        foreach (ImageDocument d in docs)
        {
            yield return Adjust(d, o);
        }
    }

    /// <summary>Non-blank lines with their 1-based numbers.</summary>
    private static IEnumerable<(long number, string text)> ReadLines(TextReader reader)
    {
        long n = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            n++;
            // A stray U+FEFF at the start of any line is dropped so it cannot become part of a
            // page ID or marker.
            if (line.Length > 0 && line[0] == '\uFEFF') line = line[1..];
            // Blank lines still advance n, so reported numbers match physical file lines.
            if (!string.IsNullOrWhiteSpace(line)) yield return (n, line);
        }
    }

    private static IEnumerable<ImageDocument> ReadOpticon(
        IEnumerable<(long number, string text)> lines, List<LoadFileProblem> problems)
    {
        List<Page>? pages = null;
        string? key = null;
        long start = 0;
        foreach ((long number, string text) in lines)
        {
            // A plain comma split: a comma inside a path breaks the fields, and fields after the
            // fourth are ignored.
            string[] parts = text.Split(',');
            // A rejected line is skipped and neither starts nor ends a document.
            if (parts.Length < 3 || parts[0].Trim().Length == 0)
            {
                problems.Add(new LoadFileProblem(number, "Expected at least: page ID, volume, image path."));
                continue;
            }
            // a new document starts at break=Y, or with the first page
            if (parts.Length > 3 && parts[3].Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                pages == null)
            {
                // The previous document is emitted before a new one starts. key is always set
                // together with pages.
                if (pages != null) yield return new ImageDocument(key!, pages, start);
                pages = [];
                key = parts[0].Trim();
                // start records the line of the document's first page, which becomes the
                // document's line number.
                start = number;
            }
            pages.Add(new Page
            {
                Identifier = parts[0].Trim(),
                Volume = Blank(parts[1]),
                ImagePath = Blank(parts[2])
            });
        }
        // The last open document is emitted here, and a file with no valid lines yields nothing.
        if (pages != null) yield return new ImageDocument(key!, pages, start);
    }

    private static IEnumerable<ImageDocument> ReadIpro(
        IEnumerable<(long number, string text)> lines, List<LoadFileProblem> problems,
        ImageReadOptions o)
    {
        List<Page>? pages = null;
        string? key = null;
        string docFolder = "";
        long start = 0;
        foreach ((long number, string text) in lines)
        {
            // Lines not starting with IM, are skipped without being reported as problems.
            if (!text.StartsWith("IM,", StringComparison.OrdinalIgnoreCase)) continue;
            // The split stops at five parts so the descriptor keeps any commas it contains.
            string[] parts = text.Split(',', 5);
            if (parts.Length < 5 || parts[1].Trim().Length == 0)
            {
                problems.Add(new LoadFileProblem(number,
                    "Expected: IM, page ID, break, offset, @volume;folder;file;type."));
                continue;
            }
            string pageId = parts[1].Trim();
            string start1 = parts[2].Trim().ToUpperInvariant();
            string descriptor = parts[4].Trim();
            string? volume = null, path = null;
            string folder = "";
            if (descriptor.StartsWith('@'))
            {
                // For "@VOL01;IMAGES\001;A1.TIF;2", volume is VOL01, folder is IMAGES\001 and path
                // is IMAGES\001\A1.TIF. The type part is ignored. A descriptor without @ leaves
                // volume and path null and folder empty.
                string[] d = descriptor[1..].Split(';');
                volume = d.Length > 0 ? Blank(d[0]) : null;
                folder = d.Length > 1 ? d[1].Trim() : "";
                string file = d.Length > 2 ? d[2].Trim() : "";
                path = file.Length == 0 ? null : Path.Combine(folder, file);
            }
            // a D or C break starts a new document
            if ((start1 == "D" || start1 == "C") && pages != null)
            {
                yield return WrapDoc(key!, pages, start, docFolder, o);
                pages = null;
            }
            // Also reached on the first IM line, so a file that starts without a D or C break
            // still opens a document. docFolder comes from that first page only.
            if (pages == null)
            {
                pages = [];
                key = pageId;
                start = number;
                docFolder = folder;
            }
            pages.Add(new Page { Identifier = pageId, Volume = volume, ImagePath = path });
        }
        if (pages != null) yield return WrapDoc(key!, pages, start, docFolder, o);
    }

    private static ImageDocument WrapDoc(string key, List<Page> pages, long start,
        string docFolder, ImageReadOptions o)
    {
        var doc = new ImageDocument(key, pages, start);
        // The folder is stored only when a folder field name is configured and the first page had
        // a folder.
        if (o.FolderField.Length > 0 && !string.IsNullOrEmpty(docFolder))
            doc.Values[o.FolderField] = docFolder;
        return doc;
    }

    private static ImageDocument WrapDoc(string key, List<Page> pages, long start,
        ImageReadOptions o, string? description)
    {
        var doc = new ImageDocument(key, pages, start);
        if (o.DescriptionField.Length > 0 && !string.IsNullOrEmpty(description))
            doc.Values[o.DescriptionField] = description;
        return doc;
    }

    /// <summary>Drive letter prefix off an image path, if any (C:\x -> x).</summary>
    internal static string? StripDrive(string? p)
    {
        // Only a letter followed by a colon with more text after it is stripped: "C:\x" gives "x",
        // "C:" and "\\server\x" are returned as they are.
        if (p == null || p.Length <= 2 || p[1] != ':' || !char.IsLetter(p[0])) return p;
        return p[2..].TrimStart('\\', '/');
    }

    /// <summary>Applies the read options (drive letters, page IDs, skipped pages and natives).</summary>
    private static ImageDocument Adjust(ImageDocument d, ImageReadOptions o)
    {
        // With no flag set, the same instance is returned rather than a copy.
        if (!o.IgnoreDriveLetter && !o.SkipPages && !o.SkipNatives && !o.PageIdFromFileName) return d;
        // SkipPages empties the page list but keeps the key and line number.
        // GetFileNameWithoutExtension yields null for a null path, so such a page keeps its old
        // identifier.
        List<Page> pages = o.SkipPages ? [] : d.Pages.Select(p => p with
        {
            ImagePath = o.IgnoreDriveLetter ? StripDrive(p.ImagePath) : p.ImagePath,
            Identifier = o.PageIdFromFileName
                ? Path.GetFileNameWithoutExtension(p.ImagePath) ?? p.Identifier
                : p.Identifier
        }).ToList();
        var doc = new ImageDocument(d.Key, pages, d.LineNumber) {
            NativePath = o.SkipNatives ? null :
                o.IgnoreDriveLetter ? StripDrive(d.NativePath) : d.NativePath };
        // Values are copied into the new document so the field values set by the WrapDoc overloads
        // are not lost.
        foreach ((string k, string v) in d.Values) doc.Values[k] = v;
        return doc;
    }

    private static IEnumerable<ImageDocument> ReadTrialDirector(
        IEnumerable<(long number, string text)> lines, List<LoadFileProblem> problems,
        ImageReadOptions o)
    {
        List<Page>? pages = null;
        string? key = null, description = null;
        long start = 0;
        foreach ((long number, string text) in lines)
        {
            // A plain semicolon split with no quoting, so a semicolon inside a path breaks the
            // fields.
            string[] fields = text.Split(';');
            if (fields.Length < 3 || fields[0].Trim().Length == 0)
            {
                problems.Add(new LoadFileProblem(number, "Expected: DocID; page ID; image path."));
                continue;
            }
            string docId = fields[0].Trim();
            // DocIDs are compared case-insensitively and only against the current document. An ID
            // that reappears after a different one starts a separate document.
            bool newDoc = pages == null ||
                !string.Equals(docId, key, StringComparison.OrdinalIgnoreCase);
            if (newDoc)
            {
                if (pages != null) yield return WrapDoc(key!, pages, start, o, description);
                pages = [];
                key = docId;
                start = number;
                // Only the first line of a document supplies the description in the fourth field.
                description = fields.Length > 3 ? Blank(fields[3]) : null;
            }
            string pageId = fields[1].Trim();
            pages!.Add(new Page
            {
                Identifier = pageId.Length > 0 ? pageId : Path.GetFileNameWithoutExtension(fields[2].Trim()),
                ImagePath = Blank(fields[2])
            });
        }
        if (pages != null) yield return WrapDoc(key!, pages, start, o, description);
    }

    private static ImageDocument WrapDoc(string key, List<Page> pages, long start,
        string? native, Dictionary<string, string> values)
    {
        // Pages and values are copied because ReadSummation reuses and clears both collections
        // after each document is emitted.
        var doc = new ImageDocument(key, [.. pages], start) { NativePath = native };
        foreach ((string k, string v) in values) doc.Values[k] = v;
        return doc;
    }

    private static IEnumerable<ImageDocument> ReadSummation(
        IEnumerable<(long number, string text)> lines, List<LoadFileProblem> problems)
    {
        List<Page> pages = [];
        string? key = null, native = null;
        string folder = "";
        long start = 0;
        // Custom field names match regardless of case, so a later @C with different casing
        // overwrites the earlier value.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach ((long number, string line) in lines)
        {
            string t = line.Trim();
            if (t.StartsWith("@T ", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("@T", StringComparison.OrdinalIgnoreCase))
            {
                // The finished document is emitted before the shared collections are cleared.
                // WrapDoc copies them, so clearing does not alter it.
                if (key != null) yield return WrapDoc(key, pages, start, native, values);
                // A bare "@T" gives an empty key. It is reported but still starts a document, so
                // its pages are not lost.
                key = t.Length > 3 ? t[3..].Trim() : "";
                if (key.Length == 0) problems.Add(new LoadFileProblem(number, "@T has no document ID."));
                pages.Clear();
                values.Clear();
                native = null;
                folder = "";
                start = number;
                continue;
            }
            if (key == null)
            {
                // Lines starting with ; are allowed before the first @T, while any other line
                // there is reported.
                if (!t.StartsWith(';')) problems.Add(new LoadFileProblem(number,
                    "Found a line before the first @T document."));
                continue;
            }
            if (t.StartsWith("@D ", StringComparison.OrdinalIgnoreCase))
            {
                string v = t[3..].Trim();
                if (v.StartsWith("@I", StringComparison.OrdinalIgnoreCase)) v = v[2..];
                folder = v.Trim().TrimStart('\\');
            }
            else if (t.StartsWith("@C ", StringComparison.OrdinalIgnoreCase))
            {
                string v = t[3..].Trim();
                int sp = v.IndexOf(' ');
                // "@C Author A B" stores Author = "A B". A @C line without a space after the name
                // is ignored.
                if (sp > 0) values[v[..sp]] = v[(sp + 1)..].Trim();
            }
            else if (t.StartsWith("@EDOC ", StringComparison.OrdinalIgnoreCase))
            {
                // Leading backslashes are removed so the native path stays relative. A later @EDOC
                // in the same document replaces it.
                native = t[6..].Trim().TrimStart('\\');
            }
            else if (!t.StartsWith('@') && !t.StartsWith(';'))
            {
                // Any other line not starting with @ or ; is an image file name, joined to the
                // current @D folder. Other @ tokens are ignored.
                string file = t.TrimStart('\\');
                pages.Add(new Page
                {
                    Identifier = Path.GetFileNameWithoutExtension(file),
                    ImagePath = Path.Combine(folder, file)
                });
            }
        }
        if (key != null) yield return WrapDoc(key, pages, start, native, values);
    }

    /// <summary>
    /// Whitespace-only fields become null, and others are trimmed.
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Formats with the invariant culture so output does not depend on the machine's locale.
    /// </summary>
    internal static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);
}

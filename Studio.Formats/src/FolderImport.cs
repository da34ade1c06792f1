using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats.Metadata;

namespace Studio.Formats;

/// <summary>
/// What a folder holds, which decides what coding it's read into.
/// </summary>
public enum FolderKind
{
    /// <summary>Page images, the files with one document id making one document.</summary>
    Images,

    /// <summary>Native files, one document per loose file.</summary>
    Natives,

    /// <summary>Text files, one document per file.</summary>
    Text
}

/// <summary>What it takes to read one folder of a disk into a project.</summary>
public sealed class FolderImportSettings
{
    /// <summary>The folder.</summary>
    public required string Folder { get; set; }

    /// <summary>
    /// What the folder holds, which is what decides how its files are read and what a
    /// file does: images are pages of one document, natives are one document each.
    /// </summary>
    public FolderKind Kind { get; set; }

    /// <summary>The types to read, as extensions. Empty means every type the kind reads.</summary>
    public List<string> Extensions { get; set; } = [];

    /// <summary>Whether to go into the folder's subfolders.</summary>
    public bool Subfolders { get; set; } = true;

    /// <summary>
    /// What decides which files go together in a document, when more than one file goes
    /// in. The folder's name, or a prefix and a running number: PO-000001, PO-000002.
    /// </summary>
    public FolderNaming Naming { get; set; }

    /// <summary>What the folders are called, split off each file's name: Matter12345_Invoice.pdf becomes Matter12345. Ignored when a pattern is given.</summary>
    public string SplitOn { get; set; } = "";

    /// <summary>A regular expression the name is matched against; the first group or the whole match is the DocID. Overrides SplitOn.</summary>
    public string Pattern { get; set; } = "";

    /// <summary>The letters in front of the running number, when numbering the series.</summary>
    public string SeriesPrefix { get; set; } = "DOC";

    /// <summary>What the running number starts at, for the series.</summary>
    public long SeriesStart { get; set; } = 1;

    /// <summary>How many digits the running number is padded to, for the series.</summary>
    public int SeriesDigits { get; set; } = 6;

    /// <summary>
    /// When a file has more than one page, whether the pages are identified by the file's
    /// name (and the page number), or given new ones.
    /// </summary>
    public bool PageIdFromFileName { get; set; } = true;

    /// <summary>Natives only: which metadata to read from what the files carry.</summary>
    public MetadataGroups Metadata { get; set; }

    /// <summary>Images only: whether a .txt named after the document, beside its images, is the document's text.</summary>
    public bool TextBesideImages { get; set; }

    /// <summary>Whether to add a document for a document id the project doesn't already have one for.</summary>
    public bool CreateDocuments { get; set; } = true;

    /// <summary>What still has to be said for reading a folder to work, so a run isn't abandoned part way through.</summary>
    public List<string> Validate()
    {
        List<string> problems = [];
        // Pattern and Folder are checked here because Key and Files would otherwise throw part way
        // through a run.
        if (string.IsNullOrWhiteSpace(Folder) || !Directory.Exists(Folder)) problems.Add("Choose a folder that exists.");
        if (Pattern.Trim().Length > 0)
            try { _ = new Regex(Pattern); }
            catch (ArgumentException) { problems.Add("The name pattern isn't a valid regular expression."); }
        if (Naming == FolderNaming.Series && SeriesDigits is < 1 or > 12) problems.Add("Numbers need 1 to 12 digits.");
        return problems;
    }

    /// <summary>The types worked with: what was asked for, or every one the kind reads.</summary>
    public IReadOnlyCollection<string> Types =>
        Extensions.Count > 0 ? Extensions : Kind switch
        {
            FolderKind.Images => ImageTypes,
            FolderKind.Text => TextTypes,
            _ => []
        };

    /// <summary>The image types reading a folder can take: extensions with no dot, lowercase.</summary>
    public static readonly string[] ImageTypes =
        ["tif", "tiff", "jpg", "jpeg", "png", "pdf", "bmp", "gif", "heic", "heif", "webp"];

    /// <summary>The text types, matching what the text archives hold.</summary>
    public static readonly string[] TextTypes = ["txt"];
}

/// <summary>One document as reading a folder would make it, shown before anything is written.</summary>
/// <param name="DocId">The document id.</param>
/// <param name="Files">
/// What goes in it, in the order it goes in: a document's pages are these, in this
/// order; a document's files are these. Often more than one for images, one for
/// natives and for text.
/// </param>
/// <param name="Exists">Whether a document with this id is already in the project.</param>
public sealed record FolderDocument(string DocId, IReadOnlyList<string> Files, bool Exists);

/// <summary>What reading a folder did.</summary>
public sealed class FolderImportResult
{
    /// <summary>Documents added.</summary>
    public long Added { get; internal set; }

    /// <summary>Documents left as they are, and why.</summary>
    public List<(string DocId, string Reason)> Skipped { get; } = [];

    /// <summary>Documents that already had them and had their pages or files put in place of them.</summary>
    public long Linked { get; internal set; }

    /// <summary>Pages the files make.</summary>
    public long Pages { get; internal set; }

    /// <summary>Documents given a text version.</summary>
    public long TextLinked { get; internal set; }

    /// <summary>Fields added from what the files carry. Empty when nothing about metadata was asked.</summary>
    public List<string> FieldsAdded { get; } = [];

    /// <summary>Documents whose metadata was read.</summary>
    public long MetadataRead { get; internal set; }

    /// <summary>What didn't read, or read with a problem: a file the type's own library couldn't take.</summary>
    public List<(string DocId, string Problem)> MetadataProblems { get; } = [];
}

public static class FolderImport
{
    /// <summary>How many files have their metadata read at a time.</summary>
    private const int MetadataBatch = 1000;

    /// <summary>The names a file uses of its own, never part of the folder.</summary>
    private static readonly HashSet<string> Junk = new(StringComparer.OrdinalIgnoreCase)
        { "thumbs.db", "desktop.ini", ".ds_store" };

    /// <summary>The files in a folder that reading it would use: the types asked for, leaving out system files and lock files.</summary>
    public static List<string> Files(FolderImportSettings s)
    {
        // Extensions are compared without the dot and in lowercase, so ".TIF" and "tif" both
        // match.
        HashSet<string> types = new(s.Types.Select(t => t.TrimStart('.').ToLowerInvariant()));
        return Directory
            .EnumerateFiles(s.Folder, "*", new EnumerationOptions
            {
                RecurseSubdirectories = s.Subfolders,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
            })
            .Where(f => !Junk.Contains(Path.GetFileName(f)))
            .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal)) // a word or excel file's lock
            .Where(f => types.Count == 0 || types.Contains(Path.GetExtension(f).TrimStart('.').ToLowerInvariant()))
            .OrderBy(Path.GetDirectoryName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(Path.GetFileName, NaturalComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// What a file's document id is. The folder's name or the file's name, matched against
    /// the pattern or cut before the chosen text.
    /// </summary>
    public static string Key(FolderImportSettings s, string file)
    {
        string name = s.Naming == FolderNaming.FolderName
            ? Path.GetFileName(Path.GetDirectoryName(file) ?? "") ?? ""
            : Path.GetFileNameWithoutExtension(file);
        if (s.Pattern.Trim().Length > 0)
        {
            // A user's pattern: a malformed one could take a while to match, so a second is the most it may take.
            Match m = Regex.Match(name, s.Pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
            // The first capture group is used when it matched; otherwise the whole match is. No
            // match falls through to the whole name.
            if (m.Success) return (m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value).Trim();
        }
        else if (s.SplitOn.Length > 0)
        {
            int at = name.IndexOf(s.SplitOn, StringComparison.OrdinalIgnoreCase);
            // A split text at position 0 would leave an empty id, so only a match after the first
            // character cuts.
            if (at > 0) return name[..at].Trim();
        }
        return name.Trim();
    }

    /// <summary>What reading the folder would make: one document per id for images, one per file otherwise.</summary>
    public static List<FolderDocument> Plan(Project project, FolderImportSettings s, CancellationToken cancel = default)
    {
        List<(string Id, List<string> Files)> groups = [];
        Dictionary<string, List<string>> byId = new(StringComparer.OrdinalIgnoreCase);
        foreach (string file in Files(s))
            {
            cancel.ThrowIfCancellationRequested();
            string id = Key(s, file);
            // A name with nothing left after the pattern or split falls back to the file's own
            // name, so no id is empty.
            if (id.Length == 0) id = Path.GetFileNameWithoutExtension(file);
            // For images, every file with the same id, compared case-insensitively, becomes
            // another page of the first group with that id.
            if (s.Kind == FolderKind.Images && byId.TryGetValue(id, out List<string>? existing))
                {
                    existing.Add(file);
                    continue;
                }
            // For natives and text, a repeated id gets _2, _3 and so on: A, A, A becomes A, A_2,
            // A_3. A later file whose own id is A_2 becomes A_2_2.
            if (s.Kind != FolderKind.Images && byId.ContainsKey(id))
            {
                // Two files that would be the same document: kept apart with a number.
                int n = 2;
                while (byId.ContainsKey($"{id}_{n}")) n++;
                id = $"{id}_{n}";
            }
            List<string> list = [file];
            byId[id] = list;
            groups.Add((id, list));
        }
        // Counted in the order the files are read.
        long counter = s.SeriesStart;
        // The clamp keeps the format valid even if Validate was not called first, as it isn't for
        // Plan on its own.
        string format = new('0', Math.Clamp(s.SeriesDigits, 1, 12));
        return groups.Select(g =>
        {
            // Series numbering replaces the grouped id, but grouping was still done by key.
            // Numbers run in file order from SeriesStart: DOC000001, DOC000002.
            string id = s.Naming == FolderNaming.Series
                ? s.SeriesPrefix + (counter++).ToString(format, CultureInfo.InvariantCulture)
                : g.Id;
            // Exists is checked against the final id, the series number when numbering.
            return new FolderDocument(id, g.Files, project.Documents.Contains(id));
        }).ToList();
    }

    /// <summary>
    /// Brings a folder of files into a project.
    /// </summary>
    public static FolderImportResult Run(Project project, FolderImportSettings s, IProgress<ImportProgress>? progress = null, CancellationToken cancel = default)
    {
        // A run with problems is refused before anything is read or added.
        List<string> problems = s.Validate();
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));

        List<FolderDocument> plan = Plan(project, s, cancel);
        FolderImportResult result = new();
        if (s.Kind != FolderKind.Natives || s.Metadata == MetadataGroups.None)
            return RunCore(project, s, plan, result, null, progress, cancel);

        // What the fields look like, and a field for each one that isn't there.
        // A run that fails part way takes the added fields back.
        Dictionary<string, FieldType> metadataTypes = new(StringComparer.OrdinalIgnoreCase);
        foreach (MetadataField field in MetadataFields.In(s.Metadata))
        {
            Field? existing = project.Fields.Find(field.Name);
            // An existing field keeps its own type, and values are converted to that type rather
            // than the metadata's.
            if (existing is not null) { metadataTypes[field.Name] = existing.Type; continue; }
            // A field the project lacks is added before any document is written, so values for it
            // can be set.
            project.Fields.Add(field.Name, field.Type, false);
            metadataTypes[field.Name] = field.Type;
            result.FieldsAdded.Add(field.Name);
        }
        try
        {
            return RunCore(project, s, plan, result, metadataTypes, progress, cancel);
        }
        catch
        {
            // Only the fields this run added are removed. Failures while removing are swallowed so
            // the original exception is what is rethrown.
            foreach (string name in result.FieldsAdded)
                try { project.Fields.Remove(name); } catch (Exception ex) when (ex is InvalidOperationException or SqliteException) { }
            throw;
        }
    }

    private static FolderImportResult RunCore(
        Project project, FolderImportSettings s, List<FolderDocument> plan, FolderImportResult result,
        Dictionary<string, FieldType>? metadataTypes, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        string noun = s.Kind switch { FolderKind.Images => "images", FolderKind.Text => "text files", _ => "natives" };
        using DocumentWriter write = project.Documents.BeginWrite(
            $"Brought in the {noun} in {s.Folder}{(metadataTypes is null ? "" : " with their metadata")}");
        long count = 0, read = 0;
        MetadataResult?[] metas = [];
        int metaStart = 0;
        foreach (FolderDocument d in plan)
        {
            cancel.ThrowIfCancellationRequested();
            // A new batch is read only when count is a multiple of 1000 before the increment, so
            // each batch starts at plan index 0, 1000, 2000, and so on.
            if (metadataTypes is not null && count % MetadataBatch == 0)
            {
                // A batch at a time, so a folder of tens of thousands of files isn't all open at once.
                metaStart = (int)count;
                // The last batch takes only what is left, for example 500 of a plan of 3500.
                List<FolderDocument> batch = plan.GetRange(metaStart, Math.Min(MetadataBatch, plan.Count - metaStart));
                metas = new MetadataResult?[batch.Count];
                try
                {
                    Parallel.For(0, batch.Count, new ParallelOptions { MaxDegreeOfParallelism = MetadataExtractor.Threads, CancellationToken = cancel }, i =>
                    {
                        // Only for documents that will be added or linked.
                        if (batch[i].Exists || s.CreateDocuments)
                            metas[i] = MetadataExtractor.Extract(batch[i].Files[0], s.Metadata, cancel);
                        long r = Interlocked.Increment(ref read);
                        // Progress is reported every 25 files read. The count is shared across
                        // threads, so it is taken from the interlocked increment.
                        if (r % 25 == 0) progress?.Report(new ImportProgress(r, (double)r / plan.Count, "Reading metadata"));
                    });
                }
                catch (AggregateException e) when (e.InnerExceptions.All(ex => ex is OperationCanceledException))
                { throw new OperationCanceledException(cancel); }
            }
            count++;
            // With metadata, progress comes from the reading stage instead, so it isn't reported
            // twice.
            if (metadataTypes is null && count % 200 == 0)
                progress?.Report(new ImportProgress(count, (double)count / plan.Count, "Adding " + noun));
            // By this point count has already been incremented, so the document's slot in the
            // batch is count - 1 - metaStart. The 1001st document has count 1001 and metaStart
            // 1000, which gives slot 0. A slot left null goes through Values as null.
            Dictionary<string, object?>? values = metadataTypes is null ? null : Values(metas[count - 1 - metaStart]!, d.DocId, metadataTypes, result);
            if (s.Kind == FolderKind.Images)
            {
                List<Page> pages = Pages(s, d);

                // A .txt named after the document, beside its first image, is the document's text, brought with it.
                string? text = null;
                if (s.TextBesideImages)
                {
                    // The text is looked for beside the first file only, named after the DocId, so
                    // with series numbering it is the numbered id that is matched.
                    string beside = Path.Combine(Path.GetDirectoryName(d.Files[0]) ?? "", d.DocId + ".txt");
                    if (File.Exists(beside)) text = beside;
                }
                if (d.Exists)
                {
                    // A document that already has pages is left as it is.
                    Document? existing = project.Documents.Find(d.DocId);
                    // A document that is skipped leaves through continue before its pages are
                    // added to result.Pages.
                    if (existing is not null && existing.Pages?.Count > 0) { result.Skipped.Add((d.DocId, "already has pages")); continue; }
                    write.ReplacePages(d.DocId, pages);
                    if (text is not null) { write.ReplaceFiles(d.DocId, FileKind.Text, [text]); result.TextLinked++; }
                    result.Linked++;
                }
                else if (!s.CreateDocuments)
                {
                    result.Skipped.Add((d.DocId, "no document has this DocID"));
                    continue;
                }
                else
                {
                    Document doc = new(d.DocId);
                    doc.Pages.AddRange(pages);
                    if (text is not null) { doc.Files.Add(new LinkedFile(FileKind.Text, text)); result.TextLinked++; }
                    write.Add(doc);
                    result.Added++;
                }
                result.Pages += pages.Count;
                continue;
            }

            // Natives and text files: linked to the document as its files.
            FileKind kind = s.Kind == FolderKind.Text ? FileKind.Text : FileKind.Native;
            if (d.Exists)
            {
                write.ReplaceFiles(d.DocId, kind, d.Files);
                if (values is { Count: > 0 }) write.SetValues(d.DocId, values);
                result.Linked++;
            }
            else if (s.CreateDocuments)
            {
                Document doc = new(d.DocId);
                foreach (string file in d.Files) doc.Files.Add(new LinkedFile(kind, file));
                if (values is not null) foreach (KeyValuePair<string, object?> kv in values) doc.Values[kv.Key] = kv.Value;
                write.Add(doc);
                result.Added++;
            }
            else
            {
                result.Skipped.Add((d.DocId, "no document has this DocID"));
            }
        }
        // The writer is completed only after every document is handled. A cancel or exception
        // leaves before this line.
        write.Complete();
        progress?.Report(new ImportProgress(plan.Count, 1, "Done"));
        return result;
    }

    private static Dictionary<string, object?>? Values(
        MetadataResult read, string docId, Dictionary<string, FieldType> types, FolderImportResult result)
    {
        // Null when no metadata was read for the document. The document then gets no values.
        if (read is null) return null;
        if (read.Problem is { } problem) result.MetadataProblems.Add((docId, problem));
        Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string name, object? value) in read.Values)
        {
            if (!types.TryGetValue(name, out FieldType type)) continue;
            object? v = MetadataFields.ValueFor(type, value);
            // Values that don't convert to the field's type are dropped rather than stored as
            // null.
            if (v is not null) values[name] = v;
        }
        // A document counts as read only if at least one value survived.
        if (values.Count > 0) result.MetadataRead++;
        return values;
    }

    /// <summary>What the files make, in the order they're sorted in.</summary>
    private static List<Page> Pages(FolderImportSettings s, FolderDocument d)
    {
        List<Page> pages = [];
        foreach (string file in d.Files)
            {
                int count = PageCounter.Count(file);
                string name = Path.GetFileNameWithoutExtension(file);
                for (int i = 0; i < count; i++)
                    {
                        // A file's own ids come off its name; otherwise they're numbered on from the document's id.
                        string id = s.PageIdFromFileName
                            ? (i == 0 ? name : $"{name}_{i + 1:0000}")
                            : (pages.Count == 0 ? d.DocId : $"{d.DocId}_{pages.Count + 1:0000}");
                        pages.Add(new Page { Identifier = id, ImagePath = file });
                    }
            }
        return pages;
    }
}

/// <summary>How many pages a file makes, read from its structure where it can be.</summary>
public static class PageCounter
{
    /// <summary>The pages a file makes: what its image carries, and one for anything that doesn't say otherwise.</summary>
    public static int Count(string file)
    {
        string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        try
        {
            // A count of zero, from an empty chain or no page objects, still makes one page.
            return ext switch
            {
                "tif" or "tiff" => Math.Max(TiffPages(file), 1),
                "pdf" => Math.Max(PdfPages(file), 1),
                _ => 1
            };
        }
        catch { return 1; } // A file that can't be read loads as one image anyway, which then says what it is.
    }

    /// <summary>A tiff's pages: one per image file directory.</summary>
    private static int TiffPages(string path)
    {
        using FileStream f = File.OpenRead(path);
        using BinaryReader r = new(f);
        bool little;
        // A big-endian TIFF ("MM") stores its numbers with the bytes the other way round, so every
        // 16- and 32-bit read is swapped back unless the header said little-endian ("II").
        ushort U16() { ushort v = r.ReadUInt16(); return little ? v : (ushort)(v >> 8 | v << 8); }
        uint U32() { uint v = r.ReadUInt32(); return little ? v : v >> 24 | (v >> 8 & 0xFF00) | ((v & 0xFF00) << 8) | (v << 24); }

        ushort order = r.ReadUInt16(); little = order == 0x4949;
        // Anything without a TIFF byte-order mark followed by 42 is taken as one page rather than
        // walked.
        if ((!little && order != 0x4D4D) || U16() != 42) return 1;
        uint ifd = U32();
        int pages = 0;
        HashSet<uint> seen = [];                                            // stops at a loop in the chain of directories
        // The chain of image file directories ends at offset 0. An offset past the end of the
        // file, an offset already visited, or 100,000 pages also ends it, so a damaged file can't
        // loop or run on.
        while (ifd != 0 && ifd < f.Length && seen.Add(ifd) && pages < 100000)
        {
            f.Position = ifd;
            ushort entries = U16();
            // A directory is a 2-byte entry count, 12 bytes per entry, then the 4-byte offset of
            // the next directory. A directory at 8 with 10 entries has its next offset at 8 + 2 +
            // 120 = 130.
            f.Position = ifd + 2 + entries * 12L;
            pages++;
            ifd = U32();
        }
        return pages;
    }

    /// <summary>A pdf's pages: what the file holds as page objects.</summary>
    private static int PdfPages(string path)
    {
        string raw = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path));
        // Latin1 maps every byte to one character, so binary streams can't break the decoding. The
        // lookahead counts "/Type /Page" but not "/Type /Pages", which are the page tree nodes.
        return PdfPage.Matches(raw).Count;
    }

    private static readonly System.Text.RegularExpressions.Regex PdfPage =
        new(@"/Type\s*/Page(?![a-zA-Z])", System.Text.RegularExpressions.RegexOptions.Compiled);
}

/// <summary>
/// Orders names the way a person reads a list: letters together, numbers by how many, so
/// DOC-9 comes before DOC-10 and page 2 before page 10.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    /// <summary>How two names sort, each piece of a name read as a number where it is one.</summary>
    public int Compare(string? x, string? y) => NaturalOrder.Instance.Compare(x, y);
}

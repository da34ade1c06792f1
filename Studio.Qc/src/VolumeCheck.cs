/*
 * Walks every project document with its pages and files, records each image, native and text path
 * they point to, and counts the ones not on disk when existence checking is on. It can then scan
 * the volume folders for files no document points to, and compare a data file with an image load
 * file. The local function Reference fills the referenced-path set and the linked-folder set. The
 * extra-file scan needs both: VolumeRoots picks where to search from the linked folders, and
 * referenced decides what counts as extra. So the document loop must run first. Results go out as
 * findings, up to three tables and a one-line summary string.
 */
using System.Globalization;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;
using static Studio.Qc.QcHelpers;

namespace Studio.Qc;

/// <summary>Image, native and text files the documents point to.</summary>
public sealed class VolumeCheck : QcCheck<VolumeCheckOptions>
{
    public override string Id => "volume";
    public override string Name => "Volume check";
    public override string Description =>
        "Checks that every image, native and text file the documents point to is on disk, lists files nothing " +
        "points to, and can compare the data file with the image load file.";

    /// <summary>Columns that hold the Bates number when no key column is named.</summary>
    internal static readonly string[] BegBatesColumns =
    [
        "BegBates", "BegDoc", "BegNo", "BatesBeg", "BatesBegin", "BegBatesNumber",
        "StartBates", "ProdBegBates", "ProdBeg", "FirstBates", "BeginBates", "BeginningBatesNumber", "BeginningBates"
    ];

    /// <summary>
    /// Fallback key columns, tried only when no BegBatesColumns name matches. FindColumn compares
    /// both sides after Squash, so spacing and case differences in the header don't matter.
    /// </summary>
    internal static readonly string[] DocIdColumns = ["DocID", "DocumentID", "ControlNumber", "Control Number", "DOCNO"];

    /// <summary>
    /// Skipped by file name during the extra-file scan, so they appear neither in the inventory nor
    /// as extra files.
    /// </summary>
    private static readonly HashSet<string> SystemFiles = new(StringComparer.OrdinalIgnoreCase)
        { "thumbs.db", "desktop.ini", ".ds_store" };

    /// <summary>Folder names a production puts its file types under.</summary>
    private static readonly HashSet<string> VolumeParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "IMAGES", "IMAGE", "IMG", "IMGS", "NATIVES", "NATIVE", "NATIVE FILES", "NATIVEFILES", "TEXT", "TEXTS", "TXT",
        "OCR", "EXTRACTED TEXT", "FULLTEXT", "DATA", "PDF", "PDFS"
    };

    /// <summary>
    /// PDF folders count as image folders here. The same sets drive both Place, which classifies
    /// files, and FolderOrder, which sorts the inventory table.
    /// </summary>
    private static readonly HashSet<string> ImageFolders = new(StringComparer.OrdinalIgnoreCase)
        { "IMAGES", "IMAGE", "IMG", "IMGS", "PDF", "PDFS" };

    private static readonly HashSet<string> NativeFolders = new(StringComparer.OrdinalIgnoreCase)
        { "NATIVES", "NATIVE", "NATIVE FILES", "NATIVEFILES" };

    private static readonly HashSet<string> TextFolders = new(StringComparer.OrdinalIgnoreCase)
        { "TEXT", "TEXTS", "TXT", "OCR", "EXTRACTED TEXT", "FULLTEXT" };

    /// <summary>
    /// Indexes into linked, lost and Scan.Extra. Only Scan.Extra has a slot for Other, because
    /// linked and lost are sized 3.
    /// </summary>
    private const int Images = 0, Natives = 1, Texts = 2, Other = 3;

    /// <summary>Most rows the table of files on disk shows; how many were left out goes in its note.</summary>
    private const int MaxInventoryRows = 200;

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        var o = Options;
        var c = context.Project;
        // Looks up the named field, then the listed fallbacks. A null result switches off the
        // page-count comparison further down.
        var pageCountField = FindField(c, o.PageCountField,
            "Pages", "PageCount", "Page Count", "PgCount", "NumPages", "Number of Pages");
        // Existence checks in Reference all go through this one cache.
        var cache = new FileCache();
        // Normalised paths compared without regard to case, so one file written two ways is
        // counted and checked once.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folders of every referenced file, duplicates included; VolumeRoots later turns them into
        // search roots.
        var linkedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var documents = 0L;
        var missing = 0L;
        var withoutImages = 0L;
        var withoutNatives = 0L;
        var withoutText = 0L;
        var countMismatches = 0L;
        var withNative = 0L;
        var withText = 0L;
        // Per-kind counts of distinct referenced files, and of those not found on disk.
        var linked = new long[3];
        var lost = new long[3];
        string? firstBates = null, lastBates = null;
        var progressTotal = context.DocumentCount;

        foreach (var document in c.Documents.All(DocumentParts.Pages | DocumentParts.Files))
        {
            // The total is the project's document count, so progress can be shown as a fraction
            // here, unlike the scans that pass 0.
            context.Tick(++documents, progressTotal, "Checking files");
            var pagesWithImage = 0;
            foreach (var page in document.Pages)
                if (!string.IsNullOrWhiteSpace(page.ImagePath))
                {
                    pagesWithImage++;
                    // Reference returns true only for a new path that is checked and missing. Two
                    // pages sharing one missing image therefore give one finding, not two.
                    if (Reference(page.ImagePath!, Images, out var imageFull)) { missing++; findings.Problem("The image for page " + page.Identifier + " can't be found.", document.DocId, page.Identifier, imageFull); }
                }

            // Flags only partly imaged documents; a document with no images at all falls to the
            // check further down. For example, 5 pages with 3 images gives "2 pages".
            if (pagesWithImage > 0 && pagesWithImage < document.Pages.Count)
                findings.Warning(Plural(document.Pages.Count - pagesWithImage, "page") + " of this document have no image file listed.", document.DocId);

            if (document.Native is not null) withNative++;
            if (document.TextFiles.Any()) withText++;
            // firstBates is fixed by the first document that has a value, and lastBates is
            // overwritten every time. The range shown therefore follows the order Documents.All
            // returns.
            firstBates ??= document.BegBates ?? document.DocId;
            lastBates = document.EndBates ?? document.BegBates ?? document.DocId;

            if (document.Native is { } native && Reference(native.Path, Natives, out var nativeFull))
            { missing++; findings.Problem("The native file can't be found.", document.DocId, null, nativeFull); }

            foreach (var text in document.TextFiles)
                if (Reference(text.Path, Texts, out var textFull))
                { missing++; findings.Problem("The text file can't be found.", document.DocId, null, textFull); }

            // Each counter only grows while its option is on, so the summary skips these parts
            // when the option is off.
            if (pagesWithImage == 0 && o.ReportDocumentsWithoutImages)
            { withoutImages++; findings.Warning("This document has no images.", document.DocId); }
            if (document.Native is null && o.ReportDocumentsWithoutNatives)
            { withoutNatives++; findings.Warning("This document has no native file.", document.DocId); }
            if (!document.TextFiles.Any() && o.ReportDocumentsWithoutText)
            { withoutText++; findings.Warning("This document has no text file.", document.DocId); }

            // Documents with no pages are never compared. A field value PageCountOf can't read as
            // a whole number is skipped, not reported.
            if (pageCountField is not null && document.Pages.Count > 0)
            {
                var recorded = PageCountOf(document[pageCountField.Name]);
                if (recorded is { } total && total != document.Pages.Count)
                {
                    countMismatches++;
                    findings.Warning(
                        $"{pageCountField.Name} says {total:N0}, but {Plural(document.Pages.Count, "page")} are listed.",
                        document.DocId, document.BegBates);
                }
            }
        }

        // The load files the project came from (or that were named) belong to the volume too.
        foreach (var file in Importer.SourcesOf(c).SelectMany(s => new[] { s.DataFile, s.ImageFile }).Append(o.DataFile).Append(o.ImageLoadFile))
            if (!string.IsNullOrWhiteSpace(file)) referenced.Add(NormalisePath(file));
        // Runs after the load files were added to referenced, so the volume's own load files are
        // not reported as extra.
        var extra = o.FindExtraFiles ? FindExtra(context, findings, referenced, linkedFolders) : null;
        var extraTotal = extra?.Extra.Sum() ?? 0;
        var comparison = new List<(string Label, long Count)>();
        var verdict = "";
        // A named image or data file takes priority over the automatic comparison. If only one is
        // named, CompareLoadFiles reads just that side and reports its count.
        if (!string.IsNullOrWhiteSpace(o.ImageLoadFile) || !string.IsNullOrWhiteSpace(o.DataFile)) verdict = CompareLoadFiles(context, findings, o.ImageLoadFile.Trim(), o.DataFile.Trim(), comparison);
        else if (o.CompareLoadFiles)
        {
            var verdicts = new List<string>();
            // Only imports with both a data file and an image file are compared, and Excel data
            // files are left out.
            foreach (var import in Importer.SourcesOf(c).Where(
                         s => s.DataFile is not null && s.ImageFile is not null && DataFiles.KindFromExtension(s.DataFile) != DataFileKind.Excel))
            {
                if (!File.Exists(import.DataFile) || !File.Exists(import.ImageFile))
                    findings.Warning("The load files the project was brought in from aren't there any more, so they weren't compared.",
                        detail: import.DataFile + "; " + import.ImageFile);
                else verdicts.Add(CompareLoadFiles(context, findings, import.ImageFile, import.DataFile, comparison));
            }

            // One verdict per compared import, joined into a single sentence run.
            verdict = string.Join(" ", verdicts);
        }

        // First column is the label, second the count. The load-file counts go straight after the
        // project's document count.
        var ranges = new List<IReadOnlyList<string>> { new[] { "Documents in the project", N(documents) } };
        foreach (var (dataFileLabel, n) in comparison)
            ranges.Add(new[] { dataFileLabel, N(n) });
        // Page total comes from the project, not from this pass, so it includes pages with no
        // image.
        ranges.Add(new[] { "Pages", N(context.Project.Documents.PageCount) });
        // A single value is shown when the first and last numbers are the same.
        if (firstBates is not null) ranges.Add(new[] { "Range", firstBates == lastBates ? firstBates : firstBates + " to " + lastBates });
        ranges.Add(new[] { "Documents with a native", N(withNative) });
        ranges.Add(new[] { "Documents with a text file", N(withText) });
        findings.Table(new QcTable("Volume at a glance", ["", "Count"], ranges));

        // Listed = the project's documents point at it, found = it's where it's supposed to be, extra = it's in the
        // volume folders but nothing points at it.
        var none = "not checked";
        var rows = new List<IReadOnlyList<string>>();
        var kinds = new[] { "Images", "Natives", "Text" };
        // One row per kind. Found is derived as listed minus missing, which means something only
        // when files were checked.
        for (var pk = 0; pk < 3; pk++)
            rows.Add(new[]
            {
                kinds[pk], N(linked[pk]),
                o.CheckFilesExist ? N(linked[pk] - lost[pk]) : none,
                o.CheckFilesExist ? N(lost[pk]) : none,
                extra is null ? none : N(extra.Extra[pk])
            });
        // The Other row appears only when the scan ran and found files outside the image, native
        // and text folders.
        if (extra is { Extra: { } counts } && counts[Other] > 0)
            rows.Add(new[] { "Other files", "", "", "", N(counts[Other]) });
        findings.Table(new QcTable("Files", ["", "Listed", "Found", "Missing", "Extra"], rows)
        {
            Note = "Listed: files the documents point to. Extra: files in the volume folders that nothing points to."
        });

        // The inventory counts every file seen on disk, referenced or not, so this table shows
        // what the volume holds, not just the extras.
        if (extra is { Inventory: { Count: > 0 } inventory })
        {
            // Sorted by folder kind (DATA, images, natives, text, others), then folder name, then
            // largest group first.
            var types = inventory
                .OrderBy(e => FolderOrder(e.Key.Folder)).ThenBy(e => e.Key.Folder, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(e => e.Value)
                .Select(e => (IReadOnlyList<string>)new[] { e.Key.Folder, e.Key.Type, N(e.Value) })
                .ToList();
            findings.Table(new QcTable("Files on disk by folder", ["Folder", "File type", "Files"],
                types.Take(MaxInventoryRows).ToList())
            {
                Note = types.Count > MaxInventoryRows ? $"{types.Count - MaxInventoryRows:N0} smaller groups were left out." : null
            });
        }

        // The missing and extra counts are added whenever their option is on, even at zero; the
        // other parts only when non-zero.
        var parts = new List<string> { Plural(documents, "document") + " checked" };
        if (o.CheckFilesExist) parts.Add(Plural(missing, "missing file") ?? "");
        if (o.FindExtraFiles) parts.Add(Plural(extraTotal, "extra file") ?? "");
        if (withoutImages > 0) parts.Add(Plural(withoutImages, "document") + " with no images");
        if (withoutNatives > 0) parts.Add(Plural(withoutNatives, "document") + " with no native");
        if (withoutText > 0) parts.Add(Plural(withoutText, "document") + " with no text");
        if (countMismatches > 0) parts.Add(Plural(countMismatches, "page count") + " that don't match");
        return string.Join(", ", parts) + "." + (verdict.Length > 0 ? " " + verdict : "");

        // Every call records the file's folder, even for a repeat path, so each linked folder
        // reaches VolumeRoots. Counting and the existence check happen only on a path's first
        // sighting.
        bool Reference(string path, int kind, out string full)
        {
            full = NormalisePath(path);
            var added = referenced.Add(full);
            if (Path.GetDirectoryName(full) is { } folder) linkedFolders.Add(folder);
            if (!added) return false;
            linked[kind]++;
            if (!o.CheckFilesExist || cache.Exists(full)) return false;
            lost[kind]++;
            return true;
        }
    }

    /// <summary>
    /// Thousands separators in the invariant culture, for example 12345 gives "12,345".
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a long, a whole decimal, or an integer string with surrounding spaces. For example,
    /// 3.0m gives 3, 3.5m gives null and " 12 " gives 12; any other type gives null.
    /// </summary>
    private static long? PageCountOf(object? value) => value switch
    {
        long v => v,
        decimal v when v == Math.Floor(v) => (long)v,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) => v,
        _ => null
    };

    private Scan FindExtra(QcContext context, QcFindingSink findings, HashSet<string> referenced, HashSet<string> linkedFolders)
    {
        var o = Options;
        // Normalised to start with a dot so "tif" and ".tif" both match Path.GetExtension, which
        // includes the dot.
        var ignore = new HashSet<string>(o.IgnoreExtensions.Select(e => e.Trim().StartsWith('.') ? e.Trim() : "." + e.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Files whose normalised path begins with this value are skipped below.
        var projectFolder = NormalisePath(context.Project.FilePath);
        // Named volume folders are each searched through all subfolders. Otherwise the roots are
        // worked out from where the referenced files sit.
        var roots = o.VolumeFolders.Count > 0
            ? o.VolumeFolders.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => (Folder: NormalisePath(f), Depth: SearchOption.AllDirectories))
            : VolumeRoots(linkedFolders);
        // Stops a file from being counted twice when roots overlap, such as one named folder
        // inside another.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scan = new Scan();
        var checkedFiles = 0L;
        foreach (var (folder, depth) in roots)
        {
            // Only named folders get a warning; a derived root that is gone is passed over
            // silently.
            if (!Directory.Exists(folder)) { if (o.VolumeFolders.Count > 0) findings.Warning("This volume folder doesn't exist, so it wasn't searched.", detail: folder); continue; }
            IEnumerable<string> files;
            // Unreadable folders below are passed over; the volume folder itself is read first, so
            // one that can't be read is still reported.
            try { Directory.EnumerateFileSystemEntries(folder).Any(); files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = depth == SearchOption.AllDirectories, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { findings.Warning("This folder couldn't be searched for extra files.", detail: folder + ": " + e.Message); continue; }
            foreach (var file in files)
            {
                // Total of 0 because the file count isn't known in advance.
                context.Tick(++checkedFiles, 0, "Looking for extra files");
                var path = NormalisePath(file);
                if (!seen.Add(path) || SystemFiles.Contains(Path.GetFileName(path))) continue;
                if (path.StartsWith(projectFolder, StringComparison.OrdinalIgnoreCase)) continue;
                var extension = Path.GetExtension(path);
                var (folderName, kind) = Place(folder, depth, path);
                // File type is the extension without its dot, in upper case. For example, ".tif"
                // gives "TIF", and a bare "." or no extension gives "(no type)".
                var type = extension.Length > 1 ? extension[1..].ToUpperInvariant() : "(no type)";
                // Counted before the referenced and ignore checks, so the inventory covers every
                // file found.
                scan.Inventory[(folderName, type)] = scan.Inventory.GetValueOrDefault((folderName, type)) + 1;
                if (referenced.Contains(path) || ignore.Contains(extension)) continue;
                // Only unreferenced, non-ignored files reach the Extra counts and warnings.
                scan.Extra[kind]++;
                findings.Warning(kind == Other
                        ? "This file is in the volume, but no document points to it."
                        : "This file is in the " + folderName + " folder, but no document points to it.",
                    detail: path);
            }
        }
        return scan;
    }

    /// <summary>
    /// The folders to search for extra files. A linked folder is pulled up while its own name is one a production
    /// uses or a number ("C:\Vols\IMAGES\0001" gives "C:\Vols"), and that volume folder is searched in full; a
    /// linked folder that can't be pulled up is searched on its own, unless a volume folder already holds it.
    /// </summary>
    internal static List<(string Folder, SearchOption Depth)> VolumeRoots(IEnumerable<string> linkedFolders)
    {
        // roots holds folders reached by climbing, and others holds linked folders that couldn't
        // be climbed from.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var others = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var linked in linkedFolders)
        {
            var folder = linked;
            var climbed = false;
            // Climbs while the current name is a production folder name or all digits and a parent
            // exists. For example, "C:\Vols\IMAGES\0001" climbs twice to "C:\Vols".
            while (Path.GetDirectoryName(folder) is { Length: > 0 } parent &&
                   IsVolumePart(Path.GetFileName(folder)))
            {
                folder = parent;
                climbed = true;
            }
            // A climb that ends on a folder with no parent, such as "C:\IMAGES" reaching "C:\", is
            // not used as a root; the linked folder is searched on its own instead.
            if (climbed && Path.GetDirectoryName(folder) is not null) roots.Add(folder);
            else others.Add(linked);
        }

        // Drops any root lying under another root, so "C:\Vols\A" goes when "C:\Vols" is also a
        // root. The backslash test assumes Windows-style paths.
        var top = roots.Where(r => !roots.Any(o => !string.Equals(o, r, StringComparison.OrdinalIgnoreCase) &&
                                                  r.StartsWith(o.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))).ToList();
        var volumes = top.Select(r => (r, SearchOption.AllDirectories)).ToList();
        // Each of the others is searched without subfolders, and left out entirely when a kept
        // root already covers it.
        volumes.AddRange(others
            .Where(f => !top.Any(r => f.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
            .Select(f => (f, SearchOption.TopDirectoryOnly)));
        return volumes;

        // Digit-only names such as "0001" count as volume parts; an empty name does not.
        static bool IsVolumePart(string name) => VolumeParts.Contains(name) || (name.Length > 0 && name.All(char.IsDigit));
    }

    /// <summary>
    /// What to call the folder a file is in, and what kind of file that means. The first folder below the root
    /// that a production uses wins, so "\Vol\IMAGES\TEXT" is an image. Otherwise the file is "Other": a folder
    /// searched on its own goes by its name, a file at the top of a volume by "(top of the volume)", and anything
    /// deeper by the first folder below the root.
    /// </summary>
    internal static (string Folder, int Kind) Place(string root, SearchOption depth, string file)
    {
        var folder = Path.GetDirectoryName(file) ?? root;
        // Path of the file's folder relative to the search root; the root itself gives ".", which
        // yields no parts.
        var relative = Path.GetRelativePath(root, folder);
        var parts = relative == "." ? Array.Empty<string>() : relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Parts are checked from the root down, and the first recognised folder decides the kind.
        foreach (var part in parts)
        {
            if (ImageFolders.Contains(part)) return (part.ToUpperInvariant(), Images);
            if (NativeFolders.Contains(part)) return (part.ToUpperInvariant(), Natives);
            if (TextFolders.Contains(part)) return (part.ToUpperInvariant(), Texts);
            // DATA files keep the folder name but are counted as Other.
            if (part.Equals("DATA", StringComparison.OrdinalIgnoreCase)) return ("DATA", Other);
        }
        // A folder searched without subfolders is named by its last segment, for example
        // "C:\Loose" gives "Loose". A file directly in a volume root is named "(top of the
        // volume)".
        if (depth == SearchOption.TopDirectoryOnly || parts.Length == 0)
            return (depth == SearchOption.TopDirectoryOnly ? Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)) : "(top of the volume)", Other);
        // For example, "\Vol\MISC\a\b.pdf" under root "\Vol" gives ("MISC", Other).
        return (parts[0], Other);
    }

    /// <summary>
    /// Sort key for the inventory table: DATA, then image, native, text, then all other folders.
    /// </summary>
    private static int FolderOrder(string folder) => folder.ToUpperInvariant() switch
    {
        "DATA" => 0,
        var f when ImageFolders.Contains(f) => 1,
        var f when NativeFolders.Contains(f) => 2,
        var f when TextFolders.Contains(f) => 3,
        _ => 4
    };

    /// <summary>Each side's documents, and whether they're the same documents.</summary>
    private string CompareLoadFiles(QcContext context, QcFindingSink findings, string imageFile, string dataFile,
        List<(string Description, long Count)> listed)
    {
        // An empty file name leaves its side null, and that side is neither read nor compared.
        Dictionary<string, int>? imageDocs = null;
        Dictionary<string, int>? dataDocs = null;
        if (imageFile.Length > 0) imageDocs = ReadImageFile(context, findings, imageFile);
        if (dataFile.Length > 0) dataDocs = ReadDataFile(context, findings, dataFile);

        if (dataDocs is not null) listed.Add(("Documents in the data file (" + Path.GetFileName(dataFile) + ")", dataDocs.Count));
        if (imageDocs is not null) listed.Add(("Documents in the image load file (" + Path.GetFileName(imageFile) + ")", imageDocs.Count));

        // With only one side read, no comparison is made and the verdict is just that side's
        // document count.
        if (imageDocs is null || dataDocs is null)
            return imageDocs is null ? $"Data file lists {Plural(dataDocs!.Count, "document")}." : $"Image load file lists {Plural(imageDocs.Count, "document")}.";

        var onlyData = 0L;
        var onlyImage = 0L;
        // Both dictionaries ignore case, so keys differing only in case count as the same
        // document.
        foreach (var key in dataDocs.Keys.Where(k => !imageDocs.ContainsKey(k)))
        {
            onlyData++;
            findings.Problem(key + " is in the data file but not in the image load file.", key, key);
        }
        foreach (var key in imageDocs.Keys.Where(k => !dataDocs.ContainsKey(k)))
        {
            onlyImage++;
            findings.Problem(key + " is in the image load file but not in the data file.", key, key);
        }

        // The matching verdict quotes the data file's count, which equals the image side when no
        // keys differ.
        return onlyData + onlyImage == 0
            ? $"The data file and image load file list the same {Plural(dataDocs.Count, "document")}."
            : $"Data file and image load file differ: {onlyData:N0} only in the data file, {onlyImage:N0} only in the image load file.";
    }

    /// <summary>Reads the image load file and returns each document's page count by its key.</summary>
    private static Dictionary<string, int> ReadImageFile(QcContext context, QcFindingSink findings, string file)
    {
        // A missing file stops the check with a setup error instead of becoming a finding.
        if (!File.Exists(file)) throw new QcSetupException("The image load file " + file + " can't be found.");
        // An extension KindFromExtension doesn't recognise falls back to the enum's default kind.
        var kind = ImageLoadFile.KindFromExtension(file).GetValueOrDefault();
        var problems = new List<LoadFileProblem>();
        var documents = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var pages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Project page counts keyed by BegBates, matched against image load file document keys.
        // Documents without a BegBates are not compared.
        var projectCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in context.Project.Documents.All(DocumentParts.Pages))
            if (document.BegBates is { } begBates) projectCounts[begBates] = document.Pages.Count;

        // Relative image paths in the load file are resolved against the load file's own folder.
        var resolver = new PathResolver(null);
        resolver.AddBase(Path.GetDirectoryName(Path.GetFullPath(file)));
        var fileName = Path.GetFileName(file);
        var read = 0L;
        foreach (var document in ImageLoadFile.Read(file, kind, problems))
        {
            context.Tick(++read, 0, "Reading the image load file");
            // A repeated document key keeps the first page count, and each repeat is reported at
            // its line.
            if (!documents.TryAdd(document.Key, document.Pages.Count))
                findings.Problem(document.Key + " starts more than one document in the image load file.", document.Key,
                    document.Key, $"{fileName}, line {document.LineNumber:N0}");
            foreach (var page in document.Pages)
            {
                // A page is flagged only when an earlier entry put it under a different document;
                // a repeat within the same document passes.
                if (!pages.TryAdd(page.Identifier, document.Key) && !string.Equals(pages[page.Identifier], document.Key, StringComparison.OrdinalIgnoreCase))
                    findings.Problem("Page " + page.Identifier + " is listed more than once in the image load file.",
                        document.Key, page.Identifier);
                if (!string.IsNullOrWhiteSpace(page.ImagePath))
                {
                    // Resolve gives no direct result for a missing file, so a rise in the Missing
                    // counter across the call marks this page's image as not found.
                    var unresolved = resolver.Missing;
                    var resolved = resolver.Resolve(page.ImagePath, page.Volume);
                    if (resolver.Missing > unresolved)
                        findings.Problem("The image load file lists page " + page.Identifier + ", but its image can't be found.",
                            document.Key, page.Identifier, resolved);
                }
            }
            // Keys not in the project, or with matching page counts, raise nothing.
            if (projectCounts.TryGetValue(document.Key, out var inProject) && inProject != document.Pages.Count)
                findings.Warning($"The image load file lists {Plural(document.Pages.Count, "page")} for {document.Key}; the project has {inProject:N0}.",
                    document.Key, document.Key);
        }
        // At most 1000 unreadable lines are reported.
        foreach (var problem in problems.Take(1000))
            findings.Warning($"Line {problem.LineNumber:N0} of the image load file couldn't be read: {problem.Message}", detail: fileName);
        return documents;
    }

    /// <summary>Reads the data file and returns how many times each key is listed.</summary>
    private Dictionary<string, int> ReadDataFile(QcContext context, QcFindingSink findings, string path)
    {
        if (!File.Exists(path)) throw new QcSetupException("The data file " + path + " can't be found.");
        var kind = DataFiles.KindFromExtension(path);
        // Delimited files have their format detected; any other data file kind is opened with the
        // Concordance format.
        var format = kind == DataFileKind.Delimited ? DelimitedFormat.Detect(path) : DelimitedFormat.Concordance;
        using var reader = DataFiles.Open(path, kind, format);
        var header = reader.ReadHeader() ?? throw new QcSetupException("The data file has no header row, so its columns can't be matched.");
        int key;
        // A named key column must match a header exactly after trimming, ignoring case, or the
        // check stops.
        if (!string.IsNullOrWhiteSpace(Options.DataKeyColumn))
        {
            key = Array.FindIndex(header, h => string.Equals(h.Trim(), Options.DataKeyColumn.Trim(), StringComparison.OrdinalIgnoreCase));
            if (key < 0) throw new QcSetupException("The data file has no column called “" + Options.DataKeyColumn.Trim() + "”.");
        }
        else
        {
            // With no column named, the Bates names are tried first, then document ID names, and
            // finally the first column.
            key = FindColumn(header, BegBatesColumns);
            if (key < 0) key = FindColumn(header, DocIdColumns);
            if (key < 0) key = 0;
        }
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var read = 0L;
        while (reader.Read() is { } record)
        {
            context.Tick(++read, 0, "Reading the data file");
            /// <summary>
            /// A record shorter than the key's position counts as an empty key and gets the warning
            /// below.
            /// </summary>
            var value = key < record.Values.Length ? record.Values[key].Trim() : "";
            if (value.Length == 0) { findings.Warning($"Line {record.LineNumber:N0} of the data file has no {header[key]}.", detail: Path.GetFileName(path)); continue; }
            counts[value] = counts.GetValueOrDefault(value) + 1;
        }
        // Duplicates are reported here but count once in the comparison, because only the keys are
        // compared.
        foreach (var (doc, n) in counts.Where(d => d.Value > 1))
            findings.Problem($"{doc} is listed {n:N0} times in the data file.", doc, doc);
        return counts;
    }

    /// <summary>
    /// Candidate order beats header order: the first candidate found anywhere in the header wins.
    /// Returns -1 when none match.
    /// </summary>
    private static int FindColumn(string[] header, string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var wanted = Squash(candidate);
            var i = Array.FindIndex(header, h => Squash(h) == wanted);
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Extra is indexed by the kind constants, including Other. Inventory counts files by folder
    /// name and upper-case extension.
    /// </summary>
    private sealed class Scan
    {
        public long[] Extra { get; } = new long[4];
        public Dictionary<(string Folder, string Type), long> Inventory { get; } = new();
    }
}

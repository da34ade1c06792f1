using System.IO;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats;

/// <summary>What re-linking found — and, when applied, how much of it could be fixed.</summary>
/// <param name="Files">How many paths were looked at.</param>
/// <param name="FoundBefore">How many were still reachable before.</param>
/// <param name="FoundAfter">How many are.</param>
/// <param name="Changed">How many were pointed somewhere else.</param>
/// <param name="MissingExample">One that still can't be found, if any do.</param>
/// <param name="Applied">Whether the paths were actually changed, or this only looked.</param>
public sealed record RelinkResult(long Files, long FoundBefore, long FoundAfter, long Changed, string? MissingExample, bool Applied);

/// <summary>Re-linking — the paths a matter points at, gone or changed.</summary>
/// <remarks>
/// A matter points at the files it was built from, where they were at the time. When they've
/// moved — different computer, drive letter, the matter backed up and restored elsewhere —
/// the matter still has them and every image in it says broken ([Documents §6m](MVP_SPEC.md#6m-documents-and-the-extra-parts)).
/// <para>This asks after the paths as they are now, and offers the folder the files are in:</para>
/// <list type="number">
/// <item><description>every logged path still works — then that's all there was, and the others are left as they are;</description></item>
/// <item><description>then the chosen folder, where the file name says the whole path is under it, with subfolders; then where the file name is alone;</description></item>
/// <item><description>then anywhere beneath the folder the matter's file is in, and one folder up, one across — where the matter was being kept with the files it was made from, and has been taken elsewhere without them;</description></item>
/// <item><description>what still can't be found stays as it was. Nothing's deleted — the image just isn't shown until the file's back.</description></item>
/// </list>
/// <para>Applying writes through the documents table (C-AP-DOC-01 — one path into the table, ADR 0028),
/// in one transaction. The history's per-page entries keep the old paths (ADR 0030); the history
/// is a record of what was done, not a live link.</para>
/// <para>This is UX_SPEC's [Document Manager — images do not load](UX_SPEC.md#image-area): the
/// in-product tools for moved, missing, and renamed linked files.</para></remarks>
public static class FileRelinker
{
    /// <summary>Changes where a matter's linked files point — or asks whether it would work.</summary>
    /// <param name="project">The matter, open.</param>
    /// <param name="kinds">What's being re-linked: the files under the pages, the files a matter
    /// brought in, or their text.</param>
    /// <param name="folder">The folder the files are in now — empty for a re-link done with a
    /// rule alone (<paramref name="remap"/>), which is where the image folder changes because
    /// the matter's file has been moved.</param>
    /// <param name="remap">The rule for where each path's changed under — see <see cref="PathRemap"/>.
    /// Optional and separate from the folder: the two together point a battered, moved matter's
    /// copies at where they are now.</param>
    /// <param name="apply">Whether to write the new paths, or only count what would resolve.</param>
    /// <param name="progress">Progress, one report every thousand documents.</param>
    /// <param name="cancel">Stops the scan.</param>
    /// <param name="onlyRows">The documents to look at, by row — all of them when not given.</param>
    public static RelinkResult Run(Project project, IReadOnlyCollection<LinkedKind> kinds, string? folder,
                                   PathRemap? remap,
                                   bool apply = true,
                                   IProgress<ImportProgress>? progress = null, CancellationToken cancel = default,
                                   IReadOnlySet<long>? onlyRows = null)
    {
        // At least one way to find the files is required; with neither, nothing could resolve.
        if (string.IsNullOrWhiteSpace(folder) && remap is null)
            throw new ArgumentException("Choose the folder the files are in now, or how the paths change.");
        if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            throw new ArgumentException("The folder can't be found: " + folder);

        // Each kind gets its own resolver, so the Missing counts for images, natives and text are
        // kept apart. Distinct keeps a repeated kind from throwing on a duplicate key.
        var resolvers = kinds.Distinct().ToDictionary(k => k, k =>
        {
            var resolver = new PathResolver(remap is null ? Array.Empty<PathRemap>() : [remap], true);
            if (!string.IsNullOrWhiteSpace(folder)) resolver.AddChosen(folder.Trim());
            // The matter file's folder is only searched when the matter has been saved to a file.
            if (project.FilePath is { } filePath && Path.GetDirectoryName(Path.GetFullPath(filePath)) is { } matterFolder)
                resolver.AddBase(matterFolder);
            return resolver;
        });
        long files = 0, before = 0, after = 0, changed = 0, done = 0;
        string? missing = null;

        // Collected first, written after — we don't write while we're still reading the table
        // that's being scanned (ADR 0033).
        var pageChanges = new List<(string, List<Page>)>();
        // Natives and text share one list, told apart by FileKind.
        var fileChanges = new List<(string, FileKind, List<string>)>();

        // Only the parts a chosen kind needs are loaded. Natives and text both come from Files.
        var wanted = (resolvers.ContainsKey(LinkedKind.Images) ? DocumentParts.Images : DocumentParts.None)
                   | (resolvers.ContainsKey(LinkedKind.Natives) || resolvers.ContainsKey(LinkedKind.Text) ? DocumentParts.Files : DocumentParts.None);
        foreach (var document in project.Documents.All(wanted))
        {
            // The filter runs before the counter, so progress counts only the documents looked at.
            if (onlyRows is not null && !onlyRows.Contains(document.RowId)) continue;
            cancel.ThrowIfCancellationRequested();
            if (++done % 1000 == 0) progress?.Report(new ImportProgress(done, null, "Looking for the files"));

            string? Resolve(LinkedKind kind, string path)
            {
                ++files;
                // Before is counted from the logged path as it stands. It's independent of whether
                // the resolver finds the file.
                if (File.Exists(path)) before++;
                var resolver = resolvers[kind];
                var missingBefore = resolver.Missing;
                var result = resolver.Resolve(path);
                // Resolve leaves the path in its place when the file can't be found; `Missing`
                // counts up when that's what happened.
                if (resolver.Missing == missingBefore) { after++; if (!string.Equals(result, path, StringComparison.OrdinalIgnoreCase)) { changed++; return result; } return path; }
                // Only the first missing path is kept as the example.
                missing ??= path;
                return path;
            }

            if (resolvers.ContainsKey(LinkedKind.Images) && document.Pages.Any(p => p.ImagePath is not null))
            {
                var any = false;
                var pages = document.Pages.Select(p =>
                {
                    if (p.ImagePath is null) return p;
                    var now = Resolve(LinkedKind.Images, p.ImagePath);
                    // Same instance means the path is unchanged, so the page record is reused.
                    if (ReferenceEquals(now, p.ImagePath)) return p;
                    any = true;
                    return p with { ImagePath = now };
                }).ToList();
                // All pages are replaced together, including the unchanged ones, so their order
                // stays the same.
                if (any) pageChanges.Add((document.DocId, pages));
            }

            foreach (var (kind, fileKind) in new[] { (LinkedKind.Natives, FileKind.Native), (LinkedKind.Text, FileKind.Text) })
            {
                if (!resolvers.ContainsKey(kind)) continue;
                // Every path of this kind is written back as one list, in its original order, even
                // when only one changed.
                var paths = document.Files.Where(f => f.Kind == fileKind).Select(f => f.Path).ToList();
                if (paths.Count == 0) continue;
                var any = false;
                var now = paths.Select(p => { var r = Resolve(kind, p); if (!ReferenceEquals(r, p)) any = true; return r; }).ToList();
                if (any) fileChanges.Add((document.DocId, fileKind, now));
            }
        }

        // A dry run, or nothing to change, opens no write at all. In either case Applied reports
        // false.
        if (!apply || changed == 0)
            return new RelinkResult(files, before, after, changed, missing, false);

        if (progress is not null) progress.Report(new ImportProgress(0, null, "Saving the new paths"));
        // Written only after the scan has finished. Everything goes in one transaction, which only
        // commits at Complete. If a replace throws first, Complete is skipped.
        using (var write = project.Documents.BeginWrite("Changed file paths"))
        {
            foreach (var (docId, pages) in pageChanges) write.ReplacePages(docId, pages);
            foreach (var (docId, fileKind, paths) in fileChanges) write.ReplaceFiles(docId, fileKind, paths);
            write.Complete();
        }
        return new RelinkResult(files, before, after, changed, missing, true);
    }
}

using Studio.Core.Storage;
using Studio.Core.Transcripts;

namespace Studio.Formats.Transcripts;

/// <summary>Turns an opened transcript file into a project record, carrying lines and media across.</summary>
public static class TranscriptLoader
{
    /// <summary>Reads the file and stores every transcript it holds. Paths inside the file are resolved relative to its folder.</summary>
    public static IReadOnlyList<(Transcript Transcript, ImportedTranscript Source)> Load(
        Project project, string path, TranscriptImportOptions? options = null)
    {
        var imported = TranscriptReader.Read(path, options);
        // An empty folder is used for a root path, so relative media links resolve against the
        // working directory.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        var result = new List<(Transcript, ImportedTranscript)>();
        foreach (var t in imported)
        {
            var media = t.Media.Select(m => m with { Path = ResolveMedia(m.Path, folder) }).ToList();
            var stored = project.Transcripts.Add(t.Details, t.Lines, media);
            // Only set when the file has an index, so a fresh record isn't given an empty one.
            if (t.ExhibitIndex.Count > 0) project.Transcripts.SetExhibitIndex(stored.Id, t.ExhibitIndex);
            result.Add((stored, t));
        }
        return result;
    }

    /// <summary>
    /// Replaces a stored transcript's text with what's in the file, keeping the record. Designations,
    /// its media, and its prefetch lists are repinned to the new text where the lines still match up,
    /// so they keep pointing at the same testimony instead of going with the old text.
    /// </summary>
    public static (RemapReport Report, ImportedTranscript Source) LoadCorrected(
        Project project, long transcriptId, string path, TranscriptImportOptions? options = null)
    {
        var imported = TranscriptReader.Read(path, options);
        if (imported.Count != 1)
            throw new TranscriptImportException(
                $"{Path.GetFileName(path)} holds {imported.Count} transcripts; pick a file with just the corrected one.");
        var t = imported[0];
        var report = project.Transcripts.ReplaceText(transcriptId, t.Lines, t.Details);
        // Always replaced, so a corrected file without an index clears the old one.
        project.Transcripts.SetExhibitIndex(transcriptId, t.ExhibitIndex);
        // Without media in the file, the transcript's existing sync is left alone.
        if (t.Media.Count > 0)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            project.Transcripts.ApplySync(transcriptId, t.Lines,
                t.Media.Select(m => m with { Path = ResolveMedia(m.Path, folder) }).ToList());
        }
        return (report, t);
    }

    /// <summary>
    /// Applies a transcriptAV-style sync file to a transcript already in the project: each line
    /// that has a citation gets its video time, and the transcript's media is added to it.
    /// </summary>
    public static (int Synced, int Total, IReadOnlyList<string> Notes) LoadSync(Project project, long transcriptId, string path)
    {
        var imported = TranscriptReader.Read(path, new TranscriptImportOptions { TimesAreVideo = true });
        // the text is never taken from here: only the video times are applied
        var source = imported.FirstOrDefault(r => r.Lines.Any(l => l.VideoSeconds is not null))
            ?? throw new TranscriptImportException(Path.GetFileName(path) + " has no video times in it.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        // The placeholder still lets the times be applied. Its empty path resolves to "".
        var media = source.Media.Count > 0 ? source.Media : [new TranscriptMedia(0, "", null)];      // no link: the file can't say what the video is
        var synced = project.Transcripts.ApplySync(transcriptId, source.Lines,
            media.Select(m => m with { Path = ResolveMedia(m.Path, folder) }).ToList());
        // 0 when the transcript id isn't in the project.
        var total = project.Transcripts.Get(transcriptId)?.LineCount ?? 0;
        var notes = new List<string>(source.Notes);
        // Timed lines the apply step didn't place are reported, never silently lost.
        var unplaced = source.Lines.Count(l => l.VideoSeconds is not null) - synced;
        if (unplaced > 0)
            notes.Add($"{unplaced:N0} timed lines in the sync file have no matching page:line in the transcript.");
        return (synced, total, notes);
    }

    /// <summary>
    /// Resolves a transcript's link to a video to a path on this machine. File URIs and relative
    /// paths are taken as they stand; a bare file name is looked for next to the transcript, which
    /// is what a transcript and its video almost always are.
    /// </summary>
    public static string ResolveMedia(string uri, string folder)
    {
        // An empty link stays empty rather than resolving to the folder itself.
        if (string.IsNullOrWhiteSpace(uri)) return "";
        var p = uri;
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.IsFile) p = u.LocalPath;
        try
        {
            if (Path.IsPathRooted(p) && File.Exists(p)) return p;
            // Leading separators are trimmed because Path.Combine drops the folder when the second
            // part is rooted.
            var rel = Path.Combine(folder, p.TrimStart('\\', '/'));
            if (File.Exists(rel)) return Path.GetFullPath(rel);
            var beside = Path.Combine(folder, Path.GetFileName(p));
            // Last resort: the file name alone, looked for next to the transcript.
            if (File.Exists(beside)) return beside;
        }
        catch (ArgumentException) { }
        return p;
    }
}

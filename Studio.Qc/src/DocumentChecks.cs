/*
 * Quality-control checks over a project's documents. One check groups documents by a content hash,
 * taken either from a field or as the SHA-1 of each native file, and reports each group of
 * identical documents. Another opens each document's linked text files and reports documents whose
 * text is absent, unreadable or has too few letters and digits. Each Execute walks
 * project.Documents once, calls context.Tick per document for progress, writes findings to the
 * sink and returns a one-line summary. The options classes carry DisplayName and Description
 * attributes that label the settings, including the switches for family checks.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Qc;

/// <summary>
/// Finds documents with identical content by grouping their document ids under a hash string.
/// </summary>
public sealed class DuplicateDocumentsCheck : QcCheck<DuplicateDocumentsCheckOptions>
{
    /// <summary>Field names that commonly hold a precalculated hash.</summary>
    internal static readonly string[] HashFields =
    [
        "MD5Hash", "MD5", "MD5 Hash",
        "SHA1Hash", "SHA1", "SHA-1", "SHA1 Hash",
        "SHA256Hash", "SHA256", "Hash", "HashValue", "FileHash", "DedupeHash",
    ];

    public override string Id => "duplicate-documents";
    public override string Name => "Duplicate documents";
    public override string Description => "Finds documents with the same content, using a hash field such as MD5Hash or by working out the SHA-1 of each native file.";

    /// <summary>
    /// If Source is Field and no field matches, this throws a QcSetupException. If Source is
    /// NativeFile, no field is used. Any other Source tries to find a field and falls back to
    /// native files when none matches.
    /// </summary>
    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        var options = Options;
        var project = context.Project;

        // Decide where each "document hash" comes from.
        Field? hashField = options.Source switch
        {
            HashSource.Field => QcHelpers.FindField(project, options.HashField, HashFields)
                                ?? throw new QcSetupException("No hash field was found. Choose the field that holds the hash, or compare native files instead."),
            HashSource.NativeFile => null,
            _ => QcHelpers.FindField(project, options.HashField, HashFields),
        };

        // hash -> ids of the documents with that hash (records in document order).
        var byHash = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
        // compared counts every enumerated document, including child documents that TopLevelOnly
        // skips, so progress can reach total.
        long compared = 0, total = context.DocumentCount, skipped = 0;

        // Only a field hash needs just the fields; a native-file hash needs the full document so
        // that Native.Path is present.
        var parts = hashField is not null ? DocumentParts.FieldsOnly : DocumentParts.All;
        foreach (var doc in project.Documents.All(parts))
        {
            context.Tick(++compared, total, hashField is not null ? "Comparing hashes" : "Working out native file hashes");
            // Skipped children are not added to skipped, so the summary's skipped note only covers
            // documents that lacked a hash.
            if (options.TopLevelOnly && doc.ParentDocId is not null)
                continue;

            // Field values are trimmed, so a whitespace-only hash becomes empty and is skipped
            // rather than grouped.
            string? hash = hashField is not null
                ? QcHelpers.Text(doc[hashField.Name])?.Trim()
                : doc.Native is not null ? HashFile(doc.Native.Path) : null;

            // Documents with no hash are never grouped together under an empty key.
            if (string.IsNullOrEmpty(hash))
            {
                skipped++;
                continue;
            }

            // The dictionary ignores case, so a hash of "A1B2" and "a1b2" land in the same list;
            // ids keep the order in which documents were read.
            if (!byHash.TryGetValue(hash, out var ids))
                byHash[hash] = ids = [];
            ids.Add(doc.DocId);
        }

        long duplicateDocuments = 0, groups = 0;

        // Only hashes shared by two or more documents form a group. A group of 3 adds 2 to
        // duplicateDocuments, because its first document is treated as the original.
        foreach (var (hash, ids) in byHash.Where(g => g.Value.Count > 1))
        {
            groups++;
            duplicateDocuments += ids.Count - 1;
            string detail = $"{hashField?.Name ?? "SHA-1 of native"}: {hash}. Group: {string.Join(", ", ids)}";

            // The first id gets an Info finding and each later id gets a Warning that points back
            // to it, all sharing the same detail line.
            findings.Info($"First of {ids.Count:N0} identical documents.", ids[0], null, detail);
            foreach (var id in ids.Skip(1))
                findings.Warning($"Same content as {ids[0]}.", id, null, detail);
        }

        string basis = hashField?.Name ?? "native files";
        string skippedNote = skipped > 0 ? $" {QcHelpers.Plural(skipped, "document")} had no {(hashField is not null ? "hash" : "native file to read")}." : "";

        // With no groups, the count is of documents that had a hash, not of every document read.
        return groups == 0
            ? $"No duplicates among {QcHelpers.Plural(byHash.Values.Sum(v => v.Count), "document")} (compared by {basis}).{skippedNote}"
            : $"{QcHelpers.Plural(duplicateDocuments, "duplicate")} in {QcHelpers.Plural(groups, "group")} (compared by {basis}).{skippedNote}";
    }

    /// <summary>
    /// Returns the uppercase hex SHA-1 of the file, or null when it can't be opened or read.
    /// Execute then counts that document as skipped. FileShare.ReadWrite lets it read files that
    /// another process holds open for writing.
    /// </summary>
    private static string? HashFile(string? path)
    {
        try
        {
            using var stream = new FileStream(path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
            return System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(stream));
        }
        catch (IOException) { return null; }          // missing or locked file: nothing to compare
        catch (System.UnauthorizedAccessException) { return null; }
    }
}

/// <summary>Options for <see cref="EmptyTextCheck"/>.</summary>
public sealed class EmptyTextCheckOptions
{
    /// <summary>
    /// Values below 1 are raised to 1 in Execute.
    /// </summary>
    [DisplayName("Fewest letters or digits")]
    [Description("A document whose text has fewer letters and digits than this is reported as having no text.")]
    public int MinimumCharacters { get; set; } = 1;

    [DisplayName("Report documents with no text file linked")]
    public bool ReportNoTextLinked { get; set; } = true;
}

/// <summary>
/// Reports documents whose linked text files are absent, missing on disk or hold fewer letters and
/// digits than the minimum.
/// </summary>
public sealed class EmptyTextCheck : QcCheck<EmptyTextCheckOptions>
{
    public override string Id => "empty-text";
    public override string Name => "Empty text";
    public override string Description => "Finds documents whose text file is missing or has no real text in it (no letters or digits), such as scanned pages that were never OCR'd.";

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        var options = Options;
        int minimum = System.Math.Max(1, options.MinimumCharacters);

        long checkedCount = 0, noText = 0, missing = 0, empty = 0, total = context.DocumentCount;

        foreach (var doc in context.Project.Documents.All(DocumentParts.All))
        {
            context.Tick(++checkedCount, total, "Reading text files");

            // A document with several text files is judged on all of them together.
            var paths = doc.TextFiles.Select(t => QcHelpers.NormalisePath(t.Path)).ToList();
            if (paths.Count == 0)
            {
                if (options.ReportNoTextLinked)
                {
                    noText++;
                    findings.Warning("This document has no text file.", doc.DocId);
                }
                continue;
            }

            // Missing paths are ignored as long as at least one file exists; only when none exist
            // is a Problem raised, naming the first path.
            var existing = paths.Where(File.Exists).ToList();
            if (existing.Count == 0)
            {
                missing++;
                findings.Problem("The text file can't be found.", doc.DocId, detail: paths[0]);
                continue;
            }

            // Counts and sizes add up across the existing files, and reading stops once the
            // minimum is reached.
            long found = 0, length = 0;
            foreach (var path in existing)
            {
                context.ThrowIfCancelled();
                try
                {
                    length += new FileInfo(path).Length;
                    // Only the number still needed is asked for. With a minimum of 5, if the first
                    // file yields 3, the next is read only until it finds 2 more.
                    found += CountLettersAndDigits(path, minimum - found);
                }
                catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
                {
                    findings.Warning("The text file couldn't be read.", doc.DocId, detail: $"{path}: {ex.Message}");
                    found = minimum;   // can't tell: don't also report it as empty
                }
                if (found >= minimum)
                    break;
            }

            if (found < minimum)
            {
                empty++;
                // A total size of 0 reads "is empty"; size without letters reads "has no letters
                // or digits in it"; otherwise the shortfall is given, such as "has only 3 letters
                // or digits".
                string why = length == 0 ? "is empty" : found == 0 ? "has no letters or digits in it" : $"has only {found:N0} letters or digits";
                findings.Warning($"The text file {why}.", doc.DocId, detail: $"{existing[0]} ({QcHelpers.Size(length)})");
            }
        }

        var parts = new List<string> { QcHelpers.Plural(empty, "document") + " with empty text", QcHelpers.Plural(missing, "missing text file") ?? "" };
        if (options.ReportNoTextLinked)
            parts.Add(QcHelpers.Plural(noText, "document") + " with no text file");

        return QcHelpers.Plural(checkedCount, "document") + " checked: " + string.Join(", ", parts) + ".";
    }

    /// <summary>Counts Unicode letters and digits, reading the file in chunks and stopping as soon as <paramref name="enough"/> are found.</summary>
    private static long CountLettersAndDigits(string path, long enough)
    {
        // The encoding comes from TextEncodings.Detect, but a byte order mark in the file takes
        // precedence over it.
        using var reader = new StreamReader(path, TextEncodings.Detect(path), detectEncodingFromByteOrderMarks: true);
        var buffer = new char[32 * 1024];
        long count = 0;
        int read;
        // Returns as soon as the count reaches enough, so a large file with text is usually read
        // only up to its first chunk.
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
                if (char.IsLetterOrDigit(buffer[i]) && ++count >= enough)
                    return count;
        }
        return count;
    }
}

/// <summary>Options for <see cref="FamilyCheck"/>.</summary>
public sealed class FamilyCheckOptions
{
    /// <summary>
    /// Orphans here are documents whose parent id points at no document in the project.
    /// </summary>
    [DisplayName("Report orphans")]
    [Description("Documents whose parent isn't in the project.")]
    public bool ReportOrphans { get; set; } = true;

    [DisplayName("Report broken parent links")]
    [Description("Documents that are their own parent, or parents that loop back on each other.")]
    public bool ReportLoops { get; set; } = true;

    [DisplayName("Check family numbering")]
    [Description("Attachments numbered before their parent, and other documents numbered inside a family's Bates range.")]
    public bool CheckNumbering { get; set; } = true;

    /// <summary>
    /// Applies only when the project has such fields, whether found by name or set below.
    /// </summary>
    [DisplayName("Check BegAttach and EndAttach")]
    [Description("Compare the BegAttach / EndAttach fields (if the project has them) with the families as linked.")]
    public bool CheckAttachFields { get; set; } = true;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("BegAttach field")]
    [Description("Leave blank to find a field called BegAttach, BegAtt, BegFamily or similar.")]
    public string BegAttachField { get; set; } = "";

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("EndAttach field")]
    [Description("Leave blank to find a field called EndAttach, EndAtt, EndFamily or similar.")]
    public string EndAttachField { get; set; } = "";
}

namespace Studio.Natives;

using Studio.Core.Model;
using Studio.Core.Storage;

/// <summary>Builds a native-file review from a folder of documents.</summary>
/// <remarks>
/// A folder becomes a review the same way a load file does: one document per file, the file named in a field nothing
/// else would pick up, and the file itself shown rather than its text (or its text too, where there is any).
/// </remarks>
public static class NativeFolder
{
    public const string FileNameField = "File Name";
    public const string FilePathField = "File Path";

    /// <summary>The files there are, in the order a reviewer would look for them.</summary>
    public static List<string> FilesIn(string folder) =>
        Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System })
            .Where(f => !Skip.Contains(Path.GetFileName(f)) && !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Adds the folder's files to the project as documents that link to those files, and returns how many there were.</summary>
    /// <remarks>
    /// A file can be large, so nothing is copied - the document points at the file. A plain text file can, when asked,
    /// also stand as the document's text.
    /// </remarks>
    public static int Add(Project project, string folder, CancellationToken cancel = default, bool plainTextAsText = false)
    {
        var files = FilesIn(folder);
        project.Fields.GetOrAdd(FileNameField, FieldType.Text);
        project.Fields.GetOrAdd(FilePathField, FieldType.Text);
        // Ids already in the project are collected case-insensitively so new documents never
        // collide with them.
        var taken = project.Documents.All(DocumentParts.None).Select(d => d.DocId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        using var write = project.Documents.BeginWrite("Added the files in " + folder);
        foreach (string path in files)
        {
            cancel.ThrowIfCancellationRequested();
            string stem = Path.GetFileNameWithoutExtension(path).Trim();
            // A name made only of an extension or spaces falls back to the full file name.
            if (stem.Length == 0) stem = Path.GetFileName(path);
            string id = stem;
            // A repeated stem gets _2, _3 and so on, so report.doc and report.pdf become report
            // and report_2.
            for (int n = 2; !taken.Add(id); n++) id = $"{stem}_{n}";
            var document = new Document(id);
            document[FileNameField] = Path.GetFileName(path);
            document[FilePathField] = path;
            document.Files.Add(new LinkedFile(FileKind.Native, path));
            // Only .txt files are treated as text, and only when asked.
            if (plainTextAsText && Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase)) document.Files.Add(new LinkedFile(FileKind.Text, path));
            write.Add(document);
        }
        write.Complete();
        // Counts every file listed, since each one becomes a document.
        return files.Count;
    }

    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase) { "thumbs.db", "desktop.ini", ".ds_store" };
}

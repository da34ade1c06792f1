using Studio.Core.Storage;
using Studio.Formats;
using Studio.Formats.Metadata;

namespace Studio.Cli;

/// <summary>
/// Importing a folder with --metadata: which kinds of metadata to read, running the import so that
/// Ctrl+C backs out, and saying what was read afterwards.
/// </summary>
internal static class FolderMetadataCli
{
    /// <summary>
    /// Which kinds to read: <c>--metadata</c> alone is everything, <c>--metadata file,email</c> is
    /// just those, and the default is none.
    /// </summary>
    public static MetadataGroups Groups(Options o)
    {
        // --metadata may be given bare. If Value throws a usage error because no value follows it,
        // the bare flag still means all.
        if (!o.Flag("metadata")) return MetadataGroups.None;
        string value;
        try { value = o.Value("metadata") ?? "all"; }
        catch (UsageException) { value = "all"; }
        return Groups(value);
    }

    /// <summary>
    /// <paramref name="value"/> is "all" or some of file, document and email, which may be combined;
    /// null means none.
    /// </summary>
    public static MetadataGroups Groups(string? value)
    {
        if (value is null) return MetadataGroups.None;
        var groups = MetadataGroups.None;
        foreach (string piece in value.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            groups |= piece.ToLowerInvariant() switch
            {
                "all" => MetadataGroups.All,
                "file" or "files" => MetadataGroups.File,
                "doc" or "document" or "documents" => MetadataGroups.Document,
                "email" or "emails" => MetadataGroups.Email,
                _ => throw new UsageException(
                    $"--metadata takes file, document, email or all (or several, such as file,email), not '{piece}'.")
            };
        // A value made only of separators, such as ",", yields no groups and is read as all rather
        // than none.
        return groups == MetadataGroups.None ? MetadataGroups.All : groups;
    }

    /// <summary>
    /// Runs the import, showing progress when the folder has metadata to read. Ctrl+C backs out
    /// before anything was changed.
    /// </summary>
    public static FolderImportResult Run(Project project, FolderImportSettings settings)
    {
        // Only folders of natives with metadata wanted get progress and Ctrl+C handling; every other
        // import runs as before.
        if (settings.Metadata == MetadataGroups.None || settings.Kind != FolderKind.Natives)
            return FolderImport.Run(project, settings);

        using var cancel = new CancellationTokenSource();
        ConsoleCancelEventHandler stop = (_, e) => { e.Cancel = true; cancel.Cancel(); };
        Console.CancelKeyPress += stop;
        try
        {
            var progress = Console.IsOutputRedirected ? null : new LineProgress();
            var result = FolderImport.Run(project, settings, progress, cancel.Token);
            progress?.End();
            return result;
        }
        catch (OperationCanceledException) { throw new InvalidOperationException("Stopped. Nothing was changed."); }
        finally { Console.CancelKeyPress -= stop; }
    }

    /// <summary>Prints the metadata side of an import: what was read, and what wasn't.</summary>
    public static void Print(FolderImportResult r)
    {
        // Nothing is printed when no metadata was involved at all.
        if (r.MetadataRead == 0 && r.FieldsAdded.Count == 0 && r.MetadataProblems.Count == 0) return;
        Console.WriteLine($"Metadata read for {r.MetadataRead:N0} files."
            + (r.FieldsAdded.Count > 0 ? " Fields added: " + string.Join(", ", r.FieldsAdded) + "." : ""));
        // Lists at most 20 problems, then a count of the rest.
        foreach ((string name, string problem) in r.MetadataProblems.Take(20))
            Console.WriteLine($"  Not all metadata read: {name} ({problem})");
        if (r.MetadataProblems.Count > 20) Console.WriteLine($"  ... and {r.MetadataProblems.Count - 20:N0} more");
    }

    /// <summary>Progress on one line of the console.</summary>
    private sealed class LineProgress : IProgress<ImportProgress>
    {
        /// <summary>
        /// Report may be called from several threads; the lock keeps one line from being written
        /// over another half-way.
        /// </summary>
        private readonly object _gate = new();

        public void Report(ImportProgress value)
        {
            string line = $"{value.Stage}… {value.Records:N0}" + (value.Fraction is { } d ? $" ({d:P0})" : "");
            lock (_gate) Console.Write("\r  " + line.PadRight(60));
        }

        public void End()
        {
            // 64 spaces cover the two-space prefix plus the 60-wide padded line.
            lock (_gate) Console.Write("\r" + new string(' ', 64) + "\r");
        }
    }
}

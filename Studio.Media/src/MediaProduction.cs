namespace Studio.Media;

/// <summary>
/// How a document's redacted output is made end to end: the native through its marks, the transcript
/// through its words (<code>docs/MEDIA_REDACTION.md</code> 4.3) — the one place both the console's control and
/// the build script meet, so the copies never diverge between a save and a build.
/// </summary>
public static class MediaProduction
{
    /// <summary>
    /// The redacted copies of one document's recording — the native through its marks and the transcript
    /// through its words — under a stem the caller chose.
    /// </summary>
    /// <returns>
    /// The written file's name (<paramref name="stem"/> with the output's extension), the redacted
    /// transcript's text (empty when there is none or it was withheld), and the reason it was withheld,
    /// if it was.
    /// </returns>
    public static (string NativeName, string? Transcript, string? Withheld) Write(Studio.Core.Storage.Project project,
        Studio.Core.Model.Document doc, string stem, CancellationToken cancel = default)
    {
        // Fails before anything is registered or written.
        var path = doc.Native?.Path ?? throw new InvalidOperationException("The document has no native.");
        var marks = project.MediaRedactions.For(doc.RowId);
        // Installs this writer only when none is set; whichever writer is current does the work.
        MediaRedactor.Register();
        var writer = Studio.Core.Storage.MediaRedactionWriter.Current;
        var nameOut = stem + writer.Extension(path);
        writer.Write(path, nameOut, marks, cancel);
        var (transcript, withheld) = RedactedTranscript(doc, marks);
        return (nameOut, transcript, withheld);
    }

    /// <summary>
    /// The redacted transcript for a document's marks — the document's linked transcript file through its
    /// times (<code>docs/MEDIA_REDACTION.md</code> 4.3), or empty when there is none. Shared by the preview
    /// the console offers and every output it writes, so they agree word for word.
    /// </summary>
    public static (string? Text, string? Withheld) RedactedTranscript(Studio.Core.Model.Document doc,
        IReadOnlyList<Studio.Core.Storage.MediaRedaction> marks)
    {
        // Uses the first linked text file that exists, and otherwise a "Transcript Path" field,
        // but only when that file exists.
        var textPath = doc.TextFiles.Select(f => f.Path).FirstOrDefault(File.Exists)
                       ?? (doc["Transcript Path"] as string is { } t && File.Exists(t) ? t : null);
        var source = textPath is null ? null : Studio.Core.Storage.TimedTranscript.Load(textPath);
        if (source is null)
            return ("", null);
        var redacted = source.Redact(marks);
        // A transcript whose words can't be matched to the redacted stretches is withheld, with a reason a
        // person can act on, rather than written out with what was meant to be hidden still in it.
        if (!redacted.Complete)
            return ("", "the text of recordings whose transcript has no times (it couldn't be matched to the redacted stretches)");
        return (redacted.Text, null);
    }
}

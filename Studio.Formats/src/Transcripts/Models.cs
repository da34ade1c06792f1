using System;
using System.Collections.Generic;
using System.Linq;
using Studio.Core.Transcripts;

namespace Studio.Formats.Transcripts;

/// <summary>Options the importer honours. The parser is tolerant, so every field is optional.</summary>
public sealed record TranscriptImportOptions
{
    /// <summary>Treat every source as video: all per-line times are removed.</summary>
    public bool TimesAreVideo { get; init; }

    /// <summary>Override the deponent read from the file.</summary>
    public string? Deponent { get; init; }

    /// <summary>Override the taken-on date read from the file.</summary>
    public string? TakenOn { get; init; }

    /// <summary>Override the volume read from the file.</summary>
    public string? Volume { get; init; }
}

/// <summary>Everything an import produces, ready for <c>Studio.Core.Transcripts.DepositionStore</c>.</summary>
public sealed record ImportedTranscript(
    Transcript Details,
    IReadOnlyList<TranscriptLine> Lines,
    IReadOnlyList<TranscriptMedia> Media,
    IReadOnlyList<string> Notes)
{
    /// <summary>Distinct pages the imported lines touch, for the import summary.</summary>
    public int Pages => Lines.Select(l => l.Page).Distinct().Count();

    /// <summary>Exhibit labels detected in the Q&amp;A, for the count of exhibits found.
    /// Empty unless set by the importer; the summary reports the count all the same.</summary>
    public IReadOnlyList<ExhibitIndexEntry> ExhibitIndex { get; init; } = [];
}

/// <summary>A transcript could not be imported; the message is shown to the user as-is.</summary>
public class TranscriptImportException : Exception
{
    /// <summary>
    /// Every import failure should surface through this type or a subclass, so a caller catching it
    /// also catches the locked-file case.
    /// </summary>
    public TranscriptImportException(string message) : base(message) { }
}

/// <summary>
/// The source file is locked by another program. Carries a readable copy taken (where the OS
/// allowed it) under the read-share access a locking writer leaves free; null when nothing could
/// be read at all.
/// </summary>
public sealed class LockedTranscriptException : TranscriptImportException
{
    /// <summary>
    /// The message goes to the base unchanged, so it is the text the user sees, while the path and
    /// copy stay available for a retry or a fallback import.
    /// </summary>
    public LockedTranscriptException(string path, string? readableCopy, string message) : base(message)
    {
        LockedPath = path;
        // Null means no bytes of the locked file could be read; callers must check before offering
        // the copy in place of LockedPath.
        ReadableCopy = readableCopy;
    }

    /// <summary>The original, locked file.</summary>
    public string LockedPath { get; }

    /// <summary>A temp copy taken despite the lock, or null if the file could not be read.</summary>
    public string? ReadableCopy { get; }
}

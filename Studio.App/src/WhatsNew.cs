using System;
using System.Linq;

namespace Studio.App;

/// <summary>
/// Release notes for the app, so a new version can show what is in it.
/// </summary>
internal static class WhatsNew
{
    /// <summary>
    /// Bullets come out in the order of this array, so keep entries oldest first. A version missing
    /// here adds nothing, and an empty result means no notes to show.
    /// </summary>
    private static readonly (Version Version, string[] Changes)[] Versions =
    [
        (new Version(0, 2, 0), [
            "Exports can save the copied images as single-page TIFFs or JPEGs, one TIFF per document, or PDFs (per page or per document).",
            "PDF exports can be PDF/A, fast web view, and carry stamps as notes on top of the page.",
            "Redacted PDF pages stay searchable (the redacted words are left out).",
            "Teams chats in a Purview PST can be brought in as chats.",
            "Scripts can be added for just you or for everyone on the computer.",
            "Transcription uses Deepgram and translation uses DeepL, with no setup.",
        ]),
    ];

    /// <summary>The changes between <paramref name="last"/> (exclusive) and <paramref name="now"/> (inclusive), as text.</summary>
    public static string Since(Version last, Version now) =>
        string.Join("\n", Versions
            .Where(v => v.Version > Trim(last) && v.Version <= Trim(now))
            .SelectMany(v => v.Changes)
            .Select(c => "• " + c));

    private static Version Trim(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
}

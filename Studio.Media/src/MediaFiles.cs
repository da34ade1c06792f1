namespace Studio.Media;

/// <summary>
/// Which audio and video files the app accepts.
/// </summary>
public static class MediaFiles
{
    /// <summary>
    /// Stored without the leading dot and in lower case; IsMedia normalises the path's extension to
    /// match.
    /// </summary>
    public static readonly string[] Extensions = [
        // Audio
        "wav", "mp3", "m4a", "aac", "wma", "flac", "ogg", "opus", "amr",
        // Video
        "mp4", "m4v", "mov", "wmv", "avi", "mkv", "3gp", "webm",
    ];

    public static bool IsMedia(string? path) =>
        path is not null && Extensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
}

namespace Studio.Formats.Natives.Viewers;

internal static partial class MediaViewer
{
    /// <summary>How long a recording runs, read from its container's header, or nothing when the
    /// container isn't one of those read here or doesn't say.</summary>
    public static TimeSpan? Length(string path)
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[(int)Math.Min(f.Length, 256 * 1024)];
            f.ReadExactly(head);
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".mp4" or ".m4a" or ".m4v" or ".mov" or ".qt" or ".3gp" or ".3g2" or ".f4v" => Mp4(f),
                ".wav" => Wav(head, f.Length),
                ".avi" or ".divx" => Avi(head),
                ".flac" => Flac(head),
                ".wma" or ".wmv" or ".asf" => Asf(head),
                ".mp3" => Mp3(head, f.Length),
                _ => null,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or EndOfStreamException)
        {
            return null;
        }
    }
}

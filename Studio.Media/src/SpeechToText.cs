/*
 * Records hold a finished transcript and turn it into text. Transcript renders its segments three
 * ways: plain lines, lines with timestamps, or SubRip subtitles. Every form trims each segment and
 * skips ones that are only whitespace. The SRT timestamp is built on the same Clock format as the
 * timed text.
 */
using System.Globalization;
using System.Text;
using Whisper.net;
using Whisper.net.Ggml;

namespace Studio.Media;

/// <summary>A piece of transcript with the moment it's spoken.</summary>
public sealed record TranscriptSegment(TimeSpan Start, TimeSpan End, string Text);

/// <summary>A finished transcript.</summary>
public sealed record Transcript(
    IReadOnlyList<TranscriptSegment> Segments,
    string Language,
    TimeSpan Length)
{
    /// <summary>Plain text, one segment per line.</summary>
    public string PlainText =>
        string.Join(Environment.NewLine, Segments.Select(s => s.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>Text with timestamps, e.g. `[00:01:18] the meeting starts...`.</summary>
    public string TimedText(string header = "")
    {
        // The header is copied in unchanged, so any line break after it must be part of the header
        // string.
        var sb = new StringBuilder(header);
        foreach (var segment in Segments)
        {
            if (segment.Text.Trim().Length == 0) continue;
            sb.Append('[').Append(Clock(segment.Start)).Append("] ").Append(segment.Text.Trim()).Append(Environment.NewLine);
        }
        return sb.ToString();
    }

    /// <summary>SubRip (.srt) subtitles.</summary>
    public string Srt()
    {
        var sb = new StringBuilder();
        var index = 0;
        // Blank segments are filtered out before numbering, so cue numbers stay consecutive from
        // 1.
        foreach (var segment in Segments.Where(s => s.Text.Trim().Length > 0))
        {
            // SRT lines end in CRLF on every platform, and each cue ends with a blank line.
            sb.Append(++index).Append("\r\n")
              .Append(SrtTime(segment.Start)).Append(" --> ").Append(SrtTime(segment.End)).Append("\r\n")
              .Append(segment.Text.Trim()).Append("\r\n\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hours come from TotalHours so they don't wrap after a day: 25 h 3 min 4 s gives "25:03:04".
    /// </summary>
    public static string Clock(TimeSpan t) => ((int)t.TotalHours).ToString("D2", CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 1 min 18.5 s gives "00:01:18,500".
    /// </summary>
    private static string SrtTime(TimeSpan t) => Clock(t) + "," + t.Milliseconds.ToString("D3", CultureInfo.InvariantCulture);
}

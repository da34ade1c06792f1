using System.Globalization;

namespace Studio.Core.Transcripts;

/// <summary>A place in a transcript: page and line, cited as 12:4.</summary>
public readonly record struct PageLine(int Page, int Line) : IComparable<PageLine>
{
    public int CompareTo(PageLine other) => Page != other.Page ? Page.CompareTo(other.Page) : Line.CompareTo(other.Line);

    public static bool operator <(PageLine a, PageLine b) => a.CompareTo(b) < 0;
    public static bool operator >(PageLine a, PageLine b) => a.CompareTo(b) > 0;
    public static bool operator <=(PageLine a, PageLine b) => a.CompareTo(b) <= 0;
    public static bool operator >=(PageLine a, PageLine b) => a.CompareTo(b) >= 0;

    public override string ToString() => Page.ToString(CultureInfo.InvariantCulture) + ":" + Line.ToString(CultureInfo.InvariantCulture);

    /// <summary>Reads "12:4"; spaces around the parts are ignored.</summary>
    public static bool TryParse(string? text, out PageLine at)
    {
        at = default;
        var parts = (text ?? "").Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var page)
            || !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var line)
            || page < 0 || line < 1) return false;
        at = new PageLine(page, line);
        return true;
    }
}

/// <summary>The lines from one page:line to another, both ends included.</summary>
public readonly record struct LineRange(PageLine From, PageLine To)
{
    /// <summary>The range between two places, whichever order they come in.</summary>
    public static LineRange Of(PageLine a, PageLine b) => a <= b ? new(a, b) : new(b, a);

    public bool Contains(PageLine at) => at >= From && at <= To;

    public bool Overlaps(LineRange other) => From <= other.To && other.From <= To;

    public override string ToString() => From == To ? From.ToString() : $"{From}-{To}";

    /// <summary>Reads "12:4-13:2", "12:4-9" (line 9 of page 12) or a single "12:4".</summary>
    public static bool TryParse(string? text, out LineRange range)
    {
        range = default;
        var parts = (text ?? "").Split('-', '–', '—');
        if (parts.Length is < 1 or > 2 || !PageLine.TryParse(parts[0], out var from)) return false;
        if (parts.Length == 1) { range = new(from, from); return true; }
        if (PageLine.TryParse(parts[1], out var to)) { range = Of(from, to); return true; }
        if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var line) || line < 1) return false;
        range = Of(from, new PageLine(from.Page, line));
        return true;
    }
}

/// <summary>
/// One line of testimony. <see cref="Clock"/> is the reporter's clock in the margin, as printed;
/// <see cref="TimeMs"/> is the line's time in the video on <see cref="Stream"/>.
/// </summary>
public sealed record TranscriptLine(int Page, int Line, string Text, string? Clock, long? TimeMs, int? Stream)
{
    public PageLine At => new(Page, Line);

    /// <summary>The text as one plain line: tabs become spaces, other control characters go.</summary>
    public string Flat => new(Text.Replace("\t", "    ").Where(c => !char.IsControl(c)).ToArray());

    /// <summary>The printed rows of the line, for the page view to wrap: the line is one row.</summary>
    public IReadOnlyList<string> Rows => [Flat];

    public double? VideoSeconds => TimeMs / 1000.0;

    /// <summary>The video time by the name the player uses.</summary>
    public long? VideoMs => TimeMs;
}

/// <summary>A video a transcript is synced to.</summary>
public sealed record TranscriptMedia(int Stream, string Path, long? DurationMs);

/// <summary>One deposition transcript in the project.</summary>
public sealed class Transcript
{
    public long Id { get; init; }
    public string Deponent { get; init; } = "";
    /// <summary>yyyy-MM-dd where the date could be read; otherwise as given.</summary>
    public string TakenOn { get; init; } = "";
    public string Volume { get; init; } = "";
    public string CaseName { get; init; } = "";
    public string Reporter { get; init; } = "";
    public string SourceFile { get; init; } = "";
    public string SourceFormat { get; init; } = "";
    public int LinesPerPage { get; init; } = 25;
    public int FirstPage { get; init; }
    public int LastPage { get; init; }
    public int LineCount { get; init; }
    public bool HasSync { get; init; }
    /// <summary>1 as loaded; one more with each corrected version.</summary>
    public int Revision { get; init; } = 1;

    /// <summary>The name the transcript goes by: deponent, volume and date.</summary>
    public string Title => Deponent
        + (Volume.Length > 0 ? ", Vol. " + Volume : "")
        + (TakenOn.Length > 0 ? " (" + TakenOn + ")" : "");
}

/// <summary>How long the lines of a transcript play, from their video times.</summary>
public sealed class LineTiming(IReadOnlyList<TranscriptLine> lines)
{
    /// <summary>True when any line has a video time.</summary>
    public bool Synced { get; } = lines.Any(l => l.TimeMs is not null);

    /// <summary>The index of the first line at or after the place (the count when there is none).</summary>
    public int IndexOf(PageLine at)
    {
        int lo = 0, hi = lines.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (lines[mid].At < at) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Adds the indexes of the lines the range covers.</summary>
    public void AddRange(LineRange range, HashSet<int> indexes)
    {
        for (var i = IndexOf(range.From); i < lines.Count && lines[i].At <= range.To; i++) indexes.Add(i);
    }

    /// <summary>
    /// The playing time of the lines: each timed line lasts until the next timed line on the same
    /// video; the last timed line has no known length and counts nothing.
    /// </summary>
    public long Duration(HashSet<int> indexes)
    {
        long total = 0;
        foreach (var i in indexes)
        {
            if (lines[i].TimeMs is not { } start) continue;
            var next = lines.Skip(i + 1).FirstOrDefault(l => l.TimeMs is not null);
            if (next is not null && next.Stream == lines[i].Stream && next.TimeMs > start) total += next.TimeMs!.Value - start;
        }
        return total;
    }

    /// <summary>1:02:03 over an hour, 2:03 under.</summary>
    public static string Format(long ms)
    {
        var t = TimeSpan.FromMilliseconds(ms);
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }
}

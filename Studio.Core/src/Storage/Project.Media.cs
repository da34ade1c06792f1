using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Core.Storage;

public sealed partial class Project
{
    private MediaRedactionStore? _mediaRedactions;

    /// <summary>The stretches of the documents' recordings marked to be hidden.</summary>
    public MediaRedactionStore MediaRedactions => _mediaRedactions ??= new MediaRedactionStore(this);
}

/// <summary>
/// A stretch of a recording, in seconds, to hide: the picture blacked out ("black") or blurred ("blur") over a box given
/// in fractions of the frame, and the sound silenced ("mute") or silenced under a tone ("bleep"). Empty leaves it alone.
/// </summary>
public sealed record MediaRedaction(long Id, long RowId, double Start, double End, string Picture, string Sound,
    double BoxLeft = 0, double BoxTop = 0, double BoxWidth = 0, double BoxHeight = 0)
{
    public bool ChangesSound => Sound is "mute" or "bleep";
}

/// <summary>Writes a redacted copy of a recording; the media part installs the one that does the work.</summary>
public interface IMediaRedactionWriter
{
    /// <summary>The extension (with its dot) the copy of this source is written with.</summary>
    string Extension(string source);

    void Write(string source, string target, IReadOnlyList<MediaRedaction> marks, CancellationToken cancel = default);
}

/// <summary>The writer productions hand recordings to.</summary>
public static class MediaRedactionWriter
{
    public static IMediaRedactionWriter? Current { get; set; }
}

/// <summary>The redaction marks on the documents' recordings, by document row.</summary>
public sealed class MediaRedactionStore
{
    private readonly Project _project;
    private bool _ready;

    internal MediaRedactionStore(Project project) => _project = project;

    private Project P
    {
        get
        {
            if (!_ready)
            {
                _project.Execute("""
                    CREATE TABLE IF NOT EXISTS media_redactions (
                        id          INTEGER PRIMARY KEY,
                        document_id INTEGER NOT NULL,
                        start       REAL NOT NULL,
                        end         REAL NOT NULL,
                        picture     TEXT NOT NULL,
                        sound       TEXT NOT NULL,
                        box_left    REAL NOT NULL,
                        box_top     REAL NOT NULL,
                        box_width   REAL NOT NULL,
                        box_height  REAL NOT NULL);
                    """);
                _ready = true;
            }
            return _project;
        }
    }

    /// <summary>The document's marks, in time order.</summary>
    public IReadOnlyList<MediaRedaction> For(long rowId)
    {
        using var command = P.Command("SELECT id, document_id, start, end, picture, sound, box_left, box_top, box_width, box_height FROM media_redactions WHERE document_id = $d ORDER BY start, id", ("$d", rowId));
        using var reader = command.ExecuteReader();
        var marks = new List<MediaRedaction>();
        while (reader.Read())
            marks.Add(new MediaRedaction(reader.GetInt64(0), reader.GetInt64(1), reader.GetDouble(2), reader.GetDouble(3), reader.GetString(4),
                reader.GetString(5), reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9)));
        return marks;
    }

    /// <summary>The rows that have at least one mark.</summary>
    public IReadOnlySet<long> Documents()
    {
        using var command = P.Command("SELECT DISTINCT document_id FROM media_redactions");
        using var reader = command.ExecuteReader();
        var rows = new HashSet<long>();
        while (reader.Read()) rows.Add(reader.GetInt64(0));
        return rows;
    }

    /// <summary>Adds a mark to the document; returns its id.</summary>
    public long Add(MediaRedaction mark)
    {
        P.Execute("INSERT INTO media_redactions (document_id, start, end, picture, sound, box_left, box_top, box_width, box_height) VALUES ($d, $s, $e, $p, $o, $l, $t, $w, $h)",
            ("$d", mark.RowId), ("$s", mark.Start), ("$e", mark.End), ("$p", mark.Picture), ("$o", mark.Sound),
            ("$l", mark.BoxLeft), ("$t", mark.BoxTop), ("$w", mark.BoxWidth), ("$h", mark.BoxHeight));
        return Convert.ToInt64(_project.Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
    }

    /// <summary>Takes a mark back.</summary>
    public void Remove(long id) => P.Execute("DELETE FROM media_redactions WHERE id = $i", ("$i", id));
}

/// <summary>
/// A transcript whose lines carry the moment they are spoken (<c>[00:01:18] the meeting starts…</c>, as transcription
/// writes them), so the words said over a redacted stretch can be hidden with it.
/// </summary>
public sealed class TimedTranscript
{
    private static readonly Regex Timed = new(@"^\[(\d+):(\d{2}):(\d{2})\]\s?(.*)$");
    private readonly List<string> _lines;

    private TimedTranscript(List<string> lines) => _lines = lines;

    /// <summary>The transcript in the file, or null when there is no file.</summary>
    public static TimedTranscript? Load(string path) => File.Exists(path) ? new(File.ReadAllLines(path).ToList()) : null;

    /// <summary>
    /// The text with every timed line that is spoken while the sound is hidden replaced by "[Redacted]". A line lasts until
    /// the next timed line starts (the last one to the end). Incomplete when sound is hidden and no line carries a time.
    /// </summary>
    public (string Text, bool Complete) Redact(IReadOnlyList<MediaRedaction> marks)
    {
        var sounds = marks.Where(m => m.ChangesSound).ToList();
        var starts = _lines.Select(l => Timed.Match(l) is { Success: true } m
            ? (double?)(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 3600 + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)) : null).ToList();
        if (sounds.Count > 0 && starts.All(s => s is null))
            return ("", false);
        var text = new StringBuilder();
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            if (starts[i] is { } start)
            {
                var end = starts.Skip(i + 1).FirstOrDefault(s => s is not null) ?? double.MaxValue;
                // Times are whole seconds, so a line that starts in the second a stretch ends still counts.
                if (sounds.Any(m => m.Start < Math.Max(end, start + 1) && m.End >= start))
                    line = line[..line.IndexOf(']')] + "] [Redacted]";
            }
            text.Append(line).Append(Environment.NewLine);
        }
        return (text.ToString(), true);
    }
}

/*
 * Parses OpenDVT sync XML into an ImportedTranscript, with header fields from Information, one
 * TranscriptLine per Line element and TranscriptMedia entries from Streams. The path overload
 * decodes the file's bytes with TranscriptReader.Decode and passes the text to the string
 * overload. Lines are deduplicated and sorted, then warnings sum up missing times and timing
 * coverage. The Child, ChildText and InvariantLong helpers match element names by local name,
 * ignoring case and namespace.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Studio.Core.Transcripts;

namespace Studio.Formats.Transcripts;

/// <summary>Reads an OpenDVT sync file: an <c>&lt;OpenDVT&gt;</c> root holding <c>Information</c>,
/// <c>Lines</c> and <c>Streams</c>.</summary>
public static class OpenDvtReader
{
    public static ImportedTranscript Read(string path) => Read(TranscriptReader.Decode(File.ReadAllBytes(path)), Path.GetFileName(path));

    public static ImportedTranscript Read(string xml, string name)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (XmlException e)
        {
            throw new TranscriptImportException(name + " couldn't be read as OpenDVT XML: " + e.Message);
        }

        var root = doc.Root ?? throw new TranscriptImportException(name + " is empty.");
        // When the root is not OpenDVT, the first descendant with that local name is used, so a
        // wrapped document still reads; with none, the import fails.
        if (!root.Name.LocalName.Equals("OpenDVT", StringComparison.OrdinalIgnoreCase))
            root = root.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("OpenDVT", StringComparison.OrdinalIgnoreCase))
                ?? throw new TranscriptImportException(name + " isn't an OpenDVT file.");

        var info = root.Child("Information");
        var depo = info?.Child("Deponent");
        string deponent = (depo?.ChildText("FirstName") + " " + depo?.ChildText("LastName")).Trim();
        string takenOn = info?.ChildText("TakenOn") ?? "";
        string volume = info?.ChildText("Volume") ?? "";
        // A missing or non-numeric MaxLinesPerPage falls back to 25, and the value is later
        // clamped to 1 through 60.
        int linesPerPage = (int?)InvariantLong(info?.ChildText("MaxLinesPerPage")) ?? 25;
        string caseName = info?.Child("Case")?.ChildText("MatterNumber") ?? "";
        string reporter = info?.Child("ReportingFirm")?.ChildText("Name") ?? "";

        var lines = new List<TranscriptLine>();
        var warnings = new List<string>();
        int noTime = 0;
        var linesElement = root.Child("Lines");
        foreach (var l in linesElement?.Elements().Where(e => e.Name.LocalName.Equals("Line", StringComparison.OrdinalIgnoreCase)) ?? [])
        {
            long? page = InvariantLong(l.ChildText("PageNo")), line = InvariantLong(l.ChildText("LineNo"));
            // A Line without a parseable page or line number is skipped and not counted in any
            // warning.
            if (page is null || line is null) continue;
            long? ms = InvariantLong(l.ChildText("TimeMs"));
            // Unparseable or negative times count toward the "no video time" warning and are
            // stored as null.
            if (ms is null or < 0)
            {
                noTime++;
                ms = null;
            }
            int? stream = (int?)InvariantLong(l.ChildText("Stream"));
            // The stream is kept only for timed lines, and a timed line without a Stream element
            // is put on stream 0.
            lines.Add(new TranscriptLine((int)page.Value, (int)line.Value, (l.Child("Text")?.Value ?? "").TrimEnd(), null, ms, ms is null ? null : stream.GetValueOrDefault()));
        }
        if (lines.Count == 0) throw new TranscriptImportException(name + " has no lines in it.");
        // Entries sharing the same At key keep the first in document order, and the rest are
        // ordered by At, so FirstPage and LastPage below come from the ends.
        lines = lines.GroupBy(l => l.At).Select(g => g.First()).OrderBy(l => l.At).ToList();
        if (noTime > 0) warnings.Add($"{noTime:N0} lines have no video time.");

        var media = new List<TranscriptMedia>();
        var streamsElement = root.Child("Streams");
        int streamIndex = 0;
        foreach (var s in streamsElement?.Elements().Where(e => e.Name.LocalName.Equals("Stream", StringComparison.OrdinalIgnoreCase)) ?? [])
        {
            // Without a numeric ID attribute, the stream's position among Stream elements is used:
            // the third such element gets 2.
            int id = (int?)InvariantLong(s.Attribute("ID")?.Value ?? "") ?? streamIndex;
            string uri = s.ChildText("URI");
            // URI is preferred, FileName is the fallback, and if both are absent the entry keeps
            // an empty string.
            if (uri.Length == 0) uri = s.ChildText("FileName");
            media.Add(new TranscriptMedia(id, uri, InvariantLong(s.ChildText("DurationMs"))));
            streamIndex++;
        }
        int streamCount = lines.Where(l => l.Stream is not null).Select(l => l.Stream!.Value).Distinct().Count();
        // If Streams lists nothing but lines use, say, streams 0 and 1, two placeholder entries
        // numbered 0 and 1 with empty URIs are added.
        if (media.Count == 0 && streamCount > 0)
        {
            media.AddRange(Enumerable.Range(0, streamCount).Select(n => new TranscriptMedia(n, "", null)));
            warnings.Add("The sync file doesn't name its videos; pick each video when you play the transcript.");
        }
        int timed = lines.Count(l => l.TimeMs is not null);
        // This summary is always added, and with no media it still reads "to 1 video".
        warnings.Add($"{timed:N0} lines are timed to {Math.Max(media.Count, 1):N0} video{(media.Count == 1 ? "" : "s")}.");

        // An empty deponent name falls back to the file name without its extension.
        var t = new Transcript
        {
            Deponent = deponent.Length > 0 ? deponent : Path.GetFileNameWithoutExtension(name),
            TakenOn = TranscriptReader.NormalizeDate(takenOn),
            Volume = volume,
            CaseName = caseName,
            Reporter = reporter,
            SourceFile = name,
            SourceFormat = "OpenDVT sync",
            LinesPerPage = Math.Clamp(linesPerPage, 1, 60),
            FirstPage = lines[0].Page,
            LastPage = lines[^1].Page,
            LineCount = lines.Count,
            HasSync = lines.Any(l => l.TimeMs is not null),
        };
        return new ImportedTranscript(t, lines, media, warnings);
    }

    internal static XElement? Child(this XElement? e, string n)
    {
        return e?.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null parent or a missing child gives "" rather than null, so callers can test Length
    /// directly.
    /// </summary>
    internal static string ChildText(this XElement? e, string n)
    {
        return e?.Child(n)?.Value.Trim() ?? "";
    }

    internal static long? InvariantLong(string? s)
    {
        // This uses the invariant culture with an optional sign and surrounding whitespace, and
        // returns null for null, empty or out-of-range text.
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }
}

using System.Text.RegularExpressions;

namespace Studio.Core.Transcripts;

/// <summary>A row of the reporter's exhibit index: the exhibit, what it is, its Bates and where it was marked.</summary>
public sealed record ExhibitIndexEntry(string Label, string Description, string Bates, PageLine? MarkedAt);

/// <summary>Where the testimony names an exhibit: the words from <see cref="Column"/>, <see cref="Length"/> long.</summary>
public sealed record ExhibitMention(string Key, string Label, PageLine At, int Column, int Length);

/// <summary>What a mention opens: a workspace document or a file; <see cref="ForWholeWorkspace"/> when it is linked by label for every transcript.</summary>
public sealed record ExhibitLink(PageLine At, int Column, int Length, long? DocumentId, string DocId, string FilePath, bool IsLinked, bool ForWholeWorkspace);

/// <summary>One exhibit a transcript mentions, with its index row and link.</summary>
public sealed record ExhibitEntry(string Key, string Label, string Description, string Bates, PageLine? FirstMarked,
    ExhibitIndexEntry? Index, IReadOnlyList<ExhibitMention> Mentions, ExhibitLink? Link)
{
    public string Name => ExhibitFinder.Name(Label);

    /// <summary>The short form on the exhibit's badge: 12, D-4.</summary>
    public string Badge => Regex.Replace(Key, "^([A-Z]+)(\\d)", "$1-$2");

    /// <summary>Every page:line it is mentioned at.</summary>
    public string References() => string.Join(", ", Mentions.Select(m => m.At).Distinct());
}

/// <summary>An exhibit matched to what it should open, by a field, a stamp, a file or a Bates number.</summary>
public sealed record ExhibitMatch(string Key, string Label, long? RowId, string DocId, string FilePath)
{
    public string Target => RowId is not null ? DocId : Path.GetFileName(FilePath);
}

/// <summary>Finds exhibits named in testimony ("Exhibit 12", "Defendant's Exhibit 4", "PX-3") and names them one way.</summary>
public static partial class ExhibitFinder
{
    [GeneratedRegex(@"\b(?:(?<party>plaintiffs?|defendants?|defense|government|joint)(?:['’]s|s['’]|['’])?\s+)?(?:exhibit|exh\.|ex\.)\s+(?:no\.?\s*)?(?<id>(?-i:[A-Z]{1,3})?-?\d+(?:\.\d+)?(?-i:[A-Z])?\b|(?-i:[A-Z]{1,2})\b)|\b(?-i:(?<px>[PDJ]X)-?(?<n>\d+))\b", RegexOptions.IgnoreCase)]
    private static partial Regex Mention();

    /// <summary>Every mention on the lines, in line order.</summary>
    public static IReadOnlyList<ExhibitMention> Find(IEnumerable<TranscriptLine> lines)
    {
        var found = new List<ExhibitMention>();
        foreach (var line in lines)
        {
            var text = line.Flat;
            foreach (Match m in Mention().Matches(text))
            {
                var label = m.Value.Trim();
                found.Add(new ExhibitMention(Normalize(label), label, line.At, m.Index, m.Length));
            }
        }
        return found;
    }

    /// <summary>
    /// The key an exhibit goes by, however it is written: "Exhibit 12" and "12" are 12, "Defense 1",
    /// "Defendant's Exhibit 1", "DX-1" and "D-1" are D1.
    /// </summary>
    public static string Normalize(string label)
    {
        var t = " " + label.ToUpperInvariant() + " ";
        t = Regex.Replace(t, @"\b(EXHIBITS?|EXH\.|EX\.|NO\.|NUMBER)", " ");
        t = Regex.Replace(t, @"\bPLAINTIFFS?\S*|\b(?<=\s)PX(?=[-\s\d])", "P");
        t = Regex.Replace(t, @"\bDEFEN\S*|\b(?<=\s)DX(?=[-\s\d])", "D");
        t = Regex.Replace(t, @"\bJOINT\S*|\b(?<=\s)JX(?=[-\s\d])", "J");
        t = Regex.Replace(t, @"\bGOVERNMENT\S*", "G");
        t = new string(t.Where(char.IsLetterOrDigit).ToArray());
        return Regex.Replace(t, @"(?<!\d)0+(?=\d)", "");
    }

    /// <summary>The exhibit's name as a report prints it: Exhibit 12, Defense Exhibit 4.</summary>
    public static string Name(string label)
    {
        var key = Normalize(label);
        var party = Regex.Match(key, @"^([PDJG])(\d.*)$");
        if (!party.Success) return "Exhibit " + key;
        var side = party.Groups[1].Value switch { "P" => "Plaintiff's", "D" => "Defense", "J" => "Joint", _ => "Government" };
        return $"{side} Exhibit {party.Groups[2].Value}";
    }
}

/// <summary>A note carries text; a highlight is a note without any.</summary>
public enum TranscriptNoteKind
{
    Note,
    Highlight,
}

/// <summary>A reviewer's note or highlight on lines, with the issues it is tagged with.</summary>
public sealed record TranscriptNote(long Id, long TranscriptId, LineRange Range, string Text, string Color, IReadOnlyList<long> IssueIds)
{
    public TranscriptNoteKind Kind => Text.Length == 0 ? TranscriptNoteKind.Highlight : TranscriptNoteKind.Note;
    public bool IsHighlight => Kind == TranscriptNoteKind.Highlight;
}

/// <summary>An issue code notes are tagged with.</summary>
public sealed record IssueTag(long Id, string Name, string Color);

/// <summary>What a corrected version did to a line a mark sits on.</summary>
public enum LineFate
{
    Unchanged,
    Moved,
    ChangedText,
    Removed,
}

/// <summary>One mark and where the corrected version put it.</summary>
public sealed record RemapEntry(string What, string From, string? To, LineFate Fate, string Detail);

/// <summary>What loading a corrected version did to the marks on the transcript.</summary>
public sealed record RemapReport(string Summary, IReadOnlyList<RemapEntry> Entries);

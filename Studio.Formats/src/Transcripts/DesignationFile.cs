using System.Globalization;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Core.Transcripts;

namespace Studio.Formats.Transcripts;

/// <summary>
/// Imports and exports designations as a spreadsheet. A designation has a number (D1), who made it, what it is called, and a range of lines; a
/// counter or an objection answers one designation, says on what ground, and may carry the court's ruling in one of four words: sustained,
/// overruled, sustained in part, or withdrawn. Columns are found by name, and aliases are accepted across the systems that produce these sheets.
/// </summary>
public static class DesignationFile
{
    public static readonly string[] Columns = ["Ref", "Transcript", "Type", "Kind", "From", "To", "Lines", "Duration", "Responds to", "Basis", "Ruling", "Note"];

    /// <summary>Colors for new designation types, taken in order; reused when the supply runs out.</summary>
    private static readonly string[] Palette = ["#2F6FD0", "#C2410C", "#2E9E6A", "#B42346", "#7C3AED", "#0E7490", "#A16207", "#BE185D"];

    /// <summary>
    /// Writes a transcript's designations and their rulings to a spreadsheet, one row per designation with its counters and objections beneath
    /// it, with reference numbers that can be typed back in against them. Any other extension gets a csv with the same rows.
    /// </summary>
    public static int Export(Project project, long transcriptId, string path, ReportBranding? branding = null)
    {
        TranscriptStore store = project.Transcripts;
        Transcript transcript = store.Get(transcriptId) ?? throw new InvalidOperationException("That transcript is no longer in the workspace.");
        LineTiming timing = new(store.Lines(transcriptId));
        DesignationSet set = store.DesignationSet(transcriptId);
        List<string[]> rows = [];
        Dictionary<long, string> reference = [];
        int axis = 0;
        foreach (Designation designation in set.Designations)
        {
            // References are numbered D1, D2 in set order, and responses D1.1, D1.2 under them; an
            // import can resolve these through the Ref and Responds to columns.
            reference[designation.Id] = "D" + (++axis).ToString(CultureInfo.InvariantCulture);
            rows.Add(Row(reference[designation.Id], transcript.Title, set.Type(designation.TypeId), designation.Range, timing, "", "", "",
                designation.Note));
            int child = 0;
            foreach (DesignationResponse response in set.ResponsesTo(designation.Id))
            {
                DesignationRuling? ruling = set.RulingOn(response.Id);
                // The carved range is written as "(range out)", the form Import parses back.
                string decision = ruling is null ? "" : DesignationRuling.Describe(ruling.Outcome) + (ruling.Excluded is { } carved ? $" ({carved} out)" : "");
                rows.Add(Row($"{reference[designation.Id]}.{++child}", transcript.Title, set.Type(response.TypeId), response.Range, timing,
                    reference[designation.Id], response.Basis, decision, response.Note, response.Kind));
            }
        }
        // Only .xlsx gets a workbook with branding; every other extension is written as csv.
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using ExcelWriter writer = new(path, "Designations");
            writer.Brand(branding, ReportContext.For("Designations: " + transcript.Title, project));
            writer.WriteHeader(Columns);
            foreach (string[] row in rows) writer.Write(row);
        }
        else
        {
            using DelimitedWriter writer = DelimitedWriter.Create(path, DelimitedFormat.Csv);
            writer.Write(Columns);
            foreach (string[] row in rows) writer.Write(row);
        }
        // The count covers designations and responses together.
        return rows.Count;
    }

    private static string[] Row(string reference, string transcript, DesignationType? type, LineRange? range, LineTiming timing,
        string respondsTo, string basis, string ruling, string note, DesignationKind? kind = null)
    {
        // The row's own duration is the recording time of the lines it covers, and the spreadsheet carries it next to the range.
        int lines = 0;
        long duration = 0;
        if (range is { } spoken)
        {
            // Lines are collected into a set before counting, so the line count and duration come
            // from distinct lines.
            HashSet<int> indexes = [];
            timing.AddRange(spoken, indexes);
            lines = indexes.Count;
            duration = timing.Duration(indexes);
        }
        // A response passes its own kind; a designation falls back to its type's kind and then to
        // Designation.
        return [reference, transcript, type?.Name ?? "", (kind ?? type?.Kind ?? DesignationKind.Designation).ToString(), range?.From.ToString() ?? "",
            range?.To.ToString() ?? "", range is null ? "" : lines.ToString(CultureInfo.InvariantCulture),
            timing.Synced && range is not null && duration > 0 ? LineTiming.Format(duration) : "",
            respondsTo, basis, ruling, note];
    }

    /// <summary>
    /// Reads a spreadsheet or delimited file produced against a transcript and makes the designations in it. The columns are found by name with
    /// alternatives accepted across these systems; a file may hold rows for several transcripts, and only the rows for this one are read. Counters
    /// and objections are matched to a designation by the reference they carry, a range written in that reference, the top-level part of a dotted
    /// reference, or failing all of these the first designation that overlaps their range or the last one that starts before it; anything that
    /// cannot be placed is left out and said so. A ruling is read as one of the four words, so "Sustained in part (15:1-15:4 out)" keeps the
    /// parenthesis as the lines it carved out. Designation rows go in before counters and objections, whatever order the file is in.
    /// </summary>
    public static DesignationImportResult Import(Project project, long transcriptId, string path)
    {
        TranscriptStore store = project.Transcripts;
        Transcript transcript = store.Get(transcriptId) ?? throw new InvalidOperationException("That transcript is no longer in the workspace.");
        (string[] header, List<DelimitedRecord> rows) = ReadTable(path);
        List<string> notes = [];

        // A column is wanted under any of several names, because the systems that produce these sheets do not agree on one.
        int C(params string[] names)
        {
            foreach (string name in names)
            {
                // Headings are compared by Key, so aliases differing only in spacing, case or
                // punctuation match. The first alias in the list that is present wins.
                int at = Array.FindIndex(header, h => Key(h) == Key(name));
                if (at >= 0) return at;
            }
            return -1;
        }
        int cRef = C("Ref", "ID", "Designation ID", "No", "Number", "#"), cTranscript = C("Transcript", "Deponent", "Witness", "Deposition");
        int cType = C("Type", "Designation type", "Designated by", "Party", "Side", "Designating party"), cKind = C("Kind", "Category", "Designation kind");
        int cFrom = C("From", "Start", "Begin", "Page:Line From", "Start Page:Line", "Begin Page:Line", "From Page:Line", "Start cite"),
            cTo = C("To", "End", "Stop", "Page:Line To", "End Page:Line", "To Page:Line", "End cite"),
            cRange = C("Range", "Page:Line", "Pages and lines", "Cite", "Citation", "Designation", "Testimony");
        int cBeginPage = C("Begin Page", "Start Page", "From Page", "Page From", "Pg From"), cBeginLine = C("Begin Line", "Start Line", "From Line", "Line From", "Ln From"),
            cEndPage = C("End Page", "To Page", "Stop Page", "Page To", "Pg To"), cEndLine = C("End Line", "To Line", "Stop Line", "Line To", "Ln To");
        int cResponds = C("Responds to", "Answers", "Against", "Parent", "In response to", "Objects to", "Counters");
        int cBasis = C("Basis", "Objection", "Grounds", "Objection basis"), cRuling = C("Ruling", "Court ruling", "Ruled", "Court's ruling", "Order"), cNote = C("Note", "Notes", "Comment", "Comments", "Description", "Argument");
        // Only From, Range or Begin Page makes the file readable; To and the end columns are
        // optional and default to the start.
        if (cFrom < 0 && cRange < 0 && cBeginPage < 0)
            throw new InvalidDataException("The file has no page:line columns. It needs a From and To column (12:4 and 13:2), a Range column (12:4-13:2), or Begin Page, Begin Line, End Page and End Line.");

        List<DesignationType> types = store.Types().ToList();
        Dictionary<string, Designation> made = new(StringComparer.OrdinalIgnoreCase);
        List<Designation> designations = store.Designations(transcriptId).ToList();
        var deferred = new List<(string[] Row, LineRange? Range, DesignationKind Kind, long Line)>();
        int designationsMade = 0, countersMade = 0, objectionsMade = 0, rulingsSet = 0, skipped = 0, outside = 0;
        // The set of distinct transcript names decides filtering: with one name or none, every row
        // is read, so a single-transcript file never loses rows to a title mismatch.
        IReadOnlyList<string> names = rows.Select(r => TextOf(r.Values, cTranscript)).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // A row belongs to this transcript when the file names only one, leaves it blank, or names this one by title or deponent.
        bool AppliesToThis(string name) => names.Count <= 1 || name.Length == 0
            || transcript.Title.Contains(name, StringComparison.OrdinalIgnoreCase)
            || name.Contains(transcript.Deponent, StringComparison.OrdinalIgnoreCase);

        // A type is found by name, or made with the next palette color when the workspace has none by that name.
        DesignationType TypeNamed(string name, DesignationKind kind)
        {
            if (name.Length == 0)
                name = kind switch { DesignationKind.Counter => "Counter", DesignationKind.Objection => "Objection", _ => "Designation" };
            DesignationType? found = types.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found is not null) return found;
            string side = name.Contains("plaintiff", StringComparison.OrdinalIgnoreCase) ? "Plaintiff"
                : name.Contains("defen", StringComparison.OrdinalIgnoreCase) ? "Defense" : "";
            // The color index is the count of types known so far, including ones made during this
            // import; with eight colors, the ninth type reuses the first.
            DesignationType added = store.AddType(name, Palette[types.Count % Palette.Length], kind, side);
            types.Add(added);
            notes.Add("Made a new designation type, " + name + ".");
            return added;
        }

        // Rows that make designations go in first, so a counter or an objection that answers one can find it whatever order the file is in.
        foreach (var (line, values) in rows.Select(r => (r.LineNumber, r.Values)))
        {
            // Blank rows are passed over without being counted as skipped or as belonging to
            // another transcript.
            if (values.All(v => v.Trim().Length == 0)) continue;
            if (!AppliesToThis(TextOf(values, cTranscript))) { outside++; continue; }
            LineRange? range = ReadRange(values, TextOf, cFrom, cTo, cRange, cBeginPage, cBeginLine, cEndPage, cEndLine);
            string name = TextOf(values, cType);
            DesignationKind? write = ParseKind(TextOf(values, cKind));
            // The kind comes from the Kind column, then a known type of that name, then the words
            // in the type name; failing those, a row answering something is an objection if it
            // gives a basis and a counter if not.
            DesignationKind kind = write ?? types.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Kind
                ?? ParseKind(name) ?? (TextOf(values, cResponds).Length > 0 ? TextOf(values, cBasis).Length > 0 ? DesignationKind.Objection : DesignationKind.Counter : DesignationKind.Designation);
            if (kind == DesignationKind.Designation)
            {
                // A designation without a readable range cannot be placed and is counted as
                // skipped, with no per-row note.
                if (range is null) { skipped++; continue; }
                DesignationType type = TypeNamed(name, kind);
                Designation made2 = store.AddDesignation(transcriptId, type.Id, range.Value, TextOf(values, cNote));
                designations.Add(made2);
                designationsMade++;
                string reference = TextOf(values, cRef);
                if (reference.Length > 0) made[reference] = made2;
                // Registering the range text lets a counter that quotes the designation's range as
                // written find it even when the row had no reference.
                made[range.Value.ToString()] = made2;
            }
            else deferred.Add((values, range, kind, line));
        }

        // Then the counters and objections, each looked for among the designations the file made or already held.
        foreach (var ctx in deferred)
        {
            string[] values = ctx.Row;
            LineRange? own = ctx.Range;
            DesignationKind kind = ctx.Kind;
            long line = ctx.Line;
            string answered = TextOf(values, cResponds);
            Designation? parent = null;
            // Order of lookup: an exact reference or range string the file made, then a quoted
            // range equal to or overlapping a designation, then the top-level part of a dotted
            // reference such as "D3.2" giving "D3". The overlap fallback below runs only when none
            // of these found a parent.
            if (answered.Length > 0 && made.TryGetValue(answered, out Designation? matched)) parent = matched;
            else if (answered.Length > 0 && LineRange.TryParse(answered, out LineRange quoted))
                parent = designations.FirstOrDefault(d => d.Range == quoted)
                    ?? designations.FirstOrDefault(d => d.Range.Overlaps(quoted));
            else if (answered.Length > 0 && answered.Contains('.') && made.TryGetValue(answered.Split('.')[0], out Designation? topLevel)) parent = topLevel;
            if (parent is null && own is { } placed)
                parent = designations.FirstOrDefault(d => d.Range.Overlaps(placed)) ?? designations.LastOrDefault(d => d.Range.From <= placed.From);
            if (parent is null) { skipped++; notes.Add($"Row {line}: the {(kind == DesignationKind.Counter ? "counter" : "objection")} doesn't say which designation it answers, and none was found; it was left out."); continue; }
            // The parent check comes first, so a counter with neither a parent nor a range is
            // reported by row; a counter with a parent but no range is only counted in the skipped
            // total. An objection may have no range.
            if (kind == DesignationKind.Counter && own is null) { skipped++; continue; }
            DesignationType type = TypeNamed(TextOf(values, cType), kind);
            DesignationResponse response = store.AddResponse(parent.Id, type.Id, kind, own, TextOf(values, cBasis), TextOf(values, cNote));
            if (kind == DesignationKind.Counter) countersMade++; else objectionsMade++;
            string decision = TextOf(values, cRuling);
            if (DesignationRuling.Parse(decision) is { } outcome)
            {
                LineRange? carved = null;
                int at = decision.IndexOf('(');
                // Only a part-sustained ruling keeps a carved range, and only when the parenthesis
                // is not the first character; the word "out" and the closing bracket are stripped,
                // so "Sustained in part (15:1-15:4 out)" leaves "15:1-15:4".
                if (outcome == RulingOutcome.SustainedInPart && at > 0 && LineRange.TryParse(decision[(at + 1)..].Replace("out", "").TrimEnd(')', ' '), out LineRange part))
                    carved = part;
                store.SetRuling(response.Id, outcome, carved, "", "");
                rulingsSet++;
            }
            else if (decision.Length > 0) notes.Add($"Row {line}: the ruling \"{decision}\" wasn't understood (use Sustained, Overruled, Sustained in part or Withdrawn).");
        }
        // Skipped counts both unreadable designations and unplaceable responses.
        if (skipped > 0) notes.Add($"{skipped:N0} row{(skipped == 1 ? "" : "s")} had no page:line range that could be read, or nothing to answer, and {(skipped == 1 ? "was" : "were")} left out.");
        if (outside > 0) notes.Add($"{outside:N0} row{(outside == 1 ? " is" : "s are")} for another transcript and {(outside == 1 ? "was" : "were")} left out.");
        return new DesignationImportResult(designationsMade, countersMade, objectionsMade, rulingsSet, notes);
    }

    /// <summary>
    /// A designation's lines, whichever way the sheet set them out: a From as Page:Line with a To that is another Page:Line or a bare line on the
    /// same page, a From or Range cell holding the whole range, or the four ends in four columns.
    /// </summary>
    private static LineRange? ReadRange(string[] row, Func<string[], int, string> get, int cFrom, int cTo, int cRange, int bp, int bl, int ep, int el)
    {
        if (cFrom >= 0 && PageLine.TryParse(get(row, cFrom), out PageLine from))
        {
            if (cTo >= 0 && PageLine.TryParse(get(row, cTo), out PageLine to)) return LineRange.Of(from, to);
            // A bare number in To is a line on the From page, so From "12:4" with To "9" gives
            // 12:4-12:9.
            if (cTo >= 0 && int.TryParse(get(row, cTo), out int endLine)) return LineRange.Of(from, new PageLine(from.Page, endLine));
            // A From cell holding the whole range, such as "12:4-13:2", is read here when To is
            // absent or unreadable.
            if (LineRange.TryParse(get(row, cFrom), out LineRange spelled)) return spelled;
            // A lone page:line in From becomes a one-line range.
            return new LineRange(from, from);
        }
        if (cFrom >= 0 && LineRange.TryParse(get(row, cFrom), out LineRange both)) return both;
        if (cRange >= 0 && LineRange.TryParse(get(row, cRange), out LineRange whole)) return whole;
        // The begin line is required; a missing end page or end line takes the begin value, so a
        // row with only begin columns covers one line.
        if (bp >= 0 && int.TryParse(get(row, bp), out int beginPage) && int.TryParse(get(row, bl), out int beginLine))
        {
            int endPage = int.TryParse(get(row, ep), out int e) ? e : beginPage, endLine = int.TryParse(get(row, el), out int l) ? l : beginLine;
            return LineRange.Of(new PageLine(beginPage, beginLine), new PageLine(endPage, endLine));
        }
        return null;
    }

    private static (string[] Header, List<DelimitedRecord> Rows) ReadTable(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".xlsx" or ".xlsm")
        {
            using ExcelReader reader = ExcelReader.Open(path);
            string[] header = reader.ReadHeader() ?? throw new InvalidDataException("The workbook is empty.");
            var rows = new List<DelimitedRecord>();
            while (reader.Read() is { } row) rows.Add(row);
            return FindHeader(header, rows);
        }
        using DelimitedReader csv = DelimitedReader.Open(path, extension is ".txt" or ".tsv" ? DelimitedFormat.Tab : DelimitedFormat.Csv);
        return FindHeader(csv.ReadHeader() ?? throw new InvalidDataException("The file is empty."), [.. csv.ReadAll()]);
    }

    /// <summary>A sheet can carry a title over its columns, so the row that names them is found rather than assumed to be the first.</summary>
    private static (string[] Header, List<DelimitedRecord> Rows) FindHeader(string[] header, List<DelimitedRecord> rows)
    {
        bool Looks(string[] r) => r.Any(c => c.Trim().ToLowerInvariant() is "from" or "type" or "to" or "start" or "range" or "end" or "ref" or "page:line" or "begin page" or "start page");
        if (Looks(header)) return (header, rows);
        for (int i = 0; i < Math.Min(rows.Count, 12); i++)
            if (Looks(rows[i].Values)) return (rows[i].Values, [.. rows.Skip(i + 1)]);
        return (header, rows);
    }

    /// <summary>A heading compared without its spaces, case or punctuation, so "Start Page:Line" and "start-page:line" read as the same column.</summary>
    internal static string Key(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// An absent column (-1) or a short row reads as an empty string, so callers never index past
    /// the row.
    /// </summary>
    internal static string TextOf(string[] row, int i) => i >= 0 && i < row.Length ? row[i].Trim() : "";

    internal static DesignationKind? ParseKind(string text)
    {
        string lower = text.ToLowerInvariant();
        if (lower.Length == 0) return null;
        // Counter is tested before objection, and both before designation, so a name holding more
        // than one of these words takes the earlier kind.
        if (lower.Contains("counter") || lower.Contains("cross")) return DesignationKind.Counter;
        if (lower.Contains("object")) return DesignationKind.Objection;
        if (lower.Contains("design") || lower.Contains("affirm")) return DesignationKind.Designation;
        return null;
    }
}

namespace Studio.Search;

/// <summary>One term's line of the report.</summary>
/// <param name="Term">The term as it stands in the list.</param>
/// <param name="Documents">Documents the term hit.</param>
/// <param name="Unique">Documents the term hit and no other term in the list did.</param>
/// <param name="WithFamily">Documents in the families the term reached; null when no families were read.</param>
/// <param name="Problem">Why the engine could not run the term, or null.</param>
/// <param name="RowIds">The rows the term hit.</param>
public sealed record TermReportLine(string Term, long Documents, long Unique, long? WithFamily, string Problem, IReadOnlyList<long> RowIds);

/// <summary>One run of a list of search terms: a line of it per term, and a search of every term together.</summary>
/// <param name="Lines">One per term, in file order, each with its own problem where the engine could not run it.</param>
/// <param name="AnyTerm">Documents that hit any term in the list.</param>
/// <param name="AnyTermWithFamily">
/// Documents in the families -- a document and the attachments sent with it -- that hold at least one
/// hit. Null when no families were read.
/// </param>
/// <param name="Searched">Documents in the index, for a reader who wants to know what the percentages are of.</param>
public sealed partial record TermReportResult(IReadOnlyList<TermReportLine> Lines, long AnyTerm, long? AnyTermWithFamily, long Searched)
{
    /// <summary>Whether families were read, so the report has a documents-with-family column.</summary>
    public bool HasFamilies => AnyTermWithFamily is not null;

    /// <summary>
    /// The report as a file of its own: term, documents, unique hits, then documents with family where
    /// the report has families to count.
    /// </summary>
    public string ToCsv()
    {
        var csv = new System.Text.StringBuilder();
        csv.Append("Term,Documents with hits,Unique hits");
        if (HasFamilies) csv.Append(",Documents with family");
        csv.AppendLine(",Problem");
        foreach (var l in Lines)
        {
            // Only the term and the problem are quoted: the counts are digits, which hold no comma
            // or quote.
            csv.Append(Csv(l.Term)).Append(',').Append(l.Documents).Append(',').Append(l.Unique);
            if (HasFamilies) csv.Append(',').Append(l.WithFamily);
            // A line with no problem still ends in an empty cell, so every row has as many cells
            // as the header.
            csv.Append(',').AppendLine(Csv(l.Problem ?? ""));
        }
        // The any-term row has no unique count, since a document hit by any term is not unique to
        // one; that cell stays empty.
        csv.Append("Any term,").Append(AnyTerm).Append(',');
        if (HasFamilies) csv.Append(',').Append(AnyTermWithFamily);
        // The closing comma leaves an empty problem cell, so this row is as wide as the term rows.
        csv.AppendLine(",");
        return csv.ToString();
    }
    /// <summary>
    /// Quoted only when the text holds a comma, quote or line break; an inner quote is doubled, so
    /// a"b becomes "a""b".
    /// </summary>
    static string Csv(string s) => s.IndexOfAny([',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

/// <summary>
/// A review's term list, run through its search index and counted: how many documents each term hits,
/// how many the term alone hits, how many documents the families it reaches hold -- a document and the
/// attachments sent with it -- and how many documents the list, together, hits at all.
///
/// A term the engine cannot run -- a syntax error in the query language -- is reported with its
/// problem rather than a count, so one bad line does not cost the rest of the list its numbers.
/// </summary>
public static class TermReport
{
    /// <summary>The terms in a list file, one per line. A blank line and a line starting with // are not terms.</summary>
    public static IReadOnlyList<string> ReadTerms(string path) => Terms(File.ReadAllLines(path));

    /// <summary>The terms in lines of text, one per line: a blank line, and a line starting with //, are not terms.</summary>
    public static IReadOnlyList<string> Terms(IEnumerable<string> lines) =>
        lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Runs each term, then works out the cross-term numbers from the result: a row hit twice is one
    /// document, so the "any term" count is the union of the hit sets, and "unique hits" is the
    /// documents no other term in the list found.
    ///
    /// <paramref name="familyRoots"/> -- every document mapped to its family's root -- adds the
    /// per-term and any-term family counts; left null, a report counts documents only.
    /// </summary>
    /// <remarks>
    /// A row hit by two terms is one document, and the any-term number counts it once.
    /// </remarks>
    public static TermReportResult Run(SearchIndex index, IReadOnlyList<string> terms,
        IReadOnlyDictionary<long, long> familyRoots = null, IProgress<int> progress = null,
        System.Threading.CancellationToken cancel = default)
    {
        var runs = new List<(string Term, IReadOnlyList<long> Rows, string Problem)>();
        // DocumentCount is read once, before the terms run, so every line is measured against the
        // same total.
        var queried = index.DocumentCount;   // the report's denominator, read once rather than per line
        for (var i = 0; i < terms.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                // RowIds are taken as distinct rows; termCount below counts one term once per row
                // only if that holds.
                runs.Add((terms[i], index.Search(terms[i]).RowIds, null));
            }
            catch (SearchSyntaxException e)
            {
                // A bad term still gets a line, with no rows, so it adds nothing to the unique or
                // any-term counts.
                runs.Add((terms[i], Array.Empty<long>(), e.Message));
            }
            // Progress is the number of terms finished, 1 to terms.Count, reported after a failed
            // term too.
            progress?.Report(i + 1);
        }

        // How many of the terms hit each row: the unique-hit count reads it, and its keys are the
        // documents any term hit.
        var termCount = new Dictionary<long, int>();
        foreach (var r in runs)
            foreach (var row in r.Rows) termCount[row] = termCount.GetValueOrDefault(row) + 1;
        // A map with no family in it (empty, or every row its own root) counts the same as none:
        // family columns are left out rather than repeating the document counts.
        var families = familyRoots is not null && familyRoots.Any(p => p.Key != p.Value);
        var members = families
            ? familyRoots.GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.Count())
            : null;
        // A row with a root brings its whole family in, counted once however many rows share that root;
        // a row no family maps counts as itself.
        long? Families(IEnumerable<long> rows)
        {
            if (!families) return null;
            var reached = new HashSet<long>();
            long detached = 0;
            foreach (var row in rows)
            {
                if (familyRoots.TryGetValue(row, out var root)) reached.Add(root);
                else detached++;
            }
            // Example: rows 7 and 8 share root 5, whose family has 3 members, and row 9 has no
            // root: 3 + 1 = 4.
            return detached + reached.Sum(r => (long)members[r]);
        }

        // A row is unique to this term when its count is 1, that is when only this term hit it.
        var lines = runs.Select(r => new TermReportLine(r.Term, r.Rows.Count,
            r.Rows.Count(row => termCount[row] == 1), Families(r.Rows), r.Problem, r.Rows)).ToList();
        // The keys of termCount are the union of all hit sets, so a row two terms hit counts once.
        return new TermReportResult(lines, termCount.Count, Families(termCount.Keys), queried);
    }
}

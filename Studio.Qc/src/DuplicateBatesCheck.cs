using System.ComponentModel;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Qc;

/// <summary>Options for <see cref="DuplicateBatesCheck"/>.</summary>
public sealed class DuplicateBatesCheckOptions
{
    /// <summary>Report page numbers used more than once?</summary>
    [DisplayName("Find page numbers used twice")]
    public bool CheckDuplicatePages { get; set; } = true;

    /// <summary>Report document ranges that overlap?</summary>
    [DisplayName("Find overlapping Bates ranges")]
    [Description("Report documents whose first-to-last page range overlaps another document's.")]
    public bool CheckOverlappingRanges { get; set; } = true;

    /// <summary>Report a DocID that is also a page number inside another document?</summary>
    [DisplayName("Find DocIDs used as another document's page")]
    [Description("Report a DocID that is also a page number inside a different document.")]
    public bool CheckDocIdClashes { get; set; } = true;
}

/// <summary>
/// Checks page numbers for reuse: the same number under two documents, documents whose
/// first-to-last ranges overlap one another, and DocID values that are also a page number.
/// </summary>
public sealed class DuplicateBatesCheck : QcCheck<DuplicateBatesCheckOptions>
{
    /// <inheritdoc />
    public override string Id => "duplicate-bates";

    /// <inheritdoc />
    public override string Name => "Duplicate Bates numbers";

    /// <inheritdoc />
    public override string Description =>
        "Finds page numbers used more than once (in the same document or different ones), documents whose Bates ranges overlap, and DocIDs that are also a page of another document.";

    /// <summary>Where one page number was first used.</summary>
    private readonly record struct Use(string DocId, int PageNo);

    /// <summary>One document's first-to-last page range.</summary>
    private sealed record Range(string DocId, string Beg, string End, long From, long To);

    /// <inheritdoc />
    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        var o = Options;

        // Every page number seen, with where it was first used and every place it repeats.
        var firstUse = new Dictionary<string, Use>(StringComparer.OrdinalIgnoreCase);
        var repeats = new Dictionary<string, List<Use>>(StringComparer.OrdinalIgnoreCase);

        // Each numeric-only document range, compared by span afterwards.
        var ranges = new Dictionary<string, List<Range>>();

        // DocIDs are compared ignoring case, matching the page identifiers they are looked up
        // against.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        long done = 0;
        long total = context.DocumentCount;

        foreach (var doc in context.Project.Documents.All(DocumentParts.Pages))
        {
            context.Tick(++done, total, "Looking for duplicate page numbers");
            ids.Add(doc.DocId);

            for (int i = 0; i < doc.Pages.Count; i++)
            {
                string id = doc.Pages[i].Identifier.Trim();
                // Page numbers are 1-based for display.
                var use = new Use(doc.DocId, i + 1);

                // The first place a number appears is kept; a later repeat copies it into the
                // repeat list once, so that list always starts with the first use and holds every
                // use in order.
                if (!firstUse.TryAdd(id, use))
                {
                    if (!repeats.TryGetValue(id, out var list))
                    {
                        repeats[id] = list = new List<Use> { firstUse[id] };
                    }

                    list.Add(use);
                }
            }

            if (o.CheckOverlappingRanges && doc.Pages.Count > 0)
            {
                var begin = doc.Pages[0].Number;
                var end = doc.Pages[^1].Number;
                // A range is kept only when the first and last pages share a series and run
                // forward; otherwise the document takes no part in the overlap check.
                if (begin.SameSeries(end) && begin.Number <= end.Number)
                {
                    string key = QcHelpers.SeriesKey(begin);

                    if (!ranges.TryGetValue(key, out var list))
                    {
                        ranges[key] = list = new List<Range>();
                    }

                    list.Add(new Range(doc.DocId, begin.ToString(), end.ToString(),
                                       begin.Number!.Value, end.Number!.Value));
                }
            }
        }

        // Counts distinct repeated numbers, not findings; one number shared by three documents
        // counts once but yields three findings.
        long duplicateNumbers = 0;
        if (o.CheckDuplicatePages)
        {
            foreach (var (id, uses) in repeats)
            {
                duplicateNumbers++;
                string detail = string.Join("; ", uses.Select(u => $"{u.DocId} page {u.PageNo:N0}"));
                var docs = uses.Select(u => u.DocId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // Report it once per document involved, so each one can be fixed from its own row.
                if (docs.Count == 1)
                {
                    // Every use is in one document, so a single finding is enough.
                    findings.Problem($"Page number {id} is used {uses.Count:N0} times in this document.",
                                     docs[0], page: id, detail: detail);
                    continue;
                }

                foreach (string docId in docs)
                {
                    // Each document's finding lists the other documents involved, excluding
                    // itself.
                    string others = string.Join(", ", docs.Where(d => !d.Equals(docId, StringComparison.OrdinalIgnoreCase)));
                    findings.Problem($"Page number {id} is also used in {others}.",
                                     docId, page: id, detail: detail);
                }
            }
        }

        long rangeOverlaps = 0;
        if (o.CheckOverlappingRanges)
        {
            foreach (var list in ranges.Values)
            {
                context.ThrowIfCancelled();

                // Sorted by start, then end, so a single forward walk finds every range that
                // starts inside an earlier one.
                list.Sort((a, b) => a.From == b.From ? a.To.CompareTo(b.To) : a.From.CompareTo(b.From));

                // Walk through, keeping the range that ends last seen so far; anything starting
                // before that end overlaps it.
                Range? widest = null;
                foreach (var range in list)
                {
                    // Each range is compared only with the one reaching furthest so far, so a
                    // range overlapping several earlier ones is reported once; an equal end and
                    // start also counts, since the ranges share that page.
                    if (widest is not null && range.From <= widest.To)
                    {
                        rangeOverlaps++;
                        findings.Warning(
                            $"The Bates range of {range.DocId} ({QcHelpers.Span(range.Beg, range.End)}) overlaps {widest.DocId} ({QcHelpers.Span(widest.Beg, widest.End)}).",
                            range.DocId, page: range.Beg);
                    }

                    // Keeping the furthest-reaching range stops a short range inside a long one
                    // from hiding later overlaps with the long one.
                    if (widest is null || range.To > widest.To)
                    {
                        widest = range;
                    }
                }
            }
        }

        long clashes = 0;
        if (o.CheckDocIdClashes)
        {
            foreach (string id in ids)
            {
                // Report it once, against the first place the number was used.
                if (firstUse.TryGetValue(id, out var use)
                    && !use.DocId.Equals(id, StringComparison.OrdinalIgnoreCase)
                    && use.PageNo != 1)
                {
                    clashes++;
                    findings.Warning(
                        $"DocID {id} is also page {use.PageNo:N0} of {use.DocId}.",
                        id, page: id);
                }
            }
        }

        var parts = new List<string>();
        if (o.CheckDuplicatePages)
        {
            parts.Add(QcHelpers.Plural(duplicateNumbers, "page number") + " used more than once");
        }
        if (o.CheckOverlappingRanges)
        {
            parts.Add(QcHelpers.Plural(rangeOverlaps, "overlapping range"));
        }
        if (o.CheckDocIdClashes && clashes > 0)
        {
            parts.Add(QcHelpers.Plural(clashes, "DocID") + " clashing with other documents' pages");
        }

        // The page count is the number of distinct identifiers, so repeated numbers are counted
        // once.
        return $"{QcHelpers.Plural(firstUse.Count, "page")} in {QcHelpers.Plural(done, "document")} checked: {string.Join(", ", parts)}.";
    }
}

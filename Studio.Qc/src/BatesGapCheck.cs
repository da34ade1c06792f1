/*
 * Scans the page numbers of every document, in project order or sorted by Bates number, and
 * reports gaps, numbers that go backwards, and changes of prefix, suffix or digit count. Execute
 * takes the document and page pairs from Documents and compares each numbered page with two
 * earlier pages. The first is the previous numbered page in reading order, for series changes. The
 * second is the last page recorded for its own series, kept in a dictionary keyed by
 * QcHelpers.SeriesKey, for gaps. The local ReportSeriesChange reads the captured previousDoc, so
 * it must run before that variable is updated at the end of the loop.
 */
using System.ComponentModel;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Qc;

/// <summary>Options for <see cref="BatesGapCheck"/>.</summary>
public sealed class BatesGapCheckOptions
{
    /// <summary>Report pages missing inside a document?</summary>
    [DisplayName("Find pages missing inside documents")]
    public bool CheckInsideDocuments { get; set; } = true;

    /// <summary>Report pages missing between one document and the next?</summary>
    [DisplayName("Find pages missing between documents")]
    public bool CheckBetweenDocuments { get; set; } = true;

    /// <summary>Report page numbers that go backwards?</summary>
    [DisplayName("Find page numbers that go backwards")]
    public bool ReportOutOfOrder { get; set; } = true;

    /// <summary>Note where the prefix (or suffix) of the numbers changes?</summary>
    [DisplayName("Note prefix changes")]
    public bool ReportPrefixChanges { get; set; } = true;

    /// <summary>Report where the number of digits changes?</summary>
    [DisplayName("Find padding changes")]
    [Description("Report where the number of digits changes, e.g. ABC0099 followed by ABC00100.")]
    public bool ReportPaddingChanges { get; set; } = true;

    /// <summary>Note pages whose identifier has no number?</summary>
    [DisplayName("Note pages without a number")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public bool ReportUnnumberedPages { get; set; }

    /// <summary>Read the documents in Bates order rather than project order?</summary>
    [DisplayName("Sort documents by Bates number first")]
    [Description("Read the documents in Bates order rather than in the order they are in the project.")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public bool OrderByBates { get; set; }
}

/// <summary>
/// Looks for gaps and jumps in the page numbering: missing pages inside a document, missing
/// documents between two others, and changes in prefix or padding that might mean a mix-up.
/// </summary>
public sealed class BatesGapCheck : QcCheck<BatesGapCheckOptions>
{
    public override string Id => "bates-gaps";
    public override string Name => "Bates gaps";

    public override string Description =>
        "Finds page numbers missing from each numbering series, inside documents and between them, and notes where the prefix or padding changes.";

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        BatesGapCheckOptions options = Options;
        // Maps each series key to the highest number seen so far in that series and the document
        // holding it.
        var series = new Dictionary<string, SeriesState>();
        // Holds the last numbered page in reading order, whatever its series; it is used only to
        // spot series changes.
        PageNumber? previous = null;
        string? previousDoc = null;

        // Runs only when SameSeries says the two pages differ. If prefix and suffix match ignoring
        // case, the difference is treated as padding; otherwise it is reported as a prefix or
        // suffix change.
        void ReportSeriesChange(PageNumber prev, PageNumber cur, string docId)
        {
            if (string.Equals(prev.Prefix, cur.Prefix, StringComparison.OrdinalIgnoreCase)
                && string.Equals(prev.Suffix, cur.Suffix, StringComparison.OrdinalIgnoreCase))
            {
                // A carry into an extra digit isn't a padding change. ABC999 to ABC1000 goes from
                // 3 to 4 digits, and 1000 prints as 4 characters, so it counts as a rollover.
                // ABC0099 to ABC00100 goes from 4 to 5 digits, but 100 prints as only 3
                // characters, so it is warned about.
                bool rollover = cur.Digits > prev.Digits && cur.Number == prev.Number + 1 && cur.Number.Value
                                                                                                  .ToString(System.Globalization.CultureInfo.InvariantCulture).Length == cur.Digits;

                if (!rollover && options.ReportPaddingChanges)
                {
                    // The extra note names the previous page's document only when that page came
                    // from a different document.
                    findings.Warning(
                        $"Padding changes: {prev} ({prev.Digits} digits) is followed by {cur} ({cur.Digits} digits).",
                        docId, cur.ToString(),
                        previousDoc != null && !string.Equals(previousDoc, docId, StringComparison.OrdinalIgnoreCase)
                            ? $"{prev} is in {previousDoc}"
                            : null);
                }
            }
            else if (options.ReportPrefixChanges)
            {
                findings.Info(
                    $"Numbering changes from {Describe(prev)} to {Describe(cur)} at {cur}.",
                    docId, cur.ToString(), $"Previous page: {prev}");
            }
        }

        long problems = 0, missingPages = 0;
        long documentsRead = 0, toRead = context.DocumentCount;

        // Documents is lazy, so documents are read as the loop advances unless OrderByBates has
        // already materialised them.
        foreach ((string docId, IReadOnlyList<PageNumber> pages) in Documents(context))
        {
            context.Tick(++documentsRead, toRead, "Looking for Bates gaps");
            foreach (PageNumber number in pages)
            {
                // Unnumbered pages leave previous and every series untouched. The next numbered
                // page is therefore compared with the last numbered one.
                if (!number.HasNumber)
                {
                    if (options.ReportUnnumberedPages)
                        findings.Info($"Page {number} has no number, so it can't be checked for gaps.", docId, number.ToString());

                    continue;
                }

                // The first numbered page has nothing before it to compare against.
                if (previous is { } prev)
                {
                    if (!prev.SameSeries(number))
                    {
                        ReportSeriesChange(prev, number, docId);
                    }
                }

                string key = QcHelpers.SeriesKey(number);
                // The first page of a series only starts its state and can't produce a gap.
                if (!series.TryGetValue(key, out SeriesState? state))
                {
                    series[key] = new SeriesState { Last = number, DocId = docId };
                }
                else
                {
                    // Compares with the document holding the series' last page, not the document
                    // of the previous page read.
                    bool sameDoc = string.Equals(state.DocId, docId, StringComparison.OrdinalIgnoreCase);
                    // Neither null-forgiving operator can fail: number passed the HasNumber test,
                    // and Last is only ever set from numbered pages.
                    long gap = number.Number!.Value - state.Last.Number!.Value;

                    // A gap of 1 means consecutive pages, and 0 means a repeated number that is
                    // reported nowhere. If Last is ABC0005 and the page is ABC0009, the gap is 4,
                    // so 3 pages are missing, starting at Last.Next(1).
                    if (gap > 1 && (sameDoc ? options.CheckInsideDocuments : options.CheckBetweenDocuments))
                    {
                        long missing = gap - 1;
                        string range = QcHelpers.Range(state.Last.Next(1), missing);
                        problems++;
                        missingPages += missing;

                        string where = sameDoc
                            ? $"Pages missing inside document {docId}: {range}"
                            : $"Gap between {state.DocId} and {docId}: {range}";

                        // The finding points at the first missing number rather than the page that
                        // revealed the gap.
                        findings.Problem(where, docId, state.Last.Next(1).ToString(),
                            $"Last page before the gap: {state.Last}; first page after it: {number}");
                    }
                    else if (gap < 0 && options.ReportOutOfOrder)
                    {
                        findings.Warning($"Page numbers go backwards: {number} comes after {state.Last}.",
                            docId, number.ToString(), sameDoc ? null : $"{state.Last} is in {state.DocId}");
                    }

                    // Last only moves forward. For 10, 5, 11, the step to 11 is measured from 10
                    // and gives no gap.
                    if (gap > 0)
                    {
                        state.Last = number;
                        state.DocId = docId;
                    }
                }

                // Updated for every numbered page, so series changes compare neighbours in reading
                // order.
                previous = number;
                previousDoc = docId;
            }
        }

        if (problems is 0)
        {
            // series.Count includes series that held only one page.
            return $"No gaps in {QcHelpers.Plural(series.Count, "numbering series")} across {QcHelpers.Plural(documentsRead, "document")}.";
        }

        return
            $"{QcHelpers.Plural(problems, "gap")} ({QcHelpers.Plural(missingPages, "missing page")}) in {QcHelpers.Plural(series.Count, "numbering series")}.";
    }

    /// <summary>
    /// Shows the prefix, plus an ellipsis and the suffix when there is one, inside quotes. It shows
    /// "no prefix" when both are empty.
    /// </summary>
    private static string Describe(PageNumber n) =>
        n.Prefix.Length > 0 || n.Suffix.Length > 0 ? $"“{n.Prefix}{(n.Suffix.Length > 0 ? "…" + n.Suffix : "")}”" : "no prefix";

    /// <summary>Documents and their pages in project order (or sorted by Bates number if asked).</summary>
    private IEnumerable<(string DocId, IReadOnlyList<PageNumber> Pages)> Documents(QcContext context)
    {
        // Page numbers are copied into lists so the sort below can read each document's count and
        // first page.
        IEnumerable<(string DocId, IReadOnlyList<PageNumber> Pages)> docs = context.Project.Documents.All(DocumentParts.Pages)
            .Select(d => (d.DocId, (IReadOnlyList<PageNumber>)d.Pages.Select(p => p.Number).ToList()));

        if (Options.OrderByBates)
        {
            // Documents with pages come first. They are then sorted by the first page's prefix
            // ignoring case, then by its number, with unnumbered pages last. The full identifier
            // text breaks any remaining ties. ToList runs the projection once before sorting.
            docs = docs.ToList().OrderBy(d => d.Pages.Count == 0 ? 1 : 0).ThenBy(d => d.Pages.Count > 0 ? d.Pages[0].Prefix : "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Pages.Count > 0 ? d.Pages[0].Number ?? long.MaxValue : long.MaxValue).ThenBy(
                    d => d.Pages.Count > 0 ? d.Pages[0].ToString() : "", StringComparer.OrdinalIgnoreCase);
        }

        return docs;
    }

    /// <summary>
    /// A class rather than a struct, so the entry fetched with TryGetValue can be updated in place
    /// without writing it back.
    /// </summary>
    private sealed class SeriesState
    {
        public PageNumber Last;
        public string DocId = "";
    }
}

/*
 * Looks for broken parent–attachment families, and the path through it runs in one order. Execute
 * reads every document's first and last page numbers and trimmed BegAttach/EndAttach text into
 * Node objects. It then links each document to its parent, walks each parent chain up to a shared
 * root, and groups the documents by that root. CheckNumbering and CheckAttach then work over those
 * groups. The Root values the walk writes into the nodes are the state every later step depends
 * on, so the walk has to finish before either helper runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Qc;

/// <summary>
/// Checks document families – a parent document and its attachments – against
/// each other: orphans whose parent is missing, parent loops, attachments that
/// are numbered before their parent, and any BegAttach/EndAttach fields that
/// don't match the documents' actual links. It also checks that all of a
/// family's pages are numbered together, with nothing unrelated in between.
/// </summary>
public sealed class FamilyCheck : QcCheck<FamilyCheckOptions>
{
    public override string Id => "families";

    public override string Name => "Families";

    public override string Description =>
        "Finds attachments whose parent is missing, parent links that loop, families whose pages aren't "
        + "together, and BegAttach / EndAttach values that don't match the families.";

    /// <summary>
    /// Field names auto-detected as BegAttach before anything has to be configured.
    /// </summary>
    internal static readonly string[] BegAttachNames =
    {
        "BegAttach", "BegAtt", "BegAttachment", "AttachBeg", "BegFamily", "FamilyBeg",
        "BegAttachBates", "ProdBegAttach"
    };

    /// <summary>
    /// EndAttach counterpart of BegAttachNames, passed to the same field lookup when EndAttachField
    /// is not set.
    /// </summary>
    internal static readonly string[] EndAttachNames =
    {
        "EndAttach", "EndAtt", "EndAttachment", "AttachEnd", "EndFamily", "FamilyEnd",
        "EndAttachBates", "ProdEndAttach"
    };

    protected override string Execute(QcContext context, QcFindingSink findings)
    {
        FamilyCheckOptions options = Options;
        Project project = context.Project;

        Field? begField = null;
        Field? endField = null;
        // When attach checking is off, both fields stay null, and that null is what later skips
        // CheckAttach and the attach part of the summary.
        if (options.CheckAttachFields)
        {
            begField = QcHelpers.FindField(project, options.BegAttachField, BegAttachNames);
            endField = QcHelpers.FindField(project, options.EndAttachField, EndAttachNames);
        }

        var nodes = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        var list = new List<Node>();
        long read = 0;
        long total = context.DocumentCount;
        // Pages are loaded with each document because the family checks compare first and last
        // page numbers; a document with no pages gets null for both.
        foreach (Document document in project.Documents.All(DocumentParts.Pages))
        {
            context.Tick(++read, total, "Reading families");
            var node = new Node(
                document.DocId,
                document.ParentDocId,
                document.Pages.Count > 0 ? document.Pages[0].Number : null,
                document.Pages.Count > 0 ? document.Pages[document.Pages.Count - 1].Number : null,
                begField == null ? null : QcHelpers.Text(document[begField.Name])?.Trim(),
                endField == null ? null : QcHelpers.Text(document[endField.Name])?.Trim());
            // The dictionary is for lookups by id, while list keeps reading order for the passes
            // below.
            nodes[document.DocId] = node;
            list.Add(node);
        }

        long orphans = 0;
        long loops = 0;
        long numberProblems = 0;
        long attachProblems = 0;

        // Pair up parents and children, keeping track of ids that already sit in
        // a loop so the same loop isn't reported from several starting points.
        var reportedLoops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Node node in list)
        {
            // A document with no parent is a family top or a standalone and needs no link.
            if (node.Parent is null)
            {
                continue;
            }
            // A self-parent is counted here and later treated as the root of its own family, since
            // the walk stops at it.
            if (string.Equals(node.Parent, node.DocId, System.StringComparison.OrdinalIgnoreCase))
            {
                loops++;
                if (options.ReportLoops)
                    findings.Problem("This document is listed as its own parent.", docId: node.DocId);
                continue;
            }
            // A missing parent makes the document an orphan; the walk below then makes the orphan
            // the root of its own family.
            if (!nodes.TryGetValue(node.Parent, out Node? parent))
            {
                orphans++;
                if (options.ReportOrphans)
                    findings.Problem($"The parent {node.Parent} isn't in the project.", docId: node.DocId);
                continue;
            }
            parent.HasChildren = true;
        }

        // Find each family's root by walking up the chain. The walk is iterative
        // and stops at loops, so a cycle neither hangs nor recurses forever.
        foreach (Node node in list)
        {
            // Each document gets its own path and seen set, so a loop is only detected within one
            // walk.
            context.ThrowIfCancelled();
            var path = new List<Node>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Node? current = node;
            string? root = null;
            while (current is not null)
            {
                // A node already given a Root by an earlier walk ends the climb; its root is
                // reused for everything on the current path, so each chain is walked in full at
                // most once.
                if (current.Root is not null)
                {
                    root = current.Root;
                    break;
                }
                if (!seen.Add(current.DocId))
                {
                    // We've come back to a document already on the path: a loop.
                    int start = path.FindIndex(n => string.Equals(n.DocId, current.DocId, System.StringComparison.OrdinalIgnoreCase));
                    // The cycle is the part of the path from the first visit of the repeated id
                    // onward. For C→A→B→A the path is [C, A, B], so the cycle is [A, B] and C is
                    // only a tail into it.
                    var cycle = path.Skip(start).Select(n => n.DocId).ToList();
                    // All stops at the first id that is already in reportedLoops, so a cycle found
                    // again from another starting point is not reported twice. A cycle of one
                    // (self-parent) was already counted in the first pass.
                    if (cycle.Count > 1 && cycle.All(reportedLoops.Add))
                    {
                        loops++;
                        if (options.ReportLoops)
                            findings.Problem("These documents point to each other as parents, so their family has no top: " + string.Join(", ", cycle) + ".", docId: cycle[0]);
                    }
                    // After a loop, root stays null, so the loop's members and any documents
                    // chained into it get no Root and are left out of every family.
                    break;
                }
                path.Add(current);
                // The climb ends at a document with no parent, a self-parent, or a parent missing
                // from the project, and that document becomes the root.
                if (current.Parent is null
                    || string.Equals(current.Parent, current.DocId, System.StringComparison.OrdinalIgnoreCase)
                    || !nodes.TryGetValue(current.Parent, out Node? found))
                {
                    root = current.DocId;
                    break;
                }
                current = found;
            }

            // Every node on the path shares the root that was found, so later walks can stop as
            // soon as they reach any of them.
            if (root is not null)
            {
                foreach (Node member in path)
                {
                    member.Root = root;
                }
            }
        }

        // Group family members by root.
        var families = list
            .Where(n => n.Root is not null)
            .GroupBy(n => n.Root!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Families are keyed by root id, and a standalone document forms a family of one.
        if (options.CheckNumbering)
        {
            numberProblems = CheckNumbering(context, findings, nodes, families);
        }

        if (begField != null || endField != null)
        {
            attachProblems = CheckAttach(findings, begField, endField, families, nodes);
        }

        var parts = new List<string>
        {
            QcHelpers.Plural(families.Count(f => f.Value.Count > 1), "family") + " checked",
            QcHelpers.Plural(orphans, "orphan"),
            QcHelpers.Plural(loops, "broken parent link")
        };
        if (options.CheckNumbering)
        {
            parts.Add(QcHelpers.Plural(numberProblems, "numbering issue"));
        }
        if (begField != null || endField != null)
        {
            parts.Add(QcHelpers.Plural(attachProblems, "BegAttach / EndAttach mismatch"));
        }
        else if (options.CheckAttachFields)
        {
            parts.Add("no BegAttach / EndAttach fields to compare");
        }

        return string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// Reports attachments whose first page is numbered before their parent's
    /// first page, and documents where something unrelated is numbered between a
    /// parent and its attachments. Returns how many problems were found.
    /// </summary>
    private static long CheckNumbering(
        QcContext context,
        QcFindingSink findings,
        Dictionary<string, Node> nodes,
        Dictionary<string, List<Node>> families)
    {
        long problems = 0;

        foreach (Node node in nodes.Values)
        {
            // Documents without a known parent, and loop members (no Root), are skipped.
            if (node.Parent is null || node.Root is null || !nodes.TryGetValue(node.Parent, out Node? parent))
            {
                continue;
            }
            // Numbers are only compared within the same series. For example, a child at ABC000005
            // under a parent at ABC000010 is reported, while a child in another prefix series is
            // not compared at all.
            if (node.Beg is PageNumber childBeg
                && parent.Beg is PageNumber parentBeg
                && childBeg.SameSeries(parentBeg)
                && childBeg.Number < parentBeg.Number)
            {
                problems++;
                findings.Warning(
                    $"This attachment ({childBeg}) is numbered before its parent {parent.DocId} ({parentBeg}).",
                    docId: node.DocId,
                    page: childBeg.ToString());
            }
        }

        // Index documents by the number-less series and position so a family's
        // range can be scanned without walking the whole project each time.
        var bySeries = nodes.Values
            .Where(n => n.Beg is PageNumber beg && beg.HasNumber)
            .GroupBy(n => QcHelpers.SeriesKey(n.Beg!.Value))
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n.Beg!.Value.Number).ToList());

        // Pad left-pads a number with zeros to the digit width of like, so 10 with a six-digit
        // start prints as 000010.
        static string Pad(long n, PageNumber like) =>
            n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(like.Digits, '0');

        // LowerBound returns the first index whose first-page number is at least value, or
        // list.Count if none is.
        static int LowerBound(List<Node> list, long value)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (list[mid].Beg!.Value.Number < value) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        foreach (KeyValuePair<string, List<Node>> fam in families)
        {
            // Standalone documents have no range to check.
            if (fam.Value.Count < 2) continue;
            context.ThrowIfCancelled();

            // The family's range is only checked when its root has a numbered first page; that
            // page's series defines which members count.
            if (nodes[fam.Key].Beg is not PageNumber start || !start.HasNumber) continue;
            string series = QcHelpers.SeriesKey(start);
            // Members count toward the range only when both their first and last pages are in the
            // root's series.
            List<Node> members = fam.Value.Where(m => m.Beg is PageNumber b && b.SameSeries(start) && m.End is PageNumber e && e.SameSeries(start)).ToList();
            if (members.Count == 0) continue;
            // The range runs from the lowest first page to the highest last page of those members.
            // With members at 100–105 and 106–120, it is 100–120.
            long from = members.Min(m => m.Beg!.Value.Number!.Value);
            long to = members.Max(m => m.End!.Value.Number!.Value);

            if (!bySeries.TryGetValue(series, out List<Node>? inSeries)) continue;
            // This scans only documents whose first page falls within the range, starting from the
            // binary-search position. Any of them with a different root, including a loop member
            // whose Root is null, is numbered inside the family without belonging to it.
            for (int i = LowerBound(inSeries, from); i < inSeries.Count && inSeries[i].Beg!.Value.Number <= to; i++)
            {
                Node other = inSeries[i];
                if (!string.Equals(other.Root, fam.Key, System.StringComparison.OrdinalIgnoreCase))
                {
                    problems++;
                    findings.Warning(
                        $"This document ({other.Beg}) is numbered inside the family of {fam.Key} ({start.Prefix}{Pad(from, start)}{start.Suffix} – {start.Prefix}{Pad(to, start)}{start.Suffix}) but isn't part of it.",
                        docId: other.DocId,
                        page: other.Beg!.ToString());
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// Compares each document's BegAttach and EndAttach values with the first and
    /// last pages of its family. Returns how many mismatches were found.
    /// </summary>
    private static long CheckAttach(
        QcFindingSink findings,
        Field? begField,
        Field? endField,
        Dictionary<string, List<Node>> families,
        Dictionary<string, Node> nodes)
    {
        long problems = 0;

        foreach (KeyValuePair<string, List<Node>> fam in families)
        {
            List<Node> members = fam.Value;
            // A family of one is a standalone document, so any non-blank BegAttach/EndAttach must
            // equal its own first or last page. For a document at 50–52, a BegAttach of 50 passes
            // and 40 is reported.
            if (members.Count == 1)
            {
                // A standalone document should have nothing in BegAttach/EndAttach but its own pages.
                Node only = members[0];
                if (begField != null && !string.IsNullOrEmpty(only.BegAttach) && !IsPage(only.BegAttach, only.Beg))
                {
                    problems++;
                    findings.Warning($"{begField.Name} is {only.BegAttach}, but this document isn't linked to a family.", docId: only.DocId, page: only.Beg?.ToString());
                }
                if (endField != null && !string.IsNullOrEmpty(only.EndAttach) && !IsPage(only.EndAttach, only.End))
                {
                    problems++;
                    findings.Warning($"{endField.Name} is {only.EndAttach}, but this document isn't linked to a family.", docId: only.DocId, page: only.Beg?.ToString());
                }
                continue;
            }

            // The expected family start is the root's first page. The expected end is the highest
            // last page among members in that series.
            PageNumber? expectedStart = nodes[fam.Key].Beg;
            PageNumber? expectedEnd = null;
            // If the root has no pages, expectedStart and expectedEnd stay null, and neither field
            // is checked for this family.
            if (expectedStart is PageNumber s)
            {
                foreach (Node member in members)
                {
                    if (member.End is PageNumber e && e.SameSeries(s) && (expectedEnd is null || e.Number > expectedEnd.Value.Number))
                    {
                        expectedEnd = e;
                    }
                }
            }

            foreach (Node member in members)
            {
                // Every member, the root included, must carry the family's start in BegAttach. A
                // blank value fails IsPage and gets its own wording.
                if (begField != null && expectedStart is PageNumber start && !IsPage(member.BegAttach, start))
                {
                    problems++;
                    findings.Warning(
                        string.IsNullOrEmpty(member.BegAttach)
                            ? $"{begField.Name} is blank, but this document's family starts at {start}."
                            : $"{begField.Name} is {member.BegAttach}, but this document's family starts at {start}.",
                        docId: member.DocId,
                        page: member.Beg?.ToString(),
                        detail: "Family of " + fam.Key);
                }
                // The same rule holds for EndAttach against the family's highest last page.
                if (endField != null && expectedEnd is PageNumber end && !IsPage(member.EndAttach, end))
                {
                    problems++;
                    findings.Warning(
                        string.IsNullOrEmpty(member.EndAttach)
                            ? $"{endField.Name} is blank, but this document's family ends at {end}."
                            : $"{endField.Name} is {member.EndAttach}, but this document's family ends at {end}.",
                        docId: member.DocId,
                        page: member.Beg?.ToString(),
                        detail: "Family of " + fam.Key);
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// IsPage parses the value as a page number and compares its text form with the page's,
    /// ignoring case. It returns false when either the value or the page is null.
    /// </summary>
    internal static bool IsPage(string? value, PageNumber? page)
        => page is PageNumber p && value is not null
           && string.Equals(PageNumber.Parse(value).ToString(), p.ToString(), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Node holds one document's family data, read once up front so the passes never go back to the
    /// documents.
    /// </summary>
    private sealed class Node
    {
        public Node(string docId, string? parent, PageNumber? beg, PageNumber? end, string? begAttach, string? endAttach)
        {
            DocId = docId;
            Parent = parent;
            Beg = beg;
            End = end;
            BegAttach = begAttach;
            EndAttach = endAttach;
        }

        public string DocId { get; }

        public string? Parent { get; }

        public PageNumber? Beg { get; }

        public PageNumber? End { get; }

        public string? BegAttach { get; }

        public string? EndAttach { get; }

        /// <summary>
        /// Root is set by the chain walk and stays null for documents in or leading into a parent
        /// loop.
        /// </summary>
        public string? Root { get; set; }

        public bool HasChildren { get; set; }
    }
}

/*
 * Checks every row of a project's privilege log and returns the issues found, each marked serious
 * or not. Run first reads the log's protocol, rows and people, and works out two sets up front:
 * the rows whose description is copied across families, and the documents with redactions drawn.
 * It then walks the rows once for the checks on a single row, and finally groups rows by family
 * key and by thread key to find split calls. Issues come out in that order, and one row can raise
 * several of them.
 */
using Studio.Core.Storage;

namespace Studio.Core.PrivilegeLogs;

/// <summary>One thing the checks found on a row.</summary>
public sealed record CheckIssue(CheckKind Kind, long EntryId, string ControlNumber, string Message, bool Serious);

/// <summary>
/// The log checks: missing, boilerplate or copied descriptions, unfilled template fields, attorney-client
/// claims with no attorney, outside domains, different calls in a family or thread, and redacted rows with no
/// redactions.
/// </summary>
public static class PrivilegeLogChecks
{
    /// <summary>
    /// A description counts as boilerplate when all of it, trimmed, lowercased and with trailing
    /// periods dropped, equals one of these; "privileged email" is not a match here, but the
    /// word-count rule still catches it.
    /// </summary>
    private static readonly string[] Generic = ["privileged", "privilege", "confidential", "legal advice", "attorney-client", "attorney client",
        "attorney-client communication", "attorney client communication", "work product", "privileged communication", "communication with counsel"];

    /// <summary>
    /// Display label for each kind; a kind not listed falls back to its enum name.
    /// </summary>
    public static string Name(CheckKind kind) => kind switch
    {
        CheckKind.NoDescription => "No description",
        CheckKind.Boilerplate => "Boilerplate description",
        CheckKind.CopiedDescription => "Same description on many rows",
        CheckKind.UnfilledField => "Template field not filled",
        CheckKind.NoAttorney => "Attorney-client claim with no attorney",
        CheckKind.OutsideDomain => "Outside domain on a privileged row",
        CheckKind.FamilySplit => "Different calls in one family",
        CheckKind.ThreadSplit => "Different calls in one thread",
        CheckKind.RedactedWithoutRedactions => "Redacted row with no redactions",
        _ => kind.ToString(),
    };

    public static IReadOnlyList<CheckIssue> Run(Project project)
    {
        var log = project.PrivilegeLog;
        var protocol = log.Protocol;
        var rows = log.Entries(false);
        var people = new PeopleList(log.People());
        var issues = new List<CheckIssue>();
        void Add(LogEntry e, CheckKind kind, string message, bool serious) => issues.Add(new(kind, e.Id, e.ControlNumber, message, serious));

        // Descriptions are compared trimmed and case-insensitively, and a text counts as copied
        // only when it spans more than two distinct families; a row with no family key counts as
        // its own family through "#" plus its id. The same text on three rows of one family is not
        // flagged, but on rows of three families every row in the group is.
        var copies = rows.Where(e => e.Description.Trim().Length > 0).GroupBy(e => e.Description.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(e => e.FamilyKey.Length > 0 ? e.FamilyKey : "#" + e.Id).Distinct().Count() > 2).SelectMany(g => g).Select(e => e.Id).ToHashSet();
        var redacted = PrivilegeLogFill.RedactedRows(project);
        // With no client or counsel domains in the protocol, every domain would be Unknown, so the
        // outside-domain check is skipped entirely.
        var domainsKnown = protocol.ClientDomains.Count + protocol.CounselDomains.Count > 0;
        foreach (var e in rows)
        {
            var text = e.Description.Trim();
            // An empty description is either missing or ignored, never boilerplate; a non-empty
            // one is boilerplate when it matches Generic or has fewer than four space-separated
            // words, so "Email re contract" is flagged.
            if (text.Length == 0)
            {
                // Metadata logs don't need descriptions, so an empty one there raises nothing.
                if (protocol.LogType != LogType.Metadata) Add(e, CheckKind.NoDescription, "The row has no description.", true);
            }
            else if (Generic.Contains(text.TrimEnd('.').ToLowerInvariant()) || text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 4)
                Add(e, CheckKind.Boilerplate, $"“{text}” doesn't say what the document is about.", false);
            if (copies.Contains(e.Id)) Add(e, CheckKind.CopiedDescription, "The same description is on rows of other families.", false);
            if (DescriptionTemplates.HasGaps(e.Description)) Add(e, CheckKind.UnfilledField, "The description still has a [field] nothing filled.", false);
            // OnRow resolves author, To, Cc and Bcc against the people list by email and then by
            // name or alias; one attorney among them clears the check.
            if (e.Privilege is PrivilegeKind.AttorneyClient or PrivilegeKind.AttorneyClientAndWorkProduct && !people.OnRow(e).Any(p => p.IsAttorney))
                Add(e, CheckKind.NoAttorney, "Attorney-client privilege is claimed but no attorney is named on it.", true);
            // Work-product-only rows are exempt; any other row lists each distinct domain that is
            // in neither protocol list, compared case-insensitively.
            if (domainsKnown && e.Privilege != PrivilegeKind.WorkProduct)
            {
                var outside = PeopleList.Addresses(e).Select(a => PrivilegeText.Domain(a.Email))
                    .Where(d => d.Length > 0 && PeopleList.Side(d, protocol) == PeopleList.DomainSide.Unknown).Distinct().ToList();
                if (outside.Count > 0) Add(e, CheckKind.OutsideDomain, $"Sent outside the client and counsel: {string.Join(", ", outside)}.", true);
            }
            // Rows with no documents are skipped; the issue is raised only when none of the row's
            // document ids has a redaction drawn.
            if (e.Status == EntryStatus.Redacted && e.DocumentIds.Count > 0 && !e.DocumentIds.Any(redacted.Contains))
                Add(e, CheckKind.RedactedWithoutRedactions, "Logged as produced redacted, but no redactions are drawn on its documents.", false);
        }
        // Family and thread splits share one loop over two key selectors. Empty keys are skipped
        // and keys are grouped case-insensitively; a group is split when it holds more than one
        // distinct (privilege, status) pair, and then every row in it is flagged, each message
        // naming that row's own call.
        foreach (var (key, kind, what) in new (Func<LogEntry, string>, CheckKind, string)[] { (e => e.FamilyKey, CheckKind.FamilySplit, "family"), (e => e.ThreadKey, CheckKind.ThreadSplit, "thread") })
            foreach (var group in rows.Where(e => key(e).Length > 0).GroupBy(key, StringComparer.OrdinalIgnoreCase))
                if (group.Select(e => (e.Privilege, e.Status)).Distinct().Count() > 1)
                    foreach (var e in group) Add(e, kind, $"Rows of the same {what} are called differently ({PrivilegeText.Name(e.Privilege, e.OtherPrivilege)}, {PrivilegeText.Name(e.Status)}).", false);
        return issues;
    }
}

/*
 * Turns the log's enum choices into display wording and reads privilege claims and address lists
 * back out of free text. The Name and Header switches map each value to fixed words, falling back
 * for values they don't list. ParsePrivilege and OtherWords share the two generated patterns, so
 * one reason splits into the privileges it names and whatever else it says. ParseAddresses and
 * Domain take apart sender and recipient fields.
 */
using System.Text.RegularExpressions;

namespace Studio.Core.PrivilegeLogs;

/// <summary>The words the log uses: names of its choices, column headers, privilege wording and email addresses.</summary>
public static partial class PrivilegeText
{
    /// <summary>A name and an email address as written on a document; either may be empty.</summary>
    public sealed record Address(string Name, string Email);

    /// <summary>
    /// Any type not listed falls to the document-by-document wording.
    /// </summary>
    public static string Name(LogType type) => type switch
    {
        LogType.Metadata => "Metadata only",
        LogType.MetadataPlusDescription => "Metadata with a description",
        LogType.Categorical => "Categorical",
        _ => "Document by document",
    };

    /// <summary>
    /// Every rule other than one row per thread reads as each email on its own row.
    /// </summary>
    public static string Name(ThreadRule rule) => rule == ThreadRule.OneEntryPerThread ? "One row per thread" : "Each email its own row";

    public static string Name(FamilyRule rule) => rule == FamilyRule.WithParent ? "Logged with their parent" : "Logged separately";

    /// <summary>
    /// An unlisted marking reads as the asterisk wording.
    /// </summary>
    public static string Name(AttorneyMarking marking) => marking switch
    {
        AttorneyMarking.Esq => "Esq. after the name",
        AttorneyMarking.None => "Not marked",
        _ => "Asterisk after the name",
    };

    public static string Name(EntryStatus status) => status == EntryStatus.Redacted ? "Produced redacted" : "Withheld";

    /// <summary>
    /// Other shows the caller's own wording when it is given; None and any unlisted kind give an
    /// empty string.
    /// </summary>
    public static string Name(PrivilegeKind kind, string other = "") => kind switch
    {
        PrivilegeKind.AttorneyClient => "Attorney-Client Privilege",
        PrivilegeKind.WorkProduct => "Attorney Work Product",
        PrivilegeKind.AttorneyClientAndWorkProduct => "Attorney-Client Privilege; Attorney Work Product",
        PrivilegeKind.CommonInterest => "Common Interest",
        PrivilegeKind.Other => other.Length > 0 ? other : "Other",
        _ => "",
    };

    /// <summary>
    /// An unlisted column falls back to the enum member's own name.
    /// </summary>
    public static string Header(LogColumn column) => column switch
    {
        LogColumn.ControlNumber => "Log No.",
        LogColumn.Bates => "Bates / Doc ID",
        LogColumn.DocType => "Document Type",
        LogColumn.Author => "Author / From",
        LogColumn.To => "Recipients",
        LogColumn.Cc => "CC",
        LogColumn.Bcc => "BCC",
        LogColumn.Subject => "Subject / Title",
        LogColumn.Privilege => "Privilege Asserted",
        LogColumn.Description => "Description",
        LogColumn.Status => "Withheld / Redacted",
        _ => column.ToString(),
    };

    /// <summary>
    /// The privilege a reason or tag names: "AC", "attorney-client", "work product", "WP", "AC/WP",
    /// "common interest". None when it names none.
    /// </summary>
    public static PrivilegeKind ParsePrivilege(string text)
    {
        // Text must not be null, because it is lower-cased before any check; lower-casing makes
        // the Contains checks below ignore case.
        var t = " " + text.ToLowerInvariant() + " ";
        bool ac = AttorneyClientWords().IsMatch(t), wp = WorkProductWords().IsMatch(t);
        // Both privilege families are tested before common interest. So "AC/WP" gives the combined
        // kind, and "AC; common interest" gives attorney-client only.
        if (ac && wp) return PrivilegeKind.AttorneyClientAndWorkProduct;
        if (ac) return PrivilegeKind.AttorneyClient;
        if (wp) return PrivilegeKind.WorkProduct;
        // Joint defense counts as common interest.
        if (t.Contains("common interest") || t.Contains("joint defense")) return PrivilegeKind.CommonInterest;
        return PrivilegeKind.None;
    }

    /// <summary>What a reason says beyond the privileges it names, e.g. "AC; trade secret" gives "trade secret".</summary>
    public static string OtherWords(string text)
    {
        // Attorney-client phrases are removed first, then work-product phrases. Each is replaced
        // by a space so the neighbouring words don't run together.
        var rest = WorkProductWords().Replace(AttorneyClientWords().Replace(" " + text + " ", " "), " ");
        rest = Regex.Replace(rest, @"\b(common interest|joint defense|privileged?|privilege)\b", " ", RegexOptions.IgnoreCase);
        // Example: "AC; trade secret" becomes " ; trade secret " after the removals, and
        // collapsing spaces and trimming separators at the ends leaves "trade secret". Separators
        // between remaining words stay.
        return Regex.Replace(rest, @"\s+", " ").Trim(' ', ';', ',', '/', '&', '+', '-');
    }

    /// <summary>Splits "Ann Lee &lt;ann@x.com&gt;; bob@y.com, 'Carl Day'" into names and addresses.</summary>
    public static IReadOnlyList<Address> ParseAddresses(string text)
    {
        var list = new List<Address>();
        // Splits on semicolons, line breaks and commas, except a comma that reaches a > before any
        // <, such as one inside angle brackets. Null text gives an empty list.
        foreach (var raw in Regex.Split(text ?? "", @";|,(?![^<]*>)|\r?\n"))
        {
            var part = raw.Trim();
            if (part.Length == 0) continue;
            var angle = Regex.Match(part, @"^(.*?)<([^>]*)>\s*$");
            string name, email;
            // Without brackets, a single word holding @ is a bare address; anything else, such as
            // 'Carl Day', is a name only.
            if (angle.Success) { name = angle.Groups[1].Value; email = angle.Groups[2].Value; }
            else if (part.Contains('@') && !part.Contains(' ')) { name = ""; email = part; }
            else { name = part; email = ""; }
            name = name.Trim().Trim('"', '\'').Trim();
            // Emails are lower-cased, while names keep their case once quotes are stripped.
            email = email.Trim().Trim('"', '\'').ToLowerInvariant();
            // A part that is empty after trimming, such as "<>", is dropped.
            if (name.Length > 0 || email.Length > 0) list.Add(new Address(name, email));
        }
        return list;
    }

    /// <summary>The domain of an address, lower case, or "" when it has none.</summary>
    public static string Domain(string email) => email.LastIndexOf('@') is var at and >= 0 ? email[(at + 1)..].Trim().ToLowerInvariant() : "";

    /// <summary>
    /// Matches "AC", "A/C" or "a / c", attorney-client spelled with a space or hyphen, or "legal
    /// advice", each as whole words.
    /// </summary>
    [GeneratedRegex(@"\b(a\s*/?\s*c|attorney[\s\-]*client|attorney client privilege|legal advice)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AttorneyClientWords();

    /// <summary>
    /// The same shape for work product: "WP", "W/P", or work product spelled with a space or
    /// hyphen.
    /// </summary>
    [GeneratedRegex(@"\b(w\s*/?\s*p|work[\s\-]*product|attorney work product)\b", RegexOptions.IgnoreCase)]
    private static partial Regex WorkProductWords();
}

using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Imaging;

/// <summary>
/// The page markers a stamp's text can carry: <c>[Page ID]</c>, <c>[DocID]</c>, <c>[Page]</c>,
/// <c>[Pages]</c>, <c>[BegBates]</c>, <c>[EndBates]</c>, plus <c>[Firm]</c> — and any <c>[field]</c>, which
/// fills from the document's own fields and is left empty when the document lacks it.
/// </summary>
public static partial class StampText
{
    /// <summary>The firm's name, from the firm branding.</summary>
    public static Func<string> FirmName { get; set; } =
        () => Core.Reporting.FirmBranding.Cached().FirmName;

    /// <summary>
    /// Bare name, without brackets, compared to a marker's trimmed name ignoring case.
    /// </summary>
    public const string FirmToken = "Firm";

    /// <summary>The marker for the firm's logo.</summary>
    public const string FirmLogoToken = "[FirmLogo]";

    /// <summary>The page markers — how a stamp's text fills in per page, its name and what it expands to, as one list.</summary>
    public static readonly IReadOnlyList<(string Name, string Fills)> PageNames =
    [
        ("Page ID", "the page's Bates number"),
        ("DocID", "the document's DocID"),
        ("Page", "the page's number in the document (1, 2, 3 …)"),
        ("Pages", "how many pages the document has"),
        ("BegBates", "the document's first page ID"),
        ("EndBates", "the document's last page ID"),
    ];

    /// <summary>Whether a name is one of the page markers, or <c>Firm</c>.</summary>
    public static bool IsPageName(string name)
        => PageNames.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
           || string.Equals(name, FirmToken, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A marker is one bracketed run on a single line with no nested brackets, so "[a[b]" matches
    /// only "[b]" and a marker never spans a line break.
    /// </summary>
    [GeneratedRegex(@"\[([^\[\]\r\n]+)\]")]
    private static partial Regex Token();

    /// <summary>The distinct <c>[markers]</c> a text holds, in order of first appearance.</summary>
    public static IEnumerable<string> Names(string? text)
        => string.IsNullOrEmpty(text) ? [] : Token().Matches(text).Select(m => m.Groups[1].Value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fills a text's <c>[markers]</c> per page; <c>[Firm]</c> is the firm's name (the document's field,
    /// else the firm branding's), and a marker the value doesn't know fills empty.
    /// </summary>
    public static string Fill(string text, Func<string, string?> value)
        => Token().Replace(text, m =>
        {
            // Surrounding spaces are trimmed, so "[ Page ]" asks the value source for "Page", the
            // same as "[Page]".
            var name = m.Groups[1].Value.Trim();
            var v   = value(name);
            // The firm branding stands in only for Firm, and only when the document's own field is
            // null or empty; any other unknown marker fills empty.
            if (string.IsNullOrEmpty(v) && string.Equals(name, FirmToken, StringComparison.OrdinalIgnoreCase))
                v = FirmName();
            return v ?? "";
        });

    /// <summary>The help line — the markers a stamp's text can use.</summary>
    public static string Help()
    {
        // The four-line limit is only stated here, not enforced by this class.
        var sb = new StringBuilder("Up to 4 lines. Use ");
        sb.Append(string.Join(", ", PageNames.Select(p => $"[{p.Name}]")));
        sb.Append(", [Firm] (your firm's name) or any [field name].");
        return sb.ToString();
    }
}

namespace Studio.Imaging.Binders;

/// <summary>
/// One column of the binder index: a header, and where its text comes from.
///
/// Source is one of the built-in values (Exhibit, Bates, Date, Description, From, Pages, Form, DocID,
/// Tab) or, failing that, any other field name, which is kept as it was written.
/// </summary>
public sealed record BinderColumn(string Header, string Source)
{
    public const string Exhibit = "Exhibit";
    public const string Bates = "Bates";
    public const string Date = "Date";
    public const string Description = "Description";
    public const string From = "From";
    public const string Pages = "Pages";
    public const string Form = "Form";
    public const string DocId = "DocID";
    public const string Tab = "Tab";

    public static readonly IReadOnlyList<string> BuiltIns = [
        Exhibit, Bates, Date, Description, From, Pages, Form, DocId, Tab];

    public static readonly IReadOnlyList<BinderColumn> Defaults =
    [
        new(Exhibit, Exhibit), new(Bates, Bates), new(Date, Date), new("Description", Description),
        new(From, From), new(Pages, Pages), new(Form, Form)
    ];

    /// <summary>
    /// Reads one column per line, either "Header=Source" or just the source; text with no usable
    /// line gives the defaults.
    /// </summary>
    public static IReadOnlyList<BinderColumn> Parse(string? text)
    {
        var parts = new List<BinderColumn>();
        // Carriage returns are dropped so Windows line endings split the same as Unix ones. Null
        // text counts as empty and so gives the defaults.
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var pipe = line.IndexOf('=');
            // The split needs an '=' after at least one character. "=Date" stays whole as both
            // header and source, while "Sent on=date" gives header "Sent on" and source "Date".
            var (header, source) = pipe > 0
                ? (line[..pipe].Trim(), line[(pipe + 1)..].Trim())
                : (line, line);
            // "Header=" with nothing after it names no source, so the line is skipped.
            if (source.Length == 0) continue;
            // Built-in words are matched regardless of case; a known one is stored under its exact
            // name, so the builder's exact comparisons match.
            var known = BuiltIns.FirstOrDefault(b => b.Equals(source, StringComparison.OrdinalIgnoreCase));
            var normalized = known ?? source;
            parts.Add(new BinderColumn(header.Length > 0 ? header : source, normalized));
        }
        // Returns the shared Defaults list itself, not a copy.
        return parts.Count > 0 ? parts : Defaults;
    }

    /// <summary>
    /// Each default header equals its source, so parsing this text gives back the defaults.
    /// </summary>
    public static string DefaultText => string.Join("\n", Defaults.Select(c => c.Header));
}

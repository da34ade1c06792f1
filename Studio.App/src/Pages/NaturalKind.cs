namespace Studio.App.Pages;

/// <summary>The workspace setting that says search term reports are retired as a kind of their own: "1" counts them
/// with the processing sets rather than under Reports.</summary>
public static class NaturalKind
{
    /// <summary>The setting's key in the workspace's meta table.</summary>
    public const string XmlKey = "search_term_reports.retired";
}

using System.Text.RegularExpressions;

namespace Studio.Core.ErrorReports;

/// <summary>
/// Takes the user's own data out of a report's text: file and folder paths, workspace names,
/// email addresses, document numbers, and the Windows user and computer names.
/// </summary>
public sealed partial class ErrorScrubber
{
    private readonly List<string> _words;

    private ErrorScrubber(IEnumerable<string> words) =>
        _words = words.Where(w => w.Trim().Length > 1).Select(w => w.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(w => w.Length).ToList();

    /// <summary>A scrubber for this computer: its user and machine names, plus the workspace names given.</summary>
    public static ErrorScrubber ForThisComputer(ICollection<string> workspaces) =>
        new(workspaces.Append(Environment.UserName).Append(Environment.MachineName));

    public string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // A stack line's own source position stays ("in X.cs:line 12"), the folders before it go.
        text = WindowsPath().Replace(text, m => "<path>" + SourceFile(m.Value));
        text = UnixPath().Replace(text, m => "<path>" + SourceFile(m.Value));
        text = Email().Replace(text, "<email>");
        text = DocumentNumber().Replace(text, "<number>");
        foreach (var word in _words)
            text = Regex.Replace(text, Regex.Escape(word), "<name>", RegexOptions.IgnoreCase);
        return text;
    }

    private static string SourceFile(string path) =>
        path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? "\\" + path[(path.LastIndexOfAny(['\\', '/']) + 1)..] : "";

    [GeneratedRegex(@"(?:[A-Za-z]:\\|\\\\)[^\s""'<>|:*?]*(?:[ ][^\s""'<>|:*?\\]+\\[^\s""'<>|:*?]*)*")]
    private static partial Regex WindowsPath();

    [GeneratedRegex(@"(?<![\w.:])/(?:[^\s""'<>/]+/)+[^\s""'<>/]*")]
    private static partial Regex UnixPath();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")]
    private static partial Regex Email();

    [GeneratedRegex(@"\b[A-Za-z]{1,12}[_-]?\d{4,}\b")]
    private static partial Regex DocumentNumber();
}

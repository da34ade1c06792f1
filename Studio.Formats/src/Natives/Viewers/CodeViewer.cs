using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>Source code, scripts, settings and logs, shown as numbered lines.</summary>
internal static class CodeViewer
{
    public static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".vb", ".fs", ".java", ".kt", ".js", ".mjs", ".jsx", ".tsx", ".py", ".rb", ".php", ".pl", ".go", ".rs", ".swift",
        ".c", ".h", ".cpp", ".hpp", ".cc", ".m", ".sql", ".sh", ".bash", ".ps1", ".psm1", ".bat", ".cmd", ".vbs", ".r", ".lua",
        ".css", ".scss", ".json", ".yaml", ".yml", ".toml", ".ini", ".cfg", ".conf", ".config", ".properties", ".xml", ".xsd",
        ".xsl", ".csproj", ".sln", ".gradle", ".md", ".log", ".diff", ".patch",
    };

    public static NativeRendering Render(string path)
    {
        var (text, cut) = ViewerKit.ReadText(path);
        var body = new StringBuilder(ViewerKit.Facts(path)).Append("<div class='code'>");
        var number = 0;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            body.Append($"<div class='l'><i>{++number}</i><span>{ViewerKit.E(line)}</span></div>");
        body.Append("</div>");
        return ViewerKit.Html(Path.GetFileName(path), body.ToString(), cut ? "Only the start of this file is shown." : null);
    }
}

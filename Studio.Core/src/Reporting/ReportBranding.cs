using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Core.Reporting;

/// <summary>The letterhead and footer a report carries: firm name, logo, contact lines, accent colour.</summary>
public sealed class ReportBranding
{
    public string FirmName { get; set; } = "";
    public byte[]? Logo { get; set; }
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Website { get; set; } = "";
    public string Footer { get; set; } = "";
    /// <summary>The accent colour as "#RRGGBB".</summary>
    public string AccentColor { get; set; } = DefaultAccent;

    private const string DefaultAccent = "#3A3F45";

    /// <summary>No letterhead: reports carry only their title.</summary>
    public static ReportBranding None => new();

    public bool HasFirm => !string.IsNullOrWhiteSpace(FirmName);
    public bool HasLogo => Logo is { Length: > 0 };

    /// <summary>No firm, logo, contact lines or footer.</summary>
    public bool IsEmpty => !HasFirm && !HasLogo && ContactLines.Count == 0 && string.IsNullOrWhiteSpace(Footer);

    /// <summary>Address, phone and website, those that are filled in.</summary>
    public IReadOnlyList<string> ContactLines =>
        new[] { Address, Phone, Website }.Select(s => s?.Trim() ?? "").Where(s => s.Length > 0).ToList();

    public (int R, int G, int B) Accent => ParseColor(AccentColor) ?? ParseColor(DefaultAccent)!.Value;

    public string AccentHex => $"#{Accent.R:X2}{Accent.G:X2}{Accent.B:X2}";

    /// <summary>The logo as a data: URI for web pages, or null.</summary>
    public string? LogoDataUri => HasLogo ? $"data:image/{FormatOf(Logo!) ?? "png"};base64,{Convert.ToBase64String(Logo!)}" : null;

    /// <summary>Writes the branding to a file (JSON), to carry to another computer or share.</summary>
    public void Export(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));

    /// <summary>The branding in an exported file. Throws InvalidDataException when the file holds none.</summary>
    public static ReportBranding Import(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<ReportBranding>(File.ReadAllText(path))
                ?? throw new InvalidDataException(Path.GetFileName(path) + " holds no branding.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " isn't a branding file.");
        }
    }

    /// <summary>"#RGB" or "#RRGGBB" (the # may be left off) as its colour, or null.</summary>
    public static (int R, int G, int B)? ParseColor(string? text)
    {
        var hex = text?.Trim().TrimStart('#') ?? "";
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return null;
        return ((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    /// <summary>The scale that fits a picture inside a box without stretching it (never above 1).</summary>
    public static double FitScale(double width, double height, double boxWidth, double boxHeight) =>
        width <= 0 || height <= 0 ? 1 : Math.Min(1, Math.Min(boxWidth / width, boxHeight / height));

    /// <summary>"png", "jpeg" or "gif" from the picture's first bytes; null for anything else.</summary>
    public static string? FormatOf(byte[] bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "png",
        [0xFF, 0xD8, ..] => "jpeg",
        [0x47, 0x49, 0x46, ..] => "gif",
        _ => null
    };
}

/// <summary>The firm's own branding, kept for every workspace on this computer.</summary>
public static class FirmBranding
{
    private static ReportBranding? _cached;

    public static string FilePath => Path.Combine(AppFolders.Roaming, "Begdocs", "branding.json");

    /// <summary>Where a branding file put for everyone on this computer is found.</summary>
    public static string SharedFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Begdocs", "Branding");

    /// <summary>The firm branding as saved; with none saved, the first shared one (*.begbrand); else none.</summary>
    public static ReportBranding Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<ReportBranding>(File.ReadAllText(FilePath)) ?? ReportBranding.None;
            var shared = Directory.Exists(SharedFolder) ? Directory.EnumerateFiles(SharedFolder, "*.begbrand").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault() : null;
            return shared is null ? ReportBranding.None : ReportBranding.Import(shared);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return ReportBranding.None;
        }
    }

    /// <summary>Keeps the firm branding for every workspace on this computer.</summary>
    public static void Save(ReportBranding branding)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(branding));
        _cached = branding;
    }

    /// <summary>The firm branding, read once a run.</summary>
    public static ReportBranding Cached() => _cached ??= Load();
}

/// <summary>Which branding a workspace's reports carry.</summary>
public enum BrandingChoice { Default, Custom, None }

/// <summary>The branding a workspace's reports carry: the firm's, its own, or none.</summary>
public static partial class WorkspaceBranding
{
    private const string ChoiceKey = "branding", CustomKey = "branding.custom", ClientMatterKey = "branding.client-matter";

    /// <summary>Keeps the workspace's choice, its own branding (when given) and whether reports show the client and matter.</summary>
    public static void Save(Project project, BrandingChoice choice, ReportBranding? custom, bool showClientMatter)
    {
        project.SetMeta(ChoiceKey, choice switch { BrandingChoice.Custom => "custom", BrandingChoice.None => "none", _ => "firm" });
        if (custom != null) project.SetMeta(CustomKey, JsonSerializer.Serialize(custom));
        project.SetMeta(ClientMatterKey, showClientMatter ? "1" : "0");
    }

    public static ReportBranding Resolve(Project project)
    {
        switch (project.GetMeta(ChoiceKey))
        {
            case "none":
                return ReportBranding.None;
            case "custom" when project.GetMeta(CustomKey) is { } json:
                try { return JsonSerializer.Deserialize<ReportBranding>(json) ?? ReportBranding.None; }
                catch (JsonException) { return FirmBranding.Cached(); }
            default:
                return FirmBranding.Cached();
        }
    }
}

/// <summary>What a report is and where it came from: its title, workspace, when and by whom.</summary>
public sealed record ReportContext
{
    public string Title { get; init; } = "";
    public string Workspace { get; init; } = "";
    public DateTime RunOn { get; init; } = DateTime.Now;
    public string RunBy { get; init; } = Environment.UserName;
    public string Client { get; init; } = "";
    public string Matter { get; init; } = "";

    /// <summary>The context of a report on the project; the workspace's client and matter go with it when the workspace asks for them.</summary>
    public static ReportContext For(string title, Project project)
    {
        var info = WorkspaceBranding.ShowClientMatter(project) && Workspaces.Workspace.IsWorkspace(project) ? Workspaces.Workspace.ReadInfo(project) : null;
        return new() { Title = title, Workspace = project.Name, Client = info?.Client ?? "", Matter = info?.Matter ?? "" };
    }

    /// <summary>"Workspace: name", or empty when there's no workspace.</summary>
    public string WorkspaceLine => string.IsNullOrWhiteSpace(Workspace) ? "" : "Workspace: " + Workspace;

    /// <summary>The lines under the title: the workspace, then when and by whom.</summary>
    public IReadOnlyList<string> DetailLines
    {
        get
        {
            var lines = new List<string>();
            if (WorkspaceLine.Length > 0) lines.Add(WorkspaceLine);
            var clientMatter = string.Join("  ·  ", new[] { Client, Matter }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (clientMatter.Length > 0) lines.Add(clientMatter);
            var run = "Run " + RunOn.ToString("MMMM d, yyyy h:mm tt", CultureInfo.InvariantCulture);
            lines.Add(string.IsNullOrWhiteSpace(RunBy) ? run : run + " by " + RunBy);
            return lines;
        }
    }
}

/// <summary>The branded top and bottom of a report written as a web page or as text.</summary>
public static class HtmlReportFrame
{
    private static string E(string s) => WebUtility.HtmlEncode(s);

    /// <summary>Style rules for the letterhead, to go inside the page's &lt;style&gt;.</summary>
    public static string Style(ReportBranding branding) =>
        $".brand{{display:flex;gap:14px;align-items:center;border-bottom:2px solid {branding.AccentHex};padding-bottom:8px;margin-bottom:12px}}" +
        ".brand img{max-width:150px;max-height:48px}.brand .firm{font-weight:700}.brand .contact,.report-meta{color:#666;font-size:12px}" +
        $"h1.report-title{{color:{branding.AccentHex}}}.report-footer{{margin-top:28px;color:#666;font-size:12px;border-top:1px solid #D9DDE3;padding-top:6px}}";

    /// <summary>The letterhead, the title and the detail lines.</summary>
    public static string Header(ReportBranding branding, ReportContext context)
    {
        var sb = new StringBuilder();
        if (branding.HasLogo || branding.HasFirm || branding.ContactLines.Count > 0)
        {
            sb.Append("<div class=\"brand\">");
            if (branding.LogoDataUri is { } logo) sb.Append("<img alt=\"\" src=\"").Append(logo).Append("\">");
            sb.Append("<div>");
            if (branding.HasFirm) sb.Append("<div class=\"firm\">").Append(E(branding.FirmName.Trim())).Append("</div>");
            if (branding.ContactLines.Count > 0) sb.Append("<div class=\"contact\">").Append(E(string.Join("  ·  ", branding.ContactLines))).Append("</div>");
            sb.Append("</div></div>");
        }
        sb.Append("<h1 class=\"report-title\">").Append(E(context.Title)).Append("</h1>");
        foreach (var line in context.DetailLines) sb.Append("<div class=\"report-meta\">").Append(E(line)).Append("</div>");
        return sb.ToString();
    }

    /// <summary>The footer text, or nothing.</summary>
    public static string Footer(ReportBranding branding) =>
        string.IsNullOrWhiteSpace(branding.Footer) ? "" : "<div class=\"report-footer\">" + E(branding.Footer.Trim()) + "</div>";

    /// <summary>The same header as plain text lines.</summary>
    public static IReadOnlyList<string> TextHeader(ReportBranding branding, ReportContext context)
    {
        var lines = new List<string>();
        if (branding.HasFirm) lines.Add(branding.FirmName.Trim());
        lines.AddRange(branding.ContactLines);
        lines.Add(context.Title);
        lines.AddRange(context.DetailLines);
        lines.Add("");
        return lines;
    }
}

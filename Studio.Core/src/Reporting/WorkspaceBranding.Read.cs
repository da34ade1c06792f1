using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Core.Reporting;

/// <summary>What a workspace has saved of its report branding, as its branding page shows it.</summary>
public static partial class WorkspaceBranding
{
    public static BrandingChoice Choice(Project project) => project.GetMeta(ChoiceKey) switch
    {
        "custom" => BrandingChoice.Custom,
        "none" => BrandingChoice.None,
        _ => BrandingChoice.Default,
    };

    /// <summary>The workspace's own branding, or none where it has none saved.</summary>
    public static ReportBranding Custom(Project project)
    {
        if (project.GetMeta(CustomKey) is not { } json) return ReportBranding.None;
        try { return JsonSerializer.Deserialize<ReportBranding>(json) ?? ReportBranding.None; }
        catch (JsonException) { return ReportBranding.None; }
    }

    public static bool ShowClientMatter(Project project) => project.GetMeta(ClientMatterKey) == "1";
}

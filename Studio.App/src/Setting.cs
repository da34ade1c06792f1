using Studio.Core.Storage;

namespace Studio.App;

/// <summary>A workspace's own settings, kept in its meta table.</summary>
internal static class Setting
{
    /// <summary>The setting's value in <paramref name="project"/>, or "" when it was never set.</summary>
    public static string ValueOf(Project project, string key) => project.GetMeta(key) ?? "";
}

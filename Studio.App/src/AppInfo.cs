namespace Studio.App;

/// <summary>The app's public name.</summary>
internal static class AppInfo
{
    /// <summary>
    /// Shown to users as the product name wherever the app names itself.
    /// </summary>
    public const string Name = "Valvarex";
}

using System.Text.Json;

namespace Studio.Core;

/// <summary>
/// What an organisation's IT team has set for updates and error reports on a managed install, read
/// from update-policy.json beside the program. A null setting means the team left it to the user.
/// </summary>
public sealed class UpdatePolicy
{
    /// <summary>Where updates come from when neither the policy nor the user names a place.</summary>
    public const string DefaultFeed = "https://valvarex.com/updates/update.json";

    /// <summary>The update location the team set; the user can't change it then.</summary>
    public string? Feed { get; init; }
    public bool? CheckForUpdates { get; init; }
    public bool? AllowEarlyVersions { get; init; }
    public bool? SendErrorReports { get; init; }
    public bool? RequireSignature { get; init; }
    /// <summary>Who installers must be signed by; empty when the feed's own publisher is taken.</summary>
    public string Publisher { get; init; } = "";

    /// <summary>The user can't choose the update location: the team set one, or turned checks off.</summary>
    public bool FeedLocked => Feed is not null || CheckForUpdates == false;

    /// <summary>Where to look for updates given the user's own choice, or null when checks are turned off.</summary>
    public string? FeedFor(string? userFeed) =>
        CheckForUpdates == false ? null
        : Feed ?? (string.IsNullOrWhiteSpace(userFeed) ? DefaultFeed : userFeed.Trim());

    /// <summary>Whether early versions are offered, given the user's own choice.</summary>
    public bool EarlyFor(bool wanted) => AllowEarlyVersions != false && CheckForUpdates != false && wanted;

    /// <summary>Reads the policy file (by default update-policy.json beside the program); no file means no policy.</summary>
    public static UpdatePolicy Load(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, "update-policy.json");
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdatePolicy>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}

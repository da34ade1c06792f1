using System.Text.Json;

namespace Studio.Core;

/// <summary>One version offered by an update feed.</summary>
public sealed record UpdateInfo
{
    public required Version Version { get; init; }
    /// <summary>"stable" or "early".</summary>
    public string Channel { get; init; } = "stable";
    /// <summary>The installer's web address or path.</summary>
    public string Installer { get; init; } = "";
    /// <summary>The installer's SHA-256 in hex; empty when the feed gives none.</summary>
    public string Sha256 { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>Who the installer is signed by, as the feed says.</summary>
    public string Publisher { get; init; } = "";

    public string InstallerFileName => Installer[(Installer.LastIndexOfAny(['/', '\\']) + 1)..] is { Length: > 0 } name
        ? Uri.UnescapeDataString(name.Split('?')[0]) : $"Valvarex-{Version}.msi";
}

/// <summary>A downloaded installer whose hash or signature isn't the one expected.</summary>
public sealed class UpdateMismatchException(string message) : IOException(message);

/// <summary>
/// Asks an update feed for a newer version. A feed is update.json at a web address, or in a
/// (network) folder: <c>{"versions": [{"version": "1.4.0", "channel": "stable", "installer": "…",
/// "sha256": "…", "notes": "…", "publisher": "…"}]}</c>. A relative installer is taken from beside update.json.
/// </summary>
public static class UpdateCheck
{
    private sealed record Feed(List<UpdateInfo> Versions);

    /// <summary>A version as three parts, so 1.4 and 1.4.0 compare equal.</summary>
    public static Version Normalize(Version version) =>
        new(Math.Max(version.Major, 0), Math.Max(version.Minor, 0), Math.Max(version.Build, 0));

    public static string UserAgent(Version version) => $"Valvarex/{Normalize(version).ToString(3)}";

    /// <summary>The newest version above <paramref name="current"/> on the feed (early ones only when asked), or null.</summary>
    /// <exception cref="IOException">The feed couldn't be reached or read.</exception>
    public static async Task<UpdateInfo?> CheckAsync(string feed, Version current, CancellationToken cancel = default,
        HttpMessageHandler? handler = null, bool early = false)
    {
        var (text, location) = await ReadAsync(feed, current, handler, cancel);
        Feed? parsed;
        try { parsed = JsonSerializer.Deserialize<Feed>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch (JsonException ex) { throw new IOException("The update feed isn't readable: " + ex.Message, ex); }
        var now = Normalize(current);
        return parsed?.Versions
            .Where(v => v.Channel.Equals("stable", StringComparison.OrdinalIgnoreCase)
                        || early && v.Channel.Equals("early", StringComparison.OrdinalIgnoreCase))
            .Where(v => Normalize(v.Version) > now)
            .OrderByDescending(v => Normalize(v.Version))
            .Select(v => v with { Installer = Resolve(location, v.Installer) })
            .FirstOrDefault();
    }

    private static async Task<(string Text, string Location)> ReadAsync(string feed, Version current, HttpMessageHandler? handler, CancellationToken cancel)
    {
        try
        {
            if (Uri.TryCreate(feed, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using var client = Client(handler, current);
                return (await client.GetStringAsync(uri, cancel), uri.ToString());
            }
            var file = Directory.Exists(feed) ? Path.Combine(feed, "update.json") : feed;
            return (await File.ReadAllTextAsync(file, cancel), file);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
        {
            throw new IOException(ex.Message, ex);
        }
    }

    /// <summary>An installer named relative to update.json is taken from beside it.</summary>
    private static string Resolve(string location, string installer) =>
        installer.Length == 0 || Uri.TryCreate(installer, UriKind.Absolute, out _) || Path.IsPathRooted(installer) ? installer
        : Uri.TryCreate(location, UriKind.Absolute, out var at) && !at.IsFile ? new Uri(at, installer).ToString()
        : Path.Combine(Path.GetDirectoryName(location) ?? "", installer);

    internal static HttpClient Client(HttpMessageHandler? handler, Version current)
    {
        var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        client.DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgent(current));
        return client;
    }
}

namespace Studio.Relativity.Connections;

/// <summary>
/// An editable Relativity connection entered by the user.
/// </summary>
/// <remarks>
/// Which sign-in it uses is its own setting. The client secret and the password are saved protected by <see cref="ConnectionStore"/>.
/// </remarks>
public sealed class ConnectionProfile
{
    public required string Name { get; set; }

    public required string Host { get; set; }

    public RelativityPlatform Platform { get; set; } = RelativityPlatform.RelativityOne;

    public RelativityAuthKind Auth { get; set; } = RelativityAuthKind.ClientCredentials;

    /// <summary>
    /// The plain client ID, which is not a credential; the secret is saved protected by <see cref="ConnectionStore"/>.
    /// </summary>
    public string ClientId { get; set; } = "";

    /// <summary>
    /// The OAuth2 client secret.
    /// </summary>
    /// <remarks>
    /// Held in plain text only in memory. <see cref="ConnectionStore"/> saves it protected and fills it in again when it reads the connection.
    /// </remarks>
    public string? ClientSecret { get; set; }

    public string? UserName { get; set; }

    /// <summary>
    /// The Relativity password.
    /// </summary>
    /// <remarks>
    /// As <see cref="ClientSecret"/>: plain only in memory, saved protected.
    /// </remarks>
    public string? Password { get; set; }

    /// <summary>
    /// Whether the saved secret exists but couldn't be unlocked — most often because the settings were written by a different Windows account.
    /// </summary>
    public bool SecretNeedsReentry { get; internal set; }

    /// <summary>
    /// An optional separate address for the Relativity web services, for when those are hosted elsewhere.
    /// </summary>
    public string? ApiAddress { get; set; }

    /// <summary>
    /// An optional separate address for the browser sign-in page, for when it isn't where the REST path puts it.
    /// </summary>
    public string? SignInAddress { get; set; }

    /// <summary>
    /// The normalised root of the instance, with no trailing slash and no Relativity path — just the address of the instance.
    /// </summary>
    public string BaseUrl => NormalizeHost(Host);

    /// <summary>
    /// What is missing before the connection can be saved or used, as plain sentences.
    /// </summary>
    public List<string> Validate()
    {
        // This returns an empty list when the connection is ready. Every problem found is listed,
        // not only the first.
        List<string> missing = [];
        if (string.IsNullOrWhiteSpace(Name)) missing.Add("Give the connection a name.");

        if (string.IsNullOrWhiteSpace(Host))
            missing.Add("Enter the Relativity address, for example https://yourfirm.relativity.one.");
        else if (!TryNormalizeHost(Host, out _))
            missing.Add("“" + Host + "” isn't a web address. Enter it like https://yourfirm.relativity.one.");

        // An empty API or sign-in address is allowed and means none. Only a filled-in one has to
        // parse.
        if (!string.IsNullOrWhiteSpace(ApiAddress) && !TryNormalizeHost(ApiAddress!, out _))
            missing.Add("“" + ApiAddress + "” isn't a web address for the web services.");

        if (!string.IsNullOrWhiteSpace(SignInAddress) && !TryNormalizeHost(SignInAddress!, out _))
            missing.Add("“" + SignInAddress + "” isn't a web address for sign-in.");

        if (Auth == RelativityAuthKind.ClientCredentials)
        {
            if (string.IsNullOrWhiteSpace(ClientId))
                missing.Add("Enter the OAuth2 client ID from Relativity.");

            // The secret is checked with IsNullOrEmpty, not IsNullOrWhiteSpace, so a secret made
            // of spaces passes.
            if (string.IsNullOrEmpty(ClientSecret))
                missing.Add(SecretNeedsReentry
                    ? "The saved client secret can't be unlocked on this Windows account. Enter it again."
                    : "Enter the OAuth2 client secret.");
        }

        // Browser sign-in needs a client ID but no secret or password.
        if (Auth == RelativityAuthKind.Browser && string.IsNullOrWhiteSpace(ClientId))
            missing.Add("Enter the client ID of the browser sign-in client your Relativity admin set up.");

        if (Auth == RelativityAuthKind.Password)
        {
            if (string.IsNullOrWhiteSpace(UserName)) missing.Add("Enter the Relativity user name.");
            if (string.IsNullOrEmpty(Password))
                missing.Add(SecretNeedsReentry
                    ? "The saved password can't be unlocked on this Windows account. Enter it again."
                    : "Enter the Relativity password.");
        }

        return missing;
    }

    /// <summary>
    /// An independent copy, for editing without changing the saved connection until it's saved.
    /// </summary>
    public ConnectionProfile Clone() => (ConnectionProfile)MemberwiseClone();

    public override string ToString() => Name + " (" + Host + ")";

    /// <summary>
    /// Turns anything the user might paste into the host — a bare address, one with a path, or with no scheme — into the instance root.
    /// </summary>
    /// <remarks>
    /// A path given by accident (including the API path) is dropped rather than joined on.
    /// </remarks>
    /// <returns>The root with no trailing slash.</returns>
    public static string NormalizeHost(string host) =>
        TryNormalizeHost(host, out string result) ? result : throw new ArgumentException("“" + host + "” isn't a web address.");

    /// <param name="host">What the user typed.</param>
    /// <param name="baseUrl">The root, when it's a web address.</param>
    public static bool TryNormalizeHost(string? host, out string baseUrl)
    {
        baseUrl = "";
        if (string.IsNullOrWhiteSpace(host)) return false;

        string text = host!.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return false;
        // This rejects absolute addresses that have a scheme but no host.
        if (string.IsNullOrEmpty(uri.Host)) return false;

        string path = uri.AbsolutePath.TrimEnd('/');
        foreach (string suffix in s_apiSuffixes)
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                path = path[..^suffix.Length];
                // Only one suffix is removed. The list is ordered longest first, so "/Relativity"
                // doesn't strip part of "/Relativity.Rest" and leave ".Rest".
                break;
            }

        // Whatever is from the first "/Relativity/" segment on is taken to be an application path.
        int relativity = path.IndexOf("/Relativity/", StringComparison.OrdinalIgnoreCase);
        if (relativity >= 0) path = path[..relativity];

        // GetLeftPart keeps the scheme, host and any non-default port, and drops the query and
        // fragment. An empty path leaves no trailing slash.
        baseUrl = uri.GetLeftPart(UriPartial.Authority) + path.TrimEnd('/');
        return true;
    }

    /// <summary>
    /// The order matters; see the loop above.
    /// </summary>
    private static readonly string[] s_apiSuffixes = ["/Relativity.REST/api", "/Relativity.Rest", "/Relativity"];
}

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using Studio.Relativity.Http;

namespace Studio.Relativity.Connections;

/// <summary>
/// Signs in through Relativity's own sign-in page. The page runs the Implicit grant and sends the browser back to an address that is never served.
/// </summary>
/// <remarks>
/// <para>
/// The sign-in happens in <see cref="Handler"/>'s browser. It navigates to Relativity's page, waits for the browser to be sent to
/// <see cref="RedirectUrl"/>, and the token is read out of that address with <see cref="ReadRedirect"/>.
/// </para>
/// <para>
/// Tokens are kept per host and client ID, so later requests reuse them until shortly before they expire.
/// </para>
/// </remarks>
public static class BrowserSignIn
{
    /// <summary>
    /// The address Relativity sends the sign-in answer back to.
    /// </summary>
    /// <remarks>
    /// Nothing serves this address. The browser is stopped when it gets there, and the answer is read from the address itself.
    /// </remarks>
    public const string RedirectUrl = "http://relativityimplicit/";

    /// <summary>
    /// Set by the app that can show Relativity's sign-in page in a browser. It gives back the sign-in answer, or null when the sign-in is cancelled.
    /// </summary>
    public static Func<BrowserSignInRequest, CancellationToken, Task<BrowserSignInResult>>? Handler { get; set; }

    /// <summary>
    /// The address the browser is sent to, on the connection's sign-in address when one is filled in.
    /// </summary>
    public static Uri SignInPage(ConnectionProfile profile, string state) => new(
        (ConnectionProfile.TryNormalizeHost(profile.SignInAddress, out var signIn) ? signIn : profile.BaseUrl)
        + "/Relativity/Identity/connect/authorize?"
        + string.Join(
            "&",
            "client_id=" + Uri.EscapeDataString(profile.ClientId.Trim()),
            "response_type=token",
            "scope=SystemUserInfo",
            "redirect_uri=" + Uri.EscapeDataString(RedirectUrl),
            "state=" + Uri.EscapeDataString(state)
        )
    );

    /// <summary>
    /// Whether the browser has landed on the address the sign-in answer is sent back to.
    /// </summary>
    /// <remarks>
    /// Only the host is compared with the host of <see cref="RedirectUrl"/>.
    /// </remarks>
    public static bool IsRedirect(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out Uri? u) && u.Host.Equals(new Uri(RedirectUrl).Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the answer out of the address the browser was sent back to.
    /// </summary>
    /// <remarks>
    /// The answer is read from whatever comes after the first <c>#</c> or <c>?</c>.
    /// </remarks>
    public static BrowserSignInResult ReadRedirect(string uri, string state)
    {
        // A fragment after "#" wins only when it comes before any "?"; a redirect carrying both is
        // read from whichever mark is first.
        int mark = uri.IndexOfAny(['#', '?']);
        Dictionary<string, string> answer = new(StringComparer.OrdinalIgnoreCase);
        if (mark >= 0)
            foreach (string pair in uri[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int cut = pair.IndexOf('=');
                // A bare key with no "=" is kept with an empty value. A later duplicate key
                // overwrites an earlier one, and keys match without regard to case.
                answer[Uri.UnescapeDataString(cut < 0 ? pair : pair[..cut])] = cut < 0 ? "" : Uri.UnescapeDataString(pair[(cut + 1)..].Replace('+', ' '));
            }

        // Turned away on Relativity's page — by Cancel, or by being told the client can't be used for it — rather than by failing to undo an address.
        if (answer.TryGetValue("error", out string? error))
            throw new RelativityException(
                error switch
                {
                    "access_denied"                 => "The sign-in was turned down or cancelled on Relativity's page.",
                    "unauthorized_client" or "invalid_client" =>
                        "Relativity doesn't accept this client ID for sign-in through its page. "
                        + "Ask your Relativity admin for an Implicit client with the redirect address " + RedirectUrl + ".",
                    _ => "Relativity's sign-in page reported a problem."
                },
                answer.GetValueOrDefault("error_description") is { } why ? error + ": " + why : error
            );

        // A missing state counts as a mismatch. The check runs after the error branch, so an error
        // answer is reported even when its state is wrong.
        if (!answer.TryGetValue("state", out string? returned) || returned != state)
            throw new RelativityException(
                "The sign-in answer didn't match this request, so it wasn't used. Try again.",
                "state mismatch"
            );

        // An empty token is treated the same as a missing one.
        if (!answer.TryGetValue("access_token", out string? token) || token.Length == 0)
            throw new RelativityException(
                "Relativity's sign-in page finished but didn't hand back a sign-in token.",
                "no access_token in the redirect"
            );

        // With no expires_in, or one that doesn't parse with invariant culture, the token is taken
        // to last 36,000 seconds (10 hours).
        double seconds = answer.TryGetValue("expires_in", out string? sec) && double.TryParse(sec, System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 36_000;
        // The lifetime is never under 60 seconds, so a reported "expires_in=5" is stored as one
        // minute.
        return new BrowserSignInResult(token, TimeSpan.FromSeconds(Math.Max(60, seconds)));
    }

    // Signed-in sessions, per host and client, reused until close to when their token stops being valid.
    private static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> Sessions = new(StringComparer.OrdinalIgnoreCase);

    // Taken across the sign-in, so two calls that find no session don't each open the sign-in page.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static string Key(ConnectionProfile p) => p.BaseUrl + "|" + p.ClientId.Trim();

    /// <summary>
    /// A sign-in token for <paramref name="profile"/>, asking Relativity's page for one if there isn't a usable one already.
    /// </summary>
    internal static async Task<(string Token, TimeSpan Lifetime)> GetAsync(ConnectionProfile profile, TimeProvider time, CancellationToken cancel)
    {
        // The gate is taken before the session check, so a second caller waits and then finds the
        // first caller's token instead of opening the page again.
        await Gate.WaitAsync(cancel);
        try
        {
            DateTimeOffset now = time.GetUtcNow();
            // A session is reused only while more than two minutes remain. With a 60-second
            // lifetime it is never reused, and each call signs in again.
            if (Sessions.TryGetValue(Key(profile), out (string Token, DateTimeOffset Expires) kept) && kept.Expires - TimeSpan.FromMinutes(2) > now)
                return (kept.Token, kept.Expires - now);

            // Handler is read once into a local, so a change made during the sign-in doesn't
            // affect this call.
            Func<BrowserSignInRequest, CancellationToken, Task<BrowserSignInResult>>? handler = Handler;
            if (handler is null)
                throw new RelativityException(
                    "“" + profile.Name + "” signs in through Relativity's web page, which only the Begdocs app can show. "
                    + "Use it from the app, or use a connection with a client ID and secret here."
                );

            // A new state is made for every sign-in. ReadRedirect turns away an answer that
            // doesn't carry it.
            string state = Guid.NewGuid().ToString("N");
            BrowserSignInResult result = await handler(
                new BrowserSignInRequest(profile.Name, new Uri(profile.BaseUrl).Host, SignInPage(profile, state), RedirectUrl, state),
                cancel
            ) ?? throw new RelativityException("Sign-in was cancelled.", null, HttpStatusCode.Unauthorized);

            // A sign-in token's life is stated when it is issued; sessions are reused until a little short of it.
            Sessions[Key(profile)] = (result.AccessToken, time.GetUtcNow() + result.Lifetime);
            // The lifetime as issued is returned, not the time left, which is the same at this
            // moment.
            return (result.AccessToken, result.Lifetime);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Forgets the signed-in session for <paramref name="profile"/>, so the next request asks for sign-in afresh.
    /// </summary>
    public static void Forget(ConnectionProfile profile) => Sessions.TryRemove(Key(profile), out _);
}

/// <summary>
/// The token read from a finished sign-in on Relativity's page, and how long it stays valid.
/// </summary>
public sealed record BrowserSignInResult(string AccessToken, TimeSpan Lifetime);

/// <summary>
/// Asks the app that owns the browser to sign in to a Relativity connection through Relativity's own sign-in page.
/// </summary>
/// <param name="ConnectionName">The name of the connection being signed in to.</param>
/// <param name="Host">The host of the connection.</param>
/// <param name="SignInPage">The address to send the browser to — Relativity's own sign-in page.</param>
/// <param name="RedirectUrl">
/// The address Relativity is asked to send the browser back to. It is not served by anything; the token is read out of it when the browser is
/// sent there.
/// </param>
/// <param name="State">Ties the answer back to this request — Relativity returns it on the redirect address.</param>
public sealed record BrowserSignInRequest(
    string ConnectionName,
    string Host,
    Uri SignInPage,
    string RedirectUrl,
    string State
);

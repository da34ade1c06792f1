using System.Collections.Concurrent;
using System.Net;
using Studio.Relativity.Http;

namespace Studio.Relativity.Connections;

/// <summary>
/// Asks for the request that signs in to Relativity. The engine builds the request — where to go, which
/// address proves the session, how to check the cookies work — and the shell does the signing in and
/// hands back the session's cookies.
/// </summary>
/// <param name="ConnectionName">Shown on the sign-in window, so the person can tell which server is asking.</param>
/// <param name="Host">The server's host, kept on its own so a page cannot be mistaken for Relativity by containing its name.</param>
/// <param name="LoginPage">Where to send the person.</param>
/// <param name="ApiAddress">The address that proves a session works.</param>
/// <param name="CookiesWork">Checks whether a cookie header is a working session.</param>
public sealed record WebLoginRequest(
    string ConnectionName, string Host, Uri LoginPage, Uri ApiAddress,
    Func<string, CancellationToken, Task<bool>> CookiesWork);

/// <summary>
/// Signs in to an instance with no client ID and secret, through Relativity's own login page.
/// </summary>
public static class WebLogin
{
    /// <summary>
    /// Keyed by base URL, ignoring case, so one server reached under differently cased addresses
    /// shares one session.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Session> Sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one sign-in window be open at a time, across every instance.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Shows the person a sign-in window for an instance and hands back the cookie header of the
    /// signed-in session, or null when sign-in was cancelled.
    ///
    /// The engine cannot show a window, so this is wired where one exists — the desktop app. Left
    /// unwired, signing in this way fails.
    /// </summary>
    public static Func<WebLoginRequest, CancellationToken, Task<string>>? Handler { get; set; }

    /// <summary>The page Studio opens on a person's behalf.</summary>
    public static Uri LoginPage(ConnectionProfile profile) => new Uri(profile.BaseUrl + "/Relativity/");

    /// <summary>Where the session is checked.</summary>
    internal const string ProbePath = "/Relativity.Rest/api/Relativity.ObjectManager/v1/workspace/-1/object/query";

    /// <summary>
    /// Asks for one workspace. An answer from Relativity, rather than its login page, shows the session
    /// is signed in.
    /// </summary>
    internal const string ProbeBody = """
        {"request":{"objectType":{"Name":"Workspace"},"fields":[{"Name":"Name"}],"condition":""},"start":1,"length":1}
        """;

    /// <summary>
    /// Signs in to an instance for this session. The person is asked once: the session is kept, and
    /// later logins reuse it.
    /// </summary>
    internal static async Task<Session> GetAsync(
        ConnectionProfile profile, Func<string, CancellationToken, Task<bool>> cookiesWork,
        CancellationToken cancel)
    {
        // Fast path without the gate, so a held session never waits behind another instance's
        // sign-in.
        if (Sessions.TryGetValue(profile.BaseUrl, out var held)) return held;

        // The wait honours the token, so a cancelled caller throws here and never reaches the
        // release below.
        await Gate.WaitAsync(cancel);
        try
        {
            // A person on two pages must not trigger two sign-ins.
            if (Sessions.TryGetValue(profile.BaseUrl, out held)) return held;

            // Checked only when a session is missing, so held sessions keep working without a
            // handler.
            var signIn = Handler
                ?? throw new RelativityException($"“{profile.Name}” signs in through Relativity's login page, which only the Valvarex app can show. Use it from the app, or use a connection with a client ID and secret here.");
            // A null cookie header means cancelled, which surfaces as Unauthorized so callers
            // treat it like a refused login.
            var signedIn = await signIn(
                new WebLoginRequest(profile.Name, new Uri(profile.BaseUrl).Host, LoginPage(profile), new Uri(profile.BaseUrl + ProbePath), cookiesWork), cancel)
                ?? throw new RelativityException("Sign-in was cancelled.", null, System.Net.HttpStatusCode.Unauthorized);
            var session = new Session(signedIn);
            // Stored only after sign-in succeeds, so a failed or cancelled attempt leaves nothing
            // behind and the next call asks again.
            Sessions[profile.BaseUrl] = session;
            return session;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>The session this instance is signed in by, without asking for one.</summary>
    internal static Session? Held(ConnectionProfile profile) =>
        Sessions.GetValueOrDefault(profile.BaseUrl);

    /// <summary>
    /// Lets an instance forget its session — when the one it holds has stopped working, so that the next
    /// person to use it is asked to sign in again rather than shown an error.
    /// </summary>
    public static void Forget(ConnectionProfile profile) => Sessions.TryRemove(profile.BaseUrl, out _);

    /// <summary>
    /// The cookies of one signed-in session, as a Cookie header and back.
    /// </summary>
    internal sealed class Session
    {
        private readonly Dictionary<string, string> _cookies = new(StringComparer.Ordinal);
        private readonly Lock _lock = new();

        /// <summary>
        /// Parses "a=1; b=2"; pieces with no name before the equals sign are dropped, and a
        /// repeated name keeps its last value.
        /// </summary>
        public Session(string cookieHeader)
        {
            foreach (var pair in cookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var equal = pair.IndexOf('=');
                if (equal > 0) _cookies[pair[..equal].Trim()] = pair[(equal + 1)..].Trim();
            }
        }

        /// <summary>Every cookie held, as the one header a browser sends.</summary>
        public string Header()
        {
            using var _ = _lock.EnterScope();
            // The lock keeps Update from changing the dictionary while it is being read.
            return string.Join("; ", _cookies.Select(c => $"{c.Key}={c.Value}"));
        }

        /// <summary>
        /// Takes in the cookies a response set, and lets a cookie that declares itself expired take its
        /// name out of the session.
        /// </summary>
        public void Update(IEnumerable<string> setCookies, DateTimeOffset now)
        {
            using var _ = _lock.EnterScope();
            foreach (var declaration in setCookies)
            {
                // The first piece is name=value; the rest are attributes such as Path, Max-Age or
                // Expires.
                var attributes = declaration.Split(';', StringSplitOptions.TrimEntries);
                var equal = attributes[0].IndexOf('=');
                // A declaration with no name is ignored rather than stored under an empty name.
                if (equal <= 0) continue;

                var name = attributes[0][..equal].Trim();
                var value = attributes[0][(equal + 1)..].Trim();
                // An empty value counts as a deletion, as does a Max-Age of zero or less or an
                // Expires at or before now.
                var expired = value.Length == 0;
                foreach (var attribute in attributes.Skip(1))
                {
                    if (attribute.StartsWith("max-age=", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(attribute[8..], System.Globalization.CultureInfo.InvariantCulture, out var age)
                        && age <= 0) expired = true;
                    if (attribute.StartsWith("expires=", StringComparison.OrdinalIgnoreCase)
                        && DateTimeOffset.TryParse(attribute[8..], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
                        && at <= now) expired = true;
                }

                // Removing a name that is not held does nothing, so an expiry for an unknown
                // cookie is harmless.
                if (expired) _cookies.Remove(name);
                else _cookies[name] = value;
            }
        }
    }
}

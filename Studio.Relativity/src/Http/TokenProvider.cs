using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Studio.Relativity.Connections;

namespace Studio.Relativity.Http;

/// <summary>Signs in with OAuth2 client credentials and holds the token until it's close to expiring.</summary>
internal sealed class TokenProvider
{
    internal const string TokenPath = "/Relativity/Identity/connect/token";

    private readonly RelativityHttp _http;
    private readonly ConnectionProfile _profile;
    private readonly TimeProvider _time;
    private readonly RelativityClientOptions _options;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    private DateTimeOffset _renewAt;

    public TokenProvider(RelativityHttp http, ConnectionProfile profile, TimeProvider time, RelativityClientOptions options)
    {
        _http = http;
        _profile = profile;
        _time = time;
        _options = options;
    }

    /// <summary>How many times this provider has signed in. The tests look at it to see that a cached token really was reused.</summary>
    public int FetchCount { get; private set; }

    public async Task<string> GetTokenAsync(CancellationToken cancel)
    {
        // Checked once without the lock — it's what keeps this cheap when paging a few thousand results.
        var cached = _token;
        // The unlocked read is only a fast path; a stale or null value just falls through to the
        // locked check below, so nothing is returned that hasn't passed the time test.
        if (cached is not null && _time.GetUtcNow() < _renewAt) return cached;

        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            var recheck = _token;
            // Without this second check every caller queued behind a sign-in would sign in again
            // once it got the lock.
            if (recheck is not null && _time.GetUtcNow() < _renewAt) return recheck;   // another waiter signed in while we waited

            var (token, lifetime) = await FetchAsync(cancel).ConfigureAwait(false);
            // Renew with whichever is smaller: the configured margin, or half the lifetime the server actually gave us. Otherwise a
            // token paid for with more than the margin of its life left would be signed in again before every single request.
            var margin = TimeSpan.FromTicks(Math.Min(_options.TokenRefreshMargin.Ticks, lifetime.Ticks / 2));
            // The token is stored before _renewAt is moved, and both under the lock; a fast-path
            // reader that sees the new token with the old time simply falls into the lock.
            _token = token;
            _renewAt = _time.GetUtcNow() + lifetime - margin;
            FetchCount++;
            return token;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Attaches the header the connection signs in with — a token, a login cookie, or login details.</summary>
    /// <remarks>
    /// Login-page sign-in sends the account's login cookie. Every other kind of sign-in, browser sign-in included, sends a bearer token.
    /// </remarks>
    public async Task ApplyAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        switch (_profile.Auth)
        {
            case RelativityAuthKind.Password:
                // Login details are checked on every request here, since no token is fetched that
                // would check them once.
                var problems = _profile.Validate();
                if (problems.Count > 0) throw new RelativityException(string.Join(" ", problems), detail: null, status: null);
                // Only the user name is trimmed; the password goes as typed, since spaces can be
                // part of it.
                var credentials = Encoding.UTF8.GetBytes(_profile.UserName.Trim() + ":" + _profile.Password);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
                break;

            case RelativityAuthKind.WebLogin:
                var session = await WebLogin.GetAsync(_profile, _http.CookiesWorkAsync, cancel).ConfigureAwait(false);
                // Removed first because TryAddWithoutValidation adds alongside an existing Cookie
                // header rather than replacing it, and a retried request would carry two.
                request.Headers.Remove("Cookie");
                request.Headers.TryAddWithoutValidation("Cookie", session.Header());
                break;

            default:
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync(cancel).ConfigureAwait(false));
                break;
        }
    }

    /// <summary>Signs in up front, so a sign-in that doesn't work shows up before any request is sent.</summary>
    public Task EnsureSignedInAsync(CancellationToken cancel) => ApplyAsync(new HttpRequestMessage(), cancel);

    /// <summary>Takes note of cookies the server sent back, so later requests carry them.</summary>
    /// <remarks>
    /// Only login-page sign-in keeps cookies. It answers with the cookies the account's own sign-in uses, and the next request
    /// has to carry them, or the server doesn't know who's signed in and sends it back to the login page.
    /// </remarks>
    public void Remember(HttpResponseMessage response)
    {
        if (_profile.Auth != RelativityAuthKind.WebLogin) return;
        if (!response.Headers.TryGetValues("Set-Cookie", out var cookies)) return;

        // Held may return null when no login session is held yet, in which case the cookies are
        // dropped.
        WebLogin.Held(_profile)?.Update(cookies, _time.GetUtcNow());
    }

    /// <summary>Throws away the held identity, so the next request signs in again — used when the server says it isn't valid any more.</summary>
    public void Invalidate()
    {
        // Clearing the token alone is enough for client credentials, because the next
        // GetTokenAsync sees null and fetches; _renewAt needn't change.
        _token = null;
        if (_profile.Auth == RelativityAuthKind.Browser) BrowserSignIn.Forget(_profile);
        if (_profile.Auth == RelativityAuthKind.WebLogin) WebLogin.Forget(_profile);
    }

    private async Task<(string Token, TimeSpan Lifetime)> FetchAsync(CancellationToken cancel)
    {
        var problems = _profile.Validate();
        if (problems.Count > 0) throw new RelativityException(string.Join(" ", problems), detail: null, status: null);

        // Browser sign-in is renewed in the same place, so a token about to run out is traded for a new one without anything
        // else having to know how it was got.
        if (_profile.Auth == RelativityAuthKind.Browser)
        {
            return await BrowserSignIn.GetAsync(_profile, _time, cancel).ConfigureAwait(false);
        }

        var form = new List<KeyValuePair<string, string>>
        {
            new("client_id", _profile.ClientId.Trim()),
            new("scope", "SystemUserInfo"),
            new("grant_type", "client_credentials"),
            new("client_secret", _profile.ClientSecret),
        };

        // attachAuth is false so the sign-in request doesn't itself ask this provider for a token,
        // which would wait on the lock it already holds.
        using var response = await _http.SendAsync(() => new HttpRequestMessage(HttpMethod.Post, _http.Url(TokenPath))
        {
            Content = new FormUrlEncodedContent(form),
        }, authenticate: false, action: "sign in to Relativity", cancel).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var json = TryParse(body);
            var error = json?["error"]?.GetValue<string>();
            var description = json?["error_description"]?.GetValue<string>();
            // Example: a 401 with error "invalid_client" and no description gives "HTTP 401:
            // invalid_client".
            var detail = $"HTTP {(int)response.StatusCode}" + (error is null ? "" : $": {error}") + (description is null ? "" : $" ({description})");
            throw new RelativityException(
                response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "Relativity didn't accept the sign-in. Check the client ID and secret, and that the OAuth2 client is enabled."
                    : response.StatusCode == HttpStatusCode.NotFound
                        ? "Relativity's sign-in service wasn't found at this address. Check the host address."
                        : "Relativity's sign-in service had a problem. Try again in a few minutes.",
                detail: detail,
                status: response.StatusCode);
        }

        var parsed = TryParse(body);
        var token = parsed?["access_token"]?.GetValue<string>();
        if (string.IsNullOrEmpty(token))
        {
            throw new RelativityException("Relativity's sign-in service answered, but didn't send a sign-in token. Check the host address.", "The token response had no access_token.", status: null);
        }
        // A missing or non-numeric expires_in falls back to one hour.
        var seconds = parsed?["expires_in"] is JsonValue value && value.TryGetValue<double>(out var s) ? s : 3600;
        // Clamped to at least one second so a zero or negative lifetime can't set the renewal time
        // in the past on every fetch.
        return (token, TimeSpan.FromSeconds(Math.Max(1, seconds)));
    }

    private static JsonNode? TryParse(string? text)
    {
        // Empty bodies and non-JSON error pages both give null, so the error path above still
        // builds a message.
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }
}

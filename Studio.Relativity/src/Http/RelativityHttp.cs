using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Studio.Relativity.Connections;

namespace Studio.Relativity.Http;

// The one door every call to Relativity goes through.
//
// It sends the API's anti-forgery header on every request, because Relativity rejects the ones that don't carry it.
// Sign-in endpoints can live on a different host from the rest of the API, so the connection carries up to three
// addresses and this class knows which call belongs to which.
internal sealed partial class RelativityHttp : IDisposable
{
    // The name of the anti-forgery header. The value sent alongside it is a dash; it only has to be non-empty.
    internal const string CsrfHeader = "X-CSRF-Header";

    private readonly HttpClient _client;
    private readonly RelativityClientOptions _options;
    private readonly TimeProvider _time;
    private readonly string _baseUrl;
    private readonly string? _apiUrl;
    private readonly string? _signInUrl;

    public RelativityHttp(ConnectionProfile profile, HttpMessageHandler? handler, RelativityClientOptions options, TimeProvider time)
    {
        _options = options;
        _time = time;
        _baseUrl = profile.BaseUrl;
        // Throws when BaseUrl isn't an absolute URI, so a bad profile fails at construction.
        Host = new Uri(_baseUrl).Host;
        // An API or sign-in address that is blank or doesn't normalise is ignored, and those calls
        // go to the base URL instead.
        if (!string.IsNullOrWhiteSpace(profile.ApiAddress) && ConnectionProfile.TryNormalizeHost(profile.ApiAddress, out var api))
        {
            _apiUrl = api;
        }
        if (!string.IsNullOrWhiteSpace(profile.SignInAddress) && ConnectionProfile.TryNormalizeHost(profile.SignInAddress, out var signIn))
        {
            _signInUrl = signIn;
        }

        // Cookies are turned off so each request carries only the Cookie header it is given. A
        // handler passed in stays owned by the caller.
        _client = handler is null
            ? new HttpClient(new SocketsHttpHandler { UseCookies = false })
            : new HttpClient(handler, disposeHandler: false);
        // The client-wide timeout would cap every request, including long exports; the per-request
        // deadline comes from RequestTimeout instead.
        _client.Timeout = Timeout.InfiniteTimeSpan;    // each request carries its own deadline, composed with the caller's token

        // The token provider receives this instance, so it must be created last, once the URLs are
        // set.
        Tokens = new TokenProvider(this, profile, time, options);
    }

    public void Dispose() => _client.Dispose();

    public TokenProvider Tokens { get; }
    public string Host { get; }

    public string Url(string path)
    {
        // A path without a leading slash is accepted, so "Relativity.Rest/..." routes the same way
        // as "/Relativity.Rest/...".
        if (!path.StartsWith('/')) path = "/" + path;

        // The identity prefix is checked first; only paths under it go to the sign-in host.
        if (_signInUrl is not null && path.StartsWith("/Relativity/Identity", StringComparison.OrdinalIgnoreCase))
        {
            return _signInUrl + path;
        }
        if (_apiUrl is not null && path.StartsWith("/Relativity.Rest", StringComparison.OrdinalIgnoreCase))
        {
            return _apiUrl + path;
        }
        return _baseUrl + path;
    }

    // POST or GET a JSON body and read a JSON answer, treating an empty body as "no answer" rather than an error: some
    // of Relativity's endpoints answer 200 with nothing at all, and returning that as an empty object hides a mistake
    // that surfaces three calls later as a null where a value was expected.
    public async Task<JsonNode?> PostJsonAsync(string path, JsonNode? body, string action, CancellationToken cancel)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = JsonContent(body) },
            authenticate: true, action, cancel).ConfigureAwait(false);
        return await ReadJsonAsync(response, cancel).ConfigureAwait(false);
    }

    public async Task<JsonNode?> GetJsonAsync(string path, string action, CancellationToken cancel)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Url(path)),
            authenticate: true, action, cancel).ConfigureAwait(false);
        return await ReadJsonAsync(response, cancel).ConfigureAwait(false);
    }

    public static StringContent JsonContent(JsonNode? body)
        => new(body?.ToJsonString(JsonOptions) ?? "{}", Encoding.UTF8, "application/json");

    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        // An empty body returns null rather than an empty object, so callers see that no answer
        // came.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException ex)
        {
            // A non-JSON answer becomes a readable error, with at most 400 characters of the body
            // kept as detail.
            throw new RelativityException(
                "Relativity sent back something the app couldn't read.",
                detail: "The response wasn't JSON: " + Shorten(text), response.StatusCode, ex);
        }
    }

    /// <summary>
    /// A null naming policy keeps property names exactly as written, which matters because the
    /// API's field names are case-sensitive here.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null };

    // Whether an existing token still carries its cookies: one harmless, read-only workspace query with them.
    public async Task<bool> CookiesWorkAsync(string cookieHeader, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            Url("/Relativity.Rest/api/Relativity.ObjectManager/v1/workspace/-1/object/query"))
        {
            Content = new StringContent("{\"request\":{\"objectType\":{\"Name\":\"Workspace\"},"
                + "\"fields\":[{\"Name\":\"Name\"}],\"condition\":\"\"},\"start\":1,\"length\":1}",
                Encoding.UTF8, "application/json"),
        };
        // Sent directly, without going through SendAsync, so the header has to be added by hand.
        request.Headers.TryAddWithoutValidation(CsrfHeader, "-");
        request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(_options.RequestTimeout);
        try
        {
            // Any non-success status, including 401, reads as "cookies don't work" rather than an
            // error.
            using var response = await _client.SendAsync(request, cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !cancel.IsCancellationRequested)
        {
            return false;    // a request that died says nothing about whether the cookies work
        }
    }

    // Whether a repeat of this exact response could be expected to answer differently: a timeout, rate limiting and
    // the gateway 5xx family. A 500 is not always transient, and Relativity hands out 500s for rejected work as well as
    // for broken servers, so the body is read before deciding when that is what produced it.
    private static async Task<bool> IsRetryableAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        // These statuses are always retried without looking at the body.
        if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
        {
            return true;
        }
        if (response.StatusCode != HttpStatusCode.InternalServerError)
        {
            return false;
        }

        // A 500 that names a validation or permission failure would fail the same way again.
        var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        // Matching is by substring and case-insensitive, so any 500 whose body mentions "invalid"
        // anywhere is treated as final.
        return !body.Contains("Validation", StringComparison.OrdinalIgnoreCase)
            && !body.Contains("invalid", StringComparison.OrdinalIgnoreCase)
            && !body.Contains("PermissionDenied", StringComparison.OrdinalIgnoreCase);
    }

    // The Retry-After header, when a response carries one: a clear header beats the best guess about how loaded the
    // server is.
    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta) return delta;
        // An absolute date can already be in the past; DelayAsync clamps a negative wait to zero.
        if (header?.Date is { } date) return date - _time.GetUtcNow();
        return null;
    }

    private async Task DelayAsync(int attempt, TimeSpan? retryAfter, CancellationToken cancel)
    {
        TimeSpan wait;
        if (retryAfter is { } given)
        {
            // A server-requested wait is kept between zero and two minutes, whatever the header
            // says.
            wait = given < TimeSpan.Zero ? TimeSpan.Zero : given > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : given;
        }
        else
        {
            // Exponential backoff around a fixed base: full jitter at the cap would sometimes retry almost immediately,
            // straight back into the thing that was just refused.
            var backoff = _options.RetryDelay.Ticks * Math.Pow(2, Math.Min(attempt, 16));
            // The jitter spans 80–120% of the capped value, so a 30 s cap actually waits 24–36 s.
            wait = TimeSpan.FromTicks((long)(Math.Min(backoff, _options.MaxRetryDelay.Ticks) * (0.8 + Random.Shared.NextDouble() * 0.4)));
        }
        if (wait > TimeSpan.Zero)
        {
            // Waits on the injected TimeProvider, so tests can move time forward without actually
            // sleeping.
            await Task.Delay(wait, _time, cancel).ConfigureAwait(false);
        }
    }

    // Turns an error answer into something a person can act on, keeping the server's own words as the detail rather
    // than presenting them as the headline: they're often an exception the user can't do anything about.
    private async Task<RelativityException> ErrorAsync(HttpResponseMessage response, string action, CancellationToken cancel)
    {
        string? body = null;
        try
        {
            body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        }
        catch (HttpRequestException) { }

        var serverMessage = ServerMessage(body);
        var detail = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}" + (serverMessage is null ? "" : ": " + serverMessage);

        string message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => $"Couldn't {action}: Relativity turned down the sign-in. Check the connection's details.",
            HttpStatusCode.Forbidden => $"Couldn't {action}: the Relativity account used for this connection doesn't have permission.",
            HttpStatusCode.NotFound => $"Couldn't {action}: Relativity couldn't find it. It may have been deleted, or the host address may be wrong.",
            HttpStatusCode.TooManyRequests => $"Couldn't {action}: Relativity is busy and asked the app to slow down. Try again in a few minutes.",
            HttpStatusCode.BadRequest => $"Couldn't {action}: Relativity didn't accept the request." + (serverMessage is null ? "" : " " + Plain(serverMessage)),
            _ when (int)response.StatusCode >= 500 => $"Couldn't {action}: Relativity had a problem handling the request."
                + (serverMessage is null ? " Try again; if it keeps happening, ask your Relativity administrator." : " " + Plain(serverMessage)),
            _ => $"Couldn't {action}: Relativity answered with an error.",
        };
        return new RelativityException(message, detail, response.StatusCode);
    }

    // The message Relativity wrote for a failed call, when there is one.
    internal static string? ServerMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;

        try
        {
            if (JsonNode.Parse(body) is JsonObject o)
            {
                // The keys are tried in order, covering both the API's own error shape and
                // OAuth-style errors.
                foreach (var key in new[] { "Message", "message", "ErrorMessage", "error_description", "error" })
                {
                    if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)) return Shorten(s);
                }
            }
        }
        catch (JsonException) { }
        // A body that wasn't JSON is still plain text more often than it is a page of HTML, and when it is text a
        // person can read it, so it is worth more than a number. The check is what keeps the page of HTML out.
        return body.TrimStart().StartsWith('<') ? null : Shorten(body);
    }

    private static string Plain(string serverMessage)
    {
        var m = serverMessage.Trim();
        if (!m.EndsWith('.')) m += ".";
        return "Relativity said: " + m;
    }

    /// <summary>
    /// Cuts at 400 UTF-16 units, so a surrogate pair at the boundary can be split.
    /// </summary>
    private static string Shorten(string s) => s.Length > 400 ? s[..400] + "…" : s;
}

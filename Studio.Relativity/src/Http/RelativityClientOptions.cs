namespace Studio.Relativity.Http;

// Tuning for the Relativity client. The defaults are what the API asks for without making anyone read the API's
// documentation.
public sealed class RelativityClientOptions
{
    // How many times to retry a request that failed in a way worth repeating: a timeout, throttling, or a transient
    // server error.
    public int MaxRetries { get; set; } = 4;

    // The first retry's wait; each subsequent one roughly doubles, up to MaxRetryDelay.
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Caps the computed backoff only; a server's Retry-After is clamped separately, at two
    /// minutes.
    /// </summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    // One request, end to end.
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromMinutes(10);

    // Renew the session this long before it's due rather than while a call is in flight.
    public TimeSpan TokenRefreshMargin { get; set; } = TimeSpan.FromMinutes(5);

    // How often a running export result is asked how it's doing.
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Named as the application this client reports as.
    /// </summary>
    public string ApplicationName { get; set; } = "Begdocs";
}

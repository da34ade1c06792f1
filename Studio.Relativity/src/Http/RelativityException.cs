using System.Net;

namespace Studio.Relativity.Http;

// A failed call to Relativity: a message a person can act on, with the server's own words kept as the detail.
public sealed class RelativityException : Exception
{
    /// <summary>
    /// The message is the headline for people; the detail keeps the server's words and the HTTP
    /// status for diagnosis.
    /// </summary>
    public RelativityException(string message, string? detail = null, HttpStatusCode? status = null, Exception? inner = null)
        : base(message, inner)
    {
        Detail = detail;
        Status = status;
    }

    public string? Detail { get; }
    public HttpStatusCode? Status { get; }
}

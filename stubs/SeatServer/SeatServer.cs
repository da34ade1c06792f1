// Stand-in for the licence seat server (POST /api/seats/{checkout|heartbeat|takeover|borrow|checkin|status}),
// which can't be had here. It knows no license key, so it refuses every seat with the server's "invalid"
// answer. It is handed to SeatClient as the HttpMessageHandler the client already takes.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class SeatServer : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Post || request.RequestUri?.AbsolutePath.StartsWith("/api/seats/") != true)
            return new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };

        // A request with no key and one with a key it doesn't know are refused each in its own words.
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
        var key = body?["key"]?.GetValue<string>() ?? "";
        var answer = new JsonObject
        {
            ["ok"] = false,
            ["reason"] = "invalid",
            ["message"] = key.Length == 0 ? "No license key was sent." : "This seat server knows no license key, so it has no seat for this one.",
        };
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = new StringContent(answer.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }
}

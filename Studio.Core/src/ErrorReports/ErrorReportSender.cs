using System.Net.Http.Headers;
using System.Text;

namespace Studio.Core.ErrorReports;

/// <summary>
/// Delivers the queue's reports to the endpoint in the background, one POST of JSON each; a report
/// is deleted once the endpoint takes it, and stays queued when it can't be sent. Runs when nudged
/// and every quarter hour, and only while <c>shouldSend</c> says so.
/// </summary>
public sealed class ErrorReportSender(ErrorReportQueue queue, Uri endpoint, Func<bool> shouldSend, string userAgent,
    HttpMessageHandler? handler = null)
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(15);
    private readonly SemaphoreSlim _nudge = new(0);
    private Task? _loop;

    /// <summary>Starts the background loop once; later calls do nothing.</summary>
    public void Start()
    {
        lock (_nudge) _loop ??= Task.Run(LoopAsync);
    }

    /// <summary>Asks the loop to send now rather than at its next round.</summary>
    public void Nudge()
    {
        if (_nudge.CurrentCount == 0) _nudge.Release();
    }

    private async Task LoopAsync()
    {
        using var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        client.Timeout = TimeSpan.FromSeconds(30);
        client.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
        while (true)
        {
            if (shouldSend()) await SendAllAsync(client);
            await _nudge.WaitAsync(Every);
        }
    }

    /// <summary>Sends the waiting reports in order, stopping at the first that can't be sent.</summary>
    internal async Task SendAllAsync(HttpClient client)
    {
        foreach (var file in queue.Pending())
        {
            try
            {
                using var content = new StringContent(await File.ReadAllTextAsync(file), Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using var reply = await client.PostAsync(endpoint, content);
                if (!reply.IsSuccessStatusCode) return;
                File.Delete(file);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            {
                return;
            }
        }
    }
}

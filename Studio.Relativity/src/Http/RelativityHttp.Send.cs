using System.Net;

namespace Studio.Relativity.Http;

internal sealed partial class RelativityHttp
{
    /// <summary>
    /// Sends one request, made afresh by <paramref name="request"/> for each try, with the anti-forgery header and
    /// its own deadline; repeats it while the answer is worth repeating. An authenticated call carries the
    /// connection's sign-in, signs in again once when the server no longer takes it, and turns an error answer into
    /// a <see cref="RelativityException"/>; a sign-in call gets every answer back to read itself.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request, bool authenticate, string action, CancellationToken cancel)
    {
        var signedInAgain = false;
        for (var attempt = 0; ; attempt++)
        {
            using var message = request();
            message.Headers.TryAddWithoutValidation(CsrfHeader, "-");
            if (authenticate) await Tokens.ApplyAsync(message, cancel).ConfigureAwait(false);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(_options.RequestTimeout);
            HttpResponseMessage response;
            try
            {
                response = await _client.SendAsync(message, HttpCompletionOption.ResponseContentRead, deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !cancel.IsCancellationRequested)
            {
                if (attempt < _options.MaxRetries) { await DelayAsync(attempt, null, cancel).ConfigureAwait(false); continue; }
                if (ex is HttpRequestException) throw;
                throw new RelativityException($"Couldn't {action}: Relativity didn't answer in time.", ex.Message, null, ex);
            }

            if (authenticate) Tokens.Remember(response);
            if (response.IsSuccessStatusCode) return response;

            if (authenticate && response.StatusCode == HttpStatusCode.Unauthorized && !signedInAgain)
            {
                // A token the server stopped taking is dropped, and the request goes once more with a new one.
                signedInAgain = true;
                Tokens.Invalidate();
                response.Dispose();
                continue;
            }
            if (attempt < _options.MaxRetries && await IsRetryableAsync(response, cancel).ConfigureAwait(false))
            {
                var retryAfter = RetryAfter(response);
                response.Dispose();
                await DelayAsync(attempt, retryAfter, cancel).ConfigureAwait(false);
                continue;
            }
            if (!authenticate) return response;
            using (response) throw await ErrorAsync(response, action, cancel).ConfigureAwait(false);
        }
    }
}

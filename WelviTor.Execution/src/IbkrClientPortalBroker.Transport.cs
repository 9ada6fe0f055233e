using System.Net;
using System.Text;
using System.Text.Json;

namespace WelviTor.Execution;

public sealed partial class IbkrClientPortalBroker
{
    private const int MaximumResponseBytes = 4 * 1024 * 1024;

    /// <summary>
    /// One paced request to the local gateway. Reads fail with a typed execution error. An order
    /// mutation that may have reached the gateway fails as an ambiguous wire failure instead, so
    /// its outcome is reconciled rather than retried; a gateway 4xx answer is returned for the
    /// caller to classify.
    /// </summary>
    private async Task<JsonElement> Send(HttpMethod method, string path, object? body, bool mutation, CancellationToken token)
    {
        if (clock.GetUtcNow() < blockedUntil)
            throw mutation ? new IbkrWireFailure("IbkrRateLimited", false)
                : ExecutionProtocol.Error("RateLimit", "The IBKR gateway asked for a pause. Retry after a minute.");
        // The gateway allows about ten requests a second overall; account, order and trade
        // listings allow one request every five seconds each.
        if (lastRequest is { } previous) await Pace(previous, TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
        var endpoint = path.Split('?')[0];
        if (endpoint is "iserver/accounts" or "portfolio/accounts" or "iserver/account/orders" or "iserver/account/trades" &&
            endpointTimes.TryGetValue(endpoint, out var last))
            await Pace(last, TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
        lastRequest = endpointTimes[endpoint] = clock.GetTimestamp();
        using var request = new HttpRequestMessage(method, new Uri(options.BaseUri, path));
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw mutation ? new IbkrWireFailure("IbkrTransport", true)
                : ExecutionProtocol.Error(error is HttpRequestException ? "Transport" : "Timeout", "The IBKR gateway did not answer.");
        }
        using (response)
        {
            // The answer must come from the configured loopback authority itself.
            if (response.RequestMessage?.RequestUri is not { } origin || origin.Authority != options.BaseUri.Authority ||
                (int)response.StatusCode is >= 300 and < 400)
                throw mutation ? new IbkrWireFailure("IbkrRedirect", true) : ExecutionProtocol.Error("Redirect", "The IBKR gateway redirected the request.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                blockedUntil = clock.GetUtcNow().AddMinutes(1);
                throw mutation ? new IbkrWireFailure("IbkrRateLimited", false) : ExecutionProtocol.Error("RateLimit", "The IBKR gateway rate limit was reached.");
            }
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw mutation ? new IbkrWireFailure("IbkrAuthentication", false) : ExecutionProtocol.Error("Auth", "Authenticate the local IBKR gateway.");
            if ((int)response.StatusCode >= 500)
                throw mutation ? new IbkrWireFailure("IbkrGateway", true) : ExecutionProtocol.Error("Http", "The IBKR gateway failed the request.");
            JsonElement parsed;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[16 * 1024]; int read;
                while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
                {
                    if (buffer.Length + read > MaximumResponseBytes) throw ExecutionProtocol.Error("Limit", "The IBKR response is too large.");
                    buffer.Write(chunk, 0, read);
                }
                using var document = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
                parsed = document.RootElement.Clone();
            }
            catch (Exception error) when (mutation && error is JsonException or ExecutionException or IOException)
            {
                throw new IbkrWireFailure("IbkrAmbiguousResponse", true);
            }
            catch (JsonException) { throw Invalid("The IBKR gateway returned malformed JSON."); }
            // A rejected order comes back as a 4xx with an error body, which the order parser
            // reads as a rejection; any other 4xx read is an error.
            if (!response.IsSuccessStatusCode && !mutation)
                throw ExecutionProtocol.Error("Http", "The IBKR gateway rejected the request.");
            return parsed;
        }
    }
}

/*
 * Sends the Saxo adapter's REST requests and manages the connection state those requests read.
 * Every REST call goes through ReadJson. It checks that the URI stays under the connection root
 * over https and waits on the rate pacer. It then attaches a bearer token, refreshed through the
 * OAuth session when one exists, rejects redirects, caps the body at 8 MiB and refuses responses
 * that echo the credential. Collection walks paged results through Json and keeps each next link
 * on the same endpoint and filters. DisconnectAsync clears the shared state (connection, root,
 * pacer, credential, lifetime token) that the request paths read, so requests need a prior
 * connect. Display streaming and chart history run under their own semaphores and capture the
 * connection so they can detect a change mid-call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Globalization;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IAsyncDisposable, IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation, IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker
{
    /// <summary>
    /// Throws unless the row's AccountKey and ClientKey equal the connected ones. The connection
    /// must be set, because it is dereferenced with the null-forgiving operator.
    /// </summary>
    private void Account(JsonElement row)
    {
        if (S(row, "AccountKey") != connection!.AccountKey || S(row, "ClientKey") != connection.ClientKey)
            throw ExecutionProtocol.Error("Account", "Broker data belongs to another account.");
    }

    /// <summary>
    /// Matches the text exactly, so any other value throws, including a different letter case.
    /// </summary>
    private static OrderSide Side(JsonElement row) => S(row, "BuySell") switch
    {
        "Buy" => OrderSide.Buy,
        "Sell" => OrderSide.Sell,
        _ => throw ExecutionProtocol.Error("Response", "Invalid broker order side.")
    };
    private ExecutionConnection Connected() => connection ?? throw ExecutionProtocol.Error("State", "Connect the Saxo adapter first.");

    /// <summary>
    /// Display shutdown runs under displayGate so it cannot interleave with RefreshDisplayAsync.
    /// The cancellation token only affects waiting for that gate, and every later step runs
    /// unconditionally.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await displayGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopDisplayAsync().ConfigureAwait(false); }
        finally { displayGate.Release(); }
        // The lifetime token is cancelled before it is disposed, so in-flight requests, the
        // display stream and history calls linked to it observe cancellation.
        connectionLifetime?.Cancel();
        connectionLifetime?.Dispose();
        connectionLifetime = null;
        pacer?.Detach();
        pacer = null;
        credential = null;
        connection = null;
        root = null;
        accountId = null;
        // Cached fills, ties, verified details and conversion data are cleared so a later
        // connection starts without stale entries.
        fills.Clear();
        resolvedActivityTies.Clear();
        verifiedDetails.Clear();
        conversionPairs.Clear();
        conversionRetryAfter.Clear();
    }

    /// <summary>
    /// Disconnects before disposing the HTTP client, and passes no token, so the gate wait cannot
    /// be cancelled here.
    /// </summary>
    public async ValueTask DisposeAsync() { await DisconnectAsync().ConfigureAwait(false); client.Dispose(); }

    /// <summary>
    /// Follows __next links and collects at most 100 pages and 10,000 rows. allowEmptyNetPositions
    /// applies only to the first page, so an HTTP 204 is tolerated only for the initial request.
    /// </summary>
    private async Task<JsonElement[]> Collection(string path, CancellationToken token, bool allowEmptyNetPositions = false)
    {
        var origin = new Uri(root!, path);
        Uri? requestUri = origin;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<JsonElement>();
        var page = 0;
        // The post-increment lets pages 1 through 100 run, and a 101st pass exits to the bound
        // error below.
        while (page++ < 100)
        {
            // A URL seen before would loop forever, so a repeat throws.
            if (!seen.Add(requestUri.AbsoluteUri)) throw ExecutionProtocol.Error("Response", "Broker pagination repeated.");
            var document = await Json(HttpMethod.Get, requestUri.AbsoluteUri, null, token, false, allowEmptyNetPositions && page == 1).ConfigureAwait(false);
            var data = R(document, "Data");
            if (data.ValueKind != JsonValueKind.Array) throw ExecutionProtocol.Error("Response", "Broker collection is invalid.");
            // Clone gives each row an element independent of the page document it came from.
            rows.AddRange(data.EnumerateArray().Select(x => x.Clone()));
            if (rows.Count > 10_000) throw ExecutionProtocol.Error("Limit", "Broker collection exceeds its bound.");
            if (!document.TryGetProperty("__next", out var next) || next.ValueKind == JsonValueKind.Null)
            {
                // __count is compared with rows from all pages, so __count 250 with 200 rows
                // collected throws as truncated.
                if (document.TryGetProperty("__count", out var count) && count.GetInt64() > rows.Count) throw ExecutionProtocol.Error("Response", "Broker collection is truncated.");
                return [.. rows];
            }
            // A relative next link resolves against root, not against the current page.
            var candidate = new Uri(root!, next.GetString() ?? throw ExecutionProtocol.Error("Response", "Invalid next page."));
            // Scheme, host, port and path must match the first request, and user info and
            // fragments are refused.
            if (candidate.Scheme != origin.Scheme || candidate.Authority != origin.Authority || candidate.AbsolutePath != origin.AbsolutePath || candidate.Fragment.Length != 0 || candidate.UserInfo.Length != 0)
                throw ExecutionProtocol.Error("Redirect", "Broker pagination left its original endpoint.");
            var baseQuery = Query(origin.Query);
            var nextQuery = Query(candidate.Query);
            // Every original query parameter except the paging keys must reappear unchanged, while
            // extra keys are allowed. Origin ?AccountKey=a&$top=100 with next
            // ?AccountKey=a&$skip=100&$top=100 passes, but AccountKey=b throws.
            foreach (var pair in baseQuery.Where(p => p.Key is not ("$skip" or "$skiptoken" or "$top")))
                if (!nextQuery.TryGetValue(pair.Key, out var value) || value != pair.Value) throw ExecutionProtocol.Error("Response", "Broker pagination changed account or filters.");
            requestUri = candidate;
        }
        throw ExecutionProtocol.Error("Limit", "Broker pagination exceeded its bound.");
    }
    /// <summary>
    /// Splits on '&amp;' and on the first '=' of each item, and unescapes both sides. An item
    /// without '=' or a repeated key throws, and an empty query gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> Query(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = item.Split('=', 2);
            if (pair.Length != 2 || !result.TryAdd(Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1])))
                throw ExecutionProtocol.Error("Response", "Broker pagination query is invalid.");
        }
        return result;
    }
    /// <summary>
    /// Returns only the body and drops the status and sensitive values.
    /// </summary>
    private async Task<JsonElement> Json(HttpMethod method, string path, object? body, CancellationToken caller, bool trade = false, bool allowEmptyNetPositions = false) => (await ReadJson(method, path, body, caller, trade, allowEmptyNetPositions).ConfigureAwait(false)).Body;

    /// <summary>
    /// Mapped closes over status and failureStage, so a wrapped failure reports the HTTP status and
    /// stage reached when it was thrown.
    /// </summary>
    private async Task<SaxoJsonResponse> ReadJson(HttpMethod method, string path, object? body, CancellationToken caller, bool trade = false, bool allowEmptyNetPositions = false, Action? beforeDispatch = null, string? requestId = null)
    {
        int? status = null;
        ExecutionCommandFailureStage failureStage = ExecutionCommandFailureStage.Request;
        // Keeps an ExecutionException's code and message and wraps it with a command diagnostic.
        // Other exceptions get a reason from their type and a generic message.
        Exception Mapped(Exception exception)
        {
            var failure = exception switch
            {
                OperationCanceledException => ExecutionCommandFailureReason.Timeout,
                HttpRequestException => ExecutionCommandFailureReason.Transport,
                _ when exception is not ExecutionException && caller.IsCancellationRequested => ExecutionCommandFailureReason.Cancelled,
                _ when exception is not ExecutionException => ExecutionCommandFailureReason.InvalidResponse,
                _ => ExecutionCommandFailureReason.UnexpectedFailure
            };
            var code = exception is ExecutionException known ? known.Code : failure switch
            {
                ExecutionCommandFailureReason.Cancelled => "Cancelled",
                ExecutionCommandFailureReason.Timeout => "Timeout",
                ExecutionCommandFailureReason.Transport => "Transport",
                ExecutionCommandFailureReason.InvalidResponse => "Response",
                _ => "Unknown"
            };
            return new ExecutionException(code, exception is ExecutionException described ? described.Message : "The broker request did not complete.", exception) { CommandDiagnostic = new(Provider, failureStage, failure, HttpStatusCode: status) };
        }
        // Connection and account id are captured before any await, so the sensitive values
        // returned match this request even if a disconnect clears the fields meanwhile.
        var requestConnection = Connected();
        var requestAccountId = accountId;
        var uri = new Uri(root!, path);
        // A path that is an absolute URL to another host resolves off the root and fails here,
        // before any pacing or token use.
        if (uri.Scheme != "https" || uri.Authority != root!.Authority || !uri.AbsolutePath.StartsWith(root.AbsolutePath, StringComparison.Ordinal) || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw ExecutionProtocol.Error("Redirect", "Unexpected broker request origin.");

        var currentPacer = pacer;
        var lifetime = connectionLifetime!.Token;
        var service = SaxoRequestPacer.ServiceGroup(uri);
        // Queue waiting has its own deadline on requestClock, separate from the send deadline, so
        // time spent queued does not use up the send budget.
        using var queueDeadline = new CancellationTokenSource(RequestTimeout, requestClock);
        using var queued = CancellationTokenSource.CreateLinkedTokenSource(caller, lifetime, queueDeadline.Token);
        // For trade requests, any cancellation while queued becomes NotSent at the BeforeRequest
        // stage, with Timeout only when the queue deadline alone fired. For other requests, a
        // queue-deadline-only expiry becomes RateLimit, and caller or lifetime cancellation
        // propagates as OperationCanceledException.
        try { await currentPacer!.WaitAsync(service, trade, queued.Token).ConfigureAwait(false); queued.Token.ThrowIfCancellationRequested(); }
    catch (OperationCanceledException) when (trade) { throw new ExecutionException("NotSent", "The command left the local pacing queue without being sent to Saxo.") { CommandDiagnostic = new(Provider, ExecutionCommandFailureStage.BeforeRequest, queueDeadline.IsCancellationRequested && !caller.IsCancellationRequested && !lifetime.IsCancellationRequested ? ExecutionCommandFailureReason.Timeout : ExecutionCommandFailureReason.Cancelled) }; }
        catch (OperationCanceledException) when (queueDeadline.IsCancellationRequested && !caller.IsCancellationRequested && !lifetime.IsCancellationRequested) { throw ExecutionProtocol.Error("RateLimit", "Saxo requests are cooling down. Studio will refresh observations after the rate-limit reset."); }

        using var deadline = new CancellationTokenSource(RequestTimeout, clock);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(caller, lifetime, deadline.Token);
        using var request = new HttpRequestMessage(method, uri);
        // x-request-id is added only when the caller supplies one.
        if (requestId is not null) request.Headers.Add("x-request-id", requestId);
        var requestCredential = credential;
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, ExecutionProtocol.JsonOptions), Encoding.UTF8, "application/json");
        try
        {
            // A refreshed token is written back to the shared credential field, so later requests
            // start from it.
            if (oauthSession is not null)
                requestCredential = await oauthSession.GetAccessTokenAsync(timeout.Token).ConfigureAwait(false);
            timeout.Token.ThrowIfCancellationRequested();
            credential = requestCredential;
            request.Headers.Authorization = new("Bearer", requestCredential);
            // beforeDispatch runs last before sending. In trade mode, any failure here becomes
            // NotSent, or Auth when the code was Auth, which marks the command as never sent.
            // Other requests let these exceptions propagate unmapped.
            beforeDispatch?.Invoke();
        }
        catch (Exception exception) when (trade) { throw new ExecutionException(exception is ExecutionException { Code: "Auth" } ? "Auth" : "NotSent", exception is ExecutionException { Code: "Auth" } ? "Saxo session renewal failed before the command was sent. Disconnect and sign in again." : "The command failed its final local validation and was not sent to Saxo.") { CommandDiagnostic = new(Provider, ExecutionCommandFailureStage.BeforeRequest, exception is OperationCanceledException ? ExecutionCommandFailureReason.Cancelled : ExecutionCommandFailureReason.InvalidResponse) }; }
        // Caller cancellation is rethrown as a plain cancellation for the caller's token. Any
        // other cancellation is a timeout, and the trade message says to reconcile rather than
        // resend. A transport error maps to Transport, and any other failure maps to Response.
        try
        {
            failureStage = ExecutionCommandFailureStage.Request;
            // ResponseHeadersRead leaves the body unread, so the bounded loop below controls how
            // much is buffered.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
            failureStage = ExecutionCommandFailureStage.Response;
            // A changed final URI or any 3xx status (300 to 399) is treated as a redirect and
            // rejected.
            if ((response.RequestMessage?.RequestUri is { } finalUri && finalUri != uri) || response.StatusCode is >= HttpStatusCode.Ambiguous and < HttpStatusCode.BadRequest)
                throw ExecutionProtocol.Error("Redirect", "Broker redirects are not accepted.");
            // The pacer sees every response, including error statuses, before the status checks
            // below throw.
            currentPacer.Observe(service, trade, response);
            // Trade requests let HTTP 400 through, and trade PATCH also lets 404 through, so the
            // caller can read the body. A trade DELETE returning 404 still throws Http. 401, 403
            // and 429 map to Auth, Forbidden and RateLimit.
            if (!response.IsSuccessStatusCode && (!trade || response.StatusCode != HttpStatusCode.BadRequest && (method != HttpMethod.Patch || response.StatusCode != HttpStatusCode.NotFound)))
                throw ExecutionProtocol.Error(response.StatusCode == HttpStatusCode.Unauthorized ? "Auth" :
                    response.StatusCode == HttpStatusCode.Forbidden ? "Forbidden" :
                    response.StatusCode == HttpStatusCode.TooManyRequests ? "RateLimit" :
                    "Http", $"The broker rejected the request (HTTP {(int)response.StatusCode}).");
            // Only these two calls accept 202 with no body read, and they return an empty object.
            // The raw path is compared, not the resolved URI.
            if (response.StatusCode == HttpStatusCode.Accepted
                && ((method == HttpMethod.Patch && path == "root/v1/sessions/capabilities")
                    || (method == HttpMethod.Delete && path.StartsWith("root/v1/sessions/events/subscriptions/", StringComparison.Ordinal))))
            {
                timeout.Token.ThrowIfCancellationRequested();
                return new(JsonSerializer.SerializeToElement(new { }, (JsonSerializerOptions?)null), (int)response.StatusCode, null);
            }
            // HTTP 204 is accepted only for an infoprice subscription delete, or for a
            // net-positions GET that allows it. The latter gets {Data: []} so Collection sees an
            // empty array, and the query string does not affect the AbsolutePath match.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                timeout.Token.ThrowIfCancellationRequested();
                if (method == HttpMethod.Delete && path.StartsWith("trade/v1/infoprices/subscriptions/", StringComparison.Ordinal))
                    return new(JsonSerializer.SerializeToElement(new { }, (JsonSerializerOptions?)null), (int)response.StatusCode, null);
                if (allowEmptyNetPositions && method == HttpMethod.Get && uri.AbsolutePath == root!.AbsolutePath + "port/v1/netpositions")
                    return new(JsonSerializer.SerializeToElement(new { Data = Array.Empty<object>() }, (JsonSerializerOptions?)null), (int)response.StatusCode, null);
                throw ExecutionProtocol.Error("Response", "Saxo returned HTTP 204 without the required response data. No account values or prices were assumed.");
            }
            // A declared length over the bound fails early, and the read loop enforces the same
            // limit when the header is absent or understates the size.
            if (response.Content.Headers.ContentLength is > 8 * 1024 * 1024)
                throw ExecutionProtocol.Error("Limit", "Broker response exceeds its bound.");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[16 * 1024];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                if (read == 0) break;
                // The limit is 8,388,608 bytes. With 8,380,000 buffered, a 16,384-byte read would
                // total 8,396,384 and throws.
                if (bytes.Length + read > 8 * 1024 * 1024) throw ExecutionProtocol.Error("Limit", "Broker response exceeds its bound.");
                bytes.Write(buffer, 0, read);
            }
            // An empty or malformed body throws here and surfaces as a Response error.
            var document = JsonSerializer.Deserialize<JsonElement>(bytes.ToArray(), ExecutionProtocol.JsonOptions);
            // Searches every string value and property name, at any depth, for the bearer token
            // used on this request.
            if (ContainsCredential(document, requestCredential!))
                throw ExecutionProtocol.Error("SecretEcho", "Broker response contained credential material.");
            timeout.Token.ThrowIfCancellationRequested();
            // Collects the non-null, non-empty token, keys and account id captured for this
            // request and returns them with the body.
            var sensitiveValues = new[] { requestCredential, requestConnection.AccountKey, requestConnection.ClientKey, requestAccountId }.OfType<string>().Where(x => x.Length > 0).ToArray();
            return new(document, (int)response.StatusCode, sensitiveValues);
        }
        catch (ExecutionException exception) { throw Mapped(exception); }
    catch (OperationCanceledException) when (caller.IsCancellationRequested) { throw new OperationCanceledException(caller); }
        catch (OperationCanceledException) { throw Mapped(ExecutionProtocol.Error("Timeout", trade ? "The Saxo command request timed out before a complete acknowledgement. Reconcile; do not resend." : "The Saxo request timed out. Check your network connection and the Saxo service status, then retry the operation.")); }
        catch (HttpRequestException) { throw Mapped(ExecutionProtocol.Error("Transport", "The broker transport failed.")); }
        catch (Exception exception) when (exception is not OperationCanceledException) { throw Mapped(ExecutionProtocol.Error("Response", "The broker response is invalid.")); }
    }

    /// <summary>
    /// Recurses through objects and arrays, and numbers, booleans and null never match.
    /// </summary>
    private static bool ContainsCredential(JsonElement value, string secret) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!.Contains(secret, StringComparison.Ordinal),
        JsonValueKind.Object => value.EnumerateObject().Any(p => p.Name.Contains(secret, StringComparison.Ordinal) || ContainsCredential(p.Value, secret)),
        JsonValueKind.Array => value.EnumerateArray().Any(item => ContainsCredential(item, secret)),
        _ => false
    };

    /// <summary>
    /// Percent-escapes a value for use as a single query component.
    /// </summary>
    private static string E(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// The text must end in Z or +00:00, contain a 'T' and parse with zero offset. A value ending
    /// in +01:00 is rejected even though it parses, and a date-only value fails the 'T' check.
    /// </summary>
    private static DateTimeOffset Utc(JsonElement row, string name)
    {
        var value = S(row, name);
        if ((!value.EndsWith("Z", StringComparison.Ordinal) && !value.EndsWith("+00:00", StringComparison.Ordinal))
            || !value.Contains('T', StringComparison.Ordinal)
            || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var converted)
            || converted.Offset != TimeSpan.Zero)
            throw ExecutionProtocol.Error("Response", "Broker timestamps must explicitly use UTC.");
        return converted;
    }

    /// <summary>
    /// Returns the feed snapshot only while the feed belongs to the current connection. It is
    /// marked Stale when the stream has failed or the adapter is disconnected.
    /// </summary>
    public LiveMarketSnapshot DisplayMarketData => displayFeed.Matches(connection)
        ? displayFeed.Snapshot with { State = displayFailed || connection is null ? LiveMarketState.Stale : LiveMarketState.Streaming, Diagnostic = displayDiagnostic + " " + marketDataSession!.Description + " " + displayLastInterruption }
        : LiveMarketSnapshot.DisconnectedBroker;
    public LiveMarketRecord[] ReadDisplayAfter(long ordinal) => displayFeed.ReadAfter(ordinal);
    /// <summary>
    /// WaitAsync(0) returns at once if the gate is held, so this call does nothing while another
    /// refresh or a disconnect is in progress.
    /// </summary>
    public async Task RefreshDisplayAsync(string[] symbols, CancellationToken token = default)
    {
        if (!await displayGate.WaitAsync(0, token).ConfigureAwait(false)) return;
        try
        {
            var selected = connection;
            if (selected is null) return;
            // Requested symbols are filtered to the connection's instruments and sorted. The
            // newline-joined result is the scope key compared with the running stream.
            var instruments = selected.Instruments.Where(i => symbols.Contains(i.Symbol, StringComparer.Ordinal)).OrderBy(i => i.Symbol).ToArray();
            var scope = string.Join('\n', instruments.Select(i => i.Symbol));
            // The same connection and scope with a running task keeps the stream, and any change
            // stops it and restarts.
            if (ReferenceEquals(selected, displayConnection) && scope == displaySymbols && displayTask is not null) return;
            await StopDisplayAsync().ConfigureAwait(false);
            displayConnection = selected; displaySymbols = scope;
            // An empty scope leaves the display stopped, but recorded, so repeating the same empty
            // request does not restart anything.
            if (instruments.Length == 0) return;
            displayFeed.Begin(selected);
            // Linked to the connection lifetime, so DisconnectAsync cancelling that token also
            // ends the stream.
            displayLifetime = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime!.Token);
            var lifetimeToken = displayLifetime.Token;
            // displayFailed starts true for a new stream, so DisplayMarketData reports Stale until
            // the flag is cleared.
            displayFailed = true;
            // Task.Run keeps the caller from waiting on the stream, which outlives this call and
            // the gate release.
            displayTask = Task.Run(() => StreamDisplayAsync(selected, instruments, lifetimeToken));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        finally { displayGate.Release(); }
    }
    /// <summary>
    /// Validates the request, resolves the instrument and captures credential, pacer and lifetime.
    /// The gateway root is derived from the environment rather than the shared root field. Calls
    /// are serialised through historyGate.
    /// </summary>
    public async Task<BrokerHistoricalBars> GetHistoricalBarsAsync(BrokerHistoricalBarsRequest request, CancellationToken cancellationToken = default)
    {
        BrokerHistoricalBarsValidation.Request(request);
        var selected = Connected();
        var instrument = selected.Instruments.SingleOrDefault(i => i.Symbol == request.Symbol) ?? throw ExecutionProtocol.Error("HistoryInstrument", "Select an instrument mapped to this Saxo account.");
        var capturedCredential = credential ?? throw ExecutionProtocol.Error("HistoryState", "Connect Saxo before loading chart history.");
        var capturedPacer = pacer;
        var capturedLifetime = connectionLifetime!.Token;
        var capturedRoot = new Uri(selected.Environment == BrokerEnvironment.Simulation ? "https://gateway.saxobank.com/sim/openapi/" : "https://gateway.saxobank.com/openapi/");
        using var deadline = new CancellationTokenSource(RequestTimeout, clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, capturedLifetime, deadline.Token);
        // The gate wait can be cancelled, so finally releases only after a successful acquire.
        var acquired = false;
        try
        {
            await historyGate.WaitAsync(linked.Token).ConfigureAwait(false);
            acquired = true;
            // Checked after the gate wait and again after parsing, so bars from a replaced
            // connection are discarded.
            if (!ReferenceEquals(connection, selected)) throw ExecutionProtocol.Error("HistoryState", "The Saxo account or instrument catalogue changed. Refresh the chart.");
            if (oauthSession is not null) capturedCredential = await oauthSession.GetAccessTokenAsync(linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            // The same captured instant sets the query's Time and is passed to the parser, so the
            // request and validation agree on now.
            var capturedUtc = clock.GetUtcNow().ToUniversalTime();
            var horizon = BrokerHistoricalBarsValidation.Horizon(request.Period);
            // Numbers use the invariant culture, and the time uses the round-trip "O" format, so
            // the query does not depend on the machine's locale.
            var path = "chart/v3/charts?AccountKey=" + E(selected.AccountKey) + "&AssetType=" + E(instrument.AssetType) + "&Uic=" + instrument.BrokerInstrumentId.ToString(CultureInfo.InvariantCulture) + "&Horizon=" + horizon.ToString(CultureInfo.InvariantCulture) + "&Count=" + request.Count.ToString(CultureInfo.InvariantCulture) + "&FieldGroups=Data%2CChartInfo&Mode=UpTo&Time=" + E(capturedUtc.ToString("O", CultureInfo.InvariantCulture));
            var document = await HistoricalJson(new(capturedRoot, path), capturedCredential, capturedPacer!, linked.Token).ConfigureAwait(false);
            var history = ParseHistoricalBars(document, request, instrument, capturedUtc);
            linked.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(connection, selected)) throw ExecutionProtocol.Error("HistoryState", "The Saxo account or instrument catalogue changed. Refresh the chart.");
            return history;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
        catch (OperationCanceledException) when (capturedLifetime.IsCancellationRequested) { throw ExecutionProtocol.Error("HistoryState", "The Saxo connection changed. Refresh history for the current account."); }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested) { throw ExecutionProtocol.Error("HistoryTimeout", "Saxo chart history exceeded the 15-second limit. Refresh the chart to retry."); }
        catch (ExecutionException) { throw; }
        catch (HttpRequestException) { throw ExecutionProtocol.Error("HistoryTransport", "The Saxo chart-history connection failed. Refresh the chart when the connection is available."); }
        catch (Exception) { throw ExecutionProtocol.Error("HistoryResponse", "Saxo returned invalid chart-history data. No historical bars were assumed."); }
        finally { if (acquired) historyGate.Release(); }
    }
}

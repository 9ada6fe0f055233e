/*
 * Streams Saxo quotes and session-capability state over a WebSocket into the display feed.
 * StreamDisplayAsync runs a reconnect loop. Each attempt uses a fresh context, connects the
 * socket, starts MonitorSessionAsync, creates one info-price subscription per enabled instrument
 * and then hands control to ReceiveDisplayAsync. ReceiveDisplayAsync sorts decoded messages into
 * disconnect, reset, heartbeat, session and quote updates, checks inactivity timeouts and renews
 * the stream authorization. The shared fields marketDataSession, displayFailed and
 * displayDiagnostic carry the outcome to readers, and the current connection is compared by
 * reference throughout so that work for a replaced connection stops.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IAsyncDisposable, IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation, IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker
{
    // A subscription is live only after Saxo returns its server-side expiry and first snapshot.
    private async Task CreateSessionSubscription(string context, SessionSubscription subscription, CancellationToken token)
    {
        // Errors other than caller cancellation are absorbed here. The subscription is flagged
        // NeedsRead and the session is marked unconfirmed, so MonitorSessionAsync falls back to
        // polling.
        try
        {
            // The evidence counter is read before the POST is sent and passed along with the
            // snapshot to ReadSessionCapabilities.
            var version = Interlocked.Read(ref sessionEvidenceVersion);
            var created = await Json(HttpMethod.Post, "root/v1/sessions/events/subscriptions", JsonSerializer.SerializeToElement(new
            {
                ContextId = context, ReferenceId = SessionSubscription.Reference, Format = "application/json", RefreshRate = 1000
            }), token).ConfigureAwait(false);
            // The echoed ContextId and ReferenceId must match case-insensitively. A mismatch
            // throws and lands in the catch below.
            if (!StringComparer.OrdinalIgnoreCase.Equals(S(created, "ContextId"), context) ||
                !StringComparer.OrdinalIgnoreCase.Equals(S(created, "ReferenceId"), SessionSubscription.Reference))
                throw new InvalidDataException("Saxo session subscription identity changed.");
            // The cast truncates the value. ReceiveDisplayAsync later compares Seen against this
            // number of seconds.
            subscription.TimeoutSeconds = (int)N(created, "InactivityTimeout");
            // Only 1 to 3600 seconds is accepted. For example, 120 passes, while 0 or 7200 throws.
            if (subscription.TimeoutSeconds is < 1 or > 3600) throw new InvalidDataException("Invalid session subscription timeout.");

            // Seen is stamped only after the snapshot parses, which starts the inactivity clock.
            ReadSessionCapabilities(JsonNode.Parse(R(created, "Snapshot").GetRawText()), version); subscription.Seen = requestClock.GetUtcNow();
            // Created is set last, so a failure in any earlier step leaves it false and the
            // monitor loop polls instead.
            subscription.Created = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            // NeedsRead makes MonitorSessionAsync poll the capabilities endpoint on each 30-second
            // pass.
            subscription.NeedsRead = true;
            SessionReadFailed(error);
        }
    }

    /// <summary>
    /// Replaces the whole session record with no trade level and a false flag. The message embeds
    /// the code from StreamFailureCode, for example "Http HTTP 503".
    /// </summary>
    private void SessionReadFailed(Exception error) =>
        marketDataSession = new SaxoMarketDataSession(null, false, $"Saxo session access could not be confirmed ({StreamFailureCode(error)}). Session monitoring will retry; quote delay flags remain enforced. Review Data for details.");

    private async Task MonitorSessionAsync(string context, SessionSubscription subscription, CancellationToken token)
    {
        // Subscribe first, then re-read capabilities every 30 seconds while a fresh read is needed.
        await CreateSessionSubscription(context, subscription, token).ConfigureAwait(false);
        // The loop ends only through cancellation, either by this check or by Task.Delay throwing.
        while (!token.IsCancellationRequested)
        {
            // A successful read here does not clear NeedsRead, so once set, polling continues
            // every 30 seconds for the rest of this context.
            if (subscription.NeedsRead || !subscription.Created)
                try
                {
                    var version = Interlocked.Read(ref sessionEvidenceVersion);
                    var current = await Json(HttpMethod.Get, "root/v1/sessions/capabilities", null, token).ConfigureAwait(false);
                    ReadSessionCapabilities(JsonNode.Parse(current.GetRawText()), version);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception error) { SessionReadFailed(error); }
            // The delay runs on requestClock, the same time source used for the Seen stamps.
            await Task.Delay(TimeSpan.FromSeconds(30), requestClock, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks Saxo to raise the session to FullTradingAndChat. sessionCapabilityGate lets only one
    /// caller do this at a time.
    /// </summary>
    public async Task RequestRealtimeSessionAsync(CancellationToken token = default)
    {
        // The connection is captured before waiting on the gate. Every later step compares it with
        // the connection field by reference.
        var selected = Connected();
        await sessionCapabilityGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(selected, connection)) throw ExecutionProtocol.Error("State", "The Saxo connection changed.");
            // No request is sent when the level is already granted.
            if (marketDataSession.TradeLevel == "FullTradingAndChat") return;
            // beforeDispatch rechecks the connection just before the request leaves.
            var result = await ReadJson(HttpMethod.Patch, "root/v1/sessions/capabilities", JsonSerializer.SerializeToElement(new
            {
                TradeLevel = "FullTradingAndChat"
            }), token, beforeDispatch: () =>
            {
                if (!ReferenceEquals(selected, connection)) throw ExecutionProtocol.Error("State", "The Saxo connection changed.");
            }).ConfigureAwait(false);

            // Checked again after the response, because the connection may have been replaced
            // while the PATCH was in flight.
            if (!ReferenceEquals(selected, connection))
                throw ExecutionProtocol.Error("State", "The Saxo connection changed. Review Data in the current account.");
            // Only 202 Accepted counts as acknowledgement. For example, a 200 throws a Response
            // error.
            if ((int)result.StatusCode != 202) throw ExecutionProtocol.Error("Response", "Saxo did not acknowledge the session-level request.");
            // The current trade level is kept and the flag is set to true with a pending message
            // until a capabilities read confirms the new level.
            if (marketDataSession.TradeLevel != "FullTradingAndChat")
                marketDataSession = new(marketDataSession.TradeLevel, true, "Saxo accepted the real-time session request; waiting for broker confirmation. Exchange subscriptions still apply.");
            // The follow-up GET picks up the confirmed level. Its result is discarded if the
            // connection changed meanwhile.
            var version = Interlocked.Read(ref sessionEvidenceVersion);
            var current = await Json(HttpMethod.Get, "root/v1/sessions/capabilities", null, token).ConfigureAwait(false);
            if (ReferenceEquals(selected, connection))
                ReadSessionCapabilities(JsonNode.Parse(current.GetRawText()), version);
        }
        catch (Exception error)
        {
            // Failures are written into the session state only for the same connection, and they
            // are always rethrown.
            if (ReferenceEquals(selected, connection)) SessionReadFailed(error);
            throw;
        }
        finally { sessionCapabilityGate.Release(); }
    }

    /// <summary>
    /// ExecutionException codes in the first arm pass through unchanged, and other exceptions map
    /// to fixed codes. The IOException arms match the exact messages thrown in this file, so they
    /// must come before the bare IOException arm. A message containing "(HTTP 404)" appends " HTTP
    /// 404", for example "Http HTTP 404".
    /// </summary>
    private static string StreamFailureCode(Exception error) => error switch
    {
        ExecutionException { Code: "Auth" or "Http" or "Forbidden" or "RateLimit" or "Transport" or "Timeout" or "Response" or "Redirect" or "SecretEcho" } failure => failure.Code,
        InvalidDataException => "InvalidStreamData",
        JsonException or InvalidOperationException or FormatException => "InvalidStreamShape",
        OperationCanceledException => "Deadline",
        WebSocketException => "WebSocket",
        IOException failure when failure.Message == "Saxo quote subscription reset." => "SubscriptionReset",
        IOException failure when failure.Message == "Saxo quote subscription timed out." => "SubscriptionInactive",
        IOException failure when failure.Message == "Saxo stream renewal failed." => "AuthorizationRefresh",
        IOException => "StreamClosed",
        _ => "StreamFailure"
    } + (error is ExecutionException { Message: var message } && System.Text.RegularExpressions.Regex.Match(message, @"\(HTTP ([1-5][0-9]{2})\)") is { Success: true } matched ? $" HTTP {matched.Groups[1].Value}" : "");

    /// <summary>
    /// Tears down the display stream. The running task is awaited before its token source is
    /// disposed, so the task never observes a disposed source.
    /// </summary>
    private async Task StopDisplayAsync()
    {
        displayLifetime?.Cancel();
        if (displayTask is not null) await displayTask.ConfigureAwait(false);
        displayLifetime?.Dispose();
        displayLifetime = null;
        displayTask = null;
        displayConnection = null;
        displaySymbols = "";
        // The feed stays marked failed until a new stream completes all of its subscriptions.
        displayFailed = true;
        // Every quote currently in the feed snapshot is invalidated, so no price from the stopped
        // stream remains shown.
        foreach (var quote in displayFeed.Snapshot.Quotes) displayFeed.Invalidate(quote.Source.Symbol);
    }

    private async Task StreamDisplayAsync(ExecutionConnection selected, ExecutionInstrument[] instruments, CancellationToken token)
    {
        // A fresh context and snapshot is required after reconnect; stale broker data is never reused.
        var delay = 1;
        // This set survives reconnects, so symbols Saxo disabled permanently are never
        // resubscribed. When every instrument is in it, the method returns.
        var permanentlyDisabled = new HashSet<string>(StringComparer.Ordinal);
        // Ends when cancelled or when the broker's connection is replaced by another one.
        while (!token.IsCancellationRequested && ReferenceEquals(selected, connection))
        {
            if (instruments.All(i => permanentlyDisabled.Contains(i.Symbol)))
                return;
            // A new context per attempt ensures that no subscription or snapshot from the previous
            // socket is reused.
            var context = "QR" + Guid.NewGuid().ToString("N");
            var subscriptions = new Dictionary<string, QuoteSubscription>(StringComparer.OrdinalIgnoreCase);
            // baseUrl stays https for the authorize PUT. Only the socket address swaps the scheme
            // to wss.
            var baseUrl = selected.Environment == BrokerEnvironment.Live
                ? "https://live-streaming.saxobank.com/oapi/streaming/ws/"
                : "https://sim-streaming.saxobank.com/sim/oapi/streaming/ws/";
            // Only the catch block sets this to false, so normal exits and cancellations keep the
            // default.
            var reconnect = true;
            var sessionSubscription = new SessionSubscription();
            Task? sessionMonitor = null;
            // Linked to token so the session monitor stops at the end of each attempt while the
            // outer loop continues.
            using var monitorLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Names the step in progress for the interruption diagnostic.
            var stage = "socket connection";
            try
            {
                using var connectDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The 15-second deadline covers only the token fetch and the socket connect.
                // Subscription calls use token alone.
                connectDeadline.CancelAfter(TimeSpan.FromSeconds(15));
                var access = oauthSession is null ? credential! : await oauthSession.GetAccessTokenAsync(connectDeadline.Token).ConfigureAwait(false);
                using var socket = await quoteStreamFactory.ConnectAsync(
                    new Uri(baseUrl.Replace("https:", "wss:") + "connect?contextId=" + context), access, connectDeadline.Token).ConfigureAwait(false);
                // Session state is independent of quote permissions and monitoring starts first.
                sessionMonitor = MonitorSessionAsync(context, sessionSubscription, monitorLifetime.Token);
                stage = "quote subscription";
                var actualRate = 0;
                foreach (var instrument in instruments)
                {
                    if (permanentlyDisabled.Contains(instrument.Symbol)) continue;
                    // References are numbered by the current count, so skipped disabled symbols
                    // still give Q0, Q1, and so on. The entry is added before the POST so finally
                    // can delete it even if validation fails.
                    var sub = new QuoteSubscription(instrument, "Q" + subscriptions.Count, requestClock.GetUtcNow());
                    subscriptions.Add(sub.Reference, sub);
                    var created = await Json(HttpMethod.Post, "trade/v1/infoprices/subscriptions", JsonSerializer.SerializeToElement(new
                    {
                        ContextId = context,
                        ReferenceId = sub.Reference,
                        Format = "application/json",
                        RefreshRate = 100,
                        Arguments = new
                        {
                            AccountKey = selected.AccountKey,
                            AssetType = instrument.AssetType,
                            Uic = instrument.BrokerInstrumentId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            FieldGroups = new[] { "Quote", "InstrumentPriceDetails", "DisplayAndFormat", "PriceInfoDetails" }
                        }
                    }), token).ConfigureAwait(false);
                    // Besides the identity fields, the format must come back exactly as
                    // application/json.
                    if (!StringComparer.OrdinalIgnoreCase.Equals(S(created, "ContextId"), context) ||
                        !StringComparer.OrdinalIgnoreCase.Equals(S(created, "ReferenceId"), sub.Reference) ||
                        S(created, "Format") != "application/json")
                        throw new InvalidDataException("Saxo subscription identity changed.");
                    // Same 1 to 3600 second rule as the session subscription.
                    sub.TimeoutSeconds = (int)N(created, "InactivityTimeout");
                    if (sub.TimeoutSeconds is < 1 or > 3600)
                        throw new InvalidDataException("Invalid Saxo subscription timeout.");
                    // Keeps the largest granted RefreshRate for the diagnostic. For example, 100
                    // and 250 give 250 ms.
                    actualRate = Math.Max(actualRate, (int)N(created, "RefreshRate"));
                    // The initial snapshot is applied with no timestamp.
                    ApplyDisplayData(selected, sub, JsonNode.Parse(R(created, "Snapshot").GetRawText())!, null);
                    sub.Seen = requestClock.GetUtcNow();
                }
                // Cleared only after all subscriptions succeed, so a partial setup still reports
                // failure.
                displayFailed = false;
                delay = 1;
                displayDiagnostic = $"Saxo pushed quotes · broker refresh interval {actualRate} ms. Account reconciliation is separate.";
                stage = "quote stream";
                // Returns normally only on cancellation or a connection change, and any other
                // ending arrives as an exception.
                await ReceiveDisplayAsync(socket, selected, subscriptions, sessionSubscription, permanentlyDisabled, baseUrl, context, access, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                // Auth and Forbidden stop the loop. This includes a _disconnect message and the
                // case where every quote subscription is disabled.
                reconnect = error is not ExecutionException { Code: "Auth" or "Forbidden" };
                // Records an ISO-8601 timestamp, the stage and the failure code.
                displayLastInterruption = $"Last Saxo interruption {requestClock.GetUtcNow():O} · {stage} · {StreamFailureCode(error)}.";
                displayDiagnostic = error is InvalidDataException
                    ? "Saxo quote update could not be decoded; reconnecting for a fresh snapshot."
                    : "Saxo quote stream interrupted; reconnecting for a fresh snapshot.";
            }
            finally
            {
                // Runs for success, cancellation and errors alike.
                displayFailed = true;
                // Quotes are invalidated only when no reconnect will follow.
                if (!reconnect)
                {
                    foreach (var instrument in instruments) displayFeed.Invalidate(instrument.Symbol);
                    displayDiagnostic = "Saxo quote stream unavailable. Sign in again and check quote permissions.";
                }
                // The monitor is cancelled and awaited, with its exception discarded, before the
                // session subscription is deleted.
                monitorLifetime.Cancel();
                if (sessionMonitor is not null) try { await sessionMonitor.ConfigureAwait(false); } catch { }
                // One 2-second budget, independent of token, covers all cleanup deletes, so
                // cleanup still runs after cancellation.
                using var cleanupDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    // Deletes are skipped once the connection has been replaced.
                    if (ReferenceEquals(selected, connection))
                        await Json(HttpMethod.Delete, "root/v1/sessions/events/subscriptions/" + context + "/Session", null, cleanupDeadline.Token).ConfigureAwait(false);
                }
                catch { /* expires server-side */ }
                // Subscriptions already deleted after a permanent disable are skipped. The loop
                // stops once the budget expires or the connection changes.
                foreach (var subscription in subscriptions.Values)
                {
                    try
                    {
                        if (!ReferenceEquals(selected, connection)) break;
                        if (subscription.Deleted) continue;
                        if (cleanupDeadline.IsCancellationRequested) break;
                        await Json(HttpMethod.Delete, "trade/v1/infoprices/subscriptions/" + context + "/" + subscription.Reference, null, cleanupDeadline.Token).ConfigureAwait(false);
                    }
                    catch { /* server idle expiry remains the backstop */ }
                }
            }
            if (!reconnect || token.IsCancellationRequested) break;
            // Cancellation during the backoff wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(delay), requestClock, token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            // Doubles the wait up to the cap. For example, 16 gives 30, not 32.
            delay = Math.Min(30, delay * 2);
        }
    }

    private async Task ReceiveDisplayAsync(WebSocket socket, ExecutionConnection selected, Dictionary<string, QuoteSubscription> subscriptions, SessionSubscription sessionSubscription, HashSet<string> permanentlyDisabled, string baseUrl, string context, string access, CancellationToken token)
    {
        // Cancel only an elapsed one-second wait; an in-flight read is preserved byte-for-byte.
        var decoder = new SaxoQuoteStreamDecoder();
        // Each read fills this 64 KiB buffer, and only the received count of bytes is passed to
        // decoder.Append.
        var bytes = new byte[65_536];
        // The pending read is kept across iterations, so a one-second tick never abandons it.
        Task<WebSocketReceiveResult>? receive = null;
        // The first renewal check comes 30 seconds after the stream starts.
        var nextAuthorization = requestClock.GetUtcNow().AddSeconds(30);
        try
        {
            while (!token.IsCancellationRequested && ReferenceEquals(selected, connection))
            {
                // A new read starts only when none is pending.
                receive ??= socket.ReceiveAsync(new ArraySegment<byte>(bytes), token);
                // A fresh tick source per iteration lets the one-second delay be cancelled when
                // the read wins.
                using var tick = CancellationTokenSource.CreateLinkedTokenSource(token);
                var wait = Task.Delay(TimeSpan.FromSeconds(1), requestClock, tick.Token);
                if (ReferenceEquals(await Task.WhenAny(receive, wait).ConfigureAwait(false), receive))
                {
                    tick.Cancel();
                    var result = await receive.ConfigureAwait(false);
                    receive = null;
                    // A Close or Text frame ends the stream as an IOException, reported as
                    // StreamClosed.
                    if (result.MessageType != WebSocketMessageType.Binary)
                        throw new IOException("Saxo quote stream closed or changed format.");
                    foreach (var message in decoder.Append(bytes.AsSpan(0, result.Count)))
                    {
                        // _disconnect becomes an Auth error, which stops reconnecting.
                        if (message.ReferenceId == "_disconnect")
                            throw ExecutionProtocol.Error("Auth", "Saxo sign-in required.");
                        // A reset is relevant when it has no target list, an empty list or any
                        // quote reference among its targets. For example, ["Q1"] forces a
                        // reconnect, while ["Session"] alone only retires the session
                        // subscription.
                        if (message.ReferenceId == "_resetsubscriptions")
                        {
                            var relevant = false;
                            foreach (var envelope in DisplayEnvelopes(message.Payload))
                            {
                                if (envelope["TargetReferenceIds"] is not JsonArray affected || affected.Count == 0)
                                {
                                    relevant = true; break;
                                }
                                foreach (var reference in affected)
                                {
                                    var referenceId = reference?.GetValue<string>() ?? "";
                                    if (subscriptions.ContainsKey(referenceId)) relevant = true;
                                    // A reset session subscription is retired and its entitlement becomes Unknown.
                                    if (StringComparer.OrdinalIgnoreCase.Equals(referenceId, SessionSubscription.Reference))
                                    {
                                        // A retired session ignores further stream messages, and
                                        // the monitor falls back to polling.
                                        sessionSubscription.NeedsRead = true;
                                        sessionSubscription.Created = false;
                                        sessionSubscription.Retired = true;
                                        marketDataSession = UnknownMarketDataSession;
                                    }
                                }
                            }
                            if (relevant) throw new IOException("Saxo quote subscription reset.");
                            continue;
                        }
                        if (message.ReferenceId == "_heartbeat")
                        {
                            // A single payload object is cloned into a new array because a node
                            // cannot have two parents.
                            var envelopes = message.Payload as JsonArray ?? new JsonArray(message.Payload.DeepClone());
                            foreach (var envelope in envelopes)
                            {
                                // A missing Heartbeats field is treated as an empty list.
                                var heartbeats = envelope?["Heartbeats"]?.AsArray() ?? [];
                                foreach (var item in heartbeats)
                                {
                                    // Heartbeats prove connectivity, not data freshness. Reason is mandatory for data-loss checks.
                                    if (StringComparer.OrdinalIgnoreCase.Equals((string?)item?["OriginatingReferenceId"], SessionSubscription.Reference))
                                    {
                                        // A session heartbeat refreshes Seen. Any Reason other
                                        // than NoNewData drops the entitlement to unknown and
                                        // triggers a poll.
                                        sessionSubscription.Seen = requestClock.GetUtcNow();
                                        // NoNewData leaves the last granted entitlement in place.
                                        if ((string?)item?["Reason"] != "NoNewData")
                                        {
                                            marketDataSession = UnknownMarketDataSession;
                                            sessionSubscription.NeedsRead = true;
                                        }
                                        continue;
                                    }
                                    // Heartbeats for unknown references are ignored.
                                    if (!subscriptions.TryGetValue((string?)item?["OriginatingReferenceId"] ?? "", out var sub)) continue;
                                    // Refreshing Seen keeps the inactivity check below from
                                    // firing.
                                    sub.Seen = requestClock.GetUtcNow();
                                    var reason = (string?)item?["Reason"];
                                    // Any Reason other than NoNewData invalidates that symbol's
                                    // quote.
                                    if (reason != "NoNewData") displayFeed.Invalidate(sub.Instrument.Symbol);
                                    // The symbol goes into the shared set so later attempts skip
                                    // it. The delete uses token, and if it fails the exception
                                    // ends this attempt before Deleted is set.
                                    if (reason == "SubscriptionPermanentlyDisabled")
                                    {
                                        sub.Disabled = true;
                                        permanentlyDisabled.Add(sub.Instrument.Symbol);
                                        // Confirm cleanup without allowing revoked/missing rights to loop reconnects.
                                        _ = await Json(HttpMethod.Delete,
                                            "trade/v1/infoprices/subscriptions/" + context + "/" + sub.Reference, null, token).ConfigureAwait(false);
                                        sub.Deleted = true;
                                        // When every subscription is disabled, the Forbidden error
                                        // stops reconnects.
                                        if (subscriptions.Values.All(s => s.Disabled))
                                            throw ExecutionProtocol.Error("Forbidden", "Saxo quote permissions are unavailable.");
                                    }
                                }
                            }
                            continue;
                        }
                        if (StringComparer.OrdinalIgnoreCase.Equals(message.ReferenceId, SessionSubscription.Reference))
                        {
                            // Messages arriving after a reset are ignored.
                            if (!sessionSubscription.Retired)
                                try
                                {
                                    foreach (var envelope in DisplayEnvelopes(message.Payload))
                                    {
                                        if (envelope.ContainsKey("ReferenceId") &&
                                            !StringComparer.OrdinalIgnoreCase.Equals((string?)envelope["ReferenceId"], SessionSubscription.Reference))
                                            throw new InvalidDataException("Saxo session reference changed.");
                                        // Reads Data when present, otherwise the envelope itself.
                                        // No evidence version is passed on this path.
                                        ReadSessionCapabilities(envelope["Data"] ?? envelope);
                                    }
                                    sessionSubscription.Seen = requestClock.GetUtcNow();
                                }
                                catch (Exception error)
                                { sessionSubscription.NeedsRead = true; SessionReadFailed(error); }
                            continue;
                        }
                        // Messages for unknown or disabled references are dropped.
                        if (!subscriptions.TryGetValue(message.ReferenceId, out var subscription) || subscription.Disabled) continue;
                        // Envelopes naming a different reference are rejected.
                        foreach (var envelope in DisplayEnvelopes(message.Payload))
                        {
                            if (envelope.ContainsKey("ReferenceId") && !StringComparer.OrdinalIgnoreCase.Equals((string?)envelope["ReferenceId"], subscription.Reference))
                                throw new InvalidDataException("Saxo quote reference changed.");
                            // Seen is refreshed per envelope before the data is applied.
                            subscription.Seen = requestClock.GetUtcNow();
                            ApplyDisplayData(selected, subscription, envelope, (string?)envelope["Timestamp"]);
                        }
                    }
                }
                // The timeout checks run after each read or each elapsed one-second wait.
                var now = requestClock.GetUtcNow();
                // A silent session only becomes unknown and is polled, without a reconnect. For
                // example, with TimeoutSeconds 60 and Seen 61 seconds ago, it goes unknown.
                if (sessionSubscription.Created && (now - sessionSubscription.Seen).TotalSeconds > sessionSubscription.TimeoutSeconds)
                { sessionSubscription.Created = false; sessionSubscription.NeedsRead = true; marketDataSession = UnknownMarketDataSession; }
                // Any enabled quote subscription silent past its timeout forces a reconnect.
                if (subscriptions.Values.Any(s => !s.Disabled && (now - s.Seen).TotalSeconds > s.TimeoutSeconds))
                    throw new IOException("Saxo quote subscription timed out.");
                // Renewal only accepts Saxo's 202 for the same authorize address.
                if (now >= nextAuthorization)
                {
                    // The next check is scheduled 30 seconds ahead before the token is fetched.
                    nextAuthorization = now.AddSeconds(30);
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    var renewed = oauthSession is null ? credential! : await oauthSession.GetAccessTokenAsync(deadline.Token).ConfigureAwait(false);
                    // An unchanged token sends no request.
                    if (renewed != access)
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Put, baseUrl + "authorize?contextid=" + context);
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", renewed);
                        using var response = await client.SendAsync(request, deadline.Token).ConfigureAwait(false);
                        // A response whose RequestMessage URI differs from the one sent, as after
                        // a redirect, counts as a failure.
                        if (response.StatusCode != HttpStatusCode.Accepted || response.RequestMessage?.RequestUri != request.RequestUri)
                            throw new IOException("Saxo stream renewal failed.");
                        // The new token becomes the baseline for the next comparison.
                        access = renewed;
                    }
                }
            }
        }
        finally
        {
            // The socket is aborted, and then any pending read is awaited with its exception
            // discarded, so it never goes unobserved.
            socket.Abort();
            if (receive is not null) try { await receive.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// A single object yields one envelope, and an array yields each element. A non-object element
    /// throws only when enumeration reaches it, for example the null in [{}, null].
    /// </summary>
    private static IEnumerable<JsonObject> DisplayEnvelopes(JsonNode payload)
    {
        // Streaming may batch snapshots or deltas; other schema shapes are invalid.
        if (payload is JsonObject display) yield return display;
        else if (payload is JsonArray updates)
            foreach (var update in updates) yield return update as JsonObject ?? throw new InvalidDataException("Invalid Saxo quote update envelope.");
        else throw new InvalidDataException("Invalid Saxo quote update envelope.");
    }
}

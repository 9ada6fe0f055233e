/*
 * Part of the Saxo broker adapter. It turns a command's HTTP reply into a success, a definite
 * rejection or an unknown outcome, and during reconciliation it confirms the latest audited state
 * of orders. ParseCommandResponse classifies the JSON body by status code, error fields and
 * command kind; position closes first unwrap a single inner result. The reconciliation helpers
 * bound the history window, collect broker order ids by client reference, and check that a broker
 * order still matches its outstanding request. ReadLatestOrderActivity fetches one audit row per
 * order and caches terminal results per connection and evidence string. Public entry points
 * forward to shared core methods.
 */
using WelviTor.Engine;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IAsyncDisposable, IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation, IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker
{
    /// <summary>
    /// Cache of terminal audit results keyed by broker order id, with the connection and evidence
    /// string each was read for. Only ReadLatestOrderActivity reads and fills it, and it clears the
    /// whole cache once it holds 10000 entries.
    /// </summary>
    private readonly Dictionary<string, System.ValueTuple<ExecutionConnection, string, BrokerOrder>> resolvedActivityTies = new(StringComparer.Ordinal);

    /// <summary>
    /// Only a 200 or 201 body whose OrderId passes the kind check below gives success. Recognized
    /// clean rejections give BrokerRejected with the final flag false. Pending codes or a 202 give
    /// BrokerOutcomeUnknown. Every other shape falls to Result, which leaves the outcome unknown.
    /// </summary>
    private BrokerCommandResult ParseCommandResponse(ExecutionCommand command, SaxoJsonResponse received)
    {
        // True only when the property exists and is not JSON null, so a member sent as null counts
        // as absent throughout.
        static bool Present(JsonElement value, string name)
        { return value.TryGetProperty(name, out JsonElement element) && element.ValueKind != JsonValueKind.Null; }
        // Orders counts as related results when it is non-null and either not an array or a
        // non-empty array; an empty array is treated the same as no Orders member.
        static bool HasRelatedResults(JsonElement value)
        {
            return value.TryGetProperty("Orders", out JsonElement orders) &&
                orders.ValueKind != JsonValueKind.Null &&
                (orders.ValueKind != JsonValueKind.Array || orders.GetArrayLength() != 0);
        }
        // Fallback failure: not succeeded, keeps the command's own order id, status
        // BrokerOutcomeUnknown, and the same true flag the pending paths set, so the caller never
        // sees these cases as definite rejections.
        BrokerCommandResult Result(ExecutionCommandFailureReason reason, string? code = null)
        {
            return new BrokerCommandResult(false, command.BrokerOrderId, "BrokerOutcomeUnknown", true)
                { CommandDiagnostic = new ExecutionCommandDiagnostic(Provider, ExecutionCommandFailureStage.Response, reason, received.StatusCode, code) };
        }
        JsonElement response = received.Body;
        // A non-object body is thrown as a protocol error instead of returned, unlike every other
        // malformed case below.
        if (response.ValueKind != JsonValueKind.Object) throw ResponseField("command response");
        if (Present(response, "ErrorCode"))
        {
            string errorCode = S(response, "ErrorCode");
            // A 400 InvalidModelState is a plain rejection only when nothing in the body suggests
            // an order or results exist and ModelState passes ValidModelState; the diagnostic then
            // carries at most 16 distinct field names accepted by SafeField, sorted ordinally.
            if (received.StatusCode == 400 && errorCode == "InvalidModelState" && !Present(response, "OrderId") &&
                !HasRelatedResults(response) && !Present(response, "ErrorInfo") && response.TryGetProperty("ModelState", out JsonElement modelState) && ValidModelState(modelState))
                return new BrokerCommandResult(false, command.BrokerOrderId, "BrokerRejected", false)
                    { CommandDiagnostic = new ExecutionCommandDiagnostic(Provider, ExecutionCommandFailureStage.Response, ExecutionCommandFailureReason.BrokerRejected, received.StatusCode, "InvalidModelState", [.. modelState.EnumerateObject().Select(p => ExecutionCommandDiagnostics.SafeField(p.Name)).Where(static x => x is not null).Distinct(StringComparer.Ordinal).OrderBy(static x => x, StringComparer.Ordinal).Take(16)!]) };
            // For a replace, a bare 404 OrderNotFound is a definite rejection; the same reply to a
            // submit or cancel falls through to the unknown outcome below.
            if (command.Kind == ExecutionCommandKind.Replace && received.StatusCode == 404 && errorCode == "OrderNotFound" &&
                !Present(response, "OrderId") && !HasRelatedResults(response) && !Present(response, "ErrorInfo"))
                return new BrokerCommandResult(false, command.BrokerOrderId, "BrokerRejected", false)
                    { CommandDiagnostic = new ExecutionCommandDiagnostic(Provider, ExecutionCommandFailureStage.Response, ExecutionCommandFailureReason.BrokerRejected, 404, "OrderNotFound") };
            // Any other top-level ErrorCode leaves the outcome unknown; the code is filtered
            // through SafeBrokerCode before it enters the diagnostic.
            return Result(ExecutionCommandFailureReason.ConflictingResponse, ExecutionCommandDiagnostics.SafeBrokerCode(errorCode));
        }
        // Saxo's batch-order schema (OrderResponse) is only consumed as a close of a
        // concrete broker position. Entry and replace commands must remain the singular
        // order response, so their response bodies are validated strictly as objects.
        if (command.PositionClose is not null && !Present(response, "ErrorInfo"))
        {
            // Exactly one strict inner result is accepted; an outer OrderId, when present,
            // must match the inner one.
            if (!(response.TryGetProperty("Orders", out var orders) && orders.ValueKind == JsonValueKind.Array && orders.GetArrayLength() == 1 &&
                  orders[0].ValueKind == JsonValueKind.Object && !HasRelatedResults(orders[0]) &&
                  !Present(orders[0], "ErrorCode") && !Present(orders[0], "ModelState")))
                return Result(ExecutionCommandFailureReason.ConflictingResponse);
            // The outer body must also carry no ErrorCode, since that branch already returned, and
            // from here on the single inner result stands in for it.
            JsonElement result = orders[0];
            // Example: outer OrderId "A" with inner OrderId "B" is ConflictingResponse; an absent
            // or null outer OrderId skips this comparison.
            if (Present(response, "OrderId") && OptionalString(response, "OrderId") != OptionalString(result, "OrderId"))
                return Result(ExecutionCommandFailureReason.ConflictingResponse);
            response = result;
        }
        // Cancel replies must hold exactly one Orders entry and no OrderId, ErrorInfo or
        // ModelState at the top; other kinds must have no Orders results or ModelState at this
        // point.
        if (command.Kind == ExecutionCommandKind.Cancel)
        {
            // The documented cancel response has its known members null and one Orders result.
            if (Present(response, "OrderId") || Present(response, "ErrorInfo") || Present(response, "ModelState"))
                return Result(ExecutionCommandFailureReason.ConflictingResponse);
            JsonElement results = R(response, "Orders");
            if (results.ValueKind != JsonValueKind.Array || results.GetArrayLength() != 1)
                return Result(ExecutionCommandFailureReason.ConflictingResponse);
            // The single cancel result becomes the body that the ErrorInfo, 202 and OrderId checks
            // below examine.
            response = results[0];
            if (response.ValueKind != JsonValueKind.Object || Present(response, "Orders") || Present(response, "ErrorCode") || Present(response, "ModelState"))
                return Result(ExecutionCommandFailureReason.ConflictingResponse);
        }
        else if (HasRelatedResults(response) || Present(response, "ModelState"))
            return Result(ExecutionCommandFailureReason.ConflictingResponse);
        // ErrorInfo marks a failure whose code decides between pending and rejected.
        if (response.TryGetProperty("ErrorInfo", out JsonElement errorInfo) && errorInfo.ValueKind != JsonValueKind.Null)
        {
            string code = S(R(response, "ErrorInfo"), "ErrorCode");
            // The response's DiagnosticSecrets, or an empty array when absent, go to the filter
            // together with the code.
            string? safeCode = SafeSaxoCommandCode(code, received.DiagnosticSecrets ?? []);
            bool pending;
            // A 202 status or one of three codes means the command may still take effect, so it is
            // reported as Pending. Any other code on another status is a rejection.
            pending = received.StatusCode == 202 || code is "OrderCommandPending" or "OrderCommandTimeout" or "TradeNotCompleted";
            string? id = OptionalString(response, "OrderId");
            // A returned OrderId is tolerated only for a pending outcome, and for replace or
            // cancel only when it equals the command's own id; a submit may learn its new id here.
            if (id is not null && (!pending || (command.Kind != ExecutionCommandKind.Submit && id != command.BrokerOrderId))) return Result(ExecutionCommandFailureReason.ConflictingResponse, safeCode);
            // Pending results prefer the returned id over the command's; rejections keep the
            // command's id and add the filtered broker Message as the rejection reason.
            return new BrokerCommandResult(false, pending ? id ?? command.BrokerOrderId : command.BrokerOrderId, pending ? "BrokerOutcomeUnknown" : "BrokerRejected", pending)
            { CommandDiagnostic = new ExecutionCommandDiagnostic(Provider, ExecutionCommandFailureStage.Response, pending ? ExecutionCommandFailureReason.Pending : ExecutionCommandFailureReason.BrokerRejected, received.StatusCode, safeCode, BrokerRejectionReason: pending ? null : SafeSaxoCommandMessage(R(response, "ErrorInfo"), received.DiagnosticSecrets ?? [])) };
        }
        // A 202 without ErrorInfo is accepted but not finished, so the outcome stays unknown and
        // is marked Pending.
        if (received.StatusCode == 202)
        {
            string? id = OptionalString(response, "OrderId");
            if (command.Kind != ExecutionCommandKind.Submit && id is not null && id != command.BrokerOrderId) return Result(ExecutionCommandFailureReason.ConflictingResponse);
            return new BrokerCommandResult(false, id ?? command.BrokerOrderId, "BrokerOutcomeUnknown", true)
                { CommandDiagnostic = new ExecutionCommandDiagnostic(Provider, ExecutionCommandFailureStage.Response, ExecutionCommandFailureReason.Pending, 202) };
        }
        // Any status other than 200 or 201 that reached here is reported as an Http failure with
        // an unknown outcome.
        if (received.StatusCode is not (200 or 201)) return Result(received.StatusCode == 404 ? ExecutionCommandFailureReason.Http : ExecutionCommandFailureReason.Http);
        // A submit accepts whatever OrderId the broker assigned; replace and cancel must get their
        // own id back.
        string orderId = S(response, "OrderId");
        if (command.Kind != ExecutionCommandKind.Submit && orderId != command.BrokerOrderId) return Result(ExecutionCommandFailureReason.ConflictingResponse);
        return new BrokerCommandResult(true, orderId, null, false);
    }

    /// <summary>
    /// Filters the code through SafeDiscoveryDetail with a limit of 64 and keeps it only if
    /// IsSaxoCode accepts the result. Otherwise, including when the helper returns null, it returns
    /// "UnrecognizedBrokerError", so this method never returns null.
    /// </summary>
    private static string? SafeSaxoCommandCode(string? code, string[] secrets)
    {
        string? safe = SaxoInstrumentDiscovery.SafeDiscoveryDetail(code, secrets, 64);
        return safe is not null && ExecutionCommandDiagnostics.IsSaxoCode(safe) ? safe : "UnrecognizedBrokerError";
    }

    /// <summary>
    /// Only a string Message yields text, passed through the helper with a 1023 limit; a missing or
    /// non-string Message gives null.
    /// </summary>
    private static string? SafeSaxoCommandMessage(JsonElement error, string[] secrets)
    {
        return error.TryGetProperty("Message", out JsonElement m) && m.ValueKind == JsonValueKind.String ?
            SaxoInstrumentDiscovery.SafeDiscoveryDetail(m.GetString(), secrets, 1023) : null;
    }

    /// <summary>
    /// Accepts an object of 1 to 64 properties, each name up to 256 characters and each value an
    /// array of 1 to 16 strings. Example: {"Amount":["too small"]} passes, {} fails because fields
    /// stays 0, and {"Amount":[]} fails on the array length.
    /// </summary>
    private static bool ValidModelState(JsonElement model)
    {
        if (model.ValueKind != JsonValueKind.Object) return false;
        int fields = 0;
        foreach (JsonProperty property in model.EnumerateObject())
        {
            if (++fields > 64 || property.Name.Length > 256 || property.Value.ValueKind != JsonValueKind.Array ||
                property.Value.GetArrayLength() is < 1 or > 16 || property.Value.EnumerateArray().Any(static value => value.ValueKind != JsonValueKind.String)) return false;
        }
        return fields > 0;
    }
    private readonly HttpClient client;
    private readonly TimeProvider clock;
    /// <summary>
    /// Kept apart from clock. In this part only clock is read, for the history bound and the
    /// future-activity check.
    /// </summary>
    private readonly TimeProvider requestClock;
    private SaxoRequestPacer? pacer;
    private CancellationTokenSource? connectionLifetime;
    private ExecutionConnection? connection;
    private string? credential;
    /// <summary>
    /// Keyed by ordinal string comparison, like the other broker-id dictionaries here.
    /// </summary>
    private readonly Dictionary<string, BrokerFill> fills = new(StringComparer.Ordinal);
    private readonly SaxoOAuthSession? oauthSession;
    private readonly bool allowMissingCurrencyQuotes;
    private readonly bool includeCurrencyConversion;
    private readonly BrokerDisplayFeed displayFeed = new();
    private readonly SemaphoreSlim displayGate = new(1, 1);
    private string? accountId;
    private Dictionary<string, JsonElement> verifiedDetails = new(StringComparer.Ordinal);
    private Uri? root;
    private DateTimeOffset historyStart;
    private Dictionary<string, ConversionPair> conversionPairs = new(StringComparer.Ordinal);
    /// <summary>
    /// A concurrent dictionary, unlike the plain dictionaries beside it, so it can be read and
    /// updated without an external lock.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> conversionRetryAfter = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim historyGate = new(1, 1);
    private volatile bool displayFailed;
    /// <summary>
    /// Starts as UnknownMarketDataSession and is volatile so readers on other threads see the
    /// latest assignment.
    /// </summary>
    private volatile SaxoMarketDataSession marketDataSession = UnknownMarketDataSession;
    private readonly SemaphoreSlim sessionCapabilityGate = new(1, 1);
    private readonly object sessionEvidenceSync = new();
    private long sessionEvidenceVersion;
    private string displaySymbols = "";
    private volatile string displayDiagnostic = "Saxo quote stream waiting for subscriptions.";
    private volatile string displayLastInterruption = "";
    private readonly ISaxoQuoteStreamFactory quoteStreamFactory;
    private CancellationTokenSource? displayLifetime;
    private Task? displayTask;
    private ExecutionConnection? displayConnection;

    /// <summary>
    /// Same shape as resolvedActivityTies, except that the stored order may be null.
    /// </summary>
    private readonly Dictionary<string, (ExecutionConnection Connection, string Evidence, BrokerOrder? Order)> terminalPriceProofs = new(StringComparer.Ordinal);

    public SaxoOpenApiBroker(HttpMessageHandler? handler = null, TimeProvider? clock = null, TimeProvider? requestClock = null, SaxoOAuthSession? oauthSession = null, bool allowMissingCurrencyQuotes = false, bool includeCurrencyConversion = true, ISaxoQuoteStreamFactory? quoteStreamFactory = null)
    {
        // The default handler allows cross-site redirects. The infinite timeout stops HttpClient
        // from cancelling on its own timer, so calls end only through their cancellation tokens or
        // the handler.
        client = new HttpClient(handler ?? BrokerHttpTransport.CreateHandler(allowCrossSiteRedirect: true))
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        this.clock = clock ?? TimeProvider.System;
        this.requestClock = requestClock ?? TimeProvider.System;
        this.oauthSession = oauthSession;
        this.allowMissingCurrencyQuotes = allowMissingCurrencyQuotes;
        this.includeCurrencyConversion = includeCurrencyConversion;
        this.quoteStreamFactory = quoteStreamFactory ?? new SaxoQuoteStreamFactory();
    }

    /// <summary>
    /// Moves historyStart back to the UTC midnight of the earliest request, but never earlier than
    /// 13 days before today's UTC date. Example: on day 20, a request recorded on day 1 gives day
    /// 7; a request on day 18 with historyStart on day 10 keeps day 10.
    /// </summary>
    private DateTimeOffset ReconciliationHistoryStart(ExecutionReconciliationRequest[] requests)
    {
        DateTimeOffset scoped = historyStart;
        foreach (ExecutionReconciliationRequest request in requests)
        {
            // A null request, a blank reference or a non-UTC timestamp throws instead of being
            // skipped.
            if (request is null || string.IsNullOrWhiteSpace(request.ClientReference) || request.RecordedUtc.Offset != TimeSpan.Zero) throw ExecutionProtocol.Error("ReconciliationHistory", "An outstanding request has invalid history identity or time.");
            DateTimeOffset requestDay = new(request.RecordedUtc.UtcDateTime.Date, TimeSpan.Zero);
            if (requestDay < scoped) scoped = requestDay;
        }
        DateTimeOffset bounded = new DateTimeOffset(clock.GetUtcNow().UtcDateTime.Date, TimeSpan.Zero).AddDays(-13);
        return scoped < bounded ? bounded : scoped;
    }

    /// <summary>
    /// Starts from the broker ids already bound on the requests, then adds the OrderId of every row
    /// whose external reference matches one of them. Each row passes through Account first,
    /// including rows that do not match.
    /// </summary>
    private HashSet<string> ReconciliationOrderIds(IEnumerable<JsonElement> rows, ExecutionReconciliationRequest[] requests)
    {
        HashSet<string> references = requests.Select(r => r.ClientReference).ToHashSet(StringComparer.Ordinal);
        HashSet<string> brokerOrderIds = requests.Select(r => r.BrokerOrderId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        foreach (JsonElement row in rows)
        {
            Account(row);
            string? reference = ExternalReference(row);
            if (reference is not null && references.Contains(reference)) brokerOrderIds.Add(S(row, "OrderId"));
        }
        return brokerOrderIds;
    }

    /// <summary>
    /// Complete means FinalFill with a positive quantity that is entirely filled; partial and
    /// zero-quantity orders never qualify.
    /// </summary>
    private static bool IsCompleteSaxoFill(BrokerOrder order) => order.Status == "FinalFill" && order.Quantity > 0 && order.FilledQuantity == order.Quantity;

    /// <summary>
    /// Every request sharing the order's client reference is checked. A bound id mismatch, or a
    /// changed symbol or side, throws for any kind; submit and replace also need the full order
    /// terms to match.
    /// </summary>
    private static void ValidateReconciliationReference(BrokerOrder order, ExecutionReconciliationRequest[] requests)
    {
        foreach (ExecutionReconciliationRequest request in requests.Where(r => r.ClientReference == order.ClientReference))
        {
            string? boundBrokerOrderId = request.BrokerOrderId;
            if (boundBrokerOrderId is not null && boundBrokerOrderId != order.BrokerOrderId) throw ExecutionProtocol.Error("ReconciliationConflict", "An exact outstanding request reference returned a different broker order identity.");
            if (order.Symbol != request.Order.Symbol || order.Side != request.Order.Side)
                throw ExecutionProtocol.Error("ReconciliationConflict", $"Saxo order {order.BrokerOrderId} changed the instrument or side associated with its exact request reference.");
            // Cancel observes one specific identifier. For submit/replace, an identifier created from a
            // recovered prepared command still needs the exact original economic match.
            if (request.Kind is ExecutionCommandKind.Submit or ExecutionCommandKind.Replace)
            {
                // Saxo's FinalFill activity does not preserve a stop's order-book trigger price.
                // A complete fill of the exact recovered order may not contradict order placement.
                ExecutionOrder observed = new(order.Symbol, order.Side, order.Quantity, order.Type, order.LimitPrice, order.StopPrice, order.TimeInForce, order.ExpiresAt);
                // Example: a fully filled stop whose activity reports StopPrice null borrows the
                // requested StopPrice and compares equal. A partly filled order keeps its nulls
                // and must match as observed.
                ExecutionOrder comparable = IsCompleteSaxoFill(order)
                    ? observed with { LimitPrice = observed.LimitPrice ?? request.Order.LimitPrice, StopPrice = observed.StopPrice ?? request.Order.StopPrice }
                    : observed;
                if (comparable != request.Order)
                {
                    // The message compares the request against the raw observed order, not the
                    // adjusted one, so it shows the values Saxo actually returned.
                    List<string> differences = [];
                    // Records a field only when the values differ under the default equality for
                    // their type, formatted with the invariant culture.
                    void Append<T>(string field, T requested, T actual)
                    {
                        if (!EqualityComparer<T>.Default.Equals(requested, actual))
                            differences.Add(FormattableString.Invariant($"{field} requested {requested}, observed {actual}"));
                    }
                    Append("Symbol", request.Order.Symbol, observed.Symbol);
                    Append("Side", request.Order.Side, observed.Side);
                    Append("Quantity", request.Order.Quantity, observed.Quantity);
                    Append("Type", request.Order.Type, observed.Type);
                    Append("LimitPrice", request.Order.LimitPrice, observed.LimitPrice);
                    Append("StopPrice", request.Order.StopPrice, observed.StopPrice);
                    Append("TimeInForce", request.Order.TimeInForce, observed.TimeInForce);
                    Append("ExpiresAt", request.Order.ExpiresAt, observed.ExpiresAt);
                    throw ExecutionProtocol.Error("ReconciliationConflict", $"Saxo order {order.BrokerOrderId} ({order.Status}) differs from its {request.Kind} request: {string.Join("; ", differences)}. Original request and broker evidence are retained.");
                }
            }
        }
    }

    /// <summary>
    /// Confirms one tied order against Saxo's audit log. It reads exactly one latest Confirmed
    /// activity for the order and checks account, client, id, instrument and side. It accepts an
    /// older activity only under the timing or terminal rules below, checks it against pending
    /// requests, and caches terminal states.
    /// </summary>
    private async Task<BrokerOrder> ReadLatestOrderActivity(ExecutionConnection selected, BrokerOrder tied, DateTimeOffset tiedTime, BrokerOrder[] tiedOrders, string evidence, ExecutionReconciliationRequest[] pendingRequests, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A terminal audit result is reused only for the same connection and the same evidence.
        if (resolvedActivityTies.TryGetValue(tied.BrokerOrderId, out (ExecutionConnection WhoNeedsIt, string ForWhat, BrokerOrder Haveit) resolved) &&
            ReferenceEquals(resolved.WhoNeedsIt, selected) && resolved.ForWhat == evidence)
        {
            ValidateReconciliationReference(resolved.Haveit, pendingRequests);
            return resolved.Haveit;
        }
        // OrderId is the exact audit equality key; never use a broader increment query or a
        // lexical result cap to select the latest state of the order.
        JsonElement[] rows = await Collection("cs/v1/audit/orderactivities?AccountKey=" + E(selected.AccountKey) + "&ClientKey=" + E(selected.ClientKey) + "&OrderId=" + E(tied.BrokerOrderId) + "&EntryType=Last&IncludeSubAccounts=false&$top=1000", token, false).ConfigureAwait(false);
        if (rows.Length != 1) throw ExecutionProtocol.Error("Response", "Saxo has not returned one authoritative latest state for a tied order activity. Retry Reconcile account after reviewing Orders.");
        JsonElement row = rows[0];
        PositionHistoryAccount(row, selected, accountId);
        // ClientKey is checked only when the row carries it.
        if (row.TryGetProperty("ClientKey", out _) && S(row, "ClientKey") != selected.ClientKey) throw ExecutionProtocol.Error("Account", "Broker order activity belongs to another client.");
        DateTimeOffset auditTime = Utc(row, "ActivityTime");
        if (S(row, "OrderId") != tied.BrokerOrderId) throw ExecutionProtocol.Error("Response", "Saxo's latest order activity has a different OrderId.");
        if (S(row, "SubStatus") != "Confirmed") throw ExecutionProtocol.Error("Response", "Saxo's latest order state is not Confirmed. Retry Reconcile account after reviewing Orders.");
        BrokerOrder latest = WithConfirmedTerminalPrice(ParseActivityOrder(row));
        if (latest.Symbol != tied.Symbol || latest.Side != tied.Side) throw ExecutionProtocol.Error("Response", "Saxo's latest order activity changed the order's instrument or side.");
        bool latestMatches = tiedOrders.Any(order => ComparableBrokerOrder(order) == ComparableBrokerOrder(latest) && (latest.ClientReference is null || order.ClientReference is null || latest.ClientReference == order.ClientReference));
        // Example: snapshot time 12:00:05.700 and audit time 12:00:05.000 share a Unix second and
        // the audit time is whole, so a matching state is accepted despite being earlier.
        bool exactTrustedPoll = auditTime.UtcTicks % TimeSpan.TicksPerSecond == 0 && auditTime.ToUnixTimeSeconds() == tiedTime.ToUnixTimeSeconds() && latestMatches;
        // A terminal state matching a tied order may predate the snapshot; FinalFill also needs
        // its filled quantity to equal its quantity.
        bool advancedTerminal = latestMatches &&
            latest.Status is "FinalFill" or "Cancelled" or "Expired" &&
            (latest.Status != "FinalFill" || latest.FilledQuantity == latest.Quantity);
        // Null when no tied order reports a filled quantity, which turns off the fewer-fills check
        // below.
        decimal? maximumKnownFilled = tiedOrders.Max(order => order.FilledQuantity);
        // Saxo audit activity time is second-integral. An activity older than the snapshot is
        // accepted only within the snapshot's second or as a matching complete terminal state;
        // a future activity, or one with fewer fills than already known, is not accepted.
        if ((auditTime < tiedTime && !exactTrustedPoll && !advancedTerminal) || auditTime > clock.GetUtcNow() ||
            (maximumKnownFilled is not null && (latest.FilledQuantity is null || latest.FilledQuantity < maximumKnownFilled)))
            throw ExecutionProtocol.Error("Response", FormattableString.Invariant($"Saxo's order activity could not be confirmed: audit ActivityTime {auditTime:O}, ENS ActivityTime {tiedTime:O}; confirmed state match: {latestMatches}. Retry Reconcile account after reviewing Orders."));
        ValidateReconciliationReference(latest, pendingRequests);
        // Only terminal states are cached, because an open order's latest activity can still
        // change.
        if (latest.Status is "FinalFill" or "Cancelled" or "Expired")
        {
            if (resolvedActivityTies.Count >= 10000) resolvedActivityTies.Clear();
            resolvedActivityTies[tied.BrokerOrderId] = (selected, evidence, latest);
        }
        return latest;
    }


    /// <summary>
    /// Runs the shared core with no pre-dispatch callback.
    /// </summary>
    public Task<BrokerCommandResult> ExecuteAsync(ExecutionCommand command, CancellationToken cancellationToken = default) => ExecuteCoreAsync(command, null, cancellationToken);

    /// <summary>
    /// Rejects a null callback up front; the core receives it to run before dispatch.
    /// </summary>
    public Task<BrokerCommandResult> ExecuteValidatedAsync(ExecutionCommand command, Action beforeDispatch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        return ExecuteCoreAsync(command, beforeDispatch, cancellationToken);
    }

    public BrokerProvider Provider => BrokerProvider.Saxo;

    /// <summary>
    /// Passes null quote symbols, which the selection method receives in place of an explicit list.
    /// </summary>
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, CancellationToken cancellationToken = default) => ConfigureInstrumentSelectionAsync(instruments, null, cancellationToken);

    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, string[] quoteSymbols, CancellationToken cancellationToken = default)
    {
        // Unlike the overload above, an explicit quote list is required here, and null throws.
        ArgumentNullException.ThrowIfNull(quoteSymbols);
        return ConfigureInstrumentSelectionAsync(instruments, quoteSymbols, cancellationToken);
    }
}

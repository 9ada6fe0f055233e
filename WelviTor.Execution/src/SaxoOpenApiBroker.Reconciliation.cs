/*
 * Verifies instrument selections and reconciles a Saxo account into a BrokerSnapshot, and maps
 * order and position JSON to and from the engine's types. Instrument configuration builds a
 * candidate connection and verifies it under a linked deadline. It then swaps the shared
 * connection while holding displayGate. Reconciliation reads balances, open orders, net positions
 * and order activities in that order, and accumulates fills in the shared fills dictionary across
 * calls. It then collapses activities into one latest order per broker order id. Both entry points
 * rethrow caller cancellation as plain cancellation, turn a deadline expiry into a Timeout error,
 * and tag other failures with the stage they reached.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker :
    IExecutionCommandPreflight,
    IExecutionBroker,
    IAsyncDisposable,
    IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation, IExecutionHistoricalBars,
    IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker {
    /// <summary>
    /// Builds a candidate connection from the current one with the new instruments and quote
    /// symbols, and checks its shape before any network call. It commits verified details,
    /// conversion pairs and the connection only after verification succeeds, so a failure leaves
    /// the current selection in place.
    /// </summary>
    async Task ConfigureInstrumentSelectionAsync(
        ExecutionInstrument[] instruments,
        string[] quoteSymbols,
        CancellationToken cancellationToken) {
        // Captured by reference so a connection replaced by another caller during the awaits below
        // can be detected.
        var prior = Connected();
        var selected = ExecutionProtocol.Snapshot(prior with {
            Instruments = instruments,
            QuoteSymbols = quoteSymbols
        });
        ExecutionProtocol.Connection(selected);
        using var deadline = new CancellationTokenSource(ConnectionTimeout, clock);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            deadline.Token);
        try {
            var resolved = await VerifyMappedInstruments(selected, operation.Token).ConfigureAwait(false);
            operation.Token.ThrowIfCancellationRequested();
            // Aborts instead of overwriting a connection that changed during verification, since
            // the resolved details belong to the prior one.
            if (!ReferenceEquals(connection, prior))
                throw ExecutionProtocol.Error(
                    "State",
                    "The Saxo connection changed while instruments were being verified. Review the connection and try again.");
            verifiedDetails = resolved.Descriptions;
            conversionPairs = resolved.Pairs;
            // The display is stopped and the connection swapped while holding displayGate, so the
            // display code guarded by the same gate never runs between those two steps.
            await displayGate.WaitAsync(operation.Token).ConfigureAwait(false);
            try {
                await StopDisplayAsync().ConfigureAwait(false);
                connection = selected;
            } finally {
                displayGate.Release();
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw new OperationCanceledException(cancellationToken);
        } catch (OperationCanceledException) when (deadline.IsCancellationRequested) {
            throw ExecutionProtocol.Error(
                "Timeout",
                "Verifying Saxo instruments exceeded the 30-second limit. The existing instrument list was retained. Try again when the service is available.");
        } catch (ExecutionException error) {
            throw AtStage(error, selected.Environment, "instrument configuration", "instrument and currency verification");
        } catch (Exception error) when (IsResponseShapeError(error)) {
            throw AtStage(
                ResponseField("response structure"),
                selected.Environment,
                "instrument configuration",
                "instrument and currency verification");
        }
    }
    /// <summary>
    /// Both short overloads forward empty arrays, so every path runs the full reconciliation below.
    /// </summary>
    public Task<BrokerSnapshot> ReconcileAsync(CancellationToken cancellationToken = default) =>
        ReconcileAsync(Array.Empty<string>(), cancellationToken);
    public Task<BrokerSnapshot> ReconcileAsync(string[] additionalRiskSymbols, CancellationToken cancellationToken = default) =>
        ReconcileAsync(additionalRiskSymbols, Array.Empty<ExecutionReconciliationRequest>(), cancellationToken);
    public async Task<BrokerSnapshot> ReconcileAsync(
        string[] additionalRiskSymbols,
        ExecutionReconciliationRequest[] pendingRequests,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(pendingRequests);
        // The array is copied so that changes the caller makes to its own array during the awaits
        // do not reach the reconciliation.
        var requests = pendingRequests.ToArray();
        var selected = Connected();
        var additional = ExecutionProtocol.RequiredQuoteSymbols(selected, additionalRiskSymbols);
        using var deadline = new CancellationTokenSource(ReconciliationTimeout, clock);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, deadline.Token);
        try {
            return await ReconcileCoreAsync(selected, additional, requests, operation.Token)
                .ConfigureAwait(false);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw new OperationCanceledException(cancellationToken);
        } catch (OperationCanceledException) when (deadline.IsCancellationRequested) {
            throw ExecutionProtocol.Error(
                "Timeout",
                "Reconciling the Saxo account exceeded the 90-second limit. Check your network connection and retry Reconcile account before arming a strategy.");
        }
    }
    /// <summary>
    /// stage is updated before each broker call so the catch blocks can name the step that failed.
    /// </summary>
    async Task<BrokerSnapshot> ReconcileCoreAsync(
        ExecutionConnection selected,
        string[] additionalRiskSymbols,
        ExecutionReconciliationRequest[] pendingRequests,
        CancellationToken token) {
        var stage = "account balances";
        try {
            var identity = "AccountKey=" + E(selected.AccountKey) + "&ClientKey=" + E(selected.ClientKey);
        var balance = await Json(HttpMethod.Get, $"port/v1/balances?{identity}&FieldGroups=CalculateCashForTrading", null, token).ConfigureAwait(false);
        // The balance must be in the connection's currency with a reliable calculation; otherwise
        // no snapshot is produced.
        if (S(balance, "Currency") != selected.Currency || S(balance, "CalculationReliability") != "Ok")
            throw ExecutionProtocol.Error("Account", "Broker balance currency or reliability is invalid.");
        var cash = N(balance, "CashBalance");
        var totalValue = N(balance, "TotalValue");
        stage = "open orders";
        var orders = (await Collection("port/v1/orders?" + identity + "&Status=All&$top=1000", token).ConfigureAwait(false))
            .Select(ParseOrder).ToArray();
        stage = "net positions";
        var positions = (await Collection($"port/v1/netpositions?{identity}&FieldGroups=NetPositionBase,NetPositionView,DisplayAndFormat&$top=1000", token, true).ConfigureAwait(false)).Select(ParsePosition).ToArray();
        stage = "order activity history";
        // Activities are requested from a start derived from the pending requests, so older
        // activity for those orders can still be examined.
        var scopedHistoryStart = ReconciliationHistoryStart(pendingRequests);
        var activityRows = await Collection("ens/v1/activities?" + identity + "&Activities=Orders&FromDateTime=" + E(scopedHistoryStart.ToString("O", CultureInfo.InvariantCulture)) + "&$top=1000", token).ConfigureAwait(false);
        var relatedOrderIds = ReconciliationOrderIds(activityRows, pendingRequests);
        // Price proofs are prepared for the same rows the loop below keeps: at or after the scoped
        // start, and either after historyStart or tied to a related order id.
        await PrepareTerminalPriceProofs(
            selected,
            activityRows.Where(row => Utc(row, "ActivityTime") >= scopedHistoryStart &&
                (Utc(row, "ActivityTime") >= historyStart || relatedOrderIds.Contains(S(row, "OrderId")))).ToArray(),
            token).ConfigureAwait(false);
        var history = new List<(DateTimeOffset Activity, BrokerOrder Order)>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Every row is checked for account, activity type and unique SequenceId before any
        // filtering, so even rows later skipped must be well formed.
        foreach (var row in activityRows) {
            Account(row);
            if (S(row, "ActivityType") != "Orders") throw ExecutionProtocol.Error("Response", "Unexpected activity type.");
            var activityId = S(row, "SequenceId");
            if (!ids.Add(activityId)) throw ExecutionProtocol.Error("Response", "Duplicate broker activity identity.");
            if (S(row, "SubStatus") != "Confirmed") continue;
            var timestamp = Utc(row, "ActivityTime");
            if (timestamp < scopedHistoryStart) continue;
            // Rows older than historyStart are kept only when their OrderId is among the ids
            // related to the pending requests.
            if (timestamp < historyStart && !relatedOrderIds.Contains(S(row, "OrderId"))) continue;
            var status = S(row, "Status");
            var order = WithConfirmedTerminalPrice(ParseActivityOrder(row));
            ValidateReconciliationReference(order, pendingRequests);
            history.Add((timestamp, order));
            // Only Fill and FinalFill activities produce fills; every confirmed in-window
            // activity, whatever its status, enters the order history.
            if (status is "Fill" or "FinalFill") {
                var fill = new BrokerFill(
                    activityId,
                    S(row, "OrderId"),
                    Instrument(row).Symbol,
                    Side(row),
                    Math.Abs(N(row, "FillAmount")),
                    N(row, "ExecutionPrice"),
                    null,
                    timestamp);
                // fills persists across reconciliations, so a fill already seen under this
                // activity id must compare equal to the new one.
                if (fills.TryGetValue(activityId, out var prior) && prior != fill)
                    throw ExecutionProtocol.Error("Response", "A broker fill changed after it was observed.");
                fills[activityId] = fill;
                // The bound is checked after insertion, so the error fires once the count reaches
                // 10,001.
                if (fills.Count > 10_000) throw ExecutionProtocol.Error("Limit", "Broker fill history exceeded the session bound.");
            }
        }
        // Quotes are needed for symbols with non-zero positions, every open order and the extra
        // risk symbols.
        var quoteSymbols = ExecutionProtocol
            .RequiredQuoteSymbols(
                selected,
                positions.Where(p => p.Quantity != 0).Select(p => p.Symbol)
                    .Concat(orders.Select(o => o.Symbol))
                    .Concat(additionalRiskSymbols))
            .ToHashSet(StringComparer.Ordinal);
        var instruments = selected.Instruments.Where(i => quoteSymbols.Contains(i.Symbol)).ToArray();
        // Reset because the optional balance fields read next can fail, and that failure belongs
        // to the balance step.
        stage = "account balances";
        // Only non-stock instruments use MarginAvailableForTrading, while only stocks or an empty
        // set use CashAvailableForTrading. Mixed sets take the smaller of the two, for example
        // margin 5000 and cash 3000 give 3000, or null if either value is missing.
        decimal? initialMarginAvailable = instruments.Any(i => i.AssetType != "Stock")
            ? OptionalNumber(balance, "MarginAvailableForTrading")
            : OptionalNumber(balance, "CashAvailableForTrading");
        if (instruments.Any(i => i.AssetType == "Stock"))
            initialMarginAvailable = instruments.Any(i => i.AssetType != "Stock")
                ? initialMarginAvailable is { } margin && OptionalNumber(balance, "CashAvailableForTrading") is { } cashAvailable
                    ? Math.Min(margin, cashAvailable)
                    : null
                : OptionalNumber(balance, "CashAvailableForTrading");
        var accountState = new BrokerAccount(
            selected.AccountKey,
            selected.Currency,
            cash,
            totalValue,
            initialMarginAvailable,
            null,
            null,
            null);
        stage = "required instrument prices";
        var quotes = await CollectRequiredQuotes(selected, instruments, token).ConfigureAwait(false);
        stage = "order activity ordering";
        var finalHistory = new List<BrokerOrder>();
        // Each order's activities are sorted newest first, and the newest entry becomes the
        // reported order.
        foreach (var group in history.GroupBy(h => h.Order.BrokerOrderId, StringComparer.Ordinal)) {
            var last = group.OrderByDescending(h => h.Activity).ToArray();
            var latest = last[0].Order;
            // True when more than one distinct order shares the newest timestamp. The candidates
            // are serialized and sorted ordinally so the ambiguity text is the same for the same
            // input, and then resolved by a further read.
            if (last.Where(item => item.Activity == last[0].Activity).Select(item => item.Order).Distinct().Skip(1).Any()) {
                var ambiguous = JsonSerializer.Serialize(last.Where(item => item.Activity == last[0].Activity)
                    .Select(item => JsonSerializer.Serialize(new { item.Activity, item.Order }))
                    .Order(StringComparer.Ordinal));
                latest = await ReadLatestOrderActivity(
                    selected,
                    latest,
                    last[0].Activity,
                    last.Where(item => item.Activity == last[0].Activity).Select(item => item.Order).ToArray(),
                    ambiguous,
                    pendingRequests,
                    token).ConfigureAwait(false);
            }
            // A missing client reference is filled in from earlier activities with the same order
            // signature, but only when exactly one distinct reference exists among them.
            if (latest.ClientReference is null) {
                var reference = last.Where(item => OrderSignature(item.Order) == OrderSignature(latest))
                    .Select(item => item.Order.ClientReference).OfType<string>()
                    .Distinct(StringComparer.Ordinal).ToArray();
                if (reference.Length == 1) latest = latest with { ClientReference = reference[0] };
            }
            finalHistory.Add(latest);
        }
        await ReadMissingTerminalOrders(
            selected,
            orders,
            finalHistory,
            pendingRequests,
            token).ConfigureAwait(false);
        // Checked once more so a cancellation during the final reads does not yield a snapshot.
        token.ThrowIfCancellationRequested();
        // Fills are ordered by timestamp, then by id with ordinal comparison for ties. The cursor
        // is the scoped history start in round-trip format, and FillsComplete stays false.
        return new BrokerSnapshot(
            accountState,
            positions,
            orders,
            fills.Values.OrderBy(f => f.TimestampUtc)
                .ThenBy(f => f.FillId, StringComparer.Ordinal)
                .ToArray(),
            quotes.ToArray(),
            clock.GetUtcNow().ToUniversalTime(),
            Complete: true,
            FillsComplete: false,
            Cursor: scopedHistoryStart.ToString("O", CultureInfo.InvariantCulture)) {
            OrderHistory = finalHistory.ToArray()
        };
        } catch (ExecutionException error) {
            throw AtStage(error, selected.Environment, "reconciliation", stage);
        } catch (Exception error) when (IsResponseShapeError(error)) {
            throw AtStage(
                ResponseField("response structure"),
                selected.Environment,
                "reconciliation",
                stage);
        }
    }
    /// <summary>
    /// Gtc maps to GoodTillCancel and any other non-Day value to ImmediateOrCancel. Day without an
    /// expiry becomes DayOrder, and Day with an expiry becomes a timed GoodTillDate in the
    /// instrument's exchange time zone.
    /// </summary>
    Dictionary<string, object?> Duration(ExecutionOrder order, ExecutionInstrument instrument) {
        if (order.TimeInForce != TimeInForce.Day) return new() {
            ["DurationType"] = order.TimeInForce == TimeInForce.Gtc
                ? "GoodTillCancel"
                : "ImmediateOrCancel"
        };
        if (order.ExpiresAt is null) return new() { ["DurationType"] = "DayOrder" };
        // An expiry equal to the current clock time is rejected as well as past ones.
        if (order.ExpiresAt <= clock.GetUtcNow()) throw ExecutionProtocol.Error("Expiry", "The explicit expiry must be in the future.");
        var zone = TimeZoneInfo.FindSystemTimeZoneById(instrument.ExchangeTimeZoneId!);
        var local = TimeZoneInfo.ConvertTime(order.ExpiresAt.Value, zone).DateTime;
        // Local times that fall in a daylight-saving gap or overlap are rejected because they do
        // not name one instant.
        if (zone.IsAmbiguousTime(local) || zone.IsInvalidTime(local)) throw ExecutionProtocol.Error("Expiry", "Ambiguous exchange-local expiry is unsupported.");
        // Seconds are truncated by the format: an exchange-local 14:35:50 is sent as 14:35:00.
        return new() {
            ["DurationType"] = "GoodTillDate",
            ["ExpirationDateContainsTime"] = true,
            ["ExpirationDateTime"] = local.ToString("yyyy-MM-ddTHH:mm:00", CultureInfo.InvariantCulture)
        };
    }
    /// <summary>
    /// OrderTime is optional: a missing or null value leaves SubmittedUtc null rather than failing.
    /// </summary>
    BrokerOrder ParseOrder(JsonElement row) {
        Account(row); var parsed = OrderFields(row, "OpenOrderType", S(row, "Status"));
        return parsed with { SubmittedUtc = row.TryGetProperty("OrderTime", out var time) && time.ValueKind != JsonValueKind.Null ? Utc(row, "OrderTime") : null };
    }
    /// <summary>
    /// Activity rows carry the order type under OrderType, whereas open-order rows use
    /// OpenOrderType.
    /// </summary>
    BrokerOrder ParseActivityOrder(JsonElement row) => OrderFields(row, "OrderType", S(row, "Status"));
    /// <summary>
    /// Unknown order types or durations throw UnsupportedOrder instead of being approximated.
    /// GoodTillDate is reported as Day with an explicit expiry.
    /// </summary>
    BrokerOrder OrderFields(JsonElement row, string typeField, string status) {
        var instrument = Instrument(row);
        var type = S(row, typeField) switch {
            "Market" => OrderType.Market,
            "Limit" => OrderType.Limit,
            "Stop" => OrderType.Stop,
            "StopLimit" => OrderType.StopLimit,
            _ => throw ExecutionProtocol.Error("UnsupportedOrder", "A broker order type cannot be represented safely.")
        };
        var duration = row.GetProperty("Duration");
        var durationType = S(duration, "DurationType");
        var time = durationType switch {
            "GoodTillCancel" => TimeInForce.Gtc,
            "ImmediateOrCancel" => TimeInForce.Ioc,
            "DayOrder" or "GoodTillDate" => TimeInForce.Day,
            _ => throw ExecutionProtocol.Error("UnsupportedOrder", "A broker order duration cannot be represented safely.")
        };
        DateTimeOffset? expiry = null;
        // A timed expiry needs both an exchange time zone and a time component; the exchange-local
        // value is parsed with seconds and converted to UTC.
        if (durationType == "GoodTillDate") {
            if (
                instrument.ExchangeTimeZoneId is null ||
                !B(duration, "ExpirationDateContainsTime"))
                throw ExecutionProtocol.Error("Expiry", "An explicit exchange time zone and timed expiry are required.");
            var local = DateTime.ParseExact(
                S(duration, "ExpirationDateTime"),
                "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(instrument.ExchangeTimeZoneId);
            if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
                throw ExecutionProtocol.Error("Expiry", "Ambiguous exchange expiry.");
            expiry = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
        }
        var brokerOrderId = S(row, "OrderId");
        var clientReference = ExternalReference(row);
        var symbol = instrument.Symbol;
        var side = Side(row);
        // Quantities are stored as absolute values, and the direction is carried separately by the
        // side.
        var quantity = Math.Abs(N(row, "Amount"));
        var filledQuantity = OptionalNumber(row, "FilledAmount") is { } filled ? Math.Abs(filled) : (decimal?)null;
        // StopLimit takes its limit from StopLimitPrice and its stop from Price. Limit uses Price
        // as the limit and Stop uses Price as the stop, while Market has neither.
        var limitPrice = type is OrderType.StopLimit ? ActivityPrice(row, "StopLimitPrice", status)
            : type is OrderType.Limit ? ActivityPrice(row, "Price", status)
            : (decimal?)null;
        var stopPrice = type is OrderType.Stop or OrderType.StopLimit
            ? ActivityPrice(row, "Price", status) : (decimal?)null;
        return new(
            brokerOrderId, clientReference, symbol, side, type, quantity, filledQuantity,
            limitPrice, stopPrice, time, expiry, status);
    }
    /// <summary>
    /// The position must belong to this account with a reliable calculation, and its display
    /// currency must match the instrument's currency, or the connection's currency when the
    /// instrument has none.
    /// </summary>
    BrokerPosition ParsePosition(JsonElement row) {
        var basis = row.GetProperty("NetPositionBase");
        var view = row.GetProperty("NetPositionView");
        var instrument = Instrument(basis);
        var currency = instrument.Currency ?? connection.Currency;
        if (S(basis, "AccountId") != accountId ||
            S(view, "CalculationReliability") != "Ok" ||
            S(row.GetProperty("DisplayAndFormat"), "Currency") != currency)
            throw ExecutionProtocol.Error("Account", "Invalid broker position account, currency or reliability.");
        var symbol = instrument.Symbol;
        // The amount keeps its sign, unlike order quantities, so a short position stays negative.
        var quantity = N(basis, "Amount");
        var averageEntryPrice = OptionalNumber(view, "AverageOpenPrice");
        var lastPrice = OptionalNumber(view, "CurrentPrice");
        var marketValue = OptionalNumber(view, "MarketValue");
        var unrealizedPnl = OptionalNumber(view, "ProfitLossOnTradeInBaseCurrency");
        return new BrokerPosition(
            symbol, quantity, averageEntryPrice, lastPrice, marketValue,
            null, null, unrealizedPnl) with {
                Currency = currency,
                MarketValueCurrency = currency,
                NotionalExposureInAccountCurrency = OptionalNumber(view, "ExposureInBaseCurrency")
            };
    }
    /// <summary>
    /// Matches on both Uic and AssetType; SingleOrDefault throws if two mapped instruments match.
    /// An unmatched row throws with RequiresInstrumentMapping set.
    /// </summary>
    ExecutionInstrument Instrument(JsonElement row) {
        var uic = row.GetProperty("Uic").GetInt32();
        var type = S(row, "AssetType");
        var mapped = Connected().Instruments.SingleOrDefault(i => i.BrokerInstrumentId == uic && i.AssetType == type);
        return mapped ?? throw new ExecutionException("Instrument",
            "The broker returned an unmapped instrument or asset type. Find and apply its instrument; reconciliation will run again.")
            { RequiresInstrumentMapping = true };
    }
}

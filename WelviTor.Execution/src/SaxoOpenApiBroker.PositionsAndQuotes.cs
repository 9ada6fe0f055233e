/*
 * Checks a single Saxo position before a close, builds position history from closed and open
 * position rows, gathers quotes with optional currency-conversion rates, and parses quote rows.
 * Every response field is read through strict helpers (R, S, N, B and their optional forms), which
 * turn a missing or malformed field into a "Response" ExecutionException that names the field. The
 * position methods capture the current connection first and compare it by reference after their
 * awaits, so a reconnect part-way through raises an error instead of mixing data from two
 * accounts. When allowMissingCurrencyQuotes is set, conversion failures are tolerated and each
 * failing currency is skipped for one minute through conversionRetryAfter.
 */
using WelviTor.Engine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IExecutionInstrumentSelectionConfiguration, IExecutionHistoryScopedReconciliation, IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker
{ 
    /// <summary>
    /// Sends no order. It re-reads the position and its client from Saxo and returns normally only
    /// if every check below passes; any mismatch throws before a close could be sent.
    /// </summary>
    public async Task ValidatePositionCloseAsync(BrokerPositionClose position, ExecutionOrder order, CancellationToken token = default)
    {
        var selected = Connected(); position.Validate(ExecutionCommandKind.Submit, order, Provider, requireExecutionExactness: true);
        var basisResponse = await Json(HttpMethod.Get, $"port/v1/positions/{E(position.PositionId)}?AccountKey={E(selected.AccountKey)}&ClientKey={E(selected.ClientKey)}&FieldGroups=PositionBase", null, token).ConfigureAwait(false);
        var basis = R(basisResponse, "PositionBase");
        PositionHistoryAccount(basis, selected, accountId!);
        // Each reviewed value must still match exactly. A price that is now missing compares as
        // null against the reviewed price and fails. The open time is checked against the clock,
        // so a future timestamp throws instead of comparing.
        if (!ReferenceEquals(connection, selected) || S(basisResponse, "PositionId") != position.PositionId || Instrument(basis).Symbol != order.Symbol || N(basis, "Amount") != position.Quantity || PositionHistoryPrice(basis, "OpenPrice") != position.OpenPrice || PositionHistoryTime(basis, "ExecutionTimeOpen", clock.GetUtcNow()) != position.EntryTimeUtc)
            throw ExecutionProtocol.Error("PositionChanged", "The selected Saxo position changed after review. Refresh Positions; no close was sent.");
        // Closing is allowed only for status Open or PartiallyClosed with CanBeClosed true and no
        // RelatedPositionId. Any LockedByBackOffice value other than false blocks the close,
        // including JSON null.
        if (S(basis, "Status") is not ("Open" or "PartiallyClosed") || !B(basis, "CanBeClosed") || basis.TryGetProperty("LockedByBackOffice", out var locked) && locked.ValueKind != JsonValueKind.False || !string.IsNullOrEmpty(OptionalString(basis, "RelatedPositionId")))
            throw ExecutionProtocol.Error("PositionAction", "Saxo does not currently allow this position ID to be closed. Review its status in Saxo before another action.");
        // With && binding tighter than ||, this blocks when RelatedOpenOrders is present but
        // neither null nor an array, or when it is a non-empty array. When the property is absent,
        // related stays default (Undefined), so the second test is false.
        if (basis.TryGetProperty("RelatedOpenOrders", out var related) && related.ValueKind is not JsonValueKind.Null && related.ValueKind is not JsonValueKind.Array || related.ValueKind == JsonValueKind.Array && related.GetArrayLength() != 0)
            throw ExecutionProtocol.Error("PositionAction", "This Saxo position has related working orders. Review and cancel those orders explicitly before closing this position ID.");
        var client = await Json(HttpMethod.Get, $"port/v1/clients/{E(selected.ClientKey)}", null, token).ConfigureAwait(false);
        var profile = S(client, "PositionNettingProfile"); var forced = basis.TryGetProperty("IsForceOpen", out var forceOpen) && forceOpen.ValueKind == JsonValueKind.True;
        // Passes for FifoEndOfDay, or for FifoRealTime or AverageRealTime only when the position
        // is force-open. The connection is re-checked because the client read awaited.
        if (!ReferenceEquals(connection, selected) || S(client, "ClientKey") != selected.ClientKey || profile != "FifoEndOfDay" && (!forced || profile is not ("FifoRealTime" or "AverageRealTime")))
            throw ExecutionProtocol.Error("PositionAction", "This Saxo netting profile does not permit an exact position-ID close for this leg. Use the separately reviewed net-position action if intended.");
        // A cancellation that arrives after the last read still fails the call, so the caller
        // never treats an unfinished validation as passed.
        token.ThrowIfCancellationRequested();
    }

    public async Task<BrokerPositionHistory> ReadPositionHistoryAsync(CancellationToken cancellationToken = default)
    {
        // Requires an account id that has already been verified. It is copied here so a later
        // change to accountId can be detected at the check further down.
        ExecutionConnection selected = Connected(); string selectedAccountId = accountId ?? throw ExecutionProtocol.Error("State", "Verify the Saxo account before reading position history.");
        // The deadline runs on the injected clock. The linked token stops both reads when either
        // the caller cancels or the deadline fires, and the catch filters below tell the two cases
        // apart.
        using var deadline = new CancellationTokenSource(ConnectionTimeout, clock);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        // stage names the step in progress so that AtStage can report where a failure happened.
        string stage = "closed positions";
        try
        {
            var identity = "AccountKey=" + E(selected.AccountKey) + "&ClientKey=" + E(selected.ClientKey);
            string? closedUnavailable = null;
            JsonElement[] closedRows;
            try
            {
                closedRows = await Collection("port/v1/closedpositions?" + identity + "&FieldGroups=ClosedPosition&$top=1000", operation.Token).ConfigureAwait(false);
            }
            catch (ExecutionException error) when (error.Code == "Http" || error.Code == "Response" && error.Message.Contains("HTTP 204", StringComparison.Ordinal))
            {
                // An HTTP error, or a response error reporting HTTP 204, leaves the closed list
                // empty and records why. Open positions are still read. Any other error ends the
                // whole read.
                closedRows = [];
                closedUnavailable = "Closed-position history is unavailable. Open-position entry times are loaded separately. " + error.Message;
            }
            stage = "position entry dates";
            var openRows = await Collection("port/v1/positions?" + identity + "&FieldGroups=PositionBase&$top=1000", operation.Token).ConfigureAwait(false);
            operation.Token.ThrowIfCancellationRequested();
            // Both collections were read across awaits, so the snapshot is returned only if the
            // same connection and account are still selected.
            if (!ReferenceEquals(connection, selected) || accountId != selectedAccountId)
                throw ExecutionProtocol.Error("State", "The Saxo connection changed while position history was being read. Refresh history for the current account.");
            // One capture time serves as the snapshot time and as the upper bound for every
            // timestamp, so a row dated later than this throws.
            DateTimeOffset captured = clock.GetUtcNow().ToUniversalTime();
            var closed = new List<BrokerClosedPosition>(); var open = new List<BrokerPositionEntry>();
            var closedIds = new HashSet<string>(StringComparer.Ordinal); var openIds = new HashSet<string>(StringComparer.Ordinal);
            stage = "closed position records";
            foreach (var row in closedRows)
            {
                var basis = row.GetProperty("ClosedPosition"); PositionHistoryAccount(basis, selected, selectedAccountId);
                // A repeated closed-position id rejects the whole response instead of listing it
                // twice.
                var id = S(row, "ClosedPositionUniqueId"); if (!closedIds.Add(id)) throw ExecutionProtocol.Error("Response", "Duplicate broker closed-position identity.");
                var instrument = Instrument(basis); decimal quantity = Math.Abs(N(basis, "Amount"));
                if (quantity == 0m) throw ExecutionProtocol.Error("Response", "The broker closed-position quantity must be nonzero.");
                // The exit side is the opposite of the opening direction. A position opened with
                // Sell was closed by a Buy.
                OrderSide exitSide = S(basis, "BuyOrSell") switch
                {
                    "Sell" => OrderSide.Buy,
                    "Buy" => OrderSide.Sell,
                    _ => throw ExecutionProtocol.Error("Response", "Invalid broker closed-position closing direction.")
                };
                DateTimeOffset? entry = PositionHistoryTime(basis, "ExecutionTimeOpen", captured), exit = PositionHistoryTime(basis, "ExecutionTimeClose", captured);
                // Only checked when both times are known; either may be null.
                if (entry is { } openedAt && exit is { } closedAt && openedAt > closedAt) throw ExecutionProtocol.Error("Response", "Broker position exit precedes its entry.");
                // The profit is read in the account base currency and labelled with the connection
                // currency. A missing value stays null.
                closed.Add(new BrokerClosedPosition(id, instrument.Symbol, exitSide, quantity, PositionHistoryPrice(basis, "OpenPrice"), PositionHistoryPrice(basis, "ClosingPrice"), entry, exit)
                    { RealizedPnl = OptionalNumber(basis, "ClosedProfitLossInBaseCurrency"), PnlCurrency = selected.Currency });
            }
            stage = "position entry dates";
            foreach (var entryRow in openRows)
            {
                var basis = entryRow.GetProperty("PositionBase"); PositionHistoryAccount(basis, selected, selectedAccountId);
                if (!openIds.Add(S(entryRow, "PositionId"))) throw ExecutionProtocol.Error("Response", "Duplicate broker position identity.");
                // Duplicate ids are rejected before any row is filtered. Rows with zero amount or
                // status Closed are skipped, and the amount keeps its sign.
                var status = S(basis, "Status"); decimal signedQuantity = N(basis, "Amount"); if (signedQuantity == 0m || status == "Closed") continue;
                var instrument = Instrument(basis);
                DateTimeOffset? opened = PositionHistoryTime(basis, "ExecutionTimeOpen", captured), closedTime = PositionHistoryTime(basis, "ExecutionTimeClose", captured);
                // An entry time is kept only for Open or PartiallyClosed rows with no close time.
                // Other statuses are still listed, but with a null open time.
                if (status is not ("Open" or "PartiallyClosed") || closedTime is not null) opened = null;
                open.Add(new BrokerPositionEntry(instrument.Symbol, signedQuantity, opened) { Id = S(entryRow, "PositionId"), OpenPrice = PositionHistoryPrice(basis, "OpenPrice") });
            }
            return new BrokerPositionHistory(selected.AccountKey, [.. closed], [.. open], captured) { ClosedPositionsUnavailableReason = closedUnavailable };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested) { throw ExecutionProtocol.Error("Timeout", "Reading optional Saxo position history exceeded the 30-second limit. Account reconciliation remains available."); }
        catch (ExecutionException error) { throw AtStage(error, selected.Environment, "position history", stage); }
        catch (Exception error) when (IsResponseShapeError(error)) { throw AtStage(ResponseField("position history structure"), selected.Environment, "position history", stage); }
    }
    /// <summary>
    /// AccountId must equal the expected id. AccountKey may be absent, but when present it must be
    /// a string equal to the connection's key.
    /// </summary>
    private static void PositionHistoryAccount(JsonElement basis, ExecutionConnection selected, string expectedAccountId)
    {
        if (S(basis, "AccountId") != expectedAccountId || basis.TryGetProperty("AccountKey", out var key) && (key.ValueKind != JsonValueKind.String || key.GetString() != selected.AccountKey))
            throw ExecutionProtocol.Error("Account", "Broker position history belongs to another account.");
    }
    /// <summary>
    /// Returns null when the field is absent or JSON null. Otherwise the value is parsed as UTC and
    /// rejected if it is later than captured.
    /// </summary>
    private static DateTimeOffset? PositionHistoryTime(JsonElement basis, string field, DateTimeOffset captured)
    {
        if (!basis.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        var timestamp = Utc(basis, field);
        if (timestamp > captured) throw ExecutionProtocol.Error("Response", "Broker position history contains a future timestamp.");
        return timestamp;
    }
    private static decimal? PositionHistoryPrice(JsonElement basis, string field)
    {
        // A null value makes the comparison false, so a missing price passes as null. Zero or
        // negative throws; for example, 0 is rejected and 0.01 is returned.
        decimal? value = OptionalNumber(basis, field); if (value <= 0m) throw ExecutionProtocol.Error("Response", "Broker position history contains an unsupported nonpositive price.");
        return value;
    }
    /// <summary>
    /// Only these two error codes count as a missing conversion, and only while
    /// allowMissingCurrencyQuotes is set.
    /// </summary>
    private bool MissingConversion(Exception error) => allowMissingCurrencyQuotes && (error is ExecutionException { Code: "CurrencyConversion" or "Forbidden" });
    private async Task<ConversionPair?> OptionalConversionPair(string currency, string accountCurrency, CancellationToken token)
    {
        // With no back-off entry, GetValueOrDefault gives DateTimeOffset.MinValue, which is never
        // later than now, so the pair is resolved. A tolerated failure blocks that currency for
        // one minute.
        if (allowMissingCurrencyQuotes && conversionRetryAfter.GetValueOrDefault(currency) > clock.GetUtcNow()) return null;
        try { return await ResolveConversionPair(currency, accountCurrency, token).ConfigureAwait(false); }
        catch (Exception error) when (MissingConversion(error)) { conversionRetryAfter[currency] = clock.GetUtcNow().AddMinutes(1); return null; }
    }
    private async Task<(decimal? Rate, DateTimeOffset? Verified, bool? Delayed)> OptionalConversion(ExecutionInstrument instrument, CancellationToken token)
    {
        // Returns three nulls without a request when no pair is cached for the currency, or while
        // that currency's back-off is active.
        if (!conversionPairs!.ContainsKey(instrument.Currency) || allowMissingCurrencyQuotes && conversionRetryAfter.GetValueOrDefault(instrument.Currency) > clock.GetUtcNow()) return (null, null, null);
        try { return await Conversion(instrument, token).ConfigureAwait(false); }
        catch (Exception error) when (MissingConversion(error)) { conversionRetryAfter[instrument.Currency] = clock.GetUtcNow().AddMinutes(1); return (null, null, null); }
    }

    private async Task<BrokerQuote[]> CollectRequiredQuotes(ExecutionConnection selected, ExecutionInstrument[] instruments, CancellationToken token)
    {
        // Resolve the small number of backing pairs before concurrent Info-Price requests; no account, selection or connection field changes.
        var currencies = instruments.Where(i => (i.Currency ?? selected.Currency) != selected.Currency).GroupBy(i => i.Currency, StringComparer.Ordinal).Select(g => g.First()).ToArray();
        // Pairs are resolved one at a time before the concurrent work starts. A currency whose
        // pair could not be resolved gets no conversion task, so its quotes carry a null rate.
        foreach (var instrument in currencies)
            if (!conversionPairs!.ContainsKey(instrument.Currency))
                if (await OptionalConversionPair(instrument.Currency, selected.Currency, token).ConfigureAwait(false) is { } pair) conversionPairs.Add(instrument.Currency, pair);
        // At most four requests run at once; conversions and quotes share these slots.
        using var concurrency = new SemaphoreSlim(4, 4);
        // A separate linked source lets the first hard failure cancel the rest of the batch
        // without cancelling the caller's token.
        using var batch = CancellationTokenSource.CreateLinkedTokenSource(token);
        Exception? firstFailure = null;
        async Task<T> Guarded<T>(string key, Func<Task<T>> work)
        {
            try
            {
                await concurrency.WaitAsync(batch.Token).ConfigureAwait(false);
                // Checking the batch token after the work means a result that finishes after the
                // batch was cancelled is discarded instead of returned.
                try { var value = await work().ConfigureAwait(false); batch.Token.ThrowIfCancellationRequested(); return value; }
                finally { concurrency.Release(); }
            }
            // Deliberately: cancellation is not an ordinary quote failure and stops the whole optional batch.
            catch (Exception error) when (!(error is OperationCanceledException && batch.IsCancellationRequested) && MissingConversion(error) || error is OperationCanceledException && !batch.IsCancellationRequested)
            {
                // Tolerated failures are a missing conversion, or a cancellation that did not come
                // from the batch. Each one adds a warning and is rethrown, but it neither sets
                // firstFailure nor cancels the other requests.
                string warning = error is OperationCanceledException ? "timed out" : error.Message;
                RequestWarnings.Add($"Optional '{key}' {warning}: {error.Message}");
                throw;
            }
            catch (Exception error)
            {
                // Only the first hard failure is kept, and cancelling the batch stops the requests
                // still waiting for a slot.
                firstFailure ??= error;
                batch.Cancel();
                throw;
            }
        }
        // ToDictionary calls Guarded eagerly, so each conversion task starts here, one per
        // currency that has a pair.
        var conversions = currencies.Where(i => conversionPairs!.ContainsKey(i.Currency)).ToDictionary(i => i.Currency, i => Guarded(i.Currency, () => Conversion(i, batch.Token)), StringComparer.Ordinal);
        // Each quote awaits its currency's conversion task while it still holds its slot.
        // Instruments in the account currency, with a null currency, or with no pair get a null
        // CurrencyToAccountRate.
        var quotes = instruments.Select(i => Guarded(i.Symbol, async () => await Quote(i, batch.Token).ConfigureAwait(false)
            with { CurrencyToAccountRate = i.Currency is not null && conversions.TryGetValue(i.Currency, out var pair) ? (await pair.ConfigureAwait(false)).Rate : null }
        )).ToArray();
        try
        {
            // Conversion tasks are awaited as well, so a conversion failure surfaces even when no
            // quote awaited it.
            await Task.WhenAll(quotes.Cast<Task>().Concat(conversions.Values)).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Results come back in the same order as the instruments passed in.
            return quotes.Select(task => task.Result).ToArray();
        }
        catch
        {
            token.ThrowIfCancellationRequested();
            // The caller's own cancellation is reported first. Next comes the first hard failure,
            // rethrown with its original stack, and otherwise the exception from WhenAll.
            if (firstFailure is not null) ExceptionDispatchInfo.Capture(firstFailure).Throw();
            throw;
        }
    }

    /// <summary>
    /// With conversion set, quote errors carry the code CurrencyConversion, which MissingConversion
    /// may tolerate. Market-data access and availability errors keep their own codes either way.
    /// </summary>
    private ParsedQuote ReadQuote(JsonElement row, bool conversion = false)
    {
        var quote = R(row, "Quote"); var bidType = OptionalString(quote, "PriceTypeBid"); var askType = OptionalString(quote, "PriceTypeAsk");
        if (bidType == "NoAccess" || askType == "NoAccess")
        {
            var required = conversion ? "required account-currency conversion feed" : "selected instrument's price feed";
            // Needs an active connection; the message differs between Simulation and live.
            var action = connection!.Environment == BrokerEnvironment.Simulation
                ? "Saxo Simulation restricts non-FX market data. Enabling a live subscription does not guarantee Simulation access. Select a contract with confirmed SIM quote access or ask Saxo to confirm availability for this SIM account."
                : "Confirm the required live market-data entitlement and OpenAPI access with Saxo, then reconcile again.";
            throw ExecutionProtocol.Error("MarketDataAccess", $"Saxo reports NoAccess for the {required}. {action} No price was assumed.");
        }
        if (bidType is "NoMarket" or "Pending" || askType is "NoMarket" or "Pending")
            throw ExecutionProtocol.Error("MarketDataUnavailable", "Saxo reports NoMarket or Pending for this quote. Wait for the market-data feed to become available, then reconcile again. No price was assumed.");
        if (S(quote, "ErrorCode") != "None") throw ExecutionProtocol.Error(conversion ? "CurrencyConversion" : "Market", "Saxo reported a quote error. Check market-data availability and reconcile again.");
        // The bid must be positive and the ask must not be below it. A bid of 1.10 with an ask of
        // 1.09 is rejected, while equal bid and ask pass.
        decimal bid = N(quote, "Bid"), ask = N(quote, "Ask"); if (bid <= 0 || ask < bid) throw ExecutionProtocol.Error(conversion ? "CurrencyConversion" : "Market", "The Saxo bid/ask quote is invalid. No usable price was recorded.");
        var delay = OptionalNumber(quote, "DelayedByMinutes");
        // The delay must be a non-negative whole number of minutes; 1.5 or -1 throws.
        if (delay is < 0 || delay is { } minutes && minutes % 1 != 0) throw ResponseField("Quote.DelayedByMinutes");
        // delayed stays null when the delay is unknown and is true for any nonzero delay. An
        // OldIndicative price type on either side forces it to true.
        bool? delayed = delay is null ? null : delay != 0m;
        if (bidType == "OldIndicative" || askType == "OldIndicative") delayed = true;
        var details = R(row, "InstrumentPriceDetails"); bool marketOpen = B(details, "IsMarketOpen");
        return new ParsedQuote(bid, ask, Utc(row, "LastUpdated"), delayed, marketOpen);
    }
    private string QuoteStage(string stage, ExecutionInstrument instrument)
    {
        var symbol = instrument.Symbol;
        // The symbol is shown only when it is 1 to 64 characters from the allowed set and contains
        // none of the credential, account key, client key or account id. This keeps those values
        // out of error text; otherwise a generic label is used.
        string label = symbol.Length is > 0 and <= 64 && symbol.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or ':' or '_')
            && !new[] { credential, connection?.AccountKey, connection?.ClientKey, accountId }.Any(value => !string.IsNullOrEmpty(value) && symbol.Contains(value, StringComparison.Ordinal))
                ? $"'{symbol}'" : "selected contract (symbol omitted)";
        return $"{stage} for {label} (UIC {instrument.BrokerInstrumentId.ToString(CultureInfo.InvariantCulture)}, AssetType {instrument.AssetType})";
    }

    /// <summary>
    /// Keeps the original error code and RequiresInstrumentMapping, and prefixes the environment,
    /// the operation and the stage.
    /// </summary>
    private static ExecutionException AtStage(ExecutionException error, BrokerEnvironment environment, string operation, string stage) => new(error.Code, $"Saxo {environment} {operation} failed during {stage}. {error.Message}") { RequiresInstrumentMapping = error.RequiresInstrumentMapping };
    /// <summary>
    /// These exception types are treated as a malformed response, not as a failure of the request.
    /// </summary>
    private static bool IsResponseShapeError(Exception error) => error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException;

    private static ExecutionException ResponseField(string name) => ExecutionProtocol.Error("Response", "Required Saxo response field '" + name + "' is missing or invalid. Retry reconciliation; if the problem continues, copy these details for support. No missing account values, prices or trading permissions were assumed.");

    /// <summary>
    /// Requires the row to be a JSON object and the property to be present and not null. Every
    /// other reader builds on this.
    /// </summary>
    private static JsonElement R(JsonElement row, string name)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) throw ResponseField(name); return value;
    }
    private static string S(JsonElement row, string name)
    {
        // Accepts only a JSON string that is not blank, is at most 1024 characters and contains no
        // control characters.
        var value = R(row, name); if (value.ValueKind != JsonValueKind.String) throw ResponseField(name); var text = value.GetString(); if (string.IsNullOrWhiteSpace(text) || text.Length > 1024 || text.Any(char.IsControl)) throw ResponseField(name); return text;
    }
    private static decimal N(JsonElement row, string name)
    {
        // Conversion errors from deserialization are reported as a missing or invalid field, never
        // as a raw JSON exception.
        var value = R(row, name); try { return value.Deserialize<decimal>(ExecutionProtocol.JsonOptions); } catch (Exception error) when (IsResponseShapeError(error)) { throw ResponseField(name); }
    }
    private static bool B(JsonElement row, string name)
    {
        // Only JSON true or false is accepted; a string such as "true" throws.
        var value = R(row, name); if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw ResponseField(name); return value.GetBoolean();
    }
    private static string? ExternalReference(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object) throw ResponseField("ExternalReference");
        if (!row.TryGetProperty("ExternalReference", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // An absent, null or whitespace-only value (at most 1024 characters, no control
        // characters) reads as null. A whitespace value that contains a tab is a control
        // character, so it falls through to S and throws.
        if (value.ValueKind == JsonValueKind.String) { var text = value.GetString(); if (text is { Length: <= 1024 } && !text.Any(char.IsControl) && string.IsNullOrWhiteSpace(text)) return null; }
        return S(row, "ExternalReference");
    }
    private static string? OptionalString(JsonElement row, string name)
    {
        if (row.ValueKind != JsonValueKind.Object) throw ResponseField(name);
        // An absent or null field gives null; anything present must pass S.
        return !row.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null ? null : S(row, name);
    }
    private static decimal? OptionalNumber(JsonElement row, string name)
    {
        if (row.ValueKind != JsonValueKind.Object) throw ResponseField(name);
        // An absent or null field gives null; anything present must be a valid decimal.
        return !row.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null ? null : N(row, name);
    }

    public SaxoMarketDataSession MarketDataSession => marketDataSession;
    private void ReadSessionCapabilities(JsonNode? data, long? expectedVersion = null)
    {
        lock (sessionEvidenceSync)
        {
            // When the caller's version is no longer current, newer data has already been applied,
            // so these stale capabilities are ignored.
            if (expectedVersion is { } version && version != sessionEvidenceVersion) return;
            if (data is not JsonObject capabilities) throw new InvalidDataException("Missing Saxo session capabilities.");
            // Data without TradeLevel leaves the session and the version unchanged.
            if (!capabilities.ContainsKey("TradeLevel")) return;
            Interlocked.Increment(ref sessionEvidenceVersion);
            // A JSON null TradeLevel converts to a null string and falls through to
            // UnknownMarketDataSession, like any unlisted value.
            marketDataSession = (string?)capabilities["TradeLevel"] switch
            {
                "FullTradingAndChat" => new SaxoMarketDataSession("FullTradingAndChat", false, "Saxo real-time session is active. Exchange subscriptions and each quote's delay status still apply."),
                "OrdersOnly" => new SaxoMarketDataSession("OrdersOnly", false, "Saxo session is OrdersOnly: exchange quotes can be delayed even with a paid subscription. Open Data and choose Use real-time Saxo session."),
                _ => UnknownMarketDataSession
            };
        }
    }
}

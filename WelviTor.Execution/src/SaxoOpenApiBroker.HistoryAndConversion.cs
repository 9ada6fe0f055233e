/*
 * Fetches and validates Saxo chart history, checks stored instrument mappings against Saxo's
 * current account-specific details, resolves FX pairs and rates into the account currency, checks
 * orders against contract order-type, duration and expiry rules, and recovers terminal order
 * states from the audit log during reconciliation. HistoricalJson paces and size-limits one chart
 * request, and ParseHistoricalBars turns a chart body into ordered, validated bars without filling
 * gaps. VerifyMappedInstruments returns per-symbol detail bodies and any conversion pairs it could
 * resolve up front. Conversion reads and extends the shared conversionPairs cache,
 * ValidateResolvedOrder reads verifiedDetails, and both depend on connection being set.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IAsyncDisposable,
    IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration,
    IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation,
    IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker,
    IExecutionPositionHistoryBroker
{
    /// <summary>
    /// Performs one paced GET for chart history with the captured credential and pacer, and returns
    /// the parsed JSON root only after redirect, status, size, credential-echo and cancellation
    /// checks pass.
    /// </summary>
    private async Task<JsonElement> HistoricalJson(Uri uri, string capturedCredential,
        SaxoRequestPacer capturedPacer, CancellationToken token)
    {
        // The pacer is keyed by the service group derived from the URI, and the same group is
        // reported back through Observe after the response arrives.
        string group = SaxoRequestPacer.ServiceGroup(uri);
        await capturedPacer.WaitAsync(group, false, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new("Bearer", capturedCredential);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        // A final request URI that differs from the one sent, or any 3xx status, means the body
        // may come from elsewhere, so it is refused before the pacer records it.
        if ((response.RequestMessage?.RequestUri is { } observedUri && observedUri != uri) ||
            (int)response.StatusCode is >= 300 and < 400)
        {
            throw ExecutionProtocol.Error("HistoryRedirect",
                "Saxo chart-history redirects are not accepted.");
        }

        capturedPacer.Observe(group, false, response);
        if (!response.IsSuccessStatusCode)
        {
            // Each failing status becomes a distinct error code so callers can tell credential,
            // entitlement and rate-limit failures apart from general unavailability.
            throw response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => ExecutionProtocol.Error("HistoryAuth",
                    "Saxo rejected chart-history authorization. Check the current account credential."),
                HttpStatusCode.Forbidden => ExecutionProtocol.Error("HistoryAccess",
                    "Saxo has not granted historical chart access for this account, application or instrument."),
                HttpStatusCode.TooManyRequests => ExecutionProtocol.Error("HistoryRateLimit",
                    "Saxo chart-history request limit was reached. Wait before refreshing the chart."),
                _ => ExecutionProtocol.Error("HistoryUnavailable",
                    "Saxo historical chart data is unavailable for this account, instrument or period.")
            };
        }

        // 204 counts as a success status, so it needs its own check after IsSuccessStatusCode: an
        // empty body is reported as unavailable rather than parsed.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            throw ExecutionProtocol.Error("HistoryUnavailable",
                "Saxo did not return historical chart bars for this instrument and period.");
        }

        // The declared length is checked against 4 MiB (4,194,304 bytes) before reading; a null
        // length skips this check and leaves the limit to the streaming loop.
        long? declaredBytes = response.Content.Headers.ContentLength;
        if (declaredBytes > 4L * 1024 * 1024)
        {
            throw ExecutionProtocol.Error("HistoryLimit",
                "The Saxo chart-history response exceeded its size limit.");
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using MemoryStream bytes = new();
        // Reading in 16 KiB chunks lets the limit fire on the chunk that crosses 4,194,304 bytes,
        // so a body with no Content-Length is never buffered past the limit.
        var chunk = new byte[16 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            if (bytes.Length + read > 4L * 1024 * 1024)
            {
                throw ExecutionProtocol.Error("HistoryLimit",
                    "The Saxo chart-history response exceeded its size limit.");
            }

            bytes.Write(chunk, 0, read);
        }

        var result = JsonSerializer.Deserialize<JsonElement>(bytes.ToArray(), ExecutionProtocol.JsonOptions);
        // The whole parsed tree is scanned for the bearer token, so a response that echoes it is
        // dropped instead of being stored or displayed.
        if (HistoryContainsCredential(result, capturedCredential))
        {
            throw ExecutionProtocol.Error("HistorySecretEcho",
                "Saxo chart history returned unexpected credential material; the response was discarded.");
        }

        // This final check guarantees that no completed body observed after
        // cancellation is returned as current data.
        token.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Validates a chart body against the request and instrument and builds bars sorted by open
    /// time, throwing HistoryResponse on any missing, extra or inconsistent field rather than
    /// assuming values.
    /// </summary>
    private static BrokerHistoricalBars ParseHistoricalBars(JsonElement response,
        BrokerHistoricalBarsRequest request, ExecutionInstrument instrument, DateTimeOffset capturedUtc)
    {
        if (response.ValueKind != JsonValueKind.Object)
        {
            throw InvalidHistory();
        }

        // A null ErrorCode or the string None means success; NoAccess maps to an access error and
        // any other code maps to unavailable.
        if (response.TryGetProperty("ErrorCode", out JsonElement errorCode) &&
            errorCode.ValueKind != JsonValueKind.Null &&
            errorCode.GetString() is { } observedError and not "None")
        {
            throw ExecutionProtocol.Error(
                observedError == "NoAccess" ? "HistoryAccess" : "HistoryUnavailable",
                observedError == "NoAccess"
                    ? "Saxo has not granted historical chart access for this account, application or instrument."
                    : "Saxo reported that historical chart bars are unavailable for this instrument and period.");
        }

        // More rows than requested, or a non-null __next continuation, are rejected, so only a
        // single complete page is accepted.
        if (!response.TryGetProperty("Data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array ||
            data.GetArrayLength() > request.Count ||
            (response.TryGetProperty("__next", out JsonElement nextToken) &&
             nextToken.ValueKind != JsonValueKind.Null))
        {
            throw InvalidHistory();
        }

        // ChartInfo is optional in Saxo's chart response. Validate any
        // observed horizon and delay instead of fabricating metadata.
        int? delayedByMinutes = null;
        if (response.TryGetProperty("ChartInfo", out JsonElement chartInfo) &&
            chartInfo.ValueKind != JsonValueKind.Null)
        {
            if (chartInfo.ValueKind != JsonValueKind.Object)
            {
                throw InvalidHistory();
            }

            // Horizon is optional, but when present it must equal the horizon derived from the
            // requested period, otherwise the bars would have a different width than the caller
            // expects.
            if (chartInfo.TryGetProperty("Horizon", out JsonElement observedHorizon) &&
                (!observedHorizon.TryGetInt32(out int horizon) ||
                 horizon != BrokerHistoricalBarsValidation.Horizon(request.Period)))
            {
                throw InvalidHistory();
            }

            if (chartInfo.TryGetProperty("DelayedByMinutes", out JsonElement delay) &&
                delay.ValueKind != JsonValueKind.Null)
            {
                // The delay must lie between 0 and 525,600 minutes, which is 365 days of 1,440
                // minutes.
                if (!delay.TryGetInt32(out int observedDelayMinutes) ||
                    observedDelayMinutes is < 0 or > 525_600)
                {
                    throw InvalidHistory();
                }

                delayedByMinutes = observedDelayMinutes;
            }
        }

        long? sourceRevision = null;
        if (response.TryGetProperty("DataVersion", out JsonElement version) &&
            version.ValueKind != JsonValueKind.Null)
        {
            if (!version.TryGetInt64(out long observedVersion) || observedVersion < 0)
            {
                throw InvalidHistory();
            }

            sourceRevision = observedVersion;
        }

        // Saxo documents FX and CFD price families as Bid. Other tradable
        // assets use Trade.
        bool bidBasis = instrument.AssetType is "FxSpot" or "CfdOnIndex" or "CfdOnFutures";
        // A caller that names a price basis must name exactly the one this asset type yields; a
        // null basis accepts whatever basis the asset type provides.
        if (request.PriceBasis is { } requestedBasis &&
            requestedBasis != (bidBasis
                ? BrokerHistoricalPriceBasis.Bid
                : BrokerHistoricalPriceBasis.LastTraded))
        {
            throw ExecutionProtocol.Error("HistoryBasis",
                "Saxo chart history does not match this indicator's price source.");
        }
        string priceName = bidBasis ? "Bid" : "";

        var parsed = new List<BrokerHistoricalBar>();
        foreach (JsonElement row in data.EnumerateArray())
        {
            DateTimeOffset openTime;
            // Any failure to read Time becomes the generic history error, and a bar stamped later
            // than the capture time is rejected.
            try { openTime = Utc(row, "Time"); }
            catch { throw InvalidHistory(); }
            if (openTime > capturedUtc)
            {
                throw InvalidHistory();
            }

            DateTimeOffset closeExclusive = BrokerHistoricalBarsValidation.End(
                openTime, request.Period);
            decimal open = HistoryNumber(row, "Open" + priceName);
            decimal high = HistoryNumber(row, "High" + priceName);
            decimal low = HistoryNumber(row, "Low" + priceName);
            decimal close = HistoryNumber(row, "Close" + priceName);
            // OHLC must be consistent: open and close within low..high, and bid prices strictly
            // positive; for example open 10, high 9 fails.
            if (high < low || open < low || open > high || close < low || close > high ||
                (bidBasis && low <= 0))
            {
                throw InvalidHistory();
            }

            decimal? volume = null;
            // Volume is read only for trade-based data; for bid data it stays null even if
            // present, and negative volumes are rejected.
            if (!bidBasis && row.TryGetProperty("Volume", out JsonElement observedVolume) &&
                observedVolume.ValueKind != JsonValueKind.Null)
            {
                volume = HistoryNumber(row, "Volume");
                if (volume < 0)
                {
                    throw InvalidHistory();
                }
            }

            // The flag is true when the bar's exclusive end is later than the capture time minus
            // the delay: with capture at 10:00 and a 15 minute delay, a bar ending 09:46 gets true
            // and one ending 09:45 gets false.
            parsed.Add(new BrokerHistoricalBar(openTime, closeExclusive,
                open, high, low, close,
                closeExclusive > capturedUtc.AddMinutes(-(delayedByMinutes ?? 0)),
                volume));
        }

        // Rows may arrive in any order; after sorting, two bars with the same open time fail the
        // distinct count check and reject the whole response.
        BrokerHistoricalBar[] ordered = parsed.OrderBy(b => b.OpenUtc).ToArray();
        if (ordered.Select(b => b.OpenUtc).Distinct().Count() != ordered.Length)
        {
            throw InvalidHistory();
        }

        return new BrokerHistoricalBars(request.Symbol, request.Period,
            bidBasis ? BrokerHistoricalPriceBasis.Bid : BrokerHistoricalPriceBasis.LastTraded,
            ordered, capturedUtc, delayedByMinutes, sourceRevision);
    }

    /// <summary>
    /// Reads a required numeric field as decimal; a missing field, a non-number such as a numeric
    /// string, or a value outside decimal range all raise the history error.
    /// </summary>
    private static decimal HistoryNumber(JsonElement row, string name)
    {
        if (row.ValueKind != JsonValueKind.Object ||
            !row.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDecimal(out decimal number))
        {
            throw InvalidHistory();
        }

        return number;
    }

    private static ExecutionException InvalidHistory() => ExecutionProtocol.Error("HistoryResponse",
        "Saxo returned incomplete or inconsistent historical chart bars. No missing prices or bars were assumed.");

    /// <summary>
    /// Walks strings, property names, object values and array items, and matches the secret as an
    /// ordinal substring; numbers, booleans and nulls never match.
    /// </summary>
    private static bool HistoryContainsCredential(JsonElement value, string secret)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!.Contains(secret, StringComparison.Ordinal),
            JsonValueKind.Object => value.EnumerateObject().Any(p =>
                p.Name.Contains(secret, StringComparison.Ordinal) ||
                HistoryContainsCredential(p.Value, secret)),
            JsonValueKind.Array => value.EnumerateArray().Any(v => HistoryContainsCredential(v, secret)),
            _ => false
        };

    private static ExecutionDiscoveryContext DiscoveryContext(ExecutionConnection value)
        => new(value.Provider, value.Environment, value.AccountKey, value.ClientKey, value.Currency);

    /// <summary>
    /// For each stored instrument, refetches Saxo details, re-parses them and requires every stored
    /// contract rule to match; it also pre-resolves FX pairs for quoted instruments whose currency
    /// differs from the account's.
    /// </summary>
    private async Task<(Dictionary<string, JsonElement> Descriptions, Dictionary<string, ConversionPair> Pairs)>
        VerifyMappedInstruments(ExecutionConnection selected, CancellationToken token)
    {
        var details = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var conversions = new Dictionary<string, ConversionPair>(StringComparer.Ordinal);
        foreach (ExecutionInstrument instrument in selected.Instruments)
        {
            // A Stock with neither currency nor broker symbol stored is skipped, so it gets no
            // detail entry and no conversion check.
            if (instrument.AssetType == "Stock" && instrument.Currency is null &&
                instrument.BrokerSymbol is null)
            {
                continue;
            }

            JsonElement observed = await Json(HttpMethod.Get,
                SaxoInstrumentDiscovery.DetailsPath(DiscoveryContext(selected), instrument.BrokerInstrumentId,
                    instrument.AssetType), null, token).ConfigureAwait(false);
            // Revalidate contract limits through the centralized parser.
            ExecutionInstrument resolved = SaxoInstrumentDiscovery.ParseDetails(observed,
                instrument.BrokerInstrumentId, instrument.AssetType, clock.GetUtcNow());
            // Any drift in currency, exchange, expiry, tick sizes, quantity rules, multiplier, pip
            // size or tick bands rejects the connection; null tick bands compare as empty lists.
            if (instrument.Currency != resolved.Currency ||
                instrument.BaseCurrency != resolved.BaseCurrency ||
                instrument.BrokerSymbol != resolved.BrokerSymbol ||
                instrument.Exchange != resolved.Exchange ||
                instrument.ContractExpiry != resolved.ContractExpiry ||
                instrument.PriceTickSize != resolved.PriceTickSize ||
                instrument.QuantityStep != resolved.QuantityStep ||
                instrument.MinimumQuantity != resolved.MinimumQuantity ||
                instrument.ContractMultiplier != resolved.ContractMultiplier ||
                instrument.PipSize != resolved.PipSize ||
                instrument.LimitPriceTickSize != resolved.LimitPriceTickSize ||
                instrument.StopPriceTickSize != resolved.StopPriceTickSize ||
                !(instrument.PriceTickBands ?? []).SequenceEqual(
                    resolved.PriceTickBands ?? []))
            {
                throw ExecutionProtocol.Error("Instrument",
                    "The stored instrument rules differ from Saxo's current account-specific details. Remove the instrument, find it again, and reconnect.");
            }
            // TradableOn is checked only when it is an array; a missing or non-array field does
            // not block the instrument.
            if (observed.TryGetProperty("TradableOn", out JsonElement tradableAccounts) &&
                tradableAccounts.ValueKind == JsonValueKind.Array &&
                !tradableAccounts.EnumerateArray().Any(a => a.GetString() == accountId))
            {
                throw ExecutionProtocol.Error("Instrument",
                    "Saxo does not list the selected account as tradable for this contract.");
            }

            // Dictionary.Add throws if two selected instruments share a symbol.
            details.Add(instrument.Symbol, observed);
            // A profit valuation can convert the instrument's currency into the
            // account currency anytime after loading. Verify that exact upfront
            // market-data pair now, rather than at the first valuation request.
            if (includeCurrencyConversion &&
                ExecutionProtocol.AppliedQuoteSymbols(selected).Contains(
                    instrument.Symbol, StringComparer.Ordinal) &&
                resolved.Currency != selected.Currency &&
                !conversions.ContainsKey(resolved.Currency))
            {
                ConversionPair? resolvedPair = await OptionalConversionPair(
                    resolved.Currency, selected.Currency, token).ConfigureAwait(false);
                if (resolvedPair is not null)
                {
                    conversions.Add(resolved.Currency, resolvedPair);
                }
            }
        }

        return (details, conversions);
    }

    /// <summary>
    /// Finds the unique FX spot instrument linking an instrument currency to the account currency,
    /// trying the direct symbol first and then the inverse.
    /// </summary>
    private async Task<ConversionPair> ResolveConversionPair(string currency,
        string accountCurrency, CancellationToken token)
    {
        foreach (bool inverse in new[] { false, true })
        {
            // With currency EUR and account USD the first pass searches EURUSD and the second
            // USDEUR.
            string symbol = inverse ? accountCurrency + currency : currency + accountCurrency;
            string query = "ref/v1/instruments?AccountKey=" + E(connection!.AccountKey) +
                "&AssetTypes=FxSpot&IncludeNonTradable=false&Keywords=" + E(symbol) + "&$top=100";
            JsonElement response = await Json(HttpMethod.Get, query, null, token).ConfigureAwait(false);
            JsonElement data = response.GetProperty("Data");
            // The query asks for at most 100 results, so a non-array or a longer list is treated
            // as malformed instead of being filtered.
            if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 100)
            {
                throw ExecutionProtocol.Error("CurrencyConversion",
                    "Saxo returned an invalid FX conversion search result.");
            }

            // Keyword search can return near matches, so only rows whose summary type, asset type
            // and symbol match exactly are kept.
            JsonElement[] matches = data.EnumerateArray().Where(x =>
                OptionalString(x, "SummaryType") == "Instrument" &&
                OptionalString(x, "AssetType") == "FxSpot" &&
                OptionalString(x, "Symbol") == symbol).ToArray();
            // No exact match in this direction moves on to the inverse; after both fail, the loop
            // ends in the final error.
            if (matches.Length == 0)
            {
                continue;
            }

            if (matches.Length != 1)
            {
                throw ExecutionProtocol.Error("CurrencyConversion",
                    "Saxo returned ambiguous FX conversion instruments.");
            }

            int uic = matches[0].GetProperty("Identifier").GetInt32();
            if (uic <= 0)
            {
                throw ExecutionProtocol.Error("CurrencyConversion",
                    "Saxo returned an invalid FX conversion identity.");
            }

            ExecutionInstrument details = SaxoInstrumentDiscovery.ParseDetails(await Json(HttpMethod.Get,
                SaxoInstrumentDiscovery.DetailsPath(DiscoveryContext(connection!), uic, "FxSpot"),
                null, token).ConfigureAwait(false), uic, "FxSpot", clock.GetUtcNow());
            // For EURUSD the expected quote currency is USD with base EUR; for the inverse USDEUR
            // it is EUR with base USD, so the detail check confirms the direction the rate math
            // relies on.
            string detailCurrency = inverse ? currency : accountCurrency;
            string detailBaseCurrency = inverse ? accountCurrency : currency;
            if (details.BrokerSymbol != symbol ||
                details.Currency != detailCurrency ||
                details.BaseCurrency != detailBaseCurrency)
            {
                throw ExecutionProtocol.Error("CurrencyConversion",
                    "The FX conversion details do not match the required currency direction.");
            }

            return new ConversionPair(uic, symbol, detailCurrency, inverse);
        }

        throw ExecutionProtocol.Error("CurrencyConversion",
            "Saxo did not return an exact accessible FX spot pair for conversion to the account currency. " +
            "Use an account in the instrument currency or enable the required FX market-data access.");
    }

    /// <summary>
    /// Returns the rate from instrument currency into account currency along with the quote time
    /// and delay flag, or three nulls when no conversion is needed.
    /// </summary>
    private async Task<(decimal? Rate, DateTimeOffset? AsOf, bool? Delayed)> Conversion(ExecutionInstrument instrument,
        CancellationToken token)
    {
        // A null instrument currency is treated as the account currency, so it needs no
        // conversion.
        string currency = instrument.Currency ?? connection!.Currency;
        if (currency == connection!.Currency)
        {
            return (null, null, null);
        }

        // Pairs not resolved during verification are resolved here on first use and cached, so
        // later calls reuse the same Uic without searching again.
        if (!conversionPairs!.TryGetValue(currency, out ConversionPair? pair))
        {
            pair = await ResolveConversionPair(currency, connection.Currency, token).ConfigureAwait(false);
            conversionPairs.Add(currency, pair);
        }

        string query = "trade/v1/infoprices?AccountKey=" + E(connection.AccountKey) +
            "&Uic=" + pair.Uic.ToString(CultureInfo.InvariantCulture) +
            "&AssetType=FxSpot&FieldGroups=Quote,InstrumentPriceDetails,DisplayAndFormat";
        JsonElement root = await Json(HttpMethod.Get, query, null, token).ConfigureAwait(false);
        // The quote's Uic, asset type, currency and symbol must all match the verified pair before
        // its prices are used.
        if (R(root, "Uic").GetInt32() != pair.Uic || S(root, "AssetType") != "FxSpot")
        {
            throw ExecutionProtocol.Error("CurrencyConversion",
                "The conversion quote does not match its verified FX pair.");
        }

        ParsedQuote quote = ReadQuote(root, true);
        if (S(R(root, "DisplayAndFormat"), "Currency") != pair.Currency ||
            S(R(root, "DisplayAndFormat"), "Symbol") != pair.Symbol)
        {
            throw ExecutionProtocol.Error("CurrencyConversion",
                "The conversion quote does not match its verified FX pair.");
        }

        // A closed market is refused rather than using the last quote as a current rate.
        if (!quote.MarketOpen)
        {
            throw ExecutionProtocol.Error("CurrencyConversion",
                "A current conversion quote is unavailable. Reconcile when the required FX market-data feed is available.");
        }

        // Direct pairs use Ask as the rate; inverse pairs use 1 / Bid, so a USDEUR bid of 0.80
        // gives 1.25 USD per EUR.
        return (pair.Inverse ? 1m / quote.Bid : quote.Ask, quote.Timestamp, quote.Delayed);
    }

    /// <summary>
    /// Checks an order against the verified contract details: a listed order type, a supported
    /// duration, and an expiry that has not been reached.
    /// </summary>
    private void ValidateResolvedOrder(ExecutionOrder order)
    {
        // Symbols without verified details, such as the skipped Stock entries, return here without
        // any of the checks below, including expiry.
        if (!verifiedDetails!.TryGetValue(order.Symbol, out JsonElement observed))
        {
            return;
        }

        // Order types are matched by enum name against Saxo's strings, so a renamed enum member
        // would stop matching.
        if (!observed.TryGetProperty("SupportedOrderTypes", out JsonElement supported) ||
            supported.ValueKind != JsonValueKind.Array ||
            !supported.EnumerateArray().Any(x => x.GetString() == order.Type.ToString()))
        {
            throw ExecutionProtocol.Error("UnsupportedOrder",
                "This contract does not list the requested order type as supported by Saxo.");
        }

        if (observed.TryGetProperty("SupportedOrderTypeSettings", out JsonElement settings) &&
            settings.ValueKind == JsonValueKind.Array)
        {
            JsonElement[] matches = settings.EnumerateArray().Where(x =>
                S(x, "OrderType") == order.Type.ToString()).ToArray();
            // An expiry time always means GoodTillDate whatever the TimeInForce; any unmapped
            // TimeInForce becomes Unsupported, which can never appear in the filtered list and so
            // always fails.
            string expectedDuration = order.ExpiresAt is not null ? "GoodTillDate" :
                order.TimeInForce switch
                {
                    TimeInForce.Day => "DayOrder",
                    TimeInForce.Gtc => "GoodTillCancel",
                    TimeInForce.Ioc => "ImmediateOrCancel",
                    _ => "Unsupported"
                };
            // Zero or several settings rows for the order type yield an empty list, which rejects
            // the order and reports that none are available.
            string[] durations = matches.Length == 1
                ? matches[0].GetProperty("DurationTypes").EnumerateArray()
                    .Select(x => x.GetString())
                    .Where(x => x is "DayOrder" or "GoodTillCancel" or
                        "ImmediateOrCancel" or "GoodTillDate")
                    .ToArray()!
                : Array.Empty<string>();
            if (!durations.Contains(expectedDuration))
            {
                throw ExecutionProtocol.Error("UnsupportedOrder",
                    "Saxo does not support this order duration for the selected contract. " +
                    "Explicitly choose a supported duration: " +
                    (durations.Length == 0 ? "none available through this adapter" : string.Join(", ", durations)) +
                    ". Studio does not change order duration automatically.");
            }
        }

        // Single throws unless exactly one connected instrument has this symbol; an expiry equal
        // to today's UTC date already fails the check.
        string? expiry = connection!.Instruments.Single(i => i.Symbol == order.Symbol).ContractExpiry;
        if (expiry is not null &&
            DateOnly.ParseExact(expiry, "yyyy-MM-dd", CultureInfo.InvariantCulture) <=
            DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime))
        {
            throw ExecutionProtocol.Error("Expiry",
                "The mapped futures contract has reached its expiry date. Select a later contract and reconnect.");
        }
    }

    /// <summary>
    /// Fills in terminal states for submitted or replaced orders that are neither working nor
    /// already terminal in history, using the latest confirmed audit activity for each order id.
    /// </summary>
    private async Task ReadMissingTerminalOrders(ExecutionConnection selected,
        BrokerOrder[] working, List<BrokerOrder> history,
        ExecutionReconciliationRequest[] requests, CancellationToken token)
    {
        // The audit endpoint is OrderId-scoped, so the number of lookups is bounded.
        foreach (ExecutionReconciliationRequest request in requests
            .Where(r => r.Kind is ExecutionCommandKind.Submit or ExecutionCommandKind.Replace &&
                r.BrokerOrderId is not null)
            .GroupBy(r => r.BrokerOrderId!)
            .Select(g => g.Last()).Take(32))
        {
            string id = request.BrokerOrderId!;
            if (working.Any(o => o.BrokerOrderId == id) || history.Any(o =>
                    o.BrokerOrderId == id && o.Status is "FinalFill" or "Cancelled" or "Expired"))
            {
                continue;
            }

            string query = "cs/v1/audit/orderactivities?AccountKey=" + E(selected.AccountKey) +
                "&ClientKey=" + E(selected.ClientKey) +
                "&OrderId=" + E(id) + "&EntryType=Last&IncludeSubAccounts=false&$top=1000";
            JsonElement[] activities = await Collection(query, token).ConfigureAwait(false);
            // Zero or several activities leave the order unresolved for now rather than choosing
            // one.
            if (activities.Length != 1)
            {
                continue;
            }

            JsonElement activity = activities[0];
            PositionHistoryAccount(activity, selected, accountId!);
            // A mismatched order id, an unconfirmed sub-status or a future activity time means
            // skipping the order, while a different ClientKey is treated as a hard account error.
            if (S(activity, "OrderId") != id ||
                S(activity, "SubStatus") != "Confirmed" ||
                Utc(activity, "ActivityTime") > clock.GetUtcNow())
            {
                continue;
            }

            if (activity.TryGetProperty("ClientKey", out JsonElement activityClient) &&
                S(activity, "ClientKey") != selected.ClientKey)
            {
                throw ExecutionProtocol.Error("Account",
                    "Latest order activity belongs to another client.");
            }

            BrokerOrder parsed = WithConfirmedTerminalPrice(ParseActivityOrder(activity));
            // A symbol or side that differs from the saved request is a conflict, not a skip,
            // because the id would point at a different order.
            if (parsed.Symbol != request.Order.Symbol || parsed.Side != request.Order.Side)
            {
                throw ExecutionProtocol.Error("ReconciliationConflict",
                    "Latest terminal order identity differs from the saved request.");
            }

            // A FinalFill whose filled quantity differs from the order quantity
            // is left for a later reconciliation.
            if (parsed.Status is "FinalFill" or "Cancelled" or "Expired")
            {
                if (parsed.Status == "FinalFill" &&
                    parsed.FilledQuantity != parsed.Quantity)
                {
                    continue;
                }

                ValidateReconciliationReference(parsed, requests);
                // Earlier history entries for the id are removed first, so each order id appears
                // exactly once with its terminal state.
                history.RemoveAll(o => o.BrokerOrderId == id);
                history.Add(parsed);
            }
        }
    }
}

/*
 * Two jobs are handled here. The first maps qualifying US stock instruments onto a two-band price
 * tick grid. The second translates between broker JSON messages and the engine's order, position,
 * balance and command types. LightspeedStockPriceRules.Resolve rewrites tick settings for
 * instruments that pass Supports, and RestoreCatalogue applies it only to Lightspeed catalogue
 * entries still carrying a plain tick. LightspeedProtocol reads inbound messages through strict
 * field readers that throw coded ExecutionException values, checks account, client and symbol
 * against the connection, and builds outbound dictionaries through Envelope and Command. Every
 * error passes through Error, and WithMessage and Position add message type, broker code or
 * position context to the diagnostic.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Text.Json;
using System.Threading.Channels;

namespace WelviTor.Execution;

public static class LightspeedStockPriceRules
{
    public const string Description =
        "Automatic US stock order grid: 0.01 USD at or above 1 USD; 0.0001 USD below 1 USD. Source: US equity pricing rules, not a Lightspeed contract lookup.";

    /// <summary>
    /// Base tick for the instrument. Resolve adds a single band at 1.00 with tick 0.0001, matching
    /// the sub-dollar grid in Description.
    /// </summary>
    public const decimal BaseTickSize = 0.01m;

    /// <summary>
    /// Throws unless Supports accepts the instrument, then returns a modified copy. The limit and
    /// stop tick overrides become null, and the base tick plus one band replace any earlier tick
    /// settings. The default account currency lets callers omit it for USD accounts.
    /// </summary>
    public static ExecutionInstrument Resolve(ExecutionInstrument instrument, string accountCurrency = "USD")
    {
        ArgumentNullException.ThrowIfNull(instrument);
        if (!Supports(instrument, accountCurrency))
            throw new ExecutionException("InstrumentMapping",
                "Automatic Lightspeed price rules require a USD cash stock with whole-share quantities and multiplier 1.");
        return instrument with
        {
            PriceTickSize = BaseTickSize,
            LimitPriceTickSize = null,
            StopPriceTickSize = null,
            PriceTickBands = [new ExecutionPriceTickBand(1.00m, 0.0001m) { HighPriceExclusive = true }]
        };
    }

    /// <summary>
    /// Every condition must hold. A null instrument currency falls back to the account currency, so
    /// a USD account with Currency null passes, while a non-USD account fails even for a USD
    /// instrument. BrokerSymbol must be absent or identical to Symbol.
    /// </summary>
    static bool Supports(ExecutionInstrument i, string currency)
        => currency == "USD"
           && (i.Currency ?? currency) == "USD"
           && i.AssetType == "Stock"
           && i.QuantityStep == 1
           && i.ContractMultiplier == 1
           && i.ContractExpiry is null
           && i.BaseCurrency is null
           && i.PipSize is null
           && (i.BrokerSymbol is null || i.BrokerSymbol == i.Symbol);

    /// <summary>
    /// Upgrades only Lightspeed entries that pass Supports and still have a base tick of exactly
    /// 0.01 or 1 with no bands or overrides. Already-resolved entries carry a band and are left as
    /// they are, so running this twice changes nothing further. Null entries and every other entry
    /// pass through unchanged, and order and length are kept.
    /// </summary>
    public static ExecutionInstrument[] RestoreCatalogue(BrokerProvider provider, string currency, ExecutionInstrument[] instruments)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        return [.. instruments.Select(i => provider == BrokerProvider.Lightspeed
                                               && i is not null
                                               && Supports(i, currency)
                                               && i.PriceTickSize is BaseTickSize or 1m
                                               && i.PriceTickBands is null
                                               && i.LimitPriceTickSize is null
                                               && i.StopPriceTickSize is null
            ? Resolve(i, currency)
            : i)];
    }

    /// <summary>
    /// Same rule applied to a whole connection; only its Instruments array is replaced.
    /// </summary>
    public static ExecutionConnection RestoreCatalogue(ExecutionConnection connection)
        => connection with { Instruments = RestoreCatalogue(connection.Provider, connection.Currency, connection.Instruments) };
}

static class LightspeedProtocol
{
    /// <summary>
    /// Fixed culture so parsing and formatting always use '.' as the decimal separator, whatever
    /// the machine locale.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the coded error with a user message chosen by code. Unknown codes get a generic
    /// message that embeds the code itself.
    /// </summary>
    internal static ExecutionException Error(string code, ExecutionCommandDiagnostic? detail = null)
    {
        var error = ExecutionProtocol.Error(code, code switch
        {
            "LightspeedShortSaleUnsupported" => "Short selling is disabled for this Lightspeed account. Enable margin short selling only for a broker-approved margin account. Existing short positions can still be covered with BUY orders.",
            "LightspeedMixedSale" => "A long sale cannot also open a short position. Resolve the remaining long position and pending long sales before a separate short entry.",
            "LightspeedCredential" => "Enter the Lightspeed Connect API key for this environment before connecting.",
            "LightspeedScope" => "This Lightspeed connector requires USD, whole-share stocks and Client ID LSCO for Live. Verify the broker-issued account and Client ID.",
            "LightspeedApiKeyInUse" => "Lightspeed rejected sign-in because this API key is already connected (broker code 120). Disconnect the other API session or use a separate key issued for this account.",
            "LightspeedApiKeyRejected" => "Lightspeed rejected the API key (broker code 118 or 120). Check the complete key and its Live/Simulation environment in the Lightspeed Connect API Keys page.",
            "LightspeedLogonRejected" => "Lightspeed rejected the logon. Check the API key, environment and account access in Lightspeed Connect.",
            "LightspeedHandshakeFailed" => "The secure Lightspeed WebSocket connection could not open. Check the selected endpoint, network access and TLS certificate trust.",
            "LightspeedHandshakeTimeout" => "The Lightspeed WebSocket connection timed out before sign-in; no API key was sent. Check network access and service hours. Published hours are Monday-Friday, 04:00-21:00 Eastern for Live and 04:00-20:00 for Paper. Retry during that window; if it persists, check endpoint reachability.",
            "LightspeedLogonTimeout" => "Lightspeed did not complete the logon and opening-order snapshot before the timeout. Check the API session in Lightspeed Connect.",
            "LightspeedSnapshotTimeout" => "Lightspeed sign-in completed, but the account balance or full position snapshot did not arrive before the timeout. Check account access and service availability.",
            "LightspeedInitializationOrder" => "Lightspeed sent an unexpected message before confirming Logon. Account snapshots may arrive early and are retained until sign-in succeeds. Use Copy details if the startup sequence remains unsupported.",
            "LightspeedStartupCapacity" => "Lightspeed sent too much account data before confirming Logon. The bounded startup buffer was closed; sign-in did not complete. Reconnect after checking the broker session.",
            "LightspeedAccountMismatch" => "Lightspeed returned a different account or Client ID. Check the exact broker-issued identifiers for this API key and environment.",
            "LightspeedUnsupportedExposure" => "Lightspeed returned an unsupported instrument or multi-leg order. This connector currently supports whole-share stocks.",
            "LightspeedUnmappedExposure" => "Lightspeed reported account exposure for a symbol missing from the broker instrument mappings. Reconcile the account to resolve the instrument before trading. This is not an API-key rejection.",
            "LightspeedRejectionUnmatched" => "Lightspeed sent a cancel/replace rejection without ClientID that could not be tied to an exact tracked request and broker order. Its outcome remains unconfirmed. Reconnect and reconcile; no request is resent.",
            "LightspeedTransportGap" => "The Lightspeed connection closed or stopped receiving complete messages. Check the API session and network before reconnecting.",
            "LightspeedLogout" => "Lightspeed ended the API session. Check its connection status before reconnecting.",
            _ => "Lightspeed could not validate the broker response (" + code + "). Use Copy details to report this code; reconnect after the cause is resolved."
        });
        // The diagnostic is filtered for this provider first. If the filter yields null, the base
        // error is returned; otherwise its description is appended to the message and the filtered
        // diagnostic is attached.
        var safe = ExecutionCommandDiagnostics.Safe(detail, BrokerProvider.Lightspeed);
        return safe is null
            ? error
            : new(code, $"{error.Message} {safe.Description}") { CommandDiagnostic = safe };
    }
    /// <summary>
    /// Response-stage diagnostic that names the offending field only when IsSafeField approves the
    /// name; otherwise InvalidFields stays null.
    /// </summary>
    internal static ExecutionException FieldError(string code, string name)
        => Error(code, LightspeedCommandDiagnostics.Create(code, ExecutionCommandFailureStage.Response) with
        { InvalidFields = LightspeedCommandDiagnostics.IsSafeField(name) ? [name] : null });

    /// <summary>
    /// Enriches an existing error with facts from the broker message. It starts from the error's
    /// filtered diagnostic, or a fresh response-stage one, and fills MsgType and ErrorCode only
    /// where they are not already set.
    /// </summary>
    internal static ExecutionException WithMessage(
        ExecutionException error,
        JsonElement message)
    {
        var detail = ExecutionCommandDiagnostics.Safe(error.CommandDiagnostic, BrokerProvider.Lightspeed)
                     ?? LightspeedCommandDiagnostics.Create(error.Code, ExecutionCommandFailureStage.Response);
        // MsgType is recorded only when it is a string that IsSafeMessageType accepts.
        if (detail.ResponseMessageType is null
            && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("MsgType", out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { } type
            && LightspeedCommandDiagnostics.IsSafeMessageType(type))
            detail = detail with { ResponseMessageType = type };
        // Only integer codes from 1 to 999999 are kept. For example, 120 is recorded, while 0,
        // negatives or 1000000 are ignored.
        if (!detail.BrokerApiErrorCode.HasValue
            && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("ErrorCode", out var code)
            && code.ValueKind == JsonValueKind.Number
            && code.TryGetInt32(out var numeric)
            && numeric is > 0 and <= 999999)
            detail = detail with { BrokerApiErrorCode = numeric };
        // Error builds a fresh exception, so the message is regenerated from the enriched detail.
        // The mapping and risk flags of the incoming error are copied over so they are not lost.
        var reported = Error(error.Code, detail);
        return new(error.Code, reported.Message)
        {
            CommandDiagnostic = detail,
            RequiresInstrumentMapping = error.RequiresInstrumentMapping,
            RiskViolation = error.RiskViolation
        };
    }

    /// <summary>
    /// Required nested value of a given JSON kind. A missing property throws
    /// LightspeedMissingField, and a wrong kind throws the caller's wrongKindCode.
    /// </summary>
    internal static JsonElement Container(JsonElement value,
        string name,
        JsonValueKind kind,
        string wrongKindCode = "LightspeedFieldType")
    {
        if (!value.TryGetProperty(name, out var result))
            throw FieldError("LightspeedMissingField", name);
        if (result.ValueKind != kind)
            throw FieldError(wrongKindCode, name);
        return result;
    }

    /// <summary>
    /// A missing optional field returns an empty string, so callers test for "" rather than null.
    /// JSON null counts as a type error. Values longer than 256 characters or containing any
    /// control character are rejected. Blank text is rejected only for required fields.
    /// </summary>
    internal static string Text(JsonElement value, string name, bool required = true)
    {
        if (!value.TryGetProperty(name, out var element))
            return required
                ? throw FieldError("LightspeedMissingField", name) : "";
        if (element.ValueKind != JsonValueKind.String)
            throw FieldError("LightspeedFieldType", name);
        var result = element.GetString()!;
        if (result.Length > 256 || result.Any(char.IsControl) || (required && string.IsNullOrWhiteSpace(result)))
            throw FieldError("LightspeedFieldValue", name);
        return result;
    }

    /// <summary>
    /// A missing optional field returns 0, so absent and zero look the same to callers. Quoted
    /// values accept only a leading sign and a decimal point: "12.50" and "-3" parse, while
    /// "1,000", " 5" or "1e3" fail. Unquoted values must be JSON numbers that fit a decimal.
    /// </summary>
    internal static decimal Number(JsonElement value, string name, bool quoted, bool required = true)
    {
        if (!value.TryGetProperty(name, out var element))
            return required
                ? throw FieldError("LightspeedMissingField", name) : 0m;
        if (quoted)
        {
            if (element.ValueKind != JsonValueKind.String
                || !decimal.TryParse(
                    element.GetString(),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    Invariant,
                    out var quotedResult))
                throw FieldError("LightspeedDecimal", name);
            return quotedResult;
        }
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDecimal(out var result))
            throw FieldError("LightspeedDecimal", name);
        return result;
    }

    /// <summary>
    /// ErrorCode is mandatory here and must be an integer within Int32 range; any other shape
    /// throws LightspeedErrorCode.
    /// </summary>
    internal static int Code(JsonElement value)
    {
        if (!value.TryGetProperty("ErrorCode", out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var result))
            throw FieldError("LightspeedErrorCode", "ErrorCode");
        return result;
    }

    /// <summary>
    /// SendingTime must match the millisecond pattern exactly. It is read as UTC and returned with
    /// a zero offset.
    /// </summary>
    internal static DateTimeOffset Timestamp(JsonElement value)
    {
        if (!DateTimeOffset.TryParseExact(
                Text(value, "SendingTime"),
                "yyyyMMdd-HH:mm:ss.fff",
                Invariant,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var result))
            throw FieldError("LightspeedTimestamp", "SendingTime");
        return result;
    }

    /// <summary>
    /// Converts to UTC first so a local offset never shifts the text. The format matches Timestamp,
    /// and "fff" drops time below a millisecond.
    /// </summary>
    internal static string Stamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyyMMdd-HH:mm:ss.fff", Invariant);

    /// <summary>
    /// Plain notation without exponent, group separators or trailing zeros: 10.50m becomes "10.5"
    /// and 100m becomes "100".
    /// </summary>
    internal static string Decimal(decimal value)
        => value.ToString("0.############################", Invariant);

    /// <summary>
    /// Recursive shape guard. The root is depth 0, so a value nested 13 levels deep throws. Objects
    /// fail on a repeated name, compared ordinally, or on more than 128 properties, and both cases
    /// report LightspeedDuplicateField. Arrays over 10000 items report LightspeedCapacity. Scalars
    /// always pass.
    /// </summary>
    internal static void ValidateJson(JsonElement value, int depth = 0)
    {
        if (depth > 12)
            throw Error("LightspeedJsonDepth");
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!seen.Add(property.Name) || seen.Count > 128)
                    throw Error("LightspeedDuplicateField");
                ValidateJson(property.Value, depth + 1);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            if (value.GetArrayLength() > 10000)
                throw Error("LightspeedCapacity");
            foreach (var item in value.EnumerateArray())
                ValidateJson(item, depth + 1);
        }
    }

    /// <summary>
    /// Both identifiers are required and compared exactly. Position and balance messages pass their
    /// own field names, acct and groupId.
    /// </summary>
    internal static void Account(JsonElement value, ExecutionConnection connection,
        string accountField = "Account", string clientField = "ClientID")
    {
        if (Text(value, accountField) != connection.AccountKey
            || Text(value, clientField) != connection.ClientKey)
            throw Error("LightspeedAccountMismatch");
    }

    /// <summary>
    /// Exact symbol match against the connection's instruments, checked with a linear scan.
    /// </summary>
    internal static void Instrument(string symbol, ExecutionConnection connection)
    {
        if (!connection.Instruments.Any(x => x.Symbol == symbol))
            throw Error("LightspeedUnmappedExposure");
    }
    /// <summary>
    /// Converts a broker order report into a BrokerOrder. The checks run in order: account,
    /// security type and currency, then symbol mapping, so a wrong account is reported before an
    /// unmapped symbol.
    /// </summary>
    internal static BrokerOrder Order(
        JsonElement value,
        ExecutionConnection connection,
        BrokerOrder? confirmedOrder = null)
    {
        Account(value, connection);
        if (Text(value, "SecurityType") != "COMMON_STOCK"
            || (value.TryGetProperty("Currency", out _) && Text(value, "Currency") != "USD"))
            throw Error("LightspeedUnsupportedExposure");
        var symbol = Text(value, "Symbol");
        var orderId = Text(value, "OrderID", required: false);
        var clientOrder = Text(value, "ClientOrderID");
        Instrument(symbol, connection);
        // Before the broker assigns an id, OrderID may be missing or "NONE", and the client order
        // id becomes the key instead.
        if (orderId is "" or "NONE")
            orderId = clientOrder;
        var type = Text(value, "OrderType") switch
        {
            "MARKET" => WelviTor.Engine.OrderType.Market,
            "LIMIT" => WelviTor.Engine.OrderType.Limit,
            "STOP" => WelviTor.Engine.OrderType.Stop,
            "STOP_LIMIT" => WelviTor.Engine.OrderType.StopLimit,
            _ => throw Error("LightspeedUnsupportedOrder")
        };
        var duration = Text(value, "TimeInForce") switch
        {
            "DAY" => WelviTor.Engine.TimeInForce.Day,
            "GOOD_TILL_CANCEL" => WelviTor.Engine.TimeInForce.Gtc,
            "IMMEDIATE_OR_CANCEL" => WelviTor.Engine.TimeInForce.Ioc,
            _ => throw Error("LightspeedUnsupportedDuration")
        };
        var side = Side(value);
        // Side collapses SELL_SHORT into Sell, so the short flag is read separately from the raw
        // text.
        var shortSale = Text(value, "Side") == "SELL_SHORT";
        var quantity = Number(value, "OrderQty", true);
        var cumulative = value.TryGetProperty("CumQty", out _) ? Number(value, "CumQty", true) : (decimal?)null;
        // A report may omit prices only when it agrees with the confirmed order on id, client id,
        // symbol, side, short flag, type, quantity and duration.
        var matching = confirmedOrder is not null
                       && confirmedOrder.BrokerOrderId == orderId
                       && confirmedOrder.ClientReference == clientOrder
                       && confirmedOrder.Symbol == symbol
                       && confirmedOrder.Side == side
                       && confirmedOrder.IsShortSale == shortSale
                       && confirmedOrder.Type == type
                       && confirmedOrder.Quantity == quantity
                       && confirmedOrder.TimeInForce == duration;
        // Uses a present price field. Otherwise it falls back to the confirmed price when the
        // order matches and that price exists, and throws LightspeedMissingField in all other
        // cases.
        decimal? Price(string field, decimal? confirmed)
            => value.TryGetProperty(field, out _)
                ? Number(value, field, true)
                : matching && confirmed.HasValue ? confirmed.Value : throw FieldError("LightspeedMissingField", field);
        var limit = type is WelviTor.Engine.OrderType.Limit or WelviTor.Engine.OrderType.StopLimit
            ? Price("Price", confirmedOrder?.LimitPrice) : null;
        var stop = type is WelviTor.Engine.OrderType.Stop or WelviTor.Engine.OrderType.StopLimit
            ? Price("StopPrice", confirmedOrder?.StopPrice) : null;
        // REPLACED maps to Working like NEW, since a replaced order keeps working under its new
        // terms.
        var status = Text(value, "OrderStatus") switch
        {
            "NEW" => "Working",
            "PENDING_NEW" => "PendingNew",
            "PARTIALLY_FILLED" => "PartialFill",
            "FILLED" => "FinalFill",
            "CANCELED" => "Cancelled",
            "EXPIRED" => "Expired",
            "REJECTED" => "Rejected",
            "REPLACED" => "Working",
            "PENDING_CANCEL" => "PendingCancel",
            "PENDING_REPLACE" => "PendingReplace",
            "DONE_FOR_DAY" => "DoneForDay",
            "STOPPED" => "Stopped",
            "SUSPENDED" => "Suspended",
            _ => throw Error("LightspeedUnknownStatus")
        };
        // Whole positive quantity and whole cumulative fill within range. For 100 ordered,
        // FinalFill needs CumQty 100 and PartialFill needs 1 to 99. A missing CumQty fails both
        // statuses, because the null comparisons make the FinalFill check true and the PartialFill
        // check false.
        if (quantity <= 0 || quantity % 1 != 0 || cumulative < 0 || cumulative > quantity
            || (cumulative.HasValue && cumulative % 1 != 0) || (status == "FinalFill" && cumulative != quantity)
            || (status == "PartialFill" && !(cumulative > 0 && cumulative < quantity)))
            throw Error("LightspeedQuantity");
        // The parsed order also passes the shared order check against this connection before it is
        // returned.
        ExecutionProtocol.Order(new(symbol, side, quantity, type, limit, stop, duration), connection, false);
        return new(orderId, clientOrder!, symbol, side, type, quantity, cumulative, limit, stop, duration, null, status)
        { IsShortSale = shortSale };
    }

    /// <summary>
    /// Only BUY, SELL and SELL_SHORT are accepted; anything else throws LightspeedUnsupportedSide.
    /// </summary>
    internal static WelviTor.Engine.OrderSide Side(JsonElement value)
        => Text(value, "Side") switch
        {
            "BUY" => WelviTor.Engine.OrderSide.Buy,
            "SELL" or "SELL_SHORT" => WelviTor.Engine.OrderSide.Sell,
            _ => throw Error("LightspeedUnsupportedSide")
        };

    /// <summary>
    /// Only these four statuses end an order. DoneForDay, Stopped and Suspended are not terminal
    /// here.
    /// </summary>
    internal static bool Terminal(BrokerOrder order)
        => order.Status is "FinalFill" or "Cancelled" or "Expired" or "Rejected";

    /// <summary>
    /// Parses a position row. The account check sits outside the try, so a mismatch is thrown
    /// without position context. A missing pos reads as 0. Flat positions skip the mapping check,
    /// so an unmapped symbol with zero shares is accepted. Average price and P&amp;L are read only
    /// when completeAnalytics is set and stay null otherwise.
    /// </summary>
    internal static BrokerPosition Position(
        JsonElement value,
        ExecutionConnection connection,
        bool completeAnalytics,
        bool requireMapping = true)
    {
        // Modulo 1 rejects any fractional part; for example 10.5 % 1 is 0.5, which raises
        // LightspeedFractionalExposure.
        const decimal wholeShareTolerance = 1m;
        Account(value, connection, "acct", "groupId");
        string? symbol = null;
        decimal? quantity = null;
        try
        {
            symbol = Text(value, "sym");
            // Symbols over 64 characters or with surrounding whitespace are rejected before any
            // lookup.
            if (symbol.Length > 64 || symbol != symbol.Trim())
                throw FieldError("LightspeedFieldValue", "sym");
            quantity = Number(value, "pos", false);
            if (Text(value, "instrument") != "E"
                || (value.TryGetProperty("Currency", out _) && Text(value, "Currency") != "USD"))
                throw Error("LightspeedUnsupportedExposure");
            if (quantity.Value % wholeShareTolerance != 0)
                throw Error("LightspeedFractionalExposure");
            if (requireMapping && quantity != 0)
                Instrument(symbol, connection);
            var result = new BrokerPosition(
                symbol,
                quantity.Value,
                completeAnalytics
                    ? Number(value, "posAvgPrice", false)
                    : null,
                null,
                null,
                completeAnalytics ? Number(value, "realPl", false) : null,
                null,
                completeAnalytics ? Number(value, "unrealPl", false) : null);
            return result;
        }
        catch (ExecutionException error)
        {
            // Re-raises with the symbol and quantity parsed so far. Either may be null if parsing
            // failed before reaching it.
            var detail = error.CommandDiagnostic
                         ?? LightspeedCommandDiagnostics.Create(error.Code,
                             ExecutionCommandFailureStage.Response);
            throw Error(error.Code,
                LightspeedCommandDiagnostics.PositionContext(detail, symbol, quantity));
        }
    }

    /// <summary>
    /// Cash is reported as 0 with CashIsKnown false, and equity, buying power and P&amp;L figures
    /// come from the message. Missing numeric fields become 0. Account key and currency come from
    /// the connection.
    /// </summary>
    internal static BrokerAccount Balance(JsonElement value, ExecutionConnection connection)
    {
        Account(value, connection, "acct", "groupId");
        return new(connection.AccountKey, connection.Currency, 0m, Number(value, "ttlEquity", false),
            Number(value, "stockBuyingPower", false), Number(value, "realizedPL", false), null,
            Number(value, "unRealizedPL", false))
        {
            CashIsKnown = false,
            SettledFunds = Number(value, "settledFunds", false),
            UnsettledFunds = Number(value, "unsettledFunds", false)
        };
    }

    /// <summary>
    /// Identifying fields shared by every outbound message, in an ordinal-keyed dictionary.
    /// </summary>
    internal static Dictionary<string, object> Envelope(
        string type,
        ExecutionConnection connection,
        string sessionId)
        => new(StringComparer.Ordinal)
        {
            ["MsgType"] = type,
            ["Account"] = connection.AccountKey,
            ["ClientID"] = connection.ClientKey,
            ["SessionId"] = sessionId
        };

    /// <summary>
    /// Builds the outbound dictionary for a submit, cancel or replace. The idempotency key goes
    /// through the shared text check with 32 as its argument and is then rejected if shorter than
    /// 16. The order itself is validated even for cancels. Fractional quantities and an expiry time
    /// are refused.
    /// </summary>
    internal static Dictionary<string, object> Command(
        ExecutionCommand command,
        ExecutionConnection connection,
        string sessionId,
        string route,
        BrokerOrder? existing,
        DateTimeOffset now,
        bool shortSale = false)
    {
        ExecutionProtocol.Text(command.IdempotencyKey, 32);
        if (command.IdempotencyKey.Length < 16)
            throw Error("LightspeedClientOrderId");
        ExecutionProtocol.Order(command.Order, connection, false);
        if (command.Order.Quantity % 1 != 0
            || command.Order.ExpiresAt is not null)
            throw Error("LightspeedUnsupportedOrder");
        var payload = Envelope(command.Kind switch
        {
            ExecutionCommandKind.Submit => "OrderSingle",
            ExecutionCommandKind.Cancel => "OrderCancel",
            ExecutionCommandKind.Replace => "OrderReplace",
            _ => throw Error("LightspeedCommand")
        }, connection, sessionId);
        payload["ClientOrderID"] = command.IdempotencyKey;
        payload["SendingTime"] = Stamp(now);
        // Cancel and replace point at the tracked order through its client reference and throw
        // LightspeedUnknownOrder when none is known.
        if (command.Kind != ExecutionCommandKind.Submit)
        {
            if (existing?.ClientReference is null)
                throw Error("LightspeedUnknownOrder");
            payload["OrigClientOrderID"] = existing.ClientReference;
        }
        // A cancel carries only the envelope, the new ClientOrderID, SendingTime and
        // OrigClientOrderID.
        if (command.Kind == ExecutionCommandKind.Cancel)
            return payload;
        var order = command.Order;
        // existing is non-null here because the earlier check threw otherwise. A replace must keep
        // symbol, side and type, must carry at least one price, and may not fall below the filled
        // quantity; with 40 filled, a new quantity of 30 is refused.
        if (command.Kind == ExecutionCommandKind.Replace
            && (existing!.Symbol != order.Symbol
                || existing.Side != order.Side
                || existing.Type != order.Type
                || (order.LimitPrice is null
                    && order.StopPrice is null)
                || order.Quantity < existing.FilledQuantity))
            throw Error("LightspeedUnsupportedReplace");
        payload["Symbol"] = order.Symbol;
        payload["OrderQty"] = Decimal(order.Quantity);
        payload["TimeInForce"] = order.TimeInForce switch
        {
            WelviTor.Engine.TimeInForce.Day => "DAY",
            WelviTor.Engine.TimeInForce.Gtc => "GOOD_TILL_CANCEL",
            WelviTor.Engine.TimeInForce.Ioc => "IMMEDIATE_OR_CANCEL",
            _ => throw Error("LightspeedUnsupportedDuration")
        };
        // Prices are sent only when set, so a market submit carries neither Price nor StopPrice.
        if (order.LimitPrice is { } limit)
            payload["Price"] = Decimal(limit);
        if (order.StopPrice is { } stop)
            payload["StopPrice"] = Decimal(stop);
        // Only submits carry currency, security type, side, order type and route; a replace sends
        // quantity, duration and prices alone.
        if (command.Kind == ExecutionCommandKind.Submit)
        {
            payload["Currency"] = "USD";
            payload["SecurityType"] = "COMMON_STOCK";
            // SELL_SHORT is sent only for sells with shortSale set, and the flag is ignored for
            // buys.
            payload["Side"] = order.Side == WelviTor.Engine.OrderSide.Buy
                ? "BUY"
                : shortSale ? "SELL_SHORT" : "SELL";
            payload["OrderType"] = order.Type switch
            {
                WelviTor.Engine.OrderType.Market => "MARKET",
                WelviTor.Engine.OrderType.Limit => "LIMIT",
                WelviTor.Engine.OrderType.Stop => "STOP",
                WelviTor.Engine.OrderType.StopLimit => "STOP_LIMIT",
                _ => throw Error("LightspeedUnsupportedOrder")
            };
            payload["ExchangeDestination"] = route;
        }
        return payload;
    }
}

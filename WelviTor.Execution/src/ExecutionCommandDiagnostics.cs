/*
 * Checks broker-command failure diagnostics against fixed allow-lists and renders each one as a
 * single English sentence. Incoming broker codes and field labels are kept only when they appear
 * in the static sets. Safe accepts a diagnostic only when its provider matches and the Valid check
 * passes, and it copies the field array. A group of predicates recognises specific provider-bound
 * failure shapes through property patterns on typed values, and each also requires Valid.
 * FromException turns an exception into a typed diagnostic, and Describe joins independent text
 * segments in a fixed order.
 */
using System.Globalization;
using System.Net.Http;

namespace WelviTor.Execution;

/// <summary>Allow-list and bounded local renderer for structured broker-command diagnostics.</summary>
public static partial class ExecutionCommandDiagnostics
{
    /// <summary>
    /// Matching is ordinal, so it is case-sensitive. "UnrecognizedBrokerError" is itself a member,
    /// so SafeBrokerCode always returns a value from this set.
    /// </summary>
    private static readonly HashSet<string> BrokerCodes = new([
        "InvalidModelState", "OrderCommandPending", "OrderCommandTimeout", "TradeNotCompleted",
        "IbkrReadOnlyApi", "OrderRejectedByBroker",
        "OrderNotPlaced",
        "OrderValueToSmall", "OrderValueTooSmall", "OrderSizeTooSmall", "AmountNotInLotSize",
        "TooFarFromEntryOrder", "OtherError", "CouldNotCompleteRequest", "UnrecognizedBrokerError",
        "AmountBelowMinimumLotSize", "AmountCannotBeLessThanFilledAmount", "IllegalAmount",
        "IllegalAssetType", "IllegalInstrumentId", "DurationNotSupported", "OrderTypeNotSupported",
        "OrderPriceOutsideLimit", "PriceNotInTickSizeIncrements", "OnWrongSideOfMarket",
        "MarketClosed", "NotPrimarySession", "NotTradableAtPresent", "InstrumentDisabledForTrading",
        "InstrumentNotAllowed", "InsufficientCash", "ShortTradeDisabled", "OrderNotFound",
        "LightspeedShortSaleUnsupported",
        "LightspeedMixedSale",
        "AlreadyPendingCancelReplace", "OrderCannotBeChangedAtThisTime",
        "OrderCannotBeCancelledAtThisTime", "TooLateToCancelOrder", "InvalidRequest", "Unknown"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Entries are compared after SafeField strips one "Arguments." prefix. Dotted entries such as
    /// "OrderDuration.DurationType" match only in exactly that form.
    /// </summary>
    private static readonly HashSet<string> Fields = new([
        "RequestBody", "AccountKey", "Amount", "AssetType", "Uic", "BuySell", "OrderType",
        "OrderPrice", "StopLimitPrice", "OrderDuration", "OrderDuration.DurationType",
        "OrderDuration.ExpirationDateTime", "ManualOrder", "ExternalReference", "CancelOrders",
        "ClearForceOpen", "OrderId"
    ], StringComparer.Ordinal);

    /// <summary>Chooses retained broker-authored wording without guessing or preserving an arbitrary code.</summary>
    internal static string SafeBrokerCode(string code) => BrokerCodes.Contains(code)
        ? code
        : "UnrecognizedBrokerError";

    /// <summary>Maps one broker-authored invalid-field label onto the field allow-list.</summary>
    internal static string? SafeField(string field)
    {
        // A bare "." label stands for the whole request and becomes "RequestBody".
        if (field == ".") return "RequestBody";
        // Only one prefix is removed. For example, "Arguments.Amount" becomes "Amount" and is
        // kept, while "Arguments.Arguments.Amount" becomes "Arguments.Amount" and yields null.
        if (field.StartsWith("Arguments.", StringComparison.Ordinal)) field = field["Arguments.".Length..];
        // A label outside the allow-list yields null instead of a substitute, so callers can drop
        // it.
        return Fields.Contains(field) ? field : null;
    }

    /// <summary>
    /// Accepts 1 to 64 characters, starting with an ASCII letter, then only ASCII letters, digits
    /// or underscores. The length test runs first, so an empty string returns false before code[0]
    /// is read. For example, "OrderNotFound" passes, while "9Bad" and "Bad-Code" fail.
    /// </summary>
    internal static bool IsSaxoCode(string code) =>
        code.Length is > 0 and <= 64
        && char.IsAsciiLetter(code[0])
        && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>
    /// Accepts only a valid value for the expected provider. The invalid-field list
    /// is copied before any persistence/rendering use.
    /// </summary>
    internal static ExecutionCommandDiagnostic? Safe(ExecutionCommandDiagnostic? value, BrokerProvider provider)
    {
        // A diagnostic carrying a different provider is rejected, so one provider's details are
        // never rendered under another.
        if (value is null || value.Provider != provider || !Valid(value)) return null;
        // The `with` expression builds a new record whose InvalidFields is a fresh array. Later
        // changes to the caller's array therefore do not reach the returned value, and a null
        // array stays null.
        return value with
        {
            InvalidFields = value.InvalidFields?.ToArray()
        };
    }

    /// <summary>Matches Lightspeed's name-bound quote-readiness refusal without using display text.</summary>
    internal static bool IsQuoteReadinessReplan(ExecutionIntent intent) =>
        intent is
        {
            // If Timing is null, all three timestamp checks succeed, so an intent with no timing
            // counts as never sent. The pattern already guarantees CommandDiagnostic is non-null,
            // which justifies the `!` in the final Valid call.
            Status: ExecutionIntentStatus.Rejected,
            ErrorCode: "NotSent",
            Kind: not ExecutionCommandKind.Cancel,
            CommandDiagnostic:
            {
                Provider: BrokerProvider.Lightspeed,
                Stage: ExecutionCommandFailureStage.BeforeRequest,
                Reason: ExecutionCommandFailureReason.LocalValidation,
                LocalErrorCode: "Stale",
                LocalRule: "market-readiness"
            }
        }
        && intent.Timing?.SendStartedUtc is null
        && intent.Timing?.SendCompletedUtc is null
        && intent.Timing?.ResponseReceivedUtc is null
        && Valid(intent.CommandDiagnostic!);

    /// <summary>Matches only the exact, name-bound sell-capacity refusal threshold.</summary>
    internal static bool IsSellCapacityReplan(ExecutionIntent intent)
    {
        // Cancel intents and anything that is not a NotSent rejection produce null here, and null
        // then fails the pattern below.
        var value = intent is
        {
            Status: ExecutionIntentStatus.Rejected,
            ErrorCode: "NotSent",
            Kind: not ExecutionCommandKind.Cancel
        } ? intent.CommandDiagnostic : null;
        if (value is not
            {
                Provider: BrokerProvider.Lightspeed,
                Stage: ExecutionCommandFailureStage.BeforeRequest,
                Reason: ExecutionCommandFailureReason.LocalValidation
            }
            || !Valid(value))
            return false;

        // An explicit "LightspeedSellCapacityChanged" adapter code qualifies directly. A
        // mixed-sale or short-sale refusal qualifies only when capacity at decision allowed the
        // sale, the current capacity does not, and position or reserved long quantity differs. For
        // example, position 100 reserved 0 at decision against position 60 now returns true. If
        // both quantities are unchanged, the result is false even though the sale is now refused.
        var changedEnvironment = value.AdapterErrorCode == "LightspeedSellCapacityChanged";
        if (!changedEnvironment
            && value.AdapterErrorCode is "LightspeedMixedSale" or "LightspeedShortSaleUnsupported"
            && value.SellCapacity is { } current
            && value.SellCapacityAtDecision is { AllowsSale: true } allowed
            && !current.AllowsSale)
            changedEnvironment = current.PositionQuantity != allowed.PositionQuantity
                || current.ReservedLongQuantity != allowed.ReservedLongQuantity;
        return changedEnvironment;
    }

    /// <summary>Identifies Saxo's documented order-submission rate-limit rejection only by typed values
    /// copied from an HTTP 429 response that carries no broker code or field list.</summary>
    internal static bool IsSaxoRateLimitRejection(ExecutionCommandDiagnostic? value) =>
        value is
        {
            // Requires status 429 with neither a broker code nor a field list. A 429 diagnostic
            // that carries either one does not match.
            Provider: BrokerProvider.Saxo,
            Stage: ExecutionCommandFailureStage.Response,
            Reason: ExecutionCommandFailureReason.Http,
            HttpStatusCode: 429,
            BrokerErrorCode: null,
            InvalidFields: null
        } && Valid(value);

    /// <summary>Identifies only Saxo's documented HTTP 409 conflict without retaining its message.</summary>
    internal static bool IsSaxoDuplicateRejection(ExecutionCommandDiagnostic? value) =>
        value is
        {
            // Same shape as the rate-limit matcher but for status 409. Any retained broker code or
            // field list prevents a match.
            Provider: BrokerProvider.Saxo,
            Stage: ExecutionCommandFailureStage.Response,
            Reason: ExecutionCommandFailureReason.Http,
            HttpStatusCode: 409,
            BrokerErrorCode: null,
            InvalidFields: null
        } && Valid(value);

    /// <summary>
    /// Requires API code 460. The message is trimmed of whitespace and then of trailing ASCII or
    /// ideographic full stops before comparison. The two English wordings compare
    /// case-insensitively and the third compares ordinally. For example, " No Trading Permissions.
    /// " matches, and a null message returns false.
    /// </summary>
    internal static bool IsIbkrPermissionDenial(int? code, string? message) => code == 460
        && message?.Trim().TrimEnd('.', '。') is { } text
        && (text == "取引許可がありません"
            || string.Equals(text, "No trading permissions", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "You do not have trading permissions", StringComparison.OrdinalIgnoreCase));

    /// <summary>Matches only the envelope-bound IBKR permission denial.</summary>
    internal static bool IsIbkrPermissionDenial(ExecutionCommandDiagnostic? value) =>
        value is { Provider: BrokerProvider.InteractiveBrokers, Stage: ExecutionCommandFailureStage.Request or ExecutionCommandFailureStage.Response } &&
        Valid(value) && IsIbkrPermissionDenial(value.BrokerApiErrorCode, value.BrokerRejectionReason);

    /// <summary>Identifies the gateway's non-ASCII order-field validation rejection.</summary>
    internal static bool IsIbkrInvalidOrderEncoding(int? code, string? message) =>
        code == 10363
        && message == "Non-ASCII symbol in field PlaceOrderRequest.order.deltaNeutralOrderType";

    /// <summary>
    /// Applies the raw-value check only to an InteractiveBrokers diagnostic at the Request or
    /// Response stage that passes Valid. The message must equal the expected text exactly, with no
    /// trimming or case folding.
    /// </summary>
    internal static bool IsIbkrInvalidOrderEncoding(ExecutionCommandDiagnostic? value) =>
        value is { Provider: BrokerProvider.InteractiveBrokers, Stage: ExecutionCommandFailureStage.Request or ExecutionCommandFailureStage.Response } &&
        Valid(value) && IsIbkrInvalidOrderEncoding(value.BrokerApiErrorCode, value.BrokerRejectionReason);

    /// <summary>
    /// Matches any Saxo response-stage 404 under either the Http or InvalidResponse reason. Unlike
    /// the 409 and 429 matchers, it places no condition on broker code or fields.
    /// </summary>
    internal static bool IsSaxoMissingReplaceResponse(ExecutionCommandDiagnostic? value) =>
        value is
        {
            Provider: BrokerProvider.Saxo,
            Stage: ExecutionCommandFailureStage.Response,
            Reason: ExecutionCommandFailureReason.Http or ExecutionCommandFailureReason.InvalidResponse,
            HttpStatusCode: 404
        } && Valid(value);

    /// <summary>Chooses a typed outcome without using broker texts or exception names as the native contract.</summary>
    internal static ExecutionCommandDiagnostic FromException(Exception error, BrokerProvider provider,
        ExecutionCommandFailureStage stage = ExecutionCommandFailureStage.Request, int? status = null)
    {
        // An embedded diagnostic is returned only when Safe accepts it for this provider.
        // Otherwise the code falls through and rebuilds a diagnostic from the exception type,
        // dropping the embedded details.
        if (error is ExecutionException { CommandDiagnostic: { } typed } &&
            Safe(typed, provider) is { } safe)
            return safe;
        // Arms are tested in order. An unmapped ExecutionException code becomes LocalValidation
        // only at the BeforeRequest stage. For example, code "Foo" before the request gives
        // LocalValidation, while the same code during the request gives UnexpectedFailure.
        var reason = error switch
        {
            OperationCanceledException => ExecutionCommandFailureReason.Cancelled,
            HttpRequestException => ExecutionCommandFailureReason.Transport,
            ExecutionException e => e.Code switch
            {
                "Timeout" => ExecutionCommandFailureReason.Timeout,
                "Transport" => ExecutionCommandFailureReason.Transport,
                "Forbidden" or "RateLimit" or "Auth" or "Http" => ExecutionCommandFailureReason.Http,
                "Redirect" => ExecutionCommandFailureReason.Redirect,
                "Response" => ExecutionCommandFailureReason.InvalidResponse,
                "Limit" => ExecutionCommandFailureReason.ResponseTooLarge,
                "SecretEcho" => ExecutionCommandFailureReason.SecretEcho,
                _ => stage == ExecutionCommandFailureStage.BeforeRequest
                    ? ExecutionCommandFailureReason.LocalValidation
                    : ExecutionCommandFailureReason.UnexpectedFailure
            },
            _ => ExecutionCommandFailureReason.UnexpectedFailure
        };
        // Keeps only provider, stage, reason and the caller-supplied status. Exception message
        // text never enters the diagnostic.
        return new ExecutionCommandDiagnostic(provider, stage, reason, status);
    }

    /// <summary>Accepts only a complete no-action retry after broker-final terminal state.</summary>
    internal static bool IsConfirmedFinalNoOp(ExecutionIntent value) =>
        value is
        {
            // Only Replace or Cancel intents qualify. The intent must be a NotSent rejection that
            // carries a final order status and a broker order id, and the diagnostic must still
            // pass Valid.
            Kind: ExecutionCommandKind.Replace or ExecutionCommandKind.Cancel,
            Status: ExecutionIntentStatus.Rejected,
            ErrorCode: "NotSent",
            CommandDiagnostic:
            {
                Provider: BrokerProvider.Lightspeed,
                Stage: ExecutionCommandFailureStage.BeforeRequest,
                Reason: ExecutionCommandFailureReason.LocalValidation,
                AdapterErrorCode: "LightspeedOrderAlreadyFinal",
                FinalOrderStatus: not null
            }
        } && value.BrokerOrderId is not null && Valid(value.CommandDiagnostic!);

    /// <summary>
    /// Null renders as an empty string and a diagnostic failing Valid renders as a fixed sentence.
    /// Otherwise the output starts with "&lt;Provider&gt; &lt;stage&gt;&lt;status&gt;:
    /// &lt;reason&gt;." followed by optional segments.
    /// </summary>
    public static string Describe(ExecutionCommandDiagnostic? value)
    {
        if (value is null) return "";
        if (!Valid(value)) return "Broker command diagnostic is unavailable.";
        // Every stage other than BeforeRequest and Request, including Response, reads as "while
        // reading the response".
        var stage = value.Stage switch
        {
            ExecutionCommandFailureStage.BeforeRequest => "before the request",
            ExecutionCommandFailureStage.Request => "during the request",
            _ => "while reading the response"
        };
        // Invariant formatting keeps the digits independent of locale. For example, status 429
        // renders as " (HTTP 429)".
        var status = value.HttpStatusCode is { } code
            ? $" (HTTP {code.ToString(CultureInfo.InvariantCulture)})"
            : "";
        // Inside LocalValidation, the precedence is: the two broker-code-specific sale texts, then
        // FinalOrderStatus, then LocalRule through ExecutionLocalDiagnostics.Describe, then the
        // adapter-code table at BeforeRequest. The Saxo 409 and 429 wordings apply only at the
        // Response stage, and any other 429 uses the generic rate-limit text.
        var reason = value.Reason switch
        {
            ExecutionCommandFailureReason.LocalValidation => value.Stage == ExecutionCommandFailureStage.BeforeRequest
                    && value.BrokerErrorCode == "LightspeedShortSaleUnsupported"
                ? "the sell requires short-selling permission or exceeds available long shares after pending sell orders; it was not sent. Enable margin short selling in Connection only for an approved Lightspeed margin account, and allow short positions in the risk limits"
                : value.Stage == ExecutionCommandFailureStage.BeforeRequest
                    && value.BrokerErrorCode == "LightspeedMixedSale"
                ? "this sell exceeds the unreserved long position; it was not sent. Close the remaining long shares and confirm pending long sales are resolved before submitting a separate short entry"
                : value.FinalOrderStatus is not null
                ? "the target order is broker-confirmed " + value.FinalOrderStatus +
                  "; the obsolete change was skipped and was not sent"
                : value.LocalRule is not null
                ? ExecutionLocalDiagnostics.Describe(value.LocalRule) +
                  "; this command was not sent"
                : value.Stage == ExecutionCommandFailureStage.BeforeRequest
                    ? (value.AdapterErrorCode switch
                    {
                        "LightspeedSellCapacityChanged" => "broker sell capacity changed; this queued target was retired for reconciliation and a new decision",
                        "LightspeedUnknownOrder" => "the target order is not in the broker's working-order set and no matching final order is confirmed",
                        "LightspeedCommandArchiveUnavailable" => "completed-command replay protection could not be read or saved; restore access to temporary storage",
                        "LightspeedOutstandingCommandCapacity" => "the outstanding or unknown command limit was reached; reconcile those requests; cancellations remain eligible",
                        "LightspeedCapacity" => "an adapter snapshot capacity limit was reached",
                        "LightspeedUnresolved" => "a previous command or order transition for this instrument is still unresolved",
                        "LightspeedNotReady" => "the broker session has not completed its account and trading-readiness checks",
                        "LightspeedIdempotencyConflict" => "this request identity was already used for different order terms",
                        _ => "a local validation check failed"
                    }) + "; this command was not sent"
                    : "adapter validation did not complete",
            ExecutionCommandFailureReason.Timeout => value.Stage == ExecutionCommandFailureStage.BeforeRequest
                ? "the local pacing wait expired; this command was not sent to the broker"
                : "the request deadline expired before a complete acknowledgement",
            ExecutionCommandFailureReason.Cancelled => value.Stage == ExecutionCommandFailureStage.BeforeRequest
                ? "the locally queued command was cancelled; it was not sent to the broker"
                : "the operation was cancelled before a complete acknowledgement",
            ExecutionCommandFailureReason.Transport => "the network transport failed before a complete acknowledgement",
            ExecutionCommandFailureReason.Http => value.HttpStatusCode switch
            {
                401 => "the broker rejected authentication; check that the token belongs to this environment and has not expired",
                403 => "the request was forbidden; review account and application trading permissions",
                409 when value.Provider == BrokerProvider.Saxo
                    && value.Stage == ExecutionCommandFailureStage.Response =>
                    "Saxo reported HTTP 409 (conflict); identical create/modify operations are rejected within its 15-second window",
                429 when value.Provider == BrokerProvider.Saxo
                    && value.Stage == ExecutionCommandFailureStage.Response =>
                    "Saxo rejected this request because its rate limit was reached; this request was not accepted",
                429 => "the broker request rate limit was reached",
                _ => "the broker returned an unsuccessful HTTP response"
            },
            ExecutionCommandFailureReason.Redirect => "an unexpected redirect or response origin was refused",
            ExecutionCommandFailureReason.InvalidResponse => value.AdapterErrorCode is "LightspeedUnmappedExposure" or "LightspeedInstrumentConfiguration"
                ? "the account reported a symbol outside the current broker instrument mappings; account reconciliation must resolve it before another order"
                : "the response was missing required data or could not be interpreted safely",
            ExecutionCommandFailureReason.ResponseTooLarge => "the response exceeded the supported size bound",
            ExecutionCommandFailureReason.SecretEcho => "the response contained credential material and was withheld",
            ExecutionCommandFailureReason.InvalidModelState => "Saxo rejected the request during its initial field validation; no order was placed by this request",
            ExecutionCommandFailureReason.BrokerRejected => value.Provider == BrokerProvider.InteractiveBrokers
                && value.BrokerErrorCode == "IbkrReadOnlyApi"
                ? "IB Gateway/TWS rejected this command because Read-Only API is enabled. Review Configure > Settings > API > Settings, then reconnect and reconcile before trading"
                : value.Provider == BrokerProvider.Lightspeed
                    && value.ResponseMessageType == "OrderCancelReject"
                ? "the broker rejected this cancel/replace request; this is not confirmation that the original order was cancelled or replaced. Reconcile its current broker state before another action"
                : "the broker explicitly rejected this command",
            ExecutionCommandFailureReason.Pending => "the broker has not confirmed the command's final outcome",
            ExecutionCommandFailureReason.ConflictingResponse => "the response contained conflicting or unsupported order-result information",
            _ => "no safe, specific failure detail is available"
        };
        // Each following segment begins with a space and is empty when its source value is null,
        // so absent data adds nothing to the sentence.
        var brokerCode = value.BrokerErrorCode is { } brokerError
            ? " Broker code: " + brokerError + "."
            : "";
        // Lightspeed API codes get the Lightspeed action table. Any other provider with a numeric
        // API code falls to the next branch, which is labelled and explained with the IBKR table.
        if (value.Provider == BrokerProvider.Lightspeed && value.BrokerApiErrorCode is { } lightspeedBrokerCode)
        {
            // The OrderCancelReject wording applies only to codes not listed in the numbered arms.
            var action = lightspeedBrokerCode switch
            {
                204 => "The broker rejected the sell marking. Reconcile the position and pending sales before a separate long sale or short entry.",
                202 => "The broker's position limit was exceeded.",
                205 => "Lightspeed does not permit increasing quantity on a replacement.",
                351 => "Upstream trading is unavailable; check the broker session.",
                _ when value.ResponseMessageType == "OrderCancelReject" =>
                    "Review the exact request rejection and current order state with Lightspeed. The old request is not resent.",
                _ => "Review this rejection with Lightspeed, including margin permission and borrow availability. Studio does not purchase locates."
            };
            brokerCode += " Lightspeed API code: " + lightspeedBrokerCode.ToString(CultureInfo.InvariantCulture) + ". " + action;
        }
        else if (value.BrokerApiErrorCode is { } ibkrApiCode)
        {
            // Code 201 yields an empty action when a rejection reason exists, because that reason
            // is shown later in the broker-message segment. Code 201 without a reason gets the
            // explicit "did not supply" sentence.
            var action = ibkrApiCode switch
            {
                103 => "Duplicate order ID; reconcile the existing broker order before another action.",
                110 => "The price does not match this contract's minimum price increment.",
                163 or 382 => "The order price exceeds the gateway's precautionary limit.",
                201 => value.BrokerRejectionReason is null
                    ? "The gateway did not supply a retained rejection reason for this request."
                    : "",
                200 => "The order contract could not be resolved.",
                203 => "This account cannot trade the selected contract.",
                321 => "The gateway rejected request validation; review its API messages and Read-Only API setting.",
                355 or 383 or 388 => "Review the exchange lot size and the gateway's order-size limits.",
                387 => "This exchange/contract does not support the requested order type.",
                _ => "Review this code in IB Gateway/TWS API messages."
            };
            brokerCode += " IBKR API code: " + ibkrApiCode.ToString(CultureInfo.InvariantCulture) + ". " + action;
        }
        // An empty array is treated like null. Names are joined with ", ", and the prefix switches
        // to "Missing required field" only for the LightspeedMissingField adapter code.
        var fields = value.InvalidFields is { Length: > 0 }
            ? (value.AdapterErrorCode == "LightspeedMissingField"
                ? " Missing required field: "
                : " Review fields: ") +
              string.Join(", ", value.InvalidFields) + "."
            : "";
        var responseType = value.ResponseMessageType is { } message
            ? " Response message: " + message + "."
            : "";
        // The label reads "Broker reason" for BrokerRejected and "Broker message" for every other
        // reason. No period is appended after the broker text.
        var brokerMessage = value.BrokerRejectionReason is { } brokerText
            ? (value.Reason == ExecutionCommandFailureReason.BrokerRejected
                ? " Broker reason: "
                : " Broker message: ") + brokerText
            : "";
        // The currency-conversion explanation is added only for an InteractiveBrokers diagnostic
        // with API code 201 whose reason contains one of two known wordings. The English wording
        // is checked case-insensitively and the other ordinally.
        if (value.Provider == BrokerProvider.InteractiveBrokers
            && value.BrokerApiErrorCode == 201
            && value.BrokerRejectionReason is
            {
                Length: > 0
            } rejectionReason
            && (rejectionReason.Contains("FX conversion is allowed to base currency only", StringComparison.OrdinalIgnoreCase)
                || rejectionReason.Contains("外貨の両替は基準通貨のみに許可されています", StringComparison.Ordinal)))
        {
            brokerMessage += " This account restricts currency conversion to its base currency. Buying USDJPY acquires USD; selling acquires JPY. Confirm the account's permitted conversions with IBKR. Studio cannot override this restriction and will not reverse or resend the order.";
        }
        var adapter = value.AdapterErrorCode is { } adapterCode
            ? " Adapter reason: " + adapterCode + "."
            : "";
        var deadline = value.TimeoutMilliseconds is { } timeout
            ? " Deadline: " + timeout.ToString(CultureInfo.InvariantCulture) + " ms."
            : "";
        var position = value.PositionSymbol is { } symbol
            ? " Position symbol: " + symbol + "."
            : "";
        // Quantity is appended even when no position symbol was given.
        if (value.PositionQuantity is { } quantity)
            position += " Reported quantity: " + quantity.ToString(CultureInfo.InvariantCulture) + ".";
        // The at-decision snapshot is printed only alongside a current sell capacity. Invariant
        // formatting keeps the quantities locale-independent.
        if (value.SellCapacity is { } sellCapacity)
        {
            position += FormattableString.Invariant(
                $@" Sell capacity: position {sellCapacity.PositionQuantity}; reserved long sells {sellCapacity.ReservedLongQuantity}; available long {sellCapacity.AvailableLongQuantity}; requested remaining {sellCapacity.RequestedRemainingQuantity}; short marking {sellCapacity.IsShortSale}.");
            if (value.SellCapacityAtDecision is { } atDecision)
                position += FormattableString.Invariant(
                    $@" At decision: position {atDecision.PositionQuantity}; reserved long sells {atDecision.ReservedLongQuantity}; available long {atDecision.AvailableLongQuantity}; requested remaining {atDecision.RequestedRemainingQuantity}; short marking {atDecision.IsShortSale}.");
        }
        var local = value.LocalErrorCode is { } localCode
            ? " Local code: " + localCode + "."
            : "";
        // Limit, observed and proposed values appear only when a risk field is set. Any of them
        // that is null renders as nothing between its label and the following semicolon.
        if (value.LocalRiskField is { } riskField)
        {
            local +=
                $" Risk field: {riskField}; limit {value.LocalRiskLimit?.ToString(CultureInfo.InvariantCulture)}; observed {value.LocalRiskObserved?.ToString(CultureInfo.InvariantCulture)}; proposed {value.LocalRiskProposed?.ToString(CultureInfo.InvariantCulture)}.";
        }
        // Segments are joined in a fixed order: response type, broker and API codes, fields,
        // broker message, adapter, deadline, position, local. The provider enum contributes its
        // member name.
        return value.Provider + " " + stage + status + ": " + reason + "." +
               responseType + brokerCode + fields + brokerMessage + adapter + deadline + position + local;
    }
}

/*
 * Holds exact-match allow-lists of Lightspeed adapter error codes, response field names and
 * message types, and builds Lightspeed ExecutionCommandDiagnostic records from them. Create turns
 * an adapter code into a diagnostic with a failure reason. BeforeRequest classifies an exception
 * raised before a request goes out, keeping only listed codes and a few context values from any
 * diagnostic the exception carries. PositionContext attaches a position symbol and quantity only
 * when the symbol passes a length and character check. All three sets compare ordinally, so case
 * and whitespace must match exactly.
 */
namespace WelviTor.Execution;

internal static class LightspeedCommandDiagnostics
{
    /// <summary>
    /// Adapter codes that may be recorded. Create replaces any code outside this set, and
    /// BeforeRequest leaves AdapterErrorCode null for one.
    /// </summary>
    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal)
    {
        "LightspeedAccountChange",
        "LightspeedAccountError",
        "LightspeedAccountMismatch",
        "LightspeedAcknowledgementTimeout",
        "LightspeedApiKeyInUse",
        "LightspeedApiKeyRejected",
        "LightspeedBackpressure",
        "LightspeedBrokerReject",
        "LightspeedRejectionUnmatched",
        "LightspeedCapacity",
        "LightspeedCommandArchiveUnavailable",
        "LightspeedOutstandingCommandCapacity",
        "LightspeedOrderAlreadyFinal",
        "LightspeedClientOrderId",
        "LightspeedCommand",
        "LightspeedCommandConflict",
        "LightspeedCommandUnknown",
        "LightspeedConflictingExecution",
        "LightspeedConnectFailed",
        "LightspeedCredential",
        "LightspeedCumulativeRegression",
        "LightspeedDecimal",
        "LightspeedDisconnected",
        "LightspeedDuplicateField",
        "LightspeedDuplicatePosition",
        "LightspeedEndpoint",
        "LightspeedErrorCode",
        "LightspeedExecutionCorrection",
        "LightspeedExposureCapacity",
        "LightspeedFieldType",
        "LightspeedFieldValue",
        "LightspeedFillValue",
        "LightspeedFractionalExposure",
        "LightspeedFrameType",
        "LightspeedFutureTimestamp",
        "LightspeedHandshakeFailed",
        "LightspeedHandshakeTimeout",
        "LightspeedHeartbeat",
        "LightspeedIdempotencyConflict",
        "LightspeedIncompleteSnapshot",
        "LightspeedInitializationOrder",
        "LightspeedInstrumentConfiguration",
        "LightspeedIntentMismatch",
        "LightspeedJson",
        "LightspeedJsonDepth",
        "LightspeedLogonRejected",
        "LightspeedLogonTimeout",
        "LightspeedLogout",
        "LightspeedMalformedMessage",
        "LightspeedMessageSize",
        "LightspeedMissingField",
        "LightspeedMixedSale",
        "LightspeedSellCapacityChanged",
        "LightspeedNonBrokerExecution",
        "LightspeedNotReady",
        "LightspeedOptions",
        "LightspeedPending",
        "LightspeedPositions",
        "LightspeedQuantity",
        "LightspeedReceiveTimeout",
        "LightspeedReconcileFailed",
        "LightspeedRequestCancelled",
        "LightspeedScope",
        "LightspeedSendFailed",
        "LightspeedSendTimeout",
        "LightspeedSessionId",
        "LightspeedSessionMismatch",
        "LightspeedShortSaleUnsupported",
        "LightspeedSnapshotTimeout",
        "LightspeedStartupCapacity",
        "LightspeedTerminalRegression",
        "LightspeedTimeRegression",
        "LightspeedTimestamp",
        "LightspeedTransportGap",
        "LightspeedUnexpectedFailure",
        "LightspeedUnknownMessage",
        "LightspeedUnknownOrder",
        "LightspeedUnknownStatus",
        "LightspeedUnmappedExposure",
        "LightspeedUnresolved",
        "LightspeedUnsupportedDuration",
        "LightspeedUnsupportedExposure",
        "LightspeedUnsupportedOrder",
        "LightspeedUnsupportedReplace",
        "LightspeedUnsupportedSide"
    };

    /// <summary>
    /// Response field names checked by IsSafeField. The PascalCase and camelCase spellings are
    /// separate entries, so "Symbol" and "sym" match but "symbol" does not.
    /// </summary>
    private static readonly HashSet<string> ResponseFields = new(StringComparer.Ordinal)
    {
        "MsgType",
        "ErrorCode",
        "SendingTime",
        "SessionId",
        "Account",
        "ClientID",
        "SecurityType",
        "Currency",
        "Symbol",
        "OrderID",
        "ClientOrderID",
        "RefClientOrderID",
        "OrigClientOrderID",
        "OrderType",
        "TimeInForce",
        "Side",
        "OrderQty",
        "CumQty",
        "Price",
        "StopPrice",
        "OrderStatus",
        "ExecType",
        "ExecTransType",
        "ExecID",
        "LastShares",
        "LastPx",
        "CancelRejectResponseTo",
        "account_balances",
        "positions",
        "position",
        "acct",
        "groupId",
        "instrument",
        "sym",
        "pos",
        "posAvgPrice",
        "realPl",
        "unrealPl",
        "ttlEquity",
        "stockBuyingPower",
        "realizedPL",
        "unRealizedPL",
        "settledFunds",
        "unsettledFunds",
        "pendingOrdersCount"
    };

    /// <summary>
    /// Message type names checked by IsSafeMessageType, matched exactly, so "logon" fails where
    /// "Logon" passes.
    /// </summary>
    private static readonly HashSet<string> MessageTypes = new(StringComparer.Ordinal)
    {
        "Logon",
        "Logout",
        "Heartbeat",
        "OrderSingleStatus",
        "OrderSingleUpdate",
        "ExecutionReport",
        "OrderCancelReject",
        "OrderCancelUpdate",
        "OrderReplaceUpdate",
        "AccountBalanceStatus",
        "AccountBalanceUpdate",
        "PositionStatus",
        "PositionUpdate",
        "OrderMultilegStatus",
        "OrderMultilegUpdate",
        "OrderAdvancedStatus",
        "OrderAdvancedUpdate"
    };

    internal static bool IsSafeCode(string code) => Codes.Contains(code);

    internal static bool IsSafeField(string field) => ResponseFields.Contains(field);

    internal static bool IsSafeMessageType(string type) => MessageTypes.Contains(type);

    /// <summary>
    /// Accepts 1 to 32 characters, each an ASCII letter or digit or one of - . / ^ $. For example,
    /// "BRK.B" passes, while "" and "AB C" (which has a space) fail. Non-ASCII letters also fail
    /// because the letter check is ASCII-only.
    /// </summary>
    internal static bool IsSafePositionSymbol(string symbol)
    {
        return symbol.Length is > 0 and <= 32 &&
            symbol.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '/' or '^' or '$');
    }

    /// <summary>
    /// If the symbol is null or rejected, the detail comes back unchanged and the quantity is
    /// dropped as well. Otherwise the with-expression copies the detail and sets both values, and a
    /// null quantity overwrites any earlier one.
    /// </summary>
    internal static ExecutionCommandDiagnostic? PositionContext(
        ExecutionCommandDiagnostic detail,
        string? symbol,
        decimal? quantity)
    {
        if (symbol is null || !IsSafePositionSymbol(symbol))
            return detail;
        return detail with { PositionSymbol = symbol, PositionQuantity = quantity };
    }

    internal static ExecutionCommandDiagnostic BeforeRequest(Exception error)
    {
        // For any other exception type, typed is null, so inherited is null and every inherited
        // context field below stays null.
        ExecutionException? typed = error as ExecutionException;
        ExecutionCommandDiagnostic? inherited = ExecutionCommandDiagnostics.Safe(typed?.CommandDiagnostic, BrokerProvider.Lightspeed);
        // OperationCanceledException, including its subclasses, gives Cancelled, and every other
        // exception, unexpected ones too, gives LocalValidation. BrokerErrorCode is set only for
        // the two sale-rule codes. For LocalErrorCode, take an ExecutionException coded
        // "LightspeedMixedSale" that SafeCode does not accept: it is neither a cancellation nor a
        // disposal, and IsSafeCode is true, so the result is null. An unlisted code or a plain
        // InvalidOperationException gives "UnexpectedFailure".
        ExecutionCommandDiagnostic detail = new(
            BrokerProvider.Lightspeed,
            ExecutionCommandFailureStage.BeforeRequest,
            error is OperationCanceledException
                ? ExecutionCommandFailureReason.Cancelled
                : ExecutionCommandFailureReason.LocalValidation)
        {
            AdapterErrorCode = typed is not null && IsSafeCode(typed.Code) ? typed.Code : null,
            BrokerErrorCode = typed?.Code is "LightspeedMixedSale" or "LightspeedShortSaleUnsupported" ? typed.Code : null,
            InvalidFields = inherited?.InvalidFields,
            PositionSymbol = inherited?.PositionSymbol,
            PositionQuantity = inherited?.PositionQuantity,
            SellCapacity = inherited?.SellCapacity,
            SellCapacityAtDecision = inherited?.SellCapacityAtDecision,
            // Validation classification records only code/rule/field plus bounded numeric context;
            // caller and adapter data never cross this boundary.
            LocalErrorCode = typed is not null && ExecutionLocalDiagnostics.SafeCode(typed.Code)
                ? typed.Code
                : error is OperationCanceledException
                    ? "Cancelled"
                    : error is ObjectDisposedException
                        ? "Disposed"
                        : typed is not null && IsSafeCode(typed.Code) ? null : "UnexpectedFailure",
            LocalRule = ExecutionLocalDiagnostics.Rule(typed),
            LocalRiskField = typed?.RiskViolation?.Field,
            LocalRiskLimit = typed?.RiskViolation?.Limit,
            LocalRiskObserved = typed?.RiskViolation?.Observed,
            LocalRiskProposed = typed?.RiskViolation?.Proposed
        };
        // When Safe yields null for the assembled detail, a minimal LocalValidation diagnostic
        // with only "UnexpectedFailure" is returned, so callers never receive null.
        return ExecutionCommandDiagnostics.Safe(detail, BrokerProvider.Lightspeed) ?? new(
            BrokerProvider.Lightspeed,
            ExecutionCommandFailureStage.BeforeRequest,
            ExecutionCommandFailureReason.LocalValidation)
        {
            LocalErrorCode = "UnexpectedFailure"
        };
    }

    /// <summary>
    /// The stage defaults to Response, and timeoutMilliseconds is copied through unchanged, null
    /// included.
    /// </summary>
    internal static ExecutionCommandDiagnostic Create(
        string code,
        ExecutionCommandFailureStage stage = ExecutionCommandFailureStage.Response,
        int? timeoutMilliseconds = null)
    {
        // Unlisted codes collapse before classification, so AdapterErrorCode is always a listed
        // code. For example, "Foo" becomes "LightspeedUnexpectedFailure" and gets the
        // UnexpectedFailure reason.
        if (!Codes.Contains(code))
            code = "LightspeedUnexpectedFailure";
        // Only the codes named here get a specific reason, and every other listed code falls to
        // InvalidResponse. So "LightspeedHandshakeTimeout", "LightspeedLogonTimeout" and
        // "LightspeedSnapshotTimeout" give InvalidResponse rather than Timeout,
        // "LightspeedDisconnected" gives Cancelled, and "LightspeedBackpressure" gives
        // ResponseTooLarge.
        ExecutionCommandFailureReason reason = code switch
        {
            "LightspeedAcknowledgementTimeout" or "LightspeedSendTimeout" or "LightspeedReceiveTimeout"
                => ExecutionCommandFailureReason.Timeout,
            "LightspeedRequestCancelled" or "LightspeedDisconnected"
                => ExecutionCommandFailureReason.Cancelled,
            "LightspeedTransportGap" or "LightspeedSendFailed" or "LightspeedLogout"
                => ExecutionCommandFailureReason.Transport,
            "LightspeedMessageSize" or "LightspeedBackpressure" or "LightspeedCapacity"
                => ExecutionCommandFailureReason.ResponseTooLarge,
            "LightspeedCommandUnknown" or "LightspeedPending"
                => ExecutionCommandFailureReason.Pending,
            "LightspeedUnexpectedFailure" => ExecutionCommandFailureReason.UnexpectedFailure,
            _ => ExecutionCommandFailureReason.InvalidResponse
        };
        // The code is recorded only as AdapterErrorCode. No local or broker code is set on this
        // path.
        return new(BrokerProvider.Lightspeed, stage, reason)
        {
            AdapterErrorCode = code,
            TimeoutMilliseconds = timeoutMilliseconds
        };
    }
}

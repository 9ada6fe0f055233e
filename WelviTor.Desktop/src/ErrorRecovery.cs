using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

public static class ErrorRecovery
{
    public static string Sanitize(string value) => DiagnosticText.Sanitize(value);

    public static ErrorReport Describe(Exception error, ErrorContext context, string? operation = null)
    {
        ArgumentNullException.ThrowIfNull(error);
        var chain = Chain(error).ToArray();
        var journalInUse = chain.OfType<ExecutionJournalInUseException>().FirstOrDefault();
        if (journalInUse is not null)
            return Create(operation ?? DefaultOperation(context), "JournalInUse",
                journalInUse.Message,
                "Review any running strategies in the older Studio window, then close that window normally. Retry Connect here and reconcile the account. Do not delete session.lock or the journal to bypass ownership.");
        var workspaceInUse = chain.OfType<StudioWorkspaceInUseException>().FirstOrDefault();
        if (workspaceInUse is not null)
            return Create(operation ?? DefaultOperation(context), "WorkspaceInUse",
                workspaceInUse.Message,
                "Use the existing Studio window. To change versions, review and close it normally, then launch Studio through the shortcut again.");
        var timestamp = chain.OfType<TimestampInputException>().FirstOrDefault();
        var download = chain.OfType<HistoryDownloadException>().FirstOrDefault();
        var jQuants = chain.OfType<JQuantsDownloadException>().FirstOrDefault();
        var execution = chain.OfType<ExecutionException>().FirstOrDefault();
        var code = timestamp is null ? download?.Code ?? jQuants?.Code ?? execution?.Code ?? error.GetType().Name :
            "Timestamp." + timestamp.Problem;
        var operationFailure = context is ErrorContext.Download or ErrorContext.Connection or ErrorContext.MarketData or ErrorContext.Execution or ErrorContext.Risk;
        var redactable = error is HistoryDownloadException or JQuantsDownloadException or ExecutionException or ActivationException;
        var withheld = chain.Any(item => item is HttpRequestException or WebException or SocketException) ||
            operationFailure && !redactable && error is not (ArgumentException or JsonException or FormatException or InvalidDataException);
        var diagnostic = withheld
            ? $"{error.GetType().Name}: this operation failed. The service or protected profile could not be accessed. Error code and recovery details are available below."
            : $"{error.GetType().Name}: {Sanitize(error.Message)}";
        var recovery = context == ErrorContext.InstrumentDiscovery ? InstrumentDiscoveryRecovery(execution?.Code) :
            timestamp is not null ? TimestampRecovery(timestamp.Problem) :
            chain.Any(item => item is UnauthorizedAccessException) ? "Check that your Windows account can read the selected file and write to the workspace folder. Choose an accessible location, then retry the operation." :
            chain.Any(item => item is FileNotFoundException or DirectoryNotFoundException) ? "Choose an existing file or folder again. If a source was moved, select its current location before retrying." :
            chain.Any(item => item is JsonException) ? "The saved settings or service response could not be read. For an imported settings file, choose a valid exported file or reopen the form and save its settings again. If a service returned this error, retry the operation and use Copy details if it persists." :
            error is ActivationException ? "Open Activation and review this PC's status. Start the 14-day trial or activate your licence key in the installed edition; preview editions use a signed licence file. No order is retried automatically." :
            IntegrityFailure(error) ? "Restore the original file or install a complete verified Studio bundle. Keep the existing saved evidence intact; do not edit a manifest or checksum to make it pass." :
            context == ErrorContext.Download ? DownloadRecovery(download?.Code ?? jQuants?.Code, withheld ? string.Empty : diagnostic) :
            context is ErrorContext.Connection or ErrorContext.MarketData ? ExecutionRecovery(execution, diagnostic, context) :
            ContextRecovery(context, diagnostic);
        return Create(operation ?? DefaultOperation(context), code, diagnostic, recovery);
    }

    public static ErrorReport Create(string operation, string code, string diagnostic, string recovery) =>
        new(Sanitize(operation), Sanitize(code), Sanitize(diagnostic), Sanitize(recovery));

    public static string ContextRecovery(ErrorContext context, string diagnostic)
    {
        if (context == ErrorContext.InstrumentDiscovery) return InstrumentDiscoveryRecovery(null);
        if (diagnostic.Contains("is not configured", StringComparison.OrdinalIgnoreCase) &&
            diagnostic.Contains("Instrument", StringComparison.OrdinalIgnoreCase))
            return "Make the strategy's symbol parameters match the exact symbols in Choose data and instrument settings, then run again. For example, DEMO and 83160 refer to different instruments.";
        if (diagnostic.Contains("currency", StringComparison.OrdinalIgnoreCase) &&
            context is ErrorContext.Import or ErrorContext.DataCatalog)
            return "Enter the source price currency. If an imported dataset has the wrong immutable currency, re-import its source with the correct declaration. The workspace base currency does not identify the currency of imported prices.";
        if (diagnostic.Contains("decrease", StringComparison.OrdinalIgnoreCase) ||
            diagnostic.Contains("overlap", StringComparison.OrdinalIgnoreCase))
            return "Inspect the reported source row and timestamp mapping. Correct out-of-order, duplicate or overlapping observations in a separate source copy, then preview the import again.";
        return context switch
        {
            ErrorContext.Import => "Review the highlighted fields and the reported source row or column. Correct the mapping or source declaration, then choose Preview mapped events before importing.",
            ErrorContext.DataCatalog => "Review the selected dataset and its provenance. Correct the metadata through Edit metadata, or select the original source file again if the stored source is unavailable.",
            ErrorContext.Chart => "Check the selected dataset, date range and supported timeframe. Try All history or Reset view after correcting the reported input.",
            ErrorContext.Strategy => "Open the indicated source line or Problems entry, correct the code or strategy type, and choose Validate C# before using it in a run.",
            ErrorContext.Backtest or ErrorContext.Optimize or ErrorContext.Research => "Review the selected strategy, its parameters, chosen datasets and date windows. Correct the reported setting, prepare the request again, then run it.",
            ErrorContext.Results => "Select another saved run to continue. Preserve this run's files and use Copy details when reporting a verification problem; its missing history or failed execution cannot be reconstructed from final balances.",
            ErrorContext.Credentials => "Use the Windows account that saved this profile. Check access to its protected storage; enter replacement credentials manually if needed, then save again. Forgetting a saved profile is a separate explicit action.",
            ErrorContext.InstrumentDiscovery => InstrumentDiscoveryRecovery(null),
            ErrorContext.Settings => "Review the display timezone, three-letter currency and saved setting values. Correct the reported value, then save again.",
            ErrorContext.Update => "Check the publisher's HTTPS update URL and public verification key. Confirm the key through the publisher before retrying; an unauthenticated update must not be installed.",
            ErrorContext.Activation => "Review the Activation status and choose a valid publisher-signed licence file. Existing licence state is unchanged when verification fails.",
            _ => "Review the reported input or file, correct it, and retry that action. Use Copy details if the same error remains."
        };
    }

    public static ErrorReport ProtectedProfile(Exception error, string diagnostic) => Create(
        "Protected connection profile needs attention",
        error is ProtectedProfileStorageException storage ? storage.FailureType : error.GetType().Name,
        diagnostic + (error is ProtectedProfileStorageException details ?
            $"\nStorage operation: {details.Stage}.\nError: {details.FailureType}\nStorage error code: {details.StorageErrorCode}" :
            $"\nError: {error.GetType().Name}"),
        error is IOException ?
            "Check protected-storage access, available disk space and file locks. A failed save does not remove the previously saved profile or mean the feed connection failed. Retry saving after correcting storage; forgetting a saved profile is a separate explicit action." :
            ContextRecovery(ErrorContext.Credentials, diagnostic));

    private static string TimestampRecovery(TimestampInputProblem problem) => problem switch
    {
        TimestampInputProblem.DateOrder => "Choose DayMonthYear or MonthDayYear using the source's documented date order, then preview again. Ambiguous dates are not guessed from the Windows locale.",
        TimestampInputProblem.Offset => "Use ExplicitOffset for values containing Z or a signed offset. For offset-free values, choose the actual source timezone or fixed offset before previewing again.",
        TimestampInputProblem.TimeZone => "Check the source timezone and the reported wall time. For an ambiguous daylight-saving time, supply an explicit UTC offset; for a nonexistent wall time, correct the source value.",
        TimestampInputProblem.DateOnly => "For daily/weekly bars, enable date-only timestamps and specify their Open/Close stamp and native interval. Tick data needs a timestamp with a time of day.",
        TimestampInputProblem.Precision => "Supply timestamps exactly representable at 100-nanosecond resolution. Remove only redundant trailing zeros; do not silently round event times.",
        TimestampInputProblem.EpochUnit => "Choose the source's documented Unix epoch unit and Utc mode. Confirm whether its values are seconds, milliseconds, microseconds or nanoseconds.",
        _ => "Select the timestamp format and mapped date/time columns that match the file. Preview representative rows; use an explicit day/month order when needed."
    };

    private static string DownloadRecovery(string? code, string diagnostic)
    {
        var joined = code + " " + diagnostic;
        if (string.Equals(code, "Storage", StringComparison.OrdinalIgnoreCase))
            return "Free disk space in the workspace and temporary download locations, then retry. The complete archive and verified selected data need enough space before catalog commit.";
        if (string.Equals(code, "Limit", StringComparison.OrdinalIgnoreCase))
            return "Review the stated local archive limit and request a smaller date range when available. A provider archive may cover more than the selected symbol. If the smallest archive still exceeds the limit, use Copy details to contact Studio support.";
        if (string.Equals(code, "Response", StringComparison.OrdinalIgnoreCase))
            return "Retry the download to obtain a fresh listing and archive. If the same error repeats, check for a Studio update and send Copy details to Studio support so the response and importer can be checked.";
        if (string.Equals(code, "Timeout", StringComparison.OrdinalIgnoreCase))
            return "Check connection stability and retry the download. If the transfer repeatedly reaches the stated time bound, try a smaller date range or contact the provider about archive delivery speed.";
        if (Has(joined, "auth", "401", "403", "entitlement", "subscription"))
            return "Check the provider's subscription/data entitlement and replace the saved API key if it has expired. Retry after the provider confirms access; never paste the key into an error report.";
        if (Has(joined, "429", "ratelimit", "rate limit"))
            return "Wait for the provider's rate-limit window to reset, then retry. Avoid starting overlapping downloads with the same account.";
        if (Has(joined, "size", "bound", "limit", "space"))
            return "Review the reported size or disk-space requirement. Free workspace disk space or request a smaller date range, then retry; a provider archive may cover more than the selected symbol.";
        if (Has(joined, "symbol", "code", "date", "range", "request"))
            return "Check the stock code, inclusive date range, dataset type and provider entitlement, then retry the corrected request.";
        return "Check the network connection and provider service status, then retry this download. Your saved API profile can be reviewed without including its key in copied diagnostics.";
    }

    private static string ExecutionRecovery(ExecutionException? error, string diagnostic, ErrorContext context)
    {
        var code = error?.Code;
        if (code == "Activation") return "Open Activation and confirm an active trial or licence. Then return to Execution and explicitly start the strategy when ready. No order was retried.";
        if (code == "StrategyError")
            return "Open the indicated strategy source and correct the reported line. Check history Count or TryLast before reading earlier observations. Validate C#, review existing orders, reconcile the account, then explicitly restart. No order is retried automatically.";
        if (code == "ExecutionNotReady") return "Follow the stated account or market-data requirement. Use Connection to reconcile the account or acknowledge Live trading, then review and explicitly start or submit again.";
        if (code == "ManualOrder") return "Follow the order ticket's account, instrument or market-data requirement, then reopen it and review the order. Submission requires a reconciled account; opening the ticket never sends an order.";
        if (code == "ReconciliationReview") return "Open Journal to review the exact uncertain request and its automatic reconciliation status. Studio uses identifying broker evidence to resolve requests; an empty order list or a flat position cannot establish an outcome.";
        if (code == "ReconciliationConflict") return "Stop trading and preserve the journal. Broker evidence conflicts with a recorded request or its resolution; the diagnostic identifies the mismatch. Review that exact broker order before any further action. Do not erase the audit or retry the old request.";
        if (code == "Unresolved") return "Open Journal and locate the reported request. Trading in other instruments can continue, but new trading in that instrument waits for an exact broker outcome or an eligible recovery review. Review Unknown request records independently confirmed non-acceptance and preserves the original record. Absence from current orders alone is not confirmation.";
        if (code == "PositionOrdersPending") return "No closing order was sent. Studio continues checking broker confirmation automatically. Wait for the reported request in Journal, then review the remaining position again. Do not resend an uncertain order; a normal acknowledgement does not require manually stopping the strategy.";
        if (code == "PositionState") return "Close the position review and reconcile the account in Connection. Reopen the position action and review it again. Opening the review does not send an order.";
        if (code == "PendingOrder") return "Follow the stated order requirement, then select the current order again. Review Orders and Journal for any outstanding change; use Connection > Reconcile account when the snapshot needs refreshing. Review price changes against the current reconciled account. No command is retried automatically.";
        if (code == "PositionQuoteScope") return "While strategies are stopped, select the position symbol in the strategy's Instruments cell and choose Apply instruments. Reconcile account runs automatically; reopen the position action after it completes. Reviewing a position never applies a quote scope automatically.";
        if (code is "PositionAction" or "PositionChanged") return "Follow the stated position requirement. Review Open positions, Orders, History and Journal; wait for uncertain commands to reconcile and review the current position again before reopening the position review. No automatic order retry is performed.";
        if (code == "BrokerRejected") return "Review the displayed broker command stage, code and field names, then correct the stated cause. Confirm the order status in Orders and reconcile the account before preparing another position action. A rejection is not a fill; no order is retried automatically.";
        if (code == "Unknown") return "Studio automatically checks the broker status of this request while connected. Open Journal for reconciliation progress and the Diagnostic column. Do not submit it again while the outcome is unknown. Connection > Reconcile account also refreshes broker evidence. If authentication or permissions failed, correct that cause and reconnect. A timeout alone is not proof that no order was placed.";
        if (code == "OutstandingRequests") return "Reconcile outstanding requests before placing or replacing orders. Completed Journal history does not count toward this limit. Cancellation remains available; stop the strategy and check each cancellation in Orders and Journal.";
        if (code == "RateLimit")
            return "The broker request allowance has been reached. Studio respects the reset delay before later requests. Review Journal for the command outcome; no order is retried automatically. After reconciliation, review the strategy and restart it explicitly.";
        if (code == "Risk" && error?.RiskViolation?.Field == ExecutionRiskField.MaximumOpenOrders)
            return "Open Risk and review the highlighted Open orders cap and the reported broker/reserved order counts. A ladder can request several limit orders in one callback; queued and unresolved submissions also count. Review the strategy's Levels and inventory settings alongside the intended account cap. A protective cap can remain in place; it is never raised automatically. Check Orders for earlier requests, correct the setup while stopped and disarmed, then reconcile before explicitly arming and starting again.";
        if (code == "Risk" && error?.RiskViolation?.Field == ExecutionRiskField.AllowShort)
            return "Open Risk and review the highlighted Allow short positions setting. The reported sell reservations could make the position negative even if buy orders are also pending. Raising Order quantity limit does not permit short positions. Review the intended strategy behavior and absolute position cap, then reconcile and explicitly arm and start again.";
        if (code == "Risk" && error?.RiskViolation?.Field == ExecutionRiskField.MaximumAbsolutePosition)
            return "Open Risk and review the highlighted Absolute position limit against the reported projected position range. Current positions and remaining buy/sell reservations count; opposite sides do not offset because either can fill first. Order quantity limit applies to each order separately. Review the intended setup, reconcile and explicitly arm and start again.";
        if (code == "Risk" && Has(diagnostic, "Order quantity", "minimum trade size", "quantity increment"))
            return "Open this strategy’s Parameters and review its quantity or sizing code against the reported instrument minimum and increment. If a bundled example’s parameter range cannot accept the required size, choose its Current bundled example version and review the reset parameters and instruments. Correct the setup while the strategy is stopped, review Orders for earlier requests, then reconcile and explicitly start again. No quantity is increased automatically.";
        if (code == "AccountingUnavailable" && diagnostic.Contains("Portfolio", StringComparison.Ordinal))
            return "The selected code requests accounting fields this broker does not provide. For a bundled sample, select its updated validated version in Strategy. For custom code, use TradingPositions for quantities and LiveAccount for broker-reported values, then Validate C#. Reapply instruments and review parameters, reconcile the account, then explicitly start.";
        if (code == "AccountingUnavailable" && diagnostic.Contains("filled quantity", StringComparison.OrdinalIgnoreCase))
            return "This broker order omits cumulative fill accounting. Strategy code can still inspect its ID and cancel the exact owned order. Check HasFilledQuantity or use FilledQuantityOrNull and RemainingQuantityOrNull before sizing from fills; do not assume zero. Validate updated custom code, reconcile, then explicitly start.";
        if (code == "MarketDataAccess")
        {
            if (!diagnostic.Contains("Saxo Simulation", StringComparison.OrdinalIgnoreCase))
                return "Check that OpenAPI market data is enabled and that the account has the required price-feed subscription and product access for the reported contract. Instrument-search access does not establish price-feed access. After access is available, choose Reconcile account. Use Copy details if the broker still reports NoAccess.";
            return "Reconciliation requests prices for applied strategy instruments and contracts needed for open positions, working orders or unresolved order requests. After all strategies stop and the account is disarmed, open the strategy's Instruments cell, select the intended FX Spot contracts, choose Apply instruments. Reconcile account runs automatically. Unused catalogue entries can stay; no cleanup is needed. If the reported contract is still required, confirm this SIM account's quote access with Saxo. Reselecting the feed cannot resolve NoAccess.";
        }
        if (code == "MarketDataUnavailable")
            return "The broker has no current price for the reported instrument. Check its market hours and retry Reconcile account when prices become available. If the condition persists during trading hours, check the Saxo feed status and send Copy details to support.";
        if (code == "Response")
            return "Review the reported broker response stage and field, then retry Reconcile account if connected. If disconnected, connect again. If the same response remains unsupported, check for a Studio update and send Copy details to support. Confirm the broker status of any pending order before repeating it.";
        if (code == "InstrumentMapping") return "Open Strategy and use Find instrument to select and resolve the exact broker contract, then add its strategy symbol. The Saxo Simulation picker permits FX Spot; Saxo Live also offers stocks, CFDs and dated futures. Other adapters show their supported products. Keep up to 32 unique catalogue instruments, select the strategy's instruments, choose Apply instruments. Reconcile account runs automatically. Unused catalogue entries can stay.";
        if (code?.StartsWith("IbkrSocket", StringComparison.OrdinalIgnoreCase) == true)
            return "This connection uses the IB Gateway/TWS socket API. Sign in to the gateway, match its configured socket port, enable local API access and choose an unused positive client ID. Use the exact trading account ID and base currency; then connect and reconcile.";
        if (code?.StartsWith("Ibkr", StringComparison.Ordinal) == true)
            return "This connector uses IBKR Client Portal Gateway. Start the gateway, sign in through its browser page and select the exact trading account ID (not your username). TWS or IBKR Desktop alone cannot serve this endpoint. Keep HTTPS and certificate verification enabled; then choose Connect and Reconcile account.";
        if (code is "LightspeedUnmappedExposure" or "LightspeedInstrumentConfiguration")
            return "This is an account instrument-mapping issue. Use Reconcile account to resolve broker-reported stock instruments. If the connection has already faulted, reconnect first, then reconcile. Review the reported symbol and quantity and the account's orders before restarting; no old request is resent.";
        if (code == "LightspeedRejectionUnmatched")
            return "The rejection could not be matched safely to a tracked cancel/replace request. Reconnect and reconcile the account, then review Orders and Journal. A rejection does not prove an order was cancelled or filled; no request is resent.";
        if (code?.StartsWith("Lightspeed", StringComparison.Ordinal) == true)
            return "Follow the connection-stage message above. Verify the Lightspeed Connect environment, API key, account and Client ID. Each key supports one active API connection. Use Copy details if the stated protocol code persists. After connecting, reconcile before starting a strategy or submitting an order.";
        if (code == "ConnectionInput") return "Correct the highlighted connection field. For Saxo, copy AccountKey and ClientKey from accounts/me and choose the same environment as the token. Then choose Connect again.";
        if (code == "Stale" && diagnostic.Contains("Broker reconciliation is stale.", StringComparison.Ordinal))
            return "Reconcile the broker account, then review Positions, Orders and Journal before explicitly restarting the affected strategies. This is stale account confirmation; reconnecting the market-data feed alone does not refresh it. Retained requests are not resent. If account reconciliation fails, follow its reported broker error.";
        if (code == "Timeout") return "The request exceeded its time limit. Check network access and the selected broker environment. For a connection attempt, verify the account keys and token before retrying. If an order was in progress, reconcile its broker status before repeating it.";
        if (Has(code + " " + diagnostic, "auth", "token", "credential", "401", "403"))
            return "Review or replace the protected connection credential and confirm the broker environment/account. Reconnect explicitly, reconcile the account, and review its state before trading.";
        if (Has(code + " " + diagnostic, "symbol", "instrument", "mapping"))
            return "Correct the broker/feed instrument mappings and ensure the strategy symbols match them. Reconnect or reselect the feed, then reconcile before restarting the strategy.";
        if (Has(code + " " + diagnostic, "gap", "stale", "sequence"))
            return "Stop the strategy, refresh or reconnect the selected feed, and confirm current data before restarting. Missing observations must not be treated as a continuous live stream.";
        return context == ErrorContext.MarketData
            ? "Check the selected feed, dataset, instrument mappings and data entitlement. Reconnect explicitly after correcting the reported problem."
            : "Review the broker's account and order state, then reconnect and reconcile before another trading action. Do not repeat an order until its broker status is known.";
    }

    private static string InstrumentDiscoveryRecovery(string? code) => code?.ToUpperInvariant() switch
    {
        "AUTH" or "CREDENTIAL" => "Renew or replace the masked access token and confirm that it belongs to the selected broker environment. For Saxo Simulation, use a SIM token; for Live, use the LIVE application's OAuth token. Retry Find instrument after updating the credential.",
        "FORBIDDEN" => "Check the account's API permissions and access to the selected product in this environment. For Saxo, verify the exact AccountKey and ClientKey from accounts/me. Ask the broker to confirm the account's product entitlement, then retry Find instrument.",
        "VALIDATION" or "INVALIDREQUEST" or "CONNECTIONINPUT" => "Review the account keys and search filters. For Saxo, copy the exact AccountKey and ClientKey properties from accounts/me; the account-key field requires AccountKey, while AccountId is the account's separate identifier. Check product type, exchange, currency, expiry and broker ID, then retry the corrected lookup.",
        "RATELIMIT" => "Wait for the broker's rate-limit window to reset or the stated retry delay to pass, then retry Find instrument once. Avoid overlapping instrument searches with the same account.",
        "TEMPORARY" => "The broker service is temporarily unavailable. Check its service status and retry the lookup later. Keep the current account settings and search filters unless a later response identifies an input problem.",
        "INSTRUMENTTIMEZONE" => "The broker returned an unsupported exchange time zone. Keep the selected contract and use Copy details to report its broker ID and time-zone value. Check for a Studio update; changing account keys or assuming your local time zone will not resolve it.",
        "INSTRUMENT" => "Search for the instrument again and select the exact listing or dated contract returned for this account. Check the product type, exchange and expiry filters. If the contract remains unavailable, ask the broker whether this account can access it.",
        "TRANSPORT" or "TIMEOUT" => "Check network access and the selected broker environment, then retry the instrument lookup. Narrow the search or use an exact broker instrument ID if the lookup repeatedly reaches its time limit.",
        "CANCELLED" => "The lookup was cancelled. Start Find instrument again when you are ready; the selected instruments remain unchanged.",
        "INSTRUMENTMAPPING" or "INSTRUMENTDISCOVERY" => "Review the finder message, selected product and originating account. Correct the reported input or choose another returned contract, resolve its details again, then add a unique strategy symbol. Reopen the finder if the tab's account or environment changed.",
        "INSTRUMENTSEARCH" or "RESPONSE" or "LIMIT" => "Narrow the instrument search and retry. If the broker response remains unsupported, use Copy details to send Studio support the lookup stage and error code so the adapter can be checked.",
        _ => "Review the reported HTTP status, broker error code and lookup stage. Check the search inputs and service status, then retry the instrument lookup. Use Copy details if the same error remains."
    };

    private static bool IntegrityFailure(Exception error) =>
        (error is InvalidDataException or CryptographicException) && Has(error.Message, "sha256", "sha-256", "hash", "checksum", "signature", "tamper", "manifest");
    private static bool Has(string text, params string[] parts) =>
        parts.Any(part => text.Contains(part, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<Exception> Chain(Exception error)
    {
        for (var depth = 0; error is not null && depth < 5; depth++)
        {
            yield return error;
            error = error.InnerException!;
        }
    }

    private static string DefaultOperation(ErrorContext context) => context switch
    {
        ErrorContext.General => "Action could not complete",
        ErrorContext.InstrumentDiscovery => "Instrument lookup failed",
        _ => context + " needs attention"
    };
}

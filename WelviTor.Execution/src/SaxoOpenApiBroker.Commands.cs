/*
 * Connects the Saxo adapter and sends order commands and quote reads over that connection.
 * ConnectAsync first sets the connection fields, then verifies the client, the account and the
 * mapped instruments under a deadline; any failure rolls back through DisconnectAsync.
 * ExecuteCoreAsync builds a POST, PATCH or DELETE from OrderBody, sends it through ReadJson with
 * the idempotency key as request id, and sorts exceptions into NotSent, rejected and unknown
 * outcomes. Quote reads one info price and checks it belongs to the mapped instrument.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class SaxoOpenApiBroker
{
    /// <summary>Optional quote or conversion reads that failed without stopping reconciliation.</summary>
    private readonly ConcurrentBag<string> RequestWarnings = [];

    /// <summary>
    /// Verifies the signed-in client and account, then the mapped instruments, before the
    /// connection is kept. A failure leaves the adapter disconnected.
    /// </summary>
    public async Task ConnectAsync(ExecutionConnection selected, string credential, CancellationToken cancellationToken = default)
    {
        // A non-null connection means connected; switching connections needs a disconnect first.
        if (connection is not null) throw ExecutionProtocol.Error("State", "Disconnect before changing the Saxo connection.");
        ExecutionProtocol.Connection(selected);
        if (selected.Provider != Provider) throw ExecutionProtocol.Error("Provider", "The connection does not select Saxo.");
        // With an OAuth session an empty credential is allowed.
        if (oauthSession is null && string.IsNullOrWhiteSpace(credential)) throw ExecutionProtocol.Error("Credential", "Sign in to Saxo before connecting.");
        // The snapshot keeps later changes by the caller out of the live connection.
        var copy = ExecutionProtocol.Snapshot(selected);
        // These fields are set before the first request so the verification calls below run over
        // this connection; the catch undoes them through DisconnectAsync.
        this.credential = credential;
        root = SaxoEndpoints.Api(copy.Environment);
        connectionLifetime = new CancellationTokenSource();
        pacer = SaxoRequestPacer.Attach(copy, clock, requestClock);
        connection = copy;
        // The deadline runs on the injected clock; the operation token cancels on either it or the
        // caller's token.
        using var deadline = new CancellationTokenSource(ConnectionTimeout, clock);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            var client = await Json(HttpMethod.Get, "port/v1/clients/me", null, operation.Token).ConfigureAwait(false);
            // The sign-in must belong to the configured client key.
            if (S(client, "ClientKey") != copy.ClientKey) throw ExecutionProtocol.Error("Account", "The Saxo sign-in belongs to another client.");
            var accounts = await Collection("port/v1/accounts?ClientKey=" + E(copy.ClientKey), operation.Token).ConfigureAwait(false);
            var account = accounts.Where(a => S(a, "AccountKey") == copy.AccountKey).ToArray();
            // Exactly one account must match the key, and its currency must equal the configured
            // one.
            if (account.Length != 1 || S(account[0], "Currency") != copy.Currency)
                throw ExecutionProtocol.Error("Account", "The selected Saxo account or its currency is not available to this sign-in.");
            accountId = S(account[0], "AccountId");
            var verified = await VerifyMappedInstruments(copy, operation.Token).ConfigureAwait(false);
            verifiedDetails = verified.Descriptions;
            conversionPairs = verified.Pairs;
            // History starts at midnight UTC of the connect day; a connect at 15:42 UTC starts at
            // 00:00 UTC that day.
            historyStart = new DateTimeOffset(clock.GetUtcNow().UtcDateTime.Date, TimeSpan.Zero);
        }
        catch (Exception error)
        {
            // The rollback gets CancellationToken.None so a cancelled caller cannot interrupt it.
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            // Only a cancellation caused by the deadline, while the caller's token is still live,
            // is reported as a timeout.
            if (error is OperationCanceledException && deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                throw ExecutionProtocol.Error("Timeout", "Connecting to Saxo exceeded the 30-second limit.");
            // Known execution errors get the environment and stage added; any other exception is
            // rethrown unchanged.
            if (error is ExecutionException known) throw AtStage(known, copy.Environment, "connection", "account verification");
            throw;
        }
    }

    /// <summary>
    /// Places, amends or cancels one order. A command that provably never left is NotSent; a
    /// refused HTTP answer is a rejection; anything else after dispatch is an unknown outcome.
    /// </summary>
    private async Task<BrokerCommandResult> ExecuteCoreAsync(ExecutionCommand command, Action? beforeDispatch, CancellationToken token)
    {
        var selected = Connected();
        ArgumentNullException.ThrowIfNull(command);
        var order = command.Order;
        ExecutionProtocol.Order(order, selected);
        var instrument = selected.Instruments.Single(i => i.Symbol == order.Symbol);
        // Cancel skips order validation, since it sends no order body.
        if (command.Kind != ExecutionCommandKind.Cancel) ValidateResolvedOrder(order);
        if (command.Kind != ExecutionCommandKind.Submit && string.IsNullOrWhiteSpace(command.BrokerOrderId))
            throw ExecutionProtocol.Error("Order", "A broker order ID is required.");
        // The account key query string is used only by the DELETE path.
        var identity = "AccountKey=" + E(selected.AccountKey);
        (HttpMethod method, string path, object? body) request = command.Kind switch
        {
            ExecutionCommandKind.Submit => (HttpMethod.Post, "trade/v2/orders", OrderBody(command, instrument, selected)),
            ExecutionCommandKind.Replace => (HttpMethod.Patch, "trade/v2/orders", OrderBody(command, instrument, selected)),
            _ => (HttpMethod.Delete, "trade/v2/orders/" + E(command.BrokerOrderId!) + "?" + identity, null)
        };
        try
        {
            // The idempotency key goes with the request as its request id.
            var received = await ReadJson(request.method, request.path, request.body, token, trade: true,
                beforeDispatch: beforeDispatch, requestId: command.IdempotencyKey).ConfigureAwait(false);
            return ParseCommandResponse(command, received);
        }
        catch (ExecutionException error) when (error.Code == "NotSent" || error.CommandDiagnostic?.Stage == ExecutionCommandFailureStage.BeforeRequest)
        {
            // This clause comes first, so an error marked NotSent or failed before the request is
            // never counted as unknown; BrokerOrderId is null for a submit.
            return new(false, command.BrokerOrderId, "NotSent", false) { CommandDiagnostic = error.CommandDiagnostic };
        }
        catch (ExecutionException error) when (error.Code is "Auth" or "Forbidden" or "RateLimit" or "Http" && error.CommandDiagnostic?.HttpStatusCode is >= 400 and < 500)
        {
            // Only a diagnostic with a 4xx status passes this filter, so the ! is safe. A 429
            // RateLimit becomes a rejection, while a 5xx falls through to unknown.
            return new(false, command.BrokerOrderId, error.Code, false)
            { CommandDiagnostic = error.CommandDiagnostic! with { Reason = ExecutionCommandFailureReason.Http } };
        }
        catch (ExecutionException error) when (error.CommandDiagnostic is not null)
        {
            // Any other execution error with a diagnostic becomes an unknown outcome; errors
            // without a diagnostic, or of other types, propagate.
            return new(false, command.BrokerOrderId, "BrokerOutcomeUnknown", true) { CommandDiagnostic = error.CommandDiagnostic };
        }
    }

    private static Dictionary<string, object?> OrderBody(ExecutionCommand command, ExecutionInstrument instrument, ExecutionConnection selected)
    {
        var order = command.Order;
        // OrderType sends the enum name as it is, and any time in force other than Gtc or Ioc
        // becomes DayOrder.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["AccountKey"] = selected.AccountKey,
            ["Uic"] = instrument.BrokerInstrumentId,
            ["AssetType"] = instrument.AssetType,
            ["BuySell"] = order.Side == OrderSide.Buy ? "Buy" : "Sell",
            ["Amount"] = order.Quantity,
            ["OrderType"] = order.Type.ToString(),
            ["OrderDuration"] = new Dictionary<string, object?>
            {
                ["DurationType"] = order.TimeInForce switch
                {
                    TimeInForce.Gtc => "GoodTillCancel",
                    TimeInForce.Ioc => "ImmediateOrCancel",
                    _ => "DayOrder"
                }
            },
            ["ManualOrder"] = command.IsManual
        };
        // A stop order's trigger is its order price; a stop-limit adds the limit.
        if (order.Type is OrderType.Limit) body["OrderPrice"] = order.LimitPrice;
        // For a stop-limit with stop 101 and limit 100.5, OrderPrice is 101 and StopLimitPrice is
        // 100.5.
        if (order.Type is OrderType.Stop or OrderType.StopLimit) body["OrderPrice"] = order.StopPrice;
        if (order.Type is OrderType.StopLimit) body["StopLimitPrice"] = order.LimitPrice;
        // An amend names the order by OrderId and carries no ExternalReference; submits carry the
        // idempotency key there.
        if (command.Kind == ExecutionCommandKind.Replace) body["OrderId"] = command.BrokerOrderId;
        else body["ExternalReference"] = command.IdempotencyKey;
        // A position close also names the position being closed.
        if (command.PositionClose is { } close) body["PositionId"] = close.PositionId;
        return body;
    }

    /// <summary>The order's instruction and state without the wire-only reference and entry time.</summary>
    private static BrokerOrder ComparableBrokerOrder(BrokerOrder order) => WithoutWireOnlyFields(order);

    /// <summary>The order's instruction alone, so activities of one instruction compare equal.</summary>
    private static string OrderSignature(BrokerOrder order) => JsonSerializer.Serialize(WithoutConfirmationMetadata(order), ExecutionProtocol.JsonOptions);

    /// <summary>One instrument's current bid/ask from the Saxo info-price endpoint.</summary>
    private async Task<BrokerQuote> Quote(ExecutionInstrument instrument, CancellationToken token)
    {
        var selected = Connected();
        var row = await Json(HttpMethod.Get, "trade/v1/infoprices?AccountKey=" + E(selected.AccountKey) + "&Uic=" +
            instrument.BrokerInstrumentId.ToString(CultureInfo.InvariantCulture) + "&AssetType=" + E(instrument.AssetType) +
            "&FieldGroups=Quote,InstrumentPriceDetails,DisplayAndFormat", null, token).ConfigureAwait(false);
        // The quote must match the uic, the asset type and the instrument's currency, falling back
        // to the account currency.
        if (R(row, "Uic").GetInt32() != instrument.BrokerInstrumentId || S(row, "AssetType") != instrument.AssetType ||
            S(R(row, "DisplayAndFormat"), "Currency") != (instrument.Currency ?? selected.Currency))
            throw ExecutionProtocol.Error("Market", "The Saxo quote does not match the mapped instrument.");
        var quote = ReadQuote(row);
        // A missing delayed flag counts as delayed; only an explicit false marks the quote live.
        return new BrokerQuote(instrument.Symbol, quote.Bid, quote.Ask, quote.Timestamp, quote.Delayed != false, quote.MarketOpen);
    }
}

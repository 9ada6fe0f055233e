/*
 * Connects the engine's execution broker interfaces to a local IBKR Client Portal gateway. It
 * connects to one configured account and discovers and verifies cash-stock contracts. It submits,
 * modifies and cancels orders, and reconciles balances, positions, orders, fills and quotes. Every
 * public async operation takes the same single-slot semaphore, most of them through Locked, so
 * gateway calls never interleave and neither do changes to the shared dictionaries and connection
 * state. Most operations first call VerifyContext to re-check the session, account, paper/live
 * environment and trading access. ConnectAsync must succeed before commands or reconciliation, and
 * ReconcileAsync fills the order set that modify and cancel commands depend on.
 */
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class IbkrClientPortalBroker : IExecutionBroker, IExecutionScopedReconciliation,
    IExecutionAccountCurrencyDiscovery,
    IExecutionInstrumentDiscovery, IExecutionInstrumentConfiguration,
    IExecutionInstrumentSelectionConfiguration
{
    /// <summary>
    /// HTTP client used for every gateway request; it is disposed on DisposeAsync only when
    /// ownsClient is true.
    /// </summary>
    private readonly HttpClient client;
    private readonly IbkrGatewayOptions options;
    private readonly TimeProvider clock;
    /// <summary>
    /// True only for instances built by Create, which made the client itself; the public
    /// constructor leaves disposal to the caller.
    /// </summary>
    private readonly bool ownsClient;
    /// <summary>
    /// One slot only: Locked and DisposeAsync both wait on it, so at most one operation touches
    /// gateway state at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, long> endpointTimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Idempotency record keyed by "environment:account:idempotency key", holding the command and
    /// the result it produced, so a repeated key replays the stored result instead of calling the
    /// broker again.
    /// </summary>
    private readonly Dictionary<string, (ExecutionCommand Command, BrokerCommandResult Result)> attempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Order tickets this instance sent and the broker accepted, keyed by broker order ID;
    /// modifications copy them, and reconciliation uses their cOID, conid and side to link
    /// executions.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>> tickets = new(StringComparer.Ordinal);
    /// <summary>
    /// Orders from the last successful reconciliation, keyed by broker order ID; modify and cancel
    /// commands require the target to be here and not terminal.
    /// </summary>
    private readonly Dictionary<string, BrokerOrder> knownOrders = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps conid to the exchange read during instrument verification; it is replaced as a whole
    /// only after every instrument verifies, and the schedule lookup in ReconcileAsync reads it.
    /// </summary>
    private Dictionary<int, string> exchanges = [];
    /// <summary>
    /// Broker requests for order confirmation, appended by CommandResponse whenever a submit or
    /// modify answer asks for one.
    /// </summary>
    private readonly List<IbkrOrderConfirmation> confirmations = [];
    /// <summary>
    /// When true, a stock may trade in its own verified currency instead of the account currency,
    /// which changes currency checks in verification, resolution, positions and orders.
    /// </summary>
    private readonly bool allowForeignCurrencyStocks;
    /// <summary>
    /// Null means disconnected; otherwise a snapshot of the connection whose instruments were last
    /// verified.
    /// </summary>
    private ExecutionConnection? connection;
    private long? lastRequest;
    private DateTimeOffset blockedUntil;
    private bool disposed;

    /// <summary>
    /// Reads the authenticated account-wide base currency from IBKR's gateway.
    /// </summary>
    public async Task<string> GetAccountCurrencyAsync(
        ExecutionDiscoveryContext context, string credential,
        CancellationToken cancellationToken = default)
    {
        string? currency = null;
        // The context checks run inside the lock so they share the gateway session with other
        // operations.
        await Locked(async () =>
        {
            // The context must name exactly the configured account and environment, and the
            // application credential must be empty because authentication lives in the gateway
            // session.
            if (context.Provider != Provider || context.AccountKey != options.AccountId ||
                context.Environment != options.Environment || credential.Length != 0)
                throw ExecutionProtocol.Error("IbkrContext",
                    "Use the configured IBKR account and environment with an empty credential.");
            // detectCurrency: true makes VerifyContext skip comparing the portfolio currency with
            // this connection's Currency and return the portfolio's own currency instead.
            var selected = new ExecutionConnection(Provider, context.Environment,
                context.AccountKey, context.ClientKey, Currency: "XXX", Instruments: []);
            currency = await VerifyContext(selected, cancellationToken,
                detectCurrency: true).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        return AccountCurrencyEvidence.Require(currency);
    }

    /// <summary>
    /// The caller keeps ownership of the supplied client, so DisposeAsync will not dispose it.
    /// </summary>
    public IbkrClientPortalBroker(HttpClient client, IbkrGatewayOptions options,
        TimeProvider? clock = null, bool allowForeignCurrencyStocks = false)
        : this(client, options, clock, ownsClient: false, allowForeignCurrencyStocks)
    {
    }

    /// <summary>
    /// Options are validated before any use, and a client carrying an Authorization header is
    /// rejected because this adapter authenticates only through the local gateway session.
    /// </summary>
    private IbkrClientPortalBroker(HttpClient client, IbkrGatewayOptions options,
        TimeProvider? clock, bool ownsClient, bool allowForeignCurrencyStocks)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        options.Validate();
        this.clock = clock ?? TimeProvider.System;
        this.ownsClient = ownsClient;
        this.allowForeignCurrencyStocks = allowForeignCurrencyStocks;
        if (client.DefaultRequestHeaders.Authorization is not null)
            throw ExecutionProtocol.Error("IbkrCredential",
                "The local gateway adapter does not accept a bearer token.");
    }

    /// <summary>
    /// Builds the client from the options and marks it owned, so disposing the broker also disposes
    /// that client.
    /// </summary>
    public static IbkrClientPortalBroker Create(IbkrGatewayOptions options,
        TimeProvider? clock = null, bool allowForeignCurrencyStocks = false) =>
        new(options.CreateClient(), options, clock, ownsClient: true, allowForeignCurrencyStocks);

    public BrokerProvider Provider => BrokerProvider.InteractiveBrokers;
    /// <summary>
    /// Returns copies of each record with fresh Messages and MessageIds arrays, so callers cannot
    /// change the stored confirmations.
    /// </summary>
    public IbkrOrderConfirmation[] PendingConfirmations =>
        [.. confirmations.Select(x => x with
        {
            Messages = [.. x.Messages],
            MessageIds = [.. x.MessageIds]
        })];

    /// <summary>
    /// Order of steps: refuse a second connect, validate the selection, require an empty
    /// credential, match the configured account and environment, then verify the session and every
    /// instrument. State is assigned only after all steps pass, so any failure leaves the broker
    /// disconnected.
    /// </summary>
    public async Task ConnectAsync(ExecutionConnection selected, string credential,
        CancellationToken cancellationToken = default)
    {
        await Locked(async () =>
        {
            if (connection is not null) throw ExecutionProtocol.Error("State",
                "Disconnect before changing the IBKR connection.");
            ExecutionProtocol.Connection(selected);
            if (!string.IsNullOrEmpty(credential)) throw ExecutionProtocol.Error("IbkrCredential",
                "Authenticate using IBKR's local gateway; leave the application credential empty.");
            if (selected.Provider != Provider || selected.AccountKey != options.AccountId ||
                selected.Environment != options.Environment)
                throw ExecutionProtocol.Error("IbkrContext",
                    "The execution connection must match the configured gateway account and environment.");
            await VerifyContext(selected, cancellationToken).ConfigureAwait(false);
            var verified = await VerifyMappedInstruments(selected, cancellationToken).ConfigureAwait(false);
            // Checked after the last await and before assigning state, so a cancelled connect does
            // not leave a half-verified connection behind.
            cancellationToken.ThrowIfCancellationRequested();
            exchanges = verified;
            connection = ExecutionProtocol.Snapshot(selected);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No quote selection: quoteSymbols is passed as null to the shared path.
    /// </summary>
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments,
        CancellationToken cancellationToken = default) =>
        ConfigureInstrumentsCoreAsync(instruments, quoteSymbols: null, cancellationToken);

    /// <summary>
    /// An explicit quote selection must be non-null; null here is an error rather than "no
    /// selection".
    /// </summary>
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments,
        string[] quoteSymbols, CancellationToken cancellationToken = default) =>
        ConfigureInstrumentsCoreAsync(instruments,
            quoteSymbols ?? throw ExecutionProtocol.Error("InvalidRequest",
                "An explicit quote selection is required."), cancellationToken);

    /// <summary>
    /// Arrays are copied before the lock is taken, so changes the caller makes later do not affect
    /// what gets verified. The current connection is reused with the new catalogue and quote list,
    /// and it is replaced only after the session and every instrument verify again.
    /// </summary>
    private async Task ConfigureInstrumentsCoreAsync(ExecutionInstrument[] instruments,
        string[]? quoteSymbols, CancellationToken cancellationToken)
    {
        var mapped = (instruments ?? throw ExecutionProtocol.Error(
            "InvalidRequest", "An instrument catalogue is required.")).ToArray();
        var quoted = quoteSymbols?.ToArray();
        await Locked(async () =>
        {
            var selected = ExecutionProtocol.Snapshot(RequireConnection() with
            {
                Instruments = mapped,
                QuoteSymbols = quoted
            });
            ExecutionProtocol.Connection(selected);
            await VerifyContext(selected, cancellationToken).ConfigureAwait(false);
            var verified = await VerifyMappedInstruments(selected, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            exchanges = verified;
            connection = selected;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches each instrument's contract from the gateway, checks identity, type, currency and,
    /// where stored metadata exists, the trading rules. It returns a conid-to-exchange map that
    /// callers commit only when the whole catalogue passes.
    /// </summary>
    private async Task<Dictionary<int, string>> VerifyMappedInstruments(
        ExecutionConnection selected, CancellationToken cancellationToken)
    {
        var verified = new Dictionary<int, string>();
        foreach (var instrument in selected.Instruments)
        {
            // Only stocks with a whole quantity step of at least one pass: steps 1 and 100 are
            // accepted, while 0.5 and 1.5 are rejected.
            if (instrument.AssetType != "Stock" || instrument.QuantityStep < 1m ||
                instrument.QuantityStep % 1m != 0m)
                throw ExecutionProtocol.Error("IbkrInstrument",
                    "Gateway v1 supports whole-share cash Stock quantities.");
            // Instruments carrying broker symbol, currency or exchange were resolved from the
            // finder, so the rules endpoint is fetched to compare their stored grid; others only
            // need the basic contract info.
            var hasMetadata = instrument.BrokerSymbol is not null || instrument.Currency is not null ||
                instrument.Exchange is not null;
            var detail = hasMetadata ? "info-and-rules" : "info";
            var info = await Send(HttpMethod.Get,
                                $"iserver/contract/{instrument.BrokerInstrumentId}/{detail}",
                                null, mutation: false, cancellationToken)
                            .ConfigureAwait(false);
            // Expected currency: with foreign-currency stocks allowed it is the instrument's own
            // currency, falling back to the account currency; otherwise it is always the account
            // currency.
            if (Number(info, "con_id") != instrument.BrokerInstrumentId ||
                Text(info, "symbol") != (instrument.BrokerSymbol ?? instrument.Symbol) ||
                Text(info, "instrument_type") != "STK" ||
                Text(info, "currency") != (allowForeignCurrencyStocks
                    ? instrument.Currency ?? selected.Currency
                    : selected.Currency))
                throw ExecutionProtocol.Error("IbkrInstrument",
                    "Broker contract identity, security type or currency differs from the selected instrument.");
            if (hasMetadata)
            {
                // Rebuilds the search result the instrument was resolved from and runs it through
                // ResolveStock again, so today's broker rules can be compared field by field with
                // the stored ones.
                var expected = new InstrumentSearchResult(instrument.BrokerInstrumentId, "Stock",
                    instrument.BrokerSymbol ?? instrument.Symbol, instrument.Symbol,
                    instrument.Currency, instrument.Exchange);
                var current = ResolveStock(info, expected, selected.Currency, selected.AccountKey);
                if (current.PriceTickSize != instrument.PriceTickSize ||
                    current.QuantityStep != instrument.QuantityStep ||
                    current.ContractMultiplier != instrument.ContractMultiplier ||
                    current.MinimumQuantity != instrument.MinimumQuantity ||
                    current.LimitPriceTickSize != instrument.LimitPriceTickSize ||
                    current.StopPriceTickSize != instrument.StopPriceTickSize)
                    throw ExecutionProtocol.Error("IbkrInstrument",
                        "Broker trading rules changed. Remove this instrument and select it again in the finder.");
            }
            // Dictionary.Add throws if two instruments share a conid, and RequiredText throws if
            // the contract reports no exchange, so either case fails the whole verification.
            verified.Add(instrument.BrokerInstrumentId, RequiredText(info, "exchange"));
        }
        return verified;
    }

    /// <summary>
    /// Checks the gateway session, account selection, paper/live context, account restrictions and
    /// portfolio trading access in that order, throwing on the first mismatch. It returns the
    /// portfolio currency.
    /// </summary>
    private async Task<string> VerifyContext(ExecutionConnection selected, CancellationToken token,
        bool requireLiveOrderAccess = true, bool detectCurrency = false)
    {
        // Some gateway responses wrap the status in success.value; the inner object is used when
        // present.
        var status = await Send(HttpMethod.Post, "iserver/auth/status", new { }, false, token).ConfigureAwait(false);
        if (status.TryGetProperty("success", out var success) &&
            success.TryGetProperty("value", out var wrapped))
            status = wrapped;
        // authenticated and connected must be JSON true and competing must be present and JSON
        // false; established may be missing, but when present it must be true.
        if (!Flag(status, "authenticated") || !Flag(status, "connected") ||
            !status.TryGetProperty("competing", out var competing) ||
            competing.ValueKind != JsonValueKind.False ||
            (status.TryGetProperty("established", out var established) &&
             established.ValueKind != JsonValueKind.True))
            throw ExecutionProtocol.Error("IbkrAuthentication",
                "An authenticated, connected, non-competing IBKR brokerage session is required.");
        // The configured account must be in the accounts list and also be the gateway's currently
        // selected account.
        var accounts = await Send(HttpMethod.Get, "iserver/accounts", null, false, token).ConfigureAwait(false);
        if (!Array(accounts, "accounts").Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == selected.AccountKey) ||
            Text(accounts, "selectedAccount") != selected.AccountKey)
            throw ExecutionProtocol.Error("IbkrAccount", "Select the configured account in IBKR before connecting.");
        // isPaper must be a real JSON boolean, and it must be true exactly when the selected
        // environment is Simulation.
        if (!accounts.TryGetProperty("isPaper", out var paper) ||
            paper.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            paper.GetBoolean() != (selected.Environment == BrokerEnvironment.Simulation))
            throw ExecutionProtocol.Error("IbkrEnvironment", "Broker-reported paper/live context does not match the explicit selection.");
        // Accounts flagged with hasChildAccounts or allowCustomerTime are refused, even when
        // everything else matches.
        if (accounts.TryGetProperty("acctProps", out var properties) &&
            properties.TryGetProperty(selected.AccountKey, out var accountProperty) &&
            (Flag(accountProperty, "hasChildAccounts") || Flag(accountProperty, "allowCustomerTime")))
            throw ExecutionProtocol.Error("IbkrAccount",
                "Tiered accounts and accounts requiring manualOrderTime are outside gateway v1.");
        if (!requireLiveOrderAccess)
            return null;
        // Exactly one portfolio entry may match the account by id or accountId; zero or several
        // matches fail.
        var portfolios = Array(await Send(HttpMethod.Get, "portfolio/accounts", null, false, token).ConfigureAwait(false))
            .Where(x => Text(x, "id") == selected.AccountKey || Text(x, "accountId") == selected.AccountKey).ToArray();
        // Skips the currency comparison only in detection mode. An id or accountId that is present
        // and non-empty must still equal the account, so an entry matched by one field cannot
        // contradict it in the other.
        if (portfolios.Length != 1 || (!detectCurrency && Text(portfolios[0], "currency") != selected.Currency) ||
            Flag(portfolios[0], "noClientTrading") ||
            (Text(portfolios[0], "id") is { Length: > 0 } portfolioId && portfolioId != selected.AccountKey) ||
            (Text(portfolios[0], "accountId") is { Length: > 0 } portfolioAccountId && portfolioAccountId != selected.AccountKey))
            throw ExecutionProtocol.Error("IbkrAccount",
                "Portfolio identity, base currency or trading access does not match.");
        return AccountCurrencyEvidence.Require(Text(portfolios[0], "currency"));
    }

    /// <summary>
    /// Validates the command, returns a stored result for a repeated idempotency key, and otherwise
    /// builds a submit, modify or cancel request. It sends the request once and records the outcome
    /// against the key.
    /// </summary>
    public async Task<BrokerCommandResult> ExecuteAsync(ExecutionCommand command,
        CancellationToken cancellationToken = default)
    {
        BrokerCommandResult result = null!;
        await Locked(async () =>
        {
            var selected = RequireConnection();
            // The idempotency key is checked with a 64-character limit before it becomes part of
            // the attempts key or the ticket's cOID.
            ExecutionProtocol.Text(command.IdempotencyKey, 64);
            if (!Enum.IsDefined(command.Kind)) throw ExecutionProtocol.Error("UnsupportedOrder", "Undefined command kind.");
            ExecutionProtocol.Order(command.Order, selected);
            // A quantity such as 10.5 or any explicit expiry is rejected before anything is sent.
            if (command.Order.ExpiresAt is not null || command.Order.Quantity % 1m != 0m)
                throw ExecutionProtocol.Error("UnsupportedOrder",
                    "IBKR gateway v1 does not support explicit expiry or fractional shares.");
            // The key is scoped by environment and account, so the same idempotency key used under
            // another account or environment is a separate attempt.
            var key = $"{selected.Environment}:{selected.AccountKey}:{command.IdempotencyKey}";
            // A replay returns the stored result without calling the broker, including stored
            // rejections and ambiguous outcomes; reusing the key for a command that compares
            // unequal throws instead.
            if (attempts.TryGetValue(key, out var repeated))
            {
                if (repeated.Command != command)
                    throw ExecutionProtocol.Error("Idempotency",
                        "The reference already belongs to a different command.");
                result = repeated.Result;
                return;
            }
            await VerifyContext(selected, cancellationToken).ConfigureAwait(false);
            // Single throws if no instrument, or more than one, in the connection has this symbol.
            var instrument = selected.Instruments.Single(x => x.Symbol == command.Order.Symbol);
            Dictionary<string, object?>? ticket = null;
            var path = $"iserver/account/{Uri.EscapeDataString(selected.AccountKey)}/orders";
            var verb = HttpMethod.Post;
            object? body = null;
            // A new order gets a fresh ticket whose cOID is the idempotency key, which later lets
            // reconciliation link executions back to it.
            if (command.Kind == ExecutionCommandKind.Submit)
            {
                if (command.BrokerOrderId is not null)
                    throw ExecutionProtocol.Error("InvalidRequest", "A new order cannot specify a broker order ID.");
                ticket = NewTicket(command.Order, instrument.BrokerInstrumentId,
                    command.IdempotencyKey, selected.AccountKey);
                body = new { orders = new[] { ticket } };
            }
            else
            {
                var id = command.BrokerOrderId ?? throw ExecutionProtocol.Error("Order",
                    "A broker order ID is required.");
                ExecutionProtocol.Text(id, 64);
                // Only ASCII digits are allowed because the ID is placed directly into the request
                // path.
                if (id.Any(c => !char.IsAsciiDigit(c)))
                    throw ExecutionProtocol.Error("Order", "IBKR broker order IDs must be numeric.");
                // The order must appear in the last reconciliation and be non-terminal, so the
                // caller has to reconcile before modifying or cancelling.
                if (!knownOrders.TryGetValue(id, out var known) || Terminal(known.Status))
                    throw ExecutionProtocol.Error("Order",
                        "Reconcile an active broker order before modifying or cancelling.");
                path = $"iserver/account/{Uri.EscapeDataString(selected.AccountKey)}/order/{id}";
                // A cancel is a DELETE on the order path with no body.
                if (command.Kind == ExecutionCommandKind.Cancel) { verb = HttpMethod.Delete; }
                else if (tickets.TryGetValue(id, out var prior) && known.Symbol == command.Order.Symbol &&
                    known.Side == command.Order.Side && known.Type == command.Order.Type && known.TimeInForce == command.Order.TimeInForce &&
                    command.Order.Quantity >= known.FilledQuantity)
                {
                    // Works on a copy so a failed or rejected modify leaves the stored ticket as
                    // it was.
                    ticket = new Dictionary<string, object?>(prior, StringComparer.Ordinal);
                    ticket["quantity"] = command.Order.Quantity;
                    ApplyPrices(ticket, command.Order);
                    body = ticket;
                }
                else throw ExecutionProtocol.Error("UnsupportedReplace",
                    "Only owned tickets may change quantity and prices, preserving identity, side, type and duration.");
            }
            string acceptedId = null!;
            var accepted = false;
            BrokerCommandResult wire;
            try
            {
                // mutation: true marks the request as order-changing.
                var response = await Send(verb, path, body, mutation: true, cancellationToken)
                    .ConfigureAwait(false);
                wire = CommandResponse(response, command);
                accepted = wire.Accepted;
                acceptedId = wire.BrokerOrderId ?? string.Empty;
            }
            catch (IbkrWireFailure failure)
            {
                wire = new BrokerCommandResult(false, command.BrokerOrderId, failure.Code, failure.Ambiguous);
            }
            result = wire;
            // Only an accepted submit or modify with a returned ID stores its ticket; cancels
            // never have a ticket, and a modify replaces the stored ticket under the same ID.
            if (accepted && !string.IsNullOrEmpty(acceptedId) && ticket is not null)
                tickets[acceptedId] = ticket;
            // Every outcome reaching this line is recorded, so a retry with the same key replays
            // it instead of sending again.
            attempts.Add(key, (command, result));
        }, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private BrokerCommandResult CommandResponse(JsonElement response, ExecutionCommand command)
    {
        // Both immediate-order and cancel responses can be an array. Any
        // non-singleton shape leaves final state ambiguous and forbids retry.
        var rows = response.ValueKind == JsonValueKind.Array ? Array(response) : [response];
        if (rows.Length != 1)
            return Ambiguous();
        var row = rows[0];
        if (row.ValueKind != JsonValueKind.Object)
            return Ambiguous();
        // A row with an id and a message is the broker asking for confirmation: it is stored in
        // confirmations and reported as not accepted and ambiguous.
        if (Text(row, "id") is { } confirmationId && row.TryGetProperty("message", out _))
        {
            confirmations.Add(new(command.IdempotencyKey, confirmationId,
                StringArray(row, "message"), StringArray(row, "messageIds")));
            return new BrokerCommandResult(false, command.BrokerOrderId, "IbkrConfirmationRequired", true);
        }
        // Any error or errorCode field is a definite rejection, so it is not ambiguous.
        if (row.TryGetProperty("error", out _) || row.TryGetProperty("errorCode", out _))
            return new BrokerCommandResult(false, command.BrokerOrderId, "IbkrOrderRejected", false);
        // The order ID must be numeric; otherwise the outcome is ambiguous.
        var id = Text(row, "order_id");
        if (id is null || id.Any(c => !char.IsAsciiDigit(c))) return Ambiguous();
        // For modify or cancel the broker must echo the target order's ID; a different ID means
        // the affected order is unknown.
        if (command.BrokerOrderId is not null && id != command.BrokerOrderId)
            return new BrokerCommandResult(false, command.BrokerOrderId, "IbkrAmbiguousResponse", true);
        var status = Text(row, "order_status");
        // These statuses mean the broker answered but the order is not live, so the result carries
        // the ID and is a definite rejection.
        if (status is "Inactive" or "Rejected")
            return new BrokerCommandResult(false, id, "IbkrOrderRejected", false);
        // Working or filled statuses count as accepted, and so does a cancel answer carrying a msg
        // field; any other status stays ambiguous.
        if (status is "Submitted" or "PreSubmitted" or "PendingSubmit" or "Filled" ||
            (command.Kind == ExecutionCommandKind.Cancel && Text(row, "msg") is not null))
            return new BrokerCommandResult(true, id, null, false);
        return new BrokerCommandResult(false, id, "IbkrAmbiguousResponse", true);
        BrokerCommandResult Ambiguous() => new(false, command.BrokerOrderId,
            "IbkrAmbiguousResponse", true);
    }

    /// <summary>
    /// Builds the order body as a string-keyed dictionary so a modify can copy it and change only
    /// quantity and prices. cOID carries the idempotency reference, and outsideRTH is always false.
    /// </summary>
    private static Dictionary<string, object?> NewTicket(ExecutionOrder order, int conid,
        string reference, string account)
    {
        var ticket = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["acctId"] = account,
            ["conid"] = conid,
            ["cOID"] = reference
        };
        // An order type without a mapping throws before any request is built.
        ticket["orderType"] = order.Type switch
        {
            OrderType.Market => "MKT",
            OrderType.Limit => "LMT",
            OrderType.Stop => "STP",
            OrderType.StopLimit => "STP LMT",
            _ => throw ExecutionProtocol.Error("UnsupportedOrder", "Unsupported IBKR order type.")
        };
        ticket["side"] = order.Side == OrderSide.Buy ? "BUY" : "SELL";
        ticket["quantity"] = order.Quantity;
        ticket["tif"] = order.TimeInForce switch
        {
            TimeInForce.Day => "DAY",
            TimeInForce.Gtc => "GTC",
            TimeInForce.Ioc => "IOC",
            _ => throw ExecutionProtocol.Error("UnsupportedOrder", "Unsupported duration.")
        };
        ticket["outsideRTH"] = false;
        ApplyPrices(ticket, order);
        return ticket;
    }

    /// <summary>
    /// Both price keys are removed first, so changing an order never leaves a stale price. Limit
    /// sets price to the limit; Stop sets price to the stop; StopLimit sets price to the limit and
    /// auxPrice to the stop; Market sets neither.
    /// </summary>
    private static void ApplyPrices(Dictionary<string, object?> ticket, ExecutionOrder order)
    {
        ticket.Remove("price");
        ticket.Remove("auxPrice");
        if (order.Type is OrderType.Limit or OrderType.StopLimit) ticket["price"] = order.LimitPrice;
        if (order.Type is OrderType.Stop) ticket["price"] = order.StopPrice;
        if (order.Type is OrderType.StopLimit) ticket["auxPrice"] = order.StopPrice;
    }

    /// <summary>
    /// Carries a broker error code and whether the order's final state is unknown; ExecuteAsync
    /// turns it into a non-accepted result.
    /// </summary>
    private sealed class IbkrWireFailure(string code, bool ambiguous) : Exception
    {
        public string Code { get; } = code;
        public bool Ambiguous { get; } = ambiguous;
    }

    /// <summary>
    /// Waits out the rest of an interval measured from a TimeProvider timestamp. With an interval
    /// of 1 s and 300 ms elapsed it delays 700 ms; with 1.2 s elapsed it does not wait. Using clock
    /// lets a test TimeProvider control the delay.
    /// </summary>
    private async Task Pace(long previous, TimeSpan interval, CancellationToken token)
    {
        var wait = interval - clock.GetElapsedTime(previous);
        if (wait > TimeSpan.Zero) await Task.Delay(wait, clock, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Used by operations that need a verified connection; it throws a State error when
    /// disconnected.
    /// </summary>
    private ExecutionConnection RequireConnection() =>
        connection ?? throw ExecutionProtocol.Error("State", "Connect to the authenticated gateway first.");

    /// <summary>
    /// The disposed check comes before waiting, and the semaphore is released in finally, so an
    /// action that throws or is cancelled never keeps the gate held.
    /// </summary>
    private async Task Locked(Func<Task> action, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { await action().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Clears the connection, known orders and exchange map but keeps attempts, tickets and
    /// confirmations, so idempotent replays and execution linking survive a reconnect.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await Locked(() =>
        {
            connection = null;
            knownOrders.Clear();
            exchanges.Clear();
            return Task.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the gate without a token, so an operation already running finishes first; once
    /// disposed is set under the gate, later Locked calls throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            connection = null;
            disposed = true;
            if (ownsClient) client.Dispose();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A conid request fetches that contract directly. Otherwise a symbol search runs first, then a
    /// name search if it returned no rows, and candidates are filtered to unrestricted stocks. Each
    /// candidate's contract is confirmed and matched against the currency and exchange filters
    /// until MaximumResults is reached.
    /// </summary>
    public Task<InstrumentSearchResult[]> SearchAsync(ExecutionDiscoveryContext context,
        string credential, InstrumentSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateDiscoveryRequest(request);
        return Discover(context, credential, async token =>
        {
            if (request.BrokerInstrumentId is { } conid)
            {
                var direct = SearchResult(await Send(HttpMethod.Get,
                        $"iserver/contract/{conid}/info", null, false, token)
                    .ConfigureAwait(false), conid);
                return Matches(direct, request) ? [direct] : [];
            }
            var query = "iserver/secdef/search?symbol=" + Uri.EscapeDataString(request.Query.Trim()) +
                "&secType=STK&name=false";
            var text = Array(await Send(HttpMethod.Get, query, null, false, token).ConfigureAwait(false));
            // Symbol search is tried first; the name search runs only when the symbol search
            // returned no rows at all.
            var nameSearch = text.Length == 0;
            if (nameSearch)
                text = Array(await Send(HttpMethod.Get, query.Replace(
                        "name=false", "name=true", StringComparison.Ordinal),
                    null, false, token).ConfigureAwait(false));
            // More than 1000 rows is refused before any per-row contract lookups are made.
            if (text.Length > 1000)
                throw DiscoveryError("The instrument search returned too many rows. Use a more specific stock name or symbol.");
            var results = new List<InstrumentSearchResult>();
            var ids = new HashSet<int>();
            foreach (var row in text)
            {
                token.ThrowIfCancellationRequested();
                // Row filters: skip restricted rows and rows whose sections is not an array. A
                // non-empty sections list must contain a stock section, and a top-level secType,
                // when present, must be STK. A symbol-search row also needs a stock section or
                // secType STK, so a row with neither passes only during name search.
                if (Flag(row, "restricted")) continue;
                var hasSections = row.TryGetProperty("sections", out var sections);
                if (hasSections && sections.ValueKind != JsonValueKind.Array) continue;
                var stockSection = hasSections &&
                    sections.EnumerateArray().Any(x => Text(x, "secType") == "STK");
                if (hasSections && sections.GetArrayLength() > 0 && !stockSection) continue;
                if (Text(row, "secType") is not null and not "STK") continue;
                if (!nameSearch && !stockSection && Text(row, "secType") != "STK") continue;
                var id = Integer(row, "conid");
                // Rows repeating a conid are skipped before another contract request is made for
                // them.
                if (!ids.Add(id)) continue;
                // One contract request per surviving row confirms it really is a stock and
                // supplies its currency and exchange.
                var info = await Send(HttpMethod.Get, $"iserver/contract/{id}/info",
                        null, false, token).ConfigureAwait(false);
                if (Text(info, "instrument_type") != "STK") continue;
                var result = SearchResult(info, id);
                if (!Matches(result, request)) continue;
                results.Add(result);
                // Stops at the requested count, so later rows are never fetched.
                if (results.Count == request.MaximumResults) break;
            }
            return results.ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Checks that the result is a stock with a positive conid, then reads contract info with
    /// trading rules and converts it to an instrument for the context's account and currency.
    /// </summary>
    public Task<ExecutionInstrument> ResolveAsync(ExecutionDiscoveryContext context,
        string credential, InstrumentSearchResult result,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.AssetType != "Stock" || result.BrokerInstrumentId <= 0)
            throw DiscoveryError("The current IBKR adapter supports cash stocks. Choose a Stock result; CFD, FX Spot and Futures are not enabled for this adapter.");
        ExecutionProtocol.Text(result.Symbol);
        return Discover(context, credential, async token =>
        {
            var info = await Send(HttpMethod.Get,
                    $"iserver/contract/{result.BrokerInstrumentId}/info-and-rules",
                    null, false, token).ConfigureAwait(false);
            return ResolveStock(info, result, context.Currency, context.AccountKey);
        }, cancellationToken);
    }

    /// <summary>
    /// Checks the context, the empty credential and an A-Z three-letter currency, then runs the
    /// operation under the lock after VerifyContext with a 30-second deadline measured by clock.
    /// </summary>
    private async Task<T> Discover<T>(ExecutionDiscoveryContext context, string credential,
        Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.Provider != Provider || context.AccountKey != options.AccountId ||
            context.Environment != options.Environment)
            throw ExecutionProtocol.Error("IbkrContext",
                "Instrument lookup must use the configured gateway account and environment.");
        if (!string.IsNullOrEmpty(credential))
            throw ExecutionProtocol.Error("IbkrCredential",
                "Authenticate using IBKR's local gateway; leave the application credential empty.");
        if (context.Currency is null || context.Currency.Length != 3 ||
            context.Currency.Any(c => c is < 'A' or > 'Z'))
            throw DiscoveryError("Choose the three-letter account currency before finding instruments.");
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30), clock);
        // The linked token cancels on either the caller's token or the deadline, and it governs
        // waiting for the lock as well as the broker requests.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        T value = default!;
        try
        {
            await Locked(async () =>
            {
                // A temporary connection with no instruments, used only so VerifyContext can check
                // account, environment and currency.
                var selected = new ExecutionConnection(context.Provider, context.Environment,
                    context.AccountKey, context.ClientKey, context.Currency,
                    Instruments: []);
                await VerifyContext(selected, linked.Token).ConfigureAwait(false);
                value = await operation(linked.Token).ConfigureAwait(false);
                linked.Token.ThrowIfCancellationRequested();
            }, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested &&
            !cancellationToken.IsCancellationRequested)
        {
            throw ExecutionProtocol.Error("Timeout",
                "Instrument lookup exceeded 30 seconds. Check the local IBKR gateway session and use a more specific search.");
        }
        return value;
    }

    /// <summary>
    /// Checks a search request before any gateway call: stock only, 1 to 50 results, a positive
    /// conid when given, valid query, exchange and currency filters, and no expiry.
    /// </summary>
    private static void ValidateDiscoveryRequest(InstrumentSearchRequest request)
    {
        if (request.AssetType != "Stock")
            throw DiscoveryError("The current IBKR adapter supports cash stocks. CFD, FX Spot and Futures are not enabled for this adapter.");
        // A null BrokerInstrumentId does not match "<= 0", so only a present non-positive conid
        // fails here.
        if (request.MaximumResults is < 1 or > 50 || request.BrokerInstrumentId is <= 0)
            throw DiscoveryError("Choose between 1 and 50 search results and a positive broker contract ID.");
        // Without a conid the query must pass the shared text check; with a conid the query is
        // optional, but if given it must be at most 128 characters and free of control characters.
        if (request.BrokerInstrumentId is null)
            ExecutionProtocol.Text(request.Query);
        else if (request.Query is not null &&
            (request.Query.Length > 128 || request.Query.Any(char.IsControl)))
            throw DiscoveryError("The search text is invalid.");
        if (!string.IsNullOrEmpty(request.Exchange))
            ExecutionProtocol.Text(request.Exchange, 64);
        if (request.Currency is not null &&
            (request.Currency.Length != 3 || request.Currency.Any(c => c is < 'A' or > 'Z')))
            throw DiscoveryError("Enter a three-letter currency code or leave the currency filter empty.");
        if (!string.IsNullOrEmpty(request.Expiry))
            throw DiscoveryError("Stock searches do not use an expiry. Clear the expiry filter.");
    }

    /// <summary>
    /// Throws unless the contract has the expected conid and type STK. The display name falls back
    /// from company_name to text to the symbol, and currency and exchange must be non-empty.
    /// </summary>
    private static InstrumentSearchResult SearchResult(JsonElement info, int expectedId)
    {
        if (Integer(info, "con_id") != expectedId || Text(info, "instrument_type") != "STK")
            throw DiscoveryError("The broker returned a different contract identity or security type. Search again and select a cash Stock result.");
        var symbol = RequiredText(info, "symbol");
        return new(expectedId, "Stock", symbol,
            Text(info, "company_name") ?? Text(info, "text") ?? symbol,
            RequiredText(info, "currency"), RequiredText(info, "exchange"));
    }

    /// <summary>
    /// Empty filters match everything; currency must match exactly and exchange ignores case.
    /// </summary>
    private static bool Matches(InstrumentSearchResult result, InstrumentSearchRequest request) =>
        (string.IsNullOrEmpty(request.Currency) || request.Currency == result.Currency) &&
        (string.IsNullOrEmpty(request.Exchange) || string.Equals(request.Exchange, result.Exchange, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns contract info with rules into an instrument. It requires the same identity, currency
    /// and exchange, a multiplier of one, trading access for the account, no negative prices or
    /// magnifier, a whole-share size increment and one fixed price tick.
    /// </summary>
    private ExecutionInstrument ResolveStock(JsonElement info, InstrumentSearchResult expected,
        string currency, string account)
    {
        const int Increment = 1;
        var row = SearchResult(info, expected.BrokerInstrumentId);
        // The account-currency check is skipped only when foreign stocks are allowed, but a
        // currency or exchange recorded on the expected result must still match.
        if (row.Symbol != expected.Symbol || (!allowForeignCurrencyStocks && row.Currency != currency) ||
            (expected.Currency is not null && row.Currency != expected.Currency) ||
            (expected.Exchange is not null && row.Exchange != expected.Exchange))
            throw DiscoveryError(allowForeignCurrencyStocks
                ? "Contract identity, exchange or quote currency changed. Search again and resolve the exact stock."
                : "Contract identity, exchange or currency changed. This IBKR adapter requires the Stock currency to match the account currency; search again.");
        // A missing multiplier is accepted; any reported value other than 1 is not.
        if (Number(info, "multiplier") is not null and not 1m)
            throw DiscoveryError("The selected contract does not have the cash-stock multiplier of one.");
        // The account must appear as a string in rules.canTradeAcctIds, and rules.error must be
        // absent or null.
        if (!info.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Object ||
            !rules.TryGetProperty("canTradeAcctIds", out var allowedAccounts) ||
            allowedAccounts.ValueKind != JsonValueKind.Array ||
            !allowedAccounts.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == account) ||
            (rules.TryGetProperty("error", out var ruleError) && ruleError.ValueKind != JsonValueKind.Null))
            throw DiscoveryError("IBKR did not confirm trading access for this account and contract. Check permissions in the gateway and choose another instrument.");
        if (Flag(rules, "negativeCapable") || Number(rules, "priceMagnifier") is not null and not 1m)
            throw DiscoveryError("This stock uses unsupported negative prices or a price magnifier.");
        // sizeIncrement must be a positive multiple of one: 100 passes, 0.5 and 0 fail.
        var wholeShareIncrement = Number(rules, "sizeIncrement");
        if (wholeShareIncrement is null or <= 0 || wholeShareIncrement.Value % Increment != 0)
            throw DiscoveryError("IBKR did not provide a supported whole-share quantity increment. Refresh the contract rules before adding it.");
        decimal? tick = Number(rules, "increment");
        if (rules.TryGetProperty("incrementRules", out var priceRules) && priceRules.ValueKind != JsonValueKind.Null)
        {
            // IBKR's edges are minimum valid prices. Exact formatting of the
            // endpoint values is parser-dependent; the increment sequence is
            // the unambiguous adapter input. Constant steps are stable.
            if (priceRules.ValueKind != JsonValueKind.Array || priceRules.GetArrayLength() is < 1 or > 100)
                throw DiscoveryError("IBKR returned an invalid price-increment schedule.");
            decimal? first = null;
            var isFirst = true;
            foreach (var rule in priceRules.EnumerateArray())
            {
                var lower = Number(rule, "lowerEdge");
                var value = Number(rule, "increment");
                // The schedule must start at lowerEdge 0 and keep the same positive increment
                // throughout. Rows (0, 0.01) and (1, 0.01) give tick 0.01, but (0, 0.01) followed
                // by (1, 0.0001) is rejected.
                if (lower is null or < 0 || (isFirst && lower != 0) || value is null or <= 0 ||
                    (first is { } prior && prior != value))
                    throw DiscoveryError("This stock uses a variable price-increment schedule that the current IBKR adapter cannot map to one fixed order grid.");
                first = value;
                isFirst = false;
            }
            // When both a plain increment and a schedule are present they must agree; the
            // schedule's value then becomes the tick.
            if (tick is not null && tick != first)
                throw DiscoveryError("IBKR returned differing price increments. Refresh or choose a fixed-grid Stock; QR will not guess the order grid.");
            tick = first;
        }
        if (tick is null or <= 0)
            throw DiscoveryError("IBKR did not provide a valid price increment. Refresh the contract rules before adding it.");
        // The same tick applies to limit and stop prices, and sizeIncrement serves as both
        // quantity step and minimum quantity.
        return new(row.Symbol, row.BrokerInstrumentId, "Stock",
            tick.Value, wholeShareIncrement.Value, 1m)
        {
            BrokerSymbol = row.Symbol,
            Currency = row.Currency,
            Exchange = row.Exchange,
            MinimumQuantity = wholeShareIncrement,
            LimitPriceTickSize = tick,
            StopPriceTickSize = tick
        };
    }

    private static ExecutionException DiscoveryError(string message) =>
        ExecutionProtocol.Error("InstrumentDiscovery", message);

    /// <summary>
    /// Executions in the last reconciliation that could not be linked to any broker order or
    /// retained ticket.
    /// </summary>
    public int UnlinkedExecutionCount { get; private set; }

    public Task<BrokerSnapshot> ReconcileAsync(
        CancellationToken cancellationToken = default) =>
        ReconcileAsync([], cancellationToken);

    /// <summary>
    /// Reads the summary, paged positions, the order snapshot, recent trades, session schedules and
    /// quotes, checking each against the connection. Shared state changes only at the end, so a
    /// failure anywhere leaves the previous known orders and count in place.
    /// </summary>
    public async Task<BrokerSnapshot> ReconcileAsync(string[] additionalRiskSymbols,
        CancellationToken cancellationToken = default)
    {
        var riskSymbols = (additionalRiskSymbols ?? throw ExecutionProtocol.Error(
            "InvalidRequest", "A risk-symbol selection is required.")).ToArray();
        BrokerSnapshot snapshot = null!;
        await Locked(async () =>
        {
            var selected = RequireConnection();
            // Risk symbols are checked against the connection before any request is sent.
            ExecutionProtocol.RequiredQuoteSymbols(selected, riskSymbols);
            await VerifyContext(selected, cancellationToken).ConfigureAwait(false);
            var accountPath = $"portfolio/{Uri.EscapeDataString(selected.AccountKey)}";
            var summary = await Send(HttpMethod.Get, $"{accountPath}/summary", null, false,
                cancellationToken).ConfigureAwait(false);
            if (!summary.TryGetProperty("accountcode", out var account) ||
                Text(account, "value") != selected.AccountKey)
                throw ExecutionProtocol.Error("IbkrAccount",
                    "The portfolio summary does not identify the selected account.");
            // Total cash and net liquidation must be present; the other balances may be absent,
            // but every balance present must be in the account currency.
            var balance = new BrokerAccount(selected.AccountKey, selected.Currency,
                Money(summary, "totalcashvalue", selected.Currency, true)!.Value,
                Money(summary, "netliquidation", selected.Currency, true)!.Value,
                Money(summary, "buyingpower", selected.Currency, false),
                Money(summary, "realizedpnl", selected.Currency, false),
                null,
                Money(summary, "unrealizedpnl", selected.Currency, false));
            var positions = new List<BrokerPosition>();
            var positionIds = new HashSet<int>();
            var ended = false;
            // Reads up to 101 pages of at most 100 rows and stops at the first short page. For
            // example, 250 positions end on page 2 with 50 rows, and exactly 200 end on an empty
            // page 2.
            for (var page = 0; page <= 100; page++)
            {
                var raw = Array(await Send(HttpMethod.Get,
                    $"{accountPath}/positions/{page}", null, false, cancellationToken)
                        .ConfigureAwait(false));
                if (raw.Length > 100) throw Invalid("Position page exceeds its documented size.");
                foreach (var row in raw)
                {
                    if (Text(row, "acctId") != selected.AccountKey) throw Invalid("A position belongs to another account.");
                    var id = Integer(row, "conid");
                    // A conid seen twice across pages means pagination shifted, so the snapshot is
                    // rejected instead of double-counting.
                    if (!positionIds.Add(id)) throw Invalid("Position pagination repeated a contract.");
                    // An unmapped conid throws with RequiresInstrumentMapping set, so the contract
                    // must be mapped before reconciliation can succeed.
                    var instrument = Instrument(selected, id);
                    var quoteCurrency = allowForeignCurrencyStocks
                        ? instrument.Currency ?? selected.Currency : selected.Currency;
                    if (Text(row, "currency") != quoteCurrency || Text(row, "assetClass") != "STK")
                        throw Invalid("A position has unsupported security type or differs from its verified quote currency.");
                    // IBKR reports same-currency position valuation in the
                    // account base currency. An explicitly verified foreign-
                    // currency stock remains in its trading currency, so those
                    // display values must not be relabelled with the base code.
                    // Account balances and fees must still be base-currency.
                    var converted = quoteCurrency != selected.Currency;
                    positions.Add(new(instrument.Symbol, RequiredNumber(row, "position"),
                        Number(row, "avgPrice"), Number(row, "mktPrice"),
                        converted ? null : Number(row, "mktValue"),
                        converted ? null : Number(row, "realizedPnl"),
                        null,
                        converted ? null : Number(row, "unrealizedPnl"))
                        {
                            Currency = quoteCurrency,
                            MarketValueCurrency = converted ? null : selected.Currency
                        });
                }
                if (raw.Length < 100) { ended = true; break; }
            }
            // Reaching the page limit without a short page, or more than 10,000 positions, fails
            // the reconciliation.
            if (!ended || positions.Count > 10_000) throw Invalid("Position pagination did not complete.");
            // Includes orders from every account; rows for other accounts are skipped below, but a
            // row with no account at all is an error.
            var ordersRoot = await Send(HttpMethod.Get, "iserver/account/orders", null, false,
                                cancellationToken)
                            .ConfigureAwait(false);
            // Require the broker itself to assert a snapshot.
            if (!Flag(ordersRoot, "snapshot"))
                throw Invalid("IBKR did not return a complete order snapshot.");
            var orders = new List<BrokerOrder>();
            var knownOrderIds = new HashSet<string>(StringComparer.Ordinal);
            var rawOrders = Array(ordersRoot, "orders");
            // IBKR caps one truthful snapshot page at 1,000 rows. A full page
            // cannot prove historical/completed rows were not omitted.
            if (rawOrders.Length >= 1000)
                throw Invalid("The broker order response reached its documented cap; completeness cannot be proved.");
            foreach (var row in rawOrders)
            {
                var rowAccount = Text(row, "acct") ?? Text(row, "account");
                if (rowAccount is null) throw Invalid("An order lacks an account identity.");
                if (rowAccount != selected.AccountKey) continue;
                // Each order is parsed and validated against its mapped instrument; a duplicate
                // order ID fails the whole snapshot.
                var order = ParseOrder(row, selected);
                if (!knownOrderIds.Add(order.BrokerOrderId))
                    throw Invalid("Duplicate broker order identities.");
                orders.Add(order);
            }
            if (orders.Count > 10_000) throw Invalid("Order snapshot is too large.");
            var tradesRoot = await Send(HttpMethod.Get, "iserver/account/trades", null, false,
                cancellationToken).ConfigureAwait(false);
            var fills = new Dictionary<string, BrokerFill>(StringComparer.Ordinal);
            var executions = new Dictionary<string, string>(StringComparer.Ordinal);
            var unlinked = 0;
            // A repeated execution ID is accepted only if its raw JSON text is identical; any
            // difference is treated as a conflict.
            foreach (var row in Array(tradesRoot))
            {
                var executionAccount = Text(row, "account") ?? Text(row, "accountCode");
                if (executionAccount is null) throw Invalid("An execution lacks an account identity.");
                if (executionAccount != selected.AccountKey) continue;
                var rawId = RequiredText(row, "execution_id");
                if (executions.TryGetValue(rawId, out var raw))
                {
                    if (raw != row.GetRawText()) throw Invalid("A duplicate execution has conflicting fields.");
                    continue;
                }
                executions.Add(rawId, row.GetRawText());
                var instrument = Instrument(selected, Integer(row, "conid"));
                if (Text(row, "sec_type") != "STK") throw Invalid("An execution has unsupported security type.");
                var side = ParseSide(RequiredText(row, "side"));
                var reference = Text(row, "order_ref");
                // Links each execution to a snapshot order through order_ref. With no such order,
                // it falls back to tickets this instance retained whose cOID equals the reference;
                // executions linked neither way only increase the unlinked count.
                var sameOrder = orders.Where(x => reference is not null && x.ClientReference == reference).ToArray();
                if (sameOrder.Length > 1) throw Invalid("Execution-to-order reference is ambiguous.");
                var known = sameOrder.SingleOrDefault();
                if (known is not null && (known.Symbol != instrument.Symbol || known.Side != side))
                    throw Invalid("Execution instrument or side conflicts with its broker order reference.");
                string? brokerOrderId = known?.BrokerOrderId;
                if (brokerOrderId is null && reference is not null)
                {
                    var owned = tickets.Where(t => t.Value.TryGetValue("cOID", out var text) && text as string == reference).ToArray();
                    if (owned.Length > 1) throw Invalid("Owned execution reference is ambiguous.");
                    brokerOrderId = owned.SingleOrDefault().Key;
                }
                if (brokerOrderId is null) { unlinked++; continue; }
                // When a retained ticket exists, its conid and side must equal the execution's, so
                // a fill can never be booked against a different submission.
                if (tickets.TryGetValue(brokerOrderId, out var ownedTicket) &&
                    (!ownedTicket.TryGetValue("conid", out var ownedContract) ||
                        ownedContract is not int ownedConid || ownedConid != instrument.BrokerInstrumentId ||
                        !ownedTicket.TryGetValue("side", out var sideText) || sideText as string !=
                            (side == OrderSide.Buy ? "BUY" : "SELL")))
                    throw Invalid("Execution instrument or side conflicts with its retained submission.");
                // Size and price must both be positive; commission is optional and the time is
                // read as epoch milliseconds.
                var quantity = RequiredNumber(row, "size");
                var price = RequiredNumber(row, "price");
                if (quantity <= 0 || price <= 0) throw Invalid("An execution has invalid quantity or price.");
                fills.Add(rawId, new(rawId, brokerOrderId, instrument.Symbol, side, quantity, price,
                    Number(row, "commission"), Epoch(row, "trade_time_r")));
            }
            if (executions.Count > 10_000) throw Invalid("Execution history is too large.");
            // Quote is a reconcile-only market-data path. Current exits and
            // active broker orders remain required even on an account whose
            // trading control has been relocked, but unrelated routes are not
            // polled merely to inspect an account.
            var quoteSymbols = ExecutionProtocol.RequiredQuoteSymbols(
                selected,
                riskSymbols.Concat(positions.Where(x => x.Quantity != 0).Select(x => x.Symbol))
                    .Concat(orders.Where(x => !Terminal(x.Status)).Select(x => x.Symbol)))
                .ToHashSet(StringComparer.Ordinal);
            var quoteInstruments = selected.Instruments
                .Where(x => quoteSymbols.Contains(x.Symbol)).ToArray();
            var requestedQuoteIds = quoteInstruments.Select(x => x.BrokerInstrumentId).ToHashSet();
            var scheduleOpen = new Dictionary<int, bool>();
            // Each quoted instrument's schedule is fetched using the exchange saved at
            // verification, and reduced to whether a liquid session is open now.
            foreach (var instrument in quoteInstruments)
            {
                var scheduleRaw = await Send(HttpMethod.Get,
                        $"trsrv/secdef/schedule?assetClass=STK&conid={instrument.BrokerInstrumentId}&symbol={Uri.EscapeDataString(instrument.BrokerSymbol ?? instrument.Symbol)}&exchange={Uri.EscapeDataString(exchanges[instrument.BrokerInstrumentId])}",
                        null, false, cancellationToken)
                    .ConfigureAwait(false);
                scheduleOpen[instrument.BrokerInstrumentId] =
                    IsLiquidSession(scheduleRaw, clock.GetUtcNow());
            }
            var snapshotPath = "iserver/marketdata/snapshot?conids=" +
                string.Join(",", quoteInstruments.Select(i => i.BrokerInstrumentId)) + "&fields=31,84,86,6509,7184";
            // No quote request is sent when nothing needs quoting.
            var quoteRows = quoteInstruments.Length == 0 ? [] : Array(
                await Send(HttpMethod.Get, snapshotPath, null, false, cancellationToken).ConfigureAwait(false));
            var quotes = new List<BrokerQuote>();
            var seen = new HashSet<int>();
            // Each row must be unique and one of the requested contracts. Rows missing field 84,
            // field 86 or _updated produce no quote, while a present pair must have a positive bid
            // and ask not below bid.
            foreach (var row in quoteRows)
            {
                var id = Integer(row, "conid");
                if (!seen.Add(id)) throw Invalid("Duplicate market-data contracts.");
                if (!requestedQuoteIds.Contains(id))
                    throw Invalid("A market-data row identifies a contract outside the requested quote selection.");
                var instrument = Instrument(selected, id);
                var bid = Number(row, "84");
                var ask = Number(row, "86");
                if (bid is null || ask is null || !row.TryGetProperty("_updated", out _)) continue;
                if (bid <= 0 || ask < bid) throw Invalid("Invalid broker bid/ask.");
                // Field 6509 starting with R marks the quote real-time, and the flag passed to the
                // quote is the negation of that.
                var realTime = Text(row, "6509")?.StartsWith("R", StringComparison.Ordinal) ?? false;
                var observed = Epoch(row, "_updated");
                if (observed > clock.GetUtcNow()) throw Invalid("The broker quote is from the future.");
                var halted = Text(row, "31")?.StartsWith("H", StringComparison.Ordinal) ?? false;
                // The final argument is true only when the schedule is in a liquid session, field
                // 31 does not start with H and field 7184 equals "1".
                quotes.Add(new(instrument.Symbol, bid.Value, ask.Value, observed, !realTime,
                    scheduleOpen[id] && !halted && Text(row, "7184") == "1"));
            }
            // Known orders, the unlinked count and the snapshot are set only after every check
            // above passed.
            knownOrders.Clear();
            foreach (var order in orders) knownOrders.Add(order.BrokerOrderId, order);
            UnlinkedExecutionCount = unlinked;
            // Active orders and terminal history are split with Terminal, and fills are sorted by
            // time, then by ID. FillsComplete is false and the cursor is a fixed rolling label.
            snapshot = new(balance, positions.ToArray(),
                orders.Where(o => !Terminal(o.Status)).ToArray(),
                fills.Values.OrderBy(f => f.TimestampUtc).ThenBy(f => f.FillId, StringComparer.Ordinal).ToArray(),
                quotes.ToArray(), clock.GetUtcNow(), Complete: true,
                FillsComplete: false,
                Cursor: "IBKR:rolling-seven-days")
            { OrderHistory = orders.Where(o => Terminal(o.Status)).ToArray() };
        }, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// Parses one broker order row into a BrokerOrder and then checks it against the connection
    /// with the same validator commands use.
    /// </summary>
    private BrokerOrder ParseOrder(JsonElement row, ExecutionConnection selected)
    {
        if (Text(row, "secType") != "STK")
            throw Invalid("An order has unsupported security type.");
        var conid = Integer(row, "conid");
        var instrument = Instrument(selected, conid);
        var instrumentCurrency = allowForeignCurrencyStocks
            ? instrument.Currency ?? selected.Currency : selected.Currency;
        // cashCcy is optional; when present and non-empty it must equal the instrument's verified
        // quote currency.
        var cashCurrency = Text(row, "cashCcy");
        if (cashCurrency is not null && cashCurrency.Length > 0 && cashCurrency != instrumentCurrency)
            throw Invalid("An order's quote currency differs from its verified instrument.");
        // Both the short codes and the spelled-out names are accepted for each type.
        var type = RequiredText(row, "orderType") switch
        {
            "MKT" or "Market" => OrderType.Market,
            "LMT" or "Limit" => OrderType.Limit,
            "STP" or "Stop" => OrderType.Stop,
            "STP LMT" or "StopLimit" or "Stop Limit" => OrderType.StopLimit,
            _ => throw Invalid("An open order uses an unsupported order type.")
        };
        var duration = RequiredText(row, "timeInForce") switch
        {
            "DAY" => TimeInForce.Day,
            "GTC" => TimeInForce.Gtc,
            "IOC" => TimeInForce.Ioc,
            _ => throw Invalid("An order uses an unsupported duration.")
        };
        var size = RequiredNumber(row, "totalSize");
        var filled = RequiredNumber(row, "filledQuantity");
        var working = RequiredNumber(row, "remainingQuantity");
        // Size 100, filled 30, remaining 70 passes; filled 30 with remaining 80 gives 110, above
        // 100, and fails.
        if (size <= 0 || filled < 0 || filled > size || working < 0 || filled + working > size)
            throw Invalid("Broker order quantities are inconsistent.");
        var status = RequiredText(row, "status");
        // Broker status is mapped to engine status. Filled requires filled to equal size.
        // Submitted becomes PartiallyFilled once anything has filled. Inactive, PendingSubmit and
        // PendingCancel keep their broker names, which Terminal treats as active.
        status = status switch
        {
            "Filled" when filled == size => "FinalFill",
            "Filled" => throw Invalid("Filled status conflicts with broker filled quantity."),
            "Cancelled" or "ApiCancelled" => "Cancelled",
            "Expired" => "Expired",
            "Rejected" => "Rejected",
            "Submitted" when filled > 0 => "PartiallyFilled",
            "Submitted" => "Working",
            "PreSubmitted" => "Accepted",
            "Inactive" or "PendingSubmit" or "PendingCancel" => status,
            _ => throw Invalid("Unrecognized broker order status.")
        };
        // Prices are read back mirroring ApplyPrices: price is the limit for Limit and StopLimit
        // and the stop for Stop, and auxPrice is the stop for StopLimit.
        var limit = type is OrderType.Limit or OrderType.StopLimit ? Number(row, "price") : null;
        var stop = type switch
        {
            OrderType.StopLimit => Number(row, "auxPrice"),
            OrderType.Stop => Number(row, "price"),
            _ => null
        };
        var result = new BrokerOrder(RequiredText(row, "orderId"),
            Text(row, "order_ref") ?? Text(row, "cOID"), instrument.Symbol,
            ParseSide(RequiredText(row, "side")), type, size, filled, limit, stop,
            duration, null, status);
        // Reuses the order validator with no expiry, and terminal orders must still carry their
        // prices.
        ExecutionProtocol.Order(new ExecutionOrder(result.Symbol, result.Side, result.Quantity,
            result.Type, result.LimitPrice, result.StopPrice, result.TimeInForce, null), selected,
            allowMissingTerminalPrices: false);
        return result;
    }

    /// <summary>
    /// Returns false whenever the schedule is missing, ambiguous, in an unknown time zone or
    /// outside every LIQUID session; only a clear match counts as open.
    /// </summary>
    private static bool IsLiquidSession(JsonElement raw, DateTimeOffset utc)
    {
        var day = Array(raw);
        if (day.Length != 1) return false;
        var schedule = day[0];
        var timezoneText = Text(schedule, "timezone");
        if (timezoneText is null) return false;
        TimeZoneInfo zone;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(timezoneText); }
        catch (TimeZoneNotFoundException) { return false; }
        catch (InvalidTimeZoneException) { return false; }
        // The current time is converted into the exchange's time zone before the schedule date and
        // session times are compared.
        var local = TimeZoneInfo.ConvertTime(utc, zone).DateTime;
        var date = local.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        var rows = Array(schedule, "schedules");
        var matches = rows.Where(s => Text(s, "tradingScheduleDate") == date).ToArray();
        if (matches.Length == 0)
        {
            // With no exact date row, a template date is chosen from the local weekday: Saturday
            // gives 20000101, Sunday 20000102, Monday 20000103, through Friday giving 20000107.
            var template = "2000010" + ((((int)local.DayOfWeek + 1) % 7 + 1)).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            matches = rows.Where(s => Text(s, "tradingScheduleDate") == template).ToArray();
        }
        if (matches.Length != 1) return false;
        foreach (var session in matches[0].TryGetProperty("sessions", out var sessions)
                     ? Array(sessions) : [])
        {
            // A session opening at 0930 and closing at 1600 contains 09:30 but not 16:00. Sessions
            // whose closing time is not after their opening time never match.
            if (Text(session, "prop") == "LIQUID" &&
                TimeOnly.TryParseExact(Text(session, "openingTime"), "HHmm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var opening) &&
                TimeOnly.TryParseExact(Text(session, "closingTime"), "HHmm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var closing) &&
                opening < closing && TimeOnly.FromDateTime(local) >= opening &&
                TimeOnly.FromDateTime(local) < closing)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only these four are final; Inactive and the pending states count as active.
    /// </summary>
    private static bool Terminal(string status) =>
        status is "FinalFill" or "Cancelled" or "Expired" or "Rejected";

    /// <summary>
    /// Finds the connection instrument with this conid; none found throws an error flagged as
    /// needing instrument mapping.
    /// </summary>
    private static ExecutionInstrument Instrument(ExecutionConnection selected, int conid)
    {
        var found = selected.Instruments.SingleOrDefault(i => i.BrokerInstrumentId == conid);
        if (found is null)
            throw new ExecutionException("IbkrReconcile",
                "The account contains an unmapped broker contract. Find and apply its instrument; reconciliation will run again.")
            { RequiresInstrumentMapping = true };
        return found;
    }

    /// <summary>
    /// Accepts the word, single-letter and title-case forms of each side.
    /// </summary>
    private static OrderSide ParseSide(string side) => side switch
    {
        "BUY" or "B" or "Buy" => OrderSide.Buy,
        "SELL" or "S" or "Sell" => OrderSide.Sell,
        _ => throw Invalid("Unrecognized broker side.")
    };

    /// <summary>
    /// A field that is absent or marked isNull or isNone counts as missing; a missing required
    /// balance throws, and an optional one returns null. A present amount must be in the account
    /// currency, even when optional.
    /// </summary>
    private static decimal? Money(JsonElement summary, string field, string currency, bool required)
    {
        if (!summary.TryGetProperty(field, out var item) || Flag(item, "isNull") || Flag(item, "isNone"))
            return required ? throw Invalid("Required account balance is absent.") : null;
        if (Text(item, "currency") != currency)
            throw Invalid("Account balance currency differs from the selected base currency.");
        var value = Number(item, "amount");
        return required && value is null ? throw Invalid("Required account balance is absent.") : value;
    }

    /// <summary>
    /// With no field name the value itself must be an array; with a name, the property must exist
    /// and be an array.
    /// </summary>
    private static JsonElement[] Array(JsonElement value, string? field = null)
    {
        if (field is not null && !value.TryGetProperty(field, out value))
            throw Invalid("Required broker array is absent.");
        if (value.ValueKind != JsonValueKind.Array) throw Invalid("Expected a broker JSON array.");
        return value.EnumerateArray().ToArray();
    }

    /// <summary>
    /// A missing field or non-array gives an empty array, and non-string entries are dropped.
    /// </summary>
    private static string[] StringArray(JsonElement row, string field) =>
        row.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.Array
            ? [.. value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!)]
            : [];

    /// <summary>
    /// Numbers come back as their raw JSON text, so 12345 yields "12345" and numeric IDs compare as
    /// strings; other kinds and non-object rows give null.
    /// </summary>
    private static string? Text(JsonElement row, string field)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(field, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// An empty string counts as absent.
    /// </summary>
    private static string RequiredText(JsonElement row, string field) =>
        Text(row, field) is { Length: > 0 } text ? text : throw Invalid("A required broker identifier is absent.");

    /// <summary>
    /// Only a literal JSON true counts; the string "true" or a missing field is false.
    /// </summary>
    private static bool Flag(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) &&
        value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing or null gives null. A JSON number or a string with only a sign and decimal point is
    /// parsed invariantly, so "-1.5" works but "1,000" throws.
    /// </summary>
    private static decimal? Number(JsonElement row, string field)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out number))
            return number;
        throw Invalid("A broker numeric field is malformed.");
    }

    private static decimal RequiredNumber(JsonElement row, string field) =>
        Number(row, field) is { } value ? value : throw Invalid("A required broker numeric field is absent.");

    /// <summary>
    /// Accepts whole positive values up to int.MaxValue; 42.5, 0 and values beyond int range throw.
    /// </summary>
    private static int Integer(JsonElement row, string field)
    {
        var number = RequiredNumber(row, field);
        if (number <= 0 || number > int.MaxValue || number % 1m != 0)
            throw Invalid("Invalid broker contract identifier.");
        return (int)number;
    }

    /// <summary>
    /// Interprets whole epoch milliseconds, capped at the largest value
    /// DateTimeOffset.FromUnixTimeMilliseconds accepts.
    /// </summary>
    private static DateTimeOffset Epoch(JsonElement row, string field)
    {
        var number = RequiredNumber(row, field);
        if (number % 1m != 0 || number <= 0 || number > 253_402_300_799_999m)
            throw Invalid("Invalid broker timestamp.");
        return DateTimeOffset.FromUnixTimeMilliseconds(decimal.ToInt64(number));
    }

    /// <summary>
    /// Every parsing and consistency failure uses the IbkrReconcile code.
    /// </summary>
    private static ExecutionException Invalid(string message) =>
        ExecutionProtocol.Error("IbkrReconcile", message);
}

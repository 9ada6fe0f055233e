/*
 * Adapts an IBKR TWS/Gateway socket session, reached through IIbkrSocketApi, to the
 * execution-broker interfaces: connecting, instrument search and verification, quotes, chart
 * history, price tick rules and account reconciliation. Each outgoing request gets a fresh
 * negative request id and a Capture. The api's Message event enters OnMessage under the sync lock,
 * which routes callback rows into the matching capture and completes it on the end callback.
 * Public operations are serialized by `gate`, and history by `historyGate`, and they await
 * captures with a timeout. A timeout, a transport error or an invalid callback records a sticky
 * fault that fails every pending wait. ConnectAsync must succeed first, because later reads depend
 * on the verified connection it stores.
 */
using System.Globalization;
using WelviTor.Engine;

namespace WelviTor.Execution;

/// <summary>
/// Native IBKR TWS/Gateway socket adapter with strict snapshot-based reconciliation.
/// It accepts only its exact connection account and deduplicates immutable execution IDs.
/// </summary>
public sealed partial class IbkrSocketBroker :
    IExecutionAccountCurrencyDiscovery,
    IExecutionAccountInstrumentDiscovery,
    IExecutionBroker,
    IAsyncDisposable,
    IExecutionInstrumentSelectionConfiguration,
    IExecutionInstrumentConfiguration,
    IExecutionHistoryScopedReconciliation,
    IExecutionScopedReconciliation,
    IExecutionInstrumentDiscovery,
    IExecutionHistoricalBars,
    IExecutionPriceRules,
    IExecutionBrokerDisplayFeed
{
    /// <summary>
    /// Validated in the constructor. Supplies the exact account id, environment, client id,
    /// per-wait timeout and gateway time zone used throughout.
    /// </summary>
    private readonly IbkrSocketOptions options;
    private readonly IIbkrSocketApi api;
    private readonly TimeProvider clock;
    private readonly bool includeCurrencyConversion;
    /// <summary>
    /// Single-permit lock that serializes connect, configure, search, resolve, account-currency,
    /// reconcile and disconnect. Chart history uses historyGate instead, so it waits only on other
    /// history loads.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards every dictionary and capture slot that OnMessage mutates. Callbacks arrive through
    /// the api event while public methods are awaiting, so both sides take this lock before
    /// touching shared state.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Pending generic requests keyed by their negative request id. AddRequest fills them,
    /// CompleteRequest finishes them, and HandleError or Fail fault them. Request removes its entry
    /// in a finally block, so late rows for a finished id are dropped.
    /// </summary>
    private readonly Dictionary<int, Capture> requests = [];
    /// <summary>
    /// Broker contract-detail objects keyed by conid, written by VerifyInstruments. Liquid hours,
    /// the exchange time zone and the CFD underlying conid are read from here by quoting, display
    /// and history.
    /// </summary>
    private readonly Dictionary<int, object> details = [];
    /// <summary>
    /// Last openOrder callback seen for this account, keyed by OrderKey as "clientId:orderId".
    /// ReadTerminalOrders checks it first before asking the gateway for completed orders.
    /// </summary>
    private readonly Dictionary<string, NativeOrder> knownOrders = [];
    /// <summary>
    /// HandleError records an error code into commandErrors and commandReasons only for order ids
    /// present in this set.
    /// </summary>
    private readonly HashSet<int> activeCommands = [];
    private readonly Dictionary<int, int> commandErrors = [];
    private readonly Dictionary<int, string> commandReasons = [];
    /// <summary>
    /// Command ids whose code-321 error text mentions a read-only state, as detected in
    /// HandleError.
    /// </summary>
    private readonly HashSet<int> readOnlyCommandErrors = [];
    /// <summary>
    /// Latest orderStatus per order key, holding the status text and the filled quantity.
    /// ParseOrder prefers these values over the fields carried on the order object itself.
    /// </summary>
    private readonly Dictionary<string, (string Status, decimal? Filled)> statuses = [];
    /// <summary>
    /// Market-data subscriptions for mapped instruments, keyed by request id. ReconcileAsync keeps
    /// at most one entry per conid and cancels entries whose instrument is no longer required.
    /// </summary>
    private readonly Dictionary<int, QuoteState> quotes = [];
    private readonly Dictionary<string, (ExecutionCommand Command, BrokerCommandResult Result)> attempts = [];
    /// <summary>
    /// One-shot completions set by the first managedAccounts and nextValidId callbacks. They cannot
    /// be reset, which is why EnsureConnected refuses to reconnect once `ready` has completed.
    /// </summary>
    private readonly TaskCompletionSource<string[]> accounts = NewCompletion<string[]>();
    private readonly TaskCompletionSource<bool> ready = NewCompletion<bool>();
    /// <summary>
    /// Request ids count down from here, so the first Request uses -100001. Keeping them negative
    /// separates them from order ids, which HandleError treats as any id of zero or more.
    /// </summary>
    private int nextRequest = -100000;
    /// <summary>
    /// Next order id, raised to the largest value seen in nextValidId and in openOrder. For
    /// example, an openOrder for id 41 lifts it to at least 42.
    /// </summary>
    private int nextOrder = -1;
    /// <summary>
    /// Conversion route from a trading currency to the account currency, holding one or two FX
    /// legs. Entries are pruned when no requested instrument uses that currency any more.
    /// </summary>
    private readonly Dictionary<string, CurrencyLeg[]> currencyRoutes = new(StringComparer.Ordinal);
    /// <summary>
    /// When a currency's route lookup found nothing, this holds the time before which
    /// RefreshCurrencyQuotes will not search for it again, one minute after the miss.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> currencyRetryAt = new(StringComparer.Ordinal);
    /// <summary>
    /// FX valuation quotes keyed by leg conid; each entry holds its own negative request id.
    /// FindQuote searches these as well, so tick callbacks update them.
    /// </summary>
    private readonly Dictionary<int, CurrencyQuote> currencyQuotes = [];
    private readonly BrokerDisplayFeed displayFeed = new();
    /// <summary>
    /// Orders whose submit execution is being watched, keyed by native order id, with the command
    /// and instrument it must match. ObserveSubmitFill moves matching ids into
    /// confirmedSubmitFills.
    /// </summary>
    private readonly Dictionary<int, (ExecutionCommand Command, ExecutionInstrument Instrument)> awaitingSubmitFills = [];
    private readonly HashSet<int> confirmedSubmitFills = [];
    private readonly SemaphoreSlim historyGate = new(1, 1);
    private readonly Dictionary<int, Capture> histories = [];
    /// <summary>
    /// Chart results reused for 15 seconds, but only while the stored connection is the same object
    /// as the current one. The whole cache is cleared once it reaches 16 entries.
    /// </summary>
    private readonly Dictionary<BrokerHistoricalBarsRequest, (ExecutionConnection Connection, BrokerHistoricalBars Result)> historyCache = [];
    /// <summary>
    /// Stock underlying details for CFD charts, keyed by underlying conid and tied to the
    /// connection object that resolved them. The cache is cleared at 32 entries.
    /// </summary>
    private readonly Dictionary<int, (ExecutionConnection Connection, object Detail)> historyUnderlyings = [];
    /// <summary>
    /// Pending reqMarketRule lookups keyed by market rule id rather than request id, because the
    /// marketRule callback reports only the rule id.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<ExecutionPriceTickBand[]>> marketRuleRequests = [];
    /// <summary>
    /// Verified instruments with broker tick bands, keyed by symbol. VerifyInstruments replaces the
    /// whole map only after every instrument has passed.
    /// </summary>
    private readonly Dictionary<string, ExecutionInstrument> verifiedPriceInstruments = new(StringComparer.Ordinal);
    private ExecutionConnection? connection;
    /// <summary>
    /// First failure on the socket. Fail keeps the earliest error (??=), and Healthy rethrows it,
    /// so after any fault this instance refuses further work.
    /// </summary>
    private volatile ExecutionException? fault;
    /// <summary>
    /// The account, open-order and completed-order captures are each a single slot, because the
    /// socket streams these without a request id. A new read waits for the previous capture before
    /// replacing it.
    /// </summary>
    private Capture? accountCapture;
    private Capture? ordersCapture;
    private Capture? completedOrdersCapture;
    private bool disposed;
    /// <summary>
    /// Collects callback rows for one request. Done completes when the end callback arrives, or
    /// faults on error. HistoryDelay holds the minutes of delay that HandleError sets for chart
    /// data.
    /// </summary>
    private sealed class Capture
    {
        public int? HistoryDelay;
        public readonly List<object[]> Rows = [];
        public readonly TaskCompletionSource<bool> Done = NewCompletion<bool>();
    }

    /// <summary>
    /// Snapshot of one native order. Callers store the broker's contract object as Contract and the
    /// order object as Order, which ParseOrder reads for side, type and quantities.
    /// </summary>
    private sealed record NativeOrder(int Id, object Contract, object Order, string Status);

    /// <summary>
    /// Mutable top-of-book state for one subscription. Sizes are cleared whenever their side's
    /// price changes, and DataType 1 counts as live, while any other value marks the quote as
    /// delayed.
    /// </summary>
    private sealed class QuoteState(int conid)
    {
        public readonly int Conid = conid;
        public int DataType;
        public decimal? Bid;
        public decimal? Ask;
        public decimal? BidSize;
        public decimal? AskSize;
        public DateTimeOffset BidAt;
        public DateTimeOffset AskAt;
        public bool Halted;
        public bool Rerouted;
    }

    /// <summary>
    /// One FX conversion step. When Inverse is false the pair quotes the from-currency in the
    /// to-currency and the ask is used; when Inverse is true, 1/bid is used.
    /// </summary>
    private sealed record CurrencyLeg(object Contract, object Detail, bool Inverse);

    private sealed record CurrencyQuote(int RequestId, QuoteState Quote);

    public BrokerProvider Provider => BrokerProvider.InteractiveBrokers;

    /// <summary>
    /// Subscribes OnMessage before any connection attempt, so callbacks that arrive during
    /// ConnectAsync are not missed. Validate runs after the options are stored and throws before
    /// the api is created if they are invalid.
    /// </summary>
    public IbkrSocketBroker(IbkrSocketOptions options, IIbkrSocketApi? api = null, TimeProvider? clock = null,
        bool includeCurrencyConversion = true)
    {
        this.options = options;
        options.Validate();
        this.api = api ?? new IbkrSocketApi();
        this.clock = clock ?? TimeProvider.System;
        this.includeCurrencyConversion = includeCurrencyConversion;
        this.api.Message += OnMessage;
    }

    /// <summary>
    /// Continuations run asynchronously because OnMessage completes these sources while holding the
    /// sync lock. Without this flag, awaiting code could resume inline inside the lock.
    /// </summary>
    private static TaskCompletionSource<T> NewCompletion<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Checks disposal, then the sticky fault, then the live socket, in that order. A disposed or
    /// faulted instance therefore reports that condition rather than a generic disconnect.
    /// </summary>
    private void Healthy()
    {
        if (disposed) throw new ObjectDisposedException(nameof(IbkrSocketBroker));
        if (fault is not null) throw fault;
        if (!api.IsConnected)
            throw new ExecutionException("IbkrSocketDisconnected",
                "IB Gateway/TWS disconnected. Reconnect and reconcile before another trading action.");
    }

    /// <summary>
    /// Null until ConnectAsync has verified the instruments and passed its account read, and null
    /// again after DisconnectAsync or a failed connect.
    /// </summary>
    private ExecutionConnection Selected => connection ??
        throw new ExecutionException("State", "Connect the IBKR socket account first.");

    /// <summary>
    /// Reads a named field through the api and formats it with the invariant culture. A null field
    /// becomes the empty string, which later exact comparisons treat as a mismatch.
    /// </summary>
    private string Text(object value, string name) =>
        Convert.ToString(api.Get(value, name), CultureInfo.InvariantCulture) ?? "";
    private int Int(object value, string name) => Convert.ToInt32(api.Get(value, name), CultureInfo.InvariantCulture);
    /// <summary>
    /// Treats non-finite doubles, double.MaxValue and decimal.MaxValue as unavailable. Every other
    /// value goes through invariant-culture text parsing, so 1.25 gives 1.25m, while a double of
    /// 1e30 overflows decimal parsing and gives null.
    /// </summary>
    private decimal? Number(object? value) =>
        value is double n && (!double.IsFinite(n) || n == double.MaxValue) ? null :
        decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var result) && result != decimal.MaxValue ? result : null;
    /// <summary>
    /// Used wherever a missing number must stop reconciliation or bar parsing instead of defaulting
    /// to zero.
    /// </summary>
    private decimal RequiredNumber(object? value) => Number(value) ??
        throw new ExecutionException("IbkrSocketResponse", "IBKR returned an unavailable numeric value required for account reconciliation.");
    private decimal Required(object value, string name) => RequiredNumber(api.Get(value, name));
    private static ExecutionException Invalid(string message) => new("IbkrSocketResponse", message);

    /// <summary>
    /// Builds an InstrumentMapping error flagged RequiresInstrumentMapping, with the conid written
    /// in invariant digits.
    /// </summary>
    private static ExecutionException MappingFailure(int conid, string explanation) =>
        new("InstrumentMapping", "Automatic IBKR catalogue recovery needs attention (conid " +
            conid.ToString(CultureInfo.InvariantCulture) + "). " + explanation) { RequiresInstrumentMapping = true };

    /// <summary>
    /// An already-connected socket is only health-checked. A connection attempt is allowed once per
    /// instance: after `ready` has completed, a dropped socket must be replaced with a new broker.
    /// The method waits for nextValidId and managedAccounts, then requires the exact account id.
    /// The paper check compares the id prefix with the environment, so a DU or DF id under a live
    /// setting, or any other id under Simulation, throws.
    /// </summary>
    private async Task EnsureConnected(CancellationToken token)
    {
        if (api.IsConnected) { Healthy(); return; }
        if (ready.Task.IsCompleted)
            throw new ExecutionException("IbkrSocketDisconnected",
                "Create a fresh connection after disconnecting the IBKR socket.");
        await api.ConnectAsync(options, token);
        await Wait(ready.Task, token);
        await Wait(accounts.Task, token);
        var available = await accounts.Task;
        if (!available.Contains(options.AccountId, StringComparer.Ordinal))
            throw new ExecutionException("IbkrAccount",
                "The signed-in IB Gateway/TWS session does not expose the exact selected account ID.");
        var paperAccount = options.AccountId.StartsWith("DU", StringComparison.Ordinal) ||
                           options.AccountId.StartsWith("DF", StringComparison.Ordinal);
        if (paperAccount != (options.Environment == BrokerEnvironment.Simulation))
            throw new ExecutionException("IbkrEnvironment",
                "The broker-returned account ID does not match the selected paper/live environment. Paper socket accounts must use their DU/DF account ID.");
    }

    /// <summary>
    /// Waits with the configured timeout. A timeout faults the whole socket and disconnects,
    /// because the snapshot is incomplete. Cancellation disconnects only when
    /// disconnectOnCancellation is true. The final Healthy call catches a disconnect or fault that
    /// arrived while the awaited task completed normally.
    /// </summary>
    private async Task Wait(Task task, CancellationToken token, bool disconnectOnCancellation = true)
    {
        try { await task.WaitAsync(TimeSpan.FromMilliseconds(options.TimeoutMilliseconds), token); }
        catch (TimeoutException)
        {
            var timeout = new ExecutionException("IbkrSocketTimeout",
                "IB Gateway/TWS did not finish the requested snapshot. Reconnect and reconcile; the incomplete snapshot was discarded.");
            lock (sync) Fail(timeout);
            api.Disconnect();
            throw timeout;
        }
        catch (OperationCanceledException) { if (disconnectOnCancellation) api.Disconnect(); throw; }
        Healthy();
    }

    /// <summary>
    /// Sends `method` with a fresh negative id prepended to the arguments, then returns a copy of
    /// the collected rows. A cancelled wait leaves the socket connected, because Wait is called
    /// with disconnectOnCancellation false.
    /// </summary>
    private async Task<object[][]> Request(string method, object[] arguments, CancellationToken token)
    {
        var id = Interlocked.Decrement(ref nextRequest);
        var capture = new Capture();
        lock (sync) requests.Add(id, capture);
        try
        {
            api.Call(method, [id, .. arguments]);
            await Wait(capture.Done.Task, token, false);
            lock (sync) return [.. capture.Rows];
        }
        finally { lock (sync) requests.Remove(id); }
    }

    /// <summary>Connects an exact IBKR account and immutable contract mappings.</summary>
    public async Task ConnectAsync(ExecutionConnection selected, string credential,
        CancellationToken cancellationToken = default)
    {
        // The credential must be empty, because sign-in happens in the gateway itself. A second
        // connect on the same instance, or an account or environment that differs from the
        // options, is rejected. The instrument and quote-symbol arrays are copied before being
        // stored. The account read (without positions) confirms the account currency and
        // NetLiquidation. Any failure clears the connection and drops the socket.
        await gate.WaitAsync(cancellationToken);
        try
        {
            ExecutionProtocol.Connection(selected);
            if (connection is not null || selected.Provider != Provider || selected.AccountKey != options.AccountId ||
                selected.Environment != options.Environment)
                throw new ExecutionException("IbkrContext",
                    "The selected IBKR socket account and environment must match the connection settings.");
            if (credential.Length != 0)
                throw new ExecutionException("IbkrCredential", "Sign in to IB Gateway/TWS itself. Studio does not collect its password.");
            await EnsureConnected(cancellationToken);
            await VerifyInstruments(selected.Instruments, cancellationToken);
            connection = selected with
            {
                Instruments = [.. selected.Instruments],
                QuoteSymbols = selected.QuoteSymbols is null ? null : [.. selected.QuoteSymbols]
            };
            await ReadAccount(cancellationToken, false);
        }
        catch
        {
            connection = null;
            api.Disconnect();
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Uses every instrument symbol as a quote symbol.
    /// </summary>
    public Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, CancellationToken cancellationToken = default) =>
        ConfigureInstrumentsAsync(instruments, instruments.Select(x => x.Symbol).ToArray(), cancellationToken);

    /// <summary>
    /// Builds the new selection, validates it and verifies every instrument with the broker before
    /// swapping it in, so a failed check leaves the previous connection in place. The swap creates
    /// a new record, which makes CheckHistoryConnection reject any chart load that started under
    /// the old one.
    /// </summary>
    public async Task ConfigureInstrumentsAsync(ExecutionInstrument[] instruments, string[] quoteSymbols,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Healthy();
            var updated = Selected with { Instruments = [.. instruments], QuoteSymbols = [.. quoteSymbols] };
            ExecutionProtocol.Connection(updated);
            await VerifyInstruments(updated.Instruments, cancellationToken);
            connection = updated;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Every callback is handled under the sync lock and ignored after disposal. Any exception,
    /// including a failed cast or an oversized capture, becomes a sticky fault through Fail instead
    /// of escaping into the api's event loop.
    /// </summary>
    private void OnMessage(string name, object[] args)
    {
        lock (sync)
        {
            if (disposed) return;
            try
            {
                switch (name)
                {
                    case "managedAccounts":
                        // The account list arrives as one comma-separated string. Empty entries
                        // are dropped and whitespace is trimmed before EnsureConnected checks for
                        // an exact match.
                        accounts.TrySetResult(((string)args[0]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                        break;
                    case "nextValidId":
                        // Keeps the larger of the current and reported ids, so a late nextValidId
                        // cannot move order ids backwards.
                        nextOrder = Math.Max(nextOrder, (int)args[0]);
                        ready.TrySetResult(true);
                        break;
                    case "connectionClosed":
                        Fail(new ExecutionException("IbkrSocketDisconnected",
                            "IB Gateway/TWS closed the API connection. Reconnect and reconcile.")); break;
                    case "marketRule":
                        ReceiveMarketRule(args); break;
                    case "rerouteMktDataReq":
                        RerouteStockCfdQuotes(args);
                        break;
                    case "error": HandleError(args); break;
                    case "contractDetails":
                        AddRequest((int)args[0], args); break;
                    case "execDetails":
                        ObserveSubmitFill(args);
                        // Execution rows are first checked against awaited submits, then stored
                        // for any pending reqExecutions capture with the same id.
                        AddRequest((int)args[0], args); break;
                    case "contractDetailsEnd" or "execDetailsEnd":
                        CompleteRequest((int)args[0]); break;
                    case "symbolSamples":
                        // Matching-symbol results arrive in one callback, so the row is added and
                        // the request completed together.
                        AddRequest((int)args[0], args); CompleteRequest((int)args[0]); break;
                    case "updatePortfolio" or "updateAccountValue":
                        // Account rows are kept with the callback name prepended, so ReadAccount
                        // can tell value rows from portfolio rows by index 0.
                        if (accountCapture is not null) Add(accountCapture, [name, .. args]);
                        break;
                    case "accountDownloadEnd":
                        // Only the download end for the configured account completes the account
                        // capture.
                        if ((string)args[0] != options.AccountId) break;
                        var completed = accountCapture;
                        if (completed is not null) completed.Done.TrySetResult(true);
                        break;
                    case "openOrder":
                        // args[2] is the object read here for Account and ClientId, and it is
                        // stored as the NativeOrder's Order, while args[1] is stored as its
                        // Contract. Orders for other accounts are ignored entirely.
                        var contract = args[2];
                        if (Text(contract, "Account") != options.AccountId) break;
                        var orderId = (int)args[0];
                        // checked arithmetic turns an order id of int.MaxValue into an overflow,
                        // which the catch below converts into a socket fault.
                        nextOrder = Math.Max(nextOrder, checked(orderId + 1));
                        knownOrders[OrderKey(Int(contract, "ClientId"), orderId)] =
                            new(orderId, args[1], contract, Text(args[3], "Status")); if (ordersCapture is not null) Add(ordersCapture, args); break;
                    case "completedOrder":
                        if (completedOrdersCapture is not null && Text(args[1], "Account") == options.AccountId)
                            Add(completedOrdersCapture, args);
                        break;
                    case "completedOrdersEnd":
                        if (completedOrdersCapture is not null) completedOrdersCapture.Done.TrySetResult(true);
                        break;
                    case "openOrderEnd":
                        if (ordersCapture is not null) ordersCapture.Done.TrySetResult(true); break;
                    case "orderStatus":
                        // The order key is built from the client id at args[8] and the order id at
                        // args[0]. A later status for the same key replaces the earlier one.
                        statuses[OrderKey((int)args[8], (int)args[0])] = ((string)args[1], Number(args[2])); break;
                    case "tickGeneric" or "tickPrice":
                        // Tick types 1 and 2 set bid and ask, and type 49 sets the halted flag.
                        // When a side's price changes or becomes non-positive or unavailable, that
                        // side's size is cleared, because it belonged to the old price. For
                        // example, bid 10.00 with size 500 followed by bid 10.01 leaves the size
                        // empty until the next tickSize.
                        if (FindQuote((int)args[0]) is not { } priceState) break;
                        var v = Number(args[2]); var when = clock.GetUtcNow();
                        if ((int)args[1] == 1)
                        { if (priceState.Bid != v || v is not { } q || q <= 0m) priceState.BidSize = null; priceState.Bid = v; priceState.BidAt = when; }
                        if ((int)args[1] == 2)
                        { if (priceState.Ask != v || v is not { } q || q <= 0m) priceState.AskSize = null; priceState.Ask = v; priceState.AskAt = when; }
                        if ((int)args[1] == 49) priceState.Halted = v != 0m;
                        PublishDisplayQuote((int)args[0]);
                        break;
                    case "tickSize":
                        // Sizes apply only to instrument quotes, not FX valuation quotes. Size
                        // types 0 and 3 are stored only while the same side has a positive price,
                        // and a negative size is discarded.
                        if (!quotes.TryGetValue((int)args[0], out var sizeState)) break;
                        var size = Number(args[2]); if (size < 0m) size = null;
                        if ((int)args[1] == 0) sizeState.BidSize = sizeState.Bid is { } bid && bid > 0m ? size : null;
                        if ((int)args[1] == 3) sizeState.AskSize = sizeState.Ask is { } ask && ask > 0m ? size : null;
                        PublishDisplayQuote((int)args[0]);
                        break;
                    case "historicalDataEnd" or "historicalData":
                        HandleHistory(name, args); break;
                    case "marketDataType":
                        // When an FX valuation quote switches data type, its bid and ask are
                        // cleared, so a conversion rate never mixes prices of two data types.
                        if (FindQuote((int)args[0]) is { } quote)
                        {
                            var type = (int)args[1];
                            if (quote.DataType != type && currencyQuotes.Values.Any(q => q.RequestId == (int)args[0]))
                                quote.Bid = quote.Ask = null;
                            quote.DataType = type;
                            PublishDisplayQuote((int)args[0]);
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                Fail(exception as ExecutionException ?? Invalid("An IBKR API callback could not be validated. Reconnect and reconcile."));
            }
        }
    }

    /// <summary>
    /// Rows that arrive after completion are ignored. The 10000-row cap throws, and inside
    /// OnMessage that faults the whole socket rather than returning a truncated snapshot.
    /// </summary>
    private static void Add(Capture capture, object[] row)
    {
        if (capture.Done.Task.IsCompleted) return;
        if (capture.Rows.Count >= 10000) throw Invalid("The IBKR response exceeded the bounded snapshot size.");
        capture.Rows.Add(row);
    }
    private void AddRequest(int id, object[] row)
    { if (requests.TryGetValue(id, out var capture)) Add(capture, row); }
    private void CompleteRequest(int id)
    { if (requests.TryGetValue(id, out var capture)) capture.Done.TrySetResult(true); }
    /// <summary>
    /// Errors with fewer than four arguments fault the socket. The codes in the first list are
    /// returned without any effect. A code for an active command is recorded with its sanitized
    /// reason. The error then goes to the first matching consumer: a market rule, a chart, a
    /// pending request, an order id (201 and 202), a fatal connection code, or otherwise a quote,
    /// which is reset.
    /// </summary>
    private void HandleError(object[] args)
    {
        if (args.Length < 4) { Fail(Invalid("The IBKR API reported a transport error.")); return; }
        var id = (int)args[0]; var rawCode = Convert.ToInt32(args[2], CultureInfo.InvariantCulture);
        if (rawCode is 2104 or 2106 or 2107 or 2108 or 2109 or 2137 or 2158 or 2168 or 2169) return;
        // Only ids of active commands, with codes in 1 to 999999 excluding 202, are recorded. A
        // previous reason is removed first, so an unsanitizable message cannot leave a stale
        // reason behind.
        if (id >= 0 && activeCommands.Contains(id) && rawCode is >= 1 and <= 999999 && rawCode != 202)
        {
            commandErrors[id] = rawCode;
            commandReasons.Remove(id);
            var safeReason = IbkrRejectionReason.Sanitize(args[3] as string, connection?.AccountKey);
            if (safeReason is not null) commandReasons[id] = safeReason;
            // A code-321 message up to 4096 characters is marked read-only when it contains the
            // English phrase or the second listed localized phrase.
            if (rawCode == 321 && args[3] is string ibkrMessage &&
                ibkrMessage.Length <= 4096 &&
                (ibkrMessage.Contains("read-only", StringComparison.OrdinalIgnoreCase) ||
                 ibkrMessage.Contains("読み取り専用", StringComparison.Ordinal))) readOnlyCommandErrors.Add(id);
        }
        var message = rawCode switch
        {
            326 =>
                "The IBKR API client ID is already in use. Choose another positive client ID.",
            502 =>
                "Cannot connect to IB Gateway/TWS. Match its socket port, enable API access and allow localhost.",
            200 =>
                "IBKR could not resolve that contract. Check the symbol, exchange, currency or exact conid.",
            354 or 10090 or 10167 =>
                "IBKR market-data permissions are insufficient for current quotes on this contract.",
            _ => "IBKR socket API reported error " + rawCode + ". Review the gateway's API messages and account state."
        };
        var error = new ExecutionException("IbkrSocket" + rawCode, message);
        // Market rule requests are keyed by rule id, so an error whose id equals a pending rule id
        // fails that lookup, even when the same error also reaches the branches below.
        if (marketRuleRequests.TryGetValue(id, out var ruleRequest)) ruleRequest.TrySetException(error);
        if (histories.TryGetValue(id, out var historyCapture))
        {
            // Code 2188 on a chart request does not fail it; it marks the result as delayed by 15
            // minutes, which GetHistoricalBarsAsync uses to decide which bars are partial.
            if (rawCode == 2188) historyCapture.HistoryDelay = 15;
            else historyCapture.Done.TrySetException(HistoryError(rawCode));
        }
        else if (requests.TryGetValue(id, out var nativeRequest)) nativeRequest.Done.TrySetException(error);
        else if (id >= 0 && rawCode is 201 or 202)
        {
            var key = OrderKey(options.ClientId, id);
            statuses[key] = (rawCode == 202 ? "Cancelled" : "Inactive",
                statuses.GetValueOrDefault(key).Filled);
        }
        else if (rawCode is 326 or 502 or 504 or 1100 or 1101 or 1102 or 1300) Fail(error);
        else if (FindQuote(id) is { } quote)
        {
            quote.DataType = 0;
            quote.Bid = quote.Ask = null;
            quote.BidSize = quote.AskSize = null;
            PublishDisplayQuote(id);
        }
    }
    /// <summary>
    /// Keeps the first fault and fails every pending completion with it. Captures created after the
    /// fault never wait on data, because Healthy throws first.
    /// </summary>
    private void Fail(ExecutionException error)
    {
        fault ??= error;
        ready.TrySetException(fault);
        accounts.TrySetException(fault);
        foreach (var capture in requests.Values) capture.Done.TrySetException(fault);
        foreach (var capture in histories.Values) capture.Done.TrySetException(fault);
        foreach (var request in marketRuleRequests.Values) request.TrySetException(fault);
        accountCapture?.Done.TrySetException(fault);
        ordersCapture?.Done.TrySetException(fault);
        completedOrdersCapture?.Done.TrySetException(fault);
    }

    /// <summary>
    /// Drops the socket and the selection. The fault and one-shot state are not reset, so
    /// EnsureConnected will not reconnect this instance.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try { api.Disconnect(); connection = null; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Unsubscribes before marking the instance disposed, so no new callback starts. The disposed
    /// flag, set under the sync lock, makes a second call return without disposing the api twice.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        api.Message -= OnMessage;
        lock (sync) { if (disposed) return; disposed = true; }
        await api.DisposeAsync();
    }

    /// <summary>
    /// Looks in instrument quotes first, then in FX valuation quotes by their request id.
    /// </summary>
    private QuoteState? FindQuote(int requestId) => quotes.GetValueOrDefault(requestId) ??
        currencyQuotes.Values.FirstOrDefault(q => q.RequestId == requestId)?.Quote;

    /// <summary>
    /// Tries the from.to pair first and then the inverted to.from pair. For JPY to USD, JPY.USD is
    /// searched first, and if it is unresolved (code 200) or has no match, USD.JPY is used as an
    /// inverse leg. More than one exact match throws rather than choosing one.
    /// </summary>
    private async Task<CurrencyLeg?> FindCurrencyLeg(string from, string to, CancellationToken token)
    {
        foreach (var inverse in new[] { false, true })
        {
            // The listed conversion contracts are AAA.BBB and quote one unit of AAA
            // in BBB.
            var symbol = inverse ? to : from;
            var currency = inverse ? from : to;
            var request = api.Create("Contract", new (string, object)[]
            {
                ("Symbol", symbol), ("Currency", currency), ("SecType", "CASH"), ("Exchange", "IDEALPRO")
            });
            object[][] rows;
            try { rows = await Request("reqContractDetails", [request], token); }
            catch (ExecutionException exception) when (exception.Code == "IbkrSocket200") { continue; }
            // Keeps only IDEALPRO CASH contracts whose symbol and currency match exactly and whose
            // conid is positive.
            var candidates = rows.Select(r => (Detail: r[1], Contract: api.Get(r[1], "Contract")!)).Where(row =>
            {
                var contract = row.Contract;
                return Text(contract, "SecType") == "CASH" && Text(contract, "Symbol") == symbol &&
                    Text(contract, "Currency") == currency && Text(contract, "Exchange") == "IDEALPRO" && Int(contract, "ConId") > 0;
            }).ToArray();
            if (candidates.Length > 1) throw new ExecutionException("CurrencyConversion",
                "IBKR returned ambiguous FX contracts for account-currency valuation.");
            if (candidates.Length == 1) return new(candidates[0].Contract, candidates[0].Detail, inverse);
        }
        return null;
    }

    /// <summary>
    /// For GBP to JPY, a direct pair in either orientation wins. Otherwise the route uses GBP with
    /// USD and then USD with JPY, and it returns null if either leg is missing.
    /// </summary>
    private async Task<CurrencyLeg[]?> FindCurrencyRoute(string from, string to, CancellationToken token)
    {
        if (await FindCurrencyLeg(from, to, token) is { } direct) return [direct];
        // Without a direct pair, use a three-currency route through USD;
        // each exact listed FX contract must still resolve before quoting.
        if (from == "USD" || to == "USD") return null;
        var first = await FindCurrencyLeg(from, "USD", token);
        if (first is null) return null;
        var second = await FindCurrencyLeg("USD", to, token);
        return second is null ? null : [first, second];
    }

    /// <summary>
    /// Skipped entirely when currency conversion is disabled. The needed currencies are the
    /// requested instruments' currencies other than the account's. Routes and retry times for
    /// currencies no longer needed are dropped, and a failed lookup is retried no sooner than one
    /// minute later. FX quotes no longer on any route are removed under the lock and cancelled
    /// outside it, and each missing leg gets one new subscription.
    /// </summary>
    private async Task RefreshCurrencyQuotes(ExecutionInstrument[] instruments, CancellationToken token)
    {
        if (!includeCurrencyConversion) return;
        var selected = Selected;
        // These quotes are only valuation inputs. Orders still use each
        // traded instrument's own currency.
        var currencies = instruments.Select(i => i.Currency).Where(c => c != selected.Currency).Distinct(StringComparer.Ordinal).ToArray();
        foreach (var currency in currencyRoutes.Keys.Where(c => !currencies.Contains(c, StringComparer.Ordinal)).ToArray())
            currencyRoutes.Remove(currency);
        foreach (var currency in currencyRetryAt.Keys.Where(c => !currencies.Contains(c, StringComparer.Ordinal)).ToArray())
            currencyRetryAt.Remove(currency);
        foreach (var currency in currencies)
        {
            if (currencyRoutes.ContainsKey(currency) || currencyRetryAt.GetValueOrDefault(currency) > clock.GetUtcNow()) continue;
            var route = await FindCurrencyRoute(currency, selected.Currency, token);
            if (route is null) currencyRetryAt[currency] = clock.GetUtcNow().AddMinutes(1);
            else { currencyRoutes[currency] = route; currencyRetryAt.Remove(currency); }
        }
        var required = currencyRoutes.Values.SelectMany(r => r).Select(l => l.Contract).DistinctBy(c => Int(c, "ConId")).ToArray();
        CurrencyQuote[] removed;
        lock (sync)
        {
            // FX quotes are keyed by leg conid, so a leg shared by two routes is subscribed only
            // once.
            removed = [.. currencyQuotes.Where(pair => !required.Any(c => Int(c, "ConId") == pair.Key)).Select(pair => pair.Value)];
            foreach (var quote in removed) currencyQuotes.Remove(quote.Quote.Conid);
        }
        foreach (var removedQuote in removed) api.Call("cancelMktData", [removedQuote.RequestId]);
        foreach (var contract in required)
        {
            var conid = Int(contract, "ConId");
            int id;
            lock (sync)
            {
                if (currencyQuotes.ContainsKey(conid)) continue;
                id = Interlocked.Decrement(ref nextRequest);
                currencyQuotes[conid] = new(id, new(conid));
            }
            // Requests data type 1 before each subscription, matching the live type that
            // QuoteState treats as not delayed.
            api.Call("reqMarketDataType", [1]);
            api.Call("reqMktData", [id, contract, "", false, false, null]);
        }
    }

    /// <summary>
    /// Returns the quote unchanged when the instrument is already in the account currency or has no
    /// route. For an EUR instrument in a USD account with the direct leg EUR.USD and ask 1.0850,
    /// the rate is 1.0850. For a JPY instrument with the inverse leg USD.JPY and bid 150, the rate
    /// is 1/150. Any leg that is outside liquid hours, unquoted, halted or crossed leaves the quote
    /// without a rate.
    /// </summary>
    private BrokerQuote WithCurrencyConversion(ExecutionInstrument instrument, BrokerQuote quote)
    {
        if (instrument.Currency == Selected.Currency ||
            !currencyRoutes.TryGetValue(instrument.Currency, out var route)) return quote;
        var rate = 1m;
        var conversionObserved = DateTimeOffset.MaxValue;
        var delayed = false;
        try
        {
            foreach (var leg in route)
            {
                if (!LiquidNow(leg.Detail) ||
                    !currencyQuotes.TryGetValue(Int(leg.Contract, "ConId"), out var currency) ||
                    currency.Quote.Halted || currency.Quote.Bid is not { } bid || bid <= 0m ||
                    currency.Quote.Ask is not { } ask || ask < bid) return quote;
                // Multi-leg rates multiply. An overflow, caught below, also leaves the quote
                // unconverted.
                rate = checked(rate * (leg.Inverse ? 1m / bid : ask));
                // The conversion time is the oldest bid or ask time across all legs, and any leg
                // whose data type is not 1 marks the conversion as delayed.
                var observed = currency.Quote.BidAt < currency.Quote.AskAt ? currency.Quote.BidAt : currency.Quote.AskAt;
                if (observed < conversionObserved) conversionObserved = observed;
                delayed |= currency.Quote.DataType != 1;
            }
        }
        catch (OverflowException) { return quote; }
        return rate <= 0m ? quote : quote with { CurrencyToAccountRate = rate, ConversionObservedUtc = conversionObserved, IsConversionDelayed = delayed };
    }

    /// <summary>
    /// Accepts a reroute only for a CfdOnStock quote whose reported underlying conid matches the
    /// verified detail's UnderConId and whose exchange is non-blank. A second reroute for the same
    /// request throws, which faults the socket through OnMessage. The same request id is then
    /// reused for the underlying stock's quote.
    /// </summary>
    private void RerouteStockCfdQuotes(object[] args)
    {
        if (args.Length != 3 || args[0] is not int requestId ||
            !quotes.TryGetValue(requestId, out var quote)) return;
        var instrument = connection?.Instruments.SingleOrDefault(i => i.BrokerInstrumentId == quote.Conid);
        if (instrument?.AssetType != "CfdOnStock" ||
            !details.TryGetValue(quote.Conid, out var detail) || args[1] is not int underlyingId || underlyingId <= 0 ||
            underlyingId != Int(detail, "UnderConId") || args[2] is not string rawExchange ||
            string.IsNullOrWhiteSpace(rawExchange))
            throw Invalid("IBKR's CFD market-data reroute did not match the verified stock underlying.");
        ExecutionProtocol.Text(rawExchange, 64);
        if (quote.Rerouted) throw Invalid("IBKR repeated a CFD market-data reroute. Reconnect before using its quotes.");
        quote.Rerouted = true;
        // Keep the CFD identity, but use the native underlying stock's public
        // quote. Clear the old quote; the next API tick is the new one.
        quote.Bid = quote.Ask = quote.BidSize = quote.AskSize = null;
        var stock = api.Create("Contract", new (string, object)[]
        {
            ("ConId", underlyingId), ("SecType", "STK"), ("Currency", instrument.Currency), ("Exchange", rawExchange)
        });
        api.Call("cancelMktData", [requestId]);
        api.Call("reqMktData", [requestId, stock, "", false, false, null]);
    }

    /// <summary>
    /// A CFD is accepted only when its underlying is a stock. When the detail omits UnderSecType
    /// but has a positive UnderConId, the underlying is looked up through SMART to read its type. A
    /// futures result without an exchange is rejected.
    /// </summary>
    private async Task<ExecutionInstrument> ResolveProductDetail(object detail, CancellationToken token)
    {
        var contract = api.Get(detail, "Contract")!;
        var cfd = Text(contract, "SecType") == "CFD";
        if (cfd)
        {
            var underlyingType = Text(detail, "UnderSecType");
            if (underlyingType.Length == 0 && Int(detail, "UnderConId") is { } underlyingId and > 0)
            {
                var underlying = await ContractDetails(underlyingId, "SMART", token);
                underlyingType = Text(api.Get(underlying, "Contract")!, "SecType");
            }
            if (underlyingType != "STK")
                throw new ExecutionException("InstrumentDiscovery",
                    "CFD on Stock requires a broker-confirmed stock underlying. Index, FX and other CFDs are not supported by this IBKR product selection.");
        }
        var resolved = ResolveDetail(detail, cfd);
        if (resolved.AssetType == "ContractFutures" &&
            string.IsNullOrWhiteSpace(resolved.Exchange))
            throw new ExecutionException("InstrumentDiscovery",
                "IBKR did not return the futures exchange. Search with its exact exchange and broker ID.");
        return resolved;
    }

    /// <summary>
    /// Stock CFDs must use SMART. Futures need a named exchange other than SMART unless an exact
    /// broker id is given. An expiry is accepted only for futures, in YYYY-MM-DD form, and is sent
    /// to the broker as YYYYMMDD. Each match is resolved. A product-type mismatch throws, while
    /// currency, expiry or exchange mismatches are skipped. Results are de-duplicated by id,
    /// ordered by expiry then symbol, and cut to MaximumResults.
    /// </summary>
    private async Task<InstrumentSearchResult[]> SearchDerivative(InstrumentSearchRequest request, CancellationToken token)
    {
        var future = request.AssetType == "ContractFutures";
        var exchange = request.Exchange?.Trim().ToUpperInvariant();
        var currency = request.Currency?.Trim().ToUpperInvariant();
        string? expiry = null;
        if (!string.IsNullOrWhiteSpace(request.Expiry))
        {
            if (!future || !DateOnly.TryParseExact(request.Expiry.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var exactExpiry))
                throw new ExecutionException("InstrumentDiscovery",
                    "Use an exact YYYY-MM-DD expiry for Futures. Stock CFDs have no expiry.");
            expiry = exactExpiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        if (!string.IsNullOrWhiteSpace(currency) && !AccountCurrencyEvidence.IsCurrency(currency))
            throw new ExecutionException("InstrumentDiscovery", "Enter a three-letter contract currency.");
        if (future && request.BrokerInstrumentId is not > 0 && (string.IsNullOrWhiteSpace(exchange) || exchange == "SMART"))
            throw new ExecutionException("InstrumentDiscovery",
                "Enter the futures exchange (for example COMEX or CME), or use an exact broker ID. Futures do not use SMART routing.");
        if (!future && !string.IsNullOrWhiteSpace(exchange) && exchange != "SMART")
            throw new ExecutionException("InstrumentDiscovery", "IBKR stock CFDs use SMART routing.");
        object[] matches;
        if (request.BrokerInstrumentId is > 0)
        {
            // For futures the requested exchange is passed even when it is blank, and
            // ContractDetails then sends an empty exchange.
            matches = [await ContractDetails(request.BrokerInstrumentId.Value, future ? exchange! : "SMART", token)];
        }
        else
        {
            var query = request.Query.Trim();
            ExecutionProtocol.Text(query, 128);
            var description = api.Create("Contract", new (string, object)[]
            {
                ("Symbol", query), ("SecType", future ? "FUT" : "CFD"),
                ("Exchange", future ? exchange! : "SMART"), ("Currency", currency ?? ""),
                ("LastTradeDateOrContractMonth", expiry?.Replace("-", "") ?? ""), ("IncludeExpired", false)
            });
            matches = (await Request("reqContractDetails", [description], token)).Select(r => r[1]).ToArray();
        }
        var found = new List<InstrumentSearchResult>();
        foreach (var match in matches)
        {
            var resolved = await ResolveProductDetail(match, token);
            // A returned contract of another product type aborts the whole search instead of being
            // skipped.
            if (resolved.AssetType != request.AssetType)
                throw new ExecutionException("InstrumentDiscovery",
                    "The returned broker contract does not match the selected product type.");
            if (!string.IsNullOrWhiteSpace(currency) && resolved.Currency != currency) continue;
            if (expiry is not null && resolved.ContractExpiry != expiry) continue;
            if (future && !string.IsNullOrWhiteSpace(exchange) && resolved.Exchange != exchange) continue;
            found.Add(new(resolved.BrokerInstrumentId, resolved.AssetType, resolved.Symbol,
                resolved.InstrumentName ?? resolved.Symbol, resolved.Currency, resolved.Exchange, resolved.ContractExpiry));
        }
        return [.. found.DistinctBy(i => i.BrokerInstrumentId)
            .OrderBy(i => i.Expiry, StringComparer.Ordinal).ThenBy(i => i.Symbol, StringComparer.Ordinal)
            .Take(request.MaximumResults)];
    }

    /// <summary>Retained bounded price state for the Studio chart.</summary>
    public LiveMarketSnapshot DisplayMarketData =>
        displayFeed.Matches(connection) ? api.IsConnected && !disposed && fault is null ? displayFeed.Snapshot :
            displayFeed.Snapshot with { State = LiveMarketState.Faulted } : LiveMarketSnapshot.DisconnectedBroker;
    /// <summary>Returns quote states retained after an ordinal.</summary>
    public LiveMarketRecord[] ReadDisplayAfter(long ordinal) => displayFeed.ReadAfter(ordinal);
    /// <summary>
    /// Only instrument quotes reach the display; FX valuation ids return here. A missing or crossed
    /// side invalidates the symbol instead of publishing a partial quote. The published time is the
    /// older of the bid and ask times, and tradability requires the instrument to be unhalted and
    /// inside its liquid hours.
    /// </summary>
    private void PublishDisplayQuote(int requestId)
    {
        if (connection is null || !quotes.TryGetValue(requestId, out var quote)) return;
        if (connection.Instruments.SingleOrDefault(i => i.BrokerInstrumentId == quote.Conid) is not { } instrument) return;
        if (quote.Bid is not { } bid || bid <= 0m || quote.Ask is not { } ask || ask < bid)
        {
            displayFeed.Invalidate(instrument.Symbol);
            return;
        }
        displayFeed.Update(connection, new BrokerQuote(instrument.Symbol, quote.Bid.Value, quote.Ask.Value,
            quote.BidAt < quote.AskAt ? quote.BidAt : quote.AskAt,
            quote.DataType != 1,
            !quote.Halted && details.TryGetValue(quote.Conid, out var detail) && LiquidNow(detail))
        { BidSize = quote.BidSize, AskSize = quote.AskSize }, clock.GetUtcNow());
    }

    /// <summary>
    /// Confirms an awaited submit only when the execution matches this client, account, idempotency
    /// key as order reference, conid, security type, currency and side, and carries a non-empty
    /// exec id. Shares must also be positive and no larger than the order quantity, with a positive
    /// price. Any mismatch leaves the order unconfirmed without raising an error.
    /// </summary>
    private void ObserveSubmitFill(object[] args)
    {
        if (args.Length < 3 || args[1] is not { } contract || args[2] is not { } execution) return;
        var id = Int(execution, "OrderId");
        if (!awaitingSubmitFills.TryGetValue(id, out var tracked)) return;
        var order = tracked.Command.Order;
        var expectedSide = order.Side == OrderSide.Buy ? "BOT" : "SLD";
        if (Int(execution, "ClientId") != options.ClientId ||
            Text(execution, "AcctNumber") != options.AccountId ||
            Text(execution, "OrderRef") != tracked.Command.IdempotencyKey ||
            string.IsNullOrWhiteSpace(Text(execution, "ExecId")) ||
            Int(contract, "ConId") != tracked.Instrument.BrokerInstrumentId ||
            Text(contract, "SecType") != SecurityType(tracked.Instrument) ||
            Text(contract, "Currency") != tracked.Instrument.Currency ||
            Text(execution, "Side") != expectedSide) return;
        if (Number(api.Get(execution, "Shares")) is { } shares && shares > 0m &&
            shares <= order.Quantity &&
            Number(api.Get(execution, "Price")) is { } price && price > 0m)
            confirmedSubmitFills.Add(id);
    }
    /// <summary>Bounded security types implemented by the native adapter.</summary>
    public IReadOnlyList<string> SupportedAssetTypes => ExecutionInstrumentCapabilities.SupportedAssetTypes(Provider);

    /// <summary>
    /// Maps the adapter's asset types to native security types. Any other type throws an
    /// InstrumentMapping error.
    /// </summary>
    private static string SecurityType(ExecutionInstrument instrument) => instrument.AssetType switch
    {
        "Stock" => "STK",
        "FxSpot" => "CASH",
        "CfdOnStock" => "CFD",
        "ContractFutures" => "FUT",
        _ => throw new ExecutionException("InstrumentMapping", "Choose Stock, FX Spot, CFD on Stock or dated Futures for the IBKR socket connection.")
    };
    /// <summary>
    /// Builds a native contract from the mapped instrument. Without an exchange, FX defaults to
    /// IDEALPRO and everything else to SMART.
    /// </summary>
    private object NativeContract(ExecutionInstrument instrument) => api.Create("Contract", new (string, object)[]
    {
        ("ConId", instrument.BrokerInstrumentId), ("SecType", SecurityType(instrument)),
        ("Symbol", instrument.BrokerSymbol ?? ""), ("Currency", instrument.Currency),
        ("Exchange", instrument.Exchange ?? (instrument.AssetType == "FxSpot" ? "IDEALPRO" : "SMART"))
    });

    /// <summary>
    /// FX must use IDEALPRO and has no expiry. With an exact id, the detail must be FxSpot and, if
    /// a currency is given, match its quote currency. Otherwise the query is normalized, so
    /// "eur/usd", "EUR.USD" and "EUR-USD" all become EURUSD, and "EUR" with Currency USD also
    /// becomes EURUSD.
    /// </summary>
    private async Task<InstrumentSearchResult[]> SearchFx(InstrumentSearchRequest request, CancellationToken token)
    {
        var exchange = string.IsNullOrWhiteSpace(request.Exchange) ? "IDEALPRO" : request.Exchange.Trim().ToUpperInvariant();
        if (exchange != "IDEALPRO" || !string.IsNullOrWhiteSpace(request.Expiry))
            throw new ExecutionException("InstrumentDiscovery", "FX Spot uses IDEALPRO and has no expiry.");
        if (request.BrokerInstrumentId is > 0)
        {
            var detail = await ContractDetails(request.BrokerInstrumentId.Value, exchange, token);
            var instrument = ResolveDetail(detail);
            if (instrument.AssetType != "FxSpot" ||
                !string.IsNullOrWhiteSpace(request.Currency) && request.Currency.Trim().ToUpperInvariant() != instrument.Currency)
                throw new ExecutionException("InstrumentDiscovery", "The exact broker ID does not match the requested FX pair and quote currency.");
            return [FxResult(instrument with { Exchange = exchange })];
        }
        var pair = request.Query.Trim().ToUpperInvariant().Replace("/", "").Replace(".", "").Replace("-", "");
        var quoteFilter = request.Currency?.Trim().ToUpperInvariant();
        if (pair.Length == 3 && AccountCurrencyEvidence.IsCurrency(quoteFilter)) pair += quoteFilter;
        // Requires six letters forming two distinct currencies. A currency filter must equal the
        // quote half.
        if (pair.Length != 6 || !AccountCurrencyEvidence.IsCurrency(pair[..3]) ||
            !AccountCurrencyEvidence.IsCurrency(pair[3..]) || pair[..3] == pair[3..] ||
            (!string.IsNullOrWhiteSpace(quoteFilter) && quoteFilter != pair[3..]))
            throw new ExecutionException("InstrumentDiscovery",
                "Enter an FX pair such as EUR/USD or EURUSD, or enter EUR with Currency USD. The currency filter is the quote currency.");
        var description = api.Create("Contract", new (string, object)[]
            {("Symbol", pair[..3]), ("SecType", "CASH"), ("Currency", pair[3..]), ("Exchange", exchange)});
        var rows = await Request("reqContractDetails", [description], token);
        return [.. rows.Select(row => ResolveDetail(row[1]))
            .Where(i => i.AssetType == "FxSpot" && i.BaseCurrency == pair[..3] && i.Currency == pair[3..])
            .Select(i => FxResult(i with { Exchange = exchange })).DistinctBy(i => i.BrokerInstrumentId).Take(request.MaximumResults)];
    }

    /// <summary>
    /// The display name joins base and quote currency, for example "EUR/USD · FX Spot". FX results
    /// carry no expiry.
    /// </summary>
    private static InstrumentSearchResult FxResult(ExecutionInstrument instrument) => new(
        instrument.BrokerInstrumentId, "FxSpot", instrument.Symbol,
        instrument.BaseCurrency + "/" + instrument.Currency + " · FX Spot", instrument.Currency, instrument.Exchange, null);
    /// <summary>One exact contract's bounded native historical bars with explicit price basis.</summary>
    public async Task<BrokerHistoricalBars> GetHistoricalBarsAsync(BrokerHistoricalBarsRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation, the instrument lookup and the price-basis default happen before historyGate
        // is taken. FX defaults to Bid and rejects any other basis, while other instruments
        // default to LastTraded. A cached result for an equal request under the same connection
        // object is reused for up to 15 seconds, and its bar array is copied so callers cannot
        // change the cache.
        BrokerHistoricalBarsValidation.Request(request);
        Healthy();
        var selected = Selected;
        var instrument = selected.Instruments.SingleOrDefault(i => i.Symbol == request.Symbol) ??
            throw new ExecutionException("HistoryInstrument", "Choose a mapped IBKR stock or FX pair before loading history.");
        var basis = request.PriceBasis ?? (instrument.AssetType == "FxSpot" ?
            BrokerHistoricalPriceBasis.Bid : BrokerHistoricalPriceBasis.LastTraded);
        if (instrument.AssetType == "FxSpot" && basis != BrokerHistoricalPriceBasis.Bid)
            throw new ExecutionException("HistoryRequest",
                "IBKR FX history uses Bid bars. Last-traded bars are unavailable for FX Spot.");
        await historyGate.WaitAsync(cancellationToken);
        int? id = null;
        var requestCompleted = false;
        try
        {
            Healthy();
            // CheckHistoryConnection runs before, between and after the awaits, so bars are never
            // attributed to a selection that changed in the meantime.
            CheckHistoryConnection(selected);
            var captured = clock.GetUtcNow();
            if (historyCache.TryGetValue(request, out var cached) && ReferenceEquals(cached.Connection, selected) &&
                captured - cached.Result.CapturedUtc < TimeSpan.FromSeconds(15))
                return cached.Result with { Bars = [.. cached.Result.Bars] };
            object detail;
            lock (sync)
                detail = details.GetValueOrDefault(instrument.BrokerInstrumentId) ??
                    throw new ExecutionException("HistoryInstrument", "Resolve the IBKR contract before loading history.");
            var contract = NativeContract(instrument);
            string? source = null;
            if (instrument.AssetType == "CfdOnStock")
            {
                // History uses the verified stock underlying and its exchange
                // clock instead of candles built from CFD timestamps. CFD
                // quotes and orders still use the selected CFD contract.
                var underlyingId = Int(detail, "UnderConId");
                if (underlyingId <= 0) throw new ExecutionException("HistoryInstrument",
                    "IBKR did not supply the stock CFD's underlying contract ID. Resolve the CFD again before refreshing history.");
                if (!historyUnderlyings.TryGetValue(underlyingId, out var underlying) ||
                    !ReferenceEquals(underlying.Connection, selected))
                {
                    // The underlying must be a stock in the CFD's trading currency. It is cached
                    // per connection object, so a changed selection forces it to be resolved
                    // again.
                    var stock = await HistoryUnderlying(underlyingId, cancellationToken);
                    CheckHistoryConnection(selected);
                    var stockContract = api.Get(stock, "Contract")!;
                    if (Text(stockContract, "SecType") != "STK" ||
                        Text(stockContract, "Currency") != instrument.Currency)
                        throw new ExecutionException("HistoryInstrument",
                            "The CFD history underlying is not a stock in the selected contract currency.");
                    if (historyUnderlyings.Count >= 32) historyUnderlyings.Clear();
                    historyUnderlyings[underlyingId] = underlying = (selected, stock);
                }
                detail = underlying.Detail;
                var stockContractForChart = api.Get(detail, "Contract")!;
                contract = api.Create("Contract", new (string, object)[]
                {
                    ("ConId", underlyingId), ("SecType", "STK"),
                    ("Currency", instrument.Currency), ("Exchange", "SMART")
                });
                source = "Underlying stock " + Text(stockContractForChart, "Symbol") +
                    " (conid " + underlyingId + "). CFD orders still use the selected CFD contract.";
            }
            // The exchange time zone comes from the instrument's detail, or from the underlying's
            // detail for a CFD. ParseHistoryBar uses it to place daily, weekly and monthly bars.
            var zone = IbkrExchangeTimeZone.Resolve(Text(detail, "TimeZoneId"));
            var window = HistoryWindow(request);
            var capture = new Capture();
            id = Interlocked.Decrement(ref nextRequest);
            lock (sync) histories.Add(id.Value, capture);
            cancellationToken.ThrowIfCancellationRequested();
            // Asks for TRADES or BID bars over the computed window. The regular-hours flag is 1
            // only when the basis was defaulted for a non-FX instrument. Date format 2 produces
            // the epoch-second intraday times that ParseHistoryBar expects, and no live update
            // stream is requested.
            api.Call("reqHistoricalData", [id.Value, contract, "", window.Duration, window.BarSize,
                basis == BrokerHistoricalPriceBasis.Bid ? "BID" : "TRADES",
                request.PriceBasis is not null || instrument.AssetType == "FxSpot" ? 0 : 1, 2, false, null]);
            // Unlike Wait, a timeout here does not fault the socket. Only the chart fails, and the
            // finally block cancels the native request.
            try { await capture.Done.Task.WaitAsync(TimeSpan.FromMilliseconds(options.TimeoutMilliseconds), cancellationToken); }
            catch (TimeoutException) { throw new ExecutionException("HistoryTimeout",
                "IBKR did not finish chart history before the deadline. Refresh history later; the execution connection is unchanged."); }
            // Once the end callback has arrived, the finally block does not send
            // cancelHistoricalData.
            requestCompleted = true;
            Healthy(); CheckHistoryConnection(selected); cancellationToken.ThrowIfCancellationRequested();
            object[][] rows;
            lock (sync) rows = [.. capture.Rows];
            // Bars are sorted by open time, and any two bars with the same open time reject the
            // whole response.
            var parsed = rows.Select(row => ParseHistoryBar(row[1], request.Period, zone, captured)).OrderBy(b => b.OpenUtc).ToArray();
            if (parsed.Select(b => b.OpenUtc).Distinct().Count() != parsed.Length) throw HistoryInvalid();
            // Keeps the newest Count bars. A bar is partial when its end is later than the capture
            // time minus the reported delay. With a 15-minute delay and a capture at 10:00, a bar
            // ending at 9:50 counts as partial because 9:50 is later than 9:45.
            var result = new BrokerHistoricalBars(request.Symbol, request.Period, basis,
                [.. parsed.TakeLast(request.Count).Select(b => b with { IsPartial = b.EndUtc > captured.AddMinutes(-(capture.HistoryDelay ?? 0)) })], captured,
                capture.HistoryDelay) { SourceDescription = source };
            // The cache is cleared completely at 16 entries, then holds the fresh result.
            if (historyCache.Count >= 16) historyCache.Clear();
            historyCache[request] = (selected, result);
            return result with { Bars = [.. result.Bars] };
        }
        catch (OperationCanceledException) { throw; }
        catch (ExecutionException) { throw; }
        catch { throw HistoryInvalid(); }
        finally { if (id.HasValue) { lock (sync) histories.Remove(id.Value); if (!requestCompleted && api.IsConnected) { try { api.Call("cancelHistoricalData", [id.Value]); } catch { } } } historyGate.Release(); }
    }
    /// <summary>
    /// Like Request, but a timeout raises HistoryTimeout without faulting the socket. Exactly one
    /// returned detail must carry the requested conid.
    /// </summary>
    private async Task<object> HistoryUnderlying(int conid, CancellationToken token)
    {
        var id = Interlocked.Decrement(ref nextRequest);
        var capture = new Capture();
        lock (sync) requests.Add(id, capture);
        try
        {
            token.ThrowIfCancellationRequested();
            api.Call("reqContractDetails", [id, api.Create("Contract", new (string, object)[]
            {
                ("ConId", conid), ("Exchange", "SMART")
            })]);
            try { await capture.Done.Task.WaitAsync(TimeSpan.FromMilliseconds(options.TimeoutMilliseconds), token); }
            catch (TimeoutException) { throw new ExecutionException("HistoryTimeout",
                "IBKR did not resolve the CFD history underlying before the deadline. Refresh history later; the execution connection is unchanged."); }
            object[][] rows;
            lock (sync) rows = [.. capture.Rows];
            var matches = rows.Select(row => row[1]).Where(detail => Int(api.Get(detail, "Contract")!, "ConId") == conid).ToArray();
            if (matches.Length != 1) throw new ExecutionException("HistoryInstrument", "IBKR did not return one exact stock underlying for the CFD chart.");
            return matches[0];
        }
        finally { lock (sync) requests.Remove(id); }
    }
    /// <summary>
    /// Compares by reference, so any reconnect or instrument reconfiguration, which creates a new
    /// record, invalidates a chart in progress.
    /// </summary>
    private void CheckHistoryConnection(ExecutionConnection selected)
    {
        if (!ReferenceEquals(connection, selected))
            throw new ExecutionException("HistoryState", "The IBKR account or instrument selection changed. Refresh history for the current selection.");
    }
    /// <summary>
    /// Ignores ids that are not pending charts. A row with the wrong shape, a null bar, or more
    /// than 5000 rows faults only that chart with HistoryInvalid.
    /// </summary>
    private void HandleHistory(string name, object[] args)
    {
        if (args.Length == 0 || args[0] is not int id || !histories.TryGetValue(id, out var capture)) return;
        try
        {
            if (name == "historicalDataEnd") capture.Done.TrySetResult(true);
            else if (args.Length != 2 || args[1] is null || capture.Rows.Count >= 5000)
                capture.Done.TrySetException(HistoryInvalid());
            else capture.Rows.Add(args);
        }
        catch { capture.Done.TrySetException(HistoryInvalid()); }
    }
    /// <summary>
    /// Intraday windows are in days: ceil(Count × Horizon(period) / 300 × 1.5) + 3, capped at 3,
    /// 14, 45, 90 or 180 days by bar size. Daily, weekly and monthly windows are in years with a
    /// minimum of 1. For example, 500 daily bars give ceil(500 × 1.6 / 365) = 3 Y, 120 weekly bars
    /// give ceil(2.4) = 3 Y, and 30 monthly bars give ceil(2.5) = 3 Y.
    /// </summary>
    private static (string BarSize, string Duration) HistoryWindow(BrokerHistoricalBarsRequest request)
    {
        var horizon = (int)Math.Ceiling(request.Count * BrokerHistoricalBarsValidation.Horizon(request.Period) / 300d * 1.5) + 3;
        return request.Period switch
        {
            BrokerChartPeriod.Minute1 => ("1 min", Math.Min(horizon, 3) + " D"),
            BrokerChartPeriod.Minute5 => ("5 mins", Math.Min(horizon, 14) + " D"),
            BrokerChartPeriod.Minute15 => ("15 mins", Math.Min(horizon, 45) + " D"),
            BrokerChartPeriod.Minute30 => ("30 mins", Math.Min(horizon, 90) + " D"),
            BrokerChartPeriod.Hour1 => ("1 hour", Math.Min(horizon, 180) + " D"),
            BrokerChartPeriod.Daily => ("1 day", Math.Max(1, (int)Math.Ceiling(request.Count * 1.6 / 365d)) + " Y"),
            BrokerChartPeriod.Weekly => ("1 week", Math.Max(1, (int)Math.Ceiling(request.Count / 50d)) + " Y"),
            BrokerChartPeriod.Monthly => ("1 month", Math.Max(1, (int)Math.Ceiling(request.Count / 12d)) + " Y"),
            _ => throw HistoryInvalid()
        };
    }
    /// <summary>
    /// Daily, weekly and monthly times are yyyyMMdd dates at exchange-local midnight, and a bar
    /// ends one day, week or month later. A local time that the zone marks invalid or ambiguous is
    /// rejected rather than guessed. Intraday times are unsigned epoch seconds, and their end comes
    /// from BrokerHistoricalBarsValidation.End.
    /// </summary>
    private BrokerHistoricalBar ParseHistoryBar(object row, BrokerChartPeriod period, TimeZoneInfo zone, DateTimeOffset captured)
    {
        var raw = Text(row, "Time");
        DateTimeOffset open, end;
        if (period is BrokerChartPeriod.Daily or BrokerChartPeriod.Weekly or BrokerChartPeriod.Monthly)
        {
            if (!DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                throw HistoryInvalid();
            var next = period switch { BrokerChartPeriod.Weekly => local.AddDays(7), BrokerChartPeriod.Monthly => local.AddMonths(1), _ => local.AddDays(1) };
            if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local) || zone.IsInvalidTime(next) || zone.IsAmbiguousTime(next)) throw HistoryInvalid();
            open = new(TimeZoneInfo.ConvertTimeToUtc(local, zone));
            end = new(TimeZoneInfo.ConvertTimeToUtc(next, zone));
        }
        else
        {
            if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)) throw HistoryInvalid();
            open = DateTimeOffset.FromUnixTimeSeconds(seconds);
            end = BrokerHistoricalBarsValidation.End(open, period);
        }
        var o = Required(row, "Open"); var h = Required(row, "High"); var l = Required(row, "Low"); var c = Required(row, "Close");
        var volume = Number(api.Get(row, "Volume")); if (volume < 0m) volume = null;
        // Rejects bars that open after the capture time or before the Unix epoch, end no later
        // than they open, or have a non-positive low or an open or close outside the low-to-high
        // range. A negative volume becomes unknown instead.
        if (open > captured || open < DateTimeOffset.UnixEpoch || end <= open || l <= 0m || h < l || o < l || o > h || c < l || c > h) throw HistoryInvalid();
        return new(open, end, o, h, l, c, end > captured, volume);
    }
    private static ExecutionException HistoryInvalid() => new("HistoryResponse",
        "IBKR returned incomplete or inconsistent chart bars. No missing prices or candles were assumed.");
    /// <summary>
    /// Maps chart error codes to HistoryUnavailable messages. Unlisted codes keep their number in
    /// the message.
    /// </summary>
    private static ExecutionException HistoryError(int code) => new("HistoryUnavailable", code switch
    {
        162 or 165 => "IBKR historical data service could not supply this request (code " + code + "). Check the gateway's historical-data message for permissions, unavailable data or pacing, then refresh later.",
        354 or 10090 or 10167 => "IBKR has not granted market-data access for this chart. Check this instrument's market-data subscription and API permissions.",
        2127 => "IBKR requires the underlying stock for this CFD history. Resolve the CFD contract again and refresh history.",
        200 => "IBKR could not resolve the historical chart contract. Review the selected instrument and exchange.",
        _ => "IBKR chart history failed with API code " + code + ". Review the gateway's historical-data messages. The execution connection is unchanged."
    });
    /// <summary>
    /// A blank exchange is sent as an empty string. Any count of conid matches other than exactly
    /// one throws, so an ambiguous or unresolved id never maps silently.
    /// </summary>
    private async Task<object> ContractDetails(int conid, string? exchange, CancellationToken token)
    {
        var description = api.Create("Contract", new (string, object)[]
            {("ConId", conid), ("Exchange", string.IsNullOrWhiteSpace(exchange) ? "" : exchange!)});
        var exact = (await Request("reqContractDetails", [description], token)).Select(r => r[1])
            .Where(d => Int(api.Get(d, "Contract")!, "ConId") == conid).ToArray();
        if (exact.Length != 1) throw Invalid("IBKR did not return one exact contract. Resolve a unique conid and exchange.");
        return exact[0];
    }
    /// <summary>
    /// Each configured instrument must match the broker's resolution in asset type, currency, tick
    /// size, quantity step, multiplier and expiry. FX, futures and CFDs must also match broker
    /// symbol and minimum quantity, and FX must additionally match base currency and use IDEALPRO.
    /// Details are stored as each instrument passes, while verifiedPriceInstruments is replaced
    /// only after every instrument has passed.
    /// </summary>
    private async Task VerifyInstruments(ExecutionInstrument[] instruments, CancellationToken token)
    {
        var verified = new Dictionary<string, ExecutionInstrument>(StringComparer.Ordinal);
        foreach (var instrument in instruments)
        {
            var detail = await ContractDetails(instrument.BrokerInstrumentId, instrument.Exchange, token);
            var resolved = await ResolvePriceRules(detail, instrument.Exchange, token);
            if (instrument.AssetType != resolved.AssetType || instrument.Currency != resolved.Currency ||
                (instrument.AssetType == "FxSpot" &&
                 (instrument.BaseCurrency != resolved.BaseCurrency || instrument.BrokerSymbol != resolved.BrokerSymbol ||
                  instrument.MinimumQuantity != resolved.MinimumQuantity || instrument.Exchange != "IDEALPRO")) ||
                instrument.PriceTickSize != resolved.PriceTickSize || instrument.QuantityStep != resolved.QuantityStep ||
                instrument.ContractMultiplier != resolved.ContractMultiplier || instrument.ContractExpiry != resolved.ContractExpiry ||
                ((instrument.AssetType == "ContractFutures" ||
                  instrument.AssetType == "CfdOnStock") &&
                 (instrument.BrokerSymbol != resolved.BrokerSymbol || instrument.MinimumQuantity != resolved.MinimumQuantity)))
                throw new ExecutionException("InstrumentMapping",
                    "Resolve the exact contract, expiry, multiplier, trading currency and price/quantity rules before applying it.");
            lock (sync)
            {
                details[instrument.BrokerInstrumentId] = detail;
                verified[instrument.Symbol] = instrument with { PriceTickBands = resolved.PriceTickBands };
            }
        }
        lock (sync)
        {
            verifiedPriceInstruments.Clear();
            foreach (var pair in verified) verifiedPriceInstruments.Add(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Accepts STK, CASH, FUT, and CFD only when the caller has verified a stock underlying. The
    /// tick, size increment and minimum size must be positive, the conid must be positive and the
    /// currency must have three letters. A stock increment below 1, such as 0.0001, is raised to 1,
    /// and a stock minimum quantity is at least 1. Futures increments and minimums must be whole
    /// numbers.
    /// </summary>
    private ExecutionInstrument ResolveDetail(object detail, bool stockCfdVerified = false)
    {
        const int SmartStockLotQuantity = 1;
        var contract = api.Get(detail, "Contract")!;
        var securityType = Text(contract, "SecType");
        var fx = securityType == "CASH";
        var future = securityType == "FUT";
        var cfd = securityType == "CFD";
        if ((securityType != "STK" && !fx && !cfd && !future) || (cfd && !stockCfdVerified))
            throw new ExecutionException("InstrumentDiscovery",
                "Choose Stock, FX Spot, CFD on Stock or a dated Futures contract. Continuous futures and other CFD underlyings are not supported.");
        var conid = Int(contract, "ConId"); var symbol = Text(contract, "Symbol");
        var tradingCurrency = Text(contract, "Currency");
        ExecutionProtocol.Text(symbol, 128);
        var tick = Required(detail, "MinTick");
        var increment = Number(api.Get(detail, "SizeIncrement"));
        var minimum = Number(api.Get(detail, "MinSize"));
        if (conid <= 0 || tick <= 0m || tradingCurrency.Length != 3 ||
            increment is not > 0m || minimum is not > 0m)
            throw new ExecutionException("InstrumentDiscovery",
                "IBKR did not return complete price and quantity rules. Update the official API/gateway and resolve the contract again.");
        if (securityType == "STK" && increment < SmartStockLotQuantity)
        {
            increment = SmartStockLotQuantity;
        }
        if (future && (increment % decimal.One != 0m || minimum % decimal.One != 0m))
            throw new ExecutionException("InstrumentDiscovery",
                "Futures require whole-contract quantity rules.");
        // The multiplier is read only for futures and CFDs; a CFD with a blank multiplier uses 1.
        // All other types use 1.
        var multiplier = future || cfd ? Number(api.Get(contract, "Multiplier")) : decimal.One;
        if (cfd && string.IsNullOrWhiteSpace(Text(contract, "Multiplier"))) multiplier = decimal.One;
        if (multiplier is null or <= 0m)
            throw new ExecutionException("InstrumentDiscovery", "IBKR did not return a positive contract multiplier.");
        string? expiry = null;
        if (future)
        {
            // RealExpirationDate is preferred. Otherwise the first space-separated token of
            // LastTradeDateOrContractMonth is used, and it must be a full yyyyMMdd date, so
            // month-only values are rejected.
            var rawExpiry = Text(detail, "RealExpirationDate");
            if (rawExpiry.Length == 0) rawExpiry = Text(contract, "LastTradeDateOrContractMonth").Split(' ')[0];
            if (!DateOnly.TryParseExact(rawExpiry, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDate))
                throw new ExecutionException("InstrumentDiscovery", "IBKR did not return an exact futures expiry date. Resolve a dated contract, not a continuous future.");
            expiry = expiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        if (fx)
        {
            if (!AccountCurrencyEvidence.IsCurrency(symbol) || !AccountCurrencyEvidence.IsCurrency(tradingCurrency) ||
                symbol == tradingCurrency || Text(contract, "Exchange") != "IDEALPRO")
                throw new ExecutionException("InstrumentDiscovery", "IBKR did not return distinct base and quote currencies for the FX pair.");
        }
        var localSymbol = future ? Text(contract, "LocalSymbol") : null;
        // The mapping identifier is the concatenated pair for FX (EURUSD), the local symbol with
        // spaces turned into underscores for futures, and the plain symbol otherwise.
        var mappingIdentifier = fx ? symbol + tradingCurrency :
            future && localSymbol is { Length: > 0 } ? localSymbol.Replace(" ", "_") : symbol;
        var assetType = fx ? "FxSpot" :
            future ? "ContractFutures" :
            cfd ? "CfdOnStock" : "Stock";
        var instrument = new ExecutionInstrument(mappingIdentifier, conid, assetType, tick, increment.Value,
            multiplier.Value, IbkrExchangeTimeZone.Resolve(Text(detail, "TimeZoneId")).Id)
        {
            Currency = tradingCurrency,
            BaseCurrency = fx ? symbol : null,
            BrokerSymbol = symbol,
            Exchange = fx ? "IDEALPRO" : Text(contract, "Exchange"),
            InstrumentName = Text(detail, "LongName") is { Length: > 0 } name ? name : fx ? symbol + "/" + tradingCurrency : symbol,
            MinimumQuantity = securityType == "STK" ? Math.Max(decimal.One, minimum.Value) : minimum.Value,
            ContractExpiry = expiry
        };
        return instrument;
    }

    /// <summary>
    /// Discovery calls must name this socket's provider, account and environment, and pass an empty
    /// credential.
    /// </summary>
    private void CheckContext(ExecutionDiscoveryContext context, string credential)
    {
        if (context.Provider != Provider || context.AccountKey != options.AccountId ||
            context.Environment != options.Environment || credential.Length != 0)
            throw new ExecutionException("IbkrContext",
                "Instrument discovery must use this exact signed-in socket account and environment.");
    }
    /// <summary>Initiates a native IBKR exact-account discovery operation after validating context on this socket.</summary>
    public async Task<InstrumentSearchResult[]> SearchAsync(ExecutionDiscoveryContext context, string credential,
        InstrumentSearchRequest request, CancellationToken cancellationToken = default)
    {
        // FX, CFD and futures searches go to their own handlers. A stock search either resolves an
        // exact id, which must be a Stock, or runs reqMatchingSymbols and keeps STK descriptions
        // that match any currency filter. Results are labelled with the requested exchange, or
        // SMART when none is given, de-duplicated by id and limited to MaximumResults, which must
        // be between 1 and 100.
        await gate.WaitAsync(cancellationToken);
        try
        {
            CheckContext(context, credential);
            await EnsureConnected(cancellationToken);
            if (request.AssetType is not ("Stock" or "FxSpot" or "CfdOnStock" or "ContractFutures") ||
                request.MaximumResults is < 1 or > 100) throw new ExecutionException("InstrumentDiscovery",
                "Choose a supported IBKR product and a result limit from 1 to 100.");
            if (request.AssetType == "FxSpot") return await SearchFx(request, cancellationToken);
            if (request.AssetType is "CfdOnStock" or "ContractFutures")
                return await SearchDerivative(request, cancellationToken);
            if (!string.IsNullOrWhiteSpace(request.Expiry))
                throw new ExecutionException("InstrumentDiscovery", "Stocks have no expiry. Clear the expiry filter.");
            if (request.BrokerInstrumentId is > 0)
            {
                var exactDetail = await ContractDetails(request.BrokerInstrumentId.Value, request.Exchange, cancellationToken);
                var exact = ResolveDetail(exactDetail);
                if (exact.AssetType != "Stock")
                    throw new ExecutionException("InstrumentDiscovery", "This broker ID is not a Stock contract. Select the matching product type.");
                return [new(exact.BrokerInstrumentId, "Stock", exact.Symbol, exact.InstrumentName ?? exact.Symbol, exact.Currency, exact.Exchange, null)];
            }
            var query = request.Query.Trim();
            ExecutionProtocol.Text(query, 128);
            var matches = await Request("reqMatchingSymbols", [query], cancellationToken);
            var found = new List<InstrumentSearchResult>();
            foreach (var row in matches)
                foreach (var description in (Array)row[1])
                {
                    var contract = api.Get(description, "Contract")!;
                    if (Text(contract, "SecType") != "STK") continue;
                    var currency = Text(contract, "Currency");
                    var exchange = Text(contract, "PrimaryExch");
                    if (!string.IsNullOrWhiteSpace(request.Currency) && request.Currency != currency) continue;
                    // A SMART filter admits every primary exchange. Any other filter must equal
                    // the description's primary exchange.
                    if (!string.IsNullOrWhiteSpace(request.Exchange) && request.Exchange != exchange && request.Exchange != "SMART") continue;
                    var symbol = Text(contract, "Symbol");
                    found.Add(new(Int(contract, "ConId"), "Stock", symbol,
                        Text(contract, "Description") is { Length: > 0 } name ? name : symbol, currency,
                        string.IsNullOrWhiteSpace(request.Exchange) ? "SMART" : request.Exchange, null));
                }
            return [.. found.DistinctBy(x => x.BrokerInstrumentId).Take(request.MaximumResults)];
        }
        finally { gate.Release(); }
    }

    /// <summary>Initiates a native IBKR exact-account discovery operation after validating context on this socket.</summary>
    public async Task<ExecutionInstrument> ResolveAsync(ExecutionDiscoveryContext context, string credential,
        InstrumentSearchResult selection, CancellationToken cancellationToken = default)
    {
        // Resolves the selection again by exact id and exchange, including its price rules. The
        // result must match the selected product type, any given currency and expiry, and for FX
        // also the pair symbol, otherwise the caller must search again.
        await gate.WaitAsync(cancellationToken);
        try
        {
            CheckContext(context, credential);
            await EnsureConnected(cancellationToken);
            var detail = await ContractDetails(selection.BrokerInstrumentId, selection.Exchange, cancellationToken);
            var resolved = await ResolvePriceRules(detail, selection.Exchange, cancellationToken);
            if (resolved.AssetType != selection.AssetType ||
                selection.Currency is { Length: > 0 } currency && resolved.Currency != currency ||
                resolved.AssetType == "FxSpot" &&
                    resolved.Symbol != selection.Symbol ||
                selection.Expiry is { Length: > 0 } expiry && resolved.ContractExpiry != expiry)
                throw new ExecutionException("InstrumentDiscovery",
                    "The resolved contract does not match the selected product, currency or FX pair. Search again.");
            return resolved;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns true only when the current exchange-local time falls inside a LiquidHours range.
    /// Sessions ending in CLOSED are skipped. A bound without a colon is joined to the session's
    /// first eight characters, so a bare 0930-1600 range becomes that day's 0930 to 1600. An
    /// unknown time zone or bad text yields false rather than an error.
    /// </summary>
    private bool LiquidNow(object detail)
    {
        try
        {
            var zone = IbkrExchangeTimeZone.Resolve(Text(detail, "TimeZoneId"));
            var now = TimeZoneInfo.ConvertTime(clock.GetUtcNow(), zone).DateTime;
            foreach (var session in Text(detail, "LiquidHours").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (session.EndsWith("CLOSED", StringComparison.Ordinal)) continue;
                foreach (var range in session.Split(','))
                {
                    var bounds = range.Split('-');
                    if (bounds.Length != 2 || session.Length < 9) continue;
                    var day = session[..8];
                    var start = bounds[0].Contains(':') ? bounds[0] : day + ":" + bounds[0];
                    var end = bounds[1].Contains(':') ? bounds[1] : day + ":" + bounds[1];
                    if (DateTime.TryParseExact(start, "yyyyMMdd:HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var open) &&
                        DateTime.TryParseExact(end, "yyyyMMdd:HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var close) &&
                        now >= open && now < close) return true;
                }
            }
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { }
        return false;
    }

    /// <summary>
    /// Returns the connection's instruments in order, swapping in the verified copy with broker
    /// tick bands where one exists. The band arrays are copied so callers cannot change the stored
    /// ones.
    /// </summary>
    public ExecutionInstrument[] GetVerifiedPriceInstruments()
    {
        lock (sync)
            return [.. (connection?.Instruments ?? Array.Empty<ExecutionInstrument>())
                .Select(i => verifiedPriceInstruments.GetValueOrDefault(i.Symbol, i))
                .Select(i => i with { PriceTickBands = i.PriceTickBands?.ToArray() })];
    }

    /// <summary>
    /// When no exchange is requested, FX uses IDEALPRO, futures keep their own exchange and
    /// everything else uses SMART. Without MarketRuleIds the instrument has no tick bands.
    /// Otherwise MarketRuleIds and ValidExchanges are parallel lists, so the exchange's position
    /// selects its rule, and a missing exchange or unequal list lengths throw.
    /// </summary>
    private async Task<ExecutionInstrument> ResolvePriceRules(object detail, string? requestedExchange, CancellationToken token)
    {
        var instrument = await ResolveProductDetail(detail, token);
        var exchange = string.IsNullOrWhiteSpace(requestedExchange)
            ? instrument.AssetType == "FxSpot" ? "IDEALPRO" : instrument.AssetType == "ContractFutures" ? instrument.Exchange : "SMART"
            : requestedExchange;
        instrument = instrument with { Exchange = exchange };
        var ruleIds = Text(detail, "MarketRuleIds");
        if (string.IsNullOrWhiteSpace(ruleIds)) return instrument;
        var exchanges = Text(detail, "ValidExchanges").Split(',', StringSplitOptions.TrimEntries);
        var rules = ruleIds.Split(',', StringSplitOptions.TrimEntries);
        var index = Array.FindIndex(exchanges, x => x == exchange);
        if (index < 0 || rules.Length != exchanges.Length ||
            !int.TryParse(rules[index], NumberStyles.None, CultureInfo.InvariantCulture, out var ruleId) || ruleId <= 0)
            throw Invalid("IBKR did not identify the price rule for the selected exchange. Resolve the contract and exchange again.");
        var completion = NewCompletion<ExecutionPriceTickBand[]>();
        // The wait does not disconnect on cancellation, and the entry is removed in finally, so a
        // later marketRule callback for this id is ignored.
        lock (sync) marketRuleRequests.Add(ruleId, completion);
        try
        {
            api.Call("reqMarketRule", [ruleId]);
            await Wait(completion.Task, token, false);
            return instrument with { PriceTickBands = await completion.Task };
        }
        finally { lock (sync) marketRuleRequests.Remove(ruleId); }
    }

    /// <summary>
    /// Edges must start at 0, strictly increase, and have positive increments. Each band's upper
    /// bound is the next edge, and the last band extends to decimal.MaxValue and is the only one
    /// not marked exclusive. For edges 0 and 1 with increments 0.0001 and 0.01, the bands are below
    /// 1 at 0.0001, and from 1 upward at 0.01.
    /// </summary>
    private void ReceiveMarketRule(object[] args)
    {
        if (args.Length != 2 || args[0] is not int id || !marketRuleRequests.TryGetValue(id, out var request)) return;
        try
        {
            if (args[1] is not Array increments || increments.Length is < 1 or > 128)
                throw Invalid("IBKR returned an empty or oversized price rule.");
            var values = increments.Cast<object>().Select(x => (Low: Required(x, "LowEdge"), Increment: Required(x, "Increment"))).ToArray();
            if (values[0].Low != 0m || values.Any(x => x.Low < 0m || x.Increment <= 0m) ||
                values.Zip(values.Skip(1)).Any(x => x.First.Low >= x.Second.Low))
                throw Invalid("IBKR returned invalid price-rule boundaries or increments.");
            request.TrySetResult([.. values.Select((x, i) => new ExecutionPriceTickBand(
                i + 1 == values.Length ? decimal.MaxValue : values[i + 1].Low, x.Increment)
            { HighPriceExclusive = i + 1 < values.Length })]);
        }
        catch (Exception exception) { request.TrySetException(exception); }
    }

    /// <summary>
    /// Account value rows follow the updateAccountValue layout behind the prepended name: key,
    /// value, currency, account. For each key the last row in the account currency is preferred,
    /// then the last BASE row. A currency change or a missing NetLiquidation throws. Cash falls
    /// back from TotalCashBalance to TotalCashValue and, when both are missing, is reported as 0
    /// with CashIsKnown false.
    /// </summary>
    private async Task<(BrokerAccount Account, BrokerPosition[] Positions)> ReadAccount(CancellationToken cancellationToken, bool includePositions = true)
    {
        var selected = Selected;
        var rows = await ReadAccountRows(cancellationToken);
        var currency = AccountCurrency(rows);
        var values = rows.Where(r => (string)r[0] == "updateAccountValue" && (string)r[4] == selected.AccountKey).ToArray();
        decimal? Value(string key)
        {
            var raw = values.LastOrDefault(r => (string)r[1] == key && (string)r[3] == currency)
                ?? values.LastOrDefault(r => (string)r[1] == key && (string)r[3] == "BASE");
            return raw is null ? null : Number(raw[2]);
        }
        // Accounts without live market data still have broker-reconciled cash,
        // so missing dependent market-value fields are unavailable rather than
        // manufactured from NetLiquidation.
        if (currency != selected.Currency || Value("NetLiquidation") is not { } net)
            throw new ExecutionException("IbkrAccountCurrency",
                "The IBKR account currency changed or NetLiquidation is unavailable. Disconnect and reconnect to detect the account currency again.");
        var cash = Value("TotalCashBalance") ?? Value("TotalCashValue");
        var account = new BrokerAccount(selected.AccountKey, selected.Currency, cash ?? 0m, net,
            Value("BuyingPower"), Value("RealizedPnL"), null,
            Value("UnrealizedPnL"))
        { CashIsKnown = cash is not null, SettledFunds = Value("SettledCash") };
        var positions = new Dictionary<int, BrokerPosition>();
        // Portfolio rows follow the updatePortfolio layout behind the name, with the account at
        // index 8. Zero positions are skipped, and each remaining contract must map to a
        // configured instrument or the read throws. Index 5 is divided by the multiplier, so 5000
        // with multiplier 100 gives 50. A later row for the same conid replaces the earlier one.
        foreach (var row in rows.Where(r => includePositions && (string)r[0] == "updatePortfolio" && (string)r[8] == selected.AccountKey))
        {
            var contract = row[1];
            var signed = RequiredNumber(row[2]);
            if (signed == 0m) continue;
            var instrument = Mapped(contract);
            positions[instrument.BrokerInstrumentId] = new(instrument.Symbol,
                signed,
                Number(row[5]) / instrument.ContractMultiplier,
                Number(row[3]), Number(row[4]), Number(row[7]), null, Number(row[6]))
            { Currency = instrument.Currency, MarketValueCurrency = instrument.Currency };
        }
        return (account, [.. positions.Values]);
    }

    /// <summary>
    /// Uses the same account read as reconciliation, but disconnects when the caller cancels, so no
    /// half-finished account stream remains on the socket.
    /// </summary>
    public async Task<string> GetAccountCurrencyAsync(ExecutionDiscoveryContext context, string credential,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            CheckContext(context, credential);
            await EnsureConnected(cancellationToken);
            var rows = await ReadAccountRows(cancellationToken);
            return AccountCurrency(rows);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            api.Disconnect();
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// If the finished capture is cleared and its subscription stopped only once Done has
    /// completed, a cancelled wait leaves it in place. The next read then waits on that capture
    /// before stopping the old subscription and starting a new one.
    /// </summary>
    private async Task<object[][]> ReadAccountRows(CancellationToken token)
    {
        Capture? previous;
        lock (sync) previous = accountCapture;
        if (previous is not null)
        {
            // The socket has one active account request, so a new read first
            // completes/clears the previous native subscription and then
            // replaces it. The stale capture cannot be reused by mistake.
            await Wait(previous.Done.Task, token, false);
            api.Call("reqAccountUpdates", [false, options.AccountId]);
        }
        token.ThrowIfCancellationRequested();
        var capture = new Capture();
        lock (sync) accountCapture = capture;
        try
        {
            api.Call("reqAccountUpdates", [true, options.AccountId]);
            await Wait(capture.Done.Task, token, false);
            lock (sync) return [.. capture.Rows];
        }
        finally
        {
            if (capture.Done.Task.IsCompleted)
            {
                lock (sync) accountCapture = null;
                if (api.IsConnected) api.Call("reqAccountUpdates", [false, options.AccountId]);
            }
        }
    }

    /// <summary>
    /// The evidence is the BASE Currency value plus the currency of each non-BASE NetLiquidation
    /// row. USD and USD gives USD, while USD and EUR gives two candidates, and then null is passed
    /// to AccountCurrencyEvidence.Require.
    /// </summary>
    private string AccountCurrency(object[][] rows)
    {
        // Ignore account values belonging to other managed accounts. FX cash is
        // represented once per currency; BASE contains the account valuation.
        var values = rows.Where(r => r.Length == 5 && (string)r[0] == "updateAccountValue" &&
            (string)r[4] == options.AccountId).ToArray();
        var currencies = values.Where(r => (string)r[1] == "Currency" &&
                (string)r[3] == "BASE")
            .Select(r => (string)r[2])
            .Concat(values.Where(r => (string)r[1] == "NetLiquidation" &&
                (string)r[3] != "BASE").Select(r => (string)r[3]))
            .Distinct(StringComparer.Ordinal).ToArray();
        return AccountCurrencyEvidence.Require(currencies.Length == 1 ? currencies[0] : null);
    }

    /// <summary>
    /// A contract maps only when its conid, security type, currency and, for FX, base symbol match
    /// a configured instrument. Otherwise the error names the exposure, with each field restricted
    /// to up to 64 letters, digits, '-', '.', '/' or '_' and anything else shown as "unavailable",
    /// and it carries a supported or unsupported hint.
    /// </summary>
    private ExecutionInstrument Mapped(object contract)
    {
        int conid = Int(contract, "ConId");
        var instrument = Selected.Instruments.SingleOrDefault(i => i.BrokerInstrumentId == conid);
        string Label(string text) => text.Length > 0 && text.Length <= 64 &&
            text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_') ? text : "unavailable";
        if (instrument is null || Text(contract, "SecType") != SecurityType(instrument) || Text(contract, "Currency") != instrument.Currency ||
            instrument.AssetType == "FxSpot" && Text(contract, "Symbol") != instrument.BaseCurrency)
        {
            var securityType = Text(contract, "SecType");
            var typeLabel = securityType switch
            {
                "STK" => "Stock",
                "CASH" => "FX Spot",
                "CFD" => "CFD on Stock",
                "FUT" => "Futures",
                _ => Label(securityType)
            };
            var identity = Label(Text(contract, "Symbol")) + " · " + typeLabel + " · " + Label(Text(contract, "Currency"));
            var supported = securityType is "STK" or "CASH" or "CFD" or "FUT";
            var resolutionGuidance = supported
                ? "In Strategy > Instruments > Find instrument, choose " + typeLabel +
                  " and enter " + conid + " in Exact broker ID. Resolve and apply the contract. " +
                  "Existing account exposures need catalogue mappings even when they are not strategy inputs."
                : "This product is not supported by the IBKR adapter. Review the exposure in TWS; Studio cannot complete reconciliation while it is unrepresented.";
            throw new ExecutionException("InstrumentMapping",
                "IBKR is connected, but reconciliation needs a mapping for an existing account exposure: " +
                identity + " (conid " + conid + "). " + resolutionGuidance) { RequiresInstrumentMapping = true };
        }
        return instrument;
    }
    /// <summary>
    /// These statuses end an order. Any other status, including unknown text, counts as still
    /// working.
    /// </summary>
    private static bool Terminal(string status) => status is "Filled" or "Cancelled" or
        "ApiCancelled" or "Inactive";
    /// <summary>
    /// For client 7 and order 1234 the key is "7:1234". The same string serves as the broker order
    /// id in snapshots and requests.
    /// </summary>
    private static string OrderKey(int clientId, int id) =>
        clientId.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Only BUY or SELL, MKT, LMT, STP or STP LMT, and DAY, GTC or IOC are accepted; anything else
    /// throws. The filled quantity and status come from the latest orderStatus when present. A
    /// filled quantity that is negative or above the order quantity throws. Limit and stop prices
    /// are read only for the order types that use them.
    /// </summary>
    private BrokerOrder ParseOrder(NativeOrder native)
    {
        var order = native.Order;
        var instrument = Mapped(native.Contract);
        var action = Text(order, "Action");
        OrderSide side;
        switch (action)
        {
            case "BUY": side = OrderSide.Buy; break;
            case "SELL": side = OrderSide.Sell; break;
            default: throw Invalid("Unsupported order side in the account.");
        }
        var type = Text(order, "OrderType");
        OrderType mapped;
        switch (type)
        {
            case "MKT": mapped = OrderType.Market; break;
            case "LMT": mapped = OrderType.Limit; break;
            case "STP": mapped = OrderType.Stop; break;
            case "STP LMT": mapped = OrderType.StopLimit; break;
            default: throw Invalid("Unsupported pending order type in the account.");
        }
        var tifText = Text(order, "Tif");
        TimeInForce timeInForce;
        switch (tifText)
        {
            case "DAY": timeInForce = TimeInForce.Day; break;
            case "GTC": timeInForce = TimeInForce.Gtc; break;
            case "IOC": timeInForce = TimeInForce.Ioc; break;
            default: throw Invalid("Unsupported pending order duration in the account.");
        }
        var key = OrderKey(Int(order, "ClientId"), native.Id);
        var status = statuses.GetValueOrDefault(key);
        var filled = status.Filled ?? Number(api.Get(order, "FilledQuantity"));
        var quantity = Required(order, "TotalQuantity");
        if (quantity <= 0m || filled < 0m || filled > quantity)
            throw Invalid("The broker order quantities are inconsistent.");
        var orderReference = Text(order, "OrderRef");
        return new(key, orderReference.Length > 0 ? orderReference : null, instrument.Symbol, side, mapped, quantity,
            filled, mapped is OrderType.Limit or OrderType.StopLimit ? Number(api.Get(order, "LmtPrice")) : null,
            mapped is OrderType.Stop or OrderType.StopLimit ? Number(api.Get(order, "AuxPrice")) : null,
            timeInForce, default, status.Status ?? native.Status);
    }

    /// <summary>
    /// Reconciles with no extra risk symbols and no pending requests.
    /// </summary>
    public Task<BrokerSnapshot> ReconcileAsync(CancellationToken cancellationToken = default) =>
        ReconcileAsync([], cancellationToken);

    public Task<BrokerSnapshot> ReconcileAsync(string[] additionalRiskSymbols, CancellationToken cancellationToken = default) =>
        ReconcileAsync(additionalRiskSymbols, [], cancellationToken);

    /// <summary>
    /// Runs in this order: account and positions, open orders, terminal orders for pending
    /// requests, quote subscriptions for symbols at risk, FX valuation quotes, current prices, then
    /// executions. Any unmapped contract or inconsistent row throws, so no partial snapshot is
    /// returned.
    /// </summary>
    public async Task<BrokerSnapshot> ReconcileAsync(string[] additionalRiskSymbols,
        ExecutionReconciliationRequest[] pendingRequests, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Healthy();
            var selected = Selected;
            var account = await ReadAccount(cancellationToken);
            Capture? previous;
            lock (sync) previous = ordersCapture;
            // The open-order stream has no request id, so a capture left by a cancelled earlier
            // call is waited on before being replaced.
            if (previous is not null) await Wait(previous.Done.Task, cancellationToken, false);
            cancellationToken.ThrowIfCancellationRequested();
            var capture = new Capture();
            lock (sync) ordersCapture = capture;
            object[][] rows;
            try
            {
                api.Call("reqAllOpenOrders", []);
                await Wait(capture.Done.Task, cancellationToken, false);
                lock (sync) rows = [.. capture.Rows];
            }
            finally
            {
                lock (sync) { if (capture.Done.Task.IsCompleted) ordersCapture = null; }
            }
            BrokerOrder[] orders;
            // An order reported more than once keeps its last parsed version.
            lock (sync) orders = [.. rows.Select(r => ParseOrder(new((int)r[0], r[1], r[2], Text(r[3], "Status")))).GroupBy(o => o.BrokerOrderId).Select(g => g.Last())];
            var terminal = await ReadTerminalOrders(pendingRequests, orders, cancellationToken);

            // The quote set covers the extra risk symbols, every held position and every
            // non-terminal open order, as required by ExecutionProtocol.RequiredQuoteSymbols.
            var symbols = ExecutionProtocol.RequiredQuoteSymbols(selected,
                [.. additionalRiskSymbols, .. account.Positions.Select(p => p.Symbol), .. orders.Where(o => !Terminal(o.Status)).Select(o => o.Symbol)]);
            var requested = selected.Instruments.Where(i => symbols.Contains(i.Symbol, StringComparer.Ordinal)).ToArray();
            int[] unused;
            lock (sync)
            {
                // Quote requirements follow the immutable account open-risk
                // assessment. Cancel ended watches so an unrelated subscription
                // cannot occupy a live market-data line.
                unused = [.. quotes.Where(pair => !requested.Any(i => i.BrokerInstrumentId == pair.Value.Conid)).Select(pair => pair.Key)];
                foreach (var stale in unused) quotes.Remove(stale);
            }
            // Cancel calls go out after the lock is released, once the entries have been removed,
            // so late ticks for these ids find no quote.
            foreach (var stale in unused) api.Call("cancelMktData", [stale]);
            // Request every contract that still needs its first quote.
            foreach (var instrument in requested)
            {
                int id;
                lock (sync)
                {
                    // One subscription per conid. An instrument already subscribed, even under a
                    // rerouted request, is not requested again.
                    if (quotes.Values.Any(q => q.Conid == instrument.BrokerInstrumentId)) continue;
                    id = Interlocked.Decrement(ref nextRequest);
                    quotes[id] = new(instrument.BrokerInstrumentId);
                }
                var contract = NativeContract(instrument);
                api.Call("reqMarketDataType", [1]);
                api.Call("reqMktData", [id, contract, "", false, false, null]);
            }
            // Instrument subscriptions must exist before RefreshCurrencyQuotes, which prices only
            // the requested instruments' currencies.
            await RefreshCurrencyQuotes(requested, cancellationToken);
            var prices = new List<BrokerQuote>();
            lock (sync)
            {
                foreach (var q in quotes.Values)
                {
                    var i = selected.Instruments.SingleOrDefault(x => x.BrokerInstrumentId == q.Conid);
                    if (i is null || !symbols.Contains(i.Symbol, StringComparer.Ordinal)) continue;
                    // Only quotes with a positive bid and an ask at or above the bid are reported.
                    // Quotes still waiting for their first ticks are left out of this snapshot.
                    if (q.Bid is not { } b || b <= 0m || q.Ask is not { } a || a < b) continue;
                    prices.Add(WithCurrencyConversion(i, new(i.Symbol, q.Bid.Value, q.Ask.Value,
                        q.BidAt < q.AskAt ? q.BidAt : q.AskAt,
                        q.DataType != 1,
                        !q.Halted && details.TryGetValue(q.Conid, out var detail) && LiquidNow(detail))
                    { BidSize = q.BidSize, AskSize = q.AskSize }));
                }
            }

            object filter = api.Create("ExecutionFilter", new (string, object)[] { ("AcctCode", selected.AccountKey) });
            // Executions are filtered to this account both by the request filter and again per
            // row. Each row must map to a configured instrument. An exec id repeated with
            // identical values collapses into one fill, while a repeat with different values
            // throws.
            var fillRows = await Request("reqExecutions", [filter], cancellationToken);
            var fillMap = new Dictionary<string, BrokerFill>(StringComparer.Ordinal);
            foreach (var row in fillRows)
            {
                var execution = row[2];
                if (Text(execution, "AcctNumber") != selected.AccountKey) continue;
                // Execution time text is parsed with the api's server time and the configured
                // gateway zone.
                var i = Mapped(row[1]); var acknowledged = IbkrExecutionTime.Parse(Text(execution, "Time"), api.ServerTime, options.GatewayTimeZoneId);
                OrderSide side;
                switch (Text(execution, "Side"))
                {
                    case "BOT": side = OrderSide.Buy; break;
                    case "SLD": side = OrderSide.Sell; break;
                    default: throw Invalid("Unsupported execution side.");
                }
                var fill = new BrokerFill(Text(execution, "ExecId"), OrderKey(Int(execution, "ClientId"), Int(execution, "OrderId")), i.Symbol,
                    side, Required(execution, "Shares"), Required(execution, "Price"), null, acknowledged);
                if (fillMap.TryGetValue(fill.FillId, out var existing) && existing != fill) throw Invalid("Conflicting duplicate IBKR execution IDs.");
                fillMap[fill.FillId] = fill;
            }
            // The snapshot includes non-terminal open orders and fills ordered by time.
            return new(account.Account, account.Positions, [.. orders.Where(o => !Terminal(o.Status))],
                [.. fillMap.Values.OrderBy(f => f.TimestampUtc)], [.. prices], clock.GetUtcNow(), true, false,
                "IBKR:TWS rolling execution view")
            {
                // Terminal orders from the open-order snapshot and from ReadTerminalOrders are
                // combined. Because the fetched ones come later, they win for the same key.
                OrderHistory = [.. orders.Where(o => Terminal(o.Status)).Concat(terminal).GroupBy(o => o.BrokerOrderId).Select(g => g.Last())]
            };
        }
        finally { gate.Release(); }
    }

    private async Task<BrokerOrder[]> ReadTerminalOrders(ExecutionReconciliationRequest[] requests, BrokerOrder[] current, CancellationToken token)
    {
        // Native Gateway order callbacks are the confirmed transition. openOrderEnd
        // alone is not definitive because it excludes day-terminal orders, and an
        // orderStatus event by itself lacks enough order/contract context.
        var wanted = requests.Where(r => r.BrokerOrderId is not null).Select(r => r.BrokerOrderId!).ToHashSet(StringComparer.Ordinal);
        var result = new Dictionary<string, BrokerOrder>(StringComparer.Ordinal);
        lock (sync)
        {
            foreach (var pair in knownOrders.Where(p => wanted.Contains(p.Key)))
            {
                var parsed = ParseOrder(pair.Value);
                if (Terminal(parsed.Status)) result[parsed.BrokerOrderId] = parsed;
            }
        }
        // Completed orders are requested only when some wanted id is neither already terminal in
        // knownOrders nor still among the open orders.
        if (wanted.Any(id => !result.ContainsKey(id) && !current.Any(o => o.BrokerOrderId == id)))
        {
            var previous = completedOrdersCapture;
            if (previous is not null) await Wait(previous.Done.Task, token, false);
            token.ThrowIfCancellationRequested();
            var capture = new Capture();
            lock (sync) completedOrdersCapture = capture;
            try
            {
                api.Call("reqCompletedOrders", [false]);
                await Wait(capture.Done.Task, token, false);
                lock (sync)
                {
                    foreach (var row in capture.Rows)
                    {
                        // Here row[1] is read for Account, OrderId, ClientId and OrderRef and
                        // stored as the NativeOrder's Order, while row[0] is stored as its
                        // Contract.
                        var contract = row[1];
                        if (Text(contract, "Account") != Selected.AccountKey) continue;
                        var id = Int(contract, "OrderId"); var clientId = Int(contract, "ClientId");
                        var key = OrderKey(clientId, id);
                        if (id == int.MaxValue || id <= 0 || clientId == int.MaxValue)
                        {
                            // Gateway completed records can omit both native IDs.
                            // One local reference match recovers only our own
                            // order; any duplicate/conflicting identity abstains.
                            var reference = Text(contract, "OrderRef");
                            // When native ids are missing, exactly one distinct pending order id
                            // with the same original submit reference must match. That
                            // "client:order" key is split back into numbers, and a copy of the
                            // order object is stamped with them, so the callback's own object is
                            // never modified.
                            var matches = requests.Where(r => r.OriginalSubmitReference is not null &&
                                r.OriginalSubmitReference == reference && r.BrokerOrderId is not null)
                                .Select(r => r.BrokerOrderId!).Distinct(StringComparer.Ordinal).ToArray();
                            if (matches.Length != 1) continue;
                            var parts = matches[0].Split(':');
                            if (parts.Length != 2 || !int.TryParse(parts[0], out clientId) ||
                                !int.TryParse(parts[1], out id)) continue;
                            key = matches[0];
                            contract = api.Copy(contract);
                            api.Set(contract, "ClientId", clientId);
                            api.Set(contract, "OrderId", id);
                        }
                        // Reject invalid/unset and foreign-client identities.
                        if (id < 0 || id == int.MaxValue || clientId != options.ClientId) continue;
                        // After the client check, only orders that a pending request asked about
                        // are kept.
                        if (!wanted.Contains(key)) continue;
                        var state = Text(row[2], "Status");
                        // The CompletedStatus field is used when Status is not terminal. A
                        // completed record that is still not terminal is ignored.
                        if (!Terminal(state)) state = Text(row[2], "CompletedStatus");
                        if (!Terminal(state)) continue;
                        var native = new NativeOrder(id, row[0], contract, state);
                        // The broker's filled quantity is recorded with the terminal status, so
                        // ParseOrder and later reconciles report the same fill.
                        statuses[key] = (state, Number(api.Get(contract, "FilledQuantity")));
                        var parsed = ParseOrder(native);
                        // A terminal order whose symbol or side differs from the reviewed request
                        // throws instead of being reported.
                        if (requests.Any(r => r.BrokerOrderId == key &&
                            (r.Order.Symbol != parsed.Symbol || r.Order.Side != parsed.Side)))
                            throw Invalid("Completed order identity conflicts with the reviewed request.");
                        result[key] = parsed;
                        // Stored in knownOrders, so a later reconcile can answer from memory
                        // without another completed-orders request.
                        knownOrders[key] = native;
                    }
                }
            }
            finally { lock (sync) { if (capture.Done.Task.IsCompleted) completedOrdersCapture = null; } }
        }
        return [.. result.Values];
    }
}

/*
 * Runs one broker connection through connect, reconcile, arm, strategy delivery, order commands
 * and disconnect, keeping its state in fields and exposing it to readers as a published snapshot.
 * Every mutating public operation goes through Locked, which serializes work on a single-permit
 * semaphore, routes failures through Fault, calls Publish before releasing the gate and calls
 * Notify after releasing it. Readers such as Snapshot, ConnectionStatus and
 * CanConfigureInstruments take only snapshotGate and return copies, so they do not wait behind
 * broker calls. The expected order is ConnectAsync, ReconcileAsync, then ArmAsync or
 * ArmForInstrumentsAsync, after which polling delivers quotes or feed records to running
 * strategies. Strategy-related properties forward to currentSlot, so their values depend on which
 * slot is selected.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Execution;

/// <summary>
/// Owns the broker-facing order lifecycle. All brokers implement the same abstraction.
/// </summary>
public sealed partial class ExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Single-permit semaphore taken by Locked for every mutating operation; being async-waitable,
    /// it stays held across awaited broker calls inside an operation.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly IExecutionBroker broker;
    private readonly TimeProvider clock;
    private readonly Action<ExecutionConnection>? authorizeOrderSubmission;
    private readonly ExecutionJournal journal;
    private readonly ExecutionDisplayFills displayFillArchive;
    private readonly ExecutionFaultHistory faultHistory;
    private BrokerFill[] displayFills = [];
    /// <summary>
    /// Guards snapshot and publishedCanConfigureInstruments only; it is separate from gate so
    /// property readers never block while an operation awaits the broker.
    /// </summary>
    private readonly object snapshotGate = new();
    /// <summary>
    /// Published value that readers see before the constructor's first Publish call runs.
    /// </summary>
    private ExecutionSnapshot snapshot = new(
        1,
        ExecutionState.Disconnected,
        null,
        null,
        null,
        [],
        false,
        null,
        null,
        null,
        0);
    private ExecutionConnection? connection;
    private ExecutionRiskLimits? risk;
    private readonly List<long> submittedAt = [];
    /// <summary>
    /// Last ObservedUtc delivered per symbol, compared ordinally; DeliverObservedMarket skips equal
    /// times and rejects earlier ones. ConnectAsync clears it so a new connection starts with no
    /// history.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> delivered = new(StringComparer.Ordinal);
    private readonly List<ExecutionIntent> queued = [];
    private readonly Dictionary<string, FeedRecovery> feedRecoveries = new(StringComparer.Ordinal);
    private readonly Queue<DateTimeOffset> feedRecoveryAttempts = new();
    private bool directTrading;
    public const int DirectMaximumMarketAgeMilliseconds = 60_000;
    public const int DirectMaximumReconcileAgeMilliseconds = 30_000;
    /// <summary>
    /// With directTrading the fixed constants apply; otherwise risk is dereferenced, so these may
    /// only be read while risk is set.
    /// </summary>
    private int MaximumMarketAgeMilliseconds =>
        directTrading ? DirectMaximumMarketAgeMilliseconds : risk!.MaximumMarketAgeMilliseconds;
    private int MaximumReconcileAgeMilliseconds =>
        directTrading ? DirectMaximumReconcileAgeMilliseconds : risk!.MaximumReconcileAgeMilliseconds;
    /// <summary>
    /// Latest broker snapshot; ConnectAsync and DisconnectAsync set it to null, and ArmCoreAsync
    /// and DeliverObservedMarket dereference it after Fresh or Refresh has run.
    /// </summary>
    private BrokerSnapshot? observed;
    // The broker read succeeded, not merely that the cached timestamps are recent.
    private bool brokerObservationsHealthy;
    private ExecutionState state = ExecutionState.Disconnected;
    private string? diagnostic;
    private long reconciledAt;
    /// <summary>
    /// Seeded by the constructor with the highest LocalOrderId already in the journal.
    /// </summary>
    private long nextId;
    private long ordinal;
    private bool trustedCode;
    private bool disposed;
    private ExecutionException? pendingBrokerQuoteFailure;
    private bool recoverableBrokerQuoteFault;
    private bool publishedCanConfigureInstruments;
    private DateTimeOffset? deliveredWatermark;
    private CancellationToken callbackToken = CancellationToken.None;
    private int callbackThread;
    private bool ordersAllowed;
    private IntentLookup intentLookup;
    private const int MaximumLifecycleSteps = 4096;
    private const int MaximumLifecycleIdentities = 10_000;
    /// <summary>
    /// Reset to zero at the start of every Locked action, so a count compared against
    /// MaximumLifecycleSteps applies per operation.
    /// </summary>
    private int lifecycleSteps;
    private ILiveMarketFeed? liveMarketSource;
    private string? liveMarketSession;
    /// <summary>
    /// Set to the feed's LastOrdinal when arming, so delivery begins after the newest existing
    /// record.
    /// </summary>
    private long liveMarketCursor;
    private ulong? liveMarketWatermark;
    private LiveMarketRecord? currentLiveRecord;

    private readonly object strategyLogGate = new();
    private readonly Queue<ExecutionStrategyLogEntry> strategyLog = new();
    private long strategyLogSequence;
    public const int MaximumStrategyLogEntries = 2_000;

    private ExecutionMarketFeed defaultMarketFeed = new(ExecutionMarketMode.Quotes, 60);
    private string[] positionActionSymbols = [];
    private readonly Dictionary<string, StrategySlot> strategySlots = new(StringComparer.Ordinal);
    /// <summary>
    /// Locked may restore currentSlot to this slot or to any slot registered in strategySlots when
    /// an operation ends.
    /// </summary>
    private readonly StrategySlot idleSlot = new("idle");
    private StrategySlot currentSlot = new("legacy");
    private readonly Dictionary<string, StrategyStopCleanup> stoppingStrategies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StrategyUpdate> strategyUpdates = new(StringComparer.Ordinal);
    private bool managedOrderClockCallback;
    private bool scopedReadiness;
    private bool cooperativeMarketPolling;
    private const int MaximumCooperativeMarketRecords = 2048;
    private bool skipUnchangedBackgroundPublication;
    private bool deferMarketCommands;
    private bool holdCooperativeDispatch;
    private long cooperativeDispatchStarted;
    private int cooperativeDispatches;
    private bool cooperativePulseYielded;
    private long? cooperativeMarketBatchEnd;
    private string? cooperativeMarketBatchSession;
    private ExceptionDispatchInfo? deferredMarketFailure;
    private long? previousBackgroundPulseEnd;
    private long? lastBackgroundTimingLog;
    private long accountReconciliationSequence;

    /// <summary>
    /// These properties read and write the selected slot, so changing currentSlot changes what
    /// runtime, strategyStarted, stopCleanupFailed and currentEvent mean.
    /// </summary>
    private ExecutionStrategyRuntime? runtime
    {
        get => currentSlot.Runtime;
        set => currentSlot.Runtime = value;
    }
    private bool strategyStarted
    {
        get => currentSlot.Started;
        set => currentSlot.Started = value;
    }
    private bool stopCleanupFailed
    {
        get => currentSlot.StopCleanupFailed;
        set => currentSlot.StopCleanupFailed = value;
    }
    private MarketEvent? currentEvent
    {
        get => currentSlot.CurrentEvent;
        set => currentSlot.CurrentEvent = value;
    }

    /// <summary>
    /// Loads the journal, display fill archive and fault history from the workspace root, seeds
    /// nextId from the journal and publishes once so readers see journal-derived state immediately.
    /// </summary>
    public ExecutionSession(
        string absoluteWorkspaceRoot,
        IExecutionBroker broker,
        TimeProvider? clock = null,
        Action<ExecutionConnection>? authorizeOrderSubmission = null)
    {
        this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
        this.clock = clock ?? TimeProvider.System;
        this.authorizeOrderSubmission = authorizeOrderSubmission;
        journal = new(absoluteWorkspaceRoot);
        displayFillArchive = new(absoluteWorkspaceRoot);
        faultHistory = new(absoluteWorkspaceRoot);
        // DefaultIfEmpty makes an empty journal yield 0; intents with ids 3 and 7 yield 7.
        nextId = journal.Data.Intents.Select(i => i.LocalOrderId).DefaultIfEmpty().Max();
        Publish();
    }

    public event Action? Changed;
    /// <summary>
    /// The copy is taken under snapshotGate, so callers cannot change the published snapshot.
    /// </summary>
    public ExecutionSnapshot Snapshot { get { lock (snapshotGate) return ExecutionProtocol.Snapshot(snapshot); } }
    public ExecutionConnection? ConnectionSnapshot
    {
        get
        {
            // The with expression copies the record shallowly, so the instrument list, each
            // PriceTickBands array and QuoteSymbols are copied too; a caller editing those arrays
            // leaves the published connection unchanged.
            lock (snapshotGate)
                return snapshot.Connection is { } c ? c with
                {
                    Instruments = [.. c.Instruments.Select(
                        i => i with { PriceTickBands = i.PriceTickBands?.ToArray() })],
                    QuoteSymbols = c.QuoteSymbols?.ToArray()
                } : null;
        }
    }
    public (ExecutionState State, BrokerProvider? Provider, bool DirectTrading) ConnectionStatus
    {
        get
        {
            lock (snapshotGate)
                return (snapshot.State, snapshot.Connection?.Provider, snapshot.DirectTrading);
        }
    }
    public bool CanConfigureInstruments { get { lock (snapshotGate) return publishedCanConfigureInstruments; } }
    public static ExecutionJournalRecovery InspectJournal(string absoluteWorkspaceRoot) =>
        ExecutionJournal.Inspect(absoluteWorkspaceRoot);

    /// <summary>
    /// State and the published market data are read together under snapshotGate; the broker display
    /// feed is read outside the lock and wins only when connected and its SessionId is non-empty.
    /// </summary>
    public LiveMarketSnapshot DisplayMarketData
    {
        get
        {
            LiveMarketSnapshot published;
            ExecutionState current;
            lock (snapshotGate)
            {
                current = snapshot.State;
                published = ExecutionProtocol.Snapshot(snapshot.MarketData);
            }
            if (current != ExecutionState.Disconnected && broker is IExecutionBrokerDisplayFeed feed)
            {
                var display = feed.DisplayMarketData;
                if (display.SessionId.Length != 0)
                    return display;
            }
            return published;
        }
    }

    /// <summary>
    /// Returns an empty array when the broker has no display feed; no connection state is checked
    /// here.
    /// </summary>
    public LiveMarketRecord[] ReadDisplayAfter(long ordinal) =>
        broker is IExecutionBrokerDisplayFeed feed ? feed.ReadDisplayAfter(ordinal) : [];

    /// <summary>
    /// Required symbols are copied under snapshotGate and the refresh runs outside it; the call
    /// does nothing without a display feed or while disconnected.
    /// </summary>
    public Task RefreshDisplayAsync(CancellationToken token = default)
    {
        if (broker is not IExecutionBrokerDisplayFeed feed)
            return Task.CompletedTask;
        string[] symbols;
        lock (snapshotGate)
        {
            if (snapshot.State == ExecutionState.Disconnected)
                return Task.CompletedTask;
            symbols = snapshot.RequiredQuoteSymbols.ToArray();
        }
        return feed.RefreshDisplayAsync(symbols, token);
    }

    public bool SupportsPositionIdClose => broker is IExecutionPositionCloseBroker;

    public bool SupportsHistoricalBars => broker is IExecutionHistoricalBars;

    /// <summary>
    /// Chart history goes straight to the connected broker's own history gate, so loading bars
    /// never waits behind trading operations.
    /// </summary>
    public Task<BrokerHistoricalBars> GetHistoricalBarsAsync(BrokerHistoricalBarsRequest request,
        CancellationToken cancellationToken = default)
    {
        // History bypasses gate, so it needs only the capability check and a non-disconnected
        // published state.
        if (broker is not IExecutionHistoricalBars history)
            throw ExecutionProtocol.Error("HistoryUnavailable", "This broker adapter does not supply historical bars.");
        lock (snapshotGate)
            if (snapshot.State == ExecutionState.Disconnected)
                throw ExecutionProtocol.Error("HistoryState", "Connect the broker account before loading history.");
        return history.GetHistoricalBarsAsync(request, cancellationToken);
    }

    /// <summary>
    /// Only allowed from Disconnected; the connection and journal change only after the broker's
    /// ConnectAsync returns, so a failed connect leaves them as they were.
    /// </summary>
    public Task ConnectAsync(ExecutionConnection selected, string credential,
        CancellationToken cancellationToken = default) => Locked(async () =>
    {
        if (state != ExecutionState.Disconnected)
            throw ExecutionProtocol.Error("State", "Disconnect before changing the broker connection.");
        // Works on a copy so later edits to the caller's selection cannot reach the stored
        // connection.
        var copy = LightspeedStockPriceRules.RestoreCatalogue(ExecutionProtocol.Snapshot(selected));
        ExecutionProtocol.Connection(copy);
        if (copy.Provider != broker.Provider)
            throw ExecutionProtocol.Error("Provider", "The adapter does not match the selected broker.");
        // IBKR authentication remains in IB Gateway; the adapter receives no account credential.
        bool externalGatewayAuthentication = copy.Provider == BrokerProvider.InteractiveBrokers;
        // For InteractiveBrokers the credential must be exactly empty; for others it must be
        // non-blank, at most 16,384 characters and free of control characters, so "abc\n" is
        // rejected.
        if (externalGatewayAuthentication
            ? credential != string.Empty
            : string.IsNullOrWhiteSpace(credential) || credential.Length > 16_384
                || credential.Any(char.IsControl))
            // InteractiveBrokers relies on locally authenticated IB Gateway/TWS and rejects tokens.
            throw ExecutionProtocol.Error("Credential", externalGatewayAuthentication
                ? "Authenticate the local IBKR gateway externally; do not provide a token."
                : "Supply a valid session credential.");
        // Checks apply only when the journal holds intents; an empty journal accepts any account.
        if (journal.Data.Intents.Length > 0)
        {
            // A journal belongs to one broker account and is never copied to another.
            if (!ExecutionConnectionIdentity.SameAccount(journal.Data.Connection, copy))
                throw ExecutionProtocol.Error("Journal",
                    "This workspace execution journal belongs to another broker account.");
            // An empty instrument list takes the journal's instruments, so earlier mappings
            // survive a reconnect that selects none.
            if (copy.Instruments.Length == 0)
                copy = LightspeedStockPriceRules.RestoreCatalogue(copy with
                {
                    Instruments = ExecutionProtocol.Snapshot(journal.Data.Connection.Instruments)
                });
            DemandRetainedInstrumentMappings(copy);
        }
        // Validated again because instruments may have been replaced from the journal since the
        // first check.
        ExecutionProtocol.Connection(copy);
        RequireQuoteScopeCapability(copy);
        // Outstanding submissions and cancels must be searchable before the adapter connects.
        if (broker is IExecutionCommandRecovery commandRecovery)
        {
            // Intents whose status still needs confirmation are turned into commands carrying
            // their idempotency key, kind, order and broker order id.
            var recoverable = journal.Data.Intents
                .Where(i => ExecutionRecoveryPolicy.NeedsConfirmation(i.Status))
                .Select(i => new ExecutionCommand(
                    i.IdempotencyKey, i.Kind, i.Order, i.BrokerOrderId))
                .ToArray();
            commandRecovery.TrackUnresolvedCommands(copy, recoverable);
            if (broker is IExecutionCurrentStateRecovery currentStateRecovery)
                currentStateRecovery.RestoreRecoveredCommands(copy, journal.Data.Intents);
        }
        await broker.ConnectAsync(copy, credential, cancellationToken).ConfigureAwait(false);
        connection = copy;
        // Persisting instrument mappings lets a restarted process recover a submission whose broker
        // response was lost.
        journal.Save(journal.Data with { Connection = copy });
        // A new connection starts Connected with no risk limits, no direct trading, no delivered
        // quote times and no forming bars, so earlier authority never carries over.
        observed = null;
        brokerObservationsHealthy = false;
        risk = null;
        directTrading = false;
        trustedCode = false;
        scopedReadiness = false;
        delivered.Clear();
        deliveredWatermark = null;
        formingBars.Clear();
        currentEvent = null;
        state = ExecutionState.Connected;
        diagnostic = null;
        recoverableBrokerQuoteFault = false;
    }, cancellationToken);

    /// <summary>
    /// Stops strategies and revokes authority before awaiting broker discovery; if configuring or
    /// refreshing throws, state never becomes Reconciled and Locked reports the fault.
    /// </summary>
    public Task ReconcileAsync(CancellationToken cancellationToken = default) => Locked(async () =>
    {
        RequireConnection();
        // The current strategy and risk authority stop before the asynchronous broker discovery.
        StopCore(true);
        risk = null;
        directTrading = false;
        trustedCode = false;
        scopedReadiness = false;
        await ConfigureAccountInstrumentsAsync(cancellationToken).ConfigureAwait(false);
        await Refresh(cancellationToken).ConfigureAwait(false);
        state = ExecutionState.Reconciled;
        diagnostic = null;
        stopCleanupFailed = false;
        recoverableBrokerQuoteFault = false;
    }, cancellationToken);

    /// <summary>
    /// Arms with no symbol scope, which leaves scopedReadiness false.
    /// </summary>
    public Task ArmAsync(ExecutionRiskLimits limits, bool acknowledgeLive,
        bool acknowledgeTrustedCode, CancellationToken cancellationToken = default)
        => ArmCoreAsync(limits, acknowledgeLive, acknowledgeTrustedCode, null, cancellationToken);

    /// <summary>
    /// Arms only the named instrument scope of 1 to 32 distinct symbols.
    /// </summary>
    public Task ArmForInstrumentsAsync(ExecutionRiskLimits limits, bool acknowledgeLive,
        bool acknowledgeTrustedCode, string[] symbols, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        // The array is copied so caller edits after validation cannot change the scope; ["X", "X"]
        // fails because two entries collapse to one distinct symbol.
        var requested = symbols.ToArray();
        if (requested.Length is < 1 or > 32 || requested.Distinct(StringComparer.Ordinal).Count() != requested.Length)
            throw ExecutionProtocol.Error("QuoteScope",
                "Select between 1 and 32 distinct applied instruments before arming.");
        return ArmCoreAsync(limits, acknowledgeLive, acknowledgeTrustedCode, requested, cancellationToken);
    }

    /// <summary>
    /// Every check runs before trustedCode and Armed are set, so any throw leaves the session
    /// unarmed and Locked routes the error through Fault.
    /// </summary>
    private Task ArmCoreAsync(ExecutionRiskLimits limits, bool acknowledgeLive,
        bool acknowledgeTrustedCode, string[]? selectedSymbols, CancellationToken cancellationToken)
        => Locked(() =>
    {
        if (state != ExecutionState.Reconciled)
            throw ExecutionProtocol.Error("State", "Reconcile before arming.");
        // Live order scope must be an explicit operator action.
        if (AppliedQuoteSymbols().Length == 0)
            throw ExecutionProtocol.Error("Instruments",
                "Select and apply strategy instruments, then reconcile before arming.");
        ExecutionProtocol.Risk(limits);
        // Since && binds before ||, this fails when trusted code is not acknowledged, or when the
        // environment is Live and live trading is not acknowledged; a non-live account needs only
        // the trusted-code flag.
        if (!acknowledgeTrustedCode || connection!.Environment == BrokerEnvironment.Live && !acknowledgeLive)
            throw ExecutionProtocol.Error("Acknowledgement", "Explicit trusted-code and, for LIVE, live-trading acknowledgements are required.");
        scopedReadiness = selectedSymbols is not null;
        risk = ExecutionProtocol.Snapshot(limits);
        Fresh(selectedSymbols ?? []);
        // With MaximumAbsolutePosition 100, a position of -150 fails; with AllowShort false, any
        // negative quantity such as -10 fails as well.
        foreach (var position in observed!.Positions)
            if (Math.Abs(position.Quantity) > risk.MaximumAbsolutePosition
                || !risk.AllowShort && position.Quantity < 0)
                throw ExecutionProtocol.Error("Risk", "The current broker position exceeds the selected limits.");
        // The count of observed open orders must not exceed MaximumOpenOrders; equal counts pass.
        if (observed.Orders.Length > risk.MaximumOpenOrders)
            throw OpenOrderLimit(observed.Orders.Length, false);
        CheckAccountRisk();
        // Start at the newest feed entry rather than replaying stale history.
        if (liveMarketSource is not null)
            liveMarketCursor = liveMarketSource.Snapshot.LastOrdinal;
        liveMarketWatermark = null;
        trustedCode = true;
        state = ExecutionState.Armed;
        diagnostic = null;
        return Task.CompletedTask;
    }, cancellationToken);

    public Task StartStrategyAsync(ExecutionStrategySource selected,
        CancellationToken cancellationToken = default) =>
        StartStrategyInstanceAsync(new(
            Id: "legacy",
            selected.LogicalName,
            selected,
            AppliedQuoteSymbols(),
            defaultMarketFeed), cancellationToken);

    /// <summary>
    /// When neither automatic recovery option is enabled, polling is a locked refresh followed by
    /// delivery and refuses to run while Faulted; otherwise the background path runs without cached
    /// account data.
    /// </summary>
    public Task PollAsync(CancellationToken cancellationToken = default)
    {
        if (!AutomaticallyRecoverFeedGaps && !AutomaticallyWaitForFreshQuotes)
            return Locked(async () =>
            {
                RequireConnection();
                if (state == ExecutionState.Faulted)
                    throw ExecutionProtocol.Error("State",
                        "Explicit reconciliation is required after a fault.");
                await Refresh(cancellationToken).ConfigureAwait(false);
                await DeliverObservedMarket(cancellationToken).ConfigureAwait(false);
            }, cancellationToken);

        return PollBackgroundAsync(
            cancellationToken,
            allowCachedAccount: false);
    }

    /// <summary>Delivers the observed market to running strategies while armed.</summary>
    private async Task DeliverObservedMarket(CancellationToken token)
    {
        if (state != ExecutionState.Armed)
            return;
        await CheckManagedOrderTime(token).ConfigureAwait(false);
        // Re-evaluate quote staleness and broker observation state on manual or no-new-record polls.
        UpdateQuoteWaits();
        FreshForObservation();
        CheckAccountRisk();
        if (liveMarketSource is not null)
            await PumpMarketEventsAsync(int.MaxValue, token).ConfigureAwait(false);
        else
            foreach (var quote in observed!.Quotes
                .Where(q => MarketDeliverySymbols().Contains(q.Symbol))
                .OrderBy(q => q.ObservedUtc).ThenBy(q => q.Symbol, StringComparer.Ordinal))
            {
                // Skips symbols waiting on a schedule, and quotes a running slot covering the
                // symbol should not see because they are no later than its ResumeAfter time.
                if (ScheduledWaitingSymbols().Contains(quote.Symbol) || RunningSlots().Any(s =>
                    s.Definition.Symbols.Contains(quote.Symbol)
                    && s.ResumeAfter is { } resumedAt && quote.ObservedUtc <= resumedAt))
                    continue;
                // Per symbol, an earlier time than the last delivered one throws and an identical
                // time is skipped as already seen.
                if (delivered.TryGetValue(quote.Symbol, out var last))
                {
                    if (quote.ObservedUtc < last)
                        throw ExecutionProtocol.Error("Market", "Broker quote time moved backwards.");
                    if (quote.ObservedUtc == last) continue;
                }
                // The watermark spans all symbols: after delivering A at t=5 in one poll, B
                // arriving at t=3 in a later poll throws.
                if (deliveredWatermark is { } watermark
                    && quote.ObservedUtc < watermark)
                    throw ExecutionProtocol.Error("Market",
                        "A new broker quote would move strategy event time backwards.");
                // Both markers advance before Deliver runs, so a quote whose delivery throws still
                // counts as delivered.
                deliveredWatermark = quote.ObservedUtc;
                delivered[quote.Symbol] = quote.ObservedUtc;
                await Deliver(quote, token).ConfigureAwait(false);
            }
    }

    /// <summary>
    /// Stops strategies only; risk, trustedCode and the Armed state stay as they are.
    /// </summary>
    public Task StopStrategyAsync(CancellationToken cancellationToken = default) =>
        Locked(() => { StopCore(true); return Task.CompletedTask; }, cancellationToken);

    /// <summary>Stops the strategy and revokes trading authority.</summary>
    public Task DisarmAsync(CancellationToken cancellationToken = default) => Locked(() =>
    {
        StopCore(true);
        trustedCode = false;
        risk = null;
        directTrading = false;
        scopedReadiness = false;
        // Only Armed steps back to Reconciled; other states are left unchanged.
        if (state == ExecutionState.Armed) state = ExecutionState.Reconciled;
        return Task.CompletedTask;
    }, cancellationToken);
    /// <summary>
    /// A StopCore failure is held until the broker has disconnected, then rethrown with its
    /// original stack; faultOnError is false so failures here do not call Fault.
    /// </summary>
    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Locked(async () =>
    {
        Exception? cleanupFailure = null;
        try { StopCore(true); }
        catch (Exception error) { cleanupFailure = error; }
        trustedCode = false;
        risk = null;
        directTrading = false;
        scopedReadiness = false;
        state = ExecutionState.Disconnected;
        observed = null;
        brokerObservationsHealthy = false;
        formingBars.Clear();
        currentEvent = null;
        recoverableBrokerQuoteFault = false;
        // If the broker disconnect throws, its exception propagates instead of any held cleanup
        // failure, but the finally block still clears connection and stoppingStrategies.
        try { await broker.DisconnectAsync(cancellationToken).ConfigureAwait(false); }
        finally
        {
            connection = null;
            stoppingStrategies.Clear();
        }
        if (cleanupFailure is not null)
            ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
    }, cancellationToken, faultOnError: false);

    public Task<ExecutionIntent> SubmitAsync(ExecutionOrder order, string idempotencyKey,
        CancellationToken cancellationToken = default)
        => Command(new(idempotencyKey, ExecutionCommandKind.Submit, order), cancellationToken);
    /// <summary>
    /// Same path as SubmitAsync except the command is marked IsManual.
    /// </summary>
    public Task<ExecutionIntent> SubmitManualAsync(ExecutionOrder order, string idempotencyKey,
        CancellationToken cancellationToken = default)
        => Command(new(
            idempotencyKey, ExecutionCommandKind.Submit, order) { IsManual = true },
            cancellationToken);
    public Task<ExecutionIntent> ReplaceAsync(string brokerOrderId, ExecutionOrder order,
        string idempotencyKey, CancellationToken cancellationToken = default)
        => Command(new(idempotencyKey, ExecutionCommandKind.Replace, order, brokerOrderId),
            cancellationToken);
    public Task<ExecutionIntent> CancelAsync(string brokerOrderId, string idempotencyKey,
        CancellationToken cancellationToken = default)
        => CancelCoreAsync(brokerOrderId, idempotencyKey, null, null, cancellationToken);

    /// <summary>
    /// Cancels only the identity shown by a display snapshot.
    /// </summary>
    public Task<ExecutionIntent> CancelReviewedAsync(BrokerOrder reviewed, string connectionIdentity,
        string idempotencyKey, CancellationToken cancellationToken = default)
        => CancelCoreAsync(
            reviewed.BrokerOrderId, idempotencyKey, reviewed, connectionIdentity, cancellationToken);

    /// <summary>
    /// The caller's token governs only waiting for the gate and the pre-action check; Send receives
    /// CancellationToken.None, and the reviewed order and connection identity are passed on for
    /// Send to compare.
    /// </summary>
    private async Task<ExecutionIntent> CancelCoreAsync(
        string brokerOrderId, string idempotencyKey, BrokerOrder? reviewed,
        string? connectionIdentity, CancellationToken cancellationToken)
    {
        ExecutionIntent? result = null;
        await Locked(async () =>
        {
            var intent = await Send(
                Prepare(new(idempotencyKey, ExecutionCommandKind.Cancel, FromBroker(KnownOrder(brokerOrderId)), brokerOrderId)),
                CancellationToken.None, reviewed, connectionIdentity).ConfigureAwait(false);
            result = intent;
        }, cancellationToken).ConfigureAwait(false);
        // Locked either completes the action or throws, so result is set whenever this line runs.
        return result!;
    }

    /// <summary>
    /// Unlike cancels, submissions and replaces pass the caller's token on to Send.
    /// </summary>
    private async Task<ExecutionIntent> Command(ExecutionCommand command, CancellationToken token)
    {
        ExecutionIntent? result = null;
        await Locked(async () =>
        {
            var intent = await Send(Prepare(command), token).ConfigureAwait(false);
            result = intent;
        }, token).ConfigureAwait(false);
        return result!;
    }

    private async Task Locked(Func<Task> action, CancellationToken token, bool faultOnError = true, bool releaseOwnership = true)
    {
        // Disposal is checked before waiting, so a disposed session throws instead of queueing on
        // the gate.
        ObjectDisposedException.ThrowIf(disposed, this);
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Per-operation flags are reset after the gate is held so no earlier operation's values
        // leak in.
        skipUnchangedBackgroundPublication = false;
        pendingBrokerQuoteFailure = null;
        // Unless the operation takes ownership of a strategy slot, the slot it selects is handed
        // back when it ends.
        var owner = currentSlot;
        try
        {
            token.ThrowIfCancellationRequested();
            lifecycleSteps = 0;
            await action().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A broker quote failure is recoverable only when nothing is running or armed.
            var preserveRunningStrategy = faultOnError
                && ReferenceEquals(error, pendingBrokerQuoteFailure);
            if (faultOnError)
            {
                Fault(error, "Execution operation");
                recoverableBrokerQuoteFault = preserveRunningStrategy && connection is not null
                    && !HasRunningStrategies && !HasStopCleanupFailure && risk is null && !trustedCode;
            }
            // Accounting failures get a fixed code, ExecutionException and cancellation propagate
            // unchanged, and any other exception is replaced by a generic error so broker or
            // strategy details do not leave the session.
            if (error is PendingOrderAccountingUnavailableException)
                throw ExecutionProtocol.Error("AccountingUnavailable",
                    new PendingOrderAccountingUnavailableException().Message);
            if (error is ExecutionException or OperationCanceledException) throw;
            throw ExecutionProtocol.Error("Operation", "Execution failed; details from broker or strategy exceptions are not exposed.");
        }
        finally
        {
            // Captured before the finally block resets other fields; currentSlot is restored only
            // when the original slot is idle or still registered.
            var publish = !skipUnchangedBackgroundPublication;
            if (releaseOwnership && (ReferenceEquals(owner, idleSlot) || strategySlots.ContainsValue(owner))) currentSlot = owner;
            cooperativeMarketPolling = false;
            deferredMarketFailure = null;
            pendingBrokerQuoteFailure = null;
            if (publish) Publish();      // No-work background ticks must not mint a new GUI draw.
            gate.Release();
            // Notify runs after the gate is released, so Changed handlers that start another
            // operation do not wait on a gate this call still holds.
            if (publish) Notify();
        }
    }

    private void RequireConnection()
    {
        // Both checks are needed: connection can be set while state is already Disconnected, and
        // the reverse.
        if (connection is null || state == ExecutionState.Disconnected)
            throw ExecutionProtocol.Error("State", "Connect before reconciling or polling.");
    }

    private void AuthorizeSubmission()
    {
        // The callback receives a copy of the connection; an exception it throws propagates and
        // blocks the submission.
        authorizeOrderSubmission?.Invoke(ExecutionProtocol.Snapshot(connection!));
    }

    private void RequireArmed()
    {
        // Trading requires Armed plus either risk limits or direct trading.
        if (state != ExecutionState.Armed || (risk is null && !directTrading))
            throw ExecutionProtocol.Error("State", "The execution session is not ready for trading.");
    }

    /// <summary>
    /// Values count as equal only when their JSON text under the protocol options is identical, so
    /// anything the serializer skips is ignored.
    /// </summary>
    private static bool Same<T>(T a, T b) => JsonSerializer.Serialize(
        a, ExecutionProtocol.JsonOptions) == JsonSerializer.Serialize(
        b, ExecutionProtocol.JsonOptions);
}

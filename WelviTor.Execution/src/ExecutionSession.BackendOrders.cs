/*
 * Gives strategies their trading, portfolio and market-context API on top of the owning session,
 * plus the per-strategy state records the session keeps. Every Backend member first calls
 * owner.Access, with mutate true for anything that queues work and false for reads. Submit,
 * replace and cancel each build an ExecutionCommand with a fresh GUID, pass it through
 * owner.Prepare, add the result to owner.queued, and register it with TrackLifecycleCommand.
 * Nothing is sent to the broker here; callers get back a local order id or a bool that says
 * whether a command was queued.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Linq;
using WelviTor.Engine;
using WelviTor.Strategies;
using Math = System.Math;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable {
  private sealed partial class Backend: IStrategyTradingBackend, IStrategyContextBackend, IStrategyMarketHistoryBackend {
    /// <summary>
    /// Returns whatever ExecutionLimitPrice.Normalize gives, which may be null. A symbol outside
    /// this strategy's Symbols is rejected with ArgumentException before any instrument lookup.
    /// </summary>
    public decimal? NormalizeLimitPrice(string symbol, decimal price, OrderSide side, int levelsAway = 0) {
      owner.Access(mutate: false);
      if (!Symbols.Contains(symbol, StringComparer.Ordinal)) throw new ArgumentException("Select this strategy's instrument.", nameof(symbol));
      // When the broker implements IExecutionPriceRules, its verified instruments supply the tick
      // rules; otherwise the connection's instrument list is used.
      IEnumerable<ExecutionInstrument> instruments = owner.broker is IExecutionPriceRules rules ? rules.GetVerifiedPriceInstruments() : owner.connection.Instruments;
      // Single throws unless exactly one instrument in the chosen list has this symbol.
      var instrument = instruments.Single(i => i.Symbol == symbol);
      return ExecutionLimitPrice.Normalize(instrument, price, side, levelsAway);
    }
    public PortfolioSnapshot Portfolio { get { return owner.Portfolio(); } }
    public IReadOnlyList<PendingOrder> PendingOrders { get { return owner.Pending(); } }
    public ExecutionFeedMode ExecutionFeed(string symbol) {
      // The result comes only from the session's market feed mode: Trades maps to Trade,
      // QuoteMidpointBars to BarOpen, and any other mode to Quote.
      return owner.marketFeed.Mode switch {
        ExecutionMarketMode.Trades => ExecutionFeedMode.Trade,
        ExecutionMarketMode.QuoteMidpointBars => ExecutionFeedMode.BarOpen,
        _ => ExecutionFeedMode.Quote
      };
    }
    public MarketEvent CurrentEvent { get { owner.Access(mutate: false); return owner.currentEvent; } }
    public long EventOrdinal { get { owner.Access(mutate: false); return owner.ordinal; } }
    public CancellationToken CancellationToken { get { owner.Access(mutate: false); return owner.callbackToken; } }

    public long SubmitOrder(string symbol, OrderSide side, decimal quantity, OrderType type, decimal? limitPrice, decimal? stopPrice, TimeInForce timeInForce, DateTimeOffset? expiresAt) {
      owner.Access(mutate: true);
      // The returned id is the LocalOrderId that Prepare assigned to the intent.
      var intent = owner.Prepare(new ExecutionCommand(Guid.NewGuid().ToString("N"), ExecutionCommandKind.Submit, new ExecutionOrder(symbol, side, quantity, type, limitPrice, stopPrice, timeInForce, expiresAt)));
      owner.queued.Add(intent); owner.TrackLifecycleCommand(intent, intent.LocalOrderId); return intent.LocalOrderId;
    }
    public bool ReplaceOrder(long orderId, decimal quantity, decimal? limitPrice, decimal? stopPrice) {
      owner.Access(mutate: true);
      var intent = owner.IntentIndex.SubmitByLocalId.GetValueOrDefault(orderId);
      // Returns false without queuing anything in four cases: no submit intent has this local id,
      // it has no broker order id yet, it belongs to another instance, or the broker order is no
      // longer among the observed orders.
      if (intent?.BrokerOrderId is null || !owner.OwnedByCurrentInstance(intent) || owner.observed.Orders.All(o => o.BrokerOrderId != intent.BrokerOrderId)) return false;
      var live = owner.KnownOrder(intent.BrokerOrderId);
      // Quantity is always replaced, but a null limit or stop keeps the live value. For example,
      // with a live limit of 10.5 and limitPrice null, the replacement still carries 10.5, so a
      // price cannot be cleared this way. The original intent's Label and Comment are copied onto
      // the command.
      var command = owner.Prepare(new ExecutionCommand(Guid.NewGuid().ToString("N"), ExecutionCommandKind.Replace, ExecutionSession.FromBroker(live)! with {
        Quantity = quantity, LimitPrice = limitPrice ?? live.LimitPrice, StopPrice = stopPrice ?? live.StopPrice
      }, live.BrokerOrderId)) with { Label = intent.Label, Comment = intent.Comment };
      // The command is tracked under the caller's original local id rather than a new one, so
      // lifecycle results map back to the order the strategy knows.
      owner.queued.Add(command); owner.TrackLifecycleCommand(command, orderId); return true;
    }
    public bool CancelOrder(long orderId) {
      owner.Access(mutate: true);
      var intent = owner.IntentIndex.SubmitByLocalId.GetValueOrDefault(orderId);
      // Uses the same four checks as ReplaceOrder and returns false on any of them.
      if (intent?.BrokerOrderId is null || !owner.OwnedByCurrentInstance(intent) || owner.observed.Orders.All(o => o.BrokerOrderId != intent.BrokerOrderId)) return false;
      var live = owner.KnownOrder(intent.BrokerOrderId);
      var command = owner.Prepare(new ExecutionCommand(Guid.NewGuid().ToString("N"), ExecutionCommandKind.Cancel, ExecutionSession.FromBroker(live)!, live.BrokerOrderId)) with { Label = intent.Label, Comment = intent.Comment };
      owner.queued.Add(command); owner.TrackLifecycleCommand(command, orderId); return true;
    }
    public IReadOnlyList<TradingPositionSnapshot> TradingPositions {
      // Flat positions and symbols outside the current scope are dropped, and the position id is
      // always null. A missing currency falls back to the connection instrument, and Single throws
      // if there is not exactly one match.
      get { owner.Access(mutate: false); return Array.AsReadOnly(owner.observed.Positions.Where(p => p.Quantity != 0 && owner.InCurrentScope(p.Symbol)).Select(p => new TradingPositionSnapshot(null, p.Symbol, p.Quantity, p.AveragePrice, p.Currency ?? owner.connection.Instruments.Single(i => i.Symbol == p.Symbol).Currency)).ToArray()); }
    }
    public long SubmitOrderWithOptions(string symbol, OrderSide side, decimal quantity, OrderType type, decimal? limitPrice, decimal? stopPrice, TimeInForce timeInForce, DateTimeOffset? expiresAt, StrategyOrderOptions options) {
      owner.Access(mutate: true);
      // Options are validated before the protection check, so invalid options fail first.
      ArgumentNullException.ThrowIfNull(options); options.Validate();
      // Either pip value is enough to throw, and this happens before Prepare, so nothing is
      // queued.
      if (options.StopLossPips is not null || options.TakeProfitPips is not null) throw UnsupportedProtection();
      // Label and Comment are applied after Prepare, so Prepare itself does not see them.
      var intent = owner.Prepare(new ExecutionCommand(Guid.NewGuid().ToString("N"), ExecutionCommandKind.Submit, new ExecutionOrder(symbol, side, quantity, type, limitPrice, stopPrice, timeInForce, expiresAt))) with { Label = options.Label, Comment = options.Comment };
      owner.queued.Add(intent); owner.TrackLifecycleCommand(intent, intent.LocalOrderId); return intent.LocalOrderId;
    }
    /// <summary>
    /// Access runs before the throw, so an access violation takes precedence over the
    /// unsupported-protection error.
    /// </summary>
    public bool ModifyPositionProtection(long positionId, string symbol, decimal? stopLossPips, decimal? takeProfitPips) { owner.Access(mutate: true); throw UnsupportedProtection(); }
    public bool ModifyPendingOrderProtection(long orderId, decimal? stopLossPips, decimal? takeProfitPips) { owner.Access(mutate: true); throw UnsupportedProtection(); }
    /// <summary>
    /// Shared by every protection entry point so they all fail with the same code and message.
    /// </summary>
    private static ExecutionException UnsupportedProtection() => ExecutionProtocol.Error("ProtectionUnsupported", "This live broker adapter does not support attached stop-loss/take-profit protection or pip-based protection changes. No protection command was queued. Use an adapter with verified native bracket/OCO support; independent stop or limit orders are not an equivalent attached protection guarantee.");
  }
  /// <summary>
  /// Holds the mutable runtime state for one strategy instance, keyed by Id. Definition and Runtime
  /// are declared with null! and remain null until assigned, so Strategy and QuoteSymbols use
  /// null-safe access.
  /// </summary>
  private sealed class StrategySlot {
    public StrategySlot(string id) => Id = id;
    public string Id { get; }
    public ExecutionStrategyInstanceDefinition Definition = null!; public ExecutionStrategyRuntime Runtime = null!;
    /// <summary>
    /// ActivationId starts empty; LiveMarketWatermark stays null until set.
    /// </summary>
    public bool Started; public string ActivationId = ""; public long LiveStartOrdinal; public ulong? LiveMarketWatermark;
    public string? ErrorCode; public bool StopCleanupFailed; public MarketEvent? CurrentEvent;
    public MarketHistoryRecorder MarketHistory = new();
    public ExecutionStrategyInstanceState State = ExecutionStrategyInstanceState.Stopped;
    public string? Error; public bool Warming; public string? WarmupStatus; public string? QuoteWaitStatus; public long? SellCapacityReconcileAfter; public long? QuoteWaitReconcileAfter;
    /// <summary>
    /// QuoteWaitQuotes uses ordinal keys, and WaitingForQuotes lists those keys only while
    /// QuoteWaitStatus is non-null.
    /// </summary>
    public long QuoteWaitOrdinal; public Dictionary<string, LiveMarketQuote> QuoteWaitQuotes = new(StringComparer.Ordinal);
    public bool ScheduledWait; public string? ScheduleStatus; public DateTimeOffset? ResumeAfter; public long ResumeOrdinal;
    public readonly Dictionary<string, FormingBar> FormingBars = new(StringComparer.Ordinal);
    /// <summary>
    /// The lifecycle queue holds untyped objects, and the lifecycle dictionaries below use ordinal
    /// string keys.
    /// </summary>
    public IStrategyLifecycle? Lifecycle; public readonly Queue<object> LifecycleQueue = []; public readonly Dictionary<long, long> LifecycleCommands = [];
    public readonly Dictionary<string, BrokerFill> LifecycleFills = new(StringComparer.Ordinal);
    public readonly Dictionary<string, BrokerOrder> LifecycleOrders = new(StringComparer.Ordinal);
    public readonly Dictionary<string, BrokerPosition> LifecyclePositions = new(StringComparer.Ordinal);
    public ExecutionException? LifecycleFailure; public string? FailureDiagnostic;
    public string InstanceId => Id;
    public string Status => State.ToString();
    public object? Strategy => Runtime?.Strategy;
    public string[] QuoteSymbols => Definition?.Symbols ?? [];
    /// <summary>The symbols a paused slot waits on for a fresh quote; null while it is not paused.</summary>
    public string[]? WaitingForQuotes => QuoteWaitStatus is null ? null : [.. QuoteWaitQuotes.Keys];
  }
  private sealed class StrategyStopCleanup {
    /// <summary>
    /// Symbols are compared ordinally, so differently cased names count as separate entries.
    /// </summary>
    internal readonly HashSet<string> Attempted = new(StringComparer.Ordinal);
    internal bool Paused;
  }
  private sealed class StrategyUpdate {
    /// <summary>
    /// SourceKey and ActivationId are fixed at construction; PreparedRuntime stays null until it is
    /// assigned later.
    /// </summary>
    internal readonly string SourceKey; internal readonly string ActivationId; internal ExecutionStrategyRuntime? PreparedRuntime;
    public StrategyUpdate(string sourceKey, string activationId) {
      SourceKey = sourceKey;
      ActivationId = activationId;
    }
  }
}

/*
 * Declares the interfaces through which a strategy can take part in replay stop and warmup, reach
 * recorded market history, and submit or adjust orders and protection. It also holds the enums and
 * limit describing run modes, event sources, order commands and updates, and position changes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

public interface IReplayStopStrategy
{
    void OnStop(ReplayContext context);
}

public interface IStrategyMarketHistoryBackend
{
    MarketHistoryRecorder MarketHistory { get; }
}

public interface IReplayWarmupStrategy
{
    void ObserveWarmup(MarketEvent marketEvent);
    void CompleteWarmup(DateTimeOffset tradingStart);
}

public interface IStrategyTradingBackend : IStrategyContextBackend
{
    IReadOnlyList<TradingPositionSnapshot> TradingPositions { get; }
    /// <summary>
    /// Returns a long order identifier; the two modifiers below take nullable pip distances and
    /// report success as a bool.
    /// </summary>
    long SubmitOrderWithOptions(string symbol, OrderSide side, decimal quantity, OrderType type, decimal? limitPrice, decimal? stopPrice, TimeInForce timeInForce, DateTimeOffset? expiresAt, StrategyOrderOptions options);
    bool ModifyPositionProtection(long positionId, string symbol, decimal? stopLossPips, decimal? takeProfitPips);
    bool ModifyPendingOrderProtection(long orderId, decimal? stopLossPips, decimal? takeProfitPips);
}

/// <summary>
/// Unknown is pinned to -1, so Backtest becomes zero and is the enum's default value.
/// </summary>
public enum StrategyRunMode { Unknown = -1, Backtest, Optimize, Research, Paper, Live }

public enum StrategyEventSource { Replay, LocalIntent, BrokerResponse, BrokerReconciliation }

public enum StrategyOrderCommandKind { Submit, Replace, Cancel }

public enum OrderUpdateKind { Accepted, Replaced, Triggered, PartiallyFilled, Filled, Cancelled, Expired, Rejected }

public static class StrategyLifecycleLimits
{
    public const int MaximumNotificationsPerOperation = 4096;
}

public enum StrategyPositionUpdateKind { Opened, Changed, Closed, Reversed }

public enum StrategyPositionCause { Fill, StockSplit, FuturesSettlement, AccountReconciliation }

public enum ProtectionOrderKind { StopLoss, TakeProfit }

public enum PositionLabelState { Unknown, Homogeneous, Mixed }

/// <summary>
/// Unlike OrderUpdateKind, this set also has Submitted, Acknowledged and Unknown.
/// </summary>
public enum StrategyOrderUpdateKind
{
    Submitted, Accepted, Acknowledged, Replaced, Triggered, PartiallyFilled,
    Filled, Cancelled, Expired, Rejected, Unknown
}

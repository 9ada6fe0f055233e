/*
 * Declares the backend that a strategy context reads portfolio, pending orders and the current
 * event from, and sends order submit, replace and cancel requests to. Its default members let
 * implementations leave out venue details.
 */
namespace WelviTor.Engine;

public interface IStrategyContextBackend
{
    PortfolioSnapshot Portfolio { get; }
    IReadOnlyList<PendingOrder> PendingOrders { get; }
    MarketEvent CurrentEvent { get; }
    long EventOrdinal { get; }
    long SubmitOrder(string symbol, OrderSide side, decimal quantity, OrderType type, decimal? limitPrice, decimal? stopPrice, TimeInForce timeInForce, DateTimeOffset? expiresAt);
    bool ReplaceOrder(long orderId, decimal quantity, decimal? limitPrice, decimal? stopPrice);
    bool CancelOrder(long orderId);
    CancellationToken CancellationToken { get; }

    // These defaults let shared test backends omit execution-regime methods
    // unless they exercise venue mechanics.
    StrategyRunMode RunMode => StrategyRunMode.Unknown;
    ExecutionFeedMode ExecutionFeed(string symbol) => ExecutionFeedMode.Quote;
    decimal? PriceTickSize(string symbol) => null;
    /// <summary>
    /// The default ignores the price and uses the per-symbol tick.
    /// </summary>
    decimal? PriceTickSizeAt(string symbol, decimal price) => PriceTickSize(symbol);
    string? ExchangeTimeZoneId(string symbol) => null;
    /// <summary>
    /// With no tick size the result is null. Otherwise rounding goes to PriceGrid.Round, which gets
    /// the side and the level offset.
    /// </summary>
    decimal? NormalizeLimitPrice(string symbol, decimal price, OrderSide side, int levelsAway = 0)
        => PriceTickSize(symbol) is { } tick ? PriceGrid.Round(price, tick, side, levelsAway) : null;
    bool SupportsLimitOrderAmendment => false;
    decimal? SellLimitCapacity(string symbol) => null;

    LiveAccountSnapshot? LiveAccount => null;

    IReadOnlyList<string> Symbols => Array.Empty<string>();
}

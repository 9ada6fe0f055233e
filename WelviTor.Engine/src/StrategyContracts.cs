/*
 * Declares optional strategy callbacks for order updates, fills and position changes, each a
 * default no-op, so a strategy overrides only the ones it needs, plus the exception and event
 * records used with them.
 */
using System.Runtime.CompilerServices;

namespace WelviTor.Engine;

public interface IStrategyLifecycle
{
    /// <summary>
    /// Defaults to true; an implementing type may override it to return false.
    /// </summary>
    public bool LifecycleEnabled => true;

    public void OnOrderUpdate(ReplayContext context, StrategyOrderUpdate update)
    {
    }

    public void OnFill(ReplayContext context, StrategyFill fill)
    {
    }

    public void OnPositionChanged(ReplayContext context, StrategyPositionUpdate update)
    {
    }
}

/// <summary>
/// The message states a cap of 4096 notifications in one outer operation and warns against
/// submitting an order unconditionally from an order-submitted callback.
/// </summary>
public sealed class StrategyLifecycleLimitException : InvalidOperationException
{
    public StrategyLifecycleLimitException()
        : base("Strategy lifecycle notifications exceeded 4096 in one outer operation. Avoid submitting a new order unconditionally from an order-submitted callback.")
    {
    }
}

/// <summary>
/// Commission and both currency fields default to null when not supplied.
/// </summary>
public sealed record StrategyFill(
    StrategyEventStamp Stamp,
    string Symbol,
    OrderSide Side,
    decimal Quantity,
    decimal Price,
    decimal? Commission = null,
    string? PriceCurrency = null,
    string? CommissionCurrency = null);

/// <summary>
/// Holds before and after values of quantity and average price; either average may be null.
/// </summary>
public sealed record StrategyPositionUpdate(
    StrategyEventStamp Stamp,
    StrategyPositionUpdateKind Kind,
    string Symbol,
    decimal PreviousQuantity,
    decimal Quantity,
    decimal? PreviousAveragePrice,
    decimal? AveragePrice,
    StrategyPositionCause Cause)
{
    public string? Currency { get; init; }
}

/*
 * Snaps a positive price onto a tick grid, rounding buys down and sells up, with an optional shift
 * of whole ticks.
 */
namespace WelviTor.Engine;

/// <summary>Small exchange-neutral tick-grid helpers.</summary>
public static class PriceGrid
{
    /// <summary>
    /// Example: price 10.07, tick 0.05, one level away gives 10.00 for a buy and 10.15 for a sell.
    /// </summary>
    public static decimal Round(decimal price, decimal tick, OrderSide side, int levelsAway = 0)
    {
        if (tick <= 0 || price <= 0 || levelsAway < 0 || !Enum.IsDefined(side))
            throw new ArgumentOutOfRangeException(nameof(price));
        return side == OrderSide.Buy
            ? Math.Floor(price / tick) * tick - levelsAway * tick
            : Math.Ceiling(price / tick) * tick + levelsAway * tick;
    }
}

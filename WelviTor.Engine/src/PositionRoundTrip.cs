/*
 * Holds one position round trip's entry and exit sizes, prices, realized profit, commission and
 * orders; it counts as closed once its excursion has a close time.
 */
namespace WelviTor.Engine;

public sealed record PositionRoundTrip(
    PositionExcursion Position,
    OrderSide EntrySide,
    decimal EntryQuantity,
    decimal ExitQuantity,
    decimal EntryPrice,
    decimal? ExitPrice,
    decimal RealizedPnl,
    decimal Commission,
    long[] OrderIds,
    string Label,
    string Comment)
{
    public bool IsClosed => Position.ClosedUtc.HasValue;
}

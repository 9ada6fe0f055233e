/*
 * Describes one price level of a pending broker order and derives its key, its size text and its
 * chart and list labels from the record fields. When the remaining quantity is unknown, the size
 * falls back to the original quantity, and each label says so.
 */
using System.Globalization;
using ExecutionOrder = WelviTor.Execution.ExecutionOrder;
using OrderSide = WelviTor.Engine.OrderSide;
using OrderType = WelviTor.Engine.OrderType;

namespace WelviTor.Desktop;

public sealed record ExecutionPendingOrderMarker(
    string BrokerOrderId, string Symbol, OrderSide Side, OrderType Type,
    decimal Price, string PriceRole, decimal? RemainingQuantity,
    string Status, string Origin, string Label, bool IsStale)
{
    public decimal? OriginalQuantity { get; init; }
    /// <summary>
    /// Joining the order id with the price role lets one order give separate markers, for example
    /// one for its stop and one for its limit.
    /// </summary>
    public string Key => BrokerOrderId + "|" + PriceRole;
    /// <summary>
    /// Falls back to OriginalQuantity, and shows "?" when both quantities are null.
    /// </summary>
    public string SizeText => (RemainingQuantity ?? OriginalQuantity)?.ToString(
        "G29", CultureInfo.InvariantCulture) ?? "?";
    public string QuantityDescription => RemainingQuantity is decimal remaining
        ? remaining.ToString("G29", CultureInfo.InvariantCulture) + " remaining"
        : OriginalQuantity is decimal original
            ? original.ToString("G29", CultureInfo.InvariantCulture) + " original; remaining quantity unavailable"
            : "remaining quantity unavailable";
    /// <summary>
    /// The asterisk marks a size taken from the original quantity: with no remaining quantity and
    /// an original of 5, the badge reads "5*".
    /// </summary>
    public string BadgeText => SizeText + (RemainingQuantity is null && OriginalQuantity is not null ? "*" : "");
    public string ChartLabel => Side + " " + PriceRole + " " + SizeText +
        (RemainingQuantity is null && OriginalQuantity is not null ? " original" : "") +
        " @ " + Price.ToString("G29", CultureInfo.InvariantCulture) + (IsStale ? " · LAST KNOWN" : "");
    /// <summary>
    /// A blank or whitespace label is left out, and stale markers end with " · LAST KNOWN".
    /// </summary>
    public string DisplayText => Side.ToString().ToUpperInvariant() + " " +
        PriceRole.ToUpperInvariant() + " · " + QuantityDescription + " · " +
        Origin + (string.IsNullOrWhiteSpace(Label) ? "" : " · " + Label) +
        " · #" + BrokerOrderId + " · " + Status + (IsStale ? " · LAST KNOWN" : "");
}

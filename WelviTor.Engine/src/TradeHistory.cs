/*
 * Checks a replay result's recorded fills against its fill count, processed event range and time
 * range, then returns a copy. Position excursions are validated first. A null history returns
 * null, and any failed check throws InvalidDataException.
 */
using System.IO;

namespace WelviTor.Engine;

public static class TradeHistory
{
    public static RecordedFill[]? ValidateAndCopy(ReplayResult result, bool? expected = null)
    {
        var fills = result.TradeHistory;
        // A given expected value must match whether history exists; a null one accepts either.
        if (expected.HasValue && expected.GetValueOrDefault() != (fills is not null))
            throw new InvalidDataException("Trade history presence differs from the requested configuration.");
        PositionExcursions.ValidateAndCopy(result);
        if (fills is null) return null;
        if (fills.Length != result.Fills) throw new InvalidDataException("Trade history does not contain every reported fill.");
        // previousTime starts null, so the lifted comparison is false for the first fill; equal
        // ordinals or timestamps in a row are allowed.
        long previousEvent = 0; DateTimeOffset? previousTime = null;
        foreach (var fill in fills)
        {
            if (fill is null || fill.OrderId <= 0 || fill.EventOrdinal < 1 || fill.EventOrdinal > result.EventsProcessed || fill.EventOrdinal < previousEvent || fill.Timestamp < previousTime || fill.Timestamp < result.FirstEventTime || fill.Timestamp > result.LastEventTime || fill.Quantity <= 0m || fill.Commission < 0m || !Enum.IsDefined(fill.Side) || string.IsNullOrWhiteSpace(fill.Symbol) || string.IsNullOrWhiteSpace(fill.Currency))
                throw new InvalidDataException("Trade history contains an invalid or out-of-order fill.");
            // Before and after must both be null or both set, and must agree with the fill: before
            // 10 with a sell of 3 needs after 7.
            if ((fill.PositionQuantityBefore is null) != (fill.PositionQuantityAfter is null) ||
                (fill.PositionQuantityBefore is { } before && before + (fill.Side == OrderSide.Buy ? fill.Quantity : -fill.Quantity) != fill.PositionQuantityAfter))
                throw new InvalidDataException("Fill position quantities are inconsistent.");
            previousEvent = fill.EventOrdinal; previousTime = fill.Timestamp;
        }
        // Each fill is copied with its own excursion id array, so the result's arrays are not
        // shared with the caller.
        return fills.Select(fill => fill with { PositionExcursionIds = fill.PositionExcursionIds?.ToArray() }).ToArray();
    }
}

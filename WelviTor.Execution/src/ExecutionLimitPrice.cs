/*
 * Snaps a limit price onto an instrument's tick grid, moving down for buys and up for sells, then
 * steps one more valid tick away for each requested level. The local Nearest function scans price
 * bands from low to high and keeps the best grid price on the allowed side of the target,
 * returning 0 when no band yields one.
 */
namespace WelviTor.Execution;
public static class ExecutionLimitPrice {

    // Normalise strictly to the documented tick grid, walking away by whole
    // ticks for each requested level.
    public static decimal Normalize(
        ExecutionInstrument instrument,
        decimal price,
        WelviTor.Engine.OrderSide side,
        int levelsAway = 0) {

        // With strict set, the target itself is rejected, which is how each extra level moves one
        // tick. A fixed LimitPriceTickSize replaces all bands with one unbounded band.
        decimal Nearest(decimal target, bool strict) {
            decimal? best = null;
            var rules = instrument.LimitPriceTickSize is decimal limitTick
                ? new[] { new ExecutionPriceTickBand(decimal.MaxValue, limitTick) }
                : (instrument.PriceTickBands ?? Array.Empty<ExecutionPriceTickBand>()).Concat(
                    new[] { new ExecutionPriceTickBand(decimal.MaxValue, instrument.PriceTickSize) }).ToArray();
            decimal lower = 0m;
            bool lowerInclusive = false;
            foreach (var rule in rules) {
                var high = rule.HighPrice;
                var ruleTick = rule.TickSize;
                if (high <= lower) continue;
                decimal candidate;
                if (side == WelviTor.Engine.OrderSide.Buy) {
                    // Example with one band of tick 0.05: a buy at 10.03 floors to 10.00, while a
                    // sell at 10.03 rounds up to 10.05.
                    candidate = Math.Floor(Math.Min(target, high) / ruleTick) * ruleTick;
                    if ((candidate == high && rule.HighPriceExclusive) ||
                        (candidate == target && strict)) candidate -= ruleTick;
                } else {
                    candidate = Math.Ceiling(Math.Max(target, lower) / ruleTick) * ruleTick;
                    if ((candidate == lower && lowerInclusive) ||
                        (candidate == target && strict)) candidate += ruleTick;
                }
                // A candidate must stay above the previous band's edge, sit inside this band, not
                // cross the target, and divide evenly by the tick that ExecutionProtocol reports
                // for it.
                if (candidate > 0m && (lowerInclusive ? candidate > lower : candidate >= lower) &&
                    rule.Contains(candidate) &&
                    (side == WelviTor.Engine.OrderSide.Buy ? candidate <= target : candidate >= target) &&
                    candidate % ExecutionProtocol.PriceTick(instrument, candidate) == 0 &&
                    (best is null || (side == WelviTor.Engine.OrderSide.Buy ? candidate > best.Value : candidate < best.Value)))
                    best = candidate;
                lower = high;
                lowerInclusive = !rule.HighPriceExclusive;
            }
            return best ?? 0m;
        }
        if (price <= 0m || levelsAway < 0 || levelsAway > 10000 ||
            !Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(price));
        var answer = Nearest(price, false);
        // Level 1 from a buy at 10.00 on a 0.05 grid gives 9.95; the loop stops early once Nearest
        // returns 0.
        for (int i = 0; i < levelsAway && answer > 0m; i++) answer = Nearest(answer, true);
        return answer;
    }
}

using System.Globalization;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// The DOM ladder's price grid: the broker's tick size, or its price bands where the tick changes
/// with the price. Rows run from the highest price down; off-grid market or order prices are
/// inserted where they fall, with a gap marker above a row that skips grid prices.
/// </summary>
internal static class ExecutionDomLadderModel
{
    public static bool ValidGrid(ExecutionInstrument? instrument) =>
        instrument is { PriceTickSize: > 0 } &&
        (instrument.PriceTickBands is not { Length: > 0 } bands ||
         bands.All(band => band.TickSize > 0) && bands.Zip(bands.Skip(1)).All(pair => pair.First.HighPrice < pair.Second.HighPrice));

    /// <summary>The tick that applies at price, or null without a valid grid.</summary>
    public static decimal? TickAt(ExecutionInstrument? instrument, decimal price) =>
        !ValidGrid(instrument) ? null : instrument!.PriceTickBands?.FirstOrDefault(band => band.Contains(price))?.TickSize ?? instrument.PriceTickSize;

    /// <summary>The midpoint of a two-sided quote, else the one side that is known.</summary>
    public static decimal? MarketCenter(decimal? bid, decimal? ask) =>
        bid is { } b && ask is { } a ? (b + a) / 2m : bid ?? ask;

    /// <summary>Moves a grid price by whole ticks, up for positive steps, following the bands.</summary>
    public static decimal Move(ExecutionInstrument? instrument, decimal price, int steps)
    {
        if (!ValidGrid(instrument)) return price;
        var current = Snap(instrument!, price);
        for (var index = 0; index < Math.Abs(steps); index++)
        {
            var next = steps > 0 ? current + TickAbove(instrument!, current) : current - TickBelow(instrument!, current);
            if (next <= 0) break;
            current = next;
        }
        return current;
    }

    public static ExecutionDomLadderRow[] Project(ExecutionInstrument? instrument, decimal? bid, decimal? ask, decimal? bidSize, decimal? askSize,
        decimal? center, int requested, bool following, IEnumerable<decimal> orderPrices)
    {
        var decimals = MinimumDecimals(instrument);
        var marked = new[] { bid, ask }.OfType<decimal>().Concat(orderPrices).Where(price => price > 0).ToHashSet();
        List<decimal> prices;
        if (ValidGrid(instrument) && (center ?? MarketCenter(bid, ask)) is { } middle && middle > 0)
        {
            var count = Math.Max(1, requested);
            var top = Move(instrument, middle, count / 2);
            prices = [top];
            while (prices.Count < count)
            {
                var next = prices[^1] - TickBelow(instrument!, prices[^1]);
                if (next <= 0) break;
                prices.Add(next);
            }
            var low = prices[^1];
            foreach (var price in marked.Where(price => price <= top && price >= low && !prices.Contains(price))) prices.Add(price);
            // A following ladder keeps the live market in view even when it moved off the window.
            if (following)
                foreach (var price in new[] { bid, ask }.OfType<decimal>().Where(price => price > 0 && !prices.Contains(price))) prices.Add(price);
        }
        else
            prices = [.. marked];
        prices = prices.Distinct().OrderByDescending(price => price).ToList();
        var largest = new[] { bidSize, askSize }.OfType<decimal>().DefaultIfEmpty(0m).Max();
        var rows = new ExecutionDomLadderRow[prices.Count];
        for (var index = 0; index < prices.Count; index++)
        {
            var price = prices[index];
            var isBid = bid == price;
            var isAsk = ask == price;
            var skipped = index > 0 && (!ValidGrid(instrument) || prices[index - 1] - TickAbove(instrument!, price) > price);
            rows[index] = new ExecutionDomLadderRow(price, isBid ? bidSize : null, isAsk ? askSize : null, isBid, isAsk)
            {
                MinimumPriceDecimals = decimals,
                HasSkippedPricesAbove = skipped,
                BidBarWidth = isBid && bidSize is { } b && largest > 0 ? (double)(b / largest) : 0,
                AskBarWidth = isAsk && askSize is { } a && largest > 0 ? (double)(a / largest) : 0
            };
        }
        return rows;
    }

    public static string FormatPrice(ExecutionInstrument? instrument, decimal price) => FormatPrice(price, MinimumDecimals(instrument));

    /// <summary>Invariant text with at least the grid's decimals and no trailing zeros beyond them.</summary>
    public static string FormatPrice(decimal price, int minimumDecimals) =>
        price.ToString("0." + new string('0', Math.Clamp(minimumDecimals, 0, 20)) + new string('#', 28 - Math.Clamp(minimumDecimals, 0, 20)), CultureInfo.InvariantCulture).TrimEnd('.');

    private static int MinimumDecimals(ExecutionInstrument? instrument) => !ValidGrid(instrument) ? 0 :
        new[] { instrument!.PriceTickSize }.Concat(instrument.PriceTickBands?.Select(band => band.TickSize) ?? []).Max(Scale);

    private static int Scale(decimal value) => (decimal.GetBits(value / 1.0000000000000000000000000000m)[3] >> 16) & 0xff;

    private static decimal Snap(ExecutionInstrument instrument, decimal price)
    {
        var tick = TickAt(instrument, price)!.Value;
        return decimal.Floor(price / tick) * tick;
    }

    private static decimal TickAbove(ExecutionInstrument instrument, decimal price) =>
        instrument.PriceTickBands?.FirstOrDefault(band => price < band.HighPrice)?.TickSize ?? instrument.PriceTickSize;

    private static decimal TickBelow(ExecutionInstrument instrument, decimal price) =>
        instrument.PriceTickBands?.FirstOrDefault(band => price <= band.HighPrice)?.TickSize ?? instrument.PriceTickSize;
}

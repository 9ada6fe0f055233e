/*
 * Groups broker bid/ask quotes into time-bucketed candles for the execution chart. Bucket maps a
 * timestamp to the UTC start and end of its candle. Aggregate walks the quotes in time order,
 * opening a bar whenever a quote's bucket start differs from the last bar's and otherwise widening
 * that bar with the quote's midpoint. Choices pairs each timeframe with its display label.
 */
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed record ExecutionChartTimeframeChoice(ExecutionChartTimeframe Value, string Label)
{
    /// <summary>
    /// Returns the label, so a choice turned into text shows its caption instead of the record's
    /// default member listing.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record ExecutionQuoteBar(
    DateTimeOffset OpenUtc,
    DateTimeOffset EndUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    int ObservationCount,
    bool InProgress);

public static class ExecutionQuoteBars
{
    /// <summary>
    /// Expression-bodied, so each read builds a fresh array.
    /// </summary>
    public static ExecutionChartTimeframeChoice[] Choices =>
    [
        new(ExecutionChartTimeframe.BidAskTicks, "Bid / ask ticks"),
        new(ExecutionChartTimeframe.Minute1, "1 min"),
        new(ExecutionChartTimeframe.Minute5, "5 min"),
        new(ExecutionChartTimeframe.Minute15, "15 min"),
        new(ExecutionChartTimeframe.Minute30, "30 min"),
        new(ExecutionChartTimeframe.Hour1, "60 min"),
        new(ExecutionChartTimeframe.Daily, "Daily"),
        new(ExecutionChartTimeframe.Weekly, "Weekly"),
        new(ExecutionChartTimeframe.Monthly, "Monthly")
    ];

    public static (DateTimeOffset OpenUtc, DateTimeOffset EndUtc) Bucket(DateTimeOffset timestamp, ExecutionChartTimeframe timeframe)
    {
        var utc = timestamp.ToUniversalTime();
        var day = new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero);
        if (timeframe == ExecutionChartTimeframe.Daily) return (day, day.AddDays(1));
        if (timeframe == ExecutionChartTimeframe.Weekly)
        {
            // Steps back to Monday: Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3)
            // gives 2.
            var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
            return (monday, monday.AddDays(7));
        }
        if (timeframe == ExecutionChartTimeframe.Monthly)
        {
            var month = new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
            return (month, month.AddMonths(1));
        }
        var minutes = timeframe switch
        {
            ExecutionChartTimeframe.Minute1 => 1,
            ExecutionChartTimeframe.Minute5 => 5,
            ExecutionChartTimeframe.Minute15 => 15,
            ExecutionChartTimeframe.Minute30 => 30,
            ExecutionChartTimeframe.Hour1 => 60,
            _ => throw new ArgumentOutOfRangeException(nameof(timeframe))
        };
        // Integer division floors the minute of the day to the bucket size, e.g. 14:37 at 15
        // minutes is 877/15*15 = 870, giving 14:30 to 14:45.
        var candle = day.AddMinutes((utc.Hour * 60 + utc.Minute) / minutes * minutes);
        return (candle, candle.AddMinutes(minutes));
    }

    public static ExecutionQuoteBar[] Aggregate(
        IEnumerable<BrokerQuote> quotes,
        ExecutionChartTimeframe timeframe,
        DateTimeOffset now)
    {
        if (timeframe == ExecutionChartTimeframe.BidAskTicks)
            return [];

        // Drops quotes without a positive bid, with ask below bid or observed after now, keeps at
        // most 4096, then sorts by time so bucket changes arrive in order.
        var ordered = quotes
            .Where(q => q.Bid > 0m && q.Ask >= q.Bid && q.ObservedUtc <= now)
            .TakeLast(4096)
            .OrderBy(q => q.ObservedUtc)
            .ToArray();
        var bars = new List<ExecutionQuoteBar>();
        foreach (var quote in ordered)
        {
            var (openUtc, endUtc) = Bucket(quote.ObservedUtc, timeframe);
            // Midpoint of the spread, e.g. bid 1.10 and ask 1.12 give 1.11.
            var mid = quote.Bid + (quote.Ask - quote.Bid) / 2m;
            // A bucket with no quotes yields no bar, so gaps are skipped.
            if (bars.Count == 0 || bars[^1].OpenUtc != openUtc)
            {
                // InProgress is set once, when the bar opens, and is true while now is before the
                // bucket end.
                bars.Add(new ExecutionQuoteBar(openUtc, endUtc, mid, mid, mid, mid, 1, now < endUtc));
                continue;
            }
            var last = bars[^1];
            bars[^1] = last with
            {
                High = Math.Max(last.High, mid),
                Low = Math.Min(last.Low, mid),
                Close = mid,
                ObservationCount = last.ObservationCount + 1
            };
        }
        return bars.ToArray();
    }
}

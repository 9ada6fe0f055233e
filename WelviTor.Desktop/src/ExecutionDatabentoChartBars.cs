using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// Joins Databento historical minute bars with minute bars built from captured live trades:
/// history covers up to its end, captured minutes cover what follows, and both are rolled up to
/// the chart timeframe, keeping the latest count bars.
/// </summary>
internal static class ExecutionDatabentoChartBars
{
    public static BrokerHistoricalBars Merge(BrokerHistoricalBars captured, DatabentoMinuteHistory? history, ExecutionChartTimeframe timeframe,
        int count, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(captured);
        var minutes = (history?.Bars ?? [])
            .Concat(captured.Bars.Where(bar => history is null || bar.OpenUtc >= history.EndUtc))
            .OrderBy(bar => bar.OpenUtc)
            .ToArray();
        var earliest = captured.Bars.FirstOrDefault()?.OpenUtc ?? now;
        var bars = minutes
            .GroupBy(bar => ExecutionQuoteBars.Bucket(bar.OpenUtc, timeframe))
            .Select(group => new BrokerHistoricalBar(group.Key.OpenUtc, group.Key.EndUtc, group.First().Open, group.Max(bar => bar.High),
                group.Min(bar => bar.Low), group.Last().Close,
                group.Key.EndUtc > now || group.Any(bar => bar.IsPartial) || history is null && group.Key.OpenUtc < earliest,
                group.Any(bar => bar.Volume is null) ? null : group.Sum(bar => bar.Volume)))
            .OrderBy(bar => bar.OpenUtc)
            .TakeLast(Math.Max(1, count))
            .ToArray();
        return captured with
        {
            Period = ExecutionMarketWindow.HistoryPeriod(timeframe),
            Bars = bars,
            SourceDescription = history is null
                ? captured.SourceDescription
                : "Databento historical minute bars, then captured trades · UTC intervals"
        };
    }
}

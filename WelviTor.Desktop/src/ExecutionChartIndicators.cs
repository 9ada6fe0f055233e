using WelviTor.Charting;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>Runs the charting indicator rules over broker or feed candle bars.</summary>
public static class ExecutionChartIndicators
{
    public static IndicatorSpec[] Validate(IReadOnlyList<IndicatorSpec> specifications) =>
        ChartIndicatorCalculator.ValidateSpecifications(specifications);

    public static ChartSeries[] Calculate(IReadOnlyList<BrokerHistoricalBar> bars, IReadOnlyList<IndicatorSpec> specifications)
    {
        ArgumentNullException.ThrowIfNull(bars);
        var candles = bars.TakeLast(ChartIndicatorCalculator.MaximumCandles)
            .Select(bar => new ChartCandle(bar.OpenUtc.ToUniversalTime(), bar.EndUtc.ToUniversalTime(), bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, 1))
            .ToArray();
        var series = ChartIndicatorCalculator.Calculate(candles, specifications);
        // The series line up with the last bars; earlier bars (beyond the cap) get no value.
        var skipped = bars.Count - candles.Length;
        return skipped == 0 ? series : series.Select(item => item with { Values = [.. new double?[skipped], .. item.Values] }).ToArray();
    }
}

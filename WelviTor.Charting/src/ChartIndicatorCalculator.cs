/*
 * Computes indicator series over a caller-supplied candle list. Specifications are validated
 * through the same path as chart requests, and every candle is checked for ordering and OHLC
 * consistency. The candles are then fed one at a time to an IndicatorEngine, whose per-row outputs
 * are spread into one array per descriptor.
 */
namespace WelviTor.Charting;

/// <summary>Applies the checked chart indicator semantics to supplied candles.</summary>
public static class ChartIndicatorCalculator
{
    public const int MaximumCandles = 5000;

    public static IndicatorSpec[] ValidateSpecifications(IReadOnlyList<IndicatorSpec> specifications)
    {
        ArgumentNullException.ThrowIfNull(specifications);
        if (specifications.Count > 12)
            throw new ArgumentException("Select at most 12 indicators.", nameof(specifications));
        // Wrapping the specifications in a request lets ChartValidation.Snapshot apply its
        // indicator checks; only the Indicators of its result are used.
        var request = new ChartRequest("0".PadLeft(64, '0'), ChartInterval.Native, null, null, MaximumCandles, [.. specifications]);
        return ChartValidation.Snapshot(request).Indicators;
    }

    public static ChartSeries[] Calculate(IReadOnlyList<ChartCandle> candles, IReadOnlyList<IndicatorSpec> specifications)
    {
        ArgumentNullException.ThrowIfNull(candles);
        if (candles.Count > MaximumCandles)
            throw new ArgumentException($"Supply at most {MaximumCandles} candles.", nameof(candles));
        var indicators = ValidateSpecifications(specifications);
        var source = candles.ToArray();
        for (int i = 0; i < source.Length; i++)
        {
            var candle = source[i] ?? throw new ArgumentException("A candle cannot be null.", nameof(candles));
            // Openings must strictly increase, so duplicate opening times are rejected. A null
            // Volume passes because the "is < 0" pattern matches only a non-null negative value.
            if (candle.OpenUtc.Offset != TimeSpan.Zero || candle.CloseUtc.Offset != TimeSpan.Zero ||
                candle.OpenUtc >= candle.CloseUtc || i > 0 && candle.OpenUtc <= source[i - 1].OpenUtc ||
                candle.High < candle.Low || candle.High < candle.Open || candle.High < candle.Close ||
                candle.Low > candle.Open || candle.Low > candle.Close || candle.Volume is < 0 || candle.SourceRows < 0)
                throw new ArgumentException("Candles require strictly ordered UTC openings, positive durations and valid OHLC values.", nameof(candles));
        }
        var engine = new IndicatorEngine(indicators);
        var output = engine.Descriptors.Select(d => new ChartSeries(d.Id, d.Name, d.Kind, d.Pane, new double?[source.Length])).ToArray();
        for (int row = 0; row < source.Length; row++)
        {
            var values = engine.Add(source[row]);
            // The column index addresses both values and output, which was built in Descriptors
            // order, so row i of every series lines up with candle i.
            for (int column = 0; column < output.Length; column++) output[column].Values[row] = values[column];
        }
        return output;
    }
}

/*
 * Defines the chart interval and indicator kind enumerations and a result record pairing a chart
 * request with its dataset, candles, indicator series, row counts and a truncation flag.
 */
using System.Text.Json.Serialization;
using WelviTor.Data;
using WelviTor.Engine;

namespace WelviTor.Charting;

public enum ChartInterval
{
    Native = 0,
    Minute1,
    Minute5,
    Minute15,
    Hour1,
    Day1,
    Week1,
    Month1,
}

public enum IndicatorKind
{
    Sma = 0,
    Ema,
    Bollinger,
    Rsi,
    Macd,
    Atr,
}

public sealed record ChartResult(
    ChartRequest Request,
    DatasetManifest Dataset,
    ChartInterval EffectiveInterval,
    string PriceConvention,
    ChartCandle[] Candles,
    ChartSeries[] Series,
    long TotalCandles,
    long SourceRows,
    bool Truncated)
{
    /// <summary>
    /// SourceDatasets is left out of serialized JSON entirely when it is null, rather than written
    /// as a null property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DatasetManifest[]? SourceDatasets { get; init; }
}

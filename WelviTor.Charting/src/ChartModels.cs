/*
 * Immutable records for a chart query and its results: ChartRequest carries the dataset, bucket
 * interval, optional UTC bounds, a candle cap and indicator specs, and the answer comes back as
 * candles and named value series.
 */
namespace WelviTor.Charting;

using System.Text.Json.Serialization;

/// <summary>Serializable indicator definition.</summary>
public sealed record IndicatorSpec(
    IndicatorKind Kind,
    int Period = 20,
    int FastPeriod = 12,
    int SlowPeriod = 26,
    int SignalPeriod = 9,
    double Deviations = 2);

/// <summary>
/// CalendarTimeZoneId is left out of serialized JSON when it is null.
/// </summary>
public sealed record ChartRequest(
    string DatasetId,
    ChartInterval Interval = ChartInterval.Native,
    DateTimeOffset? StartUtc = null,
    DateTimeOffset? EndUtc = null,
    int MaximumCandles = 5000,
    IndicatorSpec[]? Indicators = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CalendarTimeZoneId = null);

public sealed record ChartCandle(DateTimeOffset OpenUtc, DateTimeOffset CloseUtc, decimal Open, decimal High, decimal Low, decimal Close, decimal? Volume, long SourceRows);
public sealed record ChartSeries(string Id, string Name, IndicatorKind Kind, string Pane, double?[] Values);

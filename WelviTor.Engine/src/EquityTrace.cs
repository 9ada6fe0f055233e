using System.Text.Json.Serialization;

namespace WelviTor.Engine;

/// <summary>One equity observation indexed by its source event.</summary>
/// <param name="EventOrdinal">Event ordinal.</param>
/// <param name="TimestampUtc">Event timestamp, when known.</param>
/// <param name="Equity">Equity after applying the event.</param>
/// <param name="RunningPeak">Highest equity observed through this event.</param>
/// <param name="Drawdown">Equity minus the running peak.</param>
/// <param name="DrawdownPercent">Drawdown relative to the running peak, when available.</param>
public sealed record EquityPoint(
    long EventOrdinal,
    DateTimeOffset? TimestampUtc,
    decimal Equity,
    decimal RunningPeak,
    decimal Drawdown,
    decimal? DrawdownPercent);

/// <summary>Observed equity trajectory and drawdown summary for one model calculation.</summary>
/// <param name="SchemaVersion">Version of the trace shape.</param>
/// <param name="Currency">Currency for every equity and drawdown amount.</param>
/// <param name="InitialEquity">Equity before the first event.</param>
/// <param name="Observations">Number of equity observations.</param>
/// <param name="SamplingStride">Input-event distance between adjacent observations.</param>
/// <param name="MaximumDrawdown">Deepest drawdown observed.</param>
/// <param name="MaximumDrawdownPercent">Deepest relative drawdown, when available.</param>
/// <param name="Points">Observed equity points.</param>
public sealed record EquityTrace(
    int SchemaVersion,
    string Currency,
    decimal InitialEquity,
    long Observations,
    long SamplingStride,
    decimal MaximumDrawdown,
    decimal? MaximumDrawdownPercent,
    EquityPoint[] Points)
{
    /// <summary>Daily return statistics, when available.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EquityDailyReturnStatistics? DailyReturns { get; init; }

    /// <summary>Path drawdown statistics, when available.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EquityPathStatistics? PathStatistics { get; init; }

    /// <summary>Observation at which <see cref="MaximumDrawdownPercent"/> occurred, when available.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EquityPoint? MaximumPercentObservation { get; init; }
}

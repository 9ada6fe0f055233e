using System.Runtime.CompilerServices;

namespace WelviTor.Engine;

/// <summary>
/// Daily equity metrics from the latest equity observation of each UTC day.
/// Days without observations are calendar absence, not zero-return days.
/// Closes are observed equity values, never benchmark prices.
/// </summary>
public sealed record EquityDailyReturnStatistics(
    int SchemaVersion,
    string Convention,
    int AnnualizationFactor,
    decimal BenchmarkReturn,
    long ObservedDayCount,
    long ReturnCount,
    DateOnly? FirstUtcDate,
    DateOnly? LastUtcDate,
    decimal? FirstClose,
    decimal? LastClose,
    int MaximumGapCalendarDays,
    decimal? MeanReturn,
    decimal? SumSquaredDeviations,
    string? UndefinedReason);

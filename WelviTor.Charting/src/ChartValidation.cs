/*
 * Checks a chart request and returns a copy whose indicator array is rebuilt, so later writes to
 * the caller's array cannot change the snapshot. Validation stops at the first broken rule with an
 * ArgumentException or ArgumentOutOfRangeException. Identifier gives each indicator a
 * culture-independent key used to reject duplicates, and IntervalTicks maps fixed intervals to
 * tick lengths.
 */
namespace WelviTor.Charting;

using System.Globalization;
using WelviTor.Data;

internal static class ChartValidation
{
    internal static ChartRequest Snapshot(ChartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        DataProtocol.ValidateDatasetId(request.DatasetId);
        if (!Enum.IsDefined(request.Interval))
            throw new ArgumentOutOfRangeException(nameof(request.Interval));
        if (request.MaximumCandles is < 1 or > ChartIndicatorCalculator.MaximumCandles)
            throw new ArgumentOutOfRangeException(nameof(request.MaximumCandles),
                "Expected 1..5000 candles.");
        // The offset must be exactly zero, so an instant given as 12:00+02:00 is rejected even
        // though it names a valid moment.
        if ((request.StartUtc.HasValue && request.StartUtc.Value.Offset != TimeSpan.Zero) ||
            (request.EndUtc.HasValue && request.EndUtc.Value.Offset != TimeSpan.Zero))
            throw new ArgumentException("Chart bounds must explicitly use zero-offset UTC.", nameof(request));
        // This is checked only when both bounds are present; equal bounds are rejected, so the
        // range is never empty.
        if (request.StartUtc is { } start && request.EndUtc is { } end && start >= end)
            throw new ArgumentException("Chart StartUtc must precede EndUtc.", nameof(request));
        ChartCalendar.ResolveZone(request.CalendarTimeZoneId);
        // A null indicator list is treated as empty and yields a snapshot with a zero-length
        // array.
        var source = request.Indicators ?? [];
        if (source.Length > 12)
            throw new ArgumentException("Select at most 12 indicators.", nameof(request));
        var indicators = new IndicatorSpec[source.Length];
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < source.Length; index++)
        {
            var spec = source[index] ?? throw new ArgumentException("An indicator cannot be null.", nameof(request));
            if (!Enum.IsDefined(spec.Kind)) throw new ArgumentOutOfRangeException(nameof(spec.Kind));
            // All four periods and Deviations are checked for every kind, including fields that
            // kind does not use.
            if (spec.Period is < 1 or > 500 ||
                spec.FastPeriod is < 1 or > 500 ||
                spec.SlowPeriod is < 1 or > 500 ||
                spec.SignalPeriod is < 1 or > 500)
                throw new ArgumentException("Indicator periods must be between 1 and 500.", nameof(request));
            if ((spec.Kind is IndicatorKind.Rsi or IndicatorKind.Atr) && spec.Period < 2)
                throw new ArgumentException("RSI and ATR require a period of at least 2.", nameof(request));
            if (spec.Kind is IndicatorKind.Macd && spec.FastPeriod >= spec.SlowPeriod)
                throw new ArgumentException("MACD fast period must be less than its slow period.", nameof(request));
            if (!double.IsFinite(spec.Deviations) || spec.Deviations <= 0 || spec.Deviations > 10)
                throw new ArgumentException("Bollinger deviations must be finite, positive and at most 10.", nameof(request));
            // Duplicates are judged by Identifier, so specs differing only in unused fields
            // collide: two Rsi specs with Period 14 but different FastPeriod both map to rsi:14.
            if (!identifiers.Add(Identifier(spec))) throw new ArgumentException("Duplicate effective indicator specifications are not allowed.", nameof(request));
            indicators[index] = spec with { };
        }
        return request with { Indicators = indicators };
    }

    /// <summary>
    /// Only the fields a kind uses go into the key; Deviations uses round-trip format, so 2 and 2.5
    /// give bollinger:20:2 and bollinger:20:2.5.
    /// </summary>
    internal static string Identifier(IndicatorSpec spec) => spec.Kind switch
    {
        IndicatorKind.Bollinger => $"bollinger:{Number(spec.Period)}:{spec.Deviations.ToString("R", CultureInfo.InvariantCulture)}",
        IndicatorKind.Macd => $"macd:{Number(spec.FastPeriod)}:{Number(spec.SlowPeriod)}:{Number(spec.SignalPeriod)}",
        _ => $"{spec.Kind.ToString().ToLowerInvariant()}:{Number(spec.Period)}"
    };

    /// <summary>
    /// Native and any other non-fixed value throw; Minute15 gives 15 × 600,000,000 = 9,000,000,000
    /// ticks.
    /// </summary>
    internal static long IntervalTicks(ChartInterval interval) => interval switch
    {
        ChartInterval.Minute1 => TimeSpan.TicksPerMinute,
        ChartInterval.Minute5 => 5 * TimeSpan.TicksPerMinute,
        ChartInterval.Minute15 => 15 * TimeSpan.TicksPerMinute,
        ChartInterval.Hour1 => TimeSpan.TicksPerHour,
        ChartInterval.Day1 => TimeSpan.TicksPerDay,
        _ => throw new ArgumentException("A fixed interval is required.", nameof(interval))
    };

    /// <summary>
    /// Invariant culture keeps identifiers the same under every thread culture.
    /// </summary>
    private static string Number(int value)
        => value.ToString(CultureInfo.InvariantCulture);
}

/*
 * Condenses a UTC equity path into a versioned record holding a time-weighted drawdown area, for a
 * pain index, and regression moments of daily closes, for a K-ratio. EquityPathCollector takes
 * points through Observe in nondecreasing time order and closes each UTC calendar day when a later
 * date arrives. Complete snapshots the totals without disturbing the collector. FromCompleteTrace
 * replays an unsampled EquityTrace through a collector. Validate checks a supplied record against
 * that trace and a ReplayResult, first by structural bounds and then, when the trace is unsampled,
 * by recomputation.
 */
namespace WelviTor.Engine;

/// <summary>
/// X is the zero-based index of each observed day, and the equity is that day's close scaled by the
/// initial equity; the three sums are centered co-moments, not raw sums.
/// </summary>
public sealed record EquityPathStatistics(
    int SchemaVersion,
    string Convention,
    long Observations,
    DateTimeOffset? FirstUtc,
    DateTimeOffset? LastUtc,
    long DurationTicks,
    double DrawdownPercentTicks,
    long ObservedDayCount,
    int MaximumGapCalendarDays,
    decimal? FirstClose,
    decimal? LastClose,
    double MeanX,
    double MeanEquity,
    double SumSquaredX,
    double SumSquaredEquity,
    double SumCrossDeviation);

public sealed class EquityPathCollector
{
    /// <summary>
    /// Validate rejects any record whose Convention differs from this constant.
    /// </summary>
    public const string Convention = "elapsed-pain-observed-utc-close-zephyr-k-v1";
    private readonly decimal initial;
    private DateTimeOffset? first, last;
    private DateOnly? pendingDate, previousDate;
    /// <summary>
    /// The last equity seen on pendingDate, which becomes that day's close once a later date
    /// arrives or Complete runs.
    /// </summary>
    private decimal pendingClose;
    private decimal? firstClose, lastClose;
    private long observations, days;
    private int maximumGap;
    /// <summary>
    /// Kahan compensation term that carries the rounding lost from area between additions.
    /// </summary>
    private double area, areaCorrection;
    private double previousDrawdown;
    private double meanX, meanY, xx, yy, xy;

    public EquityPathCollector(decimal initialEquity)
    {
        if (initialEquity < 0) throw new ArgumentOutOfRangeException(nameof(initialEquity));
        initial = initialEquity;
    }

    public void Observe(DateTimeOffset timestamp, decimal equity, decimal? drawdownPercent)
    {
        if (timestamp.Offset != TimeSpan.Zero || (last is not null && timestamp < last) || drawdownPercent < 0)
            throw new ArgumentException("Equity path statistics require nondecreasing UTC times and nonnegative drawdowns.");
        if (last is not null)
        {
            // Left-step integration: the drawdown from the previous point holds until this
            // timestamp. Equal timestamps add nothing.
            double contribution = previousDrawdown * (timestamp - last.Value).Ticks - areaCorrection;
            double updated = area + contribution;
            areaCorrection = (updated - area) - contribution;
            area = updated;
        }
        first ??= timestamp;
        last = timestamp;
        observations++;
        // With zero initial equity, drawdown is forced to 0 and may be null; otherwise a missing
        // drawdown throws.
        previousDrawdown = initial == 0 ? 0D : (double)(drawdownPercent ?? throw new ArgumentException("Positive initial equity needs a drawdown percentage."));
        var date = DateOnly.FromDateTime(timestamp.UtcDateTime);
        // A date change finalizes the previous day with the last equity recorded on it.
        if (pendingDate is DateOnly old && date != old) FinalizeDay(old, pendingClose);
        pendingDate = date;
        pendingClose = equity;
    }

    private void FinalizeDay(DateOnly date, decimal close)
    {
        firstClose ??= close;
        // Gap in calendar days between consecutive observed dates, so adjacent days give 1.
        if (previousDate is DateOnly old) maximumGap = Math.Max(maximumGap, date.DayNumber - old.DayNumber);
        previousDate = date;
        lastClose = close;
        double x = days++;
        // Equity is normalized by initial equity when it is positive, so the regression slope is
        // in multiples of the starting capital per day.
        double y = initial > 0 ? (double)close / (double)initial : (double)close;
        // Welford-style update. For closes 1.0, 1.1, 1.3 on x = 0, 1, 2 this ends with meanX 1, xx
        // 2 and xy 0.3.
        double dx = x - meanX, dy = y - meanY;
        meanX += dx / days;
        meanY += dy / days;
        xx += dx * (x - meanX);
        yy += dy * (y - meanY);
        xy += dx * (y - meanY);
    }

    public EquityPathStatistics Complete()
    {
        // The shallow clone lets the pending day be finalized for the result while this collector
        // keeps accepting observations.
        var copy = (EquityPathCollector)MemberwiseClone();
        if (copy.pendingDate is DateOnly date) copy.FinalizeDay(date, copy.pendingClose);
        return new(1, Convention, observations, first, last,
                   first is DateTimeOffset start && last is DateTimeOffset end ? (end - start).Ticks : 0L, area,
                   copy.days, copy.maximumGap, copy.firstClose, copy.lastClose, copy.meanX, copy.meanY, copy.xx, copy.yy, copy.xy);
    }

    /// <summary>
    /// The mean drawdown percentage over the path's elapsed time, because the area is percent ×
    /// ticks.
    /// </summary>
    public static double? PainIndex(EquityPathStatistics s, decimal initialEquity)
        => initialEquity > 0 && s.DurationTicks > 0 ? s.DrawdownPercentTicks / s.DurationTicks : null;

    public static double? KRatio(EquityPathStatistics s, decimal initialEquity)
    {
        if (initialEquity <= 0 || s.ObservedDayCount < 3 || s.SumSquaredX <= 0 || s.SumSquaredEquity <= 0) return null;
        // Residual sum of squares of the least-squares line of normalized equity on day index.
        double residual = s.SumSquaredEquity - s.SumCrossDeviation * s.SumCrossDeviation / s.SumSquaredX;
        // A near-perfect fit (relative to the total variation) would make the standard error
        // vanish, so no ratio is returned.
        if (residual <= s.SumSquaredEquity * 1e-12) return null;
        double slope = s.SumCrossDeviation / s.SumSquaredX;
        // Standard error of the slope with n − 2 degrees of freedom; the K-ratio is the slope
        // divided by it.
        double standardError = Math.Sqrt(residual / (s.ObservedDayCount - 2) / s.SumSquaredX);
        double result = slope / standardError;
        return double.IsFinite(result) ? result : null;
    }

    public static EquityPathStatistics FromCompleteTrace(EquityTrace trace)
    {
        // Only stride 1 keeps every observation, so this is the only case that can rebuild the
        // statistics.
        if (trace.SamplingStride != 1) throw new InvalidOperationException("Sampled display points cannot reconstruct full-path statistics.");
        var collector = new EquityPathCollector(trace.InitialEquity);
        // Points with EventOrdinal 0 or below are not fed to the collector.
        foreach (var point in trace.Points)
            if (point.EventOrdinal > 0) collector.Observe(point.TimestampUtc ?? throw new InvalidDataException("Missing observation time."), point.Equity, point.DrawdownPercent);
        return collector.Complete();
    }

    public static void Validate(EquityPathStatistics s, EquityTrace trace, ReplayResult result)
    {
        // Relative tolerance with an absolute floor of 1e-10 for values near zero.
        bool Near(double left, double right) => Math.Abs(left - right) <= 1e-10 * Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right)));
        // Pure relative tolerance; two zeros still compare equal.
        bool Same(double left, double right) => Math.Abs(left - right) <= 1e-12 * Math.Max(Math.Abs(left), Math.Abs(right));
        if (s.SchemaVersion != 1 || s.Convention != Convention || s.Observations != trace.Observations
            || s.ObservedDayCount < 0 || s.ObservedDayCount > s.Observations || s.DurationTicks < 0
            || s.MaximumGapCalendarDays < 0
            || !new[] { s.DrawdownPercentTicks, s.MeanX, s.MeanEquity, s.SumSquaredX, s.SumSquaredEquity, s.SumCrossDeviation }.All(double.IsFinite)
            || s.DrawdownPercentTicks < 0 || s.SumSquaredX < 0 || s.SumSquaredEquity < 0)
            throw new InvalidDataException("Invalid equity path schema, counts or moments.");
        if (s.Observations == 0)
        {
            // Record equality against a fresh collector's output demands every field match the
            // untouched defaults.
            if (s != new EquityPathCollector(trace.InitialEquity).Complete()) throw new InvalidDataException("Empty equity path has fabricated statistics.");
        }
        else
        {
            if (s.FirstUtc is not DateTimeOffset start || s.LastUtc is not DateTimeOffset end
                || start.Offset != TimeSpan.Zero || end.Offset != TimeSpan.Zero
                || start != result.FirstEventTime || end != result.LastEventTime
                || end < start || s.DurationTicks != (end - start).Ticks || s.ObservedDayCount < 1
                || s.FirstClose is null || s.LastClose != result.Portfolio.Equity)
                throw new InvalidDataException("Equity path boundaries differ from the replay.");
            int calendarSpan = DateOnly.FromDateTime(end.UtcDateTime).DayNumber - DateOnly.FromDateTime(start.UtcDateTime).DayNumber;
            long days = s.ObservedDayCount;
            // Day indexes are exactly 0..n−1, so meanX is (n−1)/2 and SumSquaredX is n(n²−1)/12;
            // for n = 3 these are 1 and 2.
            if (days > calendarSpan + 1 || !Near(s.MeanX, (days - 1) / 2D) || !Near(s.SumSquaredX, days * ((double)days * days - 1) / 12)
                || ((days == 1 && (calendarSpan != 0 || s.FirstClose != s.LastClose || s.MaximumGapCalendarDays != 0
                                   || s.SumSquaredEquity != 0 || s.SumCrossDeviation != 0))
                || (days > 1 && (s.MaximumGapCalendarDays < 1 || s.MaximumGapCalendarDays > calendarSpan - (days - 2)
                                 || (long)s.MaximumGapCalendarDays * (days - 1) < calendarSpan)))
                || s.SumCrossDeviation * s.SumCrossDeviation > s.SumSquaredX * s.SumSquaredEquity * (1 + 1e-10)
                || (s.DurationTicks == 0 && s.DrawdownPercentTicks != 0)
                || (trace.InitialEquity == 0 && s.DrawdownPercentTicks != 0)
                || (trace.MaximumDrawdownPercent is decimal traceMax && s.DrawdownPercentTicks > (double)traceMax * s.DurationTicks * (1 + 1e-10)))
                throw new InvalidDataException("Equity path moments or drawdown area are inconsistent.");
            if (trace.DailyReturns is EquityDailyReturnStatistics returns && (s.ObservedDayCount != returns.ObservedDayCount || s.FirstClose != returns.FirstClose || s.LastClose != returns.LastClose || s.MaximumGapCalendarDays != returns.MaximumGapCalendarDays))
                throw new InvalidDataException("Equity path daily coverage differs from daily returns.");
        }
        if (trace.SamplingStride == 1)
        {
            var replay = FromCompleteTrace(trace);
            // The with-expression copies the recomputed floating fields, so record equality
            // compares every other field exactly. The floats are then compared with the tight
            // relative tolerance.
            if (s with { DrawdownPercentTicks = replay.DrawdownPercentTicks, MeanX = replay.MeanX, MeanEquity = replay.MeanEquity,
                         SumSquaredX = replay.SumSquaredX, SumSquaredEquity = replay.SumSquaredEquity, SumCrossDeviation = replay.SumCrossDeviation } != replay
                || !Same(s.DrawdownPercentTicks, replay.DrawdownPercentTicks)
                || !Same(s.MeanX, replay.MeanX) || !Same(s.MeanEquity, replay.MeanEquity) || !Same(s.SumSquaredX, replay.SumSquaredX)
                || !Same(s.SumSquaredEquity, replay.SumSquaredEquity) || !Same(s.SumCrossDeviation, replay.SumCrossDeviation))
                throw new InvalidDataException("Equity path statistics differ from complete retained observations.");
        }
    }
}

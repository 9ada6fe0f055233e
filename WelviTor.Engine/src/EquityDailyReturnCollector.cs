/*
 * Turns a time-ordered stream of UTC equity observations into daily simple-return statistics. The
 * last observation on each UTC date is that day's close, and each pair of consecutive observed
 * closes gives one return. The mean and sum of squared deviations of those returns are updated one
 * return at a time, so memory does not grow with the number of days. Observe keeps the current day
 * open and commits it through FinalizeDay only when a later date arrives. Complete commits the
 * open day on a copy, so observing can continue afterwards. Validate checks a statistics record
 * against a replay result and, for unsampled traces, against a fresh recomputation by
 * FromCompleteTrace.
 */
using System.IO;

namespace WelviTor.Engine;

/// <summary>
/// A single-pass accumulator of daily closes. The running return moments have
/// constant size; an overflow marks the moments as unavailable.
/// </summary>
public sealed class EquityDailyReturnCollector
{
    /// <summary>
    /// Written into every result, and Validate rejects any other value.
    /// </summary>
    public const string Convention = "utc-observed-day-close-simple-v1";
    /// <summary>
    /// The open day: every later observation on the same date overwrites pendingClose.
    /// </summary>
    private DateOnly? pendingDate;
    private decimal pendingClose;
    private DateTimeOffset? lastObservation;
    private long days;
    private DateOnly? firstDate;
    private DateOnly? lastDate;
    private decimal? firstClose, lastClose;
    private int maximumGap;
    /// <summary>
    /// Running mean of the daily returns and the sum of squared deviations from that mean.
    /// </summary>
    private decimal mean, m2;
    private string? arithmeticFailure;

    public void Observe(DateTimeOffset timestampUtc, decimal equity)
    {
        // The offset must be exactly zero, and equal timestamps are accepted.
        if (timestampUtc.Offset != TimeSpan.Zero ||
            lastObservation is { } previous && timestampUtc < previous)
            throw new ArgumentException(
                "Daily equity statistics require nondecreasing UTC observations.");
        DateOnly date = DateOnly.FromDateTime(timestampUtc.UtcDateTime);
        // A change of date commits the previous day. For example, 100 at 23:59 and then 101 at
        // 00:01 the next day commits 100 as the first day's close.
        if (pendingDate is { } current && date != current)
            FinalizeDay(current, pendingClose);
        pendingDate = date; pendingClose = equity; lastObservation = timestampUtc;
    }

    public EquityDailyReturnStatistics Complete()
    {
        // Every field is a value type or a string, so finalizing the copy leaves this collector's
        // open day untouched.
        EquityDailyReturnCollector final = (EquityDailyReturnCollector)MemberwiseClone();
        if (final.pendingDate is { } last) final.FinalizeDay(last, final.pendingClose);
        long returns = Math.Max(0, final.days - 1);
        // Reasons are checked in this order: an arithmetic failure, no days, fewer than two
        // returns, then zero variance. For example, closes 100, 110, 121 give returns 0.1 and 0.1,
        // so m2 is 0 and the result reports zero_return_variance with a mean of 0.1.
        string? failure = final.arithmeticFailure ?? (final.days == 0
            ? "no_observed_days" : returns < 2 ? "insufficient_daily_returns"
            : final.m2 == 0m ? "zero_return_variance" : null);
        // Moments are reported from a single return onward, even while the reason is
        // insufficient_daily_returns.
        bool available = returns > 0 && final.arithmeticFailure is null;
        // Schema version 1, annualization factor 1 and a zero benchmark return are fixed here.
        return new(1, Convention, 1, 0m, final.days, returns, final.firstDate,
            final.lastDate, final.firstClose, final.lastClose, final.maximumGap,
            available ? final.mean : null, available ? final.m2 : null, failure);
    }

    private void FinalizeDay(DateOnly date, decimal close)
    {
        days++;
        // The first finalized day sets the first date and close, and later days leave them
        // unchanged.
        DateOnly first = firstDate ??= date;
        decimal initialClose = firstClose ??= close;
        // The gap counts calendar days, so two consecutive dates give a gap of 1.
        if (lastDate is { } previous) maximumGap = Math.Max(
            maximumGap, date.DayNumber - previous.DayNumber);
        // Once set, the failure stops all moment updates, but later days are still counted and
        // their dates still tracked.
        if (close <= 0m) arithmeticFailure = "nonpositive_daily_close";
        if (lastClose is { } prior && arithmeticFailure is null) try
        {
            if (prior <= 0m) { arithmeticFailure = "nonpositive_daily_close"; }
            else
            {
                // Welford update: days-1 is the number of returns, including this one. For
                // example, with mean 0.1 after one return and a new close of 99 against a prior of
                // 110, the return is -0.1, delta is -0.2, the new mean is 0 and m2 is 0.02.
                decimal value = close / prior - 1m, delta = value - mean,
                    nextMean = mean + delta / (decimal)checked(days - 1), nextM2 = m2 + delta * (value - nextMean);
                // A negative sum of squares is recorded as an overflow and leaves the earlier
                // moments unchanged.
                if (nextM2 < 0m) arithmeticFailure = "arithmetic_overflow";
                else { mean = nextMean; m2 = nextM2; }
            }
        }
        catch (OverflowException) { arithmeticFailure = "arithmetic_overflow"; }
        // This updates even after a failure, so LastClose is always the final day's close.
        lastDate = date; lastClose = close;
    }

    public static EquityDailyReturnStatistics FromCompleteTrace(EquityTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        // A stride of 1 means every point was retained.
        if (trace.SamplingStride != 1)
            throw new InvalidOperationException(
                "Daily returns cannot be reconstructed from a sampled display trace.");
        var collector = new EquityDailyReturnCollector();
        // Points with EventOrdinal of 0 or less are skipped, and every other point must carry a
        // timestamp.
        foreach (EquityPoint point in trace.Points)
            if (point.EventOrdinal > 0)
                collector.Observe(point.TimestampUtc ?? throw new InvalidDataException(
                    "An observed equity point needs UTC time."), point.Equity);
        return collector.Complete();
    }

    public static void Validate(EquityDailyReturnStatistics statistics, EquityTrace trace,
        ReplayResult result)
    {
        ArgumentNullException.ThrowIfNull(statistics);
        ArgumentNullException.ThrowIfNull(trace);
        ArgumentNullException.ThrowIfNull(result);
        // Checks the fixed schema fields and the basic counts: there cannot be more days than
        // processed events, and ReturnCount must equal the day count minus one.
        if (statistics.SchemaVersion != 1 ||
            statistics.Convention != Convention ||
            statistics.AnnualizationFactor != 1 ||
            statistics.BenchmarkReturn != 0m ||
            statistics.ObservedDayCount < 0 ||
            statistics.ObservedDayCount > result.EventsProcessed ||
            statistics.ReturnCount != Math.Max(0,
                statistics.ObservedDayCount - 1) ||
            statistics.MaximumGapCalendarDays < 0 ||
            statistics.SumSquaredDeviations is < 0m)
            throw new InvalidDataException(
                "Invalid daily equity statistic schema, convention, counts, or moments.");
        // An empty result needs an empty replay and must carry no dates, closes or moments.
        if (statistics.ObservedDayCount == 0)
        {
            if (result.EventsProcessed != 0 || statistics.FirstUtcDate is not null ||
                statistics.LastUtcDate is not null || statistics.FirstClose is not null ||
                statistics.LastClose is not null || statistics.MaximumGapCalendarDays != 0 ||
                statistics.MeanReturn is not null || statistics.SumSquaredDeviations is not null ||
                statistics.UndefinedReason != "no_observed_days")
                throw new InvalidDataException(
                    "Empty daily equity metadata must contain no fabricated observations.");
        }
        else if (statistics.FirstUtcDate is not { } first ||
            statistics.LastUtcDate is not { } last ||
            statistics.FirstClose is not { } initialClose ||
            statistics.LastClose is not { } finalClose ||
            result.FirstEventTime is not { } firstEventTime ||
            result.LastEventTime is not { } lastEventTime ||
            first != DateOnly.FromDateTime(firstEventTime.UtcDateTime) ||
            last != DateOnly.FromDateTime(lastEventTime.UtcDateTime) ||
            last < first ||
            statistics.ObservedDayCount > last.DayNumber - first.DayNumber + 1 ||
            finalClose != result.Portfolio.Equity)
            throw new InvalidDataException(
                "Daily equity date or close boundaries differ from the replay.");
        else
        {
            // The date boundaries already match the replay's first and last event dates, and
            // LastClose matches the final portfolio equity.
            long span = last.DayNumber - first.DayNumber;
            // With n days over a span, the n-1 gaps sum to the span. The largest gap is therefore
            // at least span/(n-1) and at most span-(n-2), since every other gap is at least 1. For
            // example, n=3 over a span of 10 allows a gap from 5 to 9.
            if ((statistics.ObservedDayCount == 1 && (first != last ||
                    initialClose != finalClose || statistics.MaximumGapCalendarDays != 0)) ||
                (statistics.ObservedDayCount > 1 &&
                    (statistics.MaximumGapCalendarDays < 1 ||
                     statistics.MaximumGapCalendarDays >
                         span - (statistics.ObservedDayCount - 2) ||
                     (long)statistics.MaximumGapCalendarDays *
                        (statistics.ObservedDayCount - 1) < span)))
                throw new InvalidDataException(
                    "Daily equity date counts and maximum gap are inconsistent.");
            if (statistics.UndefinedReason is
                    "nonpositive_daily_close" or "arithmetic_overflow")
            {
                // An overflow needs at least two days and positive endpoint closes. A nonpositive
                // close must show at a boundary or have interior days that could hold it.
                if (statistics.MeanReturn is not null ||
                    statistics.SumSquaredDeviations is not null ||
                    (statistics.UndefinedReason == "arithmetic_overflow" &&
                        !(statistics.ObservedDayCount >= 2 &&
                          initialClose > 0m && finalClose > 0m)) ||
                    (statistics.UndefinedReason == "nonpositive_daily_close" &&
                        !(statistics.ObservedDayCount > 2 || initialClose <= 0m ||
                          finalClose <= 0m)))
                    throw new InvalidDataException(
                        "Unavailable daily return metadata has inconsistent evidence.");
            }
            else
            {
                // Every other reason requires positive first and last closes.
                if (initialClose <= 0m || finalClose <= 0m)
                    throw new InvalidDataException(
                        "Daily return statistics require positive observed closes.");
                if (statistics.ObservedDayCount == 1)
                {
                    // One day gives zero returns, so no moments are present.
                    if (statistics.MeanReturn is not null ||
                        statistics.SumSquaredDeviations is not null ||
                        statistics.UndefinedReason != "insufficient_daily_returns")
                        throw new InvalidDataException(
                            "One observed date cannot provide a return.");
                }
                else if (statistics.MeanReturn is not { } mean ||
                    mean < -1m ||
                    statistics.SumSquaredDeviations is not { } sumSquares ||
                    sumSquares < 0m ||
                    (statistics.ObservedDayCount == 2 && sumSquares != 0m) ||
                    statistics.UndefinedReason !=
                        (statistics.ObservedDayCount == 2
                            ? "insufficient_daily_returns"
                            : sumSquares == 0m ? "zero_return_variance" : null))
                    throw new InvalidDataException(
                        "Daily return moments and availability reason are inconsistent.");
            }
        }
        // Record value equality compares every field with the recomputation from the full trace.
        if (trace.SamplingStride == 1 && statistics != FromCompleteTrace(trace))
            throw new InvalidDataException(
                "Daily return statistics differ from complete retained observations.");
    }
}

/*
 * Maps UTC instants to chart buckets and decides which timeframes a dataset may use. Fixed
 * intervals floor to whole multiples of their width in UTC ticks. Week and month buckets are cut
 * at local midnights in a resolved timezone and then converted back to UTC.
 */
using WelviTor.Data;

namespace WelviTor.Charting;

/// <summary>Dependency-free normalization into the existing UTC chart types.</summary>
public static class ChartCalendar
{
    public static bool IsCalendar(ChartInterval interval) => interval is ChartInterval.Week1 or ChartInterval.Month1;

    public static TimeZoneInfo ResolveZone(string? id)
    {
        // Blank input and the literal UTC skip the system lookup. Other ids must be at most 128
        // characters with no surrounding whitespace, and an unknown id throws from
        // FindSystemTimeZoneById.
        if (string.IsNullOrWhiteSpace(id) || id == "UTC") return TimeZoneInfo.Utc;
        if (id.Length > 128 || id != id.Trim()) throw new ArgumentException("Invalid chart calendar timezone.");
        return TimeZoneInfo.FindSystemTimeZoneById(id);
    }

    public static (DateTimeOffset Start, DateTimeOffset End) Bounds(
        DateTimeOffset instant, ChartInterval interval, string? calendarTimeZoneId = null)
    {
        if (instant.Offset != TimeSpan.Zero) throw new ArgumentException("Chart observations must be UTC.");
        if (!IsCalendar(interval))
        {
            long width = ChartValidation.IntervalTicks(interval);
            // Integer division floors to a multiple of the width counted from tick zero; with a
            // one-minute width, 10:03:27 gives the bucket 10:03:00 to 10:04:00.
            long start = instant.UtcTicks / width * width;
            if (start > DateTimeOffset.MaxValue.UtcTicks - width)
                throw new ArgumentException("Chart bucket exceeds the UTC date range.");
            return (new(start, TimeSpan.Zero), new(start + width, TimeSpan.Zero));
        }
        var zone = ResolveZone(calendarTimeZoneId);
        DateTimeOffset Convert(DateTime local)
        {
            // Unspecified kind makes ConvertTimeToUtc read the value as wall-clock time in zone. A
            // boundary that falls in a daylight-saving gap or overlap has no single UTC instant,
            // so it throws instead.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
                throw new ArgumentException("This calendar boundary is ambiguous or missing in the selected timezone; choose UTC.");
            return new(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
        }
        var localInstant = TimeZoneInfo.ConvertTime(instant, zone).Date;
        DateTime first = interval == ChartInterval.Month1 ? new(localInstant.Year, localInstant.Month, 1)
            : localInstant.AddDays(-(((int)localInstant.DayOfWeek + 6) % 7));
        DateTime second = interval == ChartInterval.Month1 ? first.AddMonths(1) : first.AddDays(7);
        return (Convert(first), Convert(second));
    }

    /// <summary>Policy only: authored calendar-day spacing in a known timezone is too coarse for any finer bar.</summary>
    public static bool CanSelect(
        DatasetManifest? manifest, ChartInterval interval, out string reason, TimeSpan? observedMaximumBar = null)
    {
        reason = string.Empty;
        if (!Enum.IsDefined(interval)) { reason = "Unknown timeframe."; return false; }
        if (manifest is not { Metadata.Kind: DataKind.Bar } || interval == ChartInterval.Native) return true;
        var native = observedMaximumBar?.Ticks ?? manifest.Layout.BarIntervalTicks;
        // An unknown width with exactly two events per row marks a bar source whose bars have not
        // yet been measured.
        if (native is null && manifest.Events.Rows > 0 && manifest.Events.Count == 2 * manifest.Events.Rows)
        { reason = "Native bars are verified before compatible aggregation becomes available."; return false; }
        if (native is not > 0) return true;
        // A month counts as 28 days, its shortest length, so Month1 accepts bars up to four weeks
        // wide. Hourly bars reject Minute5 because 5 minutes is less than one hour.
        long required = interval == ChartInterval.Week1 ? TimeSpan.FromDays(7).Ticks
            : interval == ChartInterval.Month1 ? TimeSpan.FromDays(28).Ticks : ChartValidation.IntervalTicks(interval);
        if (required < native)
        { reason = "Unavailable: this timeframe would split the source bars. Use Native or a coarser timeframe."; return false; }
        return true;
    }
}

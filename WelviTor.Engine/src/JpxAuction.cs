/*
 * Holds the replay's execution options and the TSE tick-size logic that places prices on the
 * exchange grid. JpxPriceGrid looks up a price's tick in one of two band tables. JpxTickSchedules
 * decides which table applies on a given date, using a validated list of periods, and moves prices
 * by whole ticks. Validate must produce the sorted list that the binary search in Small relies on.
 * Small's result is then passed as the small flag to the rounding methods.
 */
namespace WelviTor.Engine;

/// <summary>Versioned execution assumptions for unlicensed JPX auction replay.</summary>
public sealed record JpxAuctionReplayOptions(
    int MaximumQuoteAgeMilliseconds = 1000,
    decimal QueueMultiplier = 1m,
    JpxLimitFillModel FillModel = JpxLimitFillModel.QueueEstimate,
    bool AllowAuctionEquality = false,
    decimal EntryCostBasisPoints = 0m)
{ internal void Validate() { if (MaximumQuoteAgeMilliseconds is < 1 or > 60000 || QueueMultiplier is < 0 or > 100 || EntryCostBasisPoints is < 0 or > 1000 || !Enum.IsDefined(FillModel)) { throw new ArgumentException("Invalid JPX replay options."); } } }

/// <summary>Official TSE tick steps in JPY.</summary>
public static class JpxPriceGrid
{
    /// <summary>
    /// For example, a price of 2500 falls in the 3000 band here and gets a 0.5 tick, while in
    /// Normal it gets a tick of 1.
    /// </summary>
    private static readonly (decimal Limit, decimal Tick)[] Small =
    [
        (1000m,.1m),(3000m,.5m),(10000m,1m),(30000m,5m),(100000m,10m),(300000m,50m),
        (1000000m,100m),(3000000m,500m),(10000000m,1000m),(30000000m,5000m),(decimal.MaxValue,10000m)
    ];
    private static readonly (decimal Limit, decimal Tick)[] Normal =
    [
        (3000m,1m),(5000m,5m),(30000m,10m),(50000m,50m),(300000m,100m),(500000m,500m),
        (3000000m,1000m),(5000000m,5000m),(30000000m,10000m),(50000000m,50000m),(decimal.MaxValue,100000m)
    ];
    /// <summary>The step of the first band whose upper limit is at least the price. The last band is open upward.</summary>
    public static decimal Tick(decimal price, bool small)
    {
        if (price <= 0m) { throw new ArgumentOutOfRangeException(nameof(price)); }
        // Band limits are inclusive, so in Normal a price of exactly 3000 gets tick 1, while
        // 3000.5 moves to the 5000 band with tick 5.
        foreach (var band in small ? Small : Normal) { if (price <= band.Limit) { return band.Tick; } }
        throw new ArgumentOutOfRangeException(nameof(price));
    }
    /// <summary>
    /// The tick comes from the unrounded price. For example, in Normal, 3001.2 rounded upward uses
    /// tick 5, so ceiling(600.24) = 601 gives 3005.
    /// </summary>
    public static decimal Round(decimal price, bool upward, bool small)
    { var tick = Tick(price, small); return (upward ? decimal.Ceiling(price / tick) : decimal.Floor(price / tick)) * tick; }
}

/// <summary>One closed TSE tick-table period. Pass verified JTTS references, sorted and non-overlapping.</summary>
public sealed record JpxTickPeriod(DateOnly From, DateOnly ThroughExclusive, string Table, string EvidenceSha256);

public static class JpxTickSchedules
{
    public static JpxTickPeriod[] Validate(IEnumerable<JpxTickPeriod>? periods)
    {
        // A null sequence is treated as no periods.
        var values = (periods?.ToArray()) ?? [];
        if (values.Length > 4096) { throw new ArgumentException("Too many JPX tick reference periods."); }
        DateOnly? after = null;
        foreach (var p in values)
        {
            // Periods may touch, because the next From may equal the previous ThroughExclusive,
            // but they may not overlap or go backwards. The evidence must be exactly 64 hex
            // characters.
            if (p is null || p.From < new DateOnly(2021, 1, 1) || p.ThroughExclusive > new DateOnly(2027, 3, 1) || p.From >= p.ThroughExclusive || after > p.From || p.Table is not ("01" or "03") || p.EvidenceSha256 is null || p.EvidenceSha256.Length != 64 || p.EvidenceSha256.Any(c => !char.IsAsciiHexDigit(c)))
            { throw new ArgumentException("JPX tick rules require ordered, non-overlapping dated table 01/03 evidence within 2021-01-01 through 2027-02-28. Newer rules require a reviewed update."); }
            after = p.ThroughExclusive;
        }
        return values;
    }
    /// <summary>
    /// Returns true when the applicable table is "03".
    /// </summary>
    public static bool Small(IReadOnlyList<JpxTickPeriod> periods, DateTimeOffset? timestamp)
    {
        if (timestamp is null)
        {
            // Without a date, the answer comes from the tables alone, so it works only if every
            // period uses one table. An empty list gives no tables and throws.
            var tables = periods.Select(x => x.Table).Distinct(StringComparer.Ordinal).ToArray();
            if (tables.Length == 1) { return tables[0] == "03"; }
            throw new InvalidOperationException("Wait for a dated market observation before using this instrument's changing JPX tick schedule.");
        }
        // Converts to UTC+9 before taking the date, so 2024-03-31T16:00Z counts as 2024-04-01.
        var date = DateOnly.FromDateTime(timestamp.Value.ToOffset(TimeSpan.FromHours(9)).DateTime);
        for (int low = 0, high = periods.Count - 1; low <= high;)
        {
            var i = low + (high - low) / 2; var p = periods[i];
            // Binary search over half-open [From, ThroughExclusive) ranges, which is correct only
            // for the sorted, non-overlapping list that Validate enforces.
            if (date < p.From) { high = i - 1; } else if (date >= p.ThroughExclusive) { low = i + 1; } else { return p.Table == "03"; }
        }
        // Reached when the date falls in a gap between periods or outside them all.
        throw new InvalidDataException($"No verified JPX tick-table reference for {date:yyyy-MM-dd}. Extend the dated references; no fixed-tick fallback is used.");
    }
    public static decimal Round(decimal price, OrderSide side, int levelsAway, bool small)
    {
        if (price <= 0m) { throw new ArgumentOutOfRangeException(nameof(price)); } if (!Enum.IsDefined(side) || levelsAway is < 0 or > 10000) { throw new ArgumentOutOfRangeException(nameof(levelsAway)); }
        // Sells round up to the grid and buys round down.
        var value = JpxPriceGrid.Round(price, side == OrderSide.Sell, small);
        // Each step moves one tick away from the market (up for sells, down for buys) and rounds
        // again using the tick at the new price. For example, a Normal sell at 3000 with one level
        // adds 1 to reach 3001, which then rounds up with tick 5 to 3005. A buy that would reach
        // zero or below stops at 0.
        for (var i = 0; i < levelsAway && value > 0m; i++)
        { var next = value + (side == OrderSide.Sell ? 1 : -1) * JpxPriceGrid.Tick(value, small); value = next <= 0m ? 0m : JpxPriceGrid.Round(next, side == OrderSide.Sell, small); }
        return value;
    }
}

/*
 * Defines two market events that check their inputs when constructed and throw ArgumentException
 * on any violation. JpxMarket checks the status strings, the optional trade and the optional bid
 * and ask depth, then keeps a copy of the data with each depth list replaced by a new read-only
 * array. Adding or removing items in the caller's lists afterwards therefore does not change the
 * event. ReplayTimer only checks its key.
 */
namespace WelviTor.Engine;

/// <summary>JPX auction data. Content is schema-checked, but it is unlicensed/unverified.</summary>
public sealed record JpxMarket : MarketEvent
{
    public JpxMarket(DateTimeOffset timestamp, string symbol, long sequence, JpxMarketData data) : base(timestamp, symbol, sequence)
    {
        ArgumentNullException.ThrowIfNull(data);
        ValidateStatus(data.Status); ValidateStatus(data.StatusFlag); ValidateStatus(data.ShortSaleRegulation);
        // Prices must sit on a 0.0001 grid, so 1234.5 passes and 1234.56789 fails. A missing
        // quantity is accepted, but a given one must be a whole number of at least zero.
        if (data.Trade is { } trade && (trade.Price <= 0m || trade.Price % 0.0001m != 0m || (trade.Quantity is { } quantity && (quantity < 0m || quantity % 1m != 0m))))
        { throw new ArgumentException("JPX trade requires an exact positive price and nonnegative integer share volume."); }
        // Both sides null means the event carries no book update, so a single null side is
        // rejected.
        if ((data.Bids is null) != (data.Asks is null)) { throw new ArgumentException("JPX book updates require both sides, including explicit empty sides."); }
        Data = data with { Bids = CopyDepth(data.Bids, true), Asks = CopyDepth(data.Asks, false) };
    }

    public JpxMarketData Data { get; }

    /// <summary>
    /// Null passes, and any string of up to 16 characters is accepted.
    /// </summary>
    internal static void ValidateStatus(string? value) { if (value?.Length > 16) { throw new ArgumentException("JPX status is too long."); } }
    internal static IReadOnlyList<JpxDepthLevel>? CopyDepth(IReadOnlyList<JpxDepthLevel>? levels, bool bids)
    {
        if (levels is null) { return null; }
        if (levels.Count > 10) { throw new ArgumentException("JPX auction replay supports up to ten depth levels per side."); }
        var all = levels.ToArray();
        for (var i = 0; i < all.Length; i++)
        {
            var level = all[i];
            // Depth levels follow the trade's price grid, but quantity is always required and the
            // flag must be present.
            if (level is null || level.Price <= 0m || level.Price % 0.0001m != 0m || level.Quantity < 0m || level.Quantity % 1m != 0m || level.Flag is null || level.Flag.Length > 16)
            { throw new ArgumentException($"Invalid JPX depth level."); }
            // Bids must strictly fall and asks strictly rise, so bids 101, 100 pass while 100, 100
            // fail as a duplicate.
            if (i > 0 && (bids ? all[i - 1].Price <= level.Price : all[i - 1].Price >= level.Price))
            { throw new ArgumentException("JPX depth must be unique and in best-first price order."); }
        }
        return Array.AsReadOnly(all);
    }
}

/// <summary>Replay timer event identified by a key of 1..64 characters.</summary>
public sealed record ReplayTimer : MarketEvent
{
    public ReplayTimer(DateTimeOffset timestamp, string symbol, long sequence, string key) : base(timestamp, symbol, sequence)
    { Key = string.IsNullOrWhiteSpace(key) || key.Length > 64 ? throw new ArgumentException("A timer key must contain 1..64 characters.") : key; }
    public string Key { get; }
}

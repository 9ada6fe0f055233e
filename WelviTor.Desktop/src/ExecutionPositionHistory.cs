/*
 * Turns a broker's reported position history into rows for closed positions and entry times for
 * open positions, checked against a live broker snapshot. Project returns nothing when the
 * snapshot is incomplete or belongs to another account. Closed records that are malformed, share
 * an id, or are timed after capture are dropped. An open symbol gets an entry time only when its
 * reported lots match the snapshot position exactly.
 */
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed record ExecutionClosedPositionRow(
    string Id,
    string Symbol,
    string Side,
    decimal Quantity,
    DateTimeOffset? EntryTimeUtc,
    DateTimeOffset? ExitTimeUtc,
    decimal? AverageEntryPrice,
    decimal? AverageExitPrice)
{
    public decimal? RealizedPnl { get; init; }
    public string? PnlCurrency { get; init; }

    /// <summary>
    /// Rounds to cents with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35;
    /// a null PnL stays null.
    /// </summary>
    public decimal? RoundedRealizedPnl =>
        RealizedPnl is { } pnl ? decimal.Round(pnl, 2, MidpointRounding.AwayFromZero) : null;
}

public sealed record ExecutionPositionHistory(
    ExecutionClosedPositionRow[] Closed,
    IReadOnlyDictionary<string, DateTimeOffset?> OpenEntryTimes)
{
    public static ExecutionPositionHistory Project(
        BrokerSnapshot snapshot,
        BrokerPositionHistory reported)
    {
        var rows = new List<ExecutionClosedPositionRow>();
        var times = new Dictionary<string, DateTimeOffset?>(StringComparer.Ordinal);
        if (snapshot is null
            || !snapshot.Complete
            || reported is null
            || !string.Equals(snapshot.Account.AccountKey, reported.AccountKey, StringComparison.Ordinal))
        {
            return new([], times);
        }

        // An id seen more than once makes every record with that id ambiguous, so all of them are
        // skipped, not just the extras.
        var ambiguousIds = reported.ClosedPositions.GroupBy(x => x.Id, StringComparer.Ordinal)
            .Where(x => x.Count() > 1).Select(x => x.Key)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var x in reported.ClosedPositions)
        {
            // Null times pass these checks because lifted comparisons with null are false; only a
            // known time after capture, or an entry after its exit, rejects the record.
            if (string.IsNullOrWhiteSpace(x.Id)
                || string.IsNullOrWhiteSpace(x.Symbol)
                || ambiguousIds.Contains(x.Id)
                || x.Quantity <= 0m
                || !Enum.IsDefined(x.Side)
                || x.EntryTimeUtc > reported.CapturedUtc
                || x.ExitTimeUtc > reported.CapturedUtc
                || x.EntryTimeUtc is { } entry
                && x.ExitTimeUtc is { } exit
                && entry > exit) continue;
            // The currency is kept only alongside a PnL value.
            rows.Add(new(
                    x.Id,
                    x.Symbol,
                    x.Side == WelviTor.Engine.OrderSide.Buy ? "Long" : "Short",
                    x.Quantity,
                    x.EntryTimeUtc,
                    x.ExitTimeUtc,
                    x.OpenPrice,
                    x.ClosePrice)
                { RealizedPnl = x.RealizedPnl, PnlCurrency = x.RealizedPnl.HasValue ? x.PnlCurrency : null });
        }

        foreach (var group in snapshot.Positions.GroupBy(x => x.Symbol, StringComparer.Ordinal))
        {
            // A symbol with several snapshot positions cannot be matched to one set of lots, so it
            // is skipped.
            if (group.Count() != 1) continue;
            var current = group.Single();
            // A fill at or after capture means the reported lots may be stale for this symbol.
            if (current.Quantity == 0m
                || snapshot.Fills.Any(x => x.Symbol == current.Symbol && x.TimestampUtc >= reported.CapturedUtc))
                continue;
            var entries = reported.OpenPositions.Where(x => x.Symbol == current.Symbol).ToArray();
            if (entries.Length == 0
                || entries.Any(x => x.Quantity == 0m
                    || x.EntryTimeUtc is null
                    || x.EntryTimeUtc.Value > reported.CapturedUtc)) continue;
            try
            {
                // Lots must sum exactly to the snapshot quantity, e.g. lots of 3 and 2 against a
                // position of 5; an overflowing sum skips the symbol.
                if (entries.Sum(x => x.Quantity) != current.Quantity) continue;
            }
            catch (OverflowException)
            {
                continue;
            }
            // Takes the earliest entry among lots on the same side as the net position; if none
            // share its sign, Min gives null.
            times[current.Symbol] = entries.Where(x => Math.Sign(x.Quantity) == Math.Sign(current.Quantity))
                .Min(x => x.EntryTimeUtc);
        }

        // Newest exits come first, and rows with no exit time sort last; symbol then id break
        // ties.
        return new(rows.OrderByDescending(x => x.ExitTimeUtc)
            .ThenBy(x => x.Symbol, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal).ToArray(),
            times);
    }
}

/*
 * Tracks each symbol's position from an opening fill until it goes flat or changes sign, and
 * records the deepest negative unrealized P&L seen while the position is open. The collector is
 * driven by Fill for every fill, with the quantity before and after it, by Observe for valuation
 * updates, and by Complete at the end. Fill returns the ids of the episodes each fill touches.
 * ValidateAndCopy checks loaded episodes and fill links against the replay's event range and time
 * span before returning copies.
 */
using System.IO;

namespace WelviTor.Engine;

/// <summary>A fill-to-flat valuation interval and deterministic adverse unrealized low-water mark.</summary>
public sealed record PositionExcursion(long Id, string Symbol, string Currency, DateTimeOffset OpenedUtc,
    long OpenedEventOrdinal, DateTimeOffset? ClosedUtc, long? ClosedEventOrdinal,
    decimal MaximumAdverseExcursion, DateTimeOffset? MaximumLossUtc, long? MaximumLossEventOrdinal);

internal sealed class PositionExcursionCollector
{
    /// <summary>
    /// Mutable holder shared by the dictionary and the ordered list, so replacing Value with a
    /// `with` copy is seen through both.
    /// </summary>
    private sealed class Episode(PositionExcursion value)
    {
        internal PositionExcursion Value = value;
    }

    private readonly Dictionary<string, Episode> active = new(StringComparer.Ordinal);
    private readonly List<Episode> episodes = [];

    /// <summary>
    /// Closes the active episode when the position goes flat or flips sign, then opens a new one
    /// when a nonzero position starts from flat or flips. Example: before 5 and after -3 closes
    /// episode 1, opens episode 2 and returns [1, 2]; before 5 and after 8 returns [1].
    /// </summary>
    internal long[] Fill(RecordedFill fill, decimal beforeQuantity, decimal afterQuantity)
    {
        var links = new List<long>(2);
        if (beforeQuantity != 0)
        {
            // A nonzero prior quantity requires an episode opened by an earlier Fill call for this
            // symbol.
            if (!active.TryGetValue(fill.Symbol, out var episode))
                throw new InvalidOperationException("Missing position excursion episode.");
            links.Add(episode.Value.Id);
            if (afterQuantity == 0 || Math.Sign(beforeQuantity) != Math.Sign(afterQuantity))
            {
                episode.Value = episode.Value with
                {
                    ClosedUtc = fill.Timestamp,
                    ClosedEventOrdinal = fill.EventOrdinal
                };
                active.Remove(fill.Symbol);
            }
        }

        if (afterQuantity != 0 && (beforeQuantity == 0 || Math.Sign(beforeQuantity) != Math.Sign(afterQuantity)))
        {
            // Ids are 1-based in creation order, which matches the sequential-id check in
            // ValidateAndCopy.
            var episode = new Episode(new PositionExcursion(episodes.Count + 1L, fill.Symbol, fill.Currency,
                fill.Timestamp, fill.EventOrdinal, null, null, 0m, null, null));
            active.Add(fill.Symbol, episode);
            episodes.Add(episode);
            links.Add(episode.Value.Id);
        }

        return links.ToArray();
    }

    internal bool HasPosition(string symbol) => active.ContainsKey(symbol);

    /// <summary>
    /// Only negative unrealized P&amp;L counts, and a loss must be strictly deeper to replace the
    /// stored one, so ties keep the earlier time and ordinal. Symbols without an open episode are
    /// ignored.
    /// </summary>
    internal void Observe(string symbol, decimal unrealizedPnl, DateTimeOffset time, long ordinal)
    {
        if (!active.TryGetValue(symbol, out var episode) || unrealizedPnl >= 0) return;
        var adverse = -unrealizedPnl;
        if (adverse > episode.Value.MaximumAdverseExcursion)
        {
            episode.Value = episode.Value with
            {
                MaximumAdverseExcursion = adverse,
                MaximumLossUtc = time,
                MaximumLossEventOrdinal = ordinal
            };
        }
    }

    /// <summary>
    /// Still-open episodes are included, with their closed fields left null.
    /// </summary>
    internal PositionExcursion[] Complete() => episodes.Select(x => x.Value).ToArray();
}

/// <summary>Detached nullable loader/copy boundary preserving serialized count, order, and links.</summary>
public static class PositionExcursions
{
    /// <summary>
    /// Returns null when there are no excursion records, which is accepted only if no fill carries
    /// links.
    /// </summary>
    public static PositionExcursion[]? ValidateAndCopy(ReplayResult result)
    {
        var values = result.PositionExcursions;
        var fills = result.TradeHistory;
        if (values is null)
        {
            if (fills is not null && fills.Any(f => f?.PositionExcursionIds is not null))
                throw new InvalidDataException("Fill position links have no excursion records.");
            return null;
        }
        // Rejects more than two records per fill in the history.
        if (fills is null || (long)values.Length > (long)fills.Length * 2L)
            throw new InvalidDataException("Position excursion count is inconsistent with fill history.");

        var byId = new Dictionary<long, PositionExcursion>();
        foreach (var x in values)
        {
            // Ids must run 1, 2, 3 in array order. A positive excursion needs both a loss time and
            // a loss ordinal, and a zero excursion needs neither. Comparisons against a null
            // nullable are false, so open records skip the closed-bound checks.
            if (x is null || x.Id != byId.Count + 1L || string.IsNullOrWhiteSpace(x.Symbol) ||
                string.IsNullOrWhiteSpace(x.Currency) || x.MaximumAdverseExcursion < 0 ||
                x.OpenedEventOrdinal < 1 || x.OpenedEventOrdinal > result.EventsProcessed ||
                x.OpenedUtc.Offset != TimeSpan.Zero ||
                x.OpenedUtc < result.FirstEventTime || x.OpenedUtc > result.LastEventTime ||
                x.ClosedUtc.HasValue != x.ClosedEventOrdinal.HasValue ||
                x.ClosedEventOrdinal < x.OpenedEventOrdinal ||
                x.ClosedEventOrdinal > result.EventsProcessed || x.ClosedUtc < x.OpenedUtc ||
                x.ClosedUtc > result.LastEventTime ||
                (x.ClosedUtc is { Offset: var oc } && oc != TimeSpan.Zero) ||
                x.MaximumLossUtc.HasValue != x.MaximumLossEventOrdinal.HasValue ||
                ((x.MaximumAdverseExcursion > 0) != x.MaximumLossUtc.HasValue) ||
                x.MaximumLossEventOrdinal < x.OpenedEventOrdinal ||
                x.MaximumLossEventOrdinal > (x.ClosedEventOrdinal ?? result.EventsProcessed) ||
                x.MaximumLossUtc < x.OpenedUtc ||
                x.MaximumLossUtc > (x.ClosedUtc ?? result.LastEventTime) ||
                (x.MaximumLossUtc is { Offset: var om } && om != TimeSpan.Zero))
                throw new InvalidDataException("Invalid position excursion record.");
            byId.Add(x.Id, x);
        }

        var referenced = new HashSet<long>();
        foreach (var fill in fills)
        {
            // Each fill needs one or two distinct links. Each link must name an episode with the
            // same symbol and currency whose interval contains the fill's ordinal and timestamp.
            if (fill?.PositionExcursionIds is not { Length: >= 1 and <= 2 } ids ||
                ids.Distinct().Count() != ids.Length)
                throw new InvalidDataException("Missing or duplicate fill position excursion links.");
            foreach (var id in ids)
            {
                if (!byId.TryGetValue(id, out var x) || x.Symbol != fill.Symbol ||
                    x.Currency != fill.Currency || fill.EventOrdinal < x.OpenedEventOrdinal ||
                    fill.EventOrdinal > (x.ClosedEventOrdinal ?? result.EventsProcessed) ||
                    fill.Timestamp < x.OpenedUtc ||
                    fill.Timestamp > (x.ClosedUtc ?? result.LastEventTime))
                    throw new InvalidDataException("Fill position excursion link is inconsistent.");
                referenced.Add(id);
            }
        }
        // Every record must be linked by at least one fill.
        if (referenced.Count != values.Length)
            throw new InvalidDataException("Unreferenced position excursion record.");
        // `with { }` produces shallow record copies.
        return values.Select(x => x with { }).ToArray();
    }
}

using System.Globalization;
using WelviTor.Execution;
using WelviTor.Engine;

namespace WelviTor.Desktop;

/// <summary>
/// Attributes the broker's already-reported net quantity to its live fills using FIFO. This is a
/// presentation-only explanation: it never duplicates broker exposure, invents an entry/cost basis,
/// alters the broker snapshot, or computes P&amp;L. Any ambiguous or incomplete history fails closed
/// rather than inventing a trade that did not provably occur.
/// </summary>
internal static class ExecutionFillPositionPresentation
{
    public static ExecutionPositionLegRow[]? Project(BrokerSnapshot snapshot, BrokerPosition net, BrokerProvider provider)
    {
        // Above this many fills the projection is skipped rather than attempted.
        if (snapshot.Fills.Length > 10_000) return null;
        try
        {
            var fills = snapshot.Fills
                .Where(f => f.Symbol == net.Symbol)
                .ToArray();
            if (fills.Length == 0) return null;
            // Fills must be in UTC and not later than the snapshot, so that time ordering and
            // history are trustworthy.
            if (fills.Any(f => string.IsNullOrWhiteSpace(f.FillId) || f.Quantity <= 0 || f.Price <= 0 ||
                               f.TimestampUtc.Offset != TimeSpan.Zero || f.TimestampUtc > snapshot.CapturedUtc ||
                               f.Side is not (OrderSide.Buy or OrderSide.Sell))) return null;

            // Only Alpaca fill IDs carry a `.N` revision suffix; every other provider's ID is taken
            // whole, so each of its fills is its own group at revision 0.
            (string BaseId, int Revision) Key(BrokerFill fill) => provider.ToString() == "Alpaca"
                ? Revision(fill.FillId)
                : (fill.FillId, 0);

            var live = new List<BrokerFill>();
            foreach (var order in fills.GroupBy(f => Key(f).BaseId, StringComparer.Ordinal))
            {
                // All revisions of one base ID must agree on symbol, side and broker order.
                // Otherwise they cannot be treated as one execution.
                if (order.Select(f => (f.Symbol, f.Side, f.BrokerOrderId)).Distinct().Count() != 1) return null;
                var revision = order.Max(f => Key(f).Revision);
                var current = order
                    .Where(f => Key(f).Revision == revision)
                    .Distinct()
                    .ToArray();
                // Distinct collapses identical duplicate records. Two differing records at the top
                // revision are ambiguous, so the whole projection fails.
                if (current.Length != 1) return null;
                live.Add(current[0]);
            }
            live = provider == BrokerProvider.InteractiveBrokers
                // IBKR fills are ordered by time alone.
                ? live.OrderBy(f => f.TimestampUtc).ToList()
                : live.OrderBy(f => f.TimestampUtc).ThenBy(f => f.FillId, StringComparer.Ordinal).ToList();
            static decimal Signed(BrokerFill fill) => fill.Side == OrderSide.Buy ? fill.Quantity : -fill.Quantity;
            var expected = net.Quantity - live.Sum(Signed);
            var attributed = new List<ExecutionPositionLegRow>();
            // The balance row goes in first, so it acts as the oldest open leg and opposite fills
            // consume it before any fill leg. For example, net 10 with one buy of 4 gives a
            // balance of 6 followed by the 4 fill, which sums to 10.
            if (expected != 0) attributed.Add(new(
                "balance:" + net.Symbol,
                net.Symbol,
                expected,
                null,
                null,
                "Unattributed balance · history incomplete"));

            // Signed FIFO across direction changes: a fill of the opposite sign first consumes the
            // oldest open legs. Any net the surviving executions cannot explain is made explicit as
            // a balance row instead of pretending the ledger was complete.
            var queue = 0;
            foreach (var fill in live)
            {
                decimal remaining = Signed(fill);
                // An opposite-signed fill consumes open legs oldest first until it is used up or
                // it meets a same-signed leg.
                while (remaining != 0 && queue < attributed.Count && Math.Sign(attributed[queue].Quantity) != Math.Sign(remaining))
                {
                    var open = attributed[queue];
                    var matched = Math.Min(Math.Abs(open.Quantity), Math.Abs(remaining));
                    remaining -= Math.Sign(remaining) * matched;
                    attributed[queue] = open with { Quantity = open.Quantity - Math.Sign(open.Quantity) * matched };
                    if (attributed[queue].Quantity == 0) queue++;
                }
                if (remaining != 0) attributed.Add(new(
                    "fill:" + fill.FillId,
                    net.Symbol,
                    remaining,
                    fill.TimestampUtc,
                    fill.Price,
                    "Execution-derived · FIFO"));
            }
            // Legs before the queue index have been consumed to zero. The result is kept only if
            // the remaining legs add back exactly to the broker's net.
            var rows = attributed.Skip(queue).Where(l => l.Quantity != 0).ToArray();
            return rows.Sum(static l => l.Quantity) == net.Quantity ? rows : null;
        }
        catch (OverflowException) { return null; }
    }

    private static (string BaseId, int Revision) Revision(string id)
    {
        // Only a numeric final segment after a non-leading dot is read as a revision.
        var dot = id.LastIndexOf('.');
        // NumberStyles.None rejects signs and whitespace, so "abc.2" yields ("abc", 2) while
        // "abc.-2" and ".5" are kept whole at revision 0.
        return dot > 0 && int.TryParse(id.AsSpan(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var revision)
            ? (id[..dot], revision)
            : (id, 0);
    }
}

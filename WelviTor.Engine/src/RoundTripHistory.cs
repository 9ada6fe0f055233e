/*
 * Builds one round-trip summary for each recorded position from a replay's validated fills, or
 * returns null when the fills or the positions are absent. Each fill is credited to the Totals of
 * the position ids it carries. A fill with two ids is a reversal: it is split so the closing part
 * goes to the lower id and the remainder opens the higher id. Finished records are then checked
 * against the final portfolio and ordered by opening event.
 */
using System.IO;

namespace WelviTor.Engine;

/// <summary>Settles position opens to closes from validated audited fills.</summary>
public static class RoundTripHistory {
   public static PositionRoundTrip[] FromResult(ReplayResult result) {
      var fills = TradeHistory.ValidateAndCopy(result);
      var opens = result.PositionExcursions;
      if (fills == null || opens == null) return null;
      // Every position gets a Totals even if no fill names it, so Finish later throws for such a
      // position because its entry quantity stays zero.
      var totals = opens.ToDictionary(p => p.Id, p => new Totals(p));
      foreach (var fill in fills) {
         var ids = fill.PositionExcursionIds;
         if (ids.Length == 1) totals[ids[0]].Add(fill, fill.Quantity, fill.RealizedPnl, fill.Commission);
         else {
            if (fill.PositionQuantityBefore == null && result.Portfolio.MarketRules != null) throw new InvalidDataException("This legacy reversal may include corporate actions. Rerun to record exact position quantities before showing round trips.");
            var exit = totals[ids.Min()]; var entry = totals[ids.Max()];
            // The recorded pre-fill size is used when present, otherwise the exit side's open
            // remainder; e.g. a quantity before of -3 means 3 units close.
            var closing = fill.PositionQuantityBefore is decimal q ? Math.Abs(q) : exit.EntryQuantity - exit.ExitQuantity;
            // The closing part must lie strictly between zero and the fill size, and the new
            // position must have no fills yet.
            if (closing <= decimal.Zero || closing >= fill.Quantity || entry.EntryQuantity != decimal.Zero)
               throw new InvalidDataException("Round-trip reversal quantities cannot be established from this saved history. Rerun to record exact position quantities.");
            // Commission is prorated by quantity: a fill of 5 closing 3 with commission 1.00 gives
            // 0.60 here and 0.40 to the entry.
            var closingFee = fill.Commission * (closing / fill.Quantity);
            exit.Add(fill, closing, fill.RealizedPnl, closingFee);
            // All realized PnL stays with the closed position, so the opened one receives zero.
            entry.Add(fill, fill.Quantity - closing, decimal.Zero, fill.Commission - closingFee);
         }
      }
      var roundTrips = totals.Values.Select(t => t.Finish()).ToArray();
      foreach (var open in roundTrips.Where(t => !t.IsClosed)) {
         var final = result.Portfolio.Positions.FirstOrDefault(p => p.Symbol == open.Position.Symbol);
         // A saved file without the pre-fill quantity marker is conservative. Never guess an
         // alternate reversal sequence for the final open cycle; rerun to replace it exactly.
         if (fills.Any(f => f.Symbol == open.Position.Symbol && f.PositionExcursionIds.Length == 2 && f.PositionQuantityBefore == null) &&
             (final == null || Math.Abs(final.Quantity) != open.EntryQuantity - open.ExitQuantity))
            throw new InvalidDataException("Legacy reversal quantities differ from the final position. Rerun to record exact round trips.");
      }
      // Ties on the opening event are broken by position id, so the order is stable.
      return roundTrips.OrderBy(t => t.Position.OpenedEventOrdinal).ThenBy(t => t.Position.Id).ToArray();
   }

   private sealed class Totals {
      private readonly HashSet<long> orders; private readonly HashSet<string> labels, comments;
      private PositionExcursion act;
      public decimal EntryQuantity, ExitQuantity; private decimal entryValue, exitValue, realized, commission;
      private OrderSide side;
      public Totals(PositionExcursion position) { act = position; orders = []; labels = new(StringComparer.Ordinal); comments = new(StringComparer.Ordinal); }
      public void Add(RecordedFill fill, decimal quantity, decimal pnl, decimal fee) {
         // The first fill fixes the entry side; later fills on the other side count as exits.
         if (EntryQuantity == decimal.Zero) side = fill.Side;
         if (fill.Side == side) { EntryQuantity += quantity; entryValue += quantity * fill.Price; }
         else { ExitQuantity += quantity; exitValue += quantity * fill.Price; }
         realized += pnl; commission += fee; orders.Add(fill.OrderId);
         if (!string.IsNullOrEmpty(fill.Label)) labels.Add(fill.Label);
         if (!string.IsNullOrEmpty(fill.Comment)) comments.Add(fill.Comment);
      }
      public PositionRoundTrip Finish() {
         // A closed position must have at least one exit fill.
         if (EntryQuantity <= decimal.Zero || (act.ClosedUtc != null && ExitQuantity <= decimal.Zero))
            throw new InvalidDataException("Round-trip entry or closing fills are missing.");
         // Average prices are value over quantity; e.g. buys of 2 at 10 and 3 at 20 give 80 / 5 =
         // 16.
         return new PositionRoundTrip(
            act, side, EntryQuantity, ExitQuantity, entryValue / EntryQuantity,
            ExitQuantity > decimal.Zero ? exitValue / ExitQuantity : null,
            realized, commission, orders.Order().ToArray(),
            string.Join("; ", labels.Order(StringComparer.Ordinal)),
            string.Join("; ", comments.Order(StringComparer.Ordinal)));
      }
   }
}

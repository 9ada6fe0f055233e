/*
 * Reconciles one broker snapshot against the fills, orders and positions remembered from earlier
 * calls, and queues strategy events for what changed. Fills are handled first, then orders, then
 * positions. Fills and orders are matched to strategy-owned submissions by broker order id. A
 * LifecycleConflict is thrown when a remembered record changes in a way the checks forbid. The
 * three lifecycle dictionaries carry state between calls, and the queued events are drained at the
 * end.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Execution;

public sealed partial class ExecutionSession : IAsyncDisposable
{
    private async Task RefreshLifecycleAsync(BrokerSnapshot next, CancellationToken token)
    {
        // With no lifecycle set, nothing is compared, stored or queued.
        if (lifecycle is null)
            return;
        var now = clock.GetUtcNow();
        var observedUtc = now.ToUniversalTime();
        // Only submissions whose lifecycleCommands entry maps to their own local id and that
        // already have a broker order id are included; ToDictionary throws if two share a broker
        // order id.
        var identities = IntentIndex.Submissions.Where(i => lifecycleCommands.TryGetValue(i.LocalOrderId, out var command) && command == i.LocalOrderId && i.BrokerOrderId is not null).ToDictionary(i => i.BrokerOrderId!, StringComparer.Ordinal);
        // Oldest fills come first, with ties broken by ordinal fill id, so events are queued in a
        // repeatable order.
        foreach (var fill in next.Fills.OrderBy(f => f.TimestampUtc).ThenBy(f => f.FillId, StringComparer.Ordinal))
        {
            if (lifecycleFills.TryGetValue(fill.FillId, out var previousFill))
            {
                // Comparing with Commission cleared lets a commission arrive later: a stored null
                // followed by 1.25 passes and is kept below. Any other field change, or a change
                // between two non-null commissions, throws.
                if (previousFill with { Commission = null } != fill with { Commission = null } || previousFill.Commission is { } previousCommission && fill.Commission is { } observedCommission && observedCommission != previousCommission)
                    throw ExecutionProtocol.Error("LifecycleConflict", "A previously observed broker execution changed.");
                if (previousFill.Commission is null && fill.Commission is not null)
                    lifecycleFills[fill.FillId] = fill;
                continue;
            }
            // Fills for orders outside the strategy's identities are skipped and not remembered.
            if (!identities.TryGetValue(fill.BrokerOrderId, out var intent))
                continue;
            // A fill stamped after this observation's time is treated as a conflict.
            if (fill.Symbol != intent.Order.Symbol || fill.Side != intent.Order.Side || fill.TimestampUtc > observedUtc)
                throw ExecutionProtocol.Error("LifecycleConflict", "An execution conflicts with its strategy-owned order or observation time.");
            // The bound is checked before adding, so the dictionary never grows past
            // MaximumLifecycleIdentities.
            if (lifecycleFills.Count >= MaximumLifecycleIdentities)
                throw LifecycleError("The activation reached its observed execution identity bound.");
            lifecycleFills.Add(fill.FillId, fill);
            QueueLifecycle(new StrategyFill(new StrategyEventStamp(StrategyEventSource.BrokerReconciliation, observedUtc, fill.TimestampUtc, null, intent.LocalOrderId, fill.BrokerOrderId, fill.FillId), fill.Symbol, fill.Side, fill.Quantity, fill.Price, fill.Commission, null, null));
        }
        // Open orders are combined with history entries whose id is not open, so an open order's
        // state replaces its history. Groups are visited in ordinal id order.
        foreach (var group in next.Orders.Concat(next.OrderHistory.Where(h => next.Orders.All(o => o.BrokerOrderId != h.BrokerOrderId))).ToArray().GroupBy(o => o.BrokerOrderId, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            if (!identities.TryGetValue(group.Key, out var intent))
                continue;
            // Distinct uses the records' value equality, and taking two items is enough to tell a
            // single state from several.
            var distinct = group.Distinct().Take(2).ToArray();
            if (distinct.Length != 1)
                throw ExecutionProtocol.Error("LifecycleConflict", "A strategy-owned broker order has ambiguous observed states.");
            var order = distinct[0];
            if (order.Symbol != intent.Order.Symbol || order.Side != intent.Order.Side || order.Type != intent.Order.Type || order.TimeInForce != intent.Order.TimeInForce)
                throw ExecutionProtocol.Error("LifecycleConflict", "A strategy-owned order changed its immutable instrument, side, type or duration.");
            // On first sight previous is null, so every check that needs an earlier state is
            // skipped.
            lifecycleOrders.TryGetValue(order.BrokerOrderId, out var previous);
            if (previous != order)
            {
                // A known cumulative fill may stay the same or grow, but must not shrink.
                if (previous?.FilledQuantity is { } previousFilled && order.FilledQuantity is { } observedFilled && observedFilled < previousFilled)
                    throw ExecutionProtocol.Error("LifecycleConflict", "A strategy-owned order's observed cumulative fill regressed.");
                // The new state is stored only after the terminal and quantity checks pass, so a
                // conflicting snapshot is rejected again on the next call.
                var current = ObservedOrderKind(order);
                var previousKind = previous is null ? null : ObservedOrderKind(previous);
                // With Quantity 100, PartiallyFilled needs a known fill from 1 to 99. Filled with
                // a known fill needs exactly 100. Filled with a null fill passes.
                if (current == StrategyOrderUpdateKind.PartiallyFilled && (order.FilledQuantity is not { } partialQuantity || partialQuantity <= 0 || partialQuantity >= order.Quantity)
                    || current == StrategyOrderUpdateKind.Filled && order.FilledQuantity is { } filledQuantity && filledQuantity != order.Quantity)
                    throw ExecutionProtocol.Error("LifecycleConflict", "An observed order status contradicts its cumulative fill quantity.");
                // Once terminal, the order may only repeat the same kind; its record is refreshed
                // but no event is queued.
                var priorTerminal = previousKind is StrategyOrderUpdateKind.Cancelled or StrategyOrderUpdateKind.Rejected or StrategyOrderUpdateKind.Expired or StrategyOrderUpdateKind.Filled;
                if (priorTerminal)
                {
                    if (current != previousKind)
                        throw ExecutionProtocol.Error("LifecycleConflict", "A terminal strategy-owned order changed its observed terminal state.");
                    lifecycleOrders[order.BrokerOrderId] = order;
                    continue;
                }
                lifecycleOrders[order.BrokerOrderId] = order;
                // When the FromBroker projections of the old and new records differ, an Accepted
                // or PartiallyFilled state is reported as Acknowledged.
                if (previous is not null && FromBroker(previous) != FromBroker(order) && current is StrategyOrderUpdateKind.Accepted or StrategyOrderUpdateKind.PartiallyFilled)
                    current = StrategyOrderUpdateKind.Acknowledged;
                else if (current == previousKind && (current == StrategyOrderUpdateKind.Accepted || current == StrategyOrderUpdateKind.PartiallyFilled && previous!.FilledQuantity == order.FilledQuantity))
                    continue;
                // A kind of null still updates the stored record but emits no event.
                if (current is not null)
                    QueueLifecycle(new StrategyOrderUpdate(new StrategyEventStamp(StrategyEventSource.BrokerReconciliation, observedUtc, OccurredAt: null, EventOrdinal: null, LocalOrderId: intent.LocalOrderId, BrokerOrderId: order.BrokerOrderId, BrokerFillId: null), current.Value, order.Symbol, order.Side, order.Type, order.Quantity, order.FilledQuantity, order.LimitPrice, order.StopPrice, order.TimeInForce, order.ExpiresAt, null, "Observed broker state; individual execution history may be incomplete."));
            }
        }

        // Positions outside the current scope are ignored; ToDictionary throws on a duplicate
        // symbol.
        var providedPositions = next.Positions.Where(p => InCurrentScope(p.Symbol)).ToDictionary(p => p.Symbol, StringComparer.Ordinal);
        // The union includes remembered symbols missing from the snapshot, so they are treated as
        // quantity zero and reported as closed.
        foreach (var symbol in lifecyclePositions.Keys.Union(providedPositions.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray())
        {
            lifecyclePositions.TryGetValue(symbol, out var previous);
            providedPositions.TryGetValue(symbol, out var observed);
            var oldQuantity = previous?.Quantity ?? decimal.Zero;
            var newQuantity = observed?.Quantity ?? decimal.Zero;
            if (oldQuantity == newQuantity && previous?.AveragePrice == observed?.AveragePrice)
                continue;
            // A flat-to-flat change in average price alone raises no event.
            if (oldQuantity == decimal.Zero && newQuantity == decimal.Zero)
                continue;
            // Old 0 and new 3 gives Opened. Old 10 and new 0 gives Closed. Old 10 and new -5 gives
            // Reversed. Old 10 and new 4 gives Changed.
            var kind = oldQuantity == decimal.Zero ? StrategyPositionUpdateKind.Opened : newQuantity == decimal.Zero ? StrategyPositionUpdateKind.Closed : Math.Sign(oldQuantity) != Math.Sign(newQuantity) ? StrategyPositionUpdateKind.Reversed : StrategyPositionUpdateKind.Changed;
            QueueLifecycle(new StrategyPositionUpdate(new StrategyEventStamp(StrategyEventSource.BrokerReconciliation, observedUtc, OccurredAt: null, EventOrdinal: null, LocalOrderId: null, BrokerOrderId: null, BrokerFillId: null), kind, symbol, oldQuantity, newQuantity, previous?.AveragePrice, observed?.AveragePrice, StrategyPositionCause.AccountReconciliation));
        }
        // The remembered positions are replaced wholesale by the scoped snapshot, so the next call
        // compares against exactly what was seen here.
        lifecyclePositions.Clear();
        foreach (var position in providedPositions.Values)
            lifecyclePositions.Add(position.Symbol, position);
        // Draining happens only after all three passes have queued their events.
        await DrainLifecycle(token).ConfigureAwait(false);
    }
}

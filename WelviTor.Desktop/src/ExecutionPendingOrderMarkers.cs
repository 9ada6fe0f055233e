/*
 * Turns a broker snapshot's working orders for one symbol into chart price markers, and holds the
 * rules for checking amendments to those orders. Project checks that the connection, account and
 * instrument match, skips duplicate or finished orders, and labels each order's origin from the
 * submit intents that match it. It then emits one marker per limit or stop price. The rules class
 * rebuilds an order's economics, picks a tick size for each price role, snaps raw prices to that
 * tick, and allows only price and total-quantity changes.
 */
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public static class ExecutionPendingOrderMarkers
{
    public static ExecutionPendingOrderMarker[] Project(ExecutionSnapshot snapshot, string symbol, DateTimeOffset now)
    {
        // Returns an empty array if the symbol is blank, there is no connection, the state is
        // disconnected, the broker capture is incomplete, the account keys differ, or the
        // connection does not list the symbol.
        if (string.IsNullOrWhiteSpace(symbol) || snapshot?.Connection is not { } connection
            || snapshot.State == ExecutionState.Disconnected
            || snapshot.Broker is not { Complete: true } broker
            || broker.Account.AccountKey != connection.AccountKey
            || !connection.Instruments.Any(x => x.Symbol == symbol))
        {
            return [];
        }
        // Falls back to 30000 ms when the snapshot has no risk settings.
        var maximumAge = snapshot.Risk?.MaximumReconcileAgeMilliseconds ?? 30000;
        // A marker is stale when the state is Connected, the capture time is after now, or the
        // capture is older than the maximum age; with the default, a capture 31 s old is stale.
        var stale = snapshot.State == ExecutionState.Connected || broker.CapturedUtc > now
            || (now - broker.CapturedUtc).TotalMilliseconds > maximumAge;
        var result = new List<ExecutionPendingOrderMarker>();
        foreach (var group in broker.Orders.Where(x => x.Symbol == symbol).GroupBy(x => x.BrokerOrderId, StringComparer.Ordinal))
        {
            // Skips every copy of an order id that appears more than once, rather than choosing
            // one.
            if (group.Count() != 1) continue;
            var order = group.Single();
            // A null FilledQuantity passes these checks because lifted comparisons with null are
            // false.
            if (string.IsNullOrWhiteSpace(order.BrokerOrderId) || order.Quantity <= 0m
                || order.FilledQuantity < 0m || order.FilledQuantity >= order.Quantity || Terminal(order.Status))
            {
                continue;
            }
            // Quantity 10 with 4 filled gives 6; an unknown fill gives null rather than the full
            // quantity.
            var remaining = order.FilledQuantity is { } filled ? order.Quantity - filled : (decimal?)null;
            // A submit intent matches through its broker order id, or through an idempotency key
            // equal to the order's non-blank client reference.
            var intents = snapshot.Intents.Where(i => i.Kind == ExecutionCommandKind.Submit
                && i.Status is ExecutionIntentStatus.Reconciled or ExecutionIntentStatus.Acknowledged
                && i.Order.Symbol == symbol
                && (i.BrokerOrderId == order.BrokerOrderId || (!string.IsNullOrWhiteSpace(order.ClientReference) && i.IdempotencyKey == order.ClientReference))).ToArray();
            // Zero or several matches leave no intent, so the order is labelled as an account
            // order.
            var intent = intents.Length == 1 ? intents[0] : null;
            var instance = intent?.StrategyInstanceId;
            // With no intent the origin is "Account order", and with no strategy instance it is
            // "Manual order". Otherwise it is the instance's cleaned name, or "Strategy order"
            // when that name is missing.
            var origin = intent is null ? "Account order" : instance is null ? "Manual order" : Safe(snapshot.StrategyInstances.FirstOrDefault(x => x.Id == instance)?.Name) ?? "Strategy order";
            // A StopLimit order with both prices set yields two markers, Limit and Stop.
            if (order.Type is OrderType.Limit or OrderType.StopLimit && order.LimitPrice is { } l && l > 0m) Add(l, "Limit");
            if (order.Type is OrderType.Stop or OrderType.StopLimit && order.StopPrice is { } s && s > 0m) Add(s, "Stop");

            void Add(decimal price, string role)
                => result.Add(new(order.BrokerOrderId, symbol, order.Side, order.Type, price, role, remaining, Safe(order.Status) ?? "Status unavailable", origin, Safe(intent?.Label), stale)
                { OriginalQuantity = order.Quantity });
        }

        // Sorts by highest price first, then by order id and role using ordinal comparison, so the
        // order is fixed for equal prices.
        return result.OrderByDescending(x => x.Price).ThenBy(x => x.BrokerOrderId, StringComparer.Ordinal).ThenBy(x => x.PriceRole, StringComparer.Ordinal).ToArray();
    }

    private static bool Terminal(string status)
    {
        // Comparison ignores case and surrounding whitespace, and accepts both spellings of
        // cancelled.
        var value = status.Trim().ToUpperInvariant();
        return value is "FILLED" or "FINALFILL" or "CANCELLED" or "CANCELED" or "EXPIRED" or "REJECTED";
    }

    private static string? Safe(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : new string(text.Where(c => !char.IsControl(c)).Take(100).ToArray()).Trim();
}

/// <summary>
/// Pairs a marker with a gesture kind; Accepted is the only member that can be set after
/// construction.
/// </summary>
public sealed class ExecutionPendingOrderGesture(ExecutionPendingOrderMarker marker, ExecutionPendingOrderGestureKind kind)
{
    public ExecutionPendingOrderMarker Marker { get; } = marker;

    public ExecutionPendingOrderGestureKind Kind { get; } = kind;

    public bool Accepted { get; set; }
}

internal sealed record ExecutionPendingOrderContext(
    ExecutionSession Session,
    string ConnectionIdentity,
    BrokerOrder Order);

internal sealed record ExecutionPendingOrderAmendReview(
    ExecutionPendingOrderContext Context,
    string PriceRole,
    ExecutionOrder Order,
    string RequestReference);

internal static class ExecutionPendingOrderRules
{
    /// <summary>
    /// Uses the same terminal statuses as Terminal above; an unknown fill counts as not filled.
    /// </summary>
    internal static bool IsPending(BrokerOrder order) => order.Quantity > 0m
        && !(order.FilledQuantity >= order.Quantity)
        && !new[] { "FILLED", "FINALFILL", "CANCELLED", "CANCELED", "EXPIRED", "REJECTED" }
            .Contains(order.Status.Trim().ToUpperInvariant());

    internal static ExecutionOrder Economics(BrokerOrder order) => new(
        order.Symbol, order.Side, order.Quantity, order.Type,
        order.LimitPrice, order.StopPrice, order.TimeInForce, order.ExpiresAt);

    /// <summary>
    /// Status is not compared, so an order whose only change is its status still counts as the same
    /// order.
    /// </summary>
    internal static bool SameOrder(BrokerOrder first, BrokerOrder second)
        => first.BrokerOrderId == second.BrokerOrderId
            && first.ClientReference == second.ClientReference
            && Economics(first) == Economics(second)
            && first.FilledQuantity == second.FilledQuantity;

    internal static decimal Step(ExecutionInstrument instrument, ExecutionOrder order, string role, decimal price)
    {
        // FX spot GTD orders use the base tick size for both roles.
        if (instrument.AssetType == "FxSpot" && order.TimeInForce == TimeInForce.Gtd) return instrument.PriceTickSize;
        var configured = role == "Stop" ? instrument.StopPriceTickSize : instrument.LimitPriceTickSize;
        // Order of choice: the role-specific tick, then the band that contains the price, then the
        // base tick.
        return configured
            ?? instrument.PriceTickBands?.FirstOrDefault(band => band.Contains(price))?.TickSize
            ?? instrument.PriceTickSize;
    }

    internal static decimal InitialPrice(ExecutionInstrument instrument, BrokerOrder current, string role, decimal rawPrice)
    {
        var order = Economics(current);
        if (rawPrice <= 0m) throw new ArgumentException("Choose a positive order price.");
        var result = rawPrice;
        // Rounding can move the price into a band with a different tick, so the loop re-rounds
        // until the price fits its own tick. For example, 10.03 with a 0.05 tick becomes 10.05 and
        // is returned if 10.05's band also uses 0.05.
        for (var i = 0; i < 8; i++)
        {
            var tick = Step(instrument, order, role, result);
            if (tick <= 0m) break;
            result = Math.Round(result / tick, 0, MidpointRounding.AwayFromZero) * tick;
            var resultTick = Step(instrument, order, role, result);
            if (result > 0m && resultTick > 0m && result % resultTick == 0m) return result;
        }

        // Reached when a tick is non-positive or no stable price is found within eight rounds.
        throw new ArgumentException("The selected price cannot be matched to a broker price increment.");
    }

    internal static ExecutionOrder Amend(ExecutionInstrument instrument, BrokerOrder current, string role, decimal price)
    {
        var order = Economics(current);
        // The role must name a price component the current order already has.
        if (role == "Limit" && current.Type is OrderType.Limit or OrderType.StopLimit && current.LimitPrice.HasValue)
            order = order with { LimitPrice = price };
        else if (role == "Stop" && current.Type is OrderType.Stop or OrderType.StopLimit && current.StopPrice.HasValue)
            order = order with { StopPrice = price };
        else throw new ArgumentException("This order does not have the selected price component.");
        // The tick is looked up for the new price, so the band is chosen by where the amended
        // price falls.
        var tick = Step(instrument, order, role, price);
        if (price <= 0m || tick <= 0m || price % tick != 0m) throw new ArgumentException("Enter a positive price matching the broker price increment.");
        // Rejects an amendment that leaves the economics unchanged.
        if (order == Economics(current)) throw new ArgumentException("Choose a different order price.");
        return order;
    }

    internal static ExecutionOrder Modify(ExecutionInstrument instrument, BrokerOrder current, ExecutionOrder order)
    {
        var currentOrder = Economics(current);
        // Sets quantity and both prices back to their current values; any difference that remains
        // means another field changed.
        if (order with { Quantity = currentOrder.Quantity, LimitPrice = currentOrder.LimitPrice, StopPrice = currentOrder.StopPrice } != currentOrder)
            throw new ArgumentException("Only this order's price and total quantity may change.");
        if (order.Quantity <= 0m)
            throw new ArgumentException("Enter a positive total quantity. The broker validates minimum quantity and lot size.");
        // With 3 filled, a total of 3 is rejected and a total of 4 is accepted.
        if (current.FilledQuantity is { } filled && order.Quantity <= filled)
            throw new ArgumentException("Total quantity must exceed the already filled quantity. Use Cancel to remove the remaining order.");
        foreach (var (role, price, currentPrice) in new[]
                 {
                     ("Limit", order.LimitPrice, currentOrder.LimitPrice),
                     ("Stop", order.StopPrice, currentOrder.StopPrice),
                 })
        {
            // Price components cannot be added or removed, so the order type stays the same.
            if (price.HasValue != currentPrice.HasValue)
                throw new ArgumentException("Keep the existing order type and price components.");
            if (price is { } value && (value <= 0m || Step(instrument, order, role, value) <= 0m || value % Step(instrument, order, role, value) != 0m))
                throw new ArgumentException($"Enter a positive {role.ToLowerInvariant()} price matching the broker price increment.");
        }
        // Rejects a modification that changes nothing.
        if (order == currentOrder) throw new ArgumentException("Change a price or total quantity before submitting.");
        return order;
    }
}

/*
 * Builds one Day order plan from either a broker position and a target quantity or a single
 * reviewed broker leg, and labels it by effect. For risk-reducing plans, it also checks that the
 * open orders on the same symbol and side still match what the user reviewed. Candidates supplies
 * that sorted order set. ValidateReview requires an exact match, while RefreshReview tolerates
 * limit-price and client-reference changes and hands back the current orders.
 */
using WelviTor.Engine;

namespace WelviTor.Execution;

public enum PositionAdjustmentKind { Reduce, Close, Increase, Reverse, CloseLeg }

/// <summary>A safe target: zero closes; reversal is explicit.</summary>
public sealed record PositionAdjustmentPlan(string Symbol, decimal CurrentQuantity, decimal TargetQuantity, OrderSide Side, decimal OrderQuantity, PositionAdjustmentKind Kind, ExecutionOrder Order)
{
    /// <summary>
    /// Only Reduce and Close count, so Increase, Reverse and CloseLeg plans never collect open
    /// orders in Candidates.
    /// </summary>
    public bool IsRiskReducing => Kind is PositionAdjustmentKind.Reduce or PositionAdjustmentKind.Close;
    public static PositionAdjustmentPlan CloseBrokerLeg(PositionSliceReview review)
    {
        if (!review.CloseByPositionId || !review.IsBrokerLeg || review.Quantity == 0) throw ExecutionProtocol.Error("PositionAction", "An exact broker leg review is required.");
        // A long leg is sold and a short leg bought back. With net 100 and leg 40, the target is
        // 60 and the order is Sell 40.
        var side = review.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy;
        var order = new ExecutionOrder(review.Symbol, side, Math.Abs(review.Quantity), OrderType.Market, null, null, TimeInForce.Day);
        return new(review.Symbol, review.NetQuantity, review.NetQuantity - review.Quantity, side, order.Quantity, PositionAdjustmentKind.CloseLeg, order);
    }

    /// <summary>Positive target adds exposure; zero closes; an opposite-signed target is an explicit reversal.</summary>
    public static PositionAdjustmentPlan Create(BrokerPosition position, ExecutionInstrument instrument, decimal targetQuantity, OrderType orderType = OrderType.Market, decimal? limitPrice = null)
    {
        ArgumentNullException.ThrowIfNull(position); ArgumentNullException.ThrowIfNull(instrument);
        if (!string.Equals(position.Symbol, instrument.Symbol, StringComparison.Ordinal)) throw ExecutionProtocol.Error("Position", "The position and mapped instrument symbols differ.");
        if (position.Quantity == 0) throw ExecutionProtocol.Error("Position", "The broker position is already flat.");
        if (targetQuantity == position.Quantity) throw ExecutionProtocol.Error("Position", "The target quantity is unchanged.");
        if (orderType is not OrderType.Market and not OrderType.Limit) throw ExecutionProtocol.Error("UnsupportedOrder", "Position changes support Market or Limit orders only.");
        // This reads as (Limit) != HasValue, so it rejects a Limit without a price and a Market
        // with one. The second test rejects zero or negative prices.
        if (orderType == OrderType.Limit != limitPrice.HasValue || limitPrice is <= 0) throw ExecutionProtocol.Error("Risk", "A Limit position change requires one positive limit price; Market requires no price.");
        var delta = targetQuantity - position.Quantity;
        var quantity = Math.Abs(delta);
        if (quantity <= 0) throw ExecutionProtocol.Error("Risk", ExecutionQuantityRules.Issue(instrument, quantity) ?? "The position adjustment quantity is invalid.");
        var side = delta > 0 ? OrderSide.Buy : OrderSide.Sell;
        // For position 100: target 0 gives Sell 100 (Close), target -50 gives Sell 150 (Reverse),
        // and target 40 gives Sell 60 (Reduce). For position -100, target -150 gives Sell 50
        // (Increase).
        var kind = targetQuantity == 0 ? PositionAdjustmentKind.Close : Math.Sign(targetQuantity) != Math.Sign(position.Quantity) ? PositionAdjustmentKind.Reverse : Math.Abs(targetQuantity) < Math.Abs(position.Quantity) ? PositionAdjustmentKind.Reduce : PositionAdjustmentKind.Increase;
        var order = new ExecutionOrder(position.Symbol, side, quantity, orderType, orderType == OrderType.Limit ? limitPrice : null, null, TimeInForce.Day);
        return new(position.Symbol, position.Quantity, targetQuantity, side, quantity, kind, order);
    }
}

/// <summary>Exact open orders that make an account-level flat instruction ambiguous.</summary>
public static class PositionCloseOrders
{
    /// <summary>
    /// Ordinal sorting by broker order id gives a fixed order, so the review checks below can
    /// compare arrays position by position.
    /// </summary>
    public static BrokerOrder[] Candidates(PositionAdjustmentPlan plan, BrokerSnapshot snapshot)
        => plan.IsRiskReducing ? snapshot.Orders.Where(o => o.Symbol == plan.Symbol && o.Side == plan.Side).OrderBy(o => o.BrokerOrderId, StringComparer.Ordinal).ToArray() : Array.Empty<BrokerOrder>();

    internal static void ValidateReview(PositionAdjustmentPlan plan, BrokerSnapshot snapshot, BrokerOrder[] reviewed)
    {
        const int MaximumCancelOrders = 1000;
        // Record equality in SequenceEqual means any changed field, or any added or missing order,
        // fails the review. So do more than 1000 orders or any status other than Working or
        // PartialFill.
        if (reviewed.Length > MaximumCancelOrders || reviewed.Any(o => o is null || o.Status is not ("Working" or "PartialFill")) || !Candidates(plan, snapshot).SequenceEqual(reviewed.OrderBy(o => o.BrokerOrderId, StringComparer.Ordinal))) throw ExecutionProtocol.Error("PositionChanged", "Working orders changed after the closing review. Reopen the position action; no close was sent.");
    }

    /// <summary>Requote review lets limit price and client reference change; all other fields and identities are fixed.</summary>
    internal static BrokerOrder[] RefreshReview(PositionAdjustmentPlan plan, BrokerSnapshot snapshot, BrokerOrder[] reviewed, bool allowRequotes)
    {
        if (!allowRequotes) { ValidateReview(plan, snapshot, reviewed); return reviewed; }
        var current = Candidates(plan, snapshot);
        const int MaximumCancelOrders = 1000;
        if (reviewed.Length > MaximumCancelOrders || reviewed.Any(o => o is null || o.Status is not ("Working" or "PartialFill"))) throw ExecutionProtocol.Error("PositionChanged", "The reviewed working orders are invalid. Reopen the position action; no close was sent.");
        var prior = reviewed.OrderBy(o => o.BrokerOrderId, StringComparer.Ordinal).ToArray();
        // Copying the reviewed limit price and client reference onto each current order before
        // comparing means only those two fields may differ. Orders are paired by their sorted
        // broker id.
        if (current.Length != prior.Length || current.Where((order, i) => order with { LimitPrice = prior[i].LimitPrice, ClientReference = prior[i].ClientReference } != prior[i]).Any()) throw ExecutionProtocol.Error("PositionChanged", "Working order identities, quantities or fills changed after the closing review. Reopen the position action; no close was sent.");
        // Returning the current orders rather than the reviewed ones gives the caller the requoted
        // prices and references.
        return current;
    }
}

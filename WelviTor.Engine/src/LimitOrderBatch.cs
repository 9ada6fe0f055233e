/*
 * Collects limit orders, each with a defined side, a positive quantity and a positive price, for
 * the refresh code that creates the batch and then submits its entries.
 */
namespace WelviTor.Engine;

public sealed class LimitOrderBatch
{
    internal readonly List<(OrderSide Side, decimal Quantity, decimal Price)> Orders = [];

    internal LimitOrderBatch()
    {
    }

    public void Add(OrderSide side, decimal quantity, decimal price)
    {
        if (!Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(side));
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        if (price <= 0) throw new ArgumentOutOfRangeException(nameof(price));
        Orders.Add((side, quantity, price));
    }
}

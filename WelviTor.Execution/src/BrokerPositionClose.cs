using WelviTor.Engine;

namespace WelviTor.Execution;

/// <summary>An exact broker position leg that a reviewed close order targets by its position id.</summary>
public sealed record BrokerPositionClose(
    string PositionId,
    decimal Quantity,
    decimal? OpenPrice,
    DateTimeOffset? EntryTimeUtc)
{
    /// <summary>
    /// A leg close is a reviewed Saxo market submit for the leg's full size on the opposite side.
    /// Example: a leg of +100 is closed by a Sell of 100.
    /// </summary>
    public void Validate(ExecutionCommandKind kind, ExecutionOrder order, BrokerProvider provider, bool requireExecutionExactness)
    {
        ArgumentNullException.ThrowIfNull(order);
        ExecutionProtocol.Text(PositionId, 128);
        if (!requireExecutionExactness || provider != BrokerProvider.Saxo || kind != ExecutionCommandKind.Submit ||
            Quantity == 0m || order.Type != OrderType.Market || order.Quantity != Math.Abs(Quantity) ||
            order.Side != (Quantity > 0m ? OrderSide.Sell : OrderSide.Buy) || order.LimitPrice is not null || order.StopPrice is not null)
            throw ExecutionProtocol.Error("PositionAction", "A position-ID close must be a reviewed Saxo market order for the whole leg on the opposite side.");
    }
}

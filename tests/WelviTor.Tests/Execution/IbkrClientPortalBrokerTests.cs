/*
 * Drives IbkrClientPortalBroker directly over the in-memory gateway, without a session. It covers
 * the order lifecycle, repeated command keys, and how a gateway rejection and a cancel for an
 * unknown order are reported. The gateway clock runs elapsed time 1000 times faster, so the
 * broker's pacing waits pass quickly.
 */
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class IbkrClientPortalBrokerTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task ConnectPlaceAndCancelAnOrder()
    {
        var gateway = new IbkrGateway(new TestClock(Noon, 1000));
        await using var broker = gateway.Broker();
        await broker.ConnectAsync(IbkrGateway.Connection, "");
        await broker.ReconcileAsync();
        var order = new ExecutionOrder("AAPL", OrderSide.Buy, 10, OrderType.Limit, 99.5m);
        var placed = await broker.ExecuteAsync(new("k1", ExecutionCommandKind.Submit, order));
        Assert.True(placed.Accepted);
        var snapshot = await broker.ReconcileAsync();
        Assert.Equal(placed.BrokerOrderId, Assert.Single(snapshot.Orders).BrokerOrderId);
        var cancelled = await broker.ExecuteAsync(new("k2", ExecutionCommandKind.Cancel, order, placed.BrokerOrderId));
        Assert.True(cancelled.Accepted);
        // The gateway keeps the row marked Cancelled, yet reconcile lists no orders.
        Assert.Empty((await broker.ReconcileAsync()).Orders);
        // A repeated key returns the first outcome without a second request.
        var sent = gateway.Http.Sent.Count;
        // Same requires the very object returned by the first call.
        Assert.Same(placed, await broker.ExecuteAsync(new("k1", ExecutionCommandKind.Submit, order)));
        Assert.Equal(sent, gateway.Http.Sent.Count);
    }

    [Fact]
    public async Task GatewayRejectionIsDefiniteAndCancelNeedsAReconciledOrder()
    {
        var gateway = new IbkrGateway(new TestClock(Noon, 1000)) { RejectNextOrder = "insufficient funds" };
        await using var broker = gateway.Broker();
        await broker.ConnectAsync(IbkrGateway.Connection, "");
        var rejected = await broker.ExecuteAsync(new("k1", ExecutionCommandKind.Submit, new("AAPL", OrderSide.Buy, 10)));
        // A 400 reply is a definite rejection, not an unknown outcome.
        Assert.False(rejected.Accepted);
        Assert.False(rejected.Unknown);
        Assert.Equal("IbkrOrderRejected", rejected.ErrorCode);
        // No reconcile has run and 999 was never booked, so the cancel throws with the Order code
        // instead of returning a result.
        var error = await Assert.ThrowsAsync<ExecutionException>(() =>
            broker.ExecuteAsync(new("k2", ExecutionCommandKind.Cancel, new("AAPL", OrderSide.Buy, 10), "999")));
        Assert.Equal("Order", error.Code);
    }
}

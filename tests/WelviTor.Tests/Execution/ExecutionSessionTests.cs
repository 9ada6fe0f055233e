/*
 * Runs ExecutionSession against the in-memory IBKR gateway through its lifecycle: connect,
 * reconcile, arm, manual orders, risk refusals, a licence callback and recovery after an
 * interrupted submit. xUnit builds a new instance per test, so each test gets its own temporary
 * journal root, clock and gateway, and Dispose deletes the root. The session keeps the plain
 * clock, while its broker gets one whose elapsed time runs 100 times faster. Pacing waits
 * therefore pass quickly without moving wall time.
 */
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class ExecutionSessionTests : IDisposable
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    private static readonly ExecutionRiskLimits Limits = new(1000, 1_000_000, 100, 2, 60);
    /// <summary>
    /// A new directory per test instance; the journal lives beneath it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("execution-").FullName;
    private readonly TestClock clock = new(Noon);
    private readonly IbkrGateway gateway;

    public ExecutionSessionTests() => gateway = new IbkrGateway(clock);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Arming needs a reconciled session, so connect and reconcile come first. Both state checks
    /// stop a test early if a step fails without throwing.
    /// </summary>
    private async Task<ExecutionSession> Armed(ExecutionRiskLimits? limits = null, Action<ExecutionConnection>? authorize = null)
    {
        var session = new ExecutionSession(root, gateway.Broker(clock.Faster(100)), clock, authorize);
        await session.ConnectAsync(IbkrGateway.Connection, "");
        await session.ReconcileAsync();
        Assert.Equal(ExecutionState.Reconciled, session.Snapshot.State);
        await session.ArmAsync(limits ?? Limits, acknowledgeLive: false, acknowledgeTrustedCode: true);
        Assert.Equal(ExecutionState.Armed, session.Snapshot.State);
        return session;
    }

    [Fact]
    public async Task ManualOrderIsPlacedReplacedAndCancelledThenDisarmed()
    {
        await using var session = await Armed();
        var order = new ExecutionOrder("AAPL", OrderSide.Buy, 10, OrderType.Limit, 99.5m);
        // The string is the key that identifies the intent in the journal.
        var placed = await session.SubmitManualAsync(order, "m1");
        Assert.Equal(ExecutionIntentStatus.Acknowledged, placed.Status);
        await session.PollAsync();
        var replaced = await session.ReplaceAsync(placed.BrokerOrderId!, order with { LimitPrice = 99.6m }, "m2");
        Assert.Equal(ExecutionIntentStatus.Acknowledged, replaced.Status);
        // The replace reaches the gateway row under the same broker id.
        Assert.Equal(99.6m, (decimal)gateway.Orders[placed.BrokerOrderId!]["price"]!);
        await session.PollAsync();
        var cancelled = await session.CancelAsync(placed.BrokerOrderId!, "m3");
        Assert.Equal(ExecutionIntentStatus.Acknowledged, cancelled.Status);
        // The same key returns the journaled intent and sends nothing again.
        Assert.Equal(placed.LocalOrderId, (await session.SubmitManualAsync(order, "m1")).LocalOrderId);
        await session.DisarmAsync();
        Assert.Equal(ExecutionState.Reconciled, session.Snapshot.State);
        // The keys m1, m2 and m3 give three intents; the repeated m1 adds none.
        Assert.Equal(3, session.Snapshot.Intents.Length);
    }

    [Theory]
    [InlineData(OrderSide.Buy, 150, 0, ExecutionRiskField.MaximumAbsolutePosition)]
    [InlineData(OrderSide.Sell, 10, 0, ExecutionRiskField.AllowShort)]
    [InlineData(OrderSide.Buy, 10, 2, ExecutionRiskField.MaximumOpenOrders)]
    public async Task RiskLimitRefusesTheOrderBeforeItIsSent(OrderSide side, int quantity, int working, ExecutionRiskField field)
    {
        await using var session = await Armed();
        // Resting buys at 90 don't trade. Polling afterwards lets the session count them as
        // working before the check.
        for (var i = 0; i < working; i++) await session.SubmitManualAsync(new("AAPL", OrderSide.Buy, 1, OrderType.Limit, 90m), "w" + i);
        if (working > 0) await session.PollAsync();
        // Counts booked orders so the test can show that the refused submit sends nothing.
        var sent = gateway.Orders.Count;
        var error = await Assert.ThrowsAsync<ExecutionException>(() => session.SubmitManualAsync(new("AAPL", side, quantity, OrderType.Limit, 99m), "r1"));
        // Buying 150 breaks the position limit, selling 10 with no position breaks the short rule,
        // and two working orders reach the open-order limit.
        Assert.Equal(field, error.RiskViolation!.Field);
        Assert.Equal(sent, gateway.Orders.Count);
    }

    [Fact]
    public async Task LicenceCallbackRefusalStopsTheOrder()
    {
        // The callback throws for every order, and its code passes through unchanged.
        await using var session = await Armed(authorize: _ => throw new ExecutionException("Licence", "This installation is not licensed for paper execution."));
        var error = await Assert.ThrowsAsync<ExecutionException>(() => session.SubmitManualAsync(new("AAPL", OrderSide.Buy, 1, OrderType.Limit, 99m), "l1"));
        Assert.Equal("Licence", error.Code);
        // The refusal happens before any order request, so the gateway books nothing.
        Assert.Empty(gateway.Orders);
    }

    [Fact]
    public async Task InterruptedSubmitIsReportedAndRecoveredFromBrokerEvidence()
    {
        // The first session submits and is disposed before the journal is edited, which releases
        // its lock.
        await using (var session = await Armed())
            await session.SubmitManualAsync(new("AAPL", OrderSide.Buy, 5, OrderType.Limit, 99m), "j1");
        // Simulate a crash after journaling: the request is back in Prepared with no broker id.
        var journal = Path.Combine(root, "execution", "journal-v1.json");
        var text = await File.ReadAllTextAsync(journal);
        var id = gateway.Orders.Keys.Single();
        // The replacement strings assume compact JSON with no spaces; if they matched nothing, the
        // next assertion would fail.
        await File.WriteAllTextAsync(journal, text.Replace("\"acknowledged\"", "\"prepared\"").Replace($"\"brokerOrderId\":\"{id}\"", "\"brokerOrderId\":null"));
        Assert.True(ExecutionSession.InspectJournal(root).HasUnresolvedIntents);
        await using var restarted = new ExecutionSession(root, gateway.Broker(clock.Faster(100)), clock);
        // On load, a prepared intent with no broker id is reported Unknown with the Interrupted
        // code, before any connection is made.
        Assert.Equal(("Interrupted", ExecutionIntentStatus.Unknown), (restarted.Snapshot.Intents.Single().ErrorCode, restarted.Snapshot.Intents.Single().Status));
        await restarted.ConnectAsync(IbkrGateway.Connection, "");
        // Recovery runs after connecting, and the gateway's order list still holds the order
        // placed under j1.
        await restarted.RecoverRequestsAsync();
        var recovered = restarted.Snapshot.Intents.Single();
        Assert.Equal((ExecutionIntentStatus.Reconciled, id), (recovered.Status, recovered.BrokerOrderId));
        Assert.False(ExecutionSession.InspectJournal(root).HasUnresolvedIntents);
    }
}

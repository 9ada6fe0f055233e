using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Execution;

public sealed class ExecutionStrategyTests
{
    /// <summary>
    /// Compiled at run time. The sent flag limits orders to the first quote, and that one callback
    /// submits two orders.
    /// </summary>
    private const string Source = """
        using WelviTor.Engine;
        using WelviTor.Strategies;
        public sealed class QuoteBuyer : ResearchStrategy
        {
            private bool sent;
            public override void OnQuote(ReplayContext context, Quote quote)
            {
                if (sent) return;
                sent = true;
                context.SubmitOrder("AAPL", OrderSide.Buy, 2, OrderType.Limit, quote.Bid, null, TimeInForce.Day);
                context.SubmitOrder("AAPL", OrderSide.Buy, 2, OrderType.Limit, quote.Bid, null, TimeInForce.Day);
            }
        }
        """;

    [Fact]
    public async Task CompiledStrategySendsBothOrdersOfOneQuoteCallbackAndItsStopCancelsThem()
    {
        var artifact = await InstalledSdk.CompileAsync(Source, "QuoteBuyer.cs");
        var strategy = new ExecutionStrategySource("qb", Source, artifact.LogicalName, "QuoteBuyer", artifact, []);
        var noon = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        var clock = new TestClock(noon);
        // The gateway stamps its quotes with its own clock, so the test can let the quote go stale.
        var quoteClock = new TestClock(noon);
        var gateway = new IbkrGateway(quoteClock);
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            // With automatic waiting, a stale quote pauses the strategy instead of ending it, as
            // the later asserts show.
            await using var session = new ExecutionSession(root, gateway.Broker(clock.Faster(100)), clock) { AutomaticallyWaitForFreshQuotes = true };
            await session.ConnectAsync(IbkrGateway.Connection, "");
            await session.ReconcileAsync();
            await session.ArmAsync(new(1000, 1_000_000, 100, 5, 60), false, true);
            await session.StartStrategyInstanceAsync(new("s1", "Quote buyer", strategy, ["AAPL"], new(ExecutionMarketMode.Quotes)));
            Assert.Equal(ExecutionStrategyInstanceState.Running, session.Snapshot.StrategyInstances.Single().State);
            // Both clocks move together, so the first polled quote is fresh and new to the
            // strategy.
            clock.Now = quoteClock.Now = noon.AddSeconds(1);
            await session.PollAsync();
            Assert.Equal(2, gateway.Orders.Count);
            // 100.00 is the bid the strategy read from the gateway quote.
            Assert.All(gateway.Orders.Values, order => Assert.Equal(("BUY", 2m, 100.00m), ((string)order["side"]!, (decimal)order["totalSize"]!, (decimal)order["price"]!)));
            Assert.Equal([("s1", false), ("s1", false)], session.Snapshot.Intents.Select(intent => (intent.StrategyInstanceId, intent.IsManual)));
            // A quote older than the 5 s market age pauses the strategy; the next fresh quote resumes it.
            clock.Now = noon.AddSeconds(10);
            await session.PollAsync();
            Assert.NotNull(session.Snapshot.StrategyInstances.Single().QuoteWaitStatus);
            // The gateway clock catches up, so the next quote is 0 s old.
            quoteClock.Now = noon.AddSeconds(10);
            await session.PollAsync();
            Assert.Null(session.Snapshot.StrategyInstances.Single().QuoteWaitStatus);
            // Stopping the instance cancels both of its working orders at the gateway.
            await session.StopStrategyInstanceAsync("s1");
            Assert.All(gateway.Orders.Values, order => Assert.Equal("Cancelled", (string)order["status"]!));
            Assert.Equal(ExecutionStrategyInstanceState.Stopped, session.Snapshot.StrategyInstances.Single().State);
        }
        finally { Directory.Delete(root, true); }
    }
}

/*
 * Two tests drive an ExecutionSession against an in-process IBKR gateway to check how compiled
 * strategies send orders and pause on stale or invalid market data. Each test compiles the same
 * QuoteBuyer source, connects, reconciles, arms and starts instances, then moves test clocks and
 * calls PollAsync to trigger callbacks and quote-age checks. The second test adds a streaming feed
 * and an HTTP handler so a second symbol, MSFT, can be verified and then invalidated.
 */
using System.Net;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Execution;

public sealed class ExecutionStrategyTests
{
    /// <summary>
    /// The sent flag makes only the first OnQuote call submit anything, and that call sends two
    /// 2-share AAPL limit buys at the quote's bid, so exactly two orders are expected no matter how
    /// many later polls deliver quotes.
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
        // The session is declared with await using inside the try, so it is disposed at the end of
        // that block before the finally deletes its root directory.
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            await using var session = new ExecutionSession(root, gateway.Broker(clock.Faster(100)), clock) { AutomaticallyWaitForFreshQuotes = true };
            await session.ConnectAsync(IbkrGateway.Connection, "");
            await session.ReconcileAsync();
            await session.ArmAsync(new(1000, 1_000_000, 100, 5, 60), false, true);
            await session.StartStrategyInstanceAsync(new("s1", "Quote buyer", strategy, ["AAPL"], new(ExecutionMarketMode.Quotes)));
            Assert.Equal(ExecutionStrategyInstanceState.Running, session.Snapshot.StrategyInstances.Single().State);
            // Both clocks move together, so the quote is fresh when this poll delivers it to the
            // strategy.
            clock.Now = quoteClock.Now = noon.AddSeconds(1);
            await session.PollAsync();
            Assert.Equal(2, gateway.Orders.Count);
            // The expected 100.00 price is the quote's bid, which the strategy passes as its limit
            // price.
            Assert.All(gateway.Orders.Values, order => Assert.Equal(("BUY", 2m, 100.00m), ((string)order["side"]!, (decimal)order["totalSize"]!, (decimal)order["price"]!)));
            Assert.Equal([("s1", false), ("s1", false)], session.Snapshot.Intents.Select(intent => (intent.StrategyInstanceId, intent.IsManual)));
            // A quote older than the 5 s market age pauses the strategy; the next fresh quote resumes it.
            clock.Now = noon.AddSeconds(10);
            // Only the session clock moves here; quotes are still stamped at noon plus 1 s, so
            // they are 9 s old, which is past the 5 s limit.
            await session.PollAsync();
            Assert.NotNull(session.Snapshot.StrategyInstances.Single().QuoteWaitStatus);
            // With the quote clock caught up, the quote age drops to 0 s and the next poll clears
            // the wait status.
            quoteClock.Now = noon.AddSeconds(10);
            await session.PollAsync();
            Assert.Null(session.Snapshot.StrategyInstances.Single().QuoteWaitStatus);
            await session.StopStrategyInstanceAsync("s1");
            // Stopping the instance cancels both orders it left working at the gateway.
            Assert.All(gateway.Orders.Values, order => Assert.Equal("Cancelled", (string)order["status"]!));
            Assert.Equal(ExecutionStrategyInstanceState.Stopped, session.Snapshot.StrategyInstances.Single().State);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>A streaming source quoting AAPL and MSFT; the test appends the records it delivers.</summary>
    private sealed class TwoSymbolFeed(DateTimeOffset observed) : ILiveMarketFeed
    {
        public readonly List<LiveMarketRecord> Records = [];
        /// <summary>
        /// Both symbols get identical fixed prices of 100 and 100.02 stamped with the constructor's
        /// time, and the record count follows the Records list.
        /// </summary>
        public LiveMarketSnapshot Snapshot => new(LiveMarketSourceKind.Databento, LiveMarketState.Streaming, "q1", "XNAS.ITCH", "mbp-1",
            new("XNAS.ITCH", [new("AAPL", "AAPL", "USD"), new("MSFT", "MSFT", "USD")], true), [Quote("AAPL", 1), Quote("MSFT", 2)], [], observed, Records.Count, null);
        private LiveMarketQuote Quote(string symbol, uint id) => new(new("q1", "XNAS.ITCH", "mbp-1", symbol, symbol, "USD", id, 1), 100m, 100.02m, 100, 100, observed, observed, 0, 0, 0, 1, 0, true);
        /// <summary>
        /// Only records with an ordinal strictly greater than the argument are returned, so passing
        /// 0 yields the record with ordinal 1 that the second test adds.
        /// </summary>
        public LiveMarketRecord[] ReadAfter(long ordinal) => [.. Records.Where(record => record.Ordinal > ordinal)];
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Lets the IBKR gateway also verify MSFT (conid 272093).</summary>
    private sealed class WithMsft(HttpMessageHandler gateway) : DelegatingHandler(gateway)
    {
        /// <summary>
        /// Only requests whose path ends in /272093/info get this canned 200 response for MSFT;
        /// every other request goes on to the gateway's handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => request.RequestUri!.AbsolutePath.EndsWith("/272093/info")
            ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new StringContent("""{"con_id":272093,"symbol":"MSFT","instrument_type":"STK","currency":"USD","exchange":"NASDAQ"}""") })
            : base.SendAsync(request, token);
    }

    [Fact]
    public async Task InvalidatedLiveSymbolPausesOnlyTheStrategyUsingIt()
    {
        var artifact = await InstalledSdk.CompileAsync(Source, "QuoteBuyer.cs");
        var strategy = new ExecutionStrategySource("qb", Source, artifact.LogicalName, "QuoteBuyer", artifact, []);
        var noon = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        var clock = new TestClock(noon);
        var gateway = new IbkrGateway(clock);
        // The feed's time is 1 s before the session clock, which keeps its quotes inside the 5 s
        // age limit.
        var feed = new TwoSymbolFeed(noon.AddSeconds(-1));
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            // The broker is built by hand so its HTTP traffic passes through WithMsft before it
            // reaches the gateway.
            var broker = new IbkrClientPortalBroker(new HttpClient(new WithMsft(gateway.Http)), new IbkrGatewayOptions(new Uri("https://localhost:5000/v1/api/"), BrokerEnvironment.Simulation, IbkrGateway.Account), clock.Faster(100));
            await using var session = new ExecutionSession(root, broker, clock) { AutomaticallyWaitForFreshQuotes = true };
            // MSFT is registered with conid 272093, the same id the WithMsft handler answers for.
            await session.ConnectAsync(IbkrGateway.Connection with { Instruments = [IbkrGateway.Aapl, new("MSFT", 272093, "Stock", 0.01m, 1m, 1m)] }, "");
            await session.AttachMarketSourceAsync(feed);
            await session.ReconcileAsync();
            await session.ArmAsync(new(1000, 1_000_000, 100, 5, 60), false, true);
            await session.StartStrategyInstanceAsync(new("s1", "AAPL buyer", strategy, ["AAPL"], new(ExecutionMarketMode.Quotes)));
            // The same strategy on MSFT places no orders here; the instance only shows whether
            // invalidation reaches it.
            await session.StartStrategyInstanceAsync(new("s2", "MSFT idle", strategy, ["MSFT"], new(ExecutionMarketMode.Quotes)));
            // A record invalidating MSFT pauses only the strategy that uses MSFT.
            feed.Records.Add(new(1, null, InvalidatedSymbol: "MSFT"));
            await session.PollAsync();
            // Each tuple is an instance id and whether it is waiting: s1 on AAPL keeps running and
            // s2 on MSFT is paused.
            Assert.Equal([("s1", false), ("s2", true)], session.Snapshot.StrategyInstances.Select(instance => (instance.Id, instance.QuoteWaitStatus is not null)));
        }
        finally { Directory.Delete(root, true); }
    }
}

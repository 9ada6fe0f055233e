/*
 * Drives ReplayEngine.Run end to end with small scripted strategies and checks fills, portfolio
 * figures, equity traces and the order of order updates. Each test builds a Scripted strategy
 * whose one callback runs once at start with a null event and again for every market event. The
 * lambda's null check therefore decides whether orders go in before the first event or during the
 * replay. Config and Trades supply a one-instrument USD setup with a 0.5 tick and evenly spaced
 * trade prints.
 */
using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.Tests.Engine;

/// <summary>Deterministic replay through ReplayEngine.Run and the fill core, with the rules it rests on.</summary>
public sealed class ReplayEngineTests
{
    private static readonly DateTimeOffset T0 = new(2024, 1, 2, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Routes OnStart and OnEvent into one callback, passing null for the start call. It records
    /// only the kind of each order update, so tests can check the sequence.
    /// </summary>
    private sealed class Scripted(Action<ReplayContext, MarketEvent?> act) : ResearchStrategy
    {
        public List<StrategyOrderUpdateKind> Updates { get; } = [];
        public override void OnStart(ReplayContext context) => act(context, null);
        public override void OnEvent(ReplayContext context, MarketEvent marketEvent) => act(context, marketEvent);
        public override void OnOrderUpdate(ReplayContext context, StrategyOrderUpdate update) => Updates.Add(update.Kind);
    }

    /// <summary>
    /// Every configuration holds 10,000 USD and one instrument AAA with a price tick of 0.5, so a
    /// price such as 100.3 falls off the grid. Equity trace and trade history are captured because
    /// the tests read both through the null-forgiving operator.
    /// </summary>
    private static ReplayConfiguration Config(ExecutionFeedMode feed, LiquidityModel liquidity = LiquidityModel.Unbounded) =>
        new("USD", 10_000m, [new InstrumentDefinition("AAA", "USD", feed, priceTickSize: 0.5m, pipSize: 0.5m)],
            liquidityModel: liquidity, captureEquityTrace: true, captureTradeHistory: true);

    /// <summary>
    /// Prints are two minutes apart starting at minute from, with a sequence equal to the minute
    /// offset and size 10 each. Starting at 0 and at 1 gives two streams that interleave at minutes
    /// 0, 1, 2, 3 and 4.
    /// </summary>
    private static IEnumerable<MarketEvent> Trades(int from, params decimal[] prices) =>
        prices.Select((p, i) => (MarketEvent)new Trade(T0.AddMinutes(from + 2 * i), "AAA", from + 2 * i, p, 10m));

    [Fact]
    public void RunFillsMarketAndLimitOrdersOverMergedStreams()
    {
        // The start call queues a market buy of 10 and a limit buy of 5 at 95; later events submit
        // nothing.
        var strategy = new Scripted((c, e) =>
        {
            if (e is not null) return;
            c.SubmitOrder("AAA", OrderSide.Buy, 10);
            c.SubmitOrder("AAA", OrderSide.Buy, 5, OrderType.Limit, 95m);
        });
        // Two streams interleave by time: 100 (market fill), 98, 96, 95 (limit reached), 97.
        var result = new ReplayEngine().Run(
            [new NamedEventStream("even", Trades(0, 100m, 96m, 97m)), new NamedEventStream("odd", Trades(1, 98m, 95m))],
            Config(ExecutionFeedMode.Trade), strategy);

        Assert.Equal(5, result.EventsProcessed);
        Assert.Equal(2, result.Fills);
        // Event ordinals count from 1 in merged order. The market order fills on the first print
        // at 100, and the limit fills only on the fourth, because 96 is still above 95.
        Assert.Equal([(100m, 10m, 1L), (95m, 5m, 4L)], result.TradeHistory!.Select(f => (f.Price, f.Quantity, f.EventOrdinal)));
        Assert.Empty(result.PendingOrders);
        var position = Assert.Single(result.Portfolio.Positions);
        // Average cost is (10 × 100 + 5 × 95) / 15 = 1475 / 15, and cash loses exactly those 1000
        // and 475.
        Assert.Equal((15m, 1475m / 15m), (position.Quantity, position.AverageCost));
        Assert.Equal(10_000m - 1000m - 475m, result.Portfolio.Cash);
        // Equity marks the 15 units at the last print, 97: 8525 + 1455 = 9980.
        Assert.Equal(8525m + 15m * 97m, result.Portfolio.Equity);
        // There is one point before any event plus one per event. After the first print it is 9000
        // cash + 10 × 100, then the position is marked at 98 and 96. The limit fill gives 8525 +
        // 15 × 95 = 9950, and the last print gives 9980 at 97.
        Assert.Equal([10_000m, 10_000m, 9980m, 9960m, 9950m, 9980m], result.EquityTrace!.Points.Select(p => p.Equity));
        Assert.Contains(StrategyOrderUpdateKind.Filled, strategy.Updates);
    }

    [Fact]
    public void QuoteFeedFillsAtTheTouchedSideWithinEventVolume()
    {
        // A single limit buy of 10 at 100 is placed at start and left to the quote feed.
        var strategy = new Scripted((c, e) =>
        {
            if (e is null) c.SubmitOrder("AAA", OrderSide.Buy, 10, OrderType.Limit, 100m);
        });
        var quotes = new MarketEvent[]
        {
            new Quote(T0, "AAA", 0, 100m, 100.5m, 5m, 5m),   // ask above the limit
            new Quote(T0.AddSeconds(1), "AAA", 1, 99m, 100m, 5m, 4m),
            new Quote(T0.AddSeconds(2), "AAA", 2, 99m, 99.5m, 5m, 20m),
        };
        // EventVolume caps each fill at the size shown on the touched side of that quote.
        var result = new ReplayEngine().Run([new NamedEventStream("q", quotes)],
            Config(ExecutionFeedMode.Quote, LiquidityModel.EventVolume), strategy);

        // The first quote's 100.5 ask is above the limit, so nothing fills. The second fills the 4
        // shown at its 100 ask. The third fills the remaining 6 at its 99.5 ask, which is better
        // than the limit.
        Assert.Equal([(100m, 4m), (99.5m, 6m)], result.TradeHistory!.Select(f => (f.Price, f.Quantity)));
        // The 4-of-10 fill produces PartiallyFilled before the final Filled, after the two
        // start-time updates.
        Assert.Equal([StrategyOrderUpdateKind.Submitted, StrategyOrderUpdateKind.Accepted, StrategyOrderUpdateKind.PartiallyFilled,
            StrategyOrderUpdateKind.Filled], strategy.Updates);
    }

    [Fact]
    public void StopTriggersOnCrossingAndIocKeepsNoRemainder()
    {
        var strategy = new Scripted((c, e) =>
        {
            if (e is not null) return;
            c.SubmitOrder("AAA", OrderSide.Sell, 3, OrderType.Stop, stopPrice: 97m);
            c.SubmitOrder("AAA", OrderSide.Buy, 2, OrderType.Limit, 90m, timeInForce: TimeInForce.Ioc);
        });
        var result = new ReplayEngine().Run([new NamedEventStream("t", Trades(0, 98m, 96.5m))],
            Config(ExecutionFeedMode.Trade), strategy);

        // The sell stop at 97 does not trigger at 98. It triggers at 96.5, when price crosses
        // below it, and fills all 3 at that print.
        Assert.Equal((96.5m, 3m, OrderSide.Sell), result.TradeHistory!.Select(f => (f.Price, f.Quantity, f.Side)).Single());
        Assert.Empty(result.PendingOrders);
        Assert.Equal([StrategyOrderUpdateKind.Triggered, StrategyOrderUpdateKind.Filled],
            strategy.Updates.Where(k => k is StrategyOrderUpdateKind.Triggered or StrategyOrderUpdateKind.Filled));
        // The IOC buy at 90 is not marketable against 98 and is cancelled at once, which is the
        // only Cancelled update; none of it stays pending.
        Assert.Single(strategy.Updates, StrategyOrderUpdateKind.Cancelled);
    }

    [Fact]
    public void BarOpenFeedFillsAtTheOpenAndDayOrdersExpire()
    {
        var strategy = new Scripted((c, e) =>
        {
            // Orders go in only on the first bar's close, so the first chance to fill is the next
            // bar's open.
            if (e is not BarClose { Sequence: 0 }) return;
            c.SubmitOrder("AAA", OrderSide.Buy, 1, OrderType.Limit, 101m);
            // This order can't fill at 50, and it expires two hours after the first bar.
            c.SubmitOrder("AAA", OrderSide.Buy, 1, OrderType.Limit, 50m, timeInForce: TimeInForce.Gtd, expiresAt: T0.AddHours(2));
        });
        var bars = new MarketEvent[]
        {
            new BarClose(T0, "AAA", 0, 100m, 102m, 99m, 101m, 10m),
            new BarOpen(T0.AddHours(1), "AAA", 1, 100.5m),
            new BarOpen(T0.AddHours(3), "AAA", 2, 100m),
        };
        // With the BarOpen feed, only open prices drive fills.
        var result = new ReplayEngine().Run([new NamedEventStream("b", bars)], Config(ExecutionFeedMode.BarOpen), strategy);

        // The 101 limit fills at the next bar's 100.5 open, which is the open price, not its
        // limit.
        Assert.Equal(100.5m, Assert.Single(result.TradeHistory!).Price);
        Assert.Empty(result.PendingOrders);
        // The third bar opens three hours in, past the two-hour expiry, so the 50 limit is
        // reported Expired and no pending order is left.
        Assert.Contains(StrategyOrderUpdateKind.Expired, strategy.Updates);
    }

    [Fact]
    public void JpxAuctionReplayChecksTheSessionGridAndSweepsDisplayedDepth()
    {
        Exception? offGrid = null;
        var strategy = new Scripted((c, e) =>
        {
            // Orders are sent only when the market event arrives, after the auction session event
            // has come through.
            if (e is not JpxMarket) return;
            // Record.Exception captures the refusal so the callback goes on to the next
            // submission.
            offGrid = Record.Exception(() => c.SubmitOrder("7203", OrderSide.Buy, 100, OrderType.Limit, 2501.5m));
            c.SubmitOrder("7203", OrderSide.Buy, 500, OrderType.Limit, 2505m);
        });
        // Exchange time is UTC+9, one second after nine; the session event comes an hour earlier.
        var open = new DateTimeOffset(2024, 1, 4, 9, 0, 1, TimeSpan.FromHours(9));
        var events = new MarketEvent[]
        {
            new JpxAuctionSession(open.AddHours(-1), "7203", 0, new(new DateOnly(2024, 1, 4), 2500m, false, true, "reference")),
            new JpxMarket(open, "7203", 1, new("20", "", "0", null, [new(2500m, 1000m, "1")], [new(2505m, 300m, "1"), new(2510m, 900m, "1")])),
        };
        // This is a JPY account with no tick size set on the instrument, unlike Config's 0.5.
        var result = new ReplayEngine().Run([new NamedEventStream("jpx", events)],
            new ReplayConfiguration("JPY", 10_000_000m, [new InstrumentDefinition("7203", "JPY", ExecutionFeedMode.JpxAuction)],
                captureTradeHistory: true), strategy);

        Assert.IsType<ArgumentException>(offGrid);
        // The marketable limit takes the 300 displayed at 2505 and stops before 2510.
        Assert.Equal((2505m, 300m), result.TradeHistory!.Select(f => (f.Price, f.Quantity)).Single());
        // The unfilled 200 of 500 stays working at its limit, because the next level, 2510, is
        // above 2505.
        Assert.Equal(200m, Assert.Single(result.PendingOrders).RemainingQuantity);
    }

    [Fact]
    public void SubmissionRulesRefuseInvalidOrders()
    {
        // Runs a one-print replay and performs start at OnStart if one is given. It then calls
        // submit on the first event and requires an exception of type T or a subclass. If submit
        // succeeds, caught stays null and the assertion fails.
        void Refuses<T>(Action<ReplayContext> submit, Action<ReplayContext>? start = null) where T : Exception
        {
            Exception? caught = null;
            new ReplayEngine().Run([new NamedEventStream("t", Trades(0, 100m))], Config(ExecutionFeedMode.Trade),
                new Scripted((c, e) => { if (e is null) start?.Invoke(c); else caught = Record.Exception(() => submit(c)); }));
            Assert.IsAssignableFrom<T>(caught);
        }
        // 100.3 is not a multiple of the 0.5 tick.
        Refuses<ArgumentException>(c => c.SubmitOrder("AAA", OrderSide.Buy, 1, OrderType.Limit, 100.3m));
        // A zero quantity is refused.
        Refuses<ArgumentException>(c => c.SubmitOrder("AAA", OrderSide.Buy, 0));
        // An OpeningAuction time in force combined with an expiry must raise
        // NotSupportedException.
        Refuses<NotSupportedException>(c => c.SubmitOrder("AAA", OrderSide.Buy, 1, OrderType.Limit, 100m,
            timeInForce: TimeInForce.OpeningAuction, expiresAt: T0.AddDays(1)));
        // A bracket on a position grown under another label would have no single owner.
        Refuses<ArgumentException>(c => c.SubmitMarketOrder(OrderSide.Buy, "AAA", 1, "b", stopLossPips: 2m),
            c => c.SubmitMarketOrder(OrderSide.Buy, "AAA", 1, "a"));
    }
}

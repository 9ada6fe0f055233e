using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.Tests.Strategies;

/// <summary>The authoring API: a Robot's bar callbacks, indicators and managed quote limit orders in a replay.</summary>
public sealed class RobotTests
{
    private static readonly DateTimeOffset T0 = new(2024, 1, 2, 0, 0, 0, TimeSpan.Zero);

    private sealed class Bot : Robot
    {
        private BarIndicator<SimpleMovingAverage>? sma;
        private BarIndicator<AverageTrueRange>? atr;
        private readonly RollingWindow<decimal> closes = new(2);
        public List<(decimal Close, decimal Sma, bool Ready, decimal Atr)> Bars { get; } = [];
        public List<decimal> Limits { get; } = [];
        public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(1);
        public override bool AutomaticallyManageLimitOrders => false;

        public override void OnStart(ReplayContext context)
        {
            ManageLimitOrders("AAA");
            sma = Indicators.SimpleMovingAverage(BarTimeframe, 2);
            atr = Indicators.AverageTrueRange(BarTimeframe, 2);
        }

        public override void OnBarClosed(ReplayContext context, BarClose bar)
        {
            closes.Add(bar.Close);
            Bars.Add((bar.Close, sma!.Close, sma.IsReady, atr!.Close));
        }

        // Each quote replaces the managed bid one below the market until a position exists.
        public override void OnQuote(ReplayContext context, Quote quote)
        {
            if (Positions.Count != 0) return;
            Limits.Add(quote.Bid - 1);
            SubmitLimitOrder(Buy, "AAA", 10, quote.Bid - 1);
        }

        public IReadOnlyList<decimal> Window => closes.Snapshot();
    }

    [Fact]
    public void RobotGetsBarCallbacksIndicatorsAndManagedLimitOrders()
    {
        decimal[] bids = [100m, 102m, 101m, 99m, 97m, 98m];
        var quotes = bids.Select((bid, i) => (MarketEvent)new Quote(T0.AddSeconds(30 * i), "AAA", i, bid, bid + 0.5m, 5m, 5m));
        var bot = new Bot();
        var result = new ReplayEngine().Run([new NamedEventStream("q", quotes)],
            new ReplayConfiguration("USD", 10_000m, [new InstrumentDefinition("AAA", "USD", ExecutionFeedMode.Quote)],
                captureTradeHistory: true), bot);

        // Minute bars from bids: [100,102] closes at 102, [101,99] at 99; the third stays open.
        Assert.Equal([102m, 99m], bot.Bars.Select(b => b.Close));
        Assert.Equal((100.5m, true), (bot.Bars[1].Sma, bot.Bars[1].Ready));
        Assert.Equal([102m, 99m], bot.Window);
        Assert.Equal(2.5m, bot.Bars[1].Atr); // true ranges 2 and 3 (the gap from 102)
        // The bid one below is replaced on each quote (99, 101, 100) until the ask of 99.5 reaches 100.
        Assert.Equal([99m, 101m, 100m], bot.Limits);
        var fill = Assert.Single(result.TradeHistory!);
        Assert.Equal((99.5m, 10m, 4L), (fill.Price, fill.Quantity, fill.EventOrdinal));
        Assert.Empty(result.PendingOrders);
    }
}

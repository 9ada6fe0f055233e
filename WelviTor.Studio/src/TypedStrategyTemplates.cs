/*
 * Holds C# strategy starters as raw string literals. One is a blank MyStrategy skeleton. The other
 * is a counting observer, stored with the id, display name, file name, full type name and
 * description that go with it. Nothing in this class compiles or runs the templates; here they are
 * only text.
 */
namespace WelviTor.Studio;

/// <summary>
/// Each constant holds C# source that is compiled later as user code. The templates depend on the
/// WelviTor.Engine and WelviTor.Strategies APIs they reference.
/// </summary>
public static class TypedStrategyTemplates
{
/// <summary>
/// This starter has one Enabled parameter, which defaults to true and gates only OnBarClosed and
/// OnQuote. The other callbacks hold only guidance comments. The single order call sits inside a
/// comment, so the template submits nothing. Because the closing delimiter is at column zero, the
/// raw literal strips no indentation and the embedded code keeps its layout as written.
/// </summary>
public const string BlankSource = """
using System.Linq;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace UserStrategies;

public sealed class MyStrategy : Robot
{
    [Parameter("Enabled", Group = "Core", DefaultValue = true)]
    public bool Enabled { get; set; }

    public override void OnStart(ReplayContext context)
    {
        // Symbols contains the selected backtest or assigned live instruments.
        // With several instruments, read Symbols.GetSymbol(name) outside callbacks.
    }

    public override void OnBarOpened(ReplayContext context, BarOpen bar)
    {
        // Only the opening price is known here: bar.Open.
        // Use bar.Symbol to trade this instrument; no Symbol parameter is needed.
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (!Enabled) return;
        // Completed OHLCV is available here. Add your bar-based logic.
        // Positions and PendingOrders support LINQ filtering by Symbol and Label.
    }

    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (!Enabled) return;
        // Symbol.Name and Symbol.TickSize describe this callback instrument.
        // Example: var tick = Symbol.TickSize;
        // With an explicit exchange zone: var local = Symbol.ToLocalTime(quote.Timestamp);
        // Symbol.TimeZone is a TimeZoneInfo; UTC event timestamps remain unchanged.
        // Use Symbol.NormalizePrice(price, Buy) for valid limit prices.
        // Example: SubmitMarketOrder(Buy, quote.Symbol, 1m);
    }

    public override void OnTick(ReplayContext context, MarketEvent tick)
    {
        // A Trade or Quote observation arrives here; bars are separate callbacks.
        // Add your tick-based logic. This starter places no orders.
        // Keep default routing if you later add OnTrade/OnQuote overrides.
        base.OnTick(context, tick);
    }

    protected override void OnStop()
    {
        // Read final state through Context here. Stop also runs after cancellation
        // or an error following successful startup. Order changes are not allowed.
    }
}
""";

/// <summary>
/// The id, name, file name and description all describe ObserverSource; keep them beside it so the
/// entries for the same template stay in step.
/// </summary>
public const string ObserverId = "template-typed-callback-observer";
public const string ObserverName = "Typed callback observer";
public const string ObserverFileName = "TypedCallbackObserver.cs";
/// <summary>
/// This must match the namespace and class declared in ObserverSource, StudioExamples and
/// TypedCallbackObserver. If either is renamed inside the source without updating this string, the
/// name points at no declared type.
/// </summary>
public const string ObserverType = "StudioExamples.TypedCallbackObserver";
public const string ObserverDescription = "Beginner template: observe bar-open, completed-bar, trade and quote callbacks for one symbol. Counts events without placing orders; validate after opening.";
/// <summary>
/// OnStart resets all five counters to zero, so a reused instance starts counting again from zero.
/// Matches compares symbols ordinally, so with SymbolName set to DEMO an event for demo is ignored.
/// A tick for DEMO raises TicksSeen and is then passed to base.OnTick. A tick for any other symbol
/// returns before that call, so base.OnTick never receives it. SymbolNameOverride returns the
/// configured SymbolName.
/// </summary>
public const string ObserverSource = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace StudioExamples;

public sealed class TypedCallbackObserver : Robot
{
    public long BarsOpened { get; private set; }
    public long BarsClosed { get; private set; }
    public long TicksSeen { get; private set; }
    public long TradesSeen { get; private set; }
    public long QuotesSeen { get; private set; }

    [Parameter("Symbol", Key = "Symbol", Group = "Data", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    public override void OnStart(ReplayContext context)
    {
        BarsOpened = BarsClosed = TicksSeen = TradesSeen = QuotesSeen = 0;
    }

    public override void OnBarOpened(ReplayContext context, BarOpen bar)
    {
        if (Matches(bar)) BarsOpened++;
        // bar.Open is known; the final high, low, close and volume are not.
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (Matches(bar)) BarsClosed++;
        // bar.Open, High, Low, Close and Volume now describe a completed bar.
    }

    public override void OnTick(ReplayContext context, MarketEvent tick)
    {
        if (!Matches(tick)) return;
        TicksSeen++;
        // Keep the default Trade/Quote dispatch when also overriding OnTick.
        base.OnTick(context, tick);
    }

    public override void OnTrade(ReplayContext context, Trade trade)
    {
        if (Matches(trade)) TradesSeen++;
        // trade.Price is a last-trade observation, not a bid or ask.
    }

    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (Matches(quote)) QuotesSeen++;
        // quote.Bid and quote.Ask remain distinct; this template sends no orders.
    }

    private bool Matches(MarketEvent observation) =>
        string.Equals(observation.Symbol, SymbolName, StringComparison.Ordinal);
}

""";
}

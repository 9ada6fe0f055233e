/*
 * Shows a read-only help window of sample strategy code for the Robot API. A header and a wrapping
 * note are docked at the top of a DockPanel, and a scrollable monospace text box fills the space
 * left below them. The constructor builds the whole layout, assigns it as the window content and
 * then applies the requested studio theme. The window keeps no state after construction, and it
 * neither compiles nor runs the sample text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelviTor.Desktop;

public sealed class StrategyApiExamplesWindow : Window
{
    /// <summary>
    /// The whole window is built here, and the theme argument is used only in the final step.
    /// CenterOwner positions the window relative to whatever Owner the caller assigns before
    /// showing it.
    /// </summary>
    public StrategyApiExamplesWindow(StudioThemeMode theme)
    {
        Title = "Strategy API examples";
        // The window opens at 820 by 650, and the minimum size stops it from being shrunk below
        // 560 by 420, which keeps the header, note and code area usable.
        Width = 820;
        Height = 650;
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Children docked to Top stack in the order they are added. The last child added gets no
        // Dock value, so it fills the remaining space because LastChildFill is left at its default
        // of true.
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new TextBlock
        {
            Text = "Trading examples for a Robot strategy",
            FontSize = 22,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Dock is an attached property, so it is set on the header before the header is added.
        // Adding the header before the note puts it above the note.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The note tells the user where trading calls belong and that Close() only requests an
        // offsetting order. The note is docked to Top after the header, so it sits between the
        // header and the code box.
        var note = new TextBlock
        {
            Text = "Type marketorder or closesellpositions in the editor, or press Ctrl+Space. " +
                   "Place trading calls inside a strategy callback. Close() requests an offsetting " +
                   "market order; it does not report an immediate fill. Positions are net exposure " +
                   "for this strategy’s selected symbols, including any manual or other strategy " +
                   "exposure in the live account. Review pending orders before closing.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        // The text box is read-only, so the user can select and copy the samples but cannot edit
        // them. AcceptsReturn and the auto scrollbars let the CRLF-separated text keep its line
        // layout. The sample mixes complete Robot classes with loose statements meant to be placed
        // inside a callback, as its own closing lines state, so the text as a whole is reference
        // material and not one compilable file.
        var text = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text =
                "using System.Linq;\r\n" +
                "using WelviTor.Engine;\r\n" +
                "using WelviTor.Strategies;\r\n\r\n" +
                "// Historical observations (separate, no-order example):\r\n" +
                "public sealed class HistoryExample : Robot\r\n" +
                "{\r\n" +
                "    public override void OnBarOpened(ReplayContext context, BarOpen bar)\r\n" +
                "    {\r\n" +
                "        if (context.Bars.Open.TryLast(10, out decimal priorOpen)) Print(priorOpen);\r\n" +
                "    }\r\n" +
                "    public override void OnQuote(ReplayContext context, Quote quote)\r\n" +
                "    {\r\n" +
                "        if (context.Quotes.Bid.Count > 8) Print(context.Quotes.Bid.Last(8));\r\n" +
                "    }\r\n" +
                "}\r\n" +
                "// Last(0) is newest. History is bounded to 4096 observations per instrument/run.\r\n" +
                "// Completed OHLCV: context.Bars.Closed.Close.Last(0); check Count first.\r\n\r\n" +
                "// Timeframe-bound example: updates and compatible live history are automatic.\r\n" +
                "using System;\r\n" +
                "using WelviTor.Engine;\r\n" +
                "using WelviTor.Strategies;\r\n\r\n" +
                "public sealed class TimeframeAverage : Robot\r\n" +
                "{\r\n" +
                "    private BarIndicator<SimpleMovingAverage> fast = null!;\r\n" +
                "    private BarIndicator<ExponentialMovingAverage> slow = null!;\r\n\r\n" +
                "    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(5);\r\n\r\n" +
                "    public override void OnStart(ReplayContext context)\r\n" +
                "    {\r\n" +
                "        fast = Indicators.SimpleMovingAverage(TimeSpan.FromMinutes(5), 20);\r\n" +
                "        slow = Indicators.ExponentialMovingAverage(TimeSpan.FromHours(1), 50);\r\n" +
                "    }\r\n\r\n" +
                "    public override void OnBarClosed(ReplayContext context, BarClose bar)\r\n" +
                "    {\r\n" +
                "        if (!fast.IsReady || !slow.IsReady) return;\r\n" +
                "        SetTargetPosition(bar.Symbol, fast.Close > slow.Close ? 1m : 0m);\r\n" +
                "    }\r\n" +
                "}\r\n\r\n" +
                "// Alternative: reusable indicators configured once in OnStart.\r\n" +
                "// This is a complete, separate Robot example:\r\n" +
                "public sealed class ReusableAverageExample : Robot\r\n" +
                "{\r\n" +
                "    private SimpleMovingAverageIndicator fast = null!;\r\n" +
                "    private SimpleMovingAverageIndicator slow = null!;\r\n" +
                "    public override void OnStart(ReplayContext context)\r\n" +
                "    {\r\n" +
                "        fast = Indicators.CreateSimpleMovingAverage(20);\r\n" +
                "        slow = Indicators.CreateSimpleMovingAverage(50);\r\n" +
                "    }\r\n" +
                "    public override void OnQuote(ReplayContext context, Quote quote)\r\n" +
                "    {\r\n" +
                "        fast.Update(quote.Bid);\r\n" +
                "        slow.Update(quote.Bid);\r\n" +
                "        if (!fast.IsReady || !slow.IsReady) return;\r\n" +
                "        SetTargetPosition(quote.Symbol, fast.Close > slow.Close ? 1m : 0m);\r\n" +
                "    }\r\n" +
                "}\r\n\r\n" +
                "// OnBarClosed can use bar.Close in the same way.\r\n" +
                "// Live QuoteMidpointBars constructs bars from bid/ask midpoints.\r\n" +
                "// TimeSpan overloads automatically seed compatible broker history at live startup.\r\n" +
                "// Manual Create.../Update methods continue counting supplied observations.\r\n\r\n" +
                "// Inside OnQuote, call these on every quote for each symbol:\r\n" +
                "SimpleMovingAverage sma_fast = Indicators.SimpleMovingAverage(quote.Bid, 20);\r\n" +
                "SimpleMovingAverage sma_slow = Indicators.SimpleMovingAverage(quote.Bid, 50);\r\n" +
                "ExponentialMovingAverage ema = Indicators.ExponentialMovingAverage(quote.Bid, 20);\r\n" +
                "RelativeStrengthIndex rsi = Indicators.RelativeStrengthIndex(quote.Bid, 14);\r\n" +
                "if (!sma_fast.IsReady || !sma_slow.IsReady || !ema.IsReady || !rsi.IsReady) return;\r\n" +
                "if (sma_fast.Close > sma_slow.Close)\r\n" +
                "    SetTargetPosition(quote.Symbol, 1m); // Long one unit.\r\n" +
                "else\r\n" +
                "    SetTargetPosition(quote.Symbol, 0m); // Flat.\r\n\r\n" +
                "Print(\"EMA\", ema.Close, \"RSI\", rsi.Close);\r\n" +
                "// Also available: BollingerBands, MovingAverageConvergenceDivergence,\r\n" +
                "// and AverageTrueRange(bar.High, bar.Low, bar.Close, 14) in OnBarClosed.\r\n\r\n" +
                "// Each call remembers its own history. Close is the average.\r\n" +
                "// OnBarClosed uses bar.Close instead of quote.Bid.\r\n\r\n" +
                "// No Symbol parameter is needed. Inside OnQuote use quote.Symbol;\r\n" +
                "// inside OnTrade use trade.Symbol; inside bar callbacks use bar.Symbol.\r\n" +
                "// Symbols contains every selected replay / assigned live instrument.\r\n" +
                "// Example inside OnQuote:\r\n" +
                "// Buy 1 unit. Returned value is a local request ID.\r\n" +
                "long requestId = SubmitMarketOrder(Buy, quote.Symbol, 1m);\r\n\r\n" +
                "// Close current sell (short) net positions:\r\n" +
                "foreach (var pos in Positions.Where(p => p.Side == Sell))\r\n" +
                "    pos.Close();\r\n\r\n" +
                "// To close only this strategy's chosen symbol:\r\n" +
                "foreach (var pos in Positions.Where(p =>\r\n" +
                "    p.Symbol == quote.Symbol && p.Side == Sell))\r\n" +
                "    pos.Close();\r\n\r\n" +
                "// For a class derived from ResearchStrategy, use context:\r\n" +
                "context.SubmitMarketOrder(OrderSide.Buy, quote.Symbol, 1m);\r\n" +
                "foreach (var pos in context.TradingPositions.Where(p =>\r\n" +
                "    p.Side == OrderSide.Sell))\r\n" +
                "    pos.Close();\r\n\r\n" +
                "// These are separate examples, not a complete strategy.\r\n" +
                "// Do not submit another close on every tick while an earlier\r\n" +
                "// request is pending. Track its request ID and order updates."
        };
        // This is the last child and has no Dock value, so it takes all the space below the header
        // and the note.
        root.Children.Add(text);
        // The finished DockPanel becomes the window's single content element.
        Content = root;
        // The theme is applied only after Content is assigned, so it acts on the fully built
        // element tree and not on a partial one.
        StudioTheme.Apply(this, theme);
    }
}

/*
 * Draws a price chart inside a WPF element, either as bid and ask lines from quote observations or
 * as OHLC candles, with indicator panes, pending-order lines and a hover readout. Quote
 * observations, historical bars and feed bars all pass through SetData. SetData filters, orders
 * and caps the input, rebuilds the shared time axis, and restores the visible window saved for
 * that identity and timeframe. OnRender lays out the panes, picks the price range, draws
 * everything and stores a LastRender snapshot. The wheel, drag, keyboard and order-gesture
 * handlers turn pixels into prices and item indices only through that snapshot, so none of them
 * acts before the first successful render. Drag state lives in shared fields that EndPointerDrag
 * clears together, and clearing them also cancels any pending-order gesture.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using WelviTor.Charting;
using WelviTor.Execution;
using Point = System.Windows.Point;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace WelviTor.Desktop;

/// <summary>Rendering-only quote chart. Observations or bounded provenance-carrying broker bars are already in application hands.</summary>
public sealed class ExecutionQuoteCanvas : FrameworkElement
{
    /// <summary>
    /// Saved windows keyed by "identity|timeframe", so switching symbol or timeframe and back
    /// restores the earlier zoom, position and manual price range. SetData caps it at 288 entries
    /// by dropping the first key the dictionary enumerates.
    /// </summary>
    readonly Dictionary<string, ViewState> views = new(StringComparer.Ordinal);
    /// <summary>
    /// quotes, bars and times are parallel index spaces. In tick mode times holds the quote
    /// timestamps; otherwise it holds the bar open times. view.First and view.Count index into
    /// times and into whichever of quotes or bars is active.
    /// </summary>
    BrokerQuote[] quotes = [];
    ExecutionQuoteBar[] bars = [];
    DateTimeOffset[] times = [];
    /// <summary>
    /// Default formatter writes round-trip "O" timestamps until SetData supplies the caller's
    /// formatter.
    /// </summary>
    Func<DateTimeOffset, string> time = value => value.ToString("O");
    string currency = "";
    string emptyMessage = "Waiting for authoritative selected-feed bid / ask observations.";
    /// <summary>
    /// The ViewState currently bound to the chart. It is the same object stored in views under
    /// viewKey, so changes made while panning or zooming persist for that key.
    /// </summary>
    ViewState view = new();
    string viewKey = "";
    Point? mouse, dragOrigin;
    /// <summary>
    /// dragFirst, dragPlot and dragRange hold the first index, plot bounds and price range from the
    /// moment the drag began. Each move is measured from that start, not from the already changed
    /// current values, so the result does not drift. plotPricePan latches once a plot drag has
    /// moved vertically far enough.
    /// </summary>
    long generation; bool priceDrag, pricePan, plotPricePan, lowerPaneDrag; int dragFirst; WpfRect dragPlot; (double Min, double Max) dragRange;
    ExecutionPendingOrderGesture? pendingOrderGesture;
    /// <summary>
    /// The start point, plot bounds and price range captured when an order gesture begins. On
    /// release they must still match the latest render, or the gesture counts as cancelled.
    /// </summary>
    Point pendingOrderStart;
    bool pendingOrderMoved;
    WpfRect pendingOrderPlot;
    double pendingOrderMinimum, pendingOrderMaximum;
    /// <summary>
    /// Volume per bar open time, filled only from historical bars. The hover card adds a volume
    /// line only where an entry exists with a value.
    /// </summary>
    readonly Dictionary<DateTimeOffset, decimal?> brokerVolumes = new();
    ExecutionPendingOrderMarker[] pendingOrders = [];
    IndicatorSpec[] indicatorSpecifications = [];
    ChartSeries[] indicatorSeries = [];
    /// <summary>
    /// calculatedIndicatorBars is the copy of indicatorBars the current indicatorSeries were
    /// computed from. RefreshIndicators compares the two element by element to skip recalculation.
    /// </summary>
    BrokerHistoricalBar[] indicatorBars = [], calculatedIndicatorBars = [];
    /// <summary>
    /// paneWeights holds the user's relative pane sizes and survives renders until ResetPaneSizes.
    /// paneBounds and paneMinimums are rebuilt by ArrangeIndicatorPanes on every render.
    /// </summary>
    readonly Dictionary<string, double> paneWeights = new(StringComparer.Ordinal);
    readonly Dictionary<string, WpfRect> paneBounds = new(StringComparer.Ordinal);
    readonly Dictionary<string, double> paneMinimums = new(StringComparer.Ordinal);
    /// <summary>
    /// Candle and quote geometry from the last rebuild of the cached price drawing. These arrays
    /// are replaced only when that drawing is rebuilt, so they always describe what is on screen.
    /// </summary>
    ExecutionChartCandleGeometry[] drawnCandles = [];
    ExecutionChartQuoteGeometry[] drawnQuotes = [];
    readonly System.Windows.Controls.TextBlock precisionTooltipText = new() { MaxWidth = 520, TextWrapping = TextWrapping.Wrap };
    readonly System.Windows.Controls.ToolTip precisionTooltip = new();
    /// <summary>
    /// Non-null only while a pane divider is being dragged. BeginPaneDividerDrag also sets
    /// dragOrigin, so the general drag code routes each move to MovePaneDivider.
    /// </summary>
    PaneDividerDrag paneDividerDrag;

    string indicatorCalculationError;
    bool indicatorSettingsChanged;

    // Public records are copied before retention; serial render work mutates independent cache objects in place.
    public bool IsBrokerHistory { get; private set; }
    public bool IsFeedTradeHistory { get; private set; }
    public BrokerHistoricalPriceBasis? BrokerPriceBasis { get; private set; }
    public bool BrokerHistoryIsStale { get; private set; }
    const double PaneDividerHeight = 10;
    public ExecutionPendingOrderMarker[] PendingOrders => pendingOrders.ToArray();
    /// <summary>
    /// Cancels an active order gesture when its marker is no longer in the new list (compared with
    /// ==). It then skips the redraw if the list equals the current one item for item, and
    /// otherwise keeps a copy so later changes to the caller's array do not affect the chart.
    /// </summary>
    public void SetPendingOrders(ExecutionPendingOrderMarker[] values)
    {
        if (pendingOrderGesture is { } pending
            && !values.Any(order => order == pending.Marker))
            CancelPendingOrderGesture();
        if (pendingOrders.SequenceEqual(values)) return;
        pendingOrders = values.ToArray(); InvalidateVisual();
    }
    /// <summary>
    /// Frozen pens and brushes are immutable, so one shared static instance can serve every render
    /// without being rebuilt.
    /// </summary>
    static Pen FrozenPen(Brush brush)
    {
        var pen = new Pen(brush, 1.5); pen.Freeze(); return pen;
    }
    static readonly Pen BidLinePen = FrozenPen(Brushes.DeepSkyBlue), AskLinePen = FrozenPen(Brushes.OrangeRed);
    static Brush CandleBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
    static Pen CandlePen(Brush brush, bool partial)
    {
        // A partial pen draws dashed outlines, which marks in-progress bars.
        var pen = new Pen(brush, 1.2) { DashStyle = partial ? System.Windows.Media.DashStyles.Dash : System.Windows.Media.DashStyles.Solid };
        pen.Freeze();
        return pen;
    }
    // Jade tone with lighter rising fills and muted rose-red for the opposed direction.
    static readonly Brush RisingCandle = CandleBrush(73, 196, 189), FallingCandle = CandleBrush(237, 152, 155);
    /// <summary>
    /// Order matters: 0 rising, 1 falling, 2 rising partial, 3 falling partial. DrawPriceHistory
    /// computes this index as direction plus 2 for in-progress bars, and fills only kinds 0 and 1.
    /// </summary>
    static readonly Pen[] CandlePens = [CandlePen(RisingCandle, false), CandlePen(FallingCandle, false), CandlePen(RisingCandle, true), CandlePen(FallingCandle, true)];

    public ExecutionChartTimeframe Timeframe { get; private set; }
    public int ObservedQuoteCount => quotes.Length;
    public ExecutionQuoteBar[] Bars => bars.ToArray();
    public int VisibleStartIndex => view.First;
    public int VisibleItemCount => view.Count;
    public bool IsPriceAutoScale => view.Price is null;
    public bool IsFollowingLatest => view.FollowTail;
    public bool RetainedHistoryExpired { get; private set; }
    public decimal? CrosshairPrice { get; private set; }
    public string CrosshairText { get; private set; } = "";
    public string IndicatorStatusText { get; private set; } = "No indicators selected.";
    public ExecutionChartRenderSnapshot LastRender { get; private set; }
    /// <summary>
    /// The strip to the right of the price plot, spanning the rest of the element's width and the
    /// price plot's height. Wheel and drag inside it scale prices instead of time. It is empty
    /// before the first render.
    /// </summary>
    public WpfRect PriceScaleBounds => LastRender is { } snapshot ? new(snapshot.PlotBounds.Right, snapshot.PlotBounds.Top, Math.Max(0, ActualWidth - snapshot.PlotBounds.Right), snapshot.PlotBounds.Height) : WpfRect.Empty;
    // Reports the elapsed render time in milliseconds while a listener is attached.
    internal event Action<double> RenderCompleted;

    public ExecutionQuoteCanvas()
    {
        // Focusable is needed so OnKeyDown receives Home, arrow and plus/minus keys.
        Focusable = true; ClipToBounds = true; Cursor = System.Windows.Input.Cursors.Cross; SnapsToDevicePixels = true;
        // Unloading mid-drag would otherwise leave drag flags set and any order gesture
        // unresolved.
        Unloaded += (_, _) => EndPointerDrag();
        AutomationProperties.SetAutomationId(this, "ExecutionLiveChartSurface");
        AutomationProperties.SetName(this, "Live ticks or broker historical chart; plot wheel zooms time, drag moves time and price; price axis wheel and drag scale prices, Shift-drag pans prices, double-click restores automatic price scale; drag pane dividers to resize panes, double-click a divider to restore pane sizes");
        // A resize moves the plot, so an order gesture can no longer map to its captured geometry
        // and is cancelled. A divider drag is also ended because its captured pane heights no
        // longer apply.
        SizeChanged += (_, _) => { CancelPendingOrderGesture(); if (IsPaneDividerDragging) { EndPointerDrag(); if (IsMouseCaptured) ReleaseMouseCapture(); } InvalidateVisual(); };
    }
    public void SetQuotes(BrokerQuote[] values, Func<DateTimeOffset, string> format, string unit)
    {
        // Binds to the identity "legacy|" plus the first quote's symbol and keeps the current
        // timeframe. The "now" cutoff is the last quote's time, or the current UTC time when there
        // are no quotes.
        SetObservations("legacy|" + values.FirstOrDefault()?.Symbol, values, Timeframe, values.LastOrDefault()?.ObservedUtc ?? DateTimeOffset.UtcNow, format, unit);
    }
    public void SetObservations(string identity, BrokerQuote[] values, ExecutionChartTimeframe timeframe, DateTimeOffset now, Func<DateTimeOffset, string> format, string unit)
    {
        SetData(identity, values, timeframe, now, format, unit, false, null, "Waiting for authoritative selected-feed bid / ask observations.");
    }
    public void SetBrokerBars(string identity, BrokerHistoricalBars history, ExecutionChartTimeframe timeframe, DateTimeOffset now, Func<DateTimeOffset, string> format, string unit, string waitingMessage = "Waiting for broker historical bars.", bool isStale = false)
    {
        // The stale flag is set before SetData, which resets it only for non-historical data, so
        // it stays attached to this history load.
        BrokerHistoryIsStale = isStale;
        // Tick mode draws bid and ask lines, which need quote observations; historical bars cannot
        // supply them.
        if (timeframe == ExecutionChartTimeframe.BidAskTicks)
            throw new ArgumentException("Use observations for bid / ask ticks.", nameof(timeframe));
        SetData(identity, [], timeframe, now, format, unit, true, history, waitingMessage);
    }
    public void SetFeedBars(string identity, BrokerHistoricalBars history, ExecutionChartTimeframe timeframe, DateTimeOffset now, Func<DateTimeOffset, string> format, string unit, bool isStale = false)
    {
        BrokerHistoryIsStale = isStale;
        // Feed bars go through the historical-bar path but set feedHistory, which leaves
        // IsBrokerHistory false and changes the caption and the empty-state message.
        SetData(identity, [], timeframe, now, format, unit, true, history, "Waiting for trades from the selected Databento feed.", true);
    }

    void SetData(string identity, BrokerQuote[] values, ExecutionChartTimeframe timeframe, DateTimeOffset now, Func<DateTimeOffset, string> format, string unit, bool brokerHistory, BrokerHistoricalBars historical, string waitingMessage, bool feedHistory = false)
    {
        // The view key combines identity and timeframe. sameBufferIdentity tells whether this call
        // updates the same rolling series, which is what allows overlap-based anchoring below.
        string key = identity + "|" + timeframe;
        bool sameBufferIdentity = viewKey == key;
        // The old first index, times and quotes are kept so the new window can be positioned by
        // how much of the old buffer survived.
        int previousFirst = view.First; var previousTimes = times; var previousQuotes = quotes;
        // Saves the old first visible time (and quote) on the outgoing view before the arrays
        // change. A view switched back to later can then find its place again by anchor.
        StoreAnchor();
        if (viewKey != key)
        {
            CancelPendingOrderGesture(); EndPointerDrag();
            if (IsMouseCaptured) ReleaseMouseCapture();
            viewKey = key;
            if (!views.TryGetValue(key, out view))
            {
                // Bounds the saved views at 288. Adding one more removes the first key the
                // dictionary enumerates.
                if (views.Count >= 288) views.Remove(views.Keys.First());
                views.Add(key, view = new());
            }
            // Any old snapshot describes another series, so it is dropped and pointer handlers do
            // nothing until the next render.
            LastRender = null; RetainedHistoryExpired = false;
        }
        Timeframe = timeframe; time = format; currency = unit; IsFeedTradeHistory = feedHistory; IsBrokerHistory = brokerHistory && !feedHistory; BrokerPriceBasis = historical?.PriceBasis; emptyMessage = waitingMessage;
        // Quote observations are never stale history.
        if (!brokerHistory)
            BrokerHistoryIsStale = false;
        brokerVolumes.Clear();
        // Keeps quotes with a positive bid, an ask not below the bid and a time not after "now",
        // then the newest 4096. A quote with bid 0, or one with ask 1.00 under bid 1.01, is
        // dropped.
        quotes = values.Where(q => q.Bid > 0 && q.Ask >= q.Bid && q.ObservedUtc <= now).TakeLast(4096).ToArray();
        // Sorts only when an out-of-order pair is found. OrderBy is stable, so quotes sharing a
        // timestamp keep their arrival order.
        for (int index = 1; index < quotes.Length; index++)
            if (quotes[index].ObservedUtc < quotes[index - 1].ObservedUtc) { quotes = quotes.OrderBy(q => q.ObservedUtc).ToArray(); break; }
        if (brokerHistory)
        {
            // A bar is kept if its interval is non-empty, high ≥ low, and open and close lie
            // within [low, high]. For last-traded prices the low must also be positive. Bars with
            // the same open time collapse to the last one supplied, and only the newest 500 by
            // open time are kept.
            var retainedBars = (historical?.Bars ?? [])
                .Where(b => b.OpenUtc <= now && b.EndUtc > b.OpenUtc && b.High >= b.Low
                            && b.Open >= b.Low && b.Open <= b.High && b.Close >= b.Low && b.Close <= b.High
                            && (historical is null || historical.PriceBasis != BrokerHistoricalPriceBasis.LastTraded
                                || b.Low > 0))
                .GroupBy(b => b.OpenUtc)
                .Select(g => g.Last())
                .OrderBy(b => b.OpenUtc)
                .TakeLast(500)
                .ToArray();
            indicatorBars = retainedBars;
            // Chart bars carry volume 0; real historical volume is kept separately in
            // brokerVolumes, keyed by open time, for the hover card.
            bars = retainedBars.Select(b => new ExecutionQuoteBar(b.OpenUtc, b.EndUtc, b.Open, b.High, b.Low, b.Close, 0, b.IsPartial)).ToArray();
            foreach (var historicalBar in retainedBars) brokerVolumes[historicalBar.OpenUtc] = historicalBar.Volume;
        }
        else
        {
            // Without historical bars, candles are aggregated from the filtered quotes for the
            // chosen timeframe, and indicators get no input bars.
            bars = ExecutionQuoteBars.Aggregate(quotes, timeframe, now);
            indicatorBars = [];
        }
        // The largest number of decimal places (0–8) among every shown price. CompactPrice uses it
        // so axis labels never show fewer digits than the data has.
        observedDigits = quotes.SelectMany(q => new[] { q.Bid, q.Ask }).Concat(bars.SelectMany(b => new[] { b.Open, b.High, b.Low, b.Close })).Select(PriceDecimals).DefaultIfEmpty(0).Max();
        // RefreshIndicators reads IsBrokerHistory, IsFeedTradeHistory, Timeframe and
        // indicatorBars, so it must run after they are assigned above.
        RefreshIndicators();
        times = timeframe == ExecutionChartTimeframe.BidAskTicks ? quotes.Select(q => q.ObservedUtc).ToArray() : bars.Select(b => b.OpenUtc).ToArray();
        if (times.Length == 0) { view.First = 0; view.Count = 0; LastRender = null; }
        else
        {
            // RequestedCount is the zoom level the user chose. The actual count shrinks while
            // fewer items exist, then grows back toward the request as data arrives.
            view.Count = Math.Min(view.RequestedCount, times.Length);
            // Following the tail keeps the newest items in view: with 500 bars and count 100,
            // First becomes 400.
            if (view.FollowTail) view.First = Math.Max(0, times.Length - view.Count);
            else if (view.Anchor is { } anchor)
            {
                // The overlap is how many leading items of the new buffer continue the end of the
                // old one. It is computed only for the same identity, so a rolling buffer that
                // dropped old items from the front can keep the same items on screen.
                int retainedOverlap = sameBufferIdentity ? timeframe == ExecutionChartTimeframe.BidAskTicks ? RetainedOverlap(previousQuotes, quotes) : RetainedOverlap(previousTimes, times) : 0;
                int raw;
                if (retainedOverlap > 0)
                {
                    // Shifts by the number of items dropped from the front. With 4096 old items,
                    // 4000 overlapping and First 1000, 96 were dropped, so raw is 904. With First
                    // 50, raw is −46, meaning the first visible item has expired.
                    raw = previousFirst - (previousTimes.Length - retainedOverlap);
                    if (raw < 0) RetainedHistoryExpired = true;
                }
                else
                {
                    // Without overlap, tick mode first looks for the exact saved quote. Failing
                    // that, the first time at or after the saved anchor time is used, and a search
                    // that finds nothing falls back to index 0 through the clamp.
                    raw = timeframe == ExecutionChartTimeframe.BidAskTicks ? FindQuoteAnchor() : -1;
                    if (raw < 0) raw = Array.FindIndex(times, t => t >= anchor);
                    if (anchor < times[0]) RetainedHistoryExpired = true;
                }
                // The clamp keeps a full window: First stays within 0 to times.Length − Count.
                view.First = Math.Clamp(raw < 0 ? 0 : raw, 0, Math.Max(0, times.Length - view.Count));
            }
            // Keep an active drag grabbing the same observation while the rolling buffer changes.
            if (sameBufferIdentity && dragOrigin is not null && !priceDrag) dragFirst += view.First - previousFirst;
            // Re-saves the anchor for the new arrays so the next update or view switch starts from
            // the current position.
            StoreAnchor();
        }
        InvalidateVisual();
    }
    static int PriceDecimals(decimal price)
    {
        // Rounds to 8 places and keeps the fractional part, which Truncate takes toward zero, so
        // negatives work too. The loop then scales by 10 until the value is whole. For 1.2345 the
        // fraction 0.2345 needs 4 steps, giving 4.
        decimal magnitude = decimal.Round(price, 8) - decimal.Truncate(decimal.Round(price, 8));
        int digits = 0;
        while (magnitude != decimal.Truncate(magnitude) && digits < 8) { magnitude *= 10; digits++; }
        return digits;
    }
    void StoreAnchor()
    {
        // Nothing to store when there is no data or First is out of range; the previous anchor is
        // kept.
        if (times.Length == 0 || view.First >= times.Length) return;
        view.Anchor = times[view.First];
        if (Timeframe != ExecutionChartTimeframe.BidAskTicks) return;
        // In tick mode, identical quotes can repeat. Storing the quote plus how many equal quotes
        // come before it lets FindQuoteAnchor return to that exact occurrence.
        view.QuoteAnchor = quotes[view.First];
        view.QuoteAnchorOccurrence = quotes.Take(view.First).Count(q => q == view.QuoteAnchor);
    }
    int FindQuoteAnchor()
    {
        var anchor = view.QuoteAnchor;
        if (anchor is null) return -1;
        int occurrence = 0;
        for (int index = 0; index < quotes.Length; index++)
            if (quotes[index] == anchor && occurrence++ == view.QuoteAnchorOccurrence) return index;
        return -1;
    }
    static int RetainedOverlap<T>(T[] previous, T[] current)
    {
        // Finds the longest suffix of previous that equals a prefix of current, in linear time
        // using a Knuth–Morris–Pratt prefix table. For previous [a,b,c,d] and current [c,d,e] it
        // returns 2.
        if (previous.Length == 0 || current.Length == 0) return 0;
        var comparer = EqualityComparer<T>.Default;
        int[] prefix = new int[current.Length];
        // prefix[i] is the length of the longest proper prefix of current[0..i] that is also a
        // suffix of it. It lets a mismatch fall back without rescanning.
        for (int index = 1; index < current.Length; index++)
        {
            int matched = prefix[index - 1];
            while (matched > 0 && !comparer.Equals(current[index], current[matched])) matched = prefix[matched - 1];
            if (comparer.Equals(current[index], current[matched])) matched++;
            prefix[index] = matched;
        }
        int overlap = 0;
        foreach (T value in previous)
        {
            while (overlap > 0 && (overlap == current.Length || !comparer.Equals(value, current[overlap]))) overlap = prefix[overlap - 1];
            if (overlap < current.Length && comparer.Equals(value, current[overlap])) overlap++;
        }
        return overlap;
    }
    public void ResetView()
    {
        // Restores 100 requested items showing the newest, automatic price range and tail
        // following. It clears hover state and ends any drag. ResetPaneSizes then clears custom
        // pane weights and requests the redraw.
        view.RequestedCount = 100; view.Count = Math.Min(100, times.Length); view.First = Math.Max(0, times.Length - view.Count);
        view.FollowTail = true; view.Price = null; RetainedHistoryExpired = false; mouse = null; CrosshairPrice = null; CrosshairText = "";
        EndPointerDrag();
        if (IsMouseCaptured) ReleaseMouseCapture();
        ResetPaneSizes();
    }
    public void ResetPriceScale()
    {
        // A null Price means OnRender derives the range from the visible data again.
        view.Price = null;
        EndPointerDrag();
        InvalidateVisual();
    }
    static bool ValidRange(double minimum, double maximum)
    {
        double span = maximum - minimum;
        // A range is accepted only if both ends and the span are finite, maximum exceeds minimum,
        // and the span is at least 16 units in the last place of the larger endpoint and at least
        // 1e-24. Deep zooms therefore stop before neighbouring prices would map to the same
        // double.
        double precision = Math.Max(Math.Abs(Math.BitIncrement(minimum) - minimum), Math.Abs(Math.BitIncrement(maximum) - maximum));
        return double.IsFinite(minimum) && double.IsFinite(maximum) && double.IsFinite(span) && maximum > minimum && span >= Math.Max(1e-24, precision * 16);
    }
    void SetPriceRange(double minimum, double maximum)
    {
        // A range that fails validation is ignored, leaving the previous range in place.
        if (!ValidRange(minimum, maximum)) return;
        view.Price = (minimum, maximum);
        InvalidateVisual();
    }
    public void Zoom(double factor, WpfPoint? anchor = null)
    {
        // factor above 1 zooms in (fewer items) and below 1 zooms out. Zero, negative or
        // non-finite factors and an empty chart do nothing.
        if (times.Length == 0 || !double.IsFinite(factor) || factor <= 0) return;
        // fraction is the pointer's horizontal position in the plot, from 0 to 1, or the centre
        // without a pointer or snapshot. Keeping the item at that fraction fixed makes the zoom
        // centre on the pointer.
        double fraction = anchor is { } point && LastRender is { } plot ? Math.Clamp((point.X - plot.PlotBounds.Left) / plot.PlotBounds.Width, 0, 1) : .5;
        double anchorIndex = view.First + view.Count * fraction;
        // Example: First 200, Count 100, fraction 0.25 gives anchorIndex 225. Factor 1.35 gives
        // count Round(74.07) = 74, and First = Round(225 − 18.5) = Round(206.5) = 206, because
        // Math.Round rounds halves to even.
        int count = Math.Clamp((int)Math.Round(view.Count / factor), 1, times.Length);
        // Forces at least one item of change when rounding leaves the count unchanged. For
        // example, zooming out from 1 item by 1/1.35 rounds 1.35 back to 1, so the count steps to
        // 2.
        if (count == view.Count && factor != 1) count = Math.Clamp(view.Count + (factor > 1 ? -1 : 1), 1, times.Length);
        view.RequestedCount = count; view.Count = count;
        view.First = Math.Clamp((int)Math.Round(anchorIndex - count * fraction), 0, times.Length - count);
        // A window that reaches the last item resumes following new data; any other window stops
        // following it.
        view.FollowTail = view.First + count == times.Length; view.Anchor = times[view.First];
        InvalidateVisual();
    }
    public void Pan(int items)
    {
        if (times.Length == 0) return;
        // The sum is computed as long so a very large pan request cannot overflow before the
        // clamp.
        view.First = (int)Math.Clamp((long)view.First + items, 0, Math.Max(0, times.Length - view.Count));
        view.FollowTail = view.First + view.Count == times.Length; view.Anchor = times[view.First]; InvalidateVisual();
    }
    static string Number(double value) => value.ToString("G12", CultureInfo.InvariantCulture);
    static string Number(decimal value) => value.ToString("G12", CultureInfo.InvariantCulture);
    /// <summary>
    /// Looks up a theme brush by resource key, using the fallback when the key is missing or is not
    /// a Brush.
    /// </summary>
    Brush Color(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // The stopwatch is read only when a RenderCompleted listener is attached; otherwise 0
        // skips the timing at the end.
        long renderStarted = RenderCompleted is null ? 0 : Stopwatch.GetTimestamp();
        base.OnRender(dc);
        // The snapshot is cleared first. If the render exits early because the element is too
        // small or there is no data, the pointer handlers see no geometry and do nothing.
        LastRender = null; CrosshairPrice = null; CrosshairText = "";
        var text = Color("Studio.Text", Brushes.SlateGray); var muted = Color("Studio.Muted", Brushes.Gray);
        dc.DrawRectangle(Color("Studio.ChartBackground", Brushes.White), null, new WpfRect(RenderSize));
        if (ActualWidth < 250 || ActualHeight < 180) { ClearChartReadout(); return; }
        if (times.Length == 0) { ClearChartReadout(); DrawText(emptyMessage, 20, 25, muted); return; }
        // The plot leaves 20 px on the left, 32 px on top for the caption, 150 px on the right for
        // price labels and 10 px at the bottom.
        var fullPlot = new WpfRect(20, 32, Math.Max(1, ActualWidth - 150), Math.Max(1, ActualHeight - 42));
        // This call also fills paneBounds and paneMinimums, which BuildIndicatorPanes and
        // BuildPaneDividers read later in this render, so it must come first.
        var plot = PricePlotForIndicators(fullPlot);
        // count and first are clamped again so the drawing stays within the arrays even if the
        // view is out of step with the data.
        int count = Math.Min(view.Count, times.Length), first = Math.Clamp(view.First, 0, times.Length - count), last = first + count - 1;
        bool ticks = Timeframe == ExecutionChartTimeframe.BidAskTicks;
        // The automatic range spans the lowest bid to highest ask in tick mode, or the lowest low
        // to highest high for bars, over the visible items only.
        double low = ticks ? quotes.Skip(first).Take(count).Min(x => (double)x.Bid) : bars.Skip(first).Take(count).Min(x => (double)x.Low);
        double high = ticks ? quotes.Skip(first).Take(count).Max(x => (double)x.Ask) : bars.Skip(first).Take(count).Max(x => (double)x.High);
        IncludeIndicatorPrices(first, count, ref low, ref high);
        // Pads 8% of the span on each side, at least 0.01% of |high| or 1e-12, so flat data still
        // gets a range. Low 100 and high 110 become 99.2 to 110.8. A flat price of 50 becomes
        // 49.995 to 50.005.
        double pad = Math.Max((high - low) * .08, Math.Max(Math.Abs(high) * 0.0001, 1e-12)); low -= pad; high += pad;
        // A manual range replaces the computed one entirely, including the room made for
        // price-pane indicators.
        if (view.Price is { } manual) { low = manual.Min; high = manual.Max; }
        // Five grid lines at 0%, 25%, 50%, 75% and 100% of the range, each labelled at the right
        // of the plot.
        for (int i = 0; i <= 4; i++)
        {
            double value = high - (high - low) * i / 4, y = Y(value);
            dc.DrawLine(new Pen(Color("Studio.Border", Brushes.LightGray), 1), new(plot.Left, y), new(plot.Right, y));
            DrawText(CompactPrice(value), plot.Right + 8, y - 8, muted);
        }
        // Draw order sets what paints over what: candles or quote lines, then indicator panes,
        // then pane dividers, then order lines and labels on top.
        DrawPriceHistory(dc, plot, first, last, low, high, ticks);
        var panes = BuildIndicatorPanes(fullPlot, plot, low, high, first, count);
        var series = DrawIndicators(dc, panes, first, count);
        var dividers = BuildPaneDividers(panes);
        DrawPaneDividers(dc, dividers);
        var orders = DrawPendingOrders(dc, plot, low, high, text);
        // generation increases on every completed render, so two snapshots from different renders
        // never compare equal even when their geometry matches.
        LastRender = new(plot, low, high, first, last, drawnCandles, drawnQuotes, ++generation) { Orders = orders, Series = series, Panes = panes, Dividers = dividers };
        // The caption states the data source: ticks, feed trades, broker bid or last-traded bars
        // (marked when the last load is stale), or candles built from quote midpoints.
        DrawText(Timeframe == ExecutionChartTimeframe.BidAskTicks ? "Bid / ask observations" : IsFeedTradeHistory ? "Databento trade OHLCV · UTC intervals" : IsBrokerHistory ? "Broker historical " + (BrokerPriceBasis == BrokerHistoricalPriceBasis.Bid ? "bid OHLC" : "last-traded OHLC") + " · broker interval timestamps" + (BrokerHistoryIsStale ? " · LAST LOADED / REFRESH UNAVAILABLE" : "") : "Captured quote-midpoint OHLC · no trade volume · UTC intervals", 20, 5, text);
        if (RetainedHistoryExpired) DrawText("Older observations expired from the bounded live buffer.", plot.Left, plot.Top + 3, muted);
        // Ordinary chart movement is not a Canvas MouseLeave. Clear live readout and crosshair when hover leaves every data
        // surface, including spacing between indicator panes or time/ price-scale edges.
        if (IsPaneDividerDragging || mouse is { } dividerPoint && dividers.Any(divider => divider.Bounds.Contains(dividerPoint)))
            ClearChartReadout();
        else if (mouse is { } point && plot.Contains(point))
        {
            // The inverse of Y: the pointer's height mapped back into the price range, so the top
            // edge gives high and the bottom edge gives low.
            double lower = high - (point.Y - plot.Top) / plot.Height * (high - low);
            // The range check avoids most overflow in the decimal cast. The catch covers values at
            // the very edge of decimal's range, where the cast can still throw, and leaves
            // CrosshairPrice null.
            if (lower is <= (double)decimal.MaxValue and >= (double)decimal.MinValue) try { CrosshairPrice = (decimal)lower; } catch (OverflowException) { }
            // The item under the pointer: with a 500 px plot, 100 items and the pointer 252 px in,
            // this is first + 50. The clamp keeps the right edge on the last item.
            int pointer = Math.Clamp(first + (int)((point.X - plot.Left) / plot.Width * count), first, last);
            var lines = new Pen(muted, 1) { DashStyle = System.Windows.Media.DashStyles.Dash };
            dc.DrawLine(lines, new(plot.Left, point.Y), new(plot.Right, point.Y));
            dc.DrawLine(lines, new(X(pointer), fullPlot.Top), new(X(pointer), fullPlot.Bottom));
            double priceLabelY = Math.Clamp(point.Y - 9, plot.Top, plot.Bottom - 18);
            var priceLabel = new WpfRect(plot.Right + 3, priceLabelY, Math.Max(1, ActualWidth - plot.Right - 6), 18);
            dc.DrawRectangle(Color("Studio.ChartBackground", Brushes.White), new Pen(muted, .5), priceLabel);
            IndicatorText(dc, CompactPrice(lower) + " " + currency, new Point(priceLabel.Left + 4, priceLabel.Top + 2), text, 10, priceLabel.Width - 8);
            // Records the hover card's bounds in the snapshot so other code can tell where the
            // card was drawn.
            LastRender = LastRender with { HoverBounds = DrawHoverCard(dc, plot, pointer, point, ticks, lower) };
        }
        else if (mouse is { } lowerPoint && plot.Contains(lowerPoint) is false && panes.Any(p => p.Name != "price" && p.Bounds.Contains(lowerPoint)))
        {
            // Over a lower pane there is no price to show, so only the vertical time line and a
            // card without a crosshair price are drawn.
            int pointer = Math.Clamp(first + (int)((lowerPoint.X - plot.Left) / plot.Width * count), first, last);
            var lines = new Pen(muted, 1) { DashStyle = System.Windows.Media.DashStyles.Dash };
            dc.DrawLine(lines, new(X(pointer), fullPlot.Top), new(X(pointer), fullPlot.Bottom));
            LastRender = LastRender with { HoverBounds = DrawHoverCard(dc, plot, pointer, lowerPoint, ticks, null) };
        }
        else { ClearChartReadout(); }
        // Reports elapsed milliseconds only when timing started and the render reached this point;
        // early returns report nothing.
        if (renderStarted != 0) RenderCompleted?.Invoke(Stopwatch.GetElapsedTime(renderStarted).TotalMilliseconds);

        // X places each item at the centre of its equal-width slot. Y maps high to the plot top
        // and low to the plot bottom.
        double X(int index) => plot.Left + (index - first + .5) * plot.Width / count;
        double Y(double price) => plot.Top + plot.Height * (high - price) / (high - low);
        void DrawText(string value, double x, double y, Brush color, double size = 11) => dc.DrawText(new FormattedText(value, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
    }
    void ClearChartReadout()
    {
        // Clears the crosshair values, the precision tooltip and the automation help text
        // together, so screen readers and tooltips never show a stale hover.
        CrosshairPrice = null; CrosshairText = "";
        precisionTooltip.IsOpen = false;
        ToolTip = null;
        AutomationProperties.SetHelpText(this, "");
    }
    void DrawPriceHistory(System.Windows.Media.DrawingContext dc, WpfRect plot, int first, int last, double low, double high, bool ticks)
    {
        var tag = (plot, first, last, low, high, ticks);
        // The cached drawing is rebuilt only when the plot, window, price range or mode changes,
        // or the data array is a different object. SetData always assigns new arrays, so new data
        // forces a rebuild, while hover-only renders reuse the cache.
        if (priceDrawing is null || priceDrawingKey != tag || !ReferenceEquals(priceDrawingData, ticks ? quotes : bars))
        {
            var drawing = new DrawingGroup();
            using (var history = drawing.Open())
            {
                history.PushClip(new RectangleGeometry(plot));
                // The geometry arrays are replaced with the drawing so hit geometry always matches
                // the cached picture.
                drawnCandles = [];
                drawnQuotes = [];
                if (ticks)
                {
                    // drawnQuotes is indexed from 0 at the first visible item; each entry records
                    // the absolute index with its bid and ask points.
                    drawnQuotes = Enumerable.Range(first, last - first + 1).Select(index => new ExecutionChartQuoteGeometry(index, new(X(index), Y((double)quotes[index].Bid)), new(X(index), Y((double)quotes[index].Ask)))).ToArray();
                    for (int side = 0; side < 2; side++)
                    {
                        StreamGeometry geometry = new();
                        Point Point(int index) => side == 0 ? drawnQuotes[index].Bid : drawnQuotes[index].Ask;
                        // Draws one open polyline for bids (side 0) and one for asks (side 1),
                        // each through every visible quote.
                        using (var context = geometry.Open()) { context.BeginFigure(Point(0), false, false); for (int index = 1; index < drawnQuotes.Length; index++) context.LineTo(Point(index), true, false); }
                        geometry.Freeze(); history.DrawGeometry(null, side == 0 ? BidLinePen : AskLinePen, geometry);
                        // A dot marks the first visible bid and ask, so a single visible quote
                        // still shows something.
                        history.DrawEllipse(side == 0 ? Brushes.DeepSkyBlue : Brushes.OrangeRed, null, Point(0), 2, 2);
                    }
                }
                else
                {
                    // Four geometries batch all candles by kind, giving four draw calls however
                    // many bars are visible. Their order matches CandlePens.
                    var geometries = Enumerable.Range(0, 4).Select(_ => new StreamGeometry { FillRule = FillRule.Nonzero }).ToArray();
                    var contexts = geometries.Select(g => g.Open()).ToArray();
                    var candleGeometry = new System.Collections.Generic.List<ExecutionChartCandleGeometry>();
                    // The finally block closes every open stream context, even if building a
                    // candle throws.
                    try
                    {
                        // Bodies take 68% of each slot, clamped to 1–30 px. With a 500 px plot and
                        // 100 bars a body is 3.4 px wide.
                        double candleWidth = Math.Max(1, Math.Min(30, plot.Width / (last - first + 1) * .68));
                        for (int index = first; index <= last; index++)
                        {
                            var bar = bars[index];
                            // openY is the body's top (the higher of open and close) and closeY
                            // its bottom. The body is at least 1 px tall, so a bar with open equal
                            // to close still shows a line.
                            double openY = Y((double)Math.Max(bar.Open, bar.Close)), closeY = Y((double)Math.Min(bar.Open, bar.Close));
                            var body = new WpfRect(X(index) - candleWidth / 2, openY, candleWidth, Math.Max(1, closeY - openY));
                            var wickTop = new Point(X(index), Y((double)bar.High));
                            var wickBottom = new Point(X(index), Y((double)bar.Low));
                            int partial = bar.InProgress ? 2 : 0;
                            // Index 0 for close ≥ open, 1 for falling, plus 2 for an in-progress
                            // bar.
                            var geometry = contexts[(bar.Close >= bar.Open ? 0 : 1) + partial];
                            geometry.BeginFigure(wickTop, false, false); geometry.LineTo(wickBottom, true, false);
                            geometry.BeginFigure(body.TopLeft, true, true); geometry.LineTo(body.TopRight, true, false); geometry.LineTo(body.BottomRight, true, false); geometry.LineTo(body.BottomLeft, true, false);
                            candleGeometry.Add(new(index, body, wickTop, wickBottom, bar.InProgress));
                        }
                    }
                    finally { foreach (var context in contexts) context.Close(); }
                    // Partial kinds (2 and 3) get no fill, only the dashed outline.
                    for (int kind = 0; kind < geometries.Length; kind++) { geometries[kind].Freeze(); history.DrawGeometry(kind >= 2 ? null : kind == 0 ? RisingCandle : FallingCandle, CandlePens[kind], geometries[kind]); }
                    drawnCandles = candleGeometry.ToArray();
                }
                history.Pop();
            }
            drawing.Freeze();
            priceDrawing = drawing; priceDrawingKey = tag; priceDrawingData = ticks ? quotes : bars;
            PriceDrawingBuildCount++;
        }
        dc.DrawDrawing(priceDrawing);

        // Same mapping as OnRender, with the slot count taken from first and last.
        double X(int index) => plot.Left + (index - first + .5) * plot.Width / (last - first + 1);
        double Y(double price) => plot.Top + plot.Height * (high - price) / (high - low);
    }
    ExecutionInstrument priceInstrument; int observedDigits; DrawingGroup priceDrawing; (WpfRect plot, int first, int last, double low, double high, bool ticks) priceDrawingKey; object priceDrawingData;
    /// <summary>
    /// Changing the instrument changes the tick size CompactPrice uses, so a redraw is requested;
    /// setting the same instrument again is ignored.
    /// </summary>
    public void SetPriceInstrument(ExecutionInstrument instrument) { if (priceInstrument == instrument) return; priceInstrument = instrument; InvalidateVisual(); }
    /// <summary>
    /// Counts rebuilds of the cached price drawing, which shows how often the cache is missed.
    /// </summary>
    internal int PriceDrawingBuildCount { get; private set; }
    double MeasureReadout(string value) => new FormattedText(value, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
    string CompactPrice(double value)
    {
        // Uses tick-size formatting only when an instrument is set and the value fits a decimal;
        // any other case falls through to six significant digits.
        if (priceInstrument is not null && value is <= (double)decimal.MaxValue and >= (double)decimal.MinValue)
            try
            {
                if (ExecutionDomLadderModel.TickAt(priceInstrument, (decimal)value) is { } tick && tick > 0)
                {
                    // Decimal places come from the tick size, raised to observedDigits and capped
                    // at 8. A tick of 0.25 gives 2; if prices show 3 places, 107.5 is written
                    // "107.500".
                    string tickText = tick.ToString("0.############################", CultureInfo.InvariantCulture);
                    int decimals = tickText.IndexOf('.');
                    decimals = decimals < 0 ? 0 : tickText.Length - decimals - 1;
                    decimals = Math.Clamp(Math.Max(decimals, observedDigits), 0, 8);
                    return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
                }
            }
            catch (OverflowException) { }
        return value.ToString("G6", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Price-scaled indicators use price formatting, RSI uses two decimals, and any other kind uses
    /// six significant digits.
    /// </summary>
    string CompactIndicator(ChartSeries series, double value) => series.Kind switch { IndicatorKind.Sma or IndicatorKind.Ema or IndicatorKind.Bollinger or IndicatorKind.Atr => CompactPrice(value), IndicatorKind.Rsi => value.ToString("0.00", CultureInfo.InvariantCulture), _ => value.ToString("G6", CultureInfo.InvariantCulture) };
    WpfRect DrawHoverCard(System.Windows.Media.DrawingContext dc, WpfRect plot, int index, Point pointer, bool ticks, double? crosshair)
    {
        // lines holds the short text drawn on the card. details holds full-precision values (G29
        // for decimals, G17 for doubles) for the tooltip and automation help text.
        var lines = new List<string> { time(times[index]) };
        var details = new List<string> { time(times[index]) };
        if (crosshair is { } passedCrosshair)
            details.Add("Crosshair: " + passedCrosshair.ToString("G17", CultureInfo.InvariantCulture) + " " + currency);
        if (ticks) { var q = quotes[index]; lines.Add("Bid " + CompactPrice((double)q.Bid) + "    Ask " + CompactPrice((double)q.Ask) + " " + currency); details.Add("Bid: " + q.Bid.ToString("G29", CultureInfo.InvariantCulture)); details.Add("Ask: " + q.Ask.ToString("G29", CultureInfo.InvariantCulture)); }
        else
        {
            var bar = bars[index];
            lines.Add("O " + CompactPrice((double)bar.Open) + "    H " + CompactPrice((double)bar.High) + " " + currency);
            lines.Add("L " + CompactPrice((double)bar.Low) + "    C " + CompactPrice((double)bar.Close));
            details.Add("Open: " + bar.Open.ToString("G29", CultureInfo.InvariantCulture));
            details.Add("High: " + bar.High.ToString("G29", CultureInfo.InvariantCulture));
            details.Add("Low: " + bar.Low.ToString("G29", CultureInfo.InvariantCulture));
            details.Add("Close: " + bar.Close.ToString("G29", CultureInfo.InvariantCulture));
            if (brokerVolumes.GetValueOrDefault(bar.OpenUtc) is { } volume) details.Add("Volume: " + volume.ToString("G29", CultureInfo.InvariantCulture));
            if (bar.InProgress) { lines.Add("Partial bar · values are provisional"); details.Add("IN PROGRESS / PARTIAL"); }
        }
        // index is an absolute bar index; a series is listed only when it has a value there.
        var active = indicatorSeries.Where(series => index < series.Values.Length && series.Values[index] is not null).ToArray();
        foreach (var series in active)
            details.Add(series.Name + ": " + series.Values[index]!.Value.ToString("G17", CultureInfo.InvariantCulture));
        CrosshairText = string.Join("\n", details);
        precisionTooltipText.Text = CrosshairText;
        precisionTooltip.Content = precisionTooltipText;
        ToolTip = precisionTooltip;
        AutomationProperties.SetHelpText(this, CrosshairText);
        // The card is at most 450 px wide. Two columns of indicator values are used when there is
        // more than one series and at least 350 px is available.
        double availableWidth = Math.Min(450, Math.Max(1, plot.Width - 14)), maxWidth = availableWidth;
        int columns = active.Length > 1 && availableWidth >= 350 ? 2 : 1;
        var seriesLines = active.Select(series => series.Name + "  " + CompactIndicator(series, series.Values[index]!.Value)).ToArray();
        double measured = Math.Max(lines.Select(MeasureReadout).DefaultIfEmpty(0).Max(), seriesLines.Length == 0 ? 0 : (seriesLines.Select(MeasureReadout).Max() + 8) * columns);
        double width = Math.Min(maxWidth, Math.Ceiling(measured) + 18);
        int seriesRows = (int)Math.Ceiling(active.Length / (double)columns);
        int lineCount = lines.Count + seriesRows;
        double height = Math.Min(plot.Height - 14, 18 + 15 * lineCount);
        height = Math.Max(1, height);
        // The card goes to the side opposite the pointer, both horizontally and vertically, so it
        // does not cover the hovered area.
        double left = pointer.X < plot.Left + plot.Width / 2 ? plot.Right - width - 7 : plot.Left + 7;
        double top = pointer.Y < plot.Top + plot.Height / 2 ? plot.Bottom - height - 7 : plot.Top + 7;
        var card = new WpfRect(left, top, width, height);
        var background = Color("Studio.ChartBackground", Brushes.White); var text = Color("Studio.Text", Brushes.SlateGray); var muted = Color("Studio.Muted", Brushes.Gray);
        dc.DrawRoundedRectangle(background, new Pen(Color("Studio.Border", Brushes.Gray), 1), card, 4, 4);
        var content = new WpfRect(card.Left + 9, card.Top + 9, Math.Max(1, card.Width - 18), Math.Max(1, card.Height - 18));
        dc.PushClip(new RectangleGeometry(content));
        int row = 0;
        // Rows are 15 px high, so a 100 px content area fits 6 rows.
        int lineCapacity = Math.Max(0, (int)Math.Floor(content.Height / 15));
        foreach (var line in lines)
        {
            if (row >= lineCapacity) break; // Preserve the fixed card height.
            IndicatorText(dc, line, new Point(content.Left, content.Top + row++ * 15), text, 10, content.Width);
        }
        int seriesSlots = Math.Max(0, lineCapacity - row);
        // When the indicator rows do not fit, the last free row is kept for the note pointing to
        // the tooltip.
        int visibleRows = seriesRows > seriesSlots ? Math.Max(0, seriesSlots - 1) : seriesSlots;
        double columnWidth = content.Width / columns;
        for (int slot = 0; slot < active.Length && slot / columns < visibleRows; slot++)
        {
            var series = active[slot];
            double value = series.Values[index]!.Value;
            var entry = seriesLines[slot];
            IndicatorText(dc, entry, new Point(content.Left + (slot % columns) * columnWidth, content.Top + (row + slot / columns) * 15), IndicatorBrush(series), 10, Math.Max(1, columnWidth - 8));
        }
        if (seriesRows > visibleRows && visibleRows > 0)
            IndicatorText(dc, "More values and full precision in the tooltip.", new Point(content.Left, content.Top + (lineCapacity - 1) * 15), muted, 9, content.Width);
        dc.Pop();
        return card;
    }
    /// <summary>
    /// Copies of the specifications and series, with each value array copied, so callers cannot
    /// change the chart's state.
    /// </summary>
    public IndicatorSpec[] IndicatorSpecifications => indicatorSpecifications.Select(spec => spec with { }).ToArray();
    public ChartSeries[] IndicatorSeries => indicatorSeries.Select(series => series with { Values = series.Values.ToArray() }).ToArray();
    public bool IndicatorPanelsNeedMoreHeight { get; private set; }
    public void SetIndicators(IReadOnlyList<IndicatorSpec> specifications)
    {
        // Specifications are validated before use. The changed flag forces a recalculation even
        // when the bars are the same.
        indicatorSpecifications = ExecutionChartIndicators.Validate(specifications);
        indicatorSettingsChanged = true;
        EndPointerDrag();
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Recalculates straight away so the status text matches the new settings before the next
        // render. The snapshot is dropped because pane layout may change.
        RefreshIndicators();
        LastRender = null;
        InvalidateVisual();
    }
    void RefreshIndicators()
    {
        // Indicators need candle bars from a historical or feed source. In tick mode, or with
        // quote-built candles, the series are cleared but the specifications are kept for later.
        if (!IsBrokerHistory && !IsFeedTradeHistory || Timeframe == ExecutionChartTimeframe.BidAskTicks)
        {
            indicatorSeries = [];
            calculatedIndicatorBars = [];
            indicatorCalculationError = null;
            IndicatorStatusText = indicatorSpecifications.Length == 0
                ? "No indicators selected."
                : "Indicators use candle bars. Their settings are retained while Bid / ask ticks is selected.";
            return;
        }
        // Recalculates only after a settings change or when the bars differ from the last computed
        // set, so renders and unchanged updates reuse the series.
        if (indicatorSettingsChanged || !indicatorBars.SequenceEqual(calculatedIndicatorBars))
        {
            try
            {
                indicatorSeries = ExecutionChartIndicators.Calculate(indicatorBars, indicatorSpecifications);
                indicatorCalculationError = null;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException or ArithmeticException)
            {
                indicatorSeries = [];
                indicatorCalculationError = "Indicators could not be calculated from these candle bars. Refresh history or review the indicator settings.";
            }
            // The bars are recorded even after a failure, so the same input is not retried until
            // bars or settings change.
            calculatedIndicatorBars = indicatorBars.ToArray();
            indicatorSettingsChanged = false;
        }
        // An error message replaces the status. Otherwise it lists each indicator and adds notes
        // when a series has no values yet or when some bar is partial.
        IndicatorStatusText = indicatorCalculationError ?? (indicatorSpecifications.Length == 0
            ? "No indicators selected."
            : string.Join(" · ", indicatorSpecifications.Select(IndicatorLabel))
              + (indicatorSeries.Any(series => !series.Values.Any(value => value.HasValue)) ? " · some indicators need more bars to warm up" : "")
              + (indicatorBars.Any(bar => bar.IsPartial) ? " · partial-bar values are provisional" : ""));
    }
    /// <summary>
    /// Bollinger shows period and deviations, MACD its three periods, and every other kind its
    /// upper-case name and period.
    /// </summary>
    internal static string IndicatorLabel(IndicatorSpec spec) => spec.Kind switch
    {
        IndicatorKind.Bollinger => "Bollinger (" + spec.Period + ", " + spec.Deviations.ToString("G", CultureInfo.InvariantCulture) + ")",
        IndicatorKind.Macd => "MACD (" + spec.FastPeriod + ", " + spec.SlowPeriod + ", " + spec.SignalPeriod + ")",
        _ => spec.Kind.ToString().ToUpperInvariant() + " (" + spec.Period + ")"
    };
    WpfRect PricePlotForIndicators(WpfRect fullPlot) => ArrangeIndicatorPanes(fullPlot);
    void IncludeIndicatorPrices(int first, int count, ref double minimum, ref double maximum)
    {
        // Only finite values of price-pane series in the visible window widen the automatic range,
        // so overlays such as moving averages stay on screen.
        foreach (var value in indicatorSeries.Where(series => series.Pane == "price").SelectMany(series => series.Values.Skip(first).Take(count)).Where(value => value is not null && double.IsFinite(value!.Value)))
        { minimum = Math.Min(minimum, value!.Value); maximum = Math.Max(maximum, value!.Value); }
    }
    ChartPaneGeometry[] BuildIndicatorPanes(WpfRect fullPlot, WpfRect pricePlot, double minimum, double maximum, int first, int count)
    {
        // The price pane always comes first, so panes[0] is the price pane wherever the code
        // relies on that.
        var result = new List<ChartPaneGeometry> { new("price", pricePlot, minimum, maximum) };
        // Lower panes appear in the fixed order rsi, macd, atr, and only when some series uses
        // them. This matches ArrangeIndicatorPanes, which created the paneBounds entries read
        // below.
        string[] names = new[] { "rsi", "macd", "atr" }.Where(name => indicatorSeries.Any(series => series.Pane == name)).ToArray();
        if (names.Length == 0) return result.ToArray();
        foreach (var name in names)
        {
            var values = indicatorSeries.Where(series => series.Pane == name).SelectMany(series => series.Values.Skip(first).Take(count)).Where(value => value is not null && double.IsFinite(value.Value)).Select(value => value!.Value).ToArray();
            // Visible finite values set the range, defaulting to 0 to 1 when there are none.
            double min = values.Length == 0 ? 0 : values.Min(), max = values.Length == 0 ? 1 : values.Max();
            // RSI is fixed to 0 to 100. MACD and ATR always include zero and are padded by 10%, at
            // least 0.1% of |max| or 1e-12, and ATR's floor is reset to 0. MACD values from −0.5
            // to 1.5 become −0.7 to 1.7.
            if (name == "rsi") { min = 0; max = 100; }
            else if (name is "macd" or "atr") { min = Math.Min(0, min); max = Math.Max(0, max); double padding = Math.Max((max - min) * .10, Math.Max(Math.Abs(max) * .001, 1e-12)); min -= padding; max += padding; if (name == "atr") min = 0; }
            result.Add(new(name, paneBounds[name], min, max));
        }
        return result.ToArray();
    }
    ChartPathGeometry[] DrawIndicators(System.Windows.Media.DrawingContext dc, ChartPaneGeometry[] panes, int first, int count)
    {
        var geometry = new List<ChartPathGeometry>();
        var muted = Color("Studio.Muted", Brushes.Gray);
        foreach (var pane in panes.Where(pane => pane.Name is not "price"))
        {
            dc.DrawLine(new(Color("Studio.Border", Brushes.Gray), 1), pane.Bounds.TopLeft, pane.Bounds.TopRight);
            dc.DrawLine(new(Color("Studio.Border", Brushes.Gray), 1), pane.Bounds.BottomLeft, pane.Bounds.BottomRight);
            // RSI panes get dashed guides at 30 and 70. Other panes get a dotted zero line when
            // their range crosses zero.
            if (pane.Name == "rsi")
                foreach (var level in new[] { 30d, 70d })
                {
                    double y = IndicatorY(level, pane);
                    dc.DrawLine(new Pen(muted, .7) { DashStyle = System.Windows.Media.DashStyles.Dash }, new(pane.Bounds.Left, y), new(pane.Bounds.Right, y));
                }
            else if (pane.Minimum < 0 && pane.Maximum > 0)
            {
                double zero = IndicatorY(0, pane);
                dc.DrawLine(new Pen(muted, .7) { DashStyle = System.Windows.Media.DashStyles.Dot }, new(pane.Bounds.Left, zero), new(pane.Bounds.Right, zero));
            }
            // ATR pane limits use price formatting; other pane limits use five significant digits.
            IndicatorText(dc, pane.Name == "atr" ? CompactPrice(pane.Maximum) : pane.Maximum.ToString("G5", CultureInfo.InvariantCulture), new Point(pane.Bounds.Right + 8, pane.Bounds.Top), muted, 9);
            IndicatorText(dc, pane.Name == "atr" ? CompactPrice(pane.Minimum) : pane.Minimum.ToString("G5", CultureInfo.InvariantCulture), new Point(pane.Bounds.Right + 8, Math.Max(pane.Bounds.Top, pane.Bounds.Bottom - 11)), muted, 9);
        }
        foreach (var series in indicatorSeries)
        {
            var pane = panes.FirstOrDefault(item => item.Name == series.Pane);
            if (pane is null) continue;
            var segments = new List<Point[]>();
            var current = new List<Point>();
            // Series whose id ends in ":histogram" draw as vertical bars from zero instead of a
            // line.
            bool histogram = series.Id.EndsWith(":histogram", StringComparison.Ordinal);
            var brush = IndicatorBrush(series);
            var pen = new Pen(brush, 1.3); pen.Freeze();
            // Histogram bars take 55% of each slot, between 1 and 14 px wide.
            double barWidth = Math.Max(1, Math.Min(14, pane.Bounds.Width / count * .55));
            // Colour-code the histogram itself by the sign of each value.
            var upHistogram = new Pen(Brushes.DarkTurquoise, barWidth) { }; upHistogram.Freeze();
            var downHistogram = new Pen(Brushes.IndianRed, barWidth) { }; downHistogram.Freeze();
            dc.PushClip(new RectangleGeometry(pane.Bounds));
            for (int index = first; index < first + count; index++)
            {
                var value = series.Values[index];
                // A missing or non-finite value ends the current line segment, so a gap is left
                // rather than a line across missing data.
                if (value is null || !double.IsFinite(value.Value)) { if (current.Count > 0) { segments.Add(current.ToArray()); current.Clear(); } continue; }
                double x = pane.Bounds.Left + (index - first + .5) * pane.Bounds.Width / count;
                var point = new Point(x, IndicatorY(value.Value, pane));
                if (histogram)
                {
                    var zero = new Point(x, IndicatorY(0, pane));
                    dc.DrawLine(value.Value < 0 ? downHistogram : upHistogram, zero, point);
                    // Each histogram bar is also recorded as a two-point segment from zero to its
                    // value.
                    segments.Add([zero, point]);
                }
                else current.Add(point);
            }
            if (current.Count > 0) segments.Add(current.ToArray());
            // A segment with a single point is drawn as a dot, since there is no neighbour to join
            // it to.
            if (!histogram) foreach (var polyline in segments) { if (polyline.Length == 1) dc.DrawEllipse(brush, null, polyline[0], 1.5, 1.5); for (int index = 1; index < polyline.Length; index++) dc.DrawLine(pen, polyline[index - 1], polyline[index]); }
            dc.Pop();
            // The drawn segments go into the snapshot's Series list, which describes the indicator
            // lines as drawn.
            geometry.Add(new(series.Id, series.Pane, segments.ToArray(), histogram));
        }
        // Label each pane with its selected indicators.
        foreach (var pane in panes)
        {
            // SMA, EMA and Bollinger belong to the price pane; RSI, MACD and ATR each belong to
            // their own pane.
            var specs = indicatorSpecifications.Where(spec => spec.Kind is IndicatorKind.Sma or IndicatorKind.Ema or IndicatorKind.Bollinger && pane.Name == "price"
                || spec.Kind is IndicatorKind.Rsi && pane.Name == "rsi"
                || spec.Kind is IndicatorKind.Macd && pane.Name == "macd"
                || spec.Kind is IndicatorKind.Atr && pane.Name == "atr").ToArray();
            if (specs.Length == 0) continue;
            string label = string.Join(" · ", specs.Select(IndicatorLabel));
            // "warming up" is added when no series in the pane has a value in the visible window.
            if (!indicatorSeries.Where(series => series.Pane == pane.Name).Any(series => series.Values.Skip(first).Take(count).Any(value => value is not null))) label += " · warming up";
            dc.PushClip(new RectangleGeometry(pane.Bounds));
            IndicatorText(dc, label, new Point(pane.Bounds.Left + 4, pane.Bounds.Top + 2), Color("Studio.Text", Brushes.SlateGray), 10, pane.Bounds.Width - 8, background: true);
            dc.Pop();
        }
        if (indicatorCalculationError is not null)
            IndicatorText(dc, indicatorCalculationError, new Point(panes[0].Bounds.Left + 4, panes[0].Bounds.Top + 18), muted, 10, panes[0].Bounds.Width - 8, background: true);
        // Set by ArrangeIndicatorPanes when pane minimums had to be scaled down to fit.
        if (IndicatorPanelsNeedMoreHeight)
        {
            dc.PushClip(new RectangleGeometry(panes[0].Bounds));
            IndicatorText(dc, "Enlarge the chart vertically for more pane space.", new Point(panes[0].Bounds.Left + 4, Math.Max(panes[0].Bounds.Top, panes[0].Bounds.Bottom - 16)), muted, 10, panes[0].Bounds.Width - 8, background: true);
            dc.Pop();
        }
        return geometry.ToArray();
    }
    /// <summary>
    /// Maps a value into the pane, with the pane's maximum at its top and minimum at its bottom.
    /// </summary>
    static double IndicatorY(double value, ChartPaneGeometry pane) => pane.Bounds.Top + pane.Bounds.Height * (pane.Maximum - value) / (pane.Maximum - pane.Minimum);
    Brush IndicatorBrush(ChartSeries series) => series.Kind switch
    {
        IndicatorKind.Sma => System.Windows.Media.Brushes.Goldenrod,
        IndicatorKind.Ema => System.Windows.Media.Brushes.DodgerBlue,
        IndicatorKind.Bollinger => series.Id.EndsWith(":middle", StringComparison.Ordinal) ? System.Windows.Media.Brushes.MediumPurple : System.Windows.Media.Brushes.Orchid,
        IndicatorKind.Rsi => System.Windows.Media.Brushes.DeepSkyBlue,
        IndicatorKind.Macd => series.Id.EndsWith(":signal", StringComparison.Ordinal) ? System.Windows.Media.Brushes.DeepSkyBlue : System.Windows.Media.Brushes.Goldenrod,
        _ => System.Windows.Media.Brushes.MediumOrchid
    };
    /// <summary>
    /// With a width, text is trimmed with an ellipsis to that width. With a background, a plain
    /// rectangle is painted behind the text so lines below do not show through.
    /// </summary>
    void IndicatorText(System.Windows.Media.DrawingContext dc, string value, Point point, Brush brush, double size, double? width = null, bool background = false)
    {
        var text = new FormattedText(value, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if (width is { } actual) { text.MaxTextWidth = Math.Max(1, actual); text.Trimming = TextTrimming.CharacterEllipsis; }
        if (background) dc.DrawRectangle(Color("Studio.ChartBackground", Brushes.White), null, new WpfRect(point, new WpfSize(text.Width + 3, text.Height)));
        dc.DrawText(text, point);
    }
    string IndicatorReadout(int index) => string.Join(" · ", indicatorSeries.Where(series => index < series.Values.Length && series.Values[index] is not null).Select(series => series.Name + " " + Number(series.Values[index]!.Value)));
    public event Action<decimal> PriceContextRequested;
    internal bool RequestPriceContext(WpfPoint point)
    {
        // The price comes from the same pixel-to-price mapping order dragging uses, so the event
        // sees exactly the price under the pointer.
        if (!TryGetOrderPrice(point, out decimal price)) return false;
        PriceContextRequested?.Invoke(price); return true;
    }
    internal bool TryGetOrderPrice(WpfPoint point, out decimal price)
    {
        price = 0;
        // The point must be strictly inside the price plot, off any pane divider, and the
        // snapshot's range must be finite and increasing.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || LastRender is not { } snapshot
            || point.X <= snapshot.PlotBounds.Left || point.X >= snapshot.PlotBounds.Right
            || point.Y <= snapshot.PlotBounds.Top || point.Y >= snapshot.PlotBounds.Bottom
            || snapshot.PlotBounds.Height <= 0
            || PaneDividerAt(point) is not null
            || !double.IsFinite(snapshot.PriceMinimum) || !double.IsFinite(snapshot.PriceMaximum)
            || snapshot.PriceMaximum <= snapshot.PriceMinimum)
            return false;
        // The price is computed in decimal from the snapshot range. With a range of 100 to 110, a
        // 200 px plot and the pointer 50 px down, fraction 0.25 gives 107.5.
        double fraction = (point.Y - snapshot.PlotBounds.Top) / snapshot.PlotBounds.Height;
        try
        {
            price = (decimal)snapshot.PriceMaximum
                - (decimal)fraction * ((decimal)snapshot.PriceMaximum - (decimal)snapshot.PriceMinimum);
            // Only positive prices are valid order prices. A range cast that overflows decimal
            // also returns false.
            return price > 0;
        }
        catch (OverflowException) { return false; }
    }
    protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs args)
    {
        base.OnMouseRightButtonDown(args);
        // The event is marked handled only when a price was found, so right-clicks elsewhere keep
        // their normal handling.
        if (RequestPriceContext(args.GetPosition(this))) args.Handled = true;
    }
    internal bool IsPointerDragActive => dragOrigin is not null || pendingOrderGesture is not null;
    public bool HandlePointerWheel(WpfPoint point, int delta)
    {
        // Any wheel turn cancels an order gesture in progress before anything else happens.
        CancelPendingOrderGesture();
        if (delta == 0 || !double.IsFinite(point.X) || !double.IsFinite(point.Y)
            || LastRender is not { } snapshot) return false;
        // The wheel does nothing on pane dividers or while one is dragged.
        if (IsPaneDividerDragging || PaneDividerAt(point) is not null) return false;
        mouse = point;
        if (PriceScaleBounds.Contains(point))
        {
            // Scales around the price under the pointer: the span is divided by 1.35 per 120-unit
            // notch, clamped to ±8 notches. With 100 to 110 and the pointer halfway, one notch up
            // gives a span of 7.41, from 101.30 to 108.70.
            var current = view.Price ?? (snapshot.PriceMinimum, snapshot.PriceMaximum);
            double fraction = Math.Clamp((point.Y - snapshot.PlotBounds.Top) / snapshot.PlotBounds.Height, 0, 1);
            double anchor = current.Max - fraction * (current.Max - current.Min);
            double span = (current.Max - current.Min) / Math.Pow(1.35, Math.Clamp(delta / 120.0, -8, 8));
            SetPriceRange(anchor - (1 - fraction) * span, anchor + fraction * span);
        }
        else if (snapshot.PlotBounds.Contains(point) || snapshot.Panes.Any(pane => pane.Bounds.Contains(point)))
            Zoom(Math.Pow(1.35, Math.Clamp(delta / 120.0, -8, 8)), point);
        else return false;
        // Updates hover state and the cursor for the new zoom at the same position.
        MovePointer(point);
        return true;
    }
    public bool BeginPointerDrag(WpfPoint point, bool doubleClick = false, bool panPrice = false)
    {
        // Ends any earlier drag first, so only one drag mode is ever active.
        EndPointerDrag();
        if (LastRender is not { } snapshot || !double.IsFinite(point.X) || !double.IsFinite(point.Y)) return false;
        mouse = point;
        // Order labels and lines take priority over dividers, the price axis and the plot.
        if (PendingOrderAt(point) is not null)
        {
            BeginPendingOrderGesture(point);
            // Reports whether a gesture actually began; a press on a stale order, or one the start
            // handler declined, returns false.
            return IsPendingOrderGestureActive;
        }
        if (PaneDividerAt(point) is { } divider) return BeginPaneDividerDrag(point, divider, doubleClick);
        priceDrag = PriceScaleBounds.Contains(point);
        // Double-clicking the price axis returns to automatic scaling and starts no drag.
        if (priceDrag && doubleClick)
        {
            ResetPriceScale();
            return false;
        }
        // A drag in a lower pane moves only time, never price.
        lowerPaneDrag = !snapshot.PlotBounds.Contains(point)
            && snapshot.Panes.Any(pane => pane.Name != "price" && pane.Bounds.Contains(point));
        if (!priceDrag && !snapshot.PlotBounds.Contains(point) && !lowerPaneDrag) return false;
        dragOrigin = point; dragFirst = view.First; dragPlot = snapshot.PlotBounds; pricePan = panPrice;
        dragRange = view.Price ?? (snapshot.PriceMinimum, snapshot.PriceMaximum);
        // A price-axis drag pins the current range as manual so the axis stops auto-scaling while
        // it is dragged.
        if (priceDrag) view.Price = dragRange;
        Cursor = priceDrag ? System.Windows.Input.Cursors.SizeNS : lowerPaneDrag ? System.Windows.Input.Cursors.ScrollWE : System.Windows.Input.Cursors.SizeAll;
        return true;
    }
    public void MovePointer(WpfPoint point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
        mouse = point;
        // While an order gesture is active, movement feeds only the gesture.
        if (pendingOrderGesture is not null) { MovePendingOrderGesture(point); return; }
        if (dragOrigin is { } origin)
        {
            if (IsPaneDividerDragging) MovePaneDivider(point, origin);
            else if (priceDrag)
            {
                double span = dragRange.Max - dragRange.Min;
                if (pricePan)
                {
                    // Shift-drag on the axis shifts the range by the dragged fraction of the plot
                    // height. Dragging down a whole plot height raises both ends by one span.
                    double offset = (point.Y - origin.Y) / Math.Max(1, dragPlot.Height) * span;
                    SetPriceRange(dragRange.Min + offset, dragRange.Max + offset);
                }
                else
                {
                    double fraction = Math.Clamp((origin.Y - dragPlot.Top) / dragPlot.Height, 0, 1);
                    double anchor = dragRange.Max - fraction * span;
                    // Scales exponentially around the price where the drag began. Dragging up by
                    // one plot height divides the span by e^4 (about 54.6); dragging down widens
                    // it by the same factor. The exponent is clamped to ±20.
                    double range = span / Math.Exp(Math.Clamp((origin.Y - point.Y) / Math.Max(1, dragPlot.Height) * 4, -20, 20));
                    SetPriceRange(anchor - (1 - fraction) * range, anchor + fraction * range);
                }
            }
            else if (times.Length != 0)
            {
                // Converts horizontal pixels to items. Dragging right by a whole plot width moves
                // the window back by view.Count items.
                double movement = (point.X - origin.X) / Math.Max(1, dragPlot.Width) * view.Count;
                view.First = (int)Math.Clamp(dragFirst - Math.Round(movement), 0, Math.Max(0, times.Length - view.Count));
                view.FollowTail = view.First + view.Count == times.Length; view.Anchor = times[view.First];
                double verticalMovement = point.Y - origin.Y;
                // A vertical move past the system drag threshold latches price panning in the
                // price plot for the rest of the drag. It is measured from dragRange, so the drag
                // sets a manual range.
                if (!lowerPaneDrag && Math.Abs(verticalMovement) >= SystemParameters.MinimumVerticalDragDistance) plotPricePan = true;
                if (plotPricePan)
                {
                    double verticalOffset = verticalMovement / Math.Max(1, dragPlot.Height) * (dragRange.Max - dragRange.Min);
                    SetPriceRange(dragRange.Min + verticalOffset, dragRange.Max + verticalOffset);
                }
            }
        }
        // Hovering or dragging a divider clears the crosshair readout.
        if (IsPaneDividerDragging || PaneDividerAt(point) is not null) ClearChartReadout();
        Cursor = IsPaneDividerDragging || PaneDividerAt(point) is not null || priceDrag && dragOrigin is not null || PriceScaleBounds.Contains(point) ? System.Windows.Input.Cursors.SizeNS
            : dragOrigin is not null ? (lowerPaneDrag ? System.Windows.Input.Cursors.ScrollWE : System.Windows.Input.Cursors.SizeAll)
            : System.Windows.Input.Cursors.Cross;
        InvalidateVisual();
    }
    public void EndPointerDrag()
    {
        // Resets every drag flag and the divider drag together, cancels any order gesture and
        // releases the capture.
        dragOrigin = null; priceDrag = pricePan = plotPricePan = lowerPaneDrag = false; paneDividerDrag = null; CancelPendingOrderGesture(); if (IsMouseCaptured) ReleaseMouseCapture(); Cursor = System.Windows.Input.Cursors.Cross;
    }
    protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs args) { base.OnPreviewMouseWheel(args); if (HandlePointerWheel(args.GetPosition(this), args.Delta)) args.Handled = true; }
    // In a repaint-busy desktop capture, mouse-wheel messages can already be in the pending queue after preview handling.
    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs args) { base.OnMouseWheel(args); if (!args.Handled && HandlePointerWheel(args.GetPosition(this), args.Delta)) args.Handled = true; }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs args)
    {
        base.OnMouseMove(args);
        HandleMouseMovement(args.GetPosition(this), args.LeftButton);
    }
    // WPF normally produces a MouseUp for a chart drag. If a release is missed while the pointer is over the
    // element, continued movement-without-button confirms the drag ended rather than carrying the capture onward.
    internal void HandleMouseMovement(WpfPoint point, System.Windows.Input.MouseButtonState leftButton)
    {
        bool staleCapturedRelease = (IsMouseCaptured || IsPointerDragActive) && leftButton == System.Windows.Input.MouseButtonState.Released;
        if (staleCapturedRelease) EndPointerDrag();
        // Skips repeated moves to the same point unless a stale drag was just ended and needs its
        // hover state refreshed.
        if (!staleCapturedRelease && mouse == point) return;
        MovePointer(point);
    }
    /// <summary>
    /// While captured, leaving the element keeps the hover state, since the drag continues outside.
    /// </summary>
    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs args) { base.OnMouseLeave(args); if (IsMouseCaptured) return; mouse = null; ClearChartReadout(); Cursor = System.Windows.Input.Cursors.Arrow; InvalidateVisual(); }
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs args)
    {
        base.OnMouseLeftButtonUp(args);
        // Releasing the button ends an order gesture as a cancel, a modify or an abandon.
        if (pendingOrderGesture is not null)
        {
            CompletePendingOrderGesture(args.GetPosition(this));
            args.Handled = true;
            return;
        }
        if (dragOrigin is null) return;
        EndPointerDrag();
        // Capture is released before MovePointer so the hover state is computed as for normal
        // movement.
        if (IsMouseCaptured) ReleaseMouseCapture();
        MovePointer(args.GetPosition(this));
        args.Handled = true;
    }
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs args)
    {
        base.OnLostMouseCapture(args);
        EndPointerDrag();
    }
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs args)
    {
        base.OnKeyDown(args);
        switch (args.Key)
        {
            case System.Windows.Input.Key.Escape:
                EndPointerDrag();
                break;
            case System.Windows.Input.Key.Home: ResetView(); break;
            // Left and Right pan by a tenth of the visible items, at least one. Plus and minus
            // zoom by the same 1.35 step as one wheel notch.
            case System.Windows.Input.Key.Left: Pan(-Math.Max(1, view.Count / 10)); break;
            case System.Windows.Input.Key.Right: Pan(Math.Max(1, view.Count / 10)); break;
            case System.Windows.Input.Key.Add: case System.Windows.Input.Key.OemPlus: Zoom(1.35); break;
            case System.Windows.Input.Key.Subtract: case System.Windows.Input.Key.OemMinus: Zoom(1 / 1.35); break;
            default: return;
        }
        args.Handled = true;
    }
    /// <summary>
    /// Divider, pane geometry and total weight captured when a divider drag starts, so each move
    /// resizes from the starting heights.
    /// </summary>
    record PaneDividerDrag(ExecutionChartPaneDividerGeometry Divider, ChartPaneGeometry[] Panes, double TotalWeight);
    /// <summary>
    /// Handlers of the start event can leave the gesture unaccepted, in which case it never begins.
    /// </summary>
    public event Action<ExecutionPendingOrderGesture> PendingOrderGestureStarting;
    public event Action<ExecutionPendingOrderGesture, decimal?> PendingOrderGestureCompleted;
    public event Action<ExecutionPendingOrderGesture> PendingOrderGestureCancelled;
    public bool IsPendingOrderGestureActive => pendingOrderGesture is not null;
    internal bool BeginPendingOrderGesture(WpfPoint point)
    {
        CancelPendingOrderGesture();
        if (PendingOrderAt(point) is not { } hit || LastRender is not { } snapshot) return false;
        // A stale order, or one without a broker order id, consumes the press but starts no
        // gesture.
        if (hit.Order.IsStale || string.IsNullOrWhiteSpace(hit.Order.BrokerOrderId)) return true;
        var gesture = new ExecutionPendingOrderGesture(hit.Order, hit.Cancel ? ExecutionPendingOrderGestureKind.Cancel : ExecutionPendingOrderGestureKind.Modify);
        PendingOrderGestureStarting?.Invoke(gesture);
        if (!gesture.Accepted) return true;
        pendingOrderGesture = gesture;
        pendingOrderStart = point;
        pendingOrderMoved = false;
        // The plot and price range are captured so completion can check that the pixel-to-price
        // mapping has not changed.
        pendingOrderPlot = snapshot.PlotBounds;
        pendingOrderMinimum = snapshot.PriceMinimum;
        pendingOrderMaximum = snapshot.PriceMaximum;
        ClearChartReadout();
        Cursor = hit.Cancel ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.SizeNS;
        return true;
    }
    internal void MovePendingOrderGesture(WpfPoint point)
    {
        if (pendingOrderGesture is null || !double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
        // Movement latches once it passes the system's drag threshold in either direction; later
        // returning to the start still counts as moved.
        pendingOrderMoved |= Math.Abs(point.X - pendingOrderStart.X) >= SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(point.Y - pendingOrderStart.Y) >= SystemParameters.MinimumVerticalDragDistance;
        // Cancel gestures keep the hand cursor. Modify gestures show "No" where no valid order
        // price exists.
        Cursor = pendingOrderGesture.Kind == ExecutionPendingOrderGestureKind.Cancel
            ? System.Windows.Input.Cursors.Hand
            : TryGetOrderPrice(point, out _) ? System.Windows.Input.Cursors.SizeNS : System.Windows.Input.Cursors.No;
    }
    internal bool CompletePendingOrderGesture(WpfPoint point)
    {
        var gesture = pendingOrderGesture;
        if (gesture is null) return false;
        // The gesture stays valid only if the order is not stale, is still listed, and the latest
        // render has the same plot and price range captured at the start.
        bool geometryStillCurrent = !gesture.Marker.IsStale
            && pendingOrders.Any(order => order == gesture.Marker)
            && LastRender is { } render
            && render.PlotBounds == pendingOrderPlot
            && render.PriceMinimum == pendingOrderMinimum
            && render.PriceMaximum == pendingOrderMaximum;
        var hit = gesture.Kind == ExecutionPendingOrderGestureKind.Cancel ? PendingOrderAt(point) : null;
        // A cancel needs a click without movement that is released over the same order's cancel
        // button.
        bool cancel = geometryStillCurrent && !pendingOrderMoved && hit?.Cancel == true && hit.Value.Order == gesture.Marker;
        // A modify needs movement and a valid price different from the order's current price;
        // newPrice stays null for a cancel.
        bool price = geometryStillCurrent && gesture.Kind == ExecutionPendingOrderGestureKind.Modify && pendingOrderMoved
            && TryGetOrderPrice(point, out decimal original) && original != gesture.Marker.Price;
        decimal? newPrice = price && TryGetOrderPrice(point, out decimal candidate) ? candidate : null;
        pendingOrderGesture = null;
        Cursor = System.Windows.Input.Cursors.Cross;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Exactly one of the completed or cancelled events fires, after the gesture state is
        // cleared.
        if (cancel || price) PendingOrderGestureCompleted?.Invoke(gesture, newPrice);
        else PendingOrderGestureCancelled?.Invoke(gesture);
        return cancel || price;
    }
    public void CancelPendingOrderGesture()
    {
        var cancelled = pendingOrderGesture;
        // The field is cleared before the event fires, so handlers never see an active gesture.
        pendingOrderGesture = null;
        if (cancelled is null) return;
        Cursor = System.Windows.Input.Cursors.Cross;
        if (IsMouseCaptured) ReleaseMouseCapture();
        PendingOrderGestureCancelled?.Invoke(cancelled);
    }
    void ValidatePendingOrderGeometry(WpfRect plot, double minimum, double maximum)
    {
        // Runs after each order drawing: a change of plot or price range during a gesture cancels
        // it.
        if (pendingOrderGesture is not null
            && (plot != pendingOrderPlot || minimum != pendingOrderMinimum || maximum != pendingOrderMaximum))
            CancelPendingOrderGesture();
    }
    (ExecutionPendingOrderMarker Order, bool Cancel)? PendingOrderAt(WpfPoint point)
    {
        // Hits count only strictly inside the price plot and never on a pane divider.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || LastRender is not { } snapshot
            || point.X <= snapshot.PlotBounds.Left || point.X >= snapshot.PlotBounds.Right
            || point.Y <= snapshot.PlotBounds.Top || point.Y >= snapshot.PlotBounds.Bottom
            || PaneDividerAt(point) is not null)
            return null;
        // Label and cancel-button hits take precedence over line hits.
        foreach (var geometry in snapshot.Orders)
            if (!geometry.LabelBounds.IsEmpty && geometry.LabelBounds.Contains(point)
                && pendingOrders.Where(order => order.Key == geometry.Key).ToArray() is [{ } owner])
                return (owner, geometry.CancelBounds.Contains(point));

        // Otherwise exactly one in-range line within 3 px must resolve to a single order.
        var lines = snapshot.Orders.Where(order => !order.OutsideRange
            && Math.Abs(order.Y - point.Y) <= 3).ToArray();
        // A hit needs exactly one in-range order line within 3 px, and that line's key must match
        // exactly one order; any ambiguity gives no hit.
        if (lines.Length != 1) return null;
        var matches = pendingOrders.Where(order => order.Key == lines[0].Key).ToArray();
        return matches.Length == 1 ? (matches[0], false) : null;
    }
    ExecutionChartOrderGeometry[] DrawPendingOrders(System.Windows.Media.DrawingContext dc, WpfRect plot, double minimum, double maximum, Brush text)
    {
        var labels = new List<ExecutionChartOrderGeometry>();
        // Orders are sorted by price descending, then by key, so labels stack top to bottom in
        // price order. Line positions are kept 2 px inside the plot.
        var ordered = pendingOrders.OrderByDescending(o => o.Price).ThenBy(o => o.Key, StringComparer.Ordinal).Select(order =>
        {
            double price = (double)order.Price;
            bool outside = price < minimum || price > maximum;
            double y = Math.Clamp(plot.Top + plot.Height * (maximum - price) / (maximum - minimum), plot.Top + 2, plot.Bottom - 2);
            // Orders outside the visible range are drawn on the nearer edge and their labels are
            // marked with an up or down arrow.
            string label = (outside ? (price > maximum ? "↑ " : "↓ ") : "") + order.ChartLabel;
            var formatted = new FormattedText(label, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, text, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, plot.Width - 38), Trimming = TextTrimming.CharacterEllipsis };
            double height = formatted.Height + 5;
            return new
            {
                Order = order,
                Price = price,
                Outside = outside,
                Y = y,
                Label = label,
                Formatted = formatted,
                Height = height,
                Width = Math.Min(plot.Width - 6, formatted.Width + 30),
                PreferredY = Math.Clamp(y - height - 2, plot.Top + 2, Math.Max(plot.Top + 2, plot.Bottom - height - 2))
            };
        }).ToArray();
        // Placement keeps the price order and avoids overlaps; labels that do not fit get empty
        // bounds.
        var rects = PlacePriceOrderedLabels(plot, ordered.Select(label => (label.PreferredY, label.Width, label.Height)).ToArray());
        for (int index = 0; index < ordered.Length; index++)
        {
            var item = ordered[index];
            var order = item.Order; double y = item.Y; bool outside = item.Outside;
            var color = order.Side == WelviTor.Engine.OrderSide.Buy ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
            dc.DrawLine(new Pen(color, 1) { DashStyle = order.IsStale ? System.Windows.Media.DashStyles.Dot : System.Windows.Media.DashStyles.Dash }, new(plot.Left, y), new(plot.Right, y));
            if (outside)
            {
                double direction = item.Price > maximum ? 1 : -1;
                var arrow = new StreamGeometry();
                using (var c = arrow.Open()) { c.BeginFigure(new(plot.Right - 8, y), true, true); c.LineTo(new(plot.Right - 13, y + direction * 7), true, false); c.LineTo(new(plot.Right - 3, y + direction * 7), true, false); }
                dc.DrawGeometry(color, null, arrow);
            }
            var computed = rects[index];
            // The right-hand 21 px of each label is the cancel button hit area.
            var cancelButton = computed.IsEmpty
                ? WpfRect.Empty : new WpfRect(computed.Right - 21, computed.Top, 21, computed.Height);
            // Geometry is recorded even for labels that got no space, so their line can still be
            // hit.
            labels.Add(new(order.Key, order.Price, y, outside, order.IsStale) { LabelBounds = computed, CancelBounds = cancelButton, Label = item.Label });
            if (computed.IsEmpty) continue;
            // A leader line joins the label to its price line when the two are more than 5 px
            // apart.
            if (Math.Abs(computed.Bottom - y) > 5) dc.DrawLine(new Pen(color, .7), new(computed.Right, computed.Top + computed.Height / 2), new(computed.Right + 4, y));
            dc.DrawRoundedRectangle(Color("Studio.ChartBackground", Brushes.White), new Pen(color, 1), computed, 3, 3);
            dc.DrawText(item.Formatted, new(computed.Left + 4, computed.Top + 2));
            dc.DrawLine(new Pen(color, .7), new(cancelButton.Left, computed.Top + 3), new(cancelButton.Left, computed.Bottom - 3));
            var x = new FormattedText("×", CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 14, order.IsStale ? Brushes.Gray : color, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(x, new(cancelButton.Left + (cancelButton.Width - x.Width) / 2, cancelButton.Top + (cancelButton.Height - x.Height) / 2));
        }
        // Checked after drawing with this render's plot and range, so a gesture whose mapping
        // changed is cancelled here.
        ValidatePendingOrderGeometry(plot, minimum, maximum);
        return labels.ToArray();
    }
    /// <summary>
    /// In a top-down pass each label goes at its preferred top or just below the previous one, 3 px
    /// apart. Labels are skipped once their total height would exceed the plot height minus 4. A
    /// bottom-up pass then lifts labels that overflow the bottom.
    /// </summary>
    static WpfRect[] PlacePriceOrderedLabels(WpfRect plot, (double Preferred, double Width, double Height)[] labels)
    {
        var result = Enumerable.Repeat(WpfRect.Empty, labels.Length).ToArray();
        var kept = new List<int>();
        const double gap = 3; double used = 0; double previousBottom = plot.Top + 2;
        for (int index = 0; index < labels.Length; index++)
        {
            var label = labels[index]; double height = label.Height + (kept.Count == 0 ? 0 : gap);
            // A skipped label keeps empty bounds, so no label is drawn and no label hit is
            // possible for it.
            if (label.Width <= 0 || used + height > plot.Height - 4) continue;
            double top = Math.Max(label.Preferred, previousBottom);
            result[index] = new(plot.Left + 3, top, label.Width, label.Height); kept.Add(index); used += height; previousBottom = top + label.Height + gap;
        }
        double limit = plot.Bottom - 2;
        // Walking up from the lowest placed label, each is moved up just enough to stay above the
        // bottom limit and above the label under it.
        for (int keptPosition = kept.Count - 1; keptPosition >= 0; keptPosition--)
        {
            int index = kept[keptPosition]; var rect = result[index]; double top = Math.Min(rect.Top, limit - rect.Height);
            result[index] = new(rect.Left, top, rect.Width, rect.Height); limit = top - gap;
        }
        return result;
    }
    public bool IsPaneDividerDragging => paneDividerDrag is not null;
    public void ResetPaneSizes()
    {
        EndPointerDrag();
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Clearing the weights returns every pane to its default share on the next render.
        paneWeights.Clear();
        ClearChartReadout();
        InvalidateVisual();
    }
    WpfRect ArrangeIndicatorPanes(WpfRect fullPlot)
    {
        // Panes are ordered price, rsi, macd, atr, skipping lower panes no series uses.
        string[] names = new[] { "price" }.Concat(new[] { "rsi", "macd", "atr" }.Where(name => indicatorSeries.Any(series => series.Pane == name))).ToArray();
        paneBounds.Clear();
        paneMinimums.Clear();
        const double minimumLowerHeight = 48, minimumPriceHeight = 110;
        // A 10 px divider sits between adjacent panes.
        double availableSpace = Math.Max(1, fullPlot.Height - PaneDividerHeight * (names.Length - 1));
        double desiredMinimumHeight = minimumPriceHeight + minimumLowerHeight * (names.Length - 1);
        // The minimums (110 px for price, 48 px per lower pane) are scaled down together when
        // space is short, and a note is shown.
        double minimumScale = Math.Min(1, availableSpace / desiredMinimumHeight);
        IndicatorPanelsNeedMoreHeight = names.Length > 1 && minimumScale < 1;
        double[] minimums = names.Select(name => (name == "price" ? minimumPriceHeight : minimumLowerHeight) * minimumScale).ToArray();
        // Default shares are 55% for the price pane and 45% split among the lower panes, or all of
        // it for price alone. Saved weights from divider drags replace them.
        double[] weights = names.Select(name => paneWeights.GetValueOrDefault(name, name == "price" ? (names.Length == 1 ? 1.0 : .55) : .45 / (names.Length - 1))).ToArray();
        double[] heights = new double[names.Length];
        var unfixed = Enumerable.Range(0, names.Length).ToList();
        double remaining = availableSpace;
        // Panes whose share would fall below their minimum are fixed at that minimum, and the rest
        // is split again among the others. For example, 400 px with price and RSI leaves 390 px,
        // split as 214.5 and 175.5.
        while (unfixed.Count > 0)
        {
            double totalWeight = unfixed.Sum(index => weights[index]);
            int[] belowMinimum = unfixed.Where(index => remaining * weights[index] / totalWeight < minimums[index]).ToArray();
            if (belowMinimum.Length == 0)
            {
                foreach (int index in unfixed) heights[index] = remaining * weights[index] / totalWeight;
                break;
            }
            foreach (int index in belowMinimum)
            {
                heights[index] = minimums[index];
                remaining -= heights[index];
                unfixed.Remove(index);
            }
        }
        double top = fullPlot.Top;
        for (int index = 0; index < names.Length; index++)
        {
            // The last pane extends to the plot bottom, so rounding never leaves a gap.
            double height = index == names.Length - 1 ? Math.Max(0, fullPlot.Bottom - top) : heights[index];
            paneBounds[names[index]] = new WpfRect(fullPlot.Left, top, fullPlot.Width, height);
            paneMinimums[names[index]] = minimums[index];
            top += height + PaneDividerHeight;
        }
        return paneBounds["price"];
    }
    ExecutionChartPaneDividerGeometry[] BuildPaneDividers(ChartPaneGeometry[] panes)
    {
        var dividers = new List<ExecutionChartPaneDividerGeometry>();
        for (int index = 0; index + 1 < panes.Length; index++)
        {
            var upper = panes[index]; var lower = panes[index + 1];
            // Each divider covers the gap between two panes and stretches toward the element's
            // right edge, minus 20 px, so it can be grabbed over the price labels too.
            dividers.Add(new(upper.Name, lower.Name,
                new(upper.Bounds.Left, upper.Bounds.Bottom, Math.Max(1, ActualWidth - upper.Bounds.Left - 20), Math.Max(0, lower.Bounds.Top - upper.Bounds.Bottom)),
                paneMinimums[upper.Name], paneMinimums[lower.Name]));
        }
        return dividers.ToArray();
    }
    ExecutionChartPaneDividerGeometry PaneDividerAt(WpfPoint point) => LastRender is { } snapshot
        ? snapshot.Dividers.FirstOrDefault(divider => divider.Bounds.Contains(point))
        : null;
    bool BeginPaneDividerDrag(WpfPoint point, ExecutionChartPaneDividerGeometry divider, bool doubleClick)
    {
        ClearChartReadout();
        if (doubleClick)
        {
            ResetPaneSizes();
            Cursor = System.Windows.Input.Cursors.SizeNS;
            return false;
        }
        var panes = LastRender.Panes.ToArray();
        // The total weight at the start of the drag is kept, so a resize only moves weight between
        // the two panes beside the divider.
        double totalWeight = panes.Sum(pane => paneWeights.GetValueOrDefault(pane.Name, pane.Name == "price" ? .55 : .45 / Math.Max(1, panes.Length - 1)));
        paneDividerDrag = new(divider, panes, totalWeight);
        dragOrigin = point;
        Cursor = System.Windows.Input.Cursors.SizeNS;
        InvalidateVisual();
        return true;
    }
    void MovePaneDivider(WpfPoint point, WpfPoint origin)
    {
        var drag = paneDividerDrag; if (drag is null) return;
        var upper = drag.Panes.Single(pane => pane.Name == drag.Divider.UpperPane);
        var lower = drag.Panes.Single(pane => pane.Name == drag.Divider.LowerPane);
        double coupledHeight = upper.Bounds.Height + lower.Bounds.Height;
        double maximumUpper = Math.Max(drag.Divider.MinimumUpperHeight, coupledHeight - drag.Divider.MinimumLowerHeight);
        // The upper pane follows the pointer, clamped so neither adjacent pane drops below its
        // minimum. Their combined height stays fixed.
        double upperHeight = Math.Clamp(upper.Bounds.Height + point.Y - origin.Y, drag.Divider.MinimumUpperHeight, maximumUpper);
        double totalHeight = drag.Panes.Sum(pane => pane.Bounds.Height);
        foreach (var pane in drag.Panes)
        {
            double height = pane.Name == upper.Name ? upperHeight : pane.Name == lower.Name ? coupledHeight - upperHeight : pane.Bounds.Height;
            // Heights convert back to weights in proportion to the total height. Two 200 px panes
            // in a 400 px total with total weight 1 become 0.5 each. Weights never reach zero.
            paneWeights[pane.Name] = Math.Max(double.Epsilon, height / totalHeight * drag.TotalWeight);
        }
        ClearChartReadout();
    }
    void DrawPaneDividers(System.Windows.Media.DrawingContext dc, ExecutionChartPaneDividerGeometry[] dividers)
    {
        foreach (var divider in dividers)
        {
            // The divider being dragged, or the one under the pointer, is drawn darker and
            // thicker.
            bool highlighted = paneDividerDrag?.Divider.UpperPane == divider.UpperPane
                || mouse is { } pointer && divider.Bounds.Contains(pointer);
            var brush = highlighted ? Color("Studio.Text", Brushes.SlateGray) : Color("Studio.Border", Brushes.Gray);
            double centre = divider.Bounds.Top + divider.Bounds.Height / 2;
            dc.DrawRectangle(Color("Studio.ChartBackground", Brushes.White), null, divider.Bounds);
            dc.DrawLine(new Pen(brush, highlighted ? 1.5 : 1), new(divider.Bounds.Left, centre), new(divider.Bounds.Right, centre));
            double grip = divider.Bounds.Left + divider.Bounds.Width / 2;
            // Three short lines at the centre form a grip mark.
            for (int mark = -1; mark <= 1; mark++) dc.DrawLine(new Pen(brush, 1.2), new(grip - 12, centre + mark * 2), new(grip + 12, centre + mark * 2));
        }
    }
    sealed class ViewState
    {
        /// <summary>
        /// The visible window as a first index and item count into times.
        /// </summary>
        public int First, Count;
        /// <summary>
        /// Null means automatic price scaling; a value pins the range.
        /// </summary>
        public (double Min, double Max)? Price;
        /// <summary>
        /// The time and quote at the start of the window, with the quote's occurrence number, so
        /// the window can be found again after the data changes.
        /// </summary>
        public DateTimeOffset? Anchor;
        public BrokerQuote QuoteAnchor;
        public int QuoteAnchorOccurrence;
        /// <summary>
        /// The zoom level to restore once enough data exists.
        /// </summary>
        public int RequestedCount = 100;
        public bool FollowTail = true;
    }
}

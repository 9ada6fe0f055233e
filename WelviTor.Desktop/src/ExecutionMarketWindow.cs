/*
 * Shows one live market in a WPF window, either as a DOM price ladder or as a chart canvas,
 * depending on the dom flag given at construction. Update stores the account snapshot and the
 * symbol catalogues, and UpdateFeed stores the live feed snapshot and rebuilds the symbol
 * selector. RenderCurrent then turns the shared state into status text and ladder or canvas
 * content. In chart mode it also starts background loads of historical bars, from the Databento
 * history reader for Databento feeds or from the broker session otherwise. Each load is tied to an
 * identity string, a cancellation token and, for broker loads, a generation number, and its result
 * is dropped if any of these went out of date or the window closed. Right-click order menus and
 * pending-order drag gestures capture the account context and selection when they start, and check
 * them again before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed class ExecutionMarketWindow : Window
{
    /// <summary>
    /// Counts tick renders that actually pushed observations to the canvas. It rises only when the
    /// tick key in renderedTicks changes or the canvas timeframe differs, so it shows whether
    /// repeated renders were skipped.
    /// </summary>
    internal int TickDataUpdateCount { get; private set; }
    private readonly ExecutionWorkspace owner;
    private readonly ExecutionQuoteHistory history;
    /// <summary>
    /// True builds the ladder layout and skips all history loading. False builds the chart toolbar
    /// and canvas.
    /// </summary>
    private readonly bool dom;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    public ComboBox SymbolSelector { get; } = new();
    public ComboBox TimeframeSelector { get; } = new();
    public Button IndicatorsButton { get; } = new() { Content = "Indicators…" };
    public ExecutionChartIndicatorsWindow? IndicatorSettingsWindow { get; private set; }
    public string StatusText => status.Text;
    public DataGrid LevelsGrid => ladder.LevelsGrid;
    public ExecutionDomLadderControl DomLadder => ladder;
    public ExecutionQuoteCanvas QuoteCanvas => canvas;
    private readonly ExecutionDomLadderControl ladder = new();
    private readonly ExecutionQuoteCanvas canvas = new();
    /// <summary>
    /// Remembers the chosen symbol for each feed session identity ("Kind|Dataset|SessionId"), so
    /// returning to an earlier session restores its selection. UpdateFeed caps it at 64 entries.
    /// </summary>
    private readonly Dictionary<string, string> selectedSymbols = new(StringComparer.Ordinal);
    /// <summary>
    /// Read once from the owner in the constructor. These symbols are offered as selector
    /// candidates only while they are also in mappedSymbols.
    /// </summary>
    private readonly string[] openingStrategySymbols;
    private readonly string openingPreferredSymbol;
    /// <summary>
    /// Ensures that the first selection UpdateFeed makes is reported to the owner once. Later
    /// automatic selections are not reported.
    /// </summary>
    private bool initialSelectionRemembered;
    private ExecutionSnapshot? snapshot;
    private LiveMarketSnapshot? liveFeed;
    private string? historyGap;
    /// <summary>
    /// Session identity of the feed whose symbols fill the selector. UpdateFeed compares it with
    /// the incoming session to decide whether the selector's current item is still the preference.
    /// </summary>
    private string selectionIdentity = "";
    /// <summary>
    /// Set while UpdateFeed changes ItemsSource and SelectedItem. The SelectionChanged handlers
    /// check it, so those programmatic changes neither re-render midway nor overwrite remembered
    /// symbols.
    /// </summary>
    private bool updatingSelectors;
    /// <summary>
    /// Symbols that may be traded. It is the owner's mapped symbols plus the connection's
    /// instruments, rebuilt on every Update call.
    /// </summary>
    private HashSet<string> mappedSymbols = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each symbol to one instrument for ladder display. Symbols listed more than once in a
    /// source are left out rather than picked arbitrarily.
    /// </summary>
    private Dictionary<string, ExecutionInstrument> displayCatalogue = new(StringComparer.Ordinal);
    /// <summary>
    /// Key of the last tick render. OnPreferences sets it to null to force a redraw.
    /// </summary>
    private (string Symbol, long Revision, bool Connected)? renderedTicks;
    private TextBlock heading = null!;
    /// <summary>
    /// Observation time supplied by the caller rather than the wall clock. Quote checks, freshness,
    /// bar cut-offs and the refresh throttles all compare against it.
    /// </summary>
    private DateTimeOffset now;
    /// <summary>
    /// Databento history load state. It is reset whenever databentoHistoryIdentity changes, and
    /// databentoHistoryAttempted stops repeat loads for the same identity until Refresh history is
    /// chosen or a load is cancelled mid-flight.
    /// </summary>
    private CancellationTokenSource? databentoHistoryCancellation;
    private string databentoHistoryIdentity = "";
    private DatabentoMinuteHistory? databentoHistory;
    private bool databentoHistoryAttempted;
    /// <summary>
    /// The whole tuple is compared with the next candle state, and a rebuild is skipped when
    /// nothing in it changed.
    /// </summary>
    private (
        string Identity,
        long Revision,
        DatabentoMinuteHistory? History,
        ExecutionChartTimeframe Timeframe,
        int BarCount,
        string Currency,
        bool Connected)? renderedCandles;
    private BrokerHistoricalBars? renderedDatabentoBars;
    /// <summary>
    /// Together with nextCandleTransition, forces a candle rebuild when time passes the end of the
    /// earliest still-open bar, or when now moves backwards.
    /// </summary>
    private DateTimeOffset candlesRenderedAt;
    private DateTimeOffset nextCandleTransition = DateTimeOffset.MaxValue;
    private string? databentoHistoryError;
    /// <summary>
    /// Optional injected reader. When it is null, ReadDatabentoHistoryAsync falls back to the
    /// owner's reader.
    /// </summary>
    private readonly Func<string, LiveSymbolMapping, string, CancellationToken, Task<DatabentoMinuteHistory>>? historyReader;
    private readonly TextBlock historyStatus = new();
    private string pendingOrderSummary = "";
    private CancellationTokenSource? historyCancellation;
    private ExecutionSession? brokerHistorySession;
    private BrokerHistoricalBars? brokerBars;
    private string brokerHistoryIdentity = "";
    /// <summary>
    /// Incremented by each CancelHistoryRequest call. A broker result whose captured generation
    /// differs is ignored.
    /// </summary>
    private long brokerHistoryGeneration;
    /// <summary>
    /// Throttle for broker reloads, set to 15 seconds after a successful capture.
    /// </summary>
    private DateTimeOffset nextBrokerHistoryRefresh;
    private bool brokerHistoryFailed;
    private bool marketWindowClosed;
    /// <summary>
    /// Holds the captured context for each accepted pending-order gesture. The entry is added in
    /// BeginPendingOrderAction and removed on completion or cancellation.
    /// </summary>
    private readonly Dictionary<ExecutionPendingOrderGesture, PendingOrderOrigin> pendingOrderOrigins = new();
    /// <summary>
    /// Caps the number of displayed Databento bars, with 300 used when nothing valid is selected.
    /// It is shown only for Databento minute and hour timeframes.
    /// </summary>
    public ComboBox HistoryBarCountSelector { get; } = new()
    {
        ItemsSource = new[] { 100, 300, 500 },
        SelectedItem = 300,
        MinWidth = 75,
        Margin = new Thickness(10, 0, 0, 10),
        ToolTip = "Maximum displayed bars; Databento backfill covers up to seven calendar days"
    };
    internal int CandleDataUpdateCount { get; private set; }
    public Button RefreshHistoryButton { get; } = new() { IsEnabled = false };
    /// <summary>
    /// Latest background history load, exposed so callers can await it. It is replaced with each
    /// new load.
    /// </summary>
    public Task HistoryTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Shared by the Databento and broker loaders. Cancelling either loader clears it.
    /// </summary>
    public bool IsHistoryLoading { get; private set; }
    public string HistoryStatusText => historyStatus.Text;
    public string PendingOrderSummary => pendingOrderSummary;
    public BrokerHistoricalBars? BrokerHistory
    {
        get
        {
            // Returns a copy whose Bars array comes from ToArray, so changing the returned array
            // does not touch the stored bars.
            var bars = brokerBars;
            return bars is null ? null : bars with { Bars = bars.Bars.ToArray() };
        }
    }

    /// <summary>
    /// A load in progress takes precedence over a failure when choosing the empty-chart message.
    /// </summary>
    private string HistoryEmptyMessage => IsHistoryLoading
        ? "Loading broker historical bars…"
        : brokerHistoryFailed
            ? "Broker history is unavailable. Review the chart status and choose Refresh history."
            : "No broker historical bars are available for this selection.";

    /// <summary>
    /// Convenience overload that uses the owner window's selected workspace.
    /// </summary>
    public ExecutionMarketWindow(MainWindow owner, ExecutionQuoteHistory history, bool dom) : this(owner.SelectedExecutionWorkspace, history, dom) { }

    public ExecutionMarketWindow(
        ExecutionWorkspace owner,
        ExecutionQuoteHistory history,
        bool dom,
        Func<string, LiveSymbolMapping, string, CancellationToken, Task<DatabentoMinuteHistory>>? historyReader = null)
    {
        this.historyReader = historyReader;
        this.owner = owner;
        this.history = history;
        this.dom = dom;
        ExecutionChartRendering.Install(this);
        // Ends any pointer drag and pending-order gesture when focus leaves. Without this, a drag
        // started here could complete after the user moved to another window.
        Deactivated += (_, _) =>
        {
            canvas.EndPointerDrag();
            ladder.CancelPendingOrderGesture();
        };
        (openingStrategySymbols, openingPreferredSymbol) = owner.ExecutionMarketOpeningSelection();
        Width = dom ? 540 : 1120;
        Height = dom ? 700 : 690;
        MinWidth = dom ? 460 : 580;
        MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centers the window over the owner, and Math.Max(0, …) pins it to the owner's left and
        // top edges when it is larger. Example: owner width 1000 and chart width 1120 give (1000 −
        // 1120) / 2 = −60, clamped to 0, so Left equals the owner's Left.
        Left = owner.OwnerWindow.Left + Math.Max(0, (owner.OwnerWindow.ActualWidth - Width) / 2);
        Top = owner.OwnerWindow.Top + Math.Max(0, (owner.OwnerWindow.ActualHeight - Height) / 2);
        if (dom) Loaded += (_, _) => ExecutionDomWindowPlacement.FillWorkingHeight(this);
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, dom ? "ExecutionDomWindow" : "ExecutionQuoteWindow");
        var page = new Grid { Margin = new Thickness(20) };
        // Four rows: heading, toolbar, status, and a star row that fills the rest with the ladder
        // or canvas.
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star) })
            page.RowDefinitions.Add(new RowDefinition { Height = height });
        heading = new TextBlock { FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) };
        Add(heading, 0, page);
        var toolbar = new WrapPanel();
        SymbolSelector.MinWidth = 180;
        SymbolSelector.Margin = new Thickness(0, 0, 10, 10);
        IntegrationControls.Identify(SymbolSelector, "ExecutionMarketSymbol");
        toolbar.Children.Add(SymbolSelector);
        TimeframeSelector.ItemsSource = ExecutionQuoteBars.Choices;
        TimeframeSelector.DisplayMemberPath = nameof(ExecutionChartTimeframeChoice.Label);
        TimeframeSelector.SelectedValuePath = nameof(ExecutionChartTimeframeChoice.Value);
        // Starts on bid/ask ticks. In DOM mode the selector is not shown but keeps this value, so
        // RenderCurrent and the origin checks still read a timeframe.
        TimeframeSelector.SelectedValue = ExecutionChartTimeframe.BidAskTicks;
        TimeframeSelector.MinWidth = 140;
        TimeframeSelector.Margin = new Thickness(0, 0, 10, 10);
        IntegrationControls.Identify(TimeframeSelector, "ExecutionChartTimeframe");
        // Chart-only toolbar. The DOM window shows only the symbol selector.
        if (!dom)
        {
            toolbar.Children.Add(TimeframeSelector);
            IndicatorsButton.Margin = new Thickness(0, 0, 10, 10);
            IntegrationControls.Identify(IndicatorsButton, "ExecutionChartIndicators");
            ToolTipService.SetShowOnDisabled(IndicatorsButton, true);
            IndicatorsButton.Click += (_, _) => OpenIndicatorSettings();
            toolbar.Children.Add(IndicatorsButton);
            Button auto = new() { Content = "Auto price", ToolTip = "Restore automatic price scale; keep the time range", Margin = new Thickness(0, 0, 10, 10) };
            IntegrationControls.Identify(auto, "ExecutionChartAutoPrice");
            auto.Click += (_, _) => canvas.ResetPriceScale();
            toolbar.Children.Add(auto);
            Button reset = new() { Content = "Reset view", ToolTip = "Follow latest observations, restore automatic price scale and reset pane sizes", Margin = new Thickness(0, 0, 0, 10) };
            IntegrationControls.Identify(reset, "ExecutionChartReset");
            reset.Click += (_, _) => canvas.ResetView();
            toolbar.Children.Add(reset);
            RefreshHistoryButton.Content = "Refresh history";
            RefreshHistoryButton.Margin = new Thickness(10, 0, 0, 10);
            RefreshHistoryButton.ToolTip = "Read the latest historical bars from this connected broker";
            IntegrationControls.Identify(RefreshHistoryButton, "ExecutionChartRefreshHistory");
            RefreshHistoryButton.Click += (_, _) => RefreshBrokerHistory();
            toolbar.Children.Add(RefreshHistoryButton);
            // Stays collapsed until RenderDatabentoBars shows it for a Databento minute or hour
            // timeframe.
            HistoryBarCountSelector.Visibility = Visibility.Collapsed;
            IntegrationControls.Identify(HistoryBarCountSelector, "ExecutionChartHistoryBarCount");
            HistoryBarCountSelector.SelectionChanged += (_, _) => { if (!updatingSelectors) RenderCurrent(); };
            toolbar.Children.Add(HistoryBarCountSelector);
        }
        Add(toolbar, 1, page);
        status.Margin = new Thickness(0, 0, 0, 6);
        var statusPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        statusPanel.Children.Add(status);
        if (!dom)
        {
            historyStatus.TextWrapping = TextWrapping.Wrap;
            IntegrationControls.Identify(historyStatus, "ExecutionChartHistoryStatus");
            statusPanel.Children.Add(historyStatus);
        }
        Add(statusPanel, 2, page);
        if (dom) Add(ladder, 3, page);
        else Add(canvas, 3, page);
        Content = page;
        // Runs before any feed has arrived, so the title names the broker as the source until
        // UpdateFeed sets liveFeed.
        RefreshTabIdentity();
        // A user pick is stored for the current session identity and reported to the owner.
        // Changes made by UpdateFeed are skipped through updatingSelectors.
        SymbolSelector.SelectionChanged += (_, _) =>
        {
            if (updatingSelectors) return;
            if (SymbolSelector.SelectedItem is string selected)
            {
                selectedSymbols[selectionIdentity] = selected;
                owner.RememberExecutionMarketSymbol(selected);
            }
            RenderCurrent();
        };
        TimeframeSelector.SelectionChanged += (_, _) => { if (!updatingSelectors) RenderCurrent(); };
        InitializePriceOrderMenus();
        InitializePendingOrderActions();
        // Owner events are unsubscribed in Closed, so the owner stops calling into a closed
        // window.
        owner.ThemeChanged += ApplyTheme;
        owner.DisplayPreferencesChanged += OnPreferences;
        owner.TabNameChanged += RefreshTabIdentity;
        // RenderCurrent returns early while the window is minimized, so restoring it triggers a
        // catch-up render.
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) RenderCurrent(); };
        Closed += (_, _) =>
        {
            CloseHistory();
            owner.ThemeChanged -= ApplyTheme;
            owner.DisplayPreferencesChanged -= OnPreferences;
            owner.TabNameChanged -= RefreshTabIdentity;
        };
    }

    /// <summary>
    /// Builds the title and heading from the dom flag, the feed kind and the timeframe. A missing
    /// timeframe value counts as a candle timeframe. Example: chart mode, Minute5 and a Databento
    /// feed give "Live chart · Databento trade bars".
    /// </summary>
    private void RefreshTabIdentity()
    {
        var source = liveFeed?.Kind == LiveMarketSourceKind.Databento ? "Databento" : "broker";
        var specificChartTimeframe = !dom && (TimeframeSelector.SelectedValue is not ExecutionChartTimeframe specificTimeframe || specificTimeframe != ExecutionChartTimeframe.BidAskTicks);
        var surface = !dom
            ? specificChartTimeframe
                ? liveFeed?.Kind == LiveMarketSourceKind.Databento ? "Live chart · Databento trade bars" : "Live chart · broker historical bars"
                : $"Live chart · {source} bid / ask ticks"
            : $"DOM · {source} price ladder";
        Title = $"{owner.TabName} · {surface} — WelviTorer Studio";
        heading.Text = surface;
    }

    /// <summary>
    /// Clears both render keys, which do not include preferences, so the next RenderCurrent
    /// rebuilds ticks and candles under the new preferences even if the data is unchanged.
    /// </summary>
    private void OnPreferences(StudioPreferences preferences)
    {
        renderedTicks = null;
        renderedCandles = null;
        RenderCurrent();
    }

    private void ApplyTheme(StudioThemeMode mode)
    {
        StudioTheme.Apply(this, mode);
        canvas.InvalidateVisual();
        ladder.InvalidateVisual();
    }

    /// <summary>
    /// Stores the account snapshot and rebuilds the symbol sets. It renders only when render is
    /// true and a feed has already arrived, because RenderCurrent needs liveFeed.
    /// </summary>
    public void Update(ExecutionSnapshot? value, DateTimeOffset observedNow, bool render = true)
    {
        snapshot = value;
        now = observedNow;
        mappedSymbols = owner.ExecutionMarketMappedSymbols();
        mappedSymbols.UnionWith((value?.Connection?.Instruments ?? []).Select(x => x.Symbol));
        // Symbols that occur more than once in the owner catalogue are dropped. Example: ES twice
        // and NQ once leaves only NQ.
        displayCatalogue = owner.ExecutionMarketDisplayCatalogue()
            .GroupBy(i => i.Symbol, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
        // Connection instruments unique within the connection then replace or add entries with
        // verified prices, so a connection that lists ES once restores ES.
        foreach (var group in (value?.Connection?.Instruments ?? [])
            .GroupBy(i => i.Symbol, StringComparer.Ordinal)
            .Where(g => g.Count() == 1))
            displayCatalogue[group.Key] = value!.WithVerifiedPrices(group.Single());
        if (render && liveFeed is not null) RenderCurrent();
    }

    /// <summary>
    /// Stores the live feed, rebuilds the selector's symbol list, chooses a selection, and then
    /// renders.
    /// </summary>
    public void UpdateFeed(LiveMarketSnapshot value, DateTimeOffset observedNow, string? gap = null)
    {
        liveFeed = value;
        now = observedNow;
        historyGap = gap;
        var sessionIdentity = $"{value.Kind}|{value.Dataset}|{value.SessionId}";
        // With no subscription, a connected-broker feed takes its symbols from the snapshot's
        // required and applied quote symbols. Other feed kinds contribute none.
        var feedSymbols = value.Subscription?.Symbols.Select(x => x.Symbol)
            ?? (value.Kind != LiveMarketSourceKind.ConnectedBroker ? [] :
                (snapshot?.RequiredQuoteSymbols ?? [])
                .Concat(snapshot?.AppliedQuoteSymbols ?? [])
                .Concat(snapshot?.Connection is { } connection ? ExecutionProtocol.AppliedQuoteSymbols(connection) : []));
        // Within the same session the selector's current item is kept. On a new session the symbol
        // remembered for that session is used.
        var preferred = sessionIdentity == selectionIdentity
            ? SymbolSelector.SelectedItem as string
            : selectedSymbols.GetValueOrDefault(sessionIdentity);
        var executable = mappedSymbols;
        // Opening strategy symbols and the preferred symbol join the list only if they can be
        // traded.
        IEnumerable<string> candidates = openingStrategySymbols.Where(executable.Contains);
        if (preferred is not null && executable.Contains(preferred)) candidates = candidates.Append(preferred);
        var symbols = feedSymbols.Concat(value.Quotes.Select(q => q.Source.Symbol)).Concat(candidates)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // The opening fallback is applied after the list is built, so it is selected only if
        // already present. Example: with list [ES, NQ], fallback NQ selects NQ, while fallback CL
        // falls back to ES, the first item.
        preferred ??= openingPreferredSymbol;
        selectionIdentity = sessionIdentity;
        updatingSelectors = true;
        try
        {
            // ItemsSource is reassigned only when the list differs, so unchanged lists keep the
            // control's existing items.
            if (!SymbolSelector.Items.Cast<string>().SequenceEqual(symbols)) SymbolSelector.ItemsSource = symbols;
            SymbolSelector.SelectedItem = preferred is not null && symbols.Contains(preferred, StringComparer.Ordinal)
                ? preferred
                : symbols.FirstOrDefault();
            if (SymbolSelector.SelectedItem is string current)
            {
                selectedSymbols[sessionIdentity] = current;
                if (!initialSelectionRemembered)
                {
                    owner.RememberExecutionMarketSymbol(current);
                    initialSelectionRemembered = true;
                }
            }
            // Removes one key, the first enumerated, once the map exceeds 64 entries. At most one
            // entry is added per call, so this keeps it at 64.
            if (selectedSymbols.Count > 64) selectedSymbols.Remove(selectedSymbols.Keys.First());
        }
        finally
        {
            updatingSelectors = false;
        }
        RefreshTabIdentity();
        RenderCurrent();
    }

    /// <summary>
    /// Recomputes the window's whole display from snapshot, liveFeed, the selectors and now.
    /// Pending-order gestures are validated first, even when nothing is drawn afterwards.
    /// </summary>
    private void RenderCurrent()
    {
        ValidatePendingOrderActions();
        if (liveFeed is not { } feed || WindowState == WindowState.Minimized) return;
        RefreshTabIdentity();
        var symbol = SymbolSelector.SelectedItem as string;
        var quotesForSymbol = feed.Quotes.Where(q => q.Source.Symbol == symbol).ToArray();
        // A quote is used only when exactly one quote exists for the symbol. It must come from the
        // current session, have a positive bid and an ask at or above the bid, and carry times not
        // after now. Example: bid 100.25 with ask 100.00 is rejected, but observed still feeds the
        // freshness check and the status text.
        var observed = quotesForSymbol.Length == 1 ? quotesForSymbol[0] : null;
        var quote = observed is not null && observed.Source.SessionId == feed.SessionId &&
                    observed.Bid > 0m &&
                    observed.Ask >= observed.Bid && observed.ObservedUtc <= now && observed.ReceivedUtc <= now ? observed : null;
        var isLive = feed.State == LiveMarketState.Streaming;
        var sourceName = feed.Kind == LiveMarketSourceKind.Databento
            ? $"Databento · {feed.Dataset} · {feed.Schema}"
            : "Connected broker feed";
        var instrument = snapshot?.Connection?.Instruments.SingleOrDefault(i => i.Symbol == symbol);
        if (instrument is not null)
            instrument = snapshot!.WithVerifiedPrices(instrument);
        // Currency is taken from the quote, then the subscription mapping, then the instrument,
        // then the connection, and finally an empty string.
        var currency = quote?.Source.Currency ??
            feed.Subscription?.Symbols.SingleOrDefault(m => m.Symbol == symbol)?.Currency ??
            instrument?.Currency ?? snapshot?.Connection?.Currency ?? "";
        var freshness = ExecutionQuoteFreshnessPresentation.Assess(feed, observed, now, owner.ExecutionQuoteMaximumAgeFor(snapshot));
        // Bid/ask are shown on the ladder, and tick observations on the chart, only for Streaming
        // or Stale feeds. Other states blank them.
        var orderAllowed = isLive || feed.State == LiveMarketState.Stale;
        // The last quote is marked as such only when a valid quote exists and the feed is not
        // streaming.
        var showLastQuote = quote is not null && !isLive;
        var quoteText = quote is null
            ? ""
            : isLive
                ? freshness.StateText
                : "Feed unavailable · last observed price · STALE";
        // Status text depends first on a Stale feed, then on Streaming, split by several quotes,
        // no quote, or one quote. Any other state reports that no current feed quote exists.
        status.Text = feed.State == LiveMarketState.Stale
            ? $"{sourceName} · read unavailable · {(quote is null
                ? "waiting for broker observations."
                : $"last observed {owner.FormatDisplayTime(quote.ObservedUtc)} · STALE. Trading is paused.")}"
            : isLive
                ? quotesForSymbol.Length > 1
                    ? $"{sourceName} · multiple quotes supplied for this symbol; waiting for one authoritative quote."
                    : observed is null
                    ? feed.Kind == LiveMarketSourceKind.ConnectedBroker
                        ? "No broker quote supplied for this symbol. Review the applied instruments and price access, or select an independent feed in Data."
                        : $"{sourceName} · waiting for an authoritative quote for this symbol."
                    : $"{sourceName} · {currency} · {owner.FormatDisplayTime(observed.ObservedUtc)} · {freshness.Text}"
                : $"{feed.State} · {sourceName} · no current feed quote. Explore imported history from Data > Open chart.";
        status.ToolTip = $"{(feed.Kind == LiveMarketSourceKind.Databento
            ? "Source age uses provider receive time (ts_recv), not exchange event time. Received age measures local receipt."
            : feed.Schema == "broker-display"
                ? "Quotes refresh independently of account reads. Source age retains broker time (Saxo LastUpdated) or the older IBKR bid/ask update. Quote received measures local receipt; it does not refresh account evidence."
                : "Source age uses the broker's original price timestamp (Saxo LastUpdated). Account refreshed measures the completed account capture; a recent capture does not make an old source price fresh.")} Quote age alone does not block trading: an illiquid symbol may retain the same price. Delayed-data warnings remain. UTC interval boundaries are independent of display timezone.";
        // Broker feeds get an extra line describing the owner's market data session when one
        // exists.
        if (feed.Kind == LiveMarketSourceKind.ConnectedBroker && owner.SaxoMarketDataSession is { } saxoSession)
            status.Text += "\n" + saxoSession.Description;
        if (feed.State == LiveMarketState.Stale && !string.IsNullOrWhiteSpace(feed.Diagnostic))
            status.ToolTip = $"{status.ToolTip}\n{feed.Diagnostic}";
        if (historyGap is not null) status.Text += "\n" + historyGap;
        // A Connected state has not reached Reconciled or Armed, which OpenPriceOrderMenu
        // requires, hence the paused line.
        if (isLive && snapshot?.State == ExecutionState.Connected) status.Text += "\nTrading is paused; market observations remain available.";
        // Combines the session identity and the symbol. The ladder and canvas receive it with
        // their data.
        var levelIdentity = selectionIdentity + "|" + symbol;
        var pendingOrders = ExecutionPendingOrderMarkers.Project(snapshot, symbol, now);
        // DOM mode ends here, so no history loading starts for the ladder.
        if (dom)
        {
            var chartInstrument = ExecutionDisplayInstrument.ResolveGrid(
                feed,
                observed?.Source,
                symbol is null ? null : displayCatalogue.GetValueOrDefault(symbol));
            ladder.SetQuote(levelIdentity, chartInstrument, orderAllowed ? quote?.Bid : null, orderAllowed ? quote?.Ask : null, orderAllowed ? quote?.BidSize : null, orderAllowed ? quote?.AskSize : null,
                showLastQuote, quoteText);
            ladder.SetPendingOrders(pendingOrders);
            return;
        }
        ExecutionChartTimeframe timeframe = TimeframeSelector.SelectedValue is ExecutionChartTimeframe selectedTimeframe
            ? selectedTimeframe
            : ExecutionChartTimeframe.BidAskTicks;
        canvas.SetPendingOrders(pendingOrders);
        canvas.SetPriceInstrument(instrument);
        // Lists one line per broker-confirmed pending order. It is exposed through
        // PendingOrderSummary and the canvas's automation ItemStatus.
        pendingOrderSummary = pendingOrders.Length == 0
            ? ""
            : $"Broker-confirmed pending orders · {string.Join("\n", pendingOrders.Select(order => $"{ExecutionDomLadderModel.FormatPrice(instrument, order.Price)} · {order.DisplayText}"))}";
        AutomationProperties.SetItemStatus(canvas, pendingOrderSummary);
        // The tick view still starts minute history in the background. Databento loads with load =
        // true, and broker loads request Minute1 with prefetch, which skips reloading once bars
        // exist. Switching later to Minute1 keeps the same broker identity and its bars.
        if (timeframe == ExecutionChartTimeframe.BidAskTicks)
        {
            HistoryBarCountSelector.Visibility = Visibility.Collapsed;
            if (feed.Kind == LiveMarketSourceKind.Databento)
            {
                SuspendBrokerHistory();
                PrepareDatabentoHistory(feed, symbol, true);
            }
            else
            {
                CancelDatabentoHistory();
                PrepareBrokerHistory(symbol, ExecutionChartTimeframe.Minute1, true);
            }
            historyStatus.Text = feed.Schema == "broker-display"
                ? "Bid / ask updates · local receipt time · display refresh up to 30 times/second as quotes arrive. Broker streaming quotes follow the subscribed rate. Choose a candle timeframe for indicators."
                : "Bid / ask ticks use observations captured from the selected live feed. Choose a candle timeframe to use indicators.";
            if (IsHistoryLoading) historyStatus.Text += " Minute history is loading in the background…";
            RefreshHistoryButton.IsEnabled = false;
            // The tick key is the selection, currency, the history revision for the symbol (−1
            // with no symbol) and orderAllowed. A change in any of them, or a canvas on another
            // timeframe, redraws the ticks.
            var tickIdentity = (Identity: levelIdentity + "|" + currency, Revision: symbol is null ? -1L : history.RevisionForFeedSymbol(symbol), orderAllowed);
            if (renderedTicks != tickIdentity || canvas.Timeframe != timeframe)
            {
                var observations = symbol is not null && orderAllowed ? history.ForFeedSymbol(symbol) : [];
                // Broker-display quotes are plotted at local receipt time and others at observed
                // time. A missing IsTrading is passed as false.
                canvas.SetObservations(
                    levelIdentity,
                    observations.Select(q => new BrokerQuote(q.Source.Symbol, q.Bid, q.Ask, q.Source.Schema == "broker-display" ? q.ReceivedUtc : q.ObservedUtc, q.IsDelayed, q.IsTrading ?? false)).ToArray(),
                    timeframe,
                    now,
                    value => owner.FormatDisplayTime(value),
                    currency);
                renderedTicks = tickIdentity;
                TickDataUpdateCount++;
            }
            UpdateIndicatorButton();
            return;
        }
        // Databento candles combine captured trades with fetched history, and broker history for
        // this selection is dropped.
        if (feed.Kind == LiveMarketSourceKind.Databento)
        {
            SuspendBrokerHistory();
            RenderDatabentoBars(feed, symbol, timeframe, levelIdentity, currency, isLive);
            UpdateIndicatorButton();
            return;
        }
        CancelDatabentoHistory();
        HistoryBarCountSelector.Visibility = Visibility.Collapsed;
        // A broker candle timeframe keys the load by its own period, so a change of timeframe
        // starts a new load.
        PrepareBrokerHistory(symbol, timeframe);
        canvas.SetBrokerBars(
            "broker-history|" + brokerHistoryIdentity,
            brokerBars,
            timeframe,
            now,
            value => owner.FormatDisplayTime(value),
            instrument?.Currency ?? currency,
            HistoryEmptyMessage,
            brokerHistoryFailed);
        UpdateIndicatorButton();
    }

    /// <summary>
    /// Shows the indicator count and enables the button for every timeframe except bid/ask ticks.
    /// The canvas keeps its indicators while the button is disabled.
    /// </summary>
    private void UpdateIndicatorButton()
    {
        var count = canvas.IndicatorSpecifications.Length;
        IndicatorsButton.Content = count == 0 ? "Indicators…" : $"Indicators ({count})…";
        IndicatorsButton.IsEnabled = TimeframeSelector.SelectedValue is not ExecutionChartTimeframe timeframe ||
                                    timeframe != ExecutionChartTimeframe.BidAskTicks;
        IndicatorsButton.ToolTip = IndicatorsButton.IsEnabled
            ? canvas.IndicatorStatusText
            : "Choose a candle timeframe to use indicators. Existing settings are retained for this chart.";
    }

    /// <summary>
    /// Opens the settings dialog modally. Because IndicatorSettingsWindow stays set while it is
    /// open, a second request activates it instead, and the finally clears the property even if the
    /// dialog throws.
    /// </summary>
    private void OpenIndicatorSettings()
    {
        if (dom || !IndicatorsButton.IsEnabled) return;
        if (IndicatorSettingsWindow is { } existing)
        {
            existing.Activate();
            return;
        }
        // The callback applies the chosen specifications to the canvas and refreshes the button
        // label.
        var window = new ExecutionChartIndicatorsWindow(this, canvas.IndicatorSpecifications, specifications =>
        {
            canvas.SetIndicators(specifications);
            UpdateIndicatorButton();
        });
        IndicatorSettingsWindow = window;
        try { window.ShowDialog(); }
        finally { IndicatorSettingsWindow = null; }
    }

    /// <summary>
    /// Keys Databento history to session, dataset, provider symbol and symbol. It returns the
    /// mapping and key for RenderDatabentoBars.
    /// </summary>
    private (LiveSymbolMapping? Mapping, string Identity) PrepareDatabentoHistory(LiveMarketSnapshot feed, string? symbol, bool load)
    {
        var mapping = feed.Subscription?.Symbols.SingleOrDefault(s => s.Symbol == symbol);
        var identity = $"{feed.SessionId}|{feed.Dataset}|{mapping?.ProviderSymbol}|{symbol}";
        // A new key cancels any load and clears the cached history, the error and the attempt
        // flag.
        if (identity != databentoHistoryIdentity)
        {
            CancelDatabentoHistory();
            databentoHistoryIdentity = identity;
            databentoHistory = null;
            databentoHistoryAttempted = false;
            databentoHistoryError = null;
        }
        // Leaving Streaming cancels a load in flight.
        if (feed.State != LiveMarketState.Streaming) CancelDatabentoHistory();
        // A load starts only when asked, when the symbol has a subscription mapping, when the feed
        // is streaming, and when no attempt was made for this key.
        if (load && mapping is not null && feed.State == LiveMarketState.Streaming && !databentoHistoryAttempted)
        {
            databentoHistoryAttempted = true;
            databentoHistoryCancellation = new CancellationTokenSource();
            IsHistoryLoading = true;
            HistoryTask = ReadDatabentoHistoryAsync(feed.Dataset, mapping, feed.SessionId, identity, databentoHistoryCancellation.Token);
        }
        return (mapping, identity);
    }

    private void RenderDatabentoBars(
        LiveMarketSnapshot feed, string? symbol, ExecutionChartTimeframe timeframe,
        string identity, string currency, bool connected)
    {
        // Only minute and hour timeframes fetch Databento history. Daily and longer timeframes
        // show captured trade bars alone.
        var databento = timeframe is ExecutionChartTimeframe.Minute1 or ExecutionChartTimeframe.Minute5 or ExecutionChartTimeframe.Minute15 or
            ExecutionChartTimeframe.Minute30 or ExecutionChartTimeframe.Hour1;
        var (mapping, historyIdentity) = PrepareDatabentoHistory(feed, symbol, databento);
        HistoryBarCountSelector.Visibility = databento ? Visibility.Visible : Visibility.Collapsed;
        // Refresh needs a fetchable timeframe, a connected (streaming) feed, a mapping and no load
        // in progress.
        RefreshHistoryButton.IsEnabled = databento && connected && mapping is not null && !IsHistoryLoading;
        var candleIdentity = identity + "|" + historyIdentity;
        var revision = history.Trades.RevisionForSymbol(symbol ?? "")+0L;
        // Item5 is the bar cap, with 300 used when the selector holds no int.
        var candleState = (candleIdentity, revision, databentoHistory, timeframe,
            HistoryBarCountSelector.SelectedItem is int barCount ? barCount : 300, currency, connected);
        // Rebuilds when the state tuple changed, when the canvas is not showing feed trade bars or
        // is on another timeframe, when now reached the next bar end, or when now went backwards.
        if (renderedCandles != candleState || !canvas.IsFeedTradeHistory || canvas.Timeframe != timeframe ||
            now >= nextCandleTransition || now < candlesRenderedAt)
        {
            // Captured trades are read as one-minute bars and merged with the fetched history at
            // the chosen timeframe and bar cap.
            var captured = history.Trades.Bars(symbol ?? "", ExecutionChartTimeframe.Minute1, now);
            renderedDatabentoBars = ExecutionDatabentoChartBars.Merge(captured, databentoHistory, timeframe, candleState.Item5, now);
            // Sets the next rebuild time to the earliest bar end after now, or MaxValue if none.
            // Example: with now 10:02:30 and bars ending 10:03 and 10:05, the next rebuild is due
            // at 10:03.
            nextCandleTransition = renderedDatabentoBars.Bars.Select(b => b.EndUtc)
                .Concat(captured.Bars.Select(b => b.EndUtc)).Where(end => end > now)
                .DefaultIfEmpty(DateTimeOffset.MaxValue).Min();
            canvas.SetFeedBars(identity, renderedDatabentoBars, timeframe, now, value => owner.FormatDisplayTime(value), currency, !connected);
            renderedCandles = candleState;
            candlesRenderedAt = now;
            CandleDataUpdateCount++;
        }
        // Set by the block above on the first pass, because renderedCandles starts null and so
        // differs from any state.
        var bars = renderedDatabentoBars!;
        // The status suffix shows a load in progress first, then an error, then the history
        // coverage, and otherwise captured-only bars.
        historyStatus.Text = $"Databento trade OHLCV · {bars.Bars.Length} bars · " +
            (IsHistoryLoading ? "loading up to seven days of historical minute bars in the background…" :
             databentoHistoryError
             ?? (databentoHistory is { } h
                ? $"historical coverage through {owner.FormatDisplayTime(h.EndUtc)}; newer bars use captured trades. Gaps remain missing."
                : "captured since feed connection; first and current intervals may be partial."));
    }

    /// <summary>
    /// Task.Yield lets PrepareDatabentoHistory store HistoryTask before the read begins.
    /// ConfigureAwait(true) resumes on the captured context that the window state is read from.
    /// </summary>
    private async Task ReadDatabentoHistoryAsync(
        string dataset, LiveSymbolMapping mapping, string sessionId, string identity, CancellationToken token)
    {
        await Task.Yield();
        try
        {
            var value = await (historyReader?.Invoke(dataset, mapping, sessionId, token)
                ?? owner.ReadDatabentoChartHistoryAsync(dataset, mapping, sessionId, token)).ConfigureAwait(true);
            if (!Current(token, identity)) return;
            // A response for another dataset or symbol is turned into an ExecutionException. The
            // catch below stores it as the error while captured bars remain.
            if (value.Dataset != dataset || value.ProviderSymbol != mapping.ProviderSymbol || value.Symbol != mapping.Symbol)
                throw new ExecutionException("HistoryUnavailable", "Databento history did not match the selected feed symbol.");
            databentoHistory = value;
            databentoHistoryError = null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            if (Current(token, identity))
                databentoHistoryError = (e is ExecutionException ? e.Message : "Historical bars are unavailable. Use Refresh history to retry.") +
                    " Captured live bars continue.";
        }
        finally
        {
            // Only a current load clears the shared loading flag and re-renders. A superseded load
            // leaves both to the request that replaced it.
            if (Current(token, identity))
            {
                IsHistoryLoading = false;
                RenderCurrent();
            }
        }
    }

    /// <summary>
    /// Cancelling mid-load resets the attempt flag, so a later render with the same key may start
    /// again. A finished load keeps the flag set and is not reloaded.
    /// </summary>
    private void CancelDatabentoHistory()
    {
        var old = databentoHistoryCancellation;
        if (old is null) return;
        if (IsHistoryLoading) databentoHistoryAttempted = false;
        databentoHistoryCancellation = null;
        old.Cancel();
        old.Dispose();
        IsHistoryLoading = false;
    }

    /// <summary>
    /// Maps chart timeframes to broker periods. BidAskTicks or any other value throws
    /// ArgumentOutOfRangeException, and RenderCurrent routes the tick view through Minute1.
    /// </summary>
    internal static BrokerChartPeriod HistoryPeriod(ExecutionChartTimeframe timeframe) => timeframe switch
    {
        ExecutionChartTimeframe.Minute1 => BrokerChartPeriod.Minute1,
        ExecutionChartTimeframe.Minute5 => BrokerChartPeriod.Minute5,
        ExecutionChartTimeframe.Minute15 => BrokerChartPeriod.Minute15,
        ExecutionChartTimeframe.Minute30 => BrokerChartPeriod.Minute30,
        ExecutionChartTimeframe.Hour1 => BrokerChartPeriod.Hour1,
        ExecutionChartTimeframe.Daily => BrokerChartPeriod.Daily,
        ExecutionChartTimeframe.Weekly => BrokerChartPeriod.Weekly,
        ExecutionChartTimeframe.Monthly => BrokerChartPeriod.Monthly,
        _ => throw new ArgumentOutOfRangeException(nameof(timeframe))
    };

    /// <summary>
    /// Decides whether broker history can load, resets state when the account, symbol or period
    /// changes, and starts a throttled background read.
    /// </summary>
    private void PrepareBrokerHistory(string? symbol, ExecutionChartTimeframe timeframe, bool prefetch = false)
    {
        if (dom || marketWindowClosed) return;
        var session = owner.ExecutionMarketHistorySession;
        var connection = snapshot?.Connection;
        ExecutionSnapshot? sessionSnapshot = session?.Snapshot;
        // The checks are ordered: the account must be connected in both snapshots and be the same
        // account, then the symbol must be a connection instrument, then the adapter must support
        // bars. The first failure becomes the status text.
        var unavailable = connection is null || snapshot?.State == ExecutionState.Disconnected ||
                          sessionSnapshot?.Connection is null || sessionSnapshot.State == ExecutionState.Disconnected ||
                          !ExecutionConnectionIdentity.SameAccount(connection, sessionSnapshot.Connection)
            ? "Connect this broker account to load historical bars."
            : symbol is null || connection.Instruments.All(i => i.Symbol != symbol)
                ? "Choose an instrument mapped to this broker account to load historical bars."
                : session?.SupportsHistoricalBars != true
                    ? "Historical bars are not supported by this broker adapter. Bid / ask ticks remain available from the selected live feed."
                    : null;
        if (unavailable is not null)
        {
            SuspendBrokerHistory();
            historyStatus.Text = unavailable;
            RefreshHistoryButton.IsEnabled = false;
            return;
        }

        var period = HistoryPeriod(timeframe);
        // The key is the connection fingerprint, symbol and period. A new key or a new session
        // object cancels the old request and clears the bars.
        var identity = $"{ExecutionConnectionIdentity.Fingerprint(connection!)}|{symbol}|{period}";
        if (!ReferenceEquals(brokerHistorySession, session) || identity != brokerHistoryIdentity)
        {
            CancelHistoryRequest();
            brokerHistorySession = session;
            brokerHistoryIdentity = identity;
            brokerBars = null;
            brokerHistoryFailed = false;
            nextBrokerHistoryRefresh = DateTimeOffset.MinValue;
        }
        RefreshHistoryButton.IsEnabled = !IsHistoryLoading;
        // No request is made while loading, after a failure (until RefreshBrokerHistory), for a
        // prefetch that already has bars, or before the throttle expires. Example: bars captured
        // at 10:00:00 allow the next reload only at 10:00:15 or later.
        if (IsHistoryLoading || brokerHistoryFailed || (prefetch && brokerBars is not null) || now < nextBrokerHistoryRefresh) return;
        CancelHistoryRequest();
        var request = new BrokerHistoricalBarsRequest(symbol!, period);
        historyCancellation = new CancellationTokenSource();
        IsHistoryLoading = true;
        RefreshHistoryButton.IsEnabled = false;
        historyStatus.Text = brokerBars is null ? "Loading up to 300 historical bars from the connected broker…" : "Refreshing broker historical bars · showing the last loaded bars.";
        // The generation is captured now. Any CancelHistoryRequest before the result arrives makes
        // it stale.
        var generation = brokerHistoryGeneration;
        HistoryTask = ReadBrokerHistoryAsync(session!, request, identity, generation, historyCancellation.Token);
    }

    /// <summary>
    /// Reads broker bars and, if the request is still current, validates them and stores a copy
    /// together with the status text.
    /// </summary>
    private async Task ReadBrokerHistoryAsync(
        ExecutionSession session, BrokerHistoricalBarsRequest request, string identity, long generation, CancellationToken token)
    {
        await Task.Yield();
        try
        {
            var bars = await session.GetHistoricalBarsAsync(request, token).ConfigureAwait(true);
            if (!BrokerHistoryCurrent(token, generation, identity, session, request)) return;
            var captured = owner.ExecutionMarketObservedUtc;
            // Rejects responses for another symbol or period, or captured after the owner's
            // observed time. The general catch below reports this as a failure.
            if (bars.Symbol != request.Symbol || bars.Period != request.Period || bars.CapturedUtc > captured)
                throw new InvalidOperationException("The broker history response did not match the current chart request.");
            brokerBars = bars with { Bars = bars.Bars.ToArray() };
            // Moves now to the capture time, so the throttle and chart use the same clock as the
            // bars.
            now = captured;
            brokerHistoryFailed = false;
            nextBrokerHistoryRefresh = captured.AddSeconds(15);
            var basis = bars.PriceBasis == BrokerHistoricalPriceBasis.Bid ? "bid" : "last-traded";
            historyStatus.Text = $"Broker historical {basis} OHLC · {bars.Bars.Length} bars · captured {owner.FormatDisplayTime(bars.CapturedUtc)}" +
                (bars.SourceDescription is null ? "" : " · " + bars.SourceDescription) +
                (bars.DelayedByMinutes is > 0 ? $" · delayed {bars.DelayedByMinutes} min" : bars.DelayedByMinutes is null ? " · delay status unknown" : "") +
                (bars.Bars.Any(b => b.IsPartial) ? " · latest / partial bars shown as outlines" : "") +
                (bars.Bars.Length == 0 ? " · the broker returned no bars for this contract and interval." : "");
        }
        catch (OperationCanceledException) when (!BrokerHistoryCurrent(token, generation, identity, session, request) || token.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            if (!BrokerHistoryCurrent(token, generation, identity, session, request)) return;
            // A failure blocks automatic reloads until Refresh history clears brokerHistoryFailed.
            // Loaded bars stay visible.
            brokerHistoryFailed = true;
            historyStatus.Text = (brokerBars is null ? "Broker history unavailable. " : "Showing last loaded broker bars. Refresh failed. ")
                + (e is ExecutionException ? e.Message : e is OperationCanceledException ? "The broker history request timed out." : "The broker history request could not be completed.")
                + " Choose Refresh history to retry. This history error does not change account execution state.";
        }
        finally
        {
            // Only a current request clears the shared loading flag, enables Refresh and
            // re-renders.
            if (BrokerHistoryCurrent(token, generation, identity, session, request))
            {
                IsHistoryLoading = false;
                RefreshHistoryButton.IsEnabled = true;
                RenderCurrent();
            }
        }
    }

    /// <summary>
    /// Clears whatever blocks a reload and re-renders, which starts the load if the selection
    /// allows it. Nothing happens during a load, after close or in DOM mode.
    /// </summary>
    public void RefreshBrokerHistory()
    {
        if (dom || marketWindowClosed || IsHistoryLoading) return;
        // For Databento, clearing the attempt flag lets PrepareDatabentoHistory retry with the
        // same key.
        if (liveFeed?.Kind == LiveMarketSourceKind.Databento)
        {
            databentoHistoryAttempted = false;
            databentoHistoryError = null;
            RenderCurrent();
            return;
        }
        brokerHistoryFailed = false;
        nextBrokerHistoryRefresh = DateTimeOffset.MinValue;
        RenderCurrent();
    }

    /// <summary>
    /// Bumping the generation invalidates an in-flight read even before its token observes
    /// cancellation. It also clears the shared loading flag.
    /// </summary>
    private void CancelHistoryRequest()
    {
        brokerHistoryGeneration++;
        var cancellation = historyCancellation;
        historyCancellation = null;
        if (cancellation is not null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
        IsHistoryLoading = false;
    }

    /// <summary>
    /// Drops all broker history state so the next PrepareBrokerHistory starts fresh. The generation
    /// is bumped only when something was held.
    /// </summary>
    private void SuspendBrokerHistory()
    {
        if (brokerHistorySession is not null || historyCancellation is not null || brokerBars is not null) CancelHistoryRequest();
        brokerHistorySession = null;
        brokerHistoryIdentity = "";
        brokerBars = null;
        brokerHistoryFailed = false;
        nextBrokerHistoryRefresh = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// The closed flag is set first, so late results fail both currency checks.
    /// </summary>
    private void CloseHistory()
    {
        marketWindowClosed = true;
        CancelDatabentoHistory();
        CancelHistoryRequest();
        brokerBars = null;
    }

    /// <summary>
    /// A Databento result still applies only if the window is open, its token is not cancelled and
    /// its key is unchanged.
    /// </summary>
    private bool Current(CancellationToken token, string identity) =>
        !marketWindowClosed && !token.IsCancellationRequested && identity == databentoHistoryIdentity;

    /// <summary>
    /// A broker result still applies only if the window is open, the token is live, the generation
    /// and key are unchanged, and the session is both the one requested and the owner's current
    /// one. The session's present connection must also reproduce the same key, so an account change
    /// inside that session invalidates it.
    /// </summary>
    private bool BrokerHistoryCurrent(CancellationToken token, long generation, string identity, ExecutionSession session, BrokerHistoricalBarsRequest request)
    {
        if (marketWindowClosed || token.IsCancellationRequested || generation != brokerHistoryGeneration || identity != brokerHistoryIdentity ||
            !ReferenceEquals(session, brokerHistorySession) || !ReferenceEquals(session, owner.ExecutionMarketHistorySession)) return false;
        var state = session.Snapshot;
        return state?.Connection is not null && state.State != ExecutionState.Disconnected &&
               $"{ExecutionConnectionIdentity.Fingerprint(state.Connection)}|{request.Symbol}|{request.Period}"
               == identity;
    }

    /// <summary>
    /// The single open price menu, if any. Opening another closes it.
    /// </summary>
    internal ContextMenu? CurrentPriceOrderMenu { get; private set; }

    private void InitializePriceOrderMenus()
    {
        ladder.PriceContextRequested += price => OpenPriceOrderMenu(price, "DOM");
        canvas.PriceContextRequested += price => OpenPriceOrderMenu(price, "Live chart");
        Closed += (_, _) =>
        {
            if (CurrentPriceOrderMenu is { } menu) menu.IsOpen = false;
        };
    }

    /// <summary>
    /// Opens a New order menu at the clicked price. It returns false unless the price is positive,
    /// the window is visible, a symbol is selected, and the owner's snapshot is Reconciled or Armed
    /// with exactly one instrument for that symbol.
    /// </summary>
    internal bool OpenPriceOrderMenu(decimal price, string origin)
    {
        if (CurrentPriceOrderMenu is { } existing) existing.IsOpen = false;
        var selected = SymbolSelector.SelectedItem as string;
        if (price <= 0m || !IsVisible || selected is null ||
            owner.CurrentExecutionSnapshot is not { State: ExecutionState.Reconciled or ExecutionState.Armed,
                Connection: { } connection } ||
            connection.Instruments.Count(instrument => instrument.Symbol == selected) != 1) return false;
        // Captures the order context, workspace, symbol, feed session and timeframe when the menu
        // opens. The click handler compares them again before opening the review.
        var captured = new PriceOrderOrigin(owner.CaptureExecutionManualOrderContext(selected), owner.OwnerWindow.SelectedExecutionWorkspace,
            selected, selectionIdentity, TimeframeSelector.SelectedValue);
        var menu = new ContextMenu { PlacementTarget = dom ? ladder.LevelsGrid : canvas, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        var open = new MenuItem { Header = "New order…" };
        IntegrationControls.Identify(open, "ExecutionMarketNewOrder");
        open.Click += (_, _) =>
        {
            menu.IsOpen = false;
            if (!PriceOrderOriginIsCurrent(captured))
            {
                status.Text = "The account or selected market changed. Right-click its current price to review an order.";
                return;
            }
            owner.OpenExecutionManualOrderReview(captured.Symbol, price, origin);
        };
        menu.Items.Add(open);
        // Clears the property only if no newer menu has replaced it.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(CurrentPriceOrderMenu, menu)) CurrentPriceOrderMenu = null;
        };
        CurrentPriceOrderMenu = menu;
        menu.IsOpen = true;
        return true;
    }

    /// <summary>
    /// A menu click proceeds only if the window is visible, the owner's context and state are still
    /// valid, and the workspace, symbol, feed session and timeframe all match what was captured.
    /// </summary>
    private bool PriceOrderOriginIsCurrent(PriceOrderOrigin captured) => IsVisible &&
        owner.IsExecutionManualOrderContextCurrent(captured.Context) &&
        owner.CurrentExecutionSnapshot?.State is ExecutionState.Reconciled or ExecutionState.Armed &&
        ReferenceEquals(owner.OwnerWindow.SelectedExecutionWorkspace, captured.SelectedWorkspace) &&
        SymbolSelector.SelectedItem as string == captured.Symbol &&
        selectionIdentity == captured.FeedIdentity &&
        Equals(TimeframeSelector.SelectedValue, captured.Timeframe);

    /// <summary>
    /// The ladder and canvas share the same gesture handlers. Closing the window cancels open
    /// gestures.
    /// </summary>
    private void InitializePendingOrderActions()
    {
        ladder.PendingOrderGestureStarting += BeginPendingOrderAction;
        canvas.PendingOrderGestureStarting += BeginPendingOrderAction;
        ladder.PendingOrderGestureCompleted += CompletePendingOrderAction;
        canvas.PendingOrderGestureCompleted += CompletePendingOrderAction;
        ladder.PendingOrderGestureCancelled += gesture => pendingOrderOrigins.Remove(gesture);
        canvas.PendingOrderGestureCancelled += gesture => pendingOrderOrigins.Remove(gesture);
        Closed += (_, _) => CancelPendingOrderActions();
    }

    /// <summary>
    /// Accepts a marker gesture only if the marker still matches the broker's current order. On any
    /// mismatch, Accepted is left unset and the status explains why.
    /// </summary>
    private void BeginPendingOrderAction(ExecutionPendingOrderGesture gesture)
    {
        try
        {
            var marker = gesture.Marker;
            if (!IsVisible || marker.IsStale || SymbolSelector.SelectedItem as string != marker.Symbol ||
                snapshot?.Connection is not { } connection) return;
            var context = owner.CaptureExecutionPendingOrderContext(marker.BrokerOrderId);
            var current = snapshot.Broker?.Orders.Where(order => order.BrokerOrderId == marker.BrokerOrderId).ToArray() ?? [];
            // The marker's price role selects the order price to compare: Limit uses LimitPrice,
            // Stop uses StopPrice, and any other role requires a null marker price. Example: a
            // Limit marker at 101.5 on an order whose limit is now 101.25 is refused.
            if (context.ConnectionIdentity != ExecutionConnectionIdentity.CanonicalJson(connection) || current.Length != 1 ||
                !ExecutionPendingOrderRules.SameOrder(current[0], context.Order) || context.Order.Symbol != marker.Symbol ||
                context.Order.Side != marker.Side || context.Order.Type != marker.Type ||
                (marker.PriceRole == "Limit" ? context.Order.LimitPrice : marker.PriceRole == "Stop" ? context.Order.StopPrice : null) != marker.Price)
                throw new ExecutionException("PendingOrder", "This displayed order changed. Select its current marker again.");
            pendingOrderOrigins[gesture] = new PendingOrderOrigin(context, owner.OwnerWindow.SelectedExecutionWorkspace,
                marker.Symbol, selectionIdentity, TimeframeSelector.SelectedValue);
            gesture.Accepted = true;
        }
        catch (Exception e)
        {
            status.Text = e is ExecutionException ? ErrorRecovery.Sanitize(e.Message) : "This order could not be selected. Refresh the account and select its current marker.";
        }
    }

    /// <summary>
    /// Acts only on gestures recorded by BeginPendingOrderAction, removing the record first so it
    /// cannot be used twice.
    /// </summary>
    private void CompletePendingOrderAction(ExecutionPendingOrderGesture gesture, decimal? rawPrice)
    {
        if (!pendingOrderOrigins.Remove(gesture, out var captured)) return;
        try
        {
            if (!PendingOrderOriginIsCurrent(captured)) throw new ExecutionException("PendingOrder", "The account, order or selected market changed. Select its current marker again.");
            owner.ValidateExecutionPendingOrderContext(captured.Context, requireAmend: gesture.Kind == ExecutionPendingOrderGestureKind.Modify,
                allowCancellation: gesture.Kind == ExecutionPendingOrderGestureKind.Cancel);
            // Cancel gestures request cancellation. Other gestures need a positive price: Limit
            // changes are requested directly, while other roles open an amend review. A null or
            // non-positive price does nothing.
            if (gesture.Kind == ExecutionPendingOrderGestureKind.Cancel)
                owner.RequestExecutionPendingOrderCancellation([captured.Context]);
            else if (rawPrice is > 0m)
            {
                if (gesture.Marker.PriceRole == "Limit") owner.RequestExecutionPendingLimitPriceChange(captured.Context, rawPrice.Value);
                else owner.OpenExecutionPendingOrderAmendReview(captured.Context, gesture.Marker.PriceRole, rawPrice.Value);
            }
        }
        catch (Exception e)
        {
            status.Text = e is ExecutionException ? ErrorRecovery.Sanitize(e.Message) : "The selected order could not be changed. Review its current status in Orders and Journal.";
        }
    }

    /// <summary>
    /// Checks only the window and selection. The order context itself is checked through
    /// ValidateExecutionPendingOrderContext.
    /// </summary>
    private bool PendingOrderOriginIsCurrent(PendingOrderOrigin captured) => IsVisible &&
        ReferenceEquals(owner.OwnerWindow.SelectedExecutionWorkspace, captured.SelectedWorkspace) &&
        SymbolSelector.SelectedItem as string == captured.Symbol &&
        selectionIdentity == captured.FeedIdentity &&
        Equals(TimeframeSelector.SelectedValue, captured.Timeframe);

    /// <summary>
    /// Runs at the start of RenderCurrent. The first stale or invalid captured gesture cancels all
    /// of them, and the ToArray copy keeps the loop valid while CancelPendingOrderActions clears
    /// the dictionary.
    /// </summary>
    private void ValidatePendingOrderActions()
    {
        foreach (var captured in pendingOrderOrigins.Values.ToArray())
        {
            try
            {
                if (!PendingOrderOriginIsCurrent(captured))
                {
                    CancelPendingOrderActions();
                    break;
                }
                owner.ValidateExecutionPendingOrderContext(captured.Context, requireAmend: false, allowCancellation: true);
            }
            catch (Exception)
            {
                CancelPendingOrderActions();
                break;
            }
        }
    }

    private void CancelPendingOrderActions()
    {
        ladder.CancelPendingOrderGesture();
        canvas.CancelPendingOrderGesture();
        pendingOrderOrigins.Clear();
    }

    /// <summary>
    /// Places an element in a grid row of the page layout.
    /// </summary>
    static void Add(UIElement element, int row, Grid grid)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    /// <summary>
    /// The state captured when a price menu opens, compared again by PriceOrderOriginIsCurrent.
    /// </summary>
    private sealed record PriceOrderOrigin(
        ExecutionManualOrderContext Context,
        ExecutionWorkspace SelectedWorkspace,
        string Symbol,
        string FeedIdentity,
        object? Timeframe);

    /// <summary>
    /// The state captured when a pending-order gesture is accepted, compared again by
    /// PendingOrderOriginIsCurrent.
    /// </summary>
    private sealed record PendingOrderOrigin(
        ExecutionPendingOrderContext Context,
        ExecutionWorkspace SelectedWorkspace,
        string Symbol,
        string FeedIdentity,
        object? Timeframe);
}

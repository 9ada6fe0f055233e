/*
 * Holds a catalog of sample trading strategies for the studio. Each entry is an
 * OriginalStrategySample built from an id, a display name, a description, a file name, a
 * namespace-qualified type name and the full C# source text of that strategy. The source texts
 * live in static string properties set from raw string literals. Each is rewritten to "\n" line
 * endings with one trailing newline added, so the stored text is the same on every platform.
 * TechnicalSamples and InformationSamples each build a new array that points at those properties,
 * and All joins the two lists. Static initializers finish before any of these methods runs, so no
 * entry sees an unset source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviTor.Studio;

/// <summary>
/// Holds no mutable state. Every member either builds a new array on each call or exposes a
/// get-only string set once at type initialization. A caller that edits an array it received
/// changes only its own copy.
/// </summary>
public static class OriginalStrategySamples
{
    /// <summary>
    /// Joins the nine technical samples and the three information samples into one array of twelve
    /// entries. Technical entries come first, and each group keeps its declared order. ToArray
    /// builds a new array on every call and nothing is cached, so a sample added to either builder
    /// shows up here without changing this method.
    /// </summary>
    public static IReadOnlyList<OriginalStrategySample> All()
        => TechnicalSamples().Concat(InformationSamples()).ToArray();

    /// <summary>
    /// Builds the three samples that combine price bars with information events; their sources act
    /// in OnInformation as well as OnBarClosed. Each type-name argument is the source's namespace
    /// StudioExamples plus its class name, and each file name is the class name plus .cs. Renaming
    /// a class inside a source string therefore means changing both arguments here to keep them
    /// matched. The descriptions restate behavior the sources enforce, such as the snapshot-timing
    /// default and the need for same-symbol information, and should follow any change to that code.
    /// </summary>
    internal static OriginalStrategySample[] InformationSamples() => new[]
    {
        new OriginalStrategySample("sample-news-filter-ma", "News-filter moving average", "Timeframe SMA crossover gated by arrived NewsAPI.ai sentiment. TimeframeMinutes configures both averages; compatible live history warms prices only. Same-symbol eligible news must still arrive. Snapshot timing by default; no future news.", "NewsFilteredMovingAverage.cs", "StudioExamples.NewsFilteredMovingAverage", NewsFilteredMovingAverageSource),
        new OriginalStrategySample("sample-jquants-statement-forecast", "J-Quants statements + price forecast", "Original one-next-bar rule: observed price trend + same-disclosure operating margin. Needs exact FS labels, statement information + prices; not trained ML.", "JQuantsStatementForecast.cs", "StudioExamples.JQuantsStatementForecast", JQuantsStatementForecastSource),
        new OriginalStrategySample("sample-jquants-fundamental-forecast", "J-Quants fundamentals + price forecast", "Original one-next-bar rule: observed price trend + same-disclosure EPS/BPS feature. Needs summary information + prices; no annualization or trained ML.", "JQuantsFundamentalForecast.cs", "StudioExamples.JQuantsFundamentalForecast", JQuantsFundamentalForecastSource),
    };

    /// <summary>
    /// Builds the nine price-only samples in the order the list shows them. Several descriptions
    /// restate rules the sources enforce. "Equal settings stay flat" follows from the crossover's
    /// strict fast &gt; slow comparison. "ExitZ must be smaller than EntryZ" is the
    /// ArgumentException thrown by the mean-reversion OnStart. The passive ladder is the one entry
    /// here whose orders come from OnQuote limit orders rather than bar-close target positions.
    /// </summary>
    internal static OriginalStrategySample[] TechnicalSamples() => new[]
        {
        new OriginalStrategySample("sample-ma-crossover", "Moving average crossover", "Fast/slow SMA crossover with separate timeframe-minute parameters. Register once in OnStart; completed candles update automatically; prior selected replay data or compatible live history warms the averages. Supports bars, bid quotes or trades. Any minute interval from 1 to 1440 is supported. Averages are compared as entered; equal settings stay flat.", "MovingAverageCrossover.cs", "StudioExamples.MovingAverageCrossover", MovingAverageCrossoverSource),
        new OriginalStrategySample("sample-mean-reversion", "Mean reversion", "Prior-window z-score using automatically updated timeframe bands. TimeframeMinutes selects completed candles; Previous excludes the current candle. Earlier selected data or compatible live history warms prices. Zero variance does not trade; ExitZ must be smaller than EntryZ.", "MeanReversion.cs", "StudioExamples.MeanReversion", MeanReversionSource),
        new OriginalStrategySample("sample-channel-breakout", "Channel breakout", "Breakout against prior candle highs/lows. TimeframeMinutes selects the candle frequency; a bounded bar window requests compatible live history. The newest candle is excluded from both channels. Supports bars, bid quotes or trades.", "ChannelBreakout.cs", "StudioExamples.ChannelBreakout", ChannelBreakoutSource),
        new OriginalStrategySample("sample-trade-momentum", "Trade momentum", "Momentum over Lookback completed trade-price candles, with configurable TimeframeMinutes and compatible live history warm-up. Trade execution uses actual trades; pending remainders prevent duplicate exposure.", "TradeMomentum.cs", "StudioExamples.TradeMomentum", TradeMomentumSource),
        new OriginalStrategySample("sample-quote-momentum", "Quote momentum", "Momentum over completed bid-price candles, with configurable TimeframeMinutes and compatible bid-history warm-up. Quote execution uses actual bid/ask. At each candle close, zero sizes or excessive current spread flatten the target; candle history is retained.", "QuoteMomentum.cs", "StudioExamples.QuoteMomentum", QuoteMomentumSource),
        new OriginalStrategySample("sample-multi-symbol-trend", "Multi-symbol trend", "Independent timeframe SMAs for Symbol and OtherSymbol. TimeframeMinutes selects completed candles and each symbol requests its own compatible history. Supports explicitly selected bars, quotes or trades. No cross-symbol history or invented observations.", "MultiSymbolTrend.cs", "StudioExamples.MultiSymbolTrend", MultiSymbolTrendSource),
        new OriginalStrategySample("sample-multi-timezone-session", "Multi time zones UTC session trend", "Trade-price timeframe SMA gated by Tokyo 09:00-15:30 or New York 09:30-16:00 local weekdays (DST respected). TimeframeMinutes is configurable; compatible history warms prices across sessions. Checks the session and exits at the next completed candle decision. Not a holiday calendar.", "MultiTimeZoneSessionTrend.cs", "StudioExamples.MultiTimeZoneSessionTrend", MultiTimeZoneSessionTrendSource),
        new OriginalStrategySample("sample-quote-trade-confirmation", "Quote + trades confirmation", "Completed trade-candle momentum with configurable TimeframeMinutes and compatible history warm-up. Entry also requires an actual trade at/above a fresh observed ask; stale/invalid quotes flatten the target at the next completed candle decision. Select both quote and trade streams; no historical quote confirmation is invented.", "QuoteTradeConfirmation.cs", "StudioExamples.QuoteTradeConfirmation", QuoteTradeConfirmationSource),
        new OriginalStrategySample("sample-passive-ladder", "Passive bid / ask ladder", "Two-sided limit ladder based on observed quotes. Requires Quote execution; TickSize 0 reads Symbol.TickSize. Optional local trading windows use Symbol.TimeZone; cancel owned quotes during breaks and resume on fresh in-window quotes after confirmation. Existing positions remain open. Filled inventory occupies inner levels. Up to 5 levels per side, bounded signed inventory, conservative cancel/acknowledge/reseed refreshes. Can hold short positions; configure cash, margin and commissions. L1 quotes do not establish exchange queue position: replay uses the selected fill/liquidity model, never invented depth.", "PassiveBidAskLadder.cs", "StudioExamples.PassiveBidAskLadder", PassiveBidAskLadderSource),
    };

    /// <summary>
    /// Source for a bar-close SMA crossover gated by news sentiment. OnInformation keeps only the
    /// newest same-symbol NewsAPIai news event; an event with an older PublishedUtc that arrives
    /// later is ignored. The gate opens when timing is snapshot-based, or approximation is allowed,
    /// and the "sentiment" metric lies within [-1, 1] and at or above MinimumSentiment. A closed
    /// gate cancels owned pending buys. OnBarClosed targets Quantity only when fast &gt; slow and
    /// the news is neither in the future nor older than MaximumNewsAgeHoursAtSignal. With 72 hours,
    /// news from Monday 10:00 passes a Thursday 09:00 bar (71 h) but not an 11:00 bar (73 h).
    /// </summary>
    public static string NewsFilteredMovingAverageSource { get; } = """
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;

// Original educational rule, not a trained sentiment model: NewsAPI.ai sentiment gates a completed-bar SMA signal.
// Add a price dataset AND a same-symbol NewsAPIai Information dataset to the backtest.
// Default snapshot timing stays at fetch time. PublicationApproximation requires explicit parameter opt-in.
public sealed class NewsFilteredMovingAverage : Robot
{
    private DateTimeOffset? newsPublished;
    private bool newsAllowed;
    public string LastInputStatus { get; private set; } = "Waiting for news and completed price bars";

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1,
        MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    [Parameter("FastPeriod", Group = "Moving averages", DefaultValue = 20,
        MinValue = 2, MaxValue = 500, Step = 1)]
    public int FastPeriod { get; set; } = 20;

    [Parameter("SlowPeriod", Group = "Moving averages", DefaultValue = 50,
        MinValue = 3, MaxValue = 1000, Step = 1)]
    public int SlowPeriod { get; set; } = 50;

    [Parameter("MinimumSentiment", Group = "News filter", DefaultValue = "0.1",
        MinValue = "-1", MaxValue = "1", Step = "0.01")]
    public decimal MinimumSentiment { get; set; } = 0.1m;

    [Parameter("MaximumNewsAgeHoursAtSignal", Group = "News filter", DefaultValue = 72,
        MinValue = 1, MaxValue = 8760, Step = 1)]
    public int MaximumNewsAgeHoursAtSignal { get; set; } = 72;

    [Parameter("AllowPublicationApproximation", Group = "Information timing", DefaultValue = false)]
    public bool AllowPublicationApproximation { get; set; } = false;

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);

    public override void OnStart(ReplayContext context)
    {
        Initialize();
        fast = Indicators.SimpleMovingAverage(BarTimeframe, FastPeriod, SymbolName);
        slow = Indicators.SimpleMovingAverage(BarTimeframe, SlowPeriod, SymbolName);
        newsPublished = null; newsAllowed = false;
        LastInputStatus = "Waiting for news and completed price bars";
        if (FastPeriod >= SlowPeriod)
            throw new ArgumentException("FastPeriod must be less than SlowPeriod.");
    }
    public override void OnInformation(ReplayContext context, InformationEvent info)
    {
        if (info.Symbol != symbol || info.Provider != "NewsAPIai" || info.Category != InformationCategory.News) return;
        // Older publication arriving later cannot replace the already observed newer article.
        if (newsPublished is { } prior && info.PublishedUtc < prior) return;
        newsPublished = info.PublishedUtc;
        newsAllowed = AcceptedTiming(info) && info.Metrics.TryGetValue("sentiment", out var sentiment)
            && sentiment >= -1m && sentiment <= 1m && sentiment >= MinimumSentiment;
        LastInputStatus = newsAllowed ? "News available; waiting for a price decision" : "News missing, excluded, or below threshold";
        if (!newsAllowed) CancelPendingEntries(context);
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != symbol) return;
        // History warms prices only. Eligible news must still arrive through OnInformation.
        bool available = newsAllowed && IsRecent(bar.Timestamp, newsPublished, MaximumNewsAgeHoursAtSignal);
        if (!fast.IsReady || !slow.IsReady || !available)
        {
            LastInputStatus = !available ? "No eligible recent news at this decision" : "Warming up completed bars";
            Target(context, 0m); return;
        }
        decimal target = 0m;
        try
        {
            LastInputStatus = "News gate available; completed-bar SMA evaluated";
            target = fast.Close > slow.Close ? quantity : 0m;
        }
        catch (OverflowException) { LastInputStatus = "Price arithmetic unavailable"; }
        Target(context, target);
    }

    // Only this strategy's order IDs are cancelled. Pending remaining quantities prevent duplicate entries.
    // Orders use the engine's later-observation fill model; information is not an executable price.
    private sealed class OrderReservation(bool seenPending)
    {
        public bool SeenPending { get; set; } = seenPending;
        public bool CancelSent { get; set; }
    }
    private readonly Dictionary<long, OrderReservation> ownedOrders = new();
    public string OrderState { get; private set; } = "No owned orders";
    private string symbol = "";
    private decimal quantity;
    private bool allowPublicationApproximation;
    private BarIndicator<SimpleMovingAverage> fast = null!, slow = null!;

    private void Initialize()
    {
        symbol = SymbolName;
        if (string.IsNullOrWhiteSpace(symbol) || symbol != symbol.Trim())
            throw new ArgumentException("Choose the exact common price/information dataset symbol.");
        quantity = Quantity;
        allowPublicationApproximation = AllowPublicationApproximation;
        ownedOrders.Clear(); OrderState = "No owned orders";
    }

    private bool AcceptedTiming(InformationEvent info) =>
        info.TimingBasis == InformationTimingBasis.SnapshotFetched || allowPublicationApproximation;

    private void CancelPendingEntries(ReplayContext context)
    {
        foreach (var order in context.PendingOrders.Where(order => ownedOrders.ContainsKey(order.Id)
            && order.Symbol == symbol && order.Side == OrderSide.Buy).ToArray())
        {
            ownedOrders[order.Id].SeenPending = true;
            CancelOwned(context, order.Id);
        }
    }

    private void CancelOwned(ReplayContext context, long id)
    {
        var reservation = ownedOrders[id];
        if (!reservation.CancelSent && context.CancelOrder(id)) reservation.CancelSent = true;
        if (reservation.CancelSent) OrderState = "Waiting for owned cancellation to leave the broker snapshot";
    }

    private void Target(ReplayContext context, decimal target)
    {
        var pending = context.PendingOrders.Where(order => ownedOrders.ContainsKey(order.Id)
            && order.Symbol == symbol).ToArray();
        var pendingIds = pending.Select(order => order.Id).ToHashSet();
        foreach (var order in pending) ownedOrders[order.Id].SeenPending = true;
        foreach (var tracked in ownedOrders.Where(pair => pair.Value.SeenPending && !pendingIds.Contains(pair.Key)).ToArray())
            ownedOrders.Remove(tracked.Key);
        // Broker snapshots may lag a newly submitted ID. Preserve its reservation instead of duplicating exposure.
        // If an order completes before ever appearing in PendingOrders, pause conservatively until strategy restart.
        if (ownedOrders.Values.Any(reservation => !reservation.SeenPending))
        { OrderState = "Waiting for submitted order to appear in the broker snapshot"; return; }
        if (ownedOrders.Values.Any(reservation => reservation.CancelSent))
        { OrderState = "Waiting for owned cancellation to leave the broker snapshot"; return; }
        decimal actual = context.TradingPositions.Where(position => position.Symbol == symbol)
            .Sum(position => position.Quantity);
        decimal projected = actual + pending.Sum(order => order.Side == OrderSide.Buy
            ? order.RemainingQuantity : -order.RemainingQuantity);
        if (projected == target) { OrderState = pending.Length == 0 ? "Target held" : "Owned pending order covers target"; return; }
        foreach (var order in pending) CancelOwned(context, order.Id);
        // Live cancellation is asynchronous: never submit an offsetting duplicate while cancellation is pending.
        if (context.PendingOrders.Any(order => ownedOrders.ContainsKey(order.Id) && order.Symbol == symbol)) return;
        actual = context.TradingPositions.Where(position => position.Symbol == symbol).Sum(position => position.Quantity);
        if (actual != target)
        {
            long id = SubmitMarketOrder(target > actual ? Buy : Sell, symbol, Math.Abs(target - actual));
            ownedOrders[id] = new OrderReservation(context.PendingOrders.Any(order => order.Id == id));
            OrderState = ownedOrders[id].SeenPending ? "Owned pending order covers target" : "Waiting for submitted order to appear in the broker snapshot";
        }
    }

    private static bool IsRecent(DateTimeOffset now, DateTimeOffset? published, int maximumHours) =>
        published is { } date && now >= date && (now - date).TotalHours <= maximumHours;
}
""".ReplaceLineEndings("\n") + "\n";

    /// <summary>
    /// Source for a one-next-bar rule that mixes price trend with operating margin. MetricKey turns
    /// each label into "fs_" plus the first 40 lowercase hex characters of its UTF-8 SHA-256 hash,
    /// and only those two keys are kept. Accepted event ids start with kind:symbol: and end in a
    /// four-digit batch. A new identity, AvailableUtc or PublishedUtc restarts the metric set. A
    /// key repeated with a different value makes the disclosure ineligible, and revenue must be
    /// positive. Example with lookback 20: closes of 100 then 119 give trend 0.19 / 19 = 0.01. A
    /// margin of 0.2 at weight 0.1 adds 0.02, so the forecast of 0.03 clears 0.005 and targets
    /// Quantity.
    /// </summary>
    public static string JQuantsStatementForecastSource { get; } = """
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;

// Original statement + price example. Requires same-symbol completed bars and JQuantsV2 FinancialStatements events.
// The default exact English FS labels are IFRS examples. Select labels from your capture's history-receipt.json.
// Each label maps to fs_ + first40 lowercase SHA256 hex of its UTF8 bytes, matching the current QR normalizer.
public sealed class JQuantsStatementForecast : Robot
{
    private string revenueKey = "", profitKey = "";

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "83160")]
    public string SymbolName { get; set; } = "83160";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1,
        MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    [Parameter("TrendLookback", Group = "Forecast", DefaultValue = 20,
        MinValue = 2, MaxValue = 500, Step = 1)]
    public int TrendLookback { get; set; } = 20;

    [Parameter("InformationWeight", Group = "Forecast", DefaultValue = "0.1",
        MinValue = "0", MaxValue = "1", Step = "0.01")]
    public decimal InformationWeight { get; set; } = 0.1m;

    [Parameter("MinimumForecastReturn", Group = "Forecast", DefaultValue = "0.005",
        MinValue = "0", MaxValue = "0.5", Step = "0.001")]
    public decimal MinimumForecastReturn { get; set; } = 0.005m;

    [Parameter("MaximumAbsoluteForecastReturn", Group = "Forecast", DefaultValue = "0.05",
        MinValue = "0.001", MaxValue = "0.5", Step = "0.001")]
    public decimal MaximumAbsoluteForecastReturn { get; set; } = 0.05m;

    [Parameter("MaximumDisclosureAgeDaysAtSignal", Group = "Information timing", DefaultValue = 400,
        MinValue = 1, MaxValue = 3650, Step = 1)]
    public int MaximumDisclosureAgeDaysAtSignal { get; set; } = 400;

    [Parameter("AllowPublicationApproximation", Group = "Information timing", DefaultValue = false)]
    public bool AllowPublicationApproximation { get; set; } = false;

    [Parameter("RevenueLabel", Group = "Disclosure fields", DefaultValue = "Revenue - 2 (IFRS)")]
    public string RevenueLabel { get; set; } = "Revenue - 2 (IFRS)";

    [Parameter("OperatingProfitLabel", Group = "Disclosure fields", DefaultValue = "Operating profit (loss) (IFRS)")]
    public string OperatingProfitLabel { get; set; } = "Operating profit (loss) (IFRS)";

    [Parameter("MinimumOperatingMargin", Group = "Disclosure fields", DefaultValue = "0",
        MinValue = "-1", MaxValue = "1", Step = "0.01")]
    public decimal MinimumOperatingMargin { get; set; } = 0m;

    public override void OnStart(ReplayContext context)
    {
        Initialize(); ResetInformation();
        string revenue = RevenueLabel, profit = OperatingProfitLabel;
        if (string.IsNullOrWhiteSpace(revenue) || string.IsNullOrWhiteSpace(profit) || revenue == profit)
            throw new ArgumentException("Select distinct exact revenue and operating-profit labels from the same statement context.");
        revenueKey = MetricKey(revenue); profitKey = MetricKey(profit);
    }
    public override void OnInformation(ReplayContext context, InformationEvent info)
    {
        if (info.Symbol == symbol) Information(context, info, "FinancialStatements");
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol == symbol) Forecast(context, bar);
    }
    private static string MetricKey(string label) => "fs_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(label)))[..40];
    private bool RequiredMetric(string key) => key == revenueKey || key == profitKey;
    private bool HasRequiredValues() => disclosureMetrics.TryGetValue(revenueKey, out var revenue) && revenue > 0m
        && disclosureMetrics.ContainsKey(profitKey);
    private decimal Feature() => disclosureMetrics[profitKey] / disclosureMetrics[revenueKey];
    private bool FeatureAllowed(decimal value) => value > MinimumOperatingMargin;

    private DateTimeOffset? disclosurePublished;
    private string disclosureIdentity = "";
    private DateTimeOffset disclosureAvailable;
    private bool disclosureEligible;
    private readonly Dictionary<string, decimal> disclosureMetrics = new(StringComparer.Ordinal);
    public decimal? LastForecastReturn { get; private set; }
    public decimal? LastForecastPrice { get; private set; }
    public string LastInputStatus { get; private set; } = "Waiting for a complete disclosure and price bars";

    private void ResetInformation()
    {
        disclosurePublished = null; disclosureIdentity = ""; disclosureAvailable = default;
        disclosureEligible = false; disclosureMetrics.Clear();
        LastForecastReturn = null; LastForecastPrice = null;
        LastInputStatus = "Waiting for a complete disclosure and price bars";
    }

    private void Information(ReplayContext context, InformationEvent info, string kind)
    {
        if (info.Provider != "JQuantsV2" || info.Category != InformationCategory.Financial) return;
        string prefix = kind + ":" + symbol + ":";
        if (!info.EventId.StartsWith(prefix, StringComparison.Ordinal)) return;
        int colon = info.EventId.LastIndexOf(':');
        string batch = info.EventId[(colon + 1)..];
        if (colon <= prefix.Length || batch.Length != 4 || batch.Any(c => c < '0' || c > '9'))
        {
            disclosureEligible = false; disclosureMetrics.Clear(); CancelPendingEntries(context); return;
        }
        if (disclosurePublished is { } previous && info.PublishedUtc < previous) return;
        string identity = info.EventId[..colon];
        // Batches may share publication time. Never stitch metrics from different disclosures or capture times.
        if (identity != disclosureIdentity || info.AvailableUtc != disclosureAvailable || info.PublishedUtc != disclosurePublished)
        {
            disclosureIdentity = identity; disclosureAvailable = info.AvailableUtc;
            disclosurePublished = info.PublishedUtc; disclosureMetrics.Clear();
            disclosureEligible = AcceptedTiming(info);
            LastForecastReturn = null; LastForecastPrice = null;
            CancelPendingEntries(context);
        }
        if (!AcceptedTiming(info)) disclosureEligible = false;
        foreach (var metric in info.Metrics)
        {
            if (!RequiredMetric(metric.Key)) continue;
            if (disclosureMetrics.TryGetValue(metric.Key, out var existing) && existing != metric.Value)
            { disclosureEligible = false; continue; } // Conflicting duplicate batch is not a usable disclosure.
            disclosureMetrics[metric.Key] = metric.Value;
        }
        LastInputStatus = "Disclosure observed; required fields checked at the next completed bar";
        if (!disclosureEligible || !HasRequiredValues()) CancelPendingEntries(context);
    }

    private bool InformationRecent(DateTimeOffset now) => disclosureEligible
        && IsRecent(now, disclosurePublished, checked(MaximumDisclosureAgeDaysAtSignal * 24));

    private void Forecast(ReplayContext context, BarClose bar)
    {
        int lookback = TrendLookback;
        AddClose(bar.Close, lookback);
        LastForecastReturn = null; LastForecastPrice = null;
        if (prices.Count < lookback || !InformationRecent(bar.Timestamp) || !HasRequiredValues())
        {
            LastInputStatus = "Missing, excluded, or stale required disclosure; or price warm-up incomplete";
            Target(context, 0m); return;
        }
        decimal target = 0m;
        try
        {
            // Explicit one-next-bar heuristic: linearized price trend plus the current disclosure feature.
            // Not fitted ML, not an analyst target, and not a forecast of guaranteed profit.
            decimal trend = (bar.Close / prices.Peek() - 1m) / (lookback - 1);
            decimal feature = Feature();
            decimal maximum = MaximumAbsoluteForecastReturn;
            decimal forecast = Math.Clamp(checked(trend + InformationWeight * feature), -maximum, maximum);
            LastForecastReturn = forecast;
            LastForecastPrice = checked(bar.Close * (1m + forecast));
            LastInputStatus = "One-next-bar rule forecast available from observed inputs";
            target = FeatureAllowed(feature) && forecast > MinimumForecastReturn ? quantity : 0m;
        }
        catch (OverflowException)
        {
            LastForecastReturn = null; LastForecastPrice = null;
            LastInputStatus = "Forecast arithmetic unavailable";
        }
        Target(context, target);
    }

    // Only this strategy's order IDs are cancelled. Pending remaining quantities prevent duplicate entries.
    // Orders use the engine's later-observation fill model; information is not an executable price.
    private sealed class OrderReservation(bool seenPending)
    {
        public bool SeenPending { get; set; } = seenPending;
        public bool CancelSent { get; set; }
    }
    private readonly Dictionary<long, OrderReservation> ownedOrders = new();
    public string OrderState { get; private set; } = "No owned orders";
    private string symbol = "";
    private decimal quantity;
    private bool allowPublicationApproximation;
    private readonly Queue<decimal> prices = new();

    private void Initialize()
    {
        symbol = SymbolName;
        if (string.IsNullOrWhiteSpace(symbol) || symbol != symbol.Trim())
            throw new ArgumentException("Choose the exact common price/information dataset symbol.");
        quantity = Quantity;
        allowPublicationApproximation = AllowPublicationApproximation;
        prices.Clear(); ownedOrders.Clear(); OrderState = "No owned orders";
    }

    private bool AcceptedTiming(InformationEvent info) =>
        info.TimingBasis == InformationTimingBasis.SnapshotFetched || allowPublicationApproximation;

    private void CancelPendingEntries(ReplayContext context)
    {
        foreach (var order in context.PendingOrders.Where(order => ownedOrders.ContainsKey(order.Id)
            && order.Symbol == symbol && order.Side == OrderSide.Buy).ToArray())
        {
            ownedOrders[order.Id].SeenPending = true;
            CancelOwned(context, order.Id);
        }
    }

    private void CancelOwned(ReplayContext context, long id)
    {
        var reservation = ownedOrders[id];
        if (!reservation.CancelSent && context.CancelOrder(id)) reservation.CancelSent = true;
        if (reservation.CancelSent) OrderState = "Waiting for owned cancellation to leave the broker snapshot";
    }

    private void Target(ReplayContext context, decimal target)
    {
        var pending = context.PendingOrders.Where(order => ownedOrders.ContainsKey(order.Id)
            && order.Symbol == symbol).ToArray();
        var pendingIds = pending.Select(order => order.Id).ToHashSet();
        foreach (var order in pending) ownedOrders[order.Id].SeenPending = true;
        foreach (var tracked in ownedOrders.Where(pair => pair.Value.SeenPending && !pendingIds.Contains(pair.Key)).ToArray())
            ownedOrders.Remove(tracked.Key);
        // Broker snapshots may lag a newly submitted ID. Preserve its reservation instead of duplicating exposure.
        // If an order completes before ever appearing in PendingOrders, pause conservatively until strategy restart.
        if (ownedOrders.Values.Any(reservation => !reservation.SeenPending))
        { OrderState = "Waiting for submitted order to appear in the broker snapshot"; return; }
        if (ownedOrders.Values.Any(reservation => reservation.CancelSent))
        { OrderState = "Waiting for owned cancellation to leave the broker snapshot"; return; }
        decimal actual = context.TradingPositions.Where(position => position.Symbol == symbol)
            .Sum(position => position.Quantity);
        decimal projected = actual + pending.Sum(order => order.Side == OrderSide.Buy
            ? order.RemainingQuantity : -order.RemainingQuantity);
        if (projected == target) { OrderState = pending.Length == 0 ? "Target held" : "Owned pending order covers target"; return; }
        foreach (var order in pending) CancelOwned(context, order.Id);
        // Live cancellation is asynchronous: never submit an offsetting duplicate while cancellation is pending.
        if (context.PendingOrders.Any(order => ownedOrders.ContainsKey(order.Id) && order.Symbol == symbol)) return;
        actual = context.TradingPositions.Where(position => position.Symbol == symbol).Sum(position => position.Quantity);
        if (actual != target)
        {
            long id = SubmitMarketOrder(target > actual ? Buy : Sell, symbol, Math.Abs(target - actual));
            ownedOrders[id] = new OrderReservation(context.PendingOrders.Any(order => order.Id == id));
            OrderState = ownedOrders[id].SeenPending ? "Owned pending order covers target" : "Waiting for submitted order to appear in the broker snapshot";
        }
    }

    private void AddClose(decimal close, int capacity)
    {
        prices.Enqueue(close);
        while (prices.Count > capacity) prices.Dequeue();
    }

    private static bool IsRecent(DateTimeOffset now, DateTimeOffset? published, int maximumHours) =>
        published is { } date && now >= date && (now - date).TotalHours <= maximumHours;
}
""".ReplaceLineEndings("\n") + "\n";

    /// <summary>
    /// Source that shares the statement sample's event handling and forecast but reads the "EPS"
    /// and "BPS" metrics directly. BPS must be positive, and the feature EPS / BPS must exceed
    /// MinimumEarningsToBook. Target, repeated in all three information sources, first drops
    /// reservations that were seen pending and have since left the broker snapshot. It then pauses
    /// while any submitted order has not yet appeared or any cancellation is outstanding. Otherwise
    /// it nets owned pending remainders against the position. Holding 1 with a pending buy of 1
    /// projects 2, so a target of 1 cancels that order and submits nothing new.
    /// </summary>
    public static string JQuantsFundamentalForecastSource { get; } = """
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;

// Original fundamentals + price example, using the actually normalized EPS/BPS summary keys.
// EPS/BPS is a disclosed-period earnings-to-book feature, not annualized ROE or a price/earnings ratio.
// Requires same-symbol completed bars and JQuantsV2 Fundamentals information; absent metrics never become zero.
public sealed class JQuantsFundamentalForecast : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "83160")]
    public string SymbolName { get; set; } = "83160";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1,
        MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    [Parameter("TrendLookback", Group = "Forecast", DefaultValue = 20,
        MinValue = 2, MaxValue = 500, Step = 1)]
    public int TrendLookback { get; set; } = 20;

    [Parameter("InformationWeight", Group = "Forecast", DefaultValue = "0.1",
        MinValue = "0", MaxValue = "1", Step = "0.01")]
    public decimal InformationWeight { get; set; } = 0.1m;

    [Parameter("MinimumForecastReturn", Group = "Forecast", DefaultValue = "0.005",
        MinValue = "0", MaxValue = "0.5", Step = "0.001")]
    public decimal MinimumForecastReturn { get; set; } = 0.005m;

    [Parameter("MaximumAbsoluteForecastReturn", Group = "Forecast", DefaultValue = "0.05",
        MinValue = "0.001", MaxValue = "0.5", Step = "0.001")]
    public decimal MaximumAbsoluteForecastReturn { get; set; } = 0.05m;

    [Parameter("MaximumDisclosureAgeDaysAtSignal", Group = "Information timing", DefaultValue = 400,
        MinValue = 1, MaxValue = 3650, Step = 1)]
    public int MaximumDisclosureAgeDaysAtSignal { get; set; } = 400;

    [Parameter("AllowPublicationApproximation", Group = "Information timing", DefaultValue = false)]
    public bool AllowPublicationApproximation { get; set; } = false;

    [Parameter("MinimumEarningsToBook", Group = "Disclosure fields", DefaultValue = "0",
        MinValue = "0", MaxValue = "1", Step = "0.01")]
    public decimal MinimumEarningsToBook { get; set; } = 0m;

    public override void OnStart(ReplayContext context) { Initialize(); ResetInformation(); }
    public override void OnInformation(ReplayContext context, InformationEvent info)
    {
        if (info.Symbol == symbol) Information(context, info, "Fundamentals");
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol == symbol) Forecast(context, bar);
    }
    private bool RequiredMetric(string key) => key is "EPS" or "BPS";
    private bool HasRequiredValues() => disclosureMetrics.TryGetValue("EPS", out _)
        && disclosureMetrics.TryGetValue("BPS", out var book) && book > 0m;
    private decimal Feature() => disclosureMetrics["EPS"] / disclosureMetrics["BPS"];
    private bool FeatureAllowed(decimal value) => value > MinimumEarningsToBook;

    private DateTimeOffset? disclosurePublished;
    private string disclosureIdentity = "";
    private DateTimeOffset disclosureAvailable;
    private bool disclosureEligible;
    private readonly Dictionary<string, decimal> disclosureMetrics = new(StringComparer.Ordinal);
    public decimal? LastForecastReturn { get; private set; }
    public decimal? LastForecastPrice { get; private set; }
    public string LastInputStatus { get; private set; } = "Waiting for a complete disclosure and price bars";

    private void ResetInformation()
    {
        disclosurePublished = null; disclosureIdentity = ""; disclosureAvailable = default;
        disclosureEligible = false; disclosureMetrics.Clear();
        LastForecastReturn = null; LastForecastPrice = null;
        LastInputStatus = "Waiting for a complete disclosure and price bars";
    }

    private void Information(ReplayContext context, InformationEvent info, string kind)
    {
        if (info.Provider != "JQuantsV2" || info.Category != InformationCategory.Financial) return;
        string prefix = kind + ":" + symbol + ":";
        if (!info.EventId.StartsWith(prefix, StringComparison.Ordinal)) return;
        int colon = info.EventId.LastIndexOf(':');
        string batch = info.EventId[(colon + 1)..];
        if (colon <= prefix.Length || batch.Length != 4 || batch.Any(c => c < '0' || c > '9'))
        {
            disclosureEligible = false; disclosureMetrics.Clear(); CancelPendingEntries(context); return;
        }
        if (disclosurePublished is { } previous && info.PublishedUtc < previous) return;
        string identity = info.EventId[..colon];
        // Batches may share publication time. Never stitch metrics from different disclosures or capture times.
        if (identity != disclosureIdentity || info.AvailableUtc != disclosureAvailable || info.PublishedUtc != disclosurePublished)
        {
            disclosureIdentity = identity; disclosureAvailable = info.AvailableUtc;
            disclosurePublished = info.PublishedUtc; disclosureMetrics.Clear();
            disclosureEligible = AcceptedTiming(info);
            LastForecastReturn = null; LastForecastPrice = null;
            CancelPendingEntries(context);
        }
        if (!AcceptedTiming(info)) disclosureEligible = false;
        foreach (var metric in info.Metrics)
        {
            if (!RequiredMetric(metric.Key)) continue;
            if (disclosureMetrics.TryGetValue(metric.Key, out var existing) && existing != metric.Value)
            { disclosureEligible = false; continue; } // Conflicting duplicate batch is not a usable disclosure.
            disclosureMetrics[metric.Key] = metric.Value;
        }
        LastInputStatus = "Disclosure observed; required fields checked at the next completed bar";
        if (!disclosureEligible || !HasRequiredValues()) CancelPendingEntries(context);
    }

    private bool InformationRecent(DateTimeOffset now) => disclosureEligible
        && IsRecent(now, disclosurePublished, checked(MaximumDisclosureAgeDaysAtSignal * 24));

    private void Forecast(ReplayContext context, BarClose bar)
    {
        int lookback = TrendLookback;
        AddClose(bar.Close, lookback);
        LastForecastReturn = null; LastForecastPrice = null;
        if (prices.Count < lookback || !InformationRecent(bar.Timestamp) || !HasRequiredValues())
        {
            LastInputStatus = "Missing, excluded, or stale required disclosure; or price warm-up incomplete";
            Target(context, 0m); return;
        }
        decimal target = 0m;
        try
        {
            // Explicit one-next-bar heuristic: linearized price trend plus the current disclosure feature.
            // Not fitted ML, not an analyst target, and not a forecast of guaranteed profit.
            decimal trend = (bar.Close / prices.Peek() - 1m) / (lookback - 1);
            decimal feature = Feature();
            decimal maximum = MaximumAbsoluteForecastReturn;
            decimal forecast = Math.Clamp(checked(trend + InformationWeight * feature), -maximum, maximum);
            LastForecastReturn = forecast;
            LastForecastPrice = checked(bar.Close * (1m + forecast));
            LastInputStatus = "One-next-bar rule forecast available from observed inputs";
            target = FeatureAllowed(feature) && forecast > MinimumForecastReturn ? quantity : 0m;
        }
        catch (OverflowException)
        {
            LastForecastReturn = null; LastForecastPrice = null;
            LastInputStatus = "Forecast arithmetic unavailable";
        }
        Target(context, target);
    }

    // Only this strategy's order IDs are cancelled. Pending remaining quantities prevent duplicate entries.
    // Orders use the engine's later-observation fill model; information is not an executable price.
    private sealed class OrderReservation(bool seenPending)
    {
        public bool SeenPending { get; set; } = seenPending;
        public bool CancelSent { get; set; }
    }
    private readonly Dictionary<long, OrderReservation> ownedOrders = new();
    public string OrderState { get; private set; } = "No owned orders";
    private string symbol = "";
    private decimal quantity;
    private bool allowPublicationApproximation;
    private readonly Queue<decimal> prices = new();

    private void Initialize()
    {
        symbol = SymbolName;
        if (string.IsNullOrWhiteSpace(symbol) || symbol != symbol.Trim())
            throw new ArgumentException("Choose the exact common price/information dataset symbol.");
        quantity = Quantity;
        allowPublicationApproximation = AllowPublicationApproximation;
        prices.Clear(); ownedOrders.Clear(); OrderState = "No owned orders";
    }

    private bool AcceptedTiming(InformationEvent info) =>
        info.TimingBasis == InformationTimingBasis.SnapshotFetched || allowPublicationApproximation;

    private void CancelPendingEntries(ReplayContext context)
    {
        foreach (var order in context.PendingOrders.Where(order => ownedOrders.ContainsKey(order.Id)
            && order.Symbol == symbol && order.Side == OrderSide.Buy).ToArray())
        {
            ownedOrders[order.Id].SeenPending = true;
            CancelOwned(context, order.Id);
        }
    }

    private void CancelOwned(ReplayContext context, long id)
    {
        var reservation = ownedOrders[id];
        if (!reservation.CancelSent && context.CancelOrder(id)) reservation.CancelSent = true;
        if (reservation.CancelSent) OrderState = "Waiting for owned cancellation to leave the broker snapshot";
    }

    private void Target(ReplayContext context, decimal target)
    {
        var pending = context.PendingOrders.Where(order => ownedOrders.ContainsKey(order.Id)
            && order.Symbol == symbol).ToArray();
        var pendingIds = pending.Select(order => order.Id).ToHashSet();
        foreach (var order in pending) ownedOrders[order.Id].SeenPending = true;
        foreach (var tracked in ownedOrders.Where(pair => pair.Value.SeenPending && !pendingIds.Contains(pair.Key)).ToArray())
            ownedOrders.Remove(tracked.Key);
        // Broker snapshots may lag a newly submitted ID. Preserve its reservation instead of duplicating exposure.
        // If an order completes before ever appearing in PendingOrders, pause conservatively until strategy restart.
        if (ownedOrders.Values.Any(reservation => !reservation.SeenPending))
        { OrderState = "Waiting for submitted order to appear in the broker snapshot"; return; }
        if (ownedOrders.Values.Any(reservation => reservation.CancelSent))
        { OrderState = "Waiting for owned cancellation to leave the broker snapshot"; return; }
        decimal actual = context.TradingPositions.Where(position => position.Symbol == symbol)
            .Sum(position => position.Quantity);
        decimal projected = actual + pending.Sum(order => order.Side == OrderSide.Buy
            ? order.RemainingQuantity : -order.RemainingQuantity);
        if (projected == target) { OrderState = pending.Length == 0 ? "Target held" : "Owned pending order covers target"; return; }
        foreach (var order in pending) CancelOwned(context, order.Id);
        // Live cancellation is asynchronous: never submit an offsetting duplicate while cancellation is pending.
        if (context.PendingOrders.Any(order => ownedOrders.ContainsKey(order.Id) && order.Symbol == symbol)) return;
        actual = context.TradingPositions.Where(position => position.Symbol == symbol).Sum(position => position.Quantity);
        if (actual != target)
        {
            long id = SubmitMarketOrder(target > actual ? Buy : Sell, symbol, Math.Abs(target - actual));
            ownedOrders[id] = new OrderReservation(context.PendingOrders.Any(order => order.Id == id));
            OrderState = ownedOrders[id].SeenPending ? "Owned pending order covers target" : "Waiting for submitted order to appear in the broker snapshot";
        }
    }

    private void AddClose(decimal close, int capacity)
    {
        prices.Enqueue(close);
        while (prices.Count > capacity) prices.Dequeue();
    }

    private static bool IsRecent(DateTimeOffset now, DateTimeOffset? published, int maximumHours) =>
        published is { } date && now >= date && (now - date).TotalHours <= maximumHours;
}
""".ReplaceLineEndings("\n") + "\n";

    /// <summary>
    /// Source for a long-or-flat crossover in which the fast and slow SMAs may use different candle
    /// lengths; BarTimeframe follows the fast one. Nothing forces Fast below Slow, so the averages
    /// are compared as entered. Because the test is a strict fast &gt; slow, equal periods and
    /// equal timeframes produce equal values and keep the target at zero. Until both indicators
    /// report IsReady, the handler returns without calling SetTargetPosition, so warm-up leaves any
    /// existing position untouched. Closes for other symbols are ignored.
    /// </summary>
    public static string MovingAverageCrossoverSource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register once in OnStart: completed candles update both SMAs automatically.
// Prior selected replay data and compatible live history warm indicators automatically.
// IsReady protects against insufficient history; OnBarClosed runs once per candle.
// Choose separate timeframes in minutes. No Update call is needed.
// SetTargetPosition handles pending orders; bar-based orders fill on a later eligible observation.
public sealed class MovingAverageCrossover : Robot
{
    private BarIndicator<SimpleMovingAverage> sma_fast = null!;
    private BarIndicator<SimpleMovingAverage> sma_slow = null!;

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    [Parameter("Fast", Group = "Signal", DefaultValue = 10, MinValue = 1, MaxValue = 1000, Step = 1)]
    public int Fast { get; set; }

    [Parameter("Slow", Group = "Signal", DefaultValue = 30, MinValue = 1, MaxValue = 1000, Step = 1)]
    public int Slow { get; set; }

    [Parameter("Fast timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int FastTimeframeMinutes { get; set; } = 1;

    [Parameter("Slow timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int SlowTimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(FastTimeframeMinutes);

    public override void OnStart(ReplayContext context)
    {
        sma_fast = Indicators.SimpleMovingAverage(TimeSpan.FromMinutes(FastTimeframeMinutes), Fast, SymbolName);
        sma_slow = Indicators.SimpleMovingAverage(TimeSpan.FromMinutes(SlowTimeframeMinutes), Slow, SymbolName);

        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        // Compare the configured averages as entered; equal settings stay flat.
    }
    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName) return;
        if (!sma_fast.IsReady || !sma_slow.IsReady) return;

        if (sma_fast.Close > sma_slow.Close)
        {
            SetTargetPosition(SymbolName, Quantity); // Buy up to the desired position.
        }
        else
        {
            SetTargetPosition(SymbolName, 0m); // Sell the long position and stay flat.
        }
    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source for a long-only mean-reversion rule. The bands use a width of 1, so Upper minus
    /// Middle is one standard deviation of the prior window. Reading Previous keeps the closing
    /// candle out of its own mean. Example with EntryZ 2 and ExitZ 0: Middle 100 and Upper 102 give
    /// a deviation of 2, and a close of 95 gives z = -2.5, which goes long. The position is held
    /// until a later z reaches 0 or above, which means a close back at the prior mean. A zero
    /// deviation skips the candle and leaves the target unchanged.
    /// </summary>
    public static string MeanReversionSource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class MeanReversion : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private BarIndicator<BollingerBands> bands = null!;
    private bool longSignal;

    [Parameter("Period", Group = "Signal", DefaultValue = 20, MinValue = 3, MaxValue = 1000, Step = 1)]
    public int Period { get; set; }

    [Parameter("EntryZ", Group = "Signal", DefaultValue = "2", MinValue = "0.01", MaxValue = "20", Step = "0.01")]
    public decimal EntryZ { get; set; }

    [Parameter("ExitZ", Group = "Signal", DefaultValue = "0", MinValue = "0", MaxValue = "20", Step = "0.01")]
    public decimal ExitZ { get; set; }

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        bands = Indicators.BollingerBands(BarTimeframe, Period, 1m, SymbolName);
        longSignal = false;
        if (ExitZ >= EntryZ) throw new ArgumentException("ExitZ must be smaller than EntryZ.");
    }
    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName) return;
        // Previous excludes the current candle, preserving the prior-window z-score rule.
        var prior = bands.Previous;
        if (!prior.IsReady) return;
        decimal deviation = prior.Upper - prior.Middle; // One standard deviation.
        if (deviation <= 0m) return;
        decimal z = (bar.Close - prior.Middle) / deviation;
        if (!longSignal && z <= -EntryZ) longSignal = true;
        else if (longSignal && z >= -ExitZ) longSignal = false;
        SetTargetPosition(SymbolName, longSignal ? Quantity : 0m);
    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source for a long-or-flat channel breakout. The bar series holds Period + 1 completed
    /// candles, oldest first, so once it is full Take(Period) covers every candle except the
    /// newest. The current close is measured against those candles' highest high and lowest low. A
    /// close above the high sets the long signal and a close below the low clears it. A close
    /// inside the channel keeps the previous state, so with Period 20 a breakout position is held
    /// until a close under the prior 20-candle low. Until the series is full, the handler returns
    /// and leaves the target untouched.
    /// </summary>
    public static string ChannelBreakoutSource { get; } = """
using System;
using System.Linq;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class ChannelBreakout : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private StrategyBarSeries bars = null!;
    private bool longSignal;

    [Parameter("Period", Group = "Signal", DefaultValue = 20, MinValue = 2, MaxValue = 1000, Step = 1)]
    public int Period { get; set; }

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        bars = Indicators.Bars(BarTimeframe, Period + 1, SymbolName);
        longSignal = false;
    }
    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName) return;
        if (bars.Closed.Count < Period + 1) return;
        // Oldest first: exclude the newest candle from the prior high/low channel.
        var prior = bars.Closed.Take(Period);
        if (bar.Close > prior.Max(value => value.High)) longSignal = true;
        else if (bar.Close < prior.Min(value => value.Low)) longSignal = false;
        SetTargetPosition(SymbolName, longSignal ? Quantity : 0m);
    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source for trade-price momentum with hysteresis. The series keeps Lookback + 1 completed
    /// candles, so Closed[0] is the close from Lookback candles before the current one, and the
    /// change is measured in basis points. With ThresholdBps 5 and an old close of 100, a new close
    /// of 100.06 gives 6 bps and turns the signal long. A close of 99.94 gives -6 bps and turns it
    /// flat. Anything in between leaves the signal, and so the target, unchanged. A zero old close
    /// or a series that is not yet full skips the candle.
    /// </summary>
    public static string TradeMomentumSource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class TradeMomentum : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private StrategyBarSeries bars = null!;
    private bool longSignal;

    [Parameter("Lookback", Group = "Signal", DefaultValue = 20, MinValue = 2, MaxValue = 1000, Step = 1)]
    public int Lookback { get; set; }

    [Parameter("ThresholdBps", Group = "Signal", DefaultValue = "5", MinValue = "0.01", MaxValue = "10000", Step = "0.01")]
    public decimal ThresholdBps { get; set; }

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);
    public override BarPriceSource BarSource => BarPriceSource.Trade;

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        bars = Indicators.Bars(BarTimeframe, Lookback + 1, SymbolName, BarPriceSource.Trade);
        longSignal = false;
    }
    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName) return;
        if (bars.Closed.Count == Lookback + 1 && bars.Closed[0].Close != 0m)
        {
            var changeBps = (bar.Close / bars.Closed[0].Close - 1m) * 10000m;
            if (changeBps > ThresholdBps) longSignal = true;
            else if (changeBps < -ThresholdBps) longSignal = false;
            SetTargetPosition(SymbolName, longSignal ? Quantity : 0m);
        }
    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source for bid-candle momentum that also checks the latest quote at each close, and does
    /// nothing until a same-symbol quote has arrived. If either size is zero, or the spread in
    /// basis points of the midpoint exceeds MaximumSpreadBps, the signal is cleared and the target
    /// set to zero before any momentum test. For example, bid 99.9 and ask 100.1 give 0.2 / 100 ×
    /// 10000 = 20 bps, which passes the default of 50. An acceptable quote then runs the same
    /// Lookback + 1 basis-point rule as trade momentum, here over bid candles. The bar series is
    /// not cleared when flattening.
    /// </summary>
    public static string QuoteMomentumSource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class QuoteMomentum : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private StrategyBarSeries bars = null!;
    private bool longSignal;
    private Quote? lastQuote;

    [Parameter("Lookback", Group = "Signal", DefaultValue = 20, MinValue = 2, MaxValue = 1000, Step = 1)]
    public int Lookback { get; set; }

    [Parameter("ThresholdBps", Group = "Signal", DefaultValue = "5", MinValue = "0.01", MaxValue = "10000", Step = "0.01")]
    public decimal ThresholdBps { get; set; }

    [Parameter("MaximumSpreadBps", Group = "Signal", DefaultValue = "50", MinValue = "0.01", MaxValue = "10000", Step = "0.01")]
    public decimal MaximumSpreadBps { get; set; }

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);
    public override BarPriceSource BarSource => BarPriceSource.Bid;

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        bars = Indicators.Bars(BarTimeframe, Lookback + 1, SymbolName, BarPriceSource.Bid);
        longSignal = false; lastQuote = null;
    }
    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (quote.Symbol == SymbolName) lastQuote = quote;
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName || lastQuote is not { } quote) return;
        if (quote.BidSize == 0m || quote.AskSize == 0m || (quote.Ask - quote.Bid) / quote.Midpoint * 10000m > MaximumSpreadBps)
        { longSignal = false; SetTargetPosition(SymbolName, 0m); return; }
        if (bars.Closed.Count == Lookback + 1 && bars.Closed[0].Close != 0m)
        {
            var changeBps = (bar.Close / bars.Closed[0].Close - 1m) * 10000m;
            if (changeBps > ThresholdBps) longSignal = true;
            else if (changeBps < -ThresholdBps) longSignal = false;
            SetTargetPosition(SymbolName, longSignal ? Quantity : 0m);
        }
    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source that trades two symbols independently, with one SMA each. OnStart rejects an
    /// OtherSymbol that is blank, padded or equal to SymbolName. It then registers one average per
    /// symbol in a dictionary that uses ordinal key comparison. OnBarClosed looks up the bar's own
    /// symbol, so candles for any unregistered symbol are ignored. It sets that symbol's target to
    /// Quantity when its close is above its average, and to zero otherwise. Both averages share
    /// BarTimeframe and Period, but each becomes ready only from its own symbol's candles, so one
    /// symbol can trade while the other is still warming up.
    /// </summary>
    public static string MultiSymbolTrendSource { get; } = """
using System;
using System.Collections.Generic;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class MultiSymbolTrend : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Symbol follows the callback instrument; use Symbols.GetSymbol(name) outside callbacks.

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private readonly Dictionary<string, BarIndicator<SimpleMovingAverage>> averages = new(StringComparer.Ordinal);

    [Parameter("OtherSymbol", Group = "Trading", DefaultValue = "DEMO2")]
    public string OtherSymbol { get; set; } = "DEMO2";

    [Parameter("Period", Group = "Signal", DefaultValue = 20, MinValue = 2, MaxValue = 1000, Step = 1)]
    public int Period { get; set; }

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        averages.Clear();
        if (string.IsNullOrWhiteSpace(OtherSymbol) || OtherSymbol == SymbolName || OtherSymbol != OtherSymbol.Trim())
            throw new ArgumentException("OtherSymbol must identify a distinct configured dataset symbol.");
        averages[SymbolName] = Indicators.SimpleMovingAverage(BarTimeframe, Period, SymbolName);
        averages[OtherSymbol] = Indicators.SimpleMovingAverage(BarTimeframe, Period, OtherSymbol);
    }
    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (!averages.TryGetValue(bar.Symbol, out var average)) return;
        if (average.IsReady) SetTargetPosition(bar.Symbol, bar.Close > average.Close ? Quantity : 0m);
    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source that gates a trade-price SMA rule by two local sessions. InSession converts the bar
    /// time with TimeZoneInfo.ConvertTime, so daylight-saving offsets come from the zone's rules.
    /// It then counts minutes since local midnight. In the Asia zone 540 is 09:00 and 930 is 15:30;
    /// in the America zone 570 is 09:30 and 960 is 16:00. Each start is inclusive and each end
    /// exclusive, Monday to Friday. A bar inside neither session sets the target to zero, even
    /// during warm-up. Inside either session, the target is Quantity when the close is above the
    /// average. FindSystemTimeZoneById throws for an id the host does not know.
    /// </summary>
    public static string MultiTimeZoneSessionTrendSource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class MultiTimeZoneSessionTrend : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private BarIndicator<SimpleMovingAverage> average = null!;
    private TimeZoneInfo tokyo = TimeZoneInfo.Utc, newYork = TimeZoneInfo.Utc;

    [Parameter("Period", Group = "Signal", DefaultValue = 20, MinValue = 2, MaxValue = 1000, Step = 1)]
    public int Period { get; set; }

    [Parameter("AsiaTimeZone", Group = "Session", DefaultValue = "Asia/Tokyo")]
    public string AsiaTimeZone { get; set; } = "Asia/Tokyo";

    [Parameter("AmericaTimeZone", Group = "Session", DefaultValue = "America/New_York")]
    public string AmericaTimeZone { get; set; } = "America/New_York";

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);
    public override BarPriceSource BarSource => BarPriceSource.Trade;

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        average = Indicators.SimpleMovingAverage(BarTimeframe, Period, SymbolName, BarPriceSource.Trade);
        tokyo = TimeZoneInfo.FindSystemTimeZoneById(AsiaTimeZone);
        newYork = TimeZoneInfo.FindSystemTimeZoneById(AmericaTimeZone);
    }
    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName) return;
        if (!InSession(bar.Timestamp, tokyo, 540, 930) && !InSession(bar.Timestamp, newYork, 570, 960))
        { SetTargetPosition(SymbolName, 0m); return; }
        // Prices warm across sessions; the named-zone schedule controls trading, not indicator history.
        if (average.IsReady) SetTargetPosition(SymbolName, bar.Close > average.Close ? Quantity : 0m);
    }
    private static bool InSession(DateTimeOffset utc, TimeZoneInfo zone, int startMinute, int endMinute)
    {
        var local = TimeZoneInfo.ConvertTime(utc, zone);
        var minute = local.Hour * 60 + local.Minute;
        return local.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && minute >= startMinute && minute < endMinute;
    }
}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source that confirms trade-candle momentum with quotes. OnQuote stores null in place of a
    /// quote with a zero size or a spread above MaximumSpreadBps, so one unacceptable quote
    /// replaces the last good one. At each close the quote's age is measured against the latest
    /// trade, not the bar. A missing quote, a quote newer than the trade (negative age) or one
    /// older than MaximumQuoteAgeSeconds flattens the target and clears the signal. Entry needs a
    /// change above ThresholdBps and a trade at or above the ask. Exit follows a change below
    /// -ThresholdBps or a trade under the midpoint. Nothing runs until a trade arrives.
    /// </summary>
    public static string QuoteTradeConfirmationSource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Register timeframe history once in OnStart. Completed candles update automatically.
// Earlier selected data and compatible live history warm prices without trading.
// OnBarClosed runs once per completed timeframe candle; no timestamp guard is needed.
public sealed class QuoteTradeConfirmation : Robot
{

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    private StrategyBarSeries bars = null!;
    private Quote? lastQuote;
    private Trade? lastTrade;
    private bool longSignal;

    [Parameter("Lookback", Group = "Signal", DefaultValue = 10, MinValue = 2, MaxValue = 1000, Step = 1)]
    public int Lookback { get; set; }

    [Parameter("ThresholdBps", Group = "Signal", DefaultValue = "5", MinValue = "0.01", MaxValue = "10000", Step = "0.01")]
    public decimal ThresholdBps { get; set; }

    [Parameter("MaximumQuoteAgeSeconds", Group = "Signal", DefaultValue = 5, MinValue = 1, MaxValue = 1000, Step = 1)]
    public int MaximumQuoteAgeSeconds { get; set; }

    [Parameter("MaximumSpreadBps", Group = "Signal", DefaultValue = "50", MinValue = "0.01", MaxValue = "10000", Step = "0.01")]
    public decimal MaximumSpreadBps { get; set; }

    // Minutes per completed candle: 1, 5, 15, 30, 60, or another whole-minute divisor of 1440.

    [Parameter("Timeframe minutes", Group = "Timeframe", DefaultValue = 1, MinValue = 1, MaxValue = 1440, Step = 1)]
    public int TimeframeMinutes { get; set; } = 1;

    public override TimeSpan BarTimeframe => TimeSpan.FromMinutes(TimeframeMinutes);
    public override BarPriceSource BarSource => BarPriceSource.Trade;

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName) || SymbolName != SymbolName.Trim())
            throw new ArgumentException("Set Symbol to the selected data symbol.");
        bars = Indicators.Bars(BarTimeframe, Lookback + 1, SymbolName, BarPriceSource.Trade);
        lastQuote = null; lastTrade = null; longSignal = false;
    }
    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (quote.Symbol != SymbolName) return;
        lastQuote = quote.BidSize == 0m || quote.AskSize == 0m || (quote.Ask - quote.Bid) / quote.Midpoint * 10000m > MaximumSpreadBps ? null : quote;
    }
    public override void OnTrade(ReplayContext context, Trade trade)
    {
        if (trade.Symbol == SymbolName) lastTrade = trade;
    }

    public override void OnBarClosed(ReplayContext context, BarClose bar)
    {
        if (bar.Symbol != SymbolName || lastTrade is not { } trade) return;
        var age = lastQuote is null ? TimeSpan.MaxValue : trade.Timestamp - lastQuote.Timestamp;
        if (lastQuote is null || age < TimeSpan.Zero || age > TimeSpan.FromSeconds(MaximumQuoteAgeSeconds))
        { longSignal = false; SetTargetPosition(SymbolName, 0m); return; }
        if (bars.Closed.Count == Lookback + 1 && bars.Closed[0].Close != 0m)
        {
            var bps = (bar.Close / bars.Closed[0].Close - 1m) * 10000m;
            if (bps > ThresholdBps && trade.Price >= lastQuote.Ask) longSignal = true;
            else if (bps < -ThresholdBps || trade.Price < lastQuote.Midpoint) longSignal = false;
            SetTargetPosition(SymbolName, longSignal ? Quantity : 0m);
        }

    }

}
""".ReplaceLineEndings("\n") + "\n";
    /// <summary>
    /// Source for a two-sided limit ladder rebuilt from quotes. With trading hours on, OnStart
    /// splits windows that cross midnight into two clock segments and rejects any overlap. For such
    /// windows, ActiveWindow checks times before the end against the previous day's weekday. In
    /// OnQuote, held inventory fills inner levels on its own side and limits that side's budget.
    /// MaximumInventory 4, QuantityPerLevel 1, Levels 2 and a position of 3 leave a buy budget of
    /// 1, but both buy levels are occupied. The sell side gets budget 7, unless SellLimitCapacity
    /// is smaller, and posts 1 per level. A level that does not improve on the previous price moves
    /// one step outward.
    /// </summary>
    public static string PassiveBidAskLadderSource { get; } = """
using System;
using System.Linq;
using System.Globalization;
using WelviTor.Engine;
using WelviTor.Strategies;
namespace StudioExamples;
// Independently authored educational example. No profitability or execution guarantee.
// Signals use observations already delivered; the engine fills only on later eligible events.
public sealed class PassiveBidAskLadder : Robot
{
    // Keep the saved key "Symbol" while freeing the instrument API for direct use.
    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Bind metadata during startup and clock callbacks as well as quote callbacks.
    protected override string? SymbolNameOverride => SymbolName;

    [Parameter("Levels", Group = "Signal", DefaultValue = 2, MinValue = 1, MaxValue = 5, Step = 1)]
    public int Levels { get; set; }

    [Parameter("QuantityPerLevel", Group = "Signal", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int QuantityPerLevel { get; set; }

    [Parameter("MaximumInventory", Group = "Signal", DefaultValue = 4, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int MaximumInventory { get; set; }

    [Parameter("RefreshEveryQuotes", Group = "Signal", DefaultValue = 1, MinValue = 1, MaxValue = 10000, Step = 1)]
    public int RefreshEveryQuotes { get; set; }

    [Parameter("TickSize", Group = "Signal", DefaultValue = "0", MinValue = "0", MaxValue = "1000", Step = "0.00000001")]
    public decimal TickSize { get; set; }

    [Parameter("Use local trading hours", Group = "Trading hours", DefaultValue = false)]
    public bool UseTradingHours { get; set; }

    [Parameter("Start local (HH:mm)", Group = "Trading hours", DefaultValue = "09:00")]
    public string TradingStart { get; set; } = "09:00";

    [Parameter("End local (HH:mm, exclusive)", Group = "Trading hours", DefaultValue = "15:30")]
    public string TradingEnd { get; set; } = "15:30";

    [Parameter("Session start days", Group = "Trading hours", DefaultValue = "Monday,Tuesday,Wednesday,Thursday,Friday")]
    public string TradingDays { get; set; } = "Monday,Tuesday,Wednesday,Thursday,Friday";

    [Parameter("Local windows (HH:mm-HH:mm; blank uses start/end)", Group = "Trading hours", DefaultValue = "")]
    public string TradingWindows { get; set; } = "";

    private (TimeSpan Start, TimeSpan End)[] windows = Array.Empty<(TimeSpan, TimeSpan)>();
    private DayOfWeek[] sessionDays = Array.Empty<DayOfWeek>();
    public override bool ManagedOrderScheduleEnabled => UseTradingHours;

    protected override bool IsLimitOrderTimeAllowed(string symbol, DateTimeOffset timestamp)
    {
        // Extra selected instruments have no ladder here; OnQuote ignores them.
        if (symbol != SymbolName) return true;
        return ActiveWindow(timestamp) >= 0;
    }

    private int ActiveWindow(DateTimeOffset timestamp)
    {
        var local = TimeZoneInfo.ConvertTime(timestamp, Symbol.TimeZone);
        for (var i = 0; i < windows.Length; i++)
        {
            var (start, end) = windows[i];
            var time = local.TimeOfDay;
            var day = start >= end && time < end ? local.AddDays(-1).DayOfWeek : local.DayOfWeek;
            var inside = start == end || (start > end ? time >= start || time < end : time >= start && time < end);
            if (inside && sessionDays.Contains(day)) return i;
        }
        return -1;
    }

    protected override string? LimitOrderSessionKey(string symbol, DateTimeOffset timestamp)
    {
        if (symbol != SymbolName) return null;
        var index = ActiveWindow(timestamp);
        if (index < 0) return null;
        var (start, end) = windows[index];
        var zone = Symbol.TimeZone;
        var local = TimeZoneInfo.ConvertTime(timestamp, zone);
        var day = start >= end && local.TimeOfDay < end ? local.Date.AddDays(-1) : local.Date;
        var endDay = start >= end ? day.AddDays(1) : day;
        // Distinct windows also cancel old orders when replay has no event during a break.
        var repeatedBoundary = zone.IsAmbiguousTime(day.Add(start)) || zone.IsAmbiguousTime(endDay.Add(end));
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "/" + index
            + (repeatedBoundary ? "/" + local.Offset.ToString() : "");
    }

    public override bool LimitOrderRefreshOnlyOnChange => true;

    // Optional cadence setting. Robot manages quote limit orders automatically, even without this override.
    public override int LimitOrderRefreshQuotes => RefreshEveryQuotes;

    public override void OnStart(ReplayContext context)
    {
        if (string.IsNullOrWhiteSpace(SymbolName)) throw new ArgumentException("Supply the configured quote symbol.");
        _ = Symbol.Name; // Require the configured instrument to be selected.
        if (!UseTradingHours) return;
        _ = Symbol.TimeZone; // Require an explicit exchange zone before any order can be submitted.
        TimeSpan ParseTime(string value)
        {
            if (!TimeSpan.TryParseExact(value.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var time))
                throw new ArgumentException("Trading hours must use 24-hour HH:mm (00:00 through 23:59).");
            return time;
        }
        if (string.IsNullOrWhiteSpace(TradingWindows))
            windows = new[] { (ParseTime(TradingStart), ParseTime(TradingEnd)) };
        else
        {
            var entries = TradingWindows.Split(';', StringSplitOptions.TrimEntries);
            if (entries.Length > 8) throw new ArgumentException("Supply at most eight local trading windows.");
            windows = entries.Select(entry =>
            {
                var bounds = entry.Split('-', StringSplitOptions.TrimEntries);
                if (bounds.Length != 2) throw new ArgumentException("TradingWindows must use HH:mm-HH:mm separated by semicolons.");
                return (ParseTime(bounds[0]), ParseTime(bounds[1]));
            }).OrderBy(w => w.Item1).ToArray();
        }
        // Compare the daily clock segments, including both sides of midnight. Adjacent bounds are allowed.
        var segments = windows.SelectMany(w => w.Start == w.End ? new[] { (TimeSpan.Zero, TimeSpan.FromDays(1)) }
            : w.Start < w.End ? new[] { (w.Start, w.End) }
            : new[] { (w.Start, TimeSpan.FromDays(1)), (TimeSpan.Zero, w.End) })
            .Where(w => w.Item1 < w.Item2).OrderBy(w => w.Item1).ToArray();
        if (segments.Zip(segments.Skip(1), (a, b) => a.Item2 > b.Item1).Any(overlap => overlap))
            throw new ArgumentException("Trading windows must not overlap; a 24-hour window must stand alone.");
        var names = TradingDays.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (names.Length == 0 || names.Any(n => !Enum.GetNames<DayOfWeek>().Contains(n, StringComparer.OrdinalIgnoreCase)))
            throw new ArgumentException("TradingDays must list full English weekday names separated by commas.");
        sessionDays = names.Select(n => Enum.Parse<DayOfWeek>(n, true)).Distinct().ToArray();
    }
    public override void OnQuote(ReplayContext context, Quote quote)
    {
        if (quote.Symbol != SymbolName) return;
        var position = context.Positions.Where(p => p.Symbol == quote.Symbol).Sum(p => p.Quantity);
        var maximum = MaximumInventory;
        // Zero reads Symbol.TickSize; retain a positive legacy TickSize as an explicit spacing override.
        // Automatic levels walk the instrument price bands through NormalizePrice.
        var tick = TickSize == 0m ? Symbol.TickSize : TickSize;
        if (tick < 0m) throw new InvalidOperationException("The price increment cannot be negative.");
        foreach (var side in new[] { OrderSide.Buy, OrderSide.Sell })
        {
            // Existing net inventory occupies inner levels on its own side, including partial levels.
            // Account inventory includes manual exposure; only this strategy's pending orders are refreshed.
            var occupied = Math.Max(0m, side == OrderSide.Buy ? position : -position);
            var budget = Math.Max(0m, side == OrderSide.Buy ? maximum - position : maximum + position);
            // A long-only broker reserves other strategies' and manual sell orders first.
            if (side == OrderSide.Sell && context.SellLimitCapacity(SymbolName) is { } available) budget = Math.Min(budget, available);
            decimal? previousPrice = null;
            for (var level = 0; level < Levels; level++)
            {
                var capacity = Math.Max(0m, QuantityPerLevel - Math.Clamp(occupied - level * QuantityPerLevel, 0m, QuantityPerLevel));
                var amount = Math.Min(budget, capacity);
                var reference = side == OrderSide.Buy ? quote.Bid : quote.Ask;
                var requested = TickSize > 0m ? PriceGrid.Round(reference, tick, side, level) : reference;
                if (requested <= 0m) continue;
                var price = Symbol.NormalizePrice(requested, side, TickSize > 0m ? 0 : level);
                if (price <= 0m) break;
                // A custom spacing smaller than the broker increment must not collapse two levels to one price.
                if (previousPrice is { } previous && (side == OrderSide.Buy ? price >= previous : price <= previous))
                    price = Symbol.NormalizePrice(previous, side, 1);
                previousPrice = price;
                if (amount <= 0m || price <= 0m) continue;
                budget -= amount;
                context.SubmitLimitOrder(side, SymbolName, amount, price);
            }
        }
    }
}
""".ReplaceLineEndings("\n") + "\n";
}

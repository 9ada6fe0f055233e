/*
 * Keeps the running state behind a robot's technical indicators and returns updated snapshots as
 * market events arrive. Inline calls made inside a quote, trade or bar callback find their state
 * by call site or explicit key, plus symbol and event type, and each state caches its result per
 * event ordinal so that repeated calls in one event agree. The Create methods and the bar-based
 * overloads instead register reusable objects whose Live check fails once Reset starts a new run.
 * Bar series are registered before any event, seeded through HistoryRequests and SeedHistory, then
 * fed by ObserveBars. Shared counters cap series, registrations, bar series and retained values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>Maintains incremental strategy indicators for one robot run.</summary>
public sealed class StrategyIndicators
{
    /// <summary>
    /// Cap on the combined number of entries in averages and extended, and separately on Register
    /// calls.
    /// </summary>
    const int maxSeries = 4096;
    /// <summary>
    /// Budget of retained values per run, summed into reservedCapacity from periods, extra bar
    /// history and bar-indicator capacities.
    /// </summary>
    const int maxHistoryCount = 1000000;
    readonly Func<ReplayContext> context;
    int reservedCapacity;
    /// <summary>
    /// Bumped by Reset so that Live closures captured by Register before the reset can tell that
    /// they belong to an earlier run.
    /// </summary>
    int generation;
    /// <summary>
    /// Counts Register calls from both bar series and reusable indicators; it is not tied to the
    /// dictionary sizes.
    /// </summary>
    int registrations;
    /// <summary>
    /// One series per symbol, timeframe and resolved price source, so repeated Bars requests with
    /// the same arguments share one object.
    /// </summary>
    readonly Dictionary<(string, TimeSpan, BarPriceSource), StrategyBarSeries> barSeries = new();
    /// <summary>
    /// Simple moving averages live apart from the other indicator kinds, but both dictionaries
    /// count toward the same maxSeries limit.
    /// </summary>
    readonly Dictionary<SeriesKey, AverageState> averages = new();
    /// <summary>
    /// Values are Cached&lt;T&gt; subclasses stored as object and cast back in State&lt;T&gt;.
    /// </summary>
    readonly Dictionary<ExtendedKey, object> extended = new();

    internal StrategyIndicators(Func<ReplayContext> context) => this.context = context;
    /// <summary>
    /// Clears every table and budget for a new run. Incrementing generation is what makes
    /// indicators and bar series created earlier throw on their Live check.
    /// </summary>
    internal void Reset()
    {
        averages.Clear();
        extended.Clear();
        reservedCapacity = 0;
        generation++;
        registrations = 0;
        barSeries.Clear();
    }

    /// <summary>Returns the simple moving average of the supplied value through the current event.</summary>
    public SimpleMovingAverage SimpleMovingAverage(
        decimal value, int period, string? key = null,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0,
        [CallerArgumentExpression(nameof(value))] string expression = "")
        => UpdateAverage(value, period, key, file, member, line, expression);
    /// <summary>
    /// Shared by the inline SMA and CreateSimpleMovingAverage. The registration object is null for
    /// inline calls and a unique identity for created indicators, which keeps each created SMA
    /// separate from every other one.
    /// </summary>
    private SimpleMovingAverage UpdateAverage(decimal value, int period, string? key, string file, string member, int line, string expression, object? registration = null)
    {
        if (period is < 1 or > 1000000) throw new ArgumentOutOfRangeException(nameof(period), "Use 1..1,000,000 observations.");
        if (key is not null && key.Length > 256) throw new ArgumentException("Indicator keys cannot exceed 256 characters.", nameof(key));
        var ctx = context(); var current = ctx.CurrentEvent;
        // Any other event kind, or no event at all, is rejected, because the event's symbol and
        // type are part of the series identity.
        if (current is not (Quote or Trade or BarOpen or BarClose)) throw new InvalidOperationException("Update indicators inside a quote, trade or bar callback.");
        // With an explicit key, file, member, line and expression are blanked, so calls from
        // different places that share a key, period, symbol and event type share one state.
        // Without a key, the argument text keeps two calls on the same line apart. Symbol and
        // event type in the key give one call site separate histories per instrument and per
        // quote, trade or bar event.
        var id = new SeriesKey(key ?? file, key is null ? member : "", key is null ? line : 0, key is null ? expression : "", period, current.Symbol, current.GetType(), registration);
        if (!averages.TryGetValue(id, out var state))
        {
            // New series only: both the series count and the retained-value budget are checked
            // before anything is stored, so a refused series leaves the tables unchanged.
            if (averages.Count + extended.Count >= maxSeries || period > maxHistoryCount - reservedCapacity)
                throw new InvalidOperationException("Indicator history exceeds 4,096 series or 1,000,000 retained values per Robot.");
            state = new(period);
            // The SMA reserves exactly period values, matching the queue that AverageState fills.
            averages.Add(id, state); reservedCapacity += period;
        }
        // The event ordinal lets AverageState return the same snapshot when this call site runs
        // again within one event.
        return state.Update(value, ctx.EventOrdinal);
    }

    /// <summary>Returns the exponential moving average of the supplied value through the current event.</summary>
    public ExponentialMovingAverage ExponentialMovingAverage(
        decimal value, int period, string? key = null,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0,
        [CallerArgumentExpression(nameof(value))] string expression = "")
    {
        // The EMA keeps no queue but still reserves period values of budget through State. Zeros
        // fill the unused second and third period slots and the factor.
        var (state,ordinal)=State<EmaState>(period,0,0,0,key,file,member,line,expression,()=>new EmaState(period)); return state.Update(new(value,0,0),ordinal);
    }
    /// <summary>Returns the Wilder relative strength index of the supplied value through the current event.</summary>
    public RelativeStrengthIndex RelativeStrengthIndex(
        decimal value, int period, string? key = null,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0,
        [CallerArgumentExpression(nameof(value))] string expression = "")
    {
        var (state,ordinal)=State<RsiState>(period,0,0,0,key,file,member,line,expression,()=>new RsiState(period)); return state.Update(new(value,0,0),ordinal);
    }
    /// <summary>Returns Bollinger Bands of the supplied value through the current event.</summary>
    public BollingerBands BollingerBands(
        decimal value, int period=20, decimal deviations=2m, string? key = null,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0,
        [CallerArgumentExpression(nameof(value))] string expression = "")
    {
        if (deviations <= 0) throw new ArgumentOutOfRangeException(nameof(deviations), "Use a positive deviation multiplier.");
        // Deviations become the key's Factor, so bands that differ only in multiplier keep
        // separate state.
        var (state,ordinal)=State<BandsState>(period,0,0,deviations,key,file,member,line,expression,()=>new BandsState(period,deviations)); return state.Update(new(value,0,0),ordinal);
    }
    /// <summary>Returns MACD components of the supplied value through the current event.</summary>
    public MovingAverageConvergenceDivergence MovingAverageConvergenceDivergence(
        decimal value, int fastPeriod=12, int slowPeriod=26, int signalPeriod=9, string? key = null,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0,
        [CallerArgumentExpression(nameof(value))] string expression = "")
    {
        // State validates only the first period, so the slow and signal periods are checked here.
        Period(fastPeriod); Period(slowPeriod); Period(signalPeriod);
        if (fastPeriod >= slowPeriod) throw new ArgumentException("Fast period must be less than slow period.", nameof(fastPeriod));
        var (state,ordinal)=State<MacdState>(fastPeriod,slowPeriod,signalPeriod,0,key,file,member,line,expression,()=>new MacdState(fastPeriod,slowPeriod,signalPeriod)); return state.Update(new(value,0,0),ordinal);
    }
    /// <summary>Returns Wilder ATR using the supplied high, low and close of the current event.</summary>
    public AverageTrueRange AverageTrueRange(
        decimal high, decimal low, decimal close, int period=14, string? key = null,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0,
        [CallerArgumentExpression(nameof(high))] string highExpression = "",
        [CallerArgumentExpression(nameof(low))] string lowExpression = "",
        [CallerArgumentExpression(nameof(close))] string closeExpression = "")
    {
        if (high < low || close < low || close > high) throw new ArgumentException("Require low <= close <= high.", nameof(high));
        // The three argument texts are joined with newlines into one site expression, so two ATR
        // calls on one line differ if any of their arguments differ.
        var (state,ordinal)=State<AtrState>(period,0,0,0,key,file,member,line,highExpression+"\n"+lowExpression+"\n"+closeExpression,()=>new AtrState(period)); return state.Update(new(high,low,close),ordinal);
    }

    static void Period(int period) { if (period is < 1 or > 1000000) throw new ArgumentOutOfRangeException(nameof(period), "Use 1..1,000,000 observations."); }
    (T State,long Ordinal) State<T>(int first,int second,int third,decimal factor,string? key,string file,string member,int line,string expression,Func<T> create,object? registration=null) where T:class
    {
        // Same validation as UpdateAverage; the second and third periods are validated by the
        // callers.
        Period(first); if (key is not null && key.Length>256) throw new ArgumentException("Indicator keys cannot exceed 256 characters.",nameof(key));
        var ctx=context(); var current=ctx.CurrentEvent; if(current is not (Quote or Trade or BarOpen or BarClose)) throw new InvalidOperationException("Update indicators inside a quote, trade or bar callback.");
        // ExtendedKey adds the result type, the extra periods and the factor, so an EMA and an RSI
        // sharing an explicit key and period still get different states.
        var id=new SeriesKey(key??file,key is null?member:"",key is null?line:0,key is null?expression:"",first,current.Symbol,current.GetType(),registration); var eid=new ExtendedKey(id,typeof(T),second,third,factor);
        // The reserved capacity is the sum of all periods. For a default MACD it is 12+26+9 = 47.
        // The create delegate runs only when the key is new.
        if(!extended.TryGetValue(eid,out var found)){ int capacity=checked(first+second+third); if(averages.Count+extended.Count>=maxSeries||capacity>maxHistoryCount-reservedCapacity)throw new InvalidOperationException("Indicator history exceeds 4,096 series or 1,000,000 retained values per Robot."); extended.Add(eid,found=create()); reservedCapacity+=capacity; }
        return ((T)found,ctx.EventOrdinal);
    }

    (object Identity,Action Live) Register()
    {
        // The context accessor is invoked before the limit check, but its result is not used.
        context();
        if(registrations>=maxSeries) throw new InvalidOperationException("Create at most 4,096 reusable indicators per Robot run.");
        registrations++; var run=generation;
        // The identity object has no content and serves only as a unique key part. The closure
        // compares the generation captured now with the current one and throws after any later
        // Reset.
        return(new object(),()=>{if(run!=generation) throw new InvalidOperationException("This indicator belongs to an earlier run. Create it again in OnStart.");});
    }
    /// <summary>
    /// Passes a null key and empty site details, so the identity object, the event symbol and the
    /// event type alone separate this indicator's state.
    /// </summary>
    T Registered<TState,T>(Input input,int first,int second,int third,decimal factor,object identity,Func<TState> create) where TState:Cached<T>
    { var (state,ordinal)=State<TState>(first,second,third,factor,null,"","",0,"",create,identity); return state.Update(input,ordinal); }
    /// <summary>Creates one incrementally updated live simple moving average.</summary>
    public SimpleMovingAverageIndicator CreateSimpleMovingAverage(int period)
    { Period(period); var registration=Register(); return new(new(period,0,0),registration.Live,v=>UpdateAverage(v,period,null,"","",0,"",registration.Identity)); }
    /// <summary>Creates one incrementally updated live exponential moving average.</summary>
    public ExponentialMovingAverageIndicator CreateExponentialMovingAverage(int period)
    { Period(period); var registration=Register(); return new(new(period,0,0),registration.Live,v=>Registered<EmaState,ExponentialMovingAverage>(new(v,0,0),period,0,0,0,registration.Identity,()=>new EmaState(period))); }
    /// <summary>Creates one incrementally updated live Wilder RSI.</summary>
    public RelativeStrengthIndexIndicator CreateRelativeStrengthIndex(int period)
    { Period(period); var registration=Register(); return new(new(period,0,50),registration.Live,v=>Registered<RsiState,RelativeStrengthIndex>(new(v,0,0),period,0,0,0,registration.Identity,()=>new RsiState(period))); }
    /// <summary>Creates one incrementally updated live Bollinger band calculation.</summary>
    public BollingerBandsIndicator CreateBollingerBands(int period=20,decimal deviations=2m)
    { Period(period); if(deviations<=0)throw new ArgumentOutOfRangeException(nameof(deviations)); var registration=Register(); return new(new(period,0,deviations,0,0,0),registration.Live,v=>Registered<BandsState,BollingerBands>(new(v,0,0),period,0,0,deviations,registration.Identity,()=>new BandsState(period,deviations))); }
    /// <summary>Creates one incrementally updated live MACD calculation.</summary>
    public MovingAverageConvergenceDivergenceIndicator CreateMovingAverageConvergenceDivergence(int fastPeriod=12,int slowPeriod=26,int signalPeriod=9)
    { Period(fastPeriod);Period(slowPeriod);Period(signalPeriod);if(fastPeriod>=slowPeriod)throw new ArgumentException("Fast period must be less than slow period.",nameof(fastPeriod));var registration=Register();return new(new(fastPeriod,slowPeriod,signalPeriod,0,0,0,0),registration.Live,v=>Registered<MacdState,MovingAverageConvergenceDivergence>(new(v,0,0),fastPeriod,slowPeriod,signalPeriod,0,registration.Identity,()=>new MacdState(fastPeriod,slowPeriod,signalPeriod))); }
    /// <summary>Creates one incrementally updated live Wilder ATR calculation.</summary>
    public AverageTrueRangeIndicator CreateAverageTrueRange(int period=14)
    { Period(period);var registration=Register();return new(new(period,0,0),registration.Live,(h,l,c)=>{if(h<l||c<l||c>h)throw new ArgumentException("Require low <= close <= high.","high");return Registered<AtrState,AverageTrueRange>(new(h,l,c),period,0,0,0,registration.Identity,()=>new AtrState(period));}); }

    /// <summary>
    /// Record-struct equality compares every field, including the registration object by reference,
    /// which is what makes each created indicator's key unique.
    /// </summary>
    readonly record struct SeriesKey(string FileOrKey,string Member,int Line,string Expression,int Period,string Symbol,Type EventType,object? Registration=null);
    readonly record struct ExtendedKey(SeriesKey Site,Type Result,int Second,int Third,decimal Factor);
    /// <summary>
    /// Fixed window of the last period values with a running sum, so each update costs constant
    /// time.
    /// </summary>
    sealed class AverageState(int period)
    {
        readonly Queue<decimal> values = new();
        decimal sum;
        decimal lastInput;
        /// <summary>
        /// Null until the first update, so the first call never takes the same-event branch.
        /// </summary>
        long? lastOrdinal;
        SimpleMovingAverage snapshot=default;
        public SimpleMovingAverage Update(decimal value,long ordinal)
        {
            // A repeat within one event returns the cached snapshot and does not advance the
            // window. Only a different value in that event is an error.
            if(lastOrdinal==ordinal)
            {
                if(value!=lastInput) throw new InvalidOperationException("One indicator received different values in the same event. Use distinct keys or call sites.");
                return snapshot;
            }
            // The new sum is computed before any field changes, so a decimal overflow throws and
            // leaves the window and sum untouched. With period 3 and window 1,2,3 (sum 6), adding
            // 4 gives 6-1+4 = 9.
            decimal newSum=sum-(values.Count==period?values.Peek():0m)+value;
            if(values.Count==period)values.Dequeue(); values.Enqueue(value); sum=newSum; lastInput=value; lastOrdinal=ordinal;
            // The divisor is the current fill. The first value v gives v/1, and the full example
            // window 2,3,4 gives 9/3 = 3.
            return snapshot=new(period,values.Count,sum/values.Count);
        }
    }

    /// <summary>
    /// Carries up to three prices. Single-value indicators fill only First, and ATR uses high, low
    /// and close.
    /// </summary>
    readonly record struct Input(decimal First,decimal Second,decimal Third);
    /// <summary>
    /// Registers or reuses a series and grows its retained window and history request to at least
    /// historyCount.
    /// </summary>
    public StrategyBarSeries Bars(
        TimeSpan timeframe, int historyCount, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    {
        if (historyCount < 1 || historyCount > 100000)
            throw new ArgumentOutOfRangeException(nameof(historyCount));
        var series = Bars(timeframe, symbol, source);
        // Only growth is charged to the budget. A series already retaining 50 and asked for 200
        // reserves 150 more, and a request for 30 reserves nothing.
        int extra = Math.Max(0,historyCount-series.RetainedCapacity);
        if(extra>maxHistoryCount-reservedCapacity)throw new InvalidOperationException("Indicator history exceeds 1,000,000 retained values per Robot.");
        series.Retain(historyCount);
        // HistoryCount only grows, so the largest request among callers decides how much history
        // is asked for.
        reservedCapacity+=extra; series.HistoryCount=Math.Max(series.HistoryCount,historyCount);
        return series;
    }
    public StrategyBarSeries Bars(
        TimeSpan timeframe, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    {
        var ctx = context();
        // Registration is allowed only while no event is current, which is the OnStart phase.
        if (ctx.CurrentEvent is not null)
            throw new InvalidOperationException("Register timeframe indicators and bars in OnStart.");
        // Sub-second or fractional-second timeframes are refused; for example 1.5 seconds fails
        // the tick modulus test.
        if (timeframe.Ticks % TimeSpan.TicksPerSecond != 0 || timeframe < TimeSpan.FromSeconds(1)
            || timeframe > TimeSpan.FromDays(1))
            throw new ArgumentOutOfRangeException(nameof(timeframe),
                "Use a whole-second timeframe from 1 second through 1 day.");
        // The symbol may be omitted only when exactly one symbol is selected; with several, the
        // throw expression fires.
        symbol ??= ctx.Symbols.Count == 1 ? ctx.Symbols[0] :
            throw new ArgumentException("Specify a symbol when several instruments are selected.", nameof(symbol));
        if (!ctx.Symbols.Contains(symbol, StringComparer.Ordinal))
            throw new ArgumentException("Select the requested symbol first.", nameof(symbol));
        if (!Enum.IsDefined(source)) throw new ArgumentOutOfRangeException(nameof(source));
        // Automatic is resolved before the dictionary lookup, so an Automatic request and an
        // explicit request for the same resolved source share one series. Trade feeds use trades,
        // quote feeds use the bid, and any other mode uses native bars.
        if (source == BarPriceSource.Automatic)
            source = ctx.ExecutionFeed(symbol) switch {
                ExecutionFeedMode.Trade => BarPriceSource.Trade,
                ExecutionFeedMode.Quote => BarPriceSource.Bid,
                _ => BarPriceSource.NativeBars
            };
        var id = (symbol, timeframe, source);
        // An existing series is returned before the 128 limit and before registration, so repeated
        // requests cost nothing.
        if (barSeries.TryGetValue(id, out var found)) return found;
        // This limit is separate from the 4,096 registration cap, which new series also consume
        // through Register.
        if (barSeries.Count >= 128) throw new InvalidOperationException("Register at most 128 bar series per strategy.");
        var registration = Register();
        var created = new StrategyBarSeries(symbol, timeframe, source, registration.Live);
        barSeries.Add(id, created);
        return created;
    }
    /// <summary>
    /// Shared builder for the bar-based overloads. The state object from the caller lives only in
    /// the update closure, so it counts against registrations and the retained-value budget but not
    /// against the averages and extended total.
    /// </summary>
    BarIndicator<T> OnBars<T>(
        TimeSpan timeframe, string? symbol, BarPriceSource source, int capacity, int warmup,
        T initial, Func<T,decimal> close, Func<T,bool> ready, Func<StrategyBar,long,T> update)
    {
        // Checked before Bars can create a series, so a refused indicator does not leave a new
        // series behind.
        if (capacity > maxHistoryCount - reservedCapacity || registrations >= maxSeries)
            throw new InvalidOperationException("Indicator history exceeds 4,096 series or 1,000,000 retained values per Robot.");
        var bars = Bars(timeframe, symbol, source);
        var live = Register().Live;
        reservedCapacity += capacity;
        var indicator = new BarIndicator<T>(bars, initial, close, ready, live);
        // Warmup raises the history request so that seeded bars can bring the indicator close to
        // ready before live data.
        bars.HistoryCount = Math.Max(bars.HistoryCount, warmup);
        // Each closed bar feeds the state with the series' closed ordinal, which is the key the
        // state's per-event cache uses.
        bars.IndicatorClosed += b => indicator.Set(update(b, bars.ClosedOrdinal));
        return indicator;
    }
    /// <summary>Creates a reusable moving average for one configured bar series.</summary>
    public BarIndicator<SimpleMovingAverage> SimpleMovingAverage(
        TimeSpan timeframe, int period, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    { Period(period); var s = new AverageState(period);
      return OnBars(timeframe,symbol,source,period,period,new(period,0,0),x=>x.Close,x=>x.IsReady,(b,o)=>s.Update(b.Close,o)); }
    /// <summary>Creates a reusable EMA for one configured bar series.</summary>
    public BarIndicator<ExponentialMovingAverage> ExponentialMovingAverage(
        TimeSpan timeframe, int period, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    { Period(period); var s = new EmaState(period);
      return OnBars(timeframe,symbol,source,period,period,new(period,0,0),x=>x.Close,x=>x.IsReady,(b,o)=>s.Update(new(b.Close,0,0),o)); }
    /// <summary>Creates a reusable Wilder RSI for one configured bar series.</summary>
    public BarIndicator<RelativeStrengthIndex> RelativeStrengthIndex(
        TimeSpan timeframe, int period, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    { Period(period); var s = new RsiState(period);
      // Warmup is one bar more than the period, because the first close only seeds the previous
      // price and produces no change.
      return OnBars(timeframe,symbol,source,period,checked(period+1),new(period,0,50),x=>x.Close,x=>x.IsReady,(b,o)=>s.Update(new(b.Close,0,0),o)); }
    /// <summary>Creates reusable Bollinger Bands for one configured bar series.</summary>
    public BarIndicator<BollingerBands> BollingerBands(
        TimeSpan timeframe, int period = 20, decimal deviations = 2m, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    { Period(period); if(deviations<=0)throw new ArgumentOutOfRangeException(nameof(deviations)); var s = new BandsState(period,deviations);
      return OnBars(timeframe,symbol,source,period,period,new(period,0,deviations,0,0,0),x=>x.Close,x=>x.IsReady,(b,o)=>s.Update(new(b.Close,0,0),o)); }
    /// <summary>Creates reusable MACD components for one configured bar series.</summary>
    public BarIndicator<MovingAverageConvergenceDivergence> MovingAverageConvergenceDivergence(
        TimeSpan timeframe, int fastPeriod = 12, int slowPeriod = 26, int signalPeriod = 9,
        string? symbol = null, BarPriceSource source = BarPriceSource.Automatic)
    { Period(fastPeriod); Period(slowPeriod); Period(signalPeriod);
      if(fastPeriod>=slowPeriod)throw new ArgumentException("Fast period must be less than slow period.");
      var s = new MacdState(fastPeriod,slowPeriod,signalPeriod);
      // Warmup is slow+signal-1: the slow EMA fills at bar slowPeriod, and the signal's first
      // input comes on that same bar, so with 26 and 9 the signal fills at bar 34.
      return OnBars(timeframe,symbol,source,checked(fastPeriod+slowPeriod+signalPeriod),checked(slowPeriod+signalPeriod-1),new(fastPeriod,slowPeriod,signalPeriod,0,0,0,0),x=>x.Close,x=>x.IsReady,(b,o)=>s.Update(new(b.Close,0,0),o)); }
    /// <summary>Creates reusable Wilder ATR for one configured bar series.</summary>
    public BarIndicator<AverageTrueRange> AverageTrueRange(
        TimeSpan timeframe, int period = 14, string? symbol = null,
        BarPriceSource source = BarPriceSource.Automatic)
    { Period(period); var s = new AtrState(period);
      // Unlike the inline ATR, bar highs, lows and closes are passed without the low <= close <=
      // high check.
      return OnBars(timeframe,symbol,source,period,period,new(period,0,0),x=>x.Close,x=>x.IsReady,(b,o)=>s.Update(new(b.High,b.Low,b.Close),o)); }

    /// <summary>
    /// Forwards every market event to every registered series. The callbacks flag is passed through
    /// unchanged.
    /// </summary>
    internal void ObserveBars(MarketEvent value,bool callbacks=true){foreach(var b in barSeries.Values)b.Observe(value,callbacks);}
    internal void CompleteWarmup(DateTimeOffset start){foreach(var b in barSeries.Values)b.CompleteWarmup(start);}
    /// <summary>
    /// Only series with a positive HistoryCount ask for history, one request per series carrying
    /// its largest requested count.
    /// </summary>
    internal IReadOnlyList<IndicatorHistoryRequest> HistoryRequests
        => barSeries.Values.Where(b=>b.HistoryCount>0)
            .Select(b=>new IndicatorHistoryRequest(b.Symbol,b.Timeframe,b.Source,b.HistoryCount)).ToArray();
    internal int SeedHistory(IndicatorHistoryRequest request,IReadOnlyList<StrategyBar> bars)
    {
        // The lookup uses the same symbol, timeframe and source triple as Bars, so a request made
        // before a Reset no longer matches once the table is cleared.
        if(!barSeries.TryGetValue((request.Symbol,request.Timeframe,request.Source),out var series))
            throw new InvalidOperationException("The indicator history request is no longer registered.");
        return series.Seed(bars);
    }

    /// <summary>
    /// Base for every non-SMA state. It applies the same per-event rule as AverageState: the same
    /// input in the same event returns the stored result, and a different input throws.
    /// </summary>
    abstract class Cached<T>
    {
        long? lastOrdinal; Input lastInput; T result=default!;
        protected abstract T Next(Input input);
        internal T Update(Input input,long ordinal)
        {
            // The input comparison is record-struct equality over all three prices.
            if(lastOrdinal==ordinal){if(input!=lastInput)throw new InvalidOperationException("One indicator received different values in the same event. Use distinct keys or call sites.");return result;}
            // Next runs before the ordinal and input are recorded, so a throw in Next leaves the
            // cache pointing at the previous event.
            var next=Next(input);lastOrdinal=ordinal;lastInput=input;return result=next;
        }
    }
    /// <summary>
    /// Seeding smoother. Until Count reaches period it keeps a running arithmetic mean, then
    /// switches to exponential smoothing with alpha.
    /// </summary>
    readonly record struct Smooth(int Count,decimal Value)
    {
        internal Smooth Add(decimal input,int period,decimal alpha)
        {
            // With period 3 and alpha 0.5, inputs 2, 4, 6 give 2, then 2+(4-2)/2 = 3, then
            // 3+(6-3)/3 = 4, the plain mean. The next input 10 gives 4+0.5*(10-4) = 7. Count stops
            // at period.
            int next=Math.Min(Count+1,period); decimal value=Count==0?input:Count<period?Value+(input-Value)/next:Value+alpha*(input-Value); return new(next,value);
        }
    }
    sealed class EmaState(int period):Cached<ExponentialMovingAverage>
    {
        Smooth average;
        /// <summary>
        /// The standard EMA weight 2/(period+1) applies only after the first period inputs have
        /// formed the seed mean.
        /// </summary>
        protected override ExponentialMovingAverage Next(Input input){var s=average.Add(input.First,period,2m/(period+1));var r=new ExponentialMovingAverage(period,s.Count,s.Value);average=s;return r;}
    }
    sealed class RsiState(int period):Cached<RelativeStrengthIndex>
    {
        Smooth gains,losses; decimal? previous;
        protected override RelativeStrengthIndex Next(Input input)
        {
            // The first value only sets the previous price and returns count 0 with value 50.
            if(previous is not {} last){previous=input.First;return new(period,0,50);}
            // Gains and losses are smoothed separately with Wilder's 1/period weight, each on a
            // non-negative magnitude.
            decimal change=input.First-last; var g=gains.Add(Math.Max(0,change),period,1m/period); var l=losses.Add(Math.Max(0,-change),period,1m/period);
            // Both averages zero gives 50, no losses gives 100, and no gains gives 0. Otherwise
            // gains 2 and losses 1 give 100*2/3, about 66.67.
            decimal value=g.Value==0&&l.Value==0?50:l.Value==0?100:g.Value==0?0:100*(g.Value/(g.Value+l.Value));
            var result=new RelativeStrengthIndex(period,g.Count,value); gains=g;losses=l;previous=input.First;return result;
        }
    }
    /// <summary>
    /// Keeps its own window and sum like AverageState, and computes the population standard
    /// deviation over the window that includes the new value.
    /// </summary>
    sealed class BandsState(int period,decimal deviations):Cached<BollingerBands>
    {
        readonly Queue<decimal> values=new(); decimal sum;
        protected override BollingerBands Next(Input input)
        {
            // Center is the mean after the oldest value would leave a full window. For period 3
            // with 1,2,3 and new value 4, it is 9/3 = 3.
            decimal newSum=sum-(values.Count==period?values.Peek():0m)+input.First; int count=Math.Min(values.Count+1,period);decimal center=newSum/count;
            // When the window is full, the first queued value is the one about to be dropped, so
            // it is skipped. The deviations are summed in double because Math.Sqrt takes double.
            double variance=0;int i=0;foreach(decimal value in values)if(i++!=0||values.Count!=period){double d=(double)(value-center);variance+=d*d;}
            // Divides by count, not count-1. In the example the squares 1+0+1 = 2 give sqrt(2/3) ≈
            // 0.8165, so a multiplier of 2 gives a width of about 1.633.
            double last=(double)(input.First-center);variance+=last*last;decimal width=deviations*(decimal)Math.Sqrt(variance/count);
            var result=new BollingerBands(period,count,deviations,center,center+width,center-width);
            // The window and sum change only after the result is built, so a failure above leaves
            // them as they were.
            if(values.Count==period)values.Dequeue();values.Enqueue(input.First);sum=newSum;return result;
        }
    }
    sealed class MacdState(int fastPeriod,int slowPeriod,int signalPeriod):Cached<MovingAverageConvergenceDivergence>
    {
        Smooth fast,slow,signal;int count;
        protected override MovingAverageConvergenceDivergence Next(Input input)
        {
            var f=fast.Add(input.First,fastPeriod,2m/(fastPeriod+1));var s=slow.Add(input.First,slowPeriod,2m/(slowPeriod+1));
            // The MACD line stays 0 until the slow EMA has period inputs. Only from that point
            // does the signal smoother receive values, so its seed mean starts at the first real
            // line value.
            decimal line=s.Count==slowPeriod?f.Value-s.Value:0;var g=s.Count==slowPeriod?signal.Add(line,signalPeriod,2m/(signalPeriod+1)):signal;
            // The reported count rises by one per input up to slow+signal-1, the point where the
            // signal is fully seeded. The histogram is also 0 until the slow EMA is full.
            int c=Math.Min(count+1,slowPeriod+signalPeriod-1);var result=new MovingAverageConvergenceDivergence(fastPeriod,slowPeriod,signalPeriod,c,line,g.Value,s.Count==slowPeriod?line-g.Value:0);
            fast=f;slow=s;signal=g;count=c;return result;
        }
    }
    sealed class AtrState(int period):Cached<AverageTrueRange>
    {
        Smooth average;decimal? previous;
        protected override AverageTrueRange Next(Input input)
        {
            decimal range=input.First-input.Second;
            // From the second bar on, the true range widens to the gap from the previous close.
            // With a prior close of 10, high 12 and low 11, the range is max(1, 2, 1) = 2.
            if(previous is {} prior)range=Math.Max(range,Math.Max(Math.Abs(input.First-prior),Math.Abs(input.Second-prior)));
            var g=average.Add(range,period,1m/period);var result=new AverageTrueRange(period,g.Count,g.Value);
            // The close, not the high or low, becomes the previous price for the next true range.
            average=g;previous=input.Third;return result;
        }
    }
}

/*
 * Builds completed OHLC bars for one symbol from market events: quotes or trades are bucketed by
 * UTC time, or native source bars are merged into buckets. A Candle accumulates the forming bar
 * until an input reaches its end time. Close then appends a snapshot to a fixed-size ring buffer
 * read through Closed, raises the close events and updates Last. Retain must size the buffer and
 * Seed must load history before live observation. A first bar that did not start on its bucket
 * boundary is discarded instead of closed.
 */
using System.Collections;
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>A live completed-bar series built from one symbol's market events.</summary>
public sealed class StrategyBarSeries
{
    readonly Action validate;
    /// <summary>
    /// Ring buffer; retainedStart indexes the oldest bar and retainedCount is how many slots are
    /// filled.
    /// </summary>
    StrategyBar[] retained = [];
    Candle? forming;
    /// <summary>
    /// Whether the forming bar covered its bucket from the start; when false, the bar is dropped
    /// when it ends.
    /// </summary>
    bool completeStart;
    DateTimeOffset? lastInput;
    /// <summary>
    /// End of the last seeded bar; earlier inputs are already represented by history and are
    /// skipped.
    /// </summary>
    DateTimeOffset? seededEnd;
    /// <summary>
    /// Timestamp of a BarOpen still waiting for its BarClose.
    /// </summary>
    DateTimeOffset? nativeOpen;
    internal int HistoryCount;
    internal long ClosedOrdinal;
    StrategyBar? last;
    int retainedStart;
    int retainedCount;
    HistoryView? historyView;
    /// <summary>
    /// Set after the first accepted price event, so every later bucket counts as complete.
    /// </summary>
    bool observedBoundary;

    internal event Action<StrategyBar>? IndicatorClosed;
    internal event Action<StrategyBar>? LiveClosed;
    internal event Action<StrategyBar>? LiveOpened;

    internal StrategyBarSeries(string symbol, TimeSpan timeframe, BarPriceSource source, Action validate)
    {
        Symbol = symbol;
        Timeframe = timeframe;
        Source = source;
        this.validate = validate;
    }

    public string Symbol { get; }
    public TimeSpan Timeframe { get; }
    public BarPriceSource Source { get; }
    public StrategyBar Last
    {
        get
        {
            validate();
            // Holds null until the first bar is closed or seeded.
            return last!;
        }
    }
    internal int RetainedCapacity => retained.Length;

    /// <summary>The retained completed-bar tail, ordered from old to new.</summary>
    public IReadOnlyList<StrategyBar> Closed
    {
        get
        {
            validate();
            // The view is created once and reads the live buffer, not a copy.
            return historyView ??= new HistoryView(this);
        }
    }

    /// <summary>Retains history only when it has never been filled or observed.</summary>
    internal void Retain(int count)
    {
        // A request at or below the current capacity keeps the existing buffer.
        if (count <= retained.Length)
        {
            return;
        }
        if (retainedCount != 0)
        {
            throw new InvalidOperationException("Configure bar history before observations.");
        }
        retained = new StrategyBar[count];
    }

    /// <summary>
    /// Floors UTC ticks to a multiple of Timeframe: with 5 minutes, 10:07:30 becomes 10:05:00.
    /// </summary>
    DateTimeOffset Bucket(DateTimeOffset time) =>
        new(time.UtcTicks / Timeframe.Ticks * Timeframe.Ticks, TimeSpan.Zero);

    /// <summary>
    /// ObservedTime is the event time, while OpenTime and EndTime span the whole bucket.
    /// </summary>
    StrategyBar Start(DateTimeOffset time, decimal price) => new(
        Symbol, Timeframe, Source, Bucket(time), Bucket(time).Add(Timeframe), time,
        price, price, price, price, 0m
    );

    internal void Observe(MarketEvent value, bool callbacks = true)
    {
        if (value.Symbol != Symbol)
        {
            return;
        }
        if (Source == BarPriceSource.NativeBars)
        {
            ObserveNative(value, callbacks);
            return;
        }
        decimal price, volume;
        switch (value, Source)
        {
            case (Quote quote, BarPriceSource.Bid or BarPriceSource.Ask or BarPriceSource.Midpoint):
                // Midpoint with bid 100 and ask 101 gives 100 + 1/2 = 100.5.
                price = Source == BarPriceSource.Bid ? quote.Bid
                    : Source == BarPriceSource.Ask ? quote.Ask
                    : quote.Bid + (quote.Ask - quote.Bid) / 2m;
                volume = 0m;
                break;
            case (Trade trade, BarPriceSource.Trade):
                price = trade.Price;
                volume = trade.Volume;
                break;
            default:
                // Events that do not match the price source, such as trades on a Bid series, are
                // ignored.
                return;
        }
        /* Replayed warmup can overlap the caller's requested interval. The
           adapter has already selected the exact source prerequisite, so only
           strictly older records are at that boundary. */
        if (seededEnd is { } seeded && value.Timestamp < seeded)
        {
            return;
        }
        // Equal timestamps are accepted; only strictly earlier input throws.
        if (lastInput is { } previous && value.Timestamp < previous)
        {
            throw new InvalidDataException("Bar input moved backwards.");
        }
        lastInput = value.Timestamp;

        if (forming is { } active && value.Timestamp >= active.EndTime)
        {
            if (completeStart)
            {
                Close(active.Snapshot(value.Timestamp), callbacks);
            }
            // Cleared even when incomplete, so a partial bucket produces no bar.
            forming = null;
        }
        if (forming is null)
        {
            forming = new Candle(Start(value.Timestamp, price)) { Volume = volume };
            // With a 1-minute timeframe, a first trade at 10:00:20 opens a 10:00 bar that is
            // incomplete and later discarded. Buckets with no events produce no bar.
            completeStart = observedBoundary || value.Timestamp == forming.OpenTime;
            if (callbacks)
            {
                LiveOpened?.Invoke(forming.Snapshot(value.Timestamp));
            }
        }
        else
        {
            // A single price sets high, low and close together.
            forming.Add(price, price, price, volume);
        }
        observedBoundary = true;
    }

    void ObserveNative(MarketEvent value, bool callbacks)
    {
        if (value is BarOpen open)
        {
            if (seededEnd is { } openSeeded && open.Timestamp < openSeeded)
            {
                return;
            }
            if (lastInput is { } openPrevious && open.Timestamp < openPrevious)
            {
                throw new InvalidDataException("Source bars overlap or move backwards.");
            }
            if (forming is { } openActive && open.Timestamp >= openActive.EndTime)
            {
                if (completeStart)
                {
                    Close(openActive.Snapshot(open.Timestamp), callbacks);
                }
                forming = null;
            }
            if (forming is null)
            {
                forming = new Candle(Start(open.Timestamp, open.Open));
                completeStart = open.Timestamp == forming.OpenTime;
                if (callbacks)
                {
                    LiveOpened?.Invoke(forming.Snapshot(open.Timestamp));
                }
            }
            // Consumed by the next BarClose.
            nativeOpen = open.Timestamp;
            return;
        }
        // A BarClose without a pending BarOpen is ignored.
        if (value is not BarClose bar || nativeOpen is not { } start)
        {
            return;
        }
        // Cleared before the checks, so a skipped or rejected close still uses up the open.
        nativeOpen = null;
        // Uses <= because a source bar ending exactly at the seeded end belongs to the seeded
        // history.
        if (seededEnd is { } seeded && bar.Timestamp <= seeded)
        {
            return;
        }
        // A source bar needs positive length, no longer than Timeframe, and must end by its
        // bucket's end. On a 5-minute series, 10:03–10:06 passes the length check but passes
        // 10:05, so it throws.
        if (bar.Timestamp <= start || bar.Timestamp - start > Timeframe || bar.Timestamp > Bucket(start).Add(Timeframe))
        {
            throw new InvalidDataException(
                "Source bars must fit inside the requested timeframe. A larger OHLC bar cannot be split into smaller bars.");
        }
        // A source bar may start exactly where the previous one ended.
        if (lastInput is { } previous && start < previous)
        {
            throw new InvalidDataException("Source bars overlap or move backwards.");
        }
        lastInput = bar.Timestamp;
        if (forming is { } active && start >= active.EndTime)
        {
            if (completeStart)
            {
                Close(active.Snapshot(bar.Timestamp), callbacks);
            }
            forming = null;
        }
        if (forming is null)
        {
            forming = new Candle(Start(start, bar.Open));
            completeStart = start == forming.OpenTime;
        }
        // High and low widen, close is replaced and volume is summed.
        forming.Add(bar.High, bar.Low, bar.Close, bar.Volume);
        // Closes without waiting for the next event: 1-minute source bars ending at 10:05 close
        // the 10:00 five-minute bucket.
        if (bar.Timestamp == forming.EndTime)
        {
            if (completeStart)
            {
                Close(forming.Snapshot(bar.Timestamp), callbacks);
            }
            forming = null;
        }
    }

    /// <summary>
    /// Closes a forming bar that ended at or before the live start without live callbacks. For
    /// native bars it is skipped while a BarOpen is pending.
    /// </summary>
    internal void CompleteWarmup(DateTimeOffset start)
    {
        if (forming is { } bar && bar.EndTime <= start &&
            (Source != BarPriceSource.NativeBars || nativeOpen is null))
        {
            if (completeStart)
            {
                Close(bar.Snapshot(start), false);
            }
            forming = null;
        }
    }

    void Close(StrategyBar bar, bool live)
    {
        // Counts every closed bar, including discarded-from-buffer and seeded ones; overflow
        // throws.
        ClosedOrdinal = checked(ClosedOrdinal + 1);
        if (retained.Length != 0)
        {
            // With capacity 3 and a full buffer starting at 0, the new bar overwrites slot 0 and
            // the start moves to 1.
            retained[(retainedStart + retainedCount) % retained.Length] = bar;
            if (retainedCount < retained.Length)
            {
                retainedCount++;
            }
            else
            {
                retainedStart = (retainedStart + 1) % retained.Length;
            }
        }
        // IndicatorClosed handlers still see the previous Last; LiveClosed runs after it is
        // updated.
        IndicatorClosed?.Invoke(bar);
        last = bar;
        if (live)
        {
            LiveClosed?.Invoke(bar);
        }
    }

    internal int Seed(IReadOnlyList<StrategyBar> bars)
    {
        // An empty seed sets nothing, so it does not block a later seed.
        if (lastInput is not null || seededEnd is not null)
        {
            throw new InvalidOperationException("Seed history once before live observations.");
        }
        DateTimeOffset? previousEnd = null;
        foreach (var bar in bars)
        {
            // Every bar is checked before any is closed, so invalid history leaves the series
            // unchanged. Bars must be aligned, full-length, observed after their end,
            // OHLC-consistent and non-overlapping; gaps are allowed.
            var valid = bar.Symbol == Symbol && bar.Timeframe == Timeframe && bar.Source == Source &&
                bar.OpenTime == Bucket(bar.OpenTime) && bar.EndTime == bar.OpenTime.Add(Timeframe) &&
                bar.ObservedTime >= bar.EndTime && bar.Volume >= 0m && bar.High >= bar.Low &&
                bar.Open >= bar.Low && bar.Open <= bar.High && bar.Close >= bar.Low && bar.Close <= bar.High &&
                (previousEnd is null || bar.OpenTime >= previousEnd);
            if (!valid)
            {
                throw new InvalidDataException("History does not match the indicator's symbol, timeframe or price source.");
            }
            previousEnd = bar.EndTime;
        }
        foreach (var bar in bars)
        {
            Close(bar, false);
            seededEnd = bar.EndTime;
        }
        return bars.Count;
    }

    /// <summary>
    /// Mutable accumulator; Basis keeps identity fields, times and the open price.
    /// </summary>
    sealed class Candle(StrategyBar bar)
    {
        internal readonly StrategyBar Basis = bar;
        internal decimal High = bar.High;
        internal decimal Low = bar.Low;
        internal decimal Close = bar.Close;
        internal decimal Volume = bar.Volume;
        internal DateTimeOffset OpenTime => Basis.OpenTime;
        internal DateTimeOffset EndTime => Basis.EndTime;

        internal StrategyBar Snapshot(DateTimeOffset observed) => Basis with
        {
            High = High,
            Low = Low,
            Close = Close,
            Volume = Volume,
            ObservedTime = observed,
        };

        internal void Add(decimal high, decimal low, decimal close, decimal volume)
        {
            var total = Volume + volume;
            High = Math.Max(High, high);
            Low = Math.Min(Low, low);
            Close = close;
            Volume = total;
        }
    }

    sealed class HistoryView(StrategyBarSeries owner) : IReadOnlyList<StrategyBar>
    {
        public int Count { get { owner.validate(); return owner.retainedCount; } }
        public StrategyBar this[int index]
        {
            get
            {
                owner.validate();
                // The unsigned cast also rejects negative indexes.
                if ((uint)index >= (uint)owner.retainedCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                return owner.retained[(owner.retainedStart + index) % owner.retained.Length];
            }
        }
        public IEnumerator<StrategyBar> GetEnumerator()
        {
            // Count is reread on each step, so bars closed during enumeration shift what is
            // returned.
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

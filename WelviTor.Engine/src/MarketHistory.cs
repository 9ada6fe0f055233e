namespace WelviTor.Engine;

/// <summary>
/// Fixed-size look-back ring for one market observation stream. Last(0) is the
/// newest retained observation; Last(1) is the previous one.
/// </summary>
public sealed class ObservedSeries<T>
{
    private readonly Func<int> count;
    private readonly Func<int, T> last;
    internal ObservedSeries(Func<int> count, Func<int, T> last) { this.count = count; this.last = last; }
    public int Count => count();
    /// <summary>Maximum number of observations the underlying ring retains.</summary>
    public int Capacity => WelviTor.Engine.MarketHistoryRecorder.Capacity;
    public T Last(int offset = 0)
    {
        // Count is read on each call, so an offset valid a moment ago can fail after the ring is
        // cleared or rebuilt; valid offsets run from 0 to Count minus 1.
        if (offset < 0 || offset >= Count)
            throw new ArgumentOutOfRangeException(nameof(offset), $"History offset {offset} is unavailable: {Count} observations retained (capacity {Capacity}). Last(0) is newest. Check Count or use TryLast before accessing history.");
        return last(offset);
    }
    public bool TryLast(int offset, out T value)
    {
        // A negative offset is a caller error and throws, while an offset beyond the retained
        // history is an expected miss and returns false.
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Count) { value = default!; return false; }
        value = last(offset);
        return true;
    }
}
/// <summary>
/// One newest-first look-back ring per observation stream. Quote history and its
/// projections are one stream; each symbol's raw or derived bars are an independent
/// stream that keeps its opens and matching closes together. Ring buffers stay
/// independent because v1 does not designate a single primary feed, and mixing
/// unrelated streams would revive the very meaning-from-position confusion this
/// recorder's fail-fast stance exists to prevent. Unlike position, an observation's
/// timestamp is never the recorder's chosen index.
/// </summary>
internal sealed class ObservationRing<T>
{
    private readonly T[] values = new T[MarketHistoryRecorder.Capacity];
    private int next;
    public int Count { get; private set; }
    public void Add(T value)
    {
        values[next] = value;
        // Wraps around so the oldest entry is overwritten once the ring holds Capacity items.
        next = (next + 1) % values.Length;
        // Count stops at capacity; after 5000 adds it stays 4096 while next keeps cycling.
        Count = Math.Min(Count + 1, values.Length);
    }
    /// <summary>
    /// Adding values.Length keeps the index non-negative; with next 0 and offset 0 it reads slot
    /// 4095, the newest wrapped entry.
    /// </summary>
    public T Last(int offset) => values[(next - 1 - offset + values.Length) % values.Length];
    /// <summary>
    /// The projection reads the ring lazily on each access, so it always reflects the latest adds
    /// rather than a snapshot.
    /// </summary>
    public ObservedSeries<U> Select<U>(Func<T, U> select) => new(() => Count, offset => select(Last(offset)));
}

public sealed class QuoteHistory
{
    /// <summary>
    /// All projections share this one ring, so Bid, Ask, sizes and Time at the same offset always
    /// come from the same quote.
    /// </summary>
    internal readonly ObservationRing<Quote> Values = new();
    internal QuoteHistory()
    {
        Bid = Values.Select(q => q.Bid);
        Ask = Values.Select(q => q.Ask);
        BidSize = Values.Select(q => q.BidSize);
        AskSize = Values.Select(q => q.AskSize);
        Time = Values.Select(q => q.Timestamp);
    }
    public ObservedSeries<decimal> Bid { get; }
    public ObservedSeries<decimal> Ask { get; }
    public ObservedSeries<decimal?> BidSize { get; }
    public ObservedSeries<decimal?> AskSize { get; }
    public ObservedSeries<DateTimeOffset> Time { get; }
    public int Count => Values.Count;
}
/// <summary>Completed bars only; Time is timestamp-valued look-back.</summary>
public sealed class ClosedBarHistory
{
    internal readonly ObservationRing<BarClose> Values = new();
    internal ClosedBarHistory()
    {
        Open = Values.Select(b => b.Open);
        High = Values.Select(b => b.High);
        Low = Values.Select(b => b.Low);
        Close = Values.Select(b => b.Close);
        Volume = Values.Select(b => b.Volume);
        Time = Values.Select(b => b.Timestamp);
    }
    public int Count => Values.Count;
    public ObservedSeries<decimal> Open { get; }
    public ObservedSeries<decimal> High { get; }
    public ObservedSeries<decimal> Low { get; }
    public ObservedSeries<decimal> Close { get; }
    public ObservedSeries<decimal> Volume { get; }
    public ObservedSeries<DateTimeOffset> Time { get; }
}
/// <summary>
/// Recorded opening references and their matching completed bars. Time is
/// timestamp-valued look-back: the newest retained event time, regardless of
/// how sparsely the stream has been observed.
/// </summary>
public sealed class BarHistory
{
    internal readonly ObservationRing<BarOpen> Values = new();
    /// <summary>
    /// Closes live in their own ring, so Open and Closed.Close at the same offset line up only when
    /// every open had a matching close.
    /// </summary>
    public ClosedBarHistory Closed { get; } = new();
    internal BarHistory()
    {
        Open = Values.Select(b => b.Open);
        Time = Values.Select(b => b.Timestamp);
    }
    public int Count => Values.Count;
    public ObservedSeries<decimal> Open { get; }
    public ObservedSeries<DateTimeOffset> Time { get; }
}
/// <summary>Fixed 4096-event history for every quote and bar stream.</summary>
public sealed class MarketHistoryRecorder
{
    public const int Capacity = 4096;
    private readonly Dictionary<string, QuoteHistory> quotes = new(StringComparer.Ordinal);
    // Raw and derived bar series never share a stream: the key carries the
    // derived flag next to the symbol, so the two can never interleave.
    private readonly Dictionary<(string Symbol, bool Derived), BarHistory> bars = new();
    internal QuoteHistory Quotes(string symbol)
    { if (!quotes.TryGetValue(symbol, out var value)) quotes.Add(symbol, value = new()); return value; }
    internal BarHistory Bars(string symbol, bool derived)
    { var key = (symbol, derived); if (!bars.TryGetValue(key, out var value)) bars.Add(key, value = new()); return value; }
    public void Observe(MarketEvent observation) => Observe(observation, false);
    internal void Observe(MarketEvent observation, bool derived)
    {
        // Events other than quotes and bar opens or closes are ignored and leave no history.
        if (observation is Quote quote) Quotes(quote.Symbol).Values.Add(quote);
        else if (observation is BarOpen barOpen) Bars(barOpen.Symbol, derived).Values.Add(barOpen);
        else if (observation is BarClose barClose) Bars(barClose.Symbol, derived).Closed.Values.Add(barClose);
    }
}

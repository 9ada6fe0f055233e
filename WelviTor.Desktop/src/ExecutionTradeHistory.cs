/*
 * Builds per-symbol one-minute trade bars from a live Databento feed and regroups them into candle
 * timeframes on request. Observe filters each new record by ordinal and trade validity, then folds
 * the trade into a bucket keyed by minute open time. Open and close follow event time rather than
 * arrival order. A change of feed kind, session or dataset clears everything. Ordinal gaps and
 * skipped-symbol markers flag retained buckets as partial. Every change stamps the symbol with a
 * fresh global revision, which RevisionForSymbol exposes.
 */
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// Deterministic, symbol-bounded local reconstruction of the currently displayed Databento
/// trade evidence. Capacity is 500 one-minute buckets per instrument, not a private
/// data store and not an exchange-backfill claim.
/// </summary>
public sealed class ExecutionTradeHistory
{
    /// <summary>
    /// When a symbol is full, trades older than its oldest bucket are dropped, and any overflow
    /// evicts the oldest bucket.
    /// </summary>
    public const int CapacityPerSymbol = 500;
    /// <summary>
    /// Holds "kind|session|dataset" of the feed last observed.
    /// </summary>
    private string identity = "";
    /// <summary>
    /// Last processed record ordinal; zero means none yet, so the first record never counts as a
    /// gap.
    /// </summary>
    private long ordinal;
    private long revision;
    private long resetRevision;

    /// <summary>
    /// Symbols not stamped since the last reset report the reset revision, so a reset still changes
    /// the value a caller sees.
    /// </summary>
    public long RevisionForSymbol(string symbol)
        => revisions.GetValueOrDefault(symbol, resetRevision);

    private void Changed(string symbol)
        => revisions[symbol] = ++revision;
    private DateTimeOffset started;
    private readonly Dictionary<string, long> revisions = new(StringComparer.Ordinal);
    /// <summary>
    /// Symbols whose next accepted trade must mark its bucket partial; the flag is consumed by that
    /// trade.
    /// </summary>
    private readonly HashSet<string> incompleteNext = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SortedDictionary<DateTimeOffset, Minute>> symbols = new(StringComparer.Ordinal);
    /// <summary>
    /// First and Last are the earliest and latest event nanoseconds folded into the bucket.
    /// </summary>
    private sealed record Minute(BrokerHistoricalBar Bar, ulong First, ulong Last);

    public void Reset()
    {
        identity = ""; ordinal = 0; symbols.Clear(); incompleteNext.Clear(); revisions.Clear();
        resetRevision = ++revision;
    }

    public void Observe(LiveMarketSnapshot feed, IEnumerable<LiveMarketRecord> records, DateTimeOffset now)
    {
        var next = $"{feed.Kind}|{feed.SessionId}|{feed.Dataset}";
        // Trades from before the capture start are missing, so buckets opening before the start
        // time are later flagged partial.
        if (identity != next)
        { Reset(); identity = next; started = now; }
        if (feed.Kind != LiveMarketSourceKind.Databento || feed.State != LiveMarketState.Streaming)
            return;

        // A chart minute can cross one reader batch with most trades arriving
        // one call later. Keep only the current minute partial for display;
        // never turn a rolling connection or parse split into retained truth:
        // after an exact ordinal skip, mark overlapping retained buckets.
        foreach (var record in records)
        {
            // Ordinals at or below the last processed one are treated as already seen and ignored.
            if (record.Ordinal <= ordinal)
                continue;
            // A gap, such as 7 followed by 9, means a record was lost, so every symbol's buckets
            // are flagged partial.
            if (ordinal != 0 && record.Ordinal != ordinal + 1)
            {
                foreach (var previous in symbols.Keys)
                    MarkPartial(previous);
            }
            ordinal = record.Ordinal;
            if (record.SkippedObservationSymbol is { } skipped)
            {
                incompleteNext.Add(skipped);
                MarkPartial(skipped);
            }
            var trade = record.Trade;
            if (trade is null || trade.Source.SessionId != feed.SessionId || trade.Source.Dataset != feed.Dataset
                || trade.Price <= 0 || trade.Size <= 0
                || (trade.Flags & LiveMarketTradeFlags.Corrected) != 0
                || trade.EventNanoseconds == 0 || trade.EventNanoseconds == ulong.MaxValue
                || trade.ReceivedUtc > now) continue;
            // A tick is 100 ns; checked arithmetic throws rather than wrapping if the value
            // exceeds the long range.
            var occurred = DateTimeOffset.UnixEpoch.AddTicks(checked((long)(trade.EventNanoseconds / 100UL)));
            if (occurred > now) continue;
            var bucket = ExecutionQuoteBars.Bucket(occurred, ExecutionChartTimeframe.Minute1);
            if (!symbols.TryGetValue(trade.Source.Symbol, out var buckets))
                symbols.Add(trade.Source.Symbol, buckets = new());
            if (buckets.Count >= CapacityPerSymbol && bucket.OpenUtc < buckets.First().Key) continue;
            var start = bucket.OpenUtc < started;
            // The non-short-circuit | makes Remove run even when start is already true, so the
            // flag is always consumed.
            var partial = start | incompleteNext.Remove(trade.Source.Symbol);
            if (!buckets.TryGetValue(bucket.OpenUtc, out var minute))
                buckets[bucket.OpenUtc] = new(new(bucket.OpenUtc, bucket.EndUtc, trade.Price,
                    trade.Price, trade.Price, trade.Price, partial, trade.Size), trade.EventNanoseconds, trade.EventNanoseconds);
            else
            {
                var b = minute.Bar;
                // An earlier trade replaces Open; a trade at or after Last replaces Close, so
                // equal timestamps let the later arrival win.
                buckets[bucket.OpenUtc] = new(b with
                {
                    IsPartial = b.IsPartial || partial,
                    // Max/min make chart values independent of batch grouping.
                    Open = trade.EventNanoseconds < minute.First ? trade.Price : b.Open,
                    High = Math.Max(b.High, trade.Price),
                    Low = Math.Min(b.Low, trade.Price),
                    Close = trade.EventNanoseconds >= minute.Last ? trade.Price : b.Close,
                    Volume = b.Volume + trade.Size,
                }, Math.Min(minute.First, trade.EventNanoseconds),
                   Math.Max(minute.Last, trade.EventNanoseconds));
            }
            while (buckets.Count > CapacityPerSymbol) buckets.Remove(buckets.First().Key);
            // Reached only for accepted trades, so filtered records leave revisions untouched.
            Changed(trade.Source.Symbol);
        }
    }

    private void MarkPartial(string symbol)
    {
        if (!symbols.TryGetValue(symbol, out var buckets))
            return;
        var changed = false;
        // Keys are copied because entries are reassigned inside the loop.
        foreach (var start in buckets.Keys.ToArray())
        {
            if (!buckets[start].Bar.IsPartial)
            { buckets[start] = buckets[start] with { Bar = buckets[start].Bar with { IsPartial = true } }; changed = true; }
        }
        // The revision moves only if at least one bucket changed.
        if (changed) Changed(symbol);
    }

    public BrokerHistoricalBars Bars(string symbol, ExecutionChartTimeframe timeframe, DateTimeOffset now)
    {
        if (timeframe == ExecutionChartTimeframe.BidAskTicks)
            throw new ArgumentException("Choose a candle timeframe.");
        var buckets = symbols.GetValueOrDefault(symbol);
        // Groups opening before the first retained minute may lack earlier trades, so they are
        // flagged partial.
        var earliest = buckets?.FirstOrDefault().Key ?? now;
        // Minutes are enumerated in open-time order, so First gives the group's open and Last its
        // close; for five minutes, minutes 10:00 to 10:04 form one bar.
        var bars = (buckets?.Values.Select(m => m.Bar) ?? [])
            .GroupBy(b => ExecutionQuoteBars.Bucket(b.OpenUtc, timeframe))
            .Select(g => new BrokerHistoricalBar(
                g.Key.OpenUtc, g.Key.EndUtc, g.First().Open, g.Max(b => b.High),
                g.Min(b => b.Low), g.Last().Close,
                g.Key.EndUtc > now || g.Key.OpenUtc < earliest || g.Any(b => b.IsPartial),
                g.Sum(b => b.Volume))).ToArray();
        // The last processed ordinal serves as the source revision.
        return new(symbol, ExecutionMarketWindow.HistoryPeriod(timeframe), BrokerHistoricalPriceBasis.LastTraded, bars, now, SourceRevision: ordinal)
            { SourceDescription = "Captured Databento trades · current feed session · UTC intervals" };
    }
}

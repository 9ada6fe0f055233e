/*
 * Streams a dataset's events into chart candles plus indicator series. Events are checked against
 * the manifest partitions for sequence, symbol, UTC order and declared first and last timestamps.
 * Trades and quote midpoints become one-price candles, and bars are paired from BarOpen and
 * BarClose events. Candles pass through Fold, which merges candles sharing a bucket opening, and
 * then Emit, which feeds the indicator engine and keeps only the newest MaximumCandles frames.
 * Once the stream ends, the totals are checked against the manifests, the last open bucket is
 * emitted and the result is assembled.
 */
using WelviTor.Data;
using WelviTor.Engine;

namespace WelviTor.Charting;

public static class ChartProjection
{
    /// <summary>
    /// Pairs a candle with the indicator values computed when it was emitted, so trimming the
    /// window drops both together.
    /// </summary>
    private sealed record Frame(ChartCandle Candle, double?[] Values);

    public static ChartResult Build(DatasetManifest manifest, IEnumerable<MarketEvent> observations,
        ChartRequest request, CancellationToken cancellationToken = default)
        => BuildSeries([manifest], observations, request, cancellationToken);

    public static ChartResult BuildSeries(DatasetManifest[] manifests, IEnumerable<MarketEvent> observations,
        ChartRequest request, CancellationToken cancellationToken = default)
        => BuildSeriesCore(manifests, observations, request, cancellationToken, null);

    /// <summary>
    /// Runs the full projection but also hands each emitted candle to observer before the
    /// indicators see it; the ChartResult is discarded.
    /// </summary>
    internal static void ProjectCandles(DatasetManifest manifest, IEnumerable<MarketEvent> observations,
        ChartRequest request, Action<ChartCandle> observer, CancellationToken token)
        => BuildSeriesCore([manifest], observations, request, token, observer);

    private static ChartResult BuildSeriesCore(DatasetManifest[] manifests, IEnumerable<MarketEvent> observations,
        ChartRequest request, CancellationToken cancellationToken, Action<ChartCandle>? observer)
    {
        ArgumentNullException.ThrowIfNull(observations);
        var selection = ChartValidation.Snapshot(request);
        var validated = DatasetSeriesCompatibility.Validate(manifests);
        var manifest = validated[0];
        if (selection.DatasetId != manifest.DatasetId) throw new ArgumentException("Chart request and source manifest must identify the same dataset.", nameof(request));
        if (manifest.Metadata.Kind is not (DataKind.Trade or DataKind.Quote or DataKind.Bar))
            throw new ArgumentException("Historical charts support trade, quote and bar datasets only.", nameof(manifests));

        // Trades and quotes have no native bar, so Native on them falls back to one-minute
        // buckets; only bar datasets can stay Native.
        var effective = selection.Interval == ChartInterval.Native && manifest.Metadata.Kind != DataKind.Bar ? ChartInterval.Minute1 : selection.Interval;
        bool aggregates = effective != ChartInterval.Native;
        var indicators = new IndicatorEngine(selection.Indicators);
        // When the queue is full, Emit dequeues the oldest frame, so only the last MaximumCandles
        // are returned while totalCandles counts every candle.
        var retained = new Queue<Frame>(selection.MaximumCandles);
        long totalCandles = 0, selectedRows = 0, sourceRows = 0, processedRows = 0;
        DateTimeOffset? start = null, previous = null;
        BarOpen? pending = null;
        ChartCandle? current = null;
        // The range is half-open: StartUtc is inclusive, EndUtc is exclusive, and a null bound
        // leaves that side open.
        bool Inside(DateTimeOffset time) => (selection.StartUtc is null || time >= selection.StartUtc) &&
                                            (selection.EndUtc is null || time < selection.EndUtc);
        (DateTimeOffset Start, DateTimeOffset End) Bucket(DateTimeOffset time) => ChartCalendar.Bounds(time, effective, selection.CalendarTimeZoneId);
        void ValidateCalendarSource(ChartCandle candle)
        {
            var interval = Bucket(candle.OpenUtc);
            // Rejects a source bar whose close runs past the bucket of its opening. For example, a
            // day bar from 00:00 to 24:00 in hour buckets ends after 01:00 and would be split.
            if (candle.CloseUtc > interval.End) throw new ArgumentException("The requested interval cannot split source bars or upsample a coarser source. Use Native or a compatible larger calendar interval.", nameof(request));
        }
        ChartCandle Pointwise(DateTimeOffset time, decimal price, decimal? volume)
        { var b=Bucket(time); return new(b.Start,b.End,price,price,price,price,volume,1); }
        void Fold(ChartCandle candle)
        {
            if (current is null) { current = candle; return; }
            // Within the same bucket, high and low widen, the newer close wins, and volume is
            // summed only while both sides are known; one missing volume makes the bucket's volume
            // null.
            if (current.OpenUtc == candle.OpenUtc) current = current with { High = Math.Max(current.High, candle.High), Low = Math.Min(current.Low, candle.Low), Close = candle.Close, Volume = current.Volume is null || candle.Volume is null ? null : current.Volume + candle.Volume, SourceRows = checked(current.SourceRows + candle.SourceRows) };
            else if (candle.OpenUtc < current.CloseUtc) throw new InvalidDataException("Chart buckets overlap or decrease.");
            else { Emit(current); current = candle; }
        }
        void Emit(ChartCandle candle)
        {
            cancellationToken.ThrowIfCancellationRequested();
            observer?.Invoke(candle);
            var values = indicators.Add(candle);
            totalCandles = checked(totalCandles + 1); selectedRows = checked(selectedRows + candle.SourceRows);
            if (retained.Count == selection.MaximumCandles) retained.Dequeue();
            retained.Enqueue(new Frame(candle, values));
        }

        long partitionBase = 0;
        int partition = 0;
        foreach (var observation in observations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(observation);
            // When the current partition's declared event count is used up, that partition must
            // have ended on its LastUtc with no half-finished bar before counting moves to the
            // next manifest. Any events past the last partition throw.
            if (sourceRows - partitionBase == validated[partition].Events.Count)
            {
                if (pending is not null || previous != validated[partition].Events.LastUtc)
                    throw new InvalidDataException("Incomplete series partition.");
                partitionBase = sourceRows;
                if (++partition >= validated.Length)
                    throw new InvalidDataException("Unexpected records after the final series partition.");
            }
            if (sourceRows == partitionBase && observation.Timestamp != validated[partition].Events.FirstUtc)
                throw new InvalidDataException("Series partition starts outside its declared coverage.");
            // Sequence restarts at zero in each partition, so it is compared with the count since
            // partitionBase. Equal timestamps are allowed, but decreasing ones are not.
            if (observation.Timestamp.Offset != TimeSpan.Zero || observation.Sequence != sourceRows - partitionBase ||
                observation.Symbol != manifest.Metadata.Instrument.Symbol || previous is not null && observation.Timestamp < previous)
                throw new InvalidDataException("Chart source must have exact consecutive sequence, UTC chronology and declared symbol.");
            start ??= observation.Timestamp;
            previous = observation.Timestamp;
            sourceRows = checked(sourceRows + 1);
            switch (manifest.Metadata.Kind)
            {
                case DataKind.Trade when observation is Trade trade:
                    processedRows = checked(processedRows + 1);
                    if (Inside(trade.Timestamp)) Fold(Pointwise(trade.Timestamp, trade.Price, trade.HasVolume ? trade.Volume : null));
                    break;
                case DataKind.Quote when observation is Quote quote:
                    processedRows = checked(processedRows + 1);
                    if (Inside(quote.Timestamp)) Fold(Pointwise(quote.Timestamp, quote.Midpoint, null));
                    break;
                case DataKind.Bar:
                    // Each bar arrives as a BarOpen followed by its BarClose; pending holds the
                    // open until the close arrives.
                    if (pending is null) { pending = observation as BarOpen ?? throw new InvalidDataException("A chart bar must begin with its matching BarOpen."); break; }
                    // Only bars stamped at their open derive their close from the declared width, so
                    // only their open-to-close span must equal it exactly.
                    if (observation is not BarClose close || close.Open != pending.Open || close.Timestamp <= pending.Timestamp ||
                        (manifest.Layout.BarStamp == BarStamp.Open && (close.Timestamp - pending.Timestamp).Ticks != manifest.Layout.BarIntervalTicks))
                        throw new InvalidDataException("A chart bar must close its matching declared source interval.");
                    // A bar counts once in processedRows but twice in sourceRows, which the final
                    // check compares with Events.Rows and Events.Count respectively.
                    processedRows = checked(processedRows + 1);
                    var bar = new ChartCandle(pending.Timestamp, close.Timestamp, close.Open, close.High, close.Low, close.Close, close.Volume, 1);
                    if (aggregates) ValidateCalendarSource(bar);
                    // Bars are filtered on their whole span, so a bar that straddles StartUtc or
                    // EndUtc is left out, unlike the point test in Inside.
                    if ((selection.StartUtc is null || bar.OpenUtc >= selection.StartUtc) && (selection.EndUtc is null || bar.CloseUtc <= selection.EndUtc))
                    { if (!aggregates) Emit(bar); else { var bucket = Bucket(bar.OpenUtc); Fold(bar with { OpenUtc = bucket.Start, CloseUtc = bucket.End }); } }
                    pending = null;
                    break;
                default: throw new InvalidDataException("Chart source event type differs from the declared dataset kind.");
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // This check runs before the last bucket is emitted, so a stream that ends short of the
        // manifests throws before that candle reaches observer or the indicators.
        if (pending is not null || sourceRows != validated.Sum(x => x.Events.Count) ||
            processedRows != validated.Sum(x => x.Events.Rows) || start != validated[0].Events.FirstUtc || previous != validated[^1].Events.LastUtc)
            throw new InvalidDataException("Chart source event counts, complete bars or UTC coverage differ from the manifest.");
        // Fold only emits a bucket when a later one starts, so the final bucket is flushed here.
        if (current is not null) Emit(current);

        var frames = retained.ToArray();
        var candles = frames.Select(frame => frame.Candle).ToArray();
        var series = indicators.Descriptors.Select((descriptor, index) => new ChartSeries(descriptor.Id, descriptor.Name,
            descriptor.Kind, descriptor.Pane, frames.Select(frame => frame.Values[index]).ToArray())).ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        return new ChartResult(selection, manifest, effective, manifest.Metadata.Kind switch
        { DataKind.Trade => "Trade price", DataKind.Quote => "Quote midpoint (bid + (ask - bid) / 2); no volume", _ => "Source OHLCV" },
            candles, series, totalCandles, selectedRows, totalCandles > candles.Length) { SourceDatasets = validated.Length > 1 ? validated : null };
    }
}

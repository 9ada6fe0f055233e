/*
 * Merges several event sources into one stream ordered by UTC instant, then ordinal stream ID,
 * then source sequence, using a priority queue that holds at most one cursor per source. Nothing
 * is read until the first MoveNext opens every source and primes each cursor with its first event.
 * Each later MoveNext advances only the cursor that supplied the previous event and re-queues it.
 * Each cursor rejects unknown event types and out-of-order rows from its own source, and cleanup
 * errors are attached to the original exception's Data instead of replacing it.
 */
namespace WelviTor.Engine;

using System.Runtime.CompilerServices;

/// <summary>Merges lazily enumerated, individually ordered streams into one deterministic stream.</summary>
public static class EventMerger
{
    /// <summary>Merges validated streams. Ties use stream ID and then source sequence.</summary>
    public static IEnumerable<MarketEvent> Merge(
        IEnumerable<NamedEventStream> streams,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(streams);
        // The null check runs when Merge is called, but no source is touched until enumeration,
        // and each GetEnumerator call enumerates the streams again from the start.
        return new MergedEnumerable(streams, cancellationToken);
    }

    private sealed class MergedEnumerable(
        IEnumerable<NamedEventStream> streams,
        CancellationToken cancellationToken) : IEnumerable<MarketEvent>
    {
        public IEnumerator<MarketEvent> GetEnumerator() =>
            new MergedEnumerator(streams, cancellationToken);

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed class MergedEnumerator(
        IEnumerable<NamedEventStream> streams,
        CancellationToken cancellationToken) : IEnumerator<MarketEvent>
    {
        private readonly List<Cursor> _cursors = [];
        /// <summary>
        /// Stream IDs are part of the ordering key, so a repeated ID is rejected here rather than
        /// leaving a tie that only sequence numbers could break.
        /// </summary>
        private readonly HashSet<string> _identifiers = new(StringComparer.Ordinal);
        /// <summary>
        /// The queue only ever holds cursors that have a current event; the cursor just yielded
        /// stays out of it until the next MoveNext advances it.
        /// </summary>
        private readonly PriorityQueue<Cursor, EventPriority> _queue = new(EventPriorityComparer.Instance);
        private Cursor? _yielded;
        private MarketEvent? _current;
        private bool _initialized;
        private bool _disposed;

        public MarketEvent Current => _current ?? throw new InvalidOperationException("The enumerator is not positioned on an event.");
        object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if (_disposed) return false;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!_initialized)
                {
                    Initialize();
                    _initialized = true;
                }
                else if (_yielded is not null && _yielded.Advance(cancellationToken))
                {
                    _queue.Enqueue(_yielded, _yielded.Priority);
                }

                // An empty queue means every source is exhausted. Disposing here releases the
                // enumerators at once, and later calls return false through _disposed.
                if (!_queue.TryDequeue(out var cursor, out _))
                {
                    DisposeCore();
                    // Checked again so a cancelled run surfaces as cancellation rather than
                    // looking like a normal end of data.
                    cancellationToken.ThrowIfCancellationRequested();
                    return false;
                }
                cancellationToken.ThrowIfCancellationRequested();
                _yielded = cursor;
                _current = cursor.Current;
                return true;
            }
            catch (Exception exception)
            {
                // Any failure disposes all sources exactly once. Disposal errors are attached to
                // the original exception, which is then rethrown unchanged, and the enumerator
                // stays finished afterwards.
                DisposeCore(exception);
                throw;
            }
        }

        private void Initialize()
        {
            // The enumerator over the stream list is disposed in the finally block; if it fails
            // during a throw, that error is attached to the failure already in flight.
            var enumerator = streams.GetEnumerator()
                ?? throw new InvalidDataException("The stream collection returned a null enumerator.");
            Exception? failure = null;
            try
            {
                while (enumerator.MoveNext())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var stream = enumerator.Current;
                    ArgumentNullException.ThrowIfNull(stream, "stream");
                    if (!_identifiers.Add(stream.Id)) throw new ArgumentException($"Duplicate stream ID '{stream.Id}'.", nameof(streams));
                    var eventEnumerator = stream.Events.GetEnumerator()
                        ?? throw new InvalidDataException($"Stream '{stream.Id}' returned a null enumerator.");
                    var cursor = new Cursor(stream.Id, eventEnumerator);
                    // The cursor is registered before its first Advance, so a source that throws
                    // on its first read still has its enumerator disposed. Empty sources are kept
                    // for disposal but never queued.
                    _cursors.Add(cursor);
                    if (cursor.Advance(cancellationToken)) _queue.Enqueue(cursor, cursor.Priority);
                }
            }
            catch (Exception exception)
            {
                failure = exception;
                throw;
            }
            finally
            {
                ReplayCleanup.DisposePreservingFailure(enumerator, failure);
            }
        }

        public void Reset() => throw new NotSupportedException("Merged sources cannot be reset; create a new enumerator.");

        public void Dispose() => DisposeCore();

        private void DisposeCore(Exception? primaryFailure = null)
        {
            // Disposal is idempotent, so Dispose after exhaustion or after a failure does nothing.
            if (_disposed) return;
            _disposed = true;
            _current = null;
            _yielded = null;
            List<Exception>? failures = null;
            foreach (var cursor in _cursors)
            {
                try
                {
                    cursor.Dispose();
                }
                catch (Exception exception)
                {
                    (failures ??= []).Add(exception);
                }
            }
            _cursors.Clear();
            _queue.Clear();
            _identifiers.Clear();
            if (failures is not null)
            {
                var aggregate = new AggregateException("One or more event sources failed during disposal.", failures);
                // With no failure in flight the aggregate is thrown; otherwise it is attached so
                // the original exception stays the one the caller sees.
                if (primaryFailure is null) throw aggregate;
                ReplayCleanup.Attach(primaryFailure, aggregate);
            }
        }
    }

    private readonly record struct EventPriority(
        long UtcTicks,
        string StreamId,
        long Sequence);

    private sealed class EventPriorityComparer : IComparer<EventPriority>
    {
        internal static readonly EventPriorityComparer Instance = new();

        public int Compare(EventPriority left, EventPriority right)
        {
            // UtcTicks ignores offsets, so 10:00+09:00 and 01:00Z compare equal and fall through
            // to the ordinal ID and then sequence comparisons.
            var time = left.UtcTicks.CompareTo(right.UtcTicks);
            if (time is not 0) return time;
            var stream = StringComparer.Ordinal.Compare(left.StreamId, right.StreamId);
            return stream is not 0 ? stream : left.Sequence.CompareTo(right.Sequence);
        }
    }

    private sealed class Cursor(string id, IEnumerator<MarketEvent> enumerator) : IDisposable
    {
        internal MarketEvent? Current { get; private set; }
        internal EventPriority Priority
        {
            get
            {
                var current = Current ?? throw new InvalidOperationException("The source has no current event.");
                // The priority is rebuilt from the current event on every read, so it always
                // reflects the latest Advance.
                return new(current.Timestamp.UtcTicks, id, current.Sequence);
            }
        }

        internal bool Advance(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!enumerator.MoveNext()) return false;
            cancellationToken.ThrowIfCancellationRequested();
            var value = enumerator.Current;
            if (value is null) throw new InvalidDataException($"Stream '{id}' emitted a null row.");
            // Only the listed event types pass; any other MarketEvent subtype stops the merge with
            // NotSupportedException.
            if (value is not (Trade or Quote or BarOpen or BarClose or FxRate or FuturesSettlement
                or InformationEvent or StockSplit or DividendEntitlement or DividendPayment
                or JpxAuctionSession or JpxMarket))
            {
                throw new NotSupportedException($"Event type '{value.GetType().FullName}' is not implemented.");
            }
            // The first event has nothing to compare against, so the ordering checks start with
            // the second row.
            if (Current is not null)
            {
                // Equal timestamps are allowed within a source, but the sequence must still
                // strictly increase.
                if (value.Timestamp < Current.Timestamp)
                {
                    throw new InvalidDataException($"Stream '{id}' timestamp decreased at sequence {value.Sequence}.");
                }
                if (value.Sequence <= Current.Sequence)
                {
                    throw new InvalidDataException(
                        $"Stream '{id}' sequence {value.Sequence} is not greater than {Current.Sequence}.");
                }
            }
            Current = value;
            return true;
        }

        public void Dispose() => enumerator.Dispose();
    }
}

internal static class ReplayCleanup
{
    internal const string DisposalErrorsKey = "WelviTor.Engine.DisposalErrors";

    internal static void DisposePreservingFailure(IDisposable resource, Exception? primaryFailure)
    {
        try
        {
            resource.Dispose();
        }
        catch (Exception exception)
        {
            if (primaryFailure is null) throw;
            Attach(primaryFailure, exception);
        }
    }

    internal static void Attach(Exception primaryFailure, Exception cleanupFailure)
    {
        // The first cleanup error is stored as is. A second is paired with it in an
        // AggregateException, and a third wraps that aggregate in a new one.
        primaryFailure.Data[DisposalErrorsKey] = primaryFailure.Data[DisposalErrorsKey] is Exception existing
            ? new AggregateException("Multiple cleanup operations failed.", existing, cleanupFailure)
            : cleanupFailure;
    }
}

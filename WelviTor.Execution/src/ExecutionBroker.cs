/*
 * Keeps a bounded, ordinal-numbered log of broker quote changes and a snapshot of the latest quote
 * per symbol, both guarded by one lock. Begin or a changed connection fingerprint in Update starts
 * a new session, clearing quotes and log and restarting ordinals at zero. Update and Invalidate
 * each add one record and advance the snapshot's LastOrdinal. Readers poll ReadAfter with the last
 * ordinal they saw and get only newer records.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
namespace WelviTor.Execution;
public interface IExecutionBrokerDisplayFeed
{
    LiveMarketSnapshot DisplayMarketData { get; }
    LiveMarketRecord[] ReadDisplayAfter(long ordinal);
    /// <summary>
    /// The default body completes at once without refreshing anything.
    /// </summary>
    public Task RefreshDisplayAsync(string[] symbols, CancellationToken token = default)
        => Task.CompletedTask;
}
internal sealed class BrokerDisplayFeed
{
    private readonly object gate = new();
    private readonly Queue<LiveMarketRecord> records = [];
    private readonly Dictionary<string, LiveMarketQuote> quotes = new(StringComparer.Ordinal);
    private string? identity;
    private LiveMarketSnapshot snapshot = LiveMarketSnapshot.DisconnectedBroker;
    /// <summary>
    /// Copies the quote array so callers never share the array that later updates replace.
    /// </summary>
    internal LiveMarketSnapshot Snapshot { get { lock (gate) return snapshot with { Quotes = snapshot.Quotes.ToArray() }; } }
    internal bool Matches(ExecutionConnection connection)
    { lock (gate) return connection is not null && identity == ExecutionConnectionIdentity.Fingerprint(connection); }
    internal void Begin(ExecutionConnection connection)
    {
        lock (gate)
        {
            identity = ExecutionConnectionIdentity.Fingerprint(connection);
            records.Clear();
            quotes.Clear();
            snapshot = new LiveMarketSnapshot(LiveMarketSourceKind.ConnectedBroker, LiveMarketState.Connecting,
                "display-" + Guid.NewGuid().ToString("N"), connection.Provider.ToString(), "broker-display", null,
                [], [], null, 0, "Connecting to broker quote subscriptions.");
        }
    }
    /// <summary>
    /// Removing a symbol that has no quote adds no record; otherwise a record with no quote tells
    /// readers that the symbol was dropped.
    /// </summary>
    internal void Invalidate(string symbol)
    {
        lock (gate)
        {
            if (!quotes.Remove(symbol)) return;
            var next = checked(snapshot.LastOrdinal + 1);
            records.Enqueue(new LiveMarketRecord(next, null, null, symbol));
            while (records.Count > 16384) records.Dequeue();
            snapshot = snapshot with { Quotes = quotes.Values.ToArray(), LastOrdinal = next };
        }
    }
    internal void Update(ExecutionConnection connection, BrokerQuote value, DateTimeOffset received)
    {
        lock (gate)
        {
            var brokerIdentity = ExecutionConnectionIdentity.Fingerprint(connection);
            if (identity != brokerIdentity)
            {
                identity = brokerIdentity;
                records.Clear();
                quotes.Clear();
                snapshot = new LiveMarketSnapshot(LiveMarketSourceKind.ConnectedBroker, LiveMarketState.Streaming,
                    "display-" + Guid.NewGuid().ToString("N"), connection.Provider.ToString(), "broker-display", null,
                    [], [], null, 0, "Independent broker quote display; account/order reconciliation remains separate.");
            }
            // Quotes for symbols outside the connection's instruments are ignored.
            var instrument = connection.Instruments.SingleOrDefault(i => i.Symbol == value.Symbol);
            // Drops quotes with a non-positive bid, a crossed spread, or an observation time later
            // than receipt.
            if (instrument is null || value.Bid <= 0 || value.Ask < value.Bid || value.ObservedUtc > received)
                return;
            var quote = new LiveMarketQuote(new LiveMarketProvenance(snapshot.SessionId, snapshot.Dataset, snapshot.Schema,
                value.Symbol, value.Symbol, instrument.Currency ?? connection.Currency, unchecked((uint)instrument.BrokerInstrumentId), 0),
                value.Bid, value.Ask, value.BidSize, value.AskSize, value.ObservedUtc, received, Ns(value.ObservedUtc),
                Ns(received), Ns(received), 0, 0, value.IsMarketOpen, value.IsDelayed);
            // A quote that differs only in its receive timestamps counts as unchanged, so it
            // neither adds a record nor moves LastReceivedUtc.
            if (quotes.TryGetValue(value.Symbol, out var current) && current with {
                    ReceivedUtc = received, ReceiveNanoseconds = Ns(received), SendNanoseconds = Ns(received) } == quote) return;
            quotes[value.Symbol] = quote;
            var ordinal = checked(snapshot.LastOrdinal + 1);
            records.Enqueue(new LiveMarketRecord(ordinal, quote));
            while (records.Count > 16384) records.Dequeue();
            snapshot = snapshot with { Quotes = quotes.Values.ToArray(), LastOrdinal = ordinal, LastReceivedUtc = received, State = LiveMarketState.Streaming };
        }
        // Converts to nanoseconds since the Unix epoch: one tick after the epoch gives 100. Times
        // before the epoch throw OverflowException.
        static ulong Ns(DateTimeOffset time) => checked((ulong)(time.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) * 100UL);
    }
    internal LiveMarketRecord[] ReadAfter(long ordinal)
    {
        lock (gate)
        {
            // Records were dropped if the oldest kept ordinal is more than one past the caller's.
            // With oldest 10, a reader at 8 gets FeedGap, while a reader at 9 gets every record
            // from 10 on.
            if (records.TryPeek(out var oldest) && ordinal < oldest.Ordinal - 1)
                throw ExecutionProtocol.Error("FeedGap", "Broker display observation buffer overflowed.");
            return records.Where(r => r.Ordinal > ordinal).ToArray();
        }
    }
}

/*
 * Keeps bounded per-symbol quote histories from two sources: broker quotes taken from execution
 * snapshots, and quotes from the live market feed. Each history belongs to one identity, a
 * canonical connection for broker quotes and kind, session and dataset for the feed, and a change
 * of identity discards it. Lists are capped at CapacityPerSymbol, with the oldest entries dropped
 * first, and readers receive array copies. Feed changes bump revision counters so callers can
 * detect new data without comparing lists.
 */
using System.Text.Json;
using WelviTor.Execution;
using WelviTor.Studio;
namespace WelviTor.Desktop;
public sealed class ExecutionQuoteHistory
{
    private readonly Dictionary<string, List<BrokerQuote>> values = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LiveMarketQuote>> feedValues = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> feedRevisions = new(StringComparer.Ordinal);
    private string? identity;
    private string? feedIdentity;
    public const int CapacityPerSymbol = 4096;
    /// <summary>
    /// The global counter only grows. Each per-symbol entry holds the counter value at that
    /// symbol's last change, and a symbol with no entry reports the global value, so any full clear
    /// changes every symbol's revision.
    /// </summary>
    private long feedRevision;
    public long RevisionForFeedSymbol(string symbol) => feedRevisions.GetValueOrDefault(symbol, feedRevision);
    public ExecutionTradeHistory Trades { get; } = new();
    public void Reset()
    {
        Trades.Reset(); identity = null; feedIdentity = null; values.Clear(); feedValues.Clear(); feedRevisions.Clear();
        // Bumped after clearing so that every symbol's revision differs from what readers last
        // saw.
        feedRevision++;
    }
    public LiveMarketQuote[] ForFeedSymbol(string symbol) =>
        feedValues.TryGetValue(symbol, out var list) ? list.ToArray() : [];
    public void ObserveFeed(
        LiveMarketSnapshot snapshot, LiveMarketRecord[] records, DateTimeOffset now,
        bool seedCurrent = false)
    {
        Trades.Observe(snapshot, records, now);
        var nextIdentity = snapshot.Kind + "|" + snapshot.SessionId + "|" + snapshot.Dataset;
        if (nextIdentity != feedIdentity) { feedValues.Clear(); feedRevisions.Clear(); feedRevision++; feedIdentity = nextIdentity; }
        switch (snapshot.State)
        {
            // Disconnected keeps the existing history; any state other than Streaming clears it.
            case LiveMarketState.Disconnected: return;
            case LiveMarketState.Streaming: break;
            // Clears only when something is held, so repeated non-streaming snapshots leave the
            // revisions unchanged.
            default: if (feedValues.Count > 0) { feedValues.Clear(); feedRevisions.Clear(); feedRevision++; } return;
        }
        foreach (var record in records)
        {
            if (record.InvalidatedSymbol is { } invalidated)
            {
                feedValues.Remove(invalidated);
                // An invalidated symbol gets a fresh revision even though its list is gone.
                feedRevisions[invalidated] = ++feedRevision;
            }
            if (record.Quote is { } quote) Retain(quote, deduplicate: false);
        }
        if (seedCurrent)
            foreach (var quote in snapshot.Quotes) Retain(quote, deduplicate: true);

        void Retain(LiveMarketQuote quote, bool deduplicate)
        {
            // Rejects quotes from another session, a bid that is not positive, a crossed market,
            // or any timestamp later than now.
            if (quote.Source.SessionId != snapshot.SessionId || quote.Bid <= 0 ||
                quote.Ask < quote.Bid || quote.ObservedUtc > now || quote.ReceivedUtc > now) return;
            if (!feedValues.TryGetValue(quote.Source.Symbol, out var list))
                feedValues.Add(quote.Source.Symbol, list = []);
            // Deduplication applies only to seeded current quotes. A quote is skipped if it equals
            // the last one, or, for a connected broker, if its time, prices and sizes all match
            // the last entry.
            if (deduplicate && list.Count > 0 && (list[^1] == quote || (
                snapshot.Kind == LiveMarketSourceKind.ConnectedBroker &&
                quote.ObservedUtc == list[^1].ObservedUtc && quote.Bid == list[^1].Bid &&
                quote.Ask == list[^1].Ask && quote.BidSize == list[^1].BidSize &&
                quote.AskSize == list[^1].AskSize))) return;
            list.Add(quote); feedRevisions[quote.Source.Symbol] = ++feedRevision;
            // Keeps the newest entries; at 4097 entries the single oldest is removed.
            if (list.Count > CapacityPerSymbol) list.RemoveRange(0, list.Count - CapacityPerSymbol);
        }
    }
    public void Observe(ExecutionSnapshot? snapshot, DateTimeOffset now)
    {
        var connection = snapshot?.Connection;
        if (connection is null || snapshot!.State is ExecutionState.Disconnected or ExecutionState.Disconnected) return;
        // History is connection scoped. A changed connection cannot adopt the
        // previous account's quotes.
        var canonicalIdentity = ExecutionConnectionIdentity.CanonicalJson(connection);
        if (canonicalIdentity != identity) { values.Clear(); identity = canonicalIdentity; }
        var broker = snapshot.Broker;
        if (broker is null || !broker.Complete) return;
        var configured = connection.Instruments.Select(x => x.Symbol).ToHashSet(StringComparer.Ordinal);
        foreach (var group in broker.Quotes.GroupBy(x => x.Symbol, StringComparer.Ordinal))
        {
            // A symbol must be configured and appear exactly once in the broker snapshot;
            // ambiguous duplicates are skipped.
            if (!configured.Contains(group.Key) || group.Count() != 1) continue;
            var quote = group.Single();
            if (quote.Bid <= 0 || quote.Ask < quote.Bid || quote.ObservedUtc > now) continue;
            if (!values.TryGetValue(quote.Symbol, out var list))
                values.Add(quote.Symbol, list = []);
            // Only strictly newer observations are appended, which keeps each list ordered by
            // ObservedUtc.
            if (list.Count > 0 && quote.ObservedUtc <= list[^1].ObservedUtc) continue;
            list.Add(quote);
            if (list.Count > CapacityPerSymbol) list.RemoveRange(0, list.Count - CapacityPerSymbol);
        }
    }
    public BrokerQuote[] ForSymbol(string symbol) =>
        values.TryGetValue(symbol, out var list) ? list.ToArray() : [];
}

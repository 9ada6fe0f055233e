using WelviTor.Engine;

namespace WelviTor.Execution;

/// <summary>Authority from which level-1 market observations were obtained.</summary>
public enum LiveMarketSourceKind
{
    Databento,
    ConnectedBroker,
    /// <summary>No live source is selected; prices come from manually entered bars.</summary>
    ManualOhlc,
    /// <summary>A locally simulated source for trying a setup without a provider.</summary>
    Simulator,
    /// <summary>Observations replayed from an imported CSV file.</summary>
    Csv,
    None,
}

/// <summary>Immutable view of one stream. The trader never points at partially updated arrays.</summary>
public sealed record LiveMarketSnapshot(
    LiveMarketSourceKind Kind, LiveMarketState State, string SessionId, string Dataset, string Schema,
    DatabentoLiveSubscription? Subscription, LiveMarketQuote[] Quotes, LiveMarketTrade[] Trades,
    DateTimeOffset? LastReceivedUtc, long LastOrdinal, string? Diagnostic)
{
    /// <summary>
    /// Shared empty placeholder for a broker feed that is not connected. It is never Streaming, so
    /// IsReady always rejects it.
    /// </summary>
    public static LiveMarketSnapshot DisconnectedBroker { get; } = new(LiveMarketSourceKind.ConnectedBroker, LiveMarketState.Disconnected, "", "", "broker-quotes", null, Array.Empty<LiveMarketQuote>(), Array.Empty<LiveMarketTrade>(), null, 0, null);
}

/// <summary>
/// Every check fails closed: a missing, duplicate or stale quote makes the whole feed not ready.
/// </summary>
public static class LiveMarketReadiness
{
    /// <summary>EQUS.MINI cannot deliver trading_status. Connector-reported halts still fail closed.</summary>
    public static bool AllowsUnknownTradingStatus(ExecutionConnection? connection, LiveMarketSnapshot feed)
        => connection is { Provider: BrokerProvider.Lightspeed, Environment: BrokerEnvironment.Simulation }
            && feed.Kind == LiveMarketSourceKind.Databento && feed.Dataset == "EQUS.MINI" && feed.Schema == "mbp-1"
            && feed.Subscription is { Dataset: "EQUS.MINI", SubscribeTradingStatus: false };

    /// <summary>
    /// Only an explicit true passes, or an unknown status on the dry-run exception path. A reported
    /// false always blocks.
    /// </summary>
    public static bool TradingStatusAllowsExecution(bool? status, ExecutionConnection? connection, LiveMarketSnapshot feed)
        => status == true || (status == null && AllowsUnknownTradingStatus(connection, feed));

    /// <summary>
    /// A symbol is ready only when exactly one quote matches it, the bid is positive, the ask is
    /// not below the bid, and the quote is live rather than delayed or a snapshot. Timestamps later
    /// than now fail. Informational age skips both age limits, except on the dry-run EQUS.MINI
    /// path, where they always apply.
    /// </summary>
    public static bool IsReady(LiveMarketSnapshot feed, IEnumerable<string> symbols, DateTimeOffset now, int maximumAgeMilliseconds, bool quoteAgeIsInformational = false, ExecutionConnection? connection = null)
        => feed.State == LiveMarketState.Streaming && symbols.All(symbol =>
            feed.Quotes.Count(q => q.Source.Symbol == symbol) == 1
            && feed.Quotes.Single(q => q.Source.Symbol == symbol) is { Bid: > 0 } q && q.Ask >= q.Bid
            && q is { IsDelayed: false, IsSnapshot: false } && TradingStatusAllowsExecution(q.IsTrading, connection, feed)
            && now >= q.ObservedUtc && now >= q.ReceivedUtc
            && ((quoteAgeIsInformational && !AllowsUnknownTradingStatus(connection, feed))
                || ((now - q.ObservedUtc).TotalMilliseconds <= maximumAgeMilliseconds && (now - q.ReceivedUtc).TotalMilliseconds <= maximumAgeMilliseconds)));
}

/*
 * Immutable records for a live market-data feed: a subscription names a dataset and its
 * provider-to-internal symbol mappings, and provenance carries the session, schema, symbol,
 * instrument and publisher identifiers behind the data.
 */
using System.Text.Json.Nodes;
using WelviTor.Engine;

namespace WelviTor.Execution
{
    public sealed record LiveSymbolMapping(string ProviderSymbol,string Symbol,string Currency);

    public sealed record DatabentoLiveSubscription(
        string Dataset,
        LiveSymbolMapping[] Symbols,
        bool SubscribeTradingStatus=false);

    public sealed record LiveMarketProvenance(
        string SessionId,
        string Dataset,
        string Schema,
        string ProviderSymbol,
        string Symbol,
        string Currency,
        uint InstrumentId,
        ushort PublisherId);
}

/*
 * Decides which execution instrument, if any, a live feed may display, returning null when none
 * qualifies. Simulator feeds pass the catalogue instrument through. A supplied catalogue
 * instrument is kept only if Matches accepts it. Otherwise a USD stock is built for the listed
 * Databento mbp-1 datasets and must also pass Matches.
 */
using System.Linq;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>Binds a runtime-durable Databento identity to the named instrument contract.</summary>
public static class ExecutionDisplayInstrument
{
    /// <summary>Resolves the market-conservative display contract for one runtime feed.</summary>
    public static ExecutionInstrument ResolveGrid(LiveMarketSnapshot feed, LiveMarketProvenance source, ExecutionInstrument catalogueInstrument)
    {
        // Simulator feeds are handled before the null-source check, so they return the catalogue
        // instrument even when source is null.
        if (feed.Kind is LiveMarketSourceKind.Simulator) return catalogueInstrument;
        if (source is null) return null;
        if (catalogueInstrument is not null) return Matches(feed, source, catalogueInstrument) ? catalogueInstrument : null;

        bool isUsNasdaqStock =
            feed.Kind is LiveMarketSourceKind.Databento &&
            feed.Schema == "mbp-1" &&
            source.Currency == "USD" &&
            feed.Dataset is "EQUS.MINI" or "XNAS.ITCH" or "XNAS.BASIC" or "IEXG.TOPS" or "XNYS.PILLAR";
        if (!isUsNasdaqStock) return null;

        ExecutionInstrument stock = new(source.Symbol, 0, "Stock", 0.01m, 1m, 1m) { Currency = "USD" };
        ExecutionInstrument resolved = LightspeedStockPriceRules.Resolve(stock, "USD");
        // A stock whose symbol is absent from the feed's subscription fails Matches here and
        // yields null.
        return Matches(feed, source, resolved) ? resolved : null;
    }

    /// <summary>Accepts every durable source field from one exact Databento session/symbol subscription.</summary>
    public static bool Matches(LiveMarketSnapshot feed, LiveMarketProvenance source, ExecutionInstrument instrument)
    {
        if (source.SessionId != feed.SessionId || source.Symbol != instrument.Symbol || source.Currency != instrument.Currency) return false;
        // Simulator feeds skip the dataset and subscription checks; only the instrument id, cast
        // to int, must equal BrokerInstrumentId.
        if (feed.Kind is LiveMarketSourceKind.Simulator) return (int)source.InstrumentId == instrument.BrokerInstrumentId;

        if (source.Dataset != feed.Dataset || source.Schema != feed.Schema) return false;
        DatabentoLiveSubscription subscription = feed.Subscription;
        // The symbol must appear exactly once, and that single mapping must carry the same
        // currency and provider symbol, so two mappings for one symbol fail even if one matches.
        return subscription is not null && subscription.Dataset == feed.Dataset &&
               subscription.Symbols.Count(mapping => mapping.Symbol == instrument.Symbol) == 1 &&
               subscription.Symbols.Any(mapping => mapping.Symbol == instrument.Symbol &&
                                                   mapping.Currency == instrument.Currency &&
                                                   mapping.ProviderSymbol == source.ProviderSymbol);
    }
}

using System.Globalization;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Execution;

public static class ExecutionProtocol {
    public static JsonSerializerOptions JsonOptions => Protocol.JsonOptions;
    public static void ValidateConnection(ExecutionConnection value) => Connection(value);
    /// <summary>
    /// Round-trips through JSON with the shared protocol options, so the result is a fresh graph
    /// for any serializable type. Members the options do not serialize come back at their defaults,
    /// and the final non-null assertion assumes the input was not null.
    /// </summary>
    public static T Snapshot<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), JsonOptions)!;
    internal static ExecutionException Error(string code,string message)=>new(code,message);
    /// <summary>
    /// Rejects empty, overlong, control-bearing or padded values. A padded value like " A" fails
    /// because it differs from its trimmed form.
    /// </summary>
    internal static void Text(string value,int maximum=256){if(string.IsNullOrWhiteSpace(value)||value.Length>maximum||value!=value.Trim()||value.Any(char.IsControl))throw Error("InvalidRequest","An execution identifier is invalid.");}
    internal static void SafePath(string path){if(!Path.IsPathFullyQualified(path))throw Error("Path","Execution paths must be absolute.");
    // Walks from the full path up to the root and rejects any existing component that is a reparse
    // point. Parts that do not exist yet are skipped.
    for(string? current=Path.GetFullPath(path);current is not null;current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw Error("Path","Execution paths cannot contain reparse points.");}
    internal static void Connection(ExecutionConnection value){ArgumentNullException.ThrowIfNull(value);
        if(!Enum.IsDefined(value.Provider)||!Enum.IsDefined(value.Environment))throw Error("InvalidRequest","Undefined broker selection.");
        if(value.LightspeedMarginShortSelling&&value.Provider!=BrokerProvider.Lightspeed)throw Error("InvalidRequest","Lightspeed margin short selling applies only to a Lightspeed account.");
        Text(value.AccountKey);Text(value.ClientKey);Currency(value.Currency);
        if(value.Instruments is null||value.Instruments.Length>32)throw Error("InvalidRequest","Map at most 32 instruments. Add at least one instrument in Strategy before arming.");
        var symbols=new HashSet<string>(StringComparer.Ordinal);var ids=new HashSet<(int,string)>();
        foreach(var i in value.Instruments){if(i is null)throw Error("InvalidRequest","An instrument mapping cannot be null.");Text(i.Symbol,64);
            // Lightspeed accepts zero as an unresolved broker id, and only positive ids must be
            // unique. Other providers require a positive id. Uniqueness is per id and asset type,
            // so one id may repeat across asset types.
            var lightspeed=value.Provider==BrokerProvider.Lightspeed;var invalidId=lightspeed?i.BrokerInstrumentId<0||(i.BrokerInstrumentId>0&&!ids.Add((i.BrokerInstrumentId,i.AssetType))):i.BrokerInstrumentId<=0||!ids.Add((i.BrokerInstrumentId,i.AssetType));
            // Lightspeed mappings must use a USD account and a quantity step of exactly 1. Stock
            // and FX spot must keep a multiplier of 1.
            if(!symbols.Add(i.Symbol)||invalidId||(lightspeed&&(value.Currency!="USD"||i.QuantityStep!=1m))||!ExecutionInstrumentCapabilities.SupportedAssetTypes(value.Provider).Contains(i.AssetType)||i.PriceTickSize<=0||i.QuantityStep<=0||i.ContractMultiplier<=0||(i.AssetType is "Stock" or "FxSpot"&&i.ContractMultiplier!=1m))throw Error("InvalidRequest","Choose a supported broker instrument with unique symbol and broker identity, positive price/quantity steps and a valid contract multiplier.");
            if(i.AssetType=="ContractFutures"&&((i.QuantityStep%1m)!=0||(i.MinimumQuantity is{} minimum&&minimum%1m!=0)))throw Error("InvalidRequest","Dated futures require whole-contract quantity steps and minimum trade sizes.");
            if(i.Currency is not null)Currency(i.Currency);if(i.BaseCurrency is not null)Currency(i.BaseCurrency);
            if(i.AssetType!="Stock"&&i.Currency is null)throw Error("InvalidRequest","Resolve the instrument currency before using a non-stock contract.");
            if(i.AssetType=="FxSpot"&&(i.BaseCurrency is null||i.BaseCurrency==i.Currency))throw Error("InvalidRequest","FX spot needs distinct verified base and quote currencies.");
            if(i.BrokerSymbol is not null)Text(i.BrokerSymbol,128);if(i.Exchange is not null)Text(i.Exchange,128);if(i.InstrumentName is not null)Text(i.InstrumentName,512);
            // Lifted comparisons with a null operand are false, so optional fields left unset pass
            // this check.
            if(i.MinimumQuantity<=0||i.PipSize<=0||i.LimitPriceTickSize<=0||i.StopPriceTickSize<=0)throw Error("InvalidRequest","Resolved instrument quantities, pip size and price increments must be positive.");
            var bands=i.PriceTickBands;
            // Bands must be sorted by strictly rising upper bounds starting above zero, for
            // example 1, 10, 100. PriceTick takes the first match, so an unsorted list would pick
            // the wrong tick.
            if(bands is not null){decimal lower=0;if(bands.Length is<1or>128)throw Error("InvalidRequest","A price tick scheme must contain between 1 and 128 verified bands.");
                foreach(var band in bands){if(band is null||band.HighPrice<=lower||band.TickSize<=0)throw Error("InvalidRequest","Price tick bands need strictly increasing positive upper bounds and positive tick sizes.");lower=band.HighPrice;}
                // Order-specific ticks take precedence over bands in PriceTick, so outside FX spot
                // the two would conflict and are rejected together.
                if(i.AssetType!="FxSpot"&&(i.LimitPriceTickSize!=null||i.StopPriceTickSize!=null))throw Error("InvalidRequest","Conflicting non-FX banded and order-specific tick rules cannot be represented safely.");}
            // The whole condition is one OR, so a futures contract with no expiry fails even
            // though the first clause is false.
            if(i.ContractExpiry is not null&&!DateOnly.TryParseExact(i.ContractExpiry,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)|| (i.AssetType=="ContractFutures"&&i.ContractExpiry is null))throw Error("InvalidRequest","Dated futures require the exact contract expiry in yyyy-MM-dd form.");
            if(i.ExchangeTimeZoneId is not null){Text(i.ExchangeTimeZoneId,128);try{_=TimeZoneInfo.FindSystemTimeZoneById(i.ExchangeTimeZoneId);}
                catch(TimeZoneNotFoundException){throw Error("InvalidRequest","Select a recognized exchange time zone.");}catch(InvalidTimeZoneException){throw Error("InvalidRequest","The exchange time zone definition is invalid.");}}
        }AppliedQuoteSymbols(value);}
    /// <summary>
    /// When QuoteSymbols is null, every mapped symbol is in scope. The result is sorted ordinally
    /// so equal selections compare equal regardless of input order.
    /// </summary>
    public static string[] AppliedQuoteSymbols(ExecutionConnection value){ArgumentNullException.ThrowIfNull(value);if(value.Instruments is null||value.Instruments.Length>32||value.Instruments.Any(i=>i is null))throw Error("QuoteScope","The quote selection requires a valid reference instrument catalogue.");
        var available=value.Instruments.Select(i=>i.Symbol).ToHashSet(StringComparer.Ordinal);var selected=value.QuoteSymbols??value.Instruments.Select(i=>i.Symbol).ToArray();
        if(selected.Length > 32 || selected.Any(s => string.IsNullOrWhiteSpace(s) || !available.Contains(s)) || selected.Distinct(StringComparer.Ordinal).Count()!=selected.Length)throw Error("QuoteScope","Select at most 32 distinct symbols from the account instrument catalogue.");
        return selected.OrderBy(s=>s,StringComparer.Ordinal).ToArray();}
    /// <summary>
    /// Extra symbols must be in the catalogue, and the union with the applied scope may hold at
    /// most 32 symbols. Duplicates are absorbed by the set before the count check.
    /// </summary>
    public static string[] RequiredQuoteSymbols(ExecutionConnection value,IEnumerable<string> additionalSymbols){ArgumentNullException.ThrowIfNull(additionalSymbols);var scope=AppliedQuoteSymbols(value).ToHashSet(StringComparer.Ordinal);var catalogue=value.Instruments.Select(i=>i.Symbol).ToHashSet(StringComparer.Ordinal);
        foreach(var symbol in additionalSymbols)if(string.IsNullOrWhiteSpace(symbol)||!catalogue.Contains(symbol))throw Error("QuoteScope","A required account exposure has no reference instrument mapping.");else{scope.Add(symbol);if(scope.Count>32)throw Error("QuoteScope","The required quote scope exceeds the account instrument limit.");}
        return scope.OrderBy(s=>s,StringComparer.Ordinal).ToArray();}
    /// <summary>
    /// FX spot IOC orders always use the base tick. Otherwise an order-specific tick wins, then the
    /// first band that contains the price (its upper bound is inclusive unless marked exclusive), then the base tick. Example: bands
    /// (1, 0.0001) and (10, 0.01) give 0.01 for a price of 5, and a price of 12 falls back to
    /// PriceTickSize.
    /// </summary>
    internal static decimal PriceTick(ExecutionInstrument instrument,decimal price,TimeInForce duration=TimeInForce.Day,bool stop=false)
        => instrument.AssetType=="FxSpot" && duration==TimeInForce.Ioc ? instrument.PriceTickSize
            : (stop ? instrument.StopPriceTickSize : instrument.LimitPriceTickSize) ?? instrument.PriceTickBands?.FirstOrDefault(b=>b.Contains(price))?.TickSize ?? instrument.PriceTickSize;
    /// <summary>
    /// Accepts exactly three ASCII letters A to Z and does not check the code against a currency
    /// list.
    /// </summary>
    internal static void Currency(string value){if(value is not {Length:3}||value.Any(c=>c is<'A'or>'Z'))throw ExecutionProtocol.Error("InvalidRequest","Currency must be an explicit uppercase ISO code.");}
    /// <summary>
    /// Reference rates are checked first, so a bad rate reports its own message. Upper bounds are
    /// 10000 orders, 60000 ms market age and 300000 ms reconcile age.
    /// </summary>
    internal static void Risk(ExecutionRiskLimits value){value.ReferenceCurrencyRates?.Validate();if(value.MaximumOrderQuantity<=0||value.MaximumOrderNotional<=0||value.MaximumAbsolutePosition<=0||value.MaximumOpenOrders is<1or>10000||value.MaximumOrdersPerMinute is<1or>10000||value.MaximumMarketAgeMilliseconds is<1or>60000||value.MaximumReconcileAgeMilliseconds is<1or>300000)throw Error("Risk","All risk limits must be positive and within execution v1 bounds.");}
    internal static void Order(ExecutionOrder order,ExecutionConnection connection,bool allowMissingTerminalPrices=false){
        // SingleOrDefault throws if a symbol is mapped twice. Connection validation prevents this
        // by rejecting duplicate symbols.
        var instrument=connection.Instruments.SingleOrDefault(i=>i.Symbol==order.Symbol)??throw Error("Risk","The order symbol is not mapped.");if(!Enum.IsDefined(order.Side)||!Enum.IsDefined(order.Type)||!Enum.IsDefined(order.TimeInForce))throw Error("UnsupportedOrder","Undefined order type or duration.");if(order.TimeInForce==TimeInForce.Gtd)throw Error("UnsupportedOrder","Explicit good-till-date convenience orders are not supported by this live adapter contract. No command was queued. Omit the convenience expiry or use a verified broker duration mapping.");
        bool price=order.Type is OrderType.Limit or OrderType.StopLimit,stop=order.Type is OrderType.Stop or OrderType.StopLimit;
        // Prices must be exact multiples of their tick, and no rounding is applied. For example,
        // 10.005 with a 0.01 tick is rejected. allowMissingTerminalPrices only lets a required
        // price be absent, never an unexpected one be present.
        if(order.Quantity<=0)throw Error("Risk",ExecutionQuantityRules.Issue(instrument,order.Quantity)!);if(!price&&order.LimitPrice.HasValue||price&&!order.LimitPrice.HasValue&&!allowMissingTerminalPrices||!stop&&order.StopPrice.HasValue||stop&&!order.StopPrice.HasValue&&!allowMissingTerminalPrices||order.LimitPrice is decimal value&&(value<=0||value%PriceTick(instrument,value,order.TimeInForce,false)!=0)||order.StopPrice is decimal exact&&(exact<=0||exact%PriceTick(instrument,exact,order.TimeInForce,true)!=0))throw Error("Risk","Order price is invalid, missing, unexpected or off step. This live execution release supports positive-price contracts only.");
        if((order.TimeInForce is not TimeInForce.Day&&order.ExpiresAt.HasValue)||(order.TimeInForce==TimeInForce.Ioc&&stop))throw Error("UnsupportedOrder","Only Day accepts explicit expiry, and stop orders cannot use IOC.");
        // Expiry must be UTC, have whole minutes (600000000 ticks) and have an exchange zone.
        // Times that are ambiguous or skipped in that zone are rejected so the local wall time
        // stays unique.
        if(order.ExpiresAt is{} expiry){if(expiry.Offset!=TimeSpan.Zero||expiry.Ticks%600000000!=0||instrument.ExchangeTimeZoneId is null)throw Error("Expiry","Explicit expiry requires UTC, minute precision and an exchange time zone.");
            var exchange=TimeZoneInfo.FindSystemTimeZoneById(instrument.ExchangeTimeZoneId);var local=TimeZoneInfo.ConvertTime(expiry,exchange).DateTime;if(exchange.IsAmbiguousTime(local)||exchange.IsInvalidTime(local))throw Error("Expiry","Explicit expiry is ambiguous in the exchange time zone.");}
    }
    /// <summary>
    /// Records copied with "with" share their arrays and dictionaries, so each mutable collection
    /// is re-created here. Elements such as fills, orders and quotes are copied by reference into
    /// new arrays, not cloned. MarketData is copied only when present, so a
    /// snapshot without market data keeps it null.
    /// </summary>
    public static ExecutionSnapshot Snapshot(ExecutionSnapshot value)=>value with{Connection=value.Connection is null?null:value.Connection with{Instruments=CopyInstruments(value.Connection.Instruments),QuoteSymbols=value.Connection.QuoteSymbols?.ToArray()},Risk=value.Risk?.ReferenceCurrencyRates is null?value.Risk:value.Risk with{ReferenceCurrencyRates=value.Risk.ReferenceCurrencyRates with{PerEuro=new(value.Risk.ReferenceCurrencyRates.PerEuro,value.Risk.ReferenceCurrencyRates.PerEuro.Comparer)}},
        Broker=value.Broker is null?null:value.Broker with{Positions=[..value.Broker.Positions],Orders=[..value.Broker.Orders],Fills=[..value.Broker.Fills],Quotes=[..value.Broker.Quotes],OrderHistory=[..value.Broker.OrderHistory]},
        Intents=[..value.Intents],DisplayFills=[..value.DisplayFills],VerifiedPriceInstruments=CopyInstruments(value.VerifiedPriceInstruments),StrategyInstances=value.StrategyInstances.Select(instance=>instance with{Symbols=instance.Symbols.ToArray(),Parameters=new(instance.Parameters,instance.Parameters.Comparer)}).ToArray(),AppliedQuoteSymbols=value.AppliedQuoteSymbols.ToArray(),RequiredQuoteSymbols=value.RequiredQuoteSymbols.ToArray(),MarketData=value.MarketData is null?null:Snapshot(value.MarketData)};
    public static LiveMarketSnapshot Snapshot(LiveMarketSnapshot value)=>value with{Subscription=value.Subscription is null?null:value.Subscription with{Symbols=[..value.Subscription.Symbols]},Quotes=[..value.Quotes],Trades=[..value.Trades]};
    /// <summary>
    /// Tick bands are immutable records, so copying the array is enough to detach it from the
    /// source instrument.
    /// </summary>
    private static ExecutionInstrument[] CopyInstruments(ExecutionInstrument[] values)=>values.Select(value=>value with{PriceTickBands=value.PriceTickBands is null?null:[..value.PriceTickBands]}).ToArray();
}
/// <summary>Exact broker-reported quantity semantics; validation never rounds, snaps or silently adjusts.</summary>
public static class ExecutionQuantityRules {
    /// <summary>
    /// Builds the unit label for messages. FX spot prefixes the base currency when one is known,
    /// for example "EUR base-currency units".
    /// </summary>
    public static string Unit(ExecutionInstrument instrument){ArgumentNullException.ThrowIfNull(instrument);return instrument.AssetType switch{
        "FxSpot"=>(instrument.BaseCurrency is {Length:>0}?instrument.BaseCurrency+" ":"")+"base-currency units",
        "ContractFutures"=>"contracts",
        "Stock"=>"shares",
        _=>"units"};}
    public static string Describe(ExecutionInstrument instrument){ArgumentNullException.ThrowIfNull(instrument);return $"'{instrument.Symbol}' ({instrument.AssetType}): reported minimum {Minimum(instrument)}; reported step {Number(instrument.QuantityStep)}; quantity unit {Unit(instrument)}. Minimum quantity and lot size are validated by the broker.";}
    /// <summary>
    /// Only positivity is checked here. Minimum size and lot step are left to the broker.
    /// </summary>
    public static string? Issue(ExecutionInstrument instrument,decimal quantity){ArgumentNullException.ThrowIfNull(instrument);
        if(!(quantity>0))return "Order quantity must be greater than zero. The broker validates minimum quantity and lot size.";
        return null;}
    private static string Minimum(ExecutionInstrument instrument)=>instrument.MinimumQuantity is {} minimum?Number(minimum):"not supplied";
    /// <summary>
    /// Prints up to 28 fractional digits without trailing zeros or grouping, so 1.50 prints as
    /// "1.5".
    /// </summary>
    private static string Number(decimal value)=>value.ToString("0.############################",CultureInfo.InvariantCulture);
}
#if EXECUTION_LEGACY_MODELS // older copies; the built ones stand in ExecutionInstrumentDiscovery.cs, LiveMarket*.cs and ExecutionModels.cs
public static class ExecutionInstrumentCapabilities {
    /// <summary>
    /// Lightspeed mappings are limited to stocks, and IBKR also accepts FX spot, dated futures and
    /// equity options.
    /// </summary>
    public static IReadOnlyList<string> SupportedAssetTypes(BrokerProvider provider)=>
        provider==BrokerProvider.Ibkr?["Stock","FxSpot","ContractFutures","EquityOption"]:["Stock"];
}
public sealed class LiveMarketQuote{public long SequenceId,SourceRecordSequence;public long? InstrumentId;public DateTimeOffset EventUtc,IngestedUtc;public int Action,Side,Flags,Depth;public decimal Price,Size;public string Publisher="",Symbol="";}
public sealed class LiveMarketTrade{public long SequenceId,SourceRecordSequence;public long? InstrumentId;public DateTimeOffset EventUtc,IngestedUtc;public int Action,Side,Flags;public decimal Price,Size;public string Publisher="",Symbol="";}
public sealed class LiveSymbolMapping{public long InstrumentId;public string RequestSymbol="",ResponseSymbol="",DataSource="";public DateTimeOffset StartUtc,EndUtc;public int CharacterCount;public ulong? PublisherId;public long? TtlNanoseconds;public bool Pinned;}
public sealed record DatabentoLiveSubscription{public long Id;public string Dataset="",Encoding="dbn",Compression="none",PinnedSourceDay="",State="Connecting";public bool IsConcatenated;public LiveSymbolMapping[] Symbols=[];public string[] Schemas=[];public DateTimeOffset StartUtc;public DateTimeOffset? EndUtc;public string StartResolution="explicit-requested-replay-start";public long SessionId;public string? GatewayDatasetDateRange;public string ProtocolVersion="";public string? Cram;public string? Fault;public int Generation;}
public sealed record LiveMarketSnapshot{public bool Connected;public long CommittedSequence;public LiveMarketQuote[] Quotes=[];public LiveMarketTrade[] Trades=[];public DatabentoLiveSubscription? Subscription;}
/// <summary>
/// Code is a short category such as "Risk" or "QuoteScope", kept separate from the user-facing
/// message.
/// </summary>
public sealed class ExecutionException(string code,string message):Exception(message){public string Code{get;}=code;}
#endif

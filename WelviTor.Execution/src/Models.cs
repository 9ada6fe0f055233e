/*
 * Plain records and enums that ExecutionProtocol validates and copies. ExecutionConnection carries
 * the broker choice, account keys and at most 32 instrument mappings, which Connection checks
 * before AppliedQuoteSymbols derives the quote scope from Instruments and QuoteSymbols.
 * ExecutionRiskLimits is checked by Risk, which validates the reference rates first.
 * ExecutionSnapshot is copied by ExecutionProtocol.Snapshot, which re-creates its arrays and
 * dictionaries because "with" copies would share them.
 */
using WelviTor.Engine;

namespace WelviTor.Execution;

public enum BrokerProvider { Ibkr, Lightspeed }
public enum BrokerEnvironment { Demo, Live }
public enum ExecutionState { Disconnected, Reconciling, Blocked, Armed, Receiving, Idle, Closing, Faulted }
public enum OperatorStop { Switch, FlattenAndWithdraw, CloseOnly }
/// <summary>
/// Across an instrument's bands, HighPrice must rise strictly from above zero, and TickSize must be
/// positive.
/// </summary>
public sealed record ExecutionPriceTickBand(decimal HighPrice, decimal TickSize);

public sealed record ExecutionInstrument {
    public string Symbol { get; set; } = "";
    /// <summary>
    /// Lightspeed accepts zero here as unresolved. Other providers need a positive id, and positive
    /// ids must be unique per id and AssetType pair.
    /// </summary>
    public int BrokerInstrumentId { get; set; }
    /// <summary>
    /// Compared as an ordinal string. "Stock", "FxSpot" and "ContractFutures" each trigger their
    /// own validation rules, and only "Stock" may leave Currency null.
    /// </summary>
    public string AssetType { get; set; } = "Stock";
    public string? InstrumentName { get; set; }
    public string? BrokerSymbol { get; set; }
    public string? Exchange { get; set; }
    public string? ExchangeTimeZoneId { get; set; }
    public string? Currency { get; set; }
    public string? BaseCurrency { get; set; }
    /// <summary>
    /// Parsed exactly as yyyy-MM-dd and required when AssetType is "ContractFutures".
    /// </summary>
    public string? ContractExpiry { get; set; }
    public bool ContinuousContract { get; set; }
    /// <summary>
    /// Fallback tick when no order-specific tick or band applies. FX spot IOC orders always use it.
    /// </summary>
    public decimal PriceTickSize { get; set; } = .01m;
    /// <summary>
    /// Limit and stop ticks take precedence over bands. Outside FX spot they cannot be set together
    /// with bands.
    /// </summary>
    public decimal? LimitPriceTickSize { get; set; }
    public decimal? StopPriceTickSize { get; set; }
    public ExecutionPriceTickBand[]? PriceTickBands { get; set; }
    /// <summary>
    /// Must be exactly 1 for Lightspeed and a whole number for dated futures.
    /// </summary>
    public decimal QuantityStep { get; set; } = 1m;
    /// <summary>
    /// Null passes validation, and Describe then prints "not supplied".
    /// </summary>
    public decimal? MinimumQuantity { get; set; }
    /// <summary>
    /// Stock and FX spot must keep this at 1.
    /// </summary>
    public decimal ContractMultiplier { get; set; } = 1m;
    public decimal? PipSize { get; set; }
}
public sealed record ExecutionConnection {
    public BrokerProvider Provider { get; set; }
    public BrokerEnvironment Environment { get; set; }
    public string AccountKey { get; set; } = "";
    public string ClientKey { get; set; } = "";
    /// <summary>
    /// Lightspeed mappings require this to be "USD".
    /// </summary>
    public string Currency { get; set; } = "USD";
    public bool LightspeedOvernightOrders { get; set; }
    public bool LightspeedAfterHoursSending { get; set; }
    public bool LightspeedPreMarketSending { get; set; }
    /// <summary>
    /// Rejected unless Provider is Lightspeed.
    /// </summary>
    public bool LightspeedMarginShortSelling { get; set; }
    public ExecutionInstrument[] Instruments { get; set; } = [];
    /// <summary>
    /// Null puts every mapped symbol in scope. Otherwise the values must be distinct symbols taken
    /// from Instruments.
    /// </summary>
    public string[]? QuoteSymbols { get; set; }
}
public sealed record ExecutionDailyCurrencyRates {
    public DateOnly Day { get; set; }
    /// <summary>
    /// Snapshot copies this dictionary with its own comparer, so ordinal key lookup is kept.
    /// </summary>
    public Dictionary<string, decimal> PerEuro { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws on the first bad entry. An empty dictionary passes.
    /// </summary>
    public void Validate() {
        foreach (var rate in PerEuro) {
            ExecutionProtocol.Currency(rate.Key);
            if (rate.Value <= 0) throw ExecutionProtocol.Error("Risk", "Reference currency rates must be positive and finite.");
        }
    }
}
public sealed record ExecutionRiskLimits {
    public decimal MaximumOrderQuantity { get; set; }
    public decimal MaximumOrderNotional { get; set; }
    public decimal MaximumAbsolutePosition { get; set; }
    /// <summary>
    /// Risk accepts 1 to 10000 for this and for MaximumOrdersPerMinute.
    /// </summary>
    public int MaximumOpenOrders { get; set; }
    public int MaximumOrdersPerMinute { get; set; }
    /// <summary>
    /// Risk does not check this value.
    /// </summary>
    public decimal? MaximumSessionLoss { get; set; }
    public int MaximumMarketAgeMilliseconds { get; set; }
    public int MaximumReconcileAgeMilliseconds { get; set; }
    public ExecutionDailyCurrencyRates? ReferenceCurrencyRates { get; set; }
}
/// <summary>
/// LimitPrice is present only for Limit and StopLimit, and StopPrice only for Stop and StopLimit.
/// ExpiresAt is allowed only with Day and must be UTC on a whole minute.
/// </summary>
public sealed record ExecutionOrder(string ExternalId,string StrategyId,string Symbol,OrderSide Side,OrderType Type,decimal Quantity,decimal? LimitPrice,decimal? StopPrice,TimeInForce TimeInForce,DateTimeOffset? ExpiresAt);
public sealed class ExecutionRestore {
    public BrokerProvider Provider { get; set; }
    public BrokerEnvironment Environment { get; set; }
    public string AccountKey { get; set; } = "";
    public string ClientKey { get; set; } = "";
    public string Currency { get; set; } = "USD";
    public bool LightspeedOvernightOrders { get; set; }
    public bool LightspeedAfterHoursSending { get; set; }
    public bool LightspeedPreMarketSending { get; set; }
    public bool LightspeedMarginShortSelling { get; set; }
    public ExecutionInstrument[] Instruments { get; set; } = [];
    public string[]? QuoteSymbols { get; set; }
    public ExecutionRiskLimits? Risk { get; set; }
    public int Revision { get; set; }
}
public sealed record ExecutionSnapshot {
    public ExecutionState State { get; set; }
    public ExecutionConnection? Connection { get; set; }
    public ExecutionRiskLimits? Risk { get; set; }
    public BrokerSnapshot? Broker { get; set; }
    public IReadOnlyList<ExecutionIntent> Intents { get; set; } = [];
    public IReadOnlyList<BrokerFill> DisplayFills { get; set; } = [];
    public long LastSequence { get; set; }
    public string Reason { get; set; } = "Configure, reconcile and arm the selected provider.";
    public OperatorStop ActiveStop { get; set; } = OperatorStop.Switch;
    public string ProviderHealth { get; set; } = "ConnectionPending";
    public ExecutionInstrument[] VerifiedPriceInstruments { get; set; } = [];
    public ExecutionStrategyInstanceSnapshot[] StrategyInstances { get; set; } = [];
    public int StrategyConfigurationRevision { get; set; }
    public string[] AppliedQuoteSymbols { get; set; } = [];
    public string[] RequiredQuoteSymbols { get; set; } = [];
    public LiveMarketSnapshot? MarketData { get; set; }
}
public sealed class PersistedMetadata { public int SchemaVersion { get; set; } public ExecutionConnection? Connection { get; set; } public ExecutionRiskLimits? Risk { get; set; } public OperatorStop Stop { get; set; } public ExecutionStrategyInstanceSnapshot[] StrategyInstances { get; set; } = []; public int StrategyConfigurationRevision { get; set; } public string[] AppliedQuoteSymbols { get; set; } = []; public string[] RequiredQuoteSymbols { get; set; } = []; public int Revision { get; set; } }

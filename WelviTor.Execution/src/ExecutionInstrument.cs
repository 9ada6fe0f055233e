namespace WelviTor.Execution;

/// <summary>
/// Upper price bound of a band and the tick that applies at or below it (below it when
/// HighPriceExclusive). The previous band's bound forms the lower edge.
/// </summary>
public sealed record ExecutionPriceTickBand(decimal HighPrice, decimal TickSize)
{
    public bool HighPriceExclusive { get; init; }

    /// <summary>True when price is at or below the upper bound (below it when exclusive).</summary>
    public bool Contains(decimal price) => HighPriceExclusive ? price < HighPrice : price <= HighPrice;
}

/// <summary>A broker instrument mapping with its exact price and quantity rules.</summary>
public sealed record ExecutionInstrument(
    string Symbol,
    int BrokerInstrumentId,
    string AssetType,
    decimal PriceTickSize,
    decimal QuantityStep,
    decimal ContractMultiplier,
    string? ExchangeTimeZoneId = null)
{
    public string? InstrumentName { get; init; }
    public string? BrokerSymbol { get; init; }
    public string? Exchange { get; init; }
    public string? Currency { get; init; }
    public string? BaseCurrency { get; init; }
    public string? ContractExpiry { get; init; }
    public bool ContinuousContract { get; init; }
    public decimal? LimitPriceTickSize { get; init; }
    public decimal? StopPriceTickSize { get; init; }
    public ExecutionPriceTickBand[]? PriceTickBands { get; init; }
    public decimal? MinimumQuantity { get; init; }
    public decimal? PipSize { get; init; }
}

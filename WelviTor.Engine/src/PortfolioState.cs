/*
 * Immutable snapshot records describing portfolio state: per-position figures, per-currency cash
 * balances, and a portfolio total that carries its positions and balances as read-only lists.
 */
namespace WelviTor.Engine;

public sealed record PositionSnapshot(
    string Symbol,
    decimal Quantity,
    decimal AverageCost,
    decimal? LastMark,
    decimal RealizedPnl,
    decimal Commission,
    decimal UnrealizedPnl,
    decimal MarketValue)
{
    public string Currency { get; init; } = string.Empty;
    public decimal ContractMultiplier { get; init; } = 1M;
    public InstrumentAccounting Accounting { get; init; }
    public decimal NotionalExposure { get; init; }
    /// <summary>
    /// Nullable, but defaults to 1 when not set, unlike the required rate on a cash balance.
    /// </summary>
    public decimal? ConversionRate { get; init; } = 1M;
}

public sealed record CurrencyBalanceSnapshot(
    string Currency,
    decimal Amount,
    decimal? ConversionRate,
    DateTimeOffset? RateTimestamp,
    decimal BaseValue);

public sealed record PortfolioSnapshot(
    string Currency,
    decimal Cash,
    decimal RealizedPnl,
    decimal Commission,
    decimal UnrealizedPnl,
    decimal Equity,
    IReadOnlyList<PositionSnapshot> Positions)
{
    /// <summary>
    /// Omitted from serialized JSON when null, rather than written as a null property.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition
            .WhenWritingNull)]
    public MarketRulesSnapshot? MarketRules { get; init; }

    /// <summary>
    /// Defaults to an empty read-only list, so snapshots built without balances still enumerate
    /// cleanly.
    /// </summary>
    public IReadOnlyList<CurrencyBalanceSnapshot> CashBalances { get; init; } =
        Array.AsReadOnly(
            Array.Empty<CurrencyBalanceSnapshot>());
}

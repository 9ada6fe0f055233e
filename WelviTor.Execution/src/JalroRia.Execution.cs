using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using System.Text.Json.Serialization;

namespace WelviTor.Execution;

/// <summary>
/// The connection settings required by an execution client.
/// </summary>
public sealed record ExecutionConnection(
    BrokerProvider Provider,
    BrokerEnvironment Environment,
    string AccountKey,
    string ClientKey,
    string Currency,
    ExecutionInstrument[] Instruments
)
{
    /// <summary>Provider-specific quote-feed identifiers when they differ from trading symbols.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? QuoteSymbols { get; init; }

    /// <summary>
    /// Uses Lightspeed's margin-short locate flag for sells.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LightspeedMarginShortSelling { get; init; }
}

/// <summary>
/// Explicit risk limits enforced before an order can leave the Workbench.
/// </summary>
public sealed record ExecutionRiskLimits(
    decimal MaximumOrderQuantity,
    decimal MaximumOrderNotional,
    decimal MaximumAbsolutePosition,
    int MaximumOpenOrders,
    int MaximumOrdersPerMinute,
    int MaximumMarketAgeMilliseconds = 5000,
    int MaximumReconcileAgeMilliseconds = 30000,
    bool AllowShort = false
)
{
    /// <summary>
    /// Analyst-selected daily rates used to normalize notional checks.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionDailyCurrencyRates? ReferenceCurrencyRates { get; init; }
}

/// <summary>
/// The strategy source required to describe and persist a run.
/// </summary>
public sealed record ExecutionStrategySource(
    string Key,
    string SourceText,
    string LogicalName,
    string StrategyType,
    CompiledStrategy Artifact,
    Dictionary<string, string> Parameters
)
{
    /// <summary>
    /// Parameter schema of <see cref="Artifact"/>; empty unless set.
    /// </summary>
    public StrategyParameter[] ParameterSchema { get; init; } = [];

    /// <summary>
    /// UTC timestamp when <see cref="Artifact"/> was validated; null when it was not.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ValidatedUtc { get; init; }
}

/// <summary>
/// One strategy instance in a multi-strategy dock.
/// </summary>
public sealed record ExecutionStrategyInstanceDefinition(
    string Id,
    string Name,
    ExecutionStrategySource Source,
    string[] Symbols,
    ExecutionMarketFeed Feed
)
{
    [JsonIgnore]
    public string InstanceId => Id;
}

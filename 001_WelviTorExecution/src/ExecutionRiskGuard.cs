namespace WelviTor.Execution;

/// <summary>Identifies the account or position quantity that caused a proposed order to exceed a guard limit.</summary>
public enum ExecutionRiskField
{
    /// <summary>
    /// Values are explicit so the numeric codes stay stable if members are reordered or persisted.
    /// </summary>
    OpenOrders = 0,
    OrdersPerSecond = 1,
    PositionQuantity = 2
}

/// <summary>Describes a deterministic, read-only projection of position exposure for one instrument.</summary>
public sealed record ExecutionPositionExposure(
    string Symbol,
    decimal CurrentPosition,
    decimal ReservedBuys,
    decimal ReservedSells,
    decimal MinimumPosition,
    decimal MaximumPosition,
    decimal AbsolutePositionLimit,
    bool AllowShort);

/// <summary>Describes a risk-limit rejection without retaining mutable state or exposing callback-owned objects.</summary>
public sealed record ExecutionRiskViolation(
    ExecutionRiskField Field,
    decimal Limit,
    decimal Observed,
    decimal Proposed,
    bool IncludesIncomingCommand,
    string? StrategyInstanceId = null)
{
    /// <summary>
    /// Set only when the violation concerns position limits; rejections on open orders or order
    /// rate carry no exposure snapshot, so readers must handle null.
    /// </summary>
    public ExecutionPositionExposure? PositionExposure { get; init; }
}

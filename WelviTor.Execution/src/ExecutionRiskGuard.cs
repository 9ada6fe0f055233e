namespace WelviTor.Execution;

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

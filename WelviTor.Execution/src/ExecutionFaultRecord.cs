namespace WelviTor.Execution;

/// <summary>
/// Immutable durable audit record of a worker fault.
/// </summary>
/// <param name="TimestampUtc">UTC event time.</param>
/// <param name="Code">Stable failure code.</param>
/// <param name="Diagnostic">Human-readable diagnostic.</param>
/// <param name="StrategyInstanceIds">Affected instances.</param>
internal sealed record ExecutionFaultRecord(DateTimeOffset TimestampUtc, string Code, string Diagnostic, string[] StrategyInstanceIds);

/*
 * Records one execution command: its order, broker id, status, error code and recording time, plus
 * optional diagnostics, timing, resolution and recovery details. With System.Text.Json, the
 * optional members are dropped from output when null or false, and the caller's cancellation token
 * is never written. TerminalKind derives from Status: Rejected, Reconciled, OperatorResolved or
 * StateRecovered yield that same status, and any other status yields null.
 */
using System;
using System.Text.Json.Serialization;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed record ExecutionIntent(
    long LocalOrderId,
    string IdempotencyKey,
    ExecutionCommandKind Kind,
    ExecutionOrder? Order,
    string? BrokerOrderId,
    ExecutionIntentStatus Status,
    string? ErrorCode,
    DateTimeOffset RecordedUtc)
{
    /// <summary>
    /// Written only when set; a property missing from the JSON reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionCommandDiagnostic? CommandDiagnostic { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StrategyOrderTiming? Timing { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionIntentResolution? Resolution { get; init; }

    /// <summary>
    /// Same type as CommandDiagnostic but a separate value, kept apart from the command's own
    /// diagnostic.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionCommandDiagnostic? ReconciliationDiagnostic { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionBrokerStateRecovery? BrokerStateRecovery { get; init; }

    /// <summary>
    /// Omitted when false, so only manual intents carry this flag in JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsManual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BrokerPositionClose? PositionClose { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionSellCapacitySnapshot? SellCapacityAtDecision { get; init; }

    /// <summary>
    /// Unlike the properties above, these strings carry no ignore condition.
    /// </summary>
    public string? Label { get; init; }

    public string? Comment { get; init; }

    public string? StrategyInstanceId { get; init; }

    public string? StrategyActivationId { get; init; }

    /// <summary>Cancellation of the caller that sends this intent; never persisted.</summary>
    [JsonIgnore]
    public CancellationToken Token { get; init; }

    /// <summary>The settled status of an intent whose outcome can no longer change; null while open.</summary>
    [JsonIgnore]
    public ExecutionIntentStatus? TerminalKind => Status is ExecutionIntentStatus.Rejected or ExecutionIntentStatus.Reconciled
        or ExecutionIntentStatus.OperatorResolved or ExecutionIntentStatus.StateRecovered ? Status : null;
}

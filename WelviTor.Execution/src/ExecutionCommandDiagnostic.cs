/*
 * Holds the typed, bounded outcome of one broker command as an immutable record, and checks its
 * shape. The positional fields give the provider, stage and reason, plus optional HTTP and broker
 * codes. The init-only properties add adapter, local-rule, order, position, sell-capacity and risk
 * details. Description passes the record to ExecutionCommandDiagnostics.Describe, and Valid in the
 * same static class checks that every field stays within its bounds.
 */
using System.Text.Json.Serialization;

namespace WelviTor.Execution;

/// <summary>
/// Redacted, typed outcome of one broker command: where it failed, why, and the bounded broker or
/// local codes that explain it. No free broker text is kept except the rejection reason.
/// </summary>
public sealed record ExecutionCommandDiagnostic(
    BrokerProvider Provider,
    ExecutionCommandFailureStage Stage,
    ExecutionCommandFailureReason Reason,
    int? HttpStatusCode = null,
    string? BrokerErrorCode = null,
    string[]? InvalidFields = null,
    int? BrokerApiErrorCode = null,
    string? BrokerRejectionReason = null)
{
    /// <summary>
    /// Each of these optional details is left out of System.Text.Json output when it is null, so a
    /// diagnostic writes only the details its outcome set; the positional parameters have no such
    /// attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AdapterErrorCode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? LocalErrorCode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? LocalRule { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ResponseMessageType { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FinalOrderStatus { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? TimeoutMilliseconds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PositionSymbol { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? PositionQuantity { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ExecutionSellCapacitySnapshot? SellCapacity { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ExecutionSellCapacitySnapshot? SellCapacityAtDecision { get; init; }
    /// <summary>
    /// Valid checks only that LocalRiskField is a defined enum value; the three decimal risk values
    /// below have no range check.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ExecutionRiskField? LocalRiskField { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? LocalRiskLimit { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? LocalRiskObserved { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? LocalRiskProposed { get; init; }

    /// <summary>The bounded operator text for this outcome.</summary>
    [JsonIgnore] public string Description => ExecutionCommandDiagnostics.Describe(this);
}

public static partial class ExecutionCommandDiagnostics
{
    /// <summary>
    /// Checks the shape only: defined enums, an HTTP status in 100-599, bounded single-line codes,
    /// at most 16 field labels, positive deadlines and valid sell-capacity snapshots.
    /// </summary>
    internal static bool Valid(ExecutionCommandDiagnostic value)
    {
        // A code passes when it is null, or when it has 1 to maximum characters, no leading or
        // trailing whitespace and no control characters; for example "E1 " fails on its trailing
        // space. The maximum is 128 by default, 64 for PositionSymbol and 1024 for the rejection
        // reason.
        static bool Code(string? text, int maximum = 128) => text is null || (text.Length is > 0 && text.Length <= maximum && text == text.Trim() && !text.Any(char.IsControl));
        // A null value returns false. BrokerApiErrorCode must be 0 to 999999 and
        // TimeoutMilliseconds above zero when present. InvalidFields may hold at most 16 non-null
        // entries that each pass Code. A null sell-capacity snapshot passes, since only a snapshot
        // whose Valid is false fails the comparison.
        return value is not null
            && Enum.IsDefined(value.Provider) && Enum.IsDefined(value.Stage) && Enum.IsDefined(value.Reason)
            && value.HttpStatusCode is null or (>= 100 and <= 599)
            && value.BrokerApiErrorCode is null or (>= 0 and <= 999_999)
            && Code(value.BrokerErrorCode) && Code(value.AdapterErrorCode) && Code(value.LocalErrorCode) && Code(value.LocalRule)
            && Code(value.ResponseMessageType) && Code(value.FinalOrderStatus) && Code(value.PositionSymbol, 64)
            && Code(value.BrokerRejectionReason, 1024)
            && (value.InvalidFields is null || (value.InvalidFields.Length <= 16 && value.InvalidFields.All(f => f is not null && Code(f))))
            && value.TimeoutMilliseconds is null or > 0
            && (value.LocalRiskField is null || Enum.IsDefined(value.LocalRiskField.Value))
            && value.SellCapacity?.Valid != false && value.SellCapacityAtDecision?.Valid != false;
    }
}

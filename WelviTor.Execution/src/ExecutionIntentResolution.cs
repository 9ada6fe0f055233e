/*
 * Records an operator's manual settlement of a submit request whose broker outcome stayed unknown,
 * and checks that a journaled intent and its settlement agree. Validate rejects a resolution
 * without the operator-resolved status and that status without a resolution. It then cross-checks
 * the settlement against the intent's own fields and compares any retained original request by its
 * JSON form. Last, it screens the operator's note with Evidence. Both checks report failure by
 * throwing the error that ExecutionProtocol.Error builds.
 */
using System.Text.RegularExpressions;

namespace WelviTor.Execution;

/// <summary>
/// Manual settlement for a dispatched request whose broker effect cannot be
/// established from terminal feedback.
/// </summary>
public sealed record ExecutionIntentResolution(
    ExecutionIntentResolutionKind Kind,
    DateTimeOffset ReviewedUtc,
    ExecutionIntentStatus PreviousStatus,
    string? PreviousErrorCode,
    string RequestReference,
    string OperatorEvidence,
    bool BrokerNotAcceptedConfirmed,
    bool NoPendingCommandConfirmed)
{
    /// <summary>
    /// Validate requires this whenever the intent carries a broker order id. When present, it must
    /// equal the intent with its status rolled back and its resolution removed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ExecutionIntent? OriginalIntent { get; init; }
}

internal static class ExecutionIntentResolutionRules
{
    internal static void Evidence(string value)
    {
        // Example: a 19-character note, or one with a leading space, fails here. A tab or line
        // break fails the control-character check next.
        bool invalidLength = string.IsNullOrWhiteSpace(value) || value != value.Trim() ||
            value.Length is < 20 or > 2_000;
        if (invalidLength || value.Any(char.IsControl))
            throw ExecutionProtocol.Error("ReconciliationReview",
                "Describe the independent broker confirmation in 20 to 2,000 characters on one line. Do not include credentials.");
        // Rejects notes that look like a credential label followed by a value, a Bearer token, or
        // a private key header. The 100 ms timeout bounds the match, and a timeout surfaces as an
        // exception rather than a pass.
        if (Regex.IsMatch(value,
            @"\b(?:api[ _-]?key|access[ _-]?token|refresh[ _-]?token|password|secret|authorization)\s*[:=]\s*\S+|\bBearer\s+[A-Za-z0-9+/_.=~-]+|-----BEGIN[^\r\n]*PRIVATE KEY-----",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            throw ExecutionProtocol.Error("ReconciliationReview",
                "Remove credential values from the evidence note. Record broker confirmation and a support reference only.");
    }

    internal static void Validate(ExecutionIntent intent, ExecutionConnection connection)
    {
        var resolution = intent.Resolution;
        if (resolution is null)
        {
            // Without a resolution, any status other than operator-resolved passes unchecked.
            if (intent.Status == ExecutionIntentStatus.OperatorResolved)
                throw ExecutionProtocol.Error("Journal", "An operator-resolved request must retain its resolution evidence.");
            return;
        }

        // Accepts only this settlement kind, and only for submit requests that were Unknown before
        // review. The reference must equal the idempotency key, both confirmations must be true,
        // and the review time must be UTC and no earlier than recording. A broker order id is
        // allowed only for a local IBKR identity with the original retained.
        if (resolution.Kind != ExecutionIntentResolutionKind.OperatorConfirmedNotAccepted ||
            intent.Status != ExecutionIntentStatus.OperatorResolved ||
            intent.Kind != ExecutionCommandKind.Submit ||
            (intent.BrokerOrderId is not null &&
             (!ExecutionRecoveryReview.IsLocalIbkrIdentity(intent, connection) ||
              resolution.OriginalIntent is null)) ||
            resolution.PreviousStatus != ExecutionIntentStatus.Unknown ||
            resolution.PreviousErrorCode != intent.ErrorCode ||
            resolution.RequestReference != intent.IdempotencyKey ||
            !resolution.BrokerNotAcceptedConfirmed || !resolution.NoPendingCommandConfirmed ||
            resolution.ReviewedUtc.Offset != TimeSpan.Zero || resolution.ReviewedUtc < intent.RecordedUtc)
            throw ExecutionProtocol.Error("Journal", "The operator reconciliation record is inconsistent with its original request.");

        var original = resolution.OriginalIntent;
        if (original is not null)
        {
            // Rebuilds the pre-review intent: the status returns to PreviousStatus and the
            // resolution is dropped, leaving every other field as journaled.
            ExecutionIntent projected = intent with
            {
                Status = resolution.PreviousStatus,
                Resolution = null
            };
            // Serializing both with the protocol's options compares every field at once. A
            // retained original that itself carries a resolution is refused outright.
            if (original.Resolution is not null ||
                System.Text.Json.JsonSerializer.Serialize(original, ExecutionProtocol.JsonOptions) !=
                System.Text.Json.JsonSerializer.Serialize(projected, ExecutionProtocol.JsonOptions))
                throw ExecutionProtocol.Error("Journal", "The retained original request differs from its resolution audit.");
        }
        // The note is screened last, so a record with structural faults fails with the Journal
        // error before any ReconciliationReview error.
        Evidence(resolution.OperatorEvidence);
    }
}

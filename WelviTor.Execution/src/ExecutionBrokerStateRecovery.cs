/*
 * Builds and checks journal entries that replace an unresolved order request with fresh broker
 * evidence. Recovery can rest on two bases: a lone acknowledged submit, or a replace whose earlier
 * reconciled request on the same broker order differs only in price. Eligible accepts either
 * basis, and Audit records which one matched. Audit depends on Eligible having held, because its
 * fallback dereferences Prior's result. Validate later re-derives the same checks from the journal
 * and throws a Journal error for any disagreement.
 */
using System.Text.Json;

namespace WelviTor.Execution;

// Current broker evidence for this authenticated scope. Dates must be UTC.
public sealed record ExecutionCurrentStateEvidence(
    DateTimeOffset RecoveredUtc,
    DateTimeOffset ConnectedUtc,
    DateTimeOffset OrderSnapshotUtc,
    DateTimeOffset AccountCapturedUtc,
    string CheckpointId,
    string StateSha256,
    int ConsistentReads,
    int OpenOrderCount,
    decimal PositionQuantity,
    bool OrderPresent,
    BrokerOrder? CurrentOrder) {
    public string? ScopeSymbol { get; init; }
    public int? ScopeOpenOrderCount { get; init; }
    public int? BrokerPendingOrderCount { get; init; }
}

// Retained broker state plus the exact original request.
public sealed record ExecutionBrokerStateRecovery(
    ExecutionCurrentStateEvidence Evidence,
    long PriorConfirmedRequestId,
    ExecutionIntent OriginalIntent) {
    public ExecutionStateRecoveryBasis Basis { get; init; }
}

// Shared rules for recovery. The prior request must still have its identity and
// must not be failed or superseded.
internal static class ExecutionBrokerStateRecoveryRules {
    /// <summary>
    /// Only the highest LocalOrderId is chosen among earlier reconciled submits or replaces on the
    /// same broker order that did not end with OrderTerminal. For example, with reconciled requests
    /// 3 and 5 and replace 7, request 5 is chosen. The replace must equal that request once limit
    /// and stop prices are copied over, so any other field change yields null.
    /// </summary>
    internal static ExecutionIntent? Prior(
        ExecutionIntent intent, ExecutionIntent[] intents) => intent.Status is
            ExecutionIntentStatus.Acknowledged or ExecutionIntentStatus.Unknown &&
        intent.Kind == ExecutionCommandKind.Replace &&
        intent.BrokerOrderId is not null &&
        intent.Resolution is null && intent.BrokerStateRecovery is null
            ? intents.Where(i => i.LocalOrderId < intent.LocalOrderId &&
                    i.RecordedUtc <= intent.RecordedUtc &&
                    i.BrokerOrderId == intent.BrokerOrderId &&
                    i.Kind is ExecutionCommandKind.Submit or
                        ExecutionCommandKind.Replace &&
                    i.Status == ExecutionIntentStatus.Reconciled &&
                    i.ErrorCode != "OrderTerminal")
                .MaxBy(i => i.LocalOrderId) is { } prior &&
              prior.Order with { LimitPrice = intent.Order.LimitPrice,
                    StopPrice = intent.Order.StopPrice } == intent.Order &&
              intent.Order.Type is Engine.OrderType.Market or
                    Engine.OrderType.Limit or Engine.OrderType.Stop
                ? prior : null
            : null;

    /// <summary>
    /// Other entries may share the broker order id only as replaces for the same symbol; a second
    /// submit or a different symbol on that id disqualifies the submit.
    /// </summary>
    internal static bool AcknowledgedSubmission(
        ExecutionIntent intent, ExecutionIntent[] intents) =>
        intent.Kind == ExecutionCommandKind.Submit &&
        intent.Status == ExecutionIntentStatus.Acknowledged &&
        intent.BrokerOrderId is { Length: > 0 } && intent.ErrorCode is null &&
        intent.Resolution is null && intent.BrokerStateRecovery is null &&
        !intents.Any(i => i.LocalOrderId != intent.LocalOrderId &&
            i.BrokerOrderId == intent.BrokerOrderId &&
            (i.Kind == ExecutionCommandKind.Submit ||
             i.Order.Symbol != intent.Order.Symbol));

    internal static bool Eligible(
        ExecutionIntent intent, ExecutionIntent[] intents) =>
        AcknowledgedSubmission(intent, intents) ||
        Prior(intent, intents) is not null;

    /// <summary>
    /// The acknowledged basis stores 0 as the prior request id. The replace path stores the prior's
    /// LocalOrderId and leaves Basis at its default value.
    /// </summary>
    internal static ExecutionBrokerStateRecovery Audit(
        ExecutionIntent intent, ExecutionIntent[] intents,
        ExecutionCurrentStateEvidence evidence) =>
        AcknowledgedSubmission(intent, intents)
            ? new(evidence, 0, ExecutionProtocol.Snapshot(intent)) {
                Basis = ExecutionStateRecoveryBasis.AcknowledgedSubmission }
            : new(evidence, Prior(intent, intents)!.LocalOrderId,
                ExecutionProtocol.Snapshot(intent));

    internal static void Validate(ExecutionIntent intent,
        ExecutionConnection? connection, ExecutionIntent[] intents) {
        var recovery = intent.BrokerStateRecovery;
        // Entries without a recovery record pass, unless they already claim the StateRecovered
        // status.
        if (recovery is null) {
            if (intent.Status == ExecutionIntentStatus.StateRecovered)
                throw ExecutionProtocol.Error("Journal", "A recovered state requires its original request and broker checkpoint.");
            return;
        }
        var (evidence, _, original) = recovery;
        // Each failed check sets early, and any set flag throws at the end. Recovery is accepted
        // only on the provider named here, from an Acknowledged or Unknown original that was not
        // itself recovered. The acknowledged basis needs a scoped view that shows no order and
        // zero scoped open orders. Any other basis must still resolve to the same prior id.
        bool early = connection?.Provider != BrokerProvider.Lightspeed ||
            intent.Status != ExecutionIntentStatus.StateRecovered ||
            original is null ||
            original.BrokerStateRecovery is not null ||
            original.Status is not (ExecutionIntentStatus.Acknowledged or
                ExecutionIntentStatus.Unknown) ||
            evidence is null || !Enum.IsDefined(recovery.Basis) ||
            recovery.Basis switch {
                ExecutionStateRecoveryBasis.AcknowledgedSubmission =>
                    !AcknowledgedSubmission(original, intents) ||
                    recovery.PriorConfirmedRequestId != 0 ||
                    evidence.ScopeSymbol != original.Order.Symbol ||
                    evidence.OrderPresent ||
                    evidence.ScopeOpenOrderCount is not 0 ||
                    evidence.BrokerPendingOrderCount != evidence.OpenOrderCount,
                _ => Prior(original, intents)?.LocalOrderId !=
                    recovery.PriorConfirmedRequestId
            };
        // Whenever a scope symbol is reported, the scoped count must be present and between 0 and
        // OpenOrderCount. A null count fails, because a null value also matches is not (>= 0).
        early = early || evidence?.ScopeSymbol is not null &&
            (evidence.ScopeSymbol != original!.Order.Symbol ||
             evidence.ScopeOpenOrderCount is not (>= 0) ||
             evidence.ScopeOpenOrderCount > evidence.OpenOrderCount ||
             evidence.BrokerPendingOrderCount != evidence.OpenOrderCount);
        // Restoring the original status and clearing the recovery must reproduce the original's
        // JSON, so only those two fields may differ. All times need a zero offset and must run
        // snapshot, then capture, then recovery. For example, a capture at 12:00:00Z followed by
        // recovery at 12:00:31Z fails the 30-second limit.
        early = early ||
            JsonSerializer.Serialize(original!, ExecutionProtocol.JsonOptions) !=
                JsonSerializer.Serialize(intent with {
                    Status = original!.Status, BrokerStateRecovery = null },
                    ExecutionProtocol.JsonOptions) ||
            evidence!.ConnectedUtc.Offset != TimeSpan.Zero ||
            evidence.OrderSnapshotUtc.Offset != TimeSpan.Zero ||
            evidence.AccountCapturedUtc.Offset != TimeSpan.Zero ||
            evidence.RecoveredUtc.Offset != TimeSpan.Zero ||
            evidence.ConnectedUtc <= original.RecordedUtc ||
            evidence.OrderSnapshotUtc <= original.RecordedUtc ||
            evidence.AccountCapturedUtc < evidence.OrderSnapshotUtc ||
            evidence.RecoveredUtc < evidence.AccountCapturedUtc ||
            evidence.RecoveredUtc - evidence.AccountCapturedUtc > TimeSpan.FromSeconds(30) ||
            evidence.ConsistentReads is < 2 or > 10_000;
        // The state hash must be 64 hex characters and the checkpoint a Guid in N format. The
        // position must be whole, so 2.5 fails because 2.5 % 1 is 0.5. OrderPresent must agree
        // with whether CurrentOrder is set.
        early = early ||
            evidence is var (_, _, _, _, _, _, _, openOrders, _, _, _) &&
            openOrders is < 0 or > 10_000 || evidence is var
                (_, _, _, _, checkpoint, stateHash, _, _, quantity, orderPresent,
                 currentOrder) && !(stateHash is { Length: 64 } && !stateHash.Any(c =>
                 !char.IsAsciiHexDigit(c)) && Guid.TryParseExact(checkpoint, "N",
                 out _) && quantity % 1 == 0 && orderPresent ==
                 (currentOrder is not null));
        // A reported current order needs a nonzero open count. It must also match the original on
        // every order field except prices and still be Working or PartialFill.
        if (!early && evidence is
            { OpenOrderCount: var count, CurrentOrder: { } current } &&
            (count == 0 || current.BrokerOrderId != original!.BrokerOrderId ||
             current.Symbol != original.Order.Symbol ||
             current.Side != original.Order.Side ||
             current.Type != original.Order.Type ||
             current.Quantity != original.Order.Quantity ||
             current.TimeInForce != original.Order.TimeInForce ||
             current.ExpiresAt != original.Order.ExpiresAt ||
             current.Status is not ("Working" or "PartialFill")))
            early = true;
        if (early) throw ExecutionProtocol.Error("Journal",
            "Current-state recovery evidence differs from its retained original request.");
    }
}

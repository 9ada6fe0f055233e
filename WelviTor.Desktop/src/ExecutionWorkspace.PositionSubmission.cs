/*
 * Sends reviewed position adjustment plans to the broker one at a time, after checking that
 * nothing changed since review. The session, connection identity and each symbol's quantity are
 * compared first, so a mismatch throws before any order goes out. Plans are then sent in order
 * through the batch, slice or plain adjustment path. Sending stops at the first plan whose result
 * is not acknowledged. ExecutionPositionActionStatus reports how many orders were acknowledged
 * before success or failure.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;
namespace WelviTor.Desktop;
public sealed partial class ExecutionWorkspace
{
    /// <summary>
    /// Forwards to the submitting method, passing the same arguments in that method's parameter
    /// order.
    /// </summary>
    private Task SubmitPositionPlansAsync(IReadOnlyList<PositionAdjustmentPlan> plans, ExecutionSession reviewedSession, string connectionIdentity,
        PositionSliceReview? slice = null, ExecutionPositionLegRow? sliceRow = null, PositionSliceBatchItem[]? batch = null,
        Dictionary<string, BrokerOrder[]>? closingOrders = null) =>
        SubmitPositionPlansWithPersistedIdentityAsync(plans, slice, reviewedSession, connectionIdentity, sliceRow, closingOrders, batch);

    private async Task SubmitPositionPlansWithPersistedIdentityAsync(IReadOnlyList<PositionAdjustmentPlan> plans, PositionSliceReview? slice, ExecutionSession reviewedSession, string connectionIdentity, ExecutionPositionLegRow? sliceRow, Dictionary<string, BrokerOrder[]>? closingOrders, PositionSliceBatchItem[]? batch = null)
    {
        // An empty plan list sends nothing, checks nothing and leaves the status text unchanged.
        if (plans.Count == 0) return;
        DemandExecutionFeature(); var execution = RequireExecution();
        // The session must be the same object that was reviewed, and its live connection must
        // serialise to the reviewed canonical JSON. Otherwise nothing is sent.
        if (!ReferenceEquals(execution, reviewedSession) || execution.Snapshot.Connection is not { } live || ExecutionConnectionIdentity.CanonicalJson(live) != connectionIdentity) throw new ExecutionException("PositionChanged", "The account or instrument mapping changed after review. Reopen the position action; no order was sent.");
        ValidateDirectTradingReadiness(plans.Select(plan => plan.Symbol), true);
        ExecutionPositionRow BrokerRow(PositionAdjustmentPlan plan) => PositionRowForPlan(execution, plan, slice, batch);
        var refreshed = plans.Select(BrokerRow).ToArray();
        // The last argument is true when any plan has no closing orders for its symbol.
        ValidatePositionActionRows(refreshed, false, plans.Any(plan => !closingOrders!.TryGetValue(plan.Symbol, out var orders) || orders.Length == 0));
        // Single throws if the refreshed rows hold no row, or more than one row, for the plan's
        // symbol. A quantity that moved since review also aborts before anything is sent.
        foreach (var plan in plans) if (refreshed.Single(x => x.Symbol == plan.Symbol).Quantity != plan.CurrentQuantity) throw new ExecutionException("PositionChanged", plan.Symbol + " changed after review. No order was sent; reopen the position action.");
        // Duplicate symbols are passed once, compared ordinally.
        await execution.PreparePositionTradingAsync(ExecutionLiveAcknowledgement.IsChecked == true, plans.Select(plan => plan.Symbol).Distinct(StringComparer.Ordinal).ToArray());
        ExecutionPositionActionStatus.Text = "Waiting for order confirmation, then checking the reviewed position. No request is resent.";
        var submitted = new List<ExecutionIntent>();
        try
        {
            foreach (var plan in plans)
            {
                // The slice row is validated again before every plan, not only once before the
                // loop.
                if (sliceRow is not null) ValidatePositionSlice(sliceRow);
                // Every plan gets a fresh local order id, so ids are never reused within a batch.
                var id = Guid.NewGuid().ToString("N");
                // A batch takes precedence over a single slice, and the batch entry must match
                // exactly one item.
                var intent = batch is not null
                    ? await execution.SubmitPositionSlicesAsync(plan, batch.Single(x => MatchesPlan(x, plan)).Reviews, connectionIdentity, id, closingOrders: closingOrders?.GetValueOrDefault(plan.Symbol))
                    : slice is null
                        ? await execution.SubmitPositionAdjustmentAsync(plan, connectionIdentity, id, closingOrders: closingOrders?.GetValueOrDefault(plan.Symbol))
                        : await execution.SubmitPositionSliceAsync(plan, slice!, connectionIdentity, id, closingOrders: closingOrders?.GetValueOrDefault(plan.Symbol));
                // An unconfirmed order ends the batch without an exception. Later plans stay
                // unsent, and the pending pair is kept for the automatic confirmation check.
                if (intent.Status == ExecutionIntentStatus.Unknown)
                {
                    _pendingPositionConfirmation = (execution, intent.LocalOrderId);
                    ExecutionPositionActionStatus.Text = "Local request " + intent.LocalOrderId + " · " + plan.Symbol + ": waiting for broker confirmation. Studio checks automatically while connected; follow this request in Journal. Do not submit another close while confirmation is pending." + (submitted.Count > 0 ? " " + submitted.Count + " earlier orders in this batch were acknowledged." : "") + (plans.Count > 1 ? " The remaining position actions in this batch were not sent." : "");
                    return;
                }
                if (intent.Status != ExecutionIntentStatus.Acknowledged)
                {
                    // True only when the diagnostic says the failure happened before the request,
                    // which changes the wording between "did not send" and "did not acknowledge".
                    var stage = intent.CommandDiagnostic?.Stage == ExecutionCommandFailureStage.BeforeRequest;
                    throw new ExecutionException(
                        intent.Status == ExecutionIntentStatus.Unknown ? "Unknown" : "BrokerRejected",
                        (stage ? "Studio did not send the " : "The broker did not acknowledge the ") + plan.Symbol + " position order (" + intent.Status + "). " + ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic) + (stage ? " Review the stated cause before preparing a new close." : " Stop and reconcile; do not retry an uncertain order.")) { CommandDiagnostic = intent.CommandDiagnostic };
                }
                submitted.Add(intent);
            }
        }
        catch (Exception ex)
        {
            // With 3 plans and 2 acknowledged, the text begins "2 of 3 position orders were
            // acknowledged before the batch stopped." Only messages from ExecutionException are
            // shown, after sanitising.
            ExecutionPositionActionStatus.Text = (submitted.Count == 0 ? "No position order was acknowledged. " : submitted.Count + " of " + plans.Count + " position orders were acknowledged before the batch stopped. ") + (ex is ExecutionException ? ErrorRecovery.Sanitize(ex.Message) : "The position action did not complete. Review Orders and reconcile before another action.") + (submitted.Count == 0 ? "" : " Review Orders and broker-confirmed fills before any further action.");
            // The thrown message becomes the full status text, while the code, command diagnostic
            // and risk violation are kept.
            if (ex is ExecutionException typed) throw new ExecutionException(typed.Code, ExecutionPositionActionStatus.Text) { CommandDiagnostic = typed.CommandDiagnostic, RiskViolation = typed.RiskViolation };
            // Other exception types are rethrown unchanged, after only the status text has been
            // set.
            throw;
        }
        // Reached only when every plan was acknowledged.
        ExecutionPositionActionStatus.Text = submitted.Count + " position order" + (submitted.Count == 1 ? " was" : "s were") + " acknowledged. Broker acknowledgement is not proof of a fill; review History and reconcile Open positions.";
    }
}

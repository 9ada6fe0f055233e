/*
 * Matches positions, rows, intents, instruments and adjustment plans to one another by symbol,
 * using ordinal string equality. It also builds a position row for a plan from the broker
 * snapshot.
 */
using System.Linq;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    private static bool IsSameOrderIntent(ExecutionIntent intent, BrokerOrder order) =>
        intent.Order.Symbol == order.Symbol && intent.Order.Side == order.Side;

    private static bool MatchesRow(BrokerPosition position, ExecutionPositionRow row) => position.Symbol == row.Symbol;

    /// <summary>
    /// Only acknowledged intents count as submitted for the row.
    /// </summary>
    private static bool IsSubmittedIntentForRow(ExecutionIntent intent, ExecutionPositionRow row) =>
        intent.Order.Symbol == row.Symbol && intent.Status == ExecutionIntentStatus.Acknowledged;

    private static bool IsOtherInstrument(ExecutionInstrument instrument, ExecutionPositionRow row) => instrument.Symbol != row.Symbol;

    private static bool MatchesPlan(BrokerPosition position, PositionAdjustmentPlan plan) => position.Symbol == plan.Symbol;

    private static bool MatchesPlan(ExecutionPositionRow row, PositionAdjustmentPlan plan) => row.Symbol == plan.Symbol;

    private static bool MatchesPlan(PositionSliceBatchItem item, PositionAdjustmentPlan plan) => item.Plan.Symbol == plan.Symbol;

    /// <summary>
    /// True when the single slice targets this symbol and closes by position id, or when any batch
    /// item for the symbol has a review that does. Example: slice null, batch item for "X" with one
    /// closing review gives true for "X".
    /// </summary>
    private static bool ClosesByPositionId(string symbol, PositionSliceReview? slice, PositionSliceBatchItem[]? batch)
    {
        // A null slice yields false through ??, so slice.Symbol is read only when slice is
        // non-null.
        if ((slice?.CloseByPositionId ?? false) && slice.Symbol == symbol) return true;
        return batch?.Any(b => b.Plan.Symbol == symbol && b.Reviews.Any(r => r.CloseByPositionId)) ?? false;
    }

    private static ExecutionPositionRow PositionRowForPlan(ExecutionSession execution, PositionAdjustmentPlan plan,
        PositionSliceReview? slice, PositionSliceBatchItem[]? batch)
    {
        // SingleOrDefault throws if the snapshot holds more than one position for the symbol. A
        // null Broker gives a null position.
        var position = execution.Snapshot.Broker?.Positions.SingleOrDefault(x => x.Symbol == plan.Symbol);
        if (position is null)
        {
            if (!ClosesByPositionId(plan.Symbol, slice, batch))
                throw new ExecutionException("PositionChanged", $"{plan.Symbol} is no longer present in the broker position snapshot.");
            // The missing position is allowed only for close-by-id plans, and a placeholder with
            // 0m and null for the remaining fields stands in for it.
            position = new BrokerPosition(plan.Symbol, 0m, null, null, null, null, null, null);
        }
        return new ExecutionPositionRow(position, null);
    }
}

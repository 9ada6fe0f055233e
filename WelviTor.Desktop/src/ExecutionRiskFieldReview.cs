/*
 * Turns a risk rejection into an issue pointing the user at one account-limit field, but only
 * after cross-checking the reported numbers against each other. FromException unwraps the
 * violation from a "Risk" ExecutionException. FromViolation sends violations that carry an
 * exposure snapshot to FromPositionExposure and otherwise accepts only open-order-cap violations.
 * Every path returns null as soon as any figure is out of range or inconsistent. Numbers in
 * messages are formatted with the invariant culture, so they read the same under any locale.
 */
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// Local acknowledgement of editable fields reported by deterministic adapter validation.
/// </summary>
public static class ExecutionRiskFieldReview
{
    public static ExecutionQuantityFieldIssue? FromException(Exception error)
    {
        // Any other exception, code, or a missing violation gives null, so a null result means
        // there is no field to highlight.
        if (error is not ExecutionException { Code: "Risk", RiskViolation: { } violation })
            return null;
        return FromViolation(violation);
    }

    public static ExecutionQuantityFieldIssue? FromViolation(ExecutionRiskViolation? violation)
    {
        // An exposure snapshot takes precedence over Field, so a violation that carries one never
        // reaches the open-orders checks below.
        if (violation is not null && violation.PositionExposure is { } exposure)
            return FromPositionExposure(violation, exposure);
        // The cap must be a whole number from 1 to 10000, and the counts must be whole and
        // non-negative with the proposed total above the cap. Example: limit 5, observed 5,
        // proposed 6 with the incoming command included passes; observed 4, proposed 6 fails
        // because the step is 2.
        if (violation is not { Field: ExecutionRiskField.MaximumOpenOrders } openOrders
            || openOrders.Limit is < 1m or > 10000m
            || decimal.Truncate(openOrders.Limit) != openOrders.Limit
            || openOrders.Observed < 0m || openOrders.Proposed <= openOrders.Limit
            || decimal.Truncate(openOrders.Observed) != openOrders.Observed
            || decimal.Truncate(openOrders.Proposed) != openOrders.Proposed
            // Accept only the single queue slot being checked, or a genuine unchanged command diagnostic.
            || openOrders.Proposed < openOrders.Observed
            || openOrders.Proposed - openOrders.Observed > 1m
            || (!openOrders.IncludesIncomingCommand && openOrders.Proposed != openOrders.Observed)) return null;
        // Example: limit 5, observed 5, proposed 6 with the command included reads "Open orders
        // cap 5; already reserved 5; proposed total 6 including this incoming command."
        var message = "Last risk check: Open orders cap " + Invariant(openOrders.Limit)
            + "; already reserved " + Invariant(openOrders.Observed) + "; proposed total "
            + Invariant(openOrders.Proposed)
            + (openOrders.IncludesIncomingCommand ? " including this incoming command." : ".");
        message += " Counts include broker orders and queued or unresolved requests."
            + " This is the rejected check, not a current broker count."
            + " Review Orders and reconcile before an explicit retry; keep or revise the cap deliberately."
            + " Editing it does not cancel orders.";
        return new(ExecutionQuantityFieldTarget.AccountLimit, "MaximumOpenOrders", message, true);
    }

    /// <remarks>
    /// The adapter rejections are distinguished by the typed rule tag, exposure
    /// snapshot, and exact decimal arithmetic — never by interpolating the symbol.
    /// </remarks>
    static ExecutionQuantityFieldIssue? FromPositionExposure(
        ExecutionRiskViolation violation, ExecutionPositionExposure exposure)
    {
        // The symbol is shown verbatim in the message, so blank, overlong or control-character
        // symbols are refused. Observed must equal the snapshot's current position.
        if (string.IsNullOrWhiteSpace(exposure.Symbol) || exposure.Symbol.Length > 64
            || exposure.Symbol.Any(char.IsControl)
            || exposure.ReservedBuys < 0m || exposure.ReservedSells < 0m
            || exposure.AbsolutePositionLimit <= 0m
            || violation.Observed != exposure.CurrentPosition) return null;

        // The subtraction, addition and negation below can overflow near the decimal limits; the
        // catch turns that into null instead of a crash.
        try {
            // The projected range must be exactly current minus reserved sells up to current plus
            // reserved buys. Example: current 10, buys 5, sells 30 gives a range of -20 to 15.
            if (exposure.MinimumPosition != exposure.CurrentPosition - exposure.ReservedSells
                || exposure.MaximumPosition != exposure.CurrentPosition + exposure.ReservedBuys)
                return null;

            var shortDenied = !exposure.AllowShort && exposure.MinimumPosition < 0m;
            // Continuing the example with cap 15: the maximum of 15 is allowed, but -20 < -15, so
            // the cap is exceeded.
            var absoluteExceeded = exposure.MaximumPosition > exposure.AbsolutePositionLimit
                || exposure.MinimumPosition < -exposure.AbsolutePositionLimit;
            // The rule tag must match the numbers it would have produced. An absolute-cap
            // violation must propose the larger end in magnitude (20 in the example), and a short
            // violation must propose the minimum with limit 0. Any other field gives null.
            var expected = violation.Field switch {
                ExecutionRiskField.MaximumAbsolutePosition =>
                    absoluteExceeded && violation.Limit == exposure.AbsolutePositionLimit
                    && violation.Proposed == Math.Max(
                        Math.Abs(exposure.MinimumPosition), Math.Abs(exposure.MaximumPosition)),
                ExecutionRiskField.AllowShort =>
                    shortDenied && violation.Limit == 0m && violation.Proposed == exposure.MinimumPosition,
                _ => false
            };
            if (!expected) return null;

            var field = violation.Field == ExecutionRiskField.AllowShort
                ? "AllowShort" : "MaximumAbsolutePosition";
            // Both flags can be true at once even though only one tag is reported; the extra
            // sentence covers that case.
            var message = (violation.Field == ExecutionRiskField.AllowShort
                    ? "Last risk check: Allow short positions was off."
                    : "Last risk check: Absolute position limit was exceeded.")
                + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $" {exposure.Symbol}: current {exposure.CurrentPosition}; reserved buys {exposure.ReservedBuys}; " +
                    $"reserved sells {exposure.ReservedSells}; projected range {exposure.MinimumPosition} to " +
                    $"{exposure.MaximumPosition}; absolute cap {exposure.AbsolutePositionLimit}; " +
                    $"Allow short {exposure.AllowShort}.")
                + (shortDenied && absoluteExceeded ? " Both Allow short and the absolute cap blocked this exposure." : "")
                + " Either side can fill first. Order quantity limit is a separate per-order cap."
                + " Review the strategy's orders and this Risk setting, reconcile, then explicitly arm and restart."
                + " This describes the rejected check; no setting was changed.";
            return new(ExecutionQuantityFieldTarget.AccountLimit, field, message, true);
        } catch (OverflowException) {
            return null;
        }
    }

    internal static string Invariant(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/*
 * Turns an execution intent into one human-readable explanation for the desktop UI. Description
 * checks cases in a fixed priority order and returns the first match: broker-state recovery,
 * operator-confirmed non-acceptance, a later reconciliation diagnostic, a reconciled terminal
 * order, a recorded command diagnostic, then fallbacks based on status. The converter exposes that
 * text to WPF bindings in one direction only. PendingStrategyRestartDescription builds a separate
 * message for a request that is still waiting on the broker.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using WelviTor.Execution;

namespace WelviTor.Desktop;

internal static class ExecutionIntentPresentation
{
    internal static string PendingStrategyRestartDescription(ExecutionIntent intent) => $"Waiting for broker confirmation of request {intent.LocalOrderId} · {intent.Order.Symbol} · {intent.Kind} · {intent.Status}. See Journal. Restart waits for recovery; this request is not resent.";

    /// <summary>
    /// The first match wins, so a recovered intent never shows its reconciliation or command
    /// diagnostic on its own. In the early branches, the original command diagnostic is only
    /// appended as context when one exists.
    /// </summary>
    internal static string Description(ExecutionIntent intent)
    {
        if (intent.BrokerStateRecovery is { } recovery)
        {
            // Each optional fragment is either empty or ends in a trailing space, so the
            // interpolated sentence below joins them without gaps or doubled spaces.
            string scope = recovery.Evidence.ScopeSymbol is { } symbol
                ? $"Recovery was checked for {symbol}; unrelated strategies may continue running. "
                : "";
            string basis = recovery.Basis == ExecutionStateRecoveryBasis.AcknowledgedSubmission
                ? "The broker acknowledged the submission; its historical final outcome is not inferred. "
                : "";
            string openOrder = recovery.Evidence.OrderPresent
                ? "The current working order remains included in risk checks. "
                : "The known order is absent from the verified current open-order snapshot. ";
            return $"Current broker state recovered automatically; the trading hold is released. Original request outcome remains {recovery.OriginalIntent.Status}. Two consistent reads followed a completed reconnect order snapshot. {scope}{basis}{openOrder}No request was resent and no strategy was restarted.{(intent.CommandDiagnostic is null ? "" : " Original request: " + ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic))}";
        }

        // The property pattern matches only when Resolution is non-null and has this kind; any
        // other resolution kind falls through to the later checks.
        if (intent.Resolution is { Kind: ExecutionIntentResolutionKind.OperatorConfirmedNotAccepted })
        {
            return $"Operator recorded independent broker confirmation of non-acceptance. Original Unknown evidence is retained; this is not a broker rejection or fill.{(intent.CommandDiagnostic is null ? "" : " Original command diagnostic: " + ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic))}";
        }

        // The original request text, when present, is placed first and ends with a space, so the
        // reconciliation text reads as a follow-up to it.
        if (intent.ReconciliationDiagnostic is not null)
        {
            return $"{(intent.CommandDiagnostic is null ? "" : "Original request: " + ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic) + " ")}Later broker confirmation: {ExecutionCommandDiagnostics.Describe(intent.ReconciliationDiagnostic)}";
        }

        // ErrorCode is stored as a string, so it is compared with the enum member's name,
        // "OrderTerminal", rather than with the enum value.
        if (intent.Status == ExecutionIntentStatus.Reconciled
            && intent.ErrorCode == nameof(ExecutionCommandErrorCode.OrderTerminal))
        {
            return
                "The broker confirmed that this exact order has ended. The trading hold is released; this does not assert that the earlier replacement succeeded."
                + (intent.CommandDiagnostic is null ? "" : " Original request: " + ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic));
        }

        // A command diagnostic that reaches this point is shown on its own, ahead of all the
        // defaults based on status.
        if (intent.CommandDiagnostic is not null)
        {
            return ExecutionCommandDiagnostics.Describe(intent.CommandDiagnostic);
        }

        if (intent.Status == ExecutionIntentStatus.Unknown)
        {
            // Any ErrorCode other than these two literals, including null, gets the generic
            // message.
            return intent.ErrorCode switch
            {
                "Transport" =>
                    "Unknown outcome after a transport failure; broker confirmation is required. No detailed broker diagnostic was recorded. Do not resubmit.",
                "Interrupted" =>
                    "Unknown outcome after an interrupted local request; broker confirmation is required. Do not resubmit.",
                _ =>
                    "Unknown broker outcome; no detailed diagnostic was recorded. Broker confirmation is required before another submission."
            };
        }

        // Any status not listed here yields an empty string. This includes Reconciled without the
        // OrderTerminal code and without any diagnostics.
        return intent.Status switch
        {
            ExecutionIntentStatus.Acknowledged =>
                "The request was acknowledged, but its order state has not yet been reconciled. Studio checks broker confirmation automatically; the request is not resent.",
            ExecutionIntentStatus.Prepared =>
                "Prepared local request; broker confirmation is required before another submission.",
            ExecutionIntentStatus.Rejected =>
                "Broker rejection was recorded, but no detailed diagnostic is available. Review broker order status before another submission.",
            _ => ""
        };
    }
}

internal sealed class ExecutionIntentDiagnosticConverter : IValueConverter
{
    internal static ExecutionIntentDiagnosticConverter Instance { get; } = new();

    /// <summary>
    /// A value that is not an intent, including null, shows as empty text rather than failing the
    /// binding.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is ExecutionIntent intent ? ExecutionIntentPresentation.Description(intent) : "";

    /// <summary>
    /// Returning UnsetValue tells WPF that no value flows back, so the bound source is never
    /// written.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        DependencyProperty.UnsetValue;
}

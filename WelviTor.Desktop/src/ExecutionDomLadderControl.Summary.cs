/*
 * Builds the ladder's one-line summary from its quote, stale flag, working orders and observation
 * status, stores it in summaryText and publishes it as the control's automation help text.
 */
using System.Windows.Automation;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionDomLadderControl
{
    /// <summary>The ladder's one-line state for screen readers and tests: quote, spread, staleness and status.</summary>
    private void UpdateSummary()
    {
        string Price(decimal? value) => value is { } price ? ExecutionDomLadderModel.FormatPrice(instrument, price) : "unavailable";
        // The spread is added only when both sides are known; for example, bid 100.25 and ask
        // 100.50 on a 0.25 tick give " · spread 0.25".
        var spread = bid is { } b && ask is { } a ? " · spread " + ExecutionDomLadderModel.FormatPrice(instrument, a - b) : "";
        summaryText = $"Bid {Price(bid)} · Ask {Price(ask)}{spread}" +
            (stale ? " · stale quote" : "") +
            (pendingOrders.Length == 0 ? "" : $" · {pendingOrders.Length} working order price(s)") +
            (string.IsNullOrEmpty(observationStatus) ? "" : " · " + observationStatus);
        AutomationProperties.SetHelpText(this, summaryText);
    }
}

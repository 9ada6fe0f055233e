using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>
    /// The quote age limit in force: the armed session's limit, else the reviewed Market age field
    /// (1 to 60,000 ms); null when neither is valid.
    /// </summary>
    public int? ExecutionQuoteMaximumAgeMilliseconds => ExecutionQuoteMaximumAgeFor(PresentationSnapshot);

    public int? ExecutionQuoteMaximumAgeFor(ExecutionSnapshot? snapshot) =>
        ExecutionQuoteFreshnessPresentation.EffectiveMaximumAge(snapshot,
            _executionRisk.TryGetValue("MaximumMarketAgeMilliseconds", out var field) ? field.Text : "");

    /// <summary>One-line freshness of the selected live feed, or empty when no feed is selected.</summary>
    private string ExecutionQuoteFreshnessText => _selectedMarketSource is null ? "" :
        ExecutionQuoteFreshnessPresentation.FeedSummary(CurrentLiveMarketSnapshot, (_executionClock ?? TimeProvider.System).GetUtcNow(), ExecutionQuoteMaximumAgeMilliseconds);

    /// <summary>Per-symbol freshness of the selected live feed, for the status tooltip.</summary>
    private string ExecutionQuoteFreshnessDetails => _selectedMarketSource is null ? "" :
        ExecutionQuoteFreshnessPresentation.FeedDetails(CurrentLiveMarketSnapshot, (_executionClock ?? TimeProvider.System).GetUtcNow(), ExecutionQuoteMaximumAgeMilliseconds);

    /// <summary>
    /// Why the quotes for symbols cannot price an order now, or null when every symbol has a live,
    /// fresh, uncrossed quote. The armed limit wins over the reviewed one.
    /// </summary>
    private string? ExecutionQuoteReadinessIssue(ExecutionSnapshot snapshot, ExecutionRiskLimits? risk, DateTimeOffset now, params IEnumerable<string> symbols)
    {
        var maximumAge = risk?.MaximumMarketAgeMilliseconds ?? ExecutionQuoteMaximumAgeFor(snapshot);
        if (maximumAge is not int limit) return "Enter a market age limit from 1 to 60,000 milliseconds.";
        var feed = snapshot.MarketData;
        foreach (var symbol in symbols.Distinct(StringComparer.Ordinal))
        {
            if (LiveMarketReadiness.IsReady(feed, [symbol], now, limit, false, snapshot.Connection)) continue;
            var quote = feed.Quotes.FirstOrDefault(candidate => candidate.Source.Symbol == symbol);
            return symbol + ": " + ExecutionQuoteFreshnessPresentation.Assess(feed, quote, now, limit).Text;
        }
        return null;
    }

    /// <summary>The oldest request the broker has not yet confirmed, in any instrument.</summary>
    private static ExecutionIntent? ExecutionUnresolvedRequest(ExecutionSnapshot? snapshot) =>
        snapshot?.Intents.Where(intent => ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status)).MinBy(intent => intent.LocalOrderId);

    /// <summary>
    /// The oldest unconfirmed request for one of symbols. With requireAvailableCapital any
    /// unconfirmed request counts, since it may hold capital the new order would need.
    /// </summary>
    private static ExecutionIntent? ExecutionUnresolvedRequest(ExecutionSnapshot snapshot, IEnumerable<string> symbols, bool requireAvailableCapital)
    {
        var set = symbols.ToHashSet(StringComparer.Ordinal);
        return snapshot.Intents
            .Where(intent => ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status) &&
                (requireAvailableCapital || intent.Order is { } order && set.Contains(order.Symbol)))
            .MinBy(intent => intent.LocalOrderId);
    }

    private static ExecutionIntent? ExecutionUnresolvedRequest(ExecutionSnapshot snapshot, string symbol, bool requireAvailableCapital) =>
        ExecutionUnresolvedRequest(snapshot, [symbol], requireAvailableCapital);

    private static string ExecutionUnresolvedRequestGuidance(ExecutionSnapshot snapshot, ExecutionIntent intent) =>
        $"Local request {intent.LocalOrderId}" + (intent.Order is { } order ? $" · {order.Symbol}" : "") + $" · {intent.Kind} is {intent.Status}: " +
        "the broker has not confirmed it yet. Studio checks automatically while connected; follow it in Journal. " +
        "No new order is sent until it is resolved" + (snapshot.Connection is null ? "." : " for this account.");
}

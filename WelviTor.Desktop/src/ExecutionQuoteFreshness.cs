/*
 * Turns a live feed snapshot and one quote into display-only freshness verdicts, and never changes
 * any risk value. EffectiveMaximumAge picks the age limit: an armed snapshot's risk limit (60000
 * ms if the risk is absent), otherwise the reviewed text if it parses as 1 to 60000 with no sign
 * or whitespace, otherwise null. Assess applies that limit to one quote. FeedSummary and
 * FeedDetails both build per-symbol rows through FeedRows and then count or list Assess results.
 * All members are static and share no state.
 */
using System.Globalization;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>Non-mutating, presentation-only transparency about whether a live quote could explicitly enable a preview.</summary>
public sealed record ExecutionQuoteFreshness(
    bool IsUsable,
    bool IsStale,
    string StateText,
    string AgeText)
{
    /// <summary>The compact status text.</summary>
    public string Text => StateText + (AgeText.Length == 0 ? "" : " · " + AgeText);
}

/// <summary>Shared, pure semantics for showing why a live quote may enable a preview.</summary>
public static class ExecutionQuoteFreshnessPresentation
{
    /// <summary>Broker heartbeats alone prove the session is fresh, not that a stale source price may enable preview.</summary>
    public static int? EffectiveMaximumAge(ExecutionSnapshot? snapshot, string reviewedValue) =>
        snapshot is not null && snapshot.State == ExecutionState.Armed
            ? snapshot.Risk?.MaximumMarketAgeMilliseconds ?? 60000
            : int.TryParse(reviewedValue, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) &&
              parsed is >= 1 and <= 60000
                ? parsed
                : null;

    /// <summary>Assesses the already-staged age limit against source and receipt time without changing any risk value.</summary>
    public static ExecutionQuoteFreshness Assess(
        LiveMarketSnapshot feed,
        LiveMarketQuote? quote,
        DateTimeOffset now,
        int? maximumAgeMilliseconds)
    {
        if (feed.State != LiveMarketState.Streaming)
            return new ExecutionQuoteFreshness(false, false, "Feed " + feed.State, "");
        if (quote is null)
            return new ExecutionQuoteFreshness(false, false, "Waiting for one authoritative quote", "");
        if (quote.Source.SessionId != feed.SessionId)
            return new ExecutionQuoteFreshness(false, false, "Quote belongs to a different feed session", "");

        // Only CSV feeds whose schema is not "broker-display" label the receipt time as an account
        // refresh, both here and in the receipt staleness suffix.
        var sourceObserved = feed.Kind == LiveMarketSourceKind.Csv && feed.Schema != "broker-display";
        var observation = sourceObserved ? "account refreshed " : "quote received ";
        var sourceAgeText = Age(now - quote.ObservedUtc);
        var receiptAgeText = Age(now - quote.ReceivedUtc);
        // The age text is built before the price and timestamp checks, so those rejections still
        // show ages. For example, a source 2.31 s old with a 5000 ms limit reads "source age 2.4 s
        // … limit 5.0 s".
        var age = "source age " + sourceAgeText + " · " + observation + receiptAgeText + " ago · " +
                  (maximumAgeMilliseconds is >= 1 and <= 60000
                      ? "limit " + Age(TimeSpan.FromMilliseconds(maximumAgeMilliseconds.Value))
                      : "market age limit invalid");
        if (quote.Bid <= 0 || quote.Ask < quote.Bid)
            return new ExecutionQuoteFreshness(false, false, "Invalid bid / ask", age);
        // A timestamp after now fails here, before any staleness test, so a negative age can never
        // count as fresh.
        if (quote.ObservedUtc > now || quote.ReceivedUtc > now)
            return new ExecutionQuoteFreshness(false, false, "Future quote timestamp · check source clock", age);

        // The comparison is strict, so an age exactly equal to the limit is not stale. Without a
        // valid limit, neither flag can be set.
        var stale = maximumAgeMilliseconds is >= 1 and <= 60000 &&
                    (now - quote.ObservedUtc).TotalMilliseconds > maximumAgeMilliseconds.Value;
        var receiptStale = maximumAgeMilliseconds is >= 1 and <= 60000 &&
                    (now - quote.ReceivedUtc).TotalMilliseconds > maximumAgeMilliseconds.Value;
        // Snapshot outranks delayed, and delayed outranks trading status. The first match alone
        // names the kind.
        var kind = quote.IsSnapshot
            ? "SNAPSHOT / REPLAYED"
            : quote.IsDelayed
                ? "DELAYED / UNVERIFIED"
                : quote.IsTrading is false
                    ? "market closed"
                    : quote.IsTrading is null ? "trading status unknown" : "market open";
        if (stale)
            kind += " · STALE source price";
        if (receiptStale)
            kind += sourceObserved ? " · STALE account refresh" : " · STALE receipt";
        if (!stale && !receiptStale && maximumAgeMilliseconds is >= 1 and <= 60000)
            kind += " · within age limit";
        // Usable needs a valid limit, both ages in range, a real-time quote and IsTrading true.
        // IsStale is set even when other disqualifiers also apply.
        return new ExecutionQuoteFreshness(
            maximumAgeMilliseconds is >= 1 and <= 60000 && !stale && !receiptStale &&
            !quote.IsSnapshot && !quote.IsDelayed && quote.IsTrading is true,
            stale || receiptStale,
            kind,
            age);
    }

    /// <summary>Compact, layout-stable feed transparency; full symbols/reasons belong in the text it already owns.</summary>
    public static string FeedSummary(LiveMarketSnapshot feed, DateTimeOffset now, int? maximumAgeMilliseconds)
    {
        if (feed.State != LiveMarketState.Streaming || feed.Quotes.Length == 0)
            return "";
        var rows = FeedRows(feed, now, maximumAgeMilliseconds);
        // A stale row can never be usable, so the current and stale counts do not overlap, and
        // "other issues" is the remainder.
        var current = rows.Count(row => row.Freshness.IsUsable);
        var stale = rows.Count(row => row.Freshness.IsStale);
        return current + "/" + rows.Length + " quotes current · " + stale + " stale · " +
               (rows.Length - current - stale) + " other issues · details on hover";
    }

    /// <summary>Full feed quality detail for always-visible tooltips; worst issues are sorted first.</summary>
    public static string FeedDetails(LiveMarketSnapshot feed, DateTimeOffset now, int? maximumAgeMilliseconds)
    {
        if (feed.State != LiveMarketState.Streaming || feed.Quotes.Length == 0)
            return "";
        var rows = FeedRows(feed, now, maximumAgeMilliseconds);
        var issues = rows.Where(row => !row.Freshness.IsUsable).ToArray();
        // With no issues, all rows are listed. Either way only the first three appear, in ordinal
        // symbol order from FeedRows.
        var visible = issues.Length == 0 ? rows : issues;
        return "Current means within the age limit, real-time and market open.\n" +
               string.Join("\n", visible.Take(3).Select(row => row.Symbol + ": " + row.Freshness.Text)) +
               (visible.Length > 3 ? "\n+" + (visible.Length - 3) + " more; select a symbol in DOM or Chart for its details." : "");
    }

    /// <summary>
    /// A symbol with two or more quotes is assessed with a null quote, so it shows "Waiting for one
    /// authoritative quote".
    /// </summary>
    private static (string Symbol, ExecutionQuoteFreshness Freshness)[] FeedRows(
        LiveMarketSnapshot feed,
        DateTimeOffset now,
        int? maximumAgeMilliseconds) =>
        feed.Quotes.GroupBy(q => q.Source.Symbol, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (g.Key,
                Assess(feed, g.Count() == 1 ? g.Single() : null, now, maximumAgeMilliseconds)))
            .ToArray();
    /// <summary>
    /// A negative span is printed as "future by" plus its magnitude.
    /// </summary>
    private static string Age(TimeSpan age) => age < TimeSpan.Zero
        ? "future by " + Seconds(-age)
        : Seconds(age);

    /// <summary>
    /// Rounds up to the next tenth of a second, so 0.01 s shows as "0.1 s" and a nonzero age never
    /// reads "0.0 s".
    /// </summary>
    private static string Seconds(TimeSpan age) =>
        (Math.Ceiling(age.TotalSeconds * 10) / 10).ToString("0.0", CultureInfo.InvariantCulture) + " s";
}

/*
 * Answers trading-session questions for symbols from a supplied calendar. The constructor indexes
 * sessions by symbol and records the latest close per symbol and session id. Find locates the
 * interval containing a time, and IsOpen, SameOpenInterval and ResolveExpiry build on it, the last
 * checking DAY order expiries against the recorded closes.
 */
namespace WelviTor.Engine;

internal sealed class SessionRules
{
    private readonly SessionCalendar calendar;
    private readonly Dictionary<string, TradingSession[]> intervals;
    /// <summary>
    /// One session id may span several intervals; its entry holds the latest close among them.
    /// </summary>
    private readonly Dictionary<(string Symbol, string Session), DateTimeOffset> closes;

    internal SessionRules(SessionCalendar calendar)
    {
        this.calendar = calendar;
        intervals = calendar.Sessions
            .GroupBy(value => value.Symbol, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        closes = calendar.Sessions.GroupBy(value => (value.Symbol, value.SessionId))
            .ToDictionary(group => group.Key, group => group.Max(value => value.CloseUtc));
    }

    private TradingSession? Find(
        string symbol,
        DateTimeOffset time,
        bool includeClose)
    {
        // Times outside coverage throw instead of reading as closed; the coverage end itself is
        // accepted only when includeClose is set.
        if (time < calendar.CoverageStartUtc || time > calendar.CoverageEndUtc
            || (time == calendar.CoverageEndUtc && !includeClose))
            throw new InvalidDataException(
                "Price observation is outside the supplied calendar coverage.");
        if (!intervals.TryGetValue(symbol, out var symbolSessions)) return null;

        (int Low, int High) = (0, symbolSessions.Length - 1);
        // Binary search for the last interval opening at or before time, which assumes each
        // symbol's sessions appear in the calendar in ascending OpenUtc order (GroupBy keeps
        // source order). For example, with opens at 09:00 and 13:00 and a time of 12:00, candidate
        // ends at index 0.
        var candidate = -1;
        while (Low <= High)
        {
            var middle = Low + ((High - Low) / 2);
            if (symbolSessions[middle].OpenUtc <= time)
            {
                candidate = middle;
                Low = middle + 1;
            }
            else High = middle - 1;
        }
        if (candidate < 0) return null;

        var session = symbolSessions[candidate];
        // Close is exclusive unless includeClose, so a time exactly at close counts only then.
        return time < session.CloseUtc || (includeClose && time == session.CloseUtc)
            ? session : null;
    }

    internal bool IsOpen(
        string symbol,
        DateTimeOffset time,
        bool includeClose = false)
        => Find(symbol, time, includeClose) is not null;

    internal bool SameOpenInterval(
        string symbol,
        DateTimeOffset quoteTime,
        DateTimeOffset fillTime)
    {
        var quoteSession = Find(symbol, quoteTime, includeClose: false);
        // Both times must resolve to the same interval entry, not merely the same session id, and
        // a closed quote time gives false.
        return quoteSession is not null
            && ReferenceEquals(quoteSession, Find(symbol, fillTime, includeClose: false));
    }

    internal DateTimeOffset ResolveExpiry(
        string symbol,
        DateTimeOffset? current,
        DateTimeOffset? requested)
    {
        // Without a current time, the requested expiry must equal a recorded close for this
        // symbol; it is returned normalized to UTC.
        if (current is null)
        {
            var onStartCloses = closes
                .Where(value => value.Key.Symbol == symbol
                    && value.Value == requested);
            if (requested is not null && onStartCloses.Any())
                return ((DateTimeOffset)requested).ToUniversalTime();
            throw new ArgumentException(
                "A DAY order from OnStart requires an explicit " +
                "supplied session close.");
        }

        var session = Find(symbol, (DateTimeOffset)current, includeClose: false)
            ?? throw new ArgumentException(
                "A DAY order requires an active supplied trading session.");
        // The expiry is the session's latest close, and any requested value must be that same
        // instant.
        var expiry = closes[(symbol, session.SessionId)];
        if (requested is not null && requested != expiry)
            throw new ArgumentException(
                "DAY expiry must equal the active supplied session close.");
        return expiry;
    }
}

/*
 * Holds JPX auction session reference data and market snapshots as JSON records, where
 * JsonRequired marks the members that deserialization must find. JpxAuctionSession wraps the
 * session data in a MarketEvent. Its constructor rejects the data unless the previous close is
 * positive and exact to 0.0001, the provenance text is present and at most 1024 characters, and
 * the event timestamp falls before 09:00 on the session date at UTC+9.
 */
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

public sealed record JpxAuctionSessionData(
    [property: JsonRequired] DateOnly SessionDate, [property: JsonRequired] decimal PreviousRawClose, [property: JsonRequired] bool SmallTick, [property: JsonRequired] bool Eligible,
    [property: JsonRequired] string ReferenceEvidence, string? BlockReason = null, DateTimeOffset? CoverageThrough = null);

public sealed record JpxDepthLevel([property: JsonRequired] decimal Price, [property: JsonRequired] decimal Quantity, [property: JsonRequired] string Flag);
public sealed record JpxTradeEvidence([property: JsonRequired] decimal Price, decimal? Quantity, [property: JsonRequired] bool OpeningAuction);

public sealed record JpxMarketData(
    string? Status = null, string? StatusFlag = null, string? ShortSaleRegulation = null,
    JpxTradeEvidence? Trade = null, IReadOnlyList<JpxDepthLevel>? Bids = null, IReadOnlyList<JpxDepthLevel>? Asks = null);

public sealed record JpxAuctionSession : MarketEvent
{
    public JpxAuctionSession(DateTimeOffset timestamp, string symbol, long sequence, JpxAuctionSessionData data)
        : base(timestamp, symbol, sequence)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Any positive price that is a multiple of 0.0001 passes: 1234.5 is accepted, while
        // 1234.00005 leaves a remainder and is rejected.
        if (data.PreviousRawClose <= 0m || data.PreviousRawClose % 0.0001m != 0m)
        {
            throw new ArgumentException("JPX previous raw close must be a positive exact JPY price.");
        }
        if (string.IsNullOrWhiteSpace(data.ReferenceEvidence) || data.ReferenceEvidence.Length > 1024)
            throw new ArgumentException("JPX session requires bounded point-in-time reference provenance.");
        if (data.BlockReason?.Length > 1024)
            throw new ArgumentException("JPX block reason is too long.");
        // A fixed +9 hour offset reads the timestamp as Japan local time, so 23:30 UTC becomes
        // 08:30 on the next calendar day and passes if SessionDate is that day.
        var sessionTime = timestamp.ToOffset(TimeSpan.FromHours(9));
        if (DateOnly.FromDateTime(sessionTime.DateTime) != data.SessionDate ||
            sessionTime.TimeOfDay >= TimeSpan.FromHours(9))
        {
            throw new ArgumentException("JPX session reference must be available before 09:00 JST on its session date.");
        }
        // When coverage is given, it may not come before the event timestamp and must still fall
        // on the session date at +9 hours.
        if (data.CoverageThrough is { } coverage &&
            (coverage < timestamp || DateOnly.FromDateTime(coverage.ToOffset(TimeSpan.FromHours(9)).DateTime) != data.SessionDate))
        {
            throw new ArgumentException("JPX coverage must end within the declared session date.");
        }
        Data = data;
    }

    public JpxAuctionSessionData Data { get; }
}

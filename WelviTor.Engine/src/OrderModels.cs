using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace WelviTor.Engine;

public static class ExchangeTimeZones
{
    /// <summary>
    /// Returns a canonical IANA ID or "UTC"; e.g. " utc " becomes "UTC", and "Tokyo Standard Time"
    /// becomes its IANA equivalent if the platform maps it, after which it must contain '/' to
    /// pass.
    /// </summary>
    public static string Normalize(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var result = value.Trim();
        // Length and control characters are checked after trimming, so surrounding whitespace
        // never counts against the 128-character limit.
        if (result.Length > 128 ||
            result.Any(char.IsControl))
        {
            throw new ArgumentException("Use an explicit exchange time zone, such as Asia/Tokyo or America/New_York.", nameof(value));
        }
        if (result.Equals("UTC", StringComparison.OrdinalIgnoreCase))
        {
            result = "UTC";
        }
        else if (TimeZoneInfo.TryConvertWindowsIdToIanaId(result, out var iana))
        {
            result = iana;
        }
        // Many Windows names convert to abbreviations such as EST or JST, which can
        // also denote different zones or no daylight-saving transition.  Accept only
        // an explicit IANA or canonical UTC name for long-lived market metadata.
        if (result != "UTC" && !result.Contains('/'))
        {
            throw new ArgumentException(
                "Use an exchange region such as America/New_York, not an ambiguous time-zone abbreviation.",
                nameof(value));
        }
        // The ID must also resolve on this machine, so a well-formed IANA name absent from the
        // local time-zone database is rejected here, not at first use.
        try
        {
            TimeZoneInfo.FindSystemTimeZoneById(result);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new ArgumentException("The exchange time zone cannot be resolved: " + result, nameof(value), exception);
        }
        return result;
    }

    /// <summary>
    /// Applies the same normalization rules as Normalize, so any input accepted here would also
    /// pass Normalize.
    /// </summary>
    public static TimeZoneInfo Resolve(string value) =>
        TimeZoneInfo.FindSystemTimeZoneById(Normalize(value));
}

/// <summary>
/// An execution cohort's decision and delivery clock. Destinations may place no
/// constraint, a monotonic daily local-session window, or exact dated lifetimes;
/// constraints compose instead of selecting one clock exclusively.
/// </summary>
public interface IManagedOrderClock
{
    /// <summary>Starts lifecycle maintenance and direct managed-order validation.</summary>
    bool ManagedOrderScheduleEnabled { get; }

    /// <summary>Admits a new decision or replacement at this event time.</summary>
    void CheckManagedOrderTime(ReplayContext context, DateTimeOffset timestamp);

    /// <summary>
    /// Tests whether a held order may deliver now. Incomparable absolute and exchange-local
    /// timestamps pass so the other configured clock remains mutually binding.
    /// </summary>
    bool IsManagedOrderTimeAllowed(ReplayContext context, string symbol, DateTimeOffset timestamp) => true;
}

/// <summary>
/// A strategy's explicit availability use of a time-lagged source snapshot.
/// Timestamp is the replay instant at which the strategy may act; SnapshotFetchedUtc is
/// the replay-start provider fetch time. These are not event timestamps, and no exchange
/// publication lag is inferred by this model.
/// </summary>
public sealed record InformationEvent : MarketEvent
{
    /// <param name="availableUtc">When the fetched snapshot is considered usable.</param>
    /// <param name="symbol">Non-empty subject symbol.</param>
    /// <param name="sequence">Source-derived monotonic insertion key.</param>
    /// <param name="provider">Stable source/provider name; never an API credential.</param>
    /// <param name="eventId">Stable unique event identifier within the source.</param>
    /// <param name="category">Structured information category.</param>
    /// <param name="headline">Bounded headline or title text.</param>
    /// <param name="sourceUrl">Optional bounded absolute HTTP or HTTPS URL; may be null.</param>
    /// <param name="publishedUtc">Provider publication time.</param>
    /// <param name="snapshotFetchedUtc">When this immutable replay snapshot was fetched.</param>
    /// <param name="timingBasis">Whether availability comes from non-look-ahead fetch or only an explicit approximation.</param>
    /// <param name="metrics">Finite, optional provider numeric context.</param>
    public InformationEvent(
        DateTimeOffset availableUtc,
        string symbol,
        long sequence,
        string provider,
        string eventId,
        InformationCategory category,
        string headline,
        string? sourceUrl,
        DateTimeOffset publishedUtc,
        DateTimeOffset snapshotFetchedUtc,
        InformationTimingBasis timingBasis,
        IReadOnlyDictionary<string, decimal>? metrics = null) : base(availableUtc, symbol, sequence)
    {
        MarketRuleValidation.Text(provider, 256, nameof(provider));
        MarketRuleValidation.Text(eventId, 256, nameof(eventId));
        MarketRuleValidation.Text(headline, 4096, nameof(headline));
        // Enum.IsDefined rejects numeric casts of undefined values that would otherwise pass the
        // enum type check.
        if (!Enum.IsDefined(category) || !Enum.IsDefined(timingBasis))
        {
            throw new ArgumentException("Unknown information category or timing basis.");
        }
        // Relative URLs and schemes other than lowercase "http" and "https" are rejected, as is
        // anything over 4096 characters.
        if (sourceUrl is not null
            && (sourceUrl.Length > 4096
                || !Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https")))
        {
            throw new ArgumentException("Information source URL must be bounded HTTP(S).");
        }
        // Times are stored in UTC so the comparisons below and later equality checks do not depend
        // on the offset the caller supplied.
        PublishedUtc = publishedUtc.ToUniversalTime();
        SnapshotFetchedUtc = snapshotFetchedUtc.ToUniversalTime();
        // Publication must not follow availability and the fetch must not precede publication;
        // each basis then pins availability to one exact instant, the fetch time or the
        // publication time.
        if (PublishedUtc > Timestamp || SnapshotFetchedUtc < PublishedUtc ||
            (timingBasis == InformationTimingBasis.SnapshotFetched &&
                Timestamp != SnapshotFetchedUtc) ||
            (timingBasis == InformationTimingBasis.PublicationApproximation &&
                Timestamp != PublishedUtc))
        {
            throw new ArgumentException("Information timing must match its explicit availability basis.");
        }
        // Metrics are copied into an ordinal sorted dictionary so enumeration order is
        // deterministic and later changes to the caller's dictionary have no effect.
        var result = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        if (metrics is not null)
        {
            // At most 64 keys; duplicate keys cannot occur because the source is already a
            // dictionary.
            if (metrics.Count > 64)
            {
                throw new ArgumentException("Information metrics are limited to 64 fields.");
            }
            foreach (var metric in metrics)
            {
                MarketRuleValidation.Text(metric.Key, 64, "metric key");
                result.Add(metric.Key, metric.Value);
            }
        }
        Provider = provider;
        EventId = eventId;
        Category = category;
        Headline = headline;
        SourceUrl = sourceUrl;
        TimingBasis = timingBasis;
        Metrics = new ReadOnlyDictionary<string, decimal>(result);
    }

    /// <summary>When the fetched snapshot is considered usable.</summary>
    public DateTimeOffset AvailableUtc => Timestamp;

    /// <summary>Stable non-credential provider identifier.</summary>
    public string Provider { get; }

    /// <summary>Stable event identifier within the provider namespace.</summary>
    public string EventId { get; }

    /// <summary>Structured information category.</summary>
    public InformationCategory Category { get; }

    /// <summary>Human-readable bounded headline text.</summary>
    public string Headline { get; }

    /// <summary>Optional bounded absolute HTTP or HTTPS source URL.</summary>
    public string? SourceUrl { get; }

    /// <summary>Provider publication timestamp.</summary>
    public DateTimeOffset PublishedUtc { get; }

    /// <summary>Replay-start snapshot fetch timestamp.</summary>
    public DateTimeOffset SnapshotFetchedUtc { get; }

    /// <summary>Declared availability basis used by the base event timestamp.</summary>
    public InformationTimingBasis TimingBasis { get; }

    /// <summary>Optional deterministic provider metrics. Values may be negative or zero.</summary>
    public IReadOnlyDictionary<string, decimal> Metrics { get; }
}

/// <summary>
/// Exact final stock-split ratio for adjusting unadjusted prices and positions.
/// Ratio is shares after divided by shares before; both price and quantity use Ratio.
/// </summary>
public sealed record StockSplit : MarketEvent
{
    /// <param name="timestamp">Action effective instant.</param>
    /// <param name="symbol">Non-empty instrument symbol.</param>
    /// <param name="sequence">Source-derived monotonic insertion key.</param>
    /// <param name="actionId">Stable action identifier.</param>
    /// <param name="ratio">Positive exact post/pre share and price ratio.</param>
    public StockSplit(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        string actionId,
        decimal ratio) : base(timestamp, symbol, sequence)
    {
        MarketRuleValidation.Text(actionId, 256, nameof(actionId));
        // The ratio goes through the same check as a price; e.g. a 2-for-1 split has ratio 2,
        // doubling quantity and, per the summary, using 2 for price adjustment.
        Validation.Price(ratio, nameof(ratio));
        ActionId = actionId;
        Ratio = ratio;
    }

    /// <summary>Stable action identifier.</summary>
    public string ActionId { get; }

    /// <summary>Positive exact post/pre share and price ratio.</summary>
    public decimal Ratio { get; }
}

/// <summary>
/// Entitlement to an explicit cash amount per share or contract. A positive quantity is
/// the owner on Timestamp; later share changes cannot alter the entitlement.
/// </summary>
public sealed record DividendEntitlement : MarketEvent
{
    /// <param name="timestamp">Ex-dividend/effective entitlement instant.</param>
    /// <param name="symbol">Non-empty instrument symbol.</param>
    /// <param name="sequence">Source-derived monotonic insertion key.</param>
    /// <param name="actionId">Stable action identifier.</param>
    /// <param name="amountPerUnit">Nonnegative cash per share or option contract in local interpretation.</param>
    /// <param name="payableAtUtc">Earliest allowed payment time; must not precede Timestamp.</param>
    public DividendEntitlement(
        DateTimeOffset timestamp,
        string symbol,
        long sequence,
        string actionId,
        decimal amountPerUnit,
        DateTimeOffset payableAtUtc) : base(timestamp, symbol, sequence)
    {
        MarketRuleValidation.Text(actionId, 256, nameof(actionId));
        // The amount goes through the same check as a price, which the parameter doc describes as
        // nonnegative.
        Validation.Price(amountPerUnit, nameof(amountPerUnit));
        // This compares instants, so payableAtUtc may be given in any offset; it is stored in UTC
        // only after the check.
        if (payableAtUtc < Timestamp)
        {
            throw new ArgumentException("Dividend payment cannot precede entitlement.");
        }
        ActionId = actionId;
        AmountPerUnit = amountPerUnit;
        PayableAtUtc = payableAtUtc.ToUniversalTime();
    }

    /// <summary>Stable action identifier.</summary>
    public string ActionId { get; }

    /// <summary>Nonnegative cash per share or option contract.</summary>
    public decimal AmountPerUnit { get; }

    /// <summary>Earliest allowed entitlement payment time.</summary>
    public DateTimeOffset PayableAtUtc { get; }
}

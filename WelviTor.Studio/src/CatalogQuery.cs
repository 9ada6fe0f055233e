/*
 * Turns dataset manifests into sorted, filtered and grouped catalog rows. Apply validates each
 * manifest and hands off to ApplyValidated. ApplyValidated checks the filter, then drops manifests
 * outside the date bounds and labels each row with a folder for the chosen grouping. It then
 * applies the search, optionally merges daily rows through CatalogSeries.Combine, sorts, counts
 * groups and narrows to one folder. CatalogViewIndex holds one manifest snapshot and caches
 * folder-free views, narrowing to the folder itself so one cached view serves every folder
 * selection. ChartRows runs the same pipeline over quote and trade manifests only.
 */
using System.Globalization;
using System.Linq;
using WelviTor.Data;

namespace WelviTor.Studio;

public static class CatalogQuery
{
    /// <summary>
    /// Classifies and filters manifests that were captured from one stable catalog snapshot. A
    /// manifest whose version or protocol can mislabel the file is rejected before it can reach
    /// grouping.
    /// </summary>
    public static CatalogQueryResult Apply(
        IEnumerable<DatasetManifest> datasets,
        CatalogFilter? filter = null)
    {
        ArgumentNullException.ThrowIfNull(datasets);
        // Select is lazy, so each manifest is validated only as ApplyValidated enumerates it, and
        // a failing manifest throws partway through the query.
        return ApplyValidated(datasets.Select(DataProtocol.ValidateManifest), filter);
    }

    /// <summary>
    /// Applies a filter to manifests that are already protocol-validated snapshots. It stays
    /// internal because its callers own the immutable snapshot and the validation that makes the
    /// returned paths safe to navigate.
    /// </summary>
    internal static CatalogQueryResult ApplyValidated(
        IEnumerable<DatasetManifest> datasets,
        CatalogFilter? filter = null,
        Func<CatalogRow, string>? seriesKey = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(datasets);
        filter ??= new CatalogFilter();
        ArgumentNullException.ThrowIfNull(filter.Search);
        if (!Enum.IsDefined(filter.GroupBy)) throw new ArgumentOutOfRangeException(nameof(filter.GroupBy));
        // An offset other than zero is rejected even when it names the same instant, for example a
        // bound written with +02:00.
        if ((filter.FromUtc is { } fromBound && fromBound.Offset != TimeSpan.Zero) ||
            (filter.ThroughUtc is { } throughBound && throughBound.Offset != TimeSpan.Zero))
            throw new ArgumentException("Catalog date bounds must explicitly use zero-offset UTC.",
                nameof(filter));
        // Equal bounds are allowed and select a single instant.
        if (filter.FromUtc is { } from && filter.ThroughUtc is { } through && from > through)
            throw new ArgumentException("FromUtc must not follow ThroughUtc.", nameof(filter));
        // With no grouping every row's folder is the empty string, so a folder could never match.
        if (filter.GroupBy == CatalogGrouping.None && !string.IsNullOrEmpty(filter.Folder))
            throw new ArgumentException("A folder requires an explicit grouping.", nameof(filter));
        string search = filter.Search.Trim();
        // A manifest is kept when its inclusive event span overlaps the bounds. A span ending
        // exactly at FromUtc is kept because the test is >=.
        CatalogRow[] filtered = datasets
            .Where(manifest => (!filter.FromUtc.HasValue || manifest.Events.LastUtc >= filter.FromUtc.Value) &&
                (!filter.ThroughUtc.HasValue || manifest.Events.FirstUtc <= filter.ThroughUtc.Value))
            .Select(manifest => new CatalogRow(manifest, Folder(manifest, filter.GroupBy)))
            .Where(row => Matches(row, search))
            .ToArray();
        // Sorting by display name ignoring case, then by ordinal id, gives tied names a stable
        // order.
        CatalogRow[] rows = (filter.ConsolidateDaily
            ? CatalogSeries.Combine(filtered, filter.DisplayTimeZoneId, seriesKey, cancellationToken)
            : filtered)
            .OrderBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.DatasetId, StringComparer.Ordinal)
            .ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        // Groups are counted over all rows before folder narrowing, so each count covers its whole
        // folder and not only the visible rows.
        CatalogGroup[] groups = filter.GroupBy == CatalogGrouping.None
            ? []
            : rows.GroupBy(row => row.Folder, StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => new CatalogGroup(group.Key, group.Count()))
                .ToArray();
        // A folder matches exactly, or under Folders grouping also matches descendants. For
        // example, "ACME" matches "ACME/TRADE/X" but not "ACMEX/TRADE/X", because of the added
        // slash.
        CatalogRow[] visible = filter.Folder is null
            ? rows
            : [.. rows.Where(row => row.Folder == filter.Folder ||
                (filter.GroupBy == CatalogGrouping.Folders &&
                 row.Folder.StartsWith(filter.Folder + "/", StringComparison.Ordinal)))];
        return new CatalogQueryResult(visible, groups, visible.Length);
    }
    /// <summary>
    /// Throws when the rule is null or the mode is not listed. ZoneId and OffsetMinutes are assumed
    /// present for their modes.
    /// </summary>
    internal static string TimeZoneLabel(TimestampRule? rule) => rule?.Mode switch
    {
        TimestampMode.ExplicitOffset => "ExplicitOffset",
        TimestampMode.Utc => "UTC",
        TimestampMode.TimeZone => rule.ZoneId!,
        TimestampMode.FixedOffset => FixedOffset(rule.OffsetMinutes!.Value),
        _ => throw new InvalidDataException("A catalog manifest must declare its timestamp convention.")
    };
    /// <summary>
    /// For example, -330 gives "UTC-05:30" and 0 gives "UTC+00:00". The sign comes from the input
    /// and both parts use the absolute value.
    /// </summary>
    private static string FixedOffset(int minutes) =>
        $"UTC{(minutes < 0 ? '-' : '+')}{Math.Abs(minutes) / 60:D2}:{Math.Abs(minutes) % 60:D2}";
    /// <summary>
    /// Produces the row's group key. Every row shares the empty key when there is no grouping.
    /// </summary>
    private static string Folder(DatasetManifest manifest, CatalogGrouping grouping) => grouping switch
    {
        CatalogGrouping.None => "",
        CatalogGrouping.Folders => DatasetFolderPath(manifest),
        CatalogGrouping.Kind => manifest.Metadata.Kind.ToString(),
        CatalogGrouping.Format => manifest.Format.ToString(),
        CatalogGrouping.Vendor => manifest.Metadata.Vendor,
        CatalogGrouping.TimeZone => TimeZoneLabel(manifest.Layout.Time),
        CatalogGrouping.Symbol => manifest.Metadata.Instrument.Symbol,
        _ => throw new ArgumentOutOfRangeException(nameof(grouping))
    };
    /// <summary>Returns the immutable, percent-encoded Data subtree path for a manifest.</summary>
    public static string DatasetFolderPath(DatasetManifest dataset) => string.Join('/', new[]
    {
        dataset.Metadata.Vendor,
        (dataset.Metadata.SourceSchema ?? dataset.Metadata.Kind.ToString()).ToUpperInvariant(),
        dataset.Metadata.Instrument.Symbol
    }.Select(Uri.EscapeDataString));
    /// <summary>
    /// The search arrives trimmed, so whitespace-only text counts as empty and matches every row.
    /// </summary>
    private static bool Matches(CatalogRow row, string search)
    {
        if (search.Length == 0) return true;
        // The search is explicitly scoped to manifest-owned display and identity metadata.
        var metadata = row.Manifest.Metadata;
        // A row matches when any listed field contains the search as a substring ignoring case. A
        // missing archive entry is compared as an empty string.
        return new[]
        {
            row.DisplayName, row.Symbol, row.Kind.ToString(), row.Format.ToString(), row.Vendor,
            row.TimeZone, metadata.Instrument.Currency, metadata.PriceBasis.ToString(),
            row.Manifest.Source.FileName, row.Manifest.ArchiveEntry ?? ""
        }.Any(value => value.Contains(search, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Builds daily display records from a segmented market-data root.</summary>
public static class CatalogSeries
{
    /// <summary>
    /// Uses the default series key and no cancellation.
    /// </summary>
    public static CatalogRow[] Combine(IEnumerable<CatalogRow> rows, string displayTimeZoneId = "UTC")
        => Combine(rows, displayTimeZoneId, null);

    internal static CatalogRow[] Combine(
        IEnumerable<CatalogRow> rows,
        string displayTimeZoneId,
        Func<CatalogRow, string>? key,
        CancellationToken cancellationToken = default)
    {
        // An unknown zone id throws before any row is read.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(displayTimeZoneId);
        var output = new List<CatalogRow>();
        // Cancellation is checked per row as grouping enumerates them. The default key joins
        // folder and compatibility key with a newline, so rows merge only within the same folder.
        foreach (var group in rows.Select(row => { cancellationToken.ThrowIfCancellationRequested(); return row; }).GroupBy(
            key ?? (row => $"{row.Folder}\n{DatasetSeriesCompatibility.Key(row.Manifest)}"),
            StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Members are ordered by first event time, with ordinal id breaking ties, so adjacency
            // checks compare neighbours in time.
            var ordered = group.OrderBy(x => x.FirstUtc).ThenBy(x => x.DatasetId, StringComparer.Ordinal).ToArray();
            // Touching spans also block merging. If one row ends at 10:00 and the next starts at
            // 10:00, the group stays unmerged. A single ineligible member keeps the whole group
            // unmerged.
            bool overlaps = ordered.Any(x => !Eligible(x)) || ordered.Zip(ordered.Skip(1))
                .Any(pair => pair.First.LastUtc >= pair.Second.FirstUtc);
            // Single rows and blocked groups pass through unchanged.
            if (ordered.Length < 2 || overlaps) { output.AddRange(ordered); continue; }
            var parts = ordered.SelectMany(x => x.Parts).ToArray();
            // Dates come from the first part's first event and the last part's last event,
            // converted to the display zone. An event at 23:30 UTC viewed at +02:00 falls on the
            // next calendar day.
            string start = TimeZoneInfo.ConvertTime(parts[0].Events.FirstUtc, zone)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string end = TimeZoneInfo.ConvertTime(parts[^1].Events.LastUtc, zone)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // The merged row keeps the first row's identity and other fields and replaces only
            // Members and SeriesName. The name holds symbol, start date, end date and the file
            // count with group separators.
            output.Add(ordered[0] with
            {
                Members = parts,
                SeriesName = $"{ordered[0].Symbol}_{start}_{end} · {parts.Length:N0} files"
            });
        }
        return output.ToArray();
    }
    /// <summary>
    /// Only non-sample quote or trade rows spanning at most one day can merge.
    /// </summary>
    private static bool Eligible(CatalogRow row) => !row.IsSample && row.Kind is
        DataKind.Quote or DataKind.Trade &&
        row.LastUtc - row.FirstUtc <= TimeSpan.FromDays(1);
}

/// <summary>
/// A catalog snapshot whose expensive canonical grouping is reused while search, date, grouping,
/// and timezone inputs remain unchanged.
/// </summary>
public sealed class CatalogViewIndex
{
    /// <summary>
    /// The manifest snapshot is fixed at construction and every view is computed from it.
    /// </summary>
    private readonly DatasetManifest[] datasets;
    private readonly Func<DatasetManifest, string> seriesKey;
    /// <summary>
    /// Caches views without a folder, keyed by filter.
    /// </summary>
    private readonly Dictionary<CatalogFilter, CatalogQueryResult> fullViews = [];
    /// <summary>
    /// Remembers the most recent folder-free view, including uncached search and date views, so
    /// repeated folder changes skip recomputation.
    /// </summary>
    private CatalogFilter? lastFilter;
    private CatalogQueryResult? lastResult;

    public IReadOnlyDictionary<string, DatasetManifest> ById { get; }

    public CatalogViewIndex(
        IEnumerable<DatasetManifest> source,
        string displayTimeZoneId = "UTC",
        bool validateManifests = true)
    {
        IEnumerable<DatasetManifest> claimed = validateManifests
            ? source.Select(DataProtocol.ValidateManifest)
            : source;
        datasets = claimed.ToArray();
        // Duplicate dataset ids make ToDictionary throw during construction.
        ById = datasets.ToDictionary(x => x.DatasetId, StringComparer.Ordinal);
        // Reusing one key cache across queries keeps compatibility keys from being recomputed for
        // the same manifests.
        seriesKey = DatasetSeriesCompatibility.CreateKeyCache();
        // Pre-computes the folder-grouped and ungrouped consolidated views. Both lack search and
        // dates, so both land in the cache.
        Apply(new(GroupBy: CatalogGrouping.Folders, ConsolidateDaily: true, DisplayTimeZoneId: displayTimeZoneId));
        Apply(new(ConsolidateDaily: true, DisplayTimeZoneId: displayTimeZoneId));
    }

    /// <summary>
    /// Consolidates the market-data manifests of a caller-owned snapshot into chart rows.
    /// The cancellation token is caller-owned and best-effort; the snapshot is never mutated.
    /// </summary>
    public static CatalogRow[] ChartRows(
        DatasetManifest[] snapshot,
        bool consolidateDaily,
        string displayTimeZoneId,
        CancellationToken cancellationToken = default)
    {
        // Each call builds its own key cache.
        var key = DatasetSeriesCompatibility.CreateKeyCache();
        return CatalogQuery.ApplyValidated(MarketDataOnly(), new CatalogFilter(
            ConsolidateDaily: consolidateDaily,
            DisplayTimeZoneId: displayTimeZoneId), row => key(row.Manifest), cancellationToken).Rows;
        // Runs lazily while the query enumerates it, checking cancellation for each manifest and
        // skipping all other kinds.
        IEnumerable<DatasetManifest> MarketDataOnly()
        {
            foreach (var dataset in snapshot)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (dataset.Metadata.Kind is DataKind.Quote or DataKind.Trade)
                    yield return dataset;
            }
        }
    }

    /// <summary>
    /// Returns the catalog view for a filter, narrowed to the selected folder.
    /// </summary>
    public CatalogQueryResult Apply(CatalogFilter? filter = null)
    {
        filter ??= new();
        // Clearing Folder lets filters that differ only in folder share one cached full view.
        var full = filter with { Folder = null };
        CatalogQueryResult fullView;
        if (lastFilter == full) fullView = lastResult!;
        else if (!fullViews.TryGetValue(full, out fullView!))
        {
            fullView = CatalogQuery.ApplyValidated(
                datasets, full, row => $"{row.Folder}\n{seriesKey(row.Manifest)}");
            // Only views without search text or date bounds are cached, in a bounded cache.
            if (string.IsNullOrWhiteSpace(full.Search) &&
                full.FromUtc is null && full.ThroughUtc is null)
            {
                // The whole cache is dropped once it reaches 24 entries, so it never exceeds that
                // size.
                if (fullViews.Count >= 24) fullViews.Clear();
                fullViews[full] = fullView;
            }
        }
        lastFilter = full; lastResult = fullView;
        if (filter.Folder is null) return fullView;
        // Repeated here because the folder was stripped before ApplyValidated saw the filter.
        if (filter.GroupBy == CatalogGrouping.None)
            throw new ArgumentException("A folder requires an explicit grouping.", nameof(filter));
        // Uses the same exact-or-descendant rule as ApplyValidated, while group counts still come
        // from the full view.
        CatalogRow[] visible = fullView.Rows.Where(x => x.Folder == filter.Folder ||
            (filter.GroupBy == CatalogGrouping.Folders &&
             x.Folder.StartsWith(filter.Folder + "/", StringComparison.Ordinal))).ToArray();
        return new(visible, fullView.Groups, visible.Length);
    }
}

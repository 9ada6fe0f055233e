using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Workspace;
namespace WelviTor.Studio;

public static class RegionalCurrencyDefaults
{
    public static string ForTimeZone(string timeZone)
    {
        var zone = SourceTimeZones.Normalize(timeZone);
        if (zone == "Asia/Tokyo") return "JPY";
        // These Atlantic zones are grouped with Europe; any other zone, including one that fails
        // to match, falls back to USD.
        return zone.StartsWith("Europe/", StringComparison.Ordinal) ||
               zone is "Atlantic/Azores" or "Atlantic/Canary" or "Atlantic/Faroe" or "Atlantic/Madeira" or "Atlantic/Reykjavik"
            ? "EUR"
            : "USD";
    }
}
public sealed record ResearchFoldSuggestion(FoldPlan[] Folds, string Explanation);

public static class ResearchFoldPlanner
{
    public static ResearchFoldSuggestion Suggest(IEnumerable<DatasetManifest> datasets, TimeWindow? range = null)
    {
        var market = datasets.Where(x => x.Metadata.Kind is DataKind.Bar or DataKind.Trade or DataKind.Quote).ToArray();
        if (market.Length == 0) return new([], "Choose market data to suggest research folds.");
        var groups = market.GroupBy(x => x.Metadata.Instrument.Symbol).ToArray();
        // LastUtc at MaxValue would overflow when CoveredPeriods adds one tick to form an
        // exclusive end.
        if (market.Any(static x => x.Events.LastUtc == DateTimeOffset.MaxValue))
            return new([], "The selected data ends beyond the supported research date range.");
        var coverage = CoveredPeriods(groups[0]);
        foreach (var group in groups.Skip(1)) coverage = Intersect(coverage, CoveredPeriods(group));
        if (coverage.Length == 0)
            return new([], "Cannot suggest folds: selected symbols have no shared time range. Use Clear data, then choose symbols with overlapping dates. " +
                String.Join(" · ", groups.Take(8).Select(static g => $"{g.Key}: {g.Min(x => x.Events.FirstUtc):yyyy-MM-dd} to {g.Max(x => x.Events.LastUtc):yyyy-MM-dd} UTC")));
        if (range is not null)
        {
            // Only UTC bounds are accepted, so comparisons against the UTC coverage periods are
            // not skewed by offsets.
            if (range.Start >= range.End || range.Start.Offset != TimeSpan.Zero || range.End.Offset != TimeSpan.Zero)
                throw new ArgumentException("The research date range must have an end after its start.");
            coverage = Intersect(coverage, new[] { range });
            if (coverage.Length == 0)
                return new([], "The selected date range has no shared market history. Review Date From / Date To.");
        }
        var start = coverage[0].Start;
        var end = coverage[^1].End;
        var source = groups[0].GroupBy(static x => x.Metadata.Kind).OrderBy(static g => g.Key).First()
            .OrderBy(static x => x.Events.FirstUtc).ToArray();
        // Daily mode holds only when every chosen dataset is one adjusted bar, so each dataset
        // start is one session date.
        var isDaily = source.All(static x => x.Metadata.Kind == DataKind.Bar && x.Events.Rows == 1);
        var daily = isDaily
            ? source.Select(static x => x.Events.FirstUtc).Where(x => coverage.Any(p => x >= p.Start && x < p.End)).Distinct().Order().ToArray()
            : Array.Empty<DateTimeOffset>();
        var observations = isDaily
            ? daily.Length
            : groups.Min(static g => g.GroupBy(static x => x.Metadata.Kind)
                .Max(static k => k.Sum(static x => x.Events.Rows)));
        if (observations < 3) return new([], "At least three observations are needed for training, validation and out-of-sample windows.");
        // Training keeps about three fifths of the observations but always leaves at least two for
        // validation and test. With 10 observations, minimum is 6; with 3 observations, minimum is
        // 1.
        var minimum = Math.Min(observations - 2, Math.Max(1L, observations * 3 / 5));
        // Each fold needs at least one validation and one test observation after minimum, so at
        // most (observations - minimum) / 2 folds fit, capped at three.
        var count = (int)Math.Min(3L, (observations - minimum) / 2);
        if (count == 0) return new([], "The selected data does not have room for three chronological windows.");
        DateTimeOffset Boundary(long index)
        {
            // The last boundary is the coverage end, because daily[observations] would index past
            // the array.
            if (index == observations) return end;
            if (daily.Length == 0)
            {
                // For intraday data the index is spread proportionally over covered time only, so
                // gaps between periods take no share of any window. Decimal keeps
                // index/observations from truncating to zero before it is scaled by the tick
                // total.
                var remaining = (long)((decimal)index / observations * coverage.Sum(p => p.End.UtcTicks - p.Start.UtcTicks));
                foreach (var period in coverage)
                {
                    var duration = period.End.UtcTicks - period.Start.UtcTicks;
                    if (remaining < duration) return period.Start.AddTicks(remaining);
                    remaining -= duration;
                }
                return end;
            }
            return daily[(int)index];
        }
        var folds = new List<FoldPlan>();
        for (var i = 0; i < count; i++)
        {
            // Fold i ends training at 2i/(2·count), validation at (2i+1)/(2·count) and test at
            // (2i+2)/(2·count) of the span after minimum. With 100 observations, minimum is 60 and
            // count is 3, so the ends are 60/66/73, 73/80/86 and 86/93/100, giving test windows
            // that abut without overlapping.
            var trainEnd = minimum + (observations - minimum) * (2L * i) / (2L * count);
            var validateEnd = minimum + (observations - minimum) * (2L * i + 1) / (2L * count);
            var testEnd = minimum + (observations - minimum) * (2L * i + 2) / (2L * count);
            var trainBoundary = Boundary(trainEnd);
            var validateBoundary = Boundary(validateEnd);
            var testBoundary = Boundary(testEnd);
            // Rounding, or daily sessions that share a date, can collapse a boundary; a fold is
            // added only when all three windows are non-empty and strictly ordered, so fewer than
            // count folds may be returned.
            if (start < trainBoundary && trainBoundary < validateBoundary && validateBoundary < testBoundary)
                folds.Add(new($"Fold_{i + 1}", new(start, trainBoundary), new(trainBoundary, validateBoundary), new(validateBoundary, testBoundary)));
        }
        return new(folds.ToArray(), $"{folds.Count} expanding fold(s) suggested from the selected history. " +
            $"{(daily.Length != 0 ? "Boundaries follow the observed daily sessions. " : "Boundaries follow available data periods, excluding known gaps. Actual observations are checked before training. ")}" +
            "Training expands between folds; out-of-sample windows do not overlap. You can edit every value.");
    }
    public static bool HasPossibleObservations(IEnumerable<DatasetManifest> datasets, TimeWindow window)
        => datasets.Any(x => x.Events.Rows > 0 && x.Events.FirstUtc < window.End && x.Events.LastUtc >= window.Start);
    private static TimeWindow[] CoveredPeriods(IEnumerable<DatasetManifest> datasets)
    {
        var result = new List<TimeWindow>();
        foreach (var dataset in datasets.Where(static x => x.Events.Rows > 0).OrderBy(static x => x.Events.FirstUtc))
        {
            // LastUtc is inclusive, so one tick is added to make an exclusive end. Datasets that
            // touch or overlap merge into one period, because the merge test is strictly End <
            // Start.
            var next = new TimeWindow(dataset.Events.FirstUtc, dataset.Events.LastUtc.AddTicks(1));
            if (result.Count == 0 || result[^1].End < next.Start) result.Add(next);
            else if (next.End > result[^1].End) result[^1] = result[^1] with { End = next.End };
        }
        return result.ToArray();
    }
    private static TimeWindow[] Intersect(TimeWindow[] left, TimeWindow[] right)
    {
        var result = new List<TimeWindow>();
        var i = 0;
        var j = 0;
        while (i < left.Length && j < right.Length)
        {
            var start = left[i].Start > right[j].Start ? left[i].Start : right[j].Start;
            var end = left[i].End < right[j].End ? left[i].End : right[j].End;
            if (start < end) result.Add(new(start, end));
            // Advance whichever window ends first; its partner may still overlap the next window
            // on the other side. Both inputs must be sorted and non-overlapping.
            if (left[i].End < right[j].End) i++;
            else j++;
        }
        return result.ToArray();
    }
}

public sealed record RunInstrumentConvention(
    decimal? PriceTickSize,
    decimal? QuantityStep,
    string? ExchangeTimeZoneId = null)
{
    public bool JpxRawPricesConfirmed { get; init; }
    public bool PriceTickIsEstimate { get; init; }
    public bool QuantityStepIsEstimate { get; init; }
}
public sealed class RunInstrumentConventions
{
    private readonly string path;
    private Dictionary<string, RunInstrumentConvention> values;
    public RunInstrumentConventions(string workspace)
    {
        path = Path.Combine(Path.GetFullPath(workspace), "run-instrument-conventions.json");
        // The same 4 MiB limit is enforced on write, so a larger file is rejected before it is
        // read.
        if (File.Exists(path) && new FileInfo(path).Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Saved instrument conventions exceed the supported size.");
        values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, RunInstrumentConvention>>(File.ReadAllText(path), Protocol.JsonOptions)
                ?? throw new InvalidDataException("Invalid saved instrument conventions.")
            : new(StringComparer.Ordinal);
        foreach (var value in values.Values) Validate(value);
    }
    public static string SelectionKey(IEnumerable<string> datasetIds)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(String.Join(
            '\n', datasetIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)))));
    private static string Key(string selection, string symbol) => selection + ":" + symbol;
    public RunInstrumentConvention? Get(string selection, string symbol)
        => values.GetValueOrDefault(Key(selection, symbol));
    public void Save(IEnumerable<string> datasetIds, IEnumerable<InstrumentConfig> instruments,
        IReadOnlyDictionary<string, (bool Price, bool Quantity)>? estimates = null)
    {
        var selection = SelectionKey(datasetIds);
        // Changes go into a copy and only replace values after the file has been moved into place,
        // so a failed write leaves memory matching the disk.
        var next = new Dictionary<string, RunInstrumentConvention>(values, StringComparer.Ordinal);
        foreach (var instrument in instruments)
        {
            var value = new RunInstrumentConvention(instrument.PriceTickSize, instrument.QuantityStep,
                instrument.ExchangeTimeZoneId) {
                JpxRawPricesConfirmed = instrument.JpxRawPricesConfirmed,
                PriceTickIsEstimate = estimates?.GetValueOrDefault(instrument.Symbol).Price == true,
                QuantityStepIsEstimate = estimates?.GetValueOrDefault(instrument.Symbol).Quantity == true
            };
            Validate(value);
            next[Key(selection, instrument.Symbol)] = value;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(next, Protocol.JsonOptions);
        if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Too many saved instrument conventions.");
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Saved instrument conventions cannot be a symbolic link.");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing to a unique temporary file and then moving it over the target means readers
        // never see a partly written file. The finally block removes the temporary file whenever
        // the move did not happen.
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path, true); values = next; }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static void Validate(RunInstrumentConvention value)
    {
        // Null increments are allowed; only supplied values that are zero or negative are
        // rejected.
        if (value.PriceTickSize is <= 0 || value.QuantityStep is <= 0)
            throw new InvalidDataException("Instrument increments must be positive when supplied.");
        WorkflowForms.ParseExchangeTimeZone(value.ExchangeTimeZoneId ?? "");
    }
}

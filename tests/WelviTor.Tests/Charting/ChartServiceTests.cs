using System.Globalization;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Charting;

public sealed class ChartServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-chart-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    // Two daily files of sixty one-minute bars; bar i closes at 100 + i across both files.
    private async Task<(DataCatalog Catalog, DatasetManifest[] Parts)> FillAsync()
    {
        var catalog = new DataCatalog(root);
        var parts = new DatasetManifest[2];
        for (int day = 0; day < 2; day++)
        {
            var path = Path.Combine(root, $"bars-{day}.csv");
            // Each day starts at 14:30 UTC and holds sixty one-minute bars. Day 0 closes run from
            // 100 to 159, day 1 from 160 to 219. Each open is half a point under the close, each
            // high one over and each low one under.
            var start = new DateTimeOffset(2024, 1, 2 + day, 14, 30, 0, TimeSpan.Zero);
            File.WriteAllLines(path, ["timestamp,open,high,low,close,volume", .. Enumerable.Range(0, 60).Select(i =>
                string.Create(CultureInfo.InvariantCulture, $"{start.AddMinutes(i):O},{99.5m + 60 * day + i},{101 + 60 * day + i},{99 + 60 * day + i},{100 + 60 * day + i},10"))]);
            parts[day] = await catalog.ImportAsync(new ImportRequest(path, DataFormat.Csv,
                new DatasetMetadata($"ABC {day}", "abc-bars", "Test", DataKind.Bar, new InstrumentConfig("ABC", "USD", ExecutionFeedMode.BarOpen), PriceBasis.Raw),
                new CsvLayout(new() { ["timestamp"] = "timestamp", ["open"] = "open", ["high"] = "high", ["low"] = "low", ["close"] = "close", ["volume"] = "volume" },
                    ',', new TimestampRule(TimestampMode.ExplicitOffset), BarStamp.Open, TimeSpan.TicksPerMinute)), CancellationToken.None);
        }
        return (catalog, parts);
    }

    private sealed class Collect : IProgress<ChartLoadProgress>
    {
        public List<ChartLoadProgress> Updates { get; } = [];
        public void Report(ChartLoadProgress value) => Updates.Add(value);
    }

    [Fact]
    public async Task ChartsNativeBarsWithRecentPreviewThenFullHistory()
    {
        var (catalog, parts) = await FillAsync();
        var progress = new Collect();
        // With 120 candles and a cap of 60, the result is truncated to the newest 60.
        var result = await new ChartService(catalog).LoadSeriesProgressivelyAsync(
            new ChartRequest(parts[0].DatasetId, ChartInterval.Native, MaximumCandles: 60, Indicators: [new IndicatorSpec(IndicatorKind.Sma, 5)]),
            parts, progress, CancellationToken.None);

        // One preview is reported, built from the most recent of the two partitions only.
        var preview = Assert.Single(progress.Updates);
        Assert.Equal((1, 2), (preview.RecentPartitions, preview.TotalPartitions));
        Assert.Equal(60, preview.Preview.TotalCandles);
        // The preview has no earlier history, so a five-candle average is null for its first four
        // candles.
        Assert.Null(preview.Preview.Series[0].Values[3]);

        Assert.Equal(ChartInterval.Native, result.EffectiveInterval);
        Assert.Equal((120L, 60, true), (result.TotalCandles, result.Candles.Length, result.Truncated));
        // The newest 60 candles are day 1, whose first close is 100 + 60.
        Assert.Equal(160m, result.Candles[0].Close);
        // With full history the first retained candle already has its average.
        Assert.Equal(158d, result.Series[0].Values[0]);
        Assert.Equal(2, result.SourceDatasets!.Length);
    }

    [Fact]
    public async Task AggregatesBarsToDaysWithIndicators()
    {
        var (catalog, parts) = await FillAsync();
        var result = await new ChartService(catalog).LoadSeriesProgressivelyAsync(
            new ChartRequest(parts[0].DatasetId, ChartInterval.Day1, Indicators: [new IndicatorSpec(IndicatorKind.Sma, 2), new IndicatorSpec(IndicatorKind.Atr, 2)]),
            parts, null, CancellationToken.None);

        // Day 0 aggregates to open 99.5, high 101 + 59 = 160, low 99, close 159 and volume 60 × 10
        // = 600, from midnight to midnight UTC.
        Assert.Equal(2, result.Candles.Length);
        Assert.Equal(new ChartCandle(new(2024, 1, 2, 0, 0, 0, TimeSpan.Zero), new(2024, 1, 3, 0, 0, 0, TimeSpan.Zero), 99.5m, 160m, 99m, 159m, 600m, 60), result.Candles[0]);
        // The two-day average is (159 + 219) / 2 = 189.
        Assert.Equal([null, 189d], result.Series[0].Values);
        // Both true ranges are 61. Day 0 gives 160 − 99. Day 1 gives 220 − 159, which is not
        // widened by the previous close of 159.
        Assert.Equal([null, 61d], result.Series[1].Values);
    }

    [Fact]
    public async Task ChartsExplicitOpenCloseDailyBarsNativeAndWeekly()
    {
        // Ten weekday sessions (Mon 1 Jan to Fri 12 Jan 2024), each with its own close-time column and no declared width.
        var path = Path.Combine(root, "daily.csv");
        // Offsets 0–4 and 7–11 skip the two weekends, giving candle indexes 0 to 9.
        var days = Enumerable.Range(0, 14).Where(d => d % 7 < 5).Select(d => new DateTimeOffset(2024, 1, 1 + d, 14, 30, 0, TimeSpan.Zero)).ToArray();
        File.WriteAllLines(path, ["open_time,close_time,open,high,low,close,volume", .. days.Select((day, i) =>
            string.Create(CultureInfo.InvariantCulture, $"{day:O},{day.AddHours(6.5):O},{100 + i},{102 + i},{99 + i},{101 + i},10"))]);
        var catalog = new DataCatalog(root);
        var manifest = await catalog.ImportAsync(new ImportRequest(path, DataFormat.Csv,
            new DatasetMetadata("ABC daily", "abc-daily", "Test", DataKind.Bar, new InstrumentConfig("ABC", "USD", ExecutionFeedMode.BarOpen), PriceBasis.Raw),
            new CsvLayout(new() { ["timestamp"] = "open_time", ["closeTimestamp"] = "close_time", ["open"] = "open", ["high"] = "high", ["low"] = "low", ["close"] = "close", ["volume"] = "volume" },
                ',', new TimestampRule(TimestampMode.ExplicitOffset), BarStamp.ExplicitOpenClose)), CancellationToken.None);
        var service = new ChartService(catalog);

        var native = await service.LoadSeriesProgressivelyAsync(new ChartRequest(manifest.DatasetId), [manifest], null, CancellationToken.None);
        Assert.Equal(10, native.Candles.Length);
        // The last session, index 9, keeps its own declared close time of 6.5 hours after the
        // open.
        Assert.Equal(new ChartCandle(days[9], days[9].AddHours(6.5), 109m, 111m, 108m, 110m, 10m, 1), native.Candles[^1]);

        var weekly = await service.LoadSeriesProgressivelyAsync(new ChartRequest(manifest.DatasetId, ChartInterval.Week1), [manifest], null, CancellationToken.None);
        // Weeks start Monday 00:00 UTC. Week 1 covers indexes 0–4: open 100, high 106, low 99,
        // close 105. Week 2 covers indexes 5–9: open 105, high 111, low 104, close 110. Each has
        // volume 50 from 5 bars.
        Assert.Equal([
            new ChartCandle(new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero), new(2024, 1, 8, 0, 0, 0, TimeSpan.Zero), 100m, 106m, 99m, 105m, 50m, 5),
            new ChartCandle(new(2024, 1, 8, 0, 0, 0, TimeSpan.Zero), new(2024, 1, 15, 0, 0, 0, TimeSpan.Zero), 105m, 111m, 104m, 110m, 50m, 5)], weekly.Candles);
    }

    [Fact]
    public async Task RejectsRequestThatDoesNotStartAtTheFirstPartition()
    {
        var (catalog, parts) = await FillAsync();
        // The requested dataset must be the first partition listed. Asking for parts[1] is an
        // argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => new ChartService(catalog).LoadSeriesProgressivelyAsync(
            new ChartRequest(parts[1].DatasetId), parts, null, CancellationToken.None));
    }
}

/*
 * Writes a small Parquet trades file with Parquet.Net, then imports it through a JSON
 * ImportRequest shaped like the CLI's, with the Python bridge converting the file. It then checks
 * that each row's timestamp, decimal price and possibly null size survive import, and that an
 * unmapped date column is kept in the decoded CSV export.
 */
using System.Text.Json;
using Parquet;
using Parquet.Schema;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Data;

/// <summary>
/// A Parquet file written here with Parquet.Net is imported as the CLI's import command does, through the bridge in
/// tools/ and the Parquet reader in stubs/python.
/// </summary>
public sealed class ParquetImportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-parquet-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task TradesWithUtcTimestampsDecimalPricesADateAndANullSizeImport()
    {
        var start = new DateTime(2024, 1, 2, 14, 30, 0, DateTimeKind.Utc);
        // 10_000_010 ticks is 1.000001 s and 20_500_000 ticks is 2.05 s; both are whole
        // microseconds, matching the column's micros unit.
        DateTime[] times = [start, start.AddTicks(10_000_010), start.AddTicks(20_500_000), start.AddSeconds(3)];
        // The tiny price checks that small decimal values survive conversion exactly.
        decimal[] prices = [185.25m, 0.0000001m, 185.5m, 185.75m];
        // The null in row three must come through as a trade without volume.
        long?[] sizes = [10, 5, null, 1];
        var fields = new DataField[]
        {
            new DateTimeDataField("time", DateTimeFormat.Timestamp, isAdjustedToUTC: true, unit: DateTimeTimeUnit.Micros),
            new DataField<decimal>("price"), new DataField<long?>("size"), new DataField<string>("venue"), new DataField<DateOnly>("date"),
        };
        var path = Path.Combine(root, "trades.parquet");
        await using (var stream = File.Create(path))
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(fields), stream, new ParquetOptions { CompressionMethod = CompressionMethod.Zstd }))
        using (var group = writer.CreateRowGroup())
        {
            await group.WriteAsync<DateTime>(fields[0], times);
            await group.WriteAsync<decimal>(fields[1], prices);
            // The long? array is written to the nullable size field.
            await group.WriteAsync<long>(fields[2], sizes);
            await group.WriteAsync(fields[3], new[] { "XNAS", "XNAS", "BATS", "XNAS" });
            await group.WriteAsync<DateOnly>(fields[4], times.Select(DateOnly.FromDateTime).ToArray());
        }
        // The request as the CLI's import command reads it (README); the bridge writes a UTC-adjusted column as ISO text ending in Z.
        var options = ImportReader.Options();
        // The triple-dollar raw string keeps the JSON braces literal, and only the triple-brace
        // holes are interpolated.
        var json = $$$"""
            {"sourcePath":"{{{path}}}","format":"parquet",
             "metadata":{"displayName":"AAPL trades","streamId":"aapl_trades","vendor":"Test","kind":"trade",
                         "instrument":{"symbol":"AAPL","currency":"USD","executionFeedMode":"trade"}},
             "layout":{"columns":{"timestamp":"time","price":"price","volume":"size"},"time":{"mode":"explicitOffset"}},
             "binary":{"pythonPath":"{{{options.PythonPath}}}","bridgePath":"{{{options.BridgePath}}}","bridgeSha256":"{{{options.BridgeSha256}}}"}}
            """;
        var catalog = new DataCatalog(Path.Combine(root, "ws"));
        var manifest = await catalog.ImportAsync(JsonSerializer.Deserialize<ImportRequest>(json, Protocol.JsonOptions)!);
        Assert.Equal("pyarrow=25.0.1", manifest.Source.Conversion!.ReaderVersions);
        using var lease = await catalog.AcquireForReplayAsync(manifest.DatasetId);
        var trades = EventFiles.Read(lease.Dataset.Stream.Path).Cast<Trade>().ToArray();
        // Volume is compared as null when HasVolume is false, which matches the null written for
        // the third row.
        Assert.Equal(times.Select((t, i) => (new DateTimeOffset(t), prices[i], (decimal?)sizes[i])),
            trades.Select(x => (x.Timestamp, x.Price, x.HasVolume ? x.Volume : (decimal?)null)));
        // The unmapped date column stays in the converted CSV that the catalogue keeps.
        var payload = Path.Combine(root, "payload.csv");
        await catalog.ExportSourceAsync(manifest.DatasetId, payload, decodedCsv: true);
        // Skips the header and takes the fifth comma-separated field, the date, which should
        // appear as yyyy-MM-dd for each row.
        Assert.Equal(times.Select(t => $"{t:yyyy-MM-dd}"), File.ReadLines(payload).Skip(1).Select(line => line.Split(',')[4]));
    }
}

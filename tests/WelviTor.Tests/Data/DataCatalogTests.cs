/*
 * Tests DataCatalog against a fresh workspace, covering imports from CSV, gzip and zip sources,
 * rejection rules, timestamp parsing, previews, export, verified leases and tamper checks,
 * compaction and reclaim, metadata revision, and the unload, restore, protect and purge lifecycle.
 * xUnit builds a new instance for each test, so each test gets its own temporary root, deleted on
 * Dispose. The catalog lives in root/ws, apart from the source files written directly into root. A
 * settable clock lets expiry be tested by moving time forward. Shared helpers write source files,
 * build a bar import request with a fixed column mapping, and read stored events back through a
 * replay lease.
 */
using System.IO.Compression;
using System.Text;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Data;

public sealed class DataCatalogTests : IDisposable
{
    /// <summary>
    /// Two one-minute bars whose headers match the Bars layout; the tests expect four stored events
    /// from these two rows, with an open and a close for each bar.
    /// </summary>
    private const string BarsCsv = "time,o,h,l,c,v\n2024-01-02 09:00:00,10,11,9,10.5,100\n2024-01-02 09:01:00,10.5,12,10,11,50\n";
    /// <summary>
    /// A unique temporary directory for this test instance; sources and workspace both live under
    /// it, so one recursive delete removes everything.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-data-").FullName;
    /// <summary>
    /// A fixed clock makes the catalog's time-based lifecycle deterministic; the lifecycle test
    /// moves it forward 31 days to make an unloaded dataset expire.
    /// </summary>
    private readonly Clock clock = new();
    private readonly DataCatalog catalog;

    public DataCatalogTests() => catalog = new DataCatalog(Path.Combine(root, "ws"), clock);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Only GetUtcNow is overridden, and it returns the public mutable Now, so a test can change
    /// the time the catalog sees between calls.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Writes or overwrites root/name and returns the full path, for use as an import source.
    /// </summary>
    private string Write(string name, string text) { var path = Path.Combine(root, name); File.WriteAllText(path, text); return path; }

    /// <summary>
    /// Maps the protocol names timestamp/open/high/low/close/volume to the BarsCsv headers, with a
    /// comma delimiter, UTC timestamps, bars stamped at their open and a one-minute length in
    /// ticks; entry names the member to read when the source is a zip.
    /// </summary>
    private static ImportRequest Bars(string path, DataFormat format = DataFormat.Csv, string? entry = null) => new(path, format,
        new DatasetMetadata("ES bars", "es_bars", "Test", DataKind.Bar, new InstrumentConfig("ES", "USD", ExecutionFeedMode.BarOpen)),
        new CsvLayout(new() { ["timestamp"] = "time", ["open"] = "o", ["high"] = "h", ["low"] = "l", ["close"] = "c", ["volume"] = "v" },
            ',', new TimestampRule(TimestampMode.Utc), BarStamp.Open, TimeSpan.TicksPerMinute), entry);

    /// <summary>
    /// Each call rewrites es.csv with the same content and imports it.
    /// </summary>
    private Task<DatasetManifest> ImportBars() => catalog.ImportAsync(Bars(Write("es.csv", BarsCsv)));

    /// <summary>
    /// Materialises the events with ToArray before returning, because the lease is disposed when
    /// the method exits.
    /// </summary>
    private async Task<MarketEvent[]> ReadEvents(string id)
    {
        using var lease = await catalog.AcquireForReplayAsync(id);
        return EventFiles.Read(lease.Dataset.Stream.Path).ToArray();
    }

    [Fact]
    public async Task AutomaticCsvImportReportsRejectedRowsAndLists()
    {
        // The third row has an unparsable price, so it is the one row expected to be rejected.
        var path = Write("AAPL_trades.csv", "timestamp,symbol,price,volume\n2024-01-02T09:00:00Z,AAPL,100.5,10\n2024-01-02T09:00:01Z,AAPL,bad,5\n2024-01-02T09:00:02Z,AAPL,100.7,1\n");
        // Layout and instrument come from the header and the file name; the defaults only supply
        // the currency USD.
        var request = await AutomaticCsvImport.PrepareAsync(path, default, new CsvImportDefaults(null, "USD"));
        var rejected = new List<ImportRejectedRow>();
        var manifest = await catalog.ImportAsync(request, default, rejected.Add);
        // Rejected rows are reported through the callback; the bad row is the second data row,
        // reported as row 2.
        Assert.Equal(2, rejected.Single().Row);
        Assert.Equal((2L, 1L), (manifest.Events.Count, manifest.Source.Quality!.DroppedRows));
        Assert.Equal(manifest.DatasetId, Assert.Single(catalog.List()).DatasetId);
        // The second listing reuses the saved discovery index instead of rereading manifests.
        Assert.Equal(manifest.DatasetId, Assert.Single(new DataCatalog(Path.Combine(root, "ws")).LoadStartupCatalog()).DatasetId);
        // Listing again on the original catalog fills LastIndexStatistics, which should show the
        // manifest reused from the index, with none reread.
        catalog.List();
        Assert.Equal((1, 0), (catalog.LastIndexStatistics!.ReusedManifests, catalog.LastIndexStatistics.ReadManifests));
        Assert.Equal([100.5m, 100.7m], (await ReadEvents(manifest.DatasetId)).Cast<Trade>().Select(x => x.Price));
    }

    [Fact]
    public async Task GzipAndZipSourcesDecodeToTheSameEvents()
    {
        var csv = await ImportBars();
        var gz = Path.Combine(root, "es.csv.gz");
        // Disposing the GZipStream writes the gzip trailer before the file is imported.
        using (var output = new GZipStream(File.Create(gz), CompressionLevel.Optimal)) output.Write(Encoding.UTF8.GetBytes(BarsCsv));
        var zip = Path.Combine(root, "es.zip");
        // The entry sits in a subfolder, so the zip import must name it exactly as
        // ListCsvArchiveEntries reports it.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) using (var writer = new StreamWriter(archive.CreateEntry("data/es.csv").Open())) writer.Write(BarsCsv);
        Assert.Equal(["data/es.csv"], DataCatalog.ListCsvArchiveEntries(zip));
        var fromGzip = await catalog.ImportAsync(Bars(gz, DataFormat.CsvGzip));
        var fromZip = await catalog.ImportAsync(Bars(zip, DataFormat.ZipCsv, "data/es.csv"));
        // The container format does not affect the decoded events, so all three event hashes
        // match.
        Assert.Equal([csv.Events.Sha256, csv.Events.Sha256], new[] { fromGzip.Events.Sha256, fromZip.Events.Sha256 });
        // The three sources differ, so the catalog keeps three separate datasets even though their
        // events are identical.
        Assert.Equal(3, catalog.List().Length);
        Assert.Equal(4, (await ReadEvents(fromZip.DatasetId)).Length);
        // A second gzip member after the first is not part of the declared source.
        File.WriteAllBytes(gz, [.. File.ReadAllBytes(gz), .. File.ReadAllBytes(gz)]);
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.ImportAsync(Bars(gz, DataFormat.CsvGzip)));
    }

    [Fact]
    public async Task ImportRulesRejectChangedSourcesAndMixedInstruments()
    {
        var path = Write("es.csv", BarsCsv);
        // The supplied 64-character hash does not match the file's, so the import is refused
        // before any dataset is stored.
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.ImportAsync(Bars(path) with { ExpectedSourceSha256 = new string('a', 64) }));
        var mixed = Bars(Write("mixed.csv", "time,o,h,l,c,v,symbol\n2024-01-02 09:00:00,10,11,9,10.5,100,ES\n2024-01-02 09:01:00,10,11,9,10.5,100,NQ\n"));
        // Even with SkipInvalidRows, a row whose symbol is not the declared ES is not skipped; the
        // whole import fails.
        mixed = mixed with { Layout = mixed.Layout with { SourceIdentifiers = new() { ["symbol"] = "ES" }, SkipInvalidRows = true } };
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.ImportAsync(mixed));
        // Neither failed import leaves a dataset behind.
        Assert.Empty(catalog.List());
    }

    [Fact]
    public void EpochTimestampsAreExactOrRejected()
    {
        var rule = new TimestampRule(TimestampMode.Utc) { TextFormat = TimestampTextFormat.UnixNanoseconds };
        // 1200 ns past the whole second is exactly 12 ticks of 100 ns, so the value converts
        // without loss.
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 9, 0, 0, TimeSpan.Zero).AddTicks(12), DataProtocol.Timestamp("1704186000000001200", rule));
        // 1234 ns is not a multiple of 100, so a tick cannot hold it; the parser throws with
        // Problem set to Precision instead of rounding.
        Assert.Equal(TimestampInputProblem.Precision, Assert.Throws<TimestampInputException>(() => DataProtocol.Timestamp("1704186000000001234", rule)).Problem);
        // An epoch format combined with ExplicitOffset mode is refused as an argument error.
        Assert.Throws<ArgumentException>(() => DataProtocol.Timestamp("1704186000", rule with { Mode = TimestampMode.ExplicitOffset }));
        // A dividend file in epoch seconds keeps that unit for its payable instant; a day-first file keeps its day-first order.
        ImportRequest Dividends(string csv, TimestampRule time) => new(Write("div.csv", csv), DataFormat.Csv,
            new DatasetMetadata("ES dividends", "es_div", "Test", DataKind.DividendEntitlement, new InstrumentConfig("ES", "USD", ExecutionFeedMode.BarOpen)),
            new CsvLayout(new() { ["timestamp"] = "time", ["actionId"] = "id", ["amountPerUnit"] = "amount", ["payableAtUtc"] = "payable" }, ',', time, null, null));
        // Reads the source directly with CsvEventReader, bypassing the catalog, and expects
        // exactly one dividend event.
        DateTimeOffset Payable(ImportRequest request) => Assert.IsType<DividendEntitlement>(Assert.Single(CsvEventReader.Read(request.SourcePath, request))).PayableAtUtc;
        // 1704272400 is 86400 seconds after 1704186000, so the payable instant is one day after
        // 2024-01-02 09:00, at 2024-01-03 09:00.
        Assert.Equal(new DateTimeOffset(2024, 1, 3, 9, 0, 0, TimeSpan.Zero), Payable(Dividends("time,id,amount,payable\n1704186000,d1,0.5,1704272400\n", rule with { TextFormat = TimestampTextFormat.UnixSeconds })));
        // Under day-first order, 04/01/2024 means 4 January, not 1 April.
        Assert.Equal(new DateTimeOffset(2024, 1, 4, 9, 0, 0, TimeSpan.Zero), Payable(Dividends("time,id,amount,payable\n03/01/2024 09:00,d1,0.5,04/01/2024 09:00Z\n", new TimestampRule(TimestampMode.Utc) { TextFormat = TimestampTextFormat.DayMonthYear })));
    }

    [Fact]
    public async Task PreviewsSourceAndStoredHead()
    {
        var request = Bars(Write("es.csv", BarsCsv));
        // The preview is disposed before the same request is imported.
        using (var preview = await catalog.PreviewSourceAsync(request))
        {
            Assert.Equal(["time", "o", "h", "l", "c", "v"], preview.Columns);
            Assert.IsType<BarOpen>(preview.ReadSample(request, 1).Single());
        }
        var manifest = await catalog.ImportAsync(request);
        var head = await catalog.ReadHeadPreviewAsync(manifest.DatasetId);
        // Two bars produce four stored records; record 1 is the first bar's close, which follows
        // its open.
        Assert.Equal(4, head.Records.Length);
        Assert.Equal("barClose", head.Records[1].Fields["type"]);
    }

    [Fact]
    public async Task ExportsSourceAndDecodedCsv()
    {
        var gz = Path.Combine(root, "es.csv.gz");
        using (var output = new GZipStream(File.Create(gz), CompressionLevel.Optimal)) output.Write(Encoding.UTF8.GetBytes(BarsCsv));
        var manifest = await catalog.ImportAsync(Bars(gz, DataFormat.CsvGzip));
        // Without decoding, the export returns the original gzip bytes; with decodedCsv it returns
        // the decompressed text.
        await catalog.ExportSourceAsync(manifest.DatasetId, Path.Combine(root, "out.gz"));
        await catalog.ExportSourceAsync(manifest.DatasetId, Path.Combine(root, "out.csv"), decodedCsv: true);
        Assert.Equal(File.ReadAllBytes(gz), File.ReadAllBytes(Path.Combine(root, "out.gz")));
        Assert.Equal(BarsCsv, File.ReadAllText(Path.Combine(root, "out.csv")));
    }

    [Fact]
    public async Task VerifiedLeaseReadsImportedEventsAndCatchesTampering()
    {
        var path = Write("es.csv", BarsCsv);
        var manifest = await catalog.ImportAsync(Bars(path));
        // Events read under a verified lease must equal a direct decode of the source file.
        using (var lease = await catalog.AcquireVerifiedAsync(manifest.DatasetId))
            Assert.Equal(CsvEventReader.Read(path, Bars(path)).ToArray(), EventFiles.Read(lease.Dataset.Stream.Path).ToArray());
        // Stored events live at ws/datasets/<id>/events.ndjson.
        var events = Path.Combine(root, "ws", "datasets", manifest.DatasetId, "events.ndjson");
        // Flipping one bit near the end of the events file must make verification fail on the next
        // acquire.
        var bytes = File.ReadAllBytes(events); bytes[^3] ^= 1; File.WriteAllBytes(events, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.AcquireVerifiedAsync(manifest.DatasetId));
    }

    [Fact]
    public async Task CompactionKeepsDataAndReclaimFreesUnusedObjects()
    {
        var manifest = await ImportBars();
        var before = await ReadEvents(manifest.DatasetId);
        using (await catalog.AcquireVerifiedAsync(manifest.DatasetId))
            Assert.Equal("busy", (await catalog.CompactDatasetAsync(manifest.DatasetId)).Status);
        // Compacting with a null argument still compacts the one dataset, with no failures.
        var summary = await catalog.CompactStorageAsync(null);
        Assert.Equal((1L, 0L), (summary.Progress.Compacted, summary.Progress.Failed));
        Assert.Equal("already_compact", (await catalog.CompactDatasetAsync(manifest.DatasetId)).Status);
        Assert.Equal(before, await ReadEvents(manifest.DatasetId));
        // A verified lease can still be taken after compaction, and the export must still
        // reproduce the original source.
        using (await catalog.AcquireVerifiedAsync(manifest.DatasetId)) { }
        await catalog.ExportSourceAsync(manifest.DatasetId, Path.Combine(root, "back.csv"));
        Assert.Equal(BarsCsv, File.ReadAllText(Path.Combine(root, "back.csv")));
        // Nothing is reclaimable while the dataset is loaded; after it is unloaded and purged, one
        // storage object becomes free.
        Assert.Equal(0, (await catalog.ReclaimUnusedStorageObjectsAsync()).RemovedObjects);
        await catalog.UnloadAsync([manifest.DatasetId]);
        Assert.Equal("purged", (await catalog.DeleteUnloadedAsync([manifest.DatasetId])).Items.Single().Status);
        Assert.Equal(1, (await catalog.ReclaimUnusedStorageObjectsAsync()).RemovedObjects);
    }

    [Fact]
    public async Task RevisesMetadataAsNewDatasetAndUnloadsParent()
    {
        var manifest = await ImportBars();
        var info = await catalog.ReadMetadataEditInfoAsync(manifest.DatasetId);
        // FixedOffset with 60 reads the 09:00 bar times as one hour ahead of UTC, so the first
        // event moves to 08:00 UTC.
        var edit = new DatasetMetadataEdit(manifest.DatasetId, info.ManifestSha256, "ES corrected", "ESH4", "Test", new TimestampRule(TimestampMode.FixedOffset, null, 60));
        var preview = await catalog.PreviewMetadataRevisionAsync(edit);
        Assert.True(preview.ChangesEvents && preview.HasChanges);
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 8, 0, 0, TimeSpan.Zero), preview.FirstEvents[0].Timestamp);
        var result = await catalog.ReviseMetadataAsync(edit);
        // A revision creates a new dataset that records its parent, then unloads the parent.
        Assert.Equal(manifest.DatasetId, result.Dataset.Source.Revision!.ParentDatasetId);
        Assert.Equal("ESH4", Assert.Single(catalog.List()).Metadata.Instrument.Symbol);
        Assert.Equal(manifest.DatasetId, Assert.Single(catalog.ListUnloaded()).Manifest.DatasetId);
        // Applying the same edit a second time is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.ReviseMetadataAsync(edit));
    }

    [Fact]
    public async Task LifecycleUnloadRestoreProtectAndPurge()
    {
        var id = (await ImportBars()).DatasetId;
        Assert.Equal("unloaded", (await catalog.UnloadAsync([id])).Items.Single().Status);
        Assert.Empty(catalog.List());
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.AcquireVerifiedAsync(id));
        // A freshly unloaded dataset is not yet expired, so purge leaves it.
        Assert.Equal("not_expired", (await catalog.PurgeExpiredAsync()).Items.Single().Status);
        Assert.Equal("restored", (await catalog.RestoreAsync([id])).Items.Single().Status);
        Assert.Equal("protected", (await catalog.ProtectAsync([id])).Items.Single().Status);
        // Unloading a protected dataset is refused and reports protected.
        Assert.Equal("protected", (await catalog.UnloadAsync([id])).Items.Single().Status);
        var compaction = (await catalog.CompactStorageAsync(null)).Progress;
        // Compaction counts the protected dataset as protected, not as skipped.
        Assert.Equal((1L, 0L), (compaction.Protected, compaction.Skipped));
        // Changing one volume gives different content, so this is a separate dataset that can
        // expire on its own.
        var other = (await catalog.ImportAsync(Bars(Write("es2.csv", BarsCsv.Replace("10.5,100", "10.5,99"))))).DatasetId;
        await catalog.UnloadAsync([other]);
        // After 31 days the unloaded dataset counts as expired: it can no longer be restored, and
        // purge removes it.
        clock.Now = clock.Now.AddDays(31);
        Assert.Equal("expired", (await catalog.RestoreAsync([other])).Items.Single().Status);
        Assert.Contains((await catalog.PurgeExpiredAsync()).Items, x => x.DatasetId == other && x.Status == "purged");
        Assert.Empty(catalog.ListUnloaded());
        Assert.Equal(id, Assert.Single(catalog.List()).DatasetId);
    }

    [Fact]
    public async Task PermanentUnloadHidesDataAndCleanupRemovesIt()
    {
        var id = (await ImportBars()).DatasetId;
        // The dataset is compacted before it is permanently unloaded.
        await catalog.CompactDatasetAsync(id);
        Assert.Equal("marked", (await catalog.UnloadPermanentlyAsync([id])).Items.Single().Status);
        Assert.Empty(catalog.List());
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.AcquireVerifiedAsync(id));
        // Reclaim has nothing to report until cleanup has removed the marked copies.
        Assert.Null(await catalog.ReclaimPermanentUnloadObjectsAsync());
        var cleanup = await catalog.CleanupPermanentUnloadsAsync();
        Assert.Equal((1L, 0L), (cleanup.RemovedCopies, cleanup.PendingBatches));
        Assert.False(Directory.Exists(Path.Combine(root, "ws", "datasets", id)));
        Assert.Equal(1, (await catalog.ReclaimPermanentUnloadObjectsAsync())!.RemovedObjects);
        // Importing the same bars again after cleanup yields the same dataset id as before.
        Assert.Equal(id, (await ImportBars()).DatasetId);
        Assert.Single(catalog.List());
    }

    [Fact]
    public async Task ImportsPreparedJpxAuctionFile()
    {
        // The payload column holds JSON with its quotes doubled, as CSV quoting requires.
        var path = Write("7203.jpx.csv", "timestamp,jpxKind,symbol,payload\n" +
            "2024-01-04T08:00:00+09:00,session,7203,\"{\"\"sessionDate\"\":\"\"2024-01-04\"\",\"\"previousRawClose\"\":2500,\"\"smallTick\"\":false,\"\"eligible\"\":true,\"\"referenceEvidence\"\":\"\"test\"\"}\"\n" +
            "2024-01-04T08:00:01+09:00,market,7203,{}\n");
        // Preparation detects the JpxAuction kind from the file, and the session payload becomes
        // typed data.
        var manifest = await catalog.ImportAsync(await AutomaticCsvImport.PrepareAsync(path));
        Assert.Equal(DataKind.JpxAuction, manifest.Metadata.Kind);
        var events = await ReadEvents(manifest.DatasetId);
        Assert.Equal(2500m, Assert.IsType<JpxAuctionSession>(events[0]).Data.PreviousRawClose);
        Assert.IsType<JpxMarket>(events[1]);
        // With the symbol changed to 72030, preparation fails.
        File.WriteAllText(path, File.ReadAllText(path).Replace("7203", "72030"));
        await Assert.ThrowsAsync<InvalidDataException>(() => AutomaticCsvImport.PrepareAsync(path));
    }
}

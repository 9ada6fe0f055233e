/*
 * Drives StudioSession end to end, as the desktop builds it, over a temporary workspace, the
 * installed SDK toolchain and the real worker. Data enters through the bundled sample pack, CSV,
 * Parquet and DBN imports, or a provider download through an injected HTTP handler. Strategy
 * source is set and validated before any backtest, optimize or research run is accepted, and the
 * stored runs are read back and deleted through the same session. xUnit creates a new instance for
 * each test, so each test works in its own root, which Dispose deletes recursively.
 */
using System.Globalization;
using Parquet;
using Parquet.Schema;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.ProvidersServer;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Tests.Data;
using WelviTor.Tests.Execution;
using WelviTor.Workspace;

namespace WelviTor.Tests.Studio;

/// <summary>The desktop's jobs through StudioSession as the desktop builds it: installed SDK, real worker, temporary workspace.</summary>
public sealed class StudioSessionJobTests : IDisposable
{
    private static readonly DateTimeOffset Day = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A new temporary directory is made for each test instance and removed in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-studio-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Without a handler the session is built with its default transport; with one, provider
    /// downloads go through that handler.
    /// </summary>
    private StudioSession Session(HttpMessageHandler? downloads = null)
    {
        var options = new StudioOptions(Path.Combine(root, "ws"), InstalledSdk.Toolchain(), InstalledSdk.Worker);
        return downloads is null ? new StudioSession(options) : new StudioSession(options, null, downloads);
    }

    [Fact]
    public async Task SamplePackLandsInTheCatalogAndEverySampleStrategyCompiles()
    {
        var session = Session();
        // The result's dataset ids are used below to check protection, unloading and a repeated
        // install.
        var installed = await session.InstallEnhancedSamplesAsync();

        var datasets = session.GetDatasets();
        // Exactly four sample datasets, compared in stream-id order; the daily one holds 365 rows.
        Assert.Equal(["sample_v2_1m", "sample_v2_daily", "sample_v2_quotes", "sample_v2_trades"], datasets.Select(x => x.Metadata.StreamId).Order());
        Assert.All(datasets, x => Assert.True(SamplePack.IsBundledSample(x)));
        Assert.Equal(365, datasets.Single(x => x.Metadata.StreamId == "sample_v2_daily").Events.Rows);
        // Bundled samples are protected in metadata editing, and unloading one reports "protected"
        // instead of removing it.
        Assert.True((await session.ReadMetadataEditInfoAsync(installed.Datasets[0].DatasetId)).IsProtected);
        // Unloading a bundled sample protects it instead.
        Assert.Equal("protected", Assert.Single((await session.UnloadDatasetsAsync([installed.Datasets[0].DatasetId])).Items).Status);
        // Installing again keeps the same immutable datasets.
        Assert.Equal(installed.Datasets.Select(x => x.DatasetId), (await session.InstallEnhancedSamplesAsync()).Datasets.Select(x => x.DatasetId));

        // The session's own round-trip source, the observer template and every original sample.
        // Preparation must reach "ready" with no issues and register one execution strategy per
        // source.
        BundledStrategySource[] sources = [new("sample-round-trip", "Round trip", session.SourceText, session.LogicalName, session.StrategyType),
            new(TypedStrategyTemplates.ObserverId, TypedStrategyTemplates.ObserverName, TypedStrategyTemplates.ObserverSource, TypedStrategyTemplates.ObserverFileName, TypedStrategyTemplates.ObserverType),
            .. OriginalStrategySamples.All().Select(x => new BundledStrategySource(x.Id, x.Name, x.SourceText, x.LogicalName, x.StrategyType))];
        var prepared = await session.PrepareBundledStrategiesAsync(sources);
        Assert.True(prepared.State == "ready", string.Join("\n", prepared.Issues));
        Assert.Equal(sources.Length, session.GetExecutionStrategies().Length);
    }

    [Fact]
    public async Task ImportValidateRunAllThreeWorkflowsAndReadTheRunsBack()
    {
        var session = Session();
        string csv = Path.Combine(root, "demo.csv");
        // Ninety-six hourly trades priced 100 to 195, with invariant-culture "O" timestamps that
        // carry their own offset.
        File.WriteAllLines(csv, ["timestamp,price,volume", .. Enumerable.Range(0, 96).Select(i => string.Create(CultureInfo.InvariantCulture, $"{Day.AddHours(i):O},{100 + i},10"))]);
        var dataset = await session.ImportAsync(new ImportRequest(csv, DataFormat.Csv,
            new DatasetMetadata("DEMO trades", "demo", "Test", DataKind.Trade, new InstrumentConfig("DEMO", "USD", ExecutionFeedMode.Trade), PriceBasis.Raw),
            new CsvLayout(new() { ["timestamp"] = "timestamp", ["price"] = "price", ["volume"] = "volume" }, ',', new TimestampRule(TimestampMode.ExplicitOffset))));
        Assert.False(SamplePack.IsBundledSample(dataset));

        // The session's round-trip source under an unknown type: discovery adopts its one strategy.
        session.SetStrategy(session.SourceText, "DemoRoundTrip.cs", "Unknown.Type");
        // With discovery on, the unknown type name is replaced by the one strategy that the source
        // declares.
        var validation = await session.ValidateAsync(discoverStrategyType: true);
        Assert.True(validation.Inspection?.Status == "succeeded", session.Status);
        Assert.Equal("StudioExamples.RoundTrip", session.StrategyType);

        // Backtest requests carry no parameter domains. Optimize and research vary Quantity over
        // 1, 2 and 3, which is why optimize reports three trials. Symbol is fixed to DEMO in every
        // request.
        StudioRunRequest Request(WorkflowOperation operation, params FoldPlan[] folds) => new(operation, [dataset.DatasetId],
            new ReplayConfig("USD", 100_000m, [new InstrumentConfig("DEMO", "USD", ExecutionFeedMode.Trade)], 0m, MarginModel.ResearchLedger, LiquidityModel.Unbounded),
            new() { ["Symbol"] = "DEMO" }, operation == WorkflowOperation.Backtest ? [] : [new ParameterDomain("Quantity", ["1", "2", "3"])], new SearchOptions(), folds);
        var backtest = await session.RunAsync(Request(WorkflowOperation.Backtest));
        Assert.True(backtest.Status == "succeeded", backtest.Error);
        Assert.Equal(2, backtest.Backtest!.Response!.Result.Fills);
        var optimized = await session.RunAsync(Request(WorkflowOperation.Optimize));
        Assert.True(optimized.Status == "completed", optimized.Error);
        Assert.Equal(3, optimized.Search!.Trials.Length);
        TimeWindow Hours(int from, int to) => new(Day.AddHours(from), Day.AddHours(to));
        // One fold whose three consecutive windows cover hours 0 to 24, 24 to 48 and 48 to 96.
        var research = await session.RunAsync(Request(WorkflowOperation.Research, new FoldPlan("f1", Hours(0, 24), Hours(24, 48), Hours(48, 96))));
        Assert.True(research.Status == "completed", research.Error);

        // All three workflows are stored as runs.
        Assert.Equal(3, session.GetRuns().Length);
        Assert.Equal(WorkflowOperation.Research, session.ReadVerifiedRun(research.RunId).Request.Operation);
        // The backtest id is passed twice, yet only three deletions are counted, so a duplicate id
        // counts once.
        Assert.Equal(3, (await session.DeleteRunsAsync([.. session.ListRunIds(), backtest.RunId])).Deleted);
        Assert.Empty(session.GetRuns());
    }

    [Fact]
    public async Task ParquetAndDbnFilesImportTogetherInOneBatch()
    {
        // A UTC-adjusted timestamp becomes ISO text ending in Z; symbol and currency columns settle the instrument.
        var fields = new DataField[] { new DateTimeDataField("timestamp", DateTimeFormat.Timestamp, isAdjustedToUTC: true, unit: DateTimeTimeUnit.Micros),
            new DataField<double>("price"), new DataField<long>("volume"), new DataField<string>("symbol"), new DataField<string>("currency") };
        // Three MSFT rows one minute apart, with every column written in a single row group.
        string parquet = Path.Combine(root, "msft-trades.parquet");
        await using (var stream = File.Create(parquet))
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(fields), stream))
        using (var group = writer.CreateRowGroup())
        {
            await group.WriteAsync<DateTime>(fields[0], Enumerable.Range(0, 3).Select(i => Day.UtcDateTime.AddMinutes(i)).ToArray());
            await group.WriteAsync<double>(fields[1], new[] { 410.5, 410.75, 411 });
            await group.WriteAsync<long>(fields[2], new long[] { 5, 7, 9 });
            await group.WriteAsync(fields[3], new[] { "MSFT", "MSFT", "MSFT" });
            await group.WriteAsync(fields[4], new[] { "USD", "USD", "USD" });
        }

        var session = Session();
        // The Parquet file and a DBN file from DbnImportTests go in one call, and the items come
        // back in input order with one dataset each.
        var result = await session.ImportFilesAsync([parquet, DbnImportTests.WriteTrades(root)], ImportReader.Options());

        Assert.All(result.Items, x => Assert.True(x.Status == "Imported", x.Status + ": " + x.Details));
        Assert.Equal([("MSFT", DataKind.Trade, 3L), ("AAPL", DataKind.Trade, 3L)],
            result.Items.Select(x => Assert.Single(x.Datasets)).Select(x => (x.Metadata.Instrument.Symbol, x.Metadata.Kind, x.Events.Rows)));
        // The DBN trades are those of AAPL's instrument id, at their receive timestamps (ts_event + 1,234 ns, floored to 100 ns ticks).
        var dbn = result.Items[1].Datasets[0];
        // The conversion records instrument id 42 and ts_recv as the timestamp source.
        Assert.Equal((42u, "ts_recv"), (dbn.Source.Conversion!.DbnInstrumentId, dbn.Source.Conversion.TimestampSource));
        // The lease is disposed at the end of the test, and its dataset's event file is read
        // directly. The expected timestamps are Received for indexes 0, 1 and 3.
        using var lease = await session.Catalog.AcquireForReplayAsync(dbn.DatasetId);
        Assert.Equal([DbnImportTests.Received(0), DbnImportTests.Received(1), DbnImportTests.Received(3)],
            EventFiles.Read(lease.Dataset.Stream.Path).Select(x => x.Timestamp));
    }

    [Fact]
    public async Task ValidationThatFindsNoStrategyLeavesNothingToRun()
    {
        var session = Session();
        // This source declares a class but no strategy, so discovery throws, no artifact is kept,
        // and a later run throws as well.
        session.SetStrategy("namespace X; public sealed class Nothing { }", "Nothing.cs", "X.Nothing");
        Assert.StartsWith("No public, concrete strategy", (await Assert.ThrowsAsync<InvalidOperationException>(() => session.ValidateAsync(discoverStrategyType: true))).Message);
        Assert.Null(session.ValidatedArtifact);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.RunAsync(new(WorkflowOperation.Backtest, [],
            new ReplayConfig("USD", 1m, []), [], [], new SearchOptions(), [])));
    }

    [Fact]
    public async Task JQuantsDailyBarsDownloadThroughTheInjectedTransport()
    {
        // The provider-data directory holds one daily-bar response, and the session's handler is
        // built over it with a key.
        string data = Path.Combine(root, "provider-data", "jquants");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "equities_bars_daily.json"),
            """[{"Date":"2024-01-04","Code":"72030","O":2500,"H":2550,"L":2490,"C":2530,"Vo":1000,"Va":2520000}]""");
        var session = Session(new ProviderStandIn(Path.Combine(root, "provider-data"), "studio-key"));

        // The downloaded dataset must be the session's only dataset.
        var result = await session.DownloadJQuantsAsync(new("7203", new(2024, 1, 1), new(2024, 1, 31), PriceBasis.Raw, true, true), "studio-key");

        Assert.True(session.UsesInjectedProviderTransport);
        Assert.Equal(result.Dataset!.DatasetId, Assert.Single(session.GetDatasets()).DatasetId);
        // A refused key fails the operation and frees the session for the next one.
        await Assert.ThrowsAsync<JQuantsDownloadException>(() => session.DownloadJQuantsAsync(new("7203", new(2024, 1, 1), new(2024, 1, 31), PriceBasis.Raw, true, true), "wrong-key"));
        // A failed download leaves the session not busy.
        Assert.False(session.IsBusy);
    }

    [Fact]
    public async Task ExecutionTabConnectsThroughTheBrokerSeamAndItsJournalIsInspected()
    {
        var session = Session();
        var clock = new TestClock(new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero), 1000);
        var gateway = new IbkrGateway(clock);
        // The execution session is disposed before the second tab's scope check. While it is open,
        // the tab-1 journal records the connected account.
        await using (var execution = session.CreateExecutionSession(gateway.Broker(), clock, journalScopeId: "tab-1", storageAvailable: true))
        {
            await execution.ConnectAsync(IbkrGateway.Connection, "");
            Assert.Equal(IbkrGateway.Account, session.GetExecutionJournalRecovery("tab-1").Connection.AccountKey);
        }
        // Another tab may open the same account while the first holds no unresolved command.
        session.EnsureExecutionAccountScopeAvailable(IbkrGateway.Connection, "tab-2");
        // A journal scope id containing a parent-directory path is rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => session.GetExecutionJournalRecovery("../outside"));
    }
}

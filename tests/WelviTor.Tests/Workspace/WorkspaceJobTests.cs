/*
 * Runs WorkspaceService workflows over a temporary workspace whose catalog holds two imported CSV
 * datasets of hourly AAA trades. The strategy is compiled once and shared through a lazy task, and
 * runs go through WorkerResearchExecutor to the real worker. Request builds each workflow's
 * request, adding Qty and Skip domains only when the operation is not a backtest. Stored runs are
 * read back with verification, and a tampered run file makes reading fail. A quote-executed
 * instrument is refused before any run is stored.
 */
using System.Globalization;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Tests.Workspace;

/// <summary>Workflows through WorkspaceService over catalog datasets, a compiled strategy and the real worker.</summary>
public sealed class WorkspaceJobTests
{
    private static readonly DateTimeOffset Day = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Compiled once per test process and awaited by every Request call.
    /// </summary>
    private static readonly Lazy<Task<CompiledStrategy>> Compiled = new(() => InstalledSdk.CompileAsync(InstalledSdk.Buy, "Buy.cs"));

    /// <summary>A workspace whose catalog holds two files of hourly AAA trades, two days each, a unit dearer each hour.</summary>
    private static async Task<(WorkspaceService Service, string Root, string[] Ids)> WorkspaceAsync()
    {
        string root = Directory.CreateTempSubdirectory("welvitor-workspace-").FullName;
        // Worker directories live under the workspace root.
        var service = new WorkspaceService(root, new WorkerResearchExecutor(new WorkerClient(InstalledSdk.Dotnet, InstalledSdk.Worker, Path.Combine(root, "workers"))));
        var ids = new string[2];
        for (int part = 0; part < 2; part++)
        {
            string path = Path.Combine(root, $"trades-{part}.csv");
            // Part 0 covers hours 0 to 47 and part 1 hours 48 to 95, priced 100 plus the hour
            // index, so together they form 96 consecutive hours.
            File.WriteAllLines(path, ["timestamp,price,volume", .. Enumerable.Range(48 * part, 48).Select(i =>
                string.Create(CultureInfo.InvariantCulture, $"{Day.AddHours(i):O},{100 + i},10"))]);
            ids[part] = (await service.Catalog.ImportAsync(new ImportRequest(path, DataFormat.Csv,
                new DatasetMetadata($"AAA {part}", $"aaa-{part}", "Test", DataKind.Trade, new InstrumentConfig("AAA", "USD", ExecutionFeedMode.Trade), PriceBasis.Raw),
                new CsvLayout(new() { ["timestamp"] = "timestamp", ["price"] = "price", ["volume"] = "volume" }, ',', new TimestampRule(TimestampMode.ExplicitOffset))),
                CancellationToken.None)).DatasetId;
        }
        return (service, root, ids);
    }

    private static async Task<WorkspaceRequest> Request(WorkflowOperation operation, string[] ids, params FoldPlan[] folds) => new(operation, await Compiled.Value, "Buy",
        new Dictionary<string, string>(), ids,
        new ReplayConfig("USD", 100_000m, [new InstrumentConfig("AAA", "USD", ExecutionFeedMode.Trade)], 0m, MarginModel.ResearchLedger, LiquidityModel.Unbounded),
        operation == WorkflowOperation.Backtest ? [] : [new ParameterDomain("Qty", ["1", "2", "3"]), new ParameterDomain("Skip", ["0", "5"])],
        new SearchOptions(), folds);

    [Fact]
    public async Task BacktestIsStoredVerifiedListedAndDeleted()
    {
        var (service, root, ids) = await WorkspaceAsync();
        var outcome = await service.RunAsync(await Request(WorkflowOperation.Backtest, ids));
        Assert.True(outcome.Status == "succeeded", outcome.Error);
        // Events from both datasets, 96 in all, are replayed, and there is one fill.
        Assert.Equal(96, outcome.Backtest!.Response!.Result.EventsProcessed);
        Assert.Equal(1, outcome.Backtest.Response.Result.Fills);

        var receipt = Assert.Single(service.ListRuns());
        Assert.Equal(outcome.RunId, receipt.RunId);
        var verified = service.ReadVerifiedRun(outcome.RunId);
        Assert.Equal((receipt, WorkflowOperation.Backtest), (verified.Receipt, verified.Request.Operation));
        Assert.Equal(ids.Order(StringComparer.Ordinal), verified.Outcome.Datasets.Select(d => d.DatasetId).Order(StringComparer.Ordinal));
        // Verification of untouched run evidence returns a count greater than zero.
        Assert.True(service.VerifyUnchangedRunEvidence(receipt) > 0);

        // Appending one space to outcome.json makes both ReadRun and evidence verification throw
        // InvalidDataException.
        File.AppendAllText(Path.Combine(root, "runs", outcome.RunId, "outcome.json"), " ");
        Assert.Throws<InvalidDataException>(() => service.ReadRun(outcome.RunId));
        Assert.Throws<InvalidDataException>(() => service.VerifyUnchangedRunEvidence(receipt));

        // DeleteRun returns true once and false once the run is gone.
        Assert.True(service.DeleteRun(outcome.RunId));
        Assert.Empty(service.ListRunIds());
        Assert.False(service.DeleteRun(outcome.RunId));
    }

    [Fact]
    public async Task OptimizeAndResearchRunOverCatalogDatasets()
    {
        var (service, _, ids) = await WorkspaceAsync();
        var trials = 0;
        // Progress can arrive from concurrent trials, hence the interlocked count of succeeded
        // ones.
        service.SearchTrialProgress += value => { if (value.Status == "succeeded") Interlocked.Increment(ref trials); };
        var optimized = await service.RunAsync(await Request(WorkflowOperation.Optimize, ids));
        Assert.True(optimized.Status == "completed", optimized.Error);
        Assert.Equal((6, 6), (optimized.Search!.Trials.Length, trials));
        // The best candidate is Qty 3 with Skip 0.
        Assert.Equal(("3", "0"), (optimized.Search.Best!.Candidate.Parameters["Qty"], optimized.Search.Best.Candidate.Parameters["Skip"]));

        TimeWindow Hours(int from, int to) => new(Day.AddHours(from), Day.AddHours(to));
        // Each fold has three consecutive windows; f2 starts 12 hours after f1, and its last
        // window runs to hour 96.
        var research = await service.RunAsync(await Request(WorkflowOperation.Research, ids,
            new FoldPlan("f1", Hours(0, 24), Hours(24, 48), Hours(48, 60)), new FoldPlan("f2", Hours(12, 36), Hours(36, 60), Hours(60, 96))));
        Assert.True(research.Status == "completed", research.Error);
        Assert.Equal(2, research.Research!.Folds.Length);
        Assert.True(research.Research.IndependentOutOfSampleNetProfit > 0m);
        Assert.Equal(2, service.ListRuns().Length);
        Assert.Equal(research.RequestSha256, service.ReadRun(research.RunId).RequestSha256);
    }

    [Fact]
    public async Task RejectsTradeDataForAQuoteExecutedInstrumentBeforeAnyRun()
    {
        var (service, _, ids) = await WorkspaceAsync();
        var request = await Request(WorkflowOperation.Backtest, ids);
        // Only the execution feed mode changes, to Quote; the trade datasets then have no
        // compatible feed, and the request throws ArgumentException before any run is stored.
        request = request with { Configuration = request.Configuration with { Instruments = [new InstrumentConfig("AAA", "USD", ExecutionFeedMode.Quote)] } };
        Assert.Contains("No compatible executable feed", (await Assert.ThrowsAsync<ArgumentException>(() => service.RunAsync(request))).Message);
        Assert.Empty(service.ListRuns());
    }
}

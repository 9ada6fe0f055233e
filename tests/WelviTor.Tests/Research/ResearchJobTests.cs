/*
 * Runs grid, genetic and walk-forward research through real worker processes over one compiled Buy
 * strategy and one trade file. The compile and the data are prepared once and shared by every test
 * through a lazy task. Setup builds a six-candidate request (Qty 1 to 3 by Skip 0 or 5) and a
 * WorkerResearchExecutor whose workers live under the shared root. Prices rise every hour, so
 * earlier and larger buys earn more, which sets the expected winners.
 */
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Research;

/// <summary>Grid, genetic and walk-forward jobs through WorkerResearchExecutor, a compiled strategy and the real worker.</summary>
public sealed class ResearchJobTests
{
    private static readonly DateTimeOffset Day = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Lazy runs PrepareAsync once, and tests running at the same time await the same task.
    /// </summary>
    private static readonly Lazy<Task<(CompiledStrategy Artifact, string Root, StreamFile Trades)>> Prepared = new(PrepareAsync);

    private static async Task<(CompiledStrategy, string, StreamFile)> PrepareAsync()
    {
        string root = Directory.CreateTempSubdirectory("welvitor-research-").FullName;
        var artifact = await InstalledSdk.CompileAsync(InstalledSdk.Buy, "Buy.cs");
        // One trade an hour for four days, each a unit dearer than the last.
        string path = Path.Combine(root, "trades.ndjson");
        // 96 hourly trades cover four days; trade i has id i, price 100 + i and size 10, and Write
        // returns the file's hash for the StreamFile.
        string sha = EventFiles.Write(path, Enumerable.Range(0, 96).Select(i => new Trade(Day.AddHours(i), "AAA", i, 100m + i, 10m)));
        return (artifact, root, new StreamFile("trades", path, sha));
    }

    private static async Task<(SearchRequest Request, WorkerResearchExecutor Executor, string Work)> Setup(SearchOptions options)
    {
        var (artifact, root, trades) = await Prepared.Value;
        // Qty 1 to 3 by Skip 0 or 5 gives six candidates.
        var request = new SearchRequest(artifact, "Buy", new Dictionary<string, string>(),
            [new ParameterDomain("Qty", ["1", "2", "3"]), new ParameterDomain("Skip", ["0", "5"])],
            new ReplayConfig("USD", 100_000m, [new InstrumentConfig("AAA", "USD", ExecutionFeedMode.Trade, Accounting: InstrumentAccounting.CashEquity)],
                0m, MarginModel.ResearchLedger, LiquidityModel.Unbounded), [trades], options);
        // Worker processes use the installed dotnet and the worker built beside the tests, with
        // their folders under the shared root.
        return (request, new WorkerResearchExecutor(new WorkerClient(InstalledSdk.Dotnet, InstalledSdk.Worker, Path.Combine(root, "workers"))),
            Path.Combine(root, "work"));
    }

    [Fact]
    public async Task GridOptimisationScoresEveryTrialAndPicksTheBest()
    {
        var (request, executor, work) = await Setup(new SearchOptions());
        var result = await new SearchCoordinator(executor, work).RunAsync(request);
        Assert.True(result.Status == "completed", result.Error);
        Assert.Equal(6, result.Trials.Length);
        Assert.All(result.Trials, trial => Assert.NotNull(trial.Score));
        Assert.Equal(result.Trials.Max(trial => trial.Score), result.Best!.Score);
        // Qty 3 with Skip 0 buys the most shares at the first and cheapest trade (price 100); Skip
        // 5 buys later at 105, so it ranks below.
        Assert.Equal(("3", "0"), (result.Best.Candidate.Parameters["Qty"], result.Best.Candidate.Parameters["Skip"]));
    }

    [Fact]
    public async Task GeneticOptimisationWithASeedRepeatsItself()
    {
        // A fixed seed must make both runs pick the same candidates, generation bests and search
        // hash.
        var (request, executor, work) = await Setup(new SearchOptions(SearchMethod.Genetic, Seed: 3, PopulationSize: 3, Generations: 2));
        var first = await new SearchCoordinator(executor, work).RunAsync(request);
        var second = await new SearchCoordinator(executor, work).RunAsync(request);
        Assert.True(first.Status == "completed", first.Error);
        Assert.Equal(first.Trials.Select(t => (t.Candidate.CandidateId, t.Score)), second.Trials.Select(t => (t.Candidate.CandidateId, t.Score)));
        Assert.Equal(first.Generations.Select(g => g.BestCandidateId), second.Generations.Select(g => g.BestCandidateId));
        Assert.Equal(first.SearchSha256, second.SearchSha256);
    }

    [Fact]
    public async Task WalkForwardResearchSelectsPerFoldAndSumsOutOfSampleProfit()
    {
        var (request, executor, work) = await Setup(new SearchOptions());
        // Hours maps hour offsets from Day onto time windows.
        TimeWindow Hours(int from, int to) => new(Day.AddHours(from), Day.AddHours(to));
        var result = await new ResearchCoordinator(executor, work).RunAsync(new ResearchRequest(request,
            [new FoldPlan("f1", Hours(0, 24), Hours(24, 48), Hours(48, 60)), new FoldPlan("f2", Hours(12, 36), Hours(36, 60), Hours(60, 96))]));
        Assert.True(result.Status == "completed", result.Error);
        Assert.All(result.Folds, fold => Assert.Equal(("completed", "succeeded"), (fold.Status, fold.OutOfSample!.Status)));
        Assert.All(result.Folds, fold => Assert.Equal(fold.Selected!.Candidate.CandidateId, fold.OutOfSample!.Candidate.CandidateId));
        // The total must equal the sum of the fold scores, and rising prices make it positive.
        Assert.Equal(result.Folds.Sum(fold => fold.OutOfSample!.Score!.Value), result.IndependentOutOfSampleNetProfit);
        Assert.True(result.IndependentOutOfSampleNetProfit > 0m);
    }
}

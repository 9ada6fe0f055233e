/*
 * Tests SearchCoordinator's rules with an executor that computes each trial's outcome from its
 * parameters instead of running a worker. Search builds two integer parameters A (1 to values) and
 * B (0 to values - 1), a matching prepared space and a coordinator, then calls RunPreparedAsync.
 * Equity answers become scores as net profit over the 1000 starting cash, while Outcome can also
 * return crashes, validation rejections or results without a replay. A hanging executor lets the
 * deadline and cancellation tests observe trials still running.
 */
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Research;

/// <summary>Coordinator rules (budget, failures, skips, deadlines, ranking) over computed worker outcomes.</summary>
public sealed class SearchCoordinatorTests
{
    /// <summary>
    /// 64 characters, the shape of a SHA-256 hex digest, used for every hash field.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    /// <summary>
    /// Starting cash 1000 sets the baseline: equity 1003 scores 3.
    /// </summary>
    private static readonly ReplayConfig Config = new("USD", 1000m,
        [new InstrumentConfig("AAA", "USD", ExecutionFeedMode.Trade, Accounting: InstrumentAccounting.CashEquity)],
        0m, MarginModel.ResearchLedger, LiquidityModel.Unbounded);

    /// <summary>Answers each replay from its parameters: an equity, or a whole outcome.</summary>
    private sealed class ComputedExecutor(Func<IReadOnlyDictionary<string, string>, WorkerOutcome> answer, bool hang = false) : IResearchExecutor
    {
        public Task<WorkerOutcome> InspectAsync(CompiledStrategy artifact, string strategyType, IReadOnlyDictionary<string, string> parameters, TimeSpan timeout, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
        public async Task<WorkerOutcome> RunAsync(CompiledStrategy artifact, ReplayJob job, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Waiting on the token keeps the trial running until the deadline or caller cancels
            // it.
            if (hang) await Task.Delay(Timeout.Infinite, cancellationToken);
            return answer(job.Parameters);
        }
    }

    /// <summary>
    /// With no equity the response has no replay result, which the scoring test uses for a success
    /// that cannot be scored.
    /// </summary>
    private static WorkerOutcome Outcome(string status, string stage, string? error, decimal? equity) => new(status,
        new WorkerResponse(1, status, stage, error!, [], [], null!, equity is { } value
            ? new ReplayResult(1, 0, null, null, new PortfolioSnapshot("USD", value, 0m, 0m, 0m, value, []), []) : null!, null!, null!, 1),
        "", "", false, 1, 1, true);

    private static WorkerOutcome Equity(decimal value) => Outcome("succeeded", "replay", null, value);
    private static int A(IReadOnlyDictionary<string, string> p) => int.Parse(p["A"]);
    private static int B(IReadOnlyDictionary<string, string> p) => int.Parse(p["B"]);

    private static async Task<SearchResult> Search(SearchOptions options, Func<IReadOnlyDictionary<string, string>, WorkerOutcome> answer,
        int values = 3, bool hang = false, Action<SearchTrialProgress>? progress = null, CancellationToken token = default)
    {
        // With values 3, A is 1 to 3 and B is 0 to 2, nine candidates.
        ParameterDomain[] domains = [new("A", [.. Enumerable.Range(1, values).Select(v => v.ToString())]),
            new("B", [.. Enumerable.Range(0, values).Select(v => v.ToString())])];
        var request = new SearchRequest(new CompiledStrategy("/tmp/research/Strategy.dll", Hash, Hash, "S.cs",
                new ToolchainIdentity("10.0.100", Hash, Hash, Hash, Hash)), "S", new Dictionary<string, string>(), domains, Config,
            [new StreamFile("s", "/tmp/research/s.ndjson", Hash) { ImportedEvidence = new ReplayDataEvidence(Hash, 1, 1, 1) }], options);
        var space = new ParameterSpace([new("A", ParameterKind.Int32, "1"), new("B", ParameterKind.Int32, "0")],
            new Dictionary<string, string>(), domains);
        var coordinator = new SearchCoordinator(new ComputedExecutor(answer, hang), "/tmp/research");
        if (progress is not null) coordinator.TrialProgress += progress;
        return await coordinator.RunPreparedAsync(request, space, token);
    }

    [Fact]
    public async Task GridScoresEveryCandidateAndRanksByNetProfit()
    {
        var terminal = new List<SearchTrialProgress>();
        // Equity 1000 + A - 0.5B peaks at A = 3, B = 0, scoring 3.
        var result = await Search(new SearchOptions(), p => Equity(1000m + A(p) - B(p) * 0.5m),
            progress: value => { if (value.Status == "succeeded") lock (terminal) terminal.Add(value); });
        Assert.Equal("completed", result.Status);
        Assert.Equal(9, result.Trials.Length);
        Assert.All(result.Trials, trial => Assert.NotNull(trial.Score));
        // c000006 is index 6; with A outer, (A - 1) * 3 + B = 6 gives A = 3, B = 0.
        Assert.Equal(("c000006", 3m), (result.Best!.Candidate.CandidateId, result.Best.Score!.Value));
        Assert.Equal(9, terminal.Count);
        Assert.Empty(result.Generations);
    }

    [Fact]
    public async Task GeneticIsReproducibleAndKeepsTheBestParent()
    {
        var options = new SearchOptions(SearchMethod.Genetic, Seed: 7, PopulationSize: 4, Generations: 5, MutationPercent: 30);
        // The score peaks at A = 7, B = 2 in a 10 by 10 space.
        WorkerOutcome Answer(IReadOnlyDictionary<string, string> p) => Equity(1000m - Math.Abs(A(p) - 7) - Math.Abs(B(p) - 2));
        var first = await Search(options, Answer, values: 10);
        var second = await Search(options, Answer, values: 10);
        Assert.Equal("completed", first.Status);
        Assert.Equal(first.Trials.Select(t => t.Candidate.CandidateId), second.Trials.Select(t => t.Candidate.CandidateId));
        Assert.Equal(first.Generations.Select(g => g.BestCandidateId), second.Generations.Select(g => g.BestCandidateId));
        Assert.Equal(5, first.Generations.Length);
        var scores = first.Trials.ToDictionary(t => t.Candidate.CandidateId, t => t.Score!.Value);
        var best = first.Generations.Select(g => scores[g.BestCandidateId]).ToArray();
        // Generation bests never fall, so the best parent carries over.
        Assert.Equal(best.Order(), best);
        Assert.Equal(best[^1], first.Best!.Score);
    }

    [Fact]
    public async Task GeneticStopsAtTheEvaluationBudget()
    {
        // A budget of 5 evaluations ends the search before the first population of 8 is complete,
        // so one generation is recorded.
        var result = await Search(new SearchOptions(SearchMethod.Genetic, MaximumEvaluations: 5, PopulationSize: 8),
            p => Equity(1000m + A(p)), values: 10);
        Assert.Equal(("completed", 5, true), (result.Status, result.Trials.Length, result.BudgetExhausted));
        Assert.Single(result.Generations);
    }

    [Fact]
    public async Task FailedCandidateStopsTheSearchUnlessContinueOnFailure()
    {
        WorkerOutcome Answer(IReadOnlyDictionary<string, string> p) =>
            A(p) == 2 ? Outcome("worker_crashed", "replay", "boom", null) : Equity(1000m + A(p) + B(p));
        // One trial at a time makes the order fixed: A = 1 with B = 0, 1, 2, then A = 2, B = 0
        // crashes, giving four trials.
        var stopped = await Search(new SearchOptions(MaximumConcurrency: 1), Answer);
        Assert.Equal("failed", stopped.Status);
        Assert.Equal(4, stopped.Trials.Length);
        Assert.StartsWith("Search stopped after a failed candidate", stopped.Error);
        var continued = await Search(new SearchOptions(MaximumConcurrency: 1, ContinueOnFailure: true), Answer);
        Assert.Equal(("completed_with_failures", 9), (continued.Status, continued.Trials.Length));
        Assert.Equal(3, continued.Trials.Count(t => t.Status == "worker_crashed"));
        // Crashes remove A = 2; the best is A = 3, B = 2, equity 1005, score 5.
        Assert.Equal(5m, continued.Best!.Score);
    }

    [Fact]
    public async Task RejectedCandidatesAreSkippedAndAllSkippedFails()
    {
        var rejected = Outcome("validation_error", "candidate-parameters", "B must be below 2.", null);
        // B = 2 is rejected for each A, three skips that still let the search complete.
        var some = await Search(new SearchOptions(), p => B(p) >= 2 ? rejected : Equity(1000m + A(p)));
        Assert.Equal("completed", some.Status);
        Assert.Equal(3, some.Trials.Count(t => t is { Status: "skipped_invalid", Score: null }));
        Assert.StartsWith("Skipped 3 invalid candidate attempt(s).", some.Error);
        var all = await Search(new SearchOptions(), _ => rejected);
        Assert.Equal("failed", all.Status);
        Assert.Null(all.Best);
        Assert.StartsWith("Skipped 9", all.Error);
    }

    [Fact]
    public async Task OverallDeadlineTimesOutAndCallerCancels()
    {
        // Every trial hangs, so the 200 ms overall limit ends the search and marks each trial
        // cancelled.
        var timedOut = await Search(new SearchOptions(OverallTimeoutMilliseconds: 200), p => Equity(1m), hang: true);
        Assert.Equal("timed_out", timedOut.Status);
        Assert.All(timedOut.Trials, trial => Assert.Equal("cancelled", trial.Status));
        using var cancel = new CancellationTokenSource(200);
        // Cancellation from the caller's token reports cancelled, not timed_out.
        var cancelled = await Search(new SearchOptions(), p => Equity(1m), hang: true, token: cancel.Token);
        Assert.Equal("cancelled", cancelled.Status);
    }

    [Fact]
    public void TrialScoresExactNetProfitAndRejectsUnscorableSuccess()
    {
        var candidate = new Candidate(0, "c000000", []);
        // 1000.25 minus the 1000 starting cash gives exactly 0.25.
        Assert.Equal(0.25m, ResearchProtocol.Trial(candidate, Equity(1000.25m), Config).Score);
        var empty = ResearchProtocol.Trial(candidate, Outcome("succeeded", "replay", null, null), Config);
        Assert.Equal(("failed", "research_result"), (empty.Status, empty.Outcome.Response!.Stage));
        // decimal.MinValue minus 1000 overflows decimal, so the trial fails with no score.
        var overflow = ResearchProtocol.Trial(candidate, Equity(decimal.MinValue), Config);
        Assert.Equal(("failed", null), (overflow.Status, overflow.Score));
    }
}

/*
 * Immutable records describe a parameter search's trials, its per-generation candidate lists and
 * its overall result, plus fold plans of time windows that are bundled with a search into one
 * research request.
 */
using WelviTor.Strategies;

namespace WelviTor.Research;

public sealed record TrialRecord(Candidate Candidate, string Status, decimal? Score, StrategyHost.WorkerOutcome Outcome);

public sealed record GenerationRecord(int Generation, string[] CandidateIds, string BestCandidateId);

public sealed record SearchResult(string Status, string SearchSha256, StrategyParameter[] Schema,
    TrialRecord[] Trials, GenerationRecord[] Generations, TrialRecord? Best, bool BudgetExhausted, string? Error);

public sealed record TimeWindow(DateTimeOffset Start, DateTimeOffset End);

/// <summary>
/// Each fold names three windows, one each for training, validation and out-of-sample use.
/// </summary>
public sealed record FoldPlan(string Id, TimeWindow Train, TimeWindow Validation, TimeWindow OutOfSample);

public sealed record ResearchRequest(
    SearchRequest Search,
    FoldPlan[] Folds,
    int ValidationShortlist = 2,
    int OverallTimeoutMilliseconds = -1);

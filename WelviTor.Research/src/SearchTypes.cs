using System.Runtime.CompilerServices;
using WelviTor.StrategyHost;

namespace WelviTor.Research;

/// <summary>Presentation classifier for candidates the worker <i>honestly rejected</i> at its own boundary:
/// a published <c>validation_error</c> at <c>candidate-parameters</c>/<c>parameters</c> with no result, no
/// summary and a non-empty error — the worker's verdict that this candidate cannot run — as opposed to
/// any other failed or incomplete outcome. Such trials are marked <c>skipped_invalid</c> and carry no score;
/// reports present them as skips rather than alarm.
/// Classification is deliberately strict: a stageless envelope or one with result/summary bytes does not count.</summary>
public static class CandidateSkips
{
    public const string Status = "skipped_invalid";
    /// <summary>
    /// Every field must match; a skipped_invalid status alone, or a response carrying a result,
    /// summary or empty error, is not a skip.
    /// </summary>
    public static bool IsSkipped(TrialRecord trial) =>
        trial is { Status: "skipped_invalid", Score: null } &&
        trial.Outcome is { Status: "validation_error", ProcessExited: true } outcome &&
        outcome.Response is { SchemaVersion: 1, Status: "validation_error"
            } response && (response.Stage is "candidate-parameters" or "parameters") &&
        response.Result is null && response.Summary is null &&
        !string.IsNullOrEmpty(response.Error);
    /// <summary>
    /// An empty collection returns false, so "all skipped" never holds vacuously and an empty
    /// search is not reported as a clean skip.
    /// </summary>
    public static bool AllSkipped(IReadOnlyCollection<TrialRecord> trials) =>
        trials.Count > 0 && trials.All(IsSkipped);
    /// <summary>Human-readable summary of skipped trials, e.g.
    /// <c>Skipped 212 invalid candidate attempt(s). 212 × ReturnPeriodNanoseconds must be greater than
    /// zero.</c>. Empty when no trial was skipped; grouped by reason and bounded to the three most
    /// frequent reasons, each cut to 200 characters.</summary>
    public static string Summary(IEnumerable<TrialRecord> trials)
    {
        TrialRecord[] skipped = [.. trials.Where(IsSkipped)];
        if (skipped.Length == 0) return "";
        // The null-forgiving operators hold because IsSkipped already proved Outcome, Response and
        // a non-empty Error exist.
        var reasons = skipped.GroupBy(t => t.Outcome!.Response!.Error!, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToArray();
        // With five distinct reasons, three are listed and the tail reads "2 more reason(s) in
        // Search trials."
        return $"Skipped {skipped.Length:N0} invalid candidate attempt(s). " +
            string.Join("; ", reasons.Take(3).Select(g => $"{g.Count():N0} × {Short(g.Key)}")) +
            (reasons.Length > 3 ? $"; {reasons.Length - 3:N0} more reason(s) in Search trials." : "");
    }
    /// <summary>
    /// A 250-character reason keeps its first 200 characters plus an ellipsis, 201 in all.
    /// </summary>
    private static string Short(string reason) => reason.Length <= 200 ? reason : reason[..200] + "…";
}

public sealed record ParameterDomain(string Name, string[] Values);

public sealed record SearchOptions(
    SearchMethod Method = SearchMethod.Grid,
    int MaximumEvaluations = 1_000,
    int MaximumConcurrency = 2,
    int TrialTimeoutMilliseconds = -1,
    int OverallTimeoutMilliseconds = -1,
    bool ContinueOnFailure = false,
    ulong Seed = 1,
    int PopulationSize = 8,
    int Generations = 4,
    int MutationPercent = 20);

public sealed record SearchRequest(
    CompiledStrategy Artifact,
    string StrategyType,
    IReadOnlyDictionary<string, string> FixedParameters,
    ParameterDomain[] Domains,
    ReplayConfig Configuration,
    StreamFile[] Streams,
    SearchOptions Options);

public sealed record Candidate(int Ordinal, string CandidateId, Dictionary<string, string> Parameters);

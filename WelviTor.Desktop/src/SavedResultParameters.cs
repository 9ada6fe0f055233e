/*
 * Rebuilds the parameter values of a saved run, or of one of its trials, and turns them into a
 * fresh backtest request. Source wraps the saved artifact and its stored schema as an execution
 * source. Values layers and validates the values against that source, and CanSave and Backtest
 * both go through Values, so they share its checks.
 */
namespace WelviTor.Desktop;

using System.Text;
using WelviTor.Execution;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

public static class SavedResultParameters
{
    /// <summary>
    /// The identifier hashes the source hash and the strategy type joined by a newline; no source
    /// text is carried, only the artifact.
    /// </summary>
    public static ExecutionStrategySource Source(VerifiedRun saved) => new(
        Protocol.HashBytes(Encoding.UTF8.GetBytes(saved.Request.Artifact.SourceSha256 + "\n" + saved.Request.StrategyType)),
        string.Empty,
        saved.Request.Artifact.LogicalName,
        saved.Request.StrategyType,
        saved.Request.Artifact,
        new Dictionary<string, string>()) { ParameterSchema = SavedParameterOrder.Schema(saved) };

    public static Dictionary<string, string> Values(VerifiedRun saved, Research.TrialRecord? trial = null)
    {
        if (trial is not null && !ResultsRunSummary.AllTrials(saved.Outcome).Contains(trial))
            throw new ArgumentException("The candidate does not belong to this saved run.");
        // Without a trial, the search's best trial or the last research fold's out-of-sample trial
        // is used; if neither exists, the plain backtest outcome and request values apply.
        trial ??= saved.Outcome.Search?.Best ?? saved.Outcome.Research?.Folds.LastOrDefault()?.OutOfSample;
        var outcome = trial?.Outcome ?? saved.Outcome.Backtest;
        var source = Source(saved);
        var sourceValues = trial?.Candidate.Parameters ?? saved.Request.Parameters;
        // A run without a schema passes only when it carries no values that would need checking.
        if (source.ParameterSchema.Length == 0 && sourceValues.Count > 0)
            throw new InvalidOperationException("This older result has no saved parameter schema. Open and validate its strategy before saving parameters.");
        // Later layers override earlier ones: schema defaults, request values, trial values, then
        // the effective values of a succeeded response. For example, default 10, request 20 and
        // trial 30 end as 30.
        var values = WorkflowForms.Defaults(source.ParameterSchema);
        foreach (var parameter in saved.Request.Parameters) values[parameter.Key] = parameter.Value;
        foreach (var parameter in sourceValues) values[parameter.Key] = parameter.Value;
        if (outcome?.Response is { Status: "succeeded" } response)
            foreach (var parameter in response.EffectiveParameters) values[parameter.Key] = parameter.Value;
        ExecutionParameterSetCodec.ValidateValues(source, values);
        return values;
    }

    public static bool CanSave(VerifiedRun saved, Research.TrialRecord trial)
    {
        try { Values(saved, trial); return true; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException) { return false; }
    }

    /// <summary>
    /// Replays the candidate on the same datasets and configuration with equity and trade capture
    /// switched on, over the phase window if given, otherwise the run's own window.
    /// </summary>
    public static StudioRunRequest Backtest(VerifiedRun saved, Research.TrialRecord trial, Research.TimeWindow? phaseWindow = null) => new(
        WorkflowOperation.Backtest,
        saved.Request.DatasetIds.ToArray(),
        saved.Request.Configuration with { CaptureEquityTrace = true, CaptureTradeHistory = true },
        Values(saved, trial),
        [],
        new(Research.SearchMethod.Grid, 1000, 2),
        [],
        phaseWindow ?? saved.Request.Window,
        2,
        -1);
}

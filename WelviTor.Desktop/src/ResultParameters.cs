/*
 * Builds read-only parameter rows for Official Results from a saved verified run. Effective
 * parameters from a succeeded worker response are preferred over submitted ones. Rows follow the
 * saved parameter order, with unknown names last. ForTrial calls FromVerified only to append its
 * search-domain rows.
 */
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

/// <summary>A read-only strategy parameter label/value row for Official Results.</summary>
public sealed record ResultParameterRow(string Scope, string Parameter, string Value);

/// <summary>Produces typed rows for every Official Results evidence scope carrying strategy parameters.</summary>
public static class ResultParameters
{
    /// <summary>Returns the evident effective parameters for one trial, in the saved parameter order.</summary>
    public static ResultParameterRow[] ForTrial(VerifiedRun saved, TrialRecord trial, string scope)
    {
        WorkerResponse? response = trial.Outcome.Response;
        // A response is used only if it succeeded and reported at least one effective parameter;
        // otherwise the candidate's submitted parameters are shown.
        Dictionary<string, string> values = response is { Status: "succeeded", EffectiveParameters.Count: > 0 } ? response.EffectiveParameters : trial.Candidate.Parameters;
        string[] order = SavedParameterOrder.Names(saved);
        // Names missing from the saved order map to int.MaxValue and sort after known ones;
        // OrderBy is stable, so unknown names keep dictionary order.
        return [..values.OrderBy(p => { int index = Array.IndexOf(order, p.Key); return index is < 0 ? int.MaxValue : index; }).Select(p => new ResultParameterRow(scope, p.Key, p.Value)), ..FromVerified(saved).Where(r => r.Scope is "Search domain")];
    }

    /// <summary>Produces visible parameter rows for backtest, search, and walk-forward evidence.</summary>
    public static ResultParameterRow[] FromVerified(VerifiedRun saved)
    {
        var rows = new List<ResultParameterRow>();
        string[] order = SavedParameterOrder.Names(saved);
        void Add(string scope, IReadOnlyDictionary<string, string> values) => rows.AddRange(values.OrderBy(p => { int i = Array.IndexOf(order, p.Key); return i < 0 ? int.MaxValue : i; }).Select(p => new ResultParameterRow(scope, p.Key, p.Value)));
        void AddResponse(string scope, WorkerOutcome? worker, IReadOnlyDictionary<string, string> fallback)
        {
            WorkerResponse? response = worker?.Response;
            if (response is { Status: "succeeded" } && response.EffectiveParameters.Count > 0) Add($"{scope} · effective", response.EffectiveParameters);
            else Add($"{scope} · submitted", fallback);
        }
        WorkspaceOutcome outcome = saved.Outcome;
        // Only one evidence kind yields rows: backtest before best search candidate, search before
        // walk-forward research.
        if (outcome.Backtest is { } backtest) AddResponse("Backtest", backtest, saved.Request.Parameters);
        else if (outcome.Search?.Best is { } best) AddResponse($"Best candidate {best.Candidate.CandidateId}", best.Outcome, best.Candidate.Parameters);
        else if (outcome.Research is { } research) foreach (FoldResult fold in research.Folds)
            {
                // An out-of-sample result takes precedence over the selected candidate; only the
                // fold that is reference-equal to the last fold is tagged as the displayed result.
                if (fold.OutOfSample is { } displayed) AddResponse($"{fold.Id} · OOS{(ReferenceEquals(fold, research.Folds.LastOrDefault()) ? " · displayed result" : "")}", displayed.Outcome, displayed.Candidate.Parameters);
                else if (fold.Selected is { } selected) AddResponse($"{fold.Id} · selected candidate", selected.Outcome, selected.Candidate.Parameters);
            }
        // Covers runs where no evidence produced rows, such as research with no folds.
        if (rows.Count is 0) Add("Submitted fixed values", saved.Request.Parameters);
        // Domain rows are added only for search or research runs, each listing its values
        // comma-joined.
        if (outcome.Search is not null || outcome.Research is not null) foreach (ParameterDomain domain in saved.Request.Domains.OrderBy(d => Array.IndexOf(order, d.Name) is < 0 ? int.MaxValue : Array.IndexOf(order, d.Name))) rows.Add(new ResultParameterRow("Search domain", domain.Name, string.Join(", ", domain.Values)));
        return [.. rows];
    }
}

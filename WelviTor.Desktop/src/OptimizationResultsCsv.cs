/*
 * Builds CSV text for a saved optimization run: a header row, then one row per trial in candidate
 * ordinal order. The parameter columns are the union of the schema names, the request's
 * parameters, each candidate's parameters and every reported effective parameter. Names in the
 * saved order come first, followed by the rest. Each row's values are layered: schema default,
 * then request, then candidate, then effective values from a successful response. Every cell is
 * quoted.
 */
using System.Globalization;
using System.Text;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

/// <summary>
/// Stable tabular output for the candidate grid. The fixed performance fields identify
/// each experiment; its full candidate and effective parameter values extend the same row.
/// </summary>
public static class OptimizationResultsCsv
{
    public static string Create(VerifiedRun saved, TimeZoneInfo displayZone)
    {
        // Throws when the saved run holds no search result.
        SearchResult search = saved.Outcome.Search
            ?? throw new InvalidOperationException("Select an optimization result to export.");
        StrategyParameter[] schema = SavedParameterOrder.Schema(saved);
        HashSet<string> parameterNames = schema.Select(p => p.Name)
            .Concat(saved.Request.Parameters.Keys)
            .Concat(search.Trials.SelectMany(t => t.Candidate.Parameters.Keys))
            .Concat(search.Trials.SelectMany(t => t.Outcome.Response?.EffectiveParameters.Keys.AsEnumerable() ?? Array.Empty<string>()))
            .ToHashSet(StringComparer.Ordinal);
        // Names from the saved order that are in the set come first. The remaining set names
        // follow, in whatever order the set enumerates them, and Distinct drops the repeats.
        string[] columns = SavedParameterOrder.Names(saved)
            .Where(parameterNames.Contains)
            .Concat(parameterNames)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        StringBuilder text = new();
        // Quotes every cell and ends each row with CRLF.
        void Row(IEnumerable<string> cells) => text.AppendJoin(',', cells.Select(Quote)).Append("\r\n");
        // A value of an Int32 or Decimal parameter stays raw if it parses as a plain signed
        // decimal. Anything else goes through Text, so a text parameter "-5" becomes "'-5" while
        // an Int32 "-5" stays -5.
        string ExportValue(string name, string raw) =>
            schema.FirstOrDefault(p => p.Name == name)?.Kind is ParameterKind.Int32 or ParameterKind.Decimal
            && decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _)
                ? raw : Text(raw);
        Row(new[] { "Date", "Strategy Name", "# of Trades", "Profit %", "DD %", "Sharpe ratio", "Candidate", "Status", "Reason", "Best candidate", "Parameter values" }
            .Concat(columns.Select(Text)));
        foreach (TrialRecord trial in search.Trials.OrderBy(t => t.Candidate.Ordinal))
        {
            ResultsRunSummary row = ResultsRunSummary.ForTrial(saved, trial);
            // Effective values count only when the response succeeded and reported at least one of
            // them.
            Dictionary<string, string>? effective = trial.Outcome.Response is { Status: "succeeded" } success && success.EffectiveParameters is { Count: > 0 }
                ? success.EffectiveParameters : null;
            // Later sources override earlier ones. With default 10, request 12, candidate 14 and
            // effective 15, the cell shows 15. Without effective values it shows 14.
            Dictionary<string, string> values = schema.ToDictionary(p => p.Name, p => p.DefaultValue, StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> saved_parameter in saved.Request.Parameters) values[saved_parameter.Key] = saved_parameter.Value;
            foreach (KeyValuePair<string, string> trial_parameter in trial.Candidate.Parameters) values[trial_parameter.Key] = trial_parameter.Value;
            if (effective is not null) foreach (KeyValuePair<string, string> effective_value in effective) values[effective_value.Key] = effective_value.Value;
            // Every row carries the run's finish time, converted to the display zone.
            string[] cells = [TimeZoneInfo.ConvertTime(saved.Outcome.FinishedUtc, displayZone).ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                Text(row.StrategyName),
                row.TradeCount?.ToString(CultureInfo.InvariantCulture) ?? "",
                row.ProfitPercent?.ToString("G29", CultureInfo.InvariantCulture) ?? "",
                row.DrawdownPercent?.ToString("G29", CultureInfo.InvariantCulture) ?? "",
                row.SharpeRatio?.ToString("R", CultureInfo.InvariantCulture) ?? "",
                Text(trial.Candidate.CandidateId),
                Text(trial.Status),
                Text(trial.Outcome.Response?.Error ?? (trial.Status == "succeeded" ? "" : trial.Outcome.StandardError)),
                (trial.Candidate.CandidateId == search.Best?.Candidate.CandidateId).ToString().ToLowerInvariant(),
                effective is null ? "Submitted + saved schema defaults" : "Effective"];
            // A column with no layered value for this trial, such as an effective-only name
            // reported by another trial, is left empty.
            Row(cells.Concat(columns.Select(name => values.TryGetValue(name, out string? raw) ? ExportValue(name, raw) : "")));
        }
        return text.ToString();
    }

    /// <summary>
    /// Doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string text) => "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Prefixes values that a spreadsheet would read as a formula or control character with an
    /// apostrophe, the Excel text marker, so they open as plain text.
    /// </summary>
    private static string Text(string value) => value.Length > 0 && (value[0] is '\t' or '\n' or '\r' || value.TrimStart().FirstOrDefault() is '+' or '-' or '=' or '@') ? "'" + value : value;
}

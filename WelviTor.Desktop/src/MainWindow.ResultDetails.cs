/*
 * Renders the Results view for a saved run, or for one trial within it, filling the heading and
 * note text, equity chart, metric cards, position and order grids, parameter grid, trade history
 * and strategy log. RenderResultDetails drives the whole render, calling Metric once per card and
 * then ArrangeTrialMetrics, SetTradeHistory and SetResultsLogs. When a trial is selected it then
 * overrides the trade-history result and the log that those calls just chose from the run. The log
 * pane reads shared state from _selectedResultsLog and _selectedResultsFailure, which must be set
 * before ShowSelectedResultsLog runs. The public accessors at the end expose workflow form
 * controls by operation and field name.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// With selected null everything describes the run; otherwise heading, note, chart, grids,
    /// trade history and log describe that trial, while the Search and Research cards and the
    /// coverage text still describe the whole run.
    /// </summary>
    private void RenderResultDetails(VerifiedRun saved, ResultsRunSummary summary, ResultParameterRow[] parameters, TrialDisplay? selected = null)
    {
        var outcome = saved.Outcome;
        summary.SetDisplayTimeZone(Preferences.DisplayTimeZone);
        _resultHeading.Text = $"{summary.StrategyName}  ·  {outcome.Operation}  ·  {outcome.Status}";
        // Run scope, or for a trial its phase and candidate id joined by " · ", e.g. "Validation ·
        // c-3".
        var scope = selected is null ? summary.Scope : selected.Phase + " · " + selected.Candidate.CandidateId;
        // Duration uses F2, so 12.345 seconds shows as "12.35s". For a selected trial this note is
        // replaced two statements later, so only the run view shows completion time.
        _resultNote.Text = $"Completed {FormatDisplayTime(outcome.FinishedUtc, "yyyy-MM-dd HH:mm:ss zzz")}  ·  {(outcome.FinishedUtc - outcome.StartedUtc).TotalSeconds:F2}s  ·  {outcome.Datasets.Length} dataset(s)  ·  {summary.Scope}";
        if (selected is not null)
            _resultHeading.Text = $"{summary.StrategyName} · {selected.Phase} · {selected.Candidate.CandidateId} · {selected.Status}";
        if (selected is not null)
            _resultNote.Text = "Selected candidate · " + scope + ". The Results list retains the run's summary.";
        // For a trial this is the worker response error, or empty when there is none; for the run
        // it comes from FailureDetails.
        var runFailure = selected is not null ? selected.Outcome.Response?.Error ?? "" : ResultsRunSummary.FailureDetails(outcome);
        // Appended here only when the run succeeded; a failed run's text reaches the user through
        // ErrorPresentation at the end of this method.
        if (runFailure.Length > 0 && ResultsRunSummary.IsSuccessful(outcome))
            _resultNote.Text += "\n" + runFailure;
        // A trial's result is used only when its status is exactly "succeeded"; any other status
        // leaves result null, and the grids below are then cleared.
        var result = selected is null ? ResultsRunSummary.SelectedResult(outcome)
            : selected.Status == "succeeded" ? selected.Outcome.Response?.Result : null;
        // A trial without a result gets its status and failure text. Otherwise the availability
        // message is computed, and for a trial with a result the outcome's Status is forced to
        // "succeeded", so the message is computed as for a successful run.
        var unavailable = selected is not null && result is null
            ? "No equity curve for this candidate: " + selected.Status + ". " + runFailure
            : ResultsRunSummary.EquityAvailabilityMessage(selected is null ? outcome : outcome with { Status = "succeeded" },
                result, saved.Request.Configuration.CaptureEquityTrace);
        // The chart is drawn only when an equity trace exists; otherwise it shows the sanitized
        // reason.
        if (result?.EquityTrace is not null)
            ResultsEquityChart.SetResult(result);
        else
            ResultsEquityChart.SetUnavailable(ErrorRecovery.Sanitize(unavailable));
        // The same reason is also appended to the note, without sanitizing, whenever it is
        // non-empty.
        if (unavailable.Length > 0)
            _resultNote.Text += "\n" + unavailable;
        // Cards are rebuilt on every render, and the order of the Metric calls below is the order
        // in which they are added.
        _metrics.Children.Clear();
        // Up to four decimals in invariant culture, so 12.5 becomes "12.5%". A missing value
        // becomes the em dash that Metric treats as a placeholder.
        Metric("PROFIT %", summary.ProfitPercent is decimal percent ? percent.ToString("0.####", CultureInfo.InvariantCulture) + "%" : "—");
        Metric("MAX DD %", summary.DrawdownPercent is decimal drawdown ? drawdown.ToString("0.####", CultureInfo.InvariantCulture) + "%" : "—", summary.DrawdownHelp);
        Metric("SHARPE · DAILY, NOT ANNUALIZED", summary.SharpeRatio is double sharpe ? sharpe.ToString("0.###", CultureInfo.InvariantCulture) : "—", summary.SharpeHelp);
        _resultNote.ToolTip = null;
        var portfolio = result?.Portfolio;
        // Two decimals with group separators, so 10500 in USD shows as "10,500.00 USD". A null
        // amount shows the placeholder, and a null portfolio leaves the currency empty.
        void Amount(string heading, decimal? amount) =>
            Metric(heading, amount is { } value ? value.ToString("N2", CultureInfo.InvariantCulture) + " " + portfolio?.Currency : "—");
        Amount("EQUITY", portfolio?.Equity);
        Amount("REALIZED GROSS", portfolio?.RealizedPnl);
        Amount("UNREALIZED", portfolio?.UnrealizedPnl);
        Amount("COMMISSION", portfolio?.Commission);
        Amount("CASH", portfolio?.Cash);
        Amount("MAX DRAWDOWN", result?.EquityTrace?.MaximumDrawdown);
        // For example "1,204 / 58,311"; with no result, the placeholder.
        Metric("FILLS / EVENTS", result is null ? "—" : $"{result.Fills:N0} / {result.EventsProcessed:N0}");
        if (result is not null)
        {
            if (result.EquityTrace is { } trace)
                _resultNote.Text += $"\nEquity: {trace.Observations:N0} post-event observations; {trace.Points.Length:N0} retained display points. Running drawdown includes every observed valuation, including points omitted from the display.";
            if (result.SkippedQuoteValuations > 0)
                _resultNote.Text += $"\n{result.SkippedQuoteValuations:N0} incomplete quotes did not update valuation. The last observed mark was retained; missing sides were not used for fills. Stale marks may understate unobserved price movement.";
            if (result.Fills == 0)
            {
                // True when no dataset is trade data, which includes an empty dataset list because
                // All returns true on empty input.
                var hasBackTestData = outcome.Datasets.All(dataset => dataset.Metadata.Kind != DataKind.Trade);
                if (hasBackTestData)
                    _resultNote.Text += "\nNo fills: check the symbol, indicator warm-up and entry conditions. Candle strategies build completed bars from the selected quotes or trades; long periods may need more history. See Log for strategy diagnostics.";
            }
            PositionsGrid.ItemsSource = portfolio?.Positions;
            OrdersGrid.ItemsSource = result.PendingOrders;
            // Names which portfolio is shown: the selected trial, the last fold's out-of-sample
            // run for research, or the best candidate for search. A plain backtest adds nothing.
            _resultNote.Text += selected is not null ? $"\nPortfolio shown: {scope}."
                : outcome.Research is not null ? "\nPortfolio shown: final fold's independent out-of-sample run." : outcome.Search is not null ? "\nPortfolio shown: best successful candidate." : "";
            // Trade History counts as populated when the shown display defers trades or the result
            // carries saved trade history.
            _resultNote.Text += _shownDisplay?.DeferredTrades == true || result.TradeHistory is not null
                ? " Actual execution prices and realized P&L are available in Trade History."
                : " This older run has no saved fill records; rerun to populate Trade History.";
        }
        else
        {
            // Clearing the grids keeps rows from a previous render from lingering.
            PositionsGrid.ItemsSource = null;
            OrdersGrid.ItemsSource = null;
        }
        // These cards describe the whole run even when a trial is selected.
        if (outcome.Search is { } search)
        {
            Metric("CANDIDATES", search.Trials.Length.ToString(CultureInfo.InvariantCulture));
            // A missing best candidate or a null score shows the placeholder.
            Metric("BEST SCORE", search.Best?.Score?.ToString("G29", CultureInfo.InvariantCulture) ?? "—");
        }
        if (outcome.Research is { } research)
            Metric("INDEPENDENT OOS NET P&L", research.IndependentOutOfSampleNetProfit?.ToString("G29", CultureInfo.InvariantCulture) ?? "—");
        var allTrials = ResultsRunSummary.AllTrials(outcome);
        if (outcome.Search is not null || outcome.Research is not null)
        {
            // Counts skipped candidates across every trial that AllTrials returns, not only the
            // best or the selected one.
            Metric("SKIPPED INVALID", allTrials.Count(CandidateSkips.IsSkipped).ToString("N0", CultureInfo.InvariantCulture));
            var skipNote = CandidateSkips.Summary(allTrials);
            if (skipNote.Length > 0)
                _resultNote.Text += "\n" + skipNote + " See Search trials for each reason and parameter set.";
        }
        // Runs only after every card has been added to _metrics.
        ArrangeTrialMetrics();
        ResultParametersGrid.ItemsSource = parameters;
        _resultParameterNote.Text = $"{summary.StrategyType} · {summary.SourceName}\n{scope}. Effective values include strategy defaults. Submitted values are shown when effective values were not saved.";
        // Both calls reset trade history and log to the run level; the selected-trial block below
        // must run after them to override those choices.
        SetTradeHistory(outcome);
        SetResultsLogs(outcome);
        if (selected is not null)
        {
            _tradeHistoryResult = result;
            ShowTradeHistory();
            _selectedResultsLog = new SavedStrategyLog(scope, selected.Outcome);
            _selectedResultsFailure = runFailure;
            ShowSelectedResultsLog();
        }
        _trialCoverage.Text = SearchCoverage.Describe(saved);
        _trialReviewNote.Text = selected is null
            ? "Select a trial to review its chart, parameters, trades and log."
            : "Reviewing " + scope + " · " + selected.Status;
        // Save depends on SavedResultParameters. Using trial parameters additionally needs an idle
        // session and a selected trial.
        SaveResultParameterButton.IsEnabled = SavedResultParameters.CanSave(saved, selected?.Trial);
        UseTrialParametersButton.IsEnabled = !_session.IsBusy && selected is not null && SaveResultParameterButton.IsEnabled;
        _restoreRunResult.IsEnabled = selected is not null;
        // The error presentation appears only in the run view, for an unsuccessful status that
        // does not contain "cancel" in any letter case. When no failure details exist, the status
        // text itself is used.
        if (selected is null && !ResultsRunSummary.IsSuccessful(outcome) && !outcome.Status.Contains("cancel", StringComparison.OrdinalIgnoreCase))
        {
            var failure = runFailure.Length > 0 ? runFailure : outcome.Status;
            ErrorPresentation.ShowMessage(
                _resultNote,
                _resultNote.Text,
                ErrorRecovery.ContextRecovery(ErrorContext.Backtest, failure),
                ErrorContext.Results,
                outcome.Operation + " did not complete successfully");
        }
    }

    /// <summary>
    /// Adds one card with a small muted heading and a large value. The value colour is chosen from
    /// the heading and the value's sign, and the card is tagged with its heading.
    /// </summary>
    private void Metric(string heading, string value, string? note = null)
    {
        var panel = new StackPanel { MinWidth = 118 };
        panel.Children.Add(Label(heading, 10, FontWeights.SemiBold, Muted));
        var valueText = Label(value, 16, FontWeights.SemiBold);
        // The em dash placeholder is always muted, whatever the heading.
        var isPlaceholder = value == "—";
        // Profit-type headings switch to the loss colour when the text starts with "-", e.g.
        // "-3.2%"; any heading not listed falls through to plain text colour.
        var color = isPlaceholder ? "Studio.Muted"
            : heading.StartsWith("SHARPE", StringComparison.Ordinal) ? "Studio.SectionHeading"
            : heading == "EQUITY" || heading == "CASH" ? "Studio.MetricEquity"
            : heading.StartsWith("MAX DD", StringComparison.Ordinal) || heading == "MAX DRAWDOWN" ? "Studio.MetricLoss"
            : heading == "PROFIT %" || heading == "REALIZED GROSS" || heading == "UNREALIZED" || heading == "INDEPENDENT OOS NET P&L"
                ? value.StartsWith("-", StringComparison.Ordinal) ? "Studio.MetricLoss" : "Studio.MetricProfit"
                : "Studio.Text";
        StudioTheme.Bind(valueText, TextBlock.ForegroundProperty, color);
        panel.Children.Add(valueText);
        var border = Card(panel, 12);
        border.Tag = heading;
        border.Margin = new Thickness(0, 0, 10, 10);
        StudioTheme.Bind(border, Border.BackgroundProperty, "Studio.MetricSurface");
        StudioTheme.Bind(border, Border.BorderBrushProperty, "Studio.MetricBorder");
        // Tooltip and automation data are set only when a note is given. Any noted card whose
        // heading does not start with SHARPE gets the DrawdownMetric id.
        if (!string.IsNullOrEmpty(note))
        {
            border.ToolTip = new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
            AutomationProperties.SetAutomationId(border, heading.StartsWith("SHARPE", StringComparison.Ordinal) ? "SharpeMetric" : "DrawdownMetric");
            AutomationProperties.SetHelpText(border, note);
        }
        _metrics.Children.Add(border);
    }
    public ComboBox ResultsLogSelector
    {
        get;
    }

    public TextBox ResultsLogText
    {
        get;
    }

    /// <summary>
    /// An action row sits above the log text, which fills the rest of the grid.
    /// SetResultsLogs(null) starts the pane in its empty-state message.
    /// </summary>
    private FrameworkElement BuildResultsLog()
    {
        var grid = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star));
        var actions = new WrapPanel { Margin = new Thickness(12, 6, 12, 8) };
        AutomationProperties.SetAutomationId(ResultsLogText, "ResultsLogText");
        actions.Children.Add(Button("Copy log", "ResultsCopyLog", () => Clipboard.SetText(ResultsLogText.Text)));
        actions.Children.Add(Button("Save log…", "ResultsSaveLog", () =>
        {
            var dialog = new SaveFileDialog { Filter = "Text log (*.txt)|*.txt", FileName = "strategy-log.txt" };
            if (dialog.ShowDialog(this) == true)
            {
                // Writes UTF-8 without a byte-order mark. A write failure is reported in the
                // result note instead of propagating.
                try { File.WriteAllText(dialog.FileName, ResultsLogText.Text, new UTF8Encoding(false)); }
                catch (Exception ex) { ErrorPresentation.Show(_resultNote, ex, ErrorContext.Results, "Save strategy log"); }
            }
        }));
        At(grid, actions, 0);
        At(grid, ResultsLogText, 1);
        SetResultsLogs(null);
        return grid;
    }

    /// <summary>
    /// Flattens worker outcomes into labelled logs in a fixed order: backtest, search trials, then
    /// for each fold its training trials, validation trials and out-of-sample run. A null outcome
    /// yields an empty array.
    /// </summary>
    public static SavedStrategyLog[] ReadResultsLogs(WorkspaceOutcome? outcome)
    {
        var logs = new List<SavedStrategyLog>();
        if (outcome?.Backtest is { } backtest)
            logs.Add(new("Backtest", backtest));
        if (outcome?.Search is { } search)
            logs.AddRange(search.Trials.Select(trial => new SavedStrategyLog($"Trial {trial.Candidate.Ordinal} · {trial.Status}", trial.Outcome)));
        if (outcome?.Research is { } research)
        {
            foreach (var fold in research.Folds)
            {
                if (fold.Training is { } train)
                    logs.AddRange(train.Trials.Select(trial => new SavedStrategyLog($"{fold.Id} · training {trial.Candidate.Ordinal} · {trial.Status}", trial.Outcome)));
                logs.AddRange(fold.Validation.Select(trial => new SavedStrategyLog($"{fold.Id} · validation {trial.Candidate.Ordinal} · {trial.Status}", trial.Outcome)));
                if (fold.OutOfSample is { } outOfSample)
                    logs.Add(new($"{fold.Id} · out of sample · {outOfSample.Status}", outOfSample.Outcome));
            }
        }
        return [.. logs];
    }

    public static SavedStrategyLog? SelectedResultLog(WorkspaceOutcome? outcome)
    {
        if (outcome is null)
            return null;
        // Prefers the backtest, then the best search candidate, then the last research fold's
        // out-of-sample run, matching the portfolio note in RenderResultDetails. If none exists
        // there is no log.
        var worker = outcome.Backtest ?? outcome.Search?.Best?.Outcome ?? outcome.Research?.Folds.LastOrDefault()?.OutOfSample?.Outcome;
        return worker is null ? null : new(ResultsRunSummary.ResultScope(outcome), worker);
    }

    private void SetResultsLogs(WorkspaceOutcome? outcome)
    {
        _selectedResultsLog = SelectedResultLog(outcome);
        // Empty when there is no outcome, so ShowSelectedResultsLog appends nothing.
        _selectedResultsFailure = outcome is null ? "" : ResultsRunSummary.FailureDetails(outcome);
        ShowSelectedResultsLog();
    }

    private void ShowSelectedResultsLog()
    {
        if (_selectedResultsLog is not { } selected)
        {
            // With no log, the pane shows a fixed message and any failure text after a blank line.
            ResultsLogText.Text = "No strategy log is available for the displayed result." + (_selectedResultsFailure.Length == 0 ? "" : "\n\n" + _selectedResultsFailure);
            return;
        }
        var outcome = selected.Outcome;
        var text = new StringBuilder(selected.Scope + "\nPrint / Console output\n\n");
        // Standard output comes first, with a hint in its place when none was recorded; error
        // output gets its own heading only when non-empty.
        text.Append(string.IsNullOrEmpty(outcome.StandardOutput)
            ? "No standard output was recorded. Use Print(\"message\") in a strategy callback.\n"
            : outcome.StandardOutput);
        if (!string.IsNullOrEmpty(outcome.StandardError))
            text.Append("\n\nConsole.Error / worker diagnostics\n").Append(outcome.StandardError);
        if (outcome.OutputTruncated)
            text.Append("\n\n[Output truncated: the worker retains up to 65,536 characters per stream.]");
        // Failure text always comes last, after any truncation notice.
        if (_selectedResultsFailure.Length > 0)
            text.Append("\n\n" + _selectedResultsFailure);
        ResultsLogText.Text = text.ToString();
        // Scrolls back to the top so the scope header is visible after replacing the text.
        ResultsLogText.ScrollToHome();
    }

    /// <summary>
    /// Dictionary lookups throw KeyNotFoundException for an operation with no registered checkbox.
    /// </summary>
    public CheckBox MixedQuoteChoice(WorkflowOperation operation) => _mixedQuoteChoices[operation];
    public CheckBox CurrentQuoteChoice(WorkflowOperation operation) => _currentQuoteChoices[operation];

    /// <summary>
    /// Currency and commission return the same boxes for every operation, and initial cash goes
    /// through WorkflowInitialCashEditor. Any other name is looked up in that operation's form and
    /// throws if absent.
    /// </summary>
    public TextBox WorkflowFormField(WorkflowOperation operation, string field) => field switch
    {
        "AccountCurrency" => _currency,
        "InitialCash" => WorkflowInitialCashEditor(operation),
        "CommissionPerFill" => _commission,
        _ => _workflowForms[operation].Fields[field],
    };

    public TextBox WorkflowParameterEditor(WorkflowOperation operation, string name) => _workflowForms[operation].Parameters[name];

    public TextBox WorkflowCandidateEditor(WorkflowOperation operation, string name) => _workflowForms[operation].Candidates[name];

    public DataGrid WorkflowFolds(WorkflowOperation operation) => _workflowForms[operation].Folds;

    /// <summary>
    /// Unboxes the selector's current item, so the item must be a WorkflowInputMode value.
    /// </summary>
    public WorkflowInputMode WorkflowMode(WorkflowOperation operation) => (WorkflowInputMode)_workflowForms[operation].Mode.SelectedItem;

    public void SetWorkflowMode(WorkflowOperation operation, bool useForm)
    {
        _workflowForms[operation].Mode.SelectedItem = useForm ? WorkflowInputMode.Form : WorkflowInputMode.Script;
    }

    /// <summary>
    /// With an editor artifact it switches to form mode, prepares automatic inputs and applies the
    /// form. Without one it applies the selected data first and then switches to form mode.
    /// </summary>
    public void PrepareWorkflowForm(WorkflowOperation operation)
    {
        if (CurrentEditorArtifact() is not null)
        {
            SetWorkflowMode(operation, true);
            PrepareAutomaticWorkflowInputs();
            ApplyWorkflowForm(operation);
        }
        else
        {
            UseSelectedData(operation);
            SetWorkflowMode(operation, true);
        }
    }
}

/*
 * Shows saved runs on the Results page. Reads are versioned: OpenRunAsync increments
 * _outcomeReadVersion, and each later stage compares its captured version so that a slower, older
 * read never replaces a newer one. ShowOutcomeAsync records which run is shown, reuses the cache's
 * display data only when it belongs to the same run, binds trials and folds, then loads the JSON
 * preview. The trade-history grid builds its columns on first use and explains why a result has no
 * rows. Two small helpers order the metric cards and resize the list and details rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WelviTor.Engine;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Created as a field initializer, so it already exists when the constructor's BuildResultsPage
    /// places it in the Trade history tab.
    /// </summary>
    private readonly DataGrid _tradeHistoryGrid = MakeGrid("TradeHistoryGrid");

    /// <summary>Adds a Results list column; the list's own column builder is AddOutcomeColumn.</summary>
    private void Column(string header, string binding, string sortMember, double width, string? format = null, string? helpKey = null) =>
        AddOutcomeColumn(header, binding, sortMember, width, format, helpKey);

    private ResultsRunSummary ReadRunSummary(string runId)
    {
        // Ensures the cache exists before reading; the null-forgiving access relies on that call
        // having set it.
        EnsureResultCache();
        return _resultCache!.ReadSummary(runId);
    }

    /// <summary>Selects and shows a run that just finished, reading it through the verified cache.</summary>
    private async Task OpenRunAsync(string runId)
    {
        // The version is captured before any await. A newer OpenRunAsync call raises the counter,
        // and every check below then discards this call's work.
        var version = ++_outcomeReadVersion;
        BeginResultRead();
        Navigate(StudioPage.Results);
        try
        {
            var verified = await ReadSelectedResultAsync(runId, version);
            // For example, when run A opens as version 5 and run B as 6 before A finishes reading,
            // A's result arrives with 5 and is not shown.
            if (verified is not null && version == _outcomeReadVersion)
                await ShowOutcomeAsync(verified.Outcome, verified, version);
        }
        catch (Exception exception)
        {
            // A failed read is shown as unverified only when no newer read started since, so a
            // stale error never covers a newer run.
            if (version == _outcomeReadVersion) ShowUnverifiedRun(runId, exception);
        }
    }

    /// <summary>Shows a verified run: its summary, trials, folds and the whole-run details.</summary>
    private async Task ShowOutcomeAsync(WorkspaceOutcome outcome, VerifiedRun verified, int version)
    {
        // The version is checked again here because this method is also entered directly with a
        // caller's version. Nothing is shown once the owner window has closed.
        if (_ownerWindowClosed || version != _outcomeReadVersion) return;
        _outcomeDisplayVersion = version;
        // Cached display data is used only when it was built for the same RunId. Otherwise the
        // summary is rebuilt from the verified run.
        var display = _resultCache?.Display is { } cached && cached.Run.Outcome.RunId == outcome.RunId ? cached : null;
        _shownDisplay = display;
        _shownVerifiedRun = display?.Run ?? verified;
        _shownRunSummary = display?.Summary ?? ResultsRunSummary.FromVerified(verified);
        _shownRunSummary.SetDisplayTimeZone(Preferences.DisplayTimeZone);
        LastOutcome = outcome;
        // _bindingTrials is true only while the grids are rebound, and the finally block clears it
        // even when binding throws.
        _bindingTrials = true;
        try
        {
            _trialGrid.ItemsSource = TrialRows(_shownVerifiedRun, display?.TrialStatistics);
            _foldGrid.ItemsSource = outcome.Research?.Folds;
        }
        finally { _bindingTrials = false; }
        // Trial details are cleared, so no trial from the previous run stays selected.
        ShowTrialDetails(null);
        await LoadOutcomePreviewAsync();
    }

    /// <summary>Takes the displayed result's trade history (the run's own result) and shows it.</summary>
    private void SetTradeHistory(WorkspaceOutcome? outcome)
    {
        _tradeHistoryResult = outcome is null ? null : ResultsRunSummary.SelectedResult(outcome);
        ShowTradeHistory();
    }

    private void ShowTradeHistory()
    {
        // The columns are added on the first call only; later calls reuse them.
        if (_tradeHistoryGrid.Columns.Count == 0)
        {
            foreach (var (header, path) in new[]
            {
                ("Open time", nameof(TradeHistoryRow.Time)), ("Close time", nameof(TradeHistoryRow.CloseTime)),
                ("Symbol", nameof(TradeHistoryRow.Symbol)), ("Side", nameof(TradeHistoryRow.Side)), ("Status", nameof(TradeHistoryRow.Status)),
                ("Quantity", nameof(TradeHistoryRow.Quantity)), ("Entry", nameof(TradeHistoryRow.Price)), ("Exit", nameof(TradeHistoryRow.ClosePrice)),
                ("Realized P&L", nameof(TradeHistoryRow.RealizedPnl)), ("Commission", nameof(TradeHistoryRow.Commission)),
                ("MAE", nameof(TradeHistoryRow.DD)), ("Currency", nameof(TradeHistoryRow.Currency)), ("Orders", nameof(TradeHistoryRow.OrderIds)),
                ("Label", nameof(TradeHistoryRow.Label))
            })
                Column(_tradeHistoryGrid, header, path);
        }
        // With no result the grid is emptied and a note explains the blank tab.
        if (_tradeHistoryResult is not { } result)
        {
            _tradeHistoryGrid.ItemsSource = null;
            _tradeHistoryNote.Text = "No trade history for the displayed result.";
            return;
        }
        if (result.TradeHistory is null)
        {
            _tradeHistoryGrid.ItemsSource = null;
            // A null TradeHistory has two causes: the run deferred its fills because it has too
            // many, or the result was saved without fill records.
            _tradeHistoryNote.Text = _shownDisplay?.DeferredTrades == true
                ? "This run holds more than 5,000 fills; its trade history is kept in the saved result files and is not loaded for display."
                : "This older run has no saved fill records; rerun to populate Trade History.";
            return;
        }
        // Fills are grouped into position round trips, and each trip becomes one grid row.
        var rows = RoundTripHistory.FromResult(result).Select(CreateTradeHistoryRow).ToArray();
        _tradeHistoryGrid.ItemsSource = rows;
        _tradeHistoryNote.Text = $"{rows.Length} position round trip(s). Scaling and partial exits belong to one position; a reversal starts a new one.";
    }

    /// <summary>Puts the headline metric cards first, in a fixed order; the others keep their order.</summary>
    private void ArrangeTrialMetrics()
    {
        string[] order = ["PROFIT %", "MAX DD %", "SHARPE · DAILY, NOT ANNUALIZED", "CANDIDATES", "BEST SCORE"];
        var cards = _metrics.Children.OfType<FrameworkElement>().ToArray();
        // Cards whose Tag appears in the list sort to that index, and every other card gets index
        // 5. OrderBy keeps ties in their original order, so tags [X, BEST SCORE, PROFIT %] become
        // [PROFIT %, BEST SCORE, X].
        var arranged = cards.OrderBy(card => Array.IndexOf(order, card.Tag as string) is var index && index >= 0 ? index : order.Length).ToArray();
        // If the cards are already in order the panel is left as it is, without clearing and
        // re-adding them.
        if (cards.SequenceEqual(arranged)) return;
        _metrics.Children.Clear();
        foreach (var card in arranged) _metrics.Children.Add(card);
    }

    /// <summary>The Results page gives the run list more room when no run is displayed.</summary>
    private void UpdateResultPageSpacing()
    {
        // Does nothing until the Results page exists as a Grid with at least three rows.
        if (_pages.GetValueOrDefault(StudioPage.Results) is not Grid page || page.RowDefinitions.Count < 3) return;
        // With no run shown the list gets 2 stars and the details 1 star. With a run shown this
        // returns to the 1 and 2 that BuildResultsPage sets.
        page.RowDefinitions[0].Height = new GridLength(_shownVerifiedRun is null ? 2 : 1, GridUnitType.Star);
        page.RowDefinitions[2].Height = new GridLength(_shownVerifiedRun is null ? 1 : 2, GridUnitType.Star);
    }
}

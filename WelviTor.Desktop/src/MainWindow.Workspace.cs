/*
 * Runs the workspace side of the main window: suggested optimization ranges, permanent unloading
 * of datasets with a background cleanup loop, research fold suggestions, and the saved-results
 * grid, including deletion, CSV export and loading the selected result. Results views share two
 * counters, _outcomeReadVersion and _outcomeDisplayVersion; every selection change or deletion
 * bumps them, so a read that finishes late can see it is stale and drop its output. The _updating
 * flag marks selection changes made by code, and the grid's selection handler ignores them.
 * Cleanup requests are counted in _permanentCleanupRequest, so one running loop can notice new
 * requests and repeat instead of starting a second loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Recomputes the suggested range for every optimization row of the form. Skips the work when
    /// the strategy type, instrument and parameter texts are unchanged since the last call, unless
    /// only the selected rows are being refreshed.
    /// </summary>
    private void RefreshSuggestedRanges(
        WorkflowOperation operation,
        bool selectedOnly,
        InstrumentConfig? instrument)
    {
        var form = _workflowForms[operation];
        var parameters = form.Parameters.ToDictionary(
            item => item.Key,
            item => item.Value.Text,
            StringComparer.Ordinal);
        // The identity joins strategy type, instrument and each Key=Value parameter pair with "|",
        // e.g. "S|I|Fast=10|Slow=20"; a null instrument contributes an empty segment.
        var identity = _session.StrategyType + "|" + instrument + "|" + string.Join(
            "|",
            parameters.Select(x => x.Key + "=" + x.Value));
        // A selected-only refresh is an explicit request, so it bypasses the signature check and
        // always recomputes.
        if (!selectedOnly && _suggestionSignatures.GetValueOrDefault(operation) == identity)
        {
            return;
        }
        // The signature is stored before the rows are updated, so an identical later call returns
        // early even if this pass applied nothing to some rows.
        _suggestionSignatures[operation] = identity;
        var compact = CompactParameters(operation);
        // Remembers the existing flag so a nested call does not clear UpdatingRows while an outer
        // call is still changing rows.
        var wasUpdating = compact.UpdatingRows;
        compact.UpdatingRows = true;
        try
        {
            foreach (var row in form.OptimizationRows.Values)
            {
                var suggestion = WorkflowParameterSuggestions.Range(
                    row.Definition,
                    row.FixedEditor.Text,
                    parameters,
                    instrument);
                // The second argument is the optimize checkbox in selected-only mode, otherwise
                // true only for rows without a custom range; the third is true only for checked
                // rows in selected-only mode.
                row.UpdateSuggestion(
                    suggestion,
                    selectedOnly ? row.OptimizeChoice.IsChecked == true : !row.HasCustomRange,
                    selectedOnly && row.OptimizeChoice.IsChecked == true);
            }
            // A separate second pass, so candidate synchronization runs only after every row
            // already holds its new suggestion.
            foreach (var row in form.OptimizationRows.Values)
            {
                SynchronizeOptimizationCandidates(operation, form, row);
            }
        }
        finally
        {
            compact.UpdatingRows = wasUpdating;
        }
        // Only the outermost caller refreshes the selection, once all nested updates have
        // finished.
        if (!wasUpdating)
        {
            RefreshOptimizationSelection(operation);
        }
    }

    /// <summary>
    /// SchedulePermanentCleanup reads this with a null-forgiving operator, so it must hold a task,
    /// for example a completed one, before the first schedule.
    /// </summary>
    public Task? PermanentCleanupTask { get; private set; }
    public PermanentCleanupResult? LastPermanentCleanup { get; private set; }

    /// <summary>
    /// Asks for confirmation and unloads the selected datasets, returning null when the user
    /// declines. The confirm delegate replaces the message box when supplied. Busy sessions and
    /// empty selections throw before any prompt.
    /// </summary>
    public async Task<DatasetLifecycleResult?> ConfirmPermanentUnloadAsync(
        Func<string, bool>? confirm = null)
    {
        if (_session.IsBusy)
        {
            throw new InvalidOperationException(
                "Wait for the current operation before unloading data.");
        }
        // The selection is copied before the dialog, so the ids that get unloaded are the ones
        // counted in the message.
        var ids = _selectedDatasetIds.ToArray();
        if (ids.Length == 0)
        {
            throw new InvalidOperationException("Select data to unload.");
        }
        var message = $"Permanently unload {ids.Length:N0} selected source partition(s) from Studio?\n\n" +
                      "The catalogue entries cannot be restored. Studio's imported copies and replay files will be reclaimed in the background. " +
                      "Active readers can finish first.\n\n" +
                      "Original import files and saved results are kept. To use this data again, import its source files.";
        bool accepted = confirm is not null
            ? confirm(message)
            : MessageBox.Show(this, message, "Unload permanently from Studio",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        return accepted
            ? await UnloadDatasetSelectionAsync(ids)
            : null;
    }

    /// <summary>
    /// Every call bumps the request counter. A new loop starts only when the previous one has
    /// completed; otherwise the running loop sees the changed counter and makes another pass.
    /// </summary>
    private void SchedulePermanentCleanup()
    {
        _permanentCleanupRequest++;
        if (!_dataLifecycleClosed && PermanentCleanupTask!.IsCompleted)
        {
            PermanentCleanupTask = RunPermanentCleanupAsync();
        }
    }

    /// <summary>
    /// Cleanup loop. Each pass runs catalogue cleanup and stops with a note on the first attention
    /// item that is not "busy". When nothing is pending and no newer request arrived, it goes on to
    /// reclaim shared storage objects. After every await it checks _dataLifecycleClosed, so nothing
    /// touches the UI once the data lifecycle is closed.
    /// </summary>
    private async Task RunPermanentCleanupAsync()
    {
        try
        {
            // Yields to the dispatcher first, so SchedulePermanentCleanup returns to its caller
            // before any catalogue work starts.
            await Dispatcher.Yield();
            while (!_dataLifecycleClosed)
            {
                // Snapshot of the request counter; if it changes during this pass, the pass does
                // not finish the loop and the work is repeated.
                var request = _permanentCleanupRequest;
                var result = await _session.Catalog!
                    .CleanupPermanentUnloadsAsync(_catalogCancellation.Token);
                if (_dataLifecycleClosed)
                {
                    return;
                }
                LastPermanentCleanup = result;
                DatasetLifecycleItem? item = null;
                foreach (var problem in result.Attention)
                {
                    // Items with status "busy" are held by active readers and are retried through
                    // PendingBatches rather than reported as failures.
                    if (problem.Status != "busy")
                    {
                        item = problem;
                        break;
                    }
                }
                if (item is not null)
                {
                    _retentionNote.Text = "Data remains unloaded. Background cleanup needs attention: " + item.Error;
                    return;
                }
                // Storage is reclaimed only when every batch is done and no newer unload was
                // scheduled meanwhile. If the counter moved, this pass skips both branches and the
                // loop runs again at once.
                if (result.PendingBatches == 0 && request == _permanentCleanupRequest)
                {
                    if (result.RemovedCopies > 0)
                    {
                        _retentionNote.Text = $"{result.RemovedCopies:N0} workspace copies reclaimed. Checking unused shared storage in the background.";
                    }
                    var storageCleanup = await _session.Catalog!
                        .ReclaimPermanentUnloadObjectsAsync(_catalogCancellation.Token);
                    if (_dataLifecycleClosed)
                    {
                        return;
                    }
                    // A null storage result is retried after 15 seconds without changing the note.
                    if (storageCleanup is null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(15), _catalogCancellation.Token);
                        continue;
                    }
                    // A request that arrived while storage was being reclaimed sends the loop
                    // round again, so that unload's copies are also handled.
                    if (request != _permanentCleanupRequest)
                    {
                        continue;
                    }
                    if (result.RemovedCopies > 0 || storageCleanup.RemovedObjects > 0)
                    {
                        _retentionNote.Text = "Workspace cleanup completed. Original import files and saved results are kept.";
                    }
                    return;
                }
                if (result.PendingBatches > 0)
                {
                    _retentionNote.Text = "Data is unloaded. Cleanup is waiting for an active reader and will retry automatically.";
                    await Task.Delay(TimeSpan.FromSeconds(15), _catalogCancellation.Token);
                }
            }
        }
        catch (OperationCanceledException) when (_catalogCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!_dataLifecycleClosed)
            {
                // On other failures the unload itself stands; only the note changes, and only
                // while the window's data lifecycle is still open.
                _retentionNote.Text = "Data remains unloaded. Background cleanup will resume on next startup: "
                    + exception.Message;
            }
        }
    }

    /// <summary>
    /// Sets the research account currency from the market datasets chosen in the form's selection.
    /// Currencies are compared ordinally, so "usd" and "USD" count as two. There must be exactly
    /// one: EUR plus USD, or no market data at all, throws without changing the currency field.
    /// </summary>
    public void UseSelectedDataCurrency(WorkflowOperation operation)
    {
        var currencies = ResolveFormDatasets(operation)
            .Where(WorkflowPreparation.IsMarket)
            .Select(row => row.Metadata.Instrument.Currency)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (currencies.Length != 1)
        {
            throw new InvalidOperationException(currencies.Length == 0
                ? "Choose market data first, then use its currency."
                : "Selected instruments use several currencies. Choose the account currency and provide historical FX conversion data for the others.");
        }
        _currency.Text = currencies[0];
        RefreshWorkflowPresentation();
        _status.Text =
            $"Research account currency is {currencies[0]}. Initial cash and commission are now denominated in {currencies[0]}; review their amounts. The platform base-currency default is unchanged.";
    }

    /// <summary>
    /// Fills the research fold grid with planner suggestions for the selected data and window, but
    /// only in form mode. Without force it runs only when its inputs change, and it keeps folds the
    /// user has edited.
    /// </summary>
    private void PrepareResearchFolds(bool force = false)
    {
        if (!_workflowForms.TryGetValue(WorkflowOperation.Research, out var form) ||
            WorkflowMode(WorkflowOperation.Research) != WorkflowInputMode.Form)
        {
            return;
        }
        var selected = FormDatasetIds(WorkflowOperation.Research);
        // Ids are sorted, so selecting the same datasets in another order gives the same
        // signature; the display time zone is included because the fold texts are rendered in it.
        var signature = string.Join("|", selected.Order(StringComparer.Ordinal)) + "|" +
                        form.Fields["WindowStart"].Text + "|" + form.Fields["WindowEnd"].Text + "|" +
                        Preferences.DisplayTimeZoneId;
        if (!force && signature == _foldDataIdentity)
        {
            return;
        }
        // Stored before the edit and parse checks, so kept edits or a bad window are not rechecked
        // until an input changes or force is used.
        _foldDataIdentity = signature;
        var currentFoldText = JsonSerializer.Serialize(form.FoldRows);
        // Rows count as user-edited when any field is non-blank and the serialized rows differ
        // from the last automatic suggestion; empty or untouched suggested rows are replaced.
        if (!force &&
            form.FoldRows.Any(x => new[] { x.Id, x.TrainStart, x.TrainEnd, x.ValidationStart,
                x.ValidationEnd, x.OutOfSampleStart, x.OutOfSampleEnd }.Any(v =>
                    !string.IsNullOrWhiteSpace(v))) &&
            currentFoldText != _automaticFoldText)
        {
            _foldSuggestionNote.Text =
                "Your edited folds were kept. Use Suggest folds to replace them with windows for the selected data.";
            return;
        }
        // Renders an instant in the display zone with seven fractional-second digits and its
        // offset, using invariant culture so the text does not depend on the machine locale.
        string Display(DateTimeOffset time) => TimeZoneInfo.ConvertTime(time,
                Preferences.DisplayTimeZone)
            .ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", System.Globalization.CultureInfo.InvariantCulture);
        var selectedManifests = CatalogSelection(selected);
        // If any selected id has no catalogue entry, the method stops without a message and leaves
        // the existing folds.
        if (selectedManifests.Length != selected.Length)
        {
            return;
        }
        TimeWindow overallWindow;
        ResearchFoldSuggestion suggestion;
        try
        {
            // Window errors go to the fold note; the status bar also shows them only for an
            // explicit forced request.
            overallWindow = ReadWorkflowDateRange(WorkflowOperation.Research);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidOperationException)
        {
            _foldSuggestionNote.Text = exception.Message;
            if (force)
            {
                _status.Text = exception.Message;
            }
            return;
        }
        suggestion = ResearchFoldPlanner.Suggest(selectedManifests, overallWindow);
        if (force)
        {
            // Pending cell and row edits are cancelled before the rows are replaced, so no
            // half-edited row is left open on the grid.
            form.Folds.CancelEdit(DataGridEditingUnit.Cell);
            form.Folds.CancelEdit(DataGridEditingUnit.Row);
            ClearWorkflowValidation();
        }
        form.FoldRows.Clear();
        foreach (var fold in suggestion.Folds)
        {
            form.FoldRows.Add(new()
            {
                Id = fold.Id,
                TrainStart = Display(fold.Train.Start),
                TrainEnd = Display(fold.Train.End),
                ValidationStart = Display(fold.Validation.Start),
                ValidationEnd = Display(fold.Validation.End),
                OutOfSampleStart = Display(fold.OutOfSample.Start),
                OutOfSampleEnd = Display(fold.OutOfSample.End)
            });
        }
        // Saved so a later call can tell whether the user edited the rows afterwards.
        _automaticFoldText = JsonSerializer.Serialize(form.FoldRows);
        _foldSuggestionNote.Text = suggestion.Explanation;
        if (force)
        {
            _status.Text = suggestion.Explanation;
            _foldSuggestionNote.BringIntoView();
        }
    }

    public MenuItem DeleteResultMenuItem { get; }

    /// <summary>
    /// Builds the results grid's context menu with save and delete entries and wires their
    /// handlers.
    /// </summary>
    private void InitializeResultDeletion()
    {
        AutomationProperties.SetAutomationId(DeleteResultMenuItem, "DeleteSavedResult");
        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(SaveOptimizationResultsMenuItem);
        contextMenu.Items.Add(DeleteResultMenuItem);
        OutcomesGrid.ContextMenu = contextMenu;
        AutomationProperties.SetAutomationId(SaveOptimizationResultsMenuItem,
            "SaveOptimizationResults");
        SaveOptimizationResultsMenuItem.Click += async (_, _) =>
            await UiAsync(SaveSelectedOptimizationResultsAsync);
        OutcomesGrid.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Right-clicks outside a data row are ignored and keep normal handling.
            if (e.OriginalSource is not DependencyObject source ||
                ItemsControl.ContainerFromElement(OutcomesGrid, source) is not DataGridRow row)
            {
                return;
            }
            // A row that is already part of a multi-selection keeps the whole selection, so the
            // menu acts on all selected rows; any other row becomes the only selection.
            if (!OutcomesGrid.SelectedItems.Contains(row.Item))
            {
                OutcomesGrid.SelectedItem = row.Item;
            }
            row.Focus();
            e.Handled = true;
        };
        contextMenu.Opened += (_, _) =>
        {
            var selectedCount = OutcomesGrid.SelectedItems
                .OfType<ResultsRunSummary>()
                .Count();
            DeleteResultMenuItem.Header = selectedCount > 1
                ? $"Delete {selectedCount:N0} results…"
                : "Delete result…";
            // Delete is enabled for any number of selected summaries while idle. Save requires the
            // single current item to be an Optimize run with no verification error.
            DeleteResultMenuItem.IsEnabled = !_session.IsBusy && selectedCount > 0;
            SaveOptimizationResultsMenuItem.IsEnabled = OutcomesGrid.SelectedItem is ResultsRunSummary
                {
                    Operation: "Optimize", VerificationError: null
                };
        };
        DeleteResultMenuItem.Click += async (_, _) =>
            await UiAsync(async () => await DeleteSelectedRunAsync());
    }

    /// <summary>
    /// Deletes the selected saved runs after confirmation and returns whether at least one was
    /// deleted. The shown result is cleared only when it was actually removed.
    /// </summary>
    public async Task<bool> DeleteSelectedRunAsync(Func<string, bool>? confirm = null)
    {
        if (_session.IsBusy)
        {
            throw new InvalidOperationException(
                "Wait for the current operation before deleting a saved result.");
        }
        var rows = OutcomesGrid.SelectedItems.OfType<ResultsRunSummary>().ToArray();
        if (rows.Length == 0)
        {
            throw new InvalidOperationException("Select the saved results to delete.");
        }
        var ids = rows.Select(row => row.RunId).ToHashSet(StringComparer.Ordinal);
        // At most eight runs are listed; e.g. with 10 selected, eight lines are followed by "… and
        // 2 more".
        var names = string.Join("\n", rows.Take(8).Select(row =>
            $"{row.CompletedDisplay} · {row.StrategyName} · {row.RunId}"));
        if (rows.Length > 8)
        {
            names += $"\n… and {rows.Length - 8:N0} more";
        }
        var message = $"Permanently delete {rows.Length:N0} selected saved result(s)?\n\n{names}\n\n" +
                      "Their requests, results, charts, trade history and logs will be removed. " +
                      "Dataset copies and strategy source files are kept. This cannot be undone.";
        var accepted = confirm is not null
            ? confirm(message)
            : MessageBox.Show(this, message, "Delete saved result", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        if (!accepted)
        {
            return false;
        }

        // Bumping both versions before the await invalidates any read of a run that is about to be
        // deleted.
        _outcomeReadVersion++;
        _outcomeDisplayVersion++;
        var batch = await Track(_session.DeleteRunsAsync(ids.ToArray()));
        // Runs that failed to delete are still listed, so the shown result is cleared only when it
        // was in the request and no longer exists.
        var remaining = _session.ListRunIds().ToHashSet(StringComparer.Ordinal);
        if ((_shownRunSummary is not null && ids.Contains(_shownRunSummary.RunId) &&
             !remaining.Contains(_shownRunSummary.RunId)) ||
            (LastOutcome is not null && ids.Contains(LastOutcome.RunId) &&
             !remaining.Contains(LastOutcome.RunId)))
        {
            // Bumped again because reads started during the deletion would otherwise still count
            // as current.
            _outcomeReadVersion++;
            _outcomeDisplayVersion++;
            _shownVerifiedRun = null;
            ResetTrialReview();
            _shownRunSummary = null;
            LastOutcome = null;
            _resultHeading.Text = "Select a saved run";
            _resultNote.Text = "The selected saved result was deleted.";
            _outcomeJson.Clear();
            _metrics.Children.Clear();
            PositionsGrid.ItemsSource = null;
            OrdersGrid.ItemsSource = null;
            ResultParametersGrid.ItemsSource = null;
            _resultParameterNote.Text = "";
            _trialGrid.ItemsSource = null;
            _foldGrid.ItemsSource = null;
            SetResultsLogs(null);
            SetTradeHistory(null);
            ResultsEquityChart.SetUnavailable("Select a saved run to inspect its equity curve.");
        }
        await RefreshRunsAsync();
        _status.Text = $"{batch.Deleted:N0} saved result(s) deleted. Dataset copies and strategy sources are kept.";
        // Partial failures keep the success count in the message and list each failure beneath it.
        if (batch.Failures.Length != 0)
        {
            ErrorPresentation.ShowMessage(_status,
                _status.Text + "\n" + string.Join("\n", batch.Failures),
                "The remaining results are still listed. Review the error and retry those rows.",
                ErrorContext.Results, "Some results could not be deleted");
        }
        return batch.Deleted > 0;
    }

    public MenuItem SaveOptimizationResultsMenuItem { get; }

    /// <summary>
    /// Exports a single selected Optimize run to a CSV file chosen by the user; other rows do
    /// nothing.
    /// </summary>
    private async Task SaveSelectedOptimizationResultsAsync()
    {
        if (OutcomesGrid.SelectedItem is not ResultsRunSummary

            {
                Operation: "Optimize"
            } row)
        {
            return;
        }
        var picker = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            FileName = "optimization-" + row.RunId + ".csv",
            OverwritePrompt = true
        };
        if (picker.ShowDialog(this) == true)
        {
            var exported = await ExportOptimizationResultsAsync(row.RunId, picker.FileName);
            _status.Text = $"Saved {exported:N0} optimization candidates to {picker.FileName}.";
        }
    }

    public Task<int> ExportOptimizationResultsAsync(string runId, string path)
    {
        // The zone is read before switching to the thread pool, so the export uses the value
        // current at call time.
        var zone = Preferences.DisplayTimeZone;
        return Task.Run(() =>
        {
            var verified = _session.ReadVerifiedRun(runId);
            var csv = OptimizationResultsCsv.Create(verified, zone);
            var destination = Path.GetFullPath(path);
            // The temporary file sits beside the destination with a random suffix, so the final
            // move replaces the target in one step and an interrupted write never leaves a partial
            // CSV at the chosen path.
            var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 with a byte order mark.
                File.WriteAllText(temp, csv, new UTF8Encoding(true));
                File.Move(temp, destination, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists; this removes it
                // only when writing or moving failed.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            // The count returned is the number of search trials in the verified run, which the
            // caller reports as candidates saved.
            return verified.Outcome.Search.Trials.Length;
        });
    }

    public ResultsRunSummary? SelectedRunSummary => _shownRunSummary;
    /// <summary>
    /// Adds the result columns, then menus and selection behaviour. Selecting a row loads its
    /// verified result after a short debounce.
    /// </summary>
    private void ConfigureResultsList()
    {
        Column("Date", nameof(ResultsRunSummary.CompletedDisplay),
            nameof(ResultsRunSummary.CompletedUtc), 1.55, helpKey: "CompletionHelp");
        Column("Time elapsed", nameof(ResultsRunSummary.ElapsedMinutes),
            nameof(ResultsRunSummary.ElapsedMinutes), .75, format: "{0:0.00} min",
            helpKey: "ElapsedHelp");
        Column("Symbol", nameof(ResultsRunSummary.Symbols), nameof(ResultsRunSummary.Symbols),
            .7, helpKey: "SymbolsHelp");
        Column("Strategy name", nameof(ResultsRunSummary.StrategyName),
            nameof(ResultsRunSummary.StrategyName), 1.6);
        Column("# of Trades", nameof(ResultsRunSummary.TradeCount),
            nameof(ResultsRunSummary.TradeCount), .8, "N0", "TradesHelp");
        Column("Profit %", nameof(ResultsRunSummary.ProfitPercent),
            nameof(ResultsRunSummary.ProfitPercent), .7, "0.00", "ProfitHelp");
        Column("DD %", nameof(ResultsRunSummary.DrawdownPercent),
            nameof(ResultsRunSummary.DrawdownPercent), .7, "0.00", "DrawdownHelp");
        Column("Sharpe ratio", nameof(ResultsRunSummary.SharpeRatio),
            nameof(ResultsRunSummary.SharpeRatio), .8, "0.000", "SharpeHelp");
        Column("CAGR", nameof(ResultsRunSummary.CagrPercent),
            nameof(ResultsRunSummary.CagrPercent), .8, "{0:0.00}%", "CagrHelp");
        Column("Pain Idx", nameof(ResultsRunSummary.PainIndexPercent),
            nameof(ResultsRunSummary.PainIndexPercent), .8, "{0:0.00}%", "PainHelp");
        Column("Smoothness", nameof(ResultsRunSummary.Smoothness),
            nameof(ResultsRunSummary.Smoothness), .85, "0.000", "SmoothnessHelp");
        Column("Operation", nameof(ResultsRunSummary.Operation),
            nameof(ResultsRunSummary.Operation), .8);
        Column("Status", nameof(ResultsRunSummary.Status),
            nameof(ResultsRunSummary.Status), 1.1);
        Column("Result scope", nameof(ResultsRunSummary.Scope),
            nameof(ResultsRunSummary.Scope), 1.4);
        InitializeResultDeletion();
        OutcomesGrid.CanUserSortColumns = true;
        OutcomesGrid.SelectionMode = DataGridSelectionMode.Extended;
        OutcomesGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        OutcomesGrid.SelectionChanged += async (_, _) =>
        {
            // Selection changes made by code under _updating do not start a read.
            if (_updating)
            {
                return;
            }
            // Every real change, including a switch to a non-summary item, takes a new version and
            // invalidates earlier reads.
            var version = ++_outcomeReadVersion;
            _outcomeDisplayVersion++;
            var selectedItem = OutcomesGrid.SelectedItem;
            if (selectedItem is not ResultsRunSummary row)
            {
                return;
            }
            BeginResultRead();
            await UiAsync(async () =>
            {
                try
                {
                    // Debounce: if three rows are crossed within 35 ms, only the last one's
                    // version still matches, and only that row is read.
                    await Task.Delay(35);
                    if (version != _outcomeReadVersion)
                    {
                        return;
                    }
                    var verified = await ReadSelectedResultAsync(row.RunId, version);
                    if (verified is not null && version == _outcomeReadVersion)
                    {
                        await ShowOutcomeAsync(verified.Outcome, verified, version);
                    }
                }
                catch (Exception exception)
                {
                    // Errors from reads that a newer selection has already replaced are dropped
                    // instead of being shown.
                    if (version != _outcomeReadVersion)
                    {
                        return;
                    }
                    ShowUnverifiedRun(row.RunId, exception);
                }
            });
        };
    }

    /// <summary>
    /// Re-selects the row for the shown run without starting another read. It changes the selection
    /// only when that row is not already selected, so an existing multi-selection is kept.
    /// </summary>
    private void SelectShownResultRow(string runId)
    {
            var wasUpdating = _updating;
            _updating = true;
            try
            {
                var shown = OutcomesGrid.Items
                    .OfType<ResultsRunSummary>()
                    .FirstOrDefault(row => row.RunId == runId);
                if (shown is not null && !OutcomesGrid.SelectedItems.Contains(shown))
                    OutcomesGrid.SelectedItem = shown;
            }
            finally { _updating = wasUpdating; }
    }

    /// <summary>
    /// Shows a run whose evidence failed verification. It clears every result pane and uses a
    /// placeholder summary, so no unverified data stays on screen.
    /// </summary>
    private void ShowUnverifiedRun(string runId, Exception exception)
    {
        // Only the display version is bumped, so the read that reported this failure is not itself
        // invalidated.
        _outcomeDisplayVersion++;
        _shownDisplay = null;
        _shownVerifiedRun = null;
        ResetTrialReview();
        LastOutcome = null;
        _shownRunSummary = ResultsRunSummary.Unverified(runId, exception);
        SelectShownResultRow(runId);
        _resultHeading.Text = "Saved run · verification failed";
        ErrorPresentation.Show(_resultNote, exception, ErrorContext.Results,
            "Run " + runId + " did not pass verification");
        SetResultsLogs(null);
        SetTradeHistory(null);
        ResultParametersGrid.ItemsSource = null;
        _resultParameterNote.Text =
            "Saved parameters are unavailable because this result did not verify.";
        _outcomeJson.Clear();
        _metrics.Children.Clear();
        PositionsGrid.ItemsSource = null;
        OrdersGrid.ItemsSource = null;
        _trialGrid.ItemsSource = null;
        _foldGrid.ItemsSource = null;
        ResultsEquityChart.SetUnavailable("No equity curve: " +
            "this saved run did not pass verification.\n" +
            ErrorRecovery.Sanitize(exception.Message));
    }

    /// <summary>
    /// Re-renders row times after a display time zone change. Trial details are redrawn only while
    /// a verified run is shown.
    /// </summary>
    private void RefreshResultTimeLabels()
    {
        foreach (var row in OutcomesGrid.Items.OfType<ResultsRunSummary>())
        {
            row.SetDisplayTimeZone(Preferences.DisplayTimeZone);
        }
        if (_shownVerifiedRun is not null)
        {
            ShowTrialDetails(_inspectedTrial);
        }
    }

    /// <summary>
    /// Creates the verified result cache on first use and reuses it afterwards; its display cache
    /// is stored under the workspace root.
    /// </summary>
    private void EnsureResultCache()
    {
        if (_resultCache is not null)
        {
            return;
        }
        _resultCache = new VerifiedResultCache(_session.ReadVerifiedRun,
            _session.VerifyUnchangedRunEvidence);
        _resultCache.EnableDisplayCache(_session.Options.WorkspaceRoot);
    }
}

/*
 * Nested MainWindow helper classes that hold the values captured by event handlers and callbacks
 * for several panels. Most of them read and write shared dictionaries on the owning window, keyed
 * by workflow operation, selection and symbol. The increment editors follow a fixed sequence:
 * ReadEstimateAsync samples the chosen datasets, ApplyEstimateAsync awaits that result and fills
 * only empty, unedited boxes, and IsCurrent discards results for forms rebuilt in the meantime.
 * The other scopes cover JPX rule and confirmation bookkeeping, quote-age limits, the activation
 * panel and its refresh timer, result selection, workflow form fields, fold plans, chart tracking
 * and waiting for the session to go idle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class vf
    {
        /// <summary>
        /// Joins the two source labels with " · ", then appends the estimate caveat, the detection
        /// marker and any failure, in that order. For example, with the tick box tagged as an
        /// estimate, detection running and no failure, the note is both labels, then the caveat,
        /// then " · Detecting from a small sample…".
        /// </summary>
        internal void UpdateNote()
        {
            note.Text = string.Join(" · ",
                IncrementSourceLabel("Tick", tick, instrument.PriceTickSize.HasValue, tickEdited),
                IncrementSourceLabel("Quantity", step, instrument.QuantityStep.HasValue, stepEdited));
            if (Equals(tick.Tag, "observed-estimate") || Equals(step.Tag, "observed-estimate"))
                note.Text += ". Estimates are editable: a fixed observed price step and size granularity, not verified exchange price bands or order lots.";
            if (detecting)
                note.Text += " · Detecting from a small sample…";
            if (failure is not null)
                note.Text = note.Text + " · " + failure;
        }

        internal void OnTickTextChanged(object sender, TextChangedEventArgs e)
        {
            // ApplyEstimateAsync sets applying while it writes estimated text. Without this guard,
            // its own Text assignment would mark the box as user-edited and clear the tag it had
            // just set.
            if (applying)
                return;
            // A user edit stops later estimates from overwriting the box. Clearing the tag drops
            // the estimate caveat from the note.
            tickEdited = true;
            tick.Tag = null;
            UpdateNote();
        }

        internal void OnStepTextChanged(object sender, TextChangedEventArgs e)
        {
            if (applying)
                return;
            // Mirrors the tick handler for the quantity-step box.
            stepEdited = true;
            step.Tag = null;
            UpdateNote();
        }

        /// <summary>
        /// One 8-second timeout covers both the wait for a shared estimation slot and every sample
        /// read. Samples are read one dataset at a time and analysed together.
        /// </summary>
        internal async Task<InstrumentObservationEstimate> ReadEstimateAsync()
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
            // If the wait times out, the exception is thrown before the try block, so no slot is
            // released that was never acquired.
            await fks._instrumentEstimateSlots.WaitAsync(timeout.Token);
            try
            {
                List<DatasetHeadPreview> samples = new();
                foreach (DatasetManifest input in inputs)
                    samples.Add(await fks._session.Catalog.ReadInstrumentSampleAsync(input.DatasetId, timeout.Token));
                return InstrumentObservationEstimates.Analyze(samples);
            }
            finally
            {
                fks._instrumentEstimateSlots.Release();
            }
        }

        /// <summary>
        /// True only while the dispatcher is not shutting down, the operation's stored signature
        /// starts with this selection plus a colon, and the editor registered for this symbol is
        /// still this exact tick box. The colon keeps selection "ab" from matching a signature
        /// "abc:…".
        /// </summary>
        internal bool IsCurrent() =>
            !fks.Dispatcher.HasShutdownStarted
            && fks._incrementSignatures.TryGetValue(operation, out string? signature)
            && signature.StartsWith(selection + ":", StringComparison.Ordinal)
            && fks._incrementEditors[operation].TryGetValue(instrument.Symbol, out var editors)
            && ReferenceEquals(editors.Item1, tick);

        internal async Task ApplyEstimateAsync()
        {
            try
            {
                // Awaits the estimate task started for this scope. Its failures are handled by the
                // filtered catch below.
                InstrumentObservationEstimate estimate = await task;
                // The form may have been rebuilt or reselected while sampling ran. A stale result
                // is then dropped, and the finally block also skips the note update.
                if (!IsCurrent())
                    return;
                // Estimates are never written into a form while a session task runs; the user is
                // told to reselect the data instead.
                if (fks._session.IsBusy)
                {
                    failure = "Detection finished during an active task; choose data again to apply estimates.";
                    return;
                }
                // Set before any Text assignment so the TextChanged handlers ignore these writes.
                // The finally block resets it on every path.
                applying = true;
                // A value is filled in only when the user has not edited the box, the box is blank
                // and the estimate actually has a value.
                if (!tickEdited && string.IsNullOrWhiteSpace(tick.Text) && estimate.PriceTickSize is decimal priceTick)
                {
                    tick.Tag = "observed-estimate";
                    tick.Text = priceTick.ToString(CultureInfo.InvariantCulture);
                }
                if (!stepEdited && string.IsNullOrWhiteSpace(step.Text) && estimate.QuantityStep is decimal quantityStep)
                {
                    step.Tag = "observed-estimate";
                    step.Text = quantityStep.ToString(CultureInfo.InvariantCulture);
                }
                // After filling, the dataset parameter defaults and the workflow display are
                // recomputed so that they reflect the new values.
                fks.ApplyDatasetParameterDefaults(operation, false);
                fks.RefreshWorkflowPresentation();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or OperationCanceledException or JsonException)
            {
                if (IsCurrent())
                    failure = ex is OperationCanceledException
                        ? "Sample detection timed out; enter missing values manually."
                        : "Sample detection unavailable; enter missing values manually.";
            }
            finally
            {
                // Runs on success, stale results and failures alike, so the detecting marker never
                // stays stuck on.
                applying = false;
                detecting = false;
                if (IsCurrent())
                    UpdateNote();
            }
        }
    }

    private sealed class IncrementConventionScope
    {
        public MainWindow owner;
        public string selection;
        public WorkflowOperation operation;

        /// <summary>
        /// Builds the convention from the instrument's own tick and step, keeping each estimate
        /// flag only if the saved convention marked it as an estimate and its value still matches.
        /// For example, a saved estimated tick of 0.5 with an instrument tick of 0.5 stays an
        /// estimate, but an instrument tick of 1 does not.
        /// </summary>
        internal RunInstrumentConvention ConventionFor(InstrumentConfig instrument)
        {
            RunInstrumentConvention? saved = owner.RunConventions.Get(selection, instrument.Symbol);
            // A copy of the JPX periods is recorded only when it is non-empty, so an empty list
            // leaves previously loaded rules in place. The confirmation flag below is recorded
            // every time.
            if (instrument.JpxTickPeriods is { Length: > 0 })
                owner._jpxLoadedRules[(operation, selection, instrument.Symbol)] = instrument.JpxTickPeriods.ToArray();
            owner._jpxRawConfirmations[(operation, selection, instrument.Symbol)] = instrument.JpxRawPricesConfirmed;
            return new RunInstrumentConvention(instrument.PriceTickSize, instrument.QuantityStep, null)
            {
                JpxRawPricesConfirmed = instrument.JpxRawPricesConfirmed,
                PriceTickIsEstimate = saved?.PriceTickIsEstimate == true && saved.PriceTickSize == instrument.PriceTickSize,
                QuantityStepIsEstimate = saved?.QuantityStepIsEstimate == true && saved.QuantityStep == instrument.QuantityStep
            };
        }
    }

    private sealed class IncrementFormScope
    {
        public WorkflowOperation operation;
        public MainWindow owner;
    }

    private sealed class IncrementInstrumentScope
    {
        public InstrumentConfig instrument;
        public IncrementFormScope form;

        /// <summary>
        /// Matches a dataset to this instrument by symbol alone. MatchesRawInstrument also requires
        /// raw price basis.
        /// </summary>
        internal bool MatchesInstrument(DatasetManifest dataset) =>
            dataset.Metadata.Instrument.Symbol == instrument.Symbol;

        internal bool MatchesRawInstrument(DatasetManifest dataset) =>
            dataset.Metadata.Instrument.Symbol == instrument.Symbol && dataset.Metadata.PriceBasis == PriceBasis.Raw;
    }

    private sealed class JpxConfirmationScope
    {
        public (WorkflowOperation, string, string) key;
        public CheckBox confirm;
        public IncrementInstrumentScope instrumentScope;

        /// <summary>
        /// An indeterminate checkbox counts as unconfirmed. Removing the operation's signature
        /// makes IsCurrent fail for any pending estimate of this operation until a new signature is
        /// stored, and the forms and display are then refreshed.
        /// </summary>
        internal void OnConfirmChanged(object sender, RoutedEventArgs e)
        {
            instrumentScope.form.owner._jpxRawConfirmations[key] = confirm.IsChecked == true;
            instrumentScope.form.owner._incrementSignatures.Remove(instrumentScope.form.operation);
            instrumentScope.form.owner.RefreshWorkflowIncrementForms();
            instrumentScope.form.owner.RefreshWorkflowPresentation();
        }
    }

    private sealed class JpxRuleScope
    {
        public MainWindow owner;
        public WorkflowOperation operation;

        /// <summary>
        /// Returns the instrument unchanged when no JPX rules apply. Otherwise it attaches the
        /// rules and the Tokyo exchange time zone.
        /// </summary>
        internal InstrumentConfig WithJpxRules(InstrumentConfig instrument)
        {
            JpxTickPeriod[]? rules = owner.JpxRules(operation, instrument);
            if (rules is null)
                return instrument;
            return instrument with
            {
                JpxTickPeriods = rules,
                ExchangeTimeZoneId = "Asia/Tokyo",
                JpxRawPricesConfirmed = owner._jpxRawConfirmations.TryGetValue((operation, owner.IncrementSelection(operation), instrument.Symbol), out bool confirmed)
                    ? confirmed
                    : owner.RunConventions.Get(owner.IncrementSelection(operation), instrument.Symbol)?.JpxRawPricesConfirmed ?? false
            };
        }
    }

    private sealed class QuoteAgeScope
    {
        public HashSet<string> quotes;
        public long? ticks;

        /// <summary>
        /// A maximum quote age is kept only when the execution feed mode is its default value and
        /// the symbol is in the quotes set. For example, a symbol outside the set, or any
        /// non-default feed mode, gets null.
        /// </summary>
        internal InstrumentConfig WithQuoteAge(InstrumentConfig instrument) => instrument with
        {
            MarketOrderQuoteMaximumAgeTicks = instrument.ExecutionFeedMode != default || !quotes.Contains(instrument.Symbol) ? null : ticks
        };
    }

    private sealed class ActivationPanelScope
    {
        public OnlineActivationClient client;
        public MainWindow owner;
        public TextBlock state;
        public TextBlock expiry;
        public TextBlock status;
        public Button trial;
        public bool busy;
        public TextBlock diagnostics;
        public bool actionFailed;
        public TextBlock actionStatus;
        public WrapPanel row;
        public PasswordBox key;
        public DispatcherTimer timer;

        internal void Refresh()
        {
            // Publishes the client status on the owner so that other code sees the same value this
            // panel shows.
            ActivationStatus current = client.Status;
            owner.CurrentActivationStatus = current;
            // Licensed states split into trial and paid by EntitlementKind; unlicensed states are
            // labelled by online phase.
            state.Text = current.IsLicensed
                ? current.EntitlementKind == "trial" ? "Trial active" : "Licence active"
                : current.OnlinePhase switch
                {
                    OnlineActivationPhase.Checking => "Checking activation…",
                    OnlineActivationPhase.Reconnecting => "Reconnecting activation…",
                    OnlineActivationPhase.RecoveryRequired => "Licence recovery needed",
                    OnlineActivationPhase.StorageUnavailable => "Activation storage needs attention",
                    OnlineActivationPhase.Expired => "Trial or licence expired",
                    _ => "Not activated"
                };
            // "Last verified expiry" is used when the status is unlicensed but not in the Expired
            // state. The expiry is shown in both local time and UTC.
            expiry.Text = current.LicenseExpiresUtc is DateTimeOffset expires
                ? $"{(!current.IsLicensed && current.State != ActivationState.Expired ? "Last verified expiry" : current.EntitlementKind == "trial" ? "Trial expires" : "Paid through")}: {expires.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz} (local time)\n{expires.UtcDateTime:yyyy-MM-dd HH:mm:ss 'UTC'}"
                : "No active trial or licence has been confirmed on this PC.";
            status.Text = current.Message;
            trial.Content = current.CanStartTrial ? "Start 14-day trial" : "Restore saved licence";
            // The trial/restore button is disabled while an action runs, once a licence is active,
            // and during the initial check.
            trial.IsEnabled = !busy && !current.IsLicensed && current.OnlinePhase != OnlineActivationPhase.Checking;
            diagnostics.Text = $"Status code: {current.DiagnosticCode}\nLast check: {current.LastCheckUtc:u}\nLast confirmed: {current.LastConfirmedUtc:u}";
            // Clears an earlier action failure once the status reports licensed with diagnostic
            // "active", so a timer refresh can clear the error without any user action.
            if (actionFailed && current.IsLicensed && current.DiagnosticCode == "active")
            {
                actionFailed = false;
                owner.LastActivationError = null;
                actionStatus.Text = "Activation recovered automatically. The expiry is shown above.";
            }
        }

        /// <summary>
        /// Calls made while an action is running are ignored. Only deactivation is blocked by
        /// running tasks or by execution workspaces that cannot close.
        /// </summary>
        internal async Task RunAsync(string action)
        {
            if (busy)
                return;
            if (action == "deactivate" && (owner._session.IsBusy || owner._executionWorkspaces.Any(w => !w.CanClose)))
            {
                actionStatus.Text = "The licence remains active. Stop active tasks and strategies, then disconnect broker sessions and data feeds before deactivating this PC. Starting a trial or activating a licence does not require disconnecting.";
                return;
            }
            busy = true;
            row.IsEnabled = false;
            actionStatus.Text = "Checking activation…";
            try
            {
                // Any action string other than deactivate, trial or refresh is treated as
                // activation with the trimmed password-box key.
                if (action == "deactivate")
                    await client.DeactivateAsync(default);
                else if (action == "trial")
                    await client.StartTrialAsync(default);
                else if (action == "refresh")
                    await client.RefreshAsync(default);
                else
                {
                    await client.ActivateAsync(key.Password.Trim(), default);
                    // The key is cleared only after ActivateAsync returns without throwing; a
                    // failed attempt keeps it in the box for a retry.
                    key.Clear();
                }
                actionStatus.Text = client.Status.IsLicensed ? "Activation confirmed for this PC. The expiry is shown above." : client.Status.Message;
                // A call that returns normally but leaves the status unlicensed still counts as a
                // failure, and the status message becomes the stored error.
                actionFailed = !client.Status.IsLicensed;
                owner.LastActivationError = actionFailed ? client.Status.Message : null;
            }
            catch (Exception ex)
            {
                actionFailed = true;
                // ActivationException messages are shown after passing through
                // ErrorRecovery.Sanitize; any other exception gets a fixed message.
                owner.LastActivationError = ex is ActivationException
                    ? ErrorRecovery.Sanitize(ex.Message)
                    : "Activation could not be confirmed. Your saved key is retained; check your connection and refresh the status.";
                actionStatus.Text = owner.LastActivationError;
            }
            finally
            {
                // Re-enables the row and refreshes whatever the outcome, so the panel reflects the
                // client's final status.
                busy = false;
                row.IsEnabled = true;
                Refresh();
            }
        }

        /// <summary>
        /// Starts a trial when the client allows it and otherwise refreshes. It is async void so it
        /// can be used directly as a UI callback.
        /// </summary>
        internal async void StartTrialOrRefresh() => await RunAsync(client.Status.CanStartTrial ? "trial" : "refresh");

        internal async void Activate() => await RunAsync("activate");

        internal async void Deactivate() => await RunAsync("deactivate");

        /// <summary>
        /// Any failure to copy the saved key falls through to the fallback message rather than
        /// propagating.
        /// </summary>
        internal void CopyKey()
        {
            try
            {
                Clipboard.SetText(client.SavedLicenseKey);
                actionStatus.Text = "Licence key copied. Paste it only into the official checkout or your replacement PC.";
            }
            catch
            {
                actionStatus.Text = "No saved key could be copied. Start a trial or activate first.";
            }
        }

        internal async void RefreshStatus() => await RunAsync("refresh");

        internal void OnTimerTick(object sender, EventArgs e)
        {
            // Timer refreshes are skipped while an action runs; the action's finally block
            // refreshes once it ends.
            if (!busy)
                Refresh();
        }

        internal void OnRenewRequested(object sender, RoutedEventArgs e) => client.StartRenewing();

        /// <summary>
        /// Starts renewal, refreshes at once and then starts periodic refreshes. Unloading the
        /// panel or closing the window stops the timer.
        /// </summary>
        internal void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            client.StartRenewing();
            Refresh();
            timer.Start();
        }

        internal void OnPanelUnloaded(object sender, RoutedEventArgs e) => timer.Stop();

        internal void OnWindowClosed(object sender, EventArgs e) => timer.Stop();
    }

    private sealed class ResultSelectionScope
    {
        public MainWindow owner;
        public string selectedId;
        public HashSet<string> selectedIds;

        /// <summary>
        /// Row predicates: the first matches the single selected run, the second matches any run in
        /// the selected set.
        /// </summary>
        internal bool IsSelectedRow(ResultsRunSummary row) => row.RunId == selectedId;

        internal bool IsInSelection(ResultsRunSummary run) => selectedIds.Contains(run.RunId);
    }

    private sealed class ResultSummaryScope
    {
        public string id;
        public ResultSelectionScope selection;

        /// <summary>
        /// Reads the summary for the captured run id from the owner's result cache.
        /// </summary>
        internal ResultsRunSummary ReadSummary() => selection.owner._resultCache.ReadSummary(id);
    }

    private sealed class WorkflowFormScope
    {
        public MainWindow owner;
        public WorkflowOperation operation;
        public WorkflowFormControls state;

        /// <summary>
        /// The plain-named methods go through owner.RunUi; the "Now" variants perform the work
        /// directly.
        /// </summary>
        internal void LoadParameters() => owner.RunUi(LoadParametersNow);

        internal void LoadParametersNow() => owner.LoadWorkflowParameters(operation);

        internal void SaveOptimization() => owner.RunUi(owner.SaveOptimizationParameters);

        internal void LoadOptimization() => owner.RunUi(owner.LoadOptimizationParameters);

        internal void OnOptionChecked(object sender, RoutedEventArgs e) => owner.RefreshWorkflowPresentation();

        internal void OnOptionUnchecked(object sender, RoutedEventArgs e) => owner.RefreshWorkflowPresentation();

        internal void OnChoiceChecked(object sender, RoutedEventArgs e) => owner.RefreshWorkflowPresentation();

        internal void OnChoiceUnchecked(object sender, RoutedEventArgs e) => owner.RefreshWorkflowPresentation();

        internal void EvaluateAll() => owner.RunUi(EvaluateAllNow);

        internal void EvaluateAllNow() => owner.EvaluateAllCombinations(operation);

        internal void PrepareFolds() => owner.RunUi(PrepareFoldsNow);

        internal void PrepareFoldsNow() => owner.PrepareResearchFolds(true);

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => owner.RefreshWorkflowPresentation();

        /// <summary>
        /// A user edit of the JSON switches the operation's mode off. The owner's writing flag
        /// keeps programmatic writes from doing the same.
        /// </summary>
        internal void OnJsonTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!owner._writingWorkflowJson)
                owner.SetWorkflowMode(operation, false);
            owner.RefreshWorkflowPresentation();
        }

        /// <summary>
        /// The entry is registered in Fields under its key for later reads such as ReadInt. The
        /// control name combines the operation and the key, and the field gets right and bottom
        /// margins of 12 and 8.
        /// </summary>
        internal void AddField(string key, string label, string initial, Panel parent, double width = 205)
        {
            TextBox entry = Entry(operation.ToString() + key, initial);
            state.Fields.Add(key, entry);
            StackPanel field = Field(label, entry, width);
            field.Margin = new Thickness(0, 0, 12, 8);
            parent.Children.Add(field);
        }
    }

    private sealed class FoldPlanScope
    {
        public MainWindow owner;
        public WorkflowFormControls state;

        /// <summary>
        /// Builds the training, validation and out-of-sample windows, parsing each start with false
        /// and each end with true in the display time zone.
        /// </summary>
        internal FoldPlan ToFoldPlan(WorkflowFoldRow row) => new(
            ResearchDateInput.FoldId(row.Id),
            new TimeWindow(
                ResearchDateInput.Parse(row.TrainStart, owner.Preferences.DisplayTimeZoneId, false),
                ResearchDateInput.Parse(row.TrainEnd, owner.Preferences.DisplayTimeZoneId, true)),
            new TimeWindow(
                ResearchDateInput.Parse(row.ValidationStart, owner.Preferences.DisplayTimeZoneId, false),
                ResearchDateInput.Parse(row.ValidationEnd, owner.Preferences.DisplayTimeZoneId, true)),
            new TimeWindow(
                ResearchDateInput.Parse(row.OutOfSampleStart, owner.Preferences.DisplayTimeZoneId, false),
                ResearchDateInput.Parse(row.OutOfSampleEnd, owner.Preferences.DisplayTimeZoneId, true)));

        /// <summary>
        /// NumberStyles.None accepts only digits once whitespace is trimmed. For example, " 42 "
        /// gives 42, while "-3", "+5" and "1,000" throw FormatException.
        /// </summary>
        internal int ReadInt(string key) =>
            int.Parse(state.Fields[key].Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
    }

    private sealed class ChartWindowScope
    {
        public MainWindow owner;
        public ChartWindow chart;

        /// <summary>
        /// Only selected datasets of kind bars, trades or quotes count as chart data.
        /// </summary>
        internal bool IsSelectedChartData(DatasetManifest dataset) =>
            owner._selectedDatasetIds.Contains(dataset.DatasetId)
            && dataset.Metadata.Kind is DataKind.Bars or DataKind.Trades or DataKind.Quotes;

        /// <summary>
        /// Closing a chart drops it from the owner's list of open chart windows.
        /// </summary>
        internal void OnChartClosed(object sender, EventArgs e) => owner._chartWindows.Remove(chart);
    }

    private sealed class IdleWaitScope
    {
        public MainWindow owner;
        public TaskCompletionSource idle;

        internal void CheckIdle()
        {
            // TrySetResult makes repeated checks after completion harmless.
            if (!owner._session.IsBusy)
                idle.TrySetResult();
        }
    }

    private sealed partial class wx
    {
        public MainWindow fqo;
        public bool layoutQueued;
        public ScrollViewer viewport;
        public WrapPanel toolbar;
        public StackPanel strategy;
        public GridSplitter splitter;
        public RowDefinition problemsRow;
        public Grid page;
    }
}

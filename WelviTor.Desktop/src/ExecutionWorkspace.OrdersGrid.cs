/*
 * Builds the pending-orders panel of the execution workspace and keeps it current: a multi-select
 * grid of broker orders, a cancel button with a status line, a collapsible manual order form, and
 * a right-click menu to cancel or modify orders. A right-click first selects the row under the
 * pointer; the menu's opening handler then calls PrepareExecutionPendingOrderMenu, which refreshes
 * button and menu enablement and captures per-order contexts into _executionOrderMenuContexts, and
 * that field is cleared when the menu closes. BuildExecutionPendingOrderRows turns a snapshot into
 * grid rows, and UpdateExecutionGridItems merges new rows into the bound collection while keeping
 * the selection and current cell. PollExecutionAsync starts at most one poll at a time;
 * RunExecutionPollAsync picks recovery or a normal poll, and ReportExecutionError maps exceptions
 * to stable error codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelviTor.Activation;
using WelviTor.Execution;
using WelviTor.Studio;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    private FrameworkElement BuildExecutionOrders()
    {
        // Five rows: title, the grid (the star row takes the spare height), the hint text, the
        // cancel action panel and the manual order expander.
        Grid body = Rows(GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto);
        At(body, Label("Pending orders", 17, FontWeights.SemiBold), 0);
        Column(ExecutionOrdersGrid, "Submitted time", "SubmittedUtc");
        // Indexes 0 and 1 are the two time columns because they are added before the eight
        // order-field columns below.
        ExecutionOrdersGrid.Columns[0].Width = 220; ExecutionOrdersGrid.Columns[0].MinWidth = 210;
        Column(ExecutionOrdersGrid, "Last update time", "LastUpdatedUtc");
        ExecutionOrdersGrid.Columns[1].Width = 220; ExecutionOrdersGrid.Columns[1].MinWidth = 210;
        foreach (var field in new[] { nameof(BrokerOrder.BrokerOrderId), nameof(BrokerOrder.Symbol), nameof(BrokerOrder.Side), nameof(BrokerOrder.Type), nameof(BrokerOrder.Quantity), nameof(BrokerOrder.FilledQuantity), nameof(BrokerOrder.LimitPrice), nameof(BrokerOrder.Status) }) Column(ExecutionOrdersGrid, field, field);
        // A NaN height lets the grid size to its row, and extended full-row selection is what
        // makes the Ctrl-click and Shift-click multi-selection in the hint work.
        ExecutionOrdersGrid.Height = double.NaN; ExecutionOrdersGrid.MinHeight = 120; ExecutionOrdersGrid.SelectionMode = DataGridSelectionMode.Extended; ExecutionOrdersGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        At(body, ExecutionOrdersGrid, 1);
        At(body, Label("Ctrl-click or Shift-click to select multiple orders, then right-click to cancel. Submitted time uses broker time when available, otherwise the exact local submission record. Last update time is the latest confirmed submission or amendment; pending and rejected changes do not advance it. Unknown times remain blank.", 11, null, Muted), 2);
        CancelExecutionOrderButton = Button("Cancel selected pending order", "ExecutionCancelOrder", RequestSelectedExecutionOrderCancellation);
        var orderAction = new StackPanel(); orderAction.Children.Add(CancelExecutionOrderButton);
        ExecutionPendingOrderActionStatus.Identify("ExecutionPendingOrderActionStatus");
        StudioTheme.Bind(ExecutionPendingOrderActionStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        orderAction.Children.Add(ExecutionPendingOrderActionStatus);
        At(body, orderAction, 3);
        var form = BuildExecutionOrderForm();
        // The direct-trading check is awaited before submission, so an exception from it ends the
        // handler before any order is sent; each click uses a fresh GUID in "N" format (32 hex
        // digits, no hyphens) as the submission key.
        SubmitExecutionOrderButton = ExecutionButton("Submit this order", "ExecutionSubmitOrder", async () =>
        {
            var order = ReadExecutionOrderForm();
            await EnsureDirectTradingAsync([order.Symbol], acknowledgeTrustedCode: true);
            await RequireExecution().SubmitManualAsync(order, Guid.NewGuid().ToString("N"));
        });
        form.Children.Add(SubmitExecutionOrderButton);
        var manualScroll = new ScrollViewer { Content = form, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var manual = new Expander { Header = "Manual order · broker rules apply", Content = manualScroll, IsExpanded = false };
        ExecutionManualOrderExpander = manual; ExecutionManualOrderExpander.Identify("ExecutionManualOrderExpander"); At(body, ExecutionManualOrderExpander, 4);
        // Keeps the manual form at 40% of the panel height, capped at 320 and never negative: a
        // 500-high body gives 200, a 1000-high body gives 320. Until the first size change the
        // form keeps the initial 260.
        body.SizeChanged += (_, _) => manualScroll.MaxHeight = Math.Max(0, Math.Min(320, body.ActualHeight * 0.4));
        CancelSelectedExecutionOrdersMenuItem = new MenuItem { Header = "Cancel selected pending order" };
        CancelSelectedExecutionOrdersMenuItem.Identify("ExecutionCancelSelectedOrders");
        // Cancels the contexts captured when the menu opened, not whatever the grid selection is
        // at click time.
        CancelSelectedExecutionOrdersMenuItem.Click += (_, _) => RequestExecutionPendingOrderCancellation(_executionOrderMenuContexts);
        ModifySelectedExecutionOrderMenuItem = new MenuItem { Header = "Modify selected pending order…" };
        ModifySelectedExecutionOrderMenuItem.Identify("ExecutionModifySelectedOrder");
        ModifySelectedExecutionOrderMenuItem.Click += (_, _) =>
        {
            // Modification works on exactly one order; zero or several captured contexts do
            // nothing.
            if (_executionOrderMenuContexts.Length != 1) return;
            var context = _executionOrderMenuContexts[0];
            // An order without a limit price is edited as a stop order. The starting price is the
            // limit price, else the stop price, else 1: a limit of null with a stop of 12.5 gives
            // ("Stop", 12.5), and if both are null it gives ("Stop", 1).
            OpenExecutionPendingOrderAmendReview(context, context.Order.LimitPrice is null ? "Stop" : "Limit", context.Order.LimitPrice ?? context.Order.StopPrice ?? 1m, editOrder: true);
        };
        var menu = new ContextMenu();
        menu.Items.Add(ModifySelectedExecutionOrderMenuItem);
        menu.Items.Add(CancelSelectedExecutionOrdersMenuItem);
        // Clearing on close means a later menu action cannot act on contexts captured for an
        // earlier menu.
        menu.Closed += (_, _) => _executionOrderMenuContexts = [];
        ExecutionOrdersGrid.ContextMenu = menu;
        ExecutionOrdersGrid.PreviewMouseRightButtonDown += ExecutionPendingOrderRightButtonDown;
        // A negative CursorLeft means the menu was not opened by the mouse, so the blank-space
        // flag only applies to mouse-opened menus; setting Handled stops the menu from opening.
        ExecutionOrdersGrid.ContextMenuOpening += (_, args) =>
        {
            // A mouse-invoked menu on blank space is suppressed; every other
            // menu revalidates the current selection before it opens.
            if ((args.CursorLeft >= 0 && _executionOrderContextFromBlank) || !PrepareExecutionPendingOrderMenu()) args.Handled = true;
        };
        return body;
    }

    /// <summary>
    /// Runs before the context menu. On blank space or a non-order row it records that and swallows
    /// the click. Right-clicking an unselected row replaces the selection with that row and puts
    /// the current cell in its first column, while right-clicking an already selected row keeps the
    /// whole multi-selection.
    /// </summary>
    private void ExecutionPendingOrderRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs args)
    {
        var row = FindParent<DataGridRow>(args.OriginalSource as DependencyObject);
        _executionOrderContextFromBlank = row?.Item is not BrokerOrder;
        if (row?.Item is not BrokerOrder)
        {
            args.Handled = true;
            return;
        }
        if (!row.IsSelected) { ExecutionOrdersGrid.UnselectAll(); row.IsSelected = true; ExecutionOrdersGrid.CurrentCell = new(row.Item, ExecutionOrdersGrid.Columns[0]); }
        row.Focus();
    }
    /// <summary>
    /// Contexts are cleared first so an early return or an exception leaves no stale ones.
    /// Enablement is recomputed from the live state, and the menu opens only if cancel is allowed
    /// and at least one context was captured. A capture failure is reported and the view refreshed,
    /// and false is returned.
    /// </summary>
    internal bool PrepareExecutionPendingOrderMenu()
    {
        _executionOrderMenuContexts = [];
        UpdateExecutionPendingOrderActions();
        if (!CancelSelectedExecutionOrdersMenuItem.IsEnabled) return false;
        try
        {
            _executionOrderMenuContexts = SelectedExecutionPendingOrders().Select(order => CaptureExecutionPendingOrderContext(order.BrokerOrderId)).ToArray();
            return _executionOrderMenuContexts.Length != 0;
        }
        catch (Exception error) { ReportExecutionError(error); UpdateExecutionPresentation(); return false; }
    }
    /// <summary>
    /// The button path captures contexts from the selection at click time and cancels them right
    /// away, reporting any failure the same way the menu path does.
    /// </summary>
    private void RequestSelectedExecutionOrderCancellation()
    {
        try
        {
            var requests = SelectedExecutionPendingOrders().Select(order => CaptureExecutionPendingOrderContext(order.BrokerOrderId)).ToArray();
            RequestExecutionPendingOrderCancellation(requests);
        }
        catch (Exception error) { ReportExecutionError(error); UpdateExecutionPresentation(); }
    }
    /// <summary>
    /// Removes duplicate order IDs using ordinal comparison, keeping the first selected occurrence.
    /// </summary>
    private BrokerOrder[] SelectedExecutionPendingOrders() =>
        ExecutionOrdersGrid.SelectedItems.OfType<BrokerOrder>().DistinctBy(order => order.BrokerOrderId, StringComparer.Ordinal).ToArray();
    private void UpdateExecutionPendingOrderActions()
    {
        if (CancelSelectedExecutionOrdersMenuItem is null || CancelExecutionOrderButton is null) return;
        var selected = SelectedExecutionPendingOrders();
        // Cancelling needs an idle, open tab with no cleanup failure and no instrument finder
        // open, a non-disconnected snapshot with complete broker data, and a non-empty selection
        // in which every order counts as pending.
        var canCancel = !_executionBusy && !_liveFeedBusy && !IsInstrumentFinderOpen && !_executionClosed && !HasExecutionConnectionCleanupFailure &&
            PresentationSnapshot is { State: not ExecutionState.Disconnected, Broker.Complete: true } && selected.Length > 0 &&
            selected.All(ExecutionPendingOrderRules.IsPending);
        // The count appears only for several orders, for example "Cancel selected pending orders
        // (3)"; the button and the menu item share this label and enabled state.
        var header = selected.Length > 1 ? $"Cancel selected pending orders ({selected.Length})" : "Cancel selected pending order";
        CancelExecutionOrderButton.Content = header; CancelSelectedExecutionOrdersMenuItem.Header = header;
        CancelExecutionOrderButton.IsEnabled = CancelSelectedExecutionOrdersMenuItem.IsEnabled = canCancel;
        if (ModifySelectedExecutionOrderMenuItem is not null)
        {
            // Modify also needs exactly one order and is turned off in the Connected state, where
            // the status text below describes trading as paused.
            ModifySelectedExecutionOrderMenuItem.IsEnabled = canCancel && selected.Length == 1 && PresentationSnapshot is not { State: ExecutionState.Connected };
            ModifySelectedExecutionOrderMenuItem.ToolTip = selected.Length > 1 ? "Select one order to modify its price or total quantity." : null;
        }
        // A non-blank action status always wins. In the Connected state a blank one is replaced by
        // the paused-trading note, and a blank final text hides the line.
        var status = ExecutionPendingOrderActionStatusText;
        if (PresentationSnapshot is { State: ExecutionState.Connected } && string.IsNullOrWhiteSpace(status))
            status = "Trading is paused. You can cancel these last-confirmed order IDs; the broker may report that an order has already filled or ended.";
        ExecutionPendingOrderActionStatus.Text = status; ExecutionPendingOrderActionStatus.Visibility = string.IsNullOrWhiteSpace(status) ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// A null snapshot or a missing broker view gives no rows. Each broker order is matched to a
    /// submit intent that is neither Prepared nor Reconciled, first by broker order ID and then,
    /// among intents with no broker ID yet, by idempotency key against the order's client
    /// reference. The broker's submitted time is kept only when that intent is Acknowledged; with
    /// no match or any other status the time is left blank.
    /// </summary>
    internal static BrokerOrder[] BuildExecutionPendingOrderRows(ExecutionSnapshot? snapshot)
    {
        var broker = snapshot?.Broker; if (broker is null) return [];
        // Indexing a lookup with an absent key yields an empty sequence, so orders without a
        // recorded intent simply find no match.
        var byOrder = snapshot!.Intents.Where(intent => intent.BrokerOrderId is not null).ToLookup(intent => intent.BrokerOrderId!, StringComparer.Ordinal);
        var byReference = snapshot.Intents.Where(intent => intent.BrokerOrderId is null && intent.IdempotencyKey is not null).ToLookup(intent => intent.IdempotencyKey!, StringComparer.Ordinal);
        return broker.Orders.Select(order =>
        {
            // SingleOrDefault throws if more than one eligible submit intent shares the same ID or
            // reference.
            var intent = byOrder[order.BrokerOrderId].SingleOrDefault(value => value.Kind == ExecutionCommandKind.Submit && value.Status is not (ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Reconciled))
                ?? byReference[order.ClientReference].SingleOrDefault(value => value.Kind == ExecutionCommandKind.Submit && value.Status is not (ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Reconciled));
            return order with { SubmittedUtc = intent?.Status == ExecutionIntentStatus.Acknowledged ? order.SubmittedUtc : null };
        }).ToArray();
    }
    /// <summary>
    /// Stricter matching than the row builder: symbol and side must agree, and an intent without a
    /// broker ID must also carry exactly the order's terms. A time is returned only for exactly one
    /// match; zero or several matches give null.
    /// </summary>
    private static DateTimeOffset? ExactLocalSubmissionTime(BrokerOrder order,
        IEnumerable<ExecutionIntent> intents)
    {
        var matches = intents.Where(intent => intent.Kind == ExecutionCommandKind.Submit
            && intent.Status is not (ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Reconciled)
            && intent.Order.Symbol == order.Symbol && intent.Order.Side == order.Side
            && (intent.BrokerOrderId == order.BrokerOrderId
                || (intent.BrokerOrderId is null && intent.IdempotencyKey == order.ClientReference
                    && intent.Order == new ExecutionOrder(order.Symbol, order.Side,
                        order.Quantity, order.Type, order.LimitPrice, order.StopPrice,
                        order.TimeInForce, order.ExpiresAt))))
            .ToArray();
        return matches.Length == 1 ? matches[0].RecordedUtc : null;
    }
    /// <summary>
    /// Each shared field is read and reset atomically, so every signal is handled once. A null
    /// diagnostic means no change, an empty string clears the shown diagnostic, and any other text
    /// replaces it.
    /// </summary>
    private void FlushStrategyHeartbeatPresentation()
    {
        if (System.Threading.Interlocked.Exchange(ref _strategyHeartbeatCatalogueChanged, 0) != 0)
            HydrateRestoredExecutionInstruments();
        var readDiagnostic = Interlocked.Exchange(ref _strategyHeartbeatReadDiagnostic, null);
        if (readDiagnostic is not null) _executionRecoveryReadDiagnostic = readDiagnostic.Length == 0 ? null : readDiagnostic;
        var error = Interlocked.Exchange(ref _strategyHeartbeatError, null);
        if (error is not null) ReportExecutionError(error);
    }

    /// <summary>
    /// Must be called on the UI thread, since VerifyAccess throws otherwise. Strategy-polling
    /// executions pulse their loop instead. A poll still running is returned to later callers, so
    /// they share one poll instead of starting another.
    /// </summary>
    public Task PollExecutionAsync()
    {
        base.Dispatcher.VerifyAccess();
        if (_execution?.RequiresStrategyPolling == true
            && _strategyPollingLoop is { } polling)
            return polling.Pulse();
        var active = _executionPollTask;
        if (active is not null && !active.IsCompleted)
            return active;
        if (!CanPollExecution())
        {
            // Even when no poll can run, unresolved requests on an open tab still refresh the
            // reconciliation controls.
            if (!_executionClosed
                && HasUnresolvedExecutionRequests(_execution?.Snapshot))
                UpdateExecutionReconciliationControls();
            return Task.CompletedTask;
        }
        return _executionPollTask = RunExecutionPollAsync();
    }
    /// <summary>
    /// A faulted snapshot, or one with unresolved requests while not Connected, leaves the decision
    /// to the recovery check. Otherwise polling needs required quote symbols and either the
    /// Connected state, a running strategy, or no editor window or picker open.
    /// </summary>
    private bool CanPollExecution()
    {
        if (_executionBusy || _liveFeedBusy || _executionClosed || _execution is null) return false;
        var snapshot = _execution.Snapshot; if (snapshot.State == ExecutionState.Disconnected) return false;
        if (snapshot.State == ExecutionState.Faulted || (snapshot.State != ExecutionState.Connected && HasUnresolvedExecutionRequests(snapshot)))
            return CanRecoverExecution(snapshot);
        if (snapshot.RequiredQuoteSymbols.Length == 0) return false;
        return snapshot.State == ExecutionState.Connected || snapshot.StrategyRunning || (!IsInstrumentFinderOpen && !_executionNameEditing && CurrentInstanceInstrumentsWindow is null && CurrentExecutionStrategyPicker is null && CurrentExecutionParametersWindow is null);
    }
    /// <summary>
    /// The token source is published in _executionPollCancellation while the poll runs and cleared
    /// in the finally block. Only a successful normal poll clears the recovery diagnostic.
    /// </summary>
    private async Task RunExecutionPollAsync()
    {
        using var cancellation = new CancellationTokenSource(); _executionPollCancellation = cancellation;
        try { var snapshot = RequireExecution().Snapshot;
            if (snapshot.State == ExecutionState.Faulted || (snapshot.State != ExecutionState.Connected && HasUnresolvedExecutionRequests(snapshot)))
            { await RecoverExecutionObservationsAsync(HasUnresolvedExecutionRequests(snapshot)); } else { await PollExecutionCoreAsync(cancellation.Token); _executionRecoveryReadDiagnostic = null; } }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested || _executionBusy || _executionClosed) { }
        catch (Exception error) when (ExecutionRecoveryPolicy.IsTransientRead(error)) { _executionRecoveryReadDiagnostic = "Broker refresh is temporarily unavailable; Studio will check again."; }
        catch (Exception error) { ReportExecutionError(error); }
        finally { _executionPollCancellation = null; if (!_executionClosed) UpdateExecutionPresentation(); }
    }
    /// <summary>
    /// Risk-field capture runs first for every error, including cancellations.
    /// </summary>
    private void ReportExecutionError(Exception error)
    {
        CaptureExecutionRiskFieldFailure(error);
        if (error is OperationCanceledException)
        {
            // This is an expected cancellation, not a broker fault.
            LastExecutionErrorCode = "Cancelled";
            ErrorPresentation.ShowMessage(_executionStatus,
                "Connection or execution action cancelled.",
                "Review the displayed account state. Correct the connection settings and choose Connect when ready; disconnect first if cleanup left the tab faulted.",
                ErrorContext.Execution);
            return;
        }
        // Keep the exact stable code when one exists. A generic fallback
        // is reserved for unexpected exception types.
        LastExecutionErrorCode = error is ExecutionJournalInUseException ? "JournalInUse" : error is ExecutionException execution ? execution.Code : error is ActivationException ? "Activation" : error is ArgumentException or JsonException or FormatException or OverflowException ? "InvalidInput" : "Execution";
        ErrorPresentation.Show(_executionStatus, error, error is ActivationException ? ErrorContext.Activation : ErrorContext.Execution);
    }

    private static void UpdateExecutionGridItems<T, TKey>(DataGrid grid, T[] values, Func<T, TKey> key) where T : class
    {
        // Skip unchanged values; otherwise update the bound collection in place
        // and preserve multi-selection and the current cell.
        if (grid.ItemsSource is IEnumerable<T> currentValues
            && currentValues.SequenceEqual(values)) return;
        // Selection keys and the current cell are saved before the collection changes, because
        // replaced instances drop out of the grid's selection.
        var selected = grid.SelectedItems.OfType<T>().Select(key).ToHashSet();
        var currentCell = grid.CurrentCell; var currentItem = currentCell.Item as T;
        if (grid.ItemsSource is not ObservableCollection<T> rows)
            grid.ItemsSource = rows = new ObservableCollection<T>(values);
        else
        {
            // When the existing rows are the tail of the new values, update
            // them in place and insert only the new leading rows.
            int firstMatch = rows.Count == 0 ? -1 : Array.FindIndex(values, value => EqualityComparer<TKey>.Default.Equals(key(value), key(rows[0])));
            bool prefixMatch = firstMatch >= 0 && values.Length == rows.Count + firstMatch;
            if (prefixMatch) for (int scan = 0; scan < rows.Count; scan++)
                if (!EqualityComparer<TKey>.Default.Equals(key(rows[scan]), key(values[scan + firstMatch]))) { prefixMatch = false; break; }
            if (prefixMatch)
            {
                for (int scan = 0; scan < rows.Count; scan++)
                    if (!EqualityComparer<T>.Default.Equals(rows[scan], values[scan + firstMatch])) rows[scan] = values[scan + firstMatch];
                // Inserting from firstMatch - 1 down to 0, each at index 0, leaves the new leading
                // rows in the same order as values.
                for (int scan = firstMatch - 1; scan >= 0; scan--) rows.Insert(0, values[scan]);
            }
            else
            {
                // General merge: rows whose keys are gone are removed, scanning backwards so
                // removals do not shift rows not yet checked. Then each position is made to hold
                // values[index], by inserting a new key or moving an existing row forward from
                // later in the list.
                var wanted = values.Select(key).ToHashSet();
                for (int index = rows.Count - 1; index >= 0; index--) if (!wanted.Contains(key(rows[index]))) rows.RemoveAt(index);
                var present = rows.Select(key).ToHashSet();
                for (int index = 0; index < values.Length; index++)
                {
                    var itemKey = key(values[index]);
                    if (index >= rows.Count || !EqualityComparer<TKey>.Default.Equals(key(rows[index]), itemKey))
                    {
                        if (!present.Contains(itemKey)) { rows.Insert(index, values[index]); present.Add(itemKey); }
                        else { int source = index + 1; while (source < rows.Count && !EqualityComparer<TKey>.Default.Equals(key(rows[source]), itemKey)) source++; rows.Move(source, index); }
                    }
                    // A row whose key matches but whose content differs is replaced so the grid
                    // shows the new values.
                    if (!EqualityComparer<T>.Default.Equals(rows[index], values[index])) rows[index] = values[index];
                }
            }
        }
        // Selection is restored by key on the new instances.
        foreach (var value in values.Where(value => selected.Contains(key(value))))
        {
            // A single-selection grid takes only the first selected match.
            if (grid.SelectionMode == DataGridSelectionMode.Single)
            { grid.SelectedItem = value; break; }
            else if (!grid.SelectedItems.Contains(value)) grid.SelectedItems.Add(value);
        }
        // The current cell moves to the new instance with the same key, in the same column, when
        // that key still exists.
        if (currentItem is not null && currentCell.Column is not null
            && values.FirstOrDefault(value => EqualityComparer<TKey>.Default
                .Equals(key(value), key(currentItem))) is { } current)
            grid.CurrentCell = new DataGridCellInfo(current, currentCell.Column);
    }

    /// <summary>
    /// Only selected position rows with a non-zero quantity are returned.
    /// </summary>
    private ExecutionPositionLegRow[] SelectedPositionSlices() =>
        ExecutionPositionLegsGrid.SelectedItems.OfType<ExecutionPositionLegRow>()
        .Where(row => row.Quantity != 0).ToArray();
}

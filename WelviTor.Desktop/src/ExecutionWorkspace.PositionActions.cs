/*
 * Closes open positions from two WPF grids: a grid of individual position legs and a grid of net
 * positions per instrument. A right-click first changes the selection, then updates the context
 * menu and its tooltip by checking the selected rows against the current execution snapshot. A
 * menu click opens an ExecutionPositionActionWindow review dialog. When the dialog confirms, the
 * plans it returns go to SubmitPositionPlansAsync, together with the session and connection
 * identity captured before the dialog opened. Leg rows are checked again against a fresh
 * projection at each step, so a row that has changed in the meantime raises an ExecutionException
 * instead of being closed.
 */
using WelviTor.Engine;
using WelviTor.Execution;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    public DataGrid ExecutionPositionLegsGrid { get; }
    /// <summary>
    /// These menu items are null! until ConfigurePositionSliceAction or
    /// ConfigureExecutionPositionActions creates them.
    /// </summary>
    public MenuItem CloseExecutionPositionSliceMenuItem { get; private set; } = null!;
    public MenuItem CloseExecutionPositionMenuItem { get; private set; } = null!;
    public MenuItem ModifyExecutionPositionMenuItem { get; private set; } = null!;
    public MenuItem CloseSelectedExecutionPositionsMenuItem { get; private set; } = null!;
    public MenuItem CloseAllExecutionPositionsMenuItem { get; private set; } = null!;
    public TextBlock ExecutionPositionActionStatus { get; }
    /// <summary>
    /// When set, this replaces the modal ShowDialog call for every position review dialog.
    /// </summary>
    internal Func<ExecutionPositionActionWindow, bool?>? PositionActionDialogRunner { get; set; }
    internal event Action? PositionActionStateChanged;

    /// <summary>
    /// Builds one closing plan per instrument from the selected leg rows, which lets several legs
    /// close as one order.
    /// </summary>
    internal PositionSliceBatchItem[] BuildPositionSliceBatch(ExecutionPositionLegRow[] rows)
    {
        // Rows count as duplicates when both Symbol and Id match, so two selections of the same
        // leg throw here.
        if (rows.Length < 2 || rows.Select(row => (row.Symbol, row.Id)).Distinct().Count() != rows.Length)
            throw new ExecutionException("PositionAction", "Select two or more distinct position rows.");
        var session = RequireExecution();
        var snapshot = session.Snapshot;
        // Every row is checked against the latest projection before any plan is built, so one
        // stale row stops the whole batch.
        foreach (var row in rows) ValidatePositionSlice(row);
        return rows.GroupBy(row => row.Symbol, StringComparer.Ordinal).Select(group =>
        {
            var reviews = group.Select(ReviewPositionSlice).ToArray();
            // An instrument that has no broker position is treated as flat (quantity 0).
            var position = snapshot.Broker!.Positions.SingleOrDefault(value => value.Symbol == group.Key) ?? new(group.Key, 0, null, null, null, null, null, null);
            PositionAdjustmentPlan plan;
            // A row that closes by exact broker position ID must be the only row of its symbol,
            // because a single order cannot carry that ID close together with net reductions.
            if (reviews.Any(review => review.CloseByPositionId))
            {
                if (reviews.Length != 1) throw new ExecutionException("PositionAction", "Close exact broker position IDs for the same instrument individually. Net-position rows can be selected together.");
                plan = PositionAdjustmentPlan.CloseBrokerLeg(reviews[0]);
            }
            else
            {
                // The target is the current net quantity minus the summed row quantities. For
                // example, a position of 100 with rows of 30 and 50 gives a target of 20, and the
                // plan must still be risk-reducing.
                var quantity = reviews.Sum(review => review.Quantity);
                var instrument = snapshot.Connection!.Instruments.Single(value => value.Symbol == group.Key);
                plan = PositionAdjustmentPlan.Create(position, instrument, position.Quantity - quantity, OrderType.Market, null);
                if (!plan.IsRiskReducing) throw new ExecutionException("PositionAction", "Selected rows must reduce the current net position without reversing it.");
            }
            return new PositionSliceBatchItem(plan, reviews);
        }).ToArray();
    }

    /// <summary>
    /// Handles the multi-row path: it builds the batch, shows one dialog for all instruments, and
    /// submits the batch only if the dialog returns exactly the same plans.
    /// </summary>
    private void OpenPositionSlicesAction()
    {
        var rows = SelectedPositionSlices();
        var session = RequireExecution();
        var snapshot = session.Snapshot;
        // The connection identity is captured before the dialog opens and is passed to submission
        // along with this session.
        var identity = ExecutionConnectionIdentity.CanonicalJson(snapshot.Connection!);
        var batch = BuildPositionSliceBatch(rows);
        // One net-position row is shown per instrument in the batch, using a zero-quantity
        // placeholder when the broker reports no position.
        var positions = batch.Select(item =>
        {
            var displayed = snapshot.Broker!.Positions.SingleOrDefault(position => position.Symbol == item.Plan.Symbol) ?? new(item.Plan.Symbol, 0, null, null, null, null, null, null);
            return new ExecutionPositionRow(displayed);
        }).ToArray();
        // The last argument tells validation whether any plan closes by exact position ID.
        ValidatePositionActionRows(positions, false, batch.Any(item => item.Reviews.Any(review => review.CloseByPositionId)));
        var dialog = new ExecutionPositionActionWindow(this, ExecutionPositionActionMode.CloseSlices, positions, null, rows);
        var result = PositionActionDialogRunner?.Invoke(dialog) ?? dialog.ShowDialog();
        if (result != true || dialog.Result is null) return;
        // Any difference between the reviewed plans and the batch means the positions moved while
        // the dialog was open, so nothing is submitted.
        if (!dialog.Result.SequenceEqual(batch.Select(item => item.Plan)))
            throw new ExecutionException("PositionChanged", "The selected positions changed during review. Open a new review.");
        ExecutionTask = RunExecutionActionAsync(() => SubmitPositionPlansAsync(dialog.Result, session, identity, null, null, batch, dialog.ClosingOrders), false);
    }

    /// <summary>
    /// Lays out the leg grid in four panel rows: a title, the grid, a help text, and a collapsed
    /// expander that holds the net-positions view.
    /// </summary>
    private FrameworkElement BuildExecutionPositionLegs(FrameworkElement netPositions)
    {
        var panel = Rows(GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto);
        At(panel, Label("Individual open positions · earliest fill first", 17, FontWeights.SemiBold, null), 0);
        foreach (var (header, path) in new[]
        {
            ("Entry time", nameof(ExecutionPositionLegRow.EntryTimeUtc)),
            ("Symbol", nameof(ExecutionPositionLegRow.Symbol)),
            ("Entry side", nameof(ExecutionPositionLegRow.Side)),
            ("Quantity", nameof(ExecutionPositionLegRow.Quantity)),
            ("PnL", nameof(ExecutionPositionLegRow.RoundedPnl)),
            ("Currency", nameof(ExecutionPositionLegRow.PnlCurrency)),
            ("Entry price", nameof(ExecutionPositionLegRow.OpenPrice)),
            ("Position / execution ID", nameof(ExecutionPositionLegRow.Id)),
            ("Source", nameof(ExecutionPositionLegRow.Evidence)),
        }) Column(ExecutionPositionLegsGrid, header, path);
        // Index 4 is the PnL column because of the order of the array above, so reordering that
        // array changes which column this cast and styling apply to.
        var pnl = (DataGridTextColumn)ExecutionPositionLegsGrid.Columns[4];
        pnl.Binding = new Binding(nameof(ExecutionPositionLegRow.RoundedPnl))
        {
            StringFormat = "F2",
            ConverterCulture = CultureInfo.InvariantCulture,
        };
        // Sorting uses the raw Pnl value, while the cell shows RoundedPnl at two decimals.
        pnl.SortMemberPath = nameof(ExecutionPositionLegRow.Pnl);
        // The style is based on the column's default element style, so only the PnlBasis tooltip
        // is added.
        var pnlBasis = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle);
        pnlBasis.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ExecutionPositionLegRow.PnlBasis))));
        pnl.ElementStyle = pnlBasis;
        // This must come after the columns exist and before the grid goes into the panel, because
        // it attaches the grid's context menu and handlers.
        ConfigurePositionSliceAction();
        ExecutionPositionLegsGrid.Columns[0].Width = 220;
        ExecutionPositionLegsGrid.Columns[0].MinWidth = 210;
        ExecutionPositionLegsGrid.MinHeight = 120;
        // A NaN height lets the star-sized panel row size the grid, with MinHeight as the floor.
        ExecutionPositionLegsGrid.Height = double.NaN;
        ExecutionPositionLegsGrid.SelectionMode = DataGridSelectionMode.Extended;
        ExecutionPositionLegsGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        IntegrationControls.Identify(ExecutionPositionLegsGrid, "ExecutionPositionLegsGrid");
        At(panel, ExecutionPositionLegsGrid, 1);
        At(panel, Label("Use Ctrl-click or Shift-click to select rows, then right-click to close the selected positions together. Rows of the same net instrument are combined into one closing order. Right-click a row to review Close position. Saxo broker legs close by their exact position ID when the account supports it, including opposing legs; closing one hedged leg can increase net exposure. IBKR and Lightspeed rows reduce the net position by the row's remaining quantity; broker lot allocation still applies. Observed IBKR and Lightspeed executions use FIFO attribution, with incomplete older balances labelled unattributed. Entry times come from recorded fills. Estimated PnL follows fresh bid for long / ask for short quotes, falling back to broker marks, using entry price and contract multiplier in the displayed currency, excluding fees/financing. Unknown values stay blank; PnL is displayed to two decimal places without thousands separators; raw values are retained.", 11, null, Muted), 2);
        var details = new Expander { Header = "Net positions and actions", Content = netPositions, IsExpanded = false, Margin = new(0, 8, 0, 0) };
        // Gives the net-positions view a fixed height inside the expander.
        netPositions.Height = 260;
        At(panel, details, 3);
        return panel;
    }
    // ---- Scoped open-leg closing ----

    private void ConfigurePositionSliceAction()
    {
        CloseExecutionPositionSliceMenuItem = new() { Header = "Close position…" };
        IntegrationControls.Identify(CloseExecutionPositionSliceMenuItem, "ExecutionClosePositionSlice");
        CloseExecutionPositionSliceMenuItem.Click += (_, _) => OpenPositionSliceAction();
        ExecutionPositionLegsGrid.ContextMenu = new() { Items = { CloseExecutionPositionSliceMenuItem } };
        // A right-click on an unselected leg row selects only that row, while a right-click inside
        // the current selection keeps a Ctrl/Shift multi-selection intact. A right-click outside
        // any row clears the selection, which suppresses the menu at ContextMenuOpening.
        ExecutionPositionLegsGrid.PreviewMouseRightButtonDown += (_, args) =>
        {
            var row = FindParent<DataGridRow>(args.OriginalSource as DependencyObject);
            if (row?.Item is ExecutionPositionLegRow)
            {
                if (!row.IsSelected)
                {
                    ExecutionPositionLegsGrid.UnselectAll();
                    row.IsSelected = true;
                }
                row.Focus();
            }
            else ExecutionPositionLegsGrid.UnselectAll();
        };
        ExecutionPositionLegsGrid.SelectionChanged += (_, _) => UpdatePositionSliceAction();
        // The menu state is refreshed before it opens, and the menu is cancelled when no leg row
        // is selected.
        ExecutionPositionLegsGrid.ContextMenuOpening += (_, args) => { UpdatePositionSliceAction(); if (ExecutionPositionLegsGrid.SelectedItem is not ExecutionPositionLegRow) args.Handled = true; };
    }

    private void UpdatePositionSliceAction()
    {
        // This can be called before the menu item exists, and then it does nothing.
        if (CloseExecutionPositionSliceMenuItem is null) return;
        // The action is disabled while execution or the live feed is busy, while the instrument
        // finder is open, or after execution has closed.
        var canOpen = !_executionBusy && !_liveFeedBusy && !IsInstrumentFinderOpen && !_executionClosed;
        var reason = "Review a close for only this row's remaining quantity. Saxo broker legs use their exact position ID.";
        try
        {
            // The message of the first validation failure becomes the tooltip, so the disabled
            // menu item explains itself.
            if (ExecutionPositionLegsGrid.SelectedItem is not ExecutionPositionLegRow) canOpen = false;
            else foreach (var row in SelectedPositionSlices()) ValidatePositionSlice(row);
        }
        catch (Exception exception) { canOpen = false; reason = exception.Message; }
        // The header shows the count only when more than one leg row is selected, for example
        // "Close selected positions… (3)".
        CloseExecutionPositionSliceMenuItem.Header = SelectedPositionSlices().Length > 1 ? $"Close selected positions… ({SelectedPositionSlices().Length})" : "Close position…";
        CloseExecutionPositionSliceMenuItem.IsEnabled = canOpen;
        CloseExecutionPositionSliceMenuItem.ToolTip = reason;
    }

    /// <summary>
    /// Exact-ID close needs both a broker-reported leg and a session that supports it; with no
    /// session this is false.
    /// </summary>
    internal bool UseExactPositionClose(ExecutionPositionLegRow row) =>
        row.Evidence == "Broker position leg" && (_execution?.SupportsPositionIdClose ?? false);

    internal PositionSliceReview ReviewPositionSlice(ExecutionPositionLegRow row) =>
        PositionSliceReview.Capture(RequireExecution().Snapshot.Broker, row.Symbol, row.Id, row.Quantity, row.OpenPrice, row.EntryTimeUtc, row.Evidence == "Broker position leg", UseExactPositionClose(row));

    /// <summary>
    /// Rebuilds the leg rows from the current display snapshot and history, then requires the same
    /// Id and Symbol to still be present and SamePosition to hold.
    /// </summary>
    internal void ValidatePositionSlice(ExecutionPositionLegRow row)
    {
        var session = RequireExecution();
        var snapshot = session.Snapshot;
        var broker = snapshot.Broker ?? throw new ExecutionException("PositionChanged", "Reconcile the account first.");
        var latest = ExecutionPositionLegRow.Project(snapshot.PositionDisplaySnapshot, _executionPositionHistory, snapshot.Connection?.Provider).SingleOrDefault(position => position.Id == row.Id && position.Symbol == row.Symbol);
        if (latest is null || !row.SamePosition(latest)) throw new ExecutionException("PositionChanged", "The selected row changed. Refresh Positions and review its remaining quantity again.");
        // The capture result is discarded here; the call runs the same checks that
        // ReviewPositionSlice will run, so that any exception it raises surfaces at validation
        // time.
        PositionSliceReview.Capture(broker, row.Symbol, row.Id, row.Quantity, row.OpenPrice, row.EntryTimeUtc, row.Evidence == "Broker position leg", UseExactPositionClose(row));
    }

    /// <summary>
    /// Entry point for the leg menu item. More than one selected row goes to the batch path;
    /// otherwise a single-row review runs. Exceptions from either path are reported here, and the
    /// presentation is refreshed.
    /// </summary>
    private void OpenPositionSliceAction()
    {
        try
        {
            if (SelectedPositionSlices().Length > 1)
            {
                OpenPositionSlicesAction();
                return;
            }
            if (ExecutionPositionLegsGrid.SelectedItem is not ExecutionPositionLegRow row) return;
            ValidatePositionSlice(row);
            var session = RequireExecution();
            var snapshot = session.Snapshot;
            var identity = ExecutionConnectionIdentity.CanonicalJson(snapshot.Connection!);
            // The review is captured after validation and submitted with the row, so the
            // submission can check it against that exact leg.
            var review = PositionSliceReview.Capture(snapshot.Broker!, row.Symbol, row.Id, row.Quantity, row.OpenPrice, row.EntryTimeUtc, row.Evidence == "Broker position leg", UseExactPositionClose(row));
            var displayed = snapshot.Broker!.Positions.SingleOrDefault(position => position.Symbol == row.Symbol) ?? new(row.Symbol, 0, null, null, null, null, null, null);
            var position = new ExecutionPositionRow(displayed);
            ValidatePositionActionRows([position], false, review.CloseByPositionId);
            var dialog = new ExecutionPositionActionWindow(this, ExecutionPositionActionMode.CloseSlice, [position], row);
            var result = PositionActionDialogRunner?.Invoke(dialog) ?? dialog.ShowDialog();
            if (result != true || dialog.Result is null) return;
            // The action runs through RunExecutionActionAsync and is stored in ExecutionTask.
            ExecutionTask = RunExecutionActionAsync(() => SubmitPositionPlansAsync(dialog.Result, session, identity, review, row, null, dialog.ClosingOrders), false);
        }
        catch (Exception exception) { ReportExecutionError(exception); UpdateExecutionPresentation(); }
    }


    /// <summary>
    /// Reports the outcome of the last submitted position action once its intent has settled, but
    /// only for the session that is still current.
    /// </summary>
    private void RefreshPositionConfirmation()
    {
        // The pending confirmation pairs a session with a local order ID; a confirmation from an
        // earlier session is left untouched.
        if (_pendingPositionConfirmation is not (var session, var orderId) || session != _execution) return;
        var intent = session.Snapshot.Intents.FirstOrDefault(value => value.LocalOrderId == orderId);
        if (intent?.Status is not (ExecutionIntentStatus.Reconciled or ExecutionIntentStatus.Reconciled or ExecutionIntentStatus.Rejected)) return;
        ExecutionPositionActionStatus.Text = $"Local request {orderId} · {intent.Order.Symbol} · {intent.Status}. Review the updated Positions and Journal before another position action.";
        // Clearing the pending confirmation means the status text is written once per submission.
        _pendingPositionConfirmation = null;
    }

    /// <summary>
    /// Wires the net-positions grid: it allows extended full-row selection, creates four menu items
    /// that each open the dialog in its own mode, and sets the initial enabled state.
    /// </summary>
    private void ConfigureExecutionPositionActions()
    {
        ExecutionPositionsGrid.SelectionMode = DataGridSelectionMode.Extended;
        ExecutionPositionsGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        ExecutionPositionsGrid.PreviewMouseRightButtonDown += PositionGridRightButtonDown;
        ExecutionPositionsGrid.ContextMenuOpening += PositionContextMenuOpening;
        ExecutionPositionsGrid.SelectionChanged += (_, _) => UpdateExecutionPositionActions();
        CloseExecutionPositionMenuItem = PositionMenuItem("Close position…", "ExecutionClosePosition", ExecutionPositionActionMode.Close);
        ModifyExecutionPositionMenuItem = PositionMenuItem("Modify position…", "ExecutionModifyPosition", ExecutionPositionActionMode.Modify);
        CloseSelectedExecutionPositionsMenuItem = PositionMenuItem("Close selected positions…", "ExecutionCloseSelectedPositions", ExecutionPositionActionMode.CloseSelected);
        CloseAllExecutionPositionsMenuItem = PositionMenuItem("Close all account positions…", "ExecutionCloseAllPositions", ExecutionPositionActionMode.CloseAll);
        ExecutionPositionsGrid.ContextMenu = new() { Items = { CloseExecutionPositionMenuItem, ModifyExecutionPositionMenuItem, new Separator(), CloseSelectedExecutionPositionsMenuItem, CloseAllExecutionPositionsMenuItem } };
        IntegrationControls.Identify(ExecutionPositionActionStatus, "ExecutionPositionActionStatus");
        StudioTheme.Bind(ExecutionPositionActionStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        UpdateExecutionPositionActions();
    }

    /// <summary>
    /// Each item is tagged with an integration ID and opens the position dialog in the given mode.
    /// </summary>
    private MenuItem PositionMenuItem(string header, string id, ExecutionPositionActionMode mode)
    {
        var item = new MenuItem { Header = header };
        IntegrationControls.Identify(item, id);
        item.Click += (_, _) => OpenPositionAction(mode);
        return item;
    }

    /// <summary>
    /// Same selection rule as the leg grid. It also sets CurrentCell to the first column so that
    /// keyboard focus lands on the row that was right-clicked.
    /// </summary>
    private void PositionGridRightButtonDown(object sender, MouseButtonEventArgs args)
    {
        var row = FindParent<DataGridRow>(args.OriginalSource as DependencyObject);
        if (row?.Item is not ExecutionPositionRow) return;
        if (!row.IsSelected)
        {
            ExecutionPositionsGrid.UnselectAll();
            row.IsSelected = true;
            ExecutionPositionsGrid.CurrentCell = new(row.Item, ExecutionPositionsGrid.Columns[0]);
        }
        row.Focus();
    }

    /// <summary>
    /// The menu is suppressed when no selected row has a non-zero quantity.
    /// </summary>
    private void PositionContextMenuOpening(object sender, ContextMenuEventArgs args)
    {
        UpdateExecutionPositionActions();
        if (SelectedPositionRows().Length == 0) args.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the element that was hit, returning the first ancestor of type
    /// T, or the element itself if it matches, and null at the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match) return match;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Flat rows (Quantity 0) are excluded, so selecting only flat rows counts as an empty
    /// selection.
    /// </summary>
    private ExecutionPositionRow[] SelectedPositionRows() =>
        ExecutionPositionsGrid.SelectedItems.OfType<ExecutionPositionRow>().Where(row => row.Quantity != 0).ToArray();
    /// <summary>
    /// An ItemsSource that is not a sequence of ExecutionPositionRow gives an empty array.
    /// </summary>
    private ExecutionPositionRow[] AllPositionRows() =>
        (ExecutionPositionsGrid.ItemsSource as IEnumerable<ExecutionPositionRow> ?? Array.Empty<ExecutionPositionRow>()).Where(row => row.Quantity != 0).ToArray();
}

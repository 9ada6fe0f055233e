/*
 * Manages the execution tab's market windows and its actions on pending broker orders. Market
 * windows (DOM or chart) register in `_executionMarketWindows`, and a display timer repaints them
 * through a throttled refresh. Pending-order work starts by capturing a copy of one broker order
 * with the connection identity. `ValidateExecutionPendingOrderContext` then checks that copy again
 * against the live session before any cancel or amend is sent. Cancellations and replacements run
 * through `RunExecutionActionAsync`. A broker result that is not acknowledged becomes an
 * `ExecutionException`, and a short result line is left in
 * `ExecutionPendingOrderActionStatusText`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Repaints the open market windows from the selected feed or the execution session. It returns
    /// early when the tab or feed is closed, when there is no source, or when no market window is
    /// visible and un-minimised.
    /// </summary>
    private void RefreshMarketDisplayFrame()
    {
        if (_executionClosed || _liveFeedClosed || (_selectedMarketSource is null && _execution is null)
            || !_executionMarketWindows.Any(w => w.IsVisible && w.WindowState != WindowState.Minimized))
        {
            return;
        }

        // The selected live feed takes priority over the session's display data, and a
        // disconnected placeholder is used when neither exists.
        LiveMarketSnapshot snapshot = _selectedMarketSource?.Snapshot ?? _execution?.DisplayMarketData ?? LiveMarketSnapshot.DisconnectedBroker;
        var stamp = (snapshot.SessionId, snapshot.State, snapshot.LastOrdinal, snapshot.LastReceivedUtc, snapshot.Diagnostic);
        long now = Stopwatch.GetTimestamp();
        // This throttles repaints. An unchanged stamp repaints at most every 250 ms, while a
        // changed stamp repaints at once. For example, an identical snapshot 100 ms after the last
        // paint is skipped, but at 300 ms it is repainted so the observed time moves on.
        if (_displayStamp == stamp && Stopwatch.GetElapsedTime(_lastDisplayTimestamp, now) < TimeSpan.FromMilliseconds(250)) return;
        _displayStamp = stamp;
        _lastDisplayTimestamp = now;
        CaptureLiveFeedHistory(snapshot);
        DateTimeOffset observed = (_executionClock as TimeProvider ?? TimeProvider.System).GetUtcNow();
        // The list is copied because a window's `Closed` handler removes it from
        // `_executionMarketWindows` during the loop.
        foreach (var window in _executionMarketWindows.ToArray()) window.UpdateFeed(snapshot, observed, _feedHistoryGap);
        MarketDisplayRefreshCount++;
    }

    /// <summary>
    /// These buttons are assigned in `AddExecutionMarketButtons`, and until that runs they hold
    /// null.
    /// </summary>
    public Button ExecutionDomButton { get; private set; } = null!;
    public Button ExecutionChartButton { get; private set; } = null!;

    /// <summary>
    /// Returns a copy, so callers cannot add or remove workspace windows.
    /// </summary>
    public IReadOnlyList<ExecutionMarketWindow> ExecutionMarketWindows => _executionMarketWindows.ToArray();

    private void AddExecutionMarketButtons(WrapPanel tabs)
    {
        ExecutionDomButton = Button("DOM", "ExecutionDOM", () => OpenExecutionMarketWindow(true));
        ExecutionDomButton.ToolTip = "Open selected-feed top-of-book DOM; sizes appear only when genuinely supplied";
        ExecutionChartButton = Button("Chart", "ExecutionChart", () => OpenExecutionMarketWindow(false));
        ExecutionChartButton.ToolTip = "Open broker historical candles or bid / ask ticks captured from the selected live feed";
        tabs.Children.Add(ExecutionDomButton); tabs.Children.Add(ExecutionChartButton);
    }

    /// <summary>
    /// Each call opens a new window, and there is no reuse. The window gets the current snapshot
    /// before `Show`, so it never appears blank.
    /// </summary>
    public ExecutionMarketWindow OpenExecutionMarketWindow(bool dom)
    {
        if (_executionClosed) throw new InvalidOperationException("This execution tab is closed.");
        var window = new ExecutionMarketWindow(this, _executionQuoteHistory, dom);
        _executionMarketWindows.Add(window);
        window.Closed += (_, _) =>
        {
            _executionMarketWindows.Remove(window);
            // The workspace timer is global to the UserControl; stop it when the
            // last market window goes away rather than repainting in the background.
            if (_executionMarketWindows.Count == 0) _marketDisplayTimer.Stop();
        };
        // Opening any window starts the shared display timer, and the `Closed` handler above stops
        // it again.
        StartMarketDisplayTimer();
        window.Update(PresentationSnapshot, (_executionClock as TimeProvider ?? TimeProvider.System).GetUtcNow());
        RefreshLiveFeedPresentation();
        window.Show();
        return window;
    }

    /// <summary>
    /// Offers the selected instance's symbols that the account maps, sorted ordinally. The last
    /// remembered symbol wins if it is still present, and otherwise the first symbol is used. For
    /// example, instance {B, A} with mapped {A} and a remembered B gives [A] with A selected. With
    /// no symbols, the selection is null.
    /// </summary>
    internal (string[] Symbols, string? Selected) ExecutionMarketOpeningSelection()
    {
        var mapped = ExecutionMarketMappedSymbols();
        var symbols = (_selectedExecutionInstance?.Symbols ?? new HashSet<string>(StringComparer.Ordinal))
            .Where(mapped.Contains).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        string? selected = _lastExecutionMarketSymbol is { } last && symbols.Contains(last, StringComparer.Ordinal)
            ? last : symbols.FirstOrDefault();
        return (symbols, selected);
    }

    internal HashSet<string> ExecutionMarketMappedSymbols()
    {
        // Execution sessions expose public copies of the retained instrument roster.
        var mapped = new HashSet<string>(
            (PresentationSnapshot?.Connection?.Instruments ?? Array.Empty<ExecutionInstrument>()).Select(x => x.Symbol),
            StringComparer.Ordinal);
        // Instrument rows add to the snapshot roster. A read failure keeps only the roster.
        try { mapped.UnionWith(ReadExecutionInstrumentRows().Select(x => x.Symbol)); }
        catch (ExecutionException) { /* the snapshot catalogue remains the fallback */ }
        // Blank or whitespace symbols are dropped so they never show up as selectable.
        mapped.RemoveWhere(string.IsNullOrWhiteSpace);
        return mapped;
    }

    internal void RememberExecutionMarketSymbol(string? symbol) => _lastExecutionMarketSymbol = symbol;

    internal ExecutionInstrument[] ExecutionMarketDisplayCatalogue()
    {
        // Returns an empty catalogue when the rows cannot be read, so the display does not fail.
        try { return ReadExecutionInstrumentRows(); }
        catch (ExecutionException) { return Array.Empty<ExecutionInstrument>(); }
    }

    internal ExecutionSession? ExecutionMarketHistorySession => _execution;
    internal DateTimeOffset ExecutionMarketObservedUtc => (_executionClock as TimeProvider ?? TimeProvider.System).GetUtcNow();

    private void UpdateExecutionMarketWindows(ExecutionSnapshot snapshot)
    {
        var observed = (_executionClock as TimeProvider ?? TimeProvider.System).GetUtcNow();
        foreach (var window in _executionMarketWindows.ToArray()) window.Update(snapshot, observed);
        RefreshLiveFeedPresentation();
    }

    /// <summary>
    /// When set, this replaces `ShowDialog` for the amend window, and its return value is treated
    /// as the dialog result.
    /// </summary>
    internal Func<ExecutionPendingOrderAmendWindow, bool?>? PendingOrderAmendDialogRunner { get; set; }
    internal ExecutionPendingOrderAmendWindow? CurrentPendingOrderAmendWindow { get; private set; }
    public string ExecutionPendingOrderActionStatusText { get; private set; } = "";

    /// <summary>
    /// Throws unless exactly one broker order carries this ID. Zero or duplicate matches both count
    /// as ambiguous.
    /// </summary>
    internal ExecutionPendingOrderContext CaptureExecutionPendingOrderContext(string brokerOrderId)
    {
        var session = RequireExecution();
        // Copy the entire request. Later same-ID broker updates may move a live order
        // even when its requested fields are unchanged.
        var snapshot = session.Snapshot;
        var connection = snapshot.Connection ?? throw new ExecutionException("PendingOrder", "Connect and reconcile the account first.");
        BrokerOrder[] matches = snapshot.Broker?.Orders.Where(order => order.BrokerOrderId == brokerOrderId).ToArray() ?? [];
        if (matches.Length != 1) throw new ExecutionException(
            "PendingOrder", "This order is no longer uniquely identified in the broker snapshot. Refresh the account.");
        var context = new ExecutionPendingOrderContext(
            session, ExecutionConnectionIdentity.CanonicalJson(connection), matches[0] with { });
        // Capture uses the permissive cancellation checks, so an order that can only be cancelled
        // can still be selected.
        ValidateExecutionPendingOrderContext(context, requireAmend: false, allowCancellation: true);
        return context;
    }

    /// <summary>
    /// `allowCancellation` relaxes three rules: the Faulted state, the reconcile-age limit, and
    /// pending Cancel intents. Any other failure throws an `ExecutionException` whose message asks
    /// the user to select or reconcile again.
    /// </summary>
    internal ExecutionInstrument ValidateExecutionPendingOrderContext(
        ExecutionPendingOrderContext context, bool requireAmend, bool allowCancellation = false)
    {
        if (_executionClosed || !ReferenceEquals(_execution, context.Session))
            throw new ExecutionException("PendingOrder", "The account session changed. Select the current order again.");
        var snapshot = context.Session.Snapshot;
        var connection = snapshot.Connection;
        // Market-data presentation may trail a newer broker snapshot, but an Arm / amend decision
        // must still be anchored to a demonstrably current direct-trading account snapshot.
        if (connection is null
            || ExecutionConnectionIdentity.CanonicalJson(connection) != context.ConnectionIdentity
            || snapshot.State is ExecutionState.Connected
            || (!allowCancellation && snapshot.State is ExecutionState.Faulted))
            throw new ExecutionException("PendingOrder", "The account or instrument mapping changed or needs reconciliation. Select the current order again.");
        var broker = snapshot.Broker;
        // A missing broker snapshot counts as infinitely old.
        double age = broker is null
            ? double.MaxValue : (_executionClock as TimeProvider ?? TimeProvider.System).GetUtcNow().Subtract(broker.CapturedUtc).TotalMilliseconds;
        // A capture time in the future (negative age) is always rejected. Amends also need an age
        // within the risk limit, or 30000 ms when no limit is set. For example, a snapshot 31 s
        // old blocks an amend but still allows a cancel.
        if (broker is null || !broker.Complete || broker.Account.AccountKey != connection.AccountKey
            || age < 0 || (!allowCancellation && age > (snapshot.Risk?.MaximumReconcileAgeMilliseconds ?? 30000)))
            throw new ExecutionException("PendingOrder", "The order snapshot is stale. Reconcile the account before changing an order.");
        BrokerOrder[] current = broker.Orders.Where(order => order.BrokerOrderId == context.Order.BrokerOrderId).ToArray();
        // The order must still be pending and still match the captured copy. Any broker-side move
        // after selection forces the user to select it again.
        if (current.Length != 1 || !ExecutionPendingOrderRules.IsPending(current[0])
            || !ExecutionPendingOrderRules.SameOrder(current[0], context.Order))
            throw new ExecutionException("PendingOrder", "This order changed or filled after selection. Review its current price and quantity again.");
        // An unconfirmed Replace always blocks, and an unconfirmed Cancel blocks only amends. This
        // keeps a second change from racing a change that is still in flight.
        if (snapshot.Intents.Any(intent => intent.BrokerOrderId == context.Order.BrokerOrderId
                && (intent.Kind is ExecutionCommandKind.Replace
                    || (!allowCancellation && intent.Kind is ExecutionCommandKind.Cancel))
                && ExecutionRecoveryPolicy.NeedsConfirmation(intent.Status)))
            throw new ExecutionException("PendingOrder", "A change to this order is awaiting broker confirmation. Follow its status in Journal.");
        ExecutionInstrument instrument = connection.Instruments.SingleOrDefault(item => item.Symbol == context.Order.Symbol)
            ?? throw new ExecutionException("PendingOrder", "The order's instrument is no longer mapped to this account.");
        // Amends also pass the manual-order checks for the order's symbol.
        if (requireAmend) ValidateManualOrderContext(new ExecutionManualOrderContext(
            context.Session, context.ConnectionIdentity, context.Order.Symbol), true, true);
        return snapshot.WithVerifiedPrices(instrument);
    }

    /// <summary>
    /// The caller's array is copied so that later changes to it cannot affect the queued
    /// cancellation. An empty selection starts nothing.
    /// </summary>
    internal void RequestExecutionPendingOrderCancellation(ExecutionPendingOrderContext[] contexts)
    {
        if (contexts.Length == 0) return;
        var captured = contexts.ToArray();
        ExecutionTask = RunExecutionActionAsync(() => CancelExecutionPendingOrdersAsync(captured));
    }

    internal async Task CancelExecutionPendingOrdersAsync(ExecutionPendingOrderContext[] contexts)
    {
        // Accepts from 1 to 10,000 contexts with distinct broker order IDs. A duplicate ID would
        // send two cancels for the same order.
        if (contexts.Length == 0 || contexts.Length > 10_000
            || contexts.Select(context => context.Order.BrokerOrderId).Distinct(StringComparer.Ordinal).Count() != contexts.Length)
            throw new ExecutionException("PendingOrder", "Select distinct pending orders to cancel.");
        // Every order is validated before anything is sent, so one stale entry stops the whole
        // batch before any broker call.
        foreach (var context in contexts) ValidateExecutionPendingOrderContext(context, requireAmend: false, allowCancellation: true);
        // Each operation remains an exact broker order ID and an independent
        // operation. A rejection aborts the queue and every later ID
        // is supplied explicitly rather than inheriting a broad cancel-all.
        int acknowledged = 0;
        try
        {
        foreach (var context in contexts)
        {
            // Each order is checked again just before its cancel, because the earlier awaited
            // cancels may have moved the snapshot or session on.
            ValidateExecutionPendingOrderContext(context, requireAmend: false, allowCancellation: true);
            // Each cancel gets its own new request reference.
            RequireOrderChangeAcknowledged(await context.Session.CancelReviewedAsync(
                context.Order, context.ConnectionIdentity, Guid.NewGuid().ToString("N")), "Cancellation");
            acknowledged++;
        }
            ExecutionPendingOrderActionStatusText = acknowledged + " cancellation request(s) acknowledged. Orders remain visible until broker confirmation.";
        }
        catch (Exception exception)
        {
            // Reports partial progress and then rethrows. For example, with three orders and a
            // rejection on the second, this reads "1 of 3". Only `ExecutionException` messages are
            // shown, after sanitising, and other failures point to Journal.
            ExecutionPendingOrderActionStatusText = acknowledged + " of " + contexts.Length + " cancellation requests acknowledged before the action stopped. "
                + (exception is ExecutionException reviewed ? ErrorRecovery.Sanitize(reviewed.Message) : "Review Journal for the broker outcome.");
            throw;
        }
    }

    /// <summary>
    /// Opens the modal amend review, allowing only one at a time. A second request brings the open
    /// window to the front instead. Errors are reported and the presentation refreshed rather than
    /// thrown to the caller.
    /// </summary>
    internal void OpenExecutionPendingOrderAmendReview(
        ExecutionPendingOrderContext context, string priceRole, decimal rawPrice, bool editOrder = false)
    {
        try
        {
        if (_executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed)
            throw new ExecutionException("PendingOrder", "Wait for the current account operation to finish.");
        if (CurrentPendingOrderAmendWindow is not null)
        {
            CurrentPendingOrderAmendWindow.Activate();
            return;
        }
        ValidateExecutionPendingOrderContext(context, requireAmend: false, allowCancellation: false);
        var window = new ExecutionPendingOrderAmendWindow(this, context, priceRole, rawPrice, editOrder);
        CurrentPendingOrderAmendWindow = window;
        bool? result;
        // The `finally` clears the current window even when the dialog throws, so later requests
        // are not blocked for good.
        try { result = PendingOrderAmendDialogRunner?.Invoke(window) ?? window.ShowDialog(); }
        finally { CurrentPendingOrderAmendWindow = null; }
        // Only a dialog confirmed with a non-null review result leads to a submission.
        if (result != true || window.Result is not { } review) return;
        ExecutionTask = RunExecutionActionAsync(() => SubmitExecutionPendingOrderAmendAsync(review));
        }
        catch (Exception exception)
        {
            ReportExecutionError(exception);
            UpdateExecutionPresentation();
        }
    }

    /// <summary>
    /// Applies a limit-price change directly, with no dialog. A price that normalises to the
    /// current limit submits nothing.
    /// </summary>
    internal void RequestExecutionPendingLimitPriceChange(ExecutionPendingOrderContext context, decimal rawPrice)
    {
        try
        {
        if (_executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed || CurrentPendingOrderAmendWindow is not null)
            throw new ExecutionException("PendingOrder", "Wait for the current account operation to finish.");
        var instrument = ValidateExecutionPendingOrderContext(context, requireAmend: true, allowCancellation: false);
        decimal price = ExecutionPendingOrderRules.InitialPrice(instrument, context.Order, "Limit", rawPrice);
        if (price == context.Order.LimitPrice) return;
        var order = ExecutionPendingOrderRules.Amend(instrument, context.Order, "Limit", price);
        var change = new ExecutionPendingOrderAmendReview(
            context, "Limit", order, Guid.NewGuid().ToString("N"));
        ExecutionTask = RunExecutionActionAsync(() => SubmitExecutionPendingOrderAmendAsync(change));
        }
        catch (Exception exception)
        {
            ReportExecutionError(exception);
            UpdateExecutionPresentation();
        }
    }

    /// <summary>
    /// Checks the order again right before sending it. For "Limit" or "Stop" roles, the amendment
    /// is rebuilt from the reviewed price and must equal the reviewed order exactly, so no other
    /// field can have changed. The "Order" role passes the whole reviewed order to `Modify`
    /// instead.
    /// </summary>
    internal async Task SubmitExecutionPendingOrderAmendAsync(ExecutionPendingOrderAmendReview review)
    {
        var instrument = ValidateExecutionPendingOrderContext(review.Context, requireAmend: true, allowCancellation: false);
        // Economic change buttons have exact semantics.
        decimal? exactOriginalPrice = review.PriceRole == "Limit" ? review.Order.LimitPrice : review.Order.StopPrice;
        if (review.PriceRole == "Order") ExecutionPendingOrderRules.Modify(instrument, review.Context.Order, review.Order);
        else if (exactOriginalPrice is null || ExecutionPendingOrderRules.Amend(
            instrument,
            review.Context.Order, review.PriceRole, exactOriginalPrice.Value) != review.Order)
            throw new ExecutionException("PendingOrder", "Only the reviewed order price may change. Select the order again.");
        DemandExecutionFeature();
        // The feature and direct-trading checks run after validation and before the replace
        // request goes to the broker.
        await EnsureDirectTradingAsync([review.Order.Symbol], acknowledgeTrustedCode: true);
        var submitted = await review.Context.Session.ReplaceReviewedAsync(
            review.Context.Order, review.Order, review.Context.ConnectionIdentity, review.RequestReference);
        RequireOrderChangeAcknowledged(submitted, "Order change");
        ExecutionPendingOrderActionStatusText = "Order-change request acknowledged. The displayed order follows broker confirmation.";
    }

    /// <summary>
    /// Returns a warning suffix when a running strategy trades any of the given symbols. It returns
    /// an empty string otherwise, including when there is no snapshot.
    /// </summary>
    internal string ManualStrategyNotice(IEnumerable<string> symbols)
    {
        var snapshot = CurrentExecutionSnapshot;
        bool targeted = snapshot?.StrategyInstances.Any(instance =>
            instance.State is ExecutionStrategyInstanceState.Running
            && instance.Symbols.Intersect(symbols, StringComparer.Ordinal).Any()) == true;
        return targeted
            ? " The strategy keeps running and may place or change orders again on its next update."
            : "";
    }

    /// <summary>
    /// Only `Acknowledged` passes. `Unknown` maps to the "Unknown" code and every other status maps
    /// to "BrokerRejected". The command diagnostic goes with the exception.
    /// </summary>
    static void RequireOrderChangeAcknowledged(ExecutionIntent result, string operation)
    {
        if (result.Status == ExecutionIntentStatus.Acknowledged) return;
        throw new ExecutionException(
            result.Status == ExecutionIntentStatus.Unknown ? "Unknown" : "BrokerRejected",
            operation + " was not acknowledged (" + result.Status + "). " + ExecutionIntentPresentation.Description(result))
            { CommandDiagnostic = result.CommandDiagnostic };
    }

    public MenuItem CancelSelectedExecutionOrdersMenuItem { get; private set; } = null!;
    public MenuItem ModifySelectedExecutionOrderMenuItem { get; private set; } = null!;
    public Expander ExecutionManualOrderExpander { get; private set; } = null!;
    public TextBlock ExecutionPendingOrderActionStatus { get; }
}

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>The quantity review and the start readiness line under the strategy instance editor.</summary>
    private void BuildExecutionStartReadiness(StackPanel panel)
    {
        _executionQuantityReview.Identify("ExecutionQuantityReview").Bind(TextBlock.ForegroundProperty, "Studio.Muted");
        _executionQuantityReview.Margin = new Thickness(0, 8, 0, 0);
        _executionStartReadiness.Identify("ExecutionStartReadiness").Bind(TextBlock.ForegroundProperty, "Studio.Text");
        _executionStartReadiness.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(_executionQuantityReview);
        panel.Children.Add(ErrorPresentation.Wrap(_executionStartReadiness, "ExecutionStartReadiness"));
    }

    /// <summary>
    /// The Journal's reconciliation area: the status of the selected or first unconfirmed request,
    /// the non-acceptance review of an Unknown submission, and a jump to the blocking request.
    /// </summary>
    private FrameworkElement BuildExecutionReconciliationPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        ExecutionReconciliationStatus.Bind(TextBlock.ForegroundProperty, "Studio.Muted");
        panel.Children.Add(ErrorPresentation.Wrap(ExecutionReconciliationStatus, "ExecutionReconciliationStatus"));
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        ExecutionRecoveryReviewButton.Margin = new Thickness(0, 0, 8, 0);
        ToolTipService.SetShowOnDisabled(ExecutionRecoveryReviewButton, true);
        ExecutionRecoveryReviewButton.Click += (_, _) => ReviewUnacceptedSubmission();
        ExecutionStrategyReconcileButton.Margin = new Thickness(0, 0, 8, 0);
        ExecutionStrategyReconcileButton.Click += (_, _) => ExecutionTask = RunExecutionActionAsync(ReconcileExecutionCoreAsync);
        ExecutionReadinessReviewOrdersButton.Click += (_, _) =>
        {
            ShowExecutionPage(ExecutionWorkspacePage.Journal);
            if (ExecutionUnresolvedRequest(PresentationSnapshot) is { } intent)
            {
                ExecutionIntentsGrid.SelectedItem = intent;
                ExecutionIntentsGrid.ScrollIntoView(intent);
            }
        };
        actions.Children.Add(ExecutionRecoveryReviewButton);
        actions.Children.Add(ExecutionStrategyReconcileButton);
        actions.Children.Add(ExecutionReadinessReviewOrdersButton);
        panel.Children.Add(actions);
        ExecutionIntentsGrid.SelectionChanged += (_, _) => UpdateExecutionReconciliationControls();
        return panel;
    }

    /// <summary>
    /// Records the operator's independent confirmation that an Unknown submission was not accepted,
    /// against the exact request and connection that were reviewed.
    /// </summary>
    private void ReviewUnacceptedSubmission()
    {
        var snapshot = PresentationSnapshot;
        var intent = ExecutionIntentsGrid.SelectedItem as ExecutionIntent ?? ExecutionUnresolvedRequest(snapshot);
        if (intent is null || snapshot?.Connection is not { } connection) return;
        var session = RequireExecution();
        var dialog = new ExecutionUnacceptedSubmissionWindow(this, intent);
        if (dialog.ShowDialog() != true || dialog.Result is not { } review) return;
        ExecutionTask = RunExecutionActionAsync(() => session.ResolveUnacceptedSubmissionAsync(intent, connection,
            review.TypedRequestReference, review.OperatorEvidence, review.BrokerNotAcceptedConfirmed, review.NoPendingCommandConfirmed));
    }

    /// <summary>
    /// Sets the manual order quantity to the instrument's minimum (else its step) when the account
    /// or instrument changes; keepQuantity records the context of a prefilled order without
    /// replacing its quantity.
    /// </summary>
    private void UpdateManualExecutionVolumeDefault(bool keepQuantity = false)
    {
        if (_settingExplicitManualOrder) return;
        var session = _execution;
        if (session?.Snapshot.Connection is not { } connection || _manualOrderSymbol.SelectedItem is not string symbol ||
            connection.Instruments.SingleOrDefault(instrument => instrument.Symbol == symbol) is not { } instrument)
        {
            _manualVolumeContext = null!;
            return;
        }
        var context = new ManualExecutionVolumeContext(session, connection.Provider, connection.Environment, connection.AccountKey,
            connection.ClientKey, connection.Currency, symbol, instrument.BrokerInstrumentId, instrument.AssetType,
            instrument.QuantityStep, instrument.MinimumQuantity);
        var changed = context != _manualVolumeContext;
        _manualVolumeContext = context;
        if (changed && !keepQuantity)
            _manualOrderQuantity.Text = (context.MinimumQuantity ?? context.QuantityStep).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The manual order form offers the account's applied quote symbols; the selection is kept when still offered.</summary>
    private void RefreshManualExecutionSymbols()
    {
        var symbols = PresentationSnapshot?.AppliedQuoteSymbols ?? [];
        if (_manualOrderSymbol.ItemsSource is string[] current && current.SequenceEqual(symbols, StringComparer.Ordinal)) return;
        var selected = _manualOrderSymbol.SelectedItem as string;
        _manualOrderSymbol.ItemsSource = symbols.ToArray();
        _manualOrderSymbol.SelectedItem = selected is not null && symbols.Contains(selected, StringComparer.Ordinal) ? selected : symbols.FirstOrDefault();
    }

    /// <summary>The only instrument of the selected instance also becomes its strategy Symbol parameter.</summary>
    private void AssignFillSymbol(string symbol)
    {
        if (_selectedExecutionInstance is { } draft && draft.Symbols.Count == 1 && draft.Symbols.Contains(symbol) && HasSingleSymbolMismatch(draft))
            UseSelectedStrategySymbol();
    }

    /// <summary>The connected account's mapping for symbol, or null when it is not applied.</summary>
    private ExecutionInstrument? MapExecutionInstrument(string symbol) =>
        PresentationSnapshot?.Connection?.Instruments.SingleOrDefault(instrument => instrument.Symbol == symbol);

    /// <summary>Catalogue rows take the session's verified price rules when it holds them.</summary>
    private ExecutionInstrument QuantitySetupInstrument(ExecutionInstrument instrument) =>
        PresentationSnapshot?.WithVerifiedPrices(instrument) ?? instrument;

    /// <summary>An entered account limit, or null while its field is missing or not a positive number.</summary>
    private decimal? EnteredExecutionRiskLimit(string name) =>
        _executionRisk.TryGetValue(name, out var field) && decimal.TryParse(field.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;

    /// <summary>
    /// Reads the account limit fields. Every unparseable field is recorded for its inline message;
    /// on failure validationError names the first one.
    /// </summary>
    private bool TryReadExecutionRiskLimits(out ExecutionRiskLimits limits, out string validationError)
    {
        _executionRiskInputIssues.Clear();
        int Invalid(string name, string issue) { _executionRiskInputIssues.TryAdd(name, issue); return 0; }
        decimal Decimal(string name) => decimal.TryParse(_executionRisk[name].Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value : Invalid(name, "enter a positive number, using a decimal point.");
        int Whole(string name, int maximum) => int.TryParse(_executionRisk[name].Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 1 && value <= maximum
            ? value : Invalid(name, $"enter a whole number from 1 to {maximum}.");
        limits = new ExecutionRiskLimits(Decimal("MaximumOrderQuantity"), Decimal("MaximumOrderNotional"), Decimal("MaximumAbsolutePosition"),
            Whole("MaximumOpenOrders", 10_000), Whole("MaximumOrdersPerMinute", 10_000), Whole("MaximumMarketAgeMilliseconds", 60_000),
            Whole("MaximumReconcileAgeMilliseconds", 3_600_000), ExecutionAllowShort.IsChecked == true);
        validationError = _executionRiskInputIssues.Select(issue => issue.Key + ": " + issue.Value).FirstOrDefault() ?? "";
        return _executionRiskInputIssues.Count == 0;
    }

    /// <summary>
    /// The credential Connect uses: the typed one, else the one saved for this exact connection.
    /// Saxo sign-in hands on its session's current access token (the broker renews it through the
    /// session); the IBKR gateway authenticates without one.
    /// </summary>
    private string ResolveExecutionCredential(string typed)
    {
        if (UsesSaxoSignIn) return SaxoSignIn.Session?.CurrentAccessToken ?? "";
        if (typed.Length > 0) return typed;
        if (SelectedExecutionBroker == BrokerProvider.InteractiveBrokers) return "";
        return CurrentExecutionScope() is { } scope ? _executionProfileStore.Load(scope)?.Credential ?? "" : "";
    }
}

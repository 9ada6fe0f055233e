/*
 * Builds a modal review dialog for closing or re-targeting broker positions. The chosen mode
 * decides which input fields are shown and how ReadPlans turns the selected rows, slices and
 * edited fields into PositionAdjustmentPlan values. Every edit re-runs Refresh, which rebuilds the
 * plans, fills the read-only preview grid and checks trading readiness through the owning
 * workspace. For Interactive Brokers connections it also lists same-direction working orders that
 * must be cancelled first. Submit runs Apply, which reads the plans again and validates them
 * before closing with DialogResult true; the caller then reads Result and ClosingOrders.
 */
#pragma warning disable SA1600, SA1602, SA1313
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Desktop;

internal sealed class ExecutionPositionActionWindow : Window
{
    private readonly ExecutionWorkspace owner;
    private readonly ExecutionPositionActionMode mode;
    private readonly ExecutionPositionLegRow? slice;
    private readonly ExecutionPositionLegRow[]? slices;
    private readonly ExecutionPositionRow[] positions;
    /// <summary>
    /// Instrument lookup by symbol, compared ordinally; when the snapshot lists a symbol twice the
    /// first entry wins, and a row whose symbol is absent makes ReadPlans throw, which Refresh
    /// shows as status.
    /// </summary>
    private readonly Dictionary<string, ExecutionInstrument> instruments;
    private readonly TextBlock status;
    private readonly DataGrid preview;

    public TextBox TargetQuantityEditor { get; }

    public ComboBox OrderTypeSelector { get; }

    public TextBox LimitPriceEditor { get; }

    public Button SubmitButton { get; }

    public Button CancelButton { get; }

    /// <summary>
    /// Reviews closing or re-targeting positions of one tab: the rows (or broker legs) to act on,
    /// the order type, and a preview of the generated orders. Submit returns the reviewed plans.
    /// </summary>
    public ExecutionPositionActionWindow(ExecutionWorkspace owner, ExecutionPositionActionMode mode, ExecutionPositionRow[] positions,
        ExecutionPositionLegRow? slice = null, ExecutionPositionLegRow[]? slices = null)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.mode = mode;
        this.positions = positions ?? throw new ArgumentNullException(nameof(positions));
        this.slice = slice;
        this.slices = slices;
        this.instruments = (owner.CurrentExecutionSnapshot?.Connection?.Instruments ?? [])
            .GroupBy(instrument => instrument.Symbol, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        this.status = Text("", 12);
        this.preview = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, MinHeight = 120, Margin = new Thickness(0, 8, 0, 8) };
        // A single row starts at its current quantity, written with the invariant culture so the
        // first parse in TryDecimal reads it back; several rows start at 0.
        this.TargetQuantityEditor = new TextBox { Text = positions.Length == 1 ? positions[0].Quantity.ToString(CultureInfo.InvariantCulture) : "0" };
        this.OrderTypeSelector = new ComboBox { ItemsSource = new[] { OrderType.Market, OrderType.Limit }, SelectedItem = OrderType.Market };
        this.LimitPriceEditor = new TextBox();
        this.SubmitButton = new Button { Content = "Submit reviewed orders", IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        this.CancelButton = new Button { Content = "Cancel", IsCancel = true };
        this.Owner = owner.OwnerWindow;
        this.Title = TitleText(mode) + " — WelviTorer Studio";
        // Width is capped at 720 but never wider than the work area; height follows the content.
        this.Width = Math.Min(720, SystemParameters.WorkArea.Width);
        this.SizeToContent = SizeToContent.Height;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, "ExecutionPositionAction");
        IntegrationControls.Identify(this.TargetQuantityEditor, "ExecutionPositionTarget");
        IntegrationControls.Identify(this.OrderTypeSelector, "ExecutionPositionOrderType");
        IntegrationControls.Identify(this.LimitPriceEditor, "ExecutionPositionLimitPrice");
        IntegrationControls.Identify(this.SubmitButton, "ExecutionPositionSubmit");
        StackPanel body = new() { Margin = new Thickness(20) };
        body.Children.Add(Text(TitleText(mode), 20, FontWeights.SemiBold));
        body.Children.Add(Text(Description(mode), 12));
        WrapPanel fields = new();
        // Only the modify modes show the target, order type and limit fields; other modes still
        // hold the controls, whose defaults (Market, empty limit) keep ReadPlans from asking for a
        // price.
        if (mode is ExecutionPositionActionMode.Modify or ExecutionPositionActionMode.ModifySelected)
        {
            fields.Children.Add(Field("Target net quantity (signed)", this.TargetQuantityEditor));
            fields.Children.Add(Field("Order type", this.OrderTypeSelector));
            fields.Children.Add(Field("Limit price", this.LimitPriceEditor));
        }
        body.Children.Add(fields);
        body.Children.Add(this.preview);
        body.Children.Add(this.status);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(this.SubmitButton);
        buttons.Children.Add(this.CancelButton);
        body.Children.Add(buttons);
        this.Content = body;
        this.TargetQuantityEditor.TextChanged += (_, _) => this.Refresh();
        this.LimitPriceEditor.TextChanged += (_, _) => this.Refresh();
        this.OrderTypeSelector.SelectionChanged += (_, _) =>
        {
            this.LimitPriceEditor.IsEnabled = this.OrderTypeSelector.SelectedItem is OrderType.Limit;
            this.Refresh();
        };
        // SelectedItem was set in the initializer before the handler was attached, so the limit
        // box is disabled here to match the Market default.
        this.LimitPriceEditor.IsEnabled = false;
        this.SubmitButton.Click += (_, _) => this.Apply();
        owner.ThemeChanged += this.ThemeChanged;
        // The workspace event holds a reference to this window; unsubscribing on Closed stops a
        // closed dialog from reacting to theme changes.
        this.Closed += (_, _) => owner.ThemeChanged -= this.ThemeChanged;
        // Fills the preview and status once before the dialog is shown, since the handlers only
        // fire on later edits.
        this.Refresh();
    }

    /// <summary>
    /// Null until Apply succeeds or the test hook runs; Apply resets it to null on any failure, so
    /// a caller seeing DialogResult true gets the plans read at that submit.
    /// </summary>
    public PositionAdjustmentPlan[]? Result { get; private set; }

    /// <summary>
    /// Working orders per symbol from the last tradable Refresh; Apply does not recompute it.
    /// </summary>
    public Dictionary<string, BrokerOrder[]>? ClosingOrders { get; private set; }

    /// <summary>Test hook: reads the current plans into <see cref="Result"/>.</summary>
    internal void AcceptForTesting()
    {
        this.Result = this.ReadPlans();
    }

    /// <summary>
    /// Without a snapshot this throws a reconcile message. Connections other than Interactive
    /// Brokers get an empty map; otherwise each risk-reducing plan maps its symbol to the candidate
    /// orders PositionCloseOrders picks from the broker state, and two such plans for one symbol
    /// would make ToDictionary throw, which Refresh reports.
    /// </summary>
    private void CaptureClosingOrders(PositionAdjustmentPlan[] plans)
    {
        ExecutionSnapshot snapshot = this.owner.CurrentExecutionSnapshot
            ?? throw new ExecutionException("PositionAction", "Reconcile the account first.");
        this.ClosingOrders = snapshot.Connection?.Provider != BrokerProvider.InteractiveBrokers
            ? new Dictionary<string, BrokerOrder[]>(StringComparer.Ordinal)
            : plans.Where(p => p.IsRiskReducing)
                   .ToDictionary(
                       p => p.Symbol,
                       p => PositionCloseOrders.Candidates(p, snapshot.Broker!),
                       StringComparer.Ordinal);
    }

    /// <summary>
    /// Turns the current mode and editor contents into plans without sending anything, throwing
    /// with a user-facing message when input is missing or invalid; Refresh and Apply both call it,
    /// so the preview and the submitted result follow the same rules.
    /// </summary>
    public PositionAdjustmentPlan[] ReadPlans()
    {
        OrderType orderType = this.OrderTypeSelector.SelectedItem is OrderType value
            ? value : OrderType.Market;
        decimal? limit = null;
        // The limit price is read only for Limit orders and must parse to a value above zero; 0 or
        // unparsable text is rejected.
        if (orderType == OrderType.Limit)
        {
            if (!TryDecimal(this.LimitPriceEditor.Text, out decimal price)
                    || price <= 0)
                throw new ArgumentException("Enter a positive limit price.");

            limit = price;
        }

        // Several broker legs are planned as one batch by the workspace; the order type and limit
        // play no part here.
        if (this.mode == ExecutionPositionActionMode.CloseSlices)
        {
            return [.. this.owner.BuildPositionSliceBatch(
                    this.slices ?? throw new ArgumentException("Select position rows.")).Select(x => x.Plan)];
        }

        if (this.mode == ExecutionPositionActionMode.CloseSlice)
        {
            // A single slice needs exactly one owning row, and the workspace validates the slice
            // before either close path is chosen.
            if (this.slice == null || this.positions.Length != 1)
                throw new ArgumentException("Select one position row.");

            this.owner.ValidatePositionSlice(this.slice);
            ExecutionPositionRow row = this.positions[0];
            // An exact close plans the reviewed broker leg itself; otherwise the leg is removed by
            // netting the row down. Example: row quantity 10 and slice 4 give a Market target of
            // 6, accepted only if the plan reduces risk.
            if (this.owner.UseExactPositionClose(this.slice))
                return [PositionAdjustmentPlan.CloseBrokerLeg(
                        this.owner.ReviewPositionSlice(this.slice))];

            PositionAdjustmentPlan plan = PositionAdjustmentPlan.Create(
                    row.Source, this.instruments[row.Symbol],
                    row.Quantity - this.slice.Quantity, OrderType.Market, null);
            return plan.IsRiskReducing ? [plan]
                : throw new ExecutionException(
                        "PositionAction", "This row cannot be closed by a net reduction.");
        }

        if (this.mode == ExecutionPositionActionMode.Modify)
        {
            // The parsed value is the signed net quantity to end at, applied to the first row:
            // entering -5 for a row holding 10 targets a short of 5, and Create derives the order
            // from that.
            if (!TryDecimal(this.TargetQuantityEditor.Text, out
                    decimal quantity))
                throw new ArgumentException("Enter a valid signed target quantity.");

            ExecutionPositionRow row = this.positions[0];
            return [PositionAdjustmentPlan.Create(
                    row.Source, this.instruments[row.Symbol], quantity,
                    orderType, limit)];
        }

        // Every remaining mode lands here: each row gets a Market plan with target 0, leaving the
        // order type and limit read above unused.
        return
        [
            .. this.positions.Select(row => PositionAdjustmentPlan.Create(
                    row.Source, this.instruments[row.Symbol], 0m,
                    OrderType.Market, null))
        ];
    }

    /// <summary>
    /// Reads the plans again rather than reusing the preview, then checks trading readiness and the
    /// rows; only when all pass does DialogResult true close the dialog. Any exception keeps the
    /// dialog open with its message in the invalid colour.
    /// </summary>
    private void Apply()
    {
        try
        {
            this.Result = this.ReadPlans();
            this.owner.ValidateDirectTradingReadiness(
                    this.positions.Select(position => position.Symbol), true);
            this.owner.ValidatePositionActionRows(this.positions, false,
                    this.AllowsFlatLeg);
            this.DialogResult = true;
        }
        catch (Exception exception)
        {
            this.Result = null;
            this.status.Text = exception.Message;
            StudioTheme.Bind(this.status, TextBlock.ForegroundProperty,
                    "Studio.InvalidText");
        }
    }

    /// <summary>
    /// Rebuilds preview and status after every edit. Submit ends up enabled only when the symbols
    /// are tradable, no listed working order is in a transitional state and row validation passes;
    /// any exception outside the inner catch empties the preview and disables Submit.
    /// </summary>
    private void Refresh()
    {
        try
        {
            PositionAdjustmentPlan[] plans = this.ReadPlans();
            this.preview.ItemsSource = plans.Select(x => new ReviewRow(
                    x.Symbol, x.CurrentQuantity, x.TargetQuantity,
                    x.Kind.ToString(), x.Side.ToString(), x.OrderQuantity)).ToArray();
            string? tradingIssue = this.owner.DirectTradingReadinessIssue(
                    this.positions.Select(position => position.Symbol), true);
            bool tradable = tradingIssue is null;
            this.SubmitButton.IsEnabled = tradable;
            // Example: one plan gives "Review the generated broker order.", two or more give the
            // plural plus the note about broker checks.
            this.status.Text = tradable
                    ? "Review the generated broker order"
                            + (plans.Length == 1 ? "." : "s. Broker rules and current market data are checked before every send.")
                    : tradingIssue!;
            if (tradable)
            {
                // Intents still Prepared or Acknowledged for one of these symbols only add a
                // notice; they do not disable Submit.
                bool hasActiveOrder = this.owner.CurrentExecutionSnapshot!.Intents.Any(
                        i => this.positions.Any(p => p.Symbol == i.Order.Symbol)
                                && i.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Acknowledged);
                if (hasActiveOrder)
                    this.status.Text += "\nAn order update is in progress. Submit waits for confirmation and"
                        + " rechecks the position; the strategy does not need to be stopped.";
                this.status.Text += this.owner.ManualStrategyNotice(
                        this.positions.Select(position => position.Symbol));
                this.CaptureClosingOrders(plans);
                BrokerOrder[] activeClosingOrders = this.ClosingOrders!.Values
                        .SelectMany(x => x).ToArray();
                // Remaining quantity is order quantity minus fills, with no fill value counted as
                // 0: an order of 10 with 3 filled shows 7 remaining.
                if (activeClosingOrders.Length > 0)
                    this.status.Text += "\nBefore closing, cancel these same-direction working orders and wait for broker confirmation: "
                            + string.Join("; ", activeClosingOrders.Select(o =>
                                $"{o.Symbol} {o.Side} {o.Quantity - (o.FilledQuantity ?? 0m)} remaining · #{o.BrokerOrderId}"))
                            + ". Price-only requotes of these same orders are checked automatically."
                            + " Changed quantities, fills or additional orders require a new review."
                            + " If cancellation is uncertain, no closing order is sent."
                            + " Other pending orders remain active.";

                // A listed order outside Working or PartialFill is still changing, so Submit stays
                // off until a new review.
                if (activeClosingOrders.Any(o => o.Status is not ("Working" or "PartialFill")))
                {
                    this.SubmitButton.IsEnabled = false;
                    this.status.Text += " Wait for pending order changes to be confirmed, then review again.";
                }

                // Row validation runs last and its ExecutionException replaces the whole status
                // text; other exception types reach the outer catch instead.
                try
                {
                    this.owner.ValidatePositionActionRows(this.positions, false,
                            this.AllowsFlatLeg);
                }
                catch (ExecutionException exception)
                {
                    this.SubmitButton.IsEnabled = false;
                    this.status.Text = exception.Message;
                }
            }

            // Reached both on success and after the caught row failure, so either message shows in
            // the muted colour.
            StudioTheme.Bind(this.status, TextBlock.ForegroundProperty, "Studio.Muted");
        }
        catch (Exception exception)
        {
            this.preview.ItemsSource = Array.Empty<ReviewRow>();
            this.SubmitButton.IsEnabled = false;
            this.status.Text = exception.Message;
            StudioTheme.Bind(this.status, TextBlock.ForegroundProperty, "Studio.InvalidText");
        }
    }

    private void ThemeChanged(StudioThemeMode mode) => StudioTheme.Install(this, mode);
    /// <summary>
    /// True when the single slice or any slice in the batch uses an exact broker-leg close; the
    /// value is passed to row validation.
    /// </summary>
    private bool AllowsFlatLeg => (this.slice is not null
        && this.owner.UseExactPositionClose(this.slice))
        || this.slices?.Any(this.owner.UseExactPositionClose) == true;
    /// <summary>
    /// Modes not listed fall back to "Close position".
    /// </summary>
    private static string TitleText(ExecutionPositionActionMode value) => value switch
    {
        ExecutionPositionActionMode.Modify => "Modify position target",
        ExecutionPositionActionMode.CloseSelected or ExecutionPositionActionMode.CloseSlices => "Close selected positions",
        ExecutionPositionActionMode.CloseAll => "Close all account positions",
        _ => "Close position"
    };
    private static string Description(ExecutionPositionActionMode value) => value == ExecutionPositionActionMode.Modify
            ? "Choose the signed target net quantity. Studio generates one offsetting broker order. Broker rules apply."
            : "Review the offsetting Market order plan. Current broker positions are never edited directly.";

    /// <summary>
    /// Shared text factory: SemiBold text takes the heading brush, any other weight the normal text
    /// brush.
    /// </summary>
    private static TextBlock Text(string value, double size, FontWeight? weight = null)
    {
        TextBlock result = new()
        {
            Text = value,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        StudioTheme.Bind(result, TextBlock.ForegroundProperty,
                weight == FontWeights.SemiBold ? "Studio.SectionHeading" : "Studio.Text");
        return result;
    }

    /// <summary>
    /// Fixed-width label-over-control column for the wrap panel; binding the caption again replaces
    /// the brush Text gave it with the muted one.
    /// </summary>
    private static FrameworkElement Field(string label, Control control)
    {
        StackPanel panel = new() { Width = 220, Margin = new Thickness(0, 0, 12, 8) };
        TextBlock caption = Text(label, 11);
        StudioTheme.Bind(caption, TextBlock.ForegroundProperty, "Studio.Muted");
        panel.Children.Add(caption);
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Tries the invariant culture first without group separators, then the current culture with
    /// them. Example: "1.5" parses as 1.5 on the first try; under a comma-decimal culture "1,5"
    /// fails the first parse and reads as 1.5 on the second.
    /// </summary>
    private static bool TryDecimal(string text, out decimal value) =>
            decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);

    private sealed record ReviewRow(
        string Symbol,
        decimal CurrentQuantity,
        decimal TargetQuantity,
        string Kind,
        string Side,
        decimal OrderQuantity);
}
#pragma warning restore SA1600, SA1602, SA1313

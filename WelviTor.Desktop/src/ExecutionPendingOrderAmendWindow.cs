/*
 * A WPF dialog for changing a pending broker order. It has two modes: a price-only change for one
 * price role, or, with editOrder set, a full edit of price, stop price and total quantity. The
 * constructor builds the form from the order context. Every edit, and every position-action state
 * change in the owner, runs Refresh, which tries to build the replacement order and revalidate the
 * context, then enables or disables submit. Submit repeats that work in AcceptForTesting and
 * stores a review in Result before closing with a true DialogResult.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;
using WelviTor.Studio;

namespace WelviTor.Desktop;

internal sealed class ExecutionPendingOrderAmendWindow : Window
{
    private readonly ExecutionWorkspace owner;
    private readonly ExecutionPendingOrderContext context;
    private readonly ExecutionInstrument instrument;
    private readonly string priceRole;
    private readonly bool editOrder;
    /// <summary>
    /// Generated once for each window, so every review this dialog produces carries the same
    /// request reference.
    /// </summary>
    private readonly string requestReference = Guid.NewGuid().ToString("N");
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    public TextBox PriceEditor { get; }
    public TextBox QuantityEditor { get; }
    public TextBox StopPriceEditor { get; }
    public Button SubmitButton { get; }
    public Button CancelButton { get; }
    public ExecutionPendingOrderAmendReview? Result { get; private set; }
    public string StatusText => status.Text;

    internal ExecutionPendingOrderAmendWindow(
        ExecutionWorkspace owner,
        ExecutionPendingOrderContext context,
        string priceRole,
        decimal rawPrice,
        bool editOrder = false)
    {
        this.owner = owner;
        this.context = context;
        this.priceRole = priceRole;
        this.editOrder = editOrder;
        PriceEditor = new TextBox { MinWidth = 220 };
        QuantityEditor = new TextBox { MinWidth = 220 };
        StopPriceEditor = new TextBox { MinWidth = 220 };
        SubmitButton = new Button { Content = "Change order price", IsDefault = true };
        CancelButton = new Button { Content = "Keep current order", IsCancel = true };
        // Validated with false flags at construction, while Refresh and AcceptForTesting pass true
        // for the second argument; the returned instrument feeds all later price rules.
        instrument = owner.ValidateExecutionPendingOrderContext(context, false, false);
        Owner = owner.OwnerWindow;
        Title = $"Change order price · {context.Order.Symbol} · WelviTorer Studio";
        Width = Math.Min(540, SystemParameters.WorkArea.Width);
        Height = Math.Min(430, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(420, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(360, SystemParameters.WorkArea.Height);
        if (editOrder)
        {
            Title = $"Modify pending order · {context.Order.Symbol}";
            Height = Math.Min(610, SystemParameters.WorkArea.Height);
            SubmitButton.Content = "Submit order changes";
        }
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, "ExecutionPendingOrderAmendWindow");
        IntegrationControls.Identify(PriceEditor, "ExecutionAmendPrice");
        IntegrationControls.Identify(QuantityEditor, "ExecutionAmendQuantity");
        IntegrationControls.Identify(StopPriceEditor, "ExecutionAmendStopPrice");
        IntegrationControls.Identify(SubmitButton, "ExecutionAmendSubmit");
        StackPanel bar = new() { Margin = new Thickness(22) };
        bar.Children.Add(Text((editOrder ? "Modify pending order · " : "Change order price · ") + context.Order.Symbol, 22));
        WelviTor.Execution.ExecutionConnection connection = context.Session.Snapshot.Connection;
        bar.Children.Add(Text(connection.Provider + " · " + connection.Environment + " · Account " + connection.AccountKey, 12));
        bar.Children.Add(Text(context.Order.Side + " " + context.Order.Type + " " +
            Format(context.Order.Quantity) + " · Order #" + context.Order.BrokerOrderId, 14));
        // Only the exact role "Limit" reads the limit price; any other role string reads the stop
        // price.
        decimal? current = priceRole == "Limit" ? context.Order.LimitPrice : context.Order.StopPrice;
        // In edit mode an order with no price for this role gets no price editor, which keeps the
        // non-null assertion below sound. Edit mode seeds the current price; price-only mode seeds
        // ExecutionPendingOrderRules.InitialPrice from rawPrice.
        if (!editOrder || current is not null)
        {
            bar.Children.Add(Text(priceRole + " price · current " + (current is null ? "unavailable" : Format(current.Value)), 12));
            PriceEditor.Text = Format(editOrder
                ? current!.Value
                : ExecutionPendingOrderRules.InitialPrice(instrument, context.Order, priceRole, rawPrice));
            bar.Children.Add(PriceEditor);
        }
        if (editOrder)
        {
            // A separate stop editor appears only when the order has both a limit and a stop
            // price; for a stop-only order, PriceEditor carries the stop price.
            if (context.Order.LimitPrice is not null && context.Order.StopPrice is not null)
            {
                bar.Children.Add(Text("Stop price", 12));
                StopPriceEditor.Text = Format(context.Order.StopPrice.Value);
                bar.Children.Add(StopPriceEditor);
            }
            bar.Children.Add(Text("Total quantity · includes already filled quantity", 12));
            QuantityEditor.Text = Format(context.Order.Quantity);
            bar.Children.Add(QuantityEditor);
            bar.Children.Add(Text(context.Order.FilledQuantity is { } filled
                ? "Already filled: " + Format(filled)
                : "Filled quantity is unavailable. The broker checks the requested total quantity.", 12));
        }
        bar.Children.Add(Text(editOrder
            ? "Review price and total quantity. Side, order type and duration stay the same. Broker rules apply."
            : "Review the new price. Side, order type, total quantity and duration stay the same.", 12));
        StudioTheme.Bind(status, TextBlock.ForegroundProperty, "Studio.Muted");
        bar.Children.Add(status);
        WrapPanel actions = new() { Margin = new Thickness(0, 16, 0, 0) };
        StudioTheme.Primary(SubmitButton);
        actions.Children.Add(SubmitButton);
        actions.Children.Add(CancelButton);
        bar.Children.Add(actions);
        Content = new ScrollViewer { Content = bar, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PriceEditor.TextChanged += (_, _) => Refresh();
        QuantityEditor.TextChanged += (_, _) => Refresh();
        StopPriceEditor.TextChanged += (_, _) => Refresh();
        // A failed submit clears Result, shows the cleaned message and disables submit until the
        // next successful Refresh enables it again.
        SubmitButton.Click += (_, _) =>
        {
            try { AcceptForTesting(); DialogResult = true; }
            catch (Exception error) { Result = null; status.Text = ErrorRecovery.Sanitize(error.Message); SubmitButton.IsEnabled = false; }
        };
        CancelButton.Click += (_, _) => Close();
        owner.ThemeChanged += OnTheme;
        owner.PositionActionStateChanged += Refresh;
        // Detaching both handlers on close stops the owner's events from refreshing or re-theming
        // a closed window.
        Closed += (_, _) => { owner.ThemeChanged -= OnTheme; owner.PositionActionStateChanged -= Refresh; };
        Refresh();
    }

    /// <summary>
    /// Edit mode copies the order's economics and overrides only quantity and the prices the order
    /// already has. For example, with no limit price and a stop of 10, typing 9.5 in PriceEditor
    /// gives StopPrice 9.5 and LimitPrice null. Price-only mode passes the parsed price and the
    /// role to ExecutionPendingOrderRules.Amend.
    /// </summary>
    public ExecutionOrder ReadOrder() =>
        editOrder
            ? ExecutionPendingOrderRules.Modify(instrument, context.Order,
                ExecutionPendingOrderRules.Economics(context.Order) with
                {
                    Quantity = WorkflowForms.ParseDecimal(QuantityEditor.Text),
                    LimitPrice = context.Order.LimitPrice is null ? null : WorkflowForms.ParseDecimal(PriceEditor.Text),
                    StopPrice = context.Order.StopPrice is null ? null : WorkflowForms.ParseDecimal(
                        context.Order.LimitPrice is null ? PriceEditor.Text : StopPriceEditor.Text)
                })
            : ExecutionPendingOrderRules.Amend(instrument, context.Order, priceRole, WorkflowForms.ParseDecimal(PriceEditor.Text));

    /// <summary>
    /// The replacement is built before the context is revalidated, so either a parse error or a
    /// failed validation throws before Result is set. The review is labelled "Order" in edit mode
    /// and with the price role otherwise.
    /// </summary>
    internal void AcceptForTesting()
    {
        ExecutionOrder replacement = ReadOrder();
        owner.ValidateExecutionPendingOrderContext(context, true, false);
        Result = new ExecutionPendingOrderAmendReview(context, editOrder ? "Order" : priceRole, replacement, requestReference);
    }

    /// <summary>
    /// Runs the same checks as submit without storing a result, so the button state and status text
    /// follow the current input and the owner's state.
    /// </summary>
    private void Refresh()
    {
        try
        {
            ReadOrder();
            owner.ValidateExecutionPendingOrderContext(context, true, false);
            SubmitButton.IsEnabled = true;
            status.Text = (editOrder ? "Confirm to request these order changes from the broker." : "Confirm to request this price change from the broker.")
                + owner.ManualStrategyNotice([context.Order.Symbol]);
        }
        catch (Exception error) { SubmitButton.IsEnabled = false; status.Text = ErrorRecovery.Sanitize(error.Message); }
    }

    private void OnTheme(StudioThemeMode theme) => StudioTheme.Install(this, theme);
    /// <summary>
    /// G29 with the invariant culture drops trailing zeros and always uses a dot, so 1.2500m
    /// becomes "1.25".
    /// </summary>
    private static string Format(decimal value) => value.ToString("G29", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every label is bound to the theme's text colour, so it follows theme changes.
    /// </summary>
    private static TextBlock Text(string value, double size)
    {
        TextBlock block = new()
        {
            Text = value,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8)
        };
        StudioTheme.Bind(block, TextBlock.ForegroundProperty, "Studio.Text");
        return block;
    }
}

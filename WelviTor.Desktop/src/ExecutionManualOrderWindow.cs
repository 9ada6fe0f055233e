/*
 * A modal WPF order ticket for one symbol. The constructor asks the owning workspace to validate
 * the manual-order context, seeds side, volume and limit price from the order rules, builds the
 * form, and routes every edit to Refresh. Refresh rebuilds the order, shows a summary and
 * revalidates the context to enable or disable Submit. Submit calls AcceptForTesting, which stores
 * a review in Result and then closes the dialog with a true result. Theme and position-state
 * handlers are attached to the owner and removed when the window closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Studio;
namespace WelviTor.Desktop;
internal sealed class ExecutionManualOrderWindow : Window
{
    private readonly ExecutionWorkspace owner;
    private readonly ExecutionManualOrderContext context;
    private readonly ExecutionInstrument instrument;
    /// <summary>
    /// Generated once per window, so every review this ticket produces carries the same reference,
    /// even if Submit is pressed again after an error.
    /// </summary>
    private readonly string requestReference = Guid.NewGuid().ToString("N");
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap },
        summary = new() { TextWrapping = TextWrapping.Wrap, FontSize = 15 };
    public ComboBox SideSelector { get; } = new() { MinWidth = 190 };
    public ComboBox OrderTypeSelector { get; } = new() { MinWidth = 190 };
    public TextBox VolumeEditor { get; } = new() { MinWidth = 190 };
    public TextBox LimitPriceEditor { get; } = new() { MinWidth = 190 };
    public Button SubmitButton { get; } = new() { Content = "Submit order", IsDefault = true };
    public Button CancelButton { get; } = new() { Content = "Cancel", IsCancel = true };
    public ExecutionManualOrderReview? Result { get; private set; }
    public string StatusText => status.Text;

    internal ExecutionManualOrderWindow(
        ExecutionWorkspace owner, ExecutionManualOrderContext context,
        decimal price, string origin)
    {
        this.owner = owner; this.context = context;
        // This first check passes false, while Refresh and AcceptForTesting repeat it with true.
        // The instrument it returns sets the volume unit, the initial volume and the limit
        // rounding for the whole life of the window.
        instrument = owner.ValidateManualOrderContext(context, false);
        var connection = context.Session.Snapshot.Connection;
        Owner = owner.OwnerWindow;
        Title = "New order · " + context.Symbol + " · WelviTorer Studio";
        // Each size is capped by the work area so the window fits on small screens; with a
        // 400-pixel-high work area, Height and MinHeight both become 400.
        Width = Math.Min(650, SystemParameters.WorkArea.Width);
        Height = Math.Min(620, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(500, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(440, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, nameof(ExecutionManualOrderWindow));
        SideSelector.ItemsSource = new[] { OrderSide.Buy, OrderSide.Sell };
        // The starting side comes from the chosen price compared against the live market snapshot,
        // provided the quote is no older than the workspace's maximum quote age.
        SideSelector.SelectedItem = ExecutionManualOrderRules.InitialSide(
            price, context.Symbol,
            owner.CurrentLiveMarketSnapshot, owner.ExecutionMarketObservedUtc,
            owner.ExecutionQuoteMaximumAgeMilliseconds);
        OrderTypeSelector.ItemsSource = new[] { OrderType.Limit, OrderType.Market };
        // Limit is preselected, so the limit price field starts out enabled.
        OrderTypeSelector.SelectedItem = OrderType.Limit;
        VolumeEditor.Text = ExecutionManualOrderRules.InitialVolume(instrument)
            .ToString(CultureInfo.InvariantCulture);
        LimitPriceEditor.Text = ExecutionManualOrderRules.InitialLimit(instrument, price)
            .ToString(CultureInfo.InvariantCulture);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Text("New order · " + context.Symbol, 23));
        panel.Children.Add(Text(connection.Provider + " · " + connection.Environment
            + " · Account " + connection.AccountKey, 12));
        panel.Children.Add(Text("Price selected from " + origin + ": "
            + price.ToString("0.########", CultureInfo.InvariantCulture)
            + ". Review the rounded limit price below. Duration: Day.", 12));
        var fields = new WrapPanel();
        // Each tuple pairs a label, its editor and an automation id, and each pair gets its own
        // fixed-width wrapper so the WrapPanel can flow the fields across rows.
        foreach (var (label, control, id) in new[]
        {
            ("Side", (Control)SideSelector, "ExecutionTicketSide"),
            ("Order type", OrderTypeSelector, "ExecutionTicketType"),
            ("Volume · " + ExecutionQuantityRules.Unit(instrument), VolumeEditor, "ExecutionTicketVolume"),
            ("Limit price", LimitPriceEditor, "ExecutionTicketLimitPrice")
        })
        {
            IntegrationControls.Identify(control, id);
            var wrapper = new StackPanel { Width = 255, Margin = new Thickness(0, 0, 12, 12) };
            wrapper.Children.Add(Text(label, 12));
            wrapper.Children.Add(control);
            fields.Children.Add(wrapper);
        }
        panel.Children.Add(fields);
        panel.Children.Add(Text(ExecutionQuantityRules.Describe(instrument), 11));
        StudioTheme.Bind(summary, TextBlock.ForegroundProperty, "Studio.Text");
        panel.Children.Add(summary);
        panel.Children.Add(Text("Broker rules and current market data are checked before sending. A Market order has no price limit.", 11));
        StudioTheme.Bind(status, TextBlock.ForegroundProperty, "Studio.Muted");
        panel.Children.Add(status);
        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        StudioTheme.Primary(SubmitButton);
        buttons.Children.Add(SubmitButton); buttons.Children.Add(CancelButton);
        panel.Children.Add(buttons);
        IntegrationControls.Identify(SubmitButton, "ExecutionTicketSubmit");
        IntegrationControls.Identify(CancelButton, "ExecutionTicketCancel");
        // The ScrollViewer keeps every field and both buttons reachable when the window is shrunk
        // to its minimum size.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SideSelector.SelectionChanged += (_, _) => Refresh();
        OrderTypeSelector.SelectionChanged += (_, _) => Refresh();
        VolumeEditor.TextChanged += (_, _) => Refresh();
        LimitPriceEditor.TextChanged += (_, _) => Refresh();
        SubmitButton.Click += (_, _) =>
        {
            // DialogResult is set only after acceptance succeeds, and setting it is what closes
            // the dialog.
            try { AcceptForTesting(); DialogResult = true; }
            catch (Exception exception)
            {
                // Result is cleared so the caller never sees an earlier review. Submit stays
                // disabled until the next Refresh, after an edit or a position-state change.
                Result = null;
                status.Text = ErrorRecovery.Sanitize(exception.Message);
                SubmitButton.IsEnabled = false;
            }
        };
        CancelButton.Click += (_, _) => Close();
        owner.ThemeChanged += OnTheme;
        owner.PositionActionStateChanged += Refresh;
        // Detaching here stops the owner's events from calling into a closed window.
        Closed += (_, _) =>
        {
            owner.ThemeChanged -= OnTheme;
            owner.PositionActionStateChanged -= Refresh;
        };
        // Sets the summary, status and Submit state before the window is first shown.
        Refresh();
    }

    /// <summary>
    /// Throws ArgumentException when no side or type is selected. The limit text is parsed only for
    /// Limit orders; Market passes null, so leftover text in the disabled field is ignored.
    /// </summary>
    public ExecutionOrder ReadOrder()
    {
        var side = SideSelector.SelectedItem is OrderSide selectedSide
            ? selectedSide : throw new ArgumentException("Choose Buy or Sell.");
        var type = OrderTypeSelector.SelectedItem is OrderType selectedType
            ? selectedType : throw new ArgumentException("Choose an order type.");
        return ExecutionManualOrderRules.Create(
            instrument, side, type,
            WorkflowForms.ParseDecimal(VolumeEditor.Text),
            type == OrderType.Limit
                ? WorkflowForms.ParseDecimal(LimitPriceEditor.Text)
                : null);
    }

    internal void AcceptForTesting()
    {
        var order = ReadOrder();
        // Revalidate after editing and independently of the advisory button
        // state, so the helper is safe for direct headless proof too.
        owner.ValidateManualOrderContext(context, true);
        Result = new ExecutionManualOrderReview(context, order, requestReference);
    }

    private void Refresh()
    {
        // Only a Limit order enables the price editor; a missing selection disables it.
        LimitPriceEditor.IsEnabled = OrderTypeSelector.SelectedItem is OrderType type
            && type == OrderType.Limit;
        try
        {
            var order = ReadOrder();
            summary.Text = order.Side + " " + order.Quantity.ToString(CultureInfo.InvariantCulture)
                + " " + order.Symbol + " · " + order.Type
                + (order.LimitPrice is { } limit
                    ? " @ " + limit.ToString(CultureInfo.InvariantCulture) : " · current market price");
            // This runs after the summary is written, so a failed context check keeps the order
            // summary visible while the status shows the error.
            owner.ValidateManualOrderContext(context, true);
            SubmitButton.IsEnabled = true;
            status.Text = "Review the order above, then submit when ready.";
        }
        catch (Exception exception)
        {
            SubmitButton.IsEnabled = false;
            status.Text = ErrorRecovery.Sanitize(exception.Message);
        }
        // The label is set outside the try so it follows the chosen side even for an invalid
        // order, for example "Submit Sell order".
        SubmitButton.Content = "Submit " + SideSelector.SelectedItem + " order";
    }

    private void OnTheme(StudioThemeMode theme) => StudioTheme.Install(this, theme);

    /// <summary>
    /// Creates the standard wrapped label with spacing and binds its colour to the theme, so it
    /// updates when the theme is reinstalled.
    /// </summary>
    private static TextBlock Text(string value, double size)
    {
        var text = new TextBlock
        {
            Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8)
        };
        StudioTheme.Bind(text, TextBlock.ForegroundProperty, "Studio.Text");
        return text;
    }
}

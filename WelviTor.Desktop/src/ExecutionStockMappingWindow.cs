/*
 * A WPF dialog that adds one Lightspeed USD stock instrument to an execution workspace tab. The
 * constructor builds the form and assigns the lowest positive mapping id not already used by the
 * staged instruments, or by the workspace grid when none are given. It also follows theme changes
 * until the window closes. AddInstrument validates the context and editor text, builds a stock
 * instrument with fixed settings, and resolves its price rules before handing it to the add
 * callback. The Add button closes the window only if that succeeds; otherwise the error is shown
 * in the status block.
 */
using System.Linq;
using WelviTor.Execution;
using L = System.Windows.Controls;
using W = System.Windows;

namespace WelviTor.Desktop;

/// <summary>Tab-scoped stock form. Broker market data/rule resolution deliberately remains out of scope.</summary>
public sealed class ExecutionStockMappingWindow : W.Window
{
    readonly ExecutionWorkspace workspace;
    readonly ExecutionDiscoveryContext context;
    /// <summary>
    /// Defaults to the owner's AddExecutionInstrument when no callback is passed in.
    /// </summary>
    readonly Action<ExecutionDiscoveryContext, ExecutionInstrument> addInstrument;
    readonly L.TextBlock status = new() { TextWrapping = W.TextWrapping.Wrap };
    public L.TextBox SymbolEditor { get; } = new();
    public L.TextBox BrokerIdEditor { get; } = new();
    /// <summary>Automatic US stock order-price increment (four decimals below $1).</summary>
    public L.TextBox PriceIncrementEditor { get; } = new() { Text = "0.01", IsReadOnly = true };
    /// <summary>
    /// The only editable numeric field; it starts at one share.
    /// </summary>
    public L.TextBox MinimumQuantityEditor { get; } = new() { Text = "1" };
    public L.Button AddButton { get; } = new() { Content = "Add stock instrument" };
    public string StatusText => status.Text;

    public ExecutionStockMappingWindow(
        ExecutionWorkspace owner, ExecutionDiscoveryContext context,
        IEnumerable<ExecutionInstrument>? stagedInstruments = null,
        Action<ExecutionDiscoveryContext, ExecutionInstrument>? addInstrument = null)
    {
        workspace = owner;
        this.context = context;
        Owner = owner.OwnerWindow;
        this.addInstrument = addInstrument ?? owner.AddExecutionInstrument;
        Title = owner.TabName + " · Add stock instrument — WelviTorer Studio";
        // Sizes are clamped to the screen work area so the dialog fits on small displays.
        Width = Math.Min(640, W.SystemParameters.WorkArea.Width);
        Height = Math.Min(640, W.SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(500, W.SystemParameters.WorkArea.Width);
        WindowStartupLocation = W.WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, "ExecutionStockMapping");

        var fields = new L.StackPanel { Margin = new W.Thickness(22) };
        fields.Children.Add(Text("Add a Lightspeed stock instrument", 23));
        fields.Children.Add(Text("Enter the exact Lightspeed USD cash-stock symbol. Studio resolves the US stock order-price grid automatically. Whole-share quantities and multiplier 1 apply. This form does not verify symbol availability with Lightspeed.", 12));
        fields.Children.Add(Field("Stock / strategy symbol · exact Lightspeed symbol", SymbolEditor, "StockMappingSymbol"));
        // When stagedInstruments is supplied it fully replaces the grid items as the set of taken
        // ids.
        var used = (stagedInstruments ?? workspace.ExecutionInstrumentGrid.Items
            .OfType<ExecutionInstrument>()).Select(x => x.BrokerInstrumentId).ToHashSet();
        // Finds the lowest free id. Example: used {1, 2, 4} gives 3; an empty set gives 1.
        var next = 1;
        while (used.Contains(next)) next++;
        BrokerIdEditor.Text = next.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The field is read-only, but AddInstrument still parses and checks it.
        BrokerIdEditor.IsReadOnly = true;
        fields.Children.Add(Field("Local mapping identity · assigned by Studio", BrokerIdEditor, "StockMappingBrokerId"));
        fields.Children.Add(Text("Lightspeed routes the stock by its symbol. The mapping identity is a local unique number, not a Saxo UIC or IBKR conid.", 11));
        fields.Children.Add(Field("Base tick size · automatic US stock rules", PriceIncrementEditor, "StockMappingPriceIncrement"));
        fields.Children.Add(Text("Automatic US stock order grid: 0.01 USD at or above 1 USD; 0.0001 USD below 1 USD. Source: US equity pricing rules, not a Lightspeed contract lookup.", 11));
        fields.Children.Add(Field("Minimum order quantity · whole shares", MinimumQuantityEditor, "StockMappingMinimumQuantity"));
        fields.Children.Add(Text("Currency: USD · product: Stock · quantity increment: 1 share · contract multiplier: 1", 11));
        IntegrationControls.Identify(status, "StockMappingStatus");
        fields.Children.Add(ErrorPresentation.Wrap(status, "StockMappingStatus"));
        var buttons = new L.WrapPanel { Margin = new W.Thickness(0, 12, 0, 0) };
        IntegrationControls.Identify(AddButton, "StockMappingAdd");
        StudioTheme.Primary(AddButton);
        AddButton.Margin = new W.Thickness(0, 0, 8, 0);
        var close = new L.Button { Content = "Close" };
        close.Click += (_, _) => Close();
        buttons.Children.Add(AddButton);
        buttons.Children.Add(close);
        fields.Children.Add(buttons);
        // Close runs only after AddInstrument returns. An exception keeps the window open with the
        // message in the status block.
        AddButton.Click += (_, _) => {
            try { AddInstrument(); Close(); }
            catch (Exception error) { ErrorPresentation.Show(status, error, ErrorContext.Execution); }
        };

        Content = new L.ScrollViewer { Content = fields, VerticalScrollBarVisibility = L.ScrollBarVisibility.Auto };
        // The handler is removed on Closed so the owner's event stops calling into a closed
        // window.
        owner.ThemeChanged += ThemeChanged;
        Closed += (_, _) => owner.ThemeChanged -= ThemeChanged;
    }

    static L.TextBlock Text(string value, double size) => new() {
        Text = value, TextWrapping = W.TextWrapping.Wrap, FontSize = size,
        Margin = new W.Thickness(0, 0, 0, 12)
    };
    static W.FrameworkElement Field(string title, L.TextBox editor, string id)
    {
        IntegrationControls.Identify(editor, id);
        // Every field gets the same 64-character limit, including the symbol.
        editor.MaxLength = 64;
        var panel = new L.StackPanel { Margin = new W.Thickness(0, 0, 0, 12) };
        panel.Children.Add(Text(title, 11));
        panel.Children.Add(editor);
        return panel;
    }
    void ThemeChanged(StudioThemeMode theme) => StudioTheme.Apply(this, theme);

    public void AddInstrument()
    {
        // Checked before parsing any field, so a wrong provider or currency is reported first.
        if (context.Provider != BrokerProvider.Lightspeed || context.Currency != "USD")
            throw new ExecutionException("InstrumentMapping",
                "The Lightspeed adapter supports USD cash stocks only. Set the account currency to USD before adding a stock.");
        // NumberStyles.None allows digits only. "-1", "+3" and "1.0" fail, as do values too large
        // for int.
        if (!int.TryParse(BrokerIdEditor.Text.Trim(),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var brokerInstrumentId) || brokerInstrumentId <= 0)
            throw new ExecutionException("InstrumentMapping",
                "Enter a positive integer mapping identity that is unique in this tab.");
        // Digits only again, so "2.5" fails to parse; the value must then be at least 1.
        if (!decimal.TryParse(MinimumQuantityEditor.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var minimumQuantity) || minimumQuantity < 1m
            || minimumQuantity != decimal.Truncate(minimumQuantity))
            throw new ExecutionException("InstrumentMapping",
                "Enter a positive whole-share minimum quantity.");
        var symbol = SymbolEditor.Text.Trim();
        // The trimmed symbol serves as both the strategy symbol and the broker symbol.
        var instrument = new ExecutionInstrument(symbol, brokerInstrumentId, "Stock", 0.01m, 1m, 1m) {
            Currency = "USD",
            BrokerSymbol = symbol, MinimumQuantity = minimumQuantity
        };
        // The callback receives the instrument returned by Resolve, not the one built above.
        addInstrument(context, LightspeedStockPriceRules.Resolve(instrument, "USD"));
    }
}

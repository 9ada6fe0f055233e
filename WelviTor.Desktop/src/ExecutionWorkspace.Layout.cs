/*
 * Builds the WPF layout of one execution tab and exposes the state its owning window reads. Small
 * static factories create themed controls that bind colours to "Studio.*" resource keys instead of
 * setting brushes directly. BuildExecutionPage stacks a status card, a row of page tabs and a host
 * for the current page. It registers each page, wires selector and checkbox events so that any
 * strategy setting change clears the trusted-code acknowledgement, sets up polling and close
 * cleanup, then shows the Connection page. The close-gating members combine busy flags, connection
 * state, the live feed and unresolved order intents, so a tab cannot close while an account or
 * journal still needs attention.
 */
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Studio;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;

namespace WelviTor.Desktop;

/// <summary>An execution connection owned by its own MainWindow tab.</summary>
public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Prefers the account that is still connecting; otherwise it uses the live connection's
    /// snapshot, and it is null when neither exists.
    /// </summary>
    internal ExecutionConnection? ReservedAccount => ConnectingAccount ?? _execution?.ConnectionSnapshot;
    /// <summary>
    /// The other-account flag wins first. When an execution exists, only its in-memory intents in
    /// Prepared or Unknown status count and _unresolvedJournalAtOpen is ignored. With no execution
    /// the null from ?. falls through to that open-time flag.
    /// </summary>
    public bool HasUnresolvedExecutionIntents => _unresolvedOtherAccountJournals ||
        (_execution?.Snapshot.Intents.Any(i => i.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Unknown) ?? _unresolvedJournalAtOpen);
    /// <summary>True when this tab may close without abandoning a connecting or connected account.</summary>
    public bool CanClose => !_executionBusy && !_liveFeedBusy && !IsInstrumentFinderOpen && !HasExecutionConnectionCleanupFailure
        && _execution?.ConnectionStatus.State is null or ExecutionState.Disconnected && !HasConnectedLiveDataFeed
        && !HasUnresolvedExecutionIntents;
    /// <summary>
    /// Unlike HasUnresolvedExecutionIntents, this asks the session's journal recovery for each
    /// account scope rather than the current snapshot. It throws on the first scope with unresolved
    /// intents and leaves the journal in place.
    /// </summary>
    internal void DemandResolvedJournalBeforeClosing()
    {
        if (ExecutionAccountJournalScopes().Any(scope => _session.GetExecutionJournalRecovery(scope).HasUnresolvedIntents))
            throw new InvalidOperationException("This tab has unresolved order acknowledgements. Reconnect its original account and reconcile before closing the tab. Its journal is retained.");
    }
    public bool IsClosed => _executionClosed;
    public StudioThemeMode CurrentTheme => OwnerWindow.CurrentTheme;
    public StudioPreferences Preferences => OwnerWindow.Preferences;
    internal bool UseProtectedProviderKeys => OwnerWindow.UseProtectedProviderKeys;
    /// <summary>
    /// Subscriptions are forwarded straight to OwnerWindow, so handlers live on the window's event
    /// and must be removed with the same delegate instance to detach.
    /// </summary>
    public event Action<StudioThemeMode>? ThemeChanged
    {
        add => OwnerWindow.ThemeChanged += value;
        remove => OwnerWindow.ThemeChanged -= value;
    }
    public event Action<StudioPreferences>? DisplayPreferencesChanged
    {
        add => OwnerWindow.DisplayPreferencesChanged += value;
        remove => OwnerWindow.DisplayPreferencesChanged -= value;
    }
    /// <summary>
    /// Raised elsewhere; the handler added in BuildExecutionPage marks the tab closed and releases
    /// its polling and credential state.
    /// </summary>
    private event EventHandler? Closed;
    public string FormatDisplayTime(DateTimeOffset instant, string format = "yyyy-MM-dd HH:mm:ss zzz") => OwnerWindow.FormatDisplayTime(instant, format);
    /// <summary>
    /// Only whether brush is null matters: any brush selects the Studio.Muted key, and the brush
    /// value itself is never applied. Otherwise a weight of SemiBold (600) or heavier picks
    /// Studio.SectionHeading, and a null weight compares as false and falls to Studio.Text. For
    /// example, the heading Label("Broker connection", 18, SemiBold) gets SectionHeading, while
    /// Field's labels pass Muted and get Studio.Muted.
    /// </summary>
    private static TextBlock Label(string text, double size = 13, FontWeight? weight = null, Brush? brush = null) => new TextBlock()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 10)
    }.Bind(TextBlock.ForegroundProperty, brush is not null ? "Studio.Muted" : weight?.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight() ? "Studio.SectionHeading" : "Studio.Text");
    private static TextBox Entry(string id, string text = "") => new TextBox()
    {
        Text = text,
        VerticalContentAlignment = VerticalAlignment.Center
    }.Identify(id);
    /// <summary>
    /// Accepts Return and Tab so those keys insert text instead of moving focus or triggering a
    /// default button; wrapping is off, so long lines scroll horizontally.
    /// </summary>
    private static TextBox CodeBox(string id) => Entry(id).With(box =>
    {
        box.FontFamily = new FontFamily("Consolas");
        box.FontSize = 13;
        box.AcceptsReturn = true;
        box.AcceptsTab = true;
        box.TextWrapping = TextWrapping.NoWrap;
        box.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.SpellCheck.IsEnabled = false;
    });
    /// <summary>
    /// Columns are added manually through Column. Row and column virtualization use recycled
    /// containers; CanContentScroll must be true for WPF to virtualize the rows, and the pixel
    /// scroll unit keeps scrolling smooth despite that.
    /// </summary>
    private static DataGrid MakeGrid(string id) => new DataGrid()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        CanUserReorderColumns = true,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        BorderThickness = new Thickness(1),
        RowHeight = 33,
        ColumnHeaderHeight = 36,
        SelectionUnit = DataGridSelectionUnit.FullRow,
        EnableRowVirtualization = true,
        EnableColumnVirtualization = true
    }.With(grid => grid.SetValue(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Pixel))
    .With(grid => grid.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling))
    .With(ScrollViewer.SetCanContentScroll, true)
    .Bind(Control.BackgroundProperty, "Studio.Surface")
    .Bind(Control.BorderBrushProperty, "Studio.Border")
    .Bind(DataGrid.HorizontalGridLinesBrushProperty, "Studio.Border")
    .Bind(DataGrid.AlternatingRowBackgroundProperty, "Studio.Raised")
    .Identify(id);
    /// <summary>
    /// Every column takes an equal star share of the grid width but never shrinks below 68 pixels.
    /// </summary>
    private static void Column(DataGrid grid, string header, string binding)
        => grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 68 });
    /// <summary>
    /// Exceptions thrown synchronously by the action are caught, recorded with error code
    /// "Execution" and shown in the status text instead of escaping the click handler. Failures
    /// inside a task the action merely starts are not caught here.
    /// </summary>
    private Button Button(string text, string id, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = text,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (primary) StudioTheme.Primary(button);
        button.Identify(id);
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error)
            {
                LastExecutionErrorCode = "Execution";
                ErrorPresentation.Show(_executionStatus, error, ErrorContext.Execution);
            }
        };
        return button;
    }
    private static Border Card(UIElement child, double padding = 18) => new Border()
    {
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(padding),
        Child = child
    }.Bind(Border.BackgroundProperty, "Studio.Surface").Bind(Border.BorderBrushProperty, "Studio.Border");
    /// <summary>
    /// Adds one row per height in argument order, so row index n in At refers to the nth height
    /// passed here.
    /// </summary>
    private static Grid Rows(params GridLength[] heights)
    {
        var grid = new Grid();
        foreach (var height in heights) grid.RowDefinitions.Add(new RowDefinition { Height = height });
        return grid;
    }
    private static void At(Grid grid, UIElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }
    /// <summary>
    /// Stacks an 11-point semibold muted caption above the control at a fixed width, with right
    /// margin so fields in a WrapPanel stay apart.
    /// </summary>
    private static StackPanel Field(string label, FrameworkElement control, double width = 205) => new()
    {
        Width = width,
        Margin = new Thickness(0, 0, 12, 0),
        Children = { Label(label, 11, FontWeights.SemiBold, Muted), control }
    };
    /// <summary>
    /// During a presentation update every read sees the one snapshot captured for that update, so
    /// values cannot change midway; otherwise it reads the live execution snapshot, or null when
    /// there is no execution.
    /// </summary>
    private ExecutionSnapshot? PresentationSnapshot => _updatingExecutionPresentation ? _presentationSnapshot : _execution?.Snapshot;
    public ComboBox ExecutionEnvironmentSelector { get; }
    public TextBox ExecutionAccountKeyEditor { get; }
    public TextBox ExecutionClientKeyEditor { get; }
    public TextBox ExecutionCurrencyEditor { get; }
    public TextBox ExecutionInstrumentsEditor { get; }
    public PasswordBox ExecutionCredentialEditor { get; }
    public ComboBox ExecutionStrategySelector { get; }
    public ComboBox ExecutionMarketModeSelector { get; }
    public TextBox ExecutionBarIntervalEditor { get; }
    public TextBox ExecutionParametersEditor { get; }
    public CheckBox ExecutionTrustedCodeAcknowledgement { get; }
    public CheckBox ExecutionLiveAcknowledgement { get; }
    public CheckBox ExecutionAllowShort { get; }
    public TextBox ExecutionOrderEditor { get; }
    /// <summary>
    /// These buttons are assigned while the pages are built, so reading them before
    /// BuildExecutionPage runs yields null despite the non-nullable type.
    /// </summary>
    public Button ConnectExecutionButton { get; private set; } = null!;
    public Button ReconcileExecutionButton { get; private set; } = null!;
    public Button ArmExecutionButton { get; private set; } = null!;
    public Button DisarmExecutionButton { get; private set; } = null!;
    public Button StartExecutionStrategyButton { get; private set; } = null!;
    public Button StopExecutionStrategyButton { get; private set; } = null!;
    public Button ExecutionStrategyRecoveryButton { get; private set; } = null!;
    public Button DisconnectExecutionButton { get; private set; } = null!;
    public Button SubmitExecutionOrderButton { get; private set; } = null!;
    public Button CancelExecutionOrderButton { get; private set; } = null!;
    /// <summary>
    /// Holds the most recent disconnect task started by the Disconnect button, so callers can await
    /// it.
    /// </summary>
    public Task? ExecutionTask { get; private set; }
    public ExecutionSnapshot? CurrentExecutionSnapshot => PresentationSnapshot;
    internal (ExecutionState State, BrokerProvider? Provider, bool Operational)? ConnectionStatus => _execution?.ConnectionStatus;
    public string? LastExecutionErrorCode { get; private set; }
    public string ExecutionStatusText => _executionStatus.Text;
    public DataGrid ExecutionPositionsGrid { get; }
    public DataGrid ExecutionOrdersGrid { get; }
    public DataGrid ExecutionFillsGrid { get; }
    public DataGrid ExecutionHistoryGrid { get; }
    public DataGrid ExecutionIntentsGrid { get; }
    public bool IsExecutionPolling => _executionTimer.IsEnabled;
    public ExecutionWorkspacePage CurrentExecutionPage { get; private set; } = ExecutionWorkspacePage.Connection;
    public TextBox ExecutionRiskField(string name) => _executionRisk[name];
    private FrameworkElement BuildExecutionPage()
    {
        // Three rows: the status card and the tab bar size to content, and the selected page fills
        // the remaining height.
        var page = Rows(GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        var status = new StackPanel();
        _executionStatus.FontSize = 16;
        _executionStatus.FontWeight = FontWeights.SemiBold;
        _executionStatus.TextWrapping = TextWrapping.Wrap;
        _executionStatus.Margin = new Thickness(0, 0, 0, 8);
        _executionStatus.Identify("ExecutionStatus").Bind(TextBlock.ForegroundProperty, "Studio.Text");
        status.Children.Add(ErrorPresentation.Wrap(_executionStatus, "ExecutionStatus"));
        _executionAccount.TextWrapping = TextWrapping.Wrap;
        _executionAccount.FontSize = 11;
        _executionAccount.Bind(TextBlock.ForegroundProperty, "Studio.Muted");
        _executionAccount.Identify("ExecutionAccountSnapshot");
        status.Children.Add(_executionAccount);
        status.Children.Add(BuildLiveFeedStatus());
        At(page, Card(status, 16), 0);
        _executionPages.Add(ExecutionWorkspacePage.Connection, BuildExecutionConnection());
        _executionPages.Add(ExecutionWorkspacePage.Strategy, BuildExecutionStrategy());
        // The risk section is built between the Strategy and Account pages but is not registered
        // as a page of its own.
        BuildExecutionRisk();
        _executionPages.Add(ExecutionWorkspacePage.Account, BuildExecutionAccount());
        _executionPages.Add(ExecutionWorkspacePage.Orders, BuildExecutionOrders());
        _executionPages.Add(ExecutionWorkspacePage.History, BuildExecutionHistory());
        _executionPages.Add(ExecutionWorkspacePage.Journal, BuildExecutionJournal());
        _executionPages.Add(ExecutionWorkspacePage.Log, BuildExecutionLog());
        ConfigureExecutionPositionActions();
        var tabs = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        // Fixed tab order; the Account page is labelled "Positions", and the live data feed button
        // is inserted right after the Connection tab.
        foreach (var section in new[]
        {
            ExecutionWorkspacePage.Connection, ExecutionWorkspacePage.Strategy, ExecutionWorkspacePage.Account, ExecutionWorkspacePage.Orders,
            ExecutionWorkspacePage.History, ExecutionWorkspacePage.Journal, ExecutionWorkspacePage.Log
        })
        {
            // Each iteration's lambda captures its own section value (foreach variables are
            // per-iteration in C#), so each tab opens its own page. Ids follow the pattern
            // ExecutionTab plus the page name, e.g. ExecutionTabJournal.
            var tab = Button(section == ExecutionWorkspacePage.Account ? "Positions" : section.ToString(),
                $"ExecutionTab{section}", () => ShowExecutionPage(section));
            _executionTabs.Add(section, tab);
            tabs.Children.Add(tab);
            if (section == ExecutionWorkspacePage.Connection) AddLiveDataFeedButton(tabs);
        }
        AddExecutionMarketButtons(tabs);
        At(page, tabs, 1);
        At(page, _executionPageHost, 2);
        // Broker configuration is refreshed before the presentation so the presentation reflects
        // the new environment's fields.
        ExecutionEnvironmentSelector.SelectionChanged += (_, _) => { UpdateBrokerConfiguration(); UpdateExecutionPresentation(); };
        ExecutionStrategySelector.SelectionChanged += (_, _) => SelectExecutionStrategy();
        ExecutionTrustedCodeAcknowledgement.Checked += (_, _) => UpdateExecutionPresentation();
        ExecutionTrustedCodeAcknowledgement.Unchecked += (_, _) => UpdateExecutionPresentation();
        ExecutionLiveAcknowledgement.Checked += (_, _) => UpdateExecutionPresentation();
        ExecutionLiveAcknowledgement.Unchecked += (_, _) => UpdateExecutionPresentation();
        // Changing market mode, bar interval or parameters unchecks the trusted-code
        // acknowledgement, so the user must confirm again after any strategy setting change. If it
        // was checked, the uncheck also raises Unchecked, so the presentation may update twice.
        ExecutionMarketModeSelector.SelectionChanged += (_, _) =>
        {
            ExecutionTrustedCodeAcknowledgement.IsChecked = false;
            UpdateExecutionPresentation();
        };
        ExecutionBarIntervalEditor.TextChanged += (_, _) =>
        {
            ExecutionTrustedCodeAcknowledgement.IsChecked = false;
            UpdateExecutionPresentation();
        };
        ExecutionParametersEditor.TextChanged += (_, _) =>
        {
            ExecutionTrustedCodeAcknowledgement.IsChecked = false;
            UpdateExecutionPresentation();
        };
        ExecutionOrdersGrid.SelectionChanged += (_, _) => UpdateExecutionPresentation();
        _strategyPollingLoop = new(PollStrategyHeartbeatAsync);
        // Ticks poll only when strategy polling is not required. With no execution, null != true
        // is true, so the timer still polls; when RequiresStrategyPolling is true the tick does
        // nothing.
        _executionTimer.Tick += async (_, _) =>
        {
            if (_execution?.RequiresStrategyPolling != true) await PollExecutionAsync();
        };
        // Closing sets the closed flag, disposes the heartbeat loop and stops the timer. It then
        // clears the credential box so the access token does not stay in the control.
        Closed += (_, _) =>
        {
            _executionClosed = true;
            _strategyPollingLoop?.Dispose();
            _executionTimer.Stop();
            ExecutionCredentialEditor.Clear();
        };
        // Only exceptions accepted by ProfileFailure are turned into a report on the profile
        // status; any other exception propagates out of page construction.
        if (_restoreLastExecutionProfile) RestoreExecutionProfiles();
        else
        {
            try { ReloadExecutionProfileList(); ExecutionProfileScopeChanged(); }
            catch (Exception error) when (ProfileFailure(error))
            { ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(error, "Saved connections could not be opened for this Windows user. Enter credentials manually; the protected store remains unchanged.")); }
        }
        InitializeExecutionDisplayTimes();
        // The Connection page is shown first, and the presentation refresh runs only once every
        // control and handler above exists.
        ShowExecutionPage(ExecutionWorkspacePage.Connection);
        UpdateExecutionPresentation();
        return page;
    }
    private FrameworkElement BuildExecutionConnection()
    {
        _executionConnectionForm = new StackPanel();
        var form = _executionConnectionForm;
        form.Children.Add(Label("Broker connection", 18, FontWeights.SemiBold));
        BuildBrokerConfiguration(form);
        // The Saxo help panel sits between the broker configuration and the environment row in the
        // form's order.
        _saxoHelp = SaxoConnectionHelp.CreateHelp();
        form.Children.Add(_saxoHelp);
        var row = new WrapPanel();
        ExecutionEnvironmentSelector.ItemsSource = Enum.GetValues<BrokerEnvironment>();
        // New tabs default to the Simulation environment.
        ExecutionEnvironmentSelector.SelectedItem = BrokerEnvironment.Simulation;
        ExecutionEnvironmentSelector.Identify("ExecutionEnvironment");
        row.Children.Add(Field("Environment", ExecutionEnvironmentSelector, 190));
        _executionAccountField = Field("Account key", ExecutionAccountKeyEditor, 250);
        row.Children.Add(_executionAccountField);
        _executionClientField = Field("Client key", ExecutionClientKeyEditor, 250);
        row.Children.Add(_executionClientField);
        row.Children.Add(Field("Account currency", ExecutionCurrencyEditor, 160));
        form.Children.Add(row);
        ExecutionCredentialEditor.Input("ExecutionCredential", "Saxo access token, used only by this connection");
        // The credential field is wider than the others, left-aligned, and capped at 660 pixels so
        // it does not stretch across wide windows.
        var credential = Field("Access token / API key · masked", BuildExecutionCredentialInput(), 540);
        _executionCredentialField = credential;
        credential.MaxWidth = 660;
        credential.HorizontalAlignment = HorizontalAlignment.Left;
        credential.Margin = new Thickness(0, 8, 0, 0);
        form.Children.Add(credential);
        BuildSaxoSignIn(form);
        BuildExecutionProfileControls(form);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        // Connect and Reconcile use ExecutionButton with async cores. Disconnect first cancels any
        // execution recovery, then starts the disconnect through RunExecutionActionAsync and
        // stores the task in ExecutionTask.
        ConnectExecutionButton = ExecutionButton("Connect", "ExecutionConnect", ConnectExecutionCoreAsync, true);
        ReconcileExecutionButton = ExecutionButton("Reconcile account", "ExecutionReconcile", ReconcileExecutionCoreAsync);
        DisconnectExecutionButton = Button("Disconnect", "ExecutionDisconnect", () => { CancelExecutionRecovery(); ExecutionTask = RunExecutionActionAsync(DisconnectExecutionCoreAsync, false); });
        CancelExecutionConnectionButton = Button("Cancel connection", "ExecutionCancelConnect", CancelExecutionConnection);
        // Hidden at start; its visibility changes elsewhere.
        CancelExecutionConnectionButton.Visibility = Visibility.Collapsed;
        actions.Children.Add(ConnectExecutionButton);
        actions.Children.Add(ReconcileExecutionButton);
        actions.Children.Add(DisconnectExecutionButton);
        actions.Children.Add(CancelExecutionConnectionButton);
        var panelActions = new StackPanel();
        panelActions.Children.Add(BuildDirectTradingControls());
        panelActions.Children.Add(actions);
        panelActions.Children.Add(Label("Connect automatically reconciles this account. Selecting instruments also refreshes the account. Use Reconcile account for recovery; it stops running strategies. Disconnecting does not cancel broker orders.", 12, brush: Muted));
        // The form scrolls in the star row, while the actions card sits in an auto row below it,
        // so the buttons stay visible however long the form grows.
        var page = Rows(new GridLength(1, GridUnitType.Star), GridLength.Auto);
        At(page, new ScrollViewer { Content = Card(form), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 0);
        At(page, Card(panelActions, 12), 1);
        // Runs after every control in the form exists, so the initial configuration can reach all
        // of them.
        UpdateBrokerConfiguration();
        return page;
    }
}

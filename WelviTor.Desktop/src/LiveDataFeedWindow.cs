/*
 * Builds the dialog that chooses where a workspace's live market observations come from: either
 * the broker already connected in the execution workspace, or a Databento live subscription made
 * of a dataset, symbol mappings and an API key. The constructor builds every control in code and
 * restores a saved profile from the store. It then lets an active subscription override that
 * profile and calls Refresh, which recomputes every enabled, visible and text state from the owner
 * workspace and the window's own flags. Connect, disconnect and the Saxo session request run as
 * async operations guarded by the busy flag and exposed through OperationTask. API keys are kept
 * between steps only as protected byte arrays that are zeroed when replaced, forgotten or when the
 * window closes. A failed profile save keeps a protected copy tied to the current session, so
 * saving can be retried without reconnecting.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfWindow = System.Windows.Window;

namespace WelviTor.Desktop;

/// <summary>
/// The window holds no feed connection itself. Connect, disconnect and Saxo session requests are
/// delegated to the owner workspace, and closing the window leaves any connection in place.
/// </summary>
public sealed class LiveDataFeedWindow : WpfWindow
{
    private readonly ExecutionWorkspace owner;
    /// <summary>
    /// Null when no store was supplied and the owner does not use protected provider keys. In that
    /// case nothing is read, saved or forgotten, and the remember checkbox has no effect on
    /// Connect.
    /// </summary>
    private readonly LiveFeedProfileStore? store;
    private readonly WpfComboBox sourceSelector = new();
    private readonly WpfStackPanel providerFields = new();
    /// <summary>
    /// Editable so that a dataset ID missing from DatabentoDatasets.Choices can be typed. Its
    /// trimmed Text is the dataset sent on Connect.
    /// </summary>
    private readonly ComboBox datasetEditor = new() { IsEditable = true, IsTextSearchEnabled = true, MaxDropDownHeight = 260 };
    private readonly PasswordBox apiKeyEditor = new() { PasswordChar = '*' };
    private readonly WpfTextBlock workspaceHeading;
    private readonly WpfTextBlock brokerHelp = new() { TextWrapping = TextWrapping.Wrap };
    private readonly WpfTextBlock datasetHelp = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 12) };
    private readonly WpfTextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly WpfTextBlock keyStatus = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    /// <summary>
    /// Overlay drawn over the empty password box when a saved or pending key will be used. It is
    /// assigned in the constructor from a local built there.
    /// </summary>
    private readonly TextBlock savedCredentialMask;
    private readonly StackPanel saxoSessionPanel = new();
    private readonly CheckBox rememberKey = new() { Content = "Remember this feed profile and API key securely on this Windows account", IsChecked = true };
    private readonly CheckBox subscribeTradingStatus = new() { Content = "Subscribe to provider trading status", IsChecked = false };
    private readonly WpfButton connectButton = new() { Content = "Connect selected feed" };
    private readonly WpfButton disconnectButton = new() { Content = "Disconnect feed" };
    private readonly WpfButton saxoRealtimeButton = new() { Content = "Use real-time Saxo session and remember", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox rememberSaxoRealtime = new() { Content = "Request real-time access when I reconnect this account" };
    private readonly WpfButton openStrategyButton = new() { Content = "Open Strategy" };
    private readonly ObservableCollection<MappingRow> mappings = [];
    private readonly DataGrid mappingGrid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        MinHeight = 115,
        MaxHeight = 220
    };
    private readonly WpfButton retrySaveButton = new() { Content = "Retry saving connected feed profile" };
    private readonly WpfButton forgetKeyButton = new() { Content = "Forget saved feed profile" };
    private readonly WpfButton addMappingButton = new() { Content = "Add symbol" };
    private readonly WpfButton removeMappingButton = new() { Content = "Remove selected" };
    /// <summary>
    /// busy blocks overlapping operations and disables controls while one runs. closed turns
    /// Refresh into a no-op after the window closes. savedKey mirrors whether the store reports a
    /// saved key. unreadableProfile marks a profile that exists but could not be read, which still
    /// lets Forget run.
    /// </summary>
    private bool busy, closed, savedKey, unreadableProfile;
    /// <summary>
    /// Protected copy of the most recently typed key, kept so that a failed connection can be
    /// retried without retyping. It is zeroed and dropped on a successful save, on forget and on
    /// close.
    /// </summary>
    private byte[]? pendingCredential;
    /// <summary>
    /// saveRetryCredential, saveRetrySettings and saveRetrySession are set together after a failed
    /// save and cleared together by ClearSaveRetry. The session id ties the retry to the feed
    /// session that the key actually connected.
    /// </summary>
    private byte[]? saveRetryCredential;
    private LiveFeedSavedSettings? saveRetrySettings;
    private string? saveRetrySession;
    /// <summary>
    /// keyProblem replaces the normal key status text. operationMessage is appended below the
    /// owner's feed status.
    /// </summary>
    private string? keyProblem, operationMessage;
    /// <summary>
    /// When Refresh shows a report in the status block, operationError takes precedence over the
    /// owner's broker feed error.
    /// </summary>
    private ErrorReport? operationError;
    private ErrorReport? keyError;

    /// <summary>
    /// Convenience overload that binds the dialog to the main window's currently selected execution
    /// workspace.
    /// </summary>
    public LiveDataFeedWindow(MainWindow owner, LiveFeedProfileStore? store = null)
        : this(owner.SelectedExecutionWorkspace, store)
    {
    }

    public LiveDataFeedWindow(ExecutionWorkspace owner, LiveFeedProfileStore? store = null)
    {
        this.owner = owner;
        this.store = store ?? (owner.UseProtectedProviderKeys ? LiveFeedProfileStore.ForWindowsUser() : null);
        Owner = owner.OwnerWindow;
        Title = owner.TabName + " · Live data feed — WelviTorer Studio";
        ExecutionChartRendering.Install(this);
        // Keep the whole dialog usable on the minimum supported Studio window;
        // internal scrolling carries any provider settings that do not fit.
        var area = SystemParameters.WorkArea;
        // Each size is clamped to the work area. For a 1366 by 728 work area this gives Width 890,
        // Height 728, MinWidth 760 and MinHeight 570, so the window never opens larger than the
        // available screen space.
        Width = Math.Min(890, area.Width);
        Height = Math.Min(750, area.Height);
        MinWidth = Math.Min(760, area.Width);
        MinHeight = Math.Min(570, area.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, "LiveDataFeedWindow");
        // Three rows: heading and status, the scrolling form, and the footer buttons. Only the
        // middle row stretches.
        var root = new Grid { Margin = new Thickness(22) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var intro = new StackPanel();
        workspaceHeading = Text(owner.TabName + " · Live data feed", 24, FontWeights.SemiBold);
        intro.Children.Add(workspaceHeading);
        intro.Children.Add(Text("Choose the market observations used by charts, DOM and explicitly started strategies. Broker accounts, fills and order submission keep their separate connection.", 12));
        status.Margin = new Thickness(0, 3, 0, 14);
        IntegrationControls.Identify(status, "LiveFeedStatus");
        intro.Children.Add(ErrorPresentation.Wrap(status, "LiveFeedStatus"));
        root.Children.Add(intro);

        var form = new StackPanel();
        // Item order matters. Code throughout the class treats index 0 as the broker feed and
        // index 1 as Databento. The disabled third item has no Tag and falls to the unavailable
        // branch in ConnectSelectedAsync.
        sourceSelector.Items.Add(new ComboBoxItem
        {
            Content = "Connected broker feed",
            Tag = LiveMarketSourceKind.ConnectedBroker
        });
        sourceSelector.Items.Add(new ComboBoxItem
        {
            Content = "Databento live feed",
            Tag = LiveMarketSourceKind.Databento
        });
        sourceSelector.Items.Add(new ComboBoxItem
        {
            Content = "Bloomberg API · connector unavailable",
            IsEnabled = false,
            ToolTip = "A Bloomberg live connector is not implemented in this release."
        });
        IntegrationControls.Identify(sourceSelector, "LiveFeedSource");
        form.Children.Add(Field("Market-data source", sourceSelector));
        brokerHelp.Text = "Uses market observations from the broker already connected in Execution. Selecting this feed does not connect a broker or submit orders.";
        brokerHelp.Margin = new Thickness(0, 12, 0, 16);
        form.Children.Add(brokerHelp);
        IntegrationControls.Identify(openStrategyButton, "LiveFeedOpenStrategy");
        openStrategyButton.HorizontalAlignment = HorizontalAlignment.Left;
        openStrategyButton.Margin = new Thickness(0, 0, 0, 16);
        openStrategyButton.Click += (_, _) =>
        {
            owner.ShowExecutionPage(ExecutionWorkspacePage.Strategy);
            Close();
        };
        form.Children.Add(openStrategyButton);
        saxoSessionPanel.Children.Add(Text("Saxo permits one real-time session per user. This switches real-time access to Studio and may downgrade or sign out another Saxo app. Your exchange subscription is still required.", 12));
        IntegrationControls.Identify(saxoRealtimeButton, "SaxoRealtimeSession");
        saxoRealtimeButton.Margin = new Thickness(0, 8, 0, 16);
        // Stores the task so that callers can await the request. RequestSaxoRealtimeAsync itself
        // refuses to run while busy or while the button is disabled.
        saxoRealtimeButton.Click += (_, _) => OperationTask = RequestSaxoRealtimeAsync();
        saxoSessionPanel.Children.Add(saxoRealtimeButton);
        form.Children.Add(saxoSessionPanel);
        IntegrationControls.Identify(rememberSaxoRealtime, "RememberSaxoRealtime");
        // The checkbox toggles before this handler runs. Refresh then resets IsChecked from
        // owner.SaxoRealtimeOnConnect, so if saving the preference fails the box reverts to the
        // stored value and the error appears in the status block.
        rememberSaxoRealtime.Click += (_, _) =>
        {
            try
            {
                owner.RememberSaxoRealtimeSession(rememberSaxoRealtime.IsChecked == true);
            }
            catch (Exception exception)
            {
                operationError = ErrorRecovery.Describe(exception, ErrorContext.Execution, "Saxo preference could not be saved");
            }
            Refresh();
        };
        saxoSessionPanel.Children.Add(rememberSaxoRealtime);
        providerFields.Children.Add(Text("Databento · MBP-1 · raw_symbol", 15, FontWeights.SemiBold));
        providerFields.Children.Add(Text("Genuine trades and level-one bid/ask observations. Full-depth order books are not supplied by this connector.", 12));
        IntegrationControls.Identify(datasetEditor, "LiveFeedDataset");
        foreach (var dataset in DatabentoDatasets.Choices)
            datasetEditor.Items.Add(dataset.Identifier);
        providerFields.Children.Add(Field("Dataset · select a feed or enter another dataset ID", datasetEditor));
        providerFields.Children.Add(datasetHelp);
        // The editable ComboBox raises no TextChanged event of its own. The handler is therefore
        // attached to the routed TextBoxBase event from its inner text box, so the dataset help
        // updates on every keystroke.
        datasetEditor.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => RefreshDataset()));
        // Deferred through the dispatcher because Text is updated after SelectionChanged fires.
        // Running later lets RefreshDataset read the newly selected identifier.
        datasetEditor.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(RefreshDataset);
        IntegrationControls.Input(apiKeyEditor, "LiveFeedApiKey", "Databento API key, masked and used only for the official live gateway");
        apiKeyEditor.MaxLength = 4096;
        TextBlock ownReusedKeyMask = new()
        {
            Text = "******** Saved API key will be used",
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        StackPanel apiKeyPanel = new() { Margin = new Thickness(0, 0, 0, 12) };
        apiKeyPanel.Children.Add(Text("API key · masked", 11));
        Grid apiKeyInputPanel = new();
        apiKeyInputPanel.Children.Add(apiKeyEditor);
        apiKeyInputPanel.Children.Add(ownReusedKeyMask);
        apiKeyPanel.Children.Add(apiKeyInputPanel);
        providerFields.Children.Add(apiKeyPanel);
        savedCredentialMask = ownReusedKeyMask;
        IntegrationControls.Identify(ownReusedKeyMask, "LiveFeedSavedKeyMask");
        apiKeyEditor.ToolTip = "Leave the field unchanged to reuse the saved API key, or enter a replacement.";
        IntegrationControls.Identify(keyStatus, "LiveFeedKeyStatus");
        keyStatus.Margin = new Thickness(0, 0, 0, 7);
        providerFields.Children.Add(ErrorPresentation.Wrap(keyStatus, "LiveFeedKeyStatus"));
        IntegrationControls.Identify(rememberKey, "LiveFeedRememberKey");
        rememberKey.Margin = new Thickness(0, 4, 0, 9);
        providerFields.Children.Add(rememberKey);
        IntegrationControls.Identify(forgetKeyButton, "LiveFeedForgetKey");
        forgetKeyButton.HorizontalAlignment = HorizontalAlignment.Left;
        forgetKeyButton.Margin = new Thickness(0, 0, 0, 16);
        providerFields.Children.Add(forgetKeyButton);
        IntegrationControls.Identify(retrySaveButton, "LiveFeedRetrySave");
        retrySaveButton.HorizontalAlignment = HorizontalAlignment.Left;
        retrySaveButton.Margin = new Thickness(0, 0, 0, 16);
        retrySaveButton.Visibility = Visibility.Collapsed;
        retrySaveButton.ToolTip = "Save the profile used for the successful connection. This does not reconnect the feed or send orders.";
        retrySaveButton.Click += (_, _) => RetrySaveProfile();
        // Toggling remember only changes the key status and whether the retry button is enabled.
        // Nothing is saved until Connect or a retry.
        rememberKey.Checked += (_, _) => UpdateKeyStatus();
        rememberKey.Unchecked += (_, _) => UpdateKeyStatus();
        providerFields.Children.Add(Text("Explicit symbol mappings", 14, FontWeights.SemiBold));
        providerFields.Children.Add(Text("Map up to 16 exact entitled provider symbols. Each strategy symbol must match your broker instrument mapping before execution. Specify its currency explicitly.", 11));
        IntegrationControls.Identify(mappingGrid, "LiveFeedMappings");
        foreach (var column in new[] {
            ("Provider raw symbol", nameof(MappingRow.ProviderSymbol)),
            ("Strategy / broker symbol", nameof(MappingRow.StrategySymbol)),
            ("Currency", nameof(MappingRow.Currency))
        })
        {
            // The bindings update MappingRow on every keystroke. The currency column gets one star
            // of width against two for each symbol column.
            mappingGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Item1,
                Binding = new System.Windows.Data.Binding(column.Item2) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(column.Item2 == nameof(MappingRow.Currency) ? 1 : 2, DataGridLengthUnitType.Star)
            });
        }
        mappingGrid.ItemsSource = mappings;
        providerFields.Children.Add(mappingGrid);
        var mappingButtons = new WrapPanel { Margin = new Thickness(0, 8, 0, 14) };
        IntegrationControls.Identify(addMappingButton, "LiveFeedAddSymbol");
        IntegrationControls.Identify(removeMappingButton, "LiveFeedRemoveSymbol");
        addMappingButton.Margin = new Thickness(0, 0, 8, 0);
        mappingButtons.Children.Add(addMappingButton);
        mappingButtons.Children.Add(removeMappingButton);
        providerFields.Children.Add(mappingButtons);
        IntegrationControls.Identify(subscribeTradingStatus, "LiveFeedTradingStatus");
        providerFields.Children.Add(subscribeTradingStatus);
        providerFields.Children.Add(Text("Lightspeed Paper can use fresh EQUS.MINI quotes without trading-status messages. Market status remains unknown. Other connections require confirmed trading status. Dataset and symbol access depend on your Databento entitlements.", 11));
        form.Children.Add(providerFields);
        form.Children.Add(retrySaveButton);
        // Only the form scrolls, so the heading and the connect buttons stay visible on small
        // windows.
        var scroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var buttons = new WrapPanel();
        IntegrationControls.Identify(connectButton, "LiveFeedConnect");
        IntegrationControls.Identify(disconnectButton, "LiveFeedDisconnect");
        connectButton.Margin = new Thickness(0, 0, 8, 0);
        StudioTheme.Primary(connectButton);
        buttons.Children.Add(connectButton);
        buttons.Children.Add(disconnectButton);
        footer.Children.Add(buttons);
        footer.Children.Add(Text("Stop all running strategies before switching or disconnecting its feed. Closing this window keeps a connected feed running; it never places or cancels broker orders.", 11));
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;

        sourceSelector.SelectionChanged += (_, _) => Refresh();
        // Typing clears a previous key problem, so the status switches to the new-key text.
        // Clearing the field leaves any problem message in place.
        apiKeyEditor.PasswordChanged += (_, _) =>
        {
            if (apiKeyEditor.Password.Length > 0)
            {
                keyProblem = null;
                keyError = null;
            }

            UpdateKeyStatus();
        };
        // Rows are capped at 16 both here and through the enabled state set in Refresh. Removal
        // needs a selected row and does nothing otherwise.
        addMappingButton.Click += (_, _) => { if (mappings.Count < 16) mappings.Add(new()); Refresh(); };
        removeMappingButton.Click += (_, _) => { if (mappingGrid.SelectedItem is MappingRow row) mappings.Remove(row); Refresh(); };
        forgetKeyButton.Click += (_, _) => ForgetSavedProfile();
        connectButton.Click += (_, _) => OperationTask = ConnectSelectedAsync();
        disconnectButton.Click += (_, _) => OperationTask = DisconnectAsync();
        owner.LiveDataFeedChanged += Refresh;
        owner.ThemeChanged += ThemeChanged;
        owner.TabNameChanged += RefreshTabIdentity;
        // closed is set first so that any Refresh queued by owner events returns immediately. The
        // typed, pending and retry credentials are then wiped, and the owner subscriptions are
        // removed so the owner no longer calls into this window.
        Closed += (_, _) =>
        {
            closed = true;
            apiKeyEditor.Clear();
            ClearPendingCredential();
            ClearSaveRetry();
            owner.LiveDataFeedChanged -= Refresh;
            owner.ThemeChanged -= ThemeChanged;
            owner.TabNameChanged -= RefreshTabIdentity;
        };

        // The saved profile is restored first and then overridden by an active subscription, so
        // reopening the dialog shows what is connected rather than what was last saved.
        // mappings.Clear drops both the restored rows and the blank row that RestoreSavedProfile
        // adds.
        RestoreSavedProfile();
        var currentDatabento = owner.CurrentLiveMarketSnapshot.Subscription;
        if (currentDatabento is not null)
        {
            datasetEditor.Text = currentDatabento.Dataset;
            subscribeTradingStatus.IsChecked = currentDatabento.SubscribeTradingStatus;
            mappings.Clear();
            foreach (var mapping in currentDatabento.Symbols)
                mappings.Add(new() { ProviderSymbol = mapping.ProviderSymbol, StrategySymbol = mapping.Symbol, Currency = mapping.Currency });
        }
        // Databento is preselected when it is the owner's current source or when the broker feed
        // is unsupported. For example, with the broker feed supported and the broker source
        // selected, index 0 is chosen.
        sourceSelector.SelectedIndex = owner.SelectedLiveMarketSource == LiveMarketSourceKind.Databento || !owner.SupportsConnectedBrokerFeed ? 1 : 0;
        // Changing SelectedIndex already raised SelectionChanged; this call ensures the state is
        // computed regardless.
        Refresh();
    }

    /// <summary>
    /// The most recent connect, disconnect or Saxo request started from a button, exposed so it can
    /// be awaited. It is null until one starts.
    /// </summary>
    public Task? OperationTask { get; private set; }
    public ComboBox SourceSelector => sourceSelector;
    public ComboBox DatasetEditor => datasetEditor;
    public PasswordBox ApiKeyEditor => apiKeyEditor;
    public bool IsSavedKeyMaskVisible => savedCredentialMask.Visibility == Visibility.Visible;
    public CheckBox RememberKey => rememberKey;
    public CheckBox SubscribeTradingStatus => subscribeTradingStatus;
    public WpfButton ConnectButton => connectButton;
    public WpfButton DisconnectButton => disconnectButton;
    public WpfButton SaxoRealtimeButton => saxoRealtimeButton;
    public CheckBox RememberSaxoRealtime => rememberSaxoRealtime;
    public WpfButton OpenStrategyButton => openStrategyButton;
    public WpfButton RetrySaveButton => retrySaveButton;
    public WpfButton ForgetKeyButton => forgetKeyButton;
    public WpfButton AddMappingButton => addMappingButton;
    public WpfButton RemoveMappingButton => removeMappingButton;
    public string StatusText => status.Text;
    public string KeyStatusText => keyStatus.Text;
    public DataGrid MappingGrid => mappingGrid;

    /// <summary>
    /// Shared factory for every label and paragraph, giving each one wrapping and a 9-pixel bottom
    /// margin.
    /// </summary>
    private static TextBlock Text(string value, double size, FontWeight? weight = null) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 9)
    };

    /// <summary>
    /// Stacks a small caption above an editor, with 12 pixels below the pair.
    /// </summary>
    private static FrameworkElement Field(string label, Control editor)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(Text(label, 11));
        panel.Children.Add(editor);
        return panel;
    }

    /// <summary>
    /// Rebuilds both title strings from the owner's current tab name, using the same format as the
    /// constructor.
    /// </summary>
    private void RefreshTabIdentity()
    {
        Title = owner.TabName + " · Live data feed — WelviTorer Studio";
        workspaceHeading.Text = owner.TabName + " · Live data feed";
    }

    private void ThemeChanged(StudioThemeMode mode) => StudioTheme.Apply(this, mode);

    /// <summary>
    /// Reads the dataset, the trading status flag and the mappings from the store, then records
    /// whether a key is saved. A read failure of a known store kind marks the profile unreadable
    /// and sets a problem message; any other exception propagates out of the constructor. An empty
    /// mapping list ends with one blank row for the user to fill.
    /// </summary>
    private void RestoreSavedProfile()
    {
        try
        {
            if (store?.ReadSettings() is { } settings)
            {
                datasetEditor.Text = settings.Dataset;
                subscribeTradingStatus.IsChecked = settings.SubscribeTradingStatus;
                foreach (var mapping in settings.Mappings)
                    mappings.Add(new()
                    {
                        ProviderSymbol = mapping.ProviderSymbol,
                        StrategySymbol = mapping.StrategySymbol,
                        Currency = mapping.Currency
                    });
            }
            // Reached only when ReadSettings succeeded, so an unreadable profile leaves savedKey
            // false.
            savedKey = store?.HasSavedKey == true;
        }
        catch (Exception error) when (StoreFailure(error))
        {
            unreadableProfile = true;
            keyProblem = "The saved feed profile could not be opened for this Windows user. Enter it again or explicitly forget it.";
            keyError = ErrorRecovery.ProtectedProfile(error, keyProblem);
        }
        if (mappings.Count == 0)
            mappings.Add(new());
        UpdateKeyStatus();
    }

    /// <summary>
    /// Recomputes everything that depends on credentials. The status line uses the first case that
    /// applies: a key problem, a typed key, a pending protected key, a saved key, or none. Example:
    /// with nothing typed, pendingCredential set and savedKey true, it shows the
    /// retained-for-this-window text ending "the saved profile is unchanged", and the mask reads
    /// "Entered API key will be used".
    /// </summary>
    private void UpdateKeyStatus()
    {
        savedCredentialMask.Text = pendingCredential is null
            ? "******** Saved API key will be used"
            : "******** Entered API key will be used";
        // The mask covers only the empty password box. Once the user types, it hides so the typed
        // characters' mask is visible.
        savedCredentialMask.Visibility = apiKeyEditor.Password.Length == 0 && (savedKey || pendingCredential is not null)
            ? Visibility.Visible
            : Visibility.Collapsed;
        keyStatus.Text = keyProblem ?? (apiKeyEditor.Password.Length > 0
            ? "New masked key entered; it is not connected or saved yet."
            : pendingCredential is not null
                ? "New masked key retained securely for this window; " + (savedKey
                    ? "the saved profile is unchanged."
                    : "it has not been saved.")
                : savedKey
                ? "Saved key: ******** · reused only for Databento live market data."
                : "No saved key. Keys and remembered feed settings use Windows current-user encryption outside workspace files.");
        if (keyError is not null)
            ErrorPresentation.ShowReport(keyStatus, keyError);
        // Forget stays available for an unreadable profile, so that profile can be removed even
        // though no key was read from it.
        forgetKeyButton.IsEnabled = !busy && (savedKey || unreadableProfile || pendingCredential is not null || saveRetryCredential is not null);
        // A retry is valid only for the session it connected. Once the owner reports a different
        // session id, the protected copy is wiped and the retry button hides.
        if (saveRetrySession is not null && saveRetrySession != owner.CurrentLiveMarketSnapshot.SessionId)
            ClearSaveRetry();
        retrySaveButton.Visibility = saveRetrySettings is null ? Visibility.Collapsed : Visibility.Visible;
        // Retry needs the remember box checked as well as both retry values, so unchecking the box
        // disables retry without discarding the copy.
        retrySaveButton.IsEnabled = !busy && !closed && rememberKey.IsChecked == true && saveRetrySettings is not null && saveRetryCredential is not null;
    }

    /// <summary>
    /// Central state recompute, called after each user action and owner event. It ends by calling
    /// RefreshDataset and UpdateKeyStatus, so callers of Refresh need not trigger those separately.
    /// </summary>
    private void Refresh()
    {
        if (closed)
            return;
        // Owner events may arrive off the UI thread, so the call is re-queued on the dispatcher
        // instead of touching controls directly.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Refresh);
            return;
        }
        // Forces the Databento choice when the broker feed is unsupported. The SelectedIndex
        // change raises SelectionChanged, which re-enters Refresh with index 1, so this pass stops
        // here.
        if (sourceSelector.SelectedIndex == 0 && !owner.SupportsConnectedBrokerFeed)
        {
            sourceSelector.SelectedIndex = 1;
            return;
        }

        var databento = sourceSelector.SelectedIndex == 1;
        // Index 0 is the broker item added in the constructor. Its text, enabled state and tooltip
        // follow the owner on every pass.
        var broker = (ComboBoxItem)sourceSelector.Items[0]!;
        broker.IsEnabled = owner.SupportsConnectedBrokerFeed;
        broker.Content = owner.SupportsConnectedBrokerFeed
            ? "Connected broker feed"
            : "Connected broker feed · unavailable for Lightspeed";
        broker.ToolTip = owner.BrokerLiveFeedSetupText;
        ToolTipService.SetShowOnDisabled(broker, true);
        saxoSessionPanel.Visibility = !databento && owner.SaxoMarketDataSession is not null ? Visibility.Visible : Visibility.Collapsed;
        // Enabled only when a Saxo session exists that is neither already at the
        // FullTradingAndChat level nor awaiting an upgrade.
        saxoRealtimeButton.IsEnabled = !busy && owner.SaxoMarketDataSession is { TradeLevel: not "FullTradingAndChat", UpgradePending: false };
        rememberSaxoRealtime.IsChecked = owner.SaxoRealtimeOnConnect;
        rememberSaxoRealtime.IsEnabled = !busy && owner.SaxoMarketDataSession is not null;
        providerFields.Visibility = databento ? Visibility.Visible : Visibility.Collapsed;
        brokerHelp.Visibility = databento ? Visibility.Collapsed : Visibility.Visible;
        brokerHelp.Text = owner.BrokerLiveFeedSetupText;
        openStrategyButton.Visibility = !databento && owner.SupportsConnectedBrokerFeed ? Visibility.Visible : Visibility.Collapsed;
        openStrategyButton.IsEnabled = !busy && !owner.IsLiveFeedBusy;
        // The source selector, provider fields, mapping buttons, connect and disconnect all
        // require three things: no window operation running, no owner feed operation running, and
        // the owner allowing a change of source.
        var ownerAvailable = !busy && !owner.IsLiveFeedBusy && owner.CanChangeLiveMarketSource;
        sourceSelector.IsEnabled = ownerAvailable;
        providerFields.IsEnabled = ownerAvailable;
        addMappingButton.IsEnabled = ownerAvailable && mappings.Count < 16;
        removeMappingButton.IsEnabled = ownerAvailable && mappings.Count > 0;
        connectButton.Content = databento
            ? "Connect selected feed"
            : !owner.SupportsConnectedBrokerFeed
                ? "Broker feed unavailable"
                : owner.IsBrokerLiveFeedSelected
                ? "Broker feed selected"
                : owner.IsBrokerLiveFeedPaused ? "Resume broker feed" : "Use broker feed";
        // For the broker source, Connect needs a connected execution broker and is disabled once
        // the broker feed is already selected. For Databento it is enabled whenever ownerAvailable
        // holds.
        connectButton.IsEnabled = ownerAvailable && (databento || (sourceSelector.SelectedIndex == 0 && owner.SupportsConnectedBrokerFeed && owner.HasConnectedExecutionBroker && !owner.IsBrokerLiveFeedSelected));
        connectButton.ToolTip = databento ? "Connect the selected external data source." : owner.BrokerLiveFeedSetupText;
        ToolTipService.SetShowOnDisabled(connectButton, true);
        disconnectButton.IsEnabled = ownerAvailable && owner.HasConnectedLiveDataFeed;
        // The owner's status text comes first; an operation message is appended on its own line.
        status.Text = owner.LiveDataFeedStatusText + (operationMessage is null ? "" : "\n" + operationMessage);
        if (operationError is not null)
            ErrorPresentation.ShowReport(status, operationError);
        else if (owner.BrokerLiveFeedError is { } moduleError)
            ErrorPresentation.ShowReport(status, moduleError);
        RefreshDataset();
        UpdateKeyStatus();
    }

    /// <summary>
    /// Chooses the help text by matching the trimmed dataset text exactly against known
    /// identifiers. EQUS.MINI is treated specially: its trading-status option is disabled and
    /// unchecked, so the subscription built on Connect never requests trading status with that
    /// dataset.
    /// </summary>
    private void RefreshDataset()
    {
        var dataset = datasetEditor.Text.Trim();
        var choice = DatabentoDatasets.Choices.SingleOrDefault(choice => choice.Identifier == dataset);
        datasetHelp.Text = choice is null
            ? "Choose an enabled feed from your Databento subscription. Selecting a dataset does not purchase access."
            : choice.Name + (dataset == "EQUS.MINI"
                ? " · Quotes available; trading-status messages are not supplied. Supported for Lightspeed Paper trading."
                : " · Requires live access on your Databento subscription.");
        subscribeTradingStatus.IsEnabled = dataset != "EQUS.MINI";
        if (dataset == "EQUS.MINI")
            subscribeTradingStatus.IsChecked = false;
    }

    /// <summary>
    /// Runs the owner's Saxo real-time request with the window marked busy. A failure becomes the
    /// operation error, and the finally block clears busy and refreshes whether or not the request
    /// threw.
    /// </summary>
    public async Task RequestSaxoRealtimeAsync()
    {
        if (busy || saxoRealtimeButton.IsEnabled != true)
            return;
        busy = true;
        operationMessage = null;
        operationError = null;
        Refresh();
        try
        {
            await owner.RequestSaxoRealtimeSessionAsync();
        }
        catch (Exception error)
        {
            operationError = ErrorRecovery.Describe(error, ErrorContext.Execution, "Saxo session access needs attention");
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// Checks that the chosen source can be used, then either selects the broker feed or builds a
    /// Databento subscription, resolves a key and connects through the owner. When the remember box
    /// is checked and a store exists, a successful connect also saves the profile, and a failed
    /// save keeps a protected retry copy. The window closes only after a streaming connection with
    /// no operation or key error.
    /// </summary>
    public async Task ConnectSelectedAsync()
    {
        if (busy || closed)
            return;
        if (sourceSelector.SelectedIndex == 0 && !owner.SupportsConnectedBrokerFeed)
        {
            // This action cannot reconnect or switch accounts, and its
            // unavailability is a known configuration state rather than a
            // credential, broker or market-data fault.
            operationError = null;
            operationMessage = owner.BrokerLiveFeedSetupText;
            Refresh();
            return;
        }
        // Running strategies block any change of source. The message is informational, and no
        // error report is set.
        if (!owner.CanChangeLiveMarketSource)
        {
            operationMessage = "Stop all running strategies before changing its market-data source.";
            Refresh();
            return;
        }
        busy = true;
        operationMessage = null;
        operationError = null;
        Refresh();
        var connected = false;
        // A new attempt discards any retry copy from an earlier connection, because that session
        // is about to be replaced.
        ClearSaveRetry();
        try
        {
            if (sourceSelector.SelectedIndex == 0)
            {
                // Captured before the call so the message can tell a no-op selection from a new
                // one.
                var alreadySelected = owner.IsBrokerLiveFeedSelected;
                await owner.SelectBrokerLiveFeedAsync();
                // Counts as connected only if the broker feed ended up selected and the snapshot
                // is streaming. Otherwise the window stays open showing the status.
                connected = owner.IsBrokerLiveFeedSelected && owner.CurrentLiveMarketSnapshot.State == LiveMarketState.Streaming;
                operationMessage = alreadySelected
                    ? "Broker feed is already selected; no additional connection was made."
                    : "Broker feed selected. Using the existing broker connection.";
            }
            else if (sourceSelector.SelectedIndex == 1)
            {
                // Commits a cell still being edited and then its row, so the latest typed symbols
                // reach MappingRow before they are read.
                mappingGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                mappingGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                // Every text field is trimmed once here. The subscription is built from these
                // settings, so the saved profile and the connected subscription carry identical
                // values.
                var settings = new LiveFeedSavedSettings(
                    datasetEditor.Text.Trim(),
                    [.. mappings.Select(m => new LiveFeedSavedMapping(m.ProviderSymbol.Trim(), m.StrategySymbol.Trim(), m.Currency.Trim()))],
                    subscribeTradingStatus.IsChecked == true);
                var subscription = new DatabentoLiveSubscription(
                    settings.Dataset,
                    [.. settings.Mappings.Select(m => new LiveSymbolMapping(m.ProviderSymbol, m.StrategySymbol, m.Currency))],
                    settings.SubscribeTradingStatus);
                // Taken before connecting. If the user typed a key, it is already protected into
                // pendingCredential, so a failed connection keeps it for the next attempt.
                var credential = ReadSubmittedKey();
                try
                {
                    await owner.ConnectDatabentoLiveFeedAsync(subscription, credential);
                    connected = owner.CurrentLiveMarketSnapshot.State == LiveMarketState.Streaming;
                    operationMessage = "Databento feed connected.";
                    // Saving happens only after ConnectDatabentoLiveFeedAsync returned without
                    // throwing, so a key whose connection threw is not written to the store.
                    if (rememberKey.IsChecked == true && store is { })
                    {
                        try
                        {
                            store.Save(settings, credential);
                            savedKey = true;
                            unreadableProfile = false;
                            keyProblem = null;
                            keyError = null;
                            // After a successful save the store holds the key, so the window's
                            // protected copy is dropped.
                            ClearPendingCredential();
                        }
                        catch (Exception error) when (StoreFailure(error))
                        {
                            // RememberSaveRetry must run before ShowSaveFailure, which reads
                            // saveRetryCredential to decide whether to offer a retry or ask for
                            // the key next time.
                            RememberSaveRetry(settings, credential);
                            ShowSaveFailure(error);
                        }
                    }
                }
                finally
                {
                    // Drops this method's reference to the key string once the connect and save
                    // steps finish, whether or not they threw.
                    credential = "";
                }
            }
            else
            {
                operationMessage = "The selected feed connector is unavailable.";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a plain message rather than an error report.
            operationMessage = "Feed connection cancelled.";
        }
        catch (Exception exception)
        {
            operationError = ErrorRecovery.Describe(exception, ErrorContext.MarketData, "Feed connection failed");
        }
        finally
        {
            busy = false;
            Refresh();
        }
        // A successful connection closes immediately. A secure-save repair is
        // deliberately secondary here and keeps its Studio window available.
        if (connected && operationError is null && keyError is null && !closed)
            Close();
    }

    /// <summary>
    /// Asks the owner to stop the live feed while the window is marked busy. Unlike connect, it
    /// does not check closed, and it does not close the window itself.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (busy)
            return;
        busy = true;
        operationMessage = null;
        operationError = null;
        Refresh();
        try
        {
            // Disconnecting simply pauses market observation. The broker can
            // remain connected and can be selected again without re-entering
            // account or paper/live details.
            await owner.DisconnectLiveDataFeedAsync();
            operationMessage = "Market observations paused. The broker account connection is unchanged.";
        }
        catch (OperationCanceledException)
        {
            operationMessage = "Feed disconnection cancelled.";
        }
        catch (Exception exception)
        {
            operationError = ErrorRecovery.Describe(exception, ErrorContext.MarketData, "Feed disconnection failed");
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// Clears every in-window credential first, then removes the stored profile. On success, the
    /// saved and unreadable flags reset and a confirmation is shown through keyProblem. On a store
    /// failure, savedKey keeps its value and the message says nothing was changed.
    /// </summary>
    public void ForgetSavedProfile()
    {
        if (busy)
            return;
        apiKeyEditor.Clear();
        ClearPendingCredential();
        ClearSaveRetry();
        try
        {
            store?.Forget();
            savedKey = false;
            unreadableProfile = false;
            keyError = null;
            keyProblem = "Saved feed profile forgotten. An active connection continues until you disconnect it.";
        }
        catch (Exception error) when (StoreFailure(error))
        {
            keyProblem = "The saved feed profile could not be removed. No credential was changed.";
            keyError = ErrorRecovery.ProtectedProfile(error, keyProblem);
        }
        UpdateKeyStatus();
    }

    /// <summary>
    /// Creates a protected copy of the connected key, together with the settings and the session id
    /// it belongs to.
    /// </summary>
    private void RememberSaveRetry(LiveFeedSavedSettings settings, string credential)
    {
        // Keep only a current-user protected temporary copy so a profile-file
        // fault never forces the user to rebuild the subscription or type a
        // valid key again.
        ClearSaveRetry();
        var bytes = Encoding.UTF8.GetBytes(credential);
        try
        {
            saveRetryCredential = CurrentUserProtection.Protect(bytes);
            // The with expression also copies Mappings into a new array, so the retained settings
            // do not share that collection with the argument.
            saveRetrySettings = settings with { Mappings = [.. settings.Mappings] };
            saveRetrySession = owner.CurrentLiveMarketSnapshot.SessionId;
        }
        catch (Exception error) when (StoreFailure(error))
        {
            // If protection fails, nothing is retained, and ShowSaveFailure then tells the user to
            // enter the key next time.
            ClearSaveRetry();
        }
        finally
        {
            // The plain UTF-8 bytes are zeroed whether protection succeeded or not.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Example: with no earlier saved key and a retained copy, the message continues "The key has
    /// not been saved." and then asks the user to keep the window open and retry without
    /// reconnecting.
    /// </summary>
    private void ShowSaveFailure(Exception error)
    {
        // The connection may legitimately remain open, but persistence failure
        // is never described as success. The temporary protected copy permits
        // a without-reconnect retry while the window remains available.
        keyProblem = "Feed connected, but the profile could not be saved securely. " +
                     (savedKey ? "The previously saved profile is unchanged. " : "The key has not been saved. ") +
                     (saveRetryCredential is null ? "Enter the key next time." : "Keep this window open and retry saving without reconnecting.");
        keyError = ErrorRecovery.ProtectedProfile(error, keyProblem);
    }

    /// <summary>
    /// Saves the retained settings and key without reconnecting. It does nothing unless a store
    /// exists, remember is checked, the window is idle and open, and both retry values are present.
    /// If the session has changed since the failure, the retry values are discarded instead.
    /// Success wipes every in-window copy and closes the window; a known store failure updates the
    /// message and keeps the retry copy for another attempt.
    /// </summary>
    public void RetrySaveProfile()
    {
        if (busy || closed || store is null || rememberKey.IsChecked != true || saveRetrySettings is null || saveRetryCredential is null)
            return;
        if (saveRetrySession != owner.CurrentLiveMarketSnapshot.SessionId)
        {
            ClearSaveRetry();
            Refresh();
            return;
        }

        // No Refresh here: the save runs synchronously, and the finally block refreshes after busy
        // is cleared.
        busy = true;
        try
        {
            // Holds the unprotected key bytes, which the finally block zeroes right after the save
            // whether or not it threw.
            var protectedCredential = CurrentUserProtection.Unprotect(saveRetryCredential);
            try
            {
                var credential = Encoding.UTF8.GetString(protectedCredential);
                store.Save(saveRetrySettings, credential);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedCredential);
            }

            savedKey = true;
            unreadableProfile = false;
            keyProblem = null;
            keyError = null;
            ClearPendingCredential();
            ClearSaveRetry();
        }
        catch (Exception error) when (StoreFailure(error))
        {
            ShowSaveFailure(error);
        }
        finally
        {
            busy = false;
            Refresh();
        }

        // Closes only when no key error remains, so a repeated failure keeps the window and its
        // retry available.
        if (keyError is null && !closed)
            Close();
    }

    /// <summary>
    /// Zeroes the protected retry bytes before dropping them and resets all three retry fields
    /// together, so the retry button state never sees a partial set.
    /// </summary>
    private void ClearSaveRetry()
    {
        if (saveRetryCredential is not null)
            CryptographicOperations.ZeroMemory(saveRetryCredential);
        saveRetryCredential = null;
        saveRetrySettings = null;
        saveRetrySession = null;
    }

    /// <summary>
    /// Picks the key for a connection in this order: text typed now, then the protected copy of an
    /// earlier typed key, then the store's saved key, else an empty string. The password box is
    /// cleared on every call, so a typed key survives only as the protected pendingCredential.
    /// </summary>
    private string ReadSubmittedKey()
    {
        var typed = apiKeyEditor.Password;
        apiKeyEditor.Clear();
        if (typed.Length > 0)
        {
            ClearPendingCredential();
            var bytes = Encoding.UTF8.GetBytes(typed);
            try { pendingCredential = CurrentUserProtection.Protect(bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            return typed;
        }
        if (pendingCredential is not null)
        {
            // The unprotected bytes are zeroed after decoding; the returned string itself cannot
            // be zeroed.
            var bytes = CurrentUserProtection.Unprotect(pendingCredential);
            try { return Encoding.UTF8.GetString(bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        return store?.ResolveCredential() ?? "";
    }

    /// <summary>
    /// Zeroes the protected bytes before dropping the reference.
    /// </summary>
    private void ClearPendingCredential()
    {
        if (pendingCredential is not null)
            CryptographicOperations.ZeroMemory(pendingCredential);
        pendingCredential = null;
    }

    /// <summary>
    /// Exception filter for store and protection calls: only these types are turned into profile
    /// messages. Any other exception propagates to the caller; in ConnectSelectedAsync it reaches
    /// the outer catch and is shown as a feed connection failure.
    /// </summary>
    private static bool StoreFailure(Exception error) => error is InvalidDataException
        or IOException
        or UnauthorizedAccessException
        or CryptographicException
        or JsonException
        or ArgumentException
        or InvalidOperationException;

    /// <summary>
    /// Editable grid row whose three strings start empty and are written by the grid bindings.
    /// ConnectSelectedAsync trims them when building the subscription.
    /// </summary>
    public sealed class MappingRow
    {
        public string ProviderSymbol { get; set; } = "";
        public string StrategySymbol { get; set; } = "";
        public string Currency { get; set; } = "";
    }
}

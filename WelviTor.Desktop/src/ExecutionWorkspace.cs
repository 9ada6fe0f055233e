/*
 * Holds the state of an execution workspace control and builds its broker-selection area. The
 * broker selector lists every BrokerProvider value plus two disabled placeholder items. Only
 * BrokerProvider.Lightspeed counts as supported, and a provider is also unavailable while the
 * owner window reports another owner for it. RefreshExecutionProviderAvailability re-evaluates
 * each selector item's visibility, enablement and tooltip, sets the availability message, then
 * calls RefreshExecutionConnectAvailability. That method picks the first blocking reason in a
 * fixed priority order and uses it both to disable the connect button and as the button's tooltip.
 * BuildBrokerConfiguration lays out the controls, wires these refreshes to the selector's events,
 * and reverts any selection that is not a provider.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Execution;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    private readonly TextBlock _executionBrokerHelp;
    private readonly TextBlock _executionProviderAvailability;
    private readonly TextBlock _executionEvidenceStatus;
    private FrameworkElement _executionEndpointField;
    private FrameworkElement _executionCertificateField;
    private FrameworkElement _executionRouteField;
    private FrameworkElement _executionClientField;
    private FrameworkElement _executionCredentialField;
    /// <summary>
    /// Fallback selection: when the selector lands on something that is not a BrokerProvider, the
    /// SelectionChanged handler in BuildBrokerConfiguration puts this value back.
    /// </summary>
    private BrokerProvider _configuredBroker;
    private BrokerEnvironment _configuredEnvironment;
    /// <summary>
    /// Becomes true on any edit of the currency editor's text unless
    /// _settingExecutionCurrencyDefault is set at that moment. Code that writes a default currency
    /// must raise that guard first, or the default would be recorded as a user choice.
    /// </summary>
    private bool _executionCurrencyIsExplicit;
    private bool _settingExecutionCurrencyDefault;
    private RiskFieldFailure _executionRiskFieldFailure;
    private readonly StudioSession _session;
    private readonly ActivationService _activation;
    private FrameworkElement _saxoHelp;
    private readonly bool _restoreLastExecutionProfile;
    private readonly bool _usesConfiguredExecutionBrokerFactory;
    private bool _unresolvedJournalAtOpen;
    private readonly Func<BrokerProvider, IExecutionBroker> _executionBrokerFactory;
    private readonly TimeProvider _executionClock;
    /// <summary>
    /// Marked volatile so a thread reading it sees the latest assigned session reference rather
    /// than a cached one.
    /// </summary>
    private volatile ExecutionSession _execution;
    private readonly DispatcherTimer _executionTimer;
    private readonly ContentControl _executionPageHost;
    private readonly Dictionary<ExecutionWorkspacePage, FrameworkElement> _executionPages;
    private readonly Dictionary<ExecutionWorkspacePage, Button> _executionTabs;
    private readonly Dictionary<string, TextBox> _executionRisk;
    private readonly TextBlock _executionStatus;
    private readonly TextBlock _executionAccount;
    private readonly TextBlock _executionSource;
    private readonly TextBlock _executionLiveReason;
    private StackPanel _executionConnectionForm;
    /// <summary>
    /// Both flags are volatile and feed the connect blocker chain. A closed tab or a busy account
    /// action keeps the connect button disabled.
    /// </summary>
    private volatile bool _executionBusy;
    private volatile bool _executionClosed;
    private bool _updatingExecutionStrategies;
    private bool _updatingExecutionPresentation;
    private ExecutionSnapshot _presentationSnapshot;
    private int _executionPresentationQueued;
    private ExecutionStrategySource[] _executionStrategies;
    private Task _closeTask;
    private bool _closeNotified;
    private readonly List<ExecutionAccountJournal> _executionAccountJournals;
    private bool _unresolvedOtherAccountJournals;
    private CancellationTokenSource _executionConnectCancellation;
    private bool _executionConnectCancelledByUser;
    private readonly Stopwatch _executionConnectWatch;
    private readonly DispatcherTimer _executionConnectProgressTimer;
    private readonly HashSet<Control> _executionInvalidInputs;

    /// <summary>
    /// Paragraphs are separated by a blank line (\r\n\r\n), so they stay as separate blocks
    /// wherever the text is shown with line breaks honoured.
    /// </summary>
    private const string MappingGuidance =
        "Find instrument searches the selected broker using the account, environment and masked credential entered in this tab. Search and contract details are read-only: they do not connect execution, create a journal, or submit orders.\r\n\r\n" +
        "Select a result, resolve its exact contract details, and choose the strategy symbol before adding it. Add 1–32 instruments in Strategy and apply them after connecting the account. The strategy symbol is your alias; the broker instrument ID and asset type identify the actual contract. Changing the broker or environment requires a fresh lookup.\r\n\r\n" +
        "Saxo supports Stock, FX Spot, CFD on stocks/indices/futures, and dated Futures. IBKR socket supports Stock and FX Spot; IBKR Client Portal and Lightspeed support Stock. A futures root or continuous contract is not an executable dated contract. Options are not supported.\r\n\r\n" +
        "For searchable brokers, prices, quantity increments, minimum quantities, currency, contract multiplier and expiry come from the broker's contract details. Lightspeed uses a separate stock-mapping form because its adapter has no search endpoint. Unknown or unsupported trading rules must be resolved before use. Do not guess an increment or multiplier. A broker's minimum quantity is not necessarily its quantity increment.\r\n\r\n" +
        "Strategy symbol is the exact alias your code uses. Broker ID is a Saxo UIC or IBKR conid; it is not an account ID. Product must match the returned contract. Expiry identifies a dated futures contract. Stop all strategies before changing the account catalogue.\r\n\r\n" +
        "Validate instruments checks local settings only. Account access, entitlements and current trading rules are checked separately by the broker workflow. Use Saxo AccountKey and ClientKey from /port/v1/accounts/me, not AccountId or OAuth App Key. A mapping does not authorize an order.";

    private readonly DispatcherTimer _brokerDisplayTimer;
    private readonly CancellationTokenSource _brokerDisplayCancellation;
    private Task _brokerDisplayTask;
    private readonly Dictionary<string, ExecutionFieldFeedback> _executionRiskFeedback;
    private readonly Dictionary<string, string> _executionRiskInputIssues;
    private ExecutionQuantityFieldIssue[] _executionRiskQuantityIssues;
    private BrokerPositionHistory _executionPositionHistory;
    private ExecutionSession _executionPositionHistorySession;
    private bool _executionHistoryBusy;
    private Task _executionHistoryTask;
    private CancellationTokenSource _executionHistoryCancellation;
    private readonly TextBlock _executionHistoryStatus;
    private TextBlock _executionHistoryExplanation;
    private string _executionHistoryReadFingerprint;
    private DateTimeOffset _executionHistoryRetryAfter;
    private ExecutionSession _executionHistoryRetrySession;
    private string _executionHistoryRetryConnection;
    private bool _executionHistoryRefreshQueued;
    private DateTimeOffset _executionEntryRetryAfter;
    private readonly TextBlock _executionEntryStatus;
    private Expander _executionReportedFills;
    private string _executionDiscoveryCredential;
    private readonly TextBlock _executionInstrumentSummary;
    private bool _instrumentControlsReady;
    private bool _openingInstrumentFinder;
    private bool _closeInstrumentFinderRequested;
    private ExecutionStockMappingWindow _manualInstrumentFinder;
    private FrameworkElement _executionAccountField;
    private TextBlock _executionMappingsLabel;
    private readonly CheckBox _executionLogFollow;
    private readonly Queue<ExecutionStrategyLogEntry> _executionLogEntries;
    private ExecutionSession _executionLogSession;
    private long _executionLogCursor;
    private bool _executionLogDirty;
    private readonly TextBlock _executionLogStatus;
    private readonly ExecutionQuoteHistory _executionQuoteHistory;
    private readonly List<ExecutionMarketWindow> _executionMarketWindows;
    private string _lastExecutionMarketSymbol;
    private readonly DispatcherTimer _marketDisplayTimer;
    private bool _marketDisplayTimerConfigured;
    private (string, LiveMarketState, long, DateTimeOffset?, string)? _displayStamp;
    private long _lastDisplayTimestamp;
    private ExecutionPendingOrderContext[] _executionOrderMenuContexts;
    private bool _executionOrderContextFromBlank;
    private StrategyPollingLoop _strategyPollingLoop;
    private Exception _strategyHeartbeatError;
    private string _strategyHeartbeatReadDiagnostic;
    private int _strategyHeartbeatCatalogueChanged;
    private Task _executionPollTask;
    private CancellationTokenSource _executionPollCancellation;
    private (ExecutionSession, long)? _pendingPositionConfirmation;
    private IExecutionProfileStore _executionProfileStore;
    private ExecutionProfileSummary[] _savedExecutionProfiles;
    private bool _loadingExecutionProfile;
    private bool _profileUiReady;
    private string _editedExecutionScope;
    private readonly HashSet<string> _rejectedExecutionCredentialScopes;
    private readonly TextBlock _executionProfileStatus;
    private ManualExecutionVolumeContext _manualVolumeContext;
    private bool _settingExplicitManualOrder;
    private readonly TextBlock _executionStartReadiness;
    private readonly TextBlock _executionQuantityReview;
    private readonly TextBlock _executionRiskReadiness;
    private string _executionRecoveryKey;
    private int _executionRecoveryAttempts;
    private DateTimeOffset _nextExecutionRecoveryUtc;
    private DateTimeOffset _nextFaultObservationUtc;
    private bool _faultObservationRecoveryActive;
    private int _faultObservationFailures;
    private string _executionRecoveryPaused;
    private string _executionRecoveryReadDiagnostic;
    private CancellationTokenSource _executionRecoveryCancellation;
    private ExecutionIntent[] _presentedJournal;
    private ExecutionIntent[] _presentedJournalRows;
    private readonly ExecutionRiskDefaults _executionRiskDefaults;
    private ExecutionStockDefaultRates _stockDefaultRates;
    private DateTimeOffset _stockDefaultRatesRetryAfter;
    private FrameworkElement _saxoAuthenticationField;
    private readonly TextBlock _saxoCurrencyHint;
    private readonly Dictionary<string, ExecutionAccountSetup> _executionAccountSetups;
    private bool _executionSetupReady;
    private bool _restoringExecutionSetup;
    private string _executionSetupScope;
    private string _executionJournalProfileScope;
    private readonly List<StrategyInstanceDraft> _executionInstances;
    private StrategyInstanceDraft _selectedExecutionInstance;
    private bool _loadingExecutionInstance;
    private bool _refreshingExecutionInstanceRows;
    private bool _syncingExecutionParameterForm;
    private (string, string)? _renderedExecutionParameters;
    private string _executionInstanceRowsSignature;
    private string _executionInstrumentChoicesSignature;
    private StackPanel _executionInstanceEditor;
    private readonly WrapPanel _executionParameterFields;
    private readonly WrapPanel _executionSymbolChoices;
    private readonly Dictionary<string, Control> _executionParameterInputs;
    private readonly TextBlock _executionInstanceHint;
    private FrameworkElement _executionInstanceHintPanel;
    private readonly ComboBox _manualOrderSymbol;
    private readonly ComboBox _manualOrderSide;
    private readonly ComboBox _manualOrderType;
    private readonly ComboBox _manualOrderTimeInForce;
    private readonly TextBox _manualOrderQuantity;
    private readonly TextBox _manualOrderLimit;
    private readonly TextBox _manualOrderStop;
    private readonly TextBox _manualOrderExpiry;
    private bool _executionNameEditing;
    private int _executionNameEditGeneration;
    private string _strategyPickerInstanceId;
    private string _parameterPickerInstanceId;
    private readonly TextBlock _executionSelectedInstanceTitle;
    private readonly TextBlock _strategyUpdateStatus;
    private CancellationTokenSource? _strategyUpdateCancellation;
    private StrategyInstanceDraft? _strategyUpdateDraft;
    private WrapPanel _ibkrSocketConfiguration;
    private bool _updatingIbkrSocketConfiguration;

    /// <summary>
    /// Help text for the socket transport. It is a single paragraph with no line breaks, unlike
    /// MappingGuidance.
    /// </summary>
    private const string IbkrSocketHelp = "Account currency is detected when you connect. For FX, enable Include virtual FX positions when sending portfolio in TWS. IB Gateway / TWS socket API: sign in to the gateway, enable API connections and match its Socket port (typically Live 4001, Paper 4002; TWS 7496/7497). Use an unused positive client ID. Studio uses the separately installed official TWS C# API. Execution times are read automatically from broker timestamps and gateway connection metadata. Orders from another API client remain visible but must be changed in their originating client or TWS. Studio does not collect your IBKR password.";

    private readonly Func<IConnectableLiveMarketFeed> _liveFeedFactory;
    private readonly DispatcherTimer _liveFeedTimer;
    private readonly TextBlock _liveFeedStatus;
    private readonly TextBlock _liveFeedFreshnessTip;
    private ILiveMarketFeed _selectedMarketSource;
    private LiveMarketSourceKind _selectedLiveMarketKind;
    private LiveDataFeedWindow _liveFeedWindow;
    private CancellationTokenSource _liveFeedCancellation;
    private volatile bool _liveFeedBusy;
    private bool _liveFeedClosed;
    private string _feedHistorySession;
    private long _feedHistoryOrdinal;
    private string _feedHistoryGap;
    private string _databentoChartCredential;
    private readonly Dictionary<string, bool> _saxoRealtimeChoices;

    public ComboBox ExecutionBrokerSelector { get; }

    public TextBox ExecutionEndpointEditor { get; }

    public TextBox ExecutionCertificatePinEditor { get; }

    public TextBox ExecutionRouteEditor { get; }

    public CheckBox ExecutionLightspeedMarginShortSelling { get; }

    public string ExecutionBrokerHelpText => _executionBrokerHelp.Text;

    public string ExecutionEvidenceStatusText => _executionEvidenceStatus.Text;

    public bool CanConnectSelectedExecutionProvider => IsExecutionProviderAvailable(SelectedExecutionBroker);

    public string ExecutionProviderAvailabilityText => _executionProviderAvailability.Text;

    /// <summary>
    /// Support is a single fixed check. Every provider other than BrokerProvider.Lightspeed is
    /// treated as unsupported, and its item is hidden by RefreshExecutionProviderAvailability.
    /// </summary>
    private static bool IsExecutionProviderSupported(BrokerProvider provider) =>
        provider == BrokerProvider.Lightspeed;

    private static string UnsupportedExecutionProviderMessage(BrokerProvider provider) =>
        $"{provider} execution is temporarily unavailable. Your saved setup is retained. Select Lightspeed to configure a supported connection.";

    /// <summary>
    /// Both conditions must hold: the provider is supported, and the owner window's lookup for this
    /// provider returns no owner. CanConnectSelectedExecutionProvider applies this to the current
    /// selection.
    /// </summary>
    public bool IsExecutionProviderAvailable(BrokerProvider provider) =>
        IsExecutionProviderSupported(provider) &&
        OwnerWindow.FindExecutionProviderOwner(provider, this, null) is null;

    /// <summary>
    /// Re-run this whenever item containers appear or provider ownership may have changed. Its
    /// per-item results and the availability message both feed the connect button state, which it
    /// refreshes at the end.
    /// </summary>
    internal void RefreshExecutionProviderAvailability()
    {
        // Only enum providers are visited. The two placeholder ComboBoxItems keep the disabled
        // state and tooltip they were built with.
        foreach (var provider in Enum.GetValues<BrokerProvider>())
        {
            // ContainerFromItem returns null until WPF has generated the drop-down's containers,
            // so items are skipped until then. The StatusChanged and DropDownOpened handlers wired
            // in BuildBrokerConfiguration call this again once containers exist.
            if (ExecutionBrokerSelector.ItemContainerGenerator.ContainerFromItem(provider) is not ComboBoxItem item)
                continue;
            bool supported = IsExecutionProviderSupported(provider);
            // An unsupported provider is both collapsed and disabled. A supported one is enabled
            // only while no owner is reported. For example, Lightspeed owned by another tab shows
            // but cannot be picked.
            item.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            var providerOwner = OwnerWindow.FindExecutionProviderOwner(provider, this, null);
            item.IsEnabled = supported && providerOwner is null;
            item.ToolTip = providerOwner is null
                ? null
                : $"Saxo {ExecutionEnvironmentSelector.SelectedItem} is in use in {providerOwner.TabName}. Use that tab, or disconnect it there before connecting here.";
            // Without this, WPF would not show the ownership tooltip on a disabled item, which is
            // exactly when it explains why the item is greyed out.
            ToolTipService.SetShowOnDisabled(item, true);
        }
        // The message for the current selection gives the unsupported text precedence over the
        // ownership text. An empty string means the provider is available.
        var owner = OwnerWindow.FindExecutionProviderOwner(SelectedExecutionBroker, this, null);
        _executionProviderAvailability.Text = !IsExecutionProviderSupported(SelectedExecutionBroker)
            ? UnsupportedExecutionProviderMessage(SelectedExecutionBroker)
            : owner is null
                ? ""
                : $"Saxo {ExecutionEnvironmentSelector.SelectedItem} is in use in {owner.TabName}. Use that tab, or disconnect it there before connecting here. Simulation and Live can connect in separate tabs.";
        // An empty message collapses the text block, so no blank gap is left in the layout.
        _executionProviderAvailability.Visibility = _executionProviderAvailability.Text.Length == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The connect button's blocker chain reads CanConnectSelectedExecutionProvider and the
        // availability text just set, so it must be refreshed after them.
        RefreshExecutionConnectAvailability();
    }

    /// <summary>
    /// Builds at most one blocker string; the first matching condition wins. For example, with Live
    /// selected, the acknowledgement unchecked and an unsupported provider, the user sees the
    /// acknowledgement message, because that check comes before provider availability. A null
    /// blocker means the connect button may be used.
    /// </summary>
    private void RefreshExecutionConnectAvailability()
    {
        // Returns early while the connect button is still null, so calls made before it exists do
        // nothing.
        if (ConnectExecutionButton is null)
            return;
        // A missing status counts as not connected. Any state other than Disconnected counts as
        // connected and blocks a new connect.
        var state = ConnectionStatus?.Item1;
        bool connected = state.HasValue && state.Value != ExecutionState.Disconnected;
        // Order matters: closing, cleanup failure, connect in progress, busy actions, the open
        // instrument finder, an existing connection, the Live acknowledgement, provider
        // availability, then sign-in readiness. Reordering changes which explanation appears when
        // several conditions hold together.
        string blocker =
            _executionClosed ? "This tab is closing."
            : HasExecutionConnectionCleanupFailure ? "Choose Disconnect to finish cleaning up the previous connection, then try again."
            : IsExecutionConnecting ? "Connecting account… " + ExecutionConnectionProgressText
            : _executionBusy || _liveFeedBusy ? "Please wait for the current account action to finish."
            : IsInstrumentFinderOpen ? "Close the instrument finder before connecting."
            : connected ? "This account is connected. Use Reconcile account below."
            : ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment.Live && ExecutionLiveAcknowledgement.IsChecked != true
                ? "Acknowledge that Live mode can place real orders before connecting."
            : !CanConnectSelectedExecutionProvider ? ExecutionProviderAvailabilityText
            : UsesSaxoSignIn && (SaxoSignIn.IsBusy || SaxoSignIn.Session is null || SaxoSignIn.Account is null)
                ? SaxoSignIn.StatusText
            : null;
        // The same string drives enablement and tooltip. A null blocker therefore both enables the
        // button and removes the tooltip.
        ConnectExecutionButton.IsEnabled = blocker is null;
        ConnectExecutionButton.ToolTip = blocker;
        // Lets the blocker tooltip show while the button is disabled, which is the only time it is
        // set.
        ToolTipService.SetShowOnDisabled(ConnectExecutionButton, true);
        // The sign-in control receives the same connected flag and blocker, so its own state
        // matches the connect button's. The null-conditional call skips this when there is no
        // sign-in control.
        SaxoSignIn?.SetConnectionState(connected, blocker);
    }

    /// <summary>
    /// Falls back to BrokerProvider.Lightspeed when the selection is null or a placeholder
    /// ComboBoxItem, so availability checks always work with a real provider value.
    /// </summary>
    private BrokerProvider SelectedExecutionBroker =>
        ExecutionBrokerSelector.SelectedItem is BrokerProvider provider ? provider : BrokerProvider.Lightspeed;

    /// <summary>
    /// Builds the broker area top to bottom: selector row, socket configuration, help text,
    /// availability message, endpoint/certificate/route row, then the margin short-selling
    /// checkbox. It also wires the selector events that keep availability and configuration
    /// current.
    /// </summary>
    private void BuildBrokerConfiguration(StackPanel body)
    {
        var projectXComingSoon = new ComboBoxItem
        {
            Content = "Trading Technologies · coming soon",
            IsEnabled = false,
            ToolTip = "Trading Technologies connection support is not available in this version."
        };
        // Gives the placeholder item a stable automation identity, as is done for the other
        // controls here.
        IntegrationControls.Identify(projectXComingSoon, "ExecutionBrokerTradingTechnologies");
        ToolTipService.SetShowOnDisabled(projectXComingSoon, true);
        // Second disabled placeholder, built the same way as the first: shown in the list, but it
        // cannot be chosen.
        var kabuComingSoon = new ComboBoxItem { Content = "Kabu.com API · coming soon", IsEnabled = false, ToolTip = "Corporate Kabu.com API integration is planned and is not available in this version." }; IntegrationControls.Identify(kabuComingSoon, "ExecutionBrokerKabuCom"); ToolTipService.SetShowOnDisabled(kabuComingSoon, true);
        // Enum values are boxed to object so the two ComboBoxItems can share the array. WPF uses a
        // ComboBoxItem placed in ItemsSource as its own container, so the placeholders keep their
        // disabled state and tooltips.
        ExecutionBrokerSelector.ItemsSource = Enum.GetValues<BrokerProvider>().Cast<object>().Append(kabuComingSoon).Append(projectXComingSoon).ToArray();
        // Starts on BrokerProvider.Lightspeed, the only provider IsExecutionProviderSupported
        // accepts.
        ExecutionBrokerSelector.SelectedItem = BrokerProvider.Lightspeed;
        // Wired once here; see _executionCurrencyIsExplicit for the guard flag this relies on.
        ExecutionCurrencyEditor.TextChanged += (_, _) => { if (!_settingExecutionCurrencyDefault) _executionCurrencyIsExplicit = true; };
        IntegrationControls.Identify(ExecutionBrokerSelector, "ExecutionBroker");
        var selectorRow = new WrapPanel();
        selectorRow.Children.Add(Field("Broker transport", ExecutionBrokerSelector, 240));
        body.Children.Add(selectorRow);
        // Added before the help text so the socket configuration sits directly under the broker
        // selector.
        BuildIbkrSocketConfiguration(body);
        _executionBrokerHelp.Margin = new Thickness(0, 8, 0, 10);
        StudioTheme.Bind(_executionBrokerHelp, TextBlock.ForegroundProperty, "Studio.Muted");
        IntegrationControls.Identify(_executionBrokerHelp, "ExecutionBrokerHelp");
        body.Children.Add(_executionBrokerHelp);
        _executionProviderAvailability.Margin = new Thickness(0, 0, 0, 8);
        StudioTheme.Bind(_executionProviderAvailability, TextBlock.ForegroundProperty, "Studio.Muted");
        IntegrationControls.Identify(_executionProviderAvailability, "ExecutionProviderAvailability");
        // The availability text block is wrapped for error presentation instead of being added
        // directly, unlike the help text above it.
        body.Children.Add(ErrorPresentation.Wrap(_executionProviderAvailability, "ExecutionProviderAvailability"));
        // Fires when the drop-down generates its item containers. Only then can
        // RefreshExecutionProviderAvailability find ComboBoxItems to update.
        ExecutionBrokerSelector.ItemContainerGenerator.StatusChanged += (_, _) =>
            RefreshExecutionProviderAvailability();
        // Refreshing on every open keeps ownership tooltips current even when another tab took or
        // released a provider since the last refresh.
        ExecutionBrokerSelector.DropDownOpened += (_, _) =>
            RefreshExecutionProviderAvailability();
        var configRow = new WrapPanel();
        // The wrapper elements are kept in fields rather than locals so other members of the class
        // can reach each whole labelled field, not only the editor inside it.
        _executionEndpointField = Field("Broker endpoint · HTTPS / WSS only", ExecutionEndpointEditor, 520);
        _executionCertificateField = Field("Optional local IBKR certificate SHA256 pin", ExecutionCertificatePinEditor, 520);
        _executionRouteField = Field("Lightspeed route", ExecutionRouteEditor, 180);
        configRow.Children.Add(_executionEndpointField);
        configRow.Children.Add(_executionCertificateField);
        configRow.Children.Add(_executionRouteField);
        body.Children.Add(configRow);
        IntegrationControls.Identify(ExecutionLightspeedMarginShortSelling, "ExecutionLightspeedMarginShortSelling");
        body.Children.Add(ExecutionLightspeedMarginShortSelling);
        _executionEvidenceStatus.Margin = new Thickness(0, 8, 0, 8);
        StudioTheme.Bind(_executionEvidenceStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        IntegrationControls.Identify(_executionEvidenceStatus, "ExecutionEvidenceStatus");
        // The evidence text is set here and also reused as the help text's tooltip. This method
        // does not add the evidence block itself to body.
        _executionEvidenceStatus.Text = "Acceptance evidence: wire fixtures validate local transport and WPF behavior. No real broker session is asserted by this screen; a real-session run requires your broker access and explicit read-only verification.";
        _executionBrokerHelp.ToolTip = _executionEvidenceStatus.Text;
        // A non-provider selection, such as a placeholder or null, is reverted to
        // _configuredBroker. Setting SelectedItem raises SelectionChanged again. That second call
        // passes the type check and runs UpdateBrokerConfiguration, so the configuration is
        // updated once for the restored provider.
        ExecutionBrokerSelector.SelectionChanged += (_, _) =>
        {
            if (ExecutionBrokerSelector.SelectedItem is not BrokerProvider)
            {
                ExecutionBrokerSelector.SelectedItem = _configuredBroker;
                return;
            }
            UpdateBrokerConfiguration();
        };
    }
}

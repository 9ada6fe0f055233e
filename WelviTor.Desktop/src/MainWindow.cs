/*
 * Builds and drives the main window's licence activation page. When the activation service exposes
 * an online mode, page building goes to a separate online page. Otherwise it lays out a status
 * card of text blocks, a file-path row with a picker, and buttons that route import, removal and
 * refresh through RunActivationAction. RefreshActivation, ImportActivationFile and
 * RemoveActivation share one pattern: check they are on the UI thread, call the activation
 * service, clear LastActivationError, and hand the returned status to ShowActivation. The page
 * fills itself by calling RefreshActivation once while it is built.
 */
using Microsoft.Win32;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows.Documents;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
/// <summary>
/// Activation service behind every activation action here; whether its Online member is null
/// decides which activation page gets built.
/// </summary>
private readonly ActivationService _activation;
/// <summary>
/// Main status headline of the activation page, enlarged to 24 point semibold when the page is
/// built; the four text blocks below it are styled together in a loop.
/// </summary>
private readonly TextBlock _activationState;
private readonly TextBlock _activationDetail;
private readonly TextBlock _activationIdentity;
private readonly TextBlock _activationFeatures;
private readonly TextBlock _activationPublisher;
private readonly Dictionary<WorkflowOperation,string> _currencySelections;
private readonly TextBlock _bundledStrategyStatus;
/// <summary>
/// Nullable until preparation of the bundled strategies has been started; holding the task lets a
/// later caller await the same preparation instead of starting another.
/// </summary>
private Task<BundledStrategyPreparation>? _bundledPreparationTask;
private bool _prepareBundledStrategiesAtStartup;
private DatasetManifest[] _suggestionCatalog=[];
/// <summary>
/// Ordinal comparison makes suggestion keys case-sensitive and culture-independent, so "Abc" and
/// "abc" are two separate entries.
/// </summary>
private readonly Dictionary<string,WorkflowDataSuggestion> _suggestions=new(StringComparer.Ordinal);
private readonly List<ChartWindow> _chartWindows=[];
private bool _closingCharts;
private bool _chartsClosedForOwner;
private readonly StudioSession _session;
private readonly ContentControl _pageHost;
private readonly Dictionary<StudioPage,FrameworkElement> _pages;
private readonly Dictionary<StudioPage,Button> _navigation;
private readonly Dictionary<WorkflowOperation,TextBox> _requestEditors;
private readonly Dictionary<WorkflowOperation,ComboBox> _searchMethods;
private readonly TextBlock _pageTitle;
private readonly TextBlock _pageSubtitle;
private readonly TextBlock _status;
private readonly TextBlock _validationState;
private readonly TextBlock _dataCount;
private readonly TextBlock _runCount;
private readonly TextBlock _dashboardValidation;
private readonly TextBlock _selectionSummary;
private readonly TextBlock _provenanceSummary;
private readonly TextBox _provenanceJson;
private readonly TextBox _catalogSearch;
private readonly TextBox _fromUtc;
private readonly TextBox _throughUtc;
private readonly ComboBox _groupBy;
private readonly ListBox _folders;
private readonly ProgressBar _progress;
private readonly Button _cancel;
private readonly TextBox _find;
private readonly TextBox _replace;
private readonly StackPanel _findBar;
private readonly TextBlock _findMessage;
private readonly WrapPanel _metrics;
private readonly TextBlock _resultHeading;
private readonly TextBlock _resultNote;
private readonly TextBox _outcomeJson;
private readonly DataGrid _trialGrid;
private readonly DataGrid _foldGrid;
private readonly DataGrid _parameterGrid;
private readonly TextBox _currency;
private readonly TextBox _initialCash;
private readonly TextBox _commission;
private readonly ComboBox _liquidity;
private HashSet<string> _selectedDatasetIds;
private DatasetManifest[] _datasets;
private Task? _activeTask;
private bool _updating;
private bool _closing;
private int _outcomeReadVersion;
private int _outcomeDisplayVersion;
private string? _logicalName;
private Button? _refreshCatalogButton;
private readonly TextBlock _retentionNote;
private WholeListDatasetSelection? _wholeListSelection;
private bool _bulkDatasetSelection;
private Task? _catalogRefresh;
private Task? _catalogDiscovery;
private bool _catalogDiscovered;
private bool _dataLifecycleClosed;
private CatalogViewIndex? _catalogIndex;
/// <summary>
/// Readonly, so one token source serves catalogue work for the window's lifetime; it is never
/// swapped for a new one.
/// </summary>
private readonly CancellationTokenSource _catalogCancellation;
private bool _catalogLoading;
private string? _catalogLoadingText;
private readonly Queue<string> _importQueue;
private readonly Dictionary<string,DatasetHeadPreview> previewCache;
private CancellationTokenSource? previewCancellation;
private long previewVersion;
private string? pointerDataset;
private Point pointerStart;
private int pointerClickCount;
private InstalledUpdates? _installedUpdates;
private bool _applyUpdateOnClosed;
private EditorDiagnosticsService? _editorDiagnostics;
private StrategyLibraryStore? _strategyLibrary;
private Task? _liveDiagnosticsTask;
private bool _libraryBacktestPending;
private long _editorRevision;
private long _explicitDiagnosticRevision;
private readonly TextBlock _liveCompilerStatus;
private readonly TextBlock _diagnosticFixHint;
private string? _savedEditorSource;
private string? _savedEditorType;
private StrategySourceFile? _sourceFile;
private bool _savingSource;
private long _sourceDocument;
private FrameworkElement? _strategyTypeChoice;
private EditorDraftStore? _draftStore;
private readonly DispatcherTimer _draftTimer;
private bool _draftReady;
private bool _draftClosing;
private bool _draftCloseFlushed;
private readonly TextBlock _draftStatus;
private readonly ContentControl _currentPageHost;
private readonly ContentControl _strategyPageHost;
private bool _editorWarmupScheduled;
private readonly Func<BrokerProvider,IExecutionBroker>? _injectedExecutionBrokerFactory;
private readonly Func<IConnectableLiveMarketFeed>? _injectedLiveFeedFactory;
private readonly TimeProvider _executionClock;
private readonly IExecutionProfileStore _sharedExecutionProfileStore;
private readonly bool _rememberExecutionProfiles;
private readonly List<ExecutionWorkspace> _executionWorkspaces;
private readonly Dictionary<ExecutionWorkspace,Button> _executionWorkspaceButtons;
private readonly WrapPanel _executionWorkspaceBar;
private readonly ScrollViewer _executionWorkspaceScroll;
private readonly ContentControl _executionWorkspaceHost;
private readonly TextBlock _executionWorkspaceNote;
private int _nextExecutionTabNumber;
private bool _executionLayoutReady;
private bool _executionLayoutBlocked;
private bool _executionOwnerClosing;
private bool _executionOwnerClosed;
private Task? _closeAllExecutionTask;
/// <summary>
/// Upper bound for a saved execution layout, 16 × 1024 × 1024 = 16,777,216 bytes (16 MiB).
/// </summary>
private const int MaximumExecutionLayoutBytes = 16 * 1024 * 1024;
private readonly ProtectedSecretStore _historyProviderKeyStore;
private readonly Dictionary<WorkflowOperation,TextBox> _workflowInitialCashEditors;
private readonly List<TextBlock> _fundingNotes;
private bool _initialCashIsDefault;
private bool _writingInitialCash;
private readonly Dictionary<string,Task<InstrumentObservationEstimate>> _instrumentEstimates;
private readonly SemaphoreSlim _instrumentEstimateSlots;
private readonly Dictionary<WorkflowOperation,Task> _instrumentEstimateTasks;
private readonly Dictionary<WorkflowOperation,StackPanel> _pipPanels;
private readonly Dictionary<WorkflowOperation,Dictionary<string,TextBox>> _pipEditors;
private readonly Dictionary<WorkflowOperation,Dictionary<string,decimal?>> _pipMetadata;
private readonly Dictionary<WorkflowOperation,Dictionary<string,decimal?>> _savedPipSizes;
private readonly Dictionary<WorkflowOperation,StackPanel> _incrementPanels;
private readonly Dictionary<WorkflowOperation,Dictionary<string,(TextBox Price,TextBox Quantity)>> _incrementEditors;
private readonly Dictionary<WorkflowOperation,string> _incrementSignatures;
private readonly Dictionary<WorkflowOperation,(string SelectionId,Dictionary<string,RunInstrumentConvention> Values)> _loadedIncrements;
private RunInstrumentConventions? _runConventions;
private readonly Dictionary<WorkflowOperation,string> _zoneSelections;
private readonly Dictionary<WorkflowOperation,string> _savedZoneSelections;
private readonly Dictionary<WorkflowOperation,StackPanel> _zonePanels;
private readonly Dictionary<WorkflowOperation,Dictionary<string,ComboBox>> _zoneEditors;
private readonly Dictionary<WorkflowOperation,Dictionary<string,string>> _zoneMetadata;
private readonly Dictionary<WorkflowOperation,Dictionary<string,string>> _savedExchangeZones;
/// <summary>
/// Keyed by workflow operation plus two strings, so one confirmation flag is kept for each
/// combination of the three.
/// </summary>
private readonly Dictionary<(WorkflowOperation,string,string),bool> _jpxRawConfirmations;
private readonly Dictionary<(WorkflowOperation,string,string),JpxTickPeriod[]> _jpxLoadedRules;
private JpxInstrumentReferences? _jpxReferences;
private string? _jpxReferenceError;
private readonly Dictionary<WorkflowOperation,TextBox> _marketRulesEditors;
private readonly Dictionary<WorkflowOperation,ComboBox> _marketMarginSelectors;
private readonly Dictionary<WorkflowOperation,Expander> _marketRuleSections;
private readonly Dictionary<WorkflowOperation,MarketRulesEditor> _marketRulesForms;
private readonly Dictionary<WorkflowOperation,Exception> _marketRuleCompatibilityErrors;
private bool _writingMarketPolicy;
private readonly Dictionary<WorkflowOperation,CompactParameterForm> _compactParameterForms;
private readonly bool _allowOwnerDevelopmentLive;
private bool _ownerDevelopmentLive;
private readonly TextBlock _ownerDevelopmentStatus;
private readonly Dictionary<WorkflowOperation,string> _suggestionSignatures;
private readonly Dictionary<WorkflowOperation,TextBlock> _datasetDefaultNotes;
private readonly Dictionary<WorkflowOperation,Dictionary<string,string>> _automaticDatasetValues;
private long _permanentCleanupRequest;
private string? _foldDataIdentity;
private string? _automaticFoldText;
private readonly TextBlock _foldSuggestionNote;
private int _runListReadVersion;
private VerifiedRun? _shownVerifiedRun;
private ResultsRunSummary? _shownRunSummary;
/// <summary>
/// Semaphore used as a gate so that result reads can be serialised rather than run concurrently.
/// </summary>
private readonly SemaphoreSlim _resultReadGate;
private VerifiedResultCache? _resultCache;
private Expander? _resultTechnical;
private ResultDisplay? _shownDisplay;
private readonly TextBlock _resultParameterNote;
private SavedStrategyLog? _selectedResultsLog;
private string? _selectedResultsFailure;
private readonly Dictionary<WorkflowOperation,WorkflowFormControls> _workflowForms;
private StrategyParameter[]? _workflowSchema;
private CompiledStrategy? _workflowSchemaArtifact;
private string? _workflowSchemaType;
private bool _writingWorkflowJson;
private readonly Dictionary<WorkflowOperation,CheckBox> _equityCaptureChoices;
private readonly Dictionary<WorkflowOperation,CheckBox> _currentQuoteChoices;
private readonly Dictionary<WorkflowOperation,CheckBox> _mixedQuoteChoices;
private bool _waitingForWorkerClose;
private bool _ownerWindowClosed;
private bool _ownerCloseQueued;
private readonly TextBlock _preferenceStatus;
private bool _currencyUsesPreferenceDefault;
private bool _applyingPreferenceCurrency;
private CancellationTokenSource? _updateCheckCancellation;
private Button? _replaceAllButton;
private Button? _replaceCurrentButton;
private FrameworkElement? _replaceRow;
private readonly CheckBox _findCase;
private readonly CheckBox _findWord;
private readonly TextBlock _problemsHeading;
private CodeEditorChrome? _editorChrome;
private Task<StrategyValidation>? _strategyValidationTask;
private string? _savedStrategyName;
private string? _savedStrategyDescription;
private ReplayResult? _tradeHistoryResult;
private readonly TextBlock _tradeHistoryNote;
private bool _loadingTradeDetails;
private bool _trialLayoutPinned;
private readonly TabControl _resultTabs;
private readonly TextBlock _trialCoverage;
private readonly TextBlock _trialReviewNote;
private Button? _restoreRunResult;
private TrialDisplay? _inspectedTrial;
private bool _bindingTrials;
/// <summary>
/// Fully qualified name of the class declared in NewStrategySource; keep it in step with the
/// namespace and class name inside that source.
/// </summary>
public const string NewStrategyType = "UserStrategies.MyStrategy";
/// <summary>
/// File name matching the MyStrategy class in the starter source.
/// </summary>
public const string NewStrategyFileName = "MyStrategy.cs";
/// <summary>
/// Starter strategy source with overrides for start, bar open, bar close, quote, tick and stop. It
/// places no orders, and its bar-close and quote handlers return early when the Enabled parameter
/// is false.
/// </summary>
public const string NewStrategySource = "using System.Linq;\nusing WelviTor.Engine;\nusing WelviTor.Strategies;\n\nnamespace UserStrategies;\n\npublic sealed class MyStrategy : Robot\n{\n    [Parameter(\"Enabled\", Group = \"Core\", DefaultValue = true)]\n    public bool Enabled { get; set; }\n\n    public override void OnStart(ReplayContext context)\n    {\n        // Symbols contains the selected backtest or assigned live instruments.\n        // With several instruments, read Symbols.GetSymbol(name) outside callbacks.\n    }\n\n    public override void OnBarOpened(ReplayContext context, BarOpen bar)\n    {\n        // Only the opening price is known here: bar.Open.\n        // Use bar.Symbol to trade this instrument; no Symbol parameter is needed.\n    }\n\n    public override void OnBarClosed(ReplayContext context, BarClose bar)\n    {\n        if (!Enabled) return;\n        // Completed OHLCV is available here. Add your bar-based logic.\n        // Positions and PendingOrders support LINQ filtering by Symbol and Label.\n    }\n\n    public override void OnQuote(ReplayContext context, Quote quote)\n    {\n        if (!Enabled) return;\n        // Symbol.Name and Symbol.TickSize describe this callback instrument.\n        // Example: var tick = Symbol.TickSize;\n        // With an explicit exchange zone: var local = Symbol.ToLocalTime(quote.Timestamp);\n        // Symbol.TimeZone is a TimeZoneInfo; UTC event timestamps remain unchanged.\n        // Use Symbol.NormalizePrice(price, Buy) for valid limit prices.\n        // Example: SubmitMarketOrder(Buy, quote.Symbol, 1m);\n    }\n\n    public override void OnTick(ReplayContext context, MarketEvent tick)\n    {\n        // A Trade or Quote observation arrives here; bars are separate callbacks.\n        // Add your tick-based logic. This starter places no orders.\n        // Keep default routing if you later add OnTrade/OnQuote overrides.\n        base.OnTick(context, tick);\n    }\n\n    protected override void OnStop()\n    {\n        // Read final state through Context here. Stop also runs after cancellation\n        // or an error following successful startup. Order changes are not allowed.\n    }\n}";
private readonly Dictionary<WorkflowOperation,string[]> _workflowDatasetChoices;
private readonly Dictionary<WorkflowOperation,Dictionary<string,ExecutionFeedMode>> _workflowExecutionModes;
private readonly Dictionary<WorkflowOperation,TextBlock> _workflowStrategyLabels;
private readonly Dictionary<WorkflowOperation,TextBlock> _workflowReadinessLabels;
private readonly Dictionary<WorkflowOperation,TextBlock> _workflowDataLabels;
private readonly Dictionary<WorkflowOperation,Button> _workflowRunButtons;
private Button? _useEditorInBacktest;
private bool _workflowSelectionEventsAttached;
private (string AssemblySha256,string StrategyType,StrategyDataRequirement Requirement)? _workflowDataRequirement;
private readonly Dictionary<WorkflowOperation,WorkflowEdits> _workflowEdits;
private bool _automaticWorkflowChange;
private bool _refreshingWorkflowInputs;
private bool _workflowSharedEventsAttached;
private bool _workflowCatalogueDirty;
private readonly Dictionary<WorkflowOperation,Dictionary<string,TextBlock>> _workflowSummaryFields;
private readonly Dictionary<WorkflowOperation,WorkflowRunSummary> _workflowSummaries;
private readonly Dictionary<WorkflowOperation,Exception> _workflowSummaryErrors;
private readonly Dictionary<WorkflowOperation,TextBlock> _workflowSummaryReadiness;
/// <summary>
/// Maps each form control that currently fails validation to an object recorded for it; a control
/// appears at most once because it is the key.
/// </summary>
private readonly Dictionary<Control,object> _invalidWorkflowFields;

    public TextBox ActivationFileEditor { get; }
    /// <summary>
    /// The null-forgiving default only silences nullable warnings. BuildActivationPage assigns this
    /// button on its offline path alone, so it stays null until that page is built and after an
    /// online page is built in its place.
    /// </summary>
    public Button ImportActivationButton { get; private set; } = default!;
    /// <summary>
    /// Same assignment rule as ImportActivationButton: set only while the offline activation page
    /// is built.
    /// </summary>
    public Button RemoveActivationButton { get; private set; } = default!;
    public ActivationStatus? CurrentActivationStatus { get; private set; }
    /// <summary>
    /// Cleared by each of the three activation methods, but only after the service call returns, so
    /// a throwing call leaves any earlier value in place.
    /// </summary>
    public string? LastActivationError { get; private set; }

    /// <summary>
    /// Returns the whole activation page wrapped in a vertical scroller. Building it also triggers
    /// a status refresh, so it must run on the UI thread.
    /// </summary>
    private FrameworkElement BuildActivationPage()
    {
        // With an online activation mode available, the offline layout below is skipped entirely.
        // This also means the import and remove buttons are not created on this path.
        if (_activation.Online is not null)
            return BuildOnlineActivationPage();
        // status is the outer stack holding every card and note; panel is the inner stack for the
        // status card alone.
        var status = new StackPanel();
        var panel = new StackPanel();
        panel.Children.Add(Label("YOUR INSTALLATION", 10, FontWeights.SemiBold, Teal));
        _activationState.FontSize = 24;
        _activationState.FontWeight = FontWeights.SemiBold;
        _activationState.Margin = new(0, 0, 0, 8);
            AutomationProperties.SetAutomationId(_activationState, "ActivationState");
            StudioTheme.Bind(_activationState, TextBlock.ForegroundProperty, "Studio.Text");
        panel.Children.Add(_activationState);
            // Gives the four secondary lines the same wrapping, spacing and muted colour. Only the
            // detail line is wrapped for error presentation before it is added; the other three
            // are added directly.
            foreach (var text in new[] { _activationDetail, _activationIdentity, _activationFeatures, _activationPublisher })
            {
                text.TextWrapping=TextWrapping.WrapWithOverflow;
                text.Margin=new(0,0,0,10);
                StudioTheme.Bind(text, TextBlock.ForegroundProperty, "Studio.Muted");
                panel.Children.Add(
                    text==_activationDetail ? ErrorPresentation.Wrap(text,"ActivationStatus") : text);
            }
            // Automation identifiers are set after the loop. They apply to the text blocks
            // themselves, whether or not a block sits inside a wrapper.
            AutomationProperties.SetAutomationId(_activationDetail, "ActivationStatus");
            AutomationProperties.SetAutomationId(_activationIdentity, "ActivationIdentity");
            AutomationProperties.SetAutomationId(_activationFeatures, "ActivationFeatures");
            AutomationProperties.SetAutomationId(_activationPublisher, "ActivationPublisher");
        status.Children.Add(Card(panel));
        var actions = new StackPanel { Margin = new(0,16,0,0) };
        actions.Children.Add(Label("Import a signed licence",17,FontWeights.SemiBold));
        actions.Children.Add(Label("Use a .qrlicense file issued for WelviTorer Studio. A file is verified before it replaces the current licence. Cancelling the file picker changes nothing.",12,null,Muted));
        // Two columns: the first uses default star sizing and the second is auto-sized. The path
        // box takes all remaining width, and the browse button keeps its natural size.
        var file = new Grid();
        file.ColumnDefinitions.Add(new ColumnDefinition());
        file.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
        // The right margin keeps a 10-unit gap between the path box and the browse button.
        ActivationFileEditor.Margin = new(0,0,10,0);
        AutomationProperties.SetName(ActivationFileEditor,"Signed licence file path");
        file.Children.Add(ActivationFileEditor);
        // Picking a file only fills the path box; nothing is verified or imported until Verify and
        // import is clicked.
        var browse = Button("Choose file…","BrowseActivation",BrowseActivation);
        Grid.SetColumn(browse,1);
        file.Children.Add(browse);
        actions.Children.Add(file);
        var row = Row(); row.Margin=new(0,12,0,0);
        // The lambda reads ActivationFileEditor.Text when the button is clicked, not when the page
        // is built, so it picks up any path typed or chosen later. The trailing true is the only
        // such flag among these buttons.
        ImportActivationButton = Button("Verify and import","ImportActivation",()=>RunActivationAction(()=>ImportActivationFile(ActivationFileEditor.Text)),true);
        RemoveActivationButton = Button("Remove imported licence","RemoveActivation",()=>RunActivationAction(RemoveActivation));
            row.Children.Add(ImportActivationButton); row.Children.Add(RemoveActivationButton);
            row.Children.Add(Button("Refresh status","RefreshActivation",()=>RunActivationAction(RefreshActivation)));
        actions.Children.Add(row);
        status.Children.Add(Card(actions));
        var previewNote = Label("Independent preview build. Activation is separate from payments and does not enable a broker connection or arm order submission. This build does not issue licences.",12,null,Muted);
        previewNote.Margin = new(2,16,0,0);
        status.Children.Add(previewNote);
        // Owner development live controls are appended only when the window was configured to
        // allow them.
        if (_allowOwnerDevelopmentLive) status.Children.Add(BuildOwnerDevelopmentLiveControls());
        // Fills the status text blocks before the page is first shown, so the page opens with the
        // current licence state rather than empty text.
        RefreshActivation();
        return new ScrollViewer { Content=status, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    }
    /// <summary>
    /// Opens a modal file picker owned by this window, limited to .qrlicense files that must
    /// already exist.
    /// </summary>
    private void BrowseActivation()
    {
        var picker = new OpenFileDialog
        {
            Title = "Choose a signed WelviTorer Studio licence",
            Filter = "WelviTorer licence (*.qrlicense)|*.qrlicense",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, and the comparison with true means a cancelled or
        // dismissed picker leaves the path box unchanged.
        if (picker.ShowDialog(this) == true) ActivationFileEditor.Text = picker.FileName;
    }
    /// <summary>
    /// Re-reads licence status from the service and shows it; the same status object is returned to
    /// the caller.
    /// </summary>
    public ActivationStatus RefreshActivation()
    {
        // VerifyAccess throws InvalidOperationException when called from a thread other than the
        // window's dispatcher thread, so background callers must marshal onto the UI thread first.
        Dispatcher.VerifyAccess();
        // A plain refresh clears any earlier error before the new status is shown.
        LastActivationError = null;
        return ShowActivation(_activation.GetStatus());
    }
    /// <summary>
    /// Imports the licence at path through the service, then shows and returns the resulting
    /// status.
    /// </summary>
    public ActivationStatus ImportActivationFile(string path)
    {
        Dispatcher.VerifyAccess();
        // Null, empty or whitespace-only paths are rejected before the service is called. For
        // example, "   " throws here and leaves both the current licence and LastActivationError
        // untouched.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose a signed licence file first.");
        var status = _activation.ImportLicense(path);
        // Cleared only once ImportLicense has returned. If it throws, this line is skipped, and
        // the earlier error and displayed status stay as they were.
        LastActivationError = null;
        return ShowActivation(status);
    }
    /// <summary>
    /// Asks the service to remove the imported licence, then shows and returns the status it
    /// reports afterwards.
    /// </summary>
    public ActivationStatus RemoveActivation()
    {
        Dispatcher.VerifyAccess();
        // If RemoveLicense throws, the error clearing and display update below do not run.
        var status = _activation.RemoveLicense();
        LastActivationError = null;
        return ShowActivation(status);
    }
}

/*
 * Builds the Studio main window around one StudioSession. The constructor first resolves optional
 * services to defaults: activation, clock, execution profile store and provider key store. It then
 * creates the empty collections and the controls that the page builders place, applies window size
 * and preferences, and builds one page per StudioPage into _pages. After that it sets the shell as
 * Content, hooks session, editor and window lifecycle events, and shows the Dashboard. These steps
 * depend on order: fields are assigned before the builders run, because builders such as
 * BuildResultsPage place them directly. BuildResultsPage lays out a three-row page with the run
 * list, a resize divider and tabbed run details.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the Studio window around one session. A null activation service uses the production
    /// one for the session's workspace (online activation, so licensed features stay checked). The
    /// broker and live-feed factories, clock and profile store are handed to every execution tab.
    /// </summary>
    public MainWindow(
        StudioSession session,
        ActivationService? activation,
        Func<BrokerProvider, IExecutionBroker>? executionBrokerFactory,
        TimeProvider? executionClock,
        IExecutionProfileStore? executionProfileStore,
        Func<IConnectableLiveMarketFeed>? liveFeedFactory,
        bool rememberExecutionProfiles,
        bool allowOwnerDevelopmentLive,
        ProtectedSecretStore? historyProviderKeyStore)
    {
        // A null session throws before any other field is assigned.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // Without an injected service, activation is rooted at the session's workspace folder.
        _activation = activation ?? new ActivationService(session.Options.WorkspaceRoot);
        _injectedExecutionBrokerFactory = executionBrokerFactory;
        // The system clock is used unless a test or host supplies its own TimeProvider.
        _executionClock = executionClock ?? TimeProvider.System;
        _injectedLiveFeedFactory = liveFeedFactory;
        _rememberExecutionProfiles = rememberExecutionProfiles;
        // An injected store always wins. Otherwise rememberExecutionProfiles picks the protected
        // store for this workspace or an in-memory store.
        _sharedExecutionProfileStore = executionProfileStore ?? (rememberExecutionProfiles
            ? ProtectedExecutionProfileStore.ForWorkspace(session.Options.WorkspaceRoot)
            : new MemoryExecutionProfileStore());
        _allowOwnerDevelopmentLive = allowOwnerDevelopmentLive;
        // Provider keys default to the store returned by ProtectedSecretStore.ForProviderKeys.
        _historyProviderKeyStore = historyProviderKeyStore ?? ProtectedSecretStore.ForProviderKeys();
        // The bundled examples are validated automatically after startup (OnLoaded) while this
        // session has not prepared them yet; validations saved by earlier starts are reused, so
        // a later start only adopts them.
        _prepareBundledStrategiesAtStartup = session.BundledStrategies.State == "not_started";

        // Page-independent state.
        _selectedDatasetIds = new(StringComparer.Ordinal);
        _datasets = [];
        _pages = [];
        _navigation = [];
        _catalogCancellation = new();
        _importQueue = new();
        // Preview entries are keyed with ordinal comparison, so keys differing only in case are
        // distinct.
        previewCache = new(StringComparer.Ordinal);
        // Created here with a one-second interval but not started.
        _draftTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _executionWorkspaces = [];
        _executionWorkspaceButtons = [];
        _instrumentEstimates = new(StringComparer.Ordinal);
        // Created with two slots free of two, the limit that ReadInstrumentEstimateAsync waits on
        // before sampling datasets.
        _instrumentEstimateSlots = new(2, 2);
        // Created with one slot free of one.
        _resultReadGate = new(1, 1);
        _fundingNotes = [];
        _invalidWorkflowFields = [];
        // Per-form lookups for the run pages start empty and are filled as the builders below
        // create their forms.
        _currencySelections = []; _requestEditors = []; _searchMethods = []; _workflowInitialCashEditors = [];
        _instrumentEstimateTasks = []; _pipPanels = []; _pipEditors = []; _pipMetadata = []; _savedPipSizes = [];
        _incrementPanels = []; _incrementSignatures = []; _zoneSelections = []; _savedZoneSelections = [];
        _zonePanels = []; _zoneEditors = []; _zoneMetadata = []; _savedExchangeZones = [];
        _marketRulesEditors = []; _marketMarginSelectors = []; _marketRuleSections = []; _marketRulesForms = [];
        _marketRuleCompatibilityErrors = []; _compactParameterForms = []; _suggestionSignatures = [];
        _datasetDefaultNotes = []; _automaticDatasetValues = []; _workflowForms = []; _equityCaptureChoices = [];
        _currentQuoteChoices = []; _mixedQuoteChoices = []; _workflowDatasetChoices = []; _workflowExecutionModes = [];
        _workflowStrategyLabels = []; _workflowReadinessLabels = []; _workflowDataLabels = []; _workflowRunButtons = [];
        _workflowEdits = []; _workflowSummaryFields = []; _workflowSummaries = []; _workflowSummaryErrors = [];
        _workflowSummaryReadiness = []; _incrementEditors = []; _loadedIncrements = []; _jpxRawConfirmations = []; _jpxLoadedRules = [];

        // Controls that the pages place.
        _activationState = new(); _activationDetail = new(); _activationIdentity = new(); _activationFeatures = new();
        _activationPublisher = new(); _bundledStrategyStatus = new(); _pageHost = new(); _pageTitle = new();
        _pageSubtitle = new(); _status = new(); _validationState = new(); _dataCount = new(); _runCount = new();
        _dashboardValidation = new(); _selectionSummary = new(); _provenanceSummary = new();
        // Helper-built controls such as CodeBox, Entry and MakeGrid receive a fixed name string
        // each. The plain new() controls take their settings from the pages that place them.
        _provenanceJson = CodeBox("ProvenanceJson", true);
        _catalogSearch = Entry("DataFilter"); _fromUtc = Entry("FromUtc"); _throughUtc = Entry("ThroughUtc");
        // The progress bar is 4 pixels tall and stays collapsed until shown.
        _groupBy = new(); _folders = new(); _progress = new() { Height = 4, Visibility = Visibility.Collapsed };
        _cancel = new(); _find = Entry("FindText"); _replace = Entry("ReplaceText"); _findBar = new() { Orientation = Orientation.Horizontal };
        _findMessage = new(); _metrics = new(); _resultHeading = new(); _resultNote = new() { TextWrapping = TextWrapping.Wrap };
        _outcomeJson = CodeBox("OutcomeJson", true);
        _trialGrid = MakeGrid("TrialGrid"); _foldGrid = MakeGrid("FoldGrid"); _parameterGrid = MakeGrid("ParameterGrid");
        // Initial cash and commission start as editor text "100000" and "0", not as parsed
        // numbers.
        _currency = Entry("Currency"); _initialCash = Entry("InitialCash", "100000"); _commission = Entry("Commission", "0");
        _liquidity = new();
        // The draft status stays collapsed until there is something to show.
        _retentionNote = new(); _liveCompilerStatus = new(); _diagnosticFixHint = new(); _draftStatus = new() { Visibility = Visibility.Collapsed };
        // The strategy page host starts collapsed beside the general page host.
        _currentPageHost = new(); _strategyPageHost = new() { Visibility = Visibility.Collapsed };
        // The execution tab bar scrolls sideways only; vertical scrolling is disabled.
        _executionWorkspaceBar = new(); _executionWorkspaceScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _executionWorkspaceHost = new(); _executionWorkspaceNote = new() { TextWrapping = TextWrapping.Wrap };
        _ownerDevelopmentStatus = new(); _foldSuggestionNote = new(); _resultParameterNote = new() { TextWrapping = TextWrapping.Wrap };
        _preferenceStatus = new() { TextWrapping = TextWrapping.Wrap };
        _findCase = new() { Content = "Match case" }; _findWord = new() { Content = "Whole word" };
        _problemsHeading = new(); _tradeHistoryNote = new() { TextWrapping = TextWrapping.Wrap };
        _resultTabs = new(); _trialCoverage = new() { TextWrapping = TextWrapping.Wrap, Margin = new(12, 8, 12, 4) };
        _trialReviewNote = new() { TextWrapping = TextWrapping.Wrap, Margin = new(12, 0, 12, 8) };
        ThemeSelector = new();
        PrepareBundledStrategiesButton = new() { Content = "Prepare bundled strategies" };
        StrategyTypeSelector = new();
        // Combining daily files is checked by default.
        ConsolidateDailyDatasets = new() { Content = "Combine daily files", IsChecked = true };
        SourceEditor = new("StrategySource");
        // The strategy type editor starts with the NewStrategyType text.
        StrategyTypeEditor = Entry("StrategyType", NewStrategyType);
        StrategyNameEditor = Entry("StrategyName");
        StrategyDescriptionEditor = Entry("StrategyDescription");
        DataGrid = MakeGrid("DatasetGrid"); DiagnosticsGrid = MakeGrid("DiagnosticsGrid"); OutcomesGrid = MakeGrid("OutcomesGrid");
        PositionsGrid = MakeGrid("PositionsGrid"); OrdersGrid = MakeGrid("OrdersGrid");
        DataFolders = new();
        ResultsEquityChart = new();
        ResultParametersGrid = MakeGrid("ResultParametersGrid");
        // A 6-pixel splitter that resizes rows. BuildResultsPage puts it in the Auto row between
        // the run list and the details.
        ResultsDivider = new() { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows };
        DeleteResultMenuItem = new() { Header = "Delete selected run(s)…" };
        SaveOptimizationResultsMenuItem = new() { Header = "Save optimization results as CSV…" };
        ActivationFileEditor = Entry("ActivationFile");
        ResultsLogSelector = new();
        ResultsLogText = CodeBox("ResultsLogText", true);

        // The window opens centered at 1440 by 900 and cannot be shrunk below 1024 by 680.
        Title = "WelviTorer Studio";
        Width = 1440;
        Height = 900;
        MinWidth = 1024;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Preferences, appearance, initial funding and the results list are initialized before any
        // page is built.
        InitializePreferences();
        InitializeAppearance();
        InitializeInitialFunding();
        ConfigureResultsList();

        // Backtest, Optimize and Research share BuildRunPage and differ only in the
        // WorkflowOperation passed.
        _pages[StudioPage.Dashboard] = BuildDashboard();
        _pages[StudioPage.Data] = BuildDataPage();
        _pages[StudioPage.Strategies] = BuildStrategiesPage();
        _pages[StudioPage.Backtest] = BuildRunPage(WorkflowOperation.Backtest);
        _pages[StudioPage.Optimize] = BuildRunPage(WorkflowOperation.Optimize);
        _pages[StudioPage.Research] = BuildRunPage(WorkflowOperation.Research);
        _pages[StudioPage.Results] = BuildResultsPage();
        _pages[StudioPage.Execution] = BuildExecutionPage();
        _pages[StudioPage.Settings] = BuildSettingsPage();
        _pages[StudioPage.Activation] = BuildActivationPage();
        // The shell becomes the window content only after all ten pages exist in _pages.
        Content = BuildShell();

        // Data lifecycle and editor recovery and warm-up are set up after the shell is in place.
        InitializeDataLifecycle();
        InitializeEditorRecovery();
        InitializeEditorWarmup();
        SourceEditor.TextChanged += OnEditorTextChanged;
        // A change of display preferences relabels result times.
        DisplayPreferencesChanged += _ => RefreshResultTimeLabels();
        _session.Changed += OnSessionChanged;
        Loaded += OnLoaded;
        // The three Closing handlers run in subscription order: OnClosing first, then closing
        // charts, then closing execution.
        Closing += OnClosing;
        Closing += CloseChartsBeforeOwner;
        Closing += CloseExecutionBeforeOwner;
        Closed += OnClosed;
        // The Dashboard is the first page shown.
        Navigate(StudioPage.Dashboard);
    }

    /// <summary>
    /// Get-only properties, each set once in the constructor to an Entry control.
    /// </summary>
    public TextBox StrategyNameEditor { get; }
    public TextBox StrategyDescriptionEditor { get; }

    /// <summary>
    /// The Results page: the saved-run list above, the selected run's details below in tabs whose
    /// order BuildTrialReview relies on (0 equity, 6 trade history).
    /// </summary>
    private FrameworkElement BuildResultsPage()
    {
        // The list row takes 1 star, the divider its natural height and the details 2 stars.
        // UpdateResultPageSpacing swaps these to 2 and 1 while no run is shown.
        var page = Rows(new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(2, GridUnitType.Star));
        var list = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star));
        var actions = Row();
        // The Refresh button reloads the saved runs through RefreshRunsAsync.
        actions.Children.Add(AsyncButton("Refresh", "RefreshResults", () => RefreshRunsAsync()));
        At(list, actions, 0);
        At(list, OutcomesGrid, 1);
        At(page, list, 0);
        At(page, ResultsDivider, 1);
        // Heading, note and metric cards take their natural heights, and the tab control fills the
        // remaining star row.
        var details = Rows(GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        _resultHeading.FontSize = 18;
        _resultHeading.FontWeight = FontWeights.SemiBold;
        // Text colors are bound to theme resources rather than set once, so they follow a theme
        // change.
        StudioTheme.Bind(_resultHeading, TextBlock.ForegroundProperty, "Studio.Text");
        StudioTheme.Bind(_resultNote, TextBlock.ForegroundProperty, "Studio.Muted");
        At(details, _resultHeading, 0);
        At(details, _resultNote, 1);
        At(details, _metrics, 2);
        var parameters = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star));
        At(parameters, _resultParameterNote, 0);
        At(parameters, ResultParametersGrid, 1);
        var trades = Rows(GridLength.Auto, new GridLength(1, GridUnitType.Star));
        At(trades, _tradeHistoryNote, 0);
        At(trades, _tradeHistoryGrid, 1);
        _resultTechnical = new Expander { Header = "Technical outcome (bounded JSON preview)", Content = _outcomeJson };
        // The JSON preview is reloaded through UiAsync every time the expander opens.
        _resultTechnical.Expanded += async (_, _) => await UiAsync(LoadOutcomePreviewAsync);
        // Tabs are added in this array's order, so their indices follow it: Search is 4, Folds 5,
        // Strategy log 7 and Technical 8.
        foreach (var (header, content) in new (string, UIElement)[]
        {
            ("Equity & drawdown", ResultsEquityChart), ("Positions", PositionsGrid), ("Pending orders", OrdersGrid),
            ("Parameters", parameters), ("Search", BuildTrialReview()), ("Folds", _foldGrid), ("Trade history", trades),
            ("Strategy log", BuildResultsLog()), ("Technical", _resultTechnical)
        })
            _resultTabs.Items.Add(new TabItem { Header = header, Content = content });
        // Only a SavedStrategyLog selection is taken. A cleared selection or another item type
        // leaves the previously shown log in place.
        ResultsLogSelector.SelectionChanged += (_, _) =>
        {
            if (ResultsLogSelector.SelectedItem is SavedStrategyLog log) { _selectedResultsLog = log; ShowSelectedResultsLog(); }
        };
        // The tabs go in the star row, so they take all of the details height left by the heading,
        // note and metrics.
        At(details, _resultTabs, 3);
        At(page, details, 2);
        return page;
    }
}

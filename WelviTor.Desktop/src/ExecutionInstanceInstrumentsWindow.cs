/*
 * A WPF dialog that edits which catalogue instruments one strategy draft uses and stages additions
 * to and removals from the shared account instrument catalogue, then commits them through the
 * workspace. The constructor snapshots the draft's symbols, the catalogue and the peer selections
 * as Original* baselines, builds the layout and wires the mouse, keyboard and button handlers.
 * Selection edits go through SelectCatalogueInstrument, Toggle and SetSelectedSymbols into the
 * selectedSymbols set, and each edit ends in RefreshState, which derives button states, labels and
 * the summary from that set, the catalogue and workspace permissions. Staged changes live only in
 * this window until ApplyAsync hands the window to the workspace, and AcceptCommittedSelection
 * resets the baselines to a committed state. The busy, closed and applyTask fields gate the
 * asynchronous find, apply and reconcile operations so they cannot overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>Compact, resizable editor for one strategy's broker instrument selections.</summary>
public sealed class ExecutionInstanceInstrumentsWindow : Window
{
    readonly ExecutionWorkspace workspace;
    /// <summary>
    /// Working copy of the account catalogue; added and removed contracts exist only here until an
    /// apply succeeds.
    /// </summary>
    readonly List<ExecutionInstrument> catalogue;
    /// <summary>
    /// Current selection, compared with Ordinal. Several methods replace this set with a new
    /// instance instead of editing it, so no other code should keep a reference to it.
    /// </summary>
    HashSet<string> selectedSymbols;
    internal ExecutionWorkspace.StrategyInstanceDraft OriginDraft { get; }
    internal ExecutionDiscoveryContext OriginContext { get; }
    internal string OriginAccountIdentity { get; }
    internal ExecutionSession? OriginSession { get; }
    internal ExecutionConnection? OriginConnection { get; private set; }
    /// <summary>
    /// These baselines are captured in the constructor and reset by AcceptCommittedSelection; the
    /// current state is compared against them to decide what changed.
    /// </summary>
    internal string OriginalCatalogueJson { get; private set; }
    internal string OriginalSourceKey { get; private set; }
    internal string OriginalParametersJson { get; private set; }
    internal HashSet<string> OriginalSymbols { get; private set; }
    internal string OriginalPeerSelections { get; private set; }
    public string InstanceId => OriginDraft.Id;
    public string CatalogueNoticeText => catalogueNotice.Text;
    /// <summary>
    /// Holds one checkbox per catalogue entry, rebuilt by RebuildChoices whenever the catalogue or
    /// the whole selection changes.
    /// </summary>
    public WrapPanel InstrumentChoicesPanel { get; } = new();
    public DataGrid CatalogueGrid { get; } = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };
    public Button FindButton { get; } = new() { Content = "Find instrument" };
    public Button UseSelectedInstrumentButton { get; } = new() { Content = "Use only selected contract" };
    public Button RemoveButton { get; } = new() { Content = "Remove from account catalogue" };
    public Button ApplyButton { get; } = new() { Content = "Save selection" };
    public Button CancelButton { get; } = new() { Content = "Cancel" };
    public Button ReconcileButton { get; } = new() { Content = "Retry reconciliation", Visibility = Visibility.Collapsed };
    /// <summary>
    /// Returns an array copy, so callers cannot change the live selection through it.
    /// </summary>
    public IReadOnlyCollection<string> SelectedSymbols => selectedSymbols.ToArray();
    public IReadOnlyList<ExecutionInstrument> Catalogue => catalogue.AsReadOnly();
    public string StatusText => status.Text;
    public string SelectionSummaryText => summary.Text;
    public string? LastErrorCode { get; private set; }
    /// <summary>
    /// Most recent asynchronous operation started from this window; RequestCloseAsync waits on it
    /// before closing.
    /// </summary>
    public Task? OperationTask { get; private set; }
    public bool IsBusy => busy;
    internal bool IsClosed => closed;
    /// <summary>
    /// Compares the JSON of the working catalogue with the baseline, so list order counts: removing
    /// contract B from [A, B] and adding it back through Find gives the same list and reports no
    /// change, but adding it back between removals in a different order would.
    /// </summary>
    internal bool CatalogueChanged =>
        System.Text.Json.JsonSerializer.Serialize(catalogue) != System.Text.Json.JsonSerializer.Serialize(OriginalCatalogue);
    /// <summary>
    /// True only when nothing is selected, nothing was selected originally and the catalogue is as
    /// loaded; ApplyCoreAsync refuses this case and RefreshState disables the apply button for it.
    /// </summary>
    bool EmptyUnchangedSelection => selectedSymbols.Count == 0 && OriginalSymbols.Count == 0 && !CatalogueChanged;
    internal ExecutionInstrument[] OriginalCatalogue { get; private set; }
    bool closed;
    bool busy;
    /// <summary>
    /// The in-flight apply; ApplyAsync returns it while it runs, so repeated clicks share one
    /// commit.
    /// </summary>
    Task<bool>? applyTask;
    /// <summary>
    /// A left press on a row is remembered with its position and capture ownership; it counts as a
    /// click only if it is released over the same row without moving past the system drag distance.
    /// </summary>
    ExecutionInstrument? pressedCatalogueInstrument;
    Point cataloguePressPosition;
    bool ownsCatalogueCapture;
    /// <summary>
    /// Selection as it was before a mouse click staged a single contract; RemoveSelectedInstrument
    /// restores it when that same contract is then removed.
    /// </summary>
    HashSet<string>? selectionBeforeMouseActivation;
    string? mouseActivatedSymbol;
    readonly TextBlock heading = new(), summary = new() { TextWrapping = TextWrapping.Wrap },
        catalogueNotice = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) },
        status = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Expects the catalogue array and its JSON to describe the same account catalogue. The draft's
    /// symbols, the catalogue and the peer selections are copied into baselines before any UI is
    /// built.
    /// </summary>
    internal ExecutionInstanceInstrumentsWindow(ExecutionWorkspace workspace, ExecutionWorkspace.StrategyInstanceDraft draft,
        ExecutionDiscoveryContext context, string accountIdentity, ExecutionSession? session,
        ExecutionInstrument[] instruments, string catalogueJson)
    {
        this.workspace = workspace; OriginDraft = draft; OriginContext = context; OriginAccountIdentity = accountIdentity;
        OriginSession = session; OriginConnection = session?.Snapshot.Connection; OriginalCatalogueJson = catalogueJson;
        OriginalSourceKey = draft.SourceKey; OriginalParametersJson = draft.ParametersJson;
        // Two separate sets, so editing the working selection never changes the baseline.
        OriginalSymbols = new(draft.Symbols, StringComparer.Ordinal);
        selectedSymbols = new(OriginalSymbols, StringComparer.Ordinal);
        // ToArray and ToList give independent copies, so staging changes in the working list
        // leaves the baseline array untouched.
        OriginalCatalogue = instruments.ToArray();
        catalogue = instruments.ToList();
        OriginalPeerSelections = workspace.ExecutionPeerInstrumentSelections(draft.Id);
        Owner = workspace.OwnerWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var area = SystemParameters.WorkArea;
        // Clamps the preferred size to the work area; on a 1024 by 700 work area the window opens
        // at 1024 by 700 with a minimum of 720 by 520.
        Width = Math.Min(1060, area.Width); Height = Math.Min(760, area.Height);
        MinWidth = Math.Min(720, area.Width);
        MinHeight = Math.Min(520, area.Height);
        StudioTheme.Install(this, workspace.CurrentTheme);

        IntegrationControls.Identify(this, "ExecutionInstanceInstruments");
        var root = new Grid { Margin = new Thickness(20) };
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var panel = new StackPanel();
        panel.Children.Add(heading);
        heading.FontSize = 23; heading.FontWeight = FontWeights.SemiBold; heading.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(Text("Click a catalogue row to use only that contract for this strategy. Double-click a row to select it and Save or Apply immediately. For several instruments, tick their checkboxes below, then Save or Apply."));
        panel.Children.Add(Text("Instruments for this strategy", 15, FontWeights.SemiBold));
        panel.Children.Add(InstrumentChoicesPanel);
        summary.Margin = new Thickness(0, 6, 0, 16); IntegrationControls.Identify(summary, "ExecutionInstanceInstrumentsSummary");
        panel.Children.Add(summary);
        panel.Children.Add(Text("Account instrument catalogue", 15, FontWeights.SemiBold));
        panel.Children.Add(Text("Keep contracts here for reuse. Quotes are requested for the combined applied strategy selections, plus instruments needed for open positions, working orders or unresolved order requests. Unused catalogue contracts are not quoted. On Lightspeed, another stopped strategy can add contracts while peers run. Existing running mappings and quote selections stay unchanged.", 11));
        IntegrationControls.Identify(catalogueNotice, "ExecutionInstanceCatalogueNotice");
        panel.Children.Add(catalogueNotice);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        Identify(FindButton, "ExecutionInstanceFindInstrument");
        Identify(RemoveButton, "ExecutionInstanceRemoveInstrument");
        Identify(UseSelectedInstrumentButton, "ExecutionInstanceUseSelectedInstrument");
        actions.Children.Add(FindButton); actions.Children.Add(UseSelectedInstrumentButton); actions.Children.Add(RemoveButton); panel.Children.Add(actions);
        // Each column binds to an ExecutionInstrument property by name; the star widths share the
        // free space in proportion, for example 1.2 against 0.8.
        foreach (var (header, binding, width) in new[] { ("Strategy symbol","Symbol",1.2), ("Broker symbol","BrokerSymbol",1.2), ("Product","AssetType",1.3),
                                                        ("Broker ID","BrokerInstrumentId",1.0), ("Currency","Currency",.8), ("Exchange","Exchange",1.0),
                                                        ("Expiry","ContractExpiry",1.0), ("Base tick size","PriceTickSize",1.0) })
        {
            CatalogueGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), MinWidth = 75,
                Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
        }
        IntegrationControls.Identify(CatalogueGrid, "ExecutionInstanceInstrumentCatalogue");
        panel.Children.Add(CatalogueGrid);
        CatalogueGrid.Height = 220;
        CatalogueGrid.RowHeight = 33;
        CatalogueGrid.ColumnHeaderHeight = 36;
        if (OriginContext.Provider == BrokerProvider.Lightspeed)
            panel.Children.Add(Text("Automatic US stock order grid: 0.01 USD at or above 1 USD; 0.0001 USD below 1 USD. Source: US equity pricing rules, not a Lightspeed contract lookup. Symbol.TickSize reads the base tick; Symbol.NormalizePrice applies price bands. Explicit special grids in older catalogues are retained.", 11));
        panel.Children.Add(Text("Mouse: click one contract to stage it; double-click a contract to select only it and save. Keyboard: highlight a row, then press Space or choose Use only selected contract, followed by Save or Apply. Arrow keys only move the highlight.", 11));
        panel.Children.Add(Text("Applying changed instruments or quote selections requires reconciliation again before trading. Existing positions, orders and retained execution journal entries can prevent removing a catalogue contract; they do not prevent keeping it here unused.", 11));
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        IntegrationControls.Identify(status, "ExecutionInstanceInstrumentsStatus");
        footer.Children.Add(ErrorPresentation.Wrap(status, "ExecutionInstanceInstrumentsStatus"));
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        Identify(ApplyButton, "ExecutionInstanceApplyInstruments"); Identify(CancelButton, "ExecutionInstanceCancelInstruments");
        Identify(ReconcileButton, "ExecutionInstanceReconcile");
        StudioTheme.Primary(ApplyButton);
        buttons.Children.Add(ApplyButton); buttons.Children.Add(ReconcileButton); buttons.Children.Add(CancelButton); footer.Children.Add(buttons);
        Grid.SetRow(footer, 1); root.Children.Add(footer); Content = root;
        // Storing the task lets RequestCloseAsync wait for the finder to finish before closing.
        FindButton.Click += (_, _) => OperationTask = FindAsync();
        // Synchronous failures from these buttons are shown in the status line instead of
        // propagating out of the click handler.
        UseSelectedInstrumentButton.Click += (_, _) => { try { UseSelectedInstrument(); } catch (Exception error) { ShowError(error); } };
        RemoveButton.Click += (_, _) => { try { RemoveSelectedInstrument(); } catch (Exception error) { ShowError(error); } };
        ApplyButton.Click += (_, _) => OperationTask = ApplyAsync();
        ReconcileButton.Click += (_, _) => OperationTask = RetryReconciliationAsync();
        CancelButton.Click += (_, _) => Close();
        // The Use-only and Remove buttons depend on the highlighted row, so their state is
        // refreshed on every highlight change.
        CatalogueGrid.SelectionChanged += (_, _) => RefreshState();
        CatalogueGrid.PreviewMouseDoubleClick += (_, args) =>
        {
            // Double-clicks on buttons, text boxes, selectors, range controls or hyperlinks inside
            // a row are ignored here.
            if (args.ChangedButton != MouseButton.Left || args.OriginalSource is not DependencyObject source ||
                CatalogueActivationInstrument(source) is not { } activated) return;
            // Marks the event handled and drops any pending press, so the second click's mouse-up
            // cannot stage the contract again.
            args.Handled = true; CancelCataloguePress();
            // While an apply is already running the double-click is consumed but does nothing;
            // otherwise it stages only this contract and starts the same apply as the Save button.
            if (!busy && !closed && applyTask is not { IsCompleted: false })
                try { SelectCatalogueInstrument(activated, mouseActivation: true); OperationTask = ApplyAsync(); }
                catch (Exception error) { ShowError(error); }
        };
        CatalogueGrid.PreviewMouseDown += (_, args) =>
        {
            CancelCataloguePress();
            if (busy || closed || applyTask is { IsCompleted: false })
            {
                // A modeless mouse capture can outlive the awaited instrument request.
                // Swallow stale clicks so they cannot stage the next deliberate selection.
                args.Handled = true;
                return;
            }
            if (args.ChangedButton != MouseButton.Left || args.OriginalSource is not DependencyObject source) return;
            // Only presses on a row whose item is an ExecutionInstrument start tracking.
            if (ItemsControl.ContainerFromElement(CatalogueGrid, source) is not DataGridRow row || row.Item is not ExecutionInstrument instrument) return;
            // Tracking starts only if no element already holds the mouse and the grid actually
            // receives capture; otherwise the matching mouse-up finds no press and stages nothing.
            if (Mouse.Captured is not null || !Mouse.Capture(CatalogueGrid, CaptureMode.Element) || Mouse.Captured != CatalogueGrid) return;
            ownsCatalogueCapture = true;
            pressedCatalogueInstrument = instrument;
            cataloguePressPosition = args.GetPosition(CatalogueGrid);
        };
        CatalogueGrid.PreviewMouseMove += (_, args) =>
        {
            // Moving past the system drag distance, for example while drag-scrolling, turns the
            // press into a non-click.
            if (pressedCatalogueInstrument is not null && CataloguePointerMoved(args.GetPosition(CatalogueGrid)))
                CancelCataloguePress();
        };
        CatalogueGrid.MouseLeave += (_, _) => CancelCataloguePress();
        // Capture can be reported lost while the grid still holds it, so the press is cancelled
        // only when the grid no longer has capture.
        CatalogueGrid.LostMouseCapture += (_, _) => { if (Mouse.Captured != CatalogueGrid) CancelCataloguePress(); };
        // Switching away from the window abandons any half-finished click.
        Deactivated += (_, _) => CancelCataloguePress();
        CatalogueGrid.PreviewMouseUp += (_, args) =>
        {
            var instrument = pressedCatalogueInstrument;
            try
            {
                // A valid click needs a left release, a remembered press, capture still owned by
                // the grid and no movement past the drag distance.
                if (args.ChangedButton != MouseButton.Left || instrument is null || !ownsCatalogueCapture ||
                    Mouse.Captured != CatalogueGrid || CataloguePointerMoved(args.GetPosition(CatalogueGrid))) return;
                // The release must land on the same row item that was pressed; releasing over
                // another row stages nothing.
                if (args.OriginalSource is DependencyObject source &&
                    ItemsControl.ContainerFromElement(CatalogueGrid, source) is DataGridRow row &&
                    row.Item is ExecutionInstrument current && instrument == current)
                        SelectCatalogueInstrument(current, mouseActivation: true);
            }
            catch (Exception error) { ShowError(error); }
            finally { CancelCataloguePress(); }
        };
        CatalogueGrid.PreviewKeyDown += (_, args) =>
        {
            // Only Space is taken over; arrow keys keep moving the highlight without staging
            // anything.
            if (args.Key != Key.Space) return;
            args.Handled = true;
            try { UseSelectedInstrument(); } catch (Exception error) { ShowError(error); }
        };
        Closing += (_, args) =>
        {
            // Closing is refused while an operation runs or the workspace instrument finder is
            // open, and the reason is shown in the status line.
            if (busy || workspace.IsInstrumentFinderOpen) { args.Cancel = true; status.Text = "Finish or cancel the pending instrument operation before closing."; }
        };
        // Setting closed turns RefreshState into a no-op, and the handlers are removed so the
        // closed window stops receiving theme and tab-name updates.
        Closed += (_, _) => { closed = true; CancelCataloguePress(); workspace.ThemeChanged -= ThemeChanged; workspace.TabNameChanged -= RefreshIdentity; };
        workspace.ThemeChanged += ThemeChanged; workspace.TabNameChanged += RefreshIdentity;
        RefreshIdentity();
        // RebuildRows fills the grid and the checkboxes and ends in RefreshState, so the first
        // state is computed from the copied baselines.
        RebuildRows();
    }

    static TextBlock Text(string text, double size = 12, FontWeight? weight = null) => new()
    { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// The tooltip is set to the button's initial caption; RefreshState later replaces some
    /// tooltips with lock reasons.
    /// </summary>
    static void Identify(Button button, string id) { IntegrationControls.Identify(button, id); button.Margin = new Thickness(0, 0, 8, 0); button.ToolTip = button.Content; }
    void ThemeChanged(StudioThemeMode mode) => StudioTheme.Apply(this, mode);
    void RefreshIdentity()
    {
        Title = workspace.TabName + " · " + OriginDraft.Name + " · Instruments — WelviTorer Studio";
        heading.Text = OriginDraft.Name + " · Instruments";
    }
    void ShowError(Exception error)
    {
        // Exceptions that are not ExecutionException are reported under the InstrumentMapping
        // code.
        LastErrorCode = error is ExecutionException executionError ? executionError.Code : "InstrumentMapping";
        ErrorPresentation.Show(status, error, ErrorContext.Execution);
    }

    void RebuildRows()
    {
        // Keeps the highlight by symbol across the rebuild; when the highlighted contract was
        // removed, nothing stays highlighted.
        var previous = CatalogueGrid.SelectedItem as ExecutionInstrument;
        // A fresh array is assigned so the grid rebinds to the current catalogue contents.
        CatalogueGrid.ItemsSource = catalogue.ToArray();
        CatalogueGrid.SelectedItem = catalogue.FirstOrDefault(x => x.Symbol == previous?.Symbol);
        RebuildChoices();
    }
    void RebuildChoices()
    {
        InstrumentChoicesPanel.Children.Clear();
        if (catalogue.Count == 0) InstrumentChoicesPanel.Children.Add(Text("Choose Find instrument to add a verified contract."));
        foreach (var instrument in catalogue)
        {
            // IsChecked is set in the initializer before the Checked and Unchecked handlers are
            // attached, so building a checkbox does not call Toggle.
            var check = new CheckBox { Content = instrument.Symbol + " · " + instrument.AssetType, IsChecked = selectedSymbols.Contains(instrument.Symbol), Margin = new Thickness(0, 5, 20, 10) };
            IntegrationControls.Identify(check, "ExecutionInstanceDialogInstrument" + instrument.Symbol);
            check.Checked += (_, _) => Toggle(instrument.Symbol, true); check.Unchecked += (_, _) => Toggle(instrument.Symbol, false);
            InstrumentChoicesPanel.Children.Add(check);
        }
        RefreshState();
    }
    /// <summary>
    /// Walks from the clicked element up to its row and returns null if the path passes through an
    /// interactive control, so only clicks on plain cell content activate the row.
    /// </summary>
    ExecutionInstrument? CatalogueActivationInstrument(DependencyObject source)
    {
        if (ItemsControl.ContainerFromElement(CatalogueGrid, source) is not DataGridRow row ||
            row.Item is not ExecutionInstrument instrument) return null;
        for (var node = source; node is not null && node != row;)
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase or
                System.Windows.Controls.Primitives.Selector or System.Windows.Controls.Primitives.RangeBase or Hyperlink) return null;
            // Uses the visual parent for Visual elements and the logical parent otherwise, because
            // content elements such as Hyperlink are not Visuals.
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return instrument;
    }
    void CancelCataloguePress()
    {
        pressedCatalogueInstrument = null;
        // Capture is released only if this code took it and the grid still holds it, so capture
        // belonging to another element is never released here.
        var canReleaseCapture = ownsCatalogueCapture && Mouse.Captured == CatalogueGrid;
        // The flag is cleared before releasing because ReleaseMouseCapture raises
        // LostMouseCapture, which calls this method again; by then it finds nothing left to
        // release.
        ownsCatalogueCapture = false;
        if (canReleaseCapture) CatalogueGrid.ReleaseMouseCapture();
    }
    /// <summary>
    /// For example, if the system drag distance is 4 pixels, a release 5 pixels to the right of the
    /// press is not a click.
    /// </summary>
    bool CataloguePointerMoved(Point current) =>
        Math.Abs(current.X - cataloguePressPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
        Math.Abs(current.Y - cataloguePressPosition.Y) > SystemParameters.MinimumVerticalDragDistance;
    public void UseSelectedInstrument()
    {
        // The exception reaches the caller's catch, which shows it in the status line.
        if (CatalogueGrid.SelectedItem is not ExecutionInstrument selected)
            throw new ExecutionException("InstrumentMapping", "Highlight a catalogue row, then choose Use only selected contract.");
        SelectCatalogueInstrument(selected);
    }
    void SelectCatalogueInstrument(ExecutionInstrument instrument, bool mouseActivation = false)
    {
        workspace.EnsureExecutionInstanceInstrumentOrigin(this);
        // Rejects instruments that are not in the working catalogue by symbol, even though they
        // came from the grid.
        if (catalogue.All(x => x.Symbol != instrument.Symbol)) throw new ExecutionException("InstrumentMapping", "Choose a contract from this account catalogue.");
        if (mouseActivation)
        {
            // The earlier selection is recorded only when this click changes it; with {A, B}
            // selected, a click on C records {A, B} and a second click on C keeps {A, B} rather
            // than recording {C}.
            if (mouseActivatedSymbol != instrument.Symbol || selectedSymbols.Count != 1 || !selectedSymbols.Contains(instrument.Symbol))
            {
                selectionBeforeMouseActivation = new(selectedSymbols, StringComparer.Ordinal); mouseActivatedSymbol = instrument.Symbol;
            }
        }
        else ClearMouseActivationSelection();
        // The checkboxes are rebuilt only when the selection actually changes to this single
        // symbol.
        if (selectedSymbols.Count != 1 || !selectedSymbols.Contains(instrument.Symbol))
        {
            selectedSymbols = new(StringComparer.Ordinal) { instrument.Symbol };
            RebuildChoices();
        }
        LastErrorCode = null;
        status.Text = "Only " + instrument.Symbol + " selected for " + OriginDraft.Name + ". Use the checkboxes for multiple instruments, then Save or Apply.";
        RefreshState();
    }
    void ClearMouseActivationSelection() { selectionBeforeMouseActivation = null; mouseActivatedSymbol = null; }
    /// <summary>
    /// Called from checkbox handlers; edits the live set in place and drops any recorded mouse
    /// snapshot.
    /// </summary>
    void Toggle(string symbol, bool selected)
    {
        try
        {
            workspace.EnsureExecutionInstanceInstrumentOrigin(this);
            ClearMouseActivationSelection();
            if (selected) selectedSymbols.Add(symbol); else selectedSymbols.Remove(symbol);
            LastErrorCode = null; status.Text = ""; RefreshState();
        }
        catch (Exception error) { RebuildRows(); ShowError(error); }
    }
    public void SetSelectedSymbols(IEnumerable<string> symbols)
    {
        workspace.EnsureExecutionInstanceInstrumentOrigin(this);
        // Keep the attached Ordinal comparer's exact strings so acceptance still receives
        // the user's catalogue casing. This is not automatic broker symbol normalization.
        var requested = symbols.ToHashSet(StringComparer.Ordinal);
        // All or nothing: one unknown symbol rejects the whole request and leaves the selection as
        // it was. Duplicate requested symbols collapse into one.
        if (requested.Any(symbol => catalogue.All(x => x.Symbol != symbol))) throw new ExecutionException("InstrumentMapping", "Choose instruments from this account's catalogue.");
        ClearMouseActivationSelection();
        selectedSymbols = requested;
        LastErrorCode = null;
        status.Text = "";
        RebuildRows();
    }
    internal void StageResolvedInstrument(ExecutionDiscoveryContext context, ExecutionInstrument instrument)
    {
        // permitFinder allows this call while the instrument finder, which supplies the
        // instrument, is still open.
        workspace.EnsureExecutionInstanceInstrumentOrigin(this, permitFinder: true);
        // A resolver may return the canonical price policy. Apply the same spacing
        // validation and normalization as the manual catalogue editor before staging.
        instrument = LightspeedStockPriceRules.RestoreCatalogue(context.Provider, context.Currency, [instrument])[0];
        // Checks the context only after normalizing; the dialog must still belong to the same
        // strategy and account the search started from.
        if (context != OriginContext || !workspace.MatchesExecutionDiscoveryContext(context)) throw new ExecutionException("InstrumentDiscovery", "The originating strategy or account changed. Close this dialog and find the contract again.");
        // The catalogue holds at most 32 contracts; with 32 already present the 33rd is refused.
        if (catalogue.Count >= 32) throw new ExecutionException("InstrumentMapping", "This account already contains 32 instruments. Remove an unused contract before adding another.");
        // Strategy symbols must be unique, and one broker contract, matched by broker ID and
        // product type, may appear only once.
        if (catalogue.Any(x => x.Symbol == instrument.Symbol)) throw new ExecutionException("InstrumentMapping", "This strategy symbol already exists in the catalogue. Select its existing checkbox or choose a unique alias.");
        if (catalogue.Any(x => x.BrokerInstrumentId == instrument.BrokerInstrumentId && x.AssetType == instrument.AssetType))
            throw new ExecutionException("InstrumentMapping", "This exact broker contract is already in the catalogue. Select its existing strategy symbol.");
        // Validate against the exact account connection this window can eventually be accepted by.
        ExecutionProtocol.ValidateConnection(new ExecutionConnection(context.Provider, context.Environment, context.AccountKey, context.ClientKey, context.Currency, [.. catalogue, instrument]));
        ClearMouseActivationSelection();
        // Only after every check has passed are the catalogue and selection changed, so a refused
        // instrument leaves the dialog unchanged.
        catalogue.Add(instrument); selectedSymbols.Add(instrument.Symbol); LastErrorCode = null;
        status.Text = instrument.Symbol + " added to this dialog and selected for " + OriginDraft.Name + ". Save or Apply instruments to keep it.";
        RebuildRows(); CatalogueGrid.SelectedItem = instrument;
    }
    internal void AcceptCommittedSelection(ExecutionConnection connection, string catalogueJson)
    {
        // Re-baselines to the working state, so CatalogueChanged is false and the draft's current
        // symbols become the new original selection.
        OriginConnection = connection; OriginalCatalogueJson = catalogueJson; OriginalCatalogue = catalogue.ToArray();
        OriginalSourceKey = OriginDraft.SourceKey; OriginalParametersJson = OriginDraft.ParametersJson;
        OriginalSymbols = new(OriginDraft.Symbols, StringComparer.Ordinal);
        OriginalPeerSelections = workspace.ExecutionPeerInstrumentSelections(InstanceId);
    }
    public void RemoveSelectedInstrument()
    {
        workspace.EnsureExecutionInstanceInstrumentOrigin(this);
        if (CatalogueGrid.SelectedItem is not ExecutionInstrument instrument) return;
        // If the contract being removed was just staged by a mouse click, the selection from
        // before that click is restored, keeping only symbols still in the catalogue: {A, B},
        // click C gives {C}, and removing C brings back {A, B}.
        if (mouseActivatedSymbol == instrument.Symbol && selectionBeforeMouseActivation is not null)
        {
            selectedSymbols = selectionBeforeMouseActivation.Where(symbol => catalogue.Any(x => x.Symbol == symbol)).ToHashSet(StringComparer.Ordinal);
            ClearMouseActivationSelection(); RebuildChoices();
        }
        else ClearMouseActivationSelection();
        // The restore above happens before this check, so it stays in effect even when the removal
        // is then refused.
        if (!workspace.CanEditInstanceInstrumentCatalogue(this) || workspace.CurrentExecutionSnapshot?.StrategyRunning == true)
            throw new ExecutionException("InstrumentMapping", workspace.ExecutionInstrumentCatalogueLockReason);
        // The workspace refuses removal of a symbol another strategy instance still uses.
        workspace.EnsureExecutionInstrumentNotUsedByOtherInstance(this, instrument.Symbol);
        // The removal is staged only in this dialog; status tells the user it becomes real on save
        // or apply.
        catalogue.RemoveAll(x => x.Symbol == instrument.Symbol); selectedSymbols.Remove(instrument.Symbol);
        LastErrorCode = null; status.Text = instrument.Symbol + " will be removed only when these changes are saved or applied."; RebuildRows();
    }
    async Task FindAsync()
    {
        // Waits for the finder to close; any contract it resolves arrives through
        // StageResolvedInstrument.
        try { workspace.EnsureExecutionInstanceInstrumentOrigin(this); await workspace.OpenExecutionInstrumentFinderAsync();
            // A lookup error recorded by the workspace is surfaced only while this window is still
            // open.
            if (!closed && workspace.LastExecutionErrorCode is { } lookupError) { LastErrorCode = lookupError; status.Text = "Instrument lookup needs attention. Review the account settings and the lookup message before trying again."; } }
        catch (Exception error) { ShowError(error); }
        finally { RefreshState(); }
    }
    public Task<bool> ApplyAsync()
    {
        // Check the active gate before the awaited save checks it again.
        if (applyTask is { IsCompleted: false }) return applyTask;
        OperationTask = applyTask = ApplyCoreAsync();
        return applyTask;
    }
    /// <summary>
    /// Returns true only after the workspace applies the changes and the window has closed; every
    /// failure path returns false and leaves the window open.
    /// </summary>
    async Task<bool> ApplyCoreAsync()
    {
        if (busy || closed) return false;
    try { workspace.EnsureExecutionInstanceInstrumentOrigin(this);
            // With nothing selected, nothing originally selected and no catalogue change there is
            // nothing to save, so the user is told how to pick a contract.
            if (EmptyUnchangedSelection)
                throw new ExecutionException("InstrumentMapping", "No instruments are selected for this strategy. Click a catalogue row, tick its checkbox, or use Find instrument. Then Save or Apply the selection.");
            busy = true; RefreshState();
            // A refused apply keeps the window open and shows the workspace's error code and text.
            if (!await workspace.ApplyExecutionInstanceInstrumentsAsync(this)) { LastErrorCode = workspace.LastExecutionErrorCode ?? "InstrumentMapping"; status.Text = workspace.ExecutionInstanceInstrumentErrorText; return false; }
            LastErrorCode = null;
            // busy is cleared before Close because the Closing handler refuses to close while
            // busy.
            busy = false;
            Close();
            return true;
        }
        catch (Exception error) { ShowError(error); return false; }
        finally { busy = false; RefreshState(); }
    }
    async Task RetryReconciliationAsync()
    {
        if (busy || closed) return;
        try { workspace.EnsureExecutionInstanceInstrumentOrigin(this); busy = true; RefreshState();
            var reconciled = await workspace.ReconcileExecutionInstanceInstrumentsAsync(this);
            // On failure the workspace's error code is shown; on success the previous error is
            // cleared.
            LastErrorCode = reconciled ? null : workspace.LastExecutionErrorCode;
            status.Text = reconciled ? "Account reconciled. Review and apply your instrument selection." : workspace.ExecutionInstanceInstrumentErrorText; }
        catch (Exception error) { ShowError(error); }
        finally { busy = false; RefreshState(); }
    }
    // Lets a late programmatic close yield to the same asynchronous commit that the
    // user's Save/Apply action uses. No separately queued Close can overtake it.
    internal async Task RequestCloseAsync()
    {
        // Waits for the operation that is running when the request arrives, then closes only if
        // the window is still open.
        var pending = OperationTask;
        if (pending is { IsCompleted: false }) await pending;
        if (!closed) Close();
    }
    internal void RefreshState()
    {
        // After the window has closed there are no controls left to update.
        if (closed) return;
        // Selection edits need no operation running and workspace permission; catalogue edits also
        // need catalogue permission.
        var editable = !busy && workspace.CanEditInstanceInstrumentSelection(this);
        var catalogueEditable = editable && workspace.CanEditInstanceInstrumentCatalogue(this);
        var catalogueApply = workspace.InstanceInstrumentCatalogueNeedsApply(this);
        // The reconcile button is shown only while the execution snapshot is Connected and is
        // enabled only when the workspace allows reconciliation.
        ReconcileButton.Visibility = workspace.CurrentExecutionSnapshot?.State == ExecutionState.Connected ? Visibility.Visible : Visibility.Collapsed; ReconcileButton.IsEnabled = !busy && workspace.CanReconcileInstanceInstrumentCatalogue();
        ReconcileButton.ToolTip = "Account reconciliation finishes the in-memory repair. Saving or Applying instruments is separate and always asks for confirmation.";
        FindButton.Content = OriginContext.Provider == BrokerProvider.Lightspeed ? "Add stock instrument" : "Find instrument";
        FindButton.IsEnabled = catalogueEditable; FindButton.ToolTip = catalogueEditable ? "Find another contract for this account." : workspace.ExecutionInstrumentCatalogueLockReason;
        // Enabled only when using the highlighted row would change the selection: with {A}
        // selected and A highlighted it is off; highlighting B, or having {A, B} selected, turns
        // it on.
        UseSelectedInstrumentButton.IsEnabled = editable && CatalogueGrid.SelectedItem is ExecutionInstrument selectedInstrument && ((selectedSymbols.Count != 1) || !selectedSymbols.Contains(selectedInstrument.Symbol));
        UseSelectedInstrumentButton.ToolTip = "Replace this strategy selection with only the highlighted contract. Use the checkboxes for multiple instruments. Save or Apply commits it.";
        RemoveButton.IsEnabled = catalogueEditable && workspace.CurrentExecutionSnapshot?.StrategyRunning != true && CatalogueGrid.SelectedItem is ExecutionInstrument;
        RemoveButton.ToolTip = !catalogueEditable ? workspace.ExecutionInstrumentCatalogueLockReason :
            CatalogueGrid.SelectedItem == null ? "Select a catalogue row to remove it." : "Stage removal of this contract from the shared account catalogue.";
        // Lists every catalogue contract whose product type is not FxSpot, for the Saxo Simulation
        // notice below.
        var retainedForeignInstruments = catalogue.Where(x => x.AssetType != "FxSpot").Select(x => x.Symbol).ToArray();
        catalogueNotice.Visibility = OriginContext.Provider == BrokerProvider.Saxo && OriginContext.Environment == BrokerEnvironment.Simulation && retainedForeignInstruments.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        catalogueNotice.Text = catalogueNotice.Visibility == System.Windows.Visibility.Visible ? "Saxo Simulation uses FX Spot in this picker. Retained non-FX contracts: " + string.Join(", ", retainedForeignInstruments) +
            ". These can stay in the catalogue without quote requests when no strategy selects them and no open position, working order or unresolved request needs their prices. Apply the intended FX selections; Studio reconciles the account automatically." : "";
        foreach (var check in InstrumentChoicesPanel.Children.OfType<CheckBox>()) check.IsEnabled = editable;
        // True when the selection was non-empty and has been cleared entirely.
        bool allRemoved = selectedSymbols.Count == 0 && OriginalSymbols.Count > 0;
        bool unchangedEmptySelection = EmptyUnchangedSelection;
        // Labels follow the pending change: clearing everything with account changes pending reads
        // Apply cleared selection, a staged catalogue edit reads Save instruments, and a pure
        // selection change reads Save selection.
        ApplyButton.Content = allRemoved ? (catalogueApply ? "Apply cleared selection" : "Clear selection") :
            (catalogueApply ? "Apply instruments" : (CatalogueChanged ? "Save instruments" : "Save selection"));
        // Catalogue changes, staged or pending on the account, also need catalogue permission
        // before the button is enabled.
        ApplyButton.IsEnabled = editable && !unchangedEmptySelection && (!(CatalogueChanged || catalogueApply) || catalogueEditable);
        ApplyButton.ToolTip = unchangedEmptySelection ? "Choose a contract for this strategy before saving. Click its catalogue row or tick its checkbox."
            : (CatalogueChanged || catalogueApply) && !catalogueEditable ? workspace.ExecutionInstrumentCatalogueLockReason
            : allRemoved ? "Explicitly remove all instrument selections from this strategy. The reusable catalogue is retained."
            : "Save the shown strategy selections and explicitly apply any account changes.";
        CancelButton.IsEnabled = !busy && !workspace.IsInstrumentFinderOpen;
        // Symbols are listed in Ordinal order, so uppercase letters sort before lowercase: {"es",
        // "NQ"} shows as NQ, es.
        summary.Text = selectedSymbols.Count + " selected for " + OriginDraft.Name + (selectedSymbols.Count == 0 ? "" : ": " + string.Join(", ", selectedSymbols.Order(StringComparer.Ordinal))) +
            " · " + catalogue.Count + " contracts in this account catalogue. " + (unchangedEmptySelection ? "Choose a contract by clicking its catalogue row, ticking its checkbox, or using Find instrument."
            : allRemoved ? "This will clear this strategy's selected instruments. Other strategy selections and unused catalogue contracts remain."
            : catalogueApply ? "Pending account changes: Apply instruments, account reconciliation follows automatically." : CatalogueChanged ? "Catalogue changes are staged in this dialog. Save instruments to keep them." : "Saving changes only this strategy's selection.") + (catalogueEditable ? "" : " " + workspace.ExecutionInstrumentCatalogueLockReason);
    }
}

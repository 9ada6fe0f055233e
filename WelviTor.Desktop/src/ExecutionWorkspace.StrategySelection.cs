/*
 * Builds the manual order form and turns its controls into an unsent order, applies a newly chosen
 * strategy version to a strategy-instance draft, and builds the strategy instances grid with
 * inline renaming. Reselection checks the instrument catalogue text and the other drafts'
 * instrument selections twice: once before queuing the work and again inside the queued action.
 * When the new version cannot keep the old setup, that action may narrow the account's live quote
 * scope before the draft changes. Failures inside the queued action are recorded and rethrown to
 * the caller with their original stack. Renaming uses a generation counter so that a deferred row
 * commit only finishes the latest edit.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Threading;
using WelviTor.Charting;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Strategies;
using WelviTor.Studio;

namespace WelviTor.Desktop;

// Broker connection and trading controls, isolated from research workflows.
public sealed partial class ExecutionWorkspace : UserControl
{
    private StackPanel BuildExecutionOrderForm()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("Review this account, instrument, side and quantity. Broker rules apply to this order.", 11, null, Muted));
        _manualOrderSide.ItemsSource = Enum.GetValues<OrderSide>();
        _manualOrderSide.SelectedItem = OrderSide.Buy;
        _manualOrderType.ItemsSource = Enum.GetValues<OrderType>();
        _manualOrderType.SelectedItem = OrderType.Market;
        // Time in force offers only these two values, not every enum member.
        _manualOrderTimeInForce.ItemsSource = new[] { TimeInForce.Day, TimeInForce.Gtc };
        _manualOrderTimeInForce.SelectedItem = TimeInForce.Day;
        var fields = new WrapPanel();
        // Each entry pairs a visible label with its control and a stable automation key. Entries
        // are laid out in this order inside a wrapping panel.
        foreach (var (label, control, automationKey) in new (string Label, Control Control, string Key)[]{
            ("Instrument",_manualOrderSymbol,"ExecutionManualSymbol"),
            ("Side",_manualOrderSide,"ExecutionManualSide"), ("Order type",_manualOrderType,"ExecutionManualType"),
            ("Quantity",_manualOrderQuantity,"ExecutionManualQuantity"),("Limit price · limit orders",_manualOrderLimit,"ExecutionManualLimit"),
            ("Stop price · stop orders",_manualOrderStop,"ExecutionManualStop"),("Time in force",_manualOrderTimeInForce,"ExecutionManualTimeInForce"),
            ("Expiry UTC · Day orders only",_manualOrderExpiry,"ExecutionManualExpiry")})
        {
            IntegrationControls.Identify(control, automationKey);
            var field = Field(label, control);field.Margin = new(0,0,12,12);fields.Children.Add(field);
        }
        panel.Children.Add(fields);
        _manualOrderType.SelectionChanged += (_,_) => UpdateExecutionOrderFields();
        _manualOrderSymbol.SelectionChanged += (_,_) => UpdateManualExecutionVolumeDefault();
        _manualOrderTimeInForce.SelectionChanged += (_,_) => UpdateExecutionOrderFields();
        UpdateExecutionOrderFields();
        return panel;
    }
    // Converts editable controls into one typed order without sending it.
    private ExecutionOrder ReadExecutionOrderForm()
    {
        // Blank text yields null instead of a parse error. Any other text must parse as a decimal.
        static decimal? Optional(TextBox editor) => string.IsNullOrWhiteSpace(editor.Text) ? null : WorkflowForms.ParseDecimal(editor.Text);
        // A missing instrument throws. The casts with ! rely on the defaults set in the builder.
        // Limit, stop and expiry are read only while their editors are enabled, so text left in a
        // disabled editor is dropped. For example, a disabled limit box holding "10" still gives a
        // null limit.
        return new ExecutionOrder(_manualOrderSymbol.SelectedItem as string ?? throw new ArgumentException("Choose a mapped instrument."),
            (OrderSide)_manualOrderSide.SelectedItem!, WorkflowForms.ParseDecimal(_manualOrderQuantity.Text),
            (OrderType)_manualOrderType.SelectedItem!, _manualOrderLimit.IsEnabled ? Optional(_manualOrderLimit) : null,
            _manualOrderStop.IsEnabled ? Optional(_manualOrderStop) : null, (TimeInForce)_manualOrderTimeInForce.SelectedItem!,
            _manualOrderExpiry.IsEnabled && !string.IsNullOrWhiteSpace(_manualOrderExpiry.Text) ? WorkflowForms.ParseUtc(_manualOrderExpiry.Text) : null);
    }
    private async Task ApplyExecutionStrategySelectionAsync(StrategyPopupOrigin origin, ExecutionStrategySource selected, string catalogue, string peers, CancellationToken cancellation)
    {
        // Confirms the popup origin is still valid before any state is read.
        DemandStrategyPopupOrigin(origin);
        var current = _session.GetExecutionStrategies();
        // Looks the key up again in the current list, so a version removed since the chooser
        // opened is refused.
        var source = current.SingleOrDefault(x => x.Key == selected.Key)
                     ?? throw new ArgumentException("This validated version is no longer available. Refresh and select a current version.");
        var draft = origin.Draft;
        var previous = current.SingleOrDefault(x => x.Key == draft.SourceKey);
        var entries = new StrategyLibraryStore(_session.Options.WorkspaceRoot).List().Entries;
        // Setup is kept only when there was a previous source, it has the same strategy type, and
        // both execution names match after trimming, ignoring case. For example, "Trend " and
        // "trend" keep the setup.
        bool preserveSetup = previous is not null && previous.StrategyType == source.StrategyType &&
            string.Equals(StrategyLibraryStore.ExecutionName(previous, entries).Trim(),
                StrategyLibraryStore.ExecutionName(source, entries).Trim(), StringComparison.OrdinalIgnoreCase);
        DemandStrategyReselectionInputs(origin, catalogue, peers, preserveSetup);
        bool sourceChanged = draft.SourceKey != source.Key;
        // Three cases. A kept setup with a new key merges the saved values into the new schema. A
        // replaced setup gets the new version's defaults. An unchanged key keeps the draft JSON as
        // it is. A merge failure throws here, before anything is queued.
        string parameters = preserveSetup && sourceChanged ? UpdatedStrategyParameters(source, draft.ParametersJson)
            : sourceChanged ? JsonSerializer.Serialize(ExecutionParameterDefaults(source), Json) : draft.ParametersJson;
        string parameterName = sourceChanged && !preserveSetup ? "Default values" : draft.ParameterSetName;
        // The closure records these two values so the caller can tell a failure apart from a body
        // that never committed.
        Exception? failure = null;
        bool committed = false;
        ExecutionTask = RunExecutionActionAsync(async () => {
            try {
                cancellation.ThrowIfCancellationRequested();
                // Checks again inside the action, because the origin or the selections may have
                // changed while it was queued.
                DemandStrategyPopupOrigin(origin, true);
                DemandStrategyReselectionInputs(origin, catalogue, peers, preserveSetup);
                bool scopeChanged = false;
                // Only a replaced setup clears the draft's instruments, so only then may its live
                // quotes need retiring.
                if (!preserveSetup) {
                    var snapshot = _execution?.Snapshot;
                    var connection = snapshot?.Connection;
                    if (connection is not null && snapshot!.State != ExecutionState.Disconnected &&
                        HasAppliedStrategyInstruments(connection, origin.Symbols) && CanRetireReselectedStrategyQuotes) {
                        // Computes the quote symbols the account would need if this draft
                        // contributed none.
                        string[] quoteOnly = SelectedExecutionQuoteSymbols(draft.Id, Array.Empty<string>());
                        // Reconfigures only when removing this draft's symbols actually changes
                        // the applied quote scope.
                        scopeChanged = !ExecutionConnectionIdentity.SameQuoteScope(connection,
                            connection with { QuoteSymbols = quoteOnly });
                        if (scopeChanged) {
                            await _execution!.ConfigureInstrumentsAsync(connection.Instruments, quoteOnly, cancellation);
                            var changed = _execution.Snapshot;
                            // After reconfiguring, the account must be reconciled, on an
                            // equivalent connection, with exactly the reduced scope. Otherwise the
                            // action throws before the draft is modified.
                            if (changed.State != ExecutionState.Reconciled || changed.Connection is null ||
                                !ExecutionConnectionIdentity.Equivalent(connection, changed.Connection) ||
                                !ExecutionConnectionIdentity.SameQuoteScope(changed.Connection, connection with { QuoteSymbols = quoteOnly }))
                                throw new ArgumentException("The account did not confirm the cleared instrument selection. Review the account before reselecting this strategy.");
                        }
                    }
                }
                // Checks again after the awaits above, since other selections may have changed
                // while reconfiguration ran.
                DemandStrategyPopupOrigin(origin, true);
                if (ExecutionInstrumentsEditor.Text != catalogue || ExecutionPeerInstrumentSelections(draft.Id) != peers)
                    throw new ArgumentException("Another instrument selection changed while this choice was applying. Reopen the strategy row and review the account.");
                bool previousLoading = _loadingExecutionInstance;
                // Raises the loading flag for the refresh and restores its earlier value in
                // finally, even if the refresh throws.
                _loadingExecutionInstance = true;
                try { RefreshExecutionStrategies(); } finally { _loadingExecutionInstance = previousLoading; }
                draft.SourceKey = source.Key;
                draft.SourceName = $"{source.LogicalName} · {source.StrategyType}";
                draft.ParametersJson = parameters;
                draft.ParameterSetName = parameterName;
                // A replaced setup starts with an empty, ordinal-compared instrument set.
                if (!preserveSetup) draft.Symbols = new(StringComparer.Ordinal);
                // Every reselection marks the draft as untrusted again.
                draft.Trusted = false;
                SynchronizeStrategyDraftControls(draft);
                RefreshExecutionInstrumentChoices();
                RefreshExecutionInstanceRows();
                PersistExecutionSetup();
                // Marks the choice as applied once it is persisted, so a later failure while
                // restarting the feed is still rethrown but the draft change stands.
                committed = true;
                // The live feed is rebuilt only when the quote scope was narrowed above.
                if (scopeChanged) {
                    ResetLiveFeedHistory();
                    await AttachSelectedLiveMarketSourceAsync();
                    await ReconcileExecutionCoreAsync();
                    _executionTimer.Start();
                }
            }
            catch (Exception failed) { failure = failed; throw; }
        }, false);
        await ExecutionTask;
        // ExceptionDispatchInfo rethrows with the original stack trace instead of a new one.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // No recorded failure and no commit means the body never completed its work, which is
        // reported as a busy account.
        if (!committed)
            throw new ArgumentException("The account became busy before this strategy choice could be applied. Review the row and try again.");
    }
    // Returns the completed parameter set, including values added by a
    // revised schema, or refuses the update without writes.
    private static string UpdatedStrategyParameters(ExecutionStrategySource source, string savedJson)
    {
        // Starts from the new version's defaults and overlays saved values only for names in the
        // new schema. Saved names the schema dropped are discarded. For example, saved {a:1,
        // old:2} with schema {a, b} gives {a:1, b:default}.
        try {
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(savedJson, Json)
                        ?? throw new ArgumentException("The saved parameter set is missing.");
            var values = ExecutionParameterDefaults(source);
            foreach (var parameter in source.ParameterSchema)
                if (saved.TryGetValue(parameter.Name, out string? value)) values[parameter.Name] = value;
            // The merged set is validated before it is serialized, so an invalid combination
            // returns nothing.
            ExecutionParameterSetCodec.ValidateValues(source, values);
            return JsonSerializer.Serialize(values, Json);
        } catch (Exception failure) when (failure is ArgumentException or JsonException) {
            throw new ArgumentException(
                "The saved parameters are incompatible with this version. The instance is unchanged. Review its saved values in Parameters before applying the update. " + failure.Message);
        }
    }
    private void DemandStrategyReselectionInputs(StrategyPopupOrigin origin, string catalogue, string peers, bool preserveSetup)
    {
        // Refuses the reselection if the catalogue text or the other drafts' selections differ
        // from the values captured when the chooser opened.
        if (ExecutionInstrumentsEditor.Text != catalogue || ExecutionPeerInstrumentSelections(origin.Draft.Id) != peers)
            throw new ArgumentException("The account catalogue or another strategy's instruments changed while this chooser was open. Cancel and reopen this row.");
        if (!preserveSetup) {
            var snapshot = _execution?.Snapshot;
            var connection = snapshot?.Connection;
            // For a replaced setup on a live account, staged instrument edits block reselection
            // when the applied quote scope differs from this draft's quote-free selection.
            // Otherwise the reconfiguration would also apply other strategies' staged changes.
            if (connection is not null && snapshot!.State != ExecutionState.Disconnected && HasAppliedStrategyInstruments(connection, origin.Symbols)
                && CanRetireReselectedStrategyQuotes && HasPendingExecutionInstrumentChanges
                && !ExecutionProtocol.AppliedQuoteSymbols(connection).SequenceEqual(SelectedExecutionQuoteSymbols(origin.Draft.Id, Array.Empty<string>()), StringComparer.Ordinal))
                throw new ArgumentException("Apply the pending instrument changes before reselecting this strategy. This choice will not apply another strategy's staged selections.");
        }
    }
    /// <summary>
    /// True only when instruments can be configured, no strategy is running, and no instance is
    /// recovering its feed, updating or stopping.
    /// </summary>
    bool CanRetireReselectedStrategyQuotes => _execution is { CanConfigureInstruments: true, Snapshot.StrategyRunning: false } session && !session.Snapshot.StrategyInstances.Any(x => x.IsRecoveringFeed || x.IsUpdating || x.IsStopping);
    /// <summary>
    /// True when any given symbol is among the connection's applied quote symbols, compared
    /// ordinally.
    /// </summary>
    static bool HasAppliedStrategyInstruments(ExecutionConnection connection, IEnumerable<string> symbols)
        => ExecutionProtocol.AppliedQuoteSymbols(connection).Intersect(symbols, StringComparer.Ordinal).Any();
    public ExecutionStrategyPickerWindow? CurrentExecutionStrategyPicker { get; private set; }
    public ExecutionParametersWindow? CurrentExecutionParametersWindow { get; private set; }
    /// <summary>
    /// Only the Name column edits in place. The other columns open separate windows through action
    /// columns.
    /// </summary>
    void BuildExecutionStrategyTable()
    {
        var grid = ExecutionStrategyInstancesGrid;
        grid.IsReadOnly = false;
        grid.CanUserReorderColumns = false;
        // First column is the identity editor; the rest call bounded editors
        // so a long parameter list cannot fill the table as the strategy row.
        var name = new DataGridTextColumn { Header = "Name", Binding = new Binding(nameof(StrategyInstanceDraft.Name))
            { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit }, Width = new(1, DataGridLengthUnitType.Star), MinWidth = 125 };
        var nameCell = new Style(typeof(DataGridCell), grid.TryFindResource(typeof(DataGridCell)) as Style);
        // A single left click on a name cell that is not editing starts the rename. The click is
        // consumed only when BeginExecutionStrategyNameEdit accepts it.
        nameCell.Setters.Add(new EventSetter(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((sender,args) => {
                if (sender is DataGridCell cell && ReferenceEquals(cell.Column,name) &&
                    cell.DataContext is StrategyInstanceDraft draft && !cell.IsEditing &&
                    BeginExecutionStrategyNameEdit(draft.Id)) args.Handled = true;
            })));
        name.CellStyle = nameCell;
        var nameEditor = new Style(typeof(TextBox), grid.TryFindResource(typeof(TextBox)) as Style);
        nameEditor.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,VerticalAlignment.Center));
        nameEditor.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0)));
        nameEditor.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,0,8,0)));
        nameEditor.Setters.Add(new Setter(TextBox.MaxLengthProperty,80));
        nameEditor.Setters.Add(new EventSetter(UIElement.PreviewKeyDownEvent,new KeyEventHandler((sender,args) => {
            // Enter commits only the cell and Escape cancels it. Both are consumed so the grid
            // does not also act on the key.
            if (args.Key == Key.Enter) { grid.CommitEdit(DataGridEditingUnit.Cell, true); args.Handled = true; }
            else if (args.Key == Key.Escape) { grid.CancelEdit(DataGridEditingUnit.Cell); args.Handled = true; }
        })));
        name.EditingElementStyle = nameEditor;
        var nameElement = new Style(typeof(TextBlock));
        nameElement.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center));
        nameElement.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(8,0,8,0)));
        nameElement.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,"Click to rename this strategy instance. Enter saves; Escape cancels."));
        name.ElementStyle = nameElement;
        grid.Columns.Add(name);
        // Startup diagnostics arrive as draft updates. Exposing them as a
        // cell tooltip also reveals their complete text when it wraps below.
        var stateElement = new Style(typeof(TextBlock));
        // The full state hint appears as the tooltip of the State cell.
        stateElement.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,new Binding(nameof(StrategyInstanceDraft.StateHint))));
        grid.Columns.Add(new DataGridTextColumn { Header="State",IsReadOnly=true,Binding=new Binding(nameof(StrategyInstanceDraft.State)),Width=115,MinWidth=95,ElementStyle=stateElement});
        grid.Columns.Add(ExecutionStrategyActionColumn("Strategy", nameof(StrategyInstanceDraft.StrategyCellText), "ExecutionStrategyChoose", 2.4,
            id => OpenExecutionStrategyPicker(id), "Choose a validated strategy"));
        grid.Columns.Add(ExecutionStrategyActionColumn("Instruments", nameof(StrategyInstanceDraft.InstrumentsCellText), "ExecutionStrategyInstruments", 1.5,
            OpenExecutionInstanceInstruments, "Find and select instruments"));
        grid.Columns.Add(ExecutionStrategyActionColumn("Parameters", nameof(StrategyInstanceDraft.ParameterSetName), "ExecutionStrategyParameters", 1.3,
            id => OpenExecutionParametersWindow(id), "Load or edit a parameter set"));
        // Editing is allowed only for the Name column, on a stopped instance, while the workspace
        // is open. Each accepted edit advances the generation.
        grid.BeginningEdit += (_,args) => {
            if (ReferenceEquals(args.Column,name) && args.Row.Item is StrategyInstanceDraft draft &&
                !IsExecutionInstanceRunning(draft.Id) && !_executionClosed) {
                _executionNameEditing = true;
                _executionNameEditGeneration++;
            }
            else args.Cancel = true;
        };
        grid.PreparingCellForEdit += (_,args) => {
            // Focuses the editor and selects its text so typing replaces the name.
            if (args.EditingElement is TextBox editor) { editor.Focus(); editor.SelectAll(); }
        };
        grid.CellEditEnding += (_,args) => {
            // Only Name cell edits are handled. Edits to other columns end normally.
            if (!ReferenceEquals(args.Column,name)) return;
            if (args.EditAction == DataGridEditAction.Commit && args.EditingElement is TextBox editor &&
                args.Row.Item is StrategyInstanceDraft draft) {
                try {
                    RenameExecutionStrategyInstance(draft.Id, editor.Text);
                    // Shows the name as the draft stored it after renaming, which may differ from
                    // the typed text.
                    editor.Text = draft.Name;
                    StudioTheme.SetIsInvalid(editor,false);
                } catch (Exception failure) {
                    // A rejected name keeps the editor open and marked invalid, and the error is
                    // shown in the instance hint.
                    args.Cancel = true;
                    StudioTheme.SetIsInvalid(editor,true);
                    ErrorPresentation.Show(_executionInstanceHint,failure,ErrorContext.Execution,"Strategy name");
                    return;
                }
            }
            // Finishes the row commit later at background priority. If another edit began in the
            // meantime, the generation no longer matches and the stale callback does nothing.
            int generation = _executionNameEditGeneration;
            Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(() => {
                if (generation != _executionNameEditGeneration) return;
                // Spinner and row updates can land after cancellation; never
                // let a finished stage pass abort the next rename commit.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                _executionNameEditing = false;
                RefreshExecutionInstanceRows();UpdateExecutionPresentation();
            }));
        };
    }
}

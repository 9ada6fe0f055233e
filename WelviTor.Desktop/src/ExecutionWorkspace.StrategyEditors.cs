/*
 * Builds the strategy-row action cells of the execution grid and runs the editors that change a
 * row's strategy, name, parameters and symbol. Row buttons route clicks through
 * OnExecutionInstanceRowClick to the column's action. The picker and parameter windows each open
 * only after RequireEditableStrategyDraft and DemandStrategyEditorAvailable pass. Each window
 * captures a StrategyPopupOrigin snapshot when it opens, and DemandStrategyPopupOrigin checks that
 * snapshot again before a change is committed. A successful edit updates the draft, resyncs the
 * selected-row controls, refreshes the rows and presentation, and then persists the setup.
 * StrategySetupIssue and HasAppliedExecutionInstruments decide whether a row is ready, using
 * instrument fingerprints recorded by MarkExecutionInstrumentsApplied.
 */
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Media;
using WelviTor.Activation;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Strategies;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Builds a read-only star-width column whose cells are borderless buttons wrapping an
    /// ellipsis-trimmed TextBlock bound to property. The prefix chooses the tooltip, whether
    /// invalid styling applies, whether double-click and keys reuse an open picker, and the
    /// automation id. Sorting uses the same property path.
    /// </summary>
    private DataGridTemplateColumn ExecutionStrategyActionColumn(string title, string property, string prefix, double width, Action<string> action, string hint)
    {
        FrameworkElementFactory text = new(typeof(Button));
        text.SetValue(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        text.SetValue(FrameworkElement.MinHeightProperty, 0d);
        // Bases the style on the implicit Button style found from the owner window, so only border
        // and background are overridden; if no style is found the base is null.
        Style cellButtonStyle = new(typeof(Button), OwnerWindow.TryFindResource(typeof(Button)) as Style);
        cellButtonStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cellButtonStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        // Choose cells show StrategyCellHint and Instruments cells show StateHint; any other cell
        // shows the bound value prefixed by hint, so hint "Parameters" with value "Default" gives
        // "Parameters: Default".
        cellButtonStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, prefix == "ExecutionStrategyChoose" ? new Binding("StrategyCellHint") : prefix == "ExecutionStrategyInstruments" ? new Binding("StateHint") : new Binding(property) { StringFormat = hint + ": {0}" }));
        // Only the parameters column reacts to ParametersNeedReview: it sets the theme's invalid
        // flag and, through the trigger, uses the invalid brushes, a 1-pixel border and
        // ParameterReviewMessage as the tooltip.
        if (prefix == "ExecutionStrategyParameters")
        {
            text.SetBinding(StudioTheme.IsInvalidProperty, new Binding("ParametersNeedReview"));
            DataTrigger invalid = new() { Binding = new Binding("ParametersNeedReview"), Value = true };
            invalid.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Studio.InvalidBackground")));
            invalid.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Studio.InvalidText")));
            invalid.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Studio.InvalidBorder")));
            invalid.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            invalid.Setters.Add(new Setter(ToolTipProperty, new Binding("ParameterReviewMessage")));
            cellButtonStyle.Triggers.Add(invalid);
        }
        text.SetValue(FrameworkElement.StyleProperty, cellButtonStyle);
        text.SetValue(Control.PaddingProperty, new Thickness(8, 4, 8, 4));
        // Binding IsEnabled to the row's CanEdit stops clicks on rows that may not be edited.
        text.SetBinding(IsEnabledProperty, new Binding("CanEdit"));
        // For example, prefix "ExecutionStrategyParameters" and row Id "a1" give the automation id
        // "ExecutionStrategyParametersa1".
        text.SetBinding(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = prefix + "{0}" });
        FrameworkElementFactory body = new(typeof(TextBlock));
        body.SetBinding(TextBlock.TextProperty, new Binding(property));
        body.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        body.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        text.AppendChild(body);
        bool chooseOnDouble = prefix is "ExecutionStrategyChoose" or "ExecutionStrategyInstruments";
        // The click acts on the row this button belongs to (ExecutionWorkspaceInstanceRowActions.cs).
        text.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, _) => OnExecutionInstanceRowClick(sender, action, false)));
        if (chooseOnDouble)
        {
            // While a picker is visible, a double-click on a Choose or Instruments cell brings
            // that window forward and marks the event handled.
            text.AddHandler(Control.PreviewMouseDoubleClickEvent, new MouseButtonEventHandler((_, eventArgs) =>
            {
                if (CurrentExecutionStrategyPicker is { IsVisible: true } editor)
                {
                    editor.Activate();
                    eventArgs.Handled = true;
                }
            }));
            text.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, eventArgs) =>
            {
                // Enter, Return or Space also activates the visible picker; the key is marked
                // handled so the button does not process it.
                if ((eventArgs.Key == Key.Return || eventArgs.Key == Key.Enter || eventArgs.Key == Key.Space) && CurrentExecutionStrategyPicker is { IsVisible: true } editor)
                {
                    editor.Activate();
                    eventArgs.Handled = true;
                }
            }));
        }
        // With zero padding and stretched content, the button fills the whole cell, so any point
        // in the cell is clickable.
        Style cellStyle = new(typeof(DataGridCell), OwnerWindow.TryFindResource(typeof(DataGridCell)) as Style);
        cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        cellStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Stretch));
        return new() { Header = title, IsReadOnly = true, MinWidth = 135, CellStyle = cellStyle, Width = new DataGridLength(width, DataGridLengthUnitType.Star), CellTemplate = new DataTemplate { VisualTree = text }, SortMemberPath = property };
    }
    /// <summary>
    /// Returns false without changing anything when the row is missing or running, the tab is
    /// closed, or the grid is disabled. Otherwise it selects the row, scrolls to it, puts the
    /// current cell in the first column and returns the result of BeginEdit.
    /// </summary>
    public bool BeginExecutionStrategyNameEdit(string id)
    {
        StrategyInstanceDraft? draft = _executionInstances.SingleOrDefault(x => x.Id == id);
        if (draft is null || IsExecutionInstanceRunning(id) || _executionClosed || !ExecutionStrategyInstancesGrid.IsEnabled) return false;
        SelectExecutionStrategyInstance(id);
        ExecutionStrategyInstancesGrid.ScrollIntoView(draft);
        ExecutionStrategyInstancesGrid.CurrentCell = new(draft, ExecutionStrategyInstancesGrid.Columns[0]);
        return ExecutionStrategyInstancesGrid.BeginEdit();
    }

    /// <summary>
    /// Throws ArgumentException through RequireEditableStrategyDraft when the row cannot be edited.
    /// </summary>
    public void RenameExecutionStrategyInstance(string id, string name)
    {
        StrategyInstanceDraft draft = RequireEditableStrategyDraft(id);
        string trimmed = name.Trim();
        // Length is measured after trimming, but control characters are checked on the raw input,
        // so a trailing newline is rejected. For example, "  Alpha " is stored as "Alpha", while
        // 81 visible characters are rejected.
        if (trimmed.Length < 1 || trimmed.Length > 80 || name.Any(char.IsControl))
            throw new ArgumentException("Enter a strategy name with 1 to 80 characters on one line.");
        draft.Name = trimmed;
        // Writes the editor text while _loadingExecutionInstance is set; the finally clears the
        // flag even if the assignment throws.
        if (draft == _selectedExecutionInstance) { _loadingExecutionInstance = true; try { ExecutionStrategyNameEditor.Text = trimmed; } finally { _loadingExecutionInstance = false; } }
        // While an inline name edit is active, row refresh and presentation are skipped; the setup
        // is still persisted.
        if (!_executionNameEditing) { RefreshExecutionInstanceRows(); UpdateExecutionPresentation(); }
        PersistExecutionSetup();
    }

    /// <summary>
    /// Checks run in a fixed order: closed tab, missing row, then running row. SingleOrDefault
    /// throws InvalidOperationException if two rows share an id.
    /// </summary>
    private StrategyInstanceDraft RequireEditableStrategyDraft(string id)
    {
        if (_executionClosed) throw new ArgumentException("This account tab has closed. Open a current strategy row.");
        StrategyInstanceDraft draft = _executionInstances.SingleOrDefault(x => x.Id == id) ?? throw new ArgumentException("This strategy instance was removed. Choose a current row.");
        if (IsExecutionInstanceRunning(id)) throw new ArgumentException("Stop this strategy before changing its setup.");
        return draft;
    }

    /// <summary>
    /// Serialises the broker, the environment and every account field into one JSON array string,
    /// so a change in any field changes the string. A null checkbox state becomes an empty string.
    /// </summary>
    private string StrategyPopupAccountIdentity() => JsonSerializer.Serialize(new[] { ExecutionBrokerSelector.SelectedItem?.ToString(), ExecutionEnvironmentSelector.SelectedItem?.ToString(),
        ExecutionAccountKeyEditor.Text, ExecutionClientKeyEditor.Text, ExecutionCurrencyEditor.Text, ExecutionEndpointEditor.Text, ExecutionRouteEditor.Text, ExecutionCertificatePinEditor.Text, ExecutionLightspeedMarginShortSelling.IsChecked.ToString() });

    /// <summary>
    /// Symbols are copied into a new array sorted with ordinal comparison, so later edits to the
    /// draft's set do not alter the snapshot.
    /// </summary>
    private StrategyPopupOrigin CaptureStrategyPopupOrigin(StrategyInstanceDraft draft) => new(draft, draft.SourceKey, draft.ParametersJson, draft.Symbols.Order(StringComparer.Ordinal).ToArray(), StrategyPopupAccountIdentity(), _execution);

    /// <summary>
    /// Looks the row up again, which also rechecks the closed and running states. It then requires
    /// the same draft object, strategy key, parameter JSON, symbol set, account fields and session
    /// object as when the window opened. permitExecutionBusy relaxes only the _executionBusy check.
    /// </summary>
    private void DemandStrategyPopupOrigin(StrategyPopupOrigin origin, bool permitExecutionBusy = false)
    {
        StrategyInstanceDraft draft = RequireEditableStrategyDraft(origin.Draft.Id);
        if (!ReferenceEquals(draft, origin.Draft) || draft.SourceKey != origin.SourceKey || draft.ParametersJson != origin.Parameters || !draft.Symbols.SetEquals(origin.Symbols) || StrategyPopupAccountIdentity() != origin.Account || !ReferenceEquals(_execution, origin.Session))
            throw new ArgumentException("This strategy or account changed while the window was open. Cancel and reopen the row to review the current setup.");
        if ((!permitExecutionBusy && _executionBusy) || _liveFeedBusy || IsInstrumentFinderOpen) throw new ArgumentException("Wait for the current account or instrument operation to finish, then Apply again.");
    }

    /// <summary>
    /// Reuses the visible picker for the same row and throws for another row. Otherwise it opens a
    /// new window whose strategy, issue and library lists are lambdas, so they read current values
    /// each time they are called.
    /// </summary>
    public ExecutionStrategyPickerWindow OpenExecutionStrategyPicker(string id)
    {
        StrategyInstanceDraft draft = RequireEditableStrategyDraft(id);
        // Passing the current picker as own keeps it from counting as a conflicting editor; the
        // row check below decides whether it can be reused.
        DemandStrategyEditorAvailable(CurrentExecutionStrategyPicker);
        if (CurrentExecutionStrategyPicker is { IsVisible: true } shown)
        {
            if (_strategyPickerInstanceId != id) throw new ArgumentException("Finish or cancel the open strategy chooser before editing another row.");
            shown.Activate(); return shown;
        }
        StrategyPopupOrigin origin = CaptureStrategyPopupOrigin(draft);
        ExecutionStrategyPickerWindow popup = new(this, () => _session.GetExecutionStrategies(), draft.SourceKey, () => _session.ExecutionStrategyRegistryIssues, () => new StrategyLibraryStore(_session.Options.WorkspaceRoot).List("", true));
        // Instrument text and peer selections are read now, so applying the choice uses their
        // values from when the window opened.
        string instrumentCatalogue = ExecutionInstrumentsEditor.Text, peers = ExecutionPeerInstrumentSelections(draft.Id);
        popup.CommitSelectionAsync = (selected, cancellation) => ApplyExecutionStrategySelectionAsync(origin, selected, instrumentCatalogue, peers, cancellation);
        popup.Title = TabName + " · " + draft.Name + " · Choose strategy — WelviTorer Studio";
        _strategyPickerInstanceId = id;
        CurrentExecutionStrategyPicker = popup;
        // The field is cleared only if it still points at this popup, so a newer window is never
        // cleared by an older one closing.
        popup.Closed += (_, _) => { if (ReferenceEquals(CurrentExecutionStrategyPicker, popup)) CurrentExecutionStrategyPicker = null; };
        popup.Show(); return popup;
    }

    public ExecutionParametersWindow OpenExecutionParametersWindow(string id)
    {
        StrategyInstanceDraft draft = RequireEditableStrategyDraft(id);
        DemandStrategyEditorAvailable(CurrentExecutionParametersWindow);
        if (CurrentExecutionParametersWindow is { IsVisible: true } shown)
        {
            if (_parameterPickerInstanceId != id) throw new ArgumentException("Finish or cancel the open parameter editor before editing another row.");
            shown.Activate(); return shown;
        }
        // Parameters can only be edited for a strategy key still present in _executionStrategies.
        ExecutionStrategySource source = _executionStrategies.FirstOrDefault(x => x.Key == draft.SourceKey) ?? throw new ArgumentException("Choose a validated strategy in this row before selecting its parameters.");
        StrategyPopupOrigin origin = CaptureStrategyPopupOrigin(draft);
        // JSON text "null" deserialises to null and produces the ArgumentException here; malformed
        // JSON throws JsonException.
        Dictionary<string, string> initial = JsonSerializer.Deserialize<Dictionary<string, string>>(draft.ParametersJson, Json) ?? throw new ArgumentException("Choose the strategy again to restore its default parameters.");
        ExecutionParametersWindow popup = new(this, source, initial, draft.ParameterSetName, CaptureExecutionQuantityContext(draft.Symbols));
        // Before writing, the Applied handler rechecks the origin and the strategy key, then
        // normalises the values through ExecutionParameterSetCodec. Any of these can throw, which
        // leaves the draft unchanged.
        popup.Applied += selection =>
        {
            DemandStrategyPopupOrigin(origin);
            if (selection.SourceKey != source.Key) throw new ArgumentException("The parameter set belongs to a different selected strategy version.");
            ExecutionParameterSelection normalized = ExecutionParameterSetCodec.Create(source, selection.DisplayName, selection.Values);
            // Every parameter change clears Trusted.
            draft.ParametersJson = JsonSerializer.Serialize(normalized.Values, Json); draft.ParameterSetName = normalized.DisplayName; draft.Trusted = false;
            SynchronizeStrategyDraftControls(draft); RefreshExecutionInstanceRows(); UpdateExecutionPresentation(); PersistExecutionSetup();
        };
        popup.Title = TabName + " · " + draft.Name + " · Parameters — WelviTorer Studio";
        _parameterPickerInstanceId = id; CurrentExecutionParametersWindow = popup;
        popup.Closed += (_, _) => { if (ReferenceEquals(CurrentExecutionParametersWindow, popup)) CurrentExecutionParametersWindow = null; };
        popup.Show(); return popup;
    }

    /// <summary>
    /// An instrument window blocks whenever the field is set, even if it is hidden. A picker or
    /// parameter window blocks only while it is visible and is not own.
    /// </summary>
    internal void DemandStrategyEditorAvailable(Window? own = null)
    {
        if (_executionBusy || _liveFeedBusy || IsInstrumentFinderOpen || _executionClosed)
            throw new ArgumentException("Wait for the current account operation to finish before opening a strategy editor.");
        if (CurrentInstanceInstrumentsWindow is not null || CurrentExecutionStrategyPicker is { IsVisible: true } picker && !ReferenceEquals(picker, own) || CurrentExecutionParametersWindow is { IsVisible: true } parameters && !ReferenceEquals(parameters, own))
            throw new ArgumentException("Finish or cancel the open strategy editor before opening another one.");
    }

    /// <summary>
    /// Only the selected draft needs syncing. Clearing _selectedExecutionInstance before selecting
    /// the same id again makes the selection run afresh for the updated draft.
    /// </summary>
    private void SynchronizeStrategyDraftControls(StrategyInstanceDraft draft)
    {
        if (!ReferenceEquals(draft, _selectedExecutionInstance)) return;
        _selectedExecutionInstance = null; SelectExecutionStrategyInstance(draft.Id);
    }

    private bool IsStrategySetupComplete(StrategyInstanceDraft draft) => StrategySetupIssue(draft) is null;

    /// <summary>
    /// Returns the first problem in a fixed order: strategy, name, instruments, applied
    /// instruments, parameter JSON, codec validation, Symbol match, then bar interval. It returns
    /// null when the setup is complete.
    /// </summary>
    private string? StrategySetupIssue(StrategyInstanceDraft draft)
    {
        try
        {
            ExecutionStrategySource? source = _executionStrategies.FirstOrDefault(x => x.Key == draft.SourceKey);
            if (source is null) return "Choose a validated strategy in this row's Strategy cell.";
            if (string.IsNullOrWhiteSpace(draft.Name)) return "Enter a name for this strategy.";
            if (draft.Symbols.Count == 0) return "Choose this strategy's instruments and Apply instruments.";
            if (!HasAppliedExecutionInstruments(draft)) return "Apply this strategy's selected instruments to the connected account. Reconciliation runs automatically.";
            Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(draft.ParametersJson, Json);
            if (values is null) return "Open Parameters and enter valid strategy values.";
            // Called only for validation; an invalid set throws and the catch below turns the
            // exception into a message.
            ExecutionParameterSetCodec.Create(source, draft.ParameterSetName, values);
            if (source.ParameterSchema.Any(parameter => parameter.Name == "Symbol" && parameter.Kind == ParameterKind.Text))
            {
                // For example, a Symbol value of "MSFT" with only AAPL selected returns a message
                // naming AAPL and offering the correction button, because exactly one symbol is
                // selected.
                if (!values.TryGetValue("Symbol", out string? symbol) || !draft.Symbols.Contains(symbol))
                    return "The Symbol parameter is '" + (symbol ?? "(missing)") + "', but the selected instrument is " + string.Join(", ", draft.Symbols.Order(StringComparer.Ordinal)) + ". Update Symbol in Parameters" + (draft.Symbols.Count == 1 ? " or use the correction button." : ".");
            }
            // In Quotes mode BarSeconds must parse as an integer of at least 1: "60" passes, while
            // "0" and "5.5" fail.
            if (draft.Mode == ExecutionMarketMode.Quotes && (!int.TryParse(draft.BarSeconds, out int interval) || interval < 1)) return "Open Event feed settings and enter a positive whole-number bar interval.";
            return null;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or InvalidOperationException) { return "Open Parameters and correct the setup: " + exception.Message; }
    }

    /// <summary>
    /// Returns true only for a row that is not running, has exactly one symbol, and uses a strategy
    /// with a text Symbol parameter that is missing or differs from that symbol. Malformed JSON or
    /// JSON null gives false.
    /// </summary>
    private bool HasSingleSymbolMismatch(StrategyInstanceDraft? draft)
    {
        if (draft is null || draft.Symbols.Count != 1 || IsExecutionInstanceRunning(draft.Id) || !_executionStrategies.Any(x => x.Key == draft.SourceKey && x.ParameterSchema.Any(p => p.Name == "Symbol" && p.Kind == ParameterKind.Text))) return false;
        try { Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(draft.ParametersJson, Json); return values is not null && (!values.TryGetValue("Symbol", out string? symbol) || symbol != draft.Symbols.Single()); }
        catch (JsonException) { return false; }
    }

    private void UseSelectedStrategySymbol()
    {
        StrategyInstanceDraft? draft = _selectedExecutionInstance;
        if (_executionBusy || _liveFeedBusy || draft is null || !HasSingleSymbolMismatch(draft)) return;
        // The null-forgiving operator relies on HasSingleSymbolMismatch having just returned true,
        // which requires the values to deserialise to a non-null dictionary.
        Dictionary<string, string> values = JsonSerializer.Deserialize<Dictionary<string, string>>(draft.ParametersJson, Json)!;
        // Writes the symbol into Symbol, relabels the set as "Custom values" and clears Trusted
        // before resyncing and persisting.
        values["Symbol"] = draft.Symbols.Single(); draft.ParametersJson = JsonSerializer.Serialize(values, Json); draft.ParameterSetName = "Custom values"; draft.Trusted = false;
        SynchronizeStrategyDraftControls(draft); RefreshExecutionInstanceRows(); UpdateExecutionPresentation(); PersistExecutionSetup();
    }

    /// <summary>
    /// Requires that instruments were recorded on the current session object and that the session
    /// is connected to the configured account and quoting every symbol in the draft. The
    /// fingerprint recorded at apply time must still match. The editor's instrument rows must match
    /// the applied ones, with one row per symbol, so a missing or duplicated row gives false. Any
    /// exception also gives false.
    /// </summary>
    private bool HasAppliedExecutionInstruments(StrategyInstanceDraft draft)
    {
        if (!ReferenceEquals(draft.AppliedInstrumentSession, _execution) || draft.AppliedInstrumentIdentity is null || draft.Symbols.Count == 0 || _execution?.Snapshot is not { State: not ExecutionState.Disconnected } snapshot || snapshot.Connection is not { } connection || !MatchesExecutionSetupAccount(connection) || !draft.Symbols.IsSubsetOf(snapshot.AppliedQuoteSymbols)) return false;
        try
        {
            ExecutionInstrument[] current = ReadExecutionInstrumentRows().Where(x => draft.Symbols.Contains(x.Symbol)).ToArray();
            if (current.Length != draft.Symbols.Count) return false;
            ExecutionInstrument[] applied = connection.Instruments.Where(x => draft.Symbols.Contains(x.Symbol)).ToArray();
            return draft.AppliedInstrumentIdentity == AppliedInstrumentIdentity(draft, connection) && ExecutionConnectionIdentity.Equivalent(connection with { Instruments = applied, QuoteSymbols = [.. draft.Symbols] }, connection with { Instruments = current, QuoteSymbols = [.. draft.Symbols] });
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The fingerprint covers only this draft's instruments and its symbols in ordinal order, so
    /// unrelated instruments and the order of the set do not affect it.
    /// </summary>
    private static string AppliedInstrumentIdentity(StrategyInstanceDraft draft, ExecutionConnection connection) => ExecutionConnectionIdentity.Fingerprint(connection with { Instruments = [.. connection.Instruments.Where(x => draft.Symbols.Contains(x.Symbol))], QuoteSymbols = [.. draft.Symbols.Order(StringComparer.Ordinal)] });
    /// <summary>
    /// The identity is null when there is no connection or no symbols, and
    /// HasAppliedExecutionInstruments treats a null identity as not applied.
    /// </summary>
    private void MarkExecutionInstrumentsApplied(StrategyInstanceDraft draft) { draft.AppliedInstrumentSession = _execution; draft.AppliedInstrumentIdentity = _execution?.Snapshot.Connection is { } connection && draft.Symbols.Count > 0 ? AppliedInstrumentIdentity(draft, connection) : null; }

    /// <summary>
    /// Cancels any grid edit, clears the name-edit flag and closes both windows; their Closed
    /// handlers then clear the picker and parameter fields.
    /// </summary>
    private void CloseExecutionStrategyEditors() { ExecutionStrategyInstancesGrid.CancelEdit(); _executionNameEditing = false; CurrentExecutionStrategyPicker?.Close(); CurrentExecutionParametersWindow?.Close(); }
    public CheckBox ExecutionAutomaticUpdates { get; }
    public Button CancelExecutionUpdateButton { get; private set; } = null!;
}

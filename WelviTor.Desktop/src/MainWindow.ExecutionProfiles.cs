/*
 * Drives two parts of an execution workspace: the broker position actions (close one, modify one,
 * close selected, close all) and the saved connection profiles with their credential hints.
 * Position actions flow from UpdateExecutionPositionActions (menu state) to OpenPositionAction,
 * which checks rows with ValidatePositionActionRows and then submits the dialog result against the
 * session captured before the dialog opened. Profile handling starts with
 * InitializeExecutionProfileStore and BuildExecutionProfileControls. After that, editor events
 * recompute the connection scope and refresh the status text. The shared _loadingExecutionProfile
 * flag stops programmatic selector changes from loading profiles or re-running status updates.
 * NotifyExecutionProfileChanges then spreads store changes to every workspace of the owner window.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WelviTor.Charting;
using WelviTor.Activation;
using WelviTor.Distribution;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Studio;
using WelviTor.Workspace;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridLength = System.Windows.Controls.DataGridLength;
using DataGridSelectionMode = System.Windows.Controls.DataGridSelectionMode;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using FileOptions = System.IO.FileOptions;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ShutdownMode = System.Windows.ShutdownMode;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    /// <summary>
    /// Hint text that BuildExecutionCredentialInput layers over the credential editor;
    /// UpdateExecutionProfileStatus sets its visibility and wording.
    /// </summary>
    public TextBlock ExecutionCredentialPlaceholder { get; }
    public ComboBox ExecutionSavedProfileSelector { get; }
    public Expander ExecutionProfilesExpander { get; }
    public CheckBox RememberExecutionProfile { get; }
    /// <summary>
    /// Assigned in BuildExecutionProfileControls, so it is null until those controls have been
    /// built.
    /// </summary>
    public Button SaveExecutionProfileButton { get; private set; } = null!;
    public Button ForgetExecutionProfileButton { get; private set; } = null!;
    public string ExecutionProfileStatusText => _executionProfileStatus.Text;
    /// <summary>
    /// Returns early until the menu items exist. Single-row items show only for exactly one
    /// selected row, the multi-select item only for two or more, and close-all whenever the account
    /// has any non-flat row. Every item is also disabled while execution or live-feed work runs,
    /// the instrument finder is open, the workspace is closed or the broker snapshot is not
    /// complete. For example, with 3 rows selected during a feed refresh, "Close selected
    /// positions… (3)" is visible but disabled.
    /// </summary>
    private void UpdateExecutionPositionActions()
    {
        if (CloseExecutionPositionMenuItem is null) return;
        var rows = SelectedPositionRows();
        var allRows = AllPositionRows();
        var snapshot = PresentationSnapshot?.Broker;
        var enabled = !_executionBusy && !_liveFeedBusy && !IsInstrumentFinderOpen &&
            !_executionClosed &&
            snapshot?.Complete == true;
        CloseExecutionPositionMenuItem.Visibility = rows.Length == 1 ? Visibility.Visible : Visibility.Collapsed;
        ModifyExecutionPositionMenuItem.Visibility = rows.Length == 1 ? Visibility.Visible : Visibility.Collapsed;
        CloseSelectedExecutionPositionsMenuItem.Visibility = rows.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        CloseSelectedExecutionPositionsMenuItem.Header = $"Close selected positions… ({rows.Length})";
        CloseAllExecutionPositionsMenuItem.Visibility = allRows.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        CloseAllExecutionPositionsMenuItem.Header = $"Close all account positions… ({allRows.Length})";

        // The chained assignment gives Close and Modify the same enabled state, because both act
        // on a single row.
        CloseExecutionPositionMenuItem.IsEnabled = ModifyExecutionPositionMenuItem.IsEnabled = enabled && rows.Length == 1;
        CloseSelectedExecutionPositionsMenuItem.IsEnabled = enabled && rows.Length > 1;
        CloseAllExecutionPositionsMenuItem.IsEnabled = enabled && allRows.Length > 0;
        var tip = "Review the current broker position and submit the generated order. Broker rules apply.";
        (CloseExecutionPositionMenuItem.ToolTip, ModifyExecutionPositionMenuItem.ToolTip,
            CloseSelectedExecutionPositionsMenuItem.ToolTip, CloseAllExecutionPositionsMenuItem.ToolTip) =
            (tip, tip, tip, tip);
        // Runs after the menu state is final, so the slice action and any
        // PositionActionStateChanged listener see the updated selection counts.
        UpdatePositionSliceAction();
        PositionActionStateChanged?.Invoke();
    }
    /// <summary>
    /// Any validation, dialog or submission-start exception is reported and the presentation
    /// redrawn. Nothing is submitted on that path.
    /// </summary>
    private void OpenPositionAction(ExecutionPositionActionMode mode)
    {
        try
        {
            // CloseAll works on every account row regardless of the grid selection; every other
            // mode uses only the selected rows.
            var rows = mode == ExecutionPositionActionMode.CloseAll
                ? AllPositionRows() : SelectedPositionRows();
            // The pattern binds before &&, so this reads as (Close or ModifySelected) and not
            // exactly one row.
            if (mode is ExecutionPositionActionMode.Close or ExecutionPositionActionMode.ModifySelected &&
                rows.Length != 1)
                throw new ArgumentException("Select exactly one broker position.");
            if (mode == ExecutionPositionActionMode.CloseSelected && rows.Length < 2)
                throw new ArgumentException("Select two or more broker positions.");
            ValidatePositionActionRows(rows);
            // The dialog may remain open for an arbitrary time. Bind the final
            // explicit "Review order" to the same connection/session/broker facts
            // that were current when the sheet was opened.
            var reviewedSession = RequireExecution();
            var reviewedConnection = ExecutionConnectionIdentity.CanonicalJson(
                reviewedSession.Snapshot.Connection);
            var dialog = new ExecutionPositionActionWindow(this, mode, rows);
            // A test or host can replace the modal dialog through PositionActionDialogRunner. Only
            // an explicit true together with a non-null Result continues; cancel or close returns
            // silently.
            bool? accepted = PositionActionDialogRunner?.Invoke(dialog) ?? dialog.ShowDialog();
            if (accepted != true || dialog.Result is null) return;
            // The submission receives the session and canonical connection JSON captured before
            // the dialog, not whatever is current when the dialog closes.
            ExecutionTask = RunExecutionActionAsync(() =>
                SubmitPositionPlansAsync(dialog.Result, reviewedSession, reviewedConnection,
                    closingOrders: dialog.ClosingOrders), keepCredential: false);
        }
        catch (Exception exception) { ReportExecutionError(exception); UpdateExecutionPresentation(); }
    }
    /// <summary>
    /// Throws on the first failing check. With allowFlatLeg, a symbol missing from the broker
    /// snapshot is treated as a zero-quantity position, so it passes only when the row itself holds
    /// quantity 0. With requireAppliedQuoteScope, each symbol must also be in the applied quote
    /// symbols.
    /// </summary>
    internal void ValidatePositionActionRows(IReadOnlyList<ExecutionPositionRow> rows,
        bool requireAppliedQuoteScope = false, bool allowFlatLeg = false)
    {
        if (rows.Count == 0) throw new ArgumentException("Select at least one broker position.");
        var snapshot = RequireExecution().Snapshot;
        var brokerSnapshot = snapshot.Broker ?? throw new ExecutionException("PositionAction",
            "Reconcile the broker account first.");
        if (!brokerSnapshot.Complete)
            throw new ExecutionException("PositionAction",
                "A complete broker snapshot is required before changing positions.");
        // Duplicates are compared ordinally, so "abc" and "ABC" count as different symbols.
        if (rows.Select(x => x.Symbol).Distinct(StringComparer.Ordinal).Count() != rows.Count)
            throw new ExecutionException("PositionAction", "Each selected position symbol must be unique.");
        foreach (var row in rows)
        {
            // SingleOrDefault throws if the snapshot lists the same symbol twice, and that error
            // also reaches the caller's report.
            var broker = brokerSnapshot.Positions.SingleOrDefault(x => x.Symbol == row.Symbol);
            if (broker is null)
            {
                if (!allowFlatLeg) throw new ExecutionException("PositionChanged",
                    $"{row.Symbol} is no longer present in the broker position snapshot.");
                // Synthetic flat position with every optional field null, used only for the
                // quantity comparison below.
                broker = new BrokerPosition(row.Symbol, 0, null, null, null, null, null, null);
            }
            // Compare quantities exactly: any change after the operator reviewed
            // the row must require a fresh selection.
            if (broker.Quantity != row.Quantity)
                throw new ExecutionException("PositionChanged",
                    $"{row.Symbol} changed after selection. Review the current broker position again.");
            // Any local intent for this symbol whose status is Unknown blocks the action, whatever
            // its side or quantity.
            if (snapshot.Intents.FirstOrDefault(x =>
                x.Order.Symbol == row.Symbol && x.Status == ExecutionIntentStatus.Unknown) is { } pending)
                throw new ExecutionException("Unresolved", $"Local request {pending.LocalOrderId} for {row.Symbol} is {pending.Status}. {ExecutionIntentPresentation.Description(pending)} Open Orders and reconcile the broker-confirmed request status before another position action. Do not resubmit it while its outcome is uncertain.");
            if (requireAppliedQuoteScope &&
                Array.IndexOf(snapshot.AppliedQuoteSymbols, row.Symbol) < 0)
                throw new ExecutionException("PositionQuoteScope",
                    $"Select and apply {row.Symbol} in the strategy instruments. Account reconciliation runs automatically before submitting this position order. Review alone does not change the quote scope.");
            // A null connection fails here too, as does a connection whose instrument list lacks
            // the symbol.
            if (snapshot.Connection is not { } connection || connection.Instruments.All(x => x.Symbol != row.Symbol))
                throw new ExecutionException("PositionAction",
                    $"The mapped execution instrument for {row.Symbol} is unavailable.");
        }
    }
    /// <summary>
    /// Returns an empty array when there is no snapshot. Otherwise it builds one row per non-zero
    /// broker position, with the latest fill time and the open entry time projected from the stored
    /// position history. Symbols with no fills or no history get null for those times.
    /// </summary>
    private ExecutionPositionRow[] BuildExecutionPositionRows(BrokerSnapshot? snapshot)
    {
        if (snapshot is null) return Array.Empty<ExecutionPositionRow>();
        // Ordinal grouping keeps the latest fill per symbol; fills for one symbol at 10:00 and
        // 10:05 yield 10:05.
        var latest = snapshot.Fills
            .GroupBy(x => x.Symbol, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => (DateTimeOffset?)x.Max(fill => fill.TimestampUtc),
                StringComparer.Ordinal);
        var history = ExecutionPositionHistory.Project(snapshot, _executionPositionHistory);
        return snapshot.Positions
            .Where(x => x.Quantity != 0)
            .Select(x => new ExecutionPositionRow(x, latest.GetValueOrDefault(x.Symbol))
            {
                EntryTimeUtc = history.OpenEntryTimes.GetValueOrDefault(x.Symbol)
            })
            .ToArray();
    }
    /// <summary>
    /// An explicit store wins. Otherwise the workspace-root protected store or an in-memory store
    /// is used. Remember starts checked for any injected store or the protected store, and
    /// unchecked only for the in-memory default.
    /// </summary>
    private void InitializeExecutionProfileStore(IExecutionProfileStore? store, bool useProtectedStore)
    {
        _executionProfileStore = store ?? (useProtectedStore
            ? ProtectedExecutionProfileStore.ForWorkspace(_session.Options.WorkspaceRoot)
            : new MemoryExecutionProfileStore());
        RememberExecutionProfile.IsChecked = useProtectedStore || store is not null;
    }
    /// <summary>
    /// Editor and placeholder share the grid's single cell. The placeholder is added second, so it
    /// draws over the editor until UpdateExecutionProfileStatus collapses it.
    /// </summary>
    private System.Windows.FrameworkElement BuildExecutionCredentialInput()
    {
        var grid = new Grid();
        grid.Children.Add(ExecutionCredentialEditor);
        StudioTheme.Bind(ExecutionCredentialPlaceholder,
            TextBlock.ForegroundProperty, "Studio.Muted");
        IntegrationControls.Identify(ExecutionCredentialPlaceholder, "ExecutionCredentialPlaceholder");
        grid.Children.Add(ExecutionCredentialPlaceholder);
        return grid;
    }
    /// <summary>
    /// _profileUiReady is set only after the controls are built. Until then,
    /// ExecutionProfileScopeChanged and UpdateExecutionProfileStatus return immediately. Only
    /// exceptions accepted by ProfileFailure from the first list load are shown in the status;
    /// other exceptions propagate.
    /// </summary>
    private void BuildExecutionProfileControls(StackPanel body)
    {
        var saved = new StackPanel();
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        ExecutionSavedProfileSelector.DisplayMemberPath = nameof(ExecutionProfileSummary.Label);
        IntegrationControls.Identify(ExecutionSavedProfileSelector, "ExecutionSavedProfile");
        row.Children.Add(Field("Saved connection · selecting does not connect", ExecutionSavedProfileSelector, 520));
        saved.Children.Add(row);
        IntegrationControls.Identify(RememberExecutionProfile, "ExecutionRememberProfile");
        RememberExecutionProfile.Margin = new Thickness(0, 8, 0, 8);
        body.Children.Add(RememberExecutionProfile);
        var actions = new WrapPanel();
        SaveExecutionProfileButton = Button("Save / update connection", "ExecutionSaveProfile",
            SaveExecutionProfile);
        ForgetExecutionProfileButton = Button("Forget saved connection", "ExecutionForgetProfile",
            ForgetExecutionProfile);
        actions.Children.Add(SaveExecutionProfileButton);
        actions.Children.Add(ForgetExecutionProfileButton);
        saved.Children.Add(actions);
        _executionProfileStatus.Margin = new Thickness(0, 4, 0, 4);
        StudioTheme.Bind(_executionProfileStatus, TextBlock.ForegroundProperty, "Studio.Muted");
        IntegrationControls.Identify(_executionProfileStatus, "ExecutionProfileStatus");
        body.Children.Add(ErrorPresentation.Wrap(_executionProfileStatus, "ExecutionProfileStatus"));
        ExecutionProfilesExpander.Content = saved;
        IntegrationControls.Identify(ExecutionProfilesExpander, "ExecutionProtectedProfiles");
        body.Children.Add(ExecutionProfilesExpander);
        _profileUiReady = true;
        // Fields that make up the connection identity recompute the scope. The credential and
        // Remember events below only refresh the status text.
        foreach (var field in new[]
        {
            ExecutionAccountKeyEditor, ExecutionClientKeyEditor, ExecutionCurrencyEditor,
            ExecutionEndpointEditor, ExecutionRouteEditor, ExecutionCertificatePinEditor
        })
            field.TextChanged += (_, _) => ExecutionProfileScopeChanged();
        ExecutionEnvironmentSelector.SelectionChanged += (_, _) => ExecutionProfileScopeChanged();
        ExecutionBrokerSelector.SelectionChanged += (_, _) => ExecutionProfileScopeChanged();
        ExecutionCredentialEditor.PasswordChanged += (_, _) => UpdateExecutionProfileStatus();
        RememberExecutionProfile.Checked += (_, _) => UpdateExecutionProfileStatus();
        RememberExecutionProfile.Unchecked += (_, _) => UpdateExecutionProfileStatus();
        // Programmatic selector changes happen with _loadingExecutionProfile set, so only a user's
        // pick loads a profile.
        ExecutionSavedProfileSelector.SelectionChanged += (_, _) =>
        {
            if (!_loadingExecutionProfile &&
                ExecutionSavedProfileSelector.SelectedItem is ExecutionProfileSummary summary)
                LoadExecutionProfile(summary.ScopeId);
        };
        try { ReloadExecutionProfileList(); UpdateExecutionProfileStatus(); }
        catch (Exception exception) when (ProfileFailure(exception))
        { ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(
            exception, "Saved connections could not be opened for this Windows user. The existing protected store remains unchanged.")); }
    }
    /// <summary>
    /// Loads the last used scope when the store records one. Otherwise it derives the scope from
    /// whatever the editors already hold, which also syncs the selector and status.
    /// </summary>
    private void RestoreExecutionProfiles()
    {
        try
        {
            ReloadExecutionProfileList();
            if (_executionProfileStore.LastScopeId is { } scope) LoadExecutionProfile(scope);
            else ExecutionProfileScopeChanged();
        }
        catch (Exception exception) when (ProfileFailure(exception))
        {
            ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(
                exception, "Saved connections could not be opened for this Windows user. Enter credentials manually; the existing protected store remains unchanged."));
        }
    }
    /// <summary>
    /// Identity fields are trimmed and the instruments text is kept as typed. The Saxo realtime
    /// flag is looked up only for Saxo. An ArgumentException while computing the scope or looking
    /// it up returns the profile without that flag instead of failing.
    /// </summary>
    private ExecutionProfile CurrentExecutionProfile(string credential = "")
    {
        var profile = new ExecutionProfile(SelectedExecutionBroker,
            ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment environment ? environment : default,
            ExecutionEndpointEditor.Text.Trim(), ExecutionAccountKeyEditor.Text.Trim(),
            ExecutionClientKeyEditor.Text.Trim(), ExecutionCurrencyEditor.Text.Trim(),
            ExecutionRouteEditor.Text.Trim(), ExecutionCertificatePinEditor.Text.Trim(),
            ExecutionInstrumentsEditor.Text)
        {
            Credential = UsesSaxoSignIn ? "" : credential, // Saxo PKCE never enters profile JSON/protected storage
            SaxoSignIn = UsesSaxoSignIn ? SaxoSignIn.Settings : null,
            LightspeedMarginShortSelling =
                SelectedExecutionBroker == BrokerProvider.Lightspeed &&
                ExecutionLightspeedMarginShortSelling.IsChecked == true,
        };
        try
        {
            return profile with
            {
                SaxoRealtimeOnConnect = profile.Provider == BrokerProvider.Saxo &&
                    _saxoRealtimeChoices.GetValueOrDefault(profile.ScopeId)
            };
        }
        catch (ArgumentException) { return profile; }
    }
    /// <summary>
    /// A null scope means the current fields do not form a valid connection identity. Callers treat
    /// that as matching no saved profile.
    /// </summary>
    private string? CurrentExecutionScope()
    { try { return CurrentExecutionProfile().ScopeId; } catch (ArgumentException) { return null; } }
    /// <summary>
    /// The credential and the Lightspeed margin flag are cleared only when the derived scope
    /// actually differs from the last edited one. Typing that leaves the scope unchanged keeps a
    /// reviewed credential.
    /// </summary>
    private void ExecutionProfileScopeChanged()
    {
        if (!_profileUiReady || _loadingExecutionProfile) return;
        var scope = CurrentExecutionScope();
        if (scope != _editedExecutionScope) // type-only typing must not wipe a reviewed credential
        {
            ExecutionCredentialEditor.Clear();
            ExecutionLightspeedMarginShortSelling.IsChecked = false;
            _editedExecutionScope = scope;
        }
        // Setting SelectedItem fires SelectionChanged. The flag makes that handler skip
        // LoadExecutionProfile and makes nested status updates return, so the explicit update
        // below runs once.
        _loadingExecutionProfile = true;
        try { ExecutionSavedProfileSelector.SelectedItem =
            _savedExecutionProfiles.FirstOrDefault(x => x.ScopeId == scope); }
        finally { _loadingExecutionProfile = false; }
        UpdateExecutionProfileStatus();
    }
    /// <summary>
    /// The placeholder hides while a credential is typed or for Interactive Brokers. The status
    /// message follows a fixed order: typed, rejected, saved, gateway, in-memory, no scope, then
    /// the default. For example, a typed token with Remember off shows the session-only message
    /// even when the scope was rejected. Saxo sign-in then overrides both the placeholder and the
    /// text.
    /// </summary>
    private void UpdateExecutionProfileStatus()
    {
        if (!_profileUiReady || _loadingExecutionProfile) return;
        var scope = CurrentExecutionScope();
        var summary = _savedExecutionProfiles.FirstOrDefault(x => x.ScopeId == scope);
        var typed = ExecutionCredentialEditor.Password.Length > 0;
        var rejected = scope != null && _rejectedExecutionCredentialScopes.Contains(scope);
        var saved = summary?.HasCredential == true;
        var ibkrGateway = SelectedExecutionBroker == BrokerProvider.InteractiveBrokers;
        // A null execution counts as disconnected, so a leftover discovery credential only counts
        // while a session is active.
        var liveMemory = _executionDiscoveryCredential.Length > 0 &&
            (_execution?.Snapshot.State ?? ExecutionState.Disconnected) != ExecutionState.Disconnected;
        ForgetExecutionProfileButton.IsEnabled = summary is not null;
        ExecutionCredentialPlaceholder.Visibility = typed || ibkrGateway
            ? Visibility.Collapsed : Visibility.Visible;
        ExecutionCredentialPlaceholder.Text = rejected
            ? "Credential rejected — paste a current token"
            : saved ? "••••••••  Saved token will be used"
            : liveMemory ? "••••••••  Token available for this connection"
            : "Paste access token / API key";
        _executionProfileStatus.Text = typed
            ? RememberExecutionProfile.IsChecked == true
                ? "New masked credential entered. It will be saved securely after a successful connection. The saved credential is unchanged until then."
                : "New masked credential entered for this session. Enable Remember to save it after a successful connection, or use Save / update connection."
            : rejected
                ? "The broker rejected the credential used for this connection. It may have expired, been revoked, or belong to another environment." +
                    (saved ? " Your saved credential is still stored." : " No credential has been saved for this connection.") +
                    " Paste a current token and Connect. A failed attempt does not replace the saved credential."
            : saved
                ? "Saved credential: •••••••• · leave the token field blank and click Connect to reuse it. You do not need to paste it again. It is encrypted for this Windows user and used only for this exact connection. The broker may still expire or revoke it."
            : ibkrGateway
                ? "Sign in to the IBKR gateway separately. Studio does not collect a gateway password."
            : liveMemory
                ? "This connection has a credential in memory; it has not been saved for the next launch. Enable Remember and reconnect, or enter it and use Save / update connection."
            : scope == null
                ? "Choose the broker, environment, account and currency to check for a saved credential. Credentials are encrypted for this Windows user."
            : "No saved credential for this exact connection. Paste an access token / API key. With Remember enabled, it is saved securely after a successful connection.";
        if (UsesSaxoSignIn)
        {
            // Token field is irrelevant for PKCE (a leftover typed/saved credential
            // would be silently ignored after sign-in).
            ExecutionCredentialPlaceholder.Visibility = Visibility.Collapsed;
            _executionProfileStatus.Text = "PKCE credentials stay in this tab for this session and renew automatically while available. Remember saves the public account/application/redirect settings only. Sign in again after restarting Studio.";
        }
        // Set after the Saxo override, so assistive technology reads the same final guidance as
        // the visible status.
        AutomationProperties.SetHelpText(ExecutionCredentialEditor,
            _executionProfileStatus.Text);
    }
    /// <summary>
    /// Only the "Auth" error code marks the current scope as rejected, and nothing is recorded when
    /// the fields give no valid scope. NotifyExecutionProfileChanges removes the mark once a
    /// credential for that scope is updated.
    /// </summary>
    private void ObserveExecutionCredentialFailure(ExecutionException error)
    {
        if (error.Code != "Auth" || CurrentExecutionScope() is not { } scope) return;
        _rejectedExecutionCredentialScopes.Add(scope);
        UpdateExecutionProfileStatus();
    }
    private void ReloadExecutionProfileList()
    {
        // Reads the store before the guard is set, so a store failure leaves the selector's
        // previous items in place.
        _savedExecutionProfiles = _executionProfileStore.List();
        _loadingExecutionProfile = true;
        try
        {
            ExecutionSavedProfileSelector.ItemsSource = _savedExecutionProfiles;
            // Selects the saved profile matching the current scope, or clears the selection when
            // none matches or the scope is null.
            ExecutionSavedProfileSelector.SelectedItem =
                _savedExecutionProfiles.FirstOrDefault(x => x.ScopeId == CurrentExecutionScope());
        }
        finally { _loadingExecutionProfile = false; }
    }
    /// <summary>
    /// Covers every workspace of the owner window, this one included. Each drops the rejected mark
    /// for the updated scope, so a freshly saved credential no longer shows the rejected message. A
    /// refresh failure in one workspace is reported in that workspace's status, and the loop
    /// continues to the next.
    /// </summary>
    private void NotifyExecutionProfileChanges(string? credentialUpdatedScope = null)
    {
        foreach (var workspace in OwnerWindow.ExecutionWorkspaces)
        {
            if (credentialUpdatedScope is not null)
                workspace._rejectedExecutionCredentialScopes.Remove(credentialUpdatedScope);
            try { workspace.ReloadExecutionProfileList(); workspace.UpdateExecutionProfileStatus(); }
            catch (Exception exception) when (ProfileFailure(exception))
            { ErrorPresentation.ShowReport(workspace._executionProfileStatus,
                ErrorRecovery.ProtectedProfile(exception, "Saved connection choices could not be refreshed. The existing protected store remains unchanged.")); }
        }
        // Runs after all workspaces are refreshed, including when some of them reported a failure.
        OwnerWindow.SaveExecutionWorkspaceLayout();
    }
}

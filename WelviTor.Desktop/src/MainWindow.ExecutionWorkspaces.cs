/*
 * Runs a row of execution tabs on the main window, one ExecutionWorkspace per tab, and keeps the
 * tab buttons, the selected tab and a JSON layout file in step. BuildExecutionPage lays out the
 * tab bar and host, restores the saved layout, then turns on saving and selects the first tab.
 * Adding, selecting and closing a tab change _executionWorkspaces and _executionWorkspaceButtons
 * together, then call UpdateExecutionWorkspaceHeaders to redraw the buttons. Account reservation
 * keeps two tabs from holding the same account or the same Saxo environment, and closing the
 * window waits until every tab has closed.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Channels;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Builds three rows: the tab strip, the help note, and a host that shows the selected tab's
    /// content.
    /// </summary>
    private FrameworkElement BuildExecutionPage()
    {
        Grid page = Rows(GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        IntegrationControls.Identify(_executionWorkspaceBar, "ExecutionWorkspaceTabs");
        IntegrationControls.Identify(_executionWorkspaceNote, "ExecutionWorkspaceHelp");
        StudioTheme.Bind(_executionWorkspaceNote,
            TextBlock.ForegroundProperty, "Studio.Muted");
        _executionWorkspaceNote.Text =
            "Each tab keeps its own broker, account, data feed and strategy. Switching tabs keeps other connections running.";

        AddExecutionWorkspaceButton = Button("+ Add tab", "ExecutionAddWorkspace", () => AddExecutionWorkspace());
        AddExecutionWorkspaceButton.ToolTip = "Create a disconnected execution tab with independent broker, feed and strategy settings";
        // The handler catches errors and shows them in the note, so a refused close (still
        // connected, strategy running) is reported instead of escaping the async lambda.
        CloseExecutionWorkspaceButton = Button("Close tab", "ExecutionCloseWorkspace", async () =>
        {
            try { await CloseExecutionWorkspaceAsync(SelectedExecutionWorkspace); }
            catch (Exception exception) { ErrorPresentation.Show(_executionWorkspaceNote, exception, ErrorContext.Execution); }
        });
        CloseExecutionWorkspaceButton.ToolTip = "Disconnect this tab's broker and data feed and resolve unknown order acknowledgements before closing it. Other tabs remain connected.";

        Grid tabs = new();
        tabs.Margin = new Thickness(0, 0, 0, 4);
        // The star column takes the remaining width for the scrolling tab strip, and the auto
        // column keeps the Add and Close buttons at their own size on the right.
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The strip sits inside a scroll viewer, so a long row of tab buttons scrolls instead of
        // pushing the Add and Close buttons off the page.
        _executionWorkspaceScroll.Content = _executionWorkspaceBar;
        IntegrationControls.Identify(_executionWorkspaceScroll, "ExecutionWorkspaceTabScroll");
        tabs.Children.Add(_executionWorkspaceScroll);
        StackPanel tabButtons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        AddExecutionWorkspaceButton.Margin = new Thickness(0, 0, 8, 0);
        CloseExecutionWorkspaceButton.Margin = new Thickness(0);
        tabButtons.Children.Add(AddExecutionWorkspaceButton);
        tabButtons.Children.Add(CloseExecutionWorkspaceButton);
        Grid.SetColumn(tabButtons, 1);
        tabs.Children.Add(tabButtons);

        At(page, tabs, 0);
        At(page, ErrorPresentation.Wrap(_executionWorkspaceNote, "ExecutionWorkspaceHelp"), 1);
        At(page, _executionWorkspaceHost, 2);

        // Restoring runs while _executionLayoutReady is still false, so any save triggered during
        // restore returns early and writes nothing. Only after the flag is set is the restored
        // layout written back.
        RestoreExecutionWorkspaceLayout();
        _executionLayoutReady = true;
        SaveExecutionWorkspaceLayout();
        // Indexes the first tab, so the list must be non-empty once the layout has been restored.
        SelectExecutionWorkspace(_executionWorkspaces[0]);
        return page;
    }

    public ExecutionWorkspace AddExecutionWorkspace()
    {
        // VerifyAccess throws if called off the UI thread, because the tab list and buttons are
        // only touched from the dispatcher.
        Dispatcher.VerifyAccess();
        if (_executionOwnerClosing || _executionOwnerClosed)
            throw new InvalidOperationException("Execution is closing.");
        if (_executionLayoutBlocked)
            throw new InvalidOperationException(
                "The saved execution-tab layout needs repair before adding tabs. Existing journals have been retained.");
        // Caps the tab count at 256. The 257th add is refused until a tab is closed.
        if (_executionWorkspaces.Count >= 256)
            throw new InvalidOperationException("Close an unused disconnected tab before adding another (maximum 256 tabs).");

        // Post-increment hands out the current counter and advances it, so tab numbers are not
        // reused, even when the save below fails. For example, a counter of 3 gives this tab 3 and
        // leaves 4. The "N" format gives a fresh 32-hex-digit journal scope id with no hyphens.
        ExecutionWorkspace workspace = CreateExecutionWorkspace(
            _nextExecutionTabNumber++,
            Guid.NewGuid().ToString("N"));
        // The layout is saved before the tab is selected. If the save fails, the new tab is rolled
        // back: it is closed synchronously (blocking the UI thread until done), removed from both
        // collections, and the headers are redrawn.
        if (!SaveExecutionWorkspaceLayout())
        {
            workspace.CloseExecutionAsync().GetAwaiter().GetResult();
            _executionWorkspaces.Remove(workspace);
            _executionWorkspaceButtons.Remove(workspace);
            UpdateExecutionWorkspaceHeaders();
            throw new IOException(
                "The new tab could not be saved and was not opened. Make the workspace writable, then choose Add tab again.");
        }
        SelectExecutionWorkspace(workspace);
        return workspace;
    }

    /// <summary>
    /// Builds and registers a tab without saving the layout or selecting it, which leaves those
    /// steps to the caller. A saved profile is loaded first. It is also passed to
    /// RestoreExecutionSetup only when migrateLegacySetup is set; otherwise null is passed.
    /// </summary>
    private ExecutionWorkspace CreateExecutionWorkspace(
        int number,
        string journalScopeId,
        string? savedProfile = null,
        bool restoreLastProfile = false,
        ExecutionSetupState? setup = null,
        bool migrateLegacySetup = false)
    {
        ExecutionWorkspace workspace = new(this, _session,
            _activation, number, journalScopeId, _injectedExecutionBrokerFactory,
            _executionClock, _sharedExecutionProfileStore,
            _rememberExecutionProfiles, _injectedLiveFeedFactory,
            restoreLastProfile);
        if (savedProfile is not null)
            workspace.LoadExecutionProfile(savedProfile);
        workspace.RestoreExecutionSetup(setup, migrateLegacySetup ? savedProfile : null);
        _executionWorkspaces.Add(workspace);
        // Forwards a tab's feed-change event only while that tab is selected, so window-level
        // listeners hear about the visible tab alone.
        workspace.LiveDataFeedChanged += () =>
        {
            if (ReferenceEquals(workspace, SelectedExecutionWorkspace))
                LiveDataFeedChanged?.Invoke();
        };
        // The automation id uses the permanent tab number, so it stays stable when display numbers
        // shift after other tabs close.
        Button button = Button(workspace.TabName, $"ExecutionWorkspaceTab{number}",
            () => SelectExecutionWorkspace(workspace));
        _executionWorkspaceButtons.Add(workspace, button);
        UpdateExecutionWorkspaceHeaders();
        return workspace;
    }

    /// <summary>
    /// Makes a tab the visible one and raises LiveDataFeedChanged, because the forwarding
    /// properties below now read a different tab.
    /// </summary>
    public void SelectExecutionWorkspace(ExecutionWorkspace workspace)
    {
        Dispatcher.VerifyAccess();
        if (!_executionWorkspaces.Contains(workspace))
            throw new ArgumentException("Select an open execution tab.", nameof(workspace));
        SelectedExecutionWorkspace = workspace;
        _executionWorkspaceHost.Content = workspace;
        workspace.RefreshExecutionStrategies();
        UpdateExecutionWorkspaceHeaders();
        LiveDataFeedChanged?.Invoke();
        // Scrolling the button into view is deferred to Loaded priority so it runs after layout
        // has placed the button. TryGetValue covers a tab that was closed before the callback ran.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (_executionWorkspaceButtons.TryGetValue(workspace, out Button? button))
                button.BringIntoView();
        });
    }

    /// <summary>
    /// Checks run in order: the tab must be open, not the last one, and closable. The journal must
    /// then be resolved before the tab's connections are closed.
    /// </summary>
    public async Task CloseExecutionWorkspaceAsync(ExecutionWorkspace workspace)
    {
        Dispatcher.VerifyAccess();
        if (!_executionWorkspaces.Contains(workspace))
            throw new ArgumentException("Select an open execution tab.", nameof(workspace));
        if (_executionWorkspaces.Count <= 1)
            throw new InvalidOperationException("Keep at least one execution tab open.");
        if (!workspace.CanClose)
            throw new InvalidOperationException(
                "Finish the pending action, stop the strategy, resolve unknown order acknowledgements by reconnecting and reconciling, and disconnect this tab's broker and data feed before closing it.");
        workspace.DemandResolvedJournalBeforeClosing();
        await workspace.CloseExecutionAsync();
        // The tab is removed only after its close succeeds, so if CloseExecutionAsync throws, the
        // tab stays open and listed.
        _executionWorkspaces.Remove(workspace);
        _executionWorkspaceButtons.Remove(workspace);
        // Falling back to index 0 is valid because the guard above required at least two tabs
        // before this removal.
        if (ReferenceEquals(workspace, SelectedExecutionWorkspace))
            SelectExecutionWorkspace(_executionWorkspaces[0]);
        SaveExecutionWorkspaceLayout();
        UpdateExecutionWorkspaceHeaders();
    }

    /// <summary>
    /// Only Saxo is exclusive per environment; every other provider returns null here. The
    /// environment comes from the argument, else the requester's selector, else Simulation. The
    /// method returns the first other tab that is connecting to that provider and environment, or
    /// is in a state other than Disconnected with that provider and a reserved account in that
    /// environment.
    /// </summary>
    internal ExecutionWorkspace? FindExecutionProviderOwner(
        BrokerProvider provider,
        ExecutionWorkspace requester,
        BrokerEnvironment? environment = null)
    {
        if (provider != BrokerProvider.Saxo) return null;
        BrokerEnvironment selectedEnvironment = environment
            ?? (requester.ExecutionEnvironmentSelector.SelectedItem is BrokerEnvironment selected
                ? selected
                : BrokerEnvironment.Simulation);
        // The && operator binds tighter than ||, so each alternative inside the parentheses is a
        // complete match. Both are also gated by the "not the requester" test.
        return _executionWorkspaces.FirstOrDefault(other =>
            ReferenceEquals(other, requester) is false
            &&
            (other.ConnectingAccount is { } connecting
                && connecting.Provider == provider
                && connecting.Environment == selectedEnvironment
            || other.ConnectionStatus is var (state, reservedProvider, _)
                && state is not ExecutionState.Disconnected
                && reservedProvider == provider
                && other.ReservedAccount?.Environment == selectedEnvironment));
    }

    /// <summary>
    /// Three checks run before a tab may connect: no other tab holds the same Saxo environment, the
    /// session accepts the account for this tab's active journal scope, and no other tab holds the
    /// same account. Only then is ConnectingAccount set.
    /// </summary>
    internal void ReserveExecutionAccount(ExecutionWorkspace workspace, ExecutionConnection connection)
    {
        Dispatcher.VerifyAccess();
        ExecutionWorkspace? existing = FindExecutionProviderOwner(
            connection.Provider, workspace, connection.Environment);
        if (existing is not null)
            throw new ArgumentException(
                $"Saxo {connection.Environment} is already connected or connecting in {existing.TabName}. " +
                "Use that tab, or disconnect it before connecting this account here.");
        _session.EnsureExecutionAccountScopeAvailable(
            connection, workspace.ActiveExecutionJournalScopeId);
        // Matches any provider by environment and account key. The key comparison is ordinal, so
        // keys that differ only in case count as different accounts.
        ExecutionWorkspace? duplicate = _executionWorkspaces.FirstOrDefault(other =>
            ReferenceEquals(other, workspace) is false
            && other.ReservedAccount is { } reserved
                && reserved.Provider == connection.Provider
                && reserved.Environment == connection.Environment
                && string.Equals(reserved.AccountKey, connection.AccountKey, StringComparison.Ordinal)
                && (other.ConnectingAccount is not null
                    || other.ConnectionStatus?.State is not ExecutionState.Disconnected));
        if (duplicate is not null)
            throw new ArgumentException(
                "This broker account is already connected or connecting in " + duplicate.TabName +
                ". Use that tab, or disconnect it before connecting this account here.");
        workspace.ConnectingAccount = connection;
        UpdateExecutionWorkspaceHeaders();
    }

    internal void UpdateExecutionWorkspaceHeaders()
    {
        // Returns until BuildExecutionPage has created the buttons, so calls made during
        // construction are harmless.
        if (AddExecutionWorkspaceButton is null) return;
        // Drops buttons left in the strip by tabs that have since closed. The array copy lets the
        // loop remove children while enumerating.
        foreach (Button button in _executionWorkspaceBar.Children.OfType<Button>()
            .Where(b => !ReferenceEquals(b, AddExecutionWorkspaceButton)
                && !ReferenceEquals(b, CloseExecutionWorkspaceButton)
                && !_executionWorkspaceButtons.ContainsValue(b)).ToArray())
            _executionWorkspaceBar.Children.Remove(button);
        int index = 0;
        foreach (ExecutionWorkspace workspace in _executionWorkspaces)
        {
            // Display numbers run 1..n in list order and are recomputed on every redraw, so they
            // close up after a tab is removed.
            workspace.SetDisplayTabNumber(++index);
            if (_executionWorkspaceButtons.GetValueOrDefault(workspace) is not { } button)
                continue;
            // Picks the label in priority order: cleanup failure, then connecting, then the third
            // status element when true, then the state's name, then "Disconnected" when there is
            // no status. For example, status (Connected, Saxo, false) with no pending connection
            // shows the state's name.
            string state = workspace.HasExecutionConnectionCleanupFailure
                ? "Cleanup required"
                : workspace.ConnectingAccount is null
                    ? workspace.ConnectionStatus is (_, _, true)
                        ? "Ready"
                        : workspace.ConnectionStatus is ({ } status, _, _)
                            ? status.ToString()
                            : "Disconnected"
                    : "Connecting";
            // The provider segment appears only when the status carries a non-null provider;
            // otherwise it is an empty string.
            string? provider = workspace.ConnectionStatus is (_, { } configured, _)
                ? " · " + configured
                : "";
            button.Content = workspace.TabName + provider + " · " + state;
            button.ToolTip = workspace.TabName + "\n" + workspace.ExecutionStatusText +
                "\n" + workspace.LiveDataFeedStatusText;
            bool selected = ReferenceEquals(workspace, SelectedExecutionWorkspace);
            StudioTheme.Bind(button, Control.BackgroundProperty,
                selected ? "Studio.AccentSoft" : "Studio.Surface");
            StudioTheme.Bind(button, Control.ForegroundProperty,
                selected ? "Studio.Accent" : "Studio.Text");
            // A missing button is inserted at its tab's list index, which keeps the strip in the
            // same order as _executionWorkspaces.
            if (!_executionWorkspaceBar.Children.Contains(button))
                _executionWorkspaceBar.Children.Insert(_executionWorkspaces.IndexOf(workspace), button);
        }
        // Every tab re-checks which providers it may use, since a reservation or connection in one
        // tab can change what the others may select.
        foreach (ExecutionWorkspace workspace in _executionWorkspaces)
            workspace.RefreshExecutionProviderAvailability();
        AddExecutionWorkspaceButton.IsEnabled = !_executionOwnerClosing
            && !_executionOwnerClosed && !_executionLayoutBlocked;
        // Close needs more than one tab, a closable selected tab, and no window close in progress.
        CloseExecutionWorkspaceButton.IsEnabled = _executionWorkspaces.Count > 1
            && (SelectedExecutionWorkspace?.CanClose ?? false) && !_executionOwnerClosing;
    }

    private string ExecutionLayoutPath => Path.Combine(_session.Options.WorkspaceRoot, "execution-tabs.json");

    /// <summary>
    /// Returns true without writing while the layout is being restored, and false while the layout
    /// is blocked. A successful write returns true.
    /// </summary>
    internal bool SaveExecutionWorkspaceLayout()
    {
        if (!_executionLayoutReady) return true;
        if (_executionLayoutBlocked) return false;
        // Writes to a uniquely named temporary file, then moves it over the real file with
        // overwrite. Readers therefore see either the old layout or the complete new one.
        string temporary = ExecutionLayoutPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(_session.Options.WorkspaceRoot);
            string payload = System.Text.Json.JsonSerializer.Serialize(
                new ExecutionTabLayout(
                    2,
                    _nextExecutionTabNumber,
                    [.. _executionWorkspaces.Select(w => new ExecutionTabDescriptor(
                        w.TabNumber,
                        w.JournalScopeId,
                        w.ExecutionSavedProfileSelector.SelectedItem
                            is ExecutionProfileSummary profile ? profile.ScopeId : null)
                    {
                        Setup = w.CaptureExecutionSetup()
                    })]), Json);
            // The size limit is counted in UTF-8 bytes and checked before any file is written, so
            // an oversized setup leaves the previous file untouched.
            if (System.Text.Encoding.UTF8.GetByteCount(payload) > MaximumExecutionLayoutBytes)
                throw new InvalidDataException(
                    "The execution setup exceeds its supported storage size. The previous saved setup was retained.");
            File.WriteAllText(temporary, payload);
            File.Move(temporary, ExecutionLayoutPath, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            ErrorPresentation.ShowMessage(
                _executionWorkspaceNote,
                exception.Message,
                "The latest execution setup could not be saved. Keep this tab open, make the workspace " +
                "writable, correct invalid setup fields and save or apply again. The previous saved setup " +
                "and execution journals were retained.",
                ErrorContext.Execution,
                "Execution setup could not be saved");
            return false;
        }
        finally
        {
            // Removes the temporary file if the move did not happen, and ignores I/O errors so
            // cleanup cannot replace the save's result.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public void RefreshExecutionStrategies()
    {
        foreach (ExecutionWorkspace workspace in _executionWorkspaces)
            workspace.RefreshExecutionStrategies();
    }

    /// <summary>
    /// Memoizes one close-all task so repeated calls share it. A faulted or cancelled task is
    /// discarded first, so the next call starts a fresh attempt, while a successful one keeps being
    /// returned.
    /// </summary>
    public Task CloseExecutionAsync()
    {
        if (_closeAllExecutionTask is { IsFaulted: true } or { IsCanceled: true })
            _closeAllExecutionTask = null;
        return _closeAllExecutionTask ??= CloseAllExecutionWorkspacesAsync();
    }

    /// <summary>
    /// Sets the closing flag first, so the redraw disables Add and Close and the layout is saved
    /// before any tab shuts down. All tabs close concurrently. The closed flag is set only if all
    /// of them succeed, and a failure clears the closing flag so the user can retry.
    /// </summary>
    private async Task CloseAllExecutionWorkspacesAsync()
    {
        Dispatcher.VerifyAccess();
        _executionOwnerClosing = true;
        SaveExecutionWorkspaceLayout();
        UpdateExecutionWorkspaceHeaders();
        try
        {
            await Task.WhenAll(_executionWorkspaces.Select(w => w.CloseExecutionAsync()));
            _executionOwnerClosed = true;
        }
        catch
        {
            _executionOwnerClosing = false;
            throw;
        }
    }

    /// <summary>
    /// Handles the window's Closing event. It cancels this close, finishes the execution cleanup,
    /// then queues another close that passes through because _executionOwnerClosed is now true. A
    /// close that another handler already cancelled, or one arriving while cleanup is running, is
    /// left alone or absorbed.
    /// </summary>
    private async void CloseExecutionBeforeOwner(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        if (args.Cancel || _executionOwnerClosed) return;
        args.Cancel = true;
        if (_executionOwnerClosing) return;
        try
        {
            await CloseExecutionAsync();
            QueueOwnerCloseAfterCleanup();
        }
        catch (Exception exception)
        {
            // A failed cleanup resets both the flag and the memoized task, so the next close
            // attempt starts over and the window stays open.
            ErrorPresentation.Show(_executionWorkspaceNote, exception, ErrorContext.Execution);
            _executionOwnerClosing = false;
            _closeAllExecutionTask = null;
        }
    }

    /// <summary>
    /// These properties re-read SelectedExecutionWorkspace on every access, so they follow tab
    /// switches. A control a caller already holds still belongs to the tab that was selected when
    /// it was read.
    /// </summary>
    public ComboBox ExecutionEnvironmentSelector => SelectedExecutionWorkspace.ExecutionEnvironmentSelector;
    public TextBox ExecutionAccountKeyEditor => SelectedExecutionWorkspace.ExecutionAccountKeyEditor;
    public TextBox ExecutionClientKeyEditor => SelectedExecutionWorkspace.ExecutionClientKeyEditor;
    public TextBox ExecutionCurrencyEditor => SelectedExecutionWorkspace.ExecutionCurrencyEditor;
    public TextBox ExecutionInstrumentsEditor => SelectedExecutionWorkspace.ExecutionInstrumentsEditor;
    public PasswordBox ExecutionCredentialEditor => SelectedExecutionWorkspace.ExecutionCredentialEditor;
    public ComboBox ExecutionStrategySelector => SelectedExecutionWorkspace.ExecutionStrategySelector;
    public ComboBox ExecutionMarketModeSelector => SelectedExecutionWorkspace.ExecutionMarketModeSelector;
    public TextBox ExecutionBarIntervalEditor => SelectedExecutionWorkspace.ExecutionBarIntervalEditor;
    public TextBox ExecutionParametersEditor => SelectedExecutionWorkspace.ExecutionParametersEditor;
    public CheckBox ExecutionTrustedCodeAcknowledgement => SelectedExecutionWorkspace.ExecutionTrustedCodeAcknowledgement;
    public CheckBox ExecutionLiveAcknowledgement => SelectedExecutionWorkspace.ExecutionLiveAcknowledgement;
    public CheckBox ExecutionAllowShort => SelectedExecutionWorkspace.ExecutionAllowShort;
    public TextBox ExecutionOrderEditor => SelectedExecutionWorkspace.ExecutionOrderEditor;
    public DataGrid ExecutionPositionsGrid => SelectedExecutionWorkspace.ExecutionPositionsGrid;
    public DataGrid ExecutionOrdersGrid => SelectedExecutionWorkspace.ExecutionOrdersGrid;
    public DataGrid ExecutionFillsGrid => SelectedExecutionWorkspace.ExecutionFillsGrid;
    public DataGrid ExecutionIntentsGrid => SelectedExecutionWorkspace.ExecutionIntentsGrid;
    public Button ConnectExecutionButton => SelectedExecutionWorkspace.ConnectExecutionButton;
    public Button ReconcileExecutionButton => SelectedExecutionWorkspace.ReconcileExecutionButton;
    public Button ArmExecutionButton => SelectedExecutionWorkspace.ArmExecutionButton;
    public Button DisarmExecutionButton => SelectedExecutionWorkspace.DisarmExecutionButton;
    public Button StartExecutionStrategyButton => SelectedExecutionWorkspace.StartExecutionStrategyButton;
    public Button StopExecutionStrategyButton => SelectedExecutionWorkspace.StopExecutionStrategyButton;
    public Button DisconnectExecutionButton => SelectedExecutionWorkspace.DisconnectExecutionButton;
    public Button SubmitExecutionOrderButton => SelectedExecutionWorkspace.SubmitExecutionOrderButton;
    public Button CancelExecutionOrderButton => SelectedExecutionWorkspace.CancelExecutionOrderButton;
    public Task ExecutionTask => SelectedExecutionWorkspace.ExecutionTask;
    public ExecutionSnapshot CurrentExecutionSnapshot => SelectedExecutionWorkspace.CurrentExecutionSnapshot;
    public string LastExecutionErrorCode => SelectedExecutionWorkspace.LastExecutionErrorCode;
    public string ExecutionStatusText => SelectedExecutionWorkspace.ExecutionStatusText;
    public ExecutionWorkspacePage CurrentExecutionPage => SelectedExecutionWorkspace.CurrentExecutionPage;
    public Button ExecutionDomButton => SelectedExecutionWorkspace.ExecutionDomButton;
    public Button ExecutionChartButton => SelectedExecutionWorkspace.ExecutionChartButton;
    public IReadOnlyList<ExecutionMarketWindow> ExecutionMarketWindows => SelectedExecutionWorkspace.ExecutionMarketWindows;
    public ComboBox ExecutionSavedProfileSelector => SelectedExecutionWorkspace.ExecutionSavedProfileSelector;
    public Expander ExecutionProfilesExpander => SelectedExecutionWorkspace.ExecutionProfilesExpander;
    public CheckBox RememberExecutionProfile => SelectedExecutionWorkspace.RememberExecutionProfile;
    public Button SaveExecutionProfileButton => SelectedExecutionWorkspace.SaveExecutionProfileButton;
    public Button ForgetExecutionProfileButton => SelectedExecutionWorkspace.ForgetExecutionProfileButton;
    public string ExecutionProfileStatusText => SelectedExecutionWorkspace.ExecutionProfileStatusText;
    public Task LiveDataFeedTask => SelectedExecutionWorkspace.LiveDataFeedTask;
    public Button LiveDataFeedButton => SelectedExecutionWorkspace.LiveDataFeedButton;
    public LiveMarketSourceKind SelectedLiveMarketSource => SelectedExecutionWorkspace.SelectedLiveMarketSource;
    public LiveMarketSnapshot CurrentLiveMarketSnapshot => SelectedExecutionWorkspace.CurrentLiveMarketSnapshot;
    public bool IsLiveFeedBusy => SelectedExecutionWorkspace.IsLiveFeedBusy;
    public bool HasConnectedExecutionBroker => SelectedExecutionWorkspace.HasConnectedExecutionBroker;
    public bool HasConnectedLiveDataFeed => SelectedExecutionWorkspace.HasConnectedLiveDataFeed;
    public bool CanChangeLiveMarketSource => SelectedExecutionWorkspace.CanChangeLiveMarketSource;
    public string LiveDataFeedStatusText => SelectedExecutionWorkspace.LiveDataFeedStatusText;
    public ComboBox ExecutionBrokerSelector => SelectedExecutionWorkspace.ExecutionBrokerSelector;
    public TextBox ExecutionEndpointEditor => SelectedExecutionWorkspace.ExecutionEndpointEditor;
    public TextBox ExecutionCertificatePinEditor => SelectedExecutionWorkspace.ExecutionCertificatePinEditor;
    public CheckBox ExecutionLightspeedMarginShortSelling => SelectedExecutionWorkspace.ExecutionLightspeedMarginShortSelling;
    public TextBox ExecutionRouteEditor => SelectedExecutionWorkspace.ExecutionRouteEditor;
}

/*
 * A search dialog that runs at most one broker lookup at a time: Search, Enter in the query box
 * and Resolve and add all go through Start, which ignores requests while a lookup runs and gives
 * each new one a 60-second cancellation source. RunAsync disables both buttons for the duration
 * and turns cancellation or any error into status text. A search fills the results list; resolving
 * the selected row asks the discovery service for the full instrument, replaces its symbol with
 * the workspace's suggested alias and passes it with the context to the add callback. Closing the
 * window cancels the lookup in flight.
 */
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// Searches the broker's instrument list for one tab's account and resolves the chosen contract.
/// The resolved instrument goes to the stage callback when an instance window asked, else to the tab.
/// </summary>
public sealed class ExecutionInstrumentFinderWindow : Window
{
    private readonly ExecutionWorkspace _workspace;
    private readonly IExecutionInstrumentDiscovery _discovery;
    private readonly ExecutionDiscoveryContext _context;
    private readonly Func<string> _credential;
    private readonly Action<ExecutionDiscoveryContext, ExecutionInstrument> _add;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// _operation is the current lookup's cancellation source and _running its task; Start replaces
    /// both only after _running has completed.
    /// </summary>
    private CancellationTokenSource? _operation;
    private Task _running = Task.CompletedTask;

    public ExecutionInstrumentFinderWindow(ExecutionWorkspace owner, IExecutionInstrumentDiscovery discovery, ExecutionDiscoveryContext context,
        Func<string> credential, Action<ExecutionDiscoveryContext, ExecutionInstrument>? stageResolved)
    {
        _workspace = owner ?? throw new ArgumentNullException(nameof(owner));
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        // Without a stage callback, resolved instruments go straight to the workspace's
        // AddExecutionInstrument.
        _add = stageResolved ?? owner.AddExecutionInstrument;
        Owner = owner.OwnerWindow;
        Title = owner.TabName + " · Find instrument — WelviTorer Studio";
        Width = Math.Min(760, SystemParameters.WorkArea.Width);
        Height = Math.Min(620, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, "ExecutionInstrumentFinder");
        // The search sends the selected asset type, falling back to "Stock" when the selected item
        // is not a string.
        AssetTypeSelector.ItemsSource = discovery.SupportedAssetTypes;
        AssetTypeSelector.SelectedIndex = 0;
        var body = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = $"{context.Provider} · {context.Environment} · {context.AccountKey}", Margin = new Thickness(0, 0, 0, 8) });
        var row = new WrapPanel();
        IntegrationControls.Identify(QueryEditor, "ExecutionInstrumentQuery");
        IntegrationControls.Identify(AssetTypeSelector, "ExecutionInstrumentAssetType");
        IntegrationControls.Identify(SearchButton, "ExecutionInstrumentSearch");
        IntegrationControls.Identify(AddButton, "ExecutionInstrumentAdd");
        IntegrationControls.Identify(ResultsList, "ExecutionInstrumentResults");
        QueryEditor.Width = 260;
        AssetTypeSelector.Width = 150;
        AssetTypeSelector.Margin = new Thickness(8, 0, 8, 0);
        row.Children.Add(QueryEditor);
        row.Children.Add(AssetTypeSelector);
        row.Children.Add(SearchButton);
        top.Children.Add(row);
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        var bottom = new StackPanel();
        AddButton.Margin = new Thickness(0, 8, 0, 0);
        AddButton.HorizontalAlignment = HorizontalAlignment.Left;
        bottom.Children.Add(AddButton);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        body.Children.Add(bottom);
        ResultsList.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(ResultsList);
        Content = body;
        SearchButton.Click += (_, _) => Start(SearchAsync);
        AddButton.Click += (_, _) => Start(ResolveAsync);
        QueryEditor.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Start(SearchAsync); };
        ResultsList.SelectionChanged += (_, _) => AddButton.IsEnabled = ResultsList.SelectedItem is not null;
        AddButton.IsEnabled = false;
        // Closing cancels without waiting; RequestCloseAsync is the path that waits for the lookup
        // before closing.
        Closed += (_, _) => _operation?.Cancel();
    }

    public TextBox QueryEditor { get; } = new();
    public ComboBox AssetTypeSelector { get; } = new();
    public Button SearchButton { get; } = new() { Content = "Search", Padding = new Thickness(12, 3, 12, 3) };
    public Button AddButton { get; } = new() { Content = "Resolve and add", Padding = new Thickness(12, 3, 12, 3) };
    public ListBox ResultsList { get; } = new() { MinHeight = 240 };
    public string StatusText => _status.Text;

    /// <summary>When set (Saxo sign-in), the access token is fetched through it instead of the credential callback.</summary>
    public Func<CancellationToken, Task<string>>? AsyncCredentialProvider { get; set; }

    /// <summary>Cancels any running lookup, waits for it to finish, then closes.</summary>
    public async Task RequestCloseAsync()
    {
        // RunAsync already reports failures in the status text, so any exception from the awaited
        // task is ignored and Close runs regardless.
        _operation?.Cancel();
        try { await _running; }
        catch (Exception) { }
        Close();
    }

    private void Start(Func<CancellationToken, Task> work)
    {
        // A request while a lookup runs is dropped, not queued.
        if (!_running.IsCompleted) return;
        // The old source belongs to a lookup that has finished, so disposing it cannot pull a
        // token from running work.
        _operation?.Dispose();
        // When the lookup honours the token, the 60-second timeout ends as "Cancelled.", just like
        // a window close.
        _operation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // RunAsync runs synchronously up to its first await, so both buttons are already disabled
        // when Start returns.
        _running = RunAsync(work, _operation.Token);
    }

    private async Task RunAsync(Func<CancellationToken, Task> work, CancellationToken token)
    {
        SearchButton.IsEnabled = AddButton.IsEnabled = false;
        try { await work(token); }
        catch (OperationCanceledException) { _status.Text = "Cancelled."; }
        catch (Exception error) { ErrorPresentation.Show(_status, error, ErrorContext.InstrumentDiscovery); }
        finally
        {
            SearchButton.IsEnabled = true;
            // Add is re-enabled only while a row is still selected, matching the SelectionChanged
            // rule.
            AddButton.IsEnabled = ResultsList.SelectedItem is not null;
        }
    }

    /// <summary>
    /// When a provider is set it always wins; the synchronous credential callback is used only
    /// without one.
    /// </summary>
    private async Task<string> CredentialAsync(CancellationToken token) =>
        AsyncCredentialProvider is { } provider ? await provider(token) : _credential();

    private async Task SearchAsync(CancellationToken token)
    {
        var query = QueryEditor.Text.Trim();
        // An empty query throws before any broker call, so RunAsync shows the message through
        // ErrorPresentation.
        if (query.Length == 0) throw new ExecutionException("InstrumentDiscovery", "Enter a symbol or name to search for.");
        _status.Text = "Searching…";
        var results = await _discovery.SearchAsync(_context, await CredentialAsync(token),
            new InstrumentSearchRequest(query, AssetTypeSelector.SelectedItem as string ?? "Stock"), token);
        // Old results are replaced even when nothing matched; each row is displayed through
        // ResultRow.ToString.
        ResultsList.ItemsSource = results.Select(result => new ResultRow(result)).ToArray();
        _status.Text = results.Length == 0 ? "No matching instruments." : $"{results.Length} result(s). Select one, then Resolve and add.";
    }

    private async Task ResolveAsync(CancellationToken token)
    {
        // With no row selected nothing is called and the status text stays as it was.
        if (ResultsList.SelectedItem is not ResultRow row) return;
        _status.Text = "Resolving contract…";
        var instrument = await _discovery.ResolveAsync(_context, await CredentialAsync(token), row.Result, token);
        // The broker's symbol is swapped for the workspace's suggested alias before the callback
        // sees the instrument.
        instrument = instrument with { Symbol = _workspace.SuggestExecutionInstrumentAlias(instrument) };
        _add(_context, instrument);
        _status.Text = $"{instrument.Symbol} added. Review its alias and sizing rules before arming.";
    }

    private sealed record ResultRow(InstrumentSearchResult Result)
    {
        /// <summary>
        /// Exchange, currency and expiry are left out when null, so a bare stock row reads like
        /// "ABC · Example · Stock · id 42".
        /// </summary>
        public override string ToString() =>
            $"{Result.Symbol} · {Result.Name} · {Result.AssetType}" + (Result.Exchange is null ? "" : " · " + Result.Exchange) +
            (Result.Currency is null ? "" : " · " + Result.Currency) + (Result.Expiry is null ? "" : " · " + Result.Expiry) + $" · id {Result.BrokerInstrumentId}";
    }
}

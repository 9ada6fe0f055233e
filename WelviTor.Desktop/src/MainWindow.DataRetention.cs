/*
 * Shows datasets that were unloaded earlier, lets the user restore or permanently remove the
 * selected ones, and lists the per-dataset results of the latest operation. Refresh asks the owner
 * window to refresh its catalog, reads the unloaded list from the session on a worker thread, then
 * rebinds the grid and keeps the selection by dataset id. Restore and delete send the selected ids
 * to owner methods, then show the result in the activity grid and status line. Button states are
 * recomputed after selection changes, session changes and each operation. Load and click handlers
 * go through Handle, which turns exceptions into status text.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed class DatasetRetentionWindow : Window
{
    private readonly MainWindow _owner;
    private readonly StudioSession _session;
    private readonly TextBlock _status = new();
    private readonly DataGrid _activity = new();
    /// <summary>
    /// Set when the window closes, so async continuations that finish later leave the closed
    /// window's controls alone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Each reload takes the next value. A reload whose background read finishes after a newer
    /// reload started, or after closing, throws away its results.
    /// </summary>
    private long _readVersion;
    public DataGrid DatasetsGrid { get; } = new();
    public Button RestoreSelectedButton { get; } = new();
    public Button DeleteSelectedButton { get; } = new();
    public Button RefreshButton { get; } = new();
    public string StatusText => _status.Text;
    /// <summary>
    /// Holds whatever ShowActivity last displayed, from a restore, a delete or an outside caller.
    /// LastRestoreResult is set only by restores.
    /// </summary>
    public DatasetLifecycleResult? LastResult { get; private set; }
    public DatasetLifecycleResult? LastRestoreResult { get; private set; }
    public StudioThemeMode CurrentTheme => StudioTheme.GetMode(this);

    public DatasetRetentionWindow(MainWindow owner, StudioSession session)
    {
        _owner = owner; _session = session;
        Title = "Unloaded datasets — WelviTorer Studio"; Width = 1080; Height = 620; MinWidth = 840; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        AutomationProperties.SetAutomationId(this, "DatasetRetentionWindow");
        Content = BuildContent();
        // These handlers are removed in Closed. Without that, the owner and session would keep
        // calling into a closed window.
        _owner.ThemeChanged += ApplyTheme; _session.Changed += SessionChanged;
        Loaded += async (_, _) => await Handle(RefreshAsync);
        // Bumping _readVersion here makes any ReloadAsync still waiting on its worker read drop
        // its results.
        Closed += (_, _) => { _closed = true; _readVersion++; _owner.ThemeChanged -= ApplyTheme; _session.Changed -= SessionChanged; };
        DatasetsGrid.SelectionChanged += (_, _) => UpdateActions();
        UpdateActions();
    }

    private FrameworkElement BuildContent()
    {
        var page = new Grid { Margin = new Thickness(24) };
        // Six rows: heading, action buttons, the dataset grid filling the remaining height,
        // activity heading, a fixed 108-pixel activity grid, and the status line.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(108), GridLength.Auto })
            page.RowDefinitions.Add(new RowDefinition { Height = height });
        void Row(UIElement element, int row)
        { Grid.SetRow(element, row); page.Children.Add(element); }
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock { Text = "Previously unloaded data", FontSize = 25, FontWeight = FontWeights.SemiBold });
        var explanation = new TextBlock
        {
            Text = "These entries were unloaded using an earlier version and retain their original restore deadlines. New unloads are permanent. Unload permanently queues workspace copies for background cleanup; original import files are kept.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 16), FontSize = 12
        };
        StudioTheme.Bind(explanation, TextBlock.ForegroundProperty, "Studio.Muted");
        heading.Children.Add(explanation); Row(heading, 0);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        RestoreSelectedButton.Content = "Restore selected"; RestoreSelectedButton.Margin = new Thickness(0, 0, 8, 0); StudioTheme.Primary(RestoreSelectedButton);
        AutomationProperties.SetAutomationId(RestoreSelectedButton, "RestoreSelectedData");
        RestoreSelectedButton.Click += async (_, _) => await Handle(async () => await RestoreSelectedAsync());
        actions.Children.Add(RestoreSelectedButton);
        DeleteSelectedButton.Content = "Unload permanently…"; DeleteSelectedButton.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetAutomationId(DeleteSelectedButton, "DeleteUnloadedDataForever");
        DeleteSelectedButton.Click += async (_, _) => await Handle(async () => await DeleteSelectedAsync());
        actions.Children.Add(DeleteSelectedButton);
        RefreshButton.Content = "Refresh"; AutomationProperties.SetAutomationId(RefreshButton, "RefreshUnloadedData");
        RefreshButton.Click += async (_, _) => await Handle(RefreshAsync);
        actions.Children.Add(RefreshButton); Row(actions, 1);
        // Extended selection allows Ctrl-click multi-select, which the status text tells the user
        // about.
        ConfigureGrid(DatasetsGrid, "UnloadedDatasetsGrid"); DatasetsGrid.SelectionMode = DataGridSelectionMode.Extended;
        AddColumn(DatasetsGrid, "Dataset", "Manifest.Metadata.DisplayName", 2);
        AddColumn(DatasetsGrid, "Symbol", "Manifest.Metadata.Instrument.Symbol", 0.7);
        AddColumn(DatasetsGrid, "Unloaded UTC", nameof(UnloadedDataset.UnloadedUtc), 1.3, "yyyy-MM-dd HH:mm:ss");
        AddColumn(DatasetsGrid, "Restore before UTC", nameof(UnloadedDataset.RetainUntilUtc), 1.3, "yyyy-MM-dd HH:mm:ss");
        AddColumn(DatasetsGrid, "Expired", nameof(UnloadedDataset.IsExpired), 0.5);
        Row(DatasetsGrid, 2);
        var operationHeading = new TextBlock { Text = "Latest operation · per-dataset results", FontWeight = FontWeights.SemiBold, FontSize = 11, Margin = new Thickness(0, 14, 0, 8) };
        StudioTheme.Bind(operationHeading, TextBlock.ForegroundProperty, "Studio.Muted"); Row(operationHeading, 3);
        ConfigureGrid(_activity, "DatasetLifecycleResults"); AddColumn(_activity, "Dataset ID", "DatasetId", 2); AddColumn(_activity, "Result", "Status", 0.8); AddColumn(_activity, "Details", "Error", 2); Row(_activity, 4);
        _status.TextWrapping = TextWrapping.Wrap; _status.FontSize = 11; _status.Margin = new Thickness(0, 12, 0, 0);
        StudioTheme.Bind(_status, TextBlock.ForegroundProperty, "Studio.Muted");
        AutomationProperties.SetAutomationId(_status, "RetentionStatus");
        Row(ErrorPresentation.Wrap(_status, "RetentionStatus"), 5);
        return page;
    }

    private static void ConfigureGrid(DataGrid grid, string id)
    {
        grid.AutoGenerateColumns = false; grid.IsReadOnly = true; grid.CanUserAddRows = false; grid.CanUserDeleteRows = false;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column; grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal; grid.EnableRowVirtualization = true; grid.BorderThickness = new Thickness(1);
        AutomationProperties.SetAutomationId(grid, id);
    }

    /// <summary>
    /// Widths are star-proportional, so a width of 2 against 0.7 gets about 2.86 times the space,
    /// never under 70 pixels. The path may be a nested property path such as
    /// Manifest.Metadata.DisplayName.
    /// </summary>
    private static void AddColumn(DataGrid grid, string header, string path, double width, string? format = null)
    {
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path) { StringFormat = format },
            Width = new DataGridLength(width, DataGridLengthUnitType.Star),
            MinWidth = 70
        });
    }

    public async Task RefreshAsync()
    {
        // The owner's catalog refresh is awaited in full before the list is read again.
        await _owner.RefreshCatalogAsync();
        await ReloadAsync();
    }

    internal async Task ReloadAsync()
    {
        var version = ++_readVersion;
        // Selection is recorded by dataset id before ItemsSource is replaced, because the reloaded
        // rows are new objects. Ids are compared ordinally.
        var selected = DatasetsGrid.SelectedItems.Cast<UnloadedDataset>().Select(item => item.Manifest.DatasetId)
            .ToHashSet(StringComparer.Ordinal);
        // The session read runs on a worker thread so the UI stays responsive.
        var items = await Task.Run(_session.GetUnloadedDatasets);
        // Example: reloads 3 and 4 start; if 3 returns last, 3 != 4 and its stale list is not
        // bound over 4's.
        if (_closed || version != _readVersion) return;
        DatasetsGrid.ItemsSource = items;
        // Rows whose ids were selected before are selected again. Ids no longer in the list simply
        // drop out of the selection.
        foreach (var item in items.Where(item => selected.Contains(item.Manifest.DatasetId)))
            DatasetsGrid.SelectedItems.Add(item);
        _status.Text = items.Length == 0 ? "No unloaded datasets. Bundled samples always remain active." : $"{items.Length} unloaded dataset(s). Ctrl-click to select more than one for Restore or Unload permanently. The exact restore deadline is shown in UTC.";
        UpdateActions();
    }

    public async Task<DatasetLifecycleResult> RestoreSelectedAsync()
    {
        // Every selected row's id is sent, including expired rows.
        var ids = DatasetsGrid.SelectedItems.Cast<UnloadedDataset>().Select(item => item.Manifest.DatasetId).ToArray();
        // Handle shows this message in the status line when the user clicked with nothing
        // selected.
        if (ids.Length == 0) throw new InvalidOperationException("Select unloaded datasets to restore.");
        var result = await _owner.RestoreUnloadedDatasetsAsync(ids);
        LastRestoreResult = result;
        if (!_closed) { ShowActivity(result); }
        return result;
    }

    /// <summary>
    /// A non-null confirm replaces the message box; it gets the prompt text and returns the answer.
    /// Null is returned when the user declines, and nothing is deleted.
    /// </summary>
    public async Task<DatasetLifecycleResult?> DeleteSelectedAsync(Func<string, bool>? confirm = null)
    {
        // Checked first, before any selection or prompt work.
        if (_session.IsBusy) throw new InvalidOperationException("Wait for the current operation before deleting datasets.");
        var items = DatasetsGrid.SelectedItems.Cast<UnloadedDataset>().ToArray();
        if (items.Length == 0) throw new InvalidOperationException("Select previously unloaded datasets to remove permanently.");
        var ids = items.Select(item => item.Manifest.DatasetId).ToArray();
        // The preview lists at most 12 datasets. With 15 selected it shows 12 lines plus "… and 3
        // more".
        var preview = string.Join("\n", items.Take(12).Select(item => item.Manifest.Metadata.DisplayName + " · " + item.Manifest.DatasetId));
        if (items.Length > 12) preview += $"\n… and {items.Length - 12} more";
        var message = $"Permanently unload {items.Length} dataset(s) from Studio?\n\n{preview}\n\nThe entries cannot be restored. Workspace copies will be reclaimed in the background. Original import files and saved results are kept; replaying those results requires importing the data again.";
        // The message box defaults to No, so pressing Enter does not confirm.
        bool confirmed = confirm?.Invoke(message) ??
            MessageBox.Show(this, message, "Unload permanently from Studio",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        if (!confirmed) return null;
        var result = await _owner.DeleteUnloadedDatasetsAsync(ids);
        // The list is reloaded before the result is shown, so removed rows disappear. Both steps
        // are skipped if the window closed while waiting.
        if (!_closed) { await ReloadAsync(); ShowActivity(result); }
        return result;
    }

    public void ShowActivity(DatasetLifecycleResult result, string? summary = null)
    {
        LastResult = result; _activity.ItemsSource = result.Items;
        // Over 1000 items without a given summary, a placeholder is shown and the totals are
        // computed off the UI thread.
        if (summary is null && result.Items.Length > 1000)
        {
            _status.Text = "Preparing operation totals…";
            // Not awaited, so ShowActivity returns at once. Errors in the background summary are
            // not observed here.
            _ = CompleteActivitySummaryAsync(result);
        }
        else _status.Text = summary ?? MainWindow.LifecycleSummary(result);
        UpdateActions();
    }

    private async Task CompleteActivitySummaryAsync(DatasetLifecycleResult result)
    {
        var summary = await Task.Run(() => MainWindow.LifecycleSummary(result));
        // The reference check stops an older summary from overwriting the status after a newer
        // result has been shown.
        if (!_closed && ReferenceEquals(LastResult, result)) _status.Text = summary;
    }

    private void ApplyTheme(StudioThemeMode mode) => StudioTheme.Apply(this, mode);
    /// <summary>
    /// The session may raise Changed off the UI thread. The call is then queued on the dispatcher
    /// at DataBind priority, and skipped once the window closed or the dispatcher is shutting down.
    /// </summary>
    private void SessionChanged()
    {
        if (_closed || Dispatcher.HasShutdownStarted) return;
        if (Dispatcher.CheckAccess()) UpdateActions();
        else Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(UpdateActions));
    }
    /// <summary>
    /// Restore needs a non-busy session and at least one selected row that is not expired. Unload
    /// permanently needs a non-busy session and any selection. Refresh needs only a non-busy
    /// session.
    /// </summary>
    private void UpdateActions() { RestoreSelectedButton.IsEnabled = !_session.IsBusy && DatasetsGrid.SelectedItems.Cast<UnloadedDataset>().Any(item => !item.IsExpired); DeleteSelectedButton.IsEnabled = !_session.IsBusy && DatasetsGrid.SelectedItems.Count > 0; RefreshButton.IsEnabled = !_session.IsBusy; }
    /// <summary>
    /// Cancellation gets a short notice and other exceptions go to ErrorPresentation. After
    /// closing, nothing is written to the status line.
    /// </summary>
    private async Task Handle(Func<Task> action)
    { try { await action(); } catch (OperationCanceledException) { if (!_closed) _status.Text = "Dataset action cancelled."; } catch (Exception exception) { if (!_closed) ErrorPresentation.Show(_status, exception, ErrorContext.DataCatalog); } }
}

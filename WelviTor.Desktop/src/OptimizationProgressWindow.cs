/*
 * Shows the live state of an optimization's trials in a sortable grid, with a summary line and a
 * cancel button. Progress events only record the newest value per trial ordinal in a concurrent
 * map. A 150 ms dispatcher timer then drains that map in batches into TrialRow objects that the
 * grid displays. A user close before Complete is turned into a cancel request and refused.
 * Complete stops the timer, unsubscribes, and lets the window close.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using WelviTor.Research;
using WelviTor.Studio;

namespace WelviTor.Desktop;

/// <summary>
/// Displays accepted and completed parameter experiments while an optimization runs.
/// Scheduler progress events are queued and applied to the grid by this window's dispatcher timer.
/// </summary>
public sealed class OptimizationProgressWindow : Window
{
    private readonly StudioSession session;
    private readonly ObservableCollection<TrialRow> rows = new();
    /// <summary>
    /// Index from trial ordinal to its row, kept in step with rows, so a later event for the same
    /// ordinal updates the existing row instead of adding a duplicate.
    /// </summary>
    private readonly Dictionary<int, TrialRow> byOrdinal = new();
    /// <summary>
    /// Holds only the newest progress per ordinal. Receive writes it and RefreshTrials removes
    /// entries as it applies them.
    /// </summary>
    private readonly ConcurrentDictionary<int, SearchTrialProgress> pending = new();
    private readonly DispatcherTimer timer;
    private readonly ICollectionView trialView;
    /// <summary>
    /// True only when the view accepted live sorting. RefreshTrials then relies on PropertyChanged
    /// to move rows and skips the full view refresh.
    /// </summary>
    private readonly bool liveSorting;
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) };
    private readonly Button cancel = new() { Content = "Cancel optimization", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly int maximumEvaluations;
    /// <summary>
    /// Set by Complete so the Closing handler stops refusing to close.
    /// </summary>
    private bool complete;
    /// <summary>
    /// Set once the window has closed. After that, Receive, RefreshTrials and Complete do nothing.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Makes RequestCancel act only once and switches the summary to the cancelling message.
    /// </summary>
    private bool cancelRequested;
    public DataGrid TrialsGrid { get; } = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        EnableRowVirtualization = true,
        EnableColumnVirtualization = true,
        SelectionMode = DataGridSelectionMode.Single
    };
    /// <summary>Current high-level trial counts displayed while the window is open.</summary>
    public string StatusText => summary.Text;
    public OptimizationProgressWindow(StudioSession session, int maximumEvaluations, StudioThemeMode theme)
    {
        this.session = session;
        this.maximumEvaluations = maximumEvaluations;
        Title = "Search trials — WelviTorer Studio";
        Width = 1150;
        Height = 600;
        MinWidth = 720;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExecutionChartRendering.Install(this);
        StudioTheme.Install(this, theme);

        Grid content = new() { Margin = new Thickness(22) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.Children.Add(new TextBlock { Text = "Search trials", FontSize = 24 });
        Grid.SetRow(summary, 1);
        content.Children.Add(summary);

        foreach ((string header, string path, double width) in new[]
        {
            ("Trial", "Ordinal", 65.0),
            ("Candidate", "CandidateId", 95.0),
            ("Status", "Status", 115.0),
            ("Fills", "Fills", 65.0),
            ("Score", "Score", 95.0),
            ("Worker ms", "WorkerMilliseconds", 100.0),
            ("Parameters", "Parameters", 350.0),
            ("Error", "Error", 500.0)
        })
        {
            // Parameters gets a template column with a read-only TextBox so users can select and
            // copy parts of the parameter text.
            if (path == "Parameters")
                TrialsGrid.Columns.Add(ParameterColumn(width));
            else
                TrialsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), SortMemberPath = path == "Status" ? "StatusPriority" : path, Width = width });
        }
        ScrollViewer.SetCanContentScroll(TrialsGrid, true);
        VirtualizingPanel.SetVirtualizationMode(TrialsGrid, VirtualizationMode.Recycling);
        trialView = CollectionViewSource.GetDefaultView(rows);
        // The default order is StatusPriority, then Ordinal. For example, trial 1 finished, trial
        // 2 running and trial 3 queued display as 2, 3, 1.
        trialView.SortDescriptions.Add(new SortDescription("StatusPriority", ListSortDirection.Ascending));
        trialView.SortDescriptions.Add(new SortDescription("Ordinal", ListSortDirection.Ascending));
        if (trialView is ICollectionViewLiveShaping liveShaping && liveShaping.CanChangeLiveSorting)
        {
            // Lists every property a column can sort by, so live sorting moves a row whenever
            // TrialRow raises PropertyChanged for any of them.
            foreach (string sortProperty in new[] { nameof(TrialRow.StatusPriority), nameof(TrialRow.Status), nameof(TrialRow.Ordinal),
                nameof(TrialRow.CandidateId), nameof(TrialRow.Fills), nameof(TrialRow.Score), nameof(TrialRow.WorkerMilliseconds),
                nameof(TrialRow.Parameters), nameof(TrialRow.Error) })
            {
                liveShaping.LiveSortingProperties.Add(sortProperty);
            }
            liveShaping.IsLiveSorting = true;
            // The value is read back rather than assumed, and IsLiveSorting is a nullable bool,
            // hence the comparison with true.
            liveSorting = liveShaping.IsLiveSorting == true;
        }
        TrialsGrid.ItemsSource = trialView;
        // Shows the ascending sort arrow on the Status header to match the initial sort
        // description. Exactly one column has that header.
        TrialsGrid.Columns.Single(x => Equals(x.Header, "Status")).SortDirection = ListSortDirection.Ascending;
        AutomationProperties.SetAutomationId(TrialsGrid, "LiveSearchTrials");
        Grid.SetRow(TrialsGrid, 2);
        content.Children.Add(TrialsGrid);

        cancel.Margin = new Thickness(0, 12, 0, 0);
        cancel.Click += (_, _) => RequestCancel();
        AutomationProperties.SetAutomationId(cancel, "CancelOptimization");
        Grid.SetRow(cancel, 3);
        content.Children.Add(cancel);
        Content = content;

        // Background priority lets input and rendering run before a batch of trial updates.
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) => RefreshTrials();
        Loaded += (_, _) => timer.Start();
        Closing += (_, e) =>
        {
            // Until Complete has run, a close attempt is refused and becomes a cancel request, so
            // the window stays open while workers stop.
            if (!complete)
            {
                e.Cancel = true;
                RequestCancel();
            }
        };
        Closed += (_, _) =>
        {
            // Set first so that Receive ignores events that arrive while the handler unsubscribes
            // and clears the queue.
            closed = true;
            timer.Stop();
            session.SearchTrialProgress -= Receive;
            pending.Clear();
        };
        session.SearchTrialProgress += Receive;
        // Fills the summary text right away instead of waiting for the first timer tick.
        RefreshTrials();
    }

    private static DataGridTemplateColumn ParameterColumn(double width)
    {
        // The factory builds a fresh TextBox for each cell the grid creates or recycles.
        FrameworkElementFactory text = new(typeof(TextBox));
        text.SetBinding(TextBox.TextProperty, new Binding(nameof(TrialRow.Parameters)) { Mode = BindingMode.OneWay });
        text.SetValue(TextBox.IsReadOnlyProperty, true);
        // Keeps the caret visible in the read-only box so keyboard selection, such as Ctrl+A, is
        // possible.
        text.SetValue(TextBox.IsReadOnlyCaretVisibleProperty, true);
        text.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        text.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        text.SetValue(Control.PaddingProperty, new Thickness(4, 0, 4, 0));
        text.SetValue(MarginProperty, new Thickness(0));
        text.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(TextBox.TextWrappingProperty, TextWrapping.NoWrap);
        text.SetValue(HeightProperty, 30d);
        text.SetValue(MinHeightProperty, 0d);
        text.SetValue(AutomationProperties.AutomationIdProperty, "TrialParametersText");
        text.SetValue(ToolTipProperty, "Select parameter text and press Ctrl+C to copy. Ctrl+A selects the full parameter list.");
        return new DataGridTemplateColumn
        {
            Header = "Parameters",
            Width = width,
            SortMemberPath = nameof(TrialRow.Parameters),
            ClipboardContentBinding = new Binding(nameof(TrialRow.Parameters)),
            CellTemplate = new DataTemplate { VisualTree = text }
        };
    }

    /// <summary>Accepts the scheduler event without touching WPF; updates for the same ordinal coalesce.</summary>
    private void Receive(SearchTrialProgress value)
    {
        // The indexer overwrites any earlier value. If ordinal 7 reports queued and then running
        // before a tick, only running is shown.
        if (!closed)
            pending[value.Ordinal] = value;
    }

    private void RequestCancel()
    {
        // A second click or a repeated close attempt does nothing more.
        if (cancelRequested)
            return;
        cancelRequested = true;
        cancel.IsEnabled = false;
        cancel.Content = "Cancelling…";
        // The window stays open after asking the session to cancel. Closing still waits for
        // Complete.
        session.Cancel();
        RefreshTrials();
    }

    /// <summary>Materializes a bounded batch onto the WPF dispatcher.</summary>
    public void RefreshTrials()
    {
        if (closed)
            return;
        bool changed = false;
        // Takes the 128 lowest pending ordinals from a snapshot of the keys. Assuming nothing new
        // arrives, 300 pending updates are applied as 128, 128 and 44 over three ticks.
        foreach (int ordinal in pending.Keys.Order().Take(128))
        {
            // Skips an ordinal that is no longer pending. A value that Receive writes after the
            // removal stays queued for the next tick.
            if (!pending.TryRemove(ordinal, out SearchTrialProgress? value))
                continue;
            changed = true;
            if (!byOrdinal.TryGetValue(ordinal, out TrialRow? row))
            {
                row = new TrialRow(value);
                byOrdinal.Add(ordinal, row);
                rows.Add(row);
            }
            else
                row.Update(value);
        }
        // Without live sorting, the view is refreshed once per batch that changed, so rows move to
        // match their new status.
        if (changed && !liveSorting)
            trialView.Refresh();

        int running = rows.Count(x => x.Status == "running");
        int queued = rows.Count(x => x.Status is "queued" or "not started");
        // Finished counts every row that is neither running nor queued or not started, so failed
        // trials count as finished.
        int finished = rows.Count - running - queued;
        // The cancelling message takes precedence. Then, with no rows yet, the session status is
        // shown. Otherwise the summary shows the counts.
        summary.Text = cancelRequested
            ? "Cancelling. Waiting for workers to stop and results to be saved…"
            : rows.Count == 0 ? session.Status + " · Trials will appear as they are scheduled." : $"{finished:N0} finished · {running:N0} running · {queued:N0} queued · evaluation limit {maximumEvaluations:N0}. Results remain available after this window closes.";
    }

    public void Complete()
    {
        if (closed)
            return;
        // Must be set before Close, or the Closing handler would refuse the close and request a
        // cancel.
        complete = true;
        timer.Stop();
        session.SearchTrialProgress -= Receive;
        // Close raises Closed, whose handler sets closed and clears the pending queue.
        Close();
    }

    /// <summary>
    /// Virtualized row backing one accepted parameter experiment.
    /// It implements INotifyPropertyChanged so the grid avoids rebinding the full collection on progress updates.
    /// </summary>
    public sealed class TrialRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The whole snapshot is replaced on each update, and every property reads through it.
        /// </summary>
        private SearchTrialProgress value;
        public TrialRow(SearchTrialProgress value) => this.value = value;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public int Ordinal => value.Ordinal;
        public string? CandidateId => value.CandidateId;
        public string Status => value.Status;
        /// <summary>Running work first, then accepted work that may not yet have a worker.</summary>
        public int StatusPriority => Status switch { "running" => 0, "queued" or "not started" => 1, _ => 2 };
        public string Parameters => value.Parameters;
        public decimal? Score => value.Score;
        public long? Fills => value.Fills;
        public double? WorkerMilliseconds => value.WorkerMilliseconds;
        public string? Error => value.Error;

        /// <summary>
        /// Raises PropertyChanged only for fields that differ from the previous snapshot, keeping
        /// the grid and live sorting work per update small.
        /// </summary>
        internal void Update(SearchTrialProgress next)
        {
            SearchTrialProgress previous = value;
            value = next;
            if (previous.Status != next.Status)
            {
                Changed(nameof(Status));
                // StatusPriority is derived from Status, so it must be raised with it or live
                // sorting by priority would not move the row.
                Changed(nameof(StatusPriority));
            }
            if (previous.CandidateId != next.CandidateId)
                Changed(nameof(CandidateId));
            if (previous.Parameters != next.Parameters)
                Changed(nameof(Parameters));
            if (previous.Score != next.Score)
                Changed(nameof(Score));
            if (previous.Fills != next.Fills)
                Changed(nameof(Fills));
            if (previous.WorkerMilliseconds != next.WorkerMilliseconds)
                Changed(nameof(WorkerMilliseconds));
            if (previous.Error != next.Error)
                Changed(nameof(Error));
        }

        private void Changed(string property) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
    }
}

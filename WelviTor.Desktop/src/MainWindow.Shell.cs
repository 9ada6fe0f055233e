/*
 * Builds the main window's shell: a fixed left navigation column, and a right area that holds the
 * page title, a shared page host and a status, cancel and progress row. It also builds the
 * dashboard page, catalogue date fields with calendar popups, and a cached lookup of workflow data
 * suggestions. Navigate swaps the page content and subtitle, and refreshes the workflow catalogue
 * when it was marked dirty. Open chart windows are tracked in _chartWindows. Closing the owner is
 * cancelled until every chart's CloseSafelyAsync has finished; after that, the close is handed to
 * QueueOwnerCloseAfterCleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelviTor.Data;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a 270-wide stack holding a heading, the given text box and a calendar button. The
    /// through flag only changes the button's automation id and tooltip wording ("end" or "start").
    /// The heading shows the display time zone id and is kept current through
    /// DisplayPreferencesChanged.
    /// </summary>
    private FrameworkElement CatalogDateField(string label, TextBox input, bool through)
    {
        var stack = new StackPanel { Width = 270, Margin = new Thickness(0, 0, 12, 0) };
        var heading = Label(label + " · " + Preferences.DisplayTimeZoneId, 11, FontWeights.SemiBold, Muted);
        stack.Children.Add(heading);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        input.ToolTip = "Optional. Year: 2021 · Date: 2021-06-30. End years/dates include the whole period. ISO timestamps with an explicit offset also work.";
        input.Margin = new Thickness(0, 0, 4, 0);
        grid.Children.Add(input);
        var calendar = new System.Windows.Controls.Calendar { SelectionMode = CalendarSelectionMode.SingleDate };
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            Child = calendar, StaysOpen = false,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            PlacementTarget = input, AllowsTransparency = true
        };
        // Opens the popup at the typed date if there is one, otherwise at today's date in the
        // display time zone. It then focuses the calendar so keyboard selection works at once.
        void Toggle()
        {
            // Only an exact yyyy-MM-dd text such as "2021-06-30" positions the calendar. A year
            // such as "2021" or a full ISO timestamp fails this parse and falls back to today,
            // converted from UTC into the display zone.
            if (DateTime.TryParseExact(input.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var selected)) calendar.DisplayDate = selected;
            else calendar.DisplayDate = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,
                TimeZoneInfo.FindSystemTimeZoneById(Preferences.DisplayTimeZoneId)).Date;
            popup.IsOpen = true;
            calendar.Focus();
        }
        var button = Button("▦", through ? "CatalogThroughCalendar" : "CatalogFromCalendar", Toggle);
        button.ToolTip = "Choose " + (through ? "end" : "start") + " date";
        // Gives the icon-only button an accessible name taken from its tooltip, because the "▦"
        // glyph means nothing to screen readers.
        System.Windows.Automation.AutomationProperties.SetName(button, button.ToolTip.ToString());
        button.Margin = new Thickness(0);
        button.Padding = new Thickness(9, 0, 9, 0);
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        // Picking a date writes it back in the same yyyy-MM-dd invariant form that Toggle parses,
        // then closes the popup and returns focus to the text box.
        calendar.SelectedDatesChanged += (_, _) =>
        {
            // SelectedDate is null when the selection is cleared; the handler then leaves the text
            // and the popup as they are.
            if (calendar.SelectedDate is not { } date) return;
            input.Text = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            popup.IsOpen = false;
            input.Focus();
        };
        stack.Children.Add(grid);
        // When display preferences change, the heading is relabelled and the catalogue filters are
        // applied again, so the existing filter text is re-evaluated under the new settings.
        DisplayPreferencesChanged += _ =>
        {
            heading.Text = label + " · " + Preferences.DisplayTimeZoneId;
            ApplyCatalogFilters();
        };
        // StaysOpen = false only closes the popup on an outside click, so the popup is closed
        // explicitly when the window closes.
        Closed += (_, _) => popup.IsOpen = false;
        return stack;
    }

    /// <summary>
    /// Memoises WorkflowPreparation.Suggest for the current dataset list, so repeated presentation
    /// refreshes with the same inputs reuse one result.
    /// </summary>
    private WorkflowDataSuggestion CachedWorkflowSuggestion(WorkflowRequirements requirements,
        IReadOnlyDictionary<string, string> parameters)
    {
        // Invalidation is by reference. Assigning a new _datasets list drops every cached entry,
        // but changing the same list in place does not.
        if (!ReferenceEquals(_suggestionCatalog, _datasets))
        {
            _suggestionCatalog = _datasets;
            _suggestions.Clear();
        }
        // The key is JSON of the requirements plus the parameters sorted by ordinal key.
        // Dictionaries with the same entries in a different insertion order therefore map to the
        // same entry.
        var key = JsonSerializer.Serialize(new
        {
            requirements,
            parameters = parameters.OrderBy(entry => entry.Key, StringComparer.Ordinal)
        });
        if (_suggestions.TryGetValue(key, out var cached)) return cached;
        // The bound is coarse: once 32 entries exist, the whole cache is emptied before the 33rd
        // is stored, rather than evicting a single entry.
        if (_suggestions.Count >= 32) _suggestions.Clear();
        return _suggestions[key] = WorkflowPreparation.Suggest(_datasets, requirements, parameters);
    }

    /// <summary>
    /// Resets the data selection for one workflow operation and records on its edit state that the
    /// user cleared it. The workflow view is then refreshed with no validation results.
    /// </summary>
    public void ClearWorkflowData(WorkflowOperation operation)
    {
        // Throws while a session operation is running, so the data in use cannot change under it.
        if (_session.IsBusy)
            throw new InvalidOperationException("Wait for the active operation before clearing data.");
        // In advanced JSON mode the JSON text is also rewritten with no dataset ids and no
        // instruments. Every other setting in the choice is carried over by the with expressions.
        if (WorkflowMode(operation) == WorkflowInputMode.AdvancedJson)
        {
            var choice = ReadDataChoiceJson(operation);
            WriteWorkflowJson(operation, choice with
            {
                DatasetIds = [],
                Configuration = choice.Configuration with { Instruments = [] }
            });
        }
        // Stores an empty choice list for the operation instead of removing its entry.
        _workflowDatasetChoices[operation] = [];
        _workflowExecutionModes.Remove(operation);
        var edits = WorkflowEditsFor(operation);
        // Turns off automatic data for the operation and marks the data as cleared, so the note
        // below describes the state the user sees.
        edits.AutomaticData = false;
        edits.DataCleared = true;
        edits.Note = "Data cleared. Choose data to start a new selection.";
        ClearWorkflowValidation();
        RefreshWorkflowPresentation();
        _status.Text = operation + ": data cleared. Choose data to start a new selection.";
    }

    /// <summary>
    /// Returns a snapshot array, so callers can enumerate it while charts open or close.
    /// </summary>
    public IReadOnlyList<ChartWindow> OpenChartWindows => _chartWindows.ToArray();

    /// <summary>
    /// Opens a chart window owned by this window and tracks it until it closes.
    /// </summary>
    public ChartWindow OpenChart(string? datasetId = null)
    {
        // No new chart may start once the owner has begun closing its charts.
        if (_closingCharts) throw new InvalidOperationException("The workspace window is closing.");
        // Dataset fallback chain: the explicit id, then the selected catalogue row, then the first
        // dataset in catalogue order that is selected and is a bar, trade or quote kind. If none
        // matches, null is passed on.
        datasetId ??= (DataGrid.SelectedItem as CatalogRow)?.DatasetId
            ?? _datasets.FirstOrDefault(dataset => _selectedDatasetIds.Contains(dataset.DatasetId)
                && dataset.Metadata.Kind is DataKind.Bar or DataKind.Trade or DataKind.Quote)?.DatasetId;
        var chart = new ChartWindow(_session, datasetId, ConsolidateDailyDatasets.IsChecked == true, _datasets) { Owner = this };
        _chartWindows.Add(chart);
        // Removing the chart on Closed keeps _chartWindows limited to charts that are still open.
        chart.Closed += (_, _) => _chartWindows.Remove(chart);
        chart.Show();
        return chart;
    }

    /// <summary>
    /// Closing handler that holds the owner open until every chart window has closed through its
    /// own async cleanup.
    /// </summary>
    private async void CloseChartsBeforeOwner(object? sender, CancelEventArgs args)
    {
        // Respects a cancellation already made by another Closing handler.
        if (args.Cancel) return;
        // A second close, after the charts are done or when none are open, passes through
        // untouched.
        if (_chartsClosedForOwner || _chartWindows.Count == 0) return;
        // Cancel must be set before the first await, because the close decision is read as soon as
        // the handler returns to its caller.
        args.Cancel = true;
        // Further close attempts while charts are still closing stay cancelled and start no second
        // round.
        if (_closingCharts) return;
        _closingCharts = true;
        try
        {
            // A snapshot is awaited because each chart's Closed handler removes it from
            // _chartWindows while this runs.
            await Task.WhenAll(_chartWindows.ToArray().Select(chart => chart.CloseSafelyAsync()));
        }
        finally
        {
            // Set in finally so the owner close is queued even if a chart's close task fails.
            _chartsClosedForOwner = true;
            QueueOwnerCloseAfterCleanup();
        }
    }

    public CheckBox ConsolidateDailyDatasets { get; }
    public CodeEditor SourceEditor { get; }
    public TextBox StrategyTypeEditor { get; }
    public DataGrid DataGrid { get; }
    public DataGrid DiagnosticsGrid { get; }
    public DataGrid OutcomesGrid { get; }
    public DataGrid PositionsGrid { get; }
    public DataGrid OrdersGrid { get; }
    public WorkspaceOutcome LastOutcome { get; private set; }
    public StudioPage CurrentPage { get; private set; }

    /// <summary>
    /// Returns a copy sorted by ordinal, so callers see a stable order whatever the set's internal
    /// order is.
    /// </summary>
    public IReadOnlyList<string> SelectedDatasetIds => _selectedDatasetIds.Order(StringComparer.Ordinal).ToArray();

    public void Navigate(StudioPage page)
    {
        // Only pages registered in _pages can be shown; any other value throws.
        if (!_pages.TryGetValue(page, out var content)) throw new ArgumentOutOfRangeException(nameof(page));
        // An error report in the status is cleared only on a move to a different page. Navigating
        // to the same page keeps it visible.
        if (CurrentPage != page && ErrorPresentation.GetReport(_status) is not null) _status.Text = "";
        CurrentPage = page;
        ShowPageContent(page, content);
        _pageTitle.Text = page.ToString();
        // Settings has no case of its own and receives the default subtitle.
        _pageSubtitle.Text = page switch
        {
            StudioPage.Dashboard => "A local workspace for reproducible strategy research.",
            StudioPage.Data => "Browse normalized datasets, inspect provenance, and select inputs.",
            StudioPage.Strategies => "Write C#, choose a supported strategy type, and validate the current source.",
            StudioPage.Backtest => "Replay verified data with explicit execution and accounting settings.",
            StudioPage.Optimize => "Compare parameter candidates with bounded grid or genetic search.",
            StudioPage.Research => "Separate training, validation, and independent out-of-sample windows.",
            StudioPage.Results => "Inspect verified run receipts, portfolio snapshots, and research outcomes.",
            StudioPage.Execution => "Connect, reconcile and run an exact validated strategy in an explicitly identified account.",
            StudioPage.Activation => "Review a signed licence while keeping preview and live capabilities explicit.",
            _ => "Explicit local paths for this independent preview."
        };
        UpdateNavigationAppearance();
        UpdateResultPageSpacing();
        // A dirty workflow catalogue is refreshed only when arriving on a page that uses it:
        // Backtest, Optimize or Research.
        if (_workflowCatalogueDirty && page is StudioPage.Backtest or StudioPage.Optimize or StudioPage.Research)
            OnWorkflowCatalogSelectionChanged();
    }

    private FrameworkElement BuildShell()
    {
        var shellRoot = new Grid();
        // Column 0 is the fixed 208-pixel navigation rail; column 1 takes the remaining width.
        shellRoot.ColumnDefinitions.Add(new() { Width = new GridLength(208) });
        shellRoot.ColumnDefinitions.Add(new());
        var root = new Grid { Margin = new(16,24,16,18) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var dashboard = new StackPanel { Margin = new(12,0,4,30) };
        dashboard.Children.Add(Label("WelviTorer", 17, FontWeights.SemiBold, Navy));
        var studio = Label("STUDIO", 10, FontWeights.Bold, Muted);
        studio.Margin = new Thickness(0,-4,0,13);
        dashboard.Children.Add(studio);
        var mode = Label("Independent preview", 10, FontWeights.SemiBold, Teal);
        mode.Margin = new Thickness(0);
        var badge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(7,4,7,4), Child = mode, HorizontalAlignment = HorizontalAlignment.Left };
        StudioTheme.Bind(badge, Border.BackgroundProperty, "Studio.Raised");
        dashboard.Children.Add(badge);
        root.Children.Add(dashboard);
        var nav = new StackPanel();
        // This array fixes both the order of the navigation buttons and the set of pages that get
        // one.
        foreach (var page in new[] { StudioPage.Dashboard, StudioPage.Data, StudioPage.Strategies, StudioPage.Backtest, StudioPage.Optimize, StudioPage.Research, StudioPage.Results, StudioPage.Execution, StudioPage.Settings, StudioPage.Activation })
        {
            // Each iteration captures its own page value, so every button navigates to its own
            // page.
            var button = Button(page.ToString(), "Nav" + page, () => Navigate(page));
            button.Content = NavigationContent(page, button);
            button.HorizontalContentAlignment = HorizontalAlignment.Left; button.Padding = new(12,11,10,11);
            button.BorderThickness = new(2,0,0,0); button.Margin = new(0,2,0,2); button.MinHeight = 43;
            _navigation[page] = button; nav.Children.Add(button);
        }
        Grid.SetRow(nav, 1); root.Children.Add(nav);
        var footer = new StackPanel { Margin = new(12,18,5,0) };
        footer.Children.Add(Label("LOCAL RESEARCH", 9, FontWeights.SemiBold, Muted));
        footer.Children.Add(Label("Your data. Your workspace.", 11, null, Muted));
        Grid.SetRow(footer, 2); root.Children.Add(footer);
        var left = new Border { BorderThickness = new(0,0,1,0), Child = root }; StudioTheme.Bind(left, Border.BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(left, Border.BorderBrushProperty, "Studio.Border");
        Grid.SetColumn(left, 0); shellRoot.Children.Add(left);

        var right = new Grid { Margin=new(28,24,28,0) };
        right.RowDefinitions.Add(new() { Height=GridLength.Auto });
        right.RowDefinitions.Add(new());
        right.RowDefinitions.Add(new() { Height=GridLength.Auto });
        _pageTitle.FontSize=28; _pageTitle.FontWeight=FontWeights.SemiBold;
        StudioTheme.Bind(_pageTitle,TextBlock.ForegroundProperty,"Studio.Text");
        StudioTheme.Bind(_pageSubtitle,TextBlock.ForegroundProperty,"Studio.Muted");_pageSubtitle.Margin=new(0,6,22,22);_pageSubtitle.TextWrapping=TextWrapping.Wrap;
        var heading=new Grid(); heading.ColumnDefinitions.Add(new()); heading.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var headingStack=new StackPanel();headingStack.Children.Add(_pageTitle);headingStack.Children.Add(_pageSubtitle);heading.Children.Add(headingStack);
        ThemeSelector.VerticalAlignment=VerticalAlignment.Top;Grid.SetColumn(ThemeSelector,1);heading.Children.Add(ThemeSelector);right.Children.Add(heading);
        // Both page hosts sit in the same grid cell and overlap; which one shows is left to
        // ShowPageContent.
        var pageShell=new Grid();pageShell.Children.Add(_currentPageHost);pageShell.Children.Add(_strategyPageHost);
        _pageHost.Content=pageShell;Grid.SetRow(_pageHost,1); right.Children.Add(_pageHost);
        var status = new Grid { Margin = new(0,12,0,12) };
        status.ColumnDefinitions.Add(new()); status.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        status.RowDefinitions.Add(new() { Height = GridLength.Auto });
        status.RowDefinitions.Add(new() { Height = GridLength.Auto });
        StudioTheme.Bind(_status, TextBlock.ForegroundProperty, "Studio.Muted");
        _status.TextWrapping=TextWrapping.Wrap;_status.VerticalAlignment=VerticalAlignment.Center;_status.FontSize=11;_status.Margin=new(0,6,14,6);
        System.Windows.Automation.AutomationProperties.SetAutomationId(_status, "GlobalStatus"); status.Children.Add(ErrorPresentation.Wrap(_status, "GlobalStatus"));
        // The cancel button starts collapsed and, when clicked, cancels the session's current
        // operation.
        _cancel.Content="Cancel task"; _cancel.Click+=(_,_)=>_session.Cancel(); _cancel.Visibility=Visibility.Collapsed;
        System.Windows.Automation.AutomationProperties.SetAutomationId(_cancel,"CancelTask"); Grid.SetColumn(_cancel,1); status.Children.Add(_cancel);
        // The progress bar sits under the status text and cancel button, spanning both columns.
        Grid.SetRow(_progress,1); Grid.SetColumnSpan(_progress,2); status.Children.Add(_progress);
        Grid.SetRow(status,2); right.Children.Add(status); Grid.SetColumn(right,1); shellRoot.Children.Add(right);
        return shellRoot;
    }

    /// <summary>
    /// Builds the scrollable dashboard page: an introduction with quick actions, the bundled
    /// strategies card, three statistics cards, the four workflow steps and a closing note.
    /// </summary>
    private FrameworkElement BuildDashboard()
    {
        var panel=new StackPanel();
        var intro=new StackPanel();intro.Children.Add(Label("A WORKSPACE FOR IDEAS",10,FontWeights.SemiBold,Teal));
        intro.Children.Add(Label("From a question to a reproducible result",24,FontWeights.SemiBold));
        var introText=Label("Explore historical data, develop a strategy, and follow every experiment back to its source. Start with the original synthetic sample pack.",14,null,Muted);
        introText.MaxWidth=780;introText.HorizontalAlignment=HorizontalAlignment.Left;introText.Margin=new(0,3,0,12);intro.Children.Add(introText);
        var actions=Row();actions.Margin=new(0,6,0,0);actions.Children.Add(AsyncButton("Install sample pack","InstallSamples",InstallSamplesAsync,true));actions.Children.Add(Button("Open data","OpenData",()=>Navigate(StudioPage.Data)));actions.Children.Add(Button("Edit strategy","OpenStrategies",()=>Navigate(StudioPage.Strategies)));intro.Children.Add(actions);panel.Children.Add(Card(intro,24));
        panel.Children.Add(BuildBundledStrategiesCard());
        // The negative right margin lets the three equal columns run 12 pixels past the panel
        // edge.
        var stats=new UniformGrid { Columns=3, Margin=new(0,16,-12,16) };
        stats.Children.Add(StatCard("DATASETS",_dataCount));stats.Children.Add(StatCard("SOURCE VALIDATION",_dashboardValidation));stats.Children.Add(StatCard("SAVED RUNS",_runCount));
        panel.Children.Add(stats);
        var steps=new StackPanel();steps.Children.Add(Label("Your research workflow",17,FontWeights.SemiBold));
        // Each tuple holds a step number, title and description, laid out in 42-pixel, 195-pixel
        // and remaining-width columns.
        foreach(var step in new[]{("01","Explore your data","Inspect source evidence and chart a verified historical dataset."),("02","Develop a strategy","Edit C# and validate the exact type you intend to run."),("03","Run an experiment","Prepare explicit settings, replay data, and compare candidates."),("04","Review the evidence","Separate research windows and inspect the saved outcome.")})
        {
            var row=new Grid{Margin=new(0,9,0,9)};row.ColumnDefinitions.Add(new(){Width=new(42)});row.ColumnDefinitions.Add(new(){Width=new(195)});row.ColumnDefinitions.Add(new());
            var numberText=Label(step.Item1,12,FontWeights.SemiBold,Teal);numberText.Margin=new(0);row.Children.Add(numberText);
            var titleText=Label(step.Item2,13,FontWeights.SemiBold);titleText.Margin=new(0);Grid.SetColumn(titleText,1);row.Children.Add(titleText);
            var descriptionText=Label(step.Item3,12,null,Muted);descriptionText.Margin=new(0);Grid.SetColumn(descriptionText,2);row.Children.Add(descriptionText);steps.Children.Add(row);
        }
        panel.Children.Add(Card(steps,22));
        var safety=Label("Synthetic samples demonstrate research behaviour. Broker execution starts disconnected and disarmed; live arming also requires a verified licence.",11,null,Muted);safety.Margin=new(2,14,0,8);panel.Children.Add(safety);return new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    }
}

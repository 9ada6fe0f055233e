/*
 * Shows a modal picker for the datasets of one workflow operation. The user filters catalogue rows
 * by search text, folder and daily consolidation, and chooses which feed fills orders for each
 * symbol. Two id sets hold the state: selected tracks grid picks, and previous holds the opening
 * choice. Chosen merges both sets through WorkflowDatasetSelection.MergeComplementary. Filter
 * changes rebuild the grid in ApplyFilter, and grid or feed-mode changes go through UpdateReview,
 * which refreshes counts, details, the summary, the feed selectors and validation. AcceptSelection
 * validates again and publishes ids and modes before it closes with DialogResult true, while
 * Cancel empties both and returns false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

/// <summary>
/// Event handlers wired in the constructor all end in ApplyFilter or UpdateReview, so every view of
/// the choice is recomputed from the id sets rather than edited in place.
/// </summary>
public sealed class WorkflowDatasetChooserWindow : Window
{
    /// <summary>
    /// Resolves ids to manifests; every id in selected and previous must be a key of ById, because
    /// Chosen indexes it without checking.
    /// </summary>
    private readonly CatalogViewIndex index;
    private readonly string displayTimeZoneId;
    private readonly ErrorContext errorContext;
    /// <summary>
    /// Ids picked in the grid; a combined multi-day row contributes all of its partition ids at
    /// once.
    /// </summary>
    private readonly HashSet<string> selected;
    private readonly TextBlock counts;
    private readonly TextBlock validation;
    private readonly TextBox review;
    /// <summary>
    /// Ids kept from the opening choice; grid deselection never touches this set, only
    /// ClearSelection and RemoveInput rewrite it.
    /// </summary>
    private readonly HashSet<string> previous;
    /// <summary>
    /// Feed modes the user set explicitly per symbol, seeded from the caller's current modes and
    /// passed to the automatic mode resolution.
    /// </summary>
    private readonly Dictionary<string, ExecutionFeedMode> executionOverrides;
    private readonly StackPanel inputSummary;
    /// <summary>
    /// filtering stops SelectionChanged from writing programmatic grid selection back into
    /// selected; updatingModes stops feed combo handlers from recording overrides while the combos
    /// are rebuilt.
    /// </summary>
    private bool filtering, updatingModes;
    private readonly StackPanel executionPanel;
    /// <summary>
    /// Effective feed mode per symbol after automatic resolution; this is what ResolveInstruments
    /// and the summary use.
    /// </summary>
    private readonly Dictionary<string, ExecutionFeedMode> executionModes;
    /// <summary>
    /// One combo box per symbol from the latest rebuild; the dictionary indexer throws for a symbol
    /// that has no selector.
    /// </summary>
    private readonly Dictionary<string, ComboBox> executionSelectors;
    /// <summary>
    /// Partition ids of every row currently in the grid, used to count chosen datasets hidden by
    /// the search.
    /// </summary>
    private HashSet<string> shownDatasetIds;
    private readonly StrategyDataRequirement? dataRequirement;
    /// <summary>
    /// Chooses the datasets of one workflow run. The current choice starts selected and its feed
    /// modes are kept; a declared strategy data requirement is checked before the choice is used.
    /// </summary>
    public WorkflowDatasetChooserWindow(DatasetManifest[] datasets, IEnumerable<string> chosenIds, string operationName,
        StudioThemeMode theme, bool advancedJson, IReadOnlyDictionary<string, ExecutionFeedMode> currentModes,
        string displayTimeZoneId, CatalogViewIndex? catalogIndex, StrategyDataRequirement? dataRequirement)
    {
        this.displayTimeZoneId = displayTimeZoneId;
        // Without a shared index, one is built from the given manifests for this window alone.
        index = catalogIndex ?? new CatalogViewIndex(datasets, displayTimeZoneId, false);
        // Only the Optimize operation reports errors as optimization input; every other operation
        // uses validation input.
        errorContext = operationName == nameof(WorkflowOperation.Optimize) ? ErrorContext.OptimizationInput : ErrorContext.ValidationInput;
        // Ids missing from the catalogue are dropped here, so later ById lookups cannot fail on
        // them; those ids simply leave the choice.
        var known = chosenIds.Where(index.ById.ContainsKey).ToArray();
        // Both sets start with the same ids, so the opening choice is selected in the grid and
        // also kept.
        selected = new(known, StringComparer.Ordinal);
        previous = new(known, StringComparer.Ordinal);
        // Copies of currentModes, so changes here do not reach the caller's dictionary.
        executionOverrides = new(currentModes, StringComparer.Ordinal);
        executionModes = new(currentModes, StringComparer.Ordinal);
        executionSelectors = new(StringComparer.Ordinal);
        shownDatasetIds = [];
        this.dataRequirement = dataRequirement;
        counts = new TextBlock { Margin = new Thickness(0, 8, 0, 6) };
        validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        review = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        inputSummary = new StackPanel();
        executionPanel = new StackPanel();
        DatasetsGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow };
        SearchEditor = new TextBox();
        CombineDailyFiles = new CheckBox { Content = "Combine daily files", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        UseSelectedButton = new Button { Content = "Use selected data", IsDefault = true };
        CancelButton = new Button { Content = "Cancel", IsCancel = true };
        Folders = new DatasetFolderTree();
        AutomationProperties.SetAutomationId(DatasetsGrid, "WorkflowDatasetChoices");
        AutomationProperties.SetAutomationId(SearchEditor, "WorkflowDatasetSearch");
        AutomationProperties.SetAutomationId(CombineDailyFiles, "WorkflowCombineDailyFiles");
        AutomationProperties.SetAutomationId(UseSelectedButton, "UseWorkflowDatasetChoices");
        Title = "Choose data · " + operationName + " — WelviTorer Studio";
        Width = Math.Min(1180, SystemParameters.WorkArea.Width);
        Height = Math.Min(900, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExecutionChartRendering.Install(this);
        StudioTheme.Install(this, theme);
        Content = BuildContent(operationName, advancedJson);
        // The folder tree is filled once from an unfiltered folder grouping, so search text does
        // not prune it.
        Folders.SetFolders(index.Apply(new CatalogFilter(GroupBy: CatalogGrouping.Folders, DisplayTimeZoneId: displayTimeZoneId)).Groups, null);
        DatasetsGrid.SelectionChanged += SelectionChanged;
        DatasetsGrid.PreviewKeyDown += DatasetListKeyDown;
        SearchEditor.TextChanged += DatasetSearchChanged;
        UseSelectedButton.Click += UseSelected;
        CancelButton.Click += Cancel;
        CombineDailyFiles.Checked += CombineDailyFilesChanged;
        CombineDailyFiles.Unchecked += CombineDailyFilesChanged;
        Folders.PathSelected += DatasetFolderSelected;
        // The first filter pass fills the grid, reselects the opening rows under the filtering
        // guard and runs the first review, which also sets whether the accept button is enabled.
        ApplyFilter();
    }

    public void ClearSelection()
    {
        // Clearing previous and the overrides as well means that kept datasets and manual feed
        // choices are dropped too, not just the grid picks.
        selected.Clear(); previous.Clear(); executionOverrides.Clear(); ApplyFilter();
    }

    public void RemoveInput(string symbol, DataKind kind)
    {
        // Drops every chosen manifest with this symbol and kind, whether it came from selected or
        // previous. For example, if ES Quote, ES Trade and NQ Trade are chosen, then
        // RemoveInput("ES", Quote) leaves ES Trade and NQ Trade.
        var remaining = Chosen().Where(x => !(index.ById[x.DatasetId].Metadata.Instrument.Symbol == symbol
            && index.ById[x.DatasetId].Metadata.Kind == kind)).Select(x => x.DatasetId).ToArray();
        // The survivors are written into both sets, so anything that was only kept becomes a grid
        // pick as well.
        selected.Clear(); selected.UnionWith(remaining); previous.Clear(); previous.UnionWith(remaining);
        ApplyFilter();
    }

    /// <summary>
    /// Set only by AcceptSelection and Cancel; it stays empty until the dialog closes one way or
    /// the other.
    /// </summary>
    public IReadOnlyDictionary<string, ExecutionFeedMode> SelectedExecutionModes { get; private set; } =
        new Dictionary<string, ExecutionFeedMode>();
    public ComboBox ExecutionModeSelector(string symbol) => executionSelectors[symbol];
    public string[] SelectedDatasetIds { get; private set; } = Array.Empty<string>();
    public DataGrid DatasetsGrid { get; }
    public TextBox SearchEditor { get; }
    public CheckBox CombineDailyFiles { get; }
    public Button UseSelectedButton { get; }
    public Button CancelButton { get; }
    public string SelectionReviewText => review.Text;
    public string ValidationText => validation.Text;
    /// <summary>
    /// Counts the merged choice, including kept datasets, not only the rows highlighted in the
    /// grid.
    /// </summary>
    public int SelectedCount => Chosen().Length;
    public DatasetFolderTree Folders { get; }

    /// <summary>
    /// Grid items are CatalogRow objects for multi-part rows and bare manifests otherwise; any
    /// other item type would fail the cast.
    /// </summary>
    private static string[] ItemIds(object item) => item is CatalogRow row
        ? row.DatasetIds
        : [((DatasetManifest)item).DatasetId];

    /// <summary>
    /// Adds every row the current filter shows and removes nothing, so earlier picks outside the
    /// filter stay selected.
    /// </summary>
    public void SelectVisibleFiles()
    {
        foreach (var item in DatasetsGrid.Items)
            selected.UnionWith(ItemIds(item));
        ApplyFilter();
    }

    private FrameworkElement BuildContent(string operationName, bool advancedJson)
    {
        // The outer grid keeps the button row outside the scroll viewer, so the buttons stay
        // visible however long the page grows.
        var surface = new Grid { Margin = new Thickness(24) };
        surface.RowDefinitions.Add(new RowDefinition());
        surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid page = new() { Margin = new Thickness(0, 0, 8, 0) };
        // The six rows hold, in order: header, search, counts, browse area, selected inputs and
        // validation status.
        for (int i = 0; i < 6; i++) page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        surface.Children.Add(new ScrollViewer
        {
            Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        void Place(UIElement element, int row)
        {
            Grid.SetRow(element, row); page.Children.Add(element);
        }

        StackPanel header = new();
        header.Children.Add(new TextBlock {
            Text = "Choose data for " + operationName, FontSize = 25, FontWeight = FontWeights.SemiBold
        });
        var subtitle = new TextBlock { Text = "Compatible daily files appear as one multi-day dataset. " +
                "Selecting a combined row includes every day. Turn off Combine daily files to choose " +
                "individual partitions. Select Quote and Trade together with Ctrl-click, or add either one later: " +
                "the other kind for the same symbol is kept. Use Remove or Clear selection to replace inputs.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) };
        StudioTheme.Bind(subtitle, TextBlock.ForegroundProperty, "Studio.Muted");
        header.Children.Add(subtitle);
        Place(header, 0);

        var search = new Grid();
        search.ColumnDefinitions.Add(new ColumnDefinition());
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel searchPanel = new();
        searchPanel.Children.Add(new TextBlock {
            Text = "Search name, symbol or vendor", FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
        searchPanel.Children.Add(SearchEditor);
        search.Children.Add(searchPanel);
        Button clear = new() {
            Content = "Clear selection", Margin = new Thickness(12, 18, 0, 0), VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAutomationId(clear, "ClearWorkflowDatasetChoices");
        clear.Click += (_, _) => ClearSelection();
        Grid.SetColumn(clear, 1);
        search.Children.Add(clear);
        Place(search, 1);

        StudioTheme.Bind(counts, TextBlock.ForegroundProperty, "Studio.Muted");
        Place(counts, 2);
        AddColumn("Dataset", "Metadata.DisplayName", 2.3, 170);
        AddColumn("Symbol", "Metadata.Instrument.Symbol", 0.8, 80);
        AddColumn("Kind", "Metadata.Kind", 0.8, 80);
        AddColumn("Currency", "Metadata.Instrument.Currency", 0.65, 75);
        AddColumn("Feed mode", "Metadata.Instrument.ExecutionFeedMode", 1.0, 110);
        AddColumn("Vendor", "Metadata.Vendor", 1.0, 90);
        // The time-zone column turns the source layout's time settings into text through a
        // converter, and sorting is off because the bound value is not the displayed text.
        DatasetsGrid.Columns.Add(new DataGridTextColumn {
            Header = "TimeZone",
            Binding = new Binding("Layout.Time") { Converter = new SourceTimeZoneConverter() },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 118,
            CanUserSort = false
        });

        // The browse area takes the window height less 540, clamped to 180..1000: a 900-high
        // window gives 360, and a 600-high one gives 180 because 60 is raised to the minimum.
        Grid browse = new() { Height = Math.Clamp(Height - 540, 180, 1000) };
        SizeChanged += (_, _) => browse.Height = Math.Clamp(ActualHeight - 540, 180, 1000);
        browse.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(235) });
        browse.ColumnDefinitions.Add(new ColumnDefinition());
        Folders.Margin = new Thickness(0, 0, 10, 0);
        browse.Children.Add(Folders); Grid.SetColumn(DatasetsGrid, 1);
        browse.Children.Add(DatasetsGrid);
        Place(browse, 3);
        // The checkbox is added under the search box, inside the search panel's left column.
        searchPanel.Children.Add(CombineDailyFiles);

        StackPanel inputs = new() { Margin = new Thickness(0, 14, 0, 0) };
        inputs.Children.Add(new TextBlock {
            Text = "Selected inputs", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        inputs.Children.Add(inputSummary);
        inputs.Children.Add(new Expander {
            Header = "Dataset details", Content = review
        });
        inputs.Children.Add(new Expander {
            Header = "Advanced · order-fill source",
            Content = executionPanel
        });
        TextBlock accountNote = new() { Text = "Use selected data sets the account currency when the chosen " +
            "market files share one currency. Cash amounts and strategy parameters are preserved.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        StudioTheme.Bind(accountNote, TextBlock.ForegroundProperty, "Studio.Muted");
        inputs.Children.Add(accountNote);
        Place(inputs, 4);
        Place(ErrorPresentation.Wrap(validation, "WorkflowDataSelectionStatus"), 5);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        UseSelectedButton.Margin = new Thickness(0, 0, 10, 0); StudioTheme.Primary(UseSelectedButton);
        buttons.Children.Add(UseSelectedButton); buttons.Children.Add(CancelButton);
        Grid.SetRow(buttons, 1); surface.Children.Add(buttons);
        return surface;
    }

    private void AddColumn(string header, string path, double weight, double minimum)
        => DatasetsGrid.Columns.Add(new DataGridTextColumn {
            Header = header, Binding = new Binding(path),
            Width = new DataGridLength(weight, DataGridLengthUnitType.Star), MinWidth = minimum });

    private void ApplyFilter()
    {
        // Queries the index with the search text, folder and consolidation flag; rows with more
        // than one part stay CatalogRow, and single-part rows are unwrapped to their manifest.
        var rows = index.Apply(new CatalogFilter(SearchEditor.Text, CatalogGrouping.None,
            Folders.SelectedPath, ConsolidateDaily: CombineDailyFiles.IsChecked == true,
            DisplayTimeZoneId: displayTimeZoneId))
            .Rows.Select(row => row.PartCount > 1 ? (object)row : row.Manifest).ToArray();
        // Holds the ids of every part, so a combined row of five days adds five ids.
        shownDatasetIds = [.. rows.SelectMany(ItemIds)];
        // Rebinding ItemsSource and reselecting rows raises SelectionChanged; without the guard,
        // rows hidden by the new filter would be removed from selected.
        filtering = true;
        try
        {
            DatasetsGrid.ItemsSource = rows;
            // A combined row shows as selected only when all of its parts are selected; a partly
            // selected row looks unselected while its ids stay in selected.
            foreach (var row in rows)
                if (ItemIds(row).All(selected.Contains)) DatasetsGrid.SelectedItems.Add(row);
        }
        finally { filtering = false; }
        // The review runs after the guard is reset, so it reflects the final state.
        UpdateReview();
    }

    private void SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (filtering) return;
        // Removals run before additions, so an id that appears in both lists of one event ends up
        // selected.
        foreach (var item in args.RemovedItems) selected.ExceptWith(ItemIds(item));
        foreach (var item in args.AddedItems) selected.UnionWith(ItemIds(item));
        UpdateReview();
    }

    /// <summary>
    /// Maps both id sets to manifests and lets the shared selection helper merge them into the
    /// effective choice.
    /// </summary>
    private DatasetManifest[] Chosen() => WorkflowDatasetSelection.MergeComplementary(
        previous.Select(id => index.ById[id]), selected.Select(id => index.ById[id]));

    /// <summary>
    /// Returns null when the choice passes both the draft requirement check and instrument
    /// resolution; otherwise it returns the message of an ArgumentException or
    /// InvalidOperationException, and any other exception propagates.
    /// </summary>
    private string? SelectionError(DatasetManifest[] chosen)
    {
        try
        {
            StrategyDatasetContract.ValidateDraft(dataRequirement, chosen);
            // The resolved instruments are discarded here; only whether resolution throws matters.
            WorkflowDatasetSelection.ResolveInstruments(chosen, executionModes); return null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        { return exception.Message; }
    }

    private void UpdateExecutionSelectors(DatasetManifest[] chosen)
    {
        // The flag covers the whole rebuild, so setting SelectedItem or SelectedIndex on a new
        // combo does not fire the override handler.
        updatingModes = true;
        try
        {
        executionPanel.Children.Clear(); executionSelectors.Clear();
        WorkflowExecutionFeedGroup[] groups;
        // If the choice cannot be described, the effective modes are emptied and the panel stays
        // blank; the finally block still resets the flag.
        try { groups = WorkflowDatasetSelection.Describe(chosen); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        { executionModes.Clear(); return; }
        // Effective modes are replaced wholesale by the automatic result, which takes the user's
        // overrides into account.
        var automatic = WorkflowDatasetSelection.AutomaticExecutionModes(chosen, executionOverrides);
        executionModes.Clear();
        foreach (var (symbol, mode) in automatic) executionModes[symbol] = mode;
        executionPanel.Children.Add(new TextBlock { Text = "Execution feed by symbol", FontWeight = FontWeights.SemiBold });
        foreach (var group in groups)
        {
            var allowed = group.AvailableInstruments.Select(item => item.ExecutionFeedMode).ToArray();
            // An override the symbol's available instruments no longer offer is forgotten, so it
            // cannot apply in later rebuilds.
            if (executionOverrides.TryGetValue(group.Symbol, out var chosenMode) && !allowed.Contains(chosenMode))
                executionOverrides.Remove(group.Symbol);
            WrapPanel row = new() { Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock { Text = group.Symbol, MinWidth = 140, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0) });
            // The placeholder text sits at index 0, so choosing it means the user has no explicit
            // feed.
            var selector = new ComboBox { MinWidth = 210, MinHeight = 36,
                ItemsSource = new object[] { "Choose execution feed…" }.Concat(allowed.Cast<object>()).ToArray() };
            AutomationProperties.SetAutomationId(selector, "WorkflowExecutionFeed_" + group.Symbol);
            AutomationProperties.SetName(selector, "Execution feed for " + group.Symbol);
            selector.ToolTip = "Only this feed fills orders. Other selected kinds reach strategy callbacks and still update observed market marks.";
            // Preselection order is the effective mode, then the only allowed mode, then the
            // placeholder. For example, with Trade as the only option and no mode set, the combo
            // shows Trade and is disabled.
            if (executionModes.TryGetValue(group.Symbol, out var current)) selector.SelectedItem = current;
            else if (allowed.Length == 1) selector.SelectedItem = allowed[0];
            else selector.SelectedIndex = 0;
            selector.IsEnabled = allowed.Length > 1;
            selector.SelectionChanged += (_, _) =>
            {
                if (updatingModes) return;
                // A real mode becomes both override and effective mode; the placeholder removes
                // both. The review then runs without a rebuild so this combo is not torn down
                // inside its own event.
                if (selector.SelectedItem is ExecutionFeedMode requested)
                { executionOverrides[group.Symbol] = requested; executionModes[group.Symbol] = requested; }
                else { executionOverrides.Remove(group.Symbol); executionModes.Remove(group.Symbol); }
                UpdateReview(rebuildModes: false);
            };
            // Add throws if two groups share a symbol, so each described group symbol must be
            // unique.
            executionSelectors.Add(group.Symbol, selector);
            row.Children.Add(selector);
            var note = new TextBlock { Text = allowed.Length > 1 ? "Other kinds: observations, no fills" :
                "Only selected market kind", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            StudioTheme.Bind(note, TextBlock.ForegroundProperty, "Studio.Muted");
            row.Children.Add(note);
            executionPanel.Children.Add(row);
        }
        }
        finally { updatingModes = false; }
    }

    private void UpdateReview(bool rebuildModes = true)
    {
        var chosen = Chosen(); if (rebuildModes) UpdateExecutionSelectors(chosen);
        // Counts chosen datasets outside the current grid, including kept ones that were never
        // shown.
        var hidden = chosen.Count(item => !shownDatasetIds.Contains(item.DatasetId));
        counts.Text = $"{DatasetsGrid.Items.Count:N0} catalogue entries shown · " +
            $"{chosen.Length:N0} source partition(s) selected" + (hidden > 0 ? $" · {hidden:N0} selected outside the current search" : "");
        // Only the first 20 partitions are detailed. For example, 23 chosen gives 20 blocks
        // followed by "3 more source partitions selected."
        review.Text = chosen.Length == 0 ? "No datasets selected. Choose rows above; no dataset is selected automatically." :
            string.Join("\n\n", chosen.Take(20).Select(item =>
            {
                var instrument = item.Metadata.Instrument;
                return item.Metadata.DisplayName + "\nID: " + item.DatasetId + "\n" +
                    instrument.Symbol + " · " + instrument.Currency + " · " + item.Metadata.Kind + " · " +
                    instrument.ExecutionFeedMode + " · multiplier " + instrument.ContractMultiplier
                    .ToString(CultureInfo.InvariantCulture) + " · " + instrument.Accounting +
                    "\nPrice tick: " + (instrument.PriceTickSize?.ToString(CultureInfo.InvariantCulture)
                        ?? "not specified") + " · quantity step: " +
                    (instrument.QuantityStep?.ToString(CultureInfo.InvariantCulture) ?? "not specified") +
                    (instrument.PipSize is decimal pip ? " · pip size: " + pip.ToString(CultureInfo.InvariantCulture) : "") +
                    " · source timezone: " + SourceTimeZoneDisplay.Describe(item.Layout.Time).Label;
            })) + (chosen.Length > 20 ? $"\n\n{chosen.Length - 20:N0} more source partitions selected." : "");
        if (dataRequirement is not null)
            review.Text = dataRequirement.Description + "\n\n" + review.Text;
        UpdateInputSummary(chosen);
        var error = SelectionError(chosen);
        // With nothing chosen, an error is shown as plain status text instead of the error panel,
        // but the accept button is still disabled.
        if (error is not null && chosen.Length > 0)
        {
            ShowSelectionError(error);
        }
        else
        {
            validation.Text = error ?? "Ready. Use selected data applies this selection; it does not start a run.";
            if (error is null)
            {
                // The draft check passed, so a failing full check only changes the message; the
                // button stays enabled so an incomplete selection can still be saved.
                try
                {
                    StrategyDatasetContract.Validate(dataRequirement, chosen);
                }
                catch (ArgumentException exception)
                {
                    validation.Text = exception.Message +
                        " You can save this selection and add the missing data next. Running remains disabled until it is complete.";
                }
            }
        }
        UseSelectedButton.IsEnabled = error is null;
    }

    private void UpdateInputSummary(DatasetManifest[] chosen)
    {
        inputSummary.Children.Clear();
        // One summary line per symbol and kind; the suffix appears when any file in the group is
        // kept but not picked in the grid.
        foreach (var group in chosen.GroupBy(x => (x.Metadata.Instrument.Symbol, x.Metadata.Kind)))
        {
            WrapPanel row = new();
            var keptSuffix = group.Any(x => !selected.Contains(x.DatasetId))
                ? " · kept from previous selection" : "";
            row.Children.Add(new TextBlock {
                Text = $"{group.Key.Symbol} · {group.Key.Kind} · {group.Count()} file(s){keptSuffix}",
                VerticalAlignment = VerticalAlignment.Center });
            var remove = new Button { Content = "Remove", Margin = new Thickness(10, 2, 0, 2) };
            AutomationProperties.SetAutomationId(remove,
                $"RemoveWorkflowInput_{group.Key.Symbol}_{group.Key.Kind}");
            // The handler captures this group's key, so Remove drops exactly that symbol and kind,
            // and RemoveInput then rebuilds this summary.
            remove.Click += (_, _) => RemoveInput(group.Key.Symbol, group.Key.Kind);
            row.Children.Add(remove);
            inputSummary.Children.Add(row);
        }
        // Lists each effective feed mode, and notes when both Quote and Trade data exist for the
        // symbol.
        foreach (var (symbol, mode) in executionModes)
            inputSummary.Children.Add(new TextBlock {
                Text = $"{symbol} · Order fills: {mode}" + (chosen.Any(x => x.Metadata.Instrument.Symbol == symbol && x.Metadata.Kind == DataKind.Trade)
                    && chosen.Any(x => x.Metadata.Instrument.Symbol == symbol && x.Metadata.Kind == DataKind.Quote)
                    ? " · Quote and Trade callbacks are both available." : ""),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0) });
    }

    private void ShowSelectionError(string error) =>
        ErrorPresentation.ShowMessage(validation, error,
            "Choose matching, non-overlapping daily files per market-data kind and symbol. Quote + Trade " +
            "automatically uses Trade for order fills. Review Advanced to change this. Deselect " +
            "conflicting instrument metadata or duplicate feeds, then retry Use selected data.",
            errorContext, "Review data selection");

    /// <summary>
    /// Validates again instead of trusting the button state; on error the dialog stays open and
    /// shows the message.
    /// </summary>
    private void AcceptSelection()
    {
        var chosen = Chosen(); var error = SelectionError(chosen);
        if (error is not null) { ShowSelectionError(error); return; }
        var instruments = WorkflowDatasetSelection.ResolveInstruments(chosen, executionModes);
        SelectedDatasetIds = chosen.Select(item => item.DatasetId).ToArray();
        // Modes come from the resolved instruments keyed by symbol, and ToDictionary throws if two
        // instruments share a symbol.
        SelectedExecutionModes = instruments.ToDictionary(item => item.Symbol, item => item.ExecutionFeedMode,
            StringComparer.Ordinal);
        // Setting DialogResult closes the window when it was opened as a dialog.
        DialogResult = true;
    }

    private void DatasetSearchChanged(object? sender, TextChangedEventArgs args) => ApplyFilter();
    private void UseSelected(object sender, RoutedEventArgs args) => AcceptSelection();
    private void DatasetListKeyDown(object sender, KeyEventArgs args)
    {
        // Only a plain Enter is handled; with a modifier held, the grid keeps its normal key
        // behaviour.
        if (args.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        // The key is always consumed, so the grid does not move to the next row, even when the
        // choice cannot be accepted.
        args.Handled = true;
        if (!args.IsRepeat && UseSelectedButton.IsEnabled) AcceptSelection();
    }
    private void Cancel(object sender, RoutedEventArgs args)
    {
        // Both outputs are reset so a cancelled dialog never exposes a partial choice.
        SelectedDatasetIds = [];
        SelectedExecutionModes = new Dictionary<string, ExecutionFeedMode>();
        DialogResult = false;
    }
    private DatasetManifest DatasetManifest(string id) => index.ById[id];
    private void BeginBulkSelection() => filtering = true;
    private void EndBulkSelection()
    {
        filtering = false;
        selected.Clear();
        foreach (var item in DatasetsGrid.SelectedItems) selected.UnionWith(ItemIds(item));
        UpdateReview();
    }
    private void ShowCombinedFolders(object sender, RoutedEventArgs e) => ApplyFilter();
    /// <summary>
    /// Toggling consolidation switches between combined and per-day rows; the id sets are unchanged
    /// and ApplyFilter reselects matching rows.
    /// </summary>
    private void CombineDailyFilesChanged(object sender, RoutedEventArgs e) => ApplyFilter();
    private void DatasetFolderSelected(string _) => ApplyFilter();
}

/*
 * Shows a modal picker over the strategy library and hands the chosen entry back to the caller.
 * The layout is built in code. Once the window loads, the Loaded handler fetches the full listing,
 * including previous versions, on a worker thread once. After that, every search keystroke or
 * checkbox toggle re-filters that cached listing in Refresh without calling the store again. The
 * buttons, a double-click or Enter all end in Choose, which re-reads the entry through
 * ReadVerified. Only on success does it set SelectedEntry and UseInBacktest and close the dialog
 * through DialogResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Linq;

namespace WelviTor.Desktop;

public sealed class StrategyLibraryWindow : Window
{
    private readonly StrategyLibraryStore _store;
    private readonly TextBox _search = new() { MinHeight = 34, Padding = new Thickness(9,6,9,6), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ListBox _list = new() { Margin = new Thickness(0,12,0,10), DisplayMemberPath = "Name" };
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10), MinHeight = 54 };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
    /// <summary>
    /// Starts empty with zero rejections, so a Refresh triggered before loading finishes simply
    /// shows zero strategies.
    /// </summary>
    private StrategyLibraryListing _listing = new([], 0);
    public CheckBox ShowPreviousVersions { get; } = new() { Content = "Show previous versions", Margin = new Thickness(0,8,0,0) };
    /// <summary>
    /// Both properties are set only by Choose, after a verified read succeeds.
    /// </summary>
    public StrategyLibraryEntry? SelectedEntry { get; private set; }
    public bool UseInBacktest { get; private set; }

    public StrategyLibraryWindow(StrategyLibraryStore store, StudioThemeMode theme)
    {
        _store = store;
        Title = "Strategy library";
        Width = 760;Height = 580;MinWidth = 560;MinHeight = 420;WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetAutomationId(this, "StrategyLibraryWindow");
        AutomationProperties.SetAutomationId(_search, "StrategyLibrarySearch");AutomationProperties.SetName(_search, "Search strategy name, type or category");AutomationProperties.SetAutomationId(_list, "StrategyLibraryList");
        _search.ToolTip = "Search original samples and verified custom snapshots";
        var root = new Grid { Margin = new Thickness(22) };
        void Add(UIElement child, int row) { Grid.SetRow(child,row); root.Children.Add(child); }
        // Six rows in order: title, filters, list, details, actions and status. Only the list row
        // is star-sized, so it takes all the leftover height when the window is resized.
        foreach (var height in new[]{GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto,GridLength.Auto,GridLength.Auto}) root.RowDefinitions.Add(new RowDefinition { Height = height });
        Add(new TextBlock { Text="Strategy library", FontSize=23, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,12)}, 0);
        var filters = new StackPanel();
        filters.Children.Add(_search);
        filters.Children.Add(ShowPreviousVersions);
        AutomationProperties.SetAutomationId(ShowPreviousVersions, "StrategyLibraryPreviousVersions");
        ShowPreviousVersions.Checked += (_, _) => Refresh();
        ShowPreviousVersions.Unchecked += (_, _) => Refresh();
        Add(filters, 1);
        // The item template stacks name, kind, type, description and validation text. The
        // description is capped at 48 pixels high so long text cannot stretch one row.
        var itemTemplate = new DataTemplate(typeof(StrategyLibraryEntry));
        var template = new FrameworkElementFactory(typeof(StackPanel));
        template.SetValue(FrameworkElement.MarginProperty, new Thickness(6));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(StrategyLibraryEntry.Name)));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        template.AppendChild(name);
        var kind = new FrameworkElementFactory(typeof(TextBlock));
        kind.SetBinding(TextBlock.TextProperty, new Binding(nameof(StrategyLibraryEntry.Kind)));
        kind.SetValue(TextBlock.FontSizeProperty, 11.0);
        kind.SetValue(FrameworkElement.MarginProperty, new Thickness(0,4,0,0));
        template.AppendChild(kind);
        var type = new FrameworkElementFactory(typeof(TextBlock));
        type.SetBinding(TextBlock.TextProperty, new Binding(nameof(StrategyLibraryEntry.StrategyType)));
        type.SetValue(TextBlock.FontSizeProperty, 11.0);
        template.AppendChild(type);
        var description = new FrameworkElementFactory(typeof(TextBlock));
        description.SetBinding(TextBlock.TextProperty, new Binding(nameof(StrategyLibraryEntry.Description)));
        description.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        description.SetValue(FrameworkElement.MaxWidthProperty, 640.0);
        description.SetValue(FrameworkElement.MaxHeightProperty, 48.0);
        description.SetValue(FrameworkElement.MarginProperty, new Thickness(0,4,0,4));
        template.AppendChild(description);
        var validation = new FrameworkElementFactory(typeof(TextBlock));
        validation.SetBinding(TextBlock.TextProperty, new Binding(nameof(StrategyLibraryEntry.ValidationDisplay)));
        validation.SetValue(TextBlock.FontSizeProperty, 11.0);
        template.AppendChild(validation);
        itemTemplate.VisualTree = template;
        // DisplayMemberPath must be cleared here, because ItemsControl throws if both it and
        // ItemTemplate are set.
        _list.DisplayMemberPath = "";
        _list.ItemTemplate = itemTemplate;
        Add(_list, 2);
        Add(_details, 3);
        var actions = new WrapPanel();
        // Each button starts disabled and enables itself only while the selection is an entry. The
        // backtest flag passed in here is what Choose stores in UseInBacktest.
        Button MakeButton(string caption, string id, bool backtest)
        {
            var b = new Button { Content = caption, Padding = new Thickness(14,7,14,7), Margin = new Thickness(0,0,8,0), IsEnabled = false, ToolTip = caption };
            AutomationProperties.SetAutomationId(b, id);
            b.Click += (_, _) => Choose(backtest);
            actions.Children.Add(b);
            _list.SelectionChanged += (_, _) => b.IsEnabled = _list.SelectedItem is StrategyLibraryEntry;
            return b;
        }
        MakeButton("Open in editor", "StrategyLibraryOpen", false);
        MakeButton("Open for backtest", "StrategyLibraryUse", true);
        // IsCancel lets Escape or a click close the modal window with DialogResult false.
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14,7,14,7), IsCancel = true };
        actions.Children.Add(cancel);
        Add(actions, 4);
        Add(ErrorPresentation.Wrap(_summary, "StrategyLibraryStatus"), 5);
        Content = root;
        _search.TextChanged += (_, _) => Refresh();
        // The details text joins the description, the validation text, the logical name and the
        // first 12 characters of the source hash.
        _list.SelectionChanged += (_, _) => _details.Text = _list.SelectedItem is StrategyLibraryEntry entry ? $"{entry.Description}\n{entry.ValidationDisplay}\n{entry.LogicalName} · source {entry.SourceSha256[..12]}" : "Select a strategy to inspect its origin and intended use.";
        // Resolves the item under the pointer rather than trusting the current selection.
        // Double-clicks on empty space, the scroll bar or with other buttons therefore do nothing.
        // The matching item is selected first, because Choose reads the selection.
        _list.MouseDoubleClick += (_, args) =>
        {
            if (args.ChangedButton != MouseButton.Left) return;
            if (args.OriginalSource is not DependencyObject element) return;
            if (ItemsControl.ContainerFromElement(_list, element) is not ListBoxItem container) return;
            var entry = _list.ItemContainerGenerator.ItemFromContainer(container) as StrategyLibraryEntry;
            if (entry is null) return;
            _list.SelectedItem = entry;
            args.Handled = true;
            Choose(false);
        };
        // Uses the preview event so Enter is caught before the ListBox itself handles the key.
        _list.PreviewKeyDown += (_, args) => { if (args.Key == Key.Enter) { Choose(false); args.Handled = true; } };
        ExecutionChartRendering.Install(this);
        StudioTheme.Install(this, theme);
        _summary.Text = "Verifying strategy library…";
        Loaded += async (_, _) =>
        {
            // The await resumes on the UI thread, so Refresh can touch the controls. On failure
            // the error goes to the status line and the listing stays empty.
            try { _listing = await Task.Run(() => _store.List(includePreviousVersions: true)); Refresh(); }
            catch (Exception ex) { ErrorPresentation.Show(_summary, ex, ErrorContext.Strategy, "Library unavailable"); }
        };
    }

    /// <summary>
    /// Without previous versions, entries are grouped by trimmed name, ignoring case, and each
    /// group keeps its newest ValidatedUtc, with ties going to the lowest Id by ordinal order. For
    /// example, "Alpha" validated at 10:00 and " alpha " at 11:00 collapse to the 11:00 entry. The
    /// query is matched against Name, Kind, StrategyType and Description joined by spaces. The
    /// first result is then selected, which also enables the action buttons.
    /// </summary>
    private void Refresh()
    {
        var query = _search.Text.Trim();
        var candidates = ShowPreviousVersions.IsChecked == true
            ? _listing.Entries
            : _listing.Entries.GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(x => x.ValidatedUtc).ThenBy(x => x.Id, StringComparer.Ordinal).First());
        var entries = candidates.Where(entry =>
            query.Length == 0 ||
            (entry.Name + " " + entry.Kind + " " + entry.StrategyType + " " + entry.Description).Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        _list.ItemsSource = entries;
        _list.SelectedIndex = entries.Length > 0 ? 0 : -1;
        _summary.Text = $"{entries.Length} strategies. Validate C# updates the entry with the same strategy name. Use another name to keep a separate strategy." +
                        (_listing.RejectedEntries > 0 ? $" {_listing.RejectedEntries} stored entries failed identity checks and were excluded." : "");
    }
    /// <summary>
    /// Opens the snapshot by Id through ReadVerified instead of using the list object. If that
    /// throws, the dialog stays open with the error shown in the status line. Setting DialogResult
    /// closes the window only when it was shown with ShowDialog.
    /// </summary>
    private void Choose(bool backtest)
    {
        if (_list.SelectedItem is not StrategyLibraryEntry entry) return;
        try { SelectedEntry = _store.ReadVerified(entry.Id); UseInBacktest = backtest; DialogResult = true; }
        catch (Exception ex) { ErrorPresentation.Show(_summary, ex, ErrorContext.Strategy, "Could not open this snapshot"); }
    }
}

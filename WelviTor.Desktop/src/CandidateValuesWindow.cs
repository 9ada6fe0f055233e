/*
 * A dialog for editing a parameter's list of candidate text values. Rows feeds the ListBox.
 * Selecting a row copies its Value into the editor, and typing writes back to that row, whose
 * Preview notification refreshes the list text. The loading flag stops that copy from echoing back
 * as an edit. Use candidate list puts every row's Value, in order, into Result and closes with
 * DialogResult true, while Cancel leaves Result null.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace WelviTor.Desktop;

public sealed class CandidateValuesWindow : Window
{
    public ObservableCollection<CandidateRow> Rows { get; } = [];
    public ListBox CandidatesList { get; } = new()
    {
        DisplayMemberPath = nameof(CandidateRow.Preview),
        MinHeight = 140
    };
    public TextBox ValueEditor { get; } = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MinHeight = 100
    };
    public Button UseValuesButton { get; } = new() { Content = "Use candidate list" };
    public string[]? Result { get; private set; }
    private bool loading;

    /// <summary>
    /// A list item whose Value setter also raises Preview, so the ListBox, which displays Preview,
    /// redraws the row.
    /// </summary>
    public sealed class CandidateRow : INotifyPropertyChanged
    {
        string value = "";
        public string Value
        {
            get => value;
            set { this.value = value; Notify(); Notify(nameof(Preview)); }
        }
        /// <summary>
        /// Shows empty and multiline values on one line, so a, CR, LF, b is displayed as a␍ ↵ b.
        /// </summary>
        public string Preview => value.Length == 0 ? "(empty text)" : value.Replace("\r", "␍").Replace("\n", " ↵ ");
        public event PropertyChangedEventHandler? PropertyChanged;
        void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    }

    public CandidateValuesWindow(string parameterName, IEnumerable<string> values, StudioThemeMode theme)
    {
        Title = $"Candidate values · {parameterName} — WelviTorer Studio";
        Width = Math.Min(620, SystemParameters.WorkArea.Width); Height = Math.Min(580, SystemParameters.WorkArea.Height);
        MinWidth = 400; MinHeight = 410;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExecutionChartRendering.Install(this);
        StudioTheme.Install(this, theme);
        var body = new Grid { Margin = new(20) };
        // The rows hold the instructions, the list, the add/remove buttons, the editor label, the
        // editor and the dialog buttons. The list and editor share the spare height equally.
        foreach (var height in new GridLength[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
            body.RowDefinitions.Add(new() { Height = height });
        // No row is set, so this text sits in row 0.
        body.Children.Add(new TextBlock { Text = $"{parameterName} · one candidate per row. Select a row to edit its exact value below. Empty and multiline text are retained. An empty list uses the fixed parameter value.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        CandidatesList.ItemsSource = Rows;
        void add(UIElement item, int row) { Grid.SetRow(item, row); body.Children.Add(item); }
        add(CandidatesList, 1);
        foreach (var value in values) Rows.Add(new CandidateRow { Value = value });
        var table = new WrapPanel { Margin = new(0, 8, 0, 8) };
        var addCandidate = new Button { Content = "Add candidate", Margin = new(0, 0, 8, 0) };
        var remove = new Button { Content = "Remove selected", IsEnabled = false };
        // Selecting the new empty row fires SelectionChanged, which enables the editor before it
        // takes focus.
        addCandidate.Click += (_, _) => { var row = new CandidateRow(); Rows.Add(row); CandidatesList.SelectedItem = row; ValueEditor.Focus(); };
        remove.Click += (_, _) => { if (CandidatesList.SelectedItem is CandidateRow row) Rows.Remove(row); };
        table.Children.Add(addCandidate); table.Children.Add(remove);
        add(table, 2);
        add(new TextBlock { Text = "Selected candidate · exact value", Margin = new(0, 4, 0, 8) }, 3);
        add(ValueEditor, 4);
        // Stays disabled until a row is selected, because the TextChanged handler has no row to
        // write to without one.
        ValueEditor.IsEnabled = false;
        CandidatesList.SelectionChanged += (_, _) =>
        {
            // Set while the editor is filled from the row so TextChanged does not write the same
            // text back. The finally block resets it even if filling throws.
            loading = true;
            try
            {
                ValueEditor.Text = (CandidatesList.SelectedItem as CandidateRow)?.Value ?? "";
                ValueEditor.IsEnabled = CandidatesList.SelectedItem is CandidateRow;
                remove.IsEnabled = ValueEditor.IsEnabled;
            }
            finally { loading = false; }
        };
        ValueEditor.TextChanged += (_, _) =>
        {
            // Each keystroke goes straight into the selected row, so there is no separate save
            // step.
            if (!loading && CandidatesList.SelectedItem is CandidateRow row) row.Value = ValueEditor.Text;
        };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };
        UseValuesButton.Margin = new(0, 0, 8, 0);
        StudioTheme.Primary(UseValuesButton);
        // Copies values in list order, keeping empty and duplicate entries. An empty list gives an
        // empty array, not null.
        UseValuesButton.Click += (_, _) => { Result = [.. Rows.Select(row => row.Value)]; DialogResult = true; };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        actions.Children.Add(UseValuesButton); actions.Children.Add(cancel);
        add(actions, 5);
        AutomationProperties.SetAutomationId(CandidatesList, "CandidateValuesList");
        AutomationProperties.SetAutomationId(ValueEditor, "CandidateExactValue");
        AutomationProperties.SetAutomationId(UseValuesButton, "UseCandidateValues");
        Content = body;
        // Selecting the first row up front loads it into the editor and enables editing.
        if (Rows.Count > 0) CandidatesList.SelectedIndex = 0;
    }
}

/*
 * A dialog that edits a working copy of the chart's indicator specifications and passes validated
 * lists back through the apply callback. Add parses the editor fields into a new specification and
 * validates the whole list including it before keeping it, so the list only grows by entries that
 * pass validation together. Apply and OK revalidate the list and hand over the validator's array;
 * OK then closes, while Cancel closes without calling the callback. Every change rebuilds the list
 * box from the specifications in order, so list box positions match indexes in _specifications.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Charting;

namespace WelviTor.Desktop;

/// <summary>Edits the execution chart's indicator list; Apply validates and hands it to the chart.</summary>
public sealed class ExecutionChartIndicatorsWindow : Window
{
    private readonly Action<IndicatorSpec[]> _apply;
    private readonly ListBox _list = new() { Height = 160, Margin = new Thickness(0, 8, 0, 8) };
    private readonly ComboBox _kind = new() { Width = 140, ItemsSource = Enum.GetValues<IndicatorKind>() };
    private readonly TextBox _period = new() { Width = 60, Text = "20" };
    private readonly TextBox _fast = new() { Width = 50, Text = "12" };
    private readonly TextBox _slow = new() { Width = 50, Text = "26" };
    private readonly TextBox _signal = new() { Width = 50, Text = "9" };
    private readonly TextBox _deviations = new() { Width = 50, Text = "2" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly List<IndicatorSpec> _specifications;

    public ExecutionChartIndicatorsWindow(Window owner, IReadOnlyList<IndicatorSpec> current, Action<IndicatorSpec[]> apply)
    {
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        // Copies the caller's list, so edits stay local until Apply or OK hands a validated array
        // back.
        _specifications = [.. current];
        Owner = owner;
        Title = "Chart indicators";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Without an owner the Silver theme is used; otherwise the owner's theme mode is matched.
        StudioTheme.Install(this, owner is null ? StudioThemeMode.Silver : StudioTheme.GetMode(owner));
        _kind.SelectedIndex = 0;
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock { Text = "Indicators are calculated from candle bars; values on a partial bar are provisional.", TextWrapping = TextWrapping.Wrap });
        body.Children.Add(_list);
        var editor = new WrapPanel();
        foreach (var (caption, control) in new (string, FrameworkElement)[] { ("Kind", _kind), ("Period", _period), ("Fast", _fast), ("Slow", _slow), ("Signal", _signal), ("Deviations", _deviations) })
        {
            var field = new StackPanel { Margin = new Thickness(0, 0, 8, 4) };
            field.Children.Add(new TextBlock { Text = caption });
            field.Children.Add(control);
            // Automation ids are the caption with a prefix, for example ExecutionIndicatorPeriod
            // or ExecutionIndicatorDeviations.
            AutomationProperties.SetAutomationId(control, "ExecutionIndicator" + caption);
            editor.Children.Add(field);
        }
        body.Children.Add(editor);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(Action("Add", "ExecutionIndicatorAdd", Add));
        // Removal by SelectedIndex works because Refresh lists the specifications in the same
        // order; with nothing selected the index is -1 and nothing changes.
        buttons.Children.Add(Action("Remove selected", "ExecutionIndicatorRemove", () => { if (_list.SelectedIndex >= 0) { _specifications.RemoveAt(_list.SelectedIndex); Refresh(); } }));
        buttons.Children.Add(Action("Apply", "ExecutionIndicatorApply", () => Apply(false)));
        buttons.Children.Add(Action("OK", "ExecutionIndicatorOk", () => Apply(true)));
        buttons.Children.Add(Action("Cancel", "ExecutionIndicatorCancel", Close));
        body.Children.Add(buttons);
        body.Children.Add(_status);
        Content = body;
        Refresh();
    }

    private static Button Action(string caption, string id, Action action)
    {
        var button = new Button { Content = caption, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 3, 10, 3) };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        return button;
    }

    private void Add()
    {
        try
        {
            // Every numeric field is parsed whatever the kind; deviations accepts invariant
            // decimals such as 2.5, while Whole accepts only plain digits.
            var specification = new IndicatorSpec((IndicatorKind)_kind.SelectedItem, Whole(_period), Whole(_fast), Whole(_slow), Whole(_signal),
                double.Parse(_deviations.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
            // Validation runs on a trial list that includes the candidate, so a rejected entry
            // never reaches _specifications and the validator's message is shown instead.
            ExecutionChartIndicators.Validate([.. _specifications, specification]);
            _specifications.Add(specification);
            _status.Text = "";
            Refresh();
        }
        catch (Exception error) when (error is ArgumentException or FormatException or OverflowException or InvalidCastException)
        {
            // Parse, overflow, cast and validation failures all end here as status text, leaving
            // the list unchanged.
            _status.Text = error.Message;
        }
    }

    private void Apply(bool close)
    {
        try
        {
            // The callback gets the validator's returned array rather than the working list; a
            // validation failure skips the callback and keeps the window open even for OK.
            _apply(ExecutionChartIndicators.Validate(_specifications));
            _status.Text = "Applied.";
            if (close) Close();
        }
        catch (ArgumentException error)
        {
            _status.Text = error.Message;
        }
    }

    /// <summary>
    /// One label per specification, in list order, from ExecutionQuoteCanvas.IndicatorLabel.
    /// </summary>
    private void Refresh() => _list.ItemsSource = _specifications.Select(ExecutionQuoteCanvas.IndicatorLabel).ToArray();

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-5" or "1,000" throw FormatException and values
    /// past int.MaxValue throw OverflowException; surrounding spaces are trimmed first.
    /// </summary>
    private static int Whole(TextBox box) => int.Parse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
}

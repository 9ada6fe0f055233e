/*
 * Provides one WPF row per strategy parameter on an optimization form. The row takes over the
 * fixed-value TextBox from its current parent and places it beside a check box that includes the
 * parameter in the search. Int32 and Decimal parameters also get Min/Max/Step boxes. Any parameter
 * can instead hold an explicit list, which the host supplies through SetCandidateValues after
 * EditValuesRequested fires. Candidate values come from the explicit list or from the range,
 * depending on _explicitValues. Programmatic writes set _writing so the box handlers neither mark
 * the range as a user edit nor raise Changed mid-update. Capture and Restore round-trip the whole
 * state through a draft.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Strategies;
using WelviTor.Studio;

namespace WelviTor.Desktop;

/// <summary>
/// One strategy parameter on an optimization form: a check box that puts it into the search, the
/// fixed value used when it is unchecked, and either a Min/Max/Step range (numeric parameters)
/// or an explicit list of candidate values.
/// </summary>
public sealed class OptimizationParameterRow : Border
{
    /// <summary>
    /// The range boxes exist for every row but are placed on screen only for numeric parameters.
    /// </summary>
    private readonly TextBox _minimum = new() { MinWidth = 70 };
    private readonly TextBox _maximum = new() { MinWidth = 70 };
    private readonly TextBox _step = new() { MinWidth = 60 };
    private readonly TextBlock _summary = new() { Margin = new Thickness(8, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The explicit candidate list, already validated against the parameter definition.
    /// </summary>
    private string[] _values = [];
    /// <summary>
    /// When set, the explicit list is used instead of the Min/Max/Step range; typing in a range box
    /// clears it.
    /// </summary>
    private bool _explicitValues;
    /// <summary>
    /// Set during programmatic writes so the text-changed handlers and RaiseChanged do nothing.
    /// </summary>
    private bool _writing;
    /// <summary>
    /// The message from legacy text that failed to parse. The summary shows it in place of the
    /// candidate count until a list is set successfully.
    /// </summary>
    private string? _inputError;

    public OptimizationParameterRow(StrategyParameter definition, TextBox fixedEditor, string owner)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        FixedEditor = fixedEditor ?? throw new ArgumentNullException(nameof(fixedEditor));
        OptimizeChoice = new CheckBox { Content = definition.Name, MinWidth = 170, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(OptimizeChoice, owner + "Optimize_" + definition.Name);
        AutomationProperties.SetAutomationId(_minimum, owner + "Minimum_" + definition.Name);
        AutomationProperties.SetAutomationId(_maximum, owner + "Maximum_" + definition.Name);
        AutomationProperties.SetAutomationId(_step, owner + "Step_" + definition.Name);
        var values = new Button { Content = "Values…", Margin = new Thickness(8, 0, 0, 0) };
        AutomationProperties.SetAutomationId(values, owner + "EditValues_" + definition.Name);
        values.Click += (_, _) => EditValuesRequested?.Invoke();
        var line = new WrapPanel();
        line.Children.Add(OptimizeChoice);
        // A WPF element can have only one parent, so the fixed editor is detached from its
        // previous panel before being added to this row.
        if (fixedEditor.Parent is Panel previous) previous.Children.Remove(fixedEditor);
        fixedEditor.MinWidth = 90;
        line.Children.Add(fixedEditor);
        // Non-numeric parameters get no range boxes and rely on the explicit list alone.
        if (IsNumeric)
        {
            foreach (var (caption, box) in new[] { ("Min", _minimum), ("Max", _maximum), ("Step", _step) })
            {
                line.Children.Add(new TextBlock { Text = caption, Margin = new Thickness(10, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                line.Children.Add(box);
                box.TextChanged += (_, _) =>
                {
                    if (_writing) return;
                    // A typed range marks the row as user-edited, so suggestions no longer
                    // overwrite it, and switches the row back from list mode to range mode.
                    HasCustomRange = true;
                    _explicitValues = false;
                    RaiseChanged();
                };
            }
        }
        line.Children.Add(values);
        var body = new StackPanel();
        body.Children.Add(line);
        body.Children.Add(_summary);
        Child = body;
        Padding = new Thickness(0, 4, 0, 4);
        // Checking or unchecking switches the summary between the candidate count and "Fixed
        // value", and notifies the host.
        OptimizeChoice.Checked += (_, _) => RaiseChanged();
        OptimizeChoice.Unchecked += (_, _) => RaiseChanged();
        RefreshSummary();
    }

    public StrategyParameter Definition { get; }
    public CheckBox OptimizeChoice { get; }
    public TextBox FixedEditor { get; }

    /// <summary>True once the range was typed or restored as a user edit; suggestions then leave it alone.</summary>
    public bool HasCustomRange { get; private set; }

    public event Action? Changed;
    public event Action? EditValuesRequested;

    private bool IsNumeric => Definition.Kind is ParameterKind.Int32 or ParameterKind.Decimal;

    /// <summary>The searched values; an unchecked row is fixed and contributes none.</summary>
    public string[] CandidateValues() => OptimizeChoice.IsChecked == true ? AllValues() : [];

    /// <summary>The values the editors start from: the current list, else the fixed value.</summary>
    public string[] ValuesForEditing()
    {
        try
        {
            // An invalid range throws ArgumentException, which is swallowed so the editor can
            // start from the fixed value instead. A blank fixed value gives an empty array.
            var values = AllValues();
            if (values.Length > 0) return values;
        }
        catch (ArgumentException) { }
        return FixedEditor.Text.Trim().Length == 0 ? [] : [FixedEditor.Text.Trim()];
    }

    public void SetCandidateValues(IEnumerable<string> values)
    {
        // Values are validated before anything is stored, so a rejected list leaves the row
        // unchanged.
        _values = OptimizationParameterValues.Validate(Definition, values.ToArray());
        _explicitValues = true;
        _inputError = null;
        // A non-empty list checks the row; an empty list leaves the check box as it was.
        OptimizeChoice.IsChecked = _values.Length > 0 || OptimizeChoice.IsChecked == true;
        RaiseChanged();
    }

    /// <summary>Reads a legacy candidate text (comma separated) into an explicit list without checking the row.</summary>
    public void SetCompatibilityText(string text)
    {
        try
        {
            // Blank text gives an empty list. A numeric row with an empty list stays in range
            // mode, while a non-numeric row always uses the list. On a parse error the earlier
            // list is kept and only the message is recorded.
            _values = string.IsNullOrWhiteSpace(text) ? [] : OptimizationParameterValues.Validate(Definition, WorkflowForms.ParseCandidates(text));
            _explicitValues = _values.Length > 0 || !IsNumeric;
            _inputError = null;
        }
        catch (Exception error) when (error is ArgumentException or FormatException or OverflowException)
        {
            _inputError = error.Message;
        }
        RefreshSummary();
    }

    /// <summary>
    /// The list is copied so the draft does not share the row's array.
    /// </summary>
    public OptimizationParameterDraft Capture() => new(OptimizeChoice.IsChecked == true, _minimum.Text, _maximum.Text, _step.Text,
        _explicitValues, [.. _values], _inputError, HasCustomRange);

    public void Restore(OptimizationParameterDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The range boxes and the check box are restored with _writing set, so the restored range
        // keeps the draft's RangeEdited flag instead of being marked custom by the text handlers.
        // One RaiseChanged then follows.
        _writing = true;
        try
        {
            _minimum.Text = draft.Minimum;
            _maximum.Text = draft.Maximum;
            _step.Text = draft.Step;
            _explicitValues = draft.ExplicitValues;
            _values = [.. draft.Values];
            _inputError = draft.InputError;
            HasCustomRange = draft.RangeEdited;
            OptimizeChoice.IsChecked = draft.Selected;
        }
        finally { _writing = false; }
        RaiseChanged();
    }

    /// <summary>Writes a suggested range when apply is set; force also replaces a range the user typed.</summary>
    public void UpdateSuggestion(ParameterRangeSuggestion? suggestion, bool apply, bool force)
    {
        // The tooltip shows the suggestion's reason even when the range itself is not applied.
        ToolTip = suggestion?.Reason;
        // A suggestion is written only when asked, only for numeric rows, and never over a
        // user-typed range unless force is set.
        if (suggestion is null || !apply || !IsNumeric || (HasCustomRange && !force)) return;
        _writing = true;
        try
        {
            _minimum.Text = suggestion.Minimum;
            _maximum.Text = suggestion.Maximum;
            _step.Text = suggestion.Step;
            _explicitValues = false;
            // A forced write clears the custom mark so later suggestions can apply again.
            if (force) HasCustomRange = false;
        }
        finally { _writing = false; }
        RaiseChanged();
    }

    private string[] AllValues()
    {
        // In list mode, or for non-numeric rows, the stored list is returned; two blank bounds
        // mean no candidates, and otherwise the range is expanded and may throw on invalid input.
        if (_explicitValues || !IsNumeric) return _values;
        if (_minimum.Text.Trim().Length == 0 && _maximum.Text.Trim().Length == 0) return [];
        return OptimizationParameterValues.Range(Definition, _minimum.Text, _maximum.Text, _step.Text);
    }

    private void RaiseChanged()
    {
        // Writes made during Restore or UpdateSuggestion end with a single explicit RaiseChanged
        // instead of one per box.
        if (_writing) return;
        RefreshSummary();
        Changed?.Invoke();
    }

    private void RefreshSummary()
    {
        try
        {
            var values = AllValues();
            // A stored input error takes precedence. A checked row shows the count, listing the
            // values when there are one to eight, so an explicit list of 5 and 10 shows "2
            // candidate value(s): 5, 10". An unchecked row shows "Fixed value".
            _summary.Text = _inputError ?? (OptimizeChoice.IsChecked == true
                ? $"{values.Length} candidate value(s)" + (values.Length is > 0 and <= 8 ? ": " + string.Join(", ", values) : "")
                : "Fixed value");
        }
        catch (Exception error) when (error is ArgumentException or FormatException or OverflowException)
        {
            // Range errors are shown in the summary rather than thrown, so typing a half-finished
            // range does not break the form.
            _summary.Text = error.Message;
        }
    }
}

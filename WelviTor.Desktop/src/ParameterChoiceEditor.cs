using System.Windows.Automation;
using System.Windows.Controls;

namespace WelviTor.Desktop;

/// <summary>
/// A drop-down over a parameter's declared choices that writes the chosen value into the
/// parameter's text box; the text box stays the value that is read and saved.
/// </summary>
internal static class ParameterChoiceEditor
{
    public static ComboBox Create(IReadOnlyList<string> choices, TextBox value, string automationId)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(value);
        var selector = new ComboBox { ItemsSource = choices.ToArray(), MinWidth = 160 };
        AutomationProperties.SetAutomationId(selector, automationId);
        var updating = false;
        void FromText()
        {
            updating = true;
            try { selector.SelectedItem = choices.Contains(value.Text, StringComparer.Ordinal) ? value.Text : null; }
            finally { updating = false; }
        }
        selector.SelectionChanged += (_, _) =>
        {
            if (!updating && selector.SelectedItem is string chosen) value.Text = chosen;
        };
        value.TextChanged += (_, _) => FromText();
        FromText();
        return selector;
    }
}

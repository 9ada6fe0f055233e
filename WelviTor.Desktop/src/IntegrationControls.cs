/*
 * Builds WPF controls for integration forms and styles them against Studio theme resource keys via
 * StudioTheme.Bind. Text, Field and Card create new elements; Input, Check and Button configure
 * controls the caller already made and give each an automation id through Identify. Field and
 * Check both build their labels with Text. InstallDates adds a date picker text box style to an
 * owner's resources, based on the TextBox style found there.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelviTor.Desktop;

internal static class IntegrationControls
{
    internal static TextBlock Text(string text, double size = 12, bool bold = false, string role = "Studio.Text")
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        // A bold block that keeps the default role is bound to Studio.SectionHeading, so
        // Text("Name", bold: true) becomes a heading. An explicit role is kept as given, as with
        // Field's bold labels, which stay Studio.Muted.
        StudioTheme.Bind(block, TextBlock.ForegroundProperty, bold && role == "Studio.Text" ? "Studio.SectionHeading" : role);
        return block;
    }
    internal static void Identify(FrameworkElement control, string id, string name = null)
    {
        AutomationProperties.SetAutomationId(control, id);
        // When no name is passed, the automation name is not set here.
        if (name != null) AutomationProperties.SetName(control, name);
    }
    internal static void Input(Control control, string id, string name = null)
    {
        Identify(control, id, name);
        control.MinHeight = 34;
        control.VerticalContentAlignment = VerticalAlignment.Center;
        StudioTheme.Bind(control, Control.BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(control, Control.ForegroundProperty, "Studio.Text");
        StudioTheme.Bind(control, Control.BorderBrushProperty, "Studio.Border");
        // Only password boxes get this padding and a caret brush bound to the text colour key.
        if (control is PasswordBox password) { password.Padding = new Thickness(10, 7, 10, 7); StudioTheme.Bind(password, PasswordBox.CaretBrushProperty, "Studio.Text"); }
        // Date pickers get a fixed height equal to the 34 minimum set above.
        if (control is DatePicker date) { date.Height = 34; }
    }
    internal static StackPanel Field(string label, FrameworkElement input, double? width = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
        // Without a width, the panel takes whatever size its parent layout gives it.
        if (width.HasValue) panel.Width = width.Value;
        panel.Children.Add(Text(label, 11, true, "Studio.Muted"));
        panel.Children.Add(input);
        return panel;
    }
    internal static Border Card(UIElement content)
    {
        var card = new Border { Child = content, Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12) };
        StudioTheme.Bind(card, Border.BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(card, Border.BorderBrushProperty, "Studio.Border");
        return card;
    }
    internal static void Check(CheckBox control, string text, string id)
    {
        // The label is a wrapping TextBlock, and the same text becomes the automation name.
        control.Content = Text(text, role: "Studio.Text");
        control.VerticalContentAlignment = VerticalAlignment.Top;
        Identify(control, id, text);
    }
    internal static void Button(Button control, string text, string id, bool primary = false)
    {
        control.Content = text;
        control.Margin = new Thickness(0, 0, 8, 0);
        Identify(control, id);
        if (primary) StudioTheme.Primary(control);
    }
    internal static void InstallDates(FrameworkElement owner)
    {
        // The style is stored under the DatePickerTextBox type key, so it applies implicitly to
        // date picker text boxes below the owner.
        var style = new Style(typeof(DatePickerTextBox), (Style)owner.Resources[typeof(TextBox)]);
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 28.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // Dynamic resource setters resolve the Studio.Text brush where the style is applied.
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Studio.Text")));
        style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, new DynamicResourceExtension("Studio.Text")));
        owner.Resources[typeof(DatePickerTextBox)] = style;
    }
}

/*
 * Pairs an input with a small themed message block that the caller places in the layout; Set shows
 * or hides the message and mirrors the same text into the input's automation help text and
 * tooltip, so all three always agree.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace WelviTor.Desktop;

/// <summary>An inline message under one input; the input is flagged while the message is shown.</summary>
public sealed class ExecutionFieldFeedback
{
    private readonly Control _input;

    public ExecutionFieldFeedback(Control input, string automationId)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        Message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed, FontSize = 11 };
        StudioTheme.Bind(Message, TextBlock.ForegroundProperty, "Studio.InvalidText");
        AutomationProperties.SetAutomationId(Message, automationId);
    }

    public TextBlock Message { get; }

    /// <summary>
    /// Null counts as empty: the message collapses, the tooltip is cleared and the help text
    /// becomes an empty string.
    /// </summary>
    public void Set(string? text, double maximumWidth)
    {
        text ??= "";
        Message.Text = text;
        // The width cap is applied on every call, so the caller can pass the current layout width
        // each time.
        Message.MaxWidth = maximumWidth;
        Message.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetHelpText(_input, text);
        _input.ToolTip = text.Length == 0 ? null : text;
    }
}

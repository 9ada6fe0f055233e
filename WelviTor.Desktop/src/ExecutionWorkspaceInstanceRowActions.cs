/*
 * Routes clicks, left mouse presses and Enter or Space key presses on strategy instance row
 * buttons to a callback that receives the row draft's Id. Single clicks, mouse presses and keys
 * all go through one guarded invoker that shows any exception in the instance hint instead of
 * letting it propagate. A double click skips the action and only selects the row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    private void InvokeExecutionInstanceRowAction(object sender, Action<string> action)
    {
        try
        {
            // Disabled buttons, rows without a draft, and a closed workspace are ignored silently.
            if (sender is Button { IsEnabled: true } button && button.DataContext is StrategyInstanceDraft draft && !_executionClosed)
                action(draft.Id);
        }
        catch (Exception ex)
        {
            ErrorPresentation.Show(_executionInstanceHint, ex, ErrorContext.Execution, "Strategy setup");
        }
    }

    private void OnExecutionInstanceRowClick(object sender, Action<string> action, bool doubleClick)
    {
        if (!doubleClick)
        {
            InvokeExecutionInstanceRowAction(sender, action);
            return;
        }
        // This path skips the IsEnabled and closed checks that the invoker applies.
        if (sender is Button button && button.DataContext is StrategyInstanceDraft draft)
            SelectExecutionStrategyInstance(draft.Id);
    }

    private void OnExecutionInstanceRowMouseButton(object sender, MouseButtonEventArgs args, Action<string> action)
    {
        if (args.ChangedButton != MouseButton.Left) return;
        // Marks the routed event handled so it stops bubbling to parent elements, even if the
        // invoker later ignores the row.
        args.Handled = true;
        InvokeExecutionInstanceRowAction(sender, action);
    }

    private void OnExecutionInstanceRowKey(object sender, KeyEventArgs args, Action<string> action)
    {
        if (args.Key is not (Key.Enter or Key.Space)) return;
        args.Handled = true;
        // Auto-repeat from a held key is swallowed but not acted on, so each press runs the action
        // once.
        if (!args.IsRepeat) InvokeExecutionInstanceRowAction(sender, action);
    }
}

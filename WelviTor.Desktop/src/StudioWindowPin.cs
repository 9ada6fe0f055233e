using System.Windows;
using System.Windows.Input;

namespace WelviTor.Desktop;

/// <summary>Ctrl+Shift+T keeps a Studio window above others, and again releases it.</summary>
public static class StudioWindowPin
{
    private static readonly RoutedCommand Toggle = new("TogglePin", typeof(StudioWindowPin),
        [new KeyGesture(Key.T, ModifierKeys.Control | ModifierKeys.Shift)]);

    public static void Install(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Returns early when this window already has the binding, so repeated installs add
        // nothing.
        if (window.CommandBindings.OfType<CommandBinding>().Any(binding => binding.Command == Toggle)) return;
        window.CommandBindings.Add(new CommandBinding(Toggle, (_, args) =>
        {
            window.Topmost = !window.Topmost;
            // Marking the gesture handled stops it from reaching other handlers.
            args.Handled = true;
        }));
    }
}

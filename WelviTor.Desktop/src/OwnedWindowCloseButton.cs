using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WelviTor.Desktop;

/// <summary>Greys out a window's title-bar close button (and Alt+F4 entry) while it must not close.</summary>
public static class OwnedWindowCloseButton
{
    private const uint CloseCommand = 0xF060, ByCommand = 0x0, Grayed = 0x1;

    [DllImport("user32.dll")]
    private static extern nint GetSystemMenu(nint window, bool revert);

    [DllImport("user32.dll")]
    private static extern int EnableMenuItem(nint menu, uint item, uint flags);

    public static void Enable(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;
        var menu = GetSystemMenu(handle, false);
        if (menu != nint.Zero) EnableMenuItem(menu, CloseCommand, ByCommand | (enabled ? 0 : Grayed));
    }
}

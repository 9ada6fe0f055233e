using System.Windows;

namespace WelviTor.Desktop;

/// <summary>Brings a window to the foreground once its first frame is drawn.</summary>
public static class StudioWindowStartup
{
    public static void ActivateOnFirstRender(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        void Rendered(object? sender, EventArgs e)
        {
            window.ContentRendered -= Rendered;
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            window.Focus();
        }
        window.ContentRendered += Rendered;
    }
}

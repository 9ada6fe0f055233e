using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;

namespace WelviTor.Desktop;

/// <summary>Immutable Desktop chrome result for tests and diagnostics.</summary>
public sealed record WindowChromeStatus(bool HandleCreated, int DarkModeResult, int CaptionColorResult, int TextColorResult);

/// <summary>Applies the native Windows non-client chrome for standalone Studio tool windows.</summary>
public static class StudioWindowChrome
{
    // INVARIANTS: DWM handles never occur on worker threads; unsupported hosts degrade to non-fatal Win32 results.
    static readonly ConditionalWeakTable<Window, Registration> Registrations = new();
    static ImageSource? _icon;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>Frozen icon installed on Studio windows.</summary>
    public static ImageSource Icon => _icon ??= CreateIcon();

    /// <summary>Applies the Windows application identity before any Studio window is shown.</summary>
    public static void SetApplicationIdentity()
    {
        // Must run before the first window is shown, or the taskbar groups under the default
        // identity.
        SetCurrentProcessExplicitAppUserModelID("WelviTorer.Studio.IndependentPreview");
        StudioTaskbarIdentity.ConfigureFromEnvironment();
    }

    /// <summary>Installs native chrome and a specific taskbar identity on the window owner thread.</summary>
    public static void Install(Window window)
    {
        window.Icon = Icon;
        StudioTaskbarIdentity.Install(window);
        StudioWindowPin.Install(window);
        var registration = Registrations.GetOrCreateValue(window);
        // Registration is per window, so a repeated Install still refreshes the icon and identity
        // but never stacks a second pair of event handlers.
        if (registration.Attached) return;
        registration.Attached = true;
        window.SourceInitialized += (_, _) => Apply(window, StudioTheme.GetMode(window));
        // Reapplied on every activation so a theme change made while the window was open reaches
        // the title bar.
        window.Activated += (_, _) => Apply(window, StudioTheme.GetMode(window));
        Apply(window, StudioTheme.GetMode(window));
    }

    /// <summary>Returns the last DWM result.</summary>
    public static WindowChromeStatus GetStatus(Window window) => Registrations.GetOrCreateValue(window).Status;

    /// <summary>Applies DWMWA caption/text/dark colors.</summary>
    public static void Apply(Window window, StudioThemeMode mode)
    {
        // Throws when called off the window's dispatcher thread; window handles are only touched
        // on their owner thread.
        window.Dispatcher.VerifyAccess();
        var registration = Registrations.GetOrCreateValue(window);
        var handle = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized there is no HWND, so only the status is recorded; the
        // SourceInitialized handler reapplies once the handle exists.
        if (handle == nint.Zero) { registration.Status = new(HandleCreated: false, 0, 0, 0); return; }
        int dark = mode == StudioThemeMode.Dark ? 1 : 0;
        // Windows COLORREF is stored as 0x00BBGGRR.
        int caption = mode == StudioThemeMode.Dark ? 0x00221710 : 0x00F8F4F1;
        int text = mode == StudioThemeMode.Dark ? 0x00F8EFE9 : 0x003B2617;
        // Attribute 20 asks for the immersive dark frame (1 = dark, 0 = light); results are
        // HRESULTs, so a host without the attribute returns a failure code here instead of
        // throwing.
        int darkResult = DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        // Attributes 35 and 36 set caption and caption-text colors; each is applied and recorded
        // independently, so one failing does not stop the others.
        int captionResult = DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
        int textResult = DwmSetWindowAttribute(handle, 36, ref text, sizeof(int));
        registration.Status = new(HandleCreated: true, darkResult, captionResult, textResult);
    }

    static ImageSource CreateIcon()
    {
        var icon = BitmapFrame.Create(
            new Uri("pack://application:,,,/WelviTor.Desktop;component/Assets/WelviTorer.ico"),
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // Frozen so one shared icon instance can be assigned to windows on any dispatcher.
        icon.Freeze();
        return icon;
    }

    sealed class Registration
    {
        public bool Attached;
        public WindowChromeStatus Status = new(false, 0, 0, 0);
    }
}

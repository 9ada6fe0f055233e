using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Shell;

namespace WelviTor.Desktop;

/// <summary>
/// Taskbar grouping. WELVITOR_STUDIO_APP_ID, when set, replaces the process identity so that
/// side-by-side installations group apart; each window gets a taskbar entry described by its title.
/// </summary>
public static class StudioTaskbarIdentity
{
    public const string EnvironmentVariable = "WELVITOR_STUDIO_APP_ID";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static string? ConfiguredId { get; private set; }

    public static void ConfigureFromEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
        // An identity is at most 128 characters without spaces (Windows rule).
        if (string.IsNullOrEmpty(value) || value.Length > 128 || value.Any(char.IsWhiteSpace)) return;
        if (SetCurrentProcessExplicitAppUserModelID(value) == 0) ConfiguredId = value;
    }

    public static void Install(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.TaskbarItemInfo ??= new TaskbarItemInfo();
        window.TaskbarItemInfo.Description = window.Title;
    }
}

using System.Windows;

namespace WelviTor.Desktop;

/// <summary>The DOM ladder window takes the full height of the work area, keeping its left position.</summary>
internal static class ExecutionDomWindowPlacement
{
    public static void FillWorkingHeight(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var area = SystemParameters.WorkArea;
        window.Top = area.Top;
        window.Height = Math.Max(window.MinHeight, area.Height);
        window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - window.ActualWidth));
    }
}

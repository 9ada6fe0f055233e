using System.Windows;
using WelviTor.Charting;

namespace WelviTor.Desktop;

/// <summary>
/// Identifies a chart series to colour; NegativeHistogram targets the negative bars of a histogram
/// separately.
/// </summary>
public sealed record ChartSeriesColorTarget(
    string SeriesId,
    string Label,
    bool NegativeHistogram = false);

public sealed record ChartSeriesColorKey(
    string SeriesId,
    bool NegativeHistogram = false);

/// <summary>
/// Window-wide rendering settings for the chart and grid surfaces: device-pixel snapping and
/// display-mode text, so thin chart lines and small numbers stay sharp.
/// </summary>
public static class ExecutionChartRendering
{
    public static void Install(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(window, System.Windows.Media.TextFormattingMode.Display);
        System.Windows.Media.RenderOptions.SetClearTypeHint(window, System.Windows.Media.ClearTypeHint.Enabled);
    }
}

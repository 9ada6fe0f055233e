/*
 * Immutable records describe one laid-out chart frame: plot bounds, the visible price and index
 * range, and per-element geometry. Optional layers default to empty arrays rather than null. Order
 * geometry pairs a price with its screen Y and hit areas.
 */
namespace WelviTor.Desktop;

using System.Windows;

public sealed record ExecutionChartRenderSnapshot(
    Rect PlotBounds,
    double PriceMinimum,
    double PriceMaximum,
    int FirstIndex,
    int LastIndex,
    ExecutionChartCandleGeometry[] Candles,
    ExecutionChartQuoteGeometry[] Quotes,
    long Generation)
{
    public ExecutionChartOrderGeometry[] Orders { get; init; } = [];
    public ChartPathGeometry[] Series { get; init; } = [];
    public ChartPaneGeometry[] Panes { get; init; } = [];
    public ExecutionChartPaneDividerGeometry[] Dividers { get; init; } = [];
    public Rect? HoverBounds { get; init; }
}

public sealed record ExecutionChartOrderGeometry(
    string Key,
    decimal Price,
    double Y,
    bool OutsideRange,
    bool IsStale)
{
    /// <summary>
    /// Rect.Empty contains no point, so hit tests against bounds that were never set fail.
    /// </summary>
    public Rect LabelBounds { get; init; } = Rect.Empty;
    public Rect CancelBounds { get; init; } = Rect.Empty;
    public string Label { get; init; } = "";
}

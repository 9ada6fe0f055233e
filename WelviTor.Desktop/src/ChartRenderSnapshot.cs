/*
 * Bundles plot bounds, price and index ranges, candle, series and pane geometry, and a generation
 * number into one immutable record.
 */
using System.Windows;

namespace WelviTor.Desktop;

public sealed record ChartRenderSnapshot(
    Rect PlotBounds, double PriceMinimum, double PriceMaximum,
    int FirstIndex, int LastIndex,
    ChartCandleGeometry[] Candles, ChartPathGeometry[] Series, ChartPaneGeometry[] Panes,
    long Generation);

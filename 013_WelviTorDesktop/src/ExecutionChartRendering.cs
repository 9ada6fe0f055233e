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

using System.Windows;

namespace WelviTor.Desktop;

/// <summary>Bounds of the divider between two chart panes and the minimum height each pane must keep.</summary>
public sealed record ExecutionChartPaneDividerGeometry(
    string UpperPane,
    string LowerPane,
    Rect Bounds,
    double MinimumUpperHeight,
    double MinimumLowerHeight);

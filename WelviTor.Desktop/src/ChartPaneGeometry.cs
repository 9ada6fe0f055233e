/*
 * Immutable record pairing a named pane's rectangle with a minimum and maximum value.
 */
using System.Windows;

namespace WelviTor.Desktop;

public sealed record ChartPaneGeometry(string Name, Rect Bounds, double Minimum, double Maximum);

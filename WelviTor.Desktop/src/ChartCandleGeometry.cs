/*
 * Immutable drawing geometry for one candle: a body rectangle plus wick top and bottom points.
 */
using System.Windows;

namespace WelviTor.Desktop;

public sealed record ChartCandleGeometry(int Index, Rect Body, Point WickTop, Point WickBottom);

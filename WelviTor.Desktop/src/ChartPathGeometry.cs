/*
 * Immutable series geometry, tagged by id and pane, holding an array of point arrays and a
 * histogram flag.
 */
using System.Windows;

namespace WelviTor.Desktop;

public sealed record ChartPathGeometry(string Id, string Pane, Point[][] Segments, bool Histogram);

using System.Windows;

namespace WelviTor.Desktop;

/// <summary>The plotting-layer equivalent of an indexed, renderer-ready equity/drawdown chart.</summary>
public sealed record EquityRenderSnapshot(
	Rect EquityBounds,
	Rect DrawdownBounds,
	int FirstIndex,
	int LastIndex,
	Point[] EquityPoints,
	Point[] DrawdownPoints,
	decimal MaximumDrawdown,
	decimal? MaximumDrawdownPercent);

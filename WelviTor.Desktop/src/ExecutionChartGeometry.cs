/*
 * Position and shape records for the drawn candles and the bid/ask quote points on the execution
 * chart.
 */
using System.Windows;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed record ExecutionChartCandleGeometry(
    int Index,
    Rect Body,
    Point WickTop,
    Point WickBottom,
    bool InProgress);

public sealed record ExecutionChartQuoteGeometry(
    int Index,
    Point Bid,
    Point Ask);

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using WelviTor.Engine;

namespace WelviTor.Desktop;

/// <summary>The Results page's equity curve (upper pane) and drawdown (lower pane) of one replay result.</summary>
public sealed class ResultsEquityCanvas : FrameworkElement
{
    private EquityTrace? _trace;
    private string _message = "Select a saved run to inspect its equity curve.";

    public ResultsEquityCanvas()
    {
        MinHeight = 220;
        System.Windows.Automation.AutomationProperties.SetAutomationId(this, "ResultsEquityChart");
    }

    public void SetResult(ReplayResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        _trace = result.EquityTrace;
        _message = _trace is null || _trace.Points.Length == 0 ? "No equity curve was captured for this run." : "";
        InvalidateVisual();
    }

    public void SetUnavailable(string? message)
    {
        _trace = null;
        _message = message ?? "";
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        var text = Brush("Studio.Text", Brushes.Black);
        var muted = Brush("Studio.Muted", Brushes.Gray);
        drawing.DrawRectangle(Brush("Studio.ChartBackground", Brushes.Transparent), null, new Rect(RenderSize));
        // With no trace, or a trace with no points, only the message chosen by SetResult or
        // SetUnavailable is drawn.
        if (_trace is not { Points.Length: > 0 } trace)
        {
            Write(drawing, _message, new Point(12, 12), muted);
            return;
        }
        // The right 90 px hold the value labels; Math.Max keeps every scale at least 1 so a tiny
        // control never gives zero or negative sizes.
        var width = Math.Max(1, ActualWidth - 90);
        var equityHeight = Math.Max(1, ActualHeight * 0.65 - 20);
        var drawdownTop = ActualHeight * 0.65 + 10;
        var drawdownHeight = Math.Max(1, ActualHeight - drawdownTop - 10);
        var points = trace.Points;
        double minimum = (double)points.Min(p => p.Equity), maximum = (double)points.Max(p => p.Equity);
        // Equal equity at every point would divide by zero below; widening the range by 1 puts a
        // flat curve on the bottom of the pane.
        if (maximum <= minimum) maximum = minimum + 1;
        // Drawdowns are treated as zero or negative. Capping at -1e-9 keeps the divisor non-zero,
        // so a run with no drawdown draws a flat area. For example, deepest -200 and a point at
        // -50 sit a quarter of the pane below its top.
        double deepest = Math.Min(-1e-9, (double)points.Min(p => p.Drawdown));
        var equity = new StreamGeometry();
        var drawdown = new StreamGeometry();
        using (var line = equity.Open())
        using (var area = drawdown.Open())
        {
            // The area starts and ends on the pane's top edge, so the closed fill lies between
            // that edge and the drawdown curve.
            area.BeginFigure(new Point(10, drawdownTop), true, true);
            for (var index = 0; index < points.Length; index++)
            {
                // A single point sits at the left edge instead of dividing by zero; 5 points over
                // 400 px step 100 px apart.
                var x = 10 + width * (points.Length == 1 ? 0 : index / (double)(points.Length - 1));
                var y = 10 + equityHeight * (1 - ((double)points[index].Equity - minimum) / (maximum - minimum));
                if (index == 0) line.BeginFigure(new Point(x, y), false, false); else line.LineTo(new Point(x, y), true, false);
                area.LineTo(new Point(x, drawdownTop + drawdownHeight * ((double)points[index].Drawdown / deepest)), true, false);
            }
            area.LineTo(new Point(10 + width, drawdownTop), true, false);
        }
        drawing.DrawGeometry(null, new Pen(Brush("Studio.MetricEquity", Brushes.SteelBlue), 1.5), equity);
        drawing.DrawGeometry(Brush("Studio.MetricLoss", Brushes.IndianRed), null, drawdown);
        Write(drawing, maximum.ToString("N2", CultureInfo.InvariantCulture) + " " + trace.Currency, new Point(width + 16, 8), text);
        Write(drawing, minimum.ToString("N2", CultureInfo.InvariantCulture), new Point(width + 16, equityHeight), text);
        Write(drawing, "Max DD " + trace.MaximumDrawdown.ToString("N2", CultureInfo.InvariantCulture) +
            (trace.MaximumDrawdownPercent is { } percent ? " (" + percent.ToString("0.##", CultureInfo.InvariantCulture) + "%)" : ""),
            new Point(width + 16 - 60, drawdownTop + drawdownHeight - 14), muted);
    }

    private Brush Brush(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    private void Write(DrawingContext drawing, string value, Point origin, Brush brush) => drawing.DrawText(
        new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, ActualWidth - 20) }, origin);
}

/*
 * Draws a chart document as candlesticks in a price pane, with optional volume, rsi, macd and atr
 * sub-panes, series lines or histograms, axes, legends and a crosshair. The visible time window is
 * the pair _first/_count over the document's candles. The price range is either computed from the
 * visible data or held as a manual range set from the right price strip. OnRender lays out the
 * panes and stores their coordinates in LastRender, which InspectAt, Zoom, ZoomPrice,
 * BeginPointerDrag and MovePointer read to map pixels back to candles and prices, so those methods
 * do little before the first render. Mouse and keyboard overrides only forward to public gesture
 * methods that can also be called directly.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using WelviTor.Charting;

namespace WelviTor.Desktop;

/// <summary>Ordered WPF chart surface with crosshair, zoom and drag navigation.</summary>
public sealed class ChartCanvas : FrameworkElement
{
    /// <summary>Create an initially empty chart surface.</summary>
    public ChartCanvas()
    {
        // Focusable lets OnKeyDown receive arrow, Home and plus/minus keys; OnMouseLeftButtonDown
        // calls Focus() so a click gives the surface keyboard input.
        Focusable = true;
        ClipToBounds = true;
        Cursor = Cursors.Cross;
        SnapsToDevicePixels = true;
        AutomationProperties.SetAutomationId(this, "ChartSurface");
        // The accessible name spells out the gestures that the wheel and drag handlers below
        // implement.
        AutomationProperties.SetName(this, "Historical candlestick chart; plot wheel and drag navigate time; right price scale wheel zooms vertically, drag shifts range, double-click restores automatic scale");
        // Layout depends on ActualWidth and ActualHeight, so any size change must trigger a full
        // redraw.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// Keyed by series id plus the negative-histogram flag, so one histogram can hold two
    /// overrides. A missing entry means the theme default applies. Every stored brush is frozen.
    /// </summary>
    private readonly Dictionary<ChartSeriesColorKey, SolidColorBrush> _seriesColors = new();

    /// <summary>Return a persisted series color, or null when its default/theme color applies.</summary>
    public string? GetSeriesColorOverride(string seriesId, bool negativeHistogram = false) =>
        _seriesColors.TryGetValue(new(seriesId, negativeHistogram), out var brush)
            ? Hex(brush.Color) : null;
    /// <summary>Return the effective line, or positive histogram, color as #RRGGBB.</summary>
    public string GetSeriesColor(string seriesId, bool negativeHistogram = false)
    {
        // With no document this searches an empty array, gets -1 and throws. GetDefaultSeriesColor
        // and SetSeriesColor reuse this method as their validation step.
        var index = Array.FindIndex(_document?.Series ?? [], series => series.Id == seriesId);
        if (index < 0) throw new ArgumentException("The series is not in the loaded chart.", nameof(seriesId));
        var series = _document!.Series[index];
        // The negative flag is accepted only for ids ending in ":histogram"; a line series has one
        // color.
        if (negativeHistogram && !series.Id.EndsWith(":histogram", StringComparison.Ordinal))
            throw new ArgumentException("A separate negative color applies only to histogram series.", nameof(negativeHistogram));
        // The cast holds because SeriesBrush only returns SolidColorBrush instances: overrides,
        // the static up/down brushes or the palette entries.
        return Hex(((SolidColorBrush)SeriesBrush(series.Id, index, negativeHistogram)).Color);
    }
    /// <summary>Return the built-in or selected semantic default for an editable color role.</summary>
    public string GetDefaultSeriesColor(string seriesId, bool negativeHistogram = false)
    {
        // Called only for its checks; it throws for an unknown series or a misplaced negative
        // flag, and its result is discarded.
        GetSeriesColor(seriesId, negativeHistogram);
        var index = Array.FindIndex(_document!.Series, series => series.Id == seriesId);
        // Ignores overrides. A histogram gets the theme up or down brush, and any other series
        // takes the palette slot at its document position modulo the palette length; position 7 in
        // a six-entry palette gives entry 1.
        return Hex(((SolidColorBrush)(seriesId.EndsWith(":histogram", StringComparison.Ordinal)
            ? negativeHistogram ? DownBrush : UpBrush
            : SeriesBrushes[index % SeriesBrushes.Length])).Color);
    }

    /// <summary>Set or clear the default line (or histogram) color for a loaded series.</summary>
    public void SetSeriesColor(string seriesId, string? hex, bool negativeHistogram = false)
    {
        // Validation runs first, so a bad id or flag throws before the override table changes.
        GetSeriesColor(seriesId, negativeHistogram);
        var key = new ChartSeriesColorKey(seriesId, negativeHistogram);
        // A null or whitespace value removes the override, and the series falls back to its
        // default color.
        if (string.IsNullOrWhiteSpace(hex)) _seriesColors.Remove(key);
        else
        {
            // ParseColor throws FormatException for anything other than #RRGGBB, so the table is
            // left untouched on bad input.
            var brush = new SolidColorBrush(ParseColor(hex));
            brush.Freeze();
            _seriesColors[key] = brush;
        }
        InvalidateVisual();
    }

    /// <summary>Parse an exact #RRGGBB value for request validation.</summary>
    public static Color ParseColor(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        hex = hex.Trim();
        // After trimming, the text must be exactly '#' plus six hex digits; AllowHexSpecifier
        // accepts no sign or prefix.
        if (hex.Length != 7 || hex[0] != '#' ||
            !uint.TryParse(hex.AsSpan(1),
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var value))
            throw new FormatException("Enter an opaque color as #RRGGBB, for example #2970C7.");
        // The byte casts keep the low eight bits of each shift: 0x2970C7 gives R 0x29, G 0x70, B
        // 0xC7.
        return Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>
    /// Lookup order: user override, then the theme up/down brush for a histogram, then the palette
    /// slot for the given index.
    /// </summary>
    private Brush SeriesBrush(string id, int index, bool negativeHistogram = false)
    {
        if (_seriesColors.TryGetValue(new(id, negativeHistogram), out var brush)) return brush;
        return id.EndsWith(":histogram", StringComparison.Ordinal)
            ? negativeHistogram ? DownBrush : UpBrush
            : SeriesBrushes[index % SeriesBrushes.Length];
    }

    /// <summary>
    /// Writes two uppercase hex digits per channel and drops alpha, which matches the form
    /// ParseColor accepts.
    /// </summary>
    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Theme brushes are looked up on each access, so a theme change shows on the next render
    /// without cached state.
    /// </summary>
    private Brush BackgroundBrush => StudioTheme.GetBrush(this, "Studio.ChartBackground");
    private Brush TextBrush => StudioTheme.GetBrush(this, "Studio.ChartText");
    private Brush MutedBrush => StudioTheme.GetBrush(this, "Studio.ChartMuted");
    private Brush GridBrush => StudioTheme.GetBrush(this, "Studio.ChartGrid");
    /// <summary>
    /// Only Dark mode selects the dark up/down/palette brushes; any other mode uses the silver set.
    /// </summary>
    private Brush UpBrush => StudioTheme.GetMode(this) == StudioThemeMode.Dark ? DarkUpBrush : SilverUpBrush;
    private Brush DownBrush => StudioTheme.GetMode(this) == StudioThemeMode.Dark ? DarkDownBrush : SilverDownBrush;
    private Brush[] SeriesBrushes => StudioTheme.GetMode(this) == StudioThemeMode.Dark ? DarkSeriesBrushes : SilverSeriesBrushes;

    /// <summary>
    /// Frozen static brushes are shared by all instances and are never modified.
    /// </summary>
    private static readonly Brush SilverUpBrush = Brush("#008C8D");
    private static readonly Brush SilverDownBrush = Brush("#C66D70");
    private static readonly Brush DarkUpBrush = Brush("#49C4BD");
    private static readonly Brush DarkDownBrush = Brush("#ED989B");
    private static readonly Brush[] SilverSeriesBrushes = [Brush("#2970C7"), Brush("#C18829"), Brush("#8664C7"), Brush("#258E83"), Brush("#C55E89"), Brush("#567F9E")];
    private static readonly Brush[] DarkSeriesBrushes = [Brush("#79A9F0"), Brush("#E6BC66"), Brush("#B99BEA"), Brush("#63CBB8"), Brush("#E59DBB"), Brush("#96B7D0")];

    /// <summary>
    /// Backing field for DisplayTimeZone; starts at UTC and can never be null.
    /// </summary>
    private TimeZoneInfo _displayTimeZone = TimeZoneInfo.Utc;

    /// <summary>Timezone used for every chart timestamp; underlying chart data remain timezone-aware.</summary>
    public TimeZoneInfo DisplayTimeZone
    {
        get => _displayTimeZone;
        set
        {
            // A null zone throws. If the pointer is over the chart, it is re-inspected so the
            // readout timestamp uses the new zone at once.
            _displayTimeZone = value ?? throw new ArgumentNullException(nameof(value));
            if (_pointer is { } pointer) InspectAt(pointer);
            InvalidateVisual();
        }
    }
    /// <summary>Readable summary of the currently inspected bar and series values.</summary>
    public string Readout { get; private set; } = "Move over a candle to inspect its time and OHLCV values.";
    /// <summary>Price under the pointer, or null when outside the candlestick plot.</summary>
    public double? HoveredPrice { get; private set; }
    /// <summary>Loaded source-backed chart document.</summary>
    public ChartResult? Document => _document;
    private ChartResult? _document;
    /// <summary>Coordinates produced by the most recent synchronous drawing pass.</summary>
    public ChartRenderSnapshot? LastRender { get; private set; }
    /// <summary>Zero-based first candle in the visible viewport.</summary>
    public int VisibleStartIndex => _first;
    /// <summary>Number of candles in the visible viewport.</summary>
    public int VisibleCandleCount => _count;
    /// <summary>
    /// _first is the index of the leftmost visible candle and _count is the window size. Updates
    /// clamp _first to at most Candles.Length - _count, and OnRender also caps the count it draws.
    /// </summary>
    private int _first, _count;
    /// <summary>
    /// Last known pointer position. Zoom uses it as an anchor, setters use it to re-inspect, and
    /// render uses it to draw the crosshair.
    /// </summary>
    private Point? _pointer;
    /// <summary>Zero-based candle index under the crosshair, if any.</summary>
    public int? HoveredIndex { get; private set; }
    /// <summary>
    /// Time-drag origin and the _first captured at press. MovePointer offsets from these values
    /// rather than stepping, so rounding errors do not build up.
    /// </summary>
    private Point? _dragOrigin;
    private int _dragFirst;
    /// <summary>
    /// Incremented once per complete render and stamped into each snapshot.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Set by any user zoom, pan, drag or ResetView; while set, UpdateDocument keeps the current
    /// time position instead of jumping to the newest candles.
    /// </summary>
    private bool _userTimeView;
    /// <summary>
    /// Null means automatic price scaling; IsPriceAutoScale reads this field.
    /// </summary>
    private (double Minimum, double Maximum)? _manualPriceRange;
    /// <summary>
    /// Price-drag state captured at press: the origin point, the range at that moment and the pane
    /// height used to convert pixels to price.
    /// </summary>
    private Point? _priceDragOrigin;
    private (double Minimum, double Maximum) _priceDragRange;
    private double _priceDragHeight;

    /// <summary>Raised when the user inspects or clears a chart value.</summary>
    public event Action<string>? ReadoutChanged;
    /// <summary>Replace the rendered document and return to the beginning of its supplied source window.</summary>
    public void SetDocument(ChartResult? document)
    {
        // A new document clears the pinned view and shows every candle from index 0, unlike
        // UpdateDocument, which shows only the newest window.
        _userTimeView = false;
        _document = document;
        _first = 0;
        _count = document?.Candles.Length ?? 0;
        LastRender = null;
        _pointer = null;
        // Drag origins are cleared before capture is released, so the capture-loss handler finds
        // nothing left to finish.
        EndPointerDrag();
        _manualPriceRange = null;
        HoveredIndex = null;
        HoveredPrice = null;
        Cursor = Cursors.Cross;
        if (IsMouseCaptured) ReleaseMouseCapture();
        SetReadout(document is null ? "Choose a dataset and load verified history."
            : "Move over a candle to inspect its time and OHLCV values.");
        InvalidateVisual();
    }

    /// <summary>Update the candle stream while preserving the user's visible time view.</summary>
    public void UpdateDocument(ChartResult document, int initialVisibleCandles = 100)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (initialVisibleCandles < 1) throw new ArgumentOutOfRangeException(nameof(initialVisibleCandles));
        // Open time of the first visible candle in the old document, or null when there is none;
        // it pins the window in the new document.
        var previousAnchor = _first < (_document?.Candles.Length ?? 0) ? _document!.Candles[_first].OpenUtc : (DateTimeOffset?)null;
        if (!_userTimeView || _document is null || _document.Candles.Length == 0)
        {
            // Window/Dataset/refresh changes must remain visible; only the
            // user's explicit viewport interaction pins subsequent edges.
            _count = Math.Min(initialVisibleCandles, document.Candles.Length);
            _first = document.Candles.Length - _count;
        }
        else
        {
            // The window size is kept but capped at the new length. The new start is the first
            // candle that opens at or after the old anchor time.
            _count = Math.Min(_count, document.Candles.Length);
            var anchor = previousAnchor is null ? 0 : Array.FindIndex(document.Candles,
                candle => candle.OpenUtc >= previousAnchor);
            // When no new candle reaches the anchor time, FindIndex gives -1 and the window moves
            // to the end. The clamp keeps the whole window inside the new array.
            _first = Math.Clamp(anchor < 0 ? document.Candles.Length - _count : anchor,
                0, Math.Max(0, document.Candles.Length - _count));
        }
        _document = document;
        // During a time drag, the origin is rebased to the current pointer and the new _first, so
        // later moves do not jump by the shift between old and new indices.
        if (_dragOrigin is not null)
        {
            _dragOrigin = _pointer ?? _dragOrigin;
            _dragFirst = _first;
        }
        // The old snapshot's coordinates no longer match the data; pointer mapping stays idle
        // until the next render fills LastRender.
        LastRender = null;
        HoveredIndex = null;
        HoveredPrice = null;
        InvalidateVisual();
    }

    /// <summary>Show every candle in the loaded document.</summary>
    public void ResetView()
    {
        // Marked as a user view, so later UpdateDocument calls keep the window anchored at the
        // first candle instead of jumping to the newest.
        _userTimeView = true;
        _first = 0;
        _count = _document?.Candles.Length ?? 0;
        _pointer = null;
        HoveredIndex = null;
        HoveredPrice = null;
        EndPointerDrag();
        // Resetting the view also returns the price scale to automatic.
        ResetPriceScale();
        Cursor = Cursors.Cross;
        if (IsMouseCaptured) ReleaseMouseCapture();
        SetReadout("Move over a candle to inspect its time and OHLCV values.");
        InvalidateVisual();
    }
    /// <summary>Zoom around the pointer, or around the centre, while retaining at least five candles.</summary>
    public void Zoom(double factor)
    {
        // A factor above 1 zooms in (fewer candles) and below 1 zooms out; zero, negative and
        // non-finite factors throw.
        if (!double.IsFinite(factor) || factor <= 0) throw new ArgumentOutOfRangeException(nameof(factor));
        if (_document is null || _document.Candles.Length == 0) return;
        _userTimeView = true;
        var total = _document.Candles.Length;
        // Example: 100 visible candles with factor 1.35 gives round(74.07) = 74. The floor is five
        // candles, or fewer when the document has fewer.
        var next = Math.Clamp((int)Math.Round(_count / factor), Math.Min(5, total), total);
        // Anchor is the pointer's fraction across the plot width taken from the last render, or
        // the centre 0.5 when no pointer or render exists.
        var anchor = _pointer is { } p && LastRender is { } geometry
            ? Math.Clamp((p.X - geometry.PlotBounds.Left) / Math.Max(1, geometry.PlotBounds.Width), 0d, 1d) : .5;
        // Keeps the candle under the anchor in place. With _first 200, _count 100 and anchor .25,
        // center is 225; with 74 candles the new _first is round(206.5) = 206, since Math.Round
        // rounds halves to even.
        var center = _first + _count * anchor;
        _count = next;
        _first = Math.Clamp((int)Math.Round(center - next * anchor), 0, total - next);
        InvalidateVisual();
    }

    /// <summary>Move the visible time window by a signed number of candles.</summary>
    public void Pan(int bars)
    {
        if (_document is null) return;
        _userTimeView = true;
        // Adding in long avoids int overflow for extreme bar counts before the clamp to the valid
        // start range.
        _first = (int)Math.Clamp((long)_first + bars, 0, Math.Max(0, _document.Candles.Length - _count));
        InvalidateVisual();
    }

    /// <summary>Inspect the candle and rendered series nearest to a chart coordinate.</summary>
    public void InspectAt(Point point)
    {
        _pointer = point;
        HoveredPrice = null;
        // The snapshot's PlotBounds is the price pane only, so HoveredPrice is set only for
        // pointers vertically inside that pane.
        if (LastRender is { } price && point.Y >= price.PlotBounds.Top && point.Y <= price.PlotBounds.Bottom)
        {
            var range = _manualPriceRange ?? (price.PriceMinimum, price.PriceMaximum);
            // Linear map with the pane top at the maximum and the bottom at the minimum. A manual
            // range takes precedence over the snapshot's automatic one.
            HoveredPrice = range.Maximum - (point.Y - price.PlotBounds.Top)
                / price.PlotBounds.Height * (range.Maximum - range.Minimum);
        }
        if (_document is not null && LastRender is { } geometry && _count > 0 &&
            point.X >= geometry.PlotBounds.Left && point.X <= geometry.PlotBounds.Right)
        {
            // Slot number across the window: with plot left 18, width 600 and 100 candles, x 318
            // gives slot 50. The clamp handles x exactly on the right edge, which would give slot
            // _count.
            var relative = (int)Math.Floor((point.X - geometry.PlotBounds.Left)
                / Math.Max(1, geometry.PlotBounds.Width) * _count);
            var index = Math.Clamp(_first + relative, _first, _first + _count - 1);
            HoveredIndex = index;
            var candle = _document.Candles[index];
            // Candle times are converted to the display zone for the readout; a missing volume is
            // shown as "unavailable".
            var text = $"{TimeZoneInfo.ConvertTime(candle.OpenUtc, DisplayTimeZone):yyyy-MM-dd HH:mm:ss zzz} [{DisplayTimeZone.Id}]   O {Number((double)candle.Open)}   H {Number((double)candle.High)}   L {Number((double)candle.Low)}   C {Number((double)candle.Close)}   V {(candle.Volume.HasValue ? Number((double)candle.Volume.Value) : "unavailable")}";
            // Series values share the candle index. Only the first five series with a value at
            // this candle are listed, joined by middle dots.
            var series = string.Join(" · ", _document.Series.Where(series => series.Values[index] is not null).Take(5)
                .Select(series => series.Name + " " + Number(series.Values[index]!.Value)));
            if (HoveredPrice is { } crosshairPrice) text += "   Crosshair " + Number(crosshairPrice);
            SetReadout(series.Length == 0 ? text : text + "\n" + series);
            // The tooltip and the automation help text mirror the readout so pointer and
            // accessibility users see the same values.
            ToolTip = Readout;
            AutomationProperties.SetHelpText(this, Readout);
        }
        else
        {
            HoveredIndex = null;
            // Outside the plot horizontally, the pointer may be on the right price strip, which
            // gets its own readout describing the scale mode.
            if (IsOnPriceScale(point))
            {
                var mode = IsPriceAutoScale ? "automatic" : "manual";
                SetReadout($"Price scale · {mode}{(HoveredPrice is { } priceUnderPointer ? " · " + Number(priceUnderPointer) : "")}. Wheel to zoom vertically · drag to shift range · double-click for automatic scale.");
                ToolTip = Readout;
                AutomationProperties.SetHelpText(this, Readout);
            }
            else SetReadout("Move over a candle to inspect its time and OHLCV values.");
        }
        InvalidateVisual();
    }
    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        drawing.DrawRectangle(BackgroundBrush, null, new Rect(RenderSize));
        // A placeholder is drawn when there is no document, no visible window or a surface smaller
        // than 200x160. LastRender is cleared so pointer methods stay idle.
        if (_document is null || _count == 0 || ActualWidth < 200 || ActualHeight < 160)
        {
            LastRender = null;
            // The pattern is true for a null document and for non-empty candles, so only a loaded
            // document with zero candles gets the second message.
            var empty = _document?.Candles is not { Length: 0 } ? "Load a dataset to explore its verified price history."
                : "No complete candles in this source range.";
            Text(drawing, empty, new Point(26, 38), 14, MutedBrush);
            return;
        }

        var document = _document;
        // Caps the drawn count so that every index from _first to _first + count - 1 stays inside
        // the candle array.
        var count = Math.Min(_count, document.Candles.Length - _first);
        if (count <= 0) return;
        // Margins are 18 left, 28 top, 90 right for the price labels and 32 bottom for the time
        // axis; sizes never go below 1.
        var plot = new Rect(18, 28, Math.Max(1, ActualWidth - 108), Math.Max(1, ActualHeight - 60));
        // The volume pane appears only when at least one visible candle has a volume.
        var visibleVolume = document.Candles.Skip(_first).Take(count).Any(candle => candle.Volume is not null);
        var paneNames = new List<string>();
        if (visibleVolume) paneNames.Add("volume");
        // Sub-panes stack in the fixed order volume, rsi, macd, atr. An indicator pane appears
        // when any series targets it, whether or not it has visible values.
        foreach (var name in new[] { "rsi", "macd", "atr" })
            if (document.Series.Any(series => series.Pane == name)) paneNames.Add(name);
        // Sub-panes share at most 46% of the plot height, at most 95 px each. Example: height 500
        // with two sub-panes gives 115, capped to 95, leaving a price pane of 500 - 2*(95+14) =
        // 282.
        var subPaneHeight = paneNames.Count == 0 ? 0 : Math.Min(95, plot.Height * .46 / paneNames.Count);
        const double PaneSpacing = 14;
        // The price pane keeps at least 55 px even if the sub-panes then reach below the plot
        // area.
        var priceHeight = Math.Max(55, plot.Height - paneNames.Count * (subPaneHeight + PaneSpacing));
        var priceBounds = new Rect(plot.Left, plot.Top, plot.Width, priceHeight);
        // Automatic bounds cover visible lows and highs plus every finite visible value of the
        // price-pane series.
        var priceValues = document.Candles.Skip(_first).Take(count)
            .SelectMany(candle => new[] { (double)candle.Low, (double)candle.High }).ToList();
        foreach (var series in document.Series.Where(series => series.Pane == "price"))
            priceValues.AddRange(series.Values.Skip(_first).Take(count)
                .Where(value => value is not null && double.IsFinite(value.Value)).Select(value => value!.Value));
        var (minimum, maximum) = _manualPriceRange ?? Scale(priceValues);
        var panes = new List<ChartPaneGeometry>
        {
            new("price", priceBounds, minimum, maximum),
        };
        var top = priceBounds.Bottom + PaneSpacing;
        foreach (var name in paneNames)
        {
            var bounds = new Rect(plot.Left, top, plot.Width, subPaneHeight);
            double low, high;
            if (name == "volume")
            {
                low = 0;
                // Missing volumes count as zero. The peak gets 8% headroom, and an all-zero window
                // uses 0..1 to avoid a zero span.
                var peak = document.Candles.Skip(_first).Take(count).Max(candle => (double)candle.Volume.GetValueOrDefault());
                high = peak > 0 ? peak * 1.08 : 1;
            }
            else if (name == "rsi") { low = 0; high = 100; }
            else
            {
                var values = document.Series.Where(series => series.Pane == name)
                    .SelectMany(series => series.Values.Skip(_first).Take(count))
                    .Where(value => value is not null && double.IsFinite(value.Value))
                    .Select(value => value!.Value).ToList();
                // Adding zero keeps the MACD baseline inside the pane range.
                if (name == "macd") values.Add(0);
                (low, high) = Scale(values);
                // The ATR scale always reaches down to zero.
                if (name == "atr") low = Math.Min(0, low);
            }
            panes.Add(new(name, bounds, low, high));
            top = bounds.Bottom + PaneSpacing;
        }
        foreach (var pane in panes) DrawAxes(drawing, pane);
        // Marks whether the price pane uses the automatic or the manual range.
        Text(drawing, IsPriceAutoScale ? "AUTO" : "MANUAL", new Point(priceBounds.Right + 10, 7), 9, MutedBrush);
        var candleGeometry = new List<ChartCandleGeometry>(count);
        var pathGeometry = new List<ChartPathGeometry>();
        // Y maps prices into the price pane. X centres candle index i in its slot: with width 600
        // and 100 candles the pitch is 6, so the first visible candle is at 18 + 3 = 21.
        double Y(double value) => MapY(value, priceBounds, minimum, maximum);
        var pitch = plot.Width / count;
        double X(int index) => plot.Left + (index - _first + 0.5) * pitch;
        // The body is 66% of the slot, kept between 0.75 and 15 px.
        var width = Math.Clamp(pitch * .66, .75, 15);
        // The clip keeps candles from spilling into sub-panes when a manual range cuts them; each
        // PushClip is matched by a Pop.
        drawing.PushClip(new RectangleGeometry(priceBounds));
        for (var index = _first; index < _first + count; index++)
        {
            var candle = document.Candles[index];
            var x = X(index);
            var open = Y((double)candle.Open);
            var close = Y((double)candle.Close);
            var wickTop = new Point(x, Y((double)candle.High));
            var bottom = new Point(x, Y((double)candle.Low));
            // Bodies are at least 1.1 px tall so a candle whose open equals its close stays
            // visible.
            var rect = new Rect(x - width / 2, Math.Min(open, close), width, Math.Max(1.1, Math.Abs(close - open)));
            // An unchanged close counts as up.
            var brush = candle.Close >= candle.Open ? UpBrush : DownBrush;
            drawing.DrawLine(new Pen(brush, 1.1), wickTop, bottom);
            drawing.DrawRectangle(brush, null, rect);
            candleGeometry.Add(new(index, rect, wickTop, bottom));
        }
        drawing.Pop();
        if (visibleVolume)
        {
            var volumePane = panes.Single(item => item.Name == "volume");
            drawing.PushClip(new RectangleGeometry(volumePane.Bounds));
            for (var index = _first; index < _first + count; index++)
            {
                var candle = document.Candles[index];
                if (candle.Volume is null) continue;
                // Volume bars rise from the pane bottom, using the same body width and up/down
                // color as their candle.
                var y = MapY((double)candle.Volume.Value, volumePane.Bounds, volumePane.Minimum, volumePane.Maximum);
                drawing.DrawRectangle(candle.Close >= candle.Open ? UpBrush : DownBrush, null,
                    new Rect(X(index) - width / 2, y, width, Math.Max(0, volumePane.Bounds.Bottom - y)));
            }
            drawing.Pop();
        }
        // Palette counter: it advances only for series whose pane is drawn, so skipped series take
        // no palette slot.
        var paths = 0;
        foreach (var series in document.Series)
        {
            // Series whose pane is absent from this layout are skipped entirely.
            var pane = panes.FirstOrDefault(item => item.Name == series.Pane);
            if (pane is null) continue;
            var brush = SeriesBrush(series.Id, paths++);
            var histogram = series.Id.EndsWith(":histogram", StringComparison.Ordinal);
            var segments = new List<Point[]>();
            var points = new List<Point>();
            drawing.PushClip(new RectangleGeometry(pane.Bounds));
            for (var index = _first; index < _first + count; index++)
            {
                var value = series.Values[index];
                if (value is null || !double.IsFinite(value.Value))
                {
                    // A null or non-finite value ends the current run, so lines break at gaps
                    // instead of bridging them.
                    if (points.Count > 0) { segments.Add(points.ToArray()); points.Clear(); }
                    continue;
                }
                var point = new Point(X(index), MapY(value.Value, pane.Bounds, pane.Minimum, pane.Maximum));
                if (histogram)
                {
                    // Histogram bars run from the zero line to the value; negative values get the
                    // negative brush. Each bar is stored as a two-point segment.
                    var baseline = new Point(point.X, MapY(0, pane.Bounds, pane.Minimum, pane.Maximum));
                    // paths has already been incremented for this series, so paths - 1 is its own
                    // palette slot.
                    var barBrush = SeriesBrush(series.Id, paths - 1, value.Value < 0);
                    drawing.DrawLine(new Pen(barBrush, Math.Max(1, width * .7)),
                        baseline, point);
                    segments.Add([baseline, point]);
                    continue;
                }
                points.Add(point);
            }
            if (points.Count > 0) segments.Add(points.ToArray());
            if (!histogram)
                foreach (var segment in segments)
                    if (segment.Length == 1) drawing.DrawEllipse(brush, null, segment[0], 1.7, 1.7);
                    else
                    {
                        // An open, unfilled polyline; the geometry is frozen before drawing.
                        var geometry = new StreamGeometry();
                        using (var context = geometry.Open())
                        {
                            context.BeginFigure(segment[0], false, false);
                            context.PolyLineTo(segment.Skip(1).ToArray(), true, false);
                        }
                        geometry.Freeze();
                        drawing.DrawGeometry(null, new Pen(brush, 1.4), geometry);
                    }
            drawing.Pop();
            // Records the drawn segments per series for the snapshot.
            pathGeometry.Add(new(series.Id, series.Pane, segments.ToArray(), histogram));
        }
        DrawTimeAxis(drawing, plot, document, count);
        DrawLegend(drawing, document);
        foreach (var pane in panes.Where(item => item.Name != "price")) DrawPaneLegend(drawing, document, pane);
        // The snapshot is built after all layers are drawn. It records the price pane, the range
        // in use, the first and last visible index, the geometry and a new generation.
        LastRender = new ChartRenderSnapshot(priceBounds, minimum, maximum, _first, _first + count - 1,
            candleGeometry.ToArray(), pathGeometry.ToArray(), panes.ToArray(), ++_generation);
        // The crosshair is drawn only when the hovered candle lies inside the window just drawn;
        // its dashed vertical line spans every pane.
        if (_pointer is { } cursor && HoveredIndex is { } hoveredIndex && hoveredIndex >= _first && hoveredIndex < _first + count)
        {
            var verticalBrush = new Pen(StudioTheme.GetBrush(this, "Studio.ChartCrosshair"), .8) { DashStyle = DashStyles.Dash };
            var center = X(hoveredIndex);
            drawing.DrawLine(verticalBrush, new Point(center, plot.Top), new Point(center, panes[^1].Bounds.Bottom));
            if (cursor.Y >= priceBounds.Top && cursor.Y <= priceBounds.Bottom)
            {
                drawing.DrawLine(verticalBrush, new Point(priceBounds.Left, cursor.Y), new Point(priceBounds.Right, cursor.Y));
                // HoveredPrice is recomputed here from this render's range, which can differ from
                // the value InspectAt derived from the previous snapshot.
                var price = maximum - (cursor.Y - priceBounds.Top) / priceBounds.Height * (maximum - minimum);
                HoveredPrice = price;
                var label = Number(price);
                // The price tag fills the right strip and is clamped vertically so it stays inside
                // the price pane.
                var labelRect = new Rect(priceBounds.Right + 2, Math.Clamp(cursor.Y - 11, priceBounds.Top, priceBounds.Bottom - 22), ActualWidth - priceBounds.Right - 3, 22);
                drawing.DrawRoundedRectangle(StudioTheme.GetBrush(this, "Studio.AccentSoft"),
                    new Pen(StudioTheme.GetBrush(this, "Studio.Accent"), 1), labelRect, 3, 3);
                Text(drawing, label, new Point(labelRect.Left + 5, labelRect.Top + 4), 11, TextBrush);
            }
        }
    }

    private void DrawAxes(DrawingContext drawing, ChartPaneGeometry pane)
    {
        // The price pane gets 5 evenly spaced grid lines and sub-panes get 3; labels run from the
        // maximum at the top to the minimum at the bottom, so 0..100 gives 100, 75, 50, 25 and 0.
        var ticks = pane.Name == "price" ? 5 : 3;
        for (var tick = 0; tick < ticks; tick++)
        {
            var fraction = tick / (double)(ticks - 1);
            var y = pane.Bounds.Top + pane.Bounds.Height * fraction;
            drawing.DrawLine(new Pen(GridBrush, .8), new Point(pane.Bounds.Left, y), new Point(pane.Bounds.Right, y));
            var value = pane.Maximum - fraction * (pane.Maximum - pane.Minimum);
            Text(drawing, Number(value), new Point(pane.Bounds.Right + 10, y - 6), 10, MutedBrush);
        }
        // RSI panes get dashed guides at 30 and 70 on their fixed 0..100 scale.
        if (pane.Name == "rsi")
            foreach (var level in new[] { 30d, 70d })
            {
                var y = MapY(level, pane.Bounds, 0, 100);
                drawing.DrawLine(new Pen(StudioTheme.GetBrush(this, "Studio.ChartGuide"), .7) { DashStyle = DashStyles.Dash }, new Point(pane.Bounds.Left, y), new Point(pane.Bounds.Right, y));
            }
    }
    private void DrawTimeAxis(DrawingContext drawing, Rect plot, ChartResult document, int count)
    {
        // About one label per 145 px, at least two and never more than the visible candles. Width
        // 600 with 100 candles gives 4 labels at slots 0, 33, 66 and 99.
        var labels = Math.Min(count, Math.Max(2, (int)(plot.Width / 145)));
        var drawn = new HashSet<int>();
        for (var label = 0; label < labels; label++)
        {
            var relative = labels == 1 ? 0 : (int)Math.Round(label * (count - 1d) / (labels - 1));
            // Skips a slot already labelled if rounding maps two labels to the same candle.
            if (!drawn.Add(relative)) continue;
            var candle = document.Candles[_first + relative];
            var local = TimeZoneInfo.ConvertTime(candle.OpenUtc, DisplayTimeZone);
            // Candles spanning a day or more show only the date; shorter intervals show month, day
            // and time.
            var text = candle.CloseUtc - candle.OpenUtc >= TimeSpan.FromDays(1)
                ? local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : local.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
            var x = plot.Left + (relative + .5) * plot.Width / count;
            // Labels are clamped so their text stays inside the plot horizontally.
            Text(drawing, text, new Point(Math.Clamp(x - 32, plot.Left, plot.Right - 82), ActualHeight - 24), 10, MutedBrush);
        }
        // Only a zone equal to TimeZoneInfo.Utc is labelled "UTC"; every other zone shows as
        // "Local".
        Text(drawing, DisplayTimeZone.Equals(TimeZoneInfo.Utc) ? "UTC" : "Local", new Point(plot.Right + 10, ActualHeight - 24), 10, MutedBrush);
    }

    private void DrawLegend(DrawingContext drawing, ChartResult document)
    {
        Text(drawing, document.Dataset.Metadata.Instrument.Symbol + "  ·  " + document.EffectiveInterval, new Point(18, 7), 11, TextBrush);
        // Legend entries start at x 170 and are estimated at 6.1 px per character plus 20, at
        // least 65. Drawing stops before an entry would reach the right 100 px.
        var left = 170d;
        for (var index = 0; index < document.Series.Length; index++)
        {
            var series = document.Series[index];
            if (series.Pane != "price") continue;
            var label = series.Name;
            var width = Math.Max(65, label.Length * 6.1 + 20);
            if (left + width > ActualWidth - 100) break;
            // Legend colors use the document position, the same index GetDefaultSeriesColor uses.
            var brush = SeriesBrush(series.Id, index);
            drawing.DrawLine(new Pen(brush, 2), new Point(left, 14), new Point(left + 11, 14));
            Text(drawing, label, new Point(left + 16, 7), 10, brush);
            left += width;
        }
    }

    private void DrawPaneLegend(DrawingContext drawing, ChartResult document, ChartPaneGeometry pane)
    {
        var left = pane.Bounds.Left + 5d;
        // The pane legend sits in the 14 px gap above its pane.
        var top = pane.Bounds.Top - 12;
        if (pane.Name == "volume")
        {
            Text(drawing, "VOLUME", new Point(left, top), 9, MutedBrush); return;
        }
        for (var index = 0; index < document.Series.Length; index++)
        {
            var series = document.Series[index];
            if (series.Pane != pane.Name) continue;
            var width = Math.Max(65, series.Name.Length * 5.8 + 24);
            if (left + width > pane.Bounds.Right) break;
            var brush = SeriesBrush(series.Id, index);
            if (series.Id.EndsWith(":histogram", StringComparison.Ordinal))
            {
                // A histogram key shows both halves: the positive color, then the negative color.
                drawing.DrawLine(new Pen(SeriesBrush(series.Id, index), 2), new Point(left, top + 6), new Point(left + 5, top + 6));
                drawing.DrawLine(new Pen(SeriesBrush(series.Id, index, true), 2), new Point(left + 6, top + 6), new Point(left + 11, top + 6));
            }
            else drawing.DrawLine(new Pen(brush, 2), new Point(left, top + 6), new Point(left + 11, top + 6));
            Text(drawing, series.Name, new Point(left + 16, top), 9, brush);
            left += width;
        }
    }
    private static (double Minimum, double Maximum) Scale(IEnumerable<double> source)
    {
        // Non-finite values are dropped; an empty set gives 0..1.
        var values = source.Where(double.IsFinite).ToArray();
        if (values.Length == 0) return (0, 1);
        var minimum = values.Min();
        var maximum = values.Max();
        var range = maximum - minimum;
        // Each side is padded by 6.5% of the span, so 90..110 becomes 88.7..111.3. A flat set pads
        // by 0.5% of its magnitude, so 50 gives 49.75..50.25; a tiny floor keeps zero from giving
        // an empty range.
        var padding = range > 0 ? range * 0.065 : Math.Max(Math.Abs(minimum) * 0.005, 1e-28);
        return (minimum - padding, maximum + padding);
    }
    /// <summary>
    /// Linear map with the minimum at the bottom edge; callers keep maximum above minimum, so the
    /// division is never by zero.
    /// </summary>
    private static double MapY(double value, Rect bounds, double minimum, double maximum) =>
        bounds.Bottom - (value - minimum) / (maximum - minimum) * bounds.Height;
    /// <summary>
    /// Zero and magnitudes from 0.0001 up to 100 million print with up to eight decimals and no
    /// trailing zeros; anything else uses six significant digits, so 0.00001 prints as 1E-05.
    /// </summary>
    private static string Number(double value) =>
        value == 0 || (Math.Abs(value) >= 0.0001 && Math.Abs(value) < 100_000_000)
            ? value.ToString("0.########", CultureInfo.InvariantCulture)
            : value.ToString("G6", CultureInfo.InvariantCulture);
    private static Brush Brush(string hex)
    {
        // Parses the hex literal and freezes the brush so the static instances can be shared.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// pixelsPerDip comes from the element's DPI so text is sized correctly on scaled displays.
    /// </summary>
    private void Text(DrawingContext drawing, string value, Point origin, double size, Brush brush) =>
        drawing.DrawText(new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip), origin);
    private void SetReadout(string value)
    {
        Readout = value;
        // The event carries the same text that was just stored in Readout.
        ReadoutChanged?.Invoke(value);
    }

    /// <inheritdoc />
    protected override void OnMouseWheel(MouseWheelEventArgs args)
    {
        base.OnMouseWheel(args);
        HandlePointerWheel(args.GetPosition(this), args.Delta);
        // Marking the wheel event handled keeps it from scrolling a parent container.
        args.Handled = true;
    }

    /// <inheritdoc />
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs args)
    {
        base.OnMouseLeftButtonDown(args);
        Focus();
        // Capture is taken only when a gesture actually started, so a drag keeps updating outside
        // the element; a double-click on the price strip resets the scale and returns false.
        if (BeginPointerDrag(args.GetPosition(this), args.ClickCount == 2)) CaptureMouse();
        args.Handled = true;
    }

    /// <inheritdoc />
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs args)
    {
        base.OnMouseLeftButtonUp(args);
        // Drag state is cleared before capture is released; the resulting capture-loss callback
        // clears it again harmlessly.
        EndPointerDrag();
        if (IsMouseCaptured) ReleaseMouseCapture();
        args.Handled = true;
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs args)
    {
        base.OnMouseMove(args);
        // Every move both applies any active drag and refreshes the inspection readout.
        MovePointer(args.GetPosition(this));
    }

    /// <inheritdoc />
    protected override void OnLostMouseCapture(MouseEventArgs args)
    {
        base.OnLostMouseCapture(args);
        // Clears drag state when capture is lost for any reason, such as another window taking the
        // mouse.
        EndPointerDrag();
    }

    /// <inheritdoc />
    protected override void OnMouseLeave(MouseEventArgs args)
    {
        base.OnMouseLeave(args);
        // While captured, a drag continues outside the element, so the pointer and crosshair state
        // are kept.
        if (!IsMouseCaptured)
        {
            _pointer = null;
            HoveredIndex = null;
            HoveredPrice = null;
            Cursor = Cursors.Cross;
            InvalidateVisual();
        }
    }

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs args)
    {
        base.OnKeyDown(args);
        switch (args.Key)
        {
            // Arrow keys pan by a tenth of the window, at least one candle: 100 visible candles
            // move by 10.
            case Key.Left: Pan(-Math.Max(1, _count / 10)); break;
            case Key.Right: Pan(Math.Max(1, _count / 10)); break;
            case Key.Home: ResetView(); break;
            // Plus zooms in and minus zooms out by the same 1.35 step as one wheel notch.
            case Key.OemPlus or Key.Add: Zoom(1.35); break;
            case Key.OemMinus or Key.Subtract: Zoom(1 / 1.35); break;
            // Other keys return without marking the event handled, so they keep routing.
            default: return;
        }
        args.Handled = true;
    }

    /// <summary>True when vertical candle bounds follow the visible range.</summary>
    public bool IsPriceAutoScale => _manualPriceRange is null;

    /// <summary>Rendered right scale strip; zero-width before the first chart render.</summary>
    public Rect PriceScaleBounds => LastRender is { } geometry
        ? new(geometry.PlotBounds.Right, geometry.PlotBounds.Top,
            Math.Max(0, ActualWidth - geometry.PlotBounds.Right), geometry.PlotBounds.Height)
        : Rect.Empty;

    /// <summary>Restore automatic visible high/low vertical bounds.</summary>
    public void ResetPriceScale()
    {
        _manualPriceRange = null;
        // Also cancels any price drag in progress.
        _priceDragOrigin = null;
        if (_pointer is { } p && IsOnPriceScale(p))
            SetReadout("Price scale · automatic. Wheel to zoom vertically; drag to shift range; double-click to restore automatic scale.");
        InvalidateVisual();
    }

    private bool IsOnPriceScale(Point point) => LastRender is not null && PriceScaleBounds.Contains(point);

    private static bool ValidRange(double minimum, double maximum)
    {
        // Rejects non-finite, inverted and empty ranges.
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || maximum <= minimum) return false;
        var range = maximum - minimum;
        // precision is the larger gap to the next representable double at either end. The range
        // must span at least 16 such steps, and at least 1e-28; near 100 the step is about
        // 1.42e-14, so the minimum span is about 2.3e-13.
        var precision = Math.Max(Math.Abs(Math.BitIncrement(minimum) - minimum),
            Math.Abs(Math.BitIncrement(maximum) - maximum));
        return double.IsFinite(range) && range >= Math.Max(1e-28, precision * 16);
    }

    private void SetManualPriceRange(double minimum, double maximum)
    {
        // An unusable range is ignored and the previous range stays in effect.
        if (!ValidRange(minimum, maximum)) return;
        _manualPriceRange = (minimum, maximum);
        InvalidateVisual();
    }

    private void ZoomPrice(double factor, Point point)
    {
        if (LastRender is not { } geometry || !double.IsFinite(factor) || factor <= 0) return;
        var range = _manualPriceRange ?? (geometry.PriceMinimum, geometry.PriceMaximum);
        var span = range.Maximum - range.Minimum;
        // The price under the pointer stays fixed. With range 100..200, a pointer 25% from the top
        // gives anchor 175; factor 2 gives span 50 and a new range of 137.5..187.5, which keeps
        // 175 at 25%.
        var fraction = Math.Clamp((point.Y - geometry.PlotBounds.Top) / geometry.PlotBounds.Height, 0, 1);
        var anchor = range.Maximum - fraction * span;
        var next = span / factor;
        SetManualPriceRange(anchor - (1 - fraction) * next, anchor + fraction * next);
    }

    /// <summary>Process one mouse-wheel event, dispatching by right price scale versus plot.</summary>
    public void HandlePointerWheel(Point point, int delta)
    {
        // A zero delta or a non-finite position does nothing.
        if (delta == 0 || !double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
        _pointer = point;
        // On the price strip the zoom grows with wheel distance, 1.35 per 120-unit notch, capped
        // at eight notches each way. The plot zoom uses only the delta's sign.
        if (IsOnPriceScale(point)) ZoomPrice(Math.Pow(1.35, Math.Clamp(delta / 120d, -8, 8)), point);
        else Zoom(delta > 0 ? 1.35 : 1 / 1.35);
        // Refreshes the readout and HoveredPrice for the new view; these use the old snapshot
        // until the next render.
        InspectAt(point);
    }

    /// <summary>Begin a time-pan, price-scale pan or price reset gesture at a point.</summary>
    public bool BeginPointerDrag(Point point, bool doubleClick = false)
    {
        // Any earlier gesture is cleared first, so only one drag is active at a time.
        EndPointerDrag();
        // A render is required because the price strip and plot regions come from the snapshot.
        if (LastRender is not { } geometry || _document is null || !double.IsFinite(point.X) || !double.IsFinite(point.Y)) return false;
        _pointer = point;
        if (IsOnPriceScale(point))
        {
            if (doubleClick) { ResetPriceScale(); return false; }
            _priceDragOrigin = point;
            // The starting range is stored as manual at press time, so the scale switches to
            // MANUAL even if the pointer never moves.
            _priceDragRange = _manualPriceRange ?? (geometry.PriceMinimum, geometry.PriceMaximum);
            _priceDragHeight = geometry.PlotBounds.Height;
            _manualPriceRange = _priceDragRange;
            Cursor = Cursors.SizeNS;
        }
        else
        {
            // A plot drag pins the time view, just like zoom and pan.
            _userTimeView = true;
            _dragOrigin = point; _dragFirst = _first;
        }
        return true;
    }

    /// <summary>Apply an existing drag to a mouse position; safe no-op with no active gesture.</summary>
    public void MovePointer(Point point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
        if (_priceDragOrigin is { } priceOrigin)
        {
            // Vertical movement shifts the whole range by the same fraction of its span. With
            // height 400 and range 100..200, a drag of 40 px down gives 110..210, so the content
            // follows the pointer.
            var delta = (point.Y - priceOrigin.Y) / Math.Max(1, _priceDragHeight)
                * (_priceDragRange.Maximum - _priceDragRange.Minimum);
            SetManualPriceRange(_priceDragRange.Minimum + delta, _priceDragRange.Maximum + delta);
        }
        else if (_dragOrigin is { } origin && LastRender is { } geometry && _document is not null)
        {
            // Horizontal pixels convert to candles at the current density. Width 600 with 100
            // candles and a drag 60 px right gives 10, so _first becomes _dragFirst - 10 and
            // earlier candles come into view.
            var delta = (point.X - origin.X) / Math.Max(1, geometry.PlotBounds.Width) * _count;
            if (double.IsFinite(delta))
                _first = (int)Math.Clamp(_dragFirst - Math.Round(delta), 0,
                    Math.Max(0, _document.Candles.Length - _count));
        }
        // The vertical-resize cursor signals both an active price drag and hovering over the
        // strip.
        Cursor = _priceDragOrigin is not null || IsOnPriceScale(point) ? Cursors.SizeNS : Cursors.Cross;
        InspectAt(point);
    }

    /// <summary>Finish a drag and release the gesture state.</summary>
    public void EndPointerDrag()
    {
        // Clears only the two drag origins; the cursor and mouse capture are left to the callers.
        _dragOrigin = null;
        _priceDragOrigin = null;
    }
}

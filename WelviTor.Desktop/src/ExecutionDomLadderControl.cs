/*
 * Shows a five-column price ladder for one quote source in a WPF DataGrid built entirely in code:
 * own buy orders, bid size, price, ask size and own sell orders. SetQuote and SetPendingOrders
 * store the latest market and order state and call Render. Render rebuilds rows through
 * ExecutionDomLadderModel only when a tuple of every input changes, then patches the bound
 * ObservableCollection in place so selection and focus survive. The ladder follows the market
 * until the user pans with the wheel or keys; Recenter, Home or the Follow box brings it back.
 * Pressing an own-order marker starts a modify or cancel gesture that captures the mouse and ends
 * in a Completed or Cancelled event, while a right click on a priced row raises
 * PriceContextRequested.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WelviTor.Execution;
using WelviTor.Engine;

namespace WelviTor.Desktop;

public sealed partial class ExecutionDomLadderControl : UserControl
{
    private string summaryText = "";
    private readonly CheckBox follow = new()
    {
        Content = "Follow market",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0)
    };
    private readonly Button recenter = new()
    {
        Content = "Recenter",
        Margin = new Thickness(0, 0, 12, 0)
    };
    /// <summary>
    /// Source key of the quote currently shown; when SetQuote receives a different key, the center,
    /// the pending orders and the follow state are reset.
    /// </summary>
    private string identity = "";
    private ExecutionInstrument? instrument;
    /// <summary>
    /// center is the price the ladder is projected around; it stays null until bid and ask give a
    /// market center.
    /// </summary>
    private decimal? bid,ask,bidSize,askSize,center;
    private bool stale;
    private string? observationStatus;
    /// <summary>
    /// Set around programmatic IsChecked changes so the Follow box handlers do not call Recenter or
    /// Render again.
    /// </summary>
    private bool changingControls;
    /// <summary>
    /// Priced rows currently in the grid, with gap separators removed; ShouldRecenter, hit-testing
    /// and selection restore all read it.
    /// </summary>
    private ExecutionDomLadderRow[] rows = [];
    /// <summary>
    /// Bound once as ItemsSource and edited per position, so unchanged rows keep their containers.
    /// </summary>
    private readonly ObservableCollection<ExecutionDomLadderRow> displayedRows = new();
    private ExecutionPendingOrderMarker[] pendingOrders = [];
    private ScrollContentPresenter? rowViewport;
    /// <summary>
    /// Bumped on every order-list or source change, so the projection tuple differs even though the
    /// orders themselves are not part of it.
    /// </summary>
    private long orderRevision;
    /// <summary>
    /// Inputs of the last real projection; a mismatch in any field triggers RenderRows.
    /// </summary>
    private (decimal? bid,decimal? ask,decimal? bidSize,decimal? askSize,decimal? center,int requested,bool following,(long revision,decimal? tick))? renderedProjection;
    /// <summary>
    /// Tick bands are compared by content, because an array inside the tuple would only compare by
    /// reference.
    /// </summary>
    private ExecutionPriceTickBand[] renderedBands = [];
    /// <summary>
    /// Build count, stale flag and status that the summary was last refreshed for.
    /// </summary>
    private (int build,bool stale,string? status)? renderedSummary;
    private ExecutionPendingOrderGesture? pendingOrderGesture;
    private Point pendingOrderStart;
    private bool pendingOrderMoved;
    /// <summary>
    /// Last pointer position and ProjectionBuildCount handled by MovePendingOrderGesture; cleared
    /// whenever the layout or the gesture changes.
    /// </summary>
    private (Point,int)? lastOrderPointer;
    /// <summary>
    /// Incremented once per real row projection; the summary check and the pointer cache use it as
    /// a change token.
    /// </summary>
    internal int ProjectionBuildCount { get; private set; }
    public event Action<decimal>? PriceContextRequested;
    public DataGrid LevelsGrid { get; } = new DataGrid
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        CanUserReorderColumns = false,
        CanUserSortColumns = false,
        CanUserResizeColumns = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        SelectionMode = DataGridSelectionMode.Extended,
        SelectionUnit = DataGridSelectionUnit.FullRow,
        RowHeight = 22,
        ColumnHeaderHeight = 32,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
    };
    /// <summary>
    /// Both arrays are returned as copies, so callers cannot change the control's state.
    /// </summary>
    public ExecutionDomLadderRow[] Rows => rows.ToArray();
    public ExecutionPendingOrderMarker[] PendingOrders => pendingOrders.ToArray();
    /// <summary>
    /// One line per pending order, each with its formatted price in front.
    /// </summary>
    public string PendingOrdersText => string.Join("\n", pendingOrders.Select(OrderDisplayText));
    public bool IsFollowingMarket => follow.IsChecked == true;
    public decimal? CenterPrice => center;
    public string SummaryText => summaryText;
    public CheckBox FollowMarketCheckBox => follow;
    public Button RecenterButton => recenter;
    public ExecutionDomLadderControl()
    {
        IntegrationControls.Identify(this,"ExecutionDomLadder");
        IntegrationControls.Identify(LevelsGrid,"ExecutionDomPriceLadder");
        IntegrationControls.Identify(recenter,"ExecutionDomRecenter");
        IntegrationControls.Identify(follow,"ExecutionDomFollowMarket");
        // Columns are fitted to the width by SizeColumns, so horizontal scrolling is off; pixel
        // scrolling avoids jumping by whole rows.
        ScrollViewer.SetHorizontalScrollBarVisibility(LevelsGrid,ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetScrollUnit(LevelsGrid,ScrollUnit.Pixel);
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition {Height=GridLength.Auto});
        layout.RowDefinitions.Add(new RowDefinition {Height=new GridLength(1,GridUnitType.Star)});
        var controls = new WrapPanel {Margin=new Thickness(0,0,0,8)};
        controls.Children.Add(follow); controls.Children.Add(recenter);
        layout.Children.Add(controls);
        Grid.SetRow(LevelsGrid,1); layout.Children.Add(LevelsGrid);
        Content=layout;
        // The column order is fixed: SizeColumns and the header alignment below address columns 0
        // to 4 by index, and several checks require exactly five.
        LevelsGrid.Columns.Add(OwnOrderColumn("OWN BUY",true));
        LevelsGrid.Columns.Add(SizeColumn("BID · size",true));
        LevelsGrid.Columns.Add(PriceColumn());
        LevelsGrid.Columns.Add(SizeColumn("ASK · size",false));
        LevelsGrid.Columns.Add(OwnOrderColumn("OWN SELL",false));
        // Styles are built on Loaded because resource lookup needs the control in the tree, and
        // ApplyTemplate must run before the ScrollContentPresenter can be found. The previous
        // viewport is unsubscribed first, so a second Loaded does not attach a duplicate
        // SizeChanged handler.
        Loaded+=(_,_)=>{
            var rowStyle=new Style(typeof(DataGridCell),TryFindResource(typeof(DataGridCell))as Style);
            rowStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(0)));
            rowStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,VerticalAlignment.Stretch));
            rowStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));
            LevelsGrid.CellStyle=rowStyle;
            for(int i=0;i<LevelsGrid.Columns.Count;i++)
            {
                var style=new Style(typeof(DataGridColumnHeader),LevelsGrid.TryFindResource(typeof(DataGridColumnHeader))as Style);
                // The bid-size header is right-aligned and the ask-size header left-aligned,
                // matching their cell text; the other headers are centered.
                style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,i==1?HorizontalAlignment.Right:i==3?HorizontalAlignment.Left:HorizontalAlignment.Center));
                style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(3,0,3,0)));
                LevelsGrid.Columns[i].HeaderStyle=style;
                LevelsGrid.Columns[i].CanUserSort=false;
            }
            LevelsGrid.ApplyTemplate();
            if(rowViewport is not null)rowViewport.SizeChanged-=OnViewportSizeChanged;
            rowViewport=FindChild<ScrollContentPresenter>(LevelsGrid);
            if(rowViewport is not null)rowViewport.SizeChanged+=OnViewportSizeChanged;
            SizeColumns(); Render();
        };
        InitializePendingOrderGestures();
        // Checking Follow recenters at once; unchecking only renders, because IsFollowingMarket is
        // part of the projection tuple.
        follow.Checked+=(_,_)=>{if(!changingControls)Recenter();};
        follow.Unchecked+=(_,_)=>{if(!changingControls)Render();};
        recenter.Click+=(_,_)=>Recenter();
        LevelsGrid.SizeChanged+=(_,_)=>{SizeColumns();Render();};
        // A right click on a priced row raises PriceContextRequested and is consumed; anywhere
        // else the click passes through.
        LevelsGrid.PreviewMouseRightButtonDown+=(_,args)=>{if(RequestPriceContext(args.GetPosition(LevelsGrid)))args.Handled=true;};
        // Each wheel notch pans three rows, up for a positive delta; without a valid grid or a
        // center the wheel scrolls normally.
        LevelsGrid.PreviewMouseWheel+=(_,args)=>{if(ExecutionDomLadderModel.ValidGrid(instrument)&& center is not null){Pan(args.Delta>0?3:-3);args.Handled=true;}};
        // Home recenters; Up and Down pan one row, PageUp and PageDown pan ten.
        LevelsGrid.PreviewKeyDown+=(_,args)=>{if(args.Key==Key.Home){Recenter();args.Handled=true;return;}if(args.Key is Key.PageUp or Key.PageDown or Key.Up or Key.Down){Pan(args.Key==Key.Up?1:args.Key==Key.Down?-1:args.Key==Key.PageUp?10:-10);args.Handled=true;}};
        Render();
    }
    /// <summary>
    /// Stores one quote update and decides whether the center moves; a stale quote also cancels any
    /// running order gesture.
    /// </summary>
    public void SetQuote(string sourceIdentity,ExecutionInstrument? priceRules,decimal? bestBid,decimal? bestAsk,decimal? observedBidSize,decimal? observedAskSize,bool isStale,string? status=null)
    {
        // On a new source, old orders and the center must not carry over; Follow is forced on
        // under changingControls so no extra Recenter runs.
        if(!StringComparer.Ordinal.Equals(identity,sourceIdentity)){CancelPendingOrderGesture();identity=sourceIdentity;center=null;pendingOrders=[];orderRevision++;changingControls=true;follow.IsChecked=true;changingControls=false;}
        instrument=priceRules;bid=bestBid;ask=bestAsk;bidSize=observedBidSize;askSize=observedAskSize;stale=isStale;observationStatus=status;if(stale)CancelPendingOrderGesture();
        // Without a market center the old center is dropped, so the next valid quote recenters.
        if(ExecutionDomLadderModel.MarketCenter(bid,ask)is null)center=null;
        // The center changes only when it is empty or, while following, when ShouldRecenter finds
        // the quote near an edge.
        if(center is null||(IsFollowingMarket&&ShouldRecenter()))center=ExecutionDomLadderModel.MarketCenter(bid,ask);
        Render();
    }
    /// <summary>
    /// Rows run from the highest price at index 0 downward. With 21 rows, margin is max(2, 5) = 5,
    /// so recentering happens when the ask rises above rows[5] or the bid falls below rows[15]. A
    /// null bid or ask makes its comparison false.
    /// </summary>
    private bool ShouldRecenter()
    {
        // With fewer than seven rows, no center or no valid grid, the edge test is skipped and
        // recentering always happens.
        if(center is null||rows.Length<7||!ExecutionDomLadderModel.ValidGrid(instrument))return true;
        int margin=Math.Max(2,rows.Length/4);
        return ask>rows[margin].Price||bid<rows[^(margin+1)].Price;
    }
    /// <summary>
    /// Replaces the own-order markers; a running gesture is cancelled when its marker is no longer
    /// in the list.
    /// </summary>
    public void SetPendingOrders(ExecutionPendingOrderMarker[] orders)
    {
        var gesture=pendingOrderGesture;
        if(gesture is not null&&!orders.Any(order=>order==gesture.Marker))CancelPendingOrderGesture();
        if(pendingOrders.SequenceEqual(orders))return; // Do not churn the WPF tree independently of observed state.
        // The incoming array is copied, so later changes by the caller do not reach the control.
        pendingOrders=orders.ToArray();orderRevision++;Render();
    }
    /// <summary>
    /// Forces Follow on without triggering its handler, then centers on the current market.
    /// </summary>
    public void Recenter()
    {
        changingControls=true;follow.IsChecked=true;changingControls=false;center=ExecutionDomLadderModel.MarketCenter(bid,ask);Render();
    }
    /// <summary>
    /// Turning Follow off keeps SetQuote from snapping the view back while the user looks
    /// elsewhere. ExecutionDomLadderModel.Move computes the new center from the instrument's grid.
    /// </summary>
    public void Pan(int steps)
    {
        if(center is null||!ExecutionDomLadderModel.ValidGrid(instrument))return;
        changingControls=true;follow.IsChecked=false;changingControls=false;center=ExecutionDomLadderModel.Move(instrument,center.Value,steps);Render();
    }
    /// <summary>
    /// The usable width is at least 300 after borders, the vertical scroll bar and 2 pixels. The
    /// price column takes 28% (132 to 180), each own-order column 18% (70 to 116), and both size
    /// columns split the rest. With w = 581: price 162.68, own 104.58, size (581 - 162.68 - 209.16)
    /// / 2 = 104.58.
    /// </summary>
    private void SizeColumns()
    {
        lastOrderPointer=null; // Column boundaries move with the viewport; force one local recomputation.
        if(LevelsGrid.Columns.Count!=5||LevelsGrid.ActualWidth<=0)return;
        double w=Math.Max(300,LevelsGrid.ActualWidth-LevelsGrid.BorderThickness.Left-LevelsGrid.BorderThickness.Right-SystemParameters.VerticalScrollBarWidth-2);
        double price=Math.Clamp(w*.28,132,180),@size=Math.Clamp(w*.18,70,116);
        LevelsGrid.Columns[0].Width=new(size);LevelsGrid.Columns[1].Width=new((w-price-size*2)/2);
        LevelsGrid.Columns[2].Width=new(price);
        LevelsGrid.Columns[3].Width=new((w-price-size*2)/2);LevelsGrid.Columns[4].Width=new(size);
    }
    private void Render()
    {
        // The viewport height determines the number of rows requested; row count
        // and identity remain stable when the same projected rows fit.
        double available=rowViewport?.ActualHeight??Math.Max(0,LevelsGrid.ActualHeight-LevelsGrid.ColumnHeaderHeight-LevelsGrid.BorderThickness.Top-LevelsGrid.BorderThickness.Bottom-SystemParameters.HorizontalScrollBarHeight);
        // One row per 22 pixels plus four spare rows, held between 5 and 201; before layout gives
        // a height, 21 rows. A 440-pixel viewport asks for 20 + 4 = 24 rows.
        int requested=available>0?(int)Math.Clamp(Math.Ceiling(available/LevelsGrid.RowHeight)+4,5,201):21;
        // Presentation-only inputs must never trigger a full projection or WPF
        // item-source rebuild; both would discard cell focus and selection
        // during interaction even though the observed ladder is unchanged.
        var projection=(bid,ask,bidSize,askSize,center,requested,IsFollowingMarket,(revision: orderRevision,tick: instrument?.PriceTickSize));
        var bands=instrument?.PriceTickBands??[];
        if(renderedProjection!=projection
            ||!renderedBands.AsSpan().SequenceEqual(bands))
        {
            RenderRows(requested);renderedProjection=projection;renderedBands=bands.ToArray();ProjectionBuildCount++;
        }
        // The summary is refreshed only after a new projection or when the stale flag or status
        // changes.
        var summaryProjection=(ProjectionBuildCount,stale,observationStatus);
        if(renderedSummary==summaryProjection)return;
        UpdateSummary();renderedSummary=summaryProjection;
    }
    /// <summary>
    /// Builds the projected rows, attaches own orders to each price, and writes only the changed
    /// positions into the grid.
    /// </summary>
    private void RenderRows(int requested)
    {
        // Per price: the joined tooltip text and the buy and sell markers, each sorted by Key with
        // ordinal comparison so their order stays stable.
        var ordersByPrice=pendingOrders.GroupBy(order=>order.Price)
            .ToDictionary(group=>group.Key,group=>(string.Join("\n",group.Select(OrderDisplayText)),
                group.Where(order=>order.Side==OrderSide.Buy).OrderBy(order=>order.Key,StringComparer.Ordinal).ToArray(),
                group.Where(order=>order.Side==OrderSide.Sell).OrderBy(order=>order.Key,StringComparer.Ordinal).ToArray()));
        // For a price without orders, GetValueOrDefault returns a tuple of nulls, which the ??
        // operators turn into an empty string and empty arrays.
        var projected=ExecutionDomLadderModel.Project(instrument,bid,ask,bidSize,askSize,center,requested,IsFollowingMarket,
            pendingOrders.Select(order=>order.Price)).Select(row=>row with
            {
                PendingOrderText=ordersByPrice.GetValueOrDefault(row.Price).Item1??"",
                OwnBuyOrders=ordersByPrice.GetValueOrDefault(row.Price).Item2??[],
                OwnSellOrders=ordersByPrice.GetValueOrDefault(row.Price).Item3??[]
            }).ToArray();
        // If the prices or gap positions change during a gesture, the rows under the pointer are
        // no longer the ones dragged over, so the gesture is cancelled.
        if(pendingOrderGesture is not null&&!rows.Select(row=>(row.Price,row.HasSkippedPricesAbove))
            .SequenceEqual(projected.Select(row=>(row.Price,row.HasSkippedPricesAbove))))CancelPendingOrderGesture();
        if(LevelsGrid.ItemsSource is null)LevelsGrid.ItemsSource=displayedRows;
        if(rows.Length!=projected.Length
            ||rows.Where((row,i)=>!SameRow(row,projected[i])).Any())
        {
            // Reuse the stable collection positions. A skipped-tick separator is
            // a presentation row with no price.
            decimal? selected=(LevelsGrid.SelectedItem as ExecutionDomLadderRow)?.Price;
            List<ExecutionDomLadderRow> displayed=[];
            foreach(var row in projected)
            {
                // A separator row is inserted above any row whose price has skipped ticks above
                // it; its price of 0 and IsGapSeparator flag make TryGetOrderPrice reject it.
                if(row.HasSkippedPricesAbove)displayed.Add(new ExecutionDomLadderRow(0,null,null,false,false){IsGapSeparator=true});
                displayed.Add(row);
            }
            for(int i=0;i<displayed.Count;i++)
            {
                if(i>=displayedRows.Count)displayedRows.Add(displayed[i]);
                else if(!SameRow(displayedRows[i],displayed[i]))displayedRows[i]=displayed[i];
            }
            while(displayedRows.Count>displayed.Count)displayedRows.RemoveAt(displayedRows.Count-1);
            // rows is taken from displayedRows instead of projected, so it holds the instances
            // actually in the grid, which the ReferenceEquals check in TryGetOrderPrice relies on.
            rows=displayedRows.Where(row=>!row.IsGapSeparator).ToArray();
            // Selection is restored by price; if that price left the view, the selection becomes
            // null.
            if(selected is not null)LevelsGrid.SelectedItem=rows.FirstOrDefault(r=>r.Price==selected.Value);
        }
    }

    /// <summary>
    /// Record equality would compare the order arrays by reference, so they are copied from right
    /// before comparing and then checked element by element.
    /// </summary>
    private static bool SameRow(ExecutionDomLadderRow left,ExecutionDomLadderRow right)
        =>left with{OwnBuyOrders=right.OwnBuyOrders,OwnSellOrders=right.OwnSellOrders}==right
            &&left.OwnBuyOrders.AsSpan().SequenceEqual(right.OwnBuyOrders.AsSpan())
            &&left.OwnSellOrders.AsSpan().SequenceEqual(right.OwnSellOrders.AsSpan());

    private string OrderDisplayText(ExecutionPendingOrderMarker order)
        =>ExecutionDomLadderModel.FormatPrice(instrument,order.Price)+" · "+order.DisplayText;
    /// <summary>
    /// A viewport resize changes the row count and the cell positions, so the pointer cache is
    /// cleared and the ladder rendered again.
    /// </summary>
    private void OnViewportSizeChanged(object sender,SizeChangedEventArgs args)
    {
        lastOrderPointer=null;
        Render();
    }
    internal bool RequestPriceContext(Point point)
    {
        if(!TryGetOrderPrice(point,out decimal price))return false;
        PriceContextRequested?.Invoke(price);
        return true;
    }
    /// <summary>
    /// Hit-tests the point, walks up through visual and content parents to the DataGridCell, and
    /// returns that row's price in any column. Points outside the grid, separator rows,
    /// non-positive prices and rows no longer in rows all give false.
    /// </summary>
    internal bool TryGetOrderPrice(Point point,out decimal price)
    {
        price=default;
        if(!double.IsFinite(point.X)||!double.IsFinite(point.Y)
            ||!new Rect(LevelsGrid.RenderSize).Contains(point))return false;
        var source=LevelsGrid.InputHitTest(point) as DependencyObject;
        while(source is not null&&source is not DataGridCell)
            source=source is ContentElement element
                ?ContentOperations.GetParent(element) ?? (element as FrameworkContentElement)?.Parent
                :VisualTreeHelper.GetParent(source);
        if(source is not DataGridCell { Column:not null }cell
            ||LevelsGrid.Columns.Count!=5
            ||!LevelsGrid.Columns.Contains(cell.Column)
            ||cell.DataContext is not ExecutionDomLadderRow row
            ||row.IsGapSeparator
            ||row.Price<=0
            ||!rows.Any(current=>ReferenceEquals(current,row)))
            return false;
        price=row.Price;
        return true;
    }
    /// <summary>
    /// Depth-first search that returns the first match in child order.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T:DependencyObject
    {
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++)
        {
            var child=VisualTreeHelper.GetChild(parent,i);
            if(child is T match)return match;
            var nested=FindChild<T>(child);if(nested is not null)return nested;
        }
        return null;
    }
    /// <summary>
    /// The depth bar's width is bound to the row's bar width. Bid bars are right-aligned and ask
    /// bars left-aligned, so both grow from the price column; ClipToBounds keeps a wide bar inside
    /// its cell.
    /// </summary>
    private static DataGridTemplateColumn SizeColumn(string title,bool isBid)
    {
        var cell=new FrameworkElementFactory(typeof(Grid));
        cell.SetValue(UIElement.ClipToBoundsProperty,true);
        var bar=new FrameworkElementFactory(typeof(Border));
        bar.SetResourceReference(Border.BackgroundProperty,isBid?"Studio.Success":"Studio.InvalidBorder");
        bar.SetValue(UIElement.OpacityProperty,0.23);
        bar.SetValue(FrameworkElement.HorizontalAlignmentProperty,isBid?HorizontalAlignment.Right:HorizontalAlignment.Left);
        bar.SetBinding(FrameworkElement.WidthProperty,new Binding(isBid?"BidBarWidth":"AskBarWidth"));
        cell.AppendChild(bar);
        var text=new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty,new Binding(isBid?"BidCellText":"AskCellText"));
        text.SetBinding(FrameworkElement.ToolTipProperty,new Binding(isBid?"BidDisplayText":"AskDisplayText"));
        text.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
        text.SetResourceReference(TextBlock.ForegroundProperty,isBid?"Studio.Success":"Studio.InvalidBorder");
        text.SetValue(TextBlock.TextAlignmentProperty,isBid?TextAlignment.Right:TextAlignment.Left);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        text.SetValue(TextBlock.PaddingProperty,new Thickness(4,0,4,0));
        text.SetValue(TextBlock.FontFamilyProperty,new FontFamily("Consolas"));
        cell.AppendChild(text);
        return new DataGridTemplateColumn{Header=title,Width=new DataGridLength(1,DataGridLengthUnitType.Star),CellTemplate=new DataTemplate{VisualTree=cell}};
    }
    /// <summary>
    /// Price text is centered and semi-bold; the best bid and best ask rows get a translucent green
    /// or red background through data triggers.
    /// </summary>
    private static DataGridTextColumn PriceColumn()
    {
        var style=new Style(typeof(TextBlock));
        void AddTrigger(string property,Color color)
        {
            var trigger=new DataTrigger{Binding=new Binding(property),Value=true};
            trigger.Setters.Add(new Setter(TextBlock.BackgroundProperty,new SolidColorBrush(color)));
            style.Triggers.Add(trigger);
        }
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,TextAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty,new FontFamily("Consolas")));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty,FontWeights.SemiBold));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty,new Thickness(6,3,6,3)));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,new Binding("Marker")));
        AddTrigger("IsBestBid",Color.FromArgb(65,50,197,160));
        AddTrigger("IsBestAsk",Color.FromArgb(65,242,113,137));
        return new DataGridTextColumn{Header="PRICE",Binding=new Binding("DisplayPriceText"),Width=new DataGridLength(1,DataGridLengthUnitType.Star),ElementStyle=style};
    }
    // Pending-order gestures: drag an own order marker to another row to modify
    // it, or press and release on its cancel mark to cancel it.
    internal int GestureHitTestCount { get; private set; }
    /// <summary>
    /// The gesture starts only if Accepted is true after this event's handlers run.
    /// </summary>
    public event Action<ExecutionPendingOrderGesture>? PendingOrderGestureStarting;
    /// <summary>
    /// The price argument is the new row price for a modify gesture and null for a cancellation.
    /// </summary>
    public event Action<ExecutionPendingOrderGesture,decimal?>? PendingOrderGestureCompleted;
    public event Action<ExecutionPendingOrderGesture>? PendingOrderGestureCancelled;
    public bool IsPendingOrderGestureActive => pendingOrderGesture is not null;
    private void InitializePendingOrderGestures()
    {
        // Sorting is swallowed, because row order comes from the projection.
        LevelsGrid.Sorting += (_,args)=>args.Handled=true;
        LevelsGrid.PreviewMouseLeftButtonDown+=(_,args)=>
        {
            // Presses on column headers are consumed, so they neither sort nor start a gesture.
            if(Ancestor<DataGridColumnHeader>(args.OriginalSource as DependencyObject)is not null)
            {args.Handled=true;return;}
            if(!BeginPendingOrderGesture(args.GetPosition(LevelsGrid)))return;
            // The mouse is captured only when a gesture really started; a refused press is
            // consumed without capture.
            args.Handled=true;if(pendingOrderGesture is not null)LevelsGrid.CaptureMouse();
        };
        LevelsGrid.PreviewMouseMove+=(_,args)=>
        {
            if(HandlePendingOrderMouseMove(args.GetPosition(LevelsGrid),args.LeftButton))args.Handled=true;
        };
        LevelsGrid.PreviewMouseLeftButtonUp+=(_,args)=>
        {
            if(pendingOrderGesture is null)return;
            CompletePendingOrderGesture(args.GetPosition(LevelsGrid));args.Handled=true;
        };
        // Completion clears the gesture before releasing capture, so the LostMouseCapture that
        // follows raises no second event.
        LevelsGrid.LostMouseCapture+=(_,_)=>CancelPendingOrderGesture();
        LevelsGrid.PreviewKeyDown+=(_,args)=>{if(args.Key==Key.Escape&&pendingOrderGesture is not null)
            {CancelPendingOrderGesture();args.Handled=true;}};
        // Any wheel scroll ends a gesture, because panning moves the rows under the pointer.
        LevelsGrid.PreviewMouseWheel+=(_,_)=>CancelPendingOrderGesture();
        Unloaded+=(_,_)=>CancelPendingOrderGesture();
    }
    /// <summary>
    /// Returns true whenever the press landed on an order marker, even when no gesture starts, so
    /// the grid does not also select the row. No gesture starts for a stale quote, a stale marker,
    /// a blank BrokerOrderId or a marker no longer pending.
    /// </summary>
    internal bool BeginPendingOrderGesture(Point point)
    {
        CancelPendingOrderGesture();
        var hit=PendingOrderAt(point);
        if(hit is null)return false;
        var (marker,cancellation)=hit.Value;
        if(stale||marker.IsStale||string.IsNullOrWhiteSpace(marker.BrokerOrderId)
            ||!pendingOrders.Any(order=>order==marker))return true;
        var gesture=new ExecutionPendingOrderGesture(marker,cancellation
            ?ExecutionPendingOrderGestureKind.Cancel:ExecutionPendingOrderGestureKind.Modify);
        PendingOrderGestureStarting?.Invoke(gesture);
        if(!gesture.Accepted)return true; // Consume the press even when the gesture was refused.
        pendingOrderGesture=gesture;pendingOrderStart=point;pendingOrderMoved=false;
        // The hand cursor means a cancellation; the vertical-resize cursor means a price drag.
        LevelsGrid.Cursor=cancellation?Cursors.Hand:Cursors.SizeNS;
        return true;
    }
    internal void MovePendingOrderGesture(Point point)
    {
        if(pendingOrderGesture is null||!double.IsFinite(point.X)||!double.IsFinite(point.Y))return;
        // Repeated moves to the same position within the same projection are
        // skipped, so they neither hit-test again nor change the cursor.
        var attemptedPointer=new System.ValueTuple<Point,int>(point,ProjectionBuildCount);
        if(lastOrderPointer.HasValue&&lastOrderPointer.Value.Item1==attemptedPointer.Item1
            &&lastOrderPointer.Value.Item2==attemptedPointer.Item2)return;
        lastOrderPointer=attemptedPointer;
        // Movement beyond the system drag distance marks the gesture as moved; the |= keeps that
        // flag set even if the pointer returns.
        pendingOrderMoved|=Math.Abs(point.X-pendingOrderStart.X)>=SystemParameters.MinimumHorizontalDragDistance
            ||Math.Abs(point.Y-pendingOrderStart.Y)>=SystemParameters.MinimumVerticalDragDistance;
        if(pendingOrderGesture.Kind==ExecutionPendingOrderGestureKind.Cancel){
            LevelsGrid.Cursor=Cursors.Hand;return;}
        GestureHitTestCount++;
        // While dragging, the cursor shows whether the pointer is over a priced row that could
        // take the order.
        LevelsGrid.Cursor=TryGetOrderPrice(point,out _)?Cursors.SizeNS:Cursors.No;
    }
    internal bool HandlePendingOrderMouseMove(Point point,MouseButtonState leftButton)
    {
        if(pendingOrderGesture is null)return false;
        // A move without the left button down means the release was missed:
        // no down button means no gesture.
        if(leftButton==MouseButtonState.Released)CancelPendingOrderGesture();
        else MovePendingOrderGesture(point);
        return true;
    }
    /// <summary>
    /// A cancellation completes only when nothing moved and the release lands on the cancel mark of
    /// the same marker. A modification needs a move and a release over a priced row at a different
    /// price. The state is cleared before an event is raised, so its handlers see no active
    /// gesture.
    /// </summary>
    internal bool CompletePendingOrderGesture(Point point)
    {
        var gesture=pendingOrderGesture;if(gesture is null)return false;
        bool valid=!stale&&!gesture.Marker.IsStale
            &&pendingOrders.Any(order=>order==gesture.Marker);
        var release=gesture.Kind==ExecutionPendingOrderGestureKind.Cancel?PendingOrderAt(point):null;
        bool cancelled=valid&&!pendingOrderMoved&&release is not null
            &&release.GetValueOrDefault().Item2&&release.Value.Item1==gesture.Marker;
        bool modified=valid&&gesture.Kind==ExecutionPendingOrderGestureKind.Modify
            &&pendingOrderMoved&&TryGetOrderPrice(point,out var released)&&released!=gesture.Marker.Price;
        decimal? finalPrice=modified&&TryGetOrderPrice(point,out var price)?price:null;
        pendingOrderGesture=null;
        lastOrderPointer=null;
        LevelsGrid.Cursor=Cursors.Arrow;
        if(LevelsGrid.IsMouseCaptured)LevelsGrid.ReleaseMouseCapture();
        if(cancelled||modified)PendingOrderGestureCompleted?.Invoke(gesture,finalPrice);
        else PendingOrderGestureCancelled?.Invoke(gesture);
        return cancelled||modified;
    }
    /// <summary>
    /// With no gesture active it only resets the cursor and capture and raises nothing.
    /// </summary>
    public void CancelPendingOrderGesture()
    {
        var gesture=pendingOrderGesture;pendingOrderGesture=null;lastOrderPointer=null;
        LevelsGrid.Cursor=Cursors.Arrow;
        if(LevelsGrid.IsMouseCaptured)LevelsGrid.ReleaseMouseCapture();
        if(gesture is not null)PendingOrderGestureCancelled?.Invoke(gesture);
    }
    /// <summary>
    /// Walks up from the hit element to its cell, noting if it passes the cancel mark; the marker
    /// Border carries its marker in Tag. Reaching the cell without a Tag gives null.
    /// </summary>
    private (ExecutionPendingOrderMarker Marker,bool Cancel)? PendingOrderAt(Point point)
    {
        if(!double.IsFinite(point.X)||!double.IsFinite(point.Y)||!new Rect(LevelsGrid.RenderSize).Contains(point))return null;
        // Use input hit-testing over the loaded cells.
        var source=LevelsGrid.InputHitTest(point) as DependencyObject;
        bool cancel=false;
        while(source is not null&&source is not DataGridCell)
        {
            if(source is FrameworkElement candidate
                &&candidate.Name=="OwnOrderCancel")cancel=true;
            if(source is FrameworkElement element&&element.Tag is ExecutionPendingOrderMarker marker)
                return(marker,cancel);
            source=ParentOfOrderVisual(source);
        }
        return null;
    }
    private static DependencyObject? ParentOfOrderVisual(DependencyObject target)
        =>target is ContentElement element
            ?ContentOperations.GetParent(element) ?? (element as FrameworkContentElement)?.Parent
            :VisualTreeHelper.GetParent(target);
    /// <summary>
    /// Returns the nearest ancestor of type T, starting with target itself; content elements are
    /// walked through their logical parent.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? target) where T : DependencyObject
    {
        while(target is not null)
        {
            if(target is T match)return match;
            target=ParentOfOrderVisual(target);
        }
        return null;
    }
    /// <summary>
    /// Markers sit in a one-row UniformGrid, so all orders at a price share the cell width equally.
    /// Each marker Border binds Tag to the marker itself, which PendingOrderAt reads.
    /// </summary>
    private static DataGridTemplateColumn OwnOrderColumn(string header,bool buy)
    {
        var itemsControl=new FrameworkElementFactory(typeof(ItemsControl));
        itemsControl.SetBinding(ItemsControl.ItemsSourceProperty,new Binding(buy?nameof(ExecutionDomLadderRow.OwnBuyOrders):nameof(ExecutionDomLadderRow.OwnSellOrders)));
        var panel=new FrameworkElementFactory(typeof(UniformGrid));panel.SetValue(UniformGrid.RowsProperty,1);
        itemsControl.SetValue(ItemsControl.ItemsPanelProperty,new ItemsPanelTemplate(panel));
        var marker=new FrameworkElementFactory(typeof(Border));
        marker.SetBinding(FrameworkElement.TagProperty,new Binding());
        marker.SetBinding(FrameworkElement.ToolTipProperty,new Binding(nameof(ExecutionPendingOrderMarker.DisplayText)));
        marker.SetResourceReference(Border.BackgroundProperty,buy?"Studio.Success":"Studio.InvalidBorder");
        marker.SetValue(Border.CornerRadiusProperty,new CornerRadius(3));
        marker.SetValue(FrameworkElement.MarginProperty,new Thickness(1,2,1,2));
        marker.SetValue(UIElement.ClipToBoundsProperty,true);
        // The close mark is found by its name when a press starts on it, which
        // makes the gesture a cancellation.
        var content=new FrameworkElementFactory(typeof(DockPanel));
        var close=new FrameworkElementFactory(typeof(TextBlock));
        close.SetValue(FrameworkElement.NameProperty,"OwnOrderCancel");
        close.SetValue(DockPanel.DockProperty,Dock.Right);
        close.SetValue(FrameworkElement.WidthProperty,17.0);
        close.SetValue(TextBlock.TextProperty,"×");
        close.SetValue(TextBlock.FontWeightProperty,FontWeights.Bold);
        close.SetValue(TextBlock.TextAlignmentProperty,TextAlignment.Center);
        close.SetValue(TextBlock.ForegroundProperty,Brushes.Black);
        close.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        close.SetValue(FrameworkElement.ToolTipProperty,"Cancel this order");
        content.AppendChild(close);
        var label=new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty,new Binding(nameof(ExecutionPendingOrderMarker.BadgeText)));
        label.SetValue(TextBlock.FontSizeProperty,10.0);
        label.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold);
        label.SetValue(TextBlock.ForegroundProperty,Brushes.Black);
        label.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
        label.SetValue(TextBlock.TextAlignmentProperty,TextAlignment.Center);
        label.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        content.AppendChild(label);
        marker.AppendChild(content);
        itemsControl.SetValue(ItemsControl.ItemTemplateProperty,new DataTemplate{VisualTree=marker});
        return new DataGridTemplateColumn{Header=header,CanUserSort=false,CanUserResize=false,CellTemplate=new DataTemplate{VisualTree=itemsControl}};
    }
}

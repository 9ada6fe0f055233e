/*
 * Selects a whole DataGrid list on Ctrl+A in one of two modes. Below 4096 items, or with no
 * selectLogical callback, items go into the grid's own SelectedItems in short timed chunks. At
 * 4096 or more with the callback, native selection is cleared and the rows go to the callback. The
 * rows are then painted through an attached flag and the Studio.Selection brush, according to the
 * selected predicate. In that logical mode, Shift-clicks and Shift-navigation select a range from
 * an anchor, and Ctrl-click toggles one item. Only one pass runs at a time: Pending tracks it,
 * stop cancels it, and Escape, header clicks and unloading trigger that cancellation.
 */
using System.Collections;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace WelviTor.Desktop;
internal sealed class WholeListDatasetSelection
{
    /// <summary>
    /// Marked as inheriting, so elements inside a row can read whether Paint marked that row as
    /// logically selected.
    /// </summary>
    internal static readonly DependencyProperty LogicalSelectedProperty=DependencyProperty.RegisterAttached("LogicalSelected",typeof(bool),typeof(WholeListDatasetSelection),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Lists at or above this count use logical selection, but only when selectLogical is supplied.
    /// </summary>
    const int LogicalThreshold=4096;
    readonly DataGrid grid;
    readonly Action<bool> busy;
    readonly Action begin;
    readonly Action reset;
    readonly Action complete;
    readonly Action<object[]> added;
    readonly Func<IReadOnlyList<object>,CancellationToken,Task> selectLogical;
    readonly Func<object,bool> selected;
    readonly Action<object> toggle;
    CancellationTokenSource stop;
    /// <summary>
    /// Index where ranges start. Start sets it; the first Shift-click also sets it when logical
    /// mode is off.
    /// </summary>
    int anchor;
    internal bool IsLogicalSelection{get;private set;}
    /// <summary>
    /// Starts completed so the first request can run; every entry point refuses a new pass while
    /// this is unfinished.
    /// </summary>
    internal Task Pending{get;private set;}=Task.CompletedTask;
    /// <summary>
    /// Holds an InvalidOperationException or ArgumentException from the last pass; Start and
    /// StartRange reset it.
    /// </summary>
    internal Exception Error{get;private set;}
    internal WholeListDatasetSelection(DataGrid grid,Action<bool> busy,Action begin,Action reset,Action<object[]> added,Action complete,Func<IReadOnlyList<object>,CancellationToken,Task> selectLogical=null,Func<object,bool> selected=null,Action<object> toggle=null)
    {this.grid=grid;this.busy=busy;this.begin=begin;this.reset=reset;this.complete=complete;this.added=added;this.selectLogical=selectLogical;this.selected=selected;this.toggle=toggle;
        // Rows are created as they scroll into view, so each one is painted to match the logical
        // state when it loads.
        grid.LoadingRow+=(_,e)=>Paint(e.Row);
        grid.PreviewKeyDown+=(_,e)=>{
            // Any key typed inside a text or password editor, Escape included, keeps its normal
            // meaning.
            if(Editing(e.OriginalSource as DependencyObject))return;
            if(e.Key==Key.Escape){Cancel();return;}
            if(e.Key==Key.A&&Keyboard.Modifiers==ModifierKeys.Control)
            {e.Handled=true;Start();return;}
            if(grid.Items.Count==0)return;
            // Navigation keys get special handling only in logical mode.
            if(IsLogicalSelection&&e.Key is Key.Home or Key.End or Key.Up or Key.Down or Key.PageUp or Key.PageDown)
            {
            if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)&&Pending.IsCompleted)
            {
                // Moves from the current item, or from the anchor when there is none.
                var from=grid.CurrentItem==null?anchor:grid.Items.IndexOf(grid.CurrentItem);
                // Page keys step 10 rows: from index 5, PageUp gives −5, which the next line
                // clamps to 0.
                var target=e.Key==Key.Home?0:e.Key==Key.End?grid.Items.Count-1:e.Key==Key.Up?from-1:e.Key==Key.Down?from+1:e.Key==Key.PageUp?from-10:from+10;
                target=Math.Clamp(target,0,Math.Max(0,grid.Items.Count-1));
                e.Handled=true;StartRange(anchor,target);grid.CurrentItem=grid.Items[target];grid.ScrollIntoView(grid.CurrentItem);return;
            }
            // Navigation without Ctrl leaves logical mode, and so does Shift-navigation while a
            // pass is still running.
            if(!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))ClearLogical();
            }
        };
        CommandManager.AddPreviewExecutedHandler(grid,(_,e)=>{if((e.Command==DataGrid.SelectAllCommand||e.Command==ApplicationCommands.SelectAll)&&!Editing(e.OriginalSource as DependencyObject)){e.Handled=true;Start();}});
        grid.PreviewMouseDown+=(_,e)=>{
            // Clicks on rows of a nested grid are ignored.
            var row=Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);if(row!=null&&ItemsControl.ItemsControlFromItemContainer(row)!=grid)return;
            // A click outside any row cancels a running pass only when it lands on a column
            // header.
            if(row==null){if(Ancestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject)!=null)Cancel();return;}
            if(e.ChangedButton!=MouseButton.Left)return;
            // A left-click during a pass cancels it. The event is not handled, so the grid still
            // processes the click.
            if(!Pending.IsCompleted){Cancel();if(IsLogicalSelection)ClearLogical();return;}
            if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)&&grid.Items.Count>=LogicalThreshold&&selectLogical!=null)
            {
                // SelectedIndex is −1 with nothing selected, so the anchor falls back to 0. Later
                // Shift-clicks keep the anchor and move only the range's other end.
                if(!IsLogicalSelection)anchor=Math.Max(0,grid.SelectedIndex);
                e.Handled=true;StartRange(anchor,row.GetIndex());grid.Focus();return;
            }
            if(IsLogicalSelection&&Keyboard.Modifiers==ModifierKeys.Control&&toggle!=null)
            {
                e.Handled=true;ToggleItem(row.Item);grid.CurrentItem=row.Item;grid.Focus();return;
            }
            // Any other left-click leaves logical mode before the grid applies its own selection.
            if(IsLogicalSelection)ClearLogical();
        };
        grid.Unloaded+=(_,_)=>Cancel();
    }
    /// <summary>
    /// Only signals the token; the running pass notices at its next check.
    /// </summary>
    internal void Cancel(){stop?.Cancel();}
    /// <summary>
    /// Switches to logical painting without calling selectLogical, using whatever the selected
    /// predicate already reports.
    /// </summary>
    internal void UseLogicalDisplay()
    {IsLogicalSelection=true;grid.SelectedItems.Clear();RefreshVisuals();}
    internal void ToggleItem(object item)
    {
        if(IsLogicalSelection&&Pending.IsCompleted&&toggle!=null){toggle(item);RefreshVisuals();}
    }
    internal void RefreshVisuals()
    {
        // Only rows that currently exist are repainted; the rest are painted by LoadingRow when
        // they appear.
        foreach(var row in Descendants(grid).OfType<DataGridRow>()) Paint(row);
    }
    void Paint(DataGridRow row)
    {
        var was=(bool)row.GetValue(LogicalSelectedProperty);
        var now=IsLogicalSelection&&selected!=null&&selected(row.Item);
        row.SetCurrentValue(LogicalSelectedProperty,now);
        // The background is cleared only on rows this class painted, so rows it never marked keep
        // whatever background they had.
        if(now)row.SetResourceReference(Control.BackgroundProperty,"Studio.Selection");
        else if(was)row.ClearValue(Control.BackgroundProperty);
    }
    void ClearLogical()
    {
        // Cancels first so a running pass cannot refill the selection after it is cleared.
        Cancel();IsLogicalSelection=false;begin();
        try{grid.SelectedItems.Clear();reset();}
        finally{complete();}
        RefreshVisuals();
    }
    void Start()
    {
        // A missing current item or an empty selection gives −1, which becomes 0.
        if(!Pending.IsCompleted)return;Error=null;anchor=Math.Max(0,grid.CurrentItem==null?grid.SelectedIndex:grid.Items.IndexOf(grid.CurrentItem));
        if(grid.Items.Count>=LogicalThreshold&&selectLogical!=null)
        {
            // Uses the source array directly when it is one; otherwise it copies the view's items.
            var rows=grid.ItemsSource as object[]??grid.Items.Cast<object>().ToArray();
            Pending=SelectLogicalAsync(rows);
            return;
        }
        Pending=SelectNativeAsync();
    }
    internal void StartRange(int first,int last)
    {
        // Does nothing while a pass runs, without a callback, or on an empty grid.
        if(!Pending.IsCompleted||selectLogical==null||grid.Items.Count==0)return;
        Error=null;first=Math.Clamp(first,0,grid.Items.Count-1);last=Math.Clamp(last,0,grid.Items.Count-1);
        // Indexes come from the view, so the source array is used only when no sort is applied; a
        // sorted view is copied in view order.
        var ordered=grid.Items.SortDescriptions.Count==0?grid.ItemsSource as object[]:null;
        ordered??=grid.Items.Cast<object>().ToArray();
        var lo=Math.Min(first,last);var hi=Math.Max(first,last);
        // Both ends are inclusive: first 10 and last 3 select items 3 through 10, eight
        // in all.
        Pending=SelectLogicalAsync(new ArraySegment<object>(ordered,lo,hi-lo+1));
    }
    async Task SelectLogicalAsync(IReadOnlyList<object> rows)
    {
        var cancel=new CancellationTokenSource();
        try
        {
            // Publishing the token lets Cancel reach this pass; busy(true) is paired with
            // busy(false) in the finally block.
            stop=cancel;busy(true);
            try
            {
                begin();
                try
                {
                    grid.SelectedItems.Clear();
                    reset();
                    // Logical mode is set before awaiting, so rows painted during the wait already
                    // use the predicate.
                    IsLogicalSelection=true;
                    RefreshVisuals();
                }
                finally{complete();}
                await selectLogical(rows,cancel.Token);
                // The callback may return normally after being cancelled, so the token is checked
                // again. That way a cancelled pass is not treated as finished.
                cancel.Token.ThrowIfCancellationRequested();RefreshVisuals();
            }
            catch(OperationCanceledException)when(cancel.IsCancellationRequested){}
            catch(Exception e) when(e is InvalidOperationException or ArgumentException){Error=e;}
            finally{stop=null;RefreshVisuals();busy(false);}
        }
        finally{cancel?.Dispose();}
    }
    async Task SelectNativeAsync()
    {
        var cancel=new CancellationTokenSource();
        try
        {
            // The source and count are captured so the loop stops if ItemsSource is replaced
            // partway through.
            stop=cancel;var source=grid.ItemsSource;var count=grid.Items.Count;var index=0;
            busy(true);
            try
            {
                begin();
                try
                {
                    IsLogicalSelection=false;
                    grid.SelectedItems.Clear();
                    reset();
                    RefreshVisuals();
                }
                finally{complete();}
                while(index<count&&!cancel.IsCancellationRequested&&source==grid.ItemsSource)
                {
                    var chunk=new List<object>(128);
                    var sw=Stopwatch.StartNew();
                    begin();
                    try
                    {
                        // A chunk holds at most 128 items and about 4 ms of work, but always at
                        // least one item. With fast adds, 1,000 items take eight chunks: seven of
                        // 128 and one of 104.
                        while(index<count&&chunk.Count<128&&(chunk.Count==0||sw.Elapsed.TotalMilliseconds<4))
                        {
                            var item=grid.Items[index++];
                            grid.SelectedItems.Add(item);chunk.Add(item);
                        }
                        added(chunk.ToArray());
                    }
                    finally{complete();}
                    // Yielding at Background priority lets input such as Escape, and rendering,
                    // run between chunks.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }
            catch(Exception e) when(e is InvalidOperationException or ArgumentException){Error=e;}
            finally{stop=null;RefreshVisuals();busy(false);}
        }
        finally{cancel?.Dispose();}
    }
    bool Editing(DependencyObject n){for(;n!=null&&n!=grid;n=Parent(n))if(n is TextBoxBase or PasswordBox)return true;return false;}
    /// <summary>
    /// Returns the nearest ancestor of type T below the grid, or null once the walk reaches the
    /// grid.
    /// </summary>
    T Ancestor<T>(DependencyObject n) where T:DependencyObject{for(;n!=null&&n!=grid;n=Parent(n))if(n is T t)return t;return null;}
    static DependencyObject Parent(DependencyObject n)=>n is Visual or System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(n):LogicalTreeHelper.GetParent(n);
    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {for(var i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var child=VisualTreeHelper.GetChild(root,i);yield return child;foreach(var d in Descendants(child))yield return d;}}
}

/*
 * Makes Ctrl+A and the select-all commands on a DataGrid select only the rows now on screen, not
 * the whole list. Focus inside a text or password box is left alone. Attach hooks both the key
 * path and the command path to one Select routine. Select wraps the change in the caller's begin
 * and complete callbacks, and complete runs even if adding a row throws. VisibleItems finds the
 * scroll presenter that holds this grid's rows and keeps the rows whose bounds overlap it.
 */
using System.Collections; using System.Windows; using System.Windows.Input; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Media;
namespace WelviTor.Desktop;internal static class ViewportDatasetSelection
{internal static void Attach(DataGrid grid,Action begin,Action complete)
{grid.PreviewKeyDown+=(_,e)=>{if(e.Key!=Key.A||Keyboard.Modifiers!=ModifierKeys.Control||EditingText(e.OriginalSource as DependencyObject,grid))return;e.Handled=true;Select();};CommandManager.AddPreviewExecutedHandler(grid,(_,e)=>{if((e.Command!=DataGrid.SelectAllCommand&&e.Command!=ApplicationCommands.SelectAll)||EditingText(e.OriginalSource as DependencyObject,grid))return;e.Handled=true;Select();});void Select(){var rows=VisibleItems(grid);if(rows.Length==0)return;begin();try{grid.SelectedItems.Clear();foreach(var row in rows)grid.SelectedItems.Add(row);}finally{complete();}}}
/// <summary>
/// Returns an empty array until the presenter has been laid out. Rows that belong to a nested grid
/// are skipped. At most 256 rows are taken, and an item shown by two rows appears once.
/// </summary>
internal static object[] VisibleItems(DataGrid grid)
{var presenter=Descendants(grid).OfType<ScrollContentPresenter>().FirstOrDefault(p=>Descendants(p).OfType<DataGridRowsPresenter>().Any());if(presenter==null||presenter.ActualWidth<=0||presenter.ActualHeight<=0)return Array.Empty<object>();var viewport=new Rect(0,0,presenter.ActualWidth,presenter.ActualHeight);return Descendants(presenter).OfType<DataGridRow>().Where(row=>ItemsControl.ItemsControlFromItemContainer(row)==grid&&row.IsVisible&&row.ActualHeight>0&&row.ActualWidth>0&&row.TransformToAncestor(presenter).TransformBounds(new Rect(row.RenderSize)).IntersectsWith(viewport)).Take(256).Select(row=>row.Item).Distinct().ToArray();}
/// <summary>
/// Walks upward from the event source and stops at the grid, so only editors inside the grid count.
/// </summary>
static bool EditingText(DependencyObject source,DataGrid grid){for(var n=source;n!=null&&n!=grid;n=Parent(n))if(n is TextBoxBase or PasswordBox)return true;return false;}
/// <summary>
/// Visual and 3D elements use the visual parent. Other elements, such as text content, have none,
/// so their logical parent is used.
/// </summary>
static DependencyObject Parent(DependencyObject value)=>value is Visual||value is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(value):LogicalTreeHelper.GetParent(value);
/// <summary>
/// Yields every visual descendant depth-first, each parent before its children.
/// </summary>
static IEnumerable<DependencyObject> Descendants(DependencyObject root){for(var i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var child=VisualTreeHelper.GetChild(root,i);yield return child;foreach(var d in Descendants(child))yield return d;}}}

/*
 * Shows an import's dropped rows 200 at a time, reading each page off the UI thread through
 * ImportDropReport.ReadPage and binding it to a four-column grid. Selecting a grid row puts that
 * row's labelled field values in the read-only box below. The offset field is shared by the
 * Previous and Next handlers, and each click starts a new load that is stored in LoadTask. Both
 * buttons stay disabled while a page loads. Load errors are reported in the status area instead of
 * being thrown.
 */
using System.Windows;
using System.Windows.Controls;
using WelviTor.Studio;
namespace WelviTor.Desktop;
public sealed class DroppedRowsWindow:Window
{
 private readonly ImportDropReport[] reports;
 private readonly TextBlock status;
 private readonly Button previous,next;
 /// <summary>
 /// Zero-based index into the combined rows of all reports; it only changes in steps of 200.
 /// </summary>
 private int offset;
 private readonly TextBox contents;
 public DataGrid RowsGrid{get;}
 /// <summary>
 /// Lists the rows the import dropped, with each row's reason and decoded values; the first page
 /// loads when the window opens.
 /// </summary>
 public DroppedRowsWindow(ImportDropReport[] reports,StudioThemeMode theme,string sourceLabel)
 {
  this.reports=reports??throw new ArgumentNullException(nameof(reports));
  Title="Dropped rows · "+System.IO.Path.GetFileName(sourceLabel)+" — WelviTorer Studio";
  Width=Math.Min(980,SystemParameters.WorkArea.Width);Height=Math.Min(640,SystemParameters.WorkArea.Height);
  WindowStartupLocation=WindowStartupLocation.CenterOwner;
  StudioTheme.Install(this,theme);
  IntegrationControls.Identify(this,"DroppedRows");
  status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};
  previous=new Button{Content="Previous 200",Margin=new Thickness(0,0,8,0)};
  next=new Button{Content="Next 200"};
  contents=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=150,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  RowsGrid=new DataGrid{IsReadOnly=true,AutoGenerateColumns=false,SelectionMode=DataGridSelectionMode.Single};
  foreach(var (header,path) in new[]{("File",nameof(DroppedRowView.SourceFile)),("Symbol",nameof(DroppedRowView.Symbol)),("Row",nameof(DroppedRowView.Row)),("Reason",nameof(DroppedRowView.Reason))})
   RowsGrid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new System.Windows.Data.Binding(path),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  // Clearing the selection, or a new ItemsSource, empties the contents box, because the cast then
  // yields null.
  RowsGrid.SelectionChanged+=(_,_)=>contents.Text=(RowsGrid.SelectedItem as DroppedRowView)?.Contents??"";
  // Clamped at zero, so a click at the first page reloads offset 0.
  previous.Click+=(_,_)=>{offset=Math.Max(0,offset-200);LoadTask=LoadAsync();};
  next.Click+=(_,_)=>{offset+=200;LoadTask=LoadAsync();};
  var buttons=new StackPanel{Orientation=Orientation.Horizontal};buttons.Children.Add(previous);buttons.Children.Add(next);
  var root=new DockPanel{Margin=new Thickness(16)};
  DockPanel.SetDock(buttons,Dock.Top);root.Children.Add(buttons);
  var statusPanel=ErrorPresentation.Wrap(status,"DroppedRowsStatus");DockPanel.SetDock(statusPanel,Dock.Top);root.Children.Add(statusPanel);
  DockPanel.SetDock(contents,Dock.Bottom);root.Children.Add(contents);
  root.Children.Add(RowsGrid);
  Content=root;
  LoadTask=LoadAsync();
 }
 /// <summary>
 /// Lets callers await the load that is in progress; each button click replaces it.
 /// </summary>
 public Task LoadTask{get;private set;}
 private async Task LoadAsync()
 {
  // Disabling both buttons first stops overlapping loads from racing on offset.
  previous.IsEnabled=next.IsEnabled=false;
  try
  {const int size=200; var page=await Task.Run(()=>ImportDropReport.ReadPage(reports,offset,size));
   // Each value is labelled by the column at its position; values beyond the header count get a
   // one-based label, so with 3 columns and 5 values the fourth value reads "Extra column 4".
   RowsGrid.ItemsSource=page.Select(row=>new DroppedRowView(row.SourceFile,row.Symbol,row.Row,row.Reason,string.Join(Environment.NewLine,row.Values.Select((value,index)=>(index<row.Columns.Length?row.Columns[index]:"Extra column "+(index+1))+": "+value)))).ToArray();
   // With offset 200, a page of 150 and 350 rows in total, the status reads "201–350 of 350" and
   // Next stays disabled because 350 is not less than 350.
   if(RowsGrid.Items.Count>0) RowsGrid.SelectedIndex=0; var totalRows=reports.Sum(x=>x.Count); status.Text=$"{offset+1:N0}–{offset+page.Length:N0} of {totalRows:N0} dropped rows · original decoded field values; source rows are one-based."; previous.IsEnabled=offset>0; next.IsEnabled=offset+page.Length<totalRows;
  }catch(Exception ex){ErrorPresentation.Show(status,ex,ErrorContext.Import,"Inspect dropped rows");}
 }
 private sealed record DroppedRowView(string SourceFile,string Symbol,long Row,string Reason,string Contents);
}

using System.Windows;
using System.Windows.Controls;
using WelviTor.Studio;
namespace WelviTor.Desktop;
/// <summary>
/// Pages through dropped import rows across all reports, 200 at a time.
/// </summary>
public sealed class DroppedRowsWindow:Window
{
 private readonly ImportDropReport[] reports;
 private readonly TextBlock status;
 private readonly Button previous,next;
 private int offset;
 private readonly TextBox contents;
 public DataGrid RowsGrid{get;}
 public Task LoadTask{get;private set;}
 private async Task LoadAsync()
 {
  // Both paging buttons stay disabled while a page loads, so offset cannot change mid-read.
  previous.IsEnabled=next.IsEnabled=false;
  try
  {const int size=200; var page=await Task.Run(()=>ImportDropReport.ReadPage(reports,offset,size));
   // Values beyond the header get a one-based label. For example, the fifth value with four
   // columns becomes "Extra column 5".
   RowsGrid.ItemsSource=page.Select(row=>new DroppedRowView(row.SourceFile,row.Symbol,row.Row,row.Reason,string.Join(Environment.NewLine,row.Values.Select((value,index)=>(index<row.Columns.Length?row.Columns[index]:"Extra column "+(index+1))+": "+value)))).ToArray();
   if(RowsGrid.Items.Count>0) RowsGrid.SelectedIndex=0; var totalRows=reports.Sum(x=>x.Count); status.Text=$"{offset+1:N0}–{offset+page.Length:N0} of {totalRows:N0} dropped rows · original decoded field values; source rows are one-based."; previous.IsEnabled=offset>0; next.IsEnabled=offset+page.Length<totalRows;
  }catch(Exception ex){ErrorPresentation.Show(status,ex,ErrorContext.Import,"Inspect dropped rows");}
 }
 private sealed record DroppedRowView(string SourceFile,string Symbol,long Row,string Reason,string Contents);
}

/*
 * Lists the validated strategy sources for one workspace tab, lets the user filter, inspect and
 * apply one, and reports the choice through Result and the Applied event. The constructor builds
 * the layout and wires events, then Refresh reads sources, library entries and registry issues,
 * and FilterSources narrows them into the grid while restoring a remembered selection key.
 * Applying runs through ApplyAsync, which sets the busy flag, awaits the optional
 * CommitSelectionAsync hook with a cancellation token and then closes. While busy, input is
 * disabled and closing is deferred until the commit ends. A press-and-release gesture tracked over
 * the grid decides whether a double-click really targeted one row.
 */
using WelviTor.Execution;

using System;

using System.Collections.Generic;



using System.Globalization;

using System.Linq;

using System.Security.Cryptography;

using System.Threading;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Controls.Primitives;

using System.Windows.Data;

using System.Windows.Input;

using System.Windows.Media;

namespace WelviTor.Desktop;

public sealed class ExecutionStrategyPickerWindow:Window{

readonly ExecutionWorkspace workspace;

readonly Func<ExecutionStrategySource[]> fetch;

/// <summary>
/// Snapshot of the bundled catalog taken when the window is created; IsCurrentBundled compares a
/// source's exact text and type against it, and SourceVersionLabel also matches by logical name and
/// type to flag saved copies that differ from the current example.
/// </summary>
readonly(string SourceText,string LogicalName,string StrategyType)[] currentBundled=MainWindow.BundledStrategyCatalog().Select(x=>(x.SourceText,x.LogicalName,x.StrategyType)).ToArray();

readonly Func<string[]> readRegistryIssues;

readonly Func<StrategyLibraryListing> readLibrary;

readonly StrategyLibraryEntry[] sampleDescriptions;

readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};

readonly TextBlock registryNotice=new(){TextWrapping=TextWrapping.Wrap};

readonly ScrollViewer statusViewport=new(){MaxHeight=80,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};

/// <summary>
/// Created for each apply attempt and disposed in ApplyCoreAsync's finally block;
/// RequestCancellation can cancel it only while an apply is running.
/// </summary>
CancellationTokenSource? applyCancellation;

/// <summary>
/// Holds the latest apply, so a second ApplyAsync call while one is running returns the same task
/// instead of starting another commit.
/// </summary>
Task<bool>? applyTask;

/// <summary>
/// busy blocks input during an apply; closed is set once the window has closed; closeRequested
/// records a close attempted while busy so the apply can close afterwards; changingSelection stops
/// programmatic grid selection from overwriting rememberedSelectionKey.
/// </summary>
bool busy,closed,closeRequested,changingSelection;

ExecutionStrategySource[] allSources=Array.Empty<ExecutionStrategySource>();

IReadOnlyList<StrategyLibraryEntry> libraryEntries=Array.Empty<StrategyLibraryEntry>();

/// <summary>
/// Key of the row to reselect after filtering or refreshing; it survives a search that hides the
/// row, so clearing the search brings the selection back.
/// </summary>
string? rememberedSelectionKey;

/// <summary>
/// pressedSource is the row under a left press for which the grid took mouse capture;
/// completedClickSource is the row of a press and release that stayed on that row without dragging,
/// which the double-click handler requires.
/// </summary>
ExecutionStrategySource? pressedSource,completedClickSource;

Point pressPosition;

/// <summary>
/// True only while the grid holds a capture this window took, so CancelSourceGesture releases only
/// its own capture.
/// </summary>
bool ownsSourceCapture;

public DataGridTextColumn ValidatedTimeColumn{get;}

public ValidatedStrategySourceWindow? SourceInspectionWindow{get;private set;}

public CheckBox ShowPreviousVersions{get;}=new(){Content="Show previous versions",Margin=new(0,0,0,8)};

public TextBox SearchEditor{get;}=new(){MinWidth=180};

public Button ClearSearchButton{get;}=new(){Content="Clear"};

public string SearchSummaryText=>searchSummary.Text;

public Expander SavedVersionsNotice{get;}=new(){Visibility=Visibility.Collapsed,IsExpanded=false};

public DataGrid SourcesGrid{get;}=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,SelectionMode=DataGridSelectionMode.Single,HeadersVisibility=DataGridHeadersVisibility.Column,RowHeight=48,ColumnHeaderHeight=36};

public Button ApplyButton{get;}=new(){Content="Use selected strategy"};

public Button InspectButton{get;}=new(){Content="Inspect code"};

public Button CancelButton{get;}=new(){Content="Cancel",IsCancel=true};

public Button RefreshButton{get;}=new(){Content="Refresh validated strategies"};

public ExecutionStrategySource? Result{get;private set;}

public event Action<ExecutionStrategySource>? Applied;

/// <summary>
/// Optional hook awaited during apply with the apply's cancellation token; when it is null,
/// applying only raises Applied, sets Result and closes.
/// </summary>
internal Func<ExecutionStrategySource,CancellationToken,Task>? CommitSelectionAsync{get;set;}

/// <summary>
/// Latest apply task, whether started by the button, Enter, a double-click or Apply.
/// </summary>
public Task? OperationTask{get;private set;}

public bool IsBusy=>busy;

public string StatusText=>status.Text;

public string RegistryNoticeText=>registryNotice.Text;

readonly TextBlock searchSummary=new(){TextWrapping=TextWrapping.Wrap};

public ExecutionStrategyPickerWindow(ExecutionWorkspace owner,Func<ExecutionStrategySource[]> fetch,string? currentKey,Func<string[]>? readRegistryIssues=null,Func<StrategyLibraryListing>? readLibrary=null){

// Size is capped at 1000×700 and the minimum at 600×500, each limited by the screen work area;
// with a 900-pixel-wide work area, Width and MinWidth become 900 and 600. The search and
// previous-versions handlers skip filtering while busy or after closing.
workspace=owner;this.fetch=fetch;this.readRegistryIssues=readRegistryIssues;sampleDescriptions=StrategyLibraryStore.OriginalSamples().ToArray();this.readLibrary=readLibrary;Owner=owner.OwnerWindow;Title=$"{owner.TabName} · Choose strategy — WelviTorer Studio";var work=SystemParameters.WorkArea;Width=Math.Min(1000,work.Width);Height=Math.Min(700,work.Height);MinWidth=Math.Min(600,work.Width);MinHeight=Math.Min(500,work.Height);WindowStartupLocation=WindowStartupLocation.CenterOwner;StudioTheme.Install(this,owner.CurrentTheme);IntegrationControls.Identify(this,"ExecutionStrategyPicker");var dom=new Grid{Margin=new(22)};dom.RowDefinitions.Add(new(){Height=GridLength.Auto});dom.RowDefinitions.Add(new());dom.RowDefinitions.Add(new(){Height=GridLength.Auto});var header=new StackPanel();var title=new DockPanel{LastChildFill=true};RefreshButton.Margin=new(12,0,0,10);RefreshButton.VerticalAlignment=VerticalAlignment.Top;DockPanel.SetDock(RefreshButton,Dock.Right);title.Children.Add(RefreshButton);var heading=Text("Choose a validated strategy",22);heading.ToolTip="Successful validations are saved in this workspace and restored after restart. Validate new or changed code on the Strategies page.";title.Children.Add(heading);header.Children.Add(title);var filter=new DockPanel{Margin=new(0,0,0,6)};ClearSearchButton.Margin=new(8,0,0,0);DockPanel.SetDock(ClearSearchButton,Dock.Right);filter.Children.Add(ClearSearchButton);SearchEditor.ToolTip="Search by strategy name, description or C# type; matching is case-insensitive.";filter.Children.Add(SearchEditor);var filterLabel=Text("Search by name or description",12);filterLabel.Margin=new(0,0,0,4);header.Children.Add(filterLabel);header.Children.Add(filter);header.Children.Add(ShowPreviousVersions);IntegrationControls.Identify(ShowPreviousVersions,"ExecutionStrategyPickerPreviousVersions");ShowPreviousVersions.Checked+=(_,_)=>{if(!busy&&!closed)FilterSources();};ShowPreviousVersions.Unchecked+=(_,_)=>{if(!busy&&!closed)FilterSources();};searchSummary.Margin=new(0,0,0,8);header.Children.Add(searchSummary);
// Expanding or collapsing the registry notice shrinks or restores the status area through
// UpdateRegistryNoticeLayout.
SavedVersionsNotice.Margin=new(0,0,0,8);SavedVersionsNotice.Content=new ScrollViewer{Content=registryNotice,MaxHeight=72,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};header.Children.Add(SavedVersionsNotice);SavedVersionsNotice.Expanded+=(_,_)=>UpdateRegistryNoticeLayout();SavedVersionsNotice.Collapsed+=(_,_)=>UpdateRegistryNoticeLayout();dom.Children.Add(header);
// Each column binds to the whole row item, and SourceVersionConverter turns it into text through
// one of this window's describe methods, which read the current libraryEntries.
SourcesGrid.Columns.Add(new DataGridTextColumn{Header="Strategy",Binding=new Binding{Converter=new SourceVersionConverter(StrategyName)},Width=new(1,DataGridLengthUnitType.Star),MinWidth=150});
SourcesGrid.Columns.Add(new DataGridTextColumn{Header="Description",Binding=new Binding{Converter=new SourceVersionConverter(StrategyDescription)},ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis),new Setter(VerticalAlignmentProperty,VerticalAlignment.Center),new Setter(MarginProperty,new Thickness(6,0,6,0)),new Setter(ToolTipProperty,new Binding{Converter=new SourceVersionConverter(StrategyDescription)})}},Width=new(2,DataGridLengthUnitType.Star),MinWidth=220});
SourcesGrid.Columns.Add(new DataGridTextColumn{Header="Source version",Binding=new Binding{Converter=new SourceVersionConverter(SourceVersionLabel)},ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap),new Setter(VerticalAlignmentProperty,VerticalAlignment.Center),new Setter(MarginProperty,new Thickness(6,0,6,0)),new Setter(TextBlock.FontSizeProperty,12d)}},Width=new(1.3,DataGridLengthUnitType.Star),MinWidth=200});
// Sorting by this column uses the raw ValidatedUtc value rather than the formatted text; the
// column is kept in a property so a double-click can tell whether it landed in this column.
ValidatedTimeColumn=new(){Header="Validated time",SortMemberPath=nameof(ExecutionStrategySource.ValidatedUtc),Binding=new Binding{Converter=new SourceVersionConverter(ValidatedTimeLabel)},Width=new(1.5,DataGridLengthUnitType.Star),MinWidth=230};SourcesGrid.Columns.Add(ValidatedTimeColumn);Grid.SetRow(SourcesGrid,1);dom.Children.Add(SourcesGrid);var footer=new StackPanel{Margin=new(0,8,0,0)};statusViewport.Content=ErrorPresentation.Wrap(status,"ExecutionStrategyPickerStatus");footer.Children.Add(statusViewport);var actions=new WrapPanel{Margin=new(0,12,0,0)};ApplyButton.Margin=new(0,0,8,0);StudioTheme.Primary(ApplyButton);InspectButton.Margin=new(0,0,8,0);InspectButton.ToolTip="Open the exact saved source for this validated version without applying it.";actions.Children.Add(ApplyButton);
actions.Children.Add(InspectButton);
// Refresh receives the selected key so a reload keeps that row, and Guard shows failures in the
// status area. Cancel while busy only requests cancellation. SelectionChanged records the key only
// for user-driven changes and enables Apply and Inspect only when a row is selected.
actions.Children.Add(CancelButton);footer.Children.Add(actions);Grid.SetRow(footer,2);dom.Children.Add(footer);Content=dom;IntegrationControls.Identify(SourcesGrid,"ExecutionStrategyPickerSources");IntegrationControls.Identify(ApplyButton,"ExecutionStrategyPickerApply");IntegrationControls.Identify(InspectButton,"ExecutionStrategyPickerInspect");IntegrationControls.Identify(RefreshButton,"ExecutionStrategyPickerRefresh");IntegrationControls.Identify(CancelButton,"ExecutionStrategyPickerCancel");IntegrationControls.Identify(SearchEditor,"ExecutionStrategyPickerSearch");IntegrationControls.Identify(ClearSearchButton,"ExecutionStrategyPickerClearSearch");IntegrationControls.Identify(searchSummary,"ExecutionStrategyPickerSearchSummary");IntegrationControls.Identify(SavedVersionsNotice,"ExecutionStrategyPickerSavedVersionsNotice");IntegrationControls.Identify(registryNotice,"ExecutionStrategyPickerSavedVersionsDetails");SearchEditor.TextChanged+=(_,_)=>{if(!busy&&!closed)FilterSources();};ClearSearchButton.Click+=(_,_)=>{if(!busy&&!closed){SearchEditor.Clear();SearchEditor.Focus();}};RefreshButton.Click+=(_,_)=>Guard(()=>Refresh((SourcesGrid.SelectedItem as ExecutionStrategySource)?.Key));ApplyButton.Click+=(_,_)=>Apply();InspectButton.Click+=(_,_)=>InspectSelectedSource();CancelButton.Click+=(_,_)=>{if(busy)RequestCancellation();else Close();};SourcesGrid.SelectionChanged+=(_,_)=>{if(!changingSelection)rememberedSelectionKey=(SourcesGrid.SelectedItem as ExecutionStrategySource)?.Key;ApplyButton.IsEnabled=!busy&&SourcesGrid.SelectedItem is ExecutionStrategySource;InspectButton.IsEnabled=ApplyButton.IsEnabled;};
// Acts only when the double-click lands on a row body and the press/release gesture just before it
// completed on that same row, so a drag or a click that started elsewhere does nothing. Once a row
// is hit, the event is marked handled and the gesture is cleared. A double-click on the Validated
// time cell inspects; any other cell applies.
SourcesGrid.PreviewMouseDoubleClick+=(_,args)=>{if(args.ChangedButton!=MouseButton.Left||args.OriginalSource is not DependencyObject clicked||ActivationSource(clicked)is not ExecutionStrategySource activated)return;var selected=completedClickSource;args.Handled=true;CancelSourceGesture();if(busy||closed||applyTask is{IsCompleted:false}||selected!=activated)return;SourcesGrid.SelectedItem=activated;if(IsValidatedTimeCell(clicked))InspectSelectedSource();else OperationTask=ApplyAsync();};
SourcesGrid.PreviewMouseDown+=(_,args)=>{
  CancelSourceGesture();
  if(busy||closed){args.Handled=true;return;}
  // Captures the mouse to the grid only when nothing else holds capture and the capture actually
  // took effect, then remembers the row and the press point for the release check.
  if(args.ChangedButton==MouseButton.Left&&args.OriginalSource is DependencyObject source&&ActivationSource(source)is ExecutionStrategySource selected&&Mouse.Captured is null&&Mouse.Capture(SourcesGrid,CaptureMode.SubTree)&&Mouse.Captured==SourcesGrid){
    ownsSourceCapture=true;pressedSource=selected;pressPosition=args.GetPosition(SourcesGrid);
  }
};
// Moving past the system drag threshold abandons the gesture, so a drag never counts as a click.
SourcesGrid.PreviewMouseMove+=(_,args)=>{if(pressedSource!=null&&SourcePointerMoved(args.GetPosition(SourcesGrid)))CancelSourceGesture();};
// A release counts as a completed click only for the left button, with this window's capture still
// held, no drag, and the release over the same row as the press. The result is stored after
// CancelSourceGesture, which would otherwise clear it.
SourcesGrid.PreviewMouseUp+=(_,args)=>{var selected=args.ChangedButton==MouseButton.Left&&pressedSource!=null&&ownsSourceCapture&&Mouse.Captured==SourcesGrid&&!SourcePointerMoved(args.GetPosition(SourcesGrid))&&args.OriginalSource is DependencyObject source&&pressedSource==ActivationSource(source)?pressedSource:null;CancelSourceGesture();completedClickSource=selected;};
SourcesGrid.MouseLeave+=(_,_)=>CancelSourceGesture();
// Capture lost to another element abandons the gesture; notifications where the grid still holds
// capture are ignored.
SourcesGrid.LostMouseCapture+=(_,_)=>{if(Mouse.Captured!=SourcesGrid)CancelSourceGesture();};
// Any key clears a pending gesture. Enter with no modifiers is swallowed in both the grid and the
// search box, so the grid does not move to the next row, and it applies the selection once per
// physical press, ignoring auto-repeat.
void SourceKeyDown(object sender,KeyEventArgs args){CancelSourceGesture();if(args.Key!=Key.Return||Keyboard.Modifiers!=ModifierKeys.None)return;args.Handled=true;if(!args.IsRepeat&&!busy&&!closed&&SourcesGrid.SelectedItem is ExecutionStrategySource)Apply();}SourcesGrid.PreviewKeyDown+=SourceKeyDown;SearchEditor.PreviewKeyDown+=SourceKeyDown;PreviewMouseDown+=(_,args)=>{
// A press anywhere outside a grid row clears the pending gesture, so a later double-click cannot
// reuse it.
if(args.OriginalSource is not DependencyObject source||ActivationSource(source)is null)CancelSourceGesture();
};
// Closing while busy is cancelled and turned into a cancellation request; the apply closes the
// window once the commit ends. The theme subscription is removed on close. The first Refresh runs
// last, after every control exists.
Deactivated+=(_,_)=>CancelSourceGesture();Closing+=(_,args)=>{if(busy){args.Cancel=true;closeRequested=true;RequestCancellation();}};owner.ThemeChanged+=ThemeChanged;Closed+=(_,_)=>{closed=true;CancelSourceGesture();owner.ThemeChanged-=ThemeChanged;};Refresh(currentKey);}

/// <summary>
/// Starts an apply without waiting for it; callers that need the outcome use ApplyAsync or
/// OperationTask.
/// </summary>
public void Apply(){OperationTask=ApplyAsync();}

/// <summary>
/// Uses the workspace's display-time formatting; sources without ValidatedUtc show "Not recorded".
/// </summary>
public string ValidatedTimeLabel(ExecutionStrategySource source)=>
source.ValidatedUtc is DateTimeOffset timestamp?workspace.FormatDisplayTime(timestamp,"yyyy-MM-dd HH:mm:ss zzz"):"Not recorded";

/// <summary>
/// Opens the selected source in a separate window, replacing any previous inspection window;
/// returns null when busy, closed or nothing is selected.
/// </summary>
public ValidatedStrategySourceWindow? InspectSelectedSource(){
if(busy||closed||SourcesGrid.SelectedItem is not ExecutionStrategySource source)return null;
SourceInspectionWindow?.Close();
var window=new ValidatedStrategySourceWindow(workspace,this,source,ValidatedTimeLabel(source));
SourceInspectionWindow=window;
// The property is cleared only if it still points to this window, so an older inspection window
// that closes later cannot clear the reference to a newer one.
window.Closed+=(_,_)=>{if(ReferenceEquals(SourceInspectionWindow,window))SourceInspectionWindow=null;};
window.Show();
return window;
}

bool IsValidatedTimeCell(DependencyObject? source){
// Climbs visual parents, or logical parents for non-visual elements such as text runs, until it
// reaches a DataGridCell; reaching the grid itself returns false.
while(source!=null&&source!=SourcesGrid){if(source is DataGridCell cell)return cell.Column==ValidatedTimeColumn;source=source is Visual?VisualTreeHelper.GetParent(source):LogicalTreeHelper.GetParent(source);}
return false;}

/// <summary>
/// One-way converter: renders a row item through the given describe function, shows an empty string
/// for anything else, and never writes edits back.
/// </summary>
sealed class SourceVersionConverter(Func<ExecutionStrategySource,string> describe):IValueConverter{
public object Convert(object value,Type targetType,object parameter,CultureInfo culture)=>value is ExecutionStrategySource source?describe(source):"";
public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>Binding.DoNothing;
}
/// <summary>
/// Returns the row item under a clicked element, or null when the row is hidden, the item is no
/// longer among the grid's items, or the click passed through a button, text box, selector, range
/// control or hyperlink inside the row. Clicks on interactive content therefore never apply or
/// inspect.
/// </summary>
ExecutionStrategySource? ActivationSource(DependencyObject source){if(ItemsControl.ContainerFromElement(SourcesGrid,source)is not DataGridRow row||!row.IsVisible||row.Item is not ExecutionStrategySource selected||!SourcesGrid.Items.Contains(selected))return null;var current=source;while(current!=null&&current!=row){if(current is ButtonBase or TextBoxBase or Selector or RangeBase or System.Windows.Documents.Hyperlink)return null;current=current is Visual?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current);}return selected;}
/// <summary>
/// Clears both gesture fields, then releases capture only if this window took it and the grid still
/// holds it. Clearing the flag first keeps the re-entrant call from LostMouseCapture from releasing
/// a second time.
/// </summary>
void CancelSourceGesture(){pressedSource=null;completedClickSource=null;var owned=ownsSourceCapture&&Mouse.Captured==SourcesGrid;ownsSourceCapture=false;if(owned)SourcesGrid.ReleaseMouseCapture();}
/// <summary>
/// Checks each axis against the system drag thresholds; if the threshold were 4 pixels, a 3-pixel
/// move keeps the click and a 5-pixel move cancels it.
/// </summary>
bool SourcePointerMoved(Point current)=>Math.Abs(current.X-pressPosition.X)>SystemParameters.MinimumHorizontalDragDistance||Math.Abs(current.Y-pressPosition.Y)>SystemParameters.MinimumVerticalDragDistance;
string StrategyName(ExecutionStrategySource source)=>StrategyLibraryStore.ExecutionName(source,libraryEntries);
/// <summary>
/// Looks in library entries and original samples for a match on source SHA-256, logical name and
/// type. Validated custom entries rank first, then the newest validation, then the lowest Id in
/// ordinal order. Returns an empty string when nothing matches.
/// </summary>
public string StrategyDescription(ExecutionStrategySource source)=>libraryEntries.Concat(sampleDescriptions).Where(x=>x.SourceSha256==source.Artifact.SourceSha256&&x.LogicalName==source.LogicalName&&x.StrategyType==source.StrategyType).OrderByDescending(x=>x.Kind=="Validated custom").ThenByDescending(x=>x.ValidatedUtc).ThenBy(x=>x.Id,StringComparer.Ordinal).FirstOrDefault()?.Description??"";
/// <summary>
/// True when the library holds a validated custom entry with the same hash, logical name and type.
/// </summary>
bool IsSavedCustom(ExecutionStrategySource source)=>libraryEntries.Any(x=>x.Kind=="Validated custom"&&x.SourceSha256==source.Artifact.SourceSha256&&x.LogicalName==source.LogicalName&&x.StrategyType==source.StrategyType);
/// <summary>
/// Requires the exact source text and type of a bundled entry, so a copy with any text difference
/// is not current.
/// </summary>
bool IsCurrentBundled(ExecutionStrategySource source)=>currentBundled.Any(x=>x.SourceText==source.SourceText&&x.StrategyType==source.StrategyType);
/// <summary>
/// Three labels: an exact bundled match, a bundled strategy with the same logical name and type but
/// different text, or any other saved version.
/// </summary>
string SourceVersionLabel(ExecutionStrategySource source)=>IsCurrentBundled(source)?"Current bundled example":currentBundled.Any(x=>x.LogicalName==source.LogicalName&&x.StrategyType==source.StrategyType)?"Saved version · differs from current example":"Saved validated version";
/// <summary>
/// Returns the pending task while an apply is running, so repeated clicks or Enter presses do not
/// start a second commit; a finished task is replaced by a new attempt.
/// </summary>
public Task<bool> ApplyAsync(){var existing=applyTask;if(existing!=null&&!existing.IsCompleted)return applyTask!;applyTask=ApplyCoreAsync();OperationTask=applyTask;return applyTask;}

/// <summary>
/// No selection throws ArgumentException, which the general catch shows in the status area. busy is
/// set before the commit is awaited, and cleared before Close so the Closing handler lets that
/// close through. On cancellation the window stays open with a notice. The finally block re-enables
/// controls, disposes the token source and performs any close deferred while busy.
/// </summary>
async Task<bool> ApplyCoreAsync(){if(busy||closed)return false;try{var selected=SourcesGrid.SelectedItem as ExecutionStrategySource??throw new ArgumentException("Choose a validated strategy from the list.");CancelSourceGesture();busy=true;applyCancellation=new();RefreshControls();status.Text="Applying the selected strategy version…";if(CommitSelectionAsync!=null)await CommitSelectionAsync(selected,applyCancellation.Token);Applied?.Invoke(selected);Result=selected;busy=false;Close();return true;}catch(OperationCanceledException){status.Text="Strategy selection cancelled. Review the current account and row before applying again.";return false;}catch(Exception ex){ErrorPresentation.Show(status,ex,ErrorContext.Execution,"Choose strategy");return false;}finally{busy=false;applyCancellation?.Dispose();applyCancellation=null;RefreshControls();if(closeRequested&&!closed)Close();}}
/// <summary>
/// Only signals the token; the window stays busy until the awaited commit returns.
/// </summary>
void RequestCancellation(){applyCancellation?.Cancel();status.Text="Cancelling the pending strategy selection. Waiting for the account operation to finish…";}
/// <summary>
/// Disables the list and search input while busy, enables Clear only when there is search text, and
/// relabels Cancel to show that it cancels the request.
/// </summary>
void RefreshControls(){SourcesGrid.IsEnabled=RefreshButton.IsEnabled=SearchEditor.IsEnabled=ShowPreviousVersions.IsEnabled=!busy;ClearSearchButton.IsEnabled=!busy&&SearchEditor.Text.Length>0;ApplyButton.IsEnabled=!busy&&SourcesGrid.SelectedItem is ExecutionStrategySource;InspectButton.IsEnabled=ApplyButton.IsEnabled;CancelButton.Content=busy?"Cancel request":"Cancel";}

/// <summary>
/// Does nothing while busy or closed; a null key keeps the previously remembered selection.
/// </summary>
void Refresh(string? key){if(busy||closed)return;rememberedSelectionKey=key??rememberedSelectionKey;libraryEntries=readLibrary?.Invoke().Entries??Array.Empty<StrategyLibraryEntry>();
// Order: logical name, then the current bundled copy first, then type, newest validation first,
// then key; rows appear in this order when previous versions are shown.
allSources=fetch()
.OrderBy(x=>x.LogicalName,StringComparer.Ordinal)
.ThenByDescending(IsCurrentBundled)
.ThenBy(x=>x.StrategyType,StringComparer.Ordinal)
.ThenByDescending(x=>x.ValidatedUtc)
.ThenBy(x=>x.Key,StringComparer.Ordinal)
.ToArray();
// Drops a remembered key whose source no longer exists, so a stale key cannot reselect a row
// later.
if(!allSources.Any(x=>x.Key==rememberedSelectionKey))rememberedSelectionKey=null;
FilterSources();
status.Text=allSources.Length==0
? "No validated strategies yet. Open Strategies, write or open code, then choose Validate C#. Return here and Refresh."
: "Applying an update with the same strategy name and C# type keeps saved parameters and selected instruments. New parameters use their defaults; incompatible saved values must be corrected first. Choosing a different strategy resets its setup. Show previous versions to inspect earlier code. Double-click Validated time to inspect; double-click other cells to apply. The strategy stays stopped.";
// The notice appears only when there are registry issues and lists at most 12; with 15 issues it
// lists 12 and adds a line counting 3 more.
var issues=readRegistryIssues?.Invoke()??[];SavedVersionsNotice.Visibility=issues.Length==0?Visibility.Collapsed:Visibility.Visible;SavedVersionsNotice.Header=$"{issues.Length} older saved version(s) need validation before reuse";registryNotice.Text=issues.Length==0?"":
 (allSources.Length==0?"No verified versions are available yet. ":"Available verified versions remain selectable. ")+
 "A saved version is unavailable when its source, compiled file or validation environment cannot be verified. A changed runtime or API requires explicit validation of older versions. Open the affected source on Strategies, choose Validate C#, then refresh this list. Validation compiles and inspects the source; it is never started by opening or refreshing this chooser.\n\n"
 +string.Join("\n\n",issues.Take(12))
 +(issues.Length>12?$"\n\n{issues.Length-12} additional saved versions need validation.":"");
UpdateRegistryNoticeLayout();}

/// <summary>
/// Shrinks the status area to 40 pixels while the expanded registry notice takes space; otherwise
/// it is 80.
/// </summary>
void UpdateRegistryNoticeLayout(){statusViewport.MaxHeight=SavedVersionsNotice.Visibility==Visibility.Visible&&SavedVersionsNotice.IsExpanded?40:80;}

/// <summary>
/// When previous versions are hidden, rows are grouped by display name ignoring case and each group
/// keeps one row: a saved custom version first, then any other non-bundled version, then the
/// current bundled example, with the newest validation and then the key breaking ties. The search
/// matches name, description, logical name or C# type ignoring case; an empty or whitespace query
/// keeps every row.
/// </summary>
void FilterSources(){CancelSourceGesture();var query=SearchEditor.Text.Trim();var sourcesToSearch=ShowPreviousVersions.IsChecked==true?allSources:allSources.GroupBy(StrategyName,StringComparer.OrdinalIgnoreCase).Select(group=>group.OrderByDescending(x=>IsSavedCustom(x)?2:IsCurrentBundled(x)?0:1).ThenByDescending(x=>x.ValidatedUtc).ThenBy(x=>x.Key,StringComparer.Ordinal).First()).ToArray();var filtered=sourcesToSearch.Where(x=>query.Length==0||StrategyName(x).Contains(query,StringComparison.OrdinalIgnoreCase)||StrategyDescription(x).Contains(query,StringComparison.OrdinalIgnoreCase)||x.LogicalName.Contains(query,StringComparison.OrdinalIgnoreCase)||x.StrategyType.Contains(query,StringComparison.OrdinalIgnoreCase)).ToArray();
// changingSelection keeps these assignments from overwriting rememberedSelectionKey, so a row
// hidden by the search is reselected once it matches again.
changingSelection=true;try{SourcesGrid.ItemsSource=filtered;SourcesGrid.SelectedItem=filtered.FirstOrDefault(x=>x.Key==rememberedSelectionKey);}finally{changingSelection=false;}
// Counts matches against the candidates, as in "3 of 10 strategies"; the no-match hint is added
// only when some sources exist.
searchSummary.Text=$"{filtered.Length} of {sourcesToSearch.Length}{(ShowPreviousVersions.IsChecked==true?" validated version(s)":" strategies")}" +
 (filtered.Length==0&&allSources.Length>0?" · No matching names. Clear the search or try another name.":".");
RefreshControls();}

/// <summary>
/// Shows an exception in the status area instead of letting it escape the event handler.
/// </summary>
void Guard(Action action){try{action();}catch(Exception ex){ErrorPresentation.Show(status,ex,ErrorContext.Execution,"Choose strategy");}}
void ThemeChanged(StudioThemeMode theme)=>StudioTheme.Apply(this,theme);
static TextBlock Text(string value,double size)=>new(){Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,10)};

}

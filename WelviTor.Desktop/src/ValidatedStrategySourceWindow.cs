/*
 * Shows a strategy's saved source in a read-only editor, under a header with its strategy type and
 * validated time and above a Close button. The constructor sizes, themes and builds the window in
 * one pass. It follows the workspace's theme while open, and when the window closes it detaches
 * that handler and disposes the editor.
 */
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;
namespace WelviTor.Desktop;public sealed class ValidatedStrategySourceWindow:Window
{public string SourceKey{get;}public CodeEditor SourceEditor{get;}=new("ValidatedStrategySource"){IsReadOnly=true};
/// <summary>
/// Each size is capped by the screen's work area, so on a 1024×700 work area the window opens at
/// 1024×700 with minimums of 560×400.
/// </summary>
public ValidatedStrategySourceWindow(ExecutionWorkspace workspace,Window owner,ExecutionStrategySource source,string validatedTime)
{SourceKey=source.Key;Owner=owner;Title=source.LogicalName+" · Validated source — WelviTorer Studio";var area=SystemParameters.WorkArea;Width=Math.Min(1100,area.Width);Height=Math.Min(780,area.Height);MinWidth=Math.Min(560,area.Width);MinHeight=Math.Min(400,area.Height);WindowStartupLocation=WindowStartupLocation.CenterOwner;StudioTheme.Install(this,workspace.CurrentTheme);SourceEditor.ApplyEditorTheme(workspace.CurrentTheme);
// The editor is added last, without a dock, so the DockPanel gives it all the space left between
// the header and the button.
var root=new DockPanel{Margin=new Thickness(18)};var header=new TextBlock{Text=source.StrategyType+"\nValidated time: "+validatedTime+" · Read-only saved source",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};StudioTheme.Bind(header,TextBlock.ForegroundProperty,"Studio.Text");DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);var close=new Button{Content="Close",IsCancel=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};close.Click+=(_,_)=>Close();DockPanel.SetDock(close,Dock.Bottom);root.Children.Add(close);SourceEditor.Text=source.SourceText;root.Children.Add(new CodeEditorChrome(SourceEditor,source.LogicalName));Content=root;IntegrationControls.Identify(this,nameof(ValidatedStrategySourceWindow),null);
// The handler is kept in a local so that the same delegate can be removed on Closed; otherwise the
// workspace event would keep referring to the closed window and its disposed editor.
Action<StudioThemeMode> themeChanged=theme=>{StudioTheme.Apply(this,theme);SourceEditor.ApplyEditorTheme(theme);};workspace.ThemeChanged+=themeChanged;Closed+=(_,_)=>{workspace.ThemeChanged-=themeChanged;SourceEditor.Dispose();};}}

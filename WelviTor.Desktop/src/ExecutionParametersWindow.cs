/*
 * Edits the parameter values of one execution strategy in a WPF window built entirely in code, and
 * hands the chosen values back as an ExecutionParameterSelection. The constructor copies the
 * strategy source, lays current values over the schema defaults, and creates one input per
 * declared parameter, each paired with a feedback message. User edits, loading a set and restoring
 * defaults all reread the inputs and rerun the quantity review, so the review text and per-field
 * issues follow the values. A set saved under a different source key shows a compatibility notice,
 * and saving or applying is refused until the acknowledgement box is checked. Button actions run
 * through Guard, which shows any exception in the status line instead of letting it escape the
 * click handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;
using WelviTor.Strategies;
namespace WelviTor.Desktop;
public sealed class ExecutionParametersWindow:Window
{
    /// <summary>
    /// Private copy of the strategy source: the schema list, its records and the parameter
    /// dictionary are rebuilt in the constructor, so changing the caller's list or dictionary later
    /// does not reach this window.
    /// </summary>
    private readonly ExecutionStrategySource source;
    /// <summary>
    /// Keyed by parameter name with ordinal comparison. For parameters with choices this holds the
    /// inner TextBox, not the choice editor around it, and ReadValues and SetValues cast each entry
    /// as either a TextBox or a CheckBox.
    /// </summary>
    private readonly Dictionary<string,Control> inputs=new(StringComparer.Ordinal);
    /// <summary>
    /// Feedback is attached to the control actually shown, which is the choice editor when the
    /// parameter has choices.
    /// </summary>
    private readonly Dictionary<string,ExecutionFieldFeedback> fieldFeedback=new(StringComparer.Ordinal);
    private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap},
        compatibility=new(){TextWrapping=TextWrapping.Wrap},
        quantityReview=new(){TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new(0,0,0,16)};
    /// <summary>
    /// Contracts and account caps captured once when the window opens; it is never refreshed, so
    /// every review is measured against that snapshot.
    /// </summary>
    private readonly ExecutionQuantitySetupContext quantityContext;
    /// <summary>
    /// Key of the source the current values came from. It starts as the opened source's key and
    /// differs from source.Key only after loading a set saved for another version; saving or
    /// restoring defaults resets it.
    /// </summary>
    private string originSourceKey;
    /// <summary>
    /// True while SetValues writes into the inputs, so the change handlers leave the status text
    /// alone.
    /// </summary>
    private bool loading;
    public string QuantityReviewText=>quantityReview.Text;
    public TextBox DisplayNameEditor{get;}=new()
    {
        MaxLength=120
    };
    public Button LoadButton{get;}=new(){Content="Load set…"};
    public Button SaveButton{get;}=new(){Content="Save set…"};
    public Button DefaultsButton{get;}=new(){Content="Use defaults"};
    public Button ApplyButton{get;}=new(){Content="Apply parameters"};
    public Button CancelButton{get;}=new(){Content="Cancel",IsCancel=true};
    public CheckBox CompatibilityAcknowledgement{get;}=new()
    {
        Content="I reviewed these values for the currently selected strategy version.",
        Visibility=Visibility.Collapsed
    };
    public string StatusText=>status.Text;
    /// <summary>
    /// Assigned only by Apply; after Cancel it stays null despite the non-null declaration.
    /// </summary>
    public ExecutionParameterSelection Result{get;private set;}=null!;
    public event Action<ExecutionParameterSelection>? Applied;
    public Control ParameterInput(string name)=>inputs[name];
    public string ParameterIssueText(string name)=>fieldFeedback[name].Message.Text;
    public ExecutionParametersWindow(ExecutionWorkspace owner,ExecutionStrategySource source,
        IReadOnlyDictionary<string,string> currentValues,
        string displayName="Custom parameters",
        ExecutionQuantitySetupContext? quantityContext=null)
    {
        var sourceCopy=source with
        {
            ParameterSchema=[.. source.ParameterSchema.Select(x=>x with{})],
            Parameters=new Dictionary<string,string>(source.Parameters,StringComparer.Ordinal)
        };
        this.source=sourceCopy;
        // Without a supplied context the owner captures one from an empty list.
        this.quantityContext=quantityContext??owner.CaptureExecutionQuantityContext([]);
        originSourceKey=source.Key;
        Owner=owner.OwnerWindow;
        Title="Strategy parameters · "+source.LogicalName+" — WelviTorer Studio";
        var work=SystemParameters.WorkArea;
        // Each size is clamped to the work area; for example, a work area 728 high gives Height
        // 728 instead of 760 and MinHeight 430.
        Width=Math.Min(780,work.Width);Height=Math.Min(760,work.Height);
        MinWidth=Math.Min(540,work.Width);MinHeight=Math.Min(430,work.Height);
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this,owner.CurrentTheme);
        IntegrationControls.Identify(this,"ExecutionParametersWindow",null);

        var root=new Grid{Margin=new(22)};
        root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var header=new StackPanel();
        header.Children.Add(Text("Strategy parameters",23));
        header.Children.Add(Text(source.LogicalName+" · "+source.StrategyType,12));
        header.Children.Add(Text("Edit the values below or load a parameter set from this PC. Apply keeps the values for this strategy instance.",12));
        header.Children.Add(Field("Parameter set name",DisplayNameEditor,"ExecutionParameterSetName"));
        var profiles=new WrapPanel{Margin=new(0,0,0,12)};
        IdentifyButton(LoadButton,"ExecutionParameterSetLoad");
        IdentifyButton(SaveButton,"ExecutionParameterSetSave");
        IdentifyButton(DefaultsButton,"ExecutionParameterSetDefaults");
        profiles.Children.Add(LoadButton);profiles.Children.Add(SaveButton);profiles.Children.Add(DefaultsButton);
        header.Children.Add(profiles);
        compatibility.Margin=new(0,0,0,8);compatibility.Visibility=Visibility.Collapsed;
        header.Children.Add(compatibility);
        IntegrationControls.Identify(CompatibilityAcknowledgement,"ExecutionParameterSetCompatibility",null);
        CompatibilityAcknowledgement.Margin=new(0,0,0,12);header.Children.Add(CompatibilityAcknowledgement);
        root.Children.Add(header);

        var fields=new StackPanel();
        fields.Children.Add(Text("Order size and broker rules",15));
        fields.Children.Add(Text(
            "Selected contracts and account caps when this editor opened. Applying changes only this strategy’s parameters.",
            11));
        IntegrationControls.Identify(quantityReview,"ExecutionParameterQuantityReview",null);
        StudioTheme.Bind(quantityReview,TextBlock.ForegroundProperty,"Studio.Muted");
        fields.Children.Add(quantityReview);
        // Starts from defaults for every declared parameter, then overlays the caller's values, so
        // a parameter missing from currentValues keeps its default while an undeclared name stops
        // construction.
        var values=ExecutionParameterSetCodec.Defaults(this.source);
        foreach(var value in currentValues)
        {
            if(!values.ContainsKey(value.Key))
                throw new ArgumentException("The current values contain an undeclared parameter. Choose the strategy again.");
            values[value.Key]=value.Value;
        }
        foreach(var parameter in this.source.ParameterSchema)
        {
            Control input;
            if(parameter.Kind==ParameterKind.Boolean)
            {
                // bool.TryParse accepts "true" or "false" in any letter case; anything else makes
                // the constructor throw.
                if(!bool.TryParse(values[parameter.Name],out var enabled))
                    throw new ArgumentException("The current Boolean parameter is invalid. Choose the strategy again.");
                input=new CheckBox{IsChecked=enabled,Content="Enabled",VerticalAlignment=VerticalAlignment.Center};
            }
            else
            {
                input=new TextBox{Text=values[parameter.Name],MaxLength=4096};
            }
            // For example, group "Risk", no display name, name "StopTicks" and kind Integer give
            // "Risk · StopTicks · Integer"; an empty or null group drops the prefix.
            var title=(string.IsNullOrEmpty(parameter.Group)?"":parameter.Group+" · ")+
                (parameter.DisplayName??parameter.Name)+" · "+parameter.Kind;
            // Choices wrap only text inputs; a Boolean parameter keeps its checkbox even if
            // choices are declared.
            var parameterInput=parameter.Choices is not null&&input is TextBox choiceText
                ? ParameterChoiceEditor.Create(parameter.Choices,choiceText,
                    "ExecutionParameterSetChoice"+parameter.Name)
                : input;
            var group=Field(title,parameterInput,
                "ExecutionParameterSetValue"+parameter.Name);
            // Null bounds and step are left out, so a default of 5 with only a minimum of 1 reads
            // "Default 5 · Min 1".
            var range=Text("Default "+parameter.DefaultValue+
                (parameter.Minimum is null?"":" · Min "+parameter.Minimum)+
                (parameter.Maximum is null?"":" · Max "+parameter.Maximum)+
                (parameter.Step is null?"":" · Step "+parameter.Step),11);
            StudioTheme.Bind(range,TextBlock.ForegroundProperty,"Studio.Muted");group.Children.Add(range);
            var feedback=new ExecutionFieldFeedback(parameterInput,"ExecutionParameterIssue"+parameter.Name);
            group.Children.Add(feedback.Message);fieldFeedback.Add(parameter.Name,feedback);
            inputs.Add(parameter.Name,input);fields.Children.Add(group);
            // Handlers are attached after the initial value is set, so building the field does not
            // report an edit.
            if(input is TextBox text)text.TextChanged+=(_,_)=>Changed();
            if(input is CheckBox toggle){toggle.Checked+=(_,_)=>Changed();toggle.Unchecked+=(_,_)=>Changed();}
        }
        if(inputs.Count==0)fields.Children.Add(Text("This strategy declares no parameters.",12));
        // The first review runs once all inputs exist, so every field's issues are shown before
        // the window appears.
        RefreshQuantityReview();
        var scroll=new ScrollViewer{Content=fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        Grid.SetRow(scroll,1);root.Children.Add(scroll);

        var footer=new StackPanel{Margin=new(0,12,0,0)};
        IntegrationControls.Identify(status,"ExecutionParameterSetStatus",null);
        footer.Children.Add(ErrorPresentation.Wrap(status,"ExecutionParameterSetStatus",null));
        var actions=new WrapPanel{Margin=new(0,10,0,0)};
        IdentifyButton(ApplyButton,"ExecutionParameterSetApply");
        IdentifyButton(CancelButton,"ExecutionParameterSetCancel");
        StudioTheme.Primary(ApplyButton);actions.Children.Add(ApplyButton);actions.Children.Add(CancelButton);
        footer.Children.Add(actions);Grid.SetRow(footer,2);root.Children.Add(footer);
        Content=root;
        // A blank or whitespace-only name falls back to the default label.
        DisplayNameEditor.Text=string.IsNullOrWhiteSpace(displayName)?"Custom parameters":displayName;
        LoadButton.Click+=(_,_)=>Guard(ChooseLoad);
        SaveButton.Click+=(_,_)=>Guard(ChooseSave);
        DefaultsButton.Click+=(_,_)=>Guard(UseDefaults);
        ApplyButton.Click+=(_,_)=>Guard(Apply);
        CancelButton.Click+=(_,_)=>Close();
        // Only the first Loaded event is handled; it scrolls the first input StudioTheme reports
        // as invalid into view, and later Loaded events do nothing.
        var revealedIssue=false;
        Loaded+=(_,_)=>
        {
            if(revealedIssue)return;
            revealedIssue=true;
            inputs.Values.FirstOrDefault(StudioTheme.GetIsInvalid)?.BringIntoView();
        };
        // Unsubscribing on Closed stops the owner from restyling this window after it has closed.
        owner.ThemeChanged+=ThemeChanged;
        Closed+=(_,_)=>owner.ThemeChanged-=ThemeChanged;
    }
    /// <summary>
    /// Errors from the codec propagate to the caller; when reached through the Load button, Guard
    /// shows them. RefreshCompatibility clears any earlier acknowledgement, so a set from another
    /// version must be acknowledged again.
    /// </summary>
    public void LoadFromPath(string path)
    {
        var selection=ExecutionParameterSetCodec.LoadFromPath(path,source);
        SetValues(selection.Values);DisplayNameEditor.Text=selection.DisplayName;
        originSourceKey=selection.OriginSourceKey;RefreshCompatibility();
        status.Text=selection.RequiresCompatibilityReview
            ?"Loaded "+selection.DisplayName+". Review the values and acknowledge the strategy version before applying or saving."
            :"Loaded "+selection.DisplayName+". Apply to use these values.";
    }
    /// <summary>
    /// Once saved, the file belongs to this source, so the origin key is reset and the
    /// compatibility notice hides.
    /// </summary>
    public void SaveToPath(string path)
    {
        RequireCompatibilityReview();
        var selection=ExecutionParameterSetCodec.SaveToPath(path,source,DisplayNameEditor.Text,ReadValues());
        DisplayNameEditor.Text=selection.DisplayName;
        originSourceKey=source.Key;
        RefreshCompatibility();
        status.Text="Saved "+selection.DisplayName+". Apply to use these values in this instance.";
    }
    /// <summary>
    /// The selection keeps the origin key and flags review when it differs from this source;
    /// subscribers to Applied run before Result is set and the window closes.
    /// </summary>
    public void Apply()
    {
        RequireCompatibilityReview();
        var selection=ExecutionParameterSetCodec.Create(source,DisplayNameEditor.Text,ReadValues())
            with{OriginSourceKey=originSourceKey,RequiresCompatibilityReview=originSourceKey!=source.Key};
        Applied?.Invoke(selection);Result=selection;Close();
    }
    private void ChooseLoad()
    {
        var dialog=new Microsoft.Win32.OpenFileDialog
        {
            Title="Load a strategy parameter set",
            Filter="Studio parameter sets (*.qrparams)|*.qrparams",
            DefaultExt=".qrparams",CheckFileExists=true,Multiselect=false
        };
        if(dialog.ShowDialog(this)==true)LoadFromPath(dialog.FileName);
    }
    private void ChooseSave()
    {
        RequireCompatibilityReview();
        // The result is discarded; the call makes invalid values fail before the save dialog
        // opens.
        ExecutionParameterSetCodec.Create(source,DisplayNameEditor.Text,ReadValues());
        // Characters not allowed in file names become underscores, so "Fast/Slow" suggests
        // "Fast/Slow" → "Fast_Slow.qrparams".
        var suggested=string.Concat(DisplayNameEditor.Text.Trim().Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c));
        var dialog=new Microsoft.Win32.SaveFileDialog
        {
            Title="Save a strategy parameter set",Filter="Studio parameter sets (*.qrparams)|*.qrparams",
            DefaultExt=".qrparams",AddExtension=true,FileName=suggested+".qrparams",OverwritePrompt=true
        };
        if(dialog.ShowDialog(this)==true)SaveToPath(dialog.FileName);
    }
    private void UseDefaults()
    {
        SetValues(ExecutionParameterSetCodec.Defaults(source));DisplayNameEditor.Text="Defaults";
        originSourceKey=source.Key;RefreshCompatibility();
        status.Text="Defaults restored in this editor. Apply to use them.";
    }
    /// <summary>
    /// The dictionary must hold every input's name or the indexer throws. A checkbox is checked
    /// only for "true" in any case; every other value unchecks it. The review refreshes once, after
    /// the loop, and only when every value was written.
    /// </summary>
    private void SetValues(IReadOnlyDictionary<string,string> values)
    {
        loading=true;
        try
        {
            foreach(var (name,input) in inputs)
            {
                if(input is TextBox text)text.Text=values[name];
                else((CheckBox)input).IsChecked=string.Equals(values[name],"true",StringComparison.OrdinalIgnoreCase);
                StudioTheme.SetIsInvalid(input,false);
            }
        }finally{loading=false;}RefreshQuantityReview();
    }
    /// <summary>
    /// Booleans are written as lowercase "true" or "false", matching what SetValues reads back.
    /// </summary>
    private Dictionary<string,string> ReadValues()=>inputs.ToDictionary(
        x=>x.Key,
        x=>x.Value is TextBox t?t.Text:(((CheckBox)x.Value).IsChecked==true?"true":"false"),
        StringComparer.Ordinal);
    private void Changed()
    {
        if(loading)return;
        status.Text="Edited values. Apply to keep them, or Cancel to leave the instance unchanged.";
        RefreshQuantityReview();
    }
    private void RefreshQuantityReview()
    {
        // Issues are filtered to parameter targets with this field's name, deduplicated and joined
        // by newlines; a field with no issues gets an empty message.
        var review=ExecutionQuantitySetup.Review(source,ReadValues(),quantityContext);
        quantityReview.Text=review.Text;
        foreach(var feedback in fieldFeedback)
        {
            var name=feedback.Key;
            var messages=review.FieldIssues.Where(x=>x.Target==ExecutionQuantityFieldTarget.Parameter&&x.Name==name)
                .Select(x=>x.Message).Distinct(StringComparer.Ordinal);
            feedback.Value.Set(string.Join("\n",messages),int.MaxValue);
        }
    }
    private void RefreshCompatibility()
    {
        // The acknowledgement is cleared on every call, so a previous tick never carries over to
        // newly loaded values.
        var changed=originSourceKey!=source.Key;
        CompatibilityAcknowledgement.IsChecked=false;
        CompatibilityAcknowledgement.Visibility=changed?Visibility.Visible:Visibility.Collapsed;
        compatibility.Visibility=changed?Visibility.Visible:Visibility.Collapsed;
        compatibility.Text=changed
            ?"This set was saved for a different validated version of this strategy. Its type and parameter schema match. Review the values for the selected version."
            :"";
    }
    /// <summary>
    /// Throws ArgumentException, which Guard shows in the status line; this runs before any file is
    /// written or any selection is built.
    /// </summary>
    private void RequireCompatibilityReview()
    {
        if(originSourceKey!=source.Key&&CompatibilityAcknowledgement.IsChecked!=true)
            throw new ArgumentException("Review the values and acknowledge the different strategy version before applying or saving this set.");
    }
    /// <summary>
    /// Any exception from a button action is shown in the status line instead of escaping the click
    /// handler.
    /// </summary>
    private void Guard(Action action)
    {
        try{action();}
        catch(Exception exception){ErrorPresentation.Show(status,exception,ErrorContext.Execution,"Strategy parameters");}
    }
    private void ThemeChanged(StudioThemeMode theme)=>StudioTheme.Apply(this,theme);
    private static TextBlock Text(string value,double size)=>new()
    {Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,9)};
    /// <summary>
    /// Gives the input its identifier, then stacks the title above it; callers append the range and
    /// feedback lines to the returned panel.
    /// </summary>
    private static StackPanel Field(string title,Control input,string id)
    {
        IntegrationControls.Identify(input,id,null);
        var panel=new StackPanel{Margin=new(0,0,0,12)};panel.Children.Add(Text(title,12));panel.Children.Add(input);return panel;
    }
    private static void IdentifyButton(Button button,string id)
    {IntegrationControls.Identify(button,id,null);button.Margin=new(0,0,8,0);}
}

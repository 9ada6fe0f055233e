/*
 * Handles several main-window actions: saving market rules and optimization parameter sets to
 * files, opening one dataset metadata editor and saving its revisions, turning the mixed-fill form
 * into per-instrument quote-age limits, and building the online activation page. The activation
 * page keeps its busy and failure flags in locals shared by its closures. The trial, activate,
 * deactivate and refresh buttons all run through one Change routine that calls the activation
 * client and then redraws through Apply from client.Status. Loading optimization settings marks
 * the form as changing automatically while rows are restored, then re-syncs candidates and
 * re-captures drafts so later restores see the loaded values.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Research;
using WelviTor.Studio;
using WelviTor.StrategyHost;
using WelviTor.Workspace;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Velopack;
namespace WelviTor.Desktop;
public sealed partial class MainWindow:Window
{
    void SaveMarketRulesFile(WorkflowOperation operation)
    {
        // A null MarketRules means the rules were not enabled on the form, so this throws before
        // any dialog opens.
        var rules=ApplyWorkflowForm(operation).Configuration.MarketRules??throw new ArgumentException("Enable the calendar and accounting rules you want to save first.");
        var dialog=new SaveFileDialog{Title="Save calendar and accounting settings",Filter="WelviTorer policy (*.qrpolicy)|*.qrpolicy",DefaultExt=".qrpolicy",AddExtension=true,FileName="research-policy.qrpolicy"};
        // Nothing is written unless the dialog returns true; cancelling or closing it leaves the
        // disk untouched, and an existing file at the chosen path is overwritten.
        if(dialog.ShowDialog(this)==true)File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(rules,Json));
    }
    public Button EditMetadataButton{get;private set;}
    public DatasetMetadataWindow MetadataWindow{get;private set;}
    /// <summary>
    /// The created button is stored in EditMetadataButton so that UpdateMetadataAction can later
    /// enable or disable it and change its tooltip.
    /// </summary>
    Button CreateMetadataButton()=>EditMetadataButton=AsyncButton("Edit metadata…","EditDatasetMetadata",OpenMetadataEditorAsync);
    void UpdateMetadataAction()
    {
        // Before the button has been created there is nothing to update.
        if(EditMetadataButton is null)return;
        // A dataset is resolved only for exactly one selected id; an id missing from the catalog
        // index yields null, which disables the button.
        var dataset=_selectedDatasetIds.Count==1?_catalogIndex.ById.GetValueOrDefault(_selectedDatasetIds.First()):null;
        // Editing stays off while the session is busy and for bundled sample datasets.
        EditMetadataButton.IsEnabled=!_session.IsBusy&&dataset is not null&&!SamplePack.IsBundledSample(dataset);
        // More than one selected id happens when daily files are combined, so the tooltip explains
        // how to get back to a single partition.
        EditMetadataButton.ToolTip=_selectedDatasetIds.Count>1?"Turn off Combine daily files, then select the source partition to edit.":"Edit metadata for the selected source partition.";
    }
    public async Task<DatasetMetadataWindow> OpenMetadataEditorAsync()
    {
        // An editor that is already open is brought forward and returned, so at most one editor
        // exists at a time.
        if(MetadataWindow is {} current){current.Activate();return current;}
        var selected=SelectedDatasetIds;
        if(selected.Count!=1)throw new InvalidOperationException("Select one imported or downloaded dataset to edit metadata.");
        // Other code can run during this await, including a second call that opens a window, which
        // is why the check is repeated below.
        var edit=await _session.ReadMetadataEditInfoAsync(selected[0],CancellationToken.None);
        if(MetadataWindow is {} openWindow)
        {
            openWindow.Activate();
            return openWindow;
        }
        // If the workspace began closing during the read, no new window is opened.
        if(_dataLifecycleClosed)throw new InvalidOperationException("The workspace window is closing.");
        var window=new DatasetMetadataWindow(this,edit){Owner=this};
        MetadataWindow=window;
        // The property is cleared only if it still refers to this window, so closing an old window
        // cannot clear a newer one.
        window.Closed+=(_,_)=>
        {
            if(ReferenceEquals(MetadataWindow,window))
                MetadataWindow=null;
        };
        window.Show();
        return window;
    }
    internal Task<DatasetMetadataRevisionPreview> PreviewDatasetMetadataAsync(DatasetMetadataEdit edit,CancellationToken token)=>Track(_session.PreviewMetadataRevisionAsync(edit,token));
    internal async Task<(DatasetMetadataRevisionResult Result,bool CatalogRefreshed)> SaveDatasetMetadataRevisionAsync(DatasetMetadataEdit edit,CancellationToken token)
    {
        // The revision is saved first; if the catalog refresh then fails, the error is shown and
        // the result comes back with CatalogRefreshed false, and the save is not undone.
        var result=await Track(_session.ReviseMetadataAsync(edit,token));
        try{await RefreshCatalogAsync();}
        catch(Exception ex)
        {
            ErrorPresentation.Show(_status,ex,ErrorContext.DataCatalog,"Dataset revision was saved; refreshing catalog failed");
            return (result,false);
        }
        // Selection and scrolling are skipped once the workspace is closing.
        if(!_dataLifecycleClosed)
        {
            // If the current search or date filters hide the revised dataset, they are cleared and
            // reapplied so SelectDataset can find its row.
            if(!DataGrid.Items.OfType<CatalogRow>().Any(row=>row.DatasetId==result.Dataset.DatasetId))
            {
                _catalogSearch.Clear();_fromUtc.Clear();_throughUtc.Clear();
                ApplyCatalogFilters(true);
            }
            SelectDataset(result.Dataset.DatasetId);
            // Scrolls only when a row actually became selected.
            if(DataGrid.SelectedItem is {} selected)DataGrid.ScrollIntoView(selected);
        }
        return (result,true);
    }
    /// <summary>
    /// The age field is read as seconds and multiplied to ticks: 2.5 seconds becomes 25,000,000
    /// ticks and is accepted, while 0.00000001 seconds is 0.1 ticks and is rejected, as are zero,
    /// negative values and values beyond long.MaxValue. An instrument gets the limit only when its
    /// ExecutionFeedMode is the default and a quote dataset exists for its symbol; every other
    /// instrument gets null. With the checkbox off, ticks stays null, so the limit is cleared on
    /// all instruments.
    /// </summary>
    ReplayConfig ApplyMixedFillForm(WorkflowOperation operation,ReplayConfig config,DatasetManifest[] datasets)
    {long? ticks=null;if(_mixedQuoteChoices[operation].IsChecked==true){var seconds=WorkflowForms.ParseDecimal(_workflowForms[operation].Fields["MarketQuoteAgeSeconds"].Text)*TimeSpan.TicksPerSecond;if(seconds<=0||seconds!=decimal.Truncate(seconds)||seconds>long.MaxValue)throw new FormatException("Market-order quote age must be positive seconds representable as whole .NET ticks.");ticks=(long)seconds;}var quotes=datasets.Where(static dataset=>dataset.Metadata.Kind==DataKind.Quote).Select(static dataset=>dataset.Metadata.Instrument.Symbol).ToHashSet(StringComparer.Ordinal);return config with{Instruments=config.Instruments.Select(i=>i with{MarketOrderQuoteMaximumAgeTicks=i.ExecutionFeedMode!=default||!quotes.Contains(i.Symbol)?null:ticks}).ToArray()};}
    FrameworkElement BuildOnlineActivationPage()
    {
        // The null-forgiving operator assumes an online activation client exists whenever this
        // page is built.
        OnlineActivationClient client=_activation.Online!;
        // The page refuses to build when owner/development live trading is allowed, and Apply
        // repeats this check on every redraw.
        if(_allowOwnerDevelopmentLive)
            throw new InvalidOperationException("A production activation build cannot include owner/development trading authorization.");
        var page=new StackPanel();
        var status=new StackPanel();
        // These texts are placeholders until the first Apply call replaces them.
        var state=Label("Not activated",24,FontWeights.SemiBold);var expiry=Label("No active trial or licence has been confirmed on this PC.",13,brush: Muted);var message=Label(client.Status.Message,13,brush: Muted);
        IntegrationControls.Identify(state,"OnlineActivationState");IntegrationControls.Identify(expiry,"OnlineActivationExpiry");IntegrationControls.Identify(message,"OnlineActivationStatus");
        status.Children.Add(state);status.Children.Add(expiry);status.Children.Add(message);
        page.Children.Add(Card(status));
        page.Children.Add(Label("Activate this PC",20,FontWeights.SemiBold));
        page.Children.Add(Label("Your licence supports one active PC across Windows and Ubuntu. Copy and keep its key before deactivating this PC to transfer. Contact support if the old PC is lost.",13,brush: Muted));
        page.Children.Add(Label("Start a 14-day trial on first activation. No payment is taken automatically. A confirmed monthly subscription payment renews this same licence. Copy its key below when subscribing on store.example.",13,brush: Muted));
        page.Children.Add(Label("Licence key · masked",12,brush: Muted));
        // The key is entered in a masked PasswordBox that is limited to 64 characters.
        var key=new PasswordBox{MaxLength=64,Width=420,HorizontalAlignment=HorizontalAlignment.Left,PasswordChar='*',Margin=new(0,0,0,12)};IntegrationControls.Input(key,"OnlineActivationKey","Licence key (masked)");page.Children.Add(key);
        var row=new WrapPanel();page.Children.Add(row);
        var actionStatus=Label("",13,brush: Muted);IntegrationControls.Identify(actionStatus,"OnlineActivationActionStatus");page.Children.Add(ErrorPresentation.Wrap(actionStatus,"OnlineActivationActionStatus"));
        // These locals are captured by the handlers below; busy makes Change and the copy handler
        // ignore clicks while an action is running.
        var busy=false;var actionFailed=false;
        var diagnostics=Label("",12,brush: Muted);IntegrationControls.Identify(diagnostics,"OnlineActivationDiagnostics");page.Children.Add(new Expander{Header="Activation diagnostics",Content=diagnostics,Margin=new(0,8,0,8)});
        // Apply reads trial, so Apply must not run before the trial button is assigned below;
        // every call to Apply is made after that point.
        Button trial=null!;
        async Task Reload()
        {
            // Fetches fresh status from the client, then redraws the page from it.
            await client.RefreshAsync();Apply(client.Status);
        }
        // Redraws every label from one snapshot and publishes that snapshot through
        // CurrentActivationStatus for the rest of the window.
        void Apply(ActivationStatus snapshot)
        {
            if(_allowOwnerDevelopmentLive)
                throw new InvalidOperationException("A production activation build cannot include owner/development trading authorization.");
            CurrentActivationStatus=snapshot;
            // A licensed state is labelled as a trial only when EntitlementKind is exactly
            // "trial"; otherwise the online phase picks the label, and a null or unlisted phase
            // shows "Not activated".
            state.Text=snapshot.IsLicensed?snapshot.EntitlementKind=="trial"?"Trial active":"Licence active":snapshot.OnlinePhase switch
            {
                OnlineActivationPhase.Checking=>"Checking activation…",OnlineActivationPhase.Reconnecting=>"Reconnecting activation…",
                OnlineActivationPhase.RecoveryRequired=>"Licence recovery needed",OnlineActivationPhase.StorageUnavailable=>"Activation storage needs attention",
                OnlineActivationPhase.Expired=>"Trial or licence expired",_=>"Not activated"
            };
            // The expiry is shown in UTC, in year-month-day and 24-hour time format.
            expiry.Text=snapshot.LicenseExpiresUtc is not { } expires
                ?"No active trial or licence has been confirmed on this PC."
                :$"{(snapshot.EntitlementKind=="trial"?"Trial":"Licence")}\nValid until {expires.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC";
            message.Text=snapshot.Message;
            // A missing LastCheckUtc gives zero age, and Math.Max keeps a future timestamp from
            // showing a negative age; a check made 90 seconds ago shows "Age: 90 seconds".
            var age=DateTime.UtcNow-(snapshot.LastCheckUtc?.UtcDateTime??DateTime.UtcNow);
            diagnostics.Text=
"Health: "+snapshot.DiagnosticCode+Environment.NewLine
+"Information: "+snapshot.Message+Environment.NewLine
+"State: "+(snapshot.OnlinePhase?.ToString()??snapshot.State.ToString())+Environment.NewLine
+"Cached at: "+(snapshot.LastCheckUtc?.ToString("u")??"never")+Environment.NewLine
+"Age: "+Math.Max(0,age.TotalSeconds).ToString("0")+" seconds";
            // The trial button is enabled only while this PC has no licence and no check is running.
            trial.IsEnabled=!busy&&!snapshot.IsLicensed&&snapshot.OnlinePhase!=OnlineActivationPhase.Checking;
            // The label follows CanStartTrial, and the click handler makes the same choice, so
            // "Restore saved licence" performs a refresh rather than starting a trial.
            trial.Content=snapshot.CanStartTrial?"Start 14-day trial":"Restore saved licence";
        }
        async Task Change(Func<Task<ActivationReply>> work)
        {
            // The busy flag drops clicks while an action is running. On failure the cached status
            // is shown with the error summary as its message, so the page still shows a full
            // state.
            // LastActivationError keeps the outcome for the status bar: null once this PC is
            // licensed, otherwise the server's message or the sanitized failure.
            if(busy)return;busy=true;row.IsEnabled=false;actionFailed=false;actionStatus.Text="Checking activation…";
            // The reply returned by work is not used; the page reads the outcome from
            // client.Status after the call returns.
            try{await work();Apply(client.Status);actionFailed=!client.Status.IsLicensed;LastActivationError=actionFailed?client.Status.Message:null;
                actionStatus.Text=client.Status.IsLicensed?"Activation confirmed for this PC. The expiry is shown above.":client.Status.Message;}
            catch(Exception error){ErrorPresentation.Show(actionStatus,error,ErrorContext.Activation,"Activation action failed");actionFailed=true;LastActivationError=error is ActivationException?ErrorRecovery.Sanitize(error.Message):"Activation could not be confirmed. Your saved key is retained; check your connection and refresh the status.";Apply(client.Status with{Message=ErrorPresentation.Summarize(error,ErrorContext.Activation,"Activation action failed")});}
            // The trial button's state is recomputed after busy clears; the page text stays as set above.
            finally{busy=false;row.IsEnabled=true;trial.IsEnabled=!client.Status.IsLicensed&&client.Status.OnlinePhase!=OnlineActivationPhase.Checking;}
        }
        trial=Button("Start 14-day trial","StartTrial",()=>Change(()=>client.Status.CanStartTrial?client.StartTrialAsync():client.RefreshAsync()),true);row.Children.Add(trial);
        // The key is trimmed before it is sent and cleared only after ActivateAsync returns; if
        // the call throws, the box keeps what was typed.
        row.Children.Add(Button("Activate licence key","ActivateThisPc",()=>Change(async()=>{var reply=await client.ActivateAsync(key.Password.Trim());key.Clear();return reply;})));
        row.Children.Add(Button("Deactivate this PC","DeactivateThisPc",()=>
        {
            // Deactivation waits until no task runs and every execution tab can close.
            if(_session.IsBusy||_executionWorkspaces.Any(w=>!w.CanClose))
            {actionStatus.Text="The licence remains active. Stop active tasks and strategies, then disconnect broker sessions and data feeds before deactivating this PC.";return;}
            // The returned task is discarded because Change catches and shows its own errors.
            _=Change(()=>client.DeactivateAsync());
        }));
        row.Children.Add(Button("Copy licence key","CopyOnlineLicenseKey",()=>
        {
            // Copying is ignored while an action is running.
            if(busy)return;actionFailed=false;actionStatus.Text="";
            try
            {
                // A typed key is preferred, and an empty box falls back to the client's saved key;
                // a false result from TrySetText is turned into an exception so the catch below
                // reports it.
                if(!ExtendedClipboard.TrySetText(key.Password.Length>0?key.Password:client.SavedLicenseKey))throw new InvalidOperationException("Windows could not provide network-aware temporary sharing; copy the key manually.");
                actionStatus.Text="Licence key copied for ten minutes or until first paste.";
            }
            catch(Exception error){ErrorPresentation.Show(actionStatus,error,ErrorContext.Activation,"Activation action failed");actionFailed=true;}}));
        row.Children.Add(Button("Refresh status","RefreshOnlineActivation",()=>Change(()=>client.RefreshAsync())));
        // Background renewal starts as soon as the page is built, whether or not the page is ever
        // shown.
        client.StartRenewing();
        var access=Label("Before activation, you can explore the Windows interface, edit strategies, import or download data and view saved results. Running Backtest, Optimize or Research and starting Paper or Live trading require an active trial or licence. Ubuntu workflow commands also require activation.",13,brush: Muted);access.Margin=new(0,12,0,0);IntegrationControls.Identify(access,"OnlineActivationAccess");page.Children.Add(access);
        // Redrawing once a second keeps the diagnostics age counting up between checks.
        var clock=new DispatcherTimer(DispatcherPriority.DataBind){Interval=TimeSpan.FromSeconds(1)};
        clock.Tick+=(_,_)=>Apply(client.Status);
        // On each window Loaded event the key box is cleared and focused, then the status is
        // refreshed; a failure shows the cached status with the error summary as its message.
        Loaded+=async(_,_)=>
        {
            key.Clear();key.Focus();
            try{await Reload();}
            catch(Exception error){ErrorPresentation.Show(actionStatus,error,ErrorContext.Activation,"Activation action failed");actionFailed=true;Apply(client.Status with{Message=ErrorPresentation.Summarize(error,ErrorContext.Activation,"Activation action failed")});}
        };
        // The timer runs only while the page is loaded, and closing the window also stops it.
        page.Loaded+=(_,_)=>clock.Start();
        page.Unloaded+=(_,_)=>clock.Stop();
        Closed+=(_,_)=>clock.Stop();
        // The first draw uses the cached status so the page has content before the async refresh
        // finishes.
        Apply(client.Status);
        return new ScrollViewer{Content=page,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    }
    public void SaveOptimizationParametersToPath(string path)
    {
        // Saving is refused while a session operation runs.
        if(_session.IsBusy)throw new InvalidOperationException("Wait for the active operation before saving optimization settings.");
        var source=CurrentParameterSource();
        var controls=_workflowForms[WorkflowOperation.Optimize];
        // Fixed values are taken as raw text and search rows as captured drafts, both keyed by
        // parameter name with ordinal comparison.
        var set=OptimizationParameterSetCodec.Create(source,
            controls.Parameters.ToDictionary(static p=>p.Key,static p=>p.Value.Text,StringComparer.Ordinal),
            controls.OptimizationRows.ToDictionary(static p=>p.Key,static p=>p.Value.Capture(),StringComparer.Ordinal));
        OptimizationParameterSetCodec.Save(path,set,source);
        _status.Text="Optimization parameters saved: fixed values, checked parameters, ranges, steps and candidate lists.";
    }
    public void LoadOptimizationParametersFromPath(string path,bool acceptCompatibleSource=false)
    {
        if(_session.IsBusy)throw new InvalidOperationException("Wait for the active operation before loading optimization settings.");
        var source=CurrentParameterSource();
        var loaded=OptimizationParameterSetCodec.Load(path,source);
        // A different SourceKey is rejected unless the caller opts in; the dialog-based loader
        // opts in only after the user answers Yes.
        if(loaded.SourceKey!=source.Key && !acceptCompatibleSource)throw new InvalidOperationException("These optimization settings were saved from different code with the same parameter schema. Review the strategy before applying them.");
        var controls=_workflowForms[WorkflowOperation.Optimize];
        var compact=CompactParameters(WorkflowOperation.Optimize);var edits=WorkflowEditsFor(WorkflowOperation.Optimize);
        // Both flags stay raised while rows are restored and are reset in the finally block even
        // if a row fails, with the previous automatic-change value put back.
        var oldAutomatic=_automaticWorkflowChange;_automaticWorkflowChange=true;compact.UpdatingRows=true;
        try
        {
            SetWorkflowMode(WorkflowOperation.Optimize,true);
            edits.LoadedDatasetSymbols.Clear();
            foreach(var (name,draft) in loaded.Parameters)
            {
                // The indexer throws if the file names a parameter the current strategy has no row
                // for, and the finally block still resets the flags.
                var row=controls.OptimizationRows[name];
                row.FixedEditor.Text=loaded.FixedValues[name];
                // RangeEdited is set on every restored draft, so each loaded range counts as
                // user-edited.
                row.Restore(draft with{RangeEdited=true});
                // The recorded edit keeps the row's kind along with the loaded fixed text.
                edits.Parameters[name]=(row.Definition.Kind,loaded.FixedValues[name]);
                // Load only this file's saved Symbol. Leave wholly unrelated loaded provenance alone.
                if(WorkflowParameterSuggestions.IsSymbolParameter(row.Definition))edits.LoadedDatasetSymbols.Add(name);
            }
            // Ties the recorded edits to the strategy type that is current when the file is
            // loaded.
            edits.ParameterOwner=_session.StrategyType;
        }
        finally{compact.UpdatingRows=false;_automaticWorkflowChange=oldAutomatic;}
        // Candidates are synchronized after the flags are cleared, then the drafts are re-captured
        // from the restored rows.
        foreach(var row in controls.OptimizationRows.Values)SynchronizeOptimizationCandidates(WorkflowOperation.Optimize,controls,row);
        RememberOptimizationDrafts();RefreshOptimizationSelection(WorkflowOperation.Optimize);RefreshWorkflowPresentation();
        _status.Text="Optimization parameters loaded. Choosing one instrument updates the saved Symbol; other values and search ranges stay. Review, then run.";
    }
    void SaveOptimizationParameters()
    {
        var dialog=new SaveFileDialog{Filter="Studio optimization parameters (*.qroptparams)|*.qroptparams",DefaultExt=".qroptparams",AddExtension=true,FileName="optimization-parameters.qroptparams"};
        if(dialog.ShowDialog(this)==true)SaveOptimizationParametersToPath(dialog.FileName);
    }
    void LoadOptimizationParameters()
    {
        var dialog=new OpenFileDialog{Filter="Studio optimization parameters (*.qroptparams)|*.qroptparams",CheckFileExists=true};
        if(dialog.ShowDialog(this)!=true)return;
        var source=CurrentParameterSource();
        // The file is read here only to ask about compatibility;
        // LoadOptimizationParametersFromPath reads it again, and passing true skips its check
        // because the user has already agreed.
        var loaded=OptimizationParameterSetCodec.Load(dialog.FileName,source);
        if(loaded.SourceKey!=source.Key && MessageBox.Show(this,"These optimization settings were saved from different code with the same parameter schema. Apply them to the currently validated strategy?","Review parameter compatibility",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        LoadOptimizationParametersFromPath(dialog.FileName,true);
    }
    CompactParameterForm CompactParameters(WorkflowOperation operation)
    {
        // Only Optimize and Research have compact search forms.
        if(operation is not(WorkflowOperation.Optimize or WorkflowOperation.Research))throw new ArgumentException("Compact search parameters belong to Optimize or Research.",nameof(operation));
        // A form is created on first request and cached, so repeated calls return the same buttons
        // and selection text.
        return _compactParameterForms.TryGetValue(operation,out var form) ? form : _compactParameterForms[operation]=new();
    }
    /// <summary>
    /// These accessors expose the Optimize form's controls through the general per-operation
    /// methods below.
    /// </summary>
    public Button OptimizationSelectAllButton=>WorkflowSelectAllParametersButton(WorkflowOperation.Optimize);
    public Button OptimizationSelectNoneButton=>WorkflowSelectNoneParametersButton(WorkflowOperation.Optimize);
    public TextBlock OptimizationSelectionText=>WorkflowParameterSelectionText(WorkflowOperation.Optimize);
    public OptimizationParameterRow OptimizationParameter(string name)=>WorkflowSearchParameter(WorkflowOperation.Optimize,name);
    public OptimizationParameterRow WorkflowSearchParameter(WorkflowOperation operation,string name)=>_workflowForms[operation].OptimizationRows[name];
    public Button WorkflowSelectAllParametersButton(WorkflowOperation operation)=>CompactParameters(operation).SelectAll;
    public Button WorkflowSelectNoneParametersButton(WorkflowOperation operation)=>CompactParameters(operation).SelectNone;
    public TextBlock WorkflowParameterSelectionText(WorkflowOperation operation)=>CompactParameters(operation).Selection;
    void RememberOptimizationDrafts()
    {
        // Workflow controls are created only after a strategy is compiled. Between those two moments there
        // are no controls to remember, but clearing a previous set here would throw away a valid restore.
        foreach(var operation in new[] { WorkflowOperation.Optimize,WorkflowOperation.Research })
        {
            // Skipping an operation without rows keeps its earlier drafts, so a later restore
            // still has them.
            if(!_workflowForms.TryGetValue(operation,out var controls) || controls.OptimizationRows.Count==0)continue;
            var compact=CompactParameters(operation);
            // Drafts are tagged with the owner of the rows they were captured from.
            compact.Drafts.Clear();compact.DraftOwner=compact.RowsOwner;
            // Add cannot hit a duplicate here because the drafts were just cleared and the row
            // names are dictionary keys.
            foreach(var (name,row) in controls.OptimizationRows)compact.Drafts.Add(name,(row.Definition,row.Capture()));
        }
    }
}

/*
 * Forwards execution members to the currently selected execution workspace and keeps the download,
 * funding and instrument-convention parts of the main window in step with the selected data. One
 * history download window is opened at a time, and its result is revealed in an unfiltered
 * catalog. A single initial-cash value follows a currency default until the user types over it.
 * Per-operation instrument forms resolve instruments from the chosen datasets. Missing tick and
 * step values are estimated in background tasks, cached by dataset content. The pip, increment and
 * time-zone forms are then layered onto a replay configuration.
 */
using System.Text.Json;
using System.IO;
using System.Windows;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Strategies;
using WelviTor.Workspace;
using System.Windows.Controls;
using System.Windows.Automation;
namespace WelviTor.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each forwarding member below reads SelectedExecutionWorkspace at call time, so it always
    /// acts on whichever workspace is selected at that moment.
    /// </summary>
    public string ExecutionBrokerHelpText=>SelectedExecutionWorkspace.ExecutionBrokerHelpText;
    public string ExecutionEvidenceStatusText=>SelectedExecutionWorkspace.ExecutionEvidenceStatusText;
    public bool ExecutionMarketReady=>SelectedExecutionWorkspace.ExecutionMarketReady;
    public TextBox ExecutionRiskField(string name)=>SelectedExecutionWorkspace.ExecutionRiskField(name);
    public void ShowExecutionPage(ExecutionWorkspacePage page)=>SelectedExecutionWorkspace.ShowExecutionPage(page);
    public Task PollExecutionAsync()=>SelectedExecutionWorkspace.PollExecutionAsync();
    public LiveDataFeedWindow OpenLiveDataFeedWindow(LiveFeedProfileStore? store=null)=>SelectedExecutionWorkspace.OpenLiveDataFeedWindow(store);
    public Task ConnectDatabentoLiveFeedAsync(DatabentoLiveSubscription subscription,string credential)=>SelectedExecutionWorkspace.ConnectDatabentoLiveFeedAsync(subscription,credential);
    public Task SelectBrokerLiveFeedAsync()=>SelectedExecutionWorkspace.SelectBrokerLiveFeedAsync();
    public Task DisconnectLiveDataFeedAsync()=>SelectedExecutionWorkspace.DisconnectLiveDataFeedAsync();
    public ExecutionMarketWindow OpenExecutionMarketWindow(bool dom)=>SelectedExecutionWorkspace.OpenExecutionMarketWindow(dom);
    public void LoadExecutionProfile(string scope)=>SelectedExecutionWorkspace.LoadExecutionProfile(scope);
    public void SaveExecutionProfile()=>SelectedExecutionWorkspace.SaveExecutionProfile();
    public void ForgetExecutionProfile()=>SelectedExecutionWorkspace.ForgetExecutionProfile();
    public Button DownloadHistoryDataButton { get; private set; } = null!;
    public HistoryDownloadWindow? HistoryWindow { get; private set; }
    /// <summary>
    /// Must run on the UI thread, since VerifyAccess throws otherwise. An open window is activated
    /// and returned, and the requested kind is ignored. The Closed handler clears HistoryWindow
    /// only if it still points at this window, so closing an older window cannot drop a newer one.
    /// </summary>
    public HistoryDownloadWindow OpenHistoryDownload(HistoryDownloadKind kind=HistoryDownloadKind.FmpDailyPrices){Dispatcher.VerifyAccess();if(HistoryWindow is {} open){open.Activate();return open;}if(_session.IsBusy)throw new InvalidOperationException("Wait for the current Studio operation before opening a download.");var window=new HistoryDownloadWindow(this,kind,_historyProviderKeyStore){Owner=this};HistoryWindow=window;window.Closed+=(_,_)=>{if(ReferenceEquals(HistoryWindow,window))HistoryWindow=null;};window.Show();return window;}
    internal Task<HistoryDownloadResult> DownloadFmpHistoryAsync(FmpHistoryRequest request,string key,CancellationToken token)=>Track(_session.DownloadFmpAsync(request,key,token));
    internal Task<HistoryDownloadResult> DownloadNewsHistoryAsync(NewsHistoryRequest request,string key,CancellationToken token)=>Track(_session.DownloadNewsAsync(request,key,token));
    /// <summary>
    /// Results without a dataset are ignored. The search text, dates and folder are reset inside
    /// the _updating guard, and filters are applied once afterwards. This keeps an earlier search
    /// or date range from hiding the new dataset before SelectDataset runs.
    /// </summary>
    internal async Task ShowDownloadedHistoryAsync(HistoryDownloadResult result){if(result.Dataset is not {} dataset)return;await IncludeImportedDatasetsAsync([dataset]);_updating=true;try{_catalogSearch.Clear();_fromUtc.Clear();_throughUtc.Clear();_folders.SelectedIndex=0;}finally{_updating=false;}ApplyCatalogFilters(true);SelectDataset(dataset.DatasetId);Navigate(StudioPage.Data);_status.Text="Downloaded " + dataset.Metadata.DisplayName + ". Catalog filters cleared to show the new capture.";}

    #region Backtest initial cash

    /// <summary>
    /// Falls back to the shared _initialCash box when no editor is registered for the operation.
    /// </summary>
    public TextBox WorkflowInitialCashEditor(WorkflowOperation operation)=>_workflowInitialCashEditors.GetValueOrDefault(operation, _initialCash);

    /// <summary>
    /// _writingInitialCash keeps the program's own writes from counting as user edits. Any other
    /// text change marks the cash as custom, and a currency change re-applies the default only
    /// while it is still default.
    /// </summary>
    void InitializeInitialFunding()
    {
        _initialCash.TextChanged += (_, _) => { if (!_writingInitialCash) _initialCashIsDefault = false; RefreshFundingNote(); };
        _currency.TextChanged += (_, _) => ApplyInitialFundingDefault();
        ApplyInitialFundingDefault();
    }

    /// <summary>
    /// The default is written with format "0.##" in the invariant culture, so an amount of 10000
    /// becomes "10000". When no amount exists for the currency, the field is emptied. The write
    /// raises TextChanged, which the flag neutralises.
    /// </summary>
    void ApplyInitialFundingDefault()
    {
        if (_initialCashIsDefault)
        {
            _writingInitialCash = true;
            try { _initialCash.Text = InitialFunding.Amount(_currency.Text)?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
            finally { _writingInitialCash = false; }
        }
        RefreshFundingNote();
    }
    /// <summary>
    /// Every registered note gets the same text, so all workflow pages describe the cash the same
    /// way.
    /// </summary>
    void RefreshFundingNote()
    {
        var text = _initialCashIsDefault
            ? InitialFunding.Description(_currency.Text)
            : $"Custom initial cash in {_currency.Text.Trim()}. Shared across Backtest, Optimize and Research; changing currency does not convert this amount.";
        foreach (var note in _fundingNotes) note.Text = text;
        _initialCash.ToolTip = text + "\nReference source: https://www.ecb.europa.eu/stats/policy_and_exchange_rates/euro_reference_exchange_rates/html/index.en.html";
    }
    /// <summary>
    /// Registering the note in _fundingNotes lets later refreshes update this copy along with the
    /// others.
    /// </summary>
    FrameworkElement FundingNote()
    {
        var note = Label("", 11, brush: Muted);
        note.MaxWidth = 580;
        note.Margin = new Thickness(10,5,0,0);
        _fundingNotes.Add(note);
        RefreshFundingNote();
        return note;
    }
    /// <summary>
    /// Returns an already-completed task when no estimate was ever attached for the operation.
    /// </summary>
    public Task WaitForInstrumentEstimatesAsync(WorkflowOperation operation)=>_instrumentEstimateTasks.GetValueOrDefault(operation)??Task.CompletedTask;

    /// <summary>
    /// The local flags are captured by the handlers and ApplyAsync, so each call keeps its own edit
    /// and progress state. A field counts as edited when the instrument declares no value, the
    /// field is not tagged as an estimate, and it already holds text.
    /// </summary>
    void AttachInstrumentEstimates(WorkflowOperation operation,InstrumentConfig instrument,string selection,TextBox tick,TextBox step,TextBlock note,RunInstrumentConvention? saved){
        bool tickEdited=false,stepEdited=false,applying=false,detecting=false;Exception? failure=null;Task<InstrumentObservationEstimate>? task=null;
        tick.Tag=instrument.PriceTickSize is null&&saved?.PriceTickIsEstimate==true?"observed-estimate":null;
        step.Tag=instrument.QuantityStep is null&&saved?.QuantityStepIsEstimate==true?"observed-estimate":null;
        tickEdited=instrument.PriceTickSize is null&&tick.Tag is null&&!string.IsNullOrWhiteSpace(tick.Text);stepEdited=instrument.QuantityStep is null&&step.Tag is null&&!string.IsNullOrWhiteSpace(step.Text);
        tick.TextChanged+=(_,_)=>{if(!applying)tickEdited=true;Render();};step.TextChanged+=(_,_)=>{if(!applying)stepEdited=true;Render();};
        var inputs=InstrumentObservationEstimates.SampleInputs(ResolveFormDatasets(operation),instrument.Symbol);
        // No estimate is started when both fields are filled or the selected datasets give no
        // sample for the symbol.
        if(!string.IsNullOrWhiteSpace(tick.Text)&&!string.IsNullOrWhiteSpace(step.Text)||inputs.Length==0){Render();return;}
        detecting=true;Render();
        // The key is built from the dataset id, price basis and event hash, sorted ordinally. The
        // same data therefore shares one task whatever order it was selected in, and changed
        // events produce a new key.
        var key=string.Join("|",inputs.OrderBy(x=>x.DatasetId,StringComparer.Ordinal).Select(x=>x.DatasetId+":"+x.Metadata.PriceBasis+":"+x.Events.Sha256));
        // Failed or cancelled tasks are evicted so the next attach retries instead of reusing the
        // failure.
        if(_instrumentEstimates.TryGetValue(key,out var existing)&&(existing.IsFaulted||existing.IsCanceled))_instrumentEstimates.Remove(key);
        // At 64 entries, up to 32 completed tasks are removed before adding. Running tasks are
        // never evicted, so the cache can exceed 64. For example, 64 entries with 40 completed
        // leaves 32 plus the new one.
        if(!_instrumentEstimates.TryGetValue(key,out task)){if(_instrumentEstimates.Count>=64)foreach(var stale in _instrumentEstimates.Where(x=>x.Value.IsCompleted).Select(x=>x.Key).Take(32).ToArray())_instrumentEstimates.Remove(stale);_instrumentEstimates[key]=task=Task.Run(()=>ReadInstrumentEstimateAsync(inputs));}
        var completion=ApplyAsync();
        // Chains onto any earlier completion for the operation, so WaitForInstrumentEstimatesAsync
        // waits for every attached estimate.
        _instrumentEstimateTasks[operation]=Task.WhenAll(_instrumentEstimateTasks.GetValueOrDefault(operation)??Task.CompletedTask,completion);

        // applying keeps the estimate's own Text writes from setting the edited flags. Only fields
        // the user has not edited, and whose instrument declares no value, are filled and tagged.
        // Exceptions are stored for Render rather than thrown, and finally always clears the
        // progress state.
        async Task ApplyAsync(){try{var result=await task!;if(!applying){applying=true;if(!tickEdited&&instrument.PriceTickSize is null&&result.PriceTickSize.HasValue){tick.Text=result.PriceTickSize.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);tick.Tag="observed-estimate";}if(!stepEdited&&instrument.QuantityStep is null&&result.QuantityStep.HasValue){step.Text=result.QuantityStep.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);step.Tag="observed-estimate";}applying=false;ApplyDatasetParameterDefaults(operation,false);RefreshWorkflowPresentation();}}catch(Exception ex){failure=ex;}finally{applying=false;detecting=false;Render();}}
        // Shows the progress text first, then a failure. It leaves the note blank when nothing is
        // tagged or when both fields were edited by hand.
        void Render(){if(detecting){note.Text="Estimating from the bounded price-field sample; estimates are editable.";return;} if(failure is not null){note.Text="Estimate unavailable: "+failure.Message;return;} var hasObserved=tick.Tag is string||step.Tag is string; note.Text=hasObserved&&!(tickEdited&&stepEdited)?(tickEdited||stepEdited?"Mixed source: saved/manual value preserved; remaining field is estimated.":"Estimated observed increment; verify the price contract and editable 1 / 1 lot default."):"";}
    }
    /// <summary>
    /// Refreshes first so the lookup sees the current instruments. An unknown symbol throws
    /// KeyNotFoundException.
    /// </summary>
    public TextBox WorkflowPipSizeEditor(WorkflowOperation operation,string symbol){RefreshWorkflowInstrumentPipForms();return _pipEditors[operation][symbol];}

    /// <summary>
    /// The per-operation maps are registered with Add, so building the same operation's form twice
    /// throws. The increment, pip and time-zone parts are stacked in that order.
    /// </summary>
    FrameworkElement BuildInstrumentPipForm(WorkflowOperation operation)
    {
        var section=new StackPanel{};
        _pipPanels.Add(operation,section);_pipEditors.Add(operation,new(StringComparer.Ordinal));_pipMetadata.Add(operation,new(StringComparer.Ordinal));
        section.Children.Add(Label("Choose data to review instrument pip sizes.",11,brush: Muted));
        var forms=new StackPanel();
        forms.Children.Add(BuildInstrumentIncrementForm(operation));
        forms.Children.Add(section);
        forms.Children.Add(BuildInstrumentTimeZoneForm(operation));
        return WorkflowSection("Instrument conventions","Price tick size is required for Symbol.TickSize and price normalization. Missing increments are estimated from a bounded Quote/Trade sample in the background and labelled below. Estimates remain editable; they do not identify exchange price bands or order lots. Dataset metadata and saved/manual values take priority. Settings are remembered for this exact data selection. Pip size is an optional, explicit price distance for pip-based protection. It is independent of price tick size. Leave blank when unspecified; no value is inferred. Declared dataset values are retained. Exchange time zone controls Symbol.TimeZone; it does not change the UTC replay timeline.",forms);
    }
    /// <summary>
    /// Read-only editors show the dataset's declared pip size. Editable ones show the size actually
    /// used, and a null size becomes empty text.
    /// </summary>
    void RememberWorkflowPipSizes(WorkflowOperation operation,IEnumerable<InstrumentConfig> instruments,IEnumerable<string> datasetIds){RememberWorkflowTimeZones(operation,instruments,datasetIds);RememberWorkflowIncrements(operation,instruments,datasetIds);var used=instruments.ToDictionary(item=>item.Symbol,item=>item.PipSize,StringComparer.Ordinal);_savedPipSizes[operation]=used;if(_pipEditors.TryGetValue(operation,out var editors))foreach(var(symbol,editor)in editors)editor.Text=((editor.IsReadOnly?_pipMetadata[operation].GetValueOrDefault(symbol):used.GetValueOrDefault(symbol))?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "";}
    void RefreshWorkflowInstrumentPipForms()
    {
        RefreshWorkflowIncrementForms();RefreshWorkflowTimeZoneForms();
        foreach(var (operation,section)in _pipPanels)
        {
            InstrumentConfig[] instruments;
            // Incompatible selections clear the section and both maps, so a later valid selection
            // always rebuilds.
            try { instruments=WorkflowDatasetSelection.ResolveInstruments(ResolveFormDatasets(operation),FormExecutionModes(operation)); }
            catch(Exception ex)when(ex is InvalidOperationException or ArgumentException or InvalidDataException or JsonException){section.Children.Clear();section.Children.Add(Label("Choose compatible data to review instrument pip sizes.",11,brush: Muted));_pipEditors[operation].Clear();_pipMetadata[operation].Clear();continue;}
            var before=instruments.ToDictionary(item=>item.Symbol,item=>item.PipSize,StringComparer.Ordinal);var previousMetadata=_pipMetadata[operation];
            // The rebuild is skipped when the symbols and declared pip sizes match the last build,
            // which keeps the user's typed text.
            if(before.Count==previousMetadata.Count&&before.All(pair=>previousMetadata.TryGetValue(pair.Key,out var preserved)&&pair.Value==preserved))continue;
            var editors=_pipEditors[operation];var refreshedEditors=new Dictionary<string,TextBox>(StringComparer.Ordinal);section.Children.Clear();
            foreach(var instrument in instruments)
            {
                var saved=instrument.PipSize?.ToString(System.Globalization.CultureInfo.InvariantCulture) ;
                // With no declared size, a remembered value is used for new editors and for
                // editors that were previously read-only. For example, a symbol whose dataset
                // stopped declaring 0.0001 gets its remembered size, while an editable field keeps
                // its current text.
                if(saved is null)
                {
                    if(!editors.TryGetValue(instrument.Symbol,out var existing)||existing.IsReadOnly)
                        saved=_savedPipSizes.GetValueOrDefault(operation)?.GetValueOrDefault(instrument.Symbol)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    else saved=existing.Text;
                }
                var editor=Entry($"{operation}PipSize_{instrument.Symbol}",saved!);
                // Declared dataset values cannot be edited, which matches the tooltip below.
                editor.IsReadOnly=instrument.PipSize!=null;
                editor.ToolTip=instrument.PipSize is null
                    ? "Optional positive invariant decimal, such as 0.0001. Blank means unspecified."
                    : "Explicit dataset pip size; the run must preserve this value.";
                AutomationProperties.SetName(editor,instrument.Symbol+" Pip size, optional");
                refreshedEditors.Add(instrument.Symbol,editor);
                var row=Field(instrument.Symbol+" · Pip size, optional",editor,280);row.Margin=new Thickness(0,0,12,8);
                section.Children.Add(row);
            }
            // The maps are replaced rather than merged, so symbols no longer selected drop out.
            _pipEditors[operation]=refreshedEditors;
            _pipMetadata[operation]=before;
        }
    }
    ReplayConfig ApplyInstrumentPipForm(WorkflowOperation operation,ReplayConfig configuration)
    {
        // Each editor's text is parsed into an override. Increments are applied first, then pip
        // sizes, then time zones.
        RefreshWorkflowInstrumentPipForms();var overrides=_pipEditors[operation].ToDictionary(pair=>pair.Key,pair=>WorkflowForms.ParsePipSize(pair.Value.Text),StringComparer.Ordinal);
        return ApplyInstrumentTimeZoneForm(operation,WorkflowForms.ApplyPipSizes(ApplyInstrumentIncrementForm(operation,configuration),overrides));
    }

    /// <summary>
    /// Created lazily on first use, rooted at the session's workspace root.
    /// </summary>
    RunInstrumentConventions RunConventions=>_runConventions??=new RunInstrumentConventions(_session.Options.WorkspaceRoot);
    string IncrementSelection(WorkflowOperation operation)=>RunInstrumentConventions.SelectionKey(ResolveFormDatasets(operation).Select(x=>x.DatasetId));
    /// <summary>
    /// Refreshes the increment forms, then returns the price or quantity box for the symbol. An
    /// unknown operation or symbol throws on lookup.
    /// </summary>
    public TextBox WorkflowPriceTickEditor(WorkflowOperation operation,string symbol){RefreshWorkflowIncrementForms();return _incrementEditors[operation][symbol].Price;}
    public TextBox WorkflowQuantityStepEditor(WorkflowOperation operation,string symbol){RefreshWorkflowIncrementForms();return _incrementEditors[operation][symbol].Quantity;}

    /// <summary>
    /// Registers an empty panel and an editor map for the operation. Add throws on a second call
    /// for the same operation.
    /// </summary>
    FrameworkElement BuildInstrumentIncrementForm(WorkflowOperation operation)
    {
        var section=new StackPanel();
        _incrementPanels.Add(operation,section);_incrementEditors.Add(operation,new(StringComparer.Ordinal));
        return section;
    }
    #endregion
}

/*
 * Shows, saves and reuses the parameters of a verified run. BeginResultRead clears the result view
 * before ReadSelectedResultAsync loads a run through the result cache. LoadOutcomePreviewAsync
 * builds a bounded outcome preview under the same read gate. Both readers drop work that a newer
 * version counter has superseded. Parameter sets are saved and loaded through
 * ExecutionParameterSetCodec, and ApplyParameterChoice writes them into a workflow form while
 * _automaticWorkflowChange is raised. UseDisplayedParametersInBacktestAsync rebuilds the Backtest
 * form from a chosen trial, switching the editor source if needed, and EvaluateAllCombinations
 * sizes a Grid search capped at 10,000 evaluations.
 */
using Microsoft.Win32;
using WelviTor.Activation;
using WelviTor.Charting;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;
using WelviTor.Workspace;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    public ResultsEquityCanvas ResultsEquityChart{get;}
    public DataGrid ResultParametersGrid{get;}
    public GridSplitter ResultsDivider{get;}
    /// <summary>
    /// Blanks every view of the previous result: summary, metrics, parameters, positions, orders,
    /// trials, folds, trade history, logs and equity chart. This keeps values from the last run off
    /// screen while the next one is read.
    /// </summary>
    private void BeginResultRead()
    {
        _shownDisplay=null; _shownVerifiedRun=null; _shownRunSummary=null; LastOutcome=null; ResetTrialReview();
        _outcomeJson.Clear(); _metrics.Children.Clear();
        _resultHeading.Text="Opening selected result…"; _resultNote.Text="";
        ResultParametersGrid.ItemsSource=null; _resultParameterNote.Text="";
        PositionsGrid.ItemsSource=OrdersGrid.ItemsSource=null;
        // _bindingTrials is true only while both trial grids are unbound, and the finally resets
        // it even if unbinding throws.
        _bindingTrials=true; try{_trialGrid.ItemsSource=null;_foldGrid.ItemsSource=null;}finally{_bindingTrials=false;}
        SetTradeHistory(null);
        SetResultsLogs(null);
        ResultsEquityChart.SetUnavailable("Opening selected result…");
    }

    /// <summary>
    /// Waits on the gate shared with the preview loader, so cache reads and preview builds never
    /// overlap.
    /// </summary>
    private async Task<VerifiedRun?> ReadSelectedResultAsync(string runId,int version)
    {
        await _resultReadGate.WaitAsync();
        try
        {
            // Returns null without reading if the window closed or a newer selection changed
            // _outcomeReadVersion while this call waited for the gate.
            if(_ownerWindowClosed||version!=_outcomeReadVersion)return null;
            EnsureResultCache();
            // The cache read runs on the thread pool so the window stays responsive while a large
            // run is read.
            return await Task.Run(()=>_resultCache!.ReadForDisplay(runId));
        }
        finally{_resultReadGate.Release();}
    }

    /// <summary>
    /// Does nothing unless the technical section is expanded and a verified run is shown.
    /// </summary>
    private async Task LoadOutcomePreviewAsync()
    {
        if(_resultTechnical?.IsExpanded!=true||_shownVerifiedRun is not {} saved)return;
        // The captured version is compared again after each await, so a preview from an earlier
        // selection is never written over a newer one.
        var version=_outcomeDisplayVersion;
        _outcomeJson.Text="Preparing a bounded preview…";
        try
        {
            // When trades were deferred, the shown run lacks the full outcome, so the outcome is
            // re-read from the session by run id.
            var deferred=_shownDisplay?.DeferredTrades==true;
            await _resultReadGate.WaitAsync();
            string preview;
            try
            {
                if(_ownerWindowClosed||version!=_outcomeDisplayVersion)return;
                preview=await Task.Run(()=>BoundedOutcomePreview.Create(deferred
                    ?_session.ReadVerifiedRun(saved.Receipt.RunId).Outcome
                    :saved.Outcome));
            }
            finally{_resultReadGate.Release();}
            // Writes only if the same run instance is still shown and the section is still open.
            if(!_ownerWindowClosed&&version==_outcomeDisplayVersion
                &&ReferenceEquals(saved,_shownVerifiedRun)&&_resultTechnical.IsExpanded)
                _outcomeJson.Text=preview;
        }
        catch(Exception ex)
        {
            // The exception message is sanitized before display.
            if(!_ownerWindowClosed&&version==_outcomeDisplayVersion&&_resultTechnical.IsExpanded)
                _outcomeJson.Text="Preview unavailable: "+ErrorRecovery.Sanitize(ex.Message);
        }
    }

    /// <summary>
    /// Re-reads the run from the session by id rather than using the shown instance, and throws if
    /// no verified result is shown.
    /// </summary>
    private (VerifiedRun Saved,TrialDisplay? Selected) ReadDisplayedParameters()
    {
        var runId=_shownVerifiedRun?.Outcome.RunId??throw new InvalidOperationException("Select a verified result first.");
        var saved=_session.ReadVerifiedRun(runId);
        var inspected=_inspectedTrial;
        // Single throws if no trial, or more than one, matches the inspected phase and candidate
        // id.
        var selected=inspected is null?null:TrialRows(saved).Single(t=>t.Phase==inspected.Phase&&t.Candidate.CandidateId==inspected.Candidate.CandidateId);
        return (saved,selected);
    }
    public void SaveDisplayedParametersToPath(string path)
    {
        var (saved,selected)=ReadDisplayedParameters();
        var summary=ResultsRunSummary.FromVerified(saved).StrategyName;
        // The strategy name becomes the set's display name, cut to 120 characters: a 150-character
        // name keeps its first 120. When no trial is selected, Values receives a null trial.
        ExecutionParameterSetCodec.SaveToPath(path,SavedResultParameters.Source(saved),summary.Length>120?summary[..120]:summary,
            SavedResultParameters.Values(saved,selected?.Trial));
    }
    private void SaveDisplayedParameters()
    {
        var dialog=new SaveFileDialog{Filter="Studio parameters (*.qrparams)|*.qrparams",
            DefaultExt=".qrparams",FileName="strategy-parameters.qrparams",AddExtension=true};
        // Cancelling the dialog returns without saving.
        if(dialog.ShowDialog(this)!=true)return;
        SaveDisplayedParametersToPath(dialog.FileName);
        _status.Text="Parameters saved. Use Load parameters in Backtest, Optimize or Research to apply this set.";
    }
    private ExecutionStrategySource CurrentParameterSource()
    {
        var artifact=CurrentEditorArtifact()??throw new InvalidOperationException("Validate the current strategy before loading parameters.");
        // The source id hashes the artifact's source SHA-256, a newline and the strategy type. The
        // same code under another type name therefore yields a different id. The schema falls back
        // to an empty array when none is set.
        return new ExecutionStrategySource(Protocol.HashBytes(System.Text.Encoding.UTF8.GetBytes(artifact.SourceSha256+"\n"+_session.StrategyType)),
            _session.SourceText,_session.LogicalName,_session.StrategyType,artifact,new Dictionary<string,string>())
        {ParameterSchema=_workflowSchema??Array.Empty<StrategyParameter>()};
    }
    /// <summary>
    /// A set saved from different code with the same schema is applied only if
    /// acceptCompatibleSource is true; otherwise this throws before touching the form.
    /// </summary>
    public void LoadWorkflowParametersFromPath(WorkflowOperation operation,string path,bool acceptCompatibleSource=false)
    {
        if(_session.IsBusy)throw new InvalidOperationException("Wait for the active operation before loading parameters.");
        var selection=ExecutionParameterSetCodec.LoadFromPath(path,CurrentParameterSource());
        if(selection.RequiresCompatibilityReview&&!acceptCompatibleSource)
            throw new InvalidOperationException("This parameter set was saved from different code with the same parameter schema. Review the strategy before applying it.");
        ApplyParameterChoice(operation,selection.Values);
        _status.Text=$"{operation}: loaded {selection.DisplayName}. Review settings, then run.";
    }
    private void LoadWorkflowParameters(WorkflowOperation operation)
    {
        var dialog=new OpenFileDialog{Filter="Studio parameters (*.qrparams)|*.qrparams",CheckFileExists=true};
        if(dialog.ShowDialog(this)!=true)return;
        var selection=ExecutionParameterSetCodec.LoadFromPath(dialog.FileName,CurrentParameterSource());
        // The file is loaded once to read the compatibility flag, then loaded again by
        // LoadWorkflowParametersFromPath with acceptance set. No is the dialog's default button.
        if(!selection.RequiresCompatibilityReview||MessageBox.Show(this,"These values were saved from different code with the same parameter schema. Apply them to the currently validated strategy?","Review parameter compatibility",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes)
            LoadWorkflowParametersFromPath(operation,dialog.FileName,true);
    }
    private void ApplyParameterChoice(WorkflowOperation operation,IReadOnlyDictionary<string,string> values)
    {
        // Validation runs before any control changes, so a rejected set leaves the form as it was.
        ExecutionParameterSetCodec.ValidateValues(CurrentParameterSource(),values);
        var context=_workflowForms[operation];
        var edits=WorkflowEditsFor(operation);
        _automaticWorkflowChange=true;
        try
        {
            SetWorkflowMode(operation,true);
            edits.LoadedDatasetSymbols.Clear();
            // Each schema parameter gets the loaded value as a fixed setting. Its optimize box is
            // unchecked and its candidate lists are cleared, so nothing from an earlier search
            // range survives.
            foreach(var p in _workflowSchema!)
            {
                context.Parameters[p.Name].Text=values[p.Name];
                edits.Parameters[p.Name]=(p.Kind,values[p.Name]);
                if(context.OptimizationRows.TryGetValue(p.Name,out var row))row.OptimizeChoice.IsChecked=false;
                if(context.Candidates.TryGetValue(p.Name,out var candidate))candidate.Text="";
                context.StructuredCandidates.Remove(p.Name);
                edits.Candidates.Remove(p.Name);
            }
            edits.ParameterOwner=_session.StrategyType;
        }finally{_automaticWorkflowChange=false;}
        // Only Optimize and Research have an optimization selection to refresh.
        if(operation!=WorkflowOperation.Backtest)RefreshOptimizationSelection(operation);
        RefreshWorkflowPresentation();
    }

    public async Task UseDisplayedParametersInBacktestAsync()
    {
        if(_session.IsBusy)throw new InvalidOperationException("Wait for the active operation before preparing Backtest.");
        var (saved,selected)=ReadDisplayedParameters();
        if(selected is null)throw new InvalidOperationException("Select a candidate in Search trials first.");
        // A research result whose selected trial has no window cannot supply dates, so the user
        // must set them.
        if(saved.Outcome.Research is not null&&selected.Window is null)
            throw new InvalidOperationException("This older research result has no saved phase window. Set the Backtest dates explicitly before reusing its parameters.");
        var request=SavedResultParameters.Backtest(saved,selected.Trial,selected.Window);
        ValidateDataChoice(request.DatasetIds);

        await SourceEditor.FlushAsync();
        // If the editor holds different code or a different type than the run used, a matching
        // prepared strategy is looked up, and the values are validated against it before the user
        // is asked to replace the editor.
        if(CurrentEditorArtifact()?.SourceSha256!=saved.Request.Artifact.SourceSha256||
            _session.StrategyType!=saved.Request.StrategyType)
        {
            var source=_session.GetExecutionStrategies().FirstOrDefault(x=>
                x.Artifact.SourceSha256==saved.Request.Artifact.SourceSha256&&
                x.StrategyType==saved.Request.StrategyType)
                ?? throw new InvalidOperationException("Open and validate the strategy version used by this result before reusing its parameters. The current editor was preserved.");
            ExecutionParameterSetCodec.ValidateValues(source,request.Parameters);
            if(!await ConfirmReplaceEditorAsync())return;
            // Checked again because an operation may have started while the confirmation was
            // awaited.
            if(_session.IsBusy)throw new InvalidOperationException("Wait for the active operation before changing Backtest.");
            SetEditorSource(source.SourceText,source.LogicalName,source.StrategyType);
            var adopted=_session.TryAdoptPreparedStrategy(source.SourceText,source.LogicalName,source.StrategyType)
                ?? throw new InvalidOperationException("This source needs validation in the current Studio build. Validate C# before using the saved parameters.");
            SetDeclaredParameterSchema(adopted.ParameterSchema);
            SetWorkflowParameterSchema(adopted.ParameterSchema);
            // Records the new editor text and type as the saved state, so the replaced source is
            // not treated as unsaved edits.
            _savedEditorSource=SourceEditor.Text;_savedEditorType=StrategyTypeEditor.Text;
        }
        // Validated again against whichever source is now current, covering the case where no
        // switch happened.
        ExecutionParameterSetCodec.ValidateValues(CurrentParameterSource(),request.Parameters);
        _automaticWorkflowChange=true;
        try
        {
            SetWorkflowMode(WorkflowOperation.Backtest,true);
            ApplyWorkflowDatasetChoice(WorkflowOperation.Backtest,
                request.Configuration.Instruments.ToDictionary(x=>x.Symbol,x=>x.ExecutionFeedMode,StringComparer.Ordinal),
                request.DatasetIds);
            LoadWorkflowRequest(WorkflowOperation.Backtest,request);
            _currencyUsesPreferenceDefault=false;_currency.Text=request.Configuration.Currency;
            _initialCashIsDefault=false;_initialCash.Text=request.Configuration.InitialCash.ToString(CultureInfo.InvariantCulture);
            RefreshFundingNote();
            _commission.Text=request.Configuration.CommissionPerFill.ToString(CultureInfo.InvariantCulture);
            _liquidity.SelectedItem=request.Configuration.LiquidityModel;
            var edits=WorkflowEditsFor(WorkflowOperation.Backtest);
            // The request's dates are added to the recorded field edits for the Backtest form.
            edits.Fields.Add(nameof(WorkflowFormControls.WindowStart));
            edits.Fields.Add(nameof(WorkflowFormControls.WindowEnd));
        }finally{_automaticWorkflowChange=false;}
        // Runs after the finally has cleared the flag; ApplyParameterChoice raises and clears it
        // on its own.
        ApplyParameterChoice(WorkflowOperation.Backtest,request.Parameters);
        ApplyWorkflowForm(WorkflowOperation.Backtest);
        Navigate(StudioPage.Backtest);
        _status.Text=$"Backtest prepared from {selected.Phase} · {selected.Candidate.CandidateId}. Review parameters, dates and account settings, then run.";
    }

    /// <summary>
    /// Backtest is rejected because only Optimize and Research search.
    /// </summary>
    public void EvaluateAllCombinations(WorkflowOperation operation)
    {
        if(_session.IsBusy)throw new InvalidOperationException("Wait for the active operation before changing search settings.");
        if(operation==WorkflowOperation.Backtest)throw new ArgumentException("Choose Optimize or Research.");
        var schema=_workflowSchema??throw new InvalidOperationException("Validate the strategy first.");
        var context=_workflowForms[operation];
        // Parameters with at least one candidate value become search domains; every other
        // parameter is pinned to its current form text.
        var domains=schema.Select(p=>new ParameterDomain(p.Name,ReadCandidateValues(context,p.Name))).Where(d=>d.Values.Length>0).ToArray();
        var pins=schema.Where(p=>domains.All(d=>d.Name!=p.Name)).ToDictionary(p=>p.Name,p=>context.Parameters[p.Name].Text);
        var count=new ParameterSpace(schema,pins,domains).Count;
        // The combination count comes from ParameterSpace. Above 10,000 nothing in the form
        // changes.
        if(count>10_000)throw new ArgumentException("Full Grid search supports up to 10,000 evaluations per search. Narrow the ranges or use Genetic to sample this larger space.");
        // Setting the evaluation limit to the exact count lets the Grid search visit every
        // combination.
        context.Fields[nameof(WorkflowFormControls.MaximumEvaluations)].Text=count.ToString(CultureInfo.InvariantCulture);
        _searchMethods[operation].SelectedItem=SearchMethod.Grid;
        RefreshOptimizationSelection(operation);
        RefreshWorkflowPresentation();
        // Research repeats the grid for each training fold, so the count is reported per fold.
        var multiplier=operation==WorkflowOperation.Research?" per training fold":"";
        _status.Text=
            $"Grid search prepared for {count:N0} combinations{multiplier}. Review settings, then run.";
    }
}

/*
 * Builds the run page for Backtest, Optimize and Research, and turns either its form or its JSON
 * request editor into a StudioRunRequest. BuildRunPage creates the controls and stores them in
 * dictionaries keyed by operation. ApplyWorkflowForm, LoadWorkflowRequest and the candidate
 * helpers later look those controls up by the same key. RunConfiguredAsync flushes the source
 * editor and requires a current artifact; in form mode it rebuilds the request from the form, then
 * hands off to RunCurrentAsync. Both apply methods write their request back into the JSON editor,
 * and LoadWorkflowRequest goes the other way, filling the form from a request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;
using Window = System.Windows.Window;

namespace WelviTor.Desktop;

public sealed partial class MainWindow : Window
{
    public OptimizationProgressWindow? OptimizationWindow{get;private set;}

    /// <summary>
    /// Works only after BuildRunPage has registered an editor for this operation.
    /// </summary>
    public TextBox RequestEditor(WorkflowOperation operation)=> _requestEditors[operation];

    FrameworkElement BuildRunPage(WorkflowOperation operation)
    {
        // Seven rows: intro, strategy summary, account fields, data controls, data summary, date
        // range, then the star-sized form that takes the remaining height.
        var grid=Rows(GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star));
        // Every operation other than Backtest and Optimize falls to the default arm and gets the
        // Research wording.
        var intro=Label(operation switch
        {
            WorkflowOperation.Backtest => "Choose your inputs, review the account, then configure a reproducible replay.",
            WorkflowOperation.Optimize => "Compare parameter candidates with the same data, account, and search limits.",
            _ => "Define chronological training, validation, and out-of-sample windows."
        },13,brush: Muted);
        intro.Margin=new(0,0,0,10);
        At(grid,intro,0);
        At(grid,BuildWorkflowStrategySummary(operation),1);
        var financial=new WrapPanel{Margin=new(0,0,0,6)};
        // Only Backtest owns the currency, commission and liquidity editors; the other pages reuse
        // those same values through ApplyWorkflowForm.
        if(operation==WorkflowOperation.Backtest)
        {
            financial.Children.Add(Field("Account currency",_currency,145));
            financial.Children.Add(Field("Initial cash",_initialCash,170));
            financial.Children.Add(Field("Commission / fill",_commission,170));
            // Liquidity choices are filled from the enum, and EventVolume is the starting
            // selection.
            _liquidity.ItemsSource=Enum.GetValues<LiquidityModel>();
            _liquidity.SelectedItem=LiquidityModel.EventVolume;
            AutomationProperties.SetAutomationId(_liquidity,"LiquidityModel");
            financial.Children.Add(Field("Liquidity",_liquidity,180));
        }
        else
        {
            // Each non-Backtest page gets its own combo, starting on Genetic. It is stored in
            // _searchMethods so ApplyWorkflowForm can read the chosen method. Backtest has no
            // entry there, which is why it gets fixed options.
            var method=new ComboBox{ItemsSource=Enum.GetValues<SearchMethod>(),SelectedItem=SearchMethod.Genetic};
            AutomationProperties.SetAutomationId(method,operation.ToString()+"SearchMethod");
            _searchMethods[operation]=method;
            financial.Children.Add(Field("Search method",method,180));
            var seedInitialCash=Entry(operation.ToString()+"InitialCash",_initialCash.Text);
            // A two-way binding updated on every keystroke keeps this page's cash box and the
            // shared _initialCash in step. ApplyWorkflowForm reads _initialCash, so it sees edits
            // made on any page.
            seedInitialCash.SetBinding(TextBox.TextProperty,new System.Windows.Data.Binding("Text")
            {
                Source=_initialCash,
                Mode=System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            });
            _workflowInitialCashEditors[operation]=seedInitialCash;
            financial.Children.Add(Field("Initial cash",seedInitialCash,170));
            var accountNote=Label("Account currency and commission are set in Backtest.",11,brush: Muted);
            accountNote.Margin=new(10,5,0,0);
            financial.Children.Add(accountNote);
        }
        financial.Children.Add(FundingNote());
        At(grid,financial,2);
        var controls=new DockPanel{LastChildFill=true,Margin=new(0,0,0,14)};
        // The button goes through RunFormConfiguredAsync, which forces form mode before running.
        var run=AsyncButton(operation switch
        {
            WorkflowOperation.Backtest => "Run backtest",
            WorkflowOperation.Optimize => "Run optimization",
            _ => "Run research"
        },operation+"Run",()=>RunFormConfiguredAsync(operation));
        _workflowRunButtons.Add(operation,run);
        ToolTipService.SetShowOnDisabled(run,true);
        run.ToolTip="Requires current validated code and chosen execution data. Review parameters and settings before running.";
        run.Margin=new(12,0,0,0);
        DockPanel.SetDock(run,Dock.Right);
        // Only the Research page places the run button in the controls row; every page passes it
        // to WithWorkflowSummary at the end.
        if(operation==WorkflowOperation.Research)controls.Children.Add(run);
        var dataButtons=new WrapPanel();
        dataButtons.Children.Add(Button("Choose data",operation+"ChooseData",
            ()=>RunUi(()=>ShowWorkflowDatasetChooser(operation))));
        dataButtons.Children.Add(Button("Clear data",operation+"ClearData",
            ()=>RunUi(()=>ClearWorkflowData(operation))));
        controls.Children.Add(dataButtons);
        At(grid,controls,3);
        At(grid,BuildWorkflowDataSummary(operation),4);
        // The request editor starts with an empty JSON object until a form apply or a loaded
        // request replaces its text.
        var request=CodeBox(operation+"Request",true);
        request.Text="{}";
        _requestEditors[operation]=request;
        var form=BuildWorkflowForm(operation,request);
        At(grid,BuildWorkflowDateRange(operation),5);
        At(grid,form,6);
        // Attached last, once the form, the data summary and the date range controls all exist.
        AttachWorkflowPlanningEvents(operation);
        return WithWorkflowSummary(operation,grid,run);
    }

    // Converts the reviewed workflow form into its ordinary JSON request.
    public StudioRunRequest ApplyWorkflowForm(WorkflowOperation operation)
    {
        // Field validation comes first, so later parsing mostly meets text that has already been
        // checked.
        ValidateWorkflowFields(operation);
        var state=_workflowForms[operation];
        // NumberStyles.None rejects signs, inner spaces and separators after trimming; a zero also
        // fails. For example "12" gives 12, while "0" or "-3" throws a FormatException naming the
        // key.
        int PositiveInteger(string key)=>int.TryParse(state.Fields[key].Text.Trim(),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var value)&&value>0
            ?value:throw new FormatException(key+": enter a positive whole number.");
        // Every range end below passes end=true, and the display time zone preference is used.
        DateTimeOffset Utc(string text,bool end=false)=>ResearchDateInput.Parse(text,Preferences.DisplayTimeZoneId,end);
        var artifact=CurrentEditorArtifact();
        // The schema must come from the same artifact and strategy type as the editor now holds;
        // otherwise it could describe parameters from an earlier validation.
        if(_workflowSchema==null||artifact==null||
           artifact!=_workflowSchemaArtifact||
           _session.StrategyType!=_workflowSchemaType)
            throw new InvalidOperationException("Validate the current strategy before applying form settings.");
        // Pending cell edits and then row edits in the folds grid are committed, so FoldRows holds
        // what was typed before it is read.
        state.Folds.CommitEdit(DataGridEditingUnit.Cell,true);
        state.Folds.CommitEdit(DataGridEditingUnit.Row,true);
        // The compiled schema decides both constructor parameters and optimizer axes.
        var parameters=new Dictionary<string,string>(StringComparer.Ordinal);
        var domains=new List<ParameterDomain>();
        foreach(var parameter in _workflowSchema)
        {
            // A parameter with no candidate values becomes a fixed constructor value taken from
            // its parameter box. A parameter with any candidates becomes an optimizer domain
            // instead, on any operation.
            var candidates=ReadCandidateValues(state,parameter.Name);
            if(candidates.Length==0)parameters.Add(parameter.Name,state.Parameters[parameter.Name].Text);
            else domains.Add(new(parameter.Name,candidates));
        }
        // Backtest uses fixed Grid options. Other operations read the selected method and the form
        // fields, and a bad Seed surfaces as the ulong parse exception rather than a message
        // naming the key.
        var options=operation==WorkflowOperation.Backtest?
            new SearchOptions(SearchMethod.Grid,1000,2,-1,-1,false,1,8,4,20):
            new SearchOptions((SearchMethod)_searchMethods[operation].SelectedItem,
                PositiveInteger("MaximumEvaluations"),
                SearchConcurrency.Resolve(state.Fields["MaximumConcurrency"].Text),
                -1,-1,state.ContinueOnFailure.IsChecked==true,
                ulong.Parse(state.Fields["Seed"].Text.Trim(),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture),
                PositiveInteger("PopulationSize"),
                PositiveInteger("Generations"),
                PositiveInteger("MutationPercent"));
        var window=ReadWorkflowDateRange(operation);
        // Research runs use fold plans and no single window; Backtest and Optimize use the date
        // range and no folds.
        var backtestWindow=operation==WorkflowOperation.Research?null:window;
        // Each fold row is converted into train, validation and out-of-sample ranges, and only the
        // ends are parsed as range ends.
        var folds=operation==WorkflowOperation.Research?[.. state.FoldRows.Select(r=>new FoldPlan(ResearchDateInput.FoldId(r.Id),new(Utc(r.TrainStart),Utc(r.TrainEnd,true)),
            new(Utc(r.ValidationStart),Utc(r.ValidationEnd,true)),new(Utc(r.OutOfSampleStart),Utc(r.OutOfSampleEnd,true))))]:Array.Empty<FoldPlan>();
        // The validation shortlist is read from the form only for Research; other operations pass
        // 2.
        var settings=new WorkflowFormSettings(
            operation,_currency.Text.Trim(),WorkflowForms.ParseDecimal(_initialCash.Text),
            WorkflowForms.ParseDecimal(_commission.Text),
            (LiquidityModel)_liquidity.SelectedItem,parameters,[.. domains],options,folds,
            backtestWindow,
            operation==WorkflowOperation.Research?PositiveInteger("ValidationShortlist"):2,
            -1,ParseFormFxAge(operation));
        var datasets=ResolveFormDatasets(operation);
        // The request is built first, then refined in order: market rules, instrument pip sizes
        // with the capture and quote flags, then mixed fills from the resolved datasets. Trade
        // history capture is always on.
        var request=ApplyMarketRulesForm(operation, WorkflowForms.Build(settings,datasets,_workflowSchema,artifact,
            _session.StrategyType,WorkflowExecutionModes(operation)));
        request=request with{Configuration=ApplyInstrumentPipForm(operation,request.Configuration) with{
            CaptureEquityTrace=_equityCaptureChoices[operation].IsChecked==true,CaptureTradeHistory=true,
            CurrentQuoteMarketOrders=_currentQuoteChoices[operation].IsChecked==true}};
        request=request with{Configuration=ApplyMixedFillForm(operation,request.Configuration,datasets)};
        // The applied request is written back into the JSON editor, so the editor shows exactly
        // what will run.
        WriteWorkflowJson(operation,request);
        SetWorkflowMode(operation,true);
        _status.Text="Settings reviewed. The selected data, parameters and equity/drawdown option are ready to run.";
        return request;
    }

    public StudioRunRequest ApplyWorkflowJson(WorkflowOperation operation)
    {
        // A JSON literal null deserializes to null and is reported as InvalidDataException.
        var request=JsonSerializer.Deserialize<StudioRunRequest>(RequestEditor(operation).Text,Json)
            ?? throw new InvalidDataException("Choose a valid saved run request.");
        // Checks the session's validated artifact here, unlike the form path, which compares
        // against CurrentEditorArtifact.
        var artifact=_session.ValidatedArtifact
            ?? throw new InvalidOperationException("Validate the current strategy first.");
        // The page's operation and the validated artifact go into the workspace request; the
        // snapshot's fields, not the raw JSON values, become the returned request.
        var checkedRequest=WorkspaceProtocol.Snapshot(new WorkspaceRequest(operation,artifact,_session.StrategyType,
            request.Parameters,request.DatasetIds,request.Configuration,request.Domains,request.Options,
            request.Folds,request.Window,request.ValidationShortlist,request.TimeoutMilliseconds));
        var snapshot=new StudioRunRequest(checkedRequest.Operation,checkedRequest.DatasetIds,
            checkedRequest.Configuration,checkedRequest.Parameters,checkedRequest.Domains,checkedRequest.Options,
            checkedRequest.Folds,checkedRequest.Window,checkedRequest.ValidationShortlist,
            checkedRequest.TimeoutMilliseconds);
        WriteWorkflowJson(operation,snapshot);
        // Leaves form mode, so a later RunConfiguredAsync runs the JSON without rebuilding it from
        // the form.
        SetWorkflowMode(operation,false);
        _status.Text="Saved run request validated.";
        return snapshot;
    }

    async Task<WorkspaceOutcome> RunFormConfiguredAsync(WorkflowOperation operation)
    {
        SetWorkflowMode(operation,true);
        return await RunConfiguredAsync(operation);
    }

    public async Task<WorkspaceOutcome> RunConfiguredAsync(WorkflowOperation operation)
    {
        // Flushing first lets CurrentEditorArtifact compare against the latest editor text.
        await SourceEditor.FlushAsync();
        if(CurrentEditorArtifact()==null)
            throw new InvalidOperationException("Validate the exact current source and strategy type before running.");
        // In form mode the form is re-applied before each run, which overwrites the JSON editor.
        if(WorkflowMode(operation)==WorkflowInputMode.Form)ApplyWorkflowForm(operation);
        return await RunCurrentAsync(operation);
    }

    void WriteWorkflowJson(WorkflowOperation operation,StudioRunRequest request)
    {
        // The flag is true only during this programmatic write; finally clears it even if
        // serialization throws.
        _writingWorkflowJson=true;
        try{RequestEditor(operation).Text=Serialize(request);}
        finally{_writingWorkflowJson=false;}
    }
    long? ParseFormFxAge(WorkflowOperation operation)
    {
        var text=_workflowForms[operation].Fields["FxMaximumAgeSeconds"].Text;
        if(string.IsNullOrWhiteSpace(text))return null;
        // Seconds are converted to 100-nanosecond ticks. For example, 1.5 gives 15,000,000, while
        // 0.00000001 gives 0.1 ticks and throws because it is not whole. Blank text yields null.
        var ticks=WorkflowForms.ParseDecimal(text)*TimeSpan.TicksPerSecond;
        if(ticks<=0||ticks!=decimal.Truncate(ticks)||ticks>long.MaxValue)
            throw new FormatException("FX age must be positive seconds exactly representable as whole .NET ticks.");
        return (long)ticks;
    }

    void LoadWorkflowRequest(WorkflowOperation operation,StudioRunRequest request)
    {
        var state=_workflowForms[operation];
        // The whole request is kept as the seed before individual controls are filled.
        state.SeedRequest=request;
        RememberWorkflowExecutionModes(operation,request.Configuration.Instruments);
        RememberWorkflowPipSizes(operation,request.Configuration.Instruments,request.DatasetIds);
        _equityCaptureChoices[operation].IsChecked=request.Configuration.CaptureEquityTrace;
        _currentQuoteChoices[operation].IsChecked=request.Configuration.CurrentQuoteMarketOrders;
        // Distinct quote ages across instruments decide the checkbox, but only the first age is
        // shown. For example, 25,000,000 ticks displays as 2.5.
        var quoteAges=request.Configuration.Instruments
            .Where(x=>x.MarketOrderQuoteMaximumAgeTicks.HasValue)
            .Select(x=>x.MarketOrderQuoteMaximumAgeTicks!.Value)
            .Distinct().ToArray();
        _mixedQuoteChoices[operation].IsChecked=quoteAges.Length!=0;
        if(quoteAges.Length!=0)
            state.Fields["MarketQuoteAgeSeconds"].Text=((decimal)quoteAges[0]/TimeSpan.TicksPerSecond)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        LoadMarketRulesForm(operation,request.Configuration);
        // Keys that have no field on this page are skipped silently. Values are written with
        // invariant culture, and a null result becomes an empty string.
        void Put(string key,object value)
        {
            if(state.Fields.TryGetValue(key,out var box))box.Text=Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture)??"";
        }
        // Uses the round-trip "O" format, which keeps the offset and full precision.
        static string Utc(DateTimeOffset value)=>value.ToString("O",System.Globalization.CultureInfo.InvariantCulture);
        LoadParameterValues(state,request);
        // Stored ticks are converted back to seconds, so 50,000,000 ticks shows as 5; a missing
        // value clears the field.
        Put("FxMaximumAgeSeconds",request.Configuration.FxMaximumAgeTicks is {} ticks?(decimal)ticks/TimeSpan.TicksPerSecond:"");
        Put("WindowStart",request.Window?.Start.ToString("O",System.Globalization.CultureInfo.InvariantCulture)??"");
        Put("WindowEnd",request.Window?.End.ToString("O",System.Globalization.CultureInfo.InvariantCulture)??"");
        Put("MaximumEvaluations",request.Options.MaximumEvaluations);
        Put("MaximumConcurrency",request.Options.MaximumConcurrency);
        Put("Seed",request.Options.Seed);
        Put("PopulationSize",request.Options.PopulationSize);
        Put("Generations",request.Options.Generations);
        Put("MutationPercent",request.Options.MutationPercent);
        Put("ValidationShortlist",request.ValidationShortlist);
        state.ContinueOnFailure.IsChecked=request.Options.ContinueOnFailure;
        // Backtest has no search-method combo, so this lookup skips it.
        if(_searchMethods.TryGetValue(operation,out var methods))
            methods.SelectedItem=request.Options.Method;
        // Existing fold rows are replaced entirely by the request's folds.
        state.FoldRows.Clear();
        foreach(var fold in request.Folds)state.FoldRows.Add(new WorkflowFoldRow()
        {
            Id=fold.Id,TrainStart=Utc(fold.Train.Start),TrainEnd=Utc(fold.Train.End),
            ValidationStart=Utc(fold.Validation.Start),ValidationEnd=Utc(fold.Validation.End),
            OutOfSampleStart=Utc(fold.OutOfSample.Start),OutOfSampleEnd=Utc(fold.OutOfSample.End)
        });
    }

    static void LoadParameterValues(WorkflowFormControls state,StudioRunRequest request)
    {
        // Parameters missing from the request keep their current text.
        foreach(var (name,box) in state.Parameters)
            if(request.Parameters.TryGetValue(name,out var value))box.Text=value;
        // Every candidate field is rewritten; a name with no matching domain gets an empty list,
        // which clears old candidates.
        foreach(var (name,_) in state.Candidates)
            SetCandidateValues(state,name,request.Domains.FirstOrDefault(domain=>domain.Name==name)?.Values??[]);
    }

    static string[] ReadCandidateValues(WorkflowFormControls state,string name)
    {
        // Lookup order is the optimization row editor, then stored structured values, then the
        // parsed text box. An empty result means the parameter stays fixed.
        if(state.OptimizationRows.TryGetValue(name,out var editor))return editor.CandidateValues();
        if(state.StructuredCandidates.TryGetValue(name,out var exact))return [..exact];
        if(!state.Candidates.TryGetValue(name,out var box))return [];
        // A parse failure is rethrown as ArgumentException naming the parameter.
        try{return WorkflowForms.ParseCandidates(box.Text);}
        catch(FormatException)
        {
            throw new ArgumentException("Candidate values for "+name+
                " need one value per line. Use Edit candidate list to enter empty or multiline text values.");
        }
    }

    static void SetCandidateValues(WorkflowFormControls state,string name,string[] values)
    {
        // The text box or structured store is updated first, then the row editor if one exists, so
        // both show the same list.
        WriteCandidateFields(state,name,values);
        if(state.OptimizationRows.TryGetValue(name,out var editor))editor.SetCandidateValues(values);
    }

    static void WriteCandidateFields(WorkflowFormControls state,string name,string[] values)
    {
        var box=state.Candidates[name];
        // WritingCandidates stays set only for this write; finally clears it even on failure.
        state.WritingCandidates=true;
        try
        {
            // Values can live in the text box only if each one is non-empty and single-line; an
            // empty list counts as representable. For example, ["1","2"] becomes "1\n2", while
            // ["","a"] is stored structured behind a read-only summary saying 2 candidate(s).
            var representable=values.All(value=>value.Length>0&&!value.Contains('\r')&&!value.Contains('\n'));
            box.IsReadOnly=!representable;
            if(representable){state.StructuredCandidates.Remove(name);box.Text=string.Join("\n",values);return;}
            state.StructuredCandidates[name]=[.. values];
            box.Text=values.Length+" candidate(s), including empty or multiline text. Use Edit candidate list to review.";
        }
        finally{state.WritingCandidates=false;}
    }
}

/*
 * Manages which live market source feeds the execution workspace (a Databento stream, the
 * connected broker's own observations, or a paused placeholder) and turns its snapshots into quote
 * history and status text. Every feed change goes through BeginLiveFeedChange, which refuses to
 * start while another change is running or while the source may not change. Each change attaches
 * the new source to the execution session before disposing the old one.
 * RefreshLiveFeedPresentation runs on the dispatcher, pulls updates past the last seen ordinal,
 * and pushes the result to status controls and market windows. The file also covers the per-scope
 * Saxo real-time choice, strategy log buffering and the manual order field states.
 */
using System.Globalization;
using System.Net.Http;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Threading;
using WelviTor.Charting;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Strategies;
using WelviTor.Workspace;
namespace WelviTor.Desktop;
public sealed partial class ExecutionWorkspace : UserControl
{
    private static readonly Brush Muted=Brushes.Gray;
    /// <summary>
    /// The copy constructor takes the protocol's serializer settings and changes only the
    /// indentation.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(WelviTor.StrategyHost.Protocol.JsonOptions){WriteIndented=true};
    private static int _ibkrDiscoveryClientId=500_000;
    public Task? SaxoRealtimeTask{get;private set;}
    /// <summary>
    /// Ownership passes from the local to the field only after every check succeeds. Any exception
    /// before that point leaves owned set, and the finally block disposes the half-connected feed.
    /// </summary>
    public Task ConnectDatabentoLiveFeedAsync(DatabentoLiveSubscription subscription,string credential)=>BeginLiveFeedChange(async token=>{
        if(string.IsNullOrWhiteSpace(credential))throw new ArgumentException("Enter the Databento API key.");
        IConnectableLiveMarketFeed? owned=_liveFeedFactory();
        try{
            await owned.ConnectAsync(subscription,credential,token);token.ThrowIfCancellationRequested();
            // A connect that returns without throwing still counts as failed unless the snapshot
            // reports Streaming. The feed's own diagnostic, if it has one, becomes the error
            // message.
            if(owned.Snapshot.State!=LiveMarketState.Streaming)
                throw new InvalidOperationException(owned.Snapshot.Diagnostic??"The feed did not establish a streaming session.");
            // The session is attached before the field is swapped. If attaching throws, the
            // previous source stays selected and untouched.
            if(_execution is not null)await _execution.AttachMarketSourceAsync(owned,token);
            // Setting owned to null here stops the finally block from disposing the source that is
            // now selected.
            var old=_selectedMarketSource;_selectedMarketSource=owned;owned=null;
            _databentoChartCredential=credential;
            // The old source is disposed only after the new one is installed and history is reset.
            // That way the presentation never reads a disposed source.
            _selectedLiveMarketKind=LiveMarketSourceKind.Databento;ResetLiveFeedHistory();if(old is not null)await old.DisposeAsync();_liveFeedTimer.Start();
        }
        finally{if(owned is not null)await owned.DisposeAsync();}
    });
    /// <summary>
    /// Both checks throw, but the call returns quietly when the broker feed is already selected.
    /// Passing null detaches any separate source from the session.
    /// </summary>
    public Task SelectBrokerLiveFeedAsync()=>BeginLiveFeedChange(async token=>{
        if(!SupportsConnectedBrokerFeed)throw new InvalidOperationException(BrokerLiveFeedSetupText);
        if(!HasConnectedExecutionBroker)throw new InvalidOperationException("Connect an identified broker separately before selecting its observations.");
        if(IsBrokerLiveFeedSelected)return;
        await RequireExecution().AttachMarketSourceAsync(null,token);
        var old=_selectedMarketSource;_selectedMarketSource=null;_databentoChartCredential=null;_selectedLiveMarketKind=LiveMarketSourceKind.ManualOhlc;ResetLiveFeedHistory();
        if(old is not null)await old.DisposeAsync();_liveFeedTimer.Stop();
    });
    /// <summary>
    /// The placeholder copies the current kind, dataset, schema and subscription so the status
    /// still names what was disconnected. _selectedLiveMarketKind is left unchanged.
    /// </summary>
    public Task DisconnectLiveDataFeedAsync()=>BeginLiveFeedChange(async token=>{
        var current=CurrentLiveMarketSnapshot;
        var disconnected=new PausedLiveMarketFeed(current.Kind,current.Dataset,current.Schema,current.Subscription);
        if(_execution is not null)await _execution.AttachMarketSourceAsync(disconnected,token);
        var old=_selectedMarketSource;_selectedMarketSource=disconnected;_databentoChartCredential=null;ResetLiveFeedHistory();_liveFeedTimer.Stop();
        if(old is not null)await old.DisposeAsync();
    });
    /// <summary>
    /// Must be called on the UI thread. A refusal comes back as a faulted task, not a thrown
    /// exception. The running task is stored in LiveDataFeedTask so that closing can wait for it.
    /// </summary>
    private Task BeginLiveFeedChange(Func<CancellationToken,Task> action){Dispatcher.VerifyAccess();if(_liveFeedBusy||!CanChangeLiveMarketSource)return Task.FromException(new InvalidOperationException("Stop all running strategies before changing the feed."));
        _liveFeedBusy=true;_liveFeedCancellation=new();return LiveDataFeedTask=ExecuteLiveFeedChange(action,_liveFeedCancellation.Token);}
    /// <summary>
    /// Does nothing when the broker feed is selected, because that state keeps no separate source.
    /// </summary>
    private async Task AttachSelectedLiveMarketSourceAsync(){
        if(_selectedMarketSource is not null)await RequireExecution().AttachMarketSourceAsync(_selectedMarketSource);
    }
    /// <summary>
    /// Clearing the session id makes the next CaptureLiveFeedHistory call treat the next snapshot
    /// as a new session.
    /// </summary>
    private void ResetLiveFeedHistory(){
        _feedHistorySession=null;_feedHistoryOrdinal=0;_feedHistoryGap=null;_executionQuoteHistory.Reset();
    }
    private void RefreshLiveFeedPresentation()
    {
        // Calls from other threads are queued back onto the dispatcher, and calls after close or
        // shutdown are dropped.
        if(_liveFeedClosed||Dispatcher.HasShutdownStarted)return;
        if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(RefreshLiveFeedPresentation);return;}
        // Calls can nest. Only the outermost call caches the execution snapshot and clears it
        // again in finally.
        var started=!_updatingExecutionPresentation;
        if(started){_presentationSnapshot=_execution?.Snapshot;_updatingExecutionPresentation=true;}
        try{
            var feed=CurrentLiveMarketSnapshot!;
            CaptureLiveFeedHistory(feed);
            _liveFeedStatus.Text=LiveDataFeedStatusText;
            _liveFeedFreshnessTip.Text=ExecutionQuoteFreshnessDetails;
            _liveFeedStatus.ToolTip=_liveFeedFreshnessTip.Text.Length==0?null:_liveFeedFreshnessTip;
            AutomationProperties.SetHelpText(_liveFeedStatus,_liveFeedFreshnessTip.Text);
            // The overrides apply in order. A broker read error wins unless the broker display
            // feed is streaming. Next comes a disconnected broker display feed. Last, any
            // disconnect or recorded gap shows the general error text.
            if(BrokerLiveFeedError is not null&&!(feed.Schema=="broker-display"&&feed.State==LiveMarketState.Streaming))
            _liveFeedStatus.Text="Connected broker feed · Read unavailable. Last observations are stale. "+(AutomaticExecutionReadPending?"Studio is retrying broker reads with backoff.":"See the account error above for recovery details.");else if(feed.State==LiveMarketState.Disconnected&&feed.Schema=="broker-display")_liveFeedStatus.Text="Display quotes unavailable · retrying independently. Review Connection for account and order status.";
            else if(feed.State==LiveMarketState.Disconnected||_feedHistoryGap is not null)ErrorPresentation.ShowMessage(_liveFeedStatus,LiveDataFeedStatusText,"Stop all running strategies. Check feed access and network, reconnect explicitly, and confirm fresh continuous observations before restarting.",ErrorContext.MarketData,feed.State==LiveMarketState.Disconnected?"Live data feed stopped":"Live data history has a gap");
            // The window list is copied first so the loop works on a fixed copy. Time comes from
            // the injected clock when one is set.
            foreach(var window in _executionMarketWindows.ToArray())window.UpdateFeed(feed,(_executionClock??TimeProvider.System).GetUtcNow(),_feedHistoryGap);
            LiveDataFeedChanged?.Invoke();
        }
        finally{if(started){_updatingExecutionPresentation=false;_presentationSnapshot=null;}}
    }
    /// <summary>
    /// A new session id resets history and starts reading after the snapshot's LastOrdinal. For
    /// example, a new session at LastOrdinal 40 makes the next read ReadAfter(40). If that read
    /// returns ordinals 41 to 43, the cursor moves to 43.
    /// </summary>
    private void CaptureLiveFeedHistory(LiveMarketSnapshot feed)
    {
        if(_feedHistorySession!=feed.SessionId)
        {
            _executionQuoteHistory.Reset();
            _feedHistorySession=feed.SessionId;
            _feedHistoryOrdinal=feed.LastOrdinal;
            _feedHistoryGap=null;
            _executionQuoteHistory.ObserveFeed(feed,[],(_executionClock??TimeProvider.System).GetUtcNow(),true);
            return;
        }
        // Incremental reads from a separate source happen only while it is streaming. Otherwise
        // the snapshot is not observed for that source.
        if(_selectedMarketSource is not null&&feed.State==LiveMarketState.Streaming)
        {
            try
            {
                var updates=_selectedMarketSource.ReadAfter(_feedHistoryOrdinal);
                _executionQuoteHistory.ObserveFeed(feed,updates,(_executionClock??TimeProvider.System).GetUtcNow());
                if(updates.Length>0)_feedHistoryOrdinal=updates[^1].Ordinal;
            }
            catch(ExecutionException exc)when(exc.Code=="FeedGap")
            {
                _executionQuoteHistory.Reset();
                _feedHistoryOrdinal=feed.LastOrdinal;
                _feedHistoryGap="Observation gap · chart history cleared; continuing from newly received data";
            }
        }
        else if(feed.Kind==LiveMarketSourceKind.ManualOhlc)
        {
            try
            {
                // Display records are read from the execution session only for the broker-display
                // schema. Any other manual source observes the snapshot with an empty record set.
                var records=feed.Schema=="broker-display"?_execution?.ReadDisplayAfter(_feedHistoryOrdinal)??[]:[];
                _executionQuoteHistory.ObserveFeed(feed,records,(_executionClock??TimeProvider.System).GetUtcNow(),records.Length==0);
                if(records.Length>0)_feedHistoryOrdinal=records[^1].Ordinal;
            }
            catch(ExecutionException exc)when(exc.Code=="FeedGap")
            {
                _executionQuoteHistory.Reset();
                _feedHistoryOrdinal=feed.LastOrdinal;
                _feedHistoryGap="Observation gap · chart history cleared; continuing from newly received data";
            }
        }
    }
    private async Task CloseLiveDataFeedAsync(){
        // Everything is stopped and cancelled first, so timers and a pending change cannot start
        // new work while closing.
        _liveFeedClosed=true;_marketDisplayTimer.Stop();_brokerDisplayTimer.Stop();_brokerDisplayCancellation.Cancel();_liveFeedTimer.Stop();_liveFeedCancellation?.Cancel();_databentoChartCredential=null;var latest=LiveDataFeedTask;
        // A failure in the pending change is swallowed, because the source is disposed next in any
        // case.
        if(latest is not null&&!latest.IsCompleted){try{await latest;}catch(Exception){}}
        if(_selectedMarketSource is {} feed){_selectedMarketSource=null;await feed.DisposeAsync();}
    }
    /// <summary>
    /// This is false unless the connection or the account being connected is Live. In that case it
    /// is true while execution is busy or connected.
    /// </summary>
    internal bool BlocksLiveAuthorizationChange=>_execution?.Snapshot.Connection?.Environment==BrokerEnvironment.Live||ConnectingAccount?.Environment==BrokerEnvironment.Live?_executionBusy||_execution?.Snapshot.State==ExecutionState.Connected:false;
    internal void RefreshLiveExecutionAuthorization()=>UpdateExecutionPresentation();
    /// <summary>
    /// An unknown scope reads as false through GetValueOrDefault.
    /// </summary>
    public bool SaxoRealtimeOnConnect=>SelectedExecutionBroker==BrokerProvider.Saxo&&CurrentExecutionScope() is {} scope&&_saxoRealtimeChoices.GetValueOrDefault(scope);
    private void RestoreSaxoRealtimePreference(ExecutionProfile profile){if(profile.Provider==BrokerProvider.Saxo)_saxoRealtimeChoices[profile.ScopeId]=profile.SaxoRealtimeOnConnect;}
    public void RememberSaxoRealtimeSession(bool enabled){if(!HasConnectedExecutionBroker||SelectedExecutionBroker!=BrokerProvider.Saxo||CurrentExecutionScope() is not {} scope)throw new InvalidOperationException("Connect the Saxo account before changing its real-time preference.");
        // A stored profile is updated only if one exists, but the in-memory choice is always
        // recorded and the setup and layout are saved.
        var profile=_executionProfileStore!.Load(scope);if(profile is not null)_executionProfileStore.Save(profile with{SaxoRealtimeOnConnect=enabled});_saxoRealtimeChoices[scope]=enabled;PersistExecutionSetup();OwnerWindow.SaveExecutionWorkspaceLayout();RefreshLiveFeedPresentation();
    }
    private void RequestRememberedSaxoSession()
    {
        if(!SaxoRealtimeOnConnect||_execution is not {} execution)return;
        // The task is exposed through SaxoRealtimeTask so callers can observe its outcome.
        SaxoRealtimeTask=ExecuteSaxoRealtimeAsync(execution,"connect");
    }
    /// <summary>
    /// G29 prints every significant digit of a decimal without trailing zeros, so 1.50m becomes
    /// "1.5". Invariant culture keeps the dot separator.
    /// </summary>
    internal static string FormatOptionalDecimal(decimal?value)=>value?.ToString("G29",CultureInfo.InvariantCulture)??"Not supplied";
    /// <summary>
    /// The cursor moves to each entry's Sequence so the next read continues after it. The queue
    /// keeps only the newest 2000 entries by dropping the oldest.
    /// </summary>
    private void ReadStrategyLogEntries(ExecutionSession session,ref ExecutionRefreshState refresh){if(session is null)return;
        foreach(var entry in session.ReadStrategyLog(_executionLogCursor)){
            _executionLogCursor=entry.Sequence;
            _executionLogEntries.Enqueue(entry);
            refresh.changed=true;
            while(_executionLogEntries.Count>2000)_executionLogEntries.Dequeue();
        }
    }
    private void UpdateExecutionOrderFields()
    {
        // An empty type selection is treated as Market, which turns off both price fields.
        var type=_manualOrderType.SelectedItem is OrderType value?value:OrderType.Market;
        _manualOrderLimit.IsEnabled=type is OrderType.Limit or OrderType.StopLimit;
        _manualOrderStop.IsEnabled=type is OrderType.Stop or OrderType.StopLimit;
        // The expiry field is enabled only for a good-till-date time in force.
        _manualOrderExpiry.IsEnabled=(_manualOrderTimeInForce.SelectedItem as TimeInForce?)==TimeInForce.Gtd;
    }
    private void ApplyAutomaticUpdatesChoice()
    {
        // This is ignored while an instance loads, so filling the checkbox does not count as a
        // user change.
        if(_loadingExecutionInstance||_selectedExecutionInstance is not{} draft)return;
        draft.AutomaticUpdates=ExecutionAutomaticUpdates.IsChecked??false;
        // Switching updates off cancels a pending strategy update only when that update belongs to
        // this draft.
        if(!draft.AutomaticUpdates&&ReferenceEquals(draft,_strategyUpdateDraft))_strategyUpdateCancellation?.Cancel();
        PersistExecutionSetup();
    }
    private sealed record RiskFieldFailure(ExecutionSession Session,ExecutionConnection Connection,ExecutionState State,string Selection,ExecutionRiskViolation Violation,ExecutionQuantityFieldIssue Issue);
    private sealed record ExecutionStrategyChoice(string Key,string Label);
    private sealed class ExecutionTimeConverter(ExecutionWorkspace owner):System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// DateTimeOffset values use the owner's display formatting, other values use ToString, and
        /// null becomes an empty string. Converting back is unsupported, so the binding is one-way.
        /// </summary>
        public object Convert(object value,Type targetType,object parameter,CultureInfo culture)=>value is DateTimeOffset instant?owner.FormatDisplayTime(instant,"yyyy-MM-dd HH:mm:ss zzz"):value?.ToString()??"";
        public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>throw new NotSupportedException();
    }
    internal sealed partial record PositionSliceBatchItem(PositionAdjustmentPlan Plan,PositionSliceReview[] Reviews);
}

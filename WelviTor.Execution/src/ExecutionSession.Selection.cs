/*
 * Stops strategy instances by cancelling their working broker orders, runs a guarded update that
 * waits for that cleanup before restarting, and gives strategies read access to account,
 * instrument and sell-capacity data. UpdateStrategyInstanceAsync checks the caller's expected
 * activation and source key under Locked, then registers a StrategyUpdate token in strategyUpdates
 * and demandedStrategyUpdates. It polls until no orders remain, starts the new definition, and
 * always removes the token afterwards. ContinueStrategyStops drives CancelStoppedInstanceOrders
 * one command per pass for each unpaused entry in stoppingStrategies. Ownership of each order is
 * proven from journal intents before a cancel is sent.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.Execution;
public sealed partial class ExecutionSession
{
    /// <summary>
    /// Cancels the instance's working broker orders one at a time, stopping early on an Unknown
    /// result or once maximumCommands commands have been sent.
    /// </summary>
    private async Task CancelStoppedInstanceOrders(string instanceId, CancellationToken token,int maximumCommands=int.MaxValue)
    {
        var cleanup=stoppingStrategies[instanceId];
        foreach(var order in InstanceWorkingOrders(instanceId))
        {
            // Single throws if no submission of this instance, or more than one, matches the
            // broker id or client reference.
            var owner=InstanceSubmissions(instanceId).Single(i=>i.BrokerOrderId==order.BrokerOrderId||order.ClientReference==i.IdempotencyKey);
            // Skips orders that already have a Replace or Cancel still awaiting confirmation, so a
            // second command is not stacked on an unresolved one.
            if(journal.Data.Intents.Any(i=>i.BrokerOrderId==order.BrokerOrderId&&i.Kind is ExecutionCommandKind.Replace or ExecutionCommandKind.Cancel&&ExecutionRecoveryPolicy.NeedsConfirmation(i.Status)))continue;
            // Provenance holds if the broker order has no client reference or it equals the owning
            // submission's key. It also holds if it equals the key of a reconciled Replace of that
            // broker order with the same symbol and side.
            bool provenanceMatches=order.ClientReference==null||order.ClientReference==owner.IdempotencyKey||journal.Data.Intents.Any(i=>i.Kind==ExecutionCommandKind.Replace&&i.Status==ExecutionIntentStatus.Reconciled&&i.BrokerOrderId==owner.BrokerOrderId&&i.IdempotencyKey==order.ClientReference&&i.Order.Symbol==owner.Order.Symbol&&i.Order.Side==owner.Order.Side);
            // A symbol, side or provenance mismatch raises a Reconcile error; in
            // ContinueStrategyStops a non-Unknown error code pauses the stop.
            if(order.Symbol!=owner.Order.Symbol||order.Side!=owner.Order.Side||!provenanceMatches)throw ExecutionProtocol.Error("Reconcile","Strategy order ownership conflicts with broker evidence. Review Orders and reconcile before retrying Stop.");
            // Attempted records every broker order id already sent a cancel, so later passes never
            // cancel the same order twice.
            if(!cleanup.Attempted.Add(order.BrokerOrderId))continue;
            // Each cancel gets a fresh 32-character hex idempotency key and inherits the owner's
            // activation, label and comment for journal attribution.
            var cancel=Prepare(new(Guid.NewGuid().ToString("N"),ExecutionCommandKind.Cancel,FromBroker(order),order.BrokerOrderId))with{StrategyInstanceId=instanceId,StrategyActivationId=owner.StrategyActivationId,Label=owner.Label,Comment=owner.Comment};
            var result=await Send(cancel,token).ConfigureAwait(false);
            // A rejection counts as failure unless diagnostics confirm the order was already
            // final, in which case the loop continues.
            if(result.Status==ExecutionIntentStatus.Rejected&&!ExecutionCommandDiagnostics.IsConfirmedFinalNoOp(result))
                throw ExecutionProtocol.Error("StrategyOrdersPending","Strategy callbacks have stopped, but the broker rejected an order cancellation. Review the exact request in Journal, then choose Stop to retry after correcting the cause.");
            // An Unknown outcome must be resolved before further commands, so the remaining orders
            // wait for a later pass.
            if(result.Status==ExecutionIntentStatus.Unknown)break;
            // With maximumCommands=1 the first sent command decrements it to 0 and ends the pass;
            // the default int.MaxValue effectively never triggers.
            if((--maximumCommands)==0)break;
        }
    }
    /// <summary>
    /// Advances each unpaused stop by at most one cancel command per call.
    /// </summary>
    private async Task ContinueStrategyStops()
    {
        // ToArray snapshots the keys because the loop removes entries from stoppingStrategies.
        foreach(var instanceId in stoppingStrategies.Where(p=>!p.Value.Paused).Select(p=>p.Key).ToArray())
        {
            strategySlots.TryGetValue(instanceId,out var slot);
            try
            {
                await CancelStoppedInstanceOrders(instanceId,CancellationToken.None,1).ConfigureAwait(false);
                // The stop entry is removed, and any slot error cleared, only once the instance
                // has no unresolved orders.
                if(!InstanceHasUnresolvedOrders(instanceId)){stoppingStrategies.Remove(instanceId);if(slot!=null)slot.Error=null;}
            }
            catch(ExecutionException exception)
            {
                // Unknown outcomes leave the stop unpaused so the next pass retries; any other
                // protocol error pauses it, and this loop then skips it.
                if(exception.Code!="Unknown")stoppingStrategies[instanceId].Paused=true;
                if(slot!=null)slot.Error=exception.Message;
            }
        }
    }
    /// <summary>
    /// Replaces a running or stopped instance's definition only if the caller's expected activation
    /// and source key still match. It then waits up to cleanupTimeout for order cleanup and
    /// restarts with the copied definition.
    /// </summary>
    public async Task UpdateStrategyInstanceAsync(ExecutionStrategyInstanceDefinition selected,string? expectedSourceKey,string? expectedActivationId,CancellationToken cancellationToken=default,TimeSpan? cleanupTimeout=null)
    {
        ArgumentNullException.ThrowIfNull(selected);
        // The snapshot decouples later changes to the caller's object from the definition being
        // installed.
        var copy=ExecutionProtocol.Snapshot(selected);
        var timeout=cleanupTimeout??TimeSpan.FromSeconds(30);
        // The timeout must lie in (0, 30] seconds; null means 30 seconds.
        if(timeout<=TimeSpan.Zero||timeout>TimeSpan.FromSeconds(30))throw new ArgumentOutOfRangeException(nameof(cleanupTimeout));
        // The token is compared by reference, so a newer update for the same instance supersedes
        // this one and makes the wait loop fail.
        var update=new StrategyUpdate(expectedSourceKey,expectedActivationId);bool unchanged=false;
        try
        {
            await Locked(()=>{if(!strategySlots.TryGetValue(selected.InstanceId,out var current)||(current.Status!="Running"&&current.Status!="Stopped")||current.ActivationId!=expectedActivationId||current.Definition?.Source.Key!=expectedSourceKey)
                    throw ExecutionProtocol.Error("StrategyUpdate","The running strategy instance changed; review the current selection before updating.");
                // A stopped instance with unresolved orders is refused rather than resumed
                // automatically.
                if(current.Status=="Stopped"&&InstanceHasUnresolvedOrders(selected.InstanceId))throw ExecutionProtocol.Error("StrategyOrdersPending","Automatic resume is paused while broker orders remain unresolved. Select Stop to confirm cleanup, or choose a different action.");
                // A running instance whose definition is unchanged needs no restart, so the
                // cleanup wait and start are skipped.
                if(Same(current.Definition,copy)&&current.Status=="Running"){unchanged=true;return Task.CompletedTask;}
                StoreStrategyDefinition(copy);AllocateStrategySlot(copy);demandedStrategyUpdates[copy.InstanceId]=update;
                strategyUpdates[copy.InstanceId]=update;
                // The strategy log is bounded: after each enqueue the oldest entries are dropped
                // until MaximumStrategyLogEntries remain.
                lock(strategyLogGate){strategyLog.Enqueue(new(++strategyLogSequence,clock.GetUtcNow(),copy.Id,copy.Name,current.ActivationId,"control","Strategy instance update requested. Selected instance automatically stops after its slot marker, cancels only confirmed owned orders, and restarts only after cleanup; account and other instances remain untouched."));while(strategyLog.Count>MaximumStrategyLogEntries)strategyLog.Dequeue();} return Task.CompletedTask;},cancellationToken).ConfigureAwait(false);
            if(!unchanged)
            {
                // Each 250 ms iteration rechecks under the lock that this token is still current
                // and the slot identity unchanged, then tests for remaining orders. A 30-second
                // timeout allows roughly 120 checks plus polling time.
                var timer=System.Diagnostics.Stopwatch.StartNew();
                while(true)
                {
                    bool ready=false;
                    await Locked(()=>{
                        if(!strategySlots.TryGetValue(selected.InstanceId,out var current)||!strategyUpdates.TryGetValue(current.InstanceId,out var active)||!ReferenceEquals(active,update)||current.ActivationId!=expectedActivationId||current.Definition?.Source.Key!=expectedSourceKey)
                            throw ExecutionProtocol.Error("StrategyUpdate","Update cancelled because that slot or its order ownership changed.");
                        ready=NoStrategyOrdersRemain(selected.InstanceId);
                        return Task.CompletedTask;},cancellationToken).ConfigureAwait(false);
                    if(ready)break;
                    // The timeout is checked after the readiness test, so cleanup confirmed
                    // exactly at the deadline still proceeds to restart.
                    if(timer.Elapsed>=timeout)throw ExecutionProtocol.Error("StrategyUpdate","Update timed out waiting for confirmed order cleanup. The instance remains stopped; no automatic restart is queued.");
                    await Task.Delay(TimeSpan.FromMilliseconds(250),cancellationToken).ConfigureAwait(false);
                    await PollBackgroundAsync(cancellationToken,false).ConfigureAwait(false);
                }
                await StartStrategyInstanceCoreAsync(copy,update,cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // CancellationToken.None ensures the token is removed even when the caller's token was
            // cancelled.
            await Locked(()=>{strategyUpdates.Remove(selected.InstanceId);demandedStrategyUpdates.Remove(selected.InstanceId);return Task.CompletedTask;},CancellationToken.None).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Guard for resuming an update: the session must be Armed and this exact token still
    /// registered. The slot's activation and source key must also match the request; otherwise it
    /// throws.
    /// </summary>
    private void DemandStrategyUpdate(string id,StrategyUpdate update){if(state!=ExecutionState.Armed||!strategyUpdates.TryGetValue(id,out var active)||!ReferenceEquals(active,update)||!strategySlots.TryGetValue(id,out var slot)||slot.ActivationId!=update.ActivationId||slot.Definition?.Source.Key!=update.SourceKey)throw ExecutionProtocol.Error("StrategyUpdate","Automatic resume was cancelled because the instance or account state changed. The old request is never resent.");}
    /// <summary>
    /// Null when disconnected or when the broker is not the Saxo OpenAPI broker.
    /// </summary>
    public SaxoMarketDataSession? SaxoMarketDataSession=>Snapshot.State==ExecutionState.Disconnected?null:broker is SaxoOpenApiBroker saxo?saxo.MarketDataSession:null;
    public Task RequestSaxoRealtimeSessionAsync(CancellationToken token=default)
        =>Snapshot.State==ExecutionState.Disconnected||broker is not SaxoOpenApiBroker saxo
            ?throw ExecutionProtocol.Error("State","Connect a Saxo account before requesting its real-time session.")
            :saxo.RequestRealtimeSessionAsync(token);
    /// <summary>
    /// Open, high, low and close of a bar still forming for one Bucket value.
    /// </summary>
    private sealed record FormingBar(long Bucket,decimal Open,decimal High,decimal Low,decimal Close);
    /// <summary>
    /// Per-instance recovery state: the identity fields are fixed at construction, while Starting,
    /// Claimed, Status, FreshCursor and the ordinal-keyed FreshQuotes change during recovery.
    /// </summary>
    private sealed class FeedRecovery
    {
        public FeedRecovery(ExecutionStrategyInstanceDefinition definition,string activationId,string connectionIdentity,string sessionId,DateTimeOffset deadline,bool mayRestart)
        {Definition=definition;ActivationId=activationId;ConnectionIdentity=connectionIdentity;SessionId=sessionId;Deadline=deadline;MayRestart=mayRestart;
         FreshQuotes=new(StringComparer.Ordinal);Status="Recovering feed · confirming order cleanup";}
        internal readonly ExecutionStrategyInstanceDefinition Definition;internal readonly string ActivationId,ConnectionIdentity,SessionId;
        internal readonly DateTimeOffset Deadline;internal readonly bool MayRestart;internal bool Starting,Claimed;internal string Status;
        internal long? FreshCursor;internal readonly Dictionary<string,int> FreshQuotes;
    }
    /// <summary>
    /// Indexes journal intents in one pass: rows needing confirmation, all submissions, and
    /// submissions keyed by local id and broker id.
    /// </summary>
    private sealed class IntentLookup
    {
        public ExecutionIntent[] Rows{get;}
        public ExecutionIntent[] Pending{get;}
        public ExecutionIntent[] Submissions{get;}
        public Dictionary<long,ExecutionIntent> SubmitByLocalId{get;}=new();
        public Dictionary<string,ExecutionIntent> FirstSubmitByBrokerId{get;}=new(StringComparer.Ordinal);
        public IntentLookup(ExecutionIntent[] rows)
        {
            Rows=rows;
            var pending=new List<ExecutionIntent>();var submissions=new List<ExecutionIntent>();
            foreach(var i in rows)
            {
                if(ExecutionRecoveryPolicy.NeedsConfirmation(i.Status))pending.Add(i);
                if(i.Kind!=ExecutionCommandKind.Submit)continue;
                submissions.Add(i);
                // TryAdd keeps the first submission per local id; later duplicates are ignored.
                SubmitByLocalId.TryAdd(i.LocalOrderId,i);
                // Submissions without a broker id are absent from this map; for repeated broker
                // ids the earliest row wins.
                if(i.BrokerOrderId is {} id)FirstSubmitByBrokerId.TryAdd(id,i);
            }
            Pending=pending.ToArray();Submissions=submissions.ToArray();
        }
    }
    private sealed partial class Backend:IStrategyTradingBackend,IStrategyContextBackend,IStrategyMarketHistoryBackend
    {
        private readonly ExecutionSession owner;
        public Backend(ExecutionSession owner)=>this.owner=owner;
        /// <summary>
        /// Simulation maps to Paper and Live to Live; any other environment yields an undefined
        /// value of -1.
        /// </summary>
        public StrategyRunMode RunMode{get{owner.Access(false);return owner.connection!.Environment switch{
            BrokerEnvironment.Simulation=>StrategyRunMode.Paper,BrokerEnvironment.Live=>StrategyRunMode.Live,_=>(StrategyRunMode)(-1)};}}
        public MarketHistoryRecorder MarketHistory{get{owner.Access(false);return owner.currentSlot.MarketHistory!;}}
        /// <summary>
        /// Cash is reported as null unless the broker marks it known; positions are copied into a
        /// read-only array.
        /// </summary>
        public LiveAccountSnapshot LiveAccount{get{owner.Access(false);var a=owner.observed.Account;return new(a.Currency,a.CashIsKnown?a.Cash:null,a.Equity,a.BuyingPower,a.RealizedPnl,a.Commission,a.UnrealizedPnl,Array.AsReadOnly(owner.observed.Positions.Select(p=>new LivePositionSnapshot(p.Symbol,p.Quantity,p.AveragePrice,p.Mark,p.MarketValue,p.RealizedPnl,p.Commission,p.UnrealizedPnl){Currency=p.Currency,MarketValueCurrency=p.MarketValueCurrency,NotionalExposureInAccountCurrency=p.NotionalExposureInAccountCurrency}).ToArray()),owner.observed.CapturedUtc);}}
        /// <summary>
        /// Uses the slot definition's symbols, or every connected instrument when the slot has no
        /// definition.
        /// </summary>
        public IReadOnlyList<string> Symbols{get{owner.Access(false);return Array.AsReadOnly((owner.currentSlot.Definition?.Symbols??owner.connection!.Instruments.Select(x=>x.Symbol)).ToArray());}}
        /// <summary>
        /// Throws for symbols outside Symbols; Single also throws if the connection lists the
        /// symbol zero or several times.
        /// </summary>
        public decimal? PriceTickSize(string symbol){owner.Access(false);if(!Symbols.Contains(symbol,StringComparer.Ordinal))throw new ArgumentException("Select this strategy's instrument.",nameof(symbol));return owner.connection!.Instruments.Single(i=>i.Symbol==symbol).PriceTickSize;}
        /// <summary>
        /// Prefers the broker's verified price instruments when it implements IExecutionPriceRules,
        /// then computes the tick at the given price for a Day order.
        /// </summary>
        public decimal? PriceTickSizeAt(string symbol,decimal price){owner.Access(false);if(!Symbols.Contains(symbol,StringComparer.Ordinal))throw new ArgumentException("Select this strategy's instrument.",nameof(symbol));var rules=owner.broker as IExecutionPriceRules;var instrument=(rules?.GetVerifiedPriceInstruments()??owner.connection!.Instruments).Single(i=>i.Symbol==symbol);return ExecutionProtocol.PriceTick(instrument,price,TimeInForce.Day,false);}
        public string? ExchangeTimeZoneId(string symbol){owner.Access(false);if(!Symbols.Contains(symbol,StringComparer.Ordinal))throw new ArgumentException("Select this strategy's instrument.",nameof(symbol));return owner.connection!.Instruments.Single(i=>i.Symbol==symbol).ExchangeTimeZoneId;}
        /// <summary>
        /// Sell quantity this instance may place as a non-short limit: held quantity minus sells it
        /// does not own. Null means no cap, and brokers other than Lightspeed always return null.
        /// Example: held 100, a foreign sell of 30 with 10 filled, and an unowned pending submit of
        /// 15 give 100-(20+15)=65.
        /// </summary>
        public decimal? SellLimitCapacity(string symbol)
        {
            owner.Access(false);
            if(owner.broker is not LightspeedExecutionBroker)return null;
            var held=owner.observed.Positions.SingleOrDefault(p=>p.Symbol==symbol)?.Quantity??0m;
            // With margin short selling enabled, shorting allowed, a flat or short position and no
            // long-sell orders for the symbol, no cap applies.
            if(owner.connection!.LightspeedMarginShortSelling&&(owner.directTrading||owner.risk?.AllowShort==true)&&held<=0m&&!owner.observed.Orders.Any(o=>o.Symbol==symbol&&o.Side==OrderSide.Sell&&!o.IsShortSale))return null;
            var ownIds=owner.IntentIndex.Submissions.Where(owner.OwnedByCurrentInstance).Select(i=>i.BrokerOrderId).ToHashSet(StringComparer.Ordinal);
            decimal unsupervisedSell=owner.observed.Orders.Where(o=>o.Symbol==symbol&&o.Side==OrderSide.Sell&&!o.IsShortSale&&!ownIds.Contains(o.BrokerOrderId)).Sum(o=>o.Quantity-(o.FilledQuantity??0m));
            // Adds unowned Prepared or Unknown submissions not yet visible among broker orders at
            // full quantity, so in-flight sells are not missed.
            unsupervisedSell+=owner.IntentIndex.Pending.Where(i=>i.Order.Symbol==symbol&&i.Order.Side==OrderSide.Sell&&!owner.OwnedByCurrentInstance(i)&&i.Kind==ExecutionCommandKind.Submit&&i.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Unknown&&(i.BrokerOrderId==null||!owner.observed.Orders.Any(o=>o.BrokerOrderId==i.BrokerOrderId))).Sum(i=>i.Order.Quantity);
            // Clamped at zero when outside sells exceed the holding.
            return Math.Max(0m,held-unsupervisedSell);
        }
        public bool SupportsLimitOrderAmendment=>owner.broker is SaxoOpenApiBroker or IbkrSocketBroker or IbkrClientPortalBroker or LightspeedExecutionBroker;
    }
    /// <summary>
    /// Merges two orders into the larger quantity and larger prices; a missing price counts as 0
    /// unless both are missing, e.g. limit null versus 10 gives 10.
    /// </summary>
    internal static ExecutionOrder Widen(ExecutionOrder before,ExecutionOrder after)
        =>before with{Quantity=Math.Max(before.Quantity,after.Quantity),
            LimitPrice=before.LimitPrice is null&&after.LimitPrice is null?null:Math.Max(before.LimitPrice??0m,after.LimitPrice??0m),
            StopPrice=before.StopPrice is null&&after.StopPrice is null?null:Math.Max(before.StopPrice??0m,after.StopPrice??0m)};
    /// <summary>
    /// Subtracts the reported fill from the quantity, floored at zero, e.g. 100 with 120 filled
    /// gives 0.
    /// </summary>
    private static ExecutionOrder Remaining(ExecutionOrder value,ref ReportedFill fill)=>value with{Quantity=Math.Max(0m,value.Quantity-fill.filled)};
    /// <summary>
    /// Converts a broker position into a research snapshot and refuses positions whose accounting
    /// fields are missing.
    /// </summary>
    private PositionSnapshot Research(BrokerPosition p)
    {
        if(p.AveragePrice==null||p.Mark==null||p.MarketValue==null||p.RealizedPnl==null||p.Commission==null||p.UnrealizedPnl==null)
            throw ExecutionProtocol.Error("AccountingUnavailable","This strategy requested context.Portfolio, but a broker position lacks required research accounting fields. Use context.TradingPositions for position quantities or context.LiveAccount for broker accounting; unavailable broker values remain null. Update and validate the source, then select that version before restarting.");
        var instrument=connection!.Instruments.Single(i=>i.Symbol==p.Symbol);
        // Only stocks priced in the account currency qualify; an instrument without a currency is
        // treated as the account currency.
        if(instrument.AssetType!="Stock"||(instrument.Currency??connection.Currency)!=connection.Currency)
            throw ExecutionProtocol.Error("AccountingUnavailable","This strategy requested context.Portfolio for broker-valued margin or foreign-currency positions. Use context.TradingPositions for position quantities or context.LiveAccount for broker accounting. Research cash-equity Portfolio accounting is not inferred from broker market value. Update and validate the source, then select that version before restarting.");
        // Notional exposure falls back to market value when the broker gives no account-currency
        // exposure.
        return new PositionSnapshot(p.Symbol,p.Quantity,p.AveragePrice.Value,p.Mark,p.RealizedPnl.Value,p.Commission.Value,p.UnrealizedPnl.Value,p.MarketValue.Value){Currency=connection.Currency,NotionalExposure=p.NotionalExposureInAccountCurrency??p.MarketValue.Value};
    }
}

/*
 * Turns Saxo streaming quote deltas into display-feed prices, and restores limit or stop prices
 * that Saxo leaves as zero on completed orders using the order's confirmed audit history.
 * ApplyDisplayData merges each delta into the subscription's snapshot, checks it against the
 * subscribed instrument, and publishes or invalidates the symbol. PrepareTerminalPriceProofs must
 * run over the activity rows before WithConfirmedTerminalPrice can restore a price. Between them
 * they share terminalPriceProofs, keyed by OrderId and tagged with the connection that produced
 * each entry. Small JSON and diagnostic helpers for order commands follow.
 */
namespace WelviTor.Execution;

using WelviTor.Engine;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed partial class SaxoOpenApiBroker : IExecutionCommandPreflight, IExecutionBroker, IAsyncDisposable, IExecutionInstrumentSelectionConfiguration, IExecutionInstrumentConfiguration, IExecutionHistoryScopedReconciliation, IExecutionScopedReconciliation, IExecutionHistoricalBars, IExecutionBrokerDisplayFeed, IExecutionPositionCloseBroker, IExecutionPositionHistoryBroker {
    private static readonly TimeSpan RequestTimeout=TimeSpan.FromSeconds(15),ConnectionTimeout=TimeSpan.FromSeconds(30),ReconciliationTimeout=TimeSpan.FromSeconds(90);
    /// <summary>
    /// Default session state with no confirmed level, carrying the message shown until a session
    /// level is confirmed.
    /// </summary>
    private static readonly SaxoMarketDataSession UnknownMarketDataSession=new(null,false,"Saxo real-time session level has not been confirmed. Open Data to review session access.");
    private void ApplyDisplayData(ExecutionConnection selected,QuoteSubscription sub,JsonNode payload,string? timestamp){
        // Payloads from a connection that is no longer current are dropped.
        if(!ReferenceEquals(selected,connection))return;
        var data=payload["Data"]?.AsArray()??throw new InvalidDataException("Missing Saxo quote data.");
        foreach(var item in data){
            if(item is not JsonObject update)throw new InvalidDataException("Invalid Saxo quote update.");
            // Identity fields are checked only when the delta carries them; the merged snapshot is
            // checked on every update below.
            if(update.ContainsKey("Uic")&&(long?)update["Uic"]!=sub.Instrument.BrokerInstrumentId||update.ContainsKey("AssetType")&&(string?)update["AssetType"]!=sub.Instrument.AssetType)throw new InvalidDataException("Saxo quote instrument changed.");
            // A deletion clears the snapshot, so the next delta merges onto an empty object.
            if(update.ContainsKey("__meta_deleted")){sub.Snapshot=[];displayFeed.Invalidate(sub.Instrument.Symbol);continue;}
            var updated=SaxoQuoteStreamDecoder.Merge(sub.Snapshot,update);
            if((long?)updated["Uic"]!=sub.Instrument.BrokerInstrumentId||(string?)updated["AssetType"]!=sub.Instrument.AssetType)throw new InvalidDataException("Saxo quote snapshot identity is missing.");
            // A bid or ask change without its own LastUpdated takes the message timestamp, so the
            // quote time follows the price change.
            if(update["Quote"] is JsonObject quote&&(quote.ContainsKey("Bid")||quote.ContainsKey("Ask"))&&timestamp is not null&&!update.ContainsKey("LastUpdated"))updated["LastUpdated"]=timestamp;
            // The snapshot is stored before it is validated, so later deltas still merge onto it
            // even if this update is rejected below.
            sub.Snapshot=updated;
            try{
                var updatedElement=JsonSerializer.SerializeToElement(updated);
                if(S(R(updatedElement,"DisplayAndFormat"),"Currency")!=(sub.Instrument.Currency??selected.Currency))throw new InvalidDataException("Saxo quote currency changed.");
                var visible=ReadQuote(updatedElement);
                // Quote times at or before the Unix epoch, or later than now, are rejected.
                if(visible.Timestamp<=DateTimeOffset.UnixEpoch||visible.Timestamp>clock.GetUtcNow())throw new InvalidDataException("Saxo quote time unavailable.");
                // A missing Delayed flag counts as delayed, because only an explicit false passes
                // as not delayed.
                displayFeed.Update(selected,new BrokerQuote(sub.Instrument.Symbol,visible.Bid,visible.Ask,visible.Timestamp,visible.Delayed!=false,visible.MarketOpen),clock.GetUtcNow());
            }catch{displayFeed.Invalidate(sub.Instrument.Symbol);}
        }
    }
    /// <summary>
    /// A FinalFill row may omit the price, which becomes 0; rows with any other status read the
    /// field through N.
    /// </summary>
    private static decimal ActivityPrice(JsonElement row,string field,string status)=>status=="FinalFill"?OptionalNumber(row,field)??0:N(row,field);
    /// <summary>
    /// True only for a fully filled final order whose required price is 0; StopLimit needs both a
    /// limit and a stop price.
    /// </summary>
    private static bool MissingFinalPrice(BrokerOrder order)=>order.Status=="FinalFill"&&order.Quantity>0&&order.FilledQuantity==order.Quantity&&((order.Type is OrderType.Limit or OrderType.StopLimit&&order.LimitPrice==0)||(order.Type is OrderType.Stop or OrderType.StopLimit&&order.StopPrice==0));
    /// <summary>
    /// Compares instruction fields only, leaving out prices, status, filled quantity and client
    /// reference.
    /// </summary>
    private static bool SameInstruction(BrokerOrder left,BrokerOrder right)=>left.BrokerOrderId==right.BrokerOrderId&&left.Symbol==right.Symbol&&left.Side==right.Side&&left.Type==right.Type&&left.Quantity==right.Quantity&&left.TimeInForce==right.TimeInForce&&left.ExpiresAt==right.ExpiresAt;
    /// <summary>
    /// Throws on any disagreement, then fills only zero prices from the proof: a final LimitPrice
    /// of 0 with a proof of 101.5 becomes 101.5, while a null price stays null.
    /// </summary>
    private static BrokerOrder RestoreFinalPrice(BrokerOrder final,BrokerOrder proof){if(!SameInstruction(final,proof)||final.ClientReference!=null&&proof.ClientReference!=null&&final.ClientReference!=proof.ClientReference||final.LimitPrice is {}limit&&limit!=0&&limit!=proof.LimitPrice||final.StopPrice is {}stop&&stop!=0&&stop!=proof.StopPrice)throw ExecutionProtocol.Error("ReconciliationConflict","Saxo completed order "+final.BrokerOrderId+" disagrees with its broker price history. Original evidence is retained.");return final with{LimitPrice=final.LimitPrice==0?proof.LimitPrice:final.LimitPrice,StopPrice=final.StopPrice==0?proof.StopPrice:final.StopPrice};}
    /// <summary>
    /// Evidence is the sorted raw text of the group's rows, so the same rows in another order keep
    /// the cached proof and skip the audit request.
    /// </summary>
    private async Task PrepareTerminalPriceProofs(ExecutionConnection selected,JsonElement[] activities,CancellationToken token){foreach(var group in activities.Where(row=>S(row,"SubStatus")=="Confirmed").GroupBy(row=>S(row,"OrderId"),StringComparer.Ordinal)){var rows=group.ToArray();var finals=rows.Where(row=>S(row,"Status")=="FinalFill").Select(row=>(Time:Utc(row,"ActivityTime"),Order:ParseActivityOrder(row))).Where(x=>MissingFinalPrice(x.Order)).ToArray();if(finals.Length==0)continue;foreach(var row in rows)Account(row);var evidence=JsonSerializer.Serialize(rows.Select(row=>row.GetRawText()).Order(StringComparer.Ordinal));if(!terminalPriceProofs.TryGetValue(group.Key,out var cached)||!ReferenceEquals(cached.Connection,selected)||cached.Evidence!=evidence){
    // The old entry is removed before the request, so a failed fetch leaves no stale proof behind.
    terminalPriceProofs.Remove(group.Key);var api=await Collection("cs/v1/audit/orderactivities?AccountKey="+E(selected.AccountKey)+"&ClientKey="+E(selected.ClientKey)+"&OrderId="+E(group.Key)+"&EntryType=All&IncludeSubAccounts=false&$top=500",token).ConfigureAwait(false);var candidates=new List<(DateTimeOffset Time,BrokerOrder Order)>();foreach(var row in api){PositionHistoryAccount(row,selected,accountId);if(row.TryGetProperty("ClientKey",out _)&&S(row,"ClientKey")!=selected.ClientKey||S(row,"OrderId")!=group.Key)throw ExecutionProtocol.Error("Account","Saxo price history belongs to another client or order.");if(S(row,"SubStatus")!="Confirmed")continue;var at=Utc(row,"ActivityTime");if(at>clock.GetUtcNow())throw ExecutionProtocol.Error("Response","Saxo order price history has a future timestamp.");candidates.Add((at,ParseActivityOrder(row)));}
    // Only confirmed instructions that carry their required prices and are no later than the
    // earliest final fill count as proof.
    var eligible=candidates.Where(x=>x.Order.Status is "Placed" or "Changed" or "Fill"&&x.Time<=finals.Min(f=>f.Time)&&(x.Order.Type is not (OrderType.Limit or OrderType.StopLimit)||x.Order.LimitPrice>0)&&(x.Order.Type is not (OrderType.Stop or OrderType.StopLimit)||x.Order.StopPrice>0)).ToArray();
    if(eligible.Length==0){
    // A null proof is cached so unchanged evidence is not fetched again; at 10,000 entries the
    // whole cache is cleared.
    if(terminalPriceProofs.Count>=10_000)terminalPriceProofs.Clear();terminalPriceProofs[group.Key]=(selected,evidence,null);continue;}
    // Candidates that share the latest time must agree on both instruction and prices, otherwise
    // no price is chosen.
    var latestTime=eligible.Max(x=>x.Time);var latest=eligible.Where(x=>x.Time==latestTime).ToArray();var proof=latest[0].Order;foreach(var candidate in latest){if(!SameInstruction(candidate.Order,proof)||candidate.Order.LimitPrice!=proof.LimitPrice||candidate.Order.StopPrice!=proof.StopPrice||candidate.Order.ClientReference!=null&&proof.ClientReference!=null&&candidate.Order.ClientReference!=proof.ClientReference)throw ExecutionProtocol.Error("ReconciliationConflict","Saxo order "+group.Key+" has differing confirmed price instructions. Review its broker history; Studio has not guessed a price.");}
    // RestoreFinalPrice is called here only to throw on conflict. The audit history must also hold
    // a matching FinalFill with the same filled quantity and prices that are 0 or equal to the
    // proof.
    foreach(var final in finals){RestoreFinalPrice(final.Order,proof);if(!candidates.Any(x=>x.Order.Status=="FinalFill"&&SameInstruction(x.Order,final.Order)&&x.Order.FilledQuantity==final.Order.FilledQuantity&&(x.Order.ClientReference==null||final.Order.ClientReference==null||x.Order.ClientReference==final.Order.ClientReference)&&(x.Order.LimitPrice==0||x.Order.LimitPrice==proof.LimitPrice)&&(x.Order.StopPrice==0||x.Order.StopPrice==proof.StopPrice)))throw ExecutionProtocol.Error("Response","Saxo has not corroborated the completed state for order "+group.Key+". Retry Reconcile account after reviewing its broker history.");}
    if(terminalPriceProofs.Count>=10_000)terminalPriceProofs.Clear();terminalPriceProofs[group.Key]=(selected,evidence,proof);}}}
    /// <summary>
    /// Without a proof from the current connection, zero prices become null, so a 0 limit is shown
    /// as unknown and never as a price of zero.
    /// </summary>
    private BrokerOrder WithConfirmedTerminalPrice(BrokerOrder order)=>MissingFinalPrice(order)?terminalPriceProofs.TryGetValue(order.BrokerOrderId,out var proof)&&ReferenceEquals(proof.Connection,connection)&&proof.Order is {} caught?RestoreFinalPrice(order,caught):order with{LimitPrice=order.LimitPrice==0?null:order.LimitPrice,StopPrice=order.StopPrice==0?null:order.StopPrice}:order;
    private sealed record SaxoJsonResponse(JsonElement Body,int StatusCode,string[]? DiagnosticSecrets=null);
    /// <summary>
    /// Formats with the invariant culture, so decimals always use a dot.
    /// </summary>
    private static void AddDifference<T>(string field,T expected,T observed,List<string> differences){if(!EqualityComparer<T>.Default.Equals(expected,observed))differences.Add(FormattableString.Invariant($"{field}: requested {expected}, broker {observed}"));}
    /// <summary>
    /// Builds a failed result with the outcome "BrokerOutcomeUnknown", adding a Response-stage
    /// diagnostic with the HTTP status and an optional code.
    /// </summary>
    private BrokerCommandResult KnownBrokerReject(ExecutionCommand command,SaxoJsonResponse received,ExecutionCommandFailureReason reason,string? code=null)=>new(false,command.BrokerOrderId,"BrokerOutcomeUnknown",true){CommandDiagnostic=new ExecutionCommandDiagnostic(Provider,ExecutionCommandFailureStage.Response,reason,received.StatusCode,code)};
    /// <summary>
    /// A property that is present but JSON null counts as absent.
    /// </summary>
    internal static bool IsPresent(JsonElement value,string name)=>value.TryGetProperty(name,out var field)&&field.ValueKind!=JsonValueKind.Null;
    /// <summary>
    /// An Orders value that is not an array counts as non-empty; only an empty array or null counts
    /// as empty.
    /// </summary>
    internal static bool HasNonEmptyList(JsonElement value)=>value.TryGetProperty("Orders",out var orders)&&orders.ValueKind!=JsonValueKind.Null&&(orders.ValueKind!=JsonValueKind.Array||orders.GetArrayLength()!=0);
    internal static BrokerOrder WithoutWireOnlyFields(BrokerOrder order)=>order with{ClientReference=null,SubmittedUtc=null};
    /// <summary>
    /// Clears the fields WithoutWireOnlyFields clears, plus FilledQuantity, and sets Status to an
    /// empty string.
    /// </summary>
    internal static BrokerOrder WithoutConfirmationMetadata(BrokerOrder order)=>order with{ClientReference=null,FilledQuantity=null,Status="",SubmittedUtc=null};
    private sealed partial record ConversionPair(int Uic,string Symbol,string Currency,bool Inverse);
    /// <summary>
    /// Only trade commands get a new exception with the same code and message plus a diagnostic;
    /// any other error is returned unchanged.
    /// </summary>
    private ExecutionException WithCommandDiagnostic(ExecutionException error,bool trade,ExecutionCommandFailureStage stage,int? httpStatus)=>trade?new ExecutionException(error.Code,error.Message){CommandDiagnostic=ExecutionCommandDiagnostics.FromException(error,Provider,stage,httpStatus)}:error;
}

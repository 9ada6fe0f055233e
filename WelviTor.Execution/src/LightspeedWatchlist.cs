/*
 * Keeps a capped on-disk log of execution faults and rebuilds a broker position history from
 * recorded fills. Faults are appended to a JSON archive under the workspace, keeping the newest 32
 * and writing through a temporary file. Fill history checks a complete snapshot, removes duplicate
 * fills by id, and matches fills per symbol first-in first-out, starting with a seed lot for
 * quantity the fills do not explain. The result is a set of closed positions and still-open
 * entries.
 */
using WelviTor.Engine;

namespace WelviTor.Execution;
internal sealed class ExecutionFaultHistory
{
    private readonly string path;
    public ExecutionFaultHistory(string workspace)=>path=Path.Combine(workspace,"execution","fault-history-v1.json");
    /// <summary>
    /// Returns false for the listed I/O, JSON, argument and execution errors; any other exception
    /// still propagates.
    /// </summary>
    public bool Append(ExecutionFaultRecord fault)
    {
        try
        {
            ExecutionProtocol.SafePath(path);
            var faults=Array.Empty<ExecutionFaultRecord>();
            // An archive over 2 MiB is not read, so it is treated as empty and replaced by this
            // write.
            if(File.Exists(path)&&new FileInfo(path).Length<=2*1024*1024)
            {
                try
                {
                    var archive=System.Text.Json.JsonSerializer.Deserialize<Archive>(File.ReadAllBytes(path),ExecutionProtocol.JsonOptions);
                    // An unknown schema or more than 32 stored faults discards the old contents,
                    // as does malformed JSON caught below.
                    if(archive is not null&&archive.SchemaVersion is 1&&archive.Faults is {Length:<=32})
                        faults=archive.Faults.Where(f=>f is not null).ToArray();
                }catch(System.Text.Json.JsonException){}
            }
            // With 32 faults already stored, the oldest one is dropped to make room.
            var next=new Archive(1,faults.Append(fault).TakeLast(32).ToArray());
            var temporary=path+".tmp";
            ExecutionProtocol.SafePath(temporary);
            File.WriteAllBytes(temporary,System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(next,ExecutionProtocol.JsonOptions));
            // If the write above fails, the previous archive is left untouched rather than
            // truncated.
            File.Move(temporary,path,true);
            return true;
        }catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or ExecutionException or System.Text.Json.JsonException or ArgumentException)
        {
            return false;
        }
    }
    private sealed record Archive(int SchemaVersion,ExecutionFaultRecord[] Faults);
}
public static class ExecutionFillHistory
{
    private sealed record Lot(BrokerFill? Fill,decimal Remaining,int Direction);
    public static BrokerPositionHistory Build(BrokerSnapshot snapshot,ExecutionInstrument[] instruments,DateTimeOffset now)
    {
        // Exactly one position per symbol is required; the dictionary built below would throw on
        // duplicates.
        if(!snapshot.Complete||snapshot.Fills.Length>10000||snapshot.Positions.GroupBy(p=>p.Symbol).Any(g=>g.Count()!=1))
            throw ExecutionProtocol.Error("HistoryUnavailable","Complete account positions are needed to attribute recorded fills.");
        var unique=new Dictionary<string,BrokerFill>(StringComparer.Ordinal);
        foreach(var fill in snapshot.Fills)
        {
            // A repeated fill id must be record-equal to the earlier fill; identical repeats are
            // then skipped by TryAdd.
            if(string.IsNullOrWhiteSpace(fill.FillId)||string.IsNullOrWhiteSpace(fill.Symbol)||fill.Quantity<=0||fill.Price<=0||!Enum.IsDefined(fill.Side)||fill.TimestampUtc.Offset!=TimeSpan.Zero||fill.TimestampUtc>now||unique.TryGetValue(fill.FillId,out var previous)&&previous!=fill)
                throw ExecutionProtocol.Error("HistoryUnavailable","Recorded fills contain conflicting or invalid history evidence.");
            unique.TryAdd(fill.FillId,fill);
        }
        var closed=new List<BrokerClosedPosition>();var entries=new List<BrokerPositionEntry>();
        // Fills are sorted by time before grouping, which the FIFO matching depends on.
        var bySymbol=unique.Values.OrderBy(f=>f.TimestampUtc).GroupBy(f=>f.Symbol).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.Ordinal);
        var broker=snapshot.Positions.ToDictionary(p=>p.Symbol,StringComparer.Ordinal);
        var currency=instruments.ToDictionary(i=>i.Symbol,i=>i.Currency??snapshot.Account.Currency,StringComparer.Ordinal);
        foreach(var symbol in broker.Keys.Concat(bySymbol.Keys).Distinct(StringComparer.Ordinal))
        {
            var fills=bySymbol.GetValueOrDefault(symbol)??Array.Empty<BrokerFill>();
            // This is the holding the recorded fills do not explain. For example, a broker
            // position of 10 with one recorded buy of 4 gives 6.
            var net=(broker.GetValueOrDefault(symbol)?.Quantity??0m)-fills.Sum(f=>f.Side is OrderSide.Buy?f.Quantity:-f.Quantity);
            var queue=new LinkedList<Lot>();
            // The unexplained quantity becomes the oldest lot, with no fill, price or time.
            if(net!=0m)queue.AddLast(new Lot(null,Math.Abs(net),Math.Sign(net)));
            string pnlCurrency=currency.GetValueOrDefault(symbol,snapshot.Account.Currency);
            foreach(var fill in fills)
            {
                var fillDirection=fill.Side is OrderSide.Buy?1:-1;var remaining=fill.Quantity;
                // All queued lots share one direction, so only a fill of the opposite side
                // consumes lots.
                while(remaining>0&&queue.First is {} node&&node.Value.Direction!=fillDirection)
                {
                    var lot=node.Value;var matched=Math.Min(remaining,lot.Remaining);
                    // PnL is (exit − entry) × quantity × direction. A buy lot at 100 closed by a
                    // sell of 3 at 110 gives 30. Seed lots give null PnL.
                    closed.Add(new(string.Concat("fifo:",closed.Count),symbol,lot.Direction>0?OrderSide.Buy:OrderSide.Sell,matched,lot.Fill?.Price,fill.Price,lot.Fill?.TimestampUtc,fill.TimestampUtc){RealizedPnl=lot.Fill is null?null:(fill.Price-lot.Fill.Price)*matched*lot.Direction,PnlCurrency=lot.Fill is null?null:pnlCurrency});
                    remaining-=matched;
                    if(matched==lot.Remaining)queue.RemoveFirst();else node.Value=lot with{Remaining=lot.Remaining-matched};
                }
                // Any leftover quantity opens a lot on the fill's side, which flips the position.
                if(remaining>0)queue.AddLast(new Lot(fill,remaining,fillDirection));
            }
            entries.AddRange(queue.Select(l=>new BrokerPositionEntry(symbol,l.Remaining*l.Direction,l.Fill?.TimestampUtc){Id=l.Fill?.FillId,OpenPrice=l.Fill?.Price}));
        }
        // Only the most recent 10000 closed matches are kept.
        return new(snapshot.Account.AccountKey,closed.TakeLast(10000).ToArray(),entries.ToArray(),now)
        {
            IsExecutionDerived=true,
            SourceDescription="Recorded Lightspeed fills · FIFO attribution · gross PnL in instrument currency, excluding fees. Older unrecorded entries have blank entry price, time and PnL."
        };
    }
}
public sealed record ExecutionDiscoveryContext(BrokerProvider Provider,BrokerEnvironment Environment,string AccountKey,string ClientKey,string Currency);

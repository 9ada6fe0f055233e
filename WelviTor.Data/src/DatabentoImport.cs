/*
 * Reads Databento DBN files by running an external Python bridge, whose hash is pinned, to inspect
 * the file header, then turns that header into one import request per symbol. InspectAsync checks
 * the reader paths and the bridge hash, runs the bridge on the file and collects its output up to
 * a size limit. It then validates the returned JSON against the expected bridge identity and
 * pinned library versions. Prepare maps the schema to a data kind, feed mode, field list and bar
 * interval, and Profile supplies instrument terms. The trailing records carry storage compaction
 * and cleanup counts.
 */
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelviTor.Engine;
using WelviTor.StrategyHost;
namespace WelviTor.Data;
public static class DatabentoImport
{
    public static async Task<DbnInspection> InspectAsync(string path,BinaryImportOptions? reader,CancellationToken token=default)
    {
        reader=BundledImportReader.Bind(reader);
        if(!Path.IsPathFullyQualified(path)||!File.Exists(path))throw new ArgumentException("Choose an existing absolute DBN path.");
        // The bridge hash is checked here before launch and again after the run, so a bridge file
        // replaced during the run is still rejected.
        if(!Path.IsPathFullyQualified(reader.PythonPath)||!Path.IsPathFullyQualified(reader.BridgePath)||!File.Exists(reader.PythonPath)||
            !File.Exists(reader.BridgePath)||!BinaryImport.ValidHash(reader.BridgeSha256)||BinaryImport.FileHash(reader.BridgePath)!=reader.BridgeSha256)
            throw new InvalidDataException("The configured DBN reader is unavailable or changed. Installed versions include a reader; repair or reinstall QR Studio, or correct an explicitly configured custom reader.");
        var start=new ProcessStartInfo(reader.PythonPath){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // -I runs Python in isolated mode, ignoring environment variables and the user site
        // directory, and -B stops it writing bytecode files.
        start.ArgumentList.Add("-I");start.ArgumentList.Add("-B");start.ArgumentList.Add(reader.BridgePath);start.ArgumentList.Add("--inspect-dbn");start.ArgumentList.Add(path);
        using var p=Process.Start(start)??throw new IOException("Cannot start the local DBN reader.");
        // Both streams start draining before the wait, so a full pipe cannot stall the child; the
        // linked source ends the wait on caller cancellation or after ten minutes.
        var stdout=ReadBounded(p.StandardOutput);var stderr=ReadBounded(p.StandardError);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try{await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false);}
        catch{if(!p.HasExited)p.Kill(true);throw;}
        var json=await stdout.ConfigureAwait(false);var error=await stderr.ConfigureAwait(false);
        if(p.ExitCode!=0)throw new InvalidDataException(error);
        var info=JsonSerializer.Deserialize<DbnInspection>(json,new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidDataException("The DBN header was empty.");
        // The versions map is sorted by key and joined, so
        // {"databento-dbn":"0.69.0","databento":"0.86.0"} becomes
        // "databento=0.86.0;databento-dbn=0.69.0" and must match exactly; any extra or missing
        // package fails.
        if(info.SchemaVersion!=1||info.BridgeVersion!="welvitor-binary-bridge-1"||info.BridgeSha256!=reader.BridgeSha256||
            BinaryImport.FileHash(reader.BridgePath)!=reader.BridgeSha256||
            !BinaryImport.ValidHash(info.SourceSha256)||info.Symbols==null||info.Symbols.Length is <1 or>1024||info.Versions==null||
            string.Join(";",info.Versions.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Key+"="+x.Value))!="databento=0.86.0;databento-dbn=0.69.0")
            throw new InvalidDataException("DBN reader identity, version or symbol mappings are invalid.");
        return info;
    }
    public static ImportRequest[] Prepare(string path,DbnInspection info,BinaryImportOptions reader)
    {
        // Any "ohlcv-" prefix counts as a bar, but a bar schema without an interval below, such as
        // "ohlcv-5m", gets 0 and is rejected by the schema check.
        var kind=info.Schema=="trades"?DataKind.Trade:info.Schema.StartsWith("ohlcv-",StringComparison.Ordinal)?DataKind.Bar:DataKind.Quote;
        var mode=kind==DataKind.Trade?ExecutionFeedMode.Trade:kind==DataKind.Bar?ExecutionFeedMode.BarOpen:ExecutionFeedMode.Quote;
        // Seconds per bar; "ohlcv-1m" gives 60, which becomes 60 × TicksPerSecond = 600,000,000
        // ticks in the layout.
        var interval=info.Schema switch{"ohlcv-1s"=>1,"ohlcv-1m"=>60,"ohlcv-1h"=>3600,"ohlcv-1d"or"ohlcv-eod"=>86400,_=>0};
        if(info.Schema is not "trades" and not "mbo" and not "mbp-1" and not "tbbo" and not "bbo-1s" and not "bbo-1m" && interval==0)
            throw new NotSupportedException("Unsupported DBN schema: "+info.Schema);
        var fields=kind==DataKind.Trade ?new[]{"timestamp","price","volume"} : kind==DataKind.Bar ? new[]{"timestamp","open","high","low","close","volume"} :
            new[]{"timestamp","bid","ask","bidSize","askSize"};
        return info.Symbols.Select(item=>{
            var profile=Profile(info.Dataset,item.Symbol,mode);
            var key=info.SourceSha256+"|"+info.Schema+"|"+item.Symbol+"|receive-v1";
            // The id depends only on source hash, schema and symbol, so importing the same file
            // again yields the same 40-hex-character ids.
            var id="dbn_"+Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0,40);
            var dataset=new DatasetMetadata(info.StartUtc.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+" · "+item.Symbol+" · "+info.Schema.ToUpperInvariant(),
                id,"Databento",kind,profile,PriceBasis.Raw){SourceSchema=info.Schema};
            // Field names map to themselves; the interval is null for trade and quote schemas,
            // where it is 0.
            var layout=new CsvLayout(fields.ToDictionary(x=>x,x=>x,StringComparer.Ordinal),',',new TimestampRule(TimestampMode.ExplicitOffset),
                kind==DataKind.Bar?BarStamp.Open:null,interval<=0?null:(long)interval*TimeSpan.TicksPerSecond)
            { SourceIdentifiers=new Dictionary<string,string>{["instrument_id"]=item.InstrumentId.ToString(CultureInfo.InvariantCulture)} };
            // Each symbol gets its own copy of the reader options filtered to its instrument id;
            // trade and quote rows are stamped with ts_recv, while bars keep the default.
            return DataProtocol.Snapshot(new ImportRequest(Path.GetFullPath(path),DataFormat.DbnZstd,dataset,layout)
            { ExpectedSourceSha256=info.SourceSha256,Binary=reader with{DbnInstrumentId=item.InstrumentId,AllowSubTickNormalization=true,
                TimestampSource=kind==DataKind.Bar?null:"ts_recv"} });
        }).ToArray();
    }
    public static InstrumentConfig Profile(string dataset,string symbol,ExecutionFeedMode mode)
    {
        // Matches continuous forms such as "GC.c.0" and month-coded contracts such as "GCZ4" or
        // "GCZ2024".
        if(dataset=="GLBX.MDP3" && Regex.IsMatch(symbol,"^GC(?:\\.[cvn]\\.[0-9]+|[FGHJKMNQUVXZ][0-9]{1,4})$",RegexOptions.CultureInvariant))
            return new InstrumentConfig(symbol,"USD",mode,.1m,1,100,InstrumentAccounting.Futures);
        if(dataset is "XNAS.ITCH"or"EQUS.MINI"or"XNYS.PILLAR"or"XASE.PILLAR"or"ARCX.PILLAR"or"EQUS.SUMMARY"or"EQUS.ALL")
            return new InstrumentConfig(symbol,"USD",mode);
        throw new InvalidOperationException($"The DBN header identifies {symbol} ({dataset}) but does not include its currency or contract multiplier. "+
            "Use Review file to supply those details; they were not guessed.");
    }
    /// <summary>
    /// Reading continues after the limit so the child never blocks on a full pipe; the excess is
    /// discarded and the call then throws.
    /// </summary>
    static async Task<string> ReadBounded(StreamReader reader)
    {
        var text=new StringBuilder();var buffer=new char[4096];bool tooLarge=false;
        while(await reader.ReadAsync(buffer).ConfigureAwait(false)is var n and>0)
            if(text.Length+n<=262144)text.Append(buffer,0,n);else tooLarge=true;
        if(tooLarge)throw new InvalidDataException("DBN inspection response exceeded its size limit.");return text.ToString();
    }
}
public sealed record DatasetCompactionResult(string DatasetId,string Status,string? Detail=null);
public sealed record StorageCompactionProgress(long Examined,long Compacted,long AlreadyCompact,long Skipped,long Failed,DatasetCompactionResult? Last=null)
{
    /// <summary>
    /// Protected is not a positional parameter, so it can only be set through an initializer or a
    /// with-expression.
    /// </summary>
    public long Protected { get; init; }
}
public sealed record StorageCompactionSummary(StorageCompactionProgress Progress,bool Cancelled);
public sealed record StorageObjectCleanup(long ReferencedObjects,long RemovedObjects,long RemovedFileBytes);

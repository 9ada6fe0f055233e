/*
 * Validates J-Quants history requests, turns them into API URLs, and describes a downloaded
 * archive as a zipped-CSV import. Snapshot runs first: it checks the request and returns a copy
 * with a normalized code. UriFor is then called once per page, with the previous page's pagination
 * token. Import maps the history kind to a data kind, column names and size limits. The records at
 * the end carry the fetch receipt and an optional dataset.
 */
namespace WelviTor.Providers;

using System.Globalization;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Text.Json;

public static class JQuantsHistoryProtocol
{
    public const string Base="https://api.jquants.com/v2";
    public const int MaximumPages=500;
    public const int MaximumSelectedRows=5_000_000;
    public const long MaximumJsonBytes=256L*1024*1024;
    public const long MaximumBulkFileBytes=32L*1024*1024*1024;
    public const long MaximumBulkTotalBytes=48L*1024*1024*1024;
    public const long MaximumExpandedBytes=256L*1024*1024*1024;
    public const long MaximumCsvBytes=2L*1024*1024*1024;
    public static JQuantsHistoryRequest Snapshot(JQuantsHistoryRequest request)
    {
        if(request is null||!Enum.IsDefined(request.Kind)||!Enum.IsDefined(request.Availability))
            throw JQuantsProtocol.Error("InvalidRequest","Choose a supported J-Quants history type and information timing.");
        // Code, date, licence and step checks come from the daily-price validator, fed a Raw-basis
        // daily request built from the same fields.
        JQuantsDailyRequest prices=JQuantsProtocol.Snapshot(new JQuantsDailyRequest(request.Code,request.From,request.Through,WelviTor.Data.PriceBasis.Raw,request.AcceptResearchConventions,request.ConfirmLicensedUse,request.PriceTickSize,request.QuantityStep));
        // Compares day numbers, so a difference of 36,600 still passes, giving 36,601 calendar
        // days counted inclusively.
        if(request.Through.DayNumber-request.From.DayNumber>36_600)throw JQuantsProtocol.Error("Limit","Choose a date range of at most 100 years.");
        // A difference of 30 means 31 inclusive days. For example, Jan 1 through Jan 31 passes,
        // but Jan 1 through Feb 1 (difference 31) throws.
        if(request.Kind==JQuantsHistoryKind.TradeTicks&&request.Through.DayNumber-request.From.DayNumber>30)
            throw JQuantsProtocol.Error("Limit","Download trade archives in ranges of at most 31 days. Files contain every issue and can be several GB.");
        // Returns a copy that differs only in carrying the code as normalized by the daily-price
        // snapshot.
        return request with {Code=prices.Code};
    }
    public static string Endpoint(JQuantsHistoryKind kind)=>kind switch
    {
        JQuantsHistoryKind.MinuteBars=>"/equities/bars/minute",
        JQuantsHistoryKind.TradeTicks=>"/equities/trades",
        JQuantsHistoryKind.Fundamentals=>"/fins/summary",
        JQuantsHistoryKind.FinancialStatements=>"/fins/details",
        _=>throw JQuantsProtocol.Error("InvalidRequest","Unknown history type.")
    };
    internal static string UriFor(JQuantsHistoryRequest request,string? token)
    {
        string url=Base+Endpoint(request.Kind)+"?code="+Uri.EscapeDataString(request.Code);
        // Only minute bars send a date window. The other kinds are queried by code alone.
        if(request.Kind==JQuantsHistoryKind.MinuteBars)url+="&from="+Date(request.From)+"&to="+Date(request.Through);
        // The first page is requested with a null token. Later pages append the escaped token as
        // pagination_key.
        return url+(token is null?"":"&pagination_key="+Uri.EscapeDataString(token));
    }
    internal static string Date(DateOnly day)=>day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts to UTC first, so the literal Z suffix is accurate, and keeps seven
    /// fractional-second digits.
    /// </summary>
    internal static string Stamp(DateTimeOffset time)=>time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",CultureInfo.InvariantCulture);
    internal static WelviTor.Data.ImportRequest Import(string archive,JQuantsHistoryRequest request)
    {
        // Minute bars become bars and trade ticks become trades. Fundamentals and financial
        // statements both fall through to information.
        WelviTor.Data.DataKind kind=request.Kind==JQuantsHistoryKind.MinuteBars?WelviTor.Data.DataKind.Bar:request.Kind==JQuantsHistoryKind.TradeTicks?WelviTor.Data.DataKind.Trade:WelviTor.Data.DataKind.Information;
        // Each expected column maps to itself under ordinal comparison, so header names must match
        // exactly, including case.
        Dictionary<string,string> names=(kind==WelviTor.Data.DataKind.Bar?new[]{"timestamp","open","high","low","close","volume"}:kind==WelviTor.Data.DataKind.Trade?new[]{"timestamp","price","volume"}:new[]{"timestamp","provider","eventId","category","headline","sourceUrl","publishedUtc","snapshotFetchedUtc","timingBasis","metricsJson"}).ToDictionary(x=>x,x=>x,StringComparer.Ordinal);
        // Only trades use trade execution feed mode; bars and information use bar-open.
        // Information gets an unspecified price basis. The first size limit is 54 GiB for trade
        // ticks and 12 GiB for the other kinds.
        return new(archive,WelviTor.Data.DataFormat.ZipCsv,new("J-Quants "+request.Code+" "+request.Kind,"jq_"+request.Kind.ToString().ToLowerInvariant()+"_"+request.Code,"JQuantsV2",kind,new(request.Code,"JPY",kind==WelviTor.Data.DataKind.Trade?WelviTor.Engine.ExecutionFeedMode.Trade:WelviTor.Engine.ExecutionFeedMode.BarOpen,request.PriceTickSize,request.QuantityStep),kind==WelviTor.Data.DataKind.Information?WelviTor.Data.PriceBasis.Unspecified:WelviTor.Data.PriceBasis.Raw),new(names,',',new(WelviTor.Data.TimestampMode.ExplicitOffset,null,null),kind==WelviTor.Data.DataKind.Bar?WelviTor.Data.BarStamp.Open:null,kind==WelviTor.Data.DataKind.Bar?600_000_000L:null),"data.csv",new((request.Kind==JQuantsHistoryKind.TradeTicks?54L:12L)*1024L*1024*1024,MaximumCsvBytes,17_179_869_184L,MaximumSelectedRows,1_048_576,128));
    }
}
public sealed record JQuantsHistoryReceipt(
 int SchemaVersion,string Provider,string NormalizationVersion,DateTimeOffset FetchedUtc,JQuantsHistoryRequest Request,
 string TimingConvention,string Coverage,JQuantsCaptureFile[] Files,long SourceRows,long ImportedRows,long ExcludedRows,
 SortedDictionary<string,string> MetricLabels,string CsvSha256,long CsvBytes);
public sealed record JQuantsHistoryResult(WelviTor.Data.DatasetManifest? Dataset,JQuantsHistoryReceipt Receipt)
{
    /// <summary>
    /// True only when a dataset was produced. A receipt can still exist when nothing was imported.
    /// </summary>
    public bool HasData=>Dataset is not null;
}

/*
 * Fetches up to a week of one-minute OHLCV bars for one symbol from Databento's historical HTTP
 * API and validates them for charting. ReadAsync checks its inputs and asks
 * metadata.get_dataset_range for the dataset's window. It clamps a 7-day span to that window and
 * to the caller's clock, then posts timeseries.get_range and passes the JSON-lines body to
 * ParseBars. ReadBody enforces HTTP success and a byte cap, and ReadAsync turns other failures
 * into an ExecutionException, except when the caller cancels. A static list of dataset identifiers
 * with display names follows.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WelviTor.Execution;

/// <summary>Reads Databento OHLCV bars for charting. This does not alter live-session capture.</summary>
public sealed class DatabentoChartHistory : IDisposable
{
    private readonly HttpClient http;
    private const string Origin = "https://hist.databento.com/v0/";
    public DatabentoChartHistory(HttpMessageHandler? handler = null)
    {
        // Redirects are not followed, so a 3xx reply fails the success check in ReadBody. With
        // decompression off, the byte cap counts bytes exactly as sent.
        HttpMessageHandler instance = handler ?? new HttpClientHandler { AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None };
        // This 30-second timeout applies to each request. ReadAsync adds its own 45-second
        // deadline covering both requests.
        http = new HttpClient(instance); http.Timeout = TimeSpan.FromSeconds(30);
    }
    public async Task<DatabentoMinuteHistory> ReadAsync(string dataset, LiveSymbolMapping mapping, string key,
        DateTimeOffset now, CancellationToken token = default)
    {
        // The dataset must be 1–64 ASCII letters, digits or dots. The provider symbol may not be
        // ALL_SYMBOLS or contain commas, pipes or control characters, so the symbols form field
        // holds exactly one symbol.
        if (string.IsNullOrWhiteSpace(dataset) || dataset.Length > 64 || !dataset.All(c =>
            char.IsAsciiLetterOrDigit(c) || c == '.') || mapping is null ||
            string.IsNullOrWhiteSpace(mapping.Symbol) || string.IsNullOrWhiteSpace(mapping.ProviderSymbol) ||
            mapping.ProviderSymbol.Length > 128 ||
            mapping.ProviderSymbol == "ALL_SYMBOLS" || mapping.ProviderSymbol.Any(c =>
            char.IsControl(c) || c is ',' or '|') ||
            string.IsNullOrWhiteSpace(key) || key.Length > 4096 || key.Any(char.IsControl))
            throw Error("Choose one explicit Databento dataset and symbol, and connect its feed first.");
        // The linked deadline cancels after 45 seconds overall. The catch filters tell its
        // cancellation apart from the caller's, which is rethrown unchanged.
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource
                .CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(45));
            using var metadata = Request(HttpMethod.Get, "metadata.get_dataset_range?dataset=" +
                Uri.EscapeDataString(dataset), key);
            string body = await ReadBody(metadata, 128 * 1024, deadline.Token).ConfigureAwait(false);
            using JsonDocument range = JsonDocument.Parse(body); var r = range.RootElement;
            // When the response has a "schema" object, the start and end of its ohlcv-1m entry
            // replace the top-level ones.
            if (r.TryGetProperty("schema", out var schema)) r = schema.GetProperty("ohlcv-1m");
            var first = ParseDate(r.GetProperty("start").GetString()!);
            var available = ParseDate(r.GetProperty("end").GetString()!);
            // The end is the earlier of the data's end and now, floored to the minute. For
            // example, now at 14:37:25 with later data gives an end of 14:37:00 and a start seven
            // days earlier.
            var end = MinuteFloor(available < now ? available : now);
            var start = end.AddDays(-7);
            // If the data begins inside the week, the start moves to the first whole minute at or
            // after it. A first time of 09:30:00 stays, and 09:30:15 becomes 09:31:00.
            if (start < first) start = MinuteFloor(first).AddMinutes(first == MinuteFloor(first) ? 0 : 1);
            // An empty or inverted window returns no bars without sending the second request.
            if (end <= start) return new(dataset, mapping.ProviderSymbol, mapping.Symbol, [], start, end);
            using var request = Request(HttpMethod.Post, "timeseries.get_range", key);
            // Integer prices and nanosecond timestamps are what ParseBars expects, and map_symbols
            // adds the "symbol" field it checks. The limit of 10081 is one above ParseBars' 10080
            // cap, so an oversized reply fails there instead of being cut short.
            request.Content = new FormUrlEncodedContent(new Dictionary<string,string>{
                ["dataset"]=dataset,["symbols"]=mapping.ProviderSymbol,["schema"]="ohlcv-1m",["stype_in"]="raw_symbol",
                ["stype_out"]="instrument_id",["encoding"]="json",["compression"]="none",["pretty_px"]="false",
                ["pretty_ts"]="false",["map_symbols"]="true",["limit"]="10081",
                ["start"]=start.ToString("O",CultureInfo.InvariantCulture),["end"]=end.ToString("O",CultureInfo.InvariantCulture)});
            var bars = ParseBars(await ReadBody(request, 8 * 1024*1024, deadline.Token).ConfigureAwait(false),
                mapping.ProviderSymbol, start, end);
            return new(dataset, mapping.ProviderSymbol, mapping.Symbol, bars, start, end);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (ExecutionException) { throw; }
        catch (OperationCanceledException) { throw Error(
            "Databento history timed out. Captured live bars remain available; use Refresh history to retry."); }
        catch { throw Error(
            "Databento history could not be read or validated. Captured live bars remain available; use Refresh history to retry."); }
    }
    /// <summary>
    /// Basic authentication uses the key as user name with an empty password.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method,string path,string key)=>new(method,Origin+path){
        Headers={Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(key+":")))}};
    private async Task<string> ReadBody(HttpRequestMessage request,int limit,CancellationToken token)
    {
        // Reading only the headers first lets the size checks run before the whole body is
        // buffered.
        using var response = await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw Error(
            "Databento history returned HTTP "+(int)response.StatusCode+
            ". Check historical-data access and retry with Refresh history. Captured live bars remain available.");
        // A missing Content-Length compares as false here, so only the streaming check below
        // applies.
        var length = response.Content.Headers.ContentLength; if (length > limit) throw Error(
            "Databento history exceeded the chart size limit.");
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream(); byte[] chunk = new byte[16 * 1024]; int read;
        while ((read=await source.ReadAsync(chunk,token).ConfigureAwait(false))>0)
        { if (buffer.Length+read>limit) throw Error("Databento history exceeded the chart size limit."); buffer.Write(chunk,0,read); }
        // Strict decoding throws on invalid UTF-8, and ReadAsync's catch-all reports that as a
        // validation failure.
        return new UTF8Encoding(false,throwOnInvalidBytes:true).GetString(buffer.ToArray());
    }
    public static BrokerHistoricalBar[] ParseBars(string text,string providerSymbol,DateTimeOffset start,DateTimeOffset end)
    {
        // Keying by bar start returns the bars in time order and collapses repeated minutes.
        var rows=new SortedDictionary<DateTimeOffset,BrokerHistoricalBar>(); int count=0;
        using var reader=new StringReader(text); string? line;
        while((line=reader.ReadLine())!=null) { if(string.IsNullOrWhiteSpace(line))continue;
            // Blank lines are not counted. The 10080 limit equals 7 days × 1440 minutes.
            if(++count>10080||line.Length>8192) throw Error("Databento history exceeded the chart record limit.");
            using var document=JsonDocument.Parse(line,new JsonDocumentOptions{MaxDepth=8}); var row=document.RootElement;
            decimal Price(string field)
            { long value=long.Parse(row.GetProperty(field).ToString(),CultureInfo.InvariantCulture);
              if(value<=0||value==long.MaxValue)throw Error("Databento history returned an invalid price.");
              return (decimal)value/1_000_000_000m; }
            var header=row.GetProperty("hd");
            // Every record must carry the requested symbol and an rtype of 33.
            if(row.GetProperty("symbol").GetString()!=providerSymbol || header.GetProperty("rtype").GetInt32()
                !=33)throw Error(
                "Databento history returned a different symbol or schema.");
            ulong time=ulong.Parse(header.GetProperty("ts_event").ToString(),CultureInfo.InvariantCulture);
            // The nanosecond timestamp is divided by 100 to get .NET ticks. It must sit on an
            // exact minute and fall in [start, end).
            var timestamp=DateTimeOffset.UnixEpoch.AddTicks(checked((long)(time/100UL)));
            if(time%60_000_000_000UL!=0||timestamp<start||timestamp>=end)throw Error(
                "Databento history returned an out-of-range interval.");
            ulong volume=ulong.Parse(row.GetProperty("volume").ToString(),CultureInfo.InvariantCulture);
            // Each bar covers one minute. Low must not exceed open, close or high, and high must
            // not be below open or close.
            var bar=new BrokerHistoricalBar(timestamp,timestamp.AddMinutes(1),Price("open"),Price("high"),Price("low"),
                Price("close"),false,volume); if(bar.Low>Math.Min(bar.Open,bar.Close)||bar.High<Math.Max(bar.Open,bar.Close)||bar.Low>bar.High)
                throw Error("Databento history returned inconsistent OHLC values.");
            // A second record for the same minute is allowed only if it compares equal to the
            // first.
            if(rows.TryGetValue(timestamp,out var existing)&&existing!=bar)throw Error(
                "Databento history returned conflicting intervals."); rows[timestamp]=bar; }
        return [.. rows.Values];
    }
    /// <summary>
    /// Text without an offset is read as UTC, and the result is normalised to UTC.
    /// </summary>
    private static DateTimeOffset ParseDate(string text)=>DateTimeOffset.Parse(text,CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal);
    /// <summary>
    /// Drops the sub-minute ticks of the UTC time and returns it with a zero offset.
    /// </summary>
    private static DateTimeOffset MinuteFloor(DateTimeOffset time)=>new(time.UtcTicks-time.UtcTicks%
        TimeSpan.TicksPerMinute,TimeSpan.Zero);
    /// <summary>
    /// Every history failure shares the code "HistoryUnavailable".
    /// </summary>
    private static ExecutionException Error(string message)=>new("HistoryUnavailable",message);
    public void Dispose()=>http.Dispose();
}

/// <summary>
/// Pairs the identifier sent as the dataset parameter with a display name.
/// </summary>
public sealed record DatabentoDatasetChoice(string Identifier,string Name);

/// <summary>Live dataset choices.</summary>
public static class DatabentoDatasets
{
    /// <summary>
    /// A fixed read-only list; each identifier passes ReadAsync's dataset character check.
    /// </summary>
    public static IReadOnlyList<DatabentoDatasetChoice> Choices { get; } = Array.AsReadOnly(new[]
    {
        new DatabentoDatasetChoice("EQUS.MINI","Databento US Equities Mini"),
        new DatabentoDatasetChoice("XNAS.ITCH","Nasdaq TotalView-ITCH"),
        new DatabentoDatasetChoice("XNAS.BASIC","Nasdaq Basic"),
        new DatabentoDatasetChoice("IEXG.TOPS","IEX TOPS"),
        new DatabentoDatasetChoice("XNYS.PILLAR","NYSE Integrated"),
        new DatabentoDatasetChoice("GLBX.MDP3","CME Globex MDP 3.0")
    });
}

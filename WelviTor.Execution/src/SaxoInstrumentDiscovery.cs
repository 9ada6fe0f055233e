/*
 * Searches Saxo's instrument reference for the signed-in account and turns one chosen result into
 * an ExecutionInstrument. SearchAsync and ResolveAsync both check the context and credential
 * first, then go through Get. Get sends the bearer token and refuses redirects, failed statuses,
 * oversized bodies and bodies that echo the credential. It returns a cloned JSON root.
 * ParseDetails, DetailsPath and SafeDiscoveryDetail are static and public, so they work without an
 * instance or an HTTP call.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace WelviTor.Execution;

/// <summary>
/// Finds and resolves Saxo instruments for a signed-in account, and parses the account-specific
/// contract details that the broker adapter revalidates on every connection.
/// </summary>
public sealed class SaxoInstrumentDiscovery : IExecutionInstrumentDiscovery, IAsyncDisposable
{
    /// <summary>
    /// A body over 4 MiB is refused in Get after it has been read.
    /// </summary>
    private const int MaximumResponseBytes = 4 * 1024 * 1024;
    private readonly HttpClient client;
    private readonly TimeProvider clock;

    public SaxoInstrumentDiscovery(HttpMessageHandler? handler = null, TimeProvider? clock = null)
    {
        // Each request through this client has a 15-second timeout.
        client = new HttpClient(handler ?? BrokerHttpTransport.CreateHandler(false)) { Timeout = TimeSpan.FromSeconds(15) };
        // The clock supplies "now" only for the expiry check in ResolveAsync.
        this.clock = clock ?? TimeProvider.System;
    }

    public BrokerProvider Provider => BrokerProvider.Saxo;

    /// <summary>
    /// For uic 211, asset type "Stock" and account key "abc" this gives
    /// "ref/v1/instruments/details/211/Stock?AccountKey=abc&amp;FieldGroups=…"; %2C is an encoded
    /// comma between the field groups.
    /// </summary>
    public static string DetailsPath(ExecutionDiscoveryContext context, int uic, string assetType) =>
        "ref/v1/instruments/details/" + uic.ToString(CultureInfo.InvariantCulture) + "/" + Uri.EscapeDataString(assetType) +
        "?AccountKey=" + Uri.EscapeDataString(context.AccountKey) + "&FieldGroups=OrderSetting%2CSupportedOrderTypeSettings%2CTradingSessions";

    /// <summary>
    /// Keeps broker text only when it is short, single-line and free of every secret; otherwise
    /// nothing of it is shown.
    /// </summary>
    public static string? SafeDiscoveryDetail(string? text, string[] secrets, int maximum)
    {
        var value = text?.Trim();
        // Text is trimmed first. Null comes back for empty text, text longer than maximum, any
        // control or format character (line breaks and invisible formatting included), or text
        // containing any non-empty secret; empty secrets are ignored.
        if (string.IsNullOrEmpty(value) || value.Length > maximum || value.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format) ||
            secrets.Any(secret => secret.Length > 0 && value.Contains(secret, StringComparison.Ordinal))) return null;
        return value;
    }

    /// <summary>
    /// Turns one details document into an instrument mapping. A tick scheme becomes rising price
    /// bands with the default tick above the last band; a dated contract keeps its expiry and is
    /// refused once expired.
    /// </summary>
    public static ExecutionInstrument ParseDetails(JsonElement details, int uic, string assetType, DateTimeOffset now)
    {
        // Int yields 0 for a missing or non-integer Uic, so such a document fails this check
        // unless uic is also 0.
        if (details.ValueKind != JsonValueKind.Object || Int(details, "Uic") != uic || Text(details, "AssetType") != assetType)
            throw Invalid("Saxo returned details for another instrument.");
        // Only an explicit false blocks trading; a missing IsTradable is accepted.
        if (details.TryGetProperty("IsTradable", out var tradable) && tradable.ValueKind == JsonValueKind.False)
            throw ExecutionProtocol.Error("Instrument", "Saxo does not allow trading this instrument.");
        var symbol = Text(details, "Symbol") ?? throw Invalid("Saxo details lack a symbol.");
        var currency = Text(details, "CurrencyCode") ?? throw Invalid("Saxo details lack a currency.");
        // TickSize is required even when a tick scheme is also present.
        decimal tick = Number(details, "TickSize") ?? throw Invalid("Saxo details lack a tick size.");
        ExecutionPriceTickBand[]? bands = null;
        if (details.TryGetProperty("TickSizeScheme", out var scheme) && scheme.ValueKind == JsonValueKind.Object)
        {
            // The scheme's DefaultTickSize, when present, replaces TickSize as the tick used above
            // the last band.
            tick = Number(scheme, "DefaultTickSize") ?? tick;
            // Bands are sorted by HighPrice ascending. For elements {10, 0.01} and {1, 0.001} the
            // result is [1 → 0.001, 10 → 0.01], with the default tick above 10. A band missing
            // either field fails the whole parse.
            bands = scheme.TryGetProperty("Elements", out var elements) && elements.ValueKind == JsonValueKind.Array
                ? [.. elements.EnumerateArray().Select(e => new ExecutionPriceTickBand(Number(e, "HighPrice") ?? throw Invalid("A tick band lacks its bound."),
                    Number(e, "TickSize") ?? throw Invalid("A tick band lacks its tick."))).OrderBy(b => b.HighPrice)]
                : null;
            // An empty Elements array counts as no scheme.
            if (bands is { Length: 0 }) bands = null;
        }
        string? expiry = null;
        if (assetType == "ContractFutures")
        {
            var raw = Text(details, "ExpiryDate") ?? throw Invalid("Saxo futures details lack an expiry date.");
            // Only the first ten characters are parsed, so a timestamp suffix is dropped; any
            // other shape makes ParseExact throw a FormatException.
            var date = DateOnly.ParseExact(raw.Length >= 10 ? raw[..10] : raw, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A contract expiring on today's UTC date is already refused.
            if (date <= DateOnly.FromDateTime(now.UtcDateTime)) throw ExecutionProtocol.Error("Expiry", "The futures contract has expired.");
            expiry = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        var fx = assetType == "FxSpot";
        // The fifth argument falls back from IncrementSize to LotSize to 1. The sixth is 1 for
        // Stock and FxSpot, otherwise ContractSize or 1.
        return new ExecutionInstrument(symbol, uic, assetType, tick,
            Number(details, "IncrementSize") ?? Number(details, "LotSize") ?? 1m,
            assetType is "Stock" or "FxSpot" ? 1m : Number(details, "ContractSize") ?? 1m)
        {
            Currency = currency,
            BaseCurrency = fx && symbol.Length == 6 && symbol.EndsWith(currency, StringComparison.Ordinal) ? symbol[..3] : null,
            BrokerSymbol = symbol,
            Exchange = Text(details, "ExchangeId"),
            InstrumentName = SafeDiscoveryDetail(Text(details, "Description"), [], 512),
            MinimumQuantity = Number(details, "MinimumTradeSize"),
            ContractExpiry = expiry,
            LimitPriceTickSize = fx ? Number(details, "TickSizeLimitOrder") : null,
            StopPriceTickSize = fx ? Number(details, "TickSizeStopOrder") : null,
            PriceTickBands = bands
        };
    }

    public async Task<InstrumentSearchResult[]> SearchAsync(ExecutionDiscoveryContext context, string credential,
        InstrumentSearchRequest request, CancellationToken cancellationToken = default)
    {
        Check(context, credential);
        ExecutionProtocol.Text(request.Query, 64);
        // The asset type must be one Saxo supports here, and MaximumResults must lie from 1 to
        // 100.
        if (!ExecutionInstrumentCapabilities.SupportedAssetTypes(Provider).Contains(request.AssetType) || request.MaximumResults is < 1 or > 100)
            throw ExecutionProtocol.Error("InstrumentDiscovery", "Search a supported Saxo asset type for at most 100 results.");
        var document = await Get(context, credential, "ref/v1/instruments?Keywords=" + Uri.EscapeDataString(request.Query) +
            "&AssetTypes=" + Uri.EscapeDataString(request.AssetType) + "&AccountKey=" + Uri.EscapeDataString(context.AccountKey) +
            "&$top=" + request.MaximumResults.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        if (!document.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Array) throw Invalid("Saxo returned an invalid search result.");
        // A missing Identifier reads as 0 and is filtered out, as are empty symbols and rows of
        // another asset type. Currency and exchange filter only when requested, and descriptions
        // are also checked against the credential.
        return [.. data.EnumerateArray().Select(row => new InstrumentSearchResult(Int(row, "Identifier"), Text(row, "AssetType") ?? request.AssetType,
                Text(row, "Symbol") ?? "", SafeDiscoveryDetail(Text(row, "Description"), [credential], 512) ?? "", Text(row, "CurrencyCode"), Text(row, "ExchangeId")))
            .Where(result => result.BrokerInstrumentId > 0 && result.Symbol.Length > 0 && result.AssetType == request.AssetType &&
                (request.Currency is null || result.Currency == request.Currency) && (request.Exchange is null || result.Exchange == request.Exchange))
            .Take(request.MaximumResults)];
    }

    public async Task<ExecutionInstrument> ResolveAsync(ExecutionDiscoveryContext context, string credential,
        InstrumentSearchResult selection, CancellationToken cancellationToken = default)
    {
        Check(context, credential);
        var details = await Get(context, credential, DetailsPath(context, selection.BrokerInstrumentId, selection.AssetType), cancellationToken).ConfigureAwait(false);
        var instrument = ParseDetails(details, selection.BrokerInstrumentId, selection.AssetType, clock.GetUtcNow());
        // The resolved symbol must equal the selected one, so the details cannot silently belong
        // to another instrument.
        if (instrument.Symbol != selection.Symbol) throw Invalid("The resolved Saxo instrument differs from the selected result.");
        return instrument;
    }

    /// <summary>
    /// HttpClient was built with the one-argument constructor, so disposing it also disposes the
    /// handler, an injected one included.
    /// </summary>
    public ValueTask DisposeAsync() { client.Dispose(); return ValueTask.CompletedTask; }

    private void Check(ExecutionDiscoveryContext context, string credential)
    {
        // The context must be for Saxo, and the credential must be non-blank with no control
        // characters.
        if (context.Provider != Provider || string.IsNullOrWhiteSpace(credential) || credential.Any(char.IsControl))
            throw ExecutionProtocol.Error("Credential", "Sign in to Saxo before searching instruments.");
        ExecutionProtocol.Text(context.AccountKey);
    }

    private async Task<JsonElement> Get(ExecutionDiscoveryContext context, string credential, string path, CancellationToken token)
    {
        var root = SaxoEndpoints.Api(context.Environment);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(root, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        // ResponseHeadersRead lets the status and the final URI be checked before the body is
        // read.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // The final request URI differs from the original after a redirect, so a different
        // authority means the request went elsewhere.
        if (response.RequestMessage?.RequestUri?.Authority != root.Authority) throw ExecutionProtocol.Error("Redirect", "Saxo redirected the request.");
        // 401 maps to "Auth"; every other non-success status maps to "Http".
        if (!response.IsSuccessStatusCode)
            throw ExecutionProtocol.Error(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Auth" : "Http", $"Saxo refused the instrument request (HTTP {(int)response.StatusCode}).");
        var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (bytes.Length > MaximumResponseBytes) throw ExecutionProtocol.Error("Limit", "The Saxo response is too large.");
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        // A body containing the bearer token is refused before it is parsed.
        if (text.Contains(credential, StringComparison.Ordinal)) throw ExecutionProtocol.Error("SecretEcho", "The Saxo response contained credential material.");
        using var document = JsonDocument.Parse(bytes);
        // Clone keeps the element usable after the JsonDocument is disposed.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Text gives null for a missing or non-string property, Number null for a non-number, and Int
    /// 0 for anything that is not an Int32.
    /// </summary>
    private static string? Text(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static decimal? Number(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDecimal() : null;
    private static int Int(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;
    private static ExecutionException Invalid(string message) => ExecutionProtocol.Error("Response", message);
}

/*
 * Validates and normalizes workspace workflow requests, then turns requests and dataset selections
 * into deterministic JSON byte payloads whose SHA256 hashes serve as identities. Snapshot checks
 * the request's own rules and passes artifact, parameter, domain, configuration and option checks
 * to ResearchProtocol, returning a normalized copy. RequestIdentityPayload calls Snapshot first,
 * so an invalid request throws instead of hashing. DataIdentityPayload validates each manifest and
 * sorts by stream ID before writing. RequestIdentity takes a data hash, such as DataIdentity's
 * result, and checks only its format.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;

namespace WelviTor.Workspace;

/// <summary>Canonical workflow request identity without reading, creating, or loading event data.</summary>
public static class WorkspaceProtocol
{
    /// <summary>
    /// Written as workspaceVersion into both payloads, so changing it changes every data and
    /// request identity.
    /// </summary>
    public const string Version = "1";
    /// <summary>
    /// Returns a new record built with a with expression and copied arrays, so later changes to the
    /// caller's request do not reach the snapshot. Dataset IDs come back sorted ordinally, so
    /// ["b…", "a…"] and ["a…", "b…"] give equal snapshots and equal identities.
    /// </summary>
    public static WorkspaceRequest Snapshot(WorkspaceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Enum.IsDefined(request.Operation)) throw new ArgumentOutOfRangeException(nameof(request.Operation));
        // Accepts only -1 or 1 to 3600000, which is one hour in milliseconds; 0 and values below
        // -1 are rejected.
        if (request.TimeoutMilliseconds is not (-1 or >= 1 and <= 3600000))
            throw new ArgumentOutOfRangeException(nameof(request.TimeoutMilliseconds), "Expected -1 (no deadline) or 1..3600000 milliseconds.");
        if (request.ValidationShortlist < 1 || request.ValidationShortlist > 64)
            throw new ArgumentOutOfRangeException(nameof(request.ValidationShortlist), "Expected 1..64 candidates.");
        ArgumentNullException.ThrowIfNull(request.DatasetIds);
        if (request.DatasetIds.Length is < 1 or > 256) throw new ArgumentException("Select between 1 and 256 datasets.");
        // Validation and sorting work on this clone, so the caller's array is never reordered.
        var datasets = (string[])request.DatasetIds.Clone();
        foreach (var dataset in datasets) RequireHash(dataset, "dataset ID");
        // Ordinal comparison is enough here because RequireHash has already forced lowercase hex.
        if (datasets.Distinct(StringComparer.Ordinal).Count() != datasets.Length) throw new ArgumentException("Dataset IDs must be ordinally unique.");
        ArgumentNullException.ThrowIfNull(request.Folds); ArgumentNullException.ThrowIfNull(request.Domains);
        // These operation rules run before the window and search checks: Backtest takes no
        // domains, only Research takes folds, and Research takes no window.
        if (request.Operation == WorkflowOperation.Backtest && request.Domains.Length != 0) throw new ArgumentException("Backtest requires empty parameter domains.");
        if (request .Operation != WorkflowOperation.Research && request.Folds.Length != 0) throw new ArgumentException("Only Research accepts folds.");
        if (request.Operation == WorkflowOperation.Research && request.Window is not null) throw new ArgumentException("Research uses its explicit folds and requires Window to be null.");
        if (request.Window is { } window) ValidateWindow(window);
        // Delegate artifact, parameter, configuration, domain, and option rules to the search identity authority.
        TimeWindow? windowCopy = request.Window is null ? null : request.Window with { };
        // ResearchProtocol.Snapshot takes a stream list, so a fixed entry is supplied. This method
        // only composes its path string and does not touch the file system.
        var probe = new StreamFile("validation", Path.GetFullPath(Path.Combine(Path.GetTempPath(), "workspace-validation.ndjson")), new string('0', 64));
        // The returned search holds the normalized artifact, strategy type, fixed parameters,
        // domains, configuration and options that are copied into the result below.
        var search = ResearchProtocol.Snapshot(new SearchRequest(request.Artifact, request.StrategyType, request.Parameters, request.Domains, request.Configuration, new[] { probe }, request.Options));
        var folds = Array.Empty<FoldPlan>();
        // Research folds are validated together with the shortlist and timeout. Other operations
        // keep an empty array, which matches the earlier check that their input folds are empty.
        if (request.Operation == WorkflowOperation.Research) folds = ResearchProtocol.Validate(new ResearchRequest(search, request.Folds, request.ValidationShortlist, request.TimeoutMilliseconds)).Folds;
        return request with
        {
            Artifact = search.Artifact, StrategyType = search.StrategyType, Parameters = new Dictionary<string, string>(search.FixedParameters, StringComparer.Ordinal), DatasetIds = datasets.Order(StringComparer.Ordinal).ToArray(),
            Configuration = search.Configuration, Domains = search.Domains, Options = search.Options, Folds = folds, Window = windowCopy
        };
    }
    public static string DataIdentity(IReadOnlyList<DatasetManifest> datasets) { return Protocol.HashBytes(DataIdentityPayload(datasets)); }
    /// <summary>
    /// Each manifest is validated and then ordered by stream ID, so input order does not affect the
    /// bytes. Stream IDs "b" and "a" are always written as "a" then "b". A count outside 1 to 256
    /// throws before any validation.
    /// </summary>
    public static byte[] DataIdentityPayload(IReadOnlyList<DatasetManifest> datasets)
    {
        ArgumentNullException.ThrowIfNull(datasets); if (datasets.Count is < 1 or > 256) throw new ArgumentException("Expected 1..256 datasets.");
        var copy = datasets.Select(DataProtocol.ValidateManifest).OrderBy(value => value.Metadata.StreamId, StringComparer.Ordinal).ToArray();
        // Both dataset IDs and stream IDs must be unique. A repeated stream ID would leave the
        // sort order between those entries undefined.
        if (copy.Select(value => value.DatasetId).Distinct(StringComparer.Ordinal).Count() != copy.Length || copy.Select(value => value.Metadata.StreamId).Distinct(StringComparer.Ordinal).Count() != copy.Length) throw new ArgumentException("Selected dataset IDs and stream IDs must be unique.");
        return Payload(writer =>
        {
            writer.WriteStartObject(); writer.WriteString("workspaceVersion", Version); writer.WritePropertyName("datasets"); writer.WriteStartArray();
            // Only dataset ID, stream ID and event SHA256 enter the identity, so other manifest
            // fields never change the hash.
            foreach (var value in copy) { writer.WriteStartObject(); writer.WriteString("datasetId", value.DatasetId); writer.WriteString("streamId", value.Metadata.StreamId); writer.WriteString("sha256", value.Events.Sha256); writer.WriteEndObject(); }
            writer.WriteEndArray(); writer.WriteEndObject();
        });
    }
    public static string RequestIdentity(WorkspaceRequest request, string dataSha256) { return Protocol.HashBytes(RequestIdentityPayload(request, dataSha256)); }
    /// <summary>
    /// Dataset IDs are not written; the selected data enters the identity only through dataSha256.
    /// Because Snapshot runs first, dataset order and parameter dictionary order cannot change the
    /// output.
    /// </summary>
    public static byte[] RequestIdentityPayload(WorkspaceRequest request, string dataSha256)
    {
        var copy = Snapshot(request); RequireHash(dataSha256, nameof(dataSha256));
        return Payload(writer =>
        {
            writer.WriteStartObject(); writer.WriteString("workspaceVersion", Version); writer.WriteString("dataSha256", dataSha256);
            writer.WriteString("operation", copy.Operation.ToString()); writer.WriteString("sourceSha256", copy.Artifact.SourceSha256); writer.WriteString("strategyType", copy.StrategyType);
            // Keys are sorted ordinally, so insertion order in the dictionary does not matter.
            writer.WritePropertyName("parameters"); writer.WriteStartObject(); foreach (var value in copy.Parameters.OrderBy(value => value.Key, StringComparer.Ordinal)) writer.WriteString(value.Key, value.Value); writer.WriteEndObject();
            writer.WritePropertyName("configuration"); WriteConfiguration(writer, copy.Configuration);
            // Domains and their values are written in the order the snapshot holds them and are
            // not sorted here.
            writer.WritePropertyName("domains"); writer.WriteStartArray(); foreach (var domain in copy.Domains) { writer.WriteStartObject(); writer.WriteString("name", domain.Name); writer.WritePropertyName("values"); writer.WriteStartArray(); foreach (var value in domain.Values) writer.WriteStringValue(value); writer.WriteEndArray(); writer.WriteEndObject(); }
            writer.WriteEndArray();
            // Backtest writes null options, so its option values never affect its identity. Other
            // operations also include a fixed algorithm label, so changing that label changes
            // every search and research identity.
            writer.WritePropertyName("options"); if (copy.Operation == WorkflowOperation.Backtest) writer.WriteNullValue(); else { writer.WriteStartObject(); writer.WriteString("method", copy.Options.Method.ToString()); writer.WriteNumber("maximumEvaluations", copy.Options.MaximumEvaluations); writer.WriteBoolean("continueOnFailure", copy.Options.ContinueOnFailure); writer.WriteNumber("seed", copy.Options.Seed); writer.WriteNumber("populationSize", copy.Options.PopulationSize); writer.WriteNumber("generations", copy.Options.Generations); writer.WriteNumber("mutationPercent", copy.Options.MutationPercent); writer.WriteString("geneticAlgorithm", "splitmix64-discrete-skip-invalid-v2"); writer.WriteEndObject(); }
            writer.WritePropertyName("window"); if (copy.Window is null) writer.WriteNullValue(); else WriteWindow(writer, copy.Window);
            // For non-Research operations the shortlist is written as null, so two Backtests that
            // differ only in shortlist get the same identity.
            if (copy.Operation == WorkflowOperation.Research) writer.WriteNumber("validationShortlist", copy.ValidationShortlist); else writer.WriteNull("validationShortlist");
            writer.WritePropertyName("folds"); writer.WriteStartArray(); foreach (var fold in copy.Folds) { writer.WriteStartObject(); writer.WriteString("id", fold.Id); writer.WritePropertyName("train"); WriteWindow(writer, fold.Train); writer.WritePropertyName("validation"); WriteWindow(writer, fold.Validation); writer.WritePropertyName("outOfSample"); WriteWindow(writer, fold.OutOfSample); writer.WriteEndObject(); }
            writer.WriteEndArray(); writer.WriteEndObject();
        });
    }
    /// <summary>
    /// Requires exactly 64 characters of 0-9 and a-f. Uppercase hex is rejected, and null raises
    /// ArgumentException rather than ArgumentNullException.
    /// </summary>
    internal static void RequireHash(string hash, string name) { if (hash is null || hash.Length != 64 || hash.Any(value => value is not (>= '0' and <= '9' or >= 'a' and <= 'f'))) throw new ArgumentException("Expected 64 lowercase hexadecimal SHA256 characters.", name); }
    /// <summary>
    /// Both ends need a zero offset and Start must be strictly before End, so a window with equal
    /// start and end is rejected.
    /// </summary>
    private static void ValidateWindow(TimeWindow window) { if (window.Start.Offset != TimeSpan.Zero || window.End.Offset != TimeSpan.Zero || window.Start >= window.End) throw new ArgumentException("Window must be a nonempty UTC half-open range with zero offsets."); }
    /// <summary>
    /// Optional boolean flags are written only when true, so false and an absent property give the
    /// same bytes. Instruments are sorted by symbol ordinally, and the exchange time zone is
    /// normalized before it is written, so equivalent spellings hash the same.
    /// </summary>
    private static void WriteConfiguration(Utf8JsonWriter writer, ReplayConfig configuration)
    { writer.WriteStartObject(); writer.WriteString("currency", configuration.Currency); if (configuration.CaptureEquityTrace) writer.WriteBoolean("captureEquityTrace", true); if (configuration.CurrentQuoteMarketOrders) writer.WriteBoolean("currentQuoteMarketOrders", true); Number(writer, "initialCash", configuration.InitialCash); Number(writer, "commissionPerFill", configuration.CommissionPerFill); writer.WriteString("marginModel", configuration.MarginModel.ToString()); writer.WriteString("liquidityModel", configuration.LiquidityModel.ToString()); if (configuration.FxMaximumAgeTicks is { } age) writer.WriteNumber("fxMaximumAgeTicks", age); else writer.WriteNull("fxMaximumAgeTicks"); if (configuration.MarketRules is { } rules) { writer.WritePropertyName("marketRules"); Protocol.WriteMarketRules(writer, rules); } writer.WritePropertyName("instruments"); writer.WriteStartArray(); foreach (var value in configuration.Instruments.OrderBy(value => value.Symbol, StringComparer.Ordinal)) { writer.WriteStartObject(); writer.WriteString("symbol", value.Symbol); writer.WriteString("currency", value.Currency); writer.WriteString("executionFeedMode", value.ExecutionFeedMode.ToString()); if (value.PriceTickSize is { } tick) Number(writer, "priceTickSize", tick); else writer.WriteNull("priceTickSize"); if (value.QuantityStep is { } step) Number(writer, "quantityStep", step); else writer.WriteNull("quantityStep"); Number(writer, "contractMultiplier", value.ContractMultiplier); writer.WriteString("accounting", value.Accounting.ToString()); if (value.PipSize is { } pip) Number(writer, "pipSize", pip); string? exchange = value.ExchangeTimeZoneId; if (exchange is not null) writer.WriteString("exchangeTimeZoneId", ExchangeTimeZones.Normalize(exchange)); Protocol.WriteJpxTickPeriods(writer, value.JpxTickPeriods); if (value.JpxRawPricesConfirmed) writer.WriteBoolean("jpxRawPricesConfirmed", true); if (value.MarketOrderQuoteMaximumAgeTicks is { } orderAge) writer.WriteNumber("marketOrderQuoteMaximumAgeTicks", orderAge); writer.WriteEndObject(); } writer.WriteEndArray(); writer.WriteEndObject(); }
    /// <summary>
    /// The custom format drops trailing zeros and never uses an exponent. For example, 1.50m and
    /// 1.5m both write 1.5, and 100.000m writes 100, so decimal scale does not alter the identity.
    /// </summary>
    private static void Number(Utf8JsonWriter writer, string name, decimal value) { writer.WritePropertyName(name); writer.WriteRawValue(value.ToString("0.############################", CultureInfo.InvariantCulture), skipInputValidation: false); }
    /// <summary>
    /// The round-trip "O" format keeps full tick precision. With the zero offsets that
    /// ValidateWindow enforces, it ends in +00:00.
    /// </summary>
    private static void WriteWindow(Utf8JsonWriter writer, TimeWindow window) { writer.WriteStartObject(); writer.WriteString("start", window.Start.ToString("O", CultureInfo.InvariantCulture)); writer.WriteString("end", window.End.ToString("O", CultureInfo.InvariantCulture)); writer.WriteEndObject(); }
    /// <summary>
    /// The writer sits in its own using block so that disposing it flushes the buffered JSON into
    /// the stream before ToArray reads it; without this the payload could be missing bytes.
    /// </summary>
    private static byte[] Payload(Action<Utf8JsonWriter> write) { using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream)) write(writer); return stream.ToArray(); }
}

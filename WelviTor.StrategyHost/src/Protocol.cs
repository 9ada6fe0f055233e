/*
 * Produces deterministic run identities by hashing a compiled strategy's source hash, its
 * configuration and its input streams, and supplies the strict JSON settings used for protocol
 * messages. CreateIdentity and CreateExpectedIdentity both go through CreateIdentityCore, which
 * checks the arguments and sorts parameters and stream ids ordinally. It then verifies or takes
 * each stream's hash and writes configuration and input documents through CanonicalHash. The three
 * resulting hashes are combined into a run hash. Decimals are written through one fixed invariant
 * format so equal values give equal bytes, and are read through ExactDecimalConverter, which uses
 * TryExactDecimal to reject literals that would be rounded. The only shared state is the read-only
 * JsonOptions instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.StrategyHost;

public static class Protocol
{
    /// <summary>
    /// Built once and frozen, so every caller shares the same strict settings and none can alter
    /// them afterwards.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Unknown members, quoted numbers, duplicate properties and property names that differ
        // only in case all fail deserialization instead of being silently accepted.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            RespectRequiredConstructorParameters = true,
            AllowDuplicateProperties = false,
            MaxDepth = 64
        };
        // Every decimal property goes through this converter, so a literal that cannot be held
        // exactly fails deserialization rather than being rounded.
        options.Converters.Add(new ExactDecimalConverter());
        // Enums travel as camelCase names; passing false refuses plain integer values for enum
        // fields.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false));
        // Attaches the default type resolver before freezing so the options are usable without
        // further setup; any later change to them throws.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the same form ValidateHash requires.
    /// </summary>
    public static string HashBytes(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Hashes the whole file from disk in one call with no progress reporting.
    /// </summary>
    public static string HashFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Reads the stream to its end in 64 KiB chunks while feeding an incremental SHA-256. Progress
    /// is reported at 0, then at most once per 250 ms, then once more with the final total. The
    /// input is not disposed here; the caller owns it.
    /// </summary>
    public static string HashStream(Stream input, Action<long>? progress)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[64 * 1024];
        long consumed = 0;
        var lastProgress = System.Diagnostics.Stopwatch.GetTimestamp();
        progress?.Invoke(0);
        int bytesRead;
        while ((bytesRead = input.Read(buffer)) != 0)
        {
            hash.AppendData(buffer, 0, bytesRead);
            consumed += bytesRead;
            // Throttles callbacks by elapsed time rather than by bytes: a chunk finishing 300 ms
            // after the last report triggers a report and restarts the timer.
            if (System.Diagnostics.Stopwatch.GetElapsedTime(lastProgress).TotalMilliseconds >= 250)
            {
                lastProgress = System.Diagnostics.Stopwatch.GetTimestamp();
                progress?.Invoke(consumed);
            }
        }
        // The final report is always sent, even if it repeats the last throttled count, so
        // listeners see the finished total.
        progress?.Invoke(consumed);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Always rehashes every stream file from disk, ignoring any imported evidence attached to the
    /// streams.
    /// </summary>
    public static RunIdentity CreateIdentity(
        CompiledStrategy artifact,
        string strategyType,
        IReadOnlyDictionary<string, string> effectiveParameters,
        ReplayConfig? configuration,
        IReadOnlyList<StreamFile> streams,
        Action<WorkerProgress>? progress = null) => CreateIdentityCore(artifact, strategyType, effectiveParameters, configuration, streams, progress, false);

    /// <summary>
    /// Uses a stream's ImportedEvidence, when present, in place of reading and hashing that
    /// stream's file.
    /// </summary>
    public static RunIdentity CreateExpectedIdentity(
        CompiledStrategy artifact,
        string strategyType,
        IReadOnlyDictionary<string, string> effectiveParameters,
        ReplayConfig? configuration,
        IReadOnlyList<StreamFile> streams,
        Action<WorkerProgress>? progress = null) => CreateIdentityCore(artifact, strategyType, effectiveParameters, configuration, streams, progress, true);

    /// <summary>
    /// The imported flag is the only difference between the two public entry points. It decides
    /// whether imported evidence may replace file hashing.
    /// </summary>
    private static RunIdentity CreateIdentityCore(
        CompiledStrategy artifact,
        string strategyType,
        IReadOnlyDictionary<string, string> effectiveParameters,
        ReplayConfig? configuration,
        IReadOnlyList<StreamFile> streams,
        Action<WorkerProgress>? progress,
        bool imported)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyType);
        ArgumentNullException.ThrowIfNull(effectiveParameters);
        ArgumentNullException.ThrowIfNull(streams);
        // The source hash is embedded verbatim in the run hash, so it must already be in canonical
        // lowercase form.
        ValidateHash(artifact.SourceSha256, nameof(CompiledStrategy.SourceSha256));

        // An ordinal sorted copy makes the written parameter order independent of how the caller's
        // dictionary enumerates.
        var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in effectiveParameters)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(pair.Key);
            ArgumentNullException.ThrowIfNull(pair.Value);
            // Fails if an input enumerates the same key twice, instead of letting a later value
            // silently win.
            if (!parameters.TryAdd(pair.Key, pair.Value))
            {
                throw new ArgumentException($"Duplicate parameter '{pair.Key}'.", nameof(effectiveParameters));
            }
        }

        // A null configuration yields a null replay, which later writes a null configuration and
        // selects accounting model "2B".
        var replay = configuration?.ToEngine();
        var inputs = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var streamIndex = 0;
        foreach (var stream in streams)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ArgumentException.ThrowIfNullOrWhiteSpace(stream.Id);
            // An id with surrounding whitespace, such as " ES", is rejected rather than recorded
            // as an id distinct from "ES".
            if (!string.Equals(stream.Id, stream.Id.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException("Stream IDs must be trimmed.", nameof(streams));
            }

            ValidateHash(stream.Sha256, nameof(StreamFile.Sha256));
            // The declared file hash goes in first. The imported-evidence or gzip branches below
            // may overwrite it with a different hash for the same id.
            if (!inputs.TryAdd(stream.Id, stream.Sha256))
            {
                throw new ArgumentException($"Duplicate stream ID '{stream.Id}'.", nameof(streams));
            }
            // One-based position used only in the progress text, so the first stream shows as
            // "File 1 of N".
            streamIndex++;
            if (imported && stream.ImportedEvidence is { } replayEvidence)
            {
                // Imported evidence supplies the logical data identity, so the
                // stream file is not reopened and rehashed.
                replayEvidence.Validate();
                // On this path the file itself is never read, so its bytes are not compared with
                // the declared Sha256.
                inputs[stream.Id] = replayEvidence.LogicalSha256;
                continue;
            }
            // Sequential 64 KiB reads scale without packed-array limits and keep
            // multi-gigabyte identity checks bounded in memory.  For gzip
            // streams the decompressed content is the recorded input identity.
            using (var transport = File.OpenRead(stream.Path))
            {
                // For example "File 2 of 3", prefixed to each progress detail for this stream.
                var fileDetail = $"File {streamIndex} of {streams.Count}";
                // First pass: hashes the stored bytes and requires an exact match with the
                // declared hash. Progress shows bytes against the file length; 3,145,728 bytes
                // read shows "3.0 MiB".
                if (!string.Equals(HashStream(transport, bytes =>
                    progress?.Invoke(new WorkerProgress(
                        "Verifying input identity",
                        bytes,
                        transport.Length,
                        $"{fileDetail} · {bytes / 1_048_576d:0.0} MiB"))), stream.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"SHA256 mismatch for stream '{stream.Id}'.");
                }
                // Second pass only matters when EventFiles.OpenRead returns a GZipStream. Then the
                // decoded bytes are hashed and replace the file hash; otherwise the declared file
                // hash stays. No total is given because the decoded length is not known ahead of
                // time.
                using var decompressed = EventFiles.OpenRead(stream.Path);
                if (decompressed is System.IO.Compression.GZipStream)
                {
                    inputs[stream.Id] = HashStream(decompressed, bytes =>
                        progress?.Invoke(new WorkerProgress(
                            "Verifying input identity",
                            bytes,
                            null,
                            $"{fileDetail} · decoded {bytes / 1_048_576d:0.0} MiB")));
                }
            }
        }

        // The property order and fixed version strings below are part of the hash; changing any of
        // them changes every configuration hash.
        var configurationHash = CanonicalHash(writer =>
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteString("strategyApiVersion", "1");
            writer.WriteString("orderModelVersion", "2A");
            // "5" only when market rules are configured; without rules, or with no configuration
            // at all, "2B".
            writer.WriteString("accountingModelVersion", replay?.MarketRules is null ? "2B" : "5");
            writer.WriteString("strategyType", strategyType);
            writer.WritePropertyName("effectiveParameters");
            writer.WriteStartObject();
            foreach (var pair in parameters)
            {
                writer.WriteString(pair.Key, pair.Value);
            }
            writer.WriteEndObject();
            if (configuration?.ReplayThroughExclusive is { } replayDate)
            {
                // The run identity binds the selection filter and the
                // verified-stream selection version.
                writer.WriteString("inputSelectionVersion", "verified-stream-1");
                // Round-trip "O" format with invariant culture keeps the text the same on every
                // machine and locale.
                writer.WriteString("replayThroughExclusive", replayDate.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            }
            writer.WritePropertyName("configuration");
            if (replay is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                WriteConfiguration(writer, replay);
            }
            writer.WriteEndObject();
        });
        // Streams are emitted in ordinal id order because inputs is sorted, so the order of the
        // stream list does not change this hash.
        var inputHash = CanonicalHash(writer =>
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.WritePropertyName("streams");
            writer.WriteStartArray();
            foreach (var input in inputs)
            {
                writer.WriteStartObject();
                writer.WriteString("id", input.Key);
                writer.WriteString("sha256", input.Value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
        // Combines the three component hashes, so changing the source, the configuration or any
        // input changes the run hash.
        var runHash = CanonicalHash(writer =>
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteString("sourceSha256", artifact.SourceSha256);
            writer.WriteString("configurationSha256", configurationHash);
            writer.WriteString("inputSha256", inputHash);
            writer.WriteEndObject();
        });
        return new RunIdentity(artifact.SourceSha256, configurationHash, inputHash, runHash);
    }

    private static void ValidateHash(string hash, string name)
    {
        // Accepts exactly 64 characters of 0-9 and a-f. An uppercase hex digest or a null value is
        // rejected.
        if (hash is null || hash.Length != 64 || hash.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException("SHA256 must contain exactly 64 lowercase hexadecimal characters.", name);
        }
    }

    /// <summary>
    /// The hash covers the exact bytes written, so the order of the callback's write calls is part
    /// of the identity. The default writer emits compact JSON with no indentation.
    /// </summary>
    private static string CanonicalHash(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // Disposing the writer in this inner block flushes its buffer into the stream before
        // ToArray reads it; reading earlier could miss buffered output.
        using (var writer = new Utf8JsonWriter(stream))
        {
            write(writer);
        }
        return HashBytes(stream.ToArray());
    }

    /// <summary>
    /// Optional flags and the warmup time are written only when set, so settings at their default
    /// leave the hash as if the field did not exist.
    /// </summary>
    private static void WriteConfiguration(
        Utf8JsonWriter writer,
        WelviTor.Engine.ReplayConfiguration configuration)
    {
        writer.WriteStartObject();
        writer.WriteString("currency", configuration.Currency);
        if (configuration.WarmupBefore is { } warmupExclusive)
        {
            writer.WriteString("warmupBefore", warmupExclusive.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        if (configuration.CaptureEquityTrace)
        {
            writer.WriteBoolean("captureEquityTrace", true);
        }
        if (configuration.CurrentQuoteMarketOrders)
        {
            writer.WriteBoolean("currentQuoteMarketOrders", true);
        }
        if (configuration.CaptureTradeHistory)
        {
            writer.WriteBoolean("captureTradeHistory", true);
        }
        Number(writer, "initialCash", configuration.InitialCash);
        Number(writer, "commissionPerFill", configuration.CommissionPerFill);
        // Enums are written by member name, so renaming an enum member changes the configuration
        // hash.
        writer.WriteString("marginModel", configuration.MarginModel.ToString());
        writer.WriteString("liquidityModel", configuration.LiquidityModel.ToString());
        // The age is recorded as a tick count. Unlike the flags above, its absence is written as
        // an explicit null.
        if (configuration.FxMaximumAge is { } fxMaximumAge)
        {
            writer.WriteNumber("fxMaximumAgeTicks", fxMaximumAge.Ticks);
        }
        else
        {
            writer.WriteNull("fxMaximumAgeTicks");
        }
        if (configuration.MarketRules is { } rules)
        {
            writer.WritePropertyName("marketRules");
            WriteMarketRules(writer, rules);
        }
        writer.WritePropertyName("instruments");
        writer.WriteStartArray();
        // Instruments are sorted by symbol so their configuration order does not matter; OrderBy
        // is stable, so equal symbols keep their relative order.
        foreach (var instrument in configuration.Instruments.OrderBy(item => item.Symbol, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("symbol", instrument.Symbol);
            writer.WriteString("currency", instrument.Currency);
            writer.WriteString("executionFeedMode", instrument.ExecutionFeedMode.ToString());
            NullableNumber(writer, "priceTickSize", instrument.PriceTickSize);
            NullableNumber(writer, "quantityStep", instrument.QuantityStep);
            Number(writer, "contractMultiplier", instrument.ContractMultiplier);
            writer.WriteString("accounting", instrument.Accounting.ToString());
            if (instrument.PipSize is { } pipSize)
            {
                Number(writer, "pipSize", pipSize);
            }
            if (instrument.ExchangeTimeZoneId is { } exchangeTimeZoneId)
            {
                // The id is written in the form ExchangeTimeZones.Normalize returns, so ids that
                // normalize to the same string hash alike.
                writer.WriteString("exchangeTimeZoneId", WelviTor.Engine.ExchangeTimeZones.Normalize(exchangeTimeZoneId));
            }
            WriteJpxTickPeriods(writer, instrument.JpxTickPeriods);
            if (instrument.JpxRawPricesConfirmed)
            {
                writer.WriteBoolean("jpxRawPricesConfirmed", true);
            }
            if (instrument.MarketOrderQuoteMaximumAge is { } marketOrderQuoteMaximumAge)
            {
                writer.WriteNumber("marketOrderQuoteMaximumAgeTicks", marketOrderQuoteMaximumAge.Ticks);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Calendar sessions are sorted by symbol, open time and session id, and funding rates by
    /// currency. A missing calendar or margin is written as null, so a given rule set always
    /// produces the same text.
    /// </summary>
    public static void WriteMarketRules(Utf8JsonWriter writer, WelviTor.Engine.MarketRulesConfiguration rules)
    {
        writer.WriteStartObject();
        writer.WriteNumber("schemaVersion", rules.SchemaVersion);
        writer.WriteString("outsideSessionPolicy", rules.OutsideSessionPolicy.ToString());
        writer.WriteBoolean("corporateActions", rules.CorporateActions);
        writer.WritePropertyName("calendar");
        if (rules.Calendar is not { } calendar)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", calendar.SchemaVersion);
            writer.WriteString("calendarId", calendar.CalendarId);
            writer.WriteString("coverageStartUtc", calendar.CoverageStartUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString("coverageEndUtc", calendar.CoverageEndUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            writer.WritePropertyName("sessions");
            writer.WriteStartArray();
            foreach (var session in calendar.Sessions.OrderBy(item => item.Symbol, StringComparer.Ordinal).ThenBy(item => item.OpenUtc).ThenBy(item => item.SessionId, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("symbol", session.Symbol);
                writer.WriteString("sessionId", session.SessionId);
                writer.WriteString("openUtc", session.OpenUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteString("closeUtc", session.CloseUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WritePropertyName("fundingRates");
        writer.WriteStartArray();
        // A null FundingRates is written as an empty array, so null and empty rate lists hash
        // identically.
        foreach (var rate in (rules.FundingRates ?? []).OrderBy(item => item.Currency, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("currency", rate.Currency);
            Number(writer, "creditAnnualRate", rate.CreditAnnualRate);
            Number(writer, "debitAnnualRate", rate.DebitAnnualRate);
            Number(writer, "shortBorrowAnnualRate", rate.ShortBorrowAnnualRate);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WritePropertyName("margin");
        if (rules.Margin is not { } margin)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            Number(writer, "longInitial", margin.LongInitial);
            Number(writer, "longMaintenance", margin.LongMaintenance);
            Number(writer, "shortInitial", margin.ShortInitial);
            Number(writer, "shortMaintenance", margin.ShortMaintenance);
            Number(writer, "futuresInitial", margin.FuturesInitial);
            Number(writer, "futuresMaintenance", margin.FuturesMaintenance);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes nothing for a null or empty list, leaving the property absent. Periods keep the
    /// caller's order, with dates as yyyy-MM-dd.
    /// </summary>
    public static void WriteJpxTickPeriods(Utf8JsonWriter writer, IReadOnlyList<WelviTor.Engine.JpxTickPeriod>? periods)
    {
        if (periods is null || periods.Count == 0)
        {
            return;
        }
        writer.WritePropertyName("jpxTickPeriods");
        writer.WriteStartArray();
        foreach (var period in periods)
        {
            writer.WriteStartObject();
            writer.WriteString("from", period.From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString("throughExclusive", period.ThroughExclusive.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString("table", period.Table);
            writer.WriteString("evidenceSha256", period.EvidenceSha256);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Accepts a JSON number only if the parsed decimal equals the literal exactly. For "1.2300e2",
    /// the mantissa "1.2300" gives scale 4 and digits "12300". Trimming two trailing zeros leaves
    /// "123" at scale 2. Exponent 2 then gives a target scale of 0, meaning 123.
    /// </summary>
    internal static bool TryExactDecimal(JsonElement field, out decimal value)
    {
        value = 0;
        if (field.ValueKind != JsonValueKind.Number || !field.TryGetDecimal(out value))
        {
            return false;
        }
        // Preserve the original lexical number and parse every component with
        // invariant syntax rather than relying on whether decimal.Parse also
        // accepts currency and grouping symbols.  decimal.Parse rounds
        // significands with more than 29 digits to the nearest representable
        // value, so reject that lossy syntax while retaining this runtime's
        // documented 28/29-digit decimal behavior.
        var raw = field.GetRawText();
        var exponentIndex = raw.IndexOfAny(['e', 'E']);
        var mantissa = exponentIndex < 0 ? raw : raw[..exponentIndex];
        var pointIndex = mantissa.IndexOf('.');
        var rawScale = pointIndex < 0 ? 0 : mantissa.Length - pointIndex - 1;
        var negative = mantissa[0] == '-';
        var digits = mantissa.TrimStart('-').Replace(".", "", StringComparison.Ordinal).TrimStart('0');
        if (digits.Length == 0)
        {
            // A literal with no significant digits, such as "-0.000e5", is accepted when the
            // parsed value is zero.
            return value == 0;
        }
        // For "12.500" the digits "12500" lose two trailing zeros to become "125", and the scale
        // drops from 3 to 1.
        var trailingZeros = digits.Length - digits.TrimEnd('0').Length;
        digits = digits[..^trailingZeros];
        rawScale -= trailingZeros;
        if (digits.Length > 29)
        {
            return false;
        }
        var exponent = 0;
        if (exponentIndex >= 0 && !int.TryParse(
            raw.AsSpan(exponentIndex + 1),
            System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture,
            out exponent))
        {
            return false;
        }
        // The value is digits × 10^-targetScale. The long arithmetic keeps a huge exponent from
        // overflowing the subtraction.
        var targetScale = (long)rawScale - exponent;
        // Values above 28/29 round by parser version and large exponents can
        // consume unbounded work.  Both are outside the finite externalized
        // decimal contract.
        if (targetScale > 28 || targetScale < -29)
        {
            return false;
        }
        // Digits x 10^-scale is exactly integer divided by 10^scale.  Avoid
        // building an arbitrarily large scaled integer for finite contract
        // literals such as 0.0000000000000000001.
        if (digits.Length + Math.Max(0, -targetScale) <= 28)
        {
            return true;
        }
        // Slow path for 29-digit literals: it builds the exact signed integer of the literal and
        // moves any negative scale into the integer, so the target scale is never negative below.
        var expected = System.Numerics.BigInteger.Parse(
            digits,
            System.Globalization.CultureInfo.InvariantCulture);
        if (negative)
        {
            expected = -expected;
        }
        if (targetScale < 0)
        {
            expected *= System.Numerics.BigInteger.Pow(10, (int)-targetScale);
            targetScale = 0;
        }
        // GetBits returns the 96-bit integer as three 32-bit words, plus a flags word holding the
        // sign in bit 31 and the scale in bits 16-23.
        var bits = decimal.GetBits(value);
        var actual = (System.Numerics.BigInteger)(uint)bits[0]
            | ((System.Numerics.BigInteger)(uint)bits[1] << 32)
            | ((System.Numerics.BigInteger)(uint)bits[2] << 64);
        if ((bits[3] & unchecked((int)0x80000000)) != 0)
        {
            actual = -actual;
        }
        var actualScale = (bits[3] >> 16) & 0xff;
        // Cross-multiplies to test expected / 10^targetScale == actual / 10^actualScale without
        // division. A 29-digit literal that the parser had to round makes the two sides differ.
        return expected * System.Numerics.BigInteger.Pow(10, actualScale)
            == actual * System.Numerics.BigInteger.Pow(10, (int)targetScale);
    }

    /// <summary>
    /// Fixed-point text with up to 28 fraction digits, no exponent and no trailing zeros, so 1.500m
    /// and 1.5m both write 1.5 and 0.25m writes 0.25. This keeps hashes independent of a decimal's
    /// stored scale.
    /// </summary>
    internal static void Number(Utf8JsonWriter writer, string name, decimal value)
    {
        writer.WritePropertyName(name);
        writer.WriteRawValue(value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture), skipInputValidation: false);
    }

    /// <summary>
    /// A missing value is written as an explicit JSON null rather than being left out.
    /// </summary>
    internal static void NullableNumber(Utf8JsonWriter writer, string name, decimal? value)
    {
        if (!value.HasValue)
        {
            writer.WriteNull(name);
            return;
        }
        Number(writer, name, value.Value);
    }

    private sealed class ExactDecimalConverter : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Parsing the current value into a document exposes its kind and raw text. A quoted
            // number fails because TryExactDecimal accepts only the Number kind.
            using var document = JsonDocument.ParseValue(ref reader);
            if (!TryExactDecimal(document.RootElement, out var value))
            {
                throw new JsonException("A numeric value must be exactly representable as a decimal.");
            }
            return value;
        }

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        {
            // Uses the same format as Number, so serialized decimals match the canonical text that
            // feeds the hashes.
            writer.WriteRawValue(value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture), skipInputValidation: false);
        }
    }
}

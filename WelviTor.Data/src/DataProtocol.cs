/*
 * Validates and canonicalizes market-data import requests and dataset manifests, parses exact
 * decimals and fixed-layout timestamps, and serializes a manifest's identity as canonical JSON.
 * Snapshot and SnapshotManifest share the private SnapshotMetadata, SnapshotLayout,
 * ValidateTimestampRule and ValidateFormatAndArchive helpers. Each helper throws on the first
 * broken rule and otherwise returns a fresh copy with normalized time zone ids and copied
 * collections. Identity flows from SnapshotManifest through WriteIdentity into Protocol.HashBytes.
 * ValidateManifest compares that hash with the stored DatasetId, while DatasetIdentityPayload lets
 * an empty id through so the identity can be computed before an id exists. The class holds no
 * mutable state.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

/// <summary>Canonical identity of the supported market-data import format.</summary>
public static class DataProtocol
{
    /// <summary>Parsing, identity and event-codec version.</summary>
    public const string Version = "1";

    /// <summary>
    /// Ceiling for source and payload byte counts, 64 GiB (68,719,476,736 bytes). Snapshot uses it
    /// as the default limit, and SnapshotLimits and SnapshotManifest enforce it as an upper bound.
    /// </summary>
    private const long MaximumSourceBytes = 64L * 1024 * 1024 * 1024;

    /// <summary>
    /// Ceiling for the normalized event output, 128 GiB, twice the source ceiling; used as a
    /// default and as a bound in the same places.
    /// </summary>
    private const long MaximumEventBytes = 128L * 1024 * 1024 * 1024;

    /// <summary>Canonicalizes a user request at the workstation boundary.</summary>
    public static ImportRequest Snapshot(ImportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SourcePath);
        // The source must already be an absolute path with no NUL character, so a relative path
        // fails instead of being resolved against the current directory; GetFullPath below only
        // normalizes the accepted path.
        if (!Path.IsPathFullyQualified(request.SourcePath) ||
            request.SourcePath.Contains('\0'))
            throw new ArgumentException("SourcePath must be an absolute file path.", nameof(request));
        // Each helper throws on the first rule it finds broken, so a request passes only when
        // every part is valid; metadata is snapshotted before the layout because SnapshotLayout
        // needs its Kind.
        ValidateFormatAndArchive(request.Format, request.ArchiveEntry);
        DatasetMetadata metadata = SnapshotMetadata(request.Metadata);
        CsvLayout layout = SnapshotLayout(request.Layout, metadata.Kind);
        // Absent limits default to the protocol maxima: 64 GiB source and payload, 128 GiB events,
        // long.MaxValue rows, 1,048,576 characters per record and 128 fields. Explicit limits are
        // checked against the same maxima.
        ImportLimits limits = SnapshotLimits(request.Limits ?? new ImportLimits(MaximumSourceBytes, MaximumSourceBytes, MaximumEventBytes, long.MaxValue, 1048576, 128));
        // The mapping cannot name more columns than a record may hold; for example, MaximumFields
        // of 4 with a six-column Bar mapping fails here.
        if (layout.Columns.Count > limits.MaximumFields)
            throw new ArgumentException("The mapped column count exceeds MaximumFields.", nameof(request));
        // The expected source hash is optional, but when present it must be exactly 64 lowercase
        // hexadecimal characters.
        if (request.ExpectedSourceSha256 is not null)
            ValidateHash(request.ExpectedSourceSha256, nameof(request.ExpectedSourceSha256));
        // Only DbnZstd and Parquet get validated binary options; Csv and ZipCsv leave binary null,
        // so a Binary value supplied with them is rejected on the next check.
        BinaryImportOptions? binary = request.Format is DataFormat.DbnZstd or DataFormat.Parquet
            ? BinaryImport.Validate(request.Binary, request.Format)
            : null;
        if (binary is null && request.Binary is not null)
            throw new ArgumentException("CSV does not use a binary reader.");
        // Binary readers produce comma-delimited normalized text, so a tab-delimited layout cannot
        // describe their output.
        if (binary is not null && layout.Delimiter != ',')
            throw new ArgumentException("Binary readers output comma-delimited normalized data.");
        // DBN input is limited to Trade, Quote or open-stamped Bar data, and its timestamps must
        // carry their own Z or ±HH:mm suffix.
        if (request.Format == DataFormat.DbnZstd &&
            (layout.Time.Mode != TimestampMode.ExplicitOffset ||
             metadata.Kind is not (DataKind.Trade or DataKind.Quote or DataKind.Bar) ||
             (metadata.Kind == DataKind.Bar && layout.BarStamp != BarStamp.Open)))
            throw new ArgumentException("DBN requires Trade, Quote or open-stamped Bar data with ExplicitOffset timestamps.");
        // A new request is built from the full path and the snapshotted metadata, layout, limits
        // and binary options, so later changes to the caller's objects do not reach it.
        return new ImportRequest(Path.GetFullPath(request.SourcePath), request.Format,
            metadata, layout, request.ArchiveEntry, limits)
        {
            Binary = binary,
            ExpectedSourceSha256 = request.ExpectedSourceSha256,
        };
    }

    /// <summary>Validates a loaded manifest against its canonical identity.</summary>
    public static DatasetManifest ValidateManifest(DatasetManifest manifest)
    {
        // With requireId true, an empty or malformed DatasetId fails before any hashing is done.
        DatasetManifest snapshot = SnapshotManifest(manifest, requireId: true);
        // The stored id must equal the hash of the canonical identity bytes exactly. Changing any
        // written field, such as a column mapping, a hash or a row count, therefore fails this
        // check. DisplayName, Source.FileName and ImportedUtc are not written into the identity,
        // so they may differ freely.
        if (!string.Equals(snapshot.DatasetId,
            Protocol.HashBytes(WriteIdentity(snapshot)), StringComparison.Ordinal))
            throw new InvalidDataException("DatasetId does not match the manifest's canonical identity.");
        return snapshot;
    }

    /// <summary>Returns the identity SHA-256 of an existing manifest.</summary>
    public static string DatasetIdentity(DatasetManifest manifest) =>
        Protocol.HashBytes(DatasetIdentityPayload(manifest));

    /// <summary>Returns the canonical UTF-8 identity payload of an existing manifest.</summary>
    public static byte[] DatasetIdentityPayload(DatasetManifest manifest) =>
        WriteIdentity(SnapshotManifest(manifest, requireId: false));

    /// <summary>Validates the published content identifier shape.</summary>
    public static void ValidateDatasetId(string datasetId) => ValidateHash(datasetId, nameof(datasetId));

    /// <summary>Validates the lower-camel ASCII stream identifier shared by data and historical feeds.</summary>
    public static void ValidateStreamId(string streamId)
    {
        // Accepts 1..64 characters, starting with an ASCII letter or underscore and continuing
        // with letters, digits, underscores or hyphens. For example, "a-1" and "_x" pass, while
        // "1a", "a.b" and null fail.
        if (streamId == null || streamId.Length < 1 || streamId.Length > 64 ||
            !AsciiStart(streamId[0]) ||
            streamId.Any(character => !AsciiStart(character) &&
                !(character is >= '0' and <= '9' or '-')))
            throw new ArgumentException(
                "StreamId must contain 1..64 ASCII letters, digits, underscores or hyphens, starting with a letter or underscore.",
                nameof(streamId));
    }

    /// <summary>Parses a signed invariant fixed-point number exactly into decimal.</summary>
    public static decimal ExactDecimal(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) throw new FormatException("A decimal value cannot be empty.");
        // Only one leading sign is consumed; a minus sets negative, a plus is skipped, and any
        // later sign fails the digit check in the loop.
        bool negative = text[0] == '-';
        int start = text[0] is '+' or '-' ? 1 : 0, point = -1;
        // The scan accepts only ASCII digits and a single point. A second point falls through to
        // the digit test and fails, as do exponents, spaces and group separators.
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '.' && point < 0) point = i;
            else if (c is < '0' or > '9')
                throw new FormatException("A decimal must be invariant fixed-point digits with an optional sign and fraction.");
        }
        // Rejects a bare sign, a point with no digit before it (".5", "-.5") and a point with no
        // digit after it ("5.").
        if (start == text.Length || point == start || point == text.Length - 1)
            throw new FormatException("A decimal requires digits before and, when present, after the decimal point.");
        // Scale starts as the count of fraction digits; for example, "12.3400" gives scale 4.
        int scale = point < 0 ? 0 : text.Length - point - 1;
        int end = text.Length;
        // Trailing fraction zeros are dropped along with the scale, so "1.500" becomes "1.5" at
        // scale 1 and "2.0" becomes "2." at scale 0. Integer zeros such as those in "100" stay,
        // because the scale is already 0.
        while (scale > 0 && text[end - 1] == '0')
        {
            end--;
            scale--;
        }
        while (start < end && (text[start] == '0' || text[start] == '.')) start++;
        // Every digit was zero, for example "-0.00", so the result is plain 0m with no sign and no
        // scale.
        if (start == end) return 0m;
        // digits spans from the first significant digit to end, and first subtracts the point when
        // it lies in that span. integer is therefore the count of significant digits kept, not
        // only those before the point.
        int digits = end - start, first = point >= start && point < end ? 1 : 0, integer = digits - first;
        // Reject values that are not exactly representable instead of
        // silently changing prices and quantities.
        if (scale > 28 || integer > 29)
            throw new FormatException("The decimal is not exactly representable in a 96-bit coefficient and scale 0..28.");
        // The coefficient is accumulated ignoring the point. For example, "0012.3400" trims to
        // "12.34" at scale 2 and yields magnitude 1234. With at most 29 digits, it cannot overflow
        // UInt128.
        UInt128 magnitude = 0;
        for (int i = start; i < end; i++)
            if (text[i] != '.') magnitude = magnitude * 10 + (uint)(text[i] - '0');
        // 2^96 - 1 is the largest coefficient a decimal can hold; a 29-digit value can pass the
        // count check yet still exceed it.
        UInt128 max = (UInt128.One << 96) - 1;
        if (magnitude > max)
            throw new FormatException("The decimal coefficient exceeds the exact decimal range.");
        // The coefficient is split into its low, middle and high 32-bit words, and the sign and
        // reduced scale are passed through. For example, "-1.50" yields -1.5 stored with scale 1.
        return new decimal((int)magnitude, (int)(magnitude >> 32), (int)(magnitude >> 64), negative, (byte)scale);
    }

    /// <summary>Parses an explicit timestamp rule without guessing a timezone.</summary>
    public static DateTimeOffset Timestamp(string text, TimestampRule rule)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The rule is revalidated on every call. zone is non-null only in TimeZone mode, and
        // TimestampLegacy dereferences it only on that path.
        TimeZoneInfo? zone = ValidateTimestampRule(rule);
        if (rule.TextFormat is not null)
        {
            // Epoch formats are parsed by TimestampSyntax; ValidateTimestampRule has already
            // required Utc mode for them.
            if (TimestampSyntax.IsEpoch(rule.TextFormat)) return TimestampSyntax.ParseEpoch(text, rule);
            // Other explicit formats are first normalized by TimestampSyntax and then parsed by
            // TimestampLegacy. A FormatException from that parse is rethrown as a
            // TimestampInputException tagged TimeZone, keeping its message and using the original
            // as the inner exception.
            string normalized = TimestampSyntax.NormalizeCalendar(text, rule);
            try { return TimestampLegacy(normalized, rule, zone!); }
            catch (FormatException exception) { throw new TimestampInputException(TimestampInputProblem.TimeZone, exception.Message, exception); }
        }

        // Without a TextFormat, the text goes straight to the fixed-position parser, and its
        // FormatException reaches the caller unwrapped.
        return TimestampLegacy(text, rule, zone!);
    }

    /// <summary>
    /// Reads the year from positions 0..3 and two-digit month, day, hour, minute and second fields
    /// at 5, 8, 11, 14 and 17. An optional fraction and an optional suffix follow, and the result
    /// is always converted to offset zero.
    /// </summary>
    private static DateTimeOffset TimestampLegacy(
        string text, TimestampRule rule, TimeZoneInfo zone)
    {
        // The common "yyyy-MM-dd HH:mm:ss" separator is accepted, but calendar
        // components remain fixed-width.
        if (text.Length < 19 || text[4] != '-' || text[7] != '-' ||
            text[10] is not (' ' or 'T') || text[13] != ':' || text[16] != ':')
            throw new FormatException("Timestamp must be YYYY-MM-DD[T or space]HH:mm:ss with optional 1..7 fractional digits and a declared offset rule.");

        // Parses exactly count ASCII digits and rejects signs and spaces; checked arithmetic
        // guards overflow, though at most four digits are read here.
        static int Digits(string text, int start, int count)
        {
            int value = 0;
            for (int i = start; i < start + count; i++)
            {
                char character = text[i];
                if (character is < '0' or > '9') throw new FormatException("Timestamp components must contain ASCII digits.");
                value = checked(value * 10 + text[i] - '0');
            }
            return value;
        }

        // cursor starts just after the seconds field, where an optional fraction or suffix may
        // begin.
        int cursor = 19;
        long fraction = 0;
        if (text.Length > cursor && text[cursor] == '.')
        {
            // Fraction digits run up to the first non-digit and must number 1..7, since seven
            // digits equal 100-nanosecond ticks. They are then padded to seven digits: ".5"
            // becomes 5,000,000 ticks (0.5 s) and ".1234567" stays 1,234,567.
            int start = ++cursor;
            while (cursor < text.Length && text[cursor] is >= '0' and <= '9') cursor++;
            int digits = cursor - start;
            if (digits is < 1 or > 7)
                throw new FormatException("Timestamp fractions require 1..7 digits.");
            fraction = Digits(text, start, digits);
            for (int i = digits; i < 7; i++) fraction *= 10;
        }

        // Any text left after the seconds or fraction counts as a suffix. It must be "Z" alone or
        // exactly six characters of the form ±HH:mm; anything else is rejected.
        bool hasOffset = cursor < text.Length;
        int offsetMinutes = 0;
        if (hasOffset)
        {
            if (text[cursor] == 'Z' && cursor + 1 == text.Length) { }
            else if (text.Length - cursor == 6 && text[cursor] is '+' or '-' && text[cursor + 3] == ':')
            {
                // For example, "-05:30" gives sign -1, 5 hours and 30 minutes, so -330 minutes.
                // The range check keeps offsets within ±14:00, the same ±840-minute bound
                // ValidateTimestampRule applies to FixedOffset.
                int sign = text[cursor] == '-' ? -1 : 1, hours = Digits(text, cursor + 1, 2), minutes = Digits(text, cursor + 4, 2);
                if (hours > 14 || minutes > 59 || (hours == 14 && minutes != 0))
                    throw new FormatException("Timestamp offsets must be within -14:00..+14:00.");
                offsetMinutes = sign * ((hours * 60) + minutes);
            }
            else throw new FormatException("Timestamp suffix must be Z or an exact signed HH:mm offset.");
        }

        // Mode and suffix must agree both ways: ExplicitOffset needs a suffix, and every other
        // mode forbids one.
        if (rule.Mode == TimestampMode.ExplicitOffset && !hasOffset)
            throw new FormatException("ExplicitOffset timestamps require Z or a signed HH:mm suffix.");
        if (rule.Mode != TimestampMode.ExplicitOffset && hasOffset)
            throw new FormatException("Utc, FixedOffset and TimeZone timestamps require naive wall time without an offset suffix.");

        try
        {
            // Unspecified kind lets DateTimeOffset accept any offset. Impossible fields such as
            // month 13 or day 30 in February throw ArgumentOutOfRangeException, which the catch
            // below turns into a FormatException.
            DateTime naive = new(Digits(text, 0, 4), Digits(text, 5, 2), Digits(text, 8, 2),
                Digits(text, 11, 2), Digits(text, 14, 2), Digits(text, 17, 2), DateTimeKind.Unspecified);
            // The fraction is added as ticks after construction, because the constructor takes
            // only whole seconds here.
            naive = naive.AddTicks(checked((long)fraction));
            if (rule.Mode == TimestampMode.TimeZone)
            {
                // Wall times skipped by a forward clock change (invalid) or repeated by a backward
                // change (ambiguous) are rejected rather than guessed; any other time gets the
                // zone's offset at that instant.
                if (zone.IsInvalidTime(naive))
                    throw new FormatException("Timestamp is an invalid daylight-saving wall time.");
                if (zone.IsAmbiguousTime(naive))
                    throw new FormatException("Timestamp is an ambiguous daylight-saving wall time; supply an explicit offset instead.");
                return new DateTimeOffset(naive, zone.GetUtcOffset(naive)).ToUniversalTime();
            }
            else if (rule.Mode == TimestampMode.FixedOffset) offsetMinutes = rule.OffsetMinutes!.Value;
            return new DateTimeOffset(naive, TimeSpan.FromMinutes(offsetMinutes)).ToUniversalTime();
        }
        catch (ArgumentException exception) { throw new FormatException("Timestamp contains an invalid calendar date, time or UTC range.", exception); }
    }

    /// <summary>
    /// Allowed first characters of a stream id: ASCII letters and underscore.
    /// </summary>
    private static bool AsciiStart(char character) => character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_';

    private static void ValidateHash(string? hash, string name)
    {
        // Uppercase hex, any other length and null all fail; only the 64-character lowercase
        // hexadecimal shape is accepted.
        if (hash is null || hash.Length != 64 || hash.Any(character => character is not ((>= 'a' and <= 'f') or (>= '0' and <= '9'))))
            throw new ArgumentException("SHA256 must contain exactly 64 lowercase hexadecimal characters.", name);
    }

    private static DatasetMetadata SnapshotMetadata(DatasetMetadata? metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // DisplayName must be 1..256 characters and not whitespace-only, but unlike Vendor it need
        // not be trimmed.
        if (string.IsNullOrWhiteSpace(metadata.DisplayName) || metadata.DisplayName.Length > 256)
            throw new ArgumentException("DisplayName must contain 1..256 characters.", nameof(metadata));
        ValidateStreamId(metadata.StreamId);
        string? sourceSchema = metadata.SourceSchema;
        // SourceSchema is optional; when present it must be 1..64 ASCII letters, digits, hyphens
        // or underscores.
        if (sourceSchema is not null &&
            (sourceSchema.Length is < 1 or > 64 || sourceSchema.Any(
                character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')))
            throw new ArgumentException("SourceSchema must be a short schema identifier.", nameof(metadata));
        // Vendor must equal its own trimmed form, so " Acme" or "Acme " fails even though both are
        // nonblank.
        if (string.IsNullOrWhiteSpace(metadata.Vendor) || metadata.Vendor.Length > 128 ||
            !string.Equals(metadata.Vendor, metadata.Vendor.Trim(), StringComparison.Ordinal))
            throw new ArgumentException("Vendor must be explicit, trimmed and contain 1..128 characters (Unknown is allowed).", nameof(metadata));
        if (!Enum.IsDefined(metadata.Kind) || !Enum.IsDefined(metadata.PriceBasis))
            throw new ArgumentException("Dataset kind and price basis must be defined enum values.", nameof(metadata));
        ArgumentNullException.ThrowIfNull(metadata.Instrument);
        InstrumentConfig i = metadata.Instrument;
        // The definition is built from the instrument fields and discarded; only whether its
        // constructor throws matters here.
        _ = new InstrumentDefinition(i.Symbol, i.Currency, i.ExecutionFeedMode, i.PriceTickSize,
            i.QuantityStep, i.ContractMultiplier, i.Accounting, i.PipSize, i.ExchangeTimeZoneId,
            i.JpxTickPeriods, i.JpxRawPricesConfirmed);
        // Market-data kinds each require one execution feed mode. Settlement, information,
        // corporate-action and FX kinds map to null and skip this check.
        ExecutionFeedMode? expectedMode = metadata.Kind switch
        {
            DataKind.Trade => ExecutionFeedMode.Trade,
            DataKind.Quote => ExecutionFeedMode.Quote,
            DataKind.Bar => ExecutionFeedMode.BarOpen,
            DataKind.JpxAuction => ExecutionFeedMode.JpxAuction,
            _ => null
        };
        if (expectedMode is not null && expectedMode != i.ExecutionFeedMode)
            throw new ArgumentException("The declared data kind must match the instrument execution feed mode.", nameof(metadata));
        if (metadata.Kind == DataKind.FuturesSettlement && i.Accounting != InstrumentAccounting.Futures)
            throw new ArgumentException("FuturesSettlement requires Futures instrument accounting.", nameof(metadata));
        if (metadata.Kind is DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment &&
            i.Accounting != InstrumentAccounting.CashEquity)
            throw new ArgumentException("Corporate action datasets require cash equity accounting.", nameof(metadata));
        if (metadata.Kind == DataKind.FxRate)
        {
            if (!string.Equals(i.Symbol, i.Currency, StringComparison.Ordinal))
                throw new ArgumentException("FxRate instrument symbol must equal its currency.", nameof(metadata));
            // A rate is built with fixed placeholder time, sequence and value arguments and then
            // discarded, so only the currency and FxBaseCurrency vary; any exception it throws
            // rejects the metadata.
            _ = new FxRate(DateTimeOffset.UnixEpoch, i.Currency, 0, metadata.FxBaseCurrency, 1m);
        }
        else if (metadata.FxBaseCurrency is not null)
            throw new ArgumentException("FxBaseCurrency is only valid for FxRate datasets.", nameof(metadata));
        // The returned copy gets a new tick-period array, so later edits to the caller's array do
        // not reach it, and a normalized exchange time zone id.
        return metadata with
        {
            Instrument = i with
            {
                JpxTickPeriods = i.JpxTickPeriods?.ToArray(),
                ExchangeTimeZoneId = i.ExchangeTimeZoneId is null ? null : ExchangeTimeZones.Normalize(i.ExchangeTimeZoneId),
            }
        };
    }

    private static CsvLayout SnapshotLayout(CsvLayout? layout, DataKind kind)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(layout.Columns);
        if (layout.Delimiter is not ('\t' or ','))
            throw new ArgumentException("CSV delimiter must be comma or tab.", nameof(layout));
        // The rule is checked here for its exceptions only; the layout does not need the resolved
        // zone.
        _ = ValidateTimestampRule(layout.Time);
        // JPX auction rows must import as a whole, so the skip-invalid-rows option is refused for
        // them.
        if (kind == DataKind.JpxAuction && layout.SkipInvalidRows)
            throw new ArgumentException("Atomic JPX auction data cannot skip invalid messages; repair or re-export the source.");

        // Required mapping keys per kind. A kind outside these ten arms throws
        // ArgumentOutOfRangeException, which also rejects any DataKind value without an arm.
        string[] required = kind switch
        {
            DataKind.JpxAuction => ["timestamp", "jpxKind", "payload"],
            DataKind.Trade => ["timestamp", "price"],
            DataKind.Quote => ["timestamp", "bid", "ask"],
            DataKind.Bar => ["timestamp", "open", "high", "low", "close", "volume"],
            DataKind.FxRate => ["timestamp", "rate"],
            DataKind.FuturesSettlement => ["timestamp", "price"],
            DataKind.Information => ["timestamp", "provider", "eventId", "category", "headline", "publishedUtc", "snapshotFetchedUtc", "timingBasis"],
            DataKind.StockSplit => ["timestamp", "actionId", "ratio"],
            DataKind.DividendEntitlement => ["timestamp", "actionId", "amountPerUnit", "payableAtUtc"],
            DataKind.DividendPayment => ["timestamp", "actionId"],
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        // Optional keys per kind. closeTimestamp is allowed only for bars stamped with
        // ExplicitOpenClose.
        string[] optional = kind switch
        {
            DataKind.Trade => ["volume"],
            DataKind.Quote => ["bidSize", "askSize"],
            DataKind.Information => ["sourceUrl", "metricsJson"],
            DataKind.Bar when layout.BarStamp == BarStamp.ExplicitOpenClose => ["closeTimestamp"],
            _ => []
        };
        var allKeys = new HashSet<string>(required.Concat(optional), StringComparer.Ordinal);
        // Calendar text formats, unlike epoch formats, may take time of day from a separate
        // column: timeOfDay, plus closeTimeOfDay for explicit open/close bars. These keys are
        // allowed but never required.
        if (layout.Time.TextFormat is not null && !TimestampSyntax.IsEpoch(layout.Time.TextFormat))
        {
            allKeys.Add("timeOfDay");
            if (kind == DataKind.Bar && layout.BarStamp == BarStamp.ExplicitOpenClose) allKeys.Add("closeTimeOfDay");
        }
        // Date-only values are allowed only for Bar layouts stamped Open or Close with an interval
        // of at least one day (864,000,000,000 ticks). AllowDateOnly set to false or null skips
        // this check.
        if (layout.Time.AllowDateOnly == true &&
            (kind != DataKind.Bar || layout.BarStamp == BarStamp.ExplicitOpenClose ||
                layout.BarIntervalTicks is null || layout.BarIntervalTicks < TimeSpan.FromDays(1).Ticks))
            throw new ArgumentException("Date-only timestamps are supported only for daily/weekly Bar layouts with an explicit Open or Close stamp and elapsed interval.", nameof(layout));
        var columns = new Dictionary<string, string>(StringComparer.Ordinal);
        var headers = new HashSet<string>(StringComparer.Ordinal);
        // Every key must be allowed for this kind, and each header must be nonempty and used once.
        // For example, mapping both "bid" and "ask" to "px" fails on the second pair. Pairs are
        // copied into a new ordinal dictionary.
        foreach (var pair in layout.Columns)
        {
            if (!allKeys.Contains(pair.Key)) throw new ArgumentException($"Unknown or unused mapping key '{pair.Key}'.", nameof(layout));
            if (string.IsNullOrEmpty(pair.Value)) throw new ArgumentException("Mapped header names cannot be empty.", nameof(layout));
            if (!headers.Add(pair.Value)) throw new ArgumentException($"Mapped header '{pair.Value}' is used more than once.", nameof(layout));
            columns.Add(pair.Key, pair.Value);
        }
        // Every required key for the kind must be mapped.
        foreach (string key in required)
            if (!columns.ContainsKey(key)) throw new ArgumentException($"Required mapping '{key}' is missing.", nameof(layout));
        if (kind == DataKind.Bar)
        {
            if (layout.BarStamp is null || !Enum.IsDefined(layout.BarStamp.Value))
                throw new ArgumentException("Bars require an explicit valid BarStamp.", nameof(layout));
            // ExplicitOpenClose bars need a mapped closeTimestamp and no interval. Open or Close
            // bars need an interval from 1 tick up to seven days (6,048,000,000,000 ticks).
            if ((layout.BarStamp == BarStamp.ExplicitOpenClose && !(columns.ContainsKey("closeTimestamp") && layout.BarIntervalTicks is null)) ||
                (layout.BarStamp != BarStamp.ExplicitOpenClose &&
                 (layout.BarIntervalTicks is null or <= 0 or > 7L * 24 * 60 * 60 * 10_000_000)))
                throw new ArgumentException(layout.BarStamp == BarStamp.ExplicitOpenClose ? "ExplicitOpenClose requires closeTimestamp and forbids BarIntervalTicks." : "Open/Close bars require positive elapsed BarIntervalTicks of at most seven days.", nameof(layout));
        }
        else if (layout.BarStamp is not null || layout.BarIntervalTicks is not null)
            throw new ArgumentException("BarStamp and BarIntervalTicks are only valid for Bar datasets.", nameof(layout));
        Dictionary<string, string>? identifiers = null;
        if (layout.SourceIdentifiers is not null)
        {
            // When guards are given there must be 1..128 pairs, each name and value nonblank, at
            // most 256 characters and free of control characters; they are copied into a new
            // dictionary.
            if (layout.SourceIdentifiers.Count is < 1 or > 128)
                throw new ArgumentException("Source identifier guards require 1..128 columns.", nameof(layout));
            identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in layout.SourceIdentifiers)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 256 || pair.Key.Any(char.IsControl) ||
                    string.IsNullOrWhiteSpace(pair.Value) || pair.Value.Length > 256 || pair.Value.Any(char.IsControl))
                    throw new ArgumentException("Source identifier names and values must be nonempty and contain at most 256 non-control characters.", nameof(layout));
                identifiers.Add(pair.Key, pair.Value);
            }
        }
        // The layout is rebuilt from the copied maps. ZoneId is normalized in TimeZone mode and
        // null otherwise; a non-null ZoneId in another mode was already rejected by
        // ValidateTimestampRule.
        return new CsvLayout(columns, layout.Delimiter, layout.Time with
        {
            ZoneId = layout.Time.Mode == TimestampMode.TimeZone ? SourceTimeZones.Normalize(layout.Time.ZoneId) : null
        }, layout.BarStamp, layout.BarIntervalTicks)
        { SourceIdentifiers = identifiers, SkipInvalidRows = layout.SkipInvalidRows };
    }

    private static TimeZoneInfo? ValidateTimestampRule(TimestampRule? rule)
    {
        if (rule is null) throw new ArgumentException("An explicit timestamp rule is required before import.", nameof(rule));
        if (!Enum.IsDefined(rule.Mode)) throw new ArgumentException("Timestamp mode is not defined.", nameof(rule));
        if (rule.TextFormat is not null && !Enum.IsDefined(rule.TextFormat.Value))
            throw new ArgumentException("Timestamp text format is not defined.", nameof(rule));
        // AllowDateOnly needs an explicit TextFormat; with TextFormat null, only the
        // fixed-position parse applies.
        if (rule.AllowDateOnly is not null && rule.TextFormat is null)
            throw new ArgumentException("AllowDateOnly requires an explicit timestamp TextFormat; null retains legacy ISO semantics.", nameof(rule));
        // Epoch text is already UTC, so epoch formats demand Utc mode and cannot be read as
        // date-only.
        if (TimestampSyntax.IsEpoch(rule.TextFormat) &&
            (rule.Mode != TimestampMode.Utc || rule.AllowDateOnly == true))
            throw new ArgumentException("Unix epoch formats require Utc mode and cannot use date-only interpretation.", nameof(rule));
        // ZoneId and OffsetMinutes each belong to exactly one mode, so a stray value in another
        // mode is an error rather than being ignored.
        if (rule.Mode != TimestampMode.TimeZone && rule.ZoneId is not null)
            throw new ArgumentException("ZoneId is only valid in TimeZone mode.", nameof(rule));
        if (rule.Mode != TimestampMode.FixedOffset && rule.OffsetMinutes is not null)
            throw new ArgumentException("OffsetMinutes is only valid in FixedOffset mode.", nameof(rule));
        // -840..840 minutes is -14:00..+14:00, the same range the fixed-position parser allows for
        // suffixes.
        if (rule.Mode == TimestampMode.FixedOffset && (rule.OffsetMinutes is null || rule.OffsetMinutes is < -840 or > 840))
            throw new ArgumentException("FixedOffset requires OffsetMinutes within -840..840.", nameof(rule));
        // Only TimeZone mode resolves a zone; every other mode returns null.
        return rule.Mode == TimestampMode.TimeZone ? SourceTimeZones.Resolve(rule.ZoneId) : null;
    }

    private static ImportLimits SnapshotLimits(ImportLimits limits)
    {
        // Every limit must be positive and within the protocol maxima. Rows have only a lower
        // bound, record length is at most 1,048,576 characters and fields at most 128.
        if (limits.MaximumSourceBytes is <= 0 or > MaximumSourceBytes ||
            limits.MaximumPayloadBytes is <= 0 or > MaximumSourceBytes ||
            limits.MaximumEventBytes is <= 0 or > MaximumEventBytes ||
            limits.MaximumRows <= 0 || limits.MaximumRecordCharacters is < 1 or > 1_048_576 ||
            limits.MaximumFields is < 1 or > 128)
            throw new ArgumentException("Import limits must be positive and at most 64 GiB source/payload, 128 GiB events, 1 Mi characters per record and 128 fields.", nameof(limits));
        // The with expression returns a new record instance, so the snapshot is not the caller's
        // object.
        return limits with { };
    }

    private static void ValidateFormatAndArchive(DataFormat format, string? archiveEntry)
    {
        // Undefined format values are rejected before the archive rules, which depend on the
        // format.
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        // Only ZipCsv takes an archive entry; every other format must leave it null.
        if (format != DataFormat.ZipCsv)
        {
            if (archiveEntry is not null) throw new ArgumentException("ArchiveEntry is only valid for ZipCsv.", nameof(archiveEntry));
            return;
        }
        // A ZipCsv entry must be a nonempty relative forward-slash name: no leading or trailing
        // slash, backslash, NUL, ".." segment or drive prefix. For example, "data/x.csv" passes,
        // while "../x.csv", "dir/" and "C:x.csv" fail.
        if (string.IsNullOrEmpty(archiveEntry) || archiveEntry.StartsWith('/') || archiveEntry.EndsWith('/') ||
            archiveEntry.Contains('\\') || archiveEntry.Contains('\0') ||
            archiveEntry.Split('/').Contains("..", StringComparer.Ordinal) ||
            (archiveEntry.Length >= 2 && char.IsAsciiLetter(archiveEntry[0]) && archiveEntry[1] == ':'))
            throw new ArgumentException("ZipCsv requires an explicit safe, non-directory archive member name.", nameof(archiveEntry));
    }

    private static DatasetManifest SnapshotManifest(DatasetManifest manifest, bool requireId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Only schema version 1 with a converter version equal to Version is accepted.
        if (manifest.SchemaVersion != 1 || manifest.ConverterVersion != Version)
            throw new ArgumentException("Manifest schema and converter version must both be version 1.", nameof(manifest));
        // An empty DatasetId is tolerated only when no id is required, which lets
        // DatasetIdentityPayload run before an id exists.
        if (requireId || manifest.DatasetId != string.Empty) ValidateDatasetId(manifest.DatasetId);
        ValidateFormatAndArchive(manifest.Format, manifest.ArchiveEntry);
        DatasetMetadata metadata = SnapshotMetadata(manifest.Metadata);
        CsvLayout layout = SnapshotLayout(manifest.Layout, metadata.Kind);
        ArgumentNullException.ThrowIfNull(manifest.Source);
        ArgumentNullException.ThrowIfNull(manifest.Events);
        ArgumentException.ThrowIfNullOrWhiteSpace(manifest.Source.FileName);
        ValidateHash(manifest.Source.Sha256, nameof(manifest.Source.Sha256));
        ValidateHash(manifest.Source.PayloadSha256, nameof(manifest.Source.PayloadSha256));
        // Conversion evidence is checked against the format by BinaryImport.
        BinaryImport.ValidateEvidence(manifest.Source.Conversion, manifest.Format);
        if (manifest.Source.Revision is { } revision)
        {
            // The only supported revision is a schema-1 metadata correction. Its parent id and
            // parent manifest hash must be well formed, and the parent id must differ from the
            // manifest's own id.
            if (revision.SchemaVersion != 1 || revision.Operation != "metadata-correction")
                throw new ArgumentException("Dataset revision schema or operation is unsupported.", nameof(manifest));
            ValidateDatasetId(revision.ParentDatasetId);
            ValidateHash(revision.ParentManifestSha256, nameof(revision.ParentManifestSha256));
            if (revision.ParentDatasetId == manifest.DatasetId)
                throw new ArgumentException("A revised dataset cannot be its own parent.", nameof(manifest));
        }
        ValidateHash(manifest.Events.Sha256, nameof(manifest.Events.Sha256));
        // Source and payload must be 1 byte..64 GiB, events 1 byte..128 GiB, and at least one row
        // must have been kept.
        if (manifest.Source.Bytes is <= 0 or > MaximumSourceBytes ||
            manifest.Source.PayloadBytes is <= 0 or > MaximumSourceBytes ||
            manifest.Events.Bytes is <= 0 or > MaximumEventBytes || manifest.Events.Rows <= 0)
            throw new ArgumentException("Manifest byte sizes and row counts are outside supported import limits.", nameof(manifest));
        if (manifest.Source.Quality is { } dropped)
        {
            // Dropped-row evidence is allowed only when the layout skips invalid rows. DroppedRows
            // must be positive and must not overflow long when added to Events.Rows. Examples must
            // number exactly min(20, DroppedRows), so 3 drops give 3 examples and 500 give 20.
            // Each example needs a row within kept plus dropped rows and a nonblank reason of at
            // most 1024 characters, and pairing each example with the next forces strictly
            // ascending rows.
            if (!layout.SkipInvalidRows || dropped.DroppedRows <= 0 ||
                dropped.DroppedRows > long.MaxValue - manifest.Events.Rows ||
                dropped.Examples is null || dropped.Examples.Length != Math.Min(20L, dropped.DroppedRows) ||
                dropped.Examples.Any(x => x is null || x.Row <= 0 || x.Row > manifest.Events.Rows + dropped.DroppedRows ||
                    string.IsNullOrWhiteSpace(x.Reason) || x.Reason.Length > 1024) ||
                dropped.Examples.Zip(dropped.Examples.Skip(1)).Any(x => x.First.Row >= x.Second.Row))
                throw new ArgumentException("Invalid dropped-row evidence.", nameof(manifest));
        }
        // Each bar row yields two events, so the row count is checked against long.MaxValue / 2
        // before doubling.
        if (metadata.Kind == DataKind.Bar && manifest.Events.Rows > long.MaxValue / 2)
            throw new ArgumentException("Manifest bar event count exceeds the supported 64-bit count.", nameof(manifest));
        // For example, 1,000 bar rows must report a Count of 2,000 events, while 1,000 rows of any
        // other kind must report 1,000.
        long expected = metadata.Kind == DataKind.Bar ? manifest.Events.Rows * 2 : manifest.Events.Rows;
        if (manifest.Events.Count != expected)
            throw new ArgumentException("Manifest event count must match the declared row count and data kind.", nameof(manifest));
        // All three timestamps must carry a zero offset, and the last event may equal but not
        // precede the first.
        if (manifest.Events.FirstUtc.Offset != TimeSpan.Zero || manifest.Events.LastUtc.Offset != TimeSpan.Zero ||
            manifest.ImportedUtc.Offset != TimeSpan.Zero || manifest.Events.LastUtc < manifest.Events.FirstUtc)
            throw new ArgumentException("Manifest timestamps must be UTC, with ordered event coverage.", nameof(manifest));
        // Plain CSV has no container, so its source and payload sizes and hashes must be
        // identical.
        if (manifest.Format == DataFormat.Csv &&
            (manifest.Source.Bytes != manifest.Source.PayloadBytes ||
             !string.Equals(manifest.Source.Sha256, manifest.Source.PayloadSha256, StringComparison.Ordinal)))
            throw new ArgumentException("Plain CSV source and payload evidence must be identical.", nameof(manifest));
        // The returned manifest holds the snapshotted metadata and layout, new Source and Events
        // records, and each quality example copied into a new array. Examples is non-null here
        // because the quality check above rejects null.
        return manifest with
        {
            Metadata = metadata,
            Layout = layout,
            Source = manifest.Source with { Quality = manifest.Source.Quality is { } q ? q with { Examples = q.Examples!.Select(x => x with { }).ToArray() } : null },
            Events = manifest.Events with { }
        };
    }

    /// <summary>
    /// Properties are written in a fixed order, so any reordering changes every dataset id. Some
    /// absent optional fields are left out entirely: sourceSchema, pipSize, exchangeTimeZoneId,
    /// textFormat, allowDateOnly, sourceIdentifiers, conversion, quality and revision, with the two
    /// boolean flags written only when true. Others are always written, as JSON null when absent:
    /// fxBaseCurrency, zoneId, offsetMinutes, barStamp, barIntervalTicks, archiveEntry and
    /// dbnInstrumentId.
    /// </summary>
    private static byte[] WriteIdentity(DatasetManifest manifest)
    {
        using var stream = new MemoryStream();
        // The writer is disposed at the end of this inner block, which flushes it, before
        // stream.ToArray reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", manifest.SchemaVersion);
            writer.WriteString("converterVersion", manifest.ConverterVersion);
            writer.WritePropertyName("metadata");
            writer.WriteStartObject();
            writer.WriteString("streamId", manifest.Metadata.StreamId);
            writer.WriteString("vendor", manifest.Metadata.Vendor);
            if (manifest.Metadata.SourceSchema is not null)
                writer.WriteString("sourceSchema", manifest.Metadata.SourceSchema);
            // Enum values are written by name through ToString, so renaming an enum member changes
            // the identity of every dataset that uses it.
            writer.WriteString("kind", manifest.Metadata.Kind.ToString());
            writer.WritePropertyName("instrument");
            writer.WriteStartObject();
            InstrumentConfig instrument = manifest.Metadata.Instrument;
            writer.WriteString("symbol", instrument.Symbol);
            writer.WriteString("currency", instrument.Currency);
            writer.WriteString("executionFeedMode", instrument.ExecutionFeedMode.ToString());
            // Decimals go through Number, so values that differ only in trailing zeros produce the
            // same bytes.
            Number(writer, "priceTickSize", instrument.PriceTickSize);
            Number(writer, "quantityStep", instrument.QuantityStep);
            Number(writer, "contractMultiplier", instrument.ContractMultiplier);
            writer.WriteString("accounting", instrument.Accounting.ToString());
            if (instrument.PipSize is { } pipSize)
                Number(writer, "pipSize", pipSize);
            if (instrument.ExchangeTimeZoneId is not null)
                writer.WriteString("exchangeTimeZoneId", ExchangeTimeZones.Normalize(instrument.ExchangeTimeZoneId));
            // Tick periods are serialized by the shared Protocol helper, which keeps their
            // encoding common to both places.
            Protocol.WriteJpxTickPeriods(writer, instrument.JpxTickPeriods);
            if (instrument.JpxRawPricesConfirmed) writer.WriteBoolean("jpxRawPricesConfirmed", true);
            writer.WriteEndObject();
            writer.WriteString("priceBasis", manifest.Metadata.PriceBasis.ToString());
            writer.WriteString("fxBaseCurrency", manifest.Metadata.FxBaseCurrency);
            writer.WriteEndObject();
            writer.WriteString("format", manifest.Format.ToString());
            writer.WritePropertyName("layout");
            writer.WriteStartObject();
            writer.WritePropertyName("columns");
            writer.WriteStartObject();
            // Column pairs are sorted by ordinal key, so the identity does not depend on
            // dictionary insertion order.
            foreach (var pair in manifest.Layout.Columns.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                writer.WriteString(pair.Key, pair.Value);
            writer.WriteEndObject();
            // The delimiter is written as a one-character string, either a comma or a tab.
            writer.WriteString("delimiter", manifest.Layout.Delimiter.ToString());
            if (manifest.Layout.SkipInvalidRows) writer.WriteBoolean("skipInvalidRows", true);
            writer.WritePropertyName("time");
            writer.WriteStartObject();
            writer.WriteString("mode", manifest.Layout.Time.Mode.ToString());
            writer.WriteString("zoneId", manifest.Layout.Time.ZoneId);
            if (manifest.Layout.Time.OffsetMinutes is not null) writer.WriteNumber("offsetMinutes", manifest.Layout.Time.OffsetMinutes.Value);
            else writer.WriteNull("offsetMinutes");
            if (manifest.Layout.Time.TextFormat is { } format) writer.WriteString("textFormat", format.ToString());
            if (manifest.Layout.Time.AllowDateOnly is { } dateOnly) writer.WriteBoolean("allowDateOnly", dateOnly);
            writer.WriteEndObject();
            writer.WriteString("barStamp", manifest.Layout.BarStamp?.ToString());
            if (manifest.Layout.BarIntervalTicks is not null) writer.WriteNumber("barIntervalTicks", manifest.Layout.BarIntervalTicks.Value);
            else writer.WriteNull("barIntervalTicks");
            // Source identifiers are written only when present, sorted by ordinal key for the same
            // reason as the columns.
            if (manifest.Layout.SourceIdentifiers is not null)
            {
                writer.WritePropertyName("sourceIdentifiers");
                writer.WriteStartObject();
                foreach (var pair in manifest.Layout.SourceIdentifiers.OrderBy(x => x.Key, StringComparer.Ordinal))
                    writer.WriteString(pair.Key, pair.Value);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WriteString("archiveEntry", manifest.ArchiveEntry);
            writer.WritePropertyName("source");
            writer.WriteStartObject();
            writer.WriteString("sha256", manifest.Source.Sha256);
            writer.WriteNumber("bytes", manifest.Source.Bytes);
            writer.WriteString("payloadSha256", manifest.Source.PayloadSha256);
            writer.WriteNumber("payloadBytes", manifest.Source.PayloadBytes);
            // Conversion evidence appears only for binary formats; within it, timestampSource is
            // omitted when null but dbnInstrumentId is written as null.
            if (manifest.Source.Conversion is { } conversion)
            {
                writer.WritePropertyName("conversion");
                writer.WriteStartObject();
                writer.WriteString("bridgeVersion", conversion.BridgeVersion);
                writer.WriteString("bridgeSha256", conversion.BridgeSha256);
                writer.WriteString("readerVersions", conversion.ReaderVersions);
                writer.WriteString("timestampPolicy", conversion.TimestampPolicy);
                if (conversion.TimestampSource is not null) writer.WriteString("timestampSource", conversion.TimestampSource);
                if (conversion.DbnInstrumentId is not null) writer.WriteNumber("dbnInstrumentId", conversion.DbnInstrumentId.Value);
                else writer.WriteNull("dbnInstrumentId");
                writer.WriteEndObject();
            }
            if (manifest.Source.Quality is { } qualityIdentity)
            {
                writer.WritePropertyName("quality"); writer.WriteStartObject();
                writer.WriteNumber("droppedRows", qualityIdentity.DroppedRows);
                writer.WritePropertyName("examples"); writer.WriteStartArray();
                // Examples are written in their stored, strictly ascending row order.
                foreach (var issue in qualityIdentity.Examples) { writer.WriteStartObject(); writer.WriteNumber("row", issue.Row); writer.WriteString("reason", issue.Reason); writer.WriteEndObject(); }
                writer.WriteEndArray(); writer.WriteEndObject();
            }
            if (manifest.Source.Revision is { } revisionIdentity)
            {
                writer.WritePropertyName("revision");
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", revisionIdentity.SchemaVersion);
                writer.WriteString("operation", revisionIdentity.Operation);
                writer.WriteString("parentDatasetId", revisionIdentity.ParentDatasetId);
                writer.WriteString("parentManifestSha256", revisionIdentity.ParentManifestSha256);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WritePropertyName("events");
            writer.WriteStartObject();
            writer.WriteString("sha256", manifest.Events.Sha256);
            writer.WriteNumber("bytes", manifest.Events.Bytes);
            writer.WriteNumber("rows", manifest.Events.Rows);
            writer.WriteNumber("count", manifest.Events.Count);
            // The round-trip "O" format keeps all tick precision, and because SnapshotManifest
            // enforced UTC, the suffix is always +00:00.
            writer.WriteString("firstUtc", manifest.Events.FirstUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("lastUtc", manifest.Events.LastUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // The bytes are complete here because the writer was flushed and disposed when its using
        // block ended.
        return stream.ToArray();
    }

    private static void Number(Utf8JsonWriter writer, string name, decimal? value)
    {
        // A null decimal becomes JSON null under its property name instead of being omitted.
        if (value is null) { writer.WriteNull(name); return; }
        writer.WritePropertyName(name);
        // The custom pattern has no exponent and drops trailing fraction zeros, so 0.0100m and
        // 0.01m both write 0.01 and 5.0m writes 5. The raw text is still validated as JSON because
        // skipInputValidation is false.
        writer.WriteRawValue(value.Value.ToString("0.############################", CultureInfo.InvariantCulture), skipInputValidation: false);
    }
}

/*
 * Streams market events out of a UTF-8 CSV payload and also offers two pre-import probes over the
 * same kind of file. Read and ReadPayload hand a stream factory to ReadIterator. ReadIterator
 * wraps the stream in BoundedReadStream, splits records with CsvRecords, maps header names to
 * roles, checks guarded identifier columns and timestamp order, and turns each row into one or two
 * events through ParseRow. ReadHeader and ReadSourceIdentifiers reuse CsvRecords to read the
 * header and, for the latter, the first data row. A row failure either aborts with an
 * InvalidDataException naming the row, or, when the layout allows skipping, is reported through
 * callbacks and the row is dropped.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

/// <summary>
/// Stateless entry points: all per-payload state lives in locals of ReadIterator and in the
/// CsvRecords instance created for each opened stream.
/// </summary>
public static class CsvEventReader
{
    /// <summary>
    /// Read is not an iterator itself, so the path checks and the cancellation check throw as soon
    /// as Read is called. ReadIterator's body runs lazily, so the file is opened only once the
    /// returned sequence is enumerated. rowProcessed receives the running accepted-row count;
    /// rowDropped and rejectedRow fire for skipped rows.
    /// </summary>
    public static IEnumerable<MarketEvent> Read(string payloadPath, ImportRequest request,
        Action<long>? rowProcessed = null, CancellationToken cancellationToken = default,
        Action<ImportRowIssue>? rowDropped = null, Action<ImportRejectedRow>? rejectedRow = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadPath);
        if (!Path.IsPathFullyQualified(payloadPath))
            throw new ArgumentException("The CSV payload path must be absolute.", nameof(payloadPath));
        // The request passes through DataProtocol.Snapshot at call time, and the iterator receives
        // that result rather than the caller's request object.
        var snapshot = DataProtocol.Snapshot(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The factory is invoked inside ReadIterator's using, so each enumeration opens and
        // disposes its own read-only FileStream. SequentialScan and a 64 KiB buffer match the
        // single forward pass.
        return ReadIterator(
            () => new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 65536, FileOptions.SequentialScan),
            snapshot, rowProcessed, cancellationToken, rowDropped, rejectedRow);
    }

    // Reads the CSV header (the first record) of the payload on disk; its column names
    // must be nonempty and unique.
    public static string[] ReadHeader(string payloadPath, char delimiter = ',',
        ImportLimits? limits = null)
    {
        // Unlike Read, this probe does not require an absolute path and does not wrap the file in
        // BoundedReadStream. Only the first record is parsed, under the MaximumRecordCharacters
        // and MaximumFields limits that CsvRecords enforces.
        using var stream = File.OpenRead(payloadPath);
        // Strict UTF-8 with BOM detection off: invalid bytes raise DecoderFallbackException, which
        // CsvRecords.Read turns into a header error. A leading BOM is skipped by CsvRecords
        // itself.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, throwOnInvalidBytes: true),
            detectEncodingFromByteOrderMarks: false);
        var records = new CsvRecords(reader, delimiter,
            limits ?? new ImportLimits(), CancellationToken.None);
        // Row 0 makes errors read 'CSV header'. Null means nothing but a BOM, or nothing at all,
        // was read: an empty file, or one holding only U+FEFF.
        var header = records.Read(row: 0)
            ?? throw new InvalidDataException("CSV header is missing.");
        // Names are compared ordinally, so 'Price' and 'price' count as distinct columns.
        if (header.Length == 0 || header.Any(string.IsNullOrEmpty)
            || header.Distinct(StringComparer.Ordinal).Count() != header.Length)
            throw new InvalidDataException("Column names must be nonempty and unique.");
        return header;
    }

    /// <summary>
    /// Same pipeline as Read, but with a caller-supplied stream factory and no rejected-row
    /// callback. Because this wrapper is expression-bodied and the target is an iterator, only
    /// DataProtocol.Snapshot runs at call time; everything else waits for enumeration.
    /// </summary>
    internal static IEnumerable<MarketEvent> ReadPayload(Func<Stream> open,
        ImportRequest request, Action<long>? rowProcessed = null,
        CancellationToken cancellationToken = default, Action<ImportRowIssue>? rowDropped = null)
        => ReadIterator(open, DataProtocol.Snapshot(request), rowProcessed, cancellationToken,
            rowDropped, null);

    /// <summary>
    /// Lazy iterator shared by Read and ReadPayload. It opens the payload, validates the header
    /// against the layout, then reads data rows one at a time and yields their events in file
    /// order. Structural problems throw InvalidDataException, and so does finishing with no
    /// accepted row. Per-row parse failures are fatal or skipped depending on
    /// Layout.SkipInvalidRows.
    /// </summary>
    private static IEnumerable<MarketEvent> ReadIterator(Func<Stream> open, ImportRequest request,
        Action<long>? rowProcessed, CancellationToken cancellationToken,
        Action<ImportRowIssue>? rowDropped, Action<ImportRejectedRow>? rejectedRow)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null Limits falls back to the ImportLimits defaults, as in the other entry points.
        var limits = request.Limits ?? new ImportLimits();
        using var payload = open();
        // A seekable stream is rejected up front by its length. A non-seekable one is stopped by
        // BoundedReadStream's running byte count as it is read.
        if (payload.CanSeek && payload.Length > limits.MaximumPayloadBytes)
            throw new InvalidDataException("CSV payload exceeds MaximumPayloadBytes.");
        using var bounded = new BoundedReadStream(payload, limits.MaximumPayloadBytes, cancellationToken);
        // BOM sniffing is off because CsvRecords drops a leading U+FEFF itself.
        // throwOnInvalidBytes makes bad bytes fail instead of decoding loosely.
        using var reader = new StreamReader(bounded, new UTF8Encoding(false, throwOnInvalidBytes: true),
            detectEncodingFromByteOrderMarks: false, bufferSize: 16384);
        var records = new CsvRecords(reader, request.Layout.Delimiter, limits, cancellationToken);

        var header = records.Read(row: 0) ?? throw new InvalidDataException("CSV header is missing.");
        // Maps header name to column index. It is used to resolve layout mappings and guarded
        // columns, and to locate the _qr_source_row column for rejected rows.
        var actualColumns = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < header.Length; i++)
        {
            if (header[i].Length == 0) throw new InvalidDataException("CSV header contains an empty column name.");
            if (!actualColumns.TryAdd(header[i], i))
                throw new InvalidDataException($"CSV header contains duplicate column '{header[i]}'.");
        }
        var indices = new Dictionary<string, int>(StringComparer.Ordinal);
        // Layout.Columns pairs a role used by ParseRow, such as price or bid, with a header name.
        // Every mapped header must exist; a missing one stops the import before any data row is
        // read.
        foreach (var (role, source) in request.Layout.Columns)
        {
            if (!actualColumns.TryGetValue(source, out var index))
                throw new InvalidDataException($"CSV header is missing mapped column '{source}'.");
            indices.Add(role, index);
        }

        // Guarded identifiers are verified below, per row: any row whose value does not match the
        // verified instrument is a BLOCKING error, and the guard is never 'skip invalid rows' --
        // a row belonging to another instrument must never become an event for the verified one.
        var guardedColumns = new List<(int Index, string Header, string Expected)>();
        // Here the key is a header name, not a role, paired with the exact cell value every row
        // must carry. This is the same shape that ReadSourceIdentifiers returns.
        foreach (var (role, expected) in request.Layout.SourceIdentifiers ?? new Dictionary<string, string>())
        {
            if (!actualColumns.TryGetValue(role, out var index))
                throw new InvalidDataException(
                    $"CSV header is missing guarded source identifier column '{role}'.");
            guardedColumns.Add((index, role, expected));
        }
        // Per-column omittable flags for CsvOptionalColumns.CompatibleWidth. They start from the
        // header-derived default; each mapped column then takes the rule for this dataset kind and
        // role.
        var allOptional = CsvOptionalColumns.FromHeader(header);
        foreach (var entry in indices)
            allOptional[entry.Value] = CsvOptionalColumns.IsOptional(request.Metadata.Kind, entry.Key);
        // Guarded source identifiers are not optional.
        foreach (var guarded in guardedColumns) allOptional[guarded.Index] = false;

        // rows counts every data record read, accepted or rejected. accepted counts rows that
        // produced events. sequence is the next event ordinal and advances only for accepted rows.
        // Example: trade rows 1 and 3 accepted, with row 2 rejected, get sequences 0 and 1.
        long rows = 0, accepted = 0, sequence = 0;
        // Holds the latest timestamp of the last accepted row. For bars this is the close, so the
        // next bar's open may equal it but not precede it.
        DateTimeOffset? previousTimestamp = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // checked guards the long counter. source is the 1-based data-row number used in
            // messages and callbacks.
            var source = checked(rows + 1);
            var fields = records.Read(source);
            if (fields is null) break;
            // The limit is tested after a record is read, so a payload with exactly MaximumRows
            // data rows still finishes, because the next Read returns null first. With MaximumRows
            // 3, a fourth record throws here regardless of SkipInvalidRows.
            if (source > limits.MaximumRows)
                throw RowError(source, $"data rows exceed MaximumRows.");
            rows = source;
            ParsedRow parsed;
            try
            {
                // A row may differ from the header width only as CompatibleWidth permits; per the
                // message, that means omitting trailing optional fields. This runs before the
                // guard and ParseRow index into the fields.
                if (!CsvOptionalColumns.CompatibleWidth(fields.Length, allOptional))
                    throw new FormatException($"expected {header.Length} columns, found {fields.Length}; only omitted trailing optional fields are allowed.");
                // RowError builds an InvalidDataException, which the catch filter below does not
                // match. A mismatch therefore ends the import even when SkipInvalidRows is set.
                foreach (var guarded in guardedColumns)
                {
                    if (!string.Equals(fields[guarded.Index], guarded.Expected,
                            System.StringComparison.Ordinal))
                        throw RowError(source,
                            $"source identifier '{guarded.Header}' differs from declared '{guarded.Expected}'. " +
                            "Mixed instruments must be split before import.");
                }
                parsed = ParseRow(fields, indices, request, sequence);
                // Only a strictly earlier timestamp is rejected; equal timestamps pass. For a bar,
                // its open is compared with the previous close: with hourly bars, a bar opening at
                // 11:00 after one closing at 11:00 passes, and one opening at 10:30 fails.
                if (previousTimestamp is { } lastAccepted &&
                    parsed.First.Timestamp < lastAccepted)
                {
                    throw new FormatException(request.Metadata.Kind == DataKind.Bar
                        ? "bars overlap, duplicate, or decrease; each open must follow or equal the previous close."
                        : "timestamps decrease; source rows must already be ordered.");
                }
            }
            catch (Exception exception) when (
                exception is ArgumentException or FormatException or OverflowException or JsonException)
            {
                // With skipping off, the first bad row ends the import; the error names the row
                // and wraps the original exception.
                if (!request.Layout.SkipInvalidRows) throw RowError(source, exception.Message, exception);
                // A value that cannot be imported exactly is rejected as a whole row before the
                // monotonicity state changes. No mutated value becomes an event.
                var message = exception.Message;
                // The issue message is cut to 1024 characters, while the rejected-row record below
                // receives the full message.
                rowDropped?.Invoke(new ImportRowIssue(
                    source, message.Length > 1024 ? message[..1024] : message));
                // The provenance record carries the ORIGINAL file's row
                // number -- from the injected `_qr_source_row` column, not the event ordinal,
                // so a rejected row stays traceable after earlier good rows were dropped.
                var originalRow = source;
                // Falls back to the ordinal when the column is absent, the row is too short to
                // hold it, or its cell is not a positive long. Example: the fifth data row
                // carrying '17' there is recorded as row 17; carrying '0', it stays 5.
                if (actualColumns.TryGetValue("_qr_source_row", out var rowIndex)
                    && rowIndex < fields.Length
                    && long.TryParse(fields[rowIndex], out var recorded) && recorded > 0)
                {
                    originalRow = recorded;
                }
                // The record carries only the file name part of SourcePath, the instrument symbol,
                // the resolved row number, the full message, and arrays of the header and the raw
                // fields.
                rejectedRow?.Invoke(new ImportRejectedRow(
                    Path.GetFileName(request.SourcePath), request.Metadata.Instrument.Symbol,
                    originalRow, message, header.ToArray(), fields.ToArray()));
                continue;
            }
            // State advances only here, after the row has parsed fully and passed the ordering
            // check.
            accepted++;
            previousTimestamp = parsed.Second?.Timestamp ?? parsed.First.Timestamp;
            // A bar consumes two ordinals (open at sequence, close at sequence + 1); any other row
            // consumes one.
            sequence = checked(sequence + (parsed.Second is null ? 1 : 2));
            // The callback runs before the row's events are yielded, and its count includes this
            // row.
            rowProcessed?.Invoke(accepted);
            // Cancellation is rechecked before each yield, because control returns to the consumer
            // between events and may stay there for any length of time.
            cancellationToken.ThrowIfCancellationRequested();
            yield return parsed.First;
            if (parsed.Second is not null) { cancellationToken.ThrowIfCancellationRequested(); yield return parsed.Second; }
        }
        // Reached only at end of input. Since every counted row was then rejected, rows equals the
        // number rejected; a header-only payload also lands here with zero.
        if (accepted == 0)
            throw new InvalidDataException($"CSV payload contains no valid data rows; {rows:N0} row(s) rejected. No dataset was saved.");
    }

    // The events produced by one source row: a bar row yields its open and its close.
    private readonly record struct ParsedRow(MarketEvent First, MarketEvent? Second = null);

    /// <summary>
    /// Builds the events for one row according to the dataset kind. Required reads a mapped column
    /// and, through the dictionary indexer, throws KeyNotFoundException for an unmapped role. The
    /// optional helpers return null when the role is unmapped, the row is too short, or the cell is
    /// empty; whitespace-only cells also count as empty for decimals. Apart from bars, every event
    /// gets the row's primary timestamp, the instrument symbol and the ordinal passed in.
    /// </summary>
    private static ParsedRow ParseRow(string[] fields, IReadOnlyDictionary<string, int> columns,
        ImportRequest request, long sequence)
    {
        string Required(string key) => fields[columns[key]];
        decimal Decimal(string key) => DataProtocol.ExactDecimal(Required(key));
        decimal? OptionalDecimal(string key)
            => columns.TryGetValue(key, out var index) && index < fields.Length
                && !string.IsNullOrWhiteSpace(fields[index])
                    ? DataProtocol.ExactDecimal(fields[index])
                    : null;
        string? OptionalText(string key)
            => columns.TryGetValue(key, out var index) && index < fields.Length
                && fields[index].Length > 0 ? fields[index] : null;
        // Event-availability timestamp inside the payload: ExplicitOffset requires a
        // UTC-offset designator.
        DateTimeOffset OptionalUtc(string key)
        {
            // Despite the helper's name, the cell is read through Required, so the role must be
            // mapped.
            var required = Required(key);
            // A NUMERIC snapshot mapping keeps the declared epoch convention for its event
            // instants too: an offset cannot apply to a bare epoch value.
            var proof = TimestampSyntax.IsEpoch(request.Layout.Time.TextFormat)
                ? new TimestampRule(TimestampMode.Utc) { TextFormat = request.Layout.Time.TextFormat }
                : new TimestampRule(TimestampMode.ExplicitOffset, null, null) { TextFormat = request.Layout.Time.TextFormat };
            // Parsed with the rule chosen above rather than with Layout.Time, so the main
            // timestamp's mode does not carry over to these instants; only its TextFormat does.
            return DataProtocol.Timestamp(required, proof);
        }
        // A separate time column is joined with its date column before parsing, removing a
        // preprocessing step for the common date/time export shape.
        string Joined(string key, string timeKey)
        {
            // Without a mapped time column, the date cell is used alone. With one, cells 'd' and
            // 't' become 'd t', joined by a single space, before parsing.
            if (!columns.TryGetValue(timeKey, out var timeIndex)) return Required(key);
            return $"{Required(key)} {fields[timeIndex]}";
        }

        // The primary timestamp for every kind; for bars, the BarStamp convention below decides
        // whether it is the open or the close.
        var timestamp = DataProtocol.Timestamp(Joined("timestamp", "timeOfDay"), request.Layout.Time);
        var symbol = request.Metadata.Instrument.Symbol;
        switch (request.Metadata.Kind)
        {
            case DataKind.JpxAuction:
                // The jpxKind cell selects the event type, and the payload cell holds JSON
                // deserialized with Protocol.JsonOptions. A literal JSON null becomes a
                // FormatException instead of a null payload.
                return Required("jpxKind") switch
                {
                    "session" => new ParsedRow(new JpxAuctionSession(timestamp, symbol, sequence,
                        JsonSerializer.Deserialize<JpxAuctionSessionData>(Required("payload"),
                            Protocol.JsonOptions) ?? throw new FormatException("Missing JPX session payload."))),
                    "market" => new ParsedRow(new JpxMarket(timestamp, symbol, sequence,
                        JsonSerializer.Deserialize<JpxMarketData>(Required("payload"), Protocol.JsonOptions)
                        ?? throw new FormatException("Missing JPX market payload."))),
                    _ => throw new FormatException("JPX CSV accepts only explicit session and atomic market records."),
                };
            case DataKind.Trade:
                // Volume is optional: an unmapped column, an omitted trailing field or a blank
                // cell all give null.
                return new ParsedRow(new Trade(timestamp, symbol, sequence, Decimal("price"), OptionalDecimal("volume")));
            case DataKind.Quote:
            {
                // Mirrored-loader guard: a payload carrying the DBN
                // decoder's UNDEF_PRICE sentinel as a price means an empty or one-sided book
                // and must be rejected here, not admitted as a market event.
                if (request.Format == DataFormat.DbnZstd)
                {
                    const string Sentinel = "UNDEF_PRICE";
                    // The sentinel is compared with the raw cell text before any decimal parsing,
                    // and only for DbnZstd payloads.
                    var bidUndefined = Required("bid") == Sentinel;
                    var askUndefined = Required("ask") == Sentinel;
                    if (bidUndefined || askUndefined)
                        throw new FormatException(
                            $"DBN {(bidUndefined ? (askUndefined ? "bid and ask" : "bid") : "ask")} is " +
                            $"undefined ({Sentinel}): the book is empty or one-sided; a two-sided quote is required.");
                }
                return new ParsedRow(new Quote(timestamp, symbol, sequence,
                    Decimal("bid"), Decimal("ask"), OptionalDecimal("bidSize"), OptionalDecimal("askSize")));
            }
            case DataKind.FxRate:
                // The base currency comes from the dataset metadata, not from the row; only the
                // rate is read per row.
                return new ParsedRow(new FxRate(timestamp, symbol, sequence, request.Metadata.FxBaseCurrency, Decimal("rate")));
            case DataKind.FuturesSettlement:
                return new ParsedRow(new FuturesSettlement(
                    timestamp, symbol, sequence, Decimal("price")));
            // Category and timing basis accept only the exact spellings listed, compared
            // case-sensitively; any other cell, including an empty one, fails the row.
            case DataKind.Information:
                // No default-from-missing: every classification field is a declared column
                // with an explicit vocabulary.
                var category = Required("category") switch
                {
                    "Financial" => InformationCategory.Financial,
                    "News" => InformationCategory.News,
                    _ => throw new FormatException("Information category must be Financial or News."),
                };
                var timingBasis = Required("timingBasis") switch
                {
                    "SnapshotFetched" => InformationTimingBasis.SnapshotFetched,
                    "PublicationApproximation" => InformationTimingBasis.PublicationApproximation,
                    _ => throw new FormatException(
                        "Information timing must be SnapshotFetched or PublicationApproximation."),
                };
                // publishedUtc and snapshotFetchedUtc go through OptionalUtc, while sourceUrl and
                // metricsJson are optional text. An absent or empty metrics cell gives an empty
                // metric set.
                return new ParsedRow(new InformationEvent(
                    timestamp, symbol, sequence,
                    Required("provider"), Required("eventId"), category,
                    Required("headline"), OptionalText("sourceUrl"),
                    OptionalUtc("publishedUtc"), OptionalUtc("snapshotFetchedUtc"),
                    timingBasis, ReadMetrics(OptionalText("metricsJson"))));
            case DataKind.StockSplit:
                return new ParsedRow(new StockSplit(timestamp, symbol, sequence,
                    Required("actionId"), Decimal("ratio")));
            // payableAtUtc follows the same instant rule as the information timestamps.
            case DataKind.DividendEntitlement:
                return new ParsedRow(new DividendEntitlement(timestamp, symbol, sequence,
                    Required("actionId"), Decimal("amountPerUnit"), OptionalUtc("payableAtUtc")));
            case DataKind.DividendPayment:
                return new ParsedRow(new DividendPayment(timestamp, symbol, sequence,
                    Required("actionId")));
            case DataKind.Bar:
                // BarStamp -> bar open/close mapping: Open = close is open + interval,
                // Close = open is close - interval, ExplicitOpenClose = close column.
                DateTimeOffset openTimestamp, closeTimestamp;
                // Open and Close require Layout.BarIntervalTicks to be set, because .Value throws
                // InvalidOperationException when it is null.
                switch (request.Layout.BarStamp)
                {
                    case BarStamp.Open:
                        openTimestamp = timestamp;
                        // Example: an hourly interval is 36,000,000,000 ticks, so a bar stamped
                        // 10:00 here spans 10:00 to 11:00. Under Close, the same stamp would mean
                        // 09:00 to 10:00.
                        closeTimestamp = timestamp.AddTicks(request.Layout.BarIntervalTicks!.Value);
                        break;
                    case BarStamp.Close:
                        closeTimestamp = timestamp;
                        openTimestamp = timestamp.AddTicks(-request.Layout.BarIntervalTicks!.Value);
                        break;
                    case BarStamp.ExplicitOpenClose:
                        openTimestamp = timestamp;
                        // The close is read from its own columns, with the same Layout.Time rule
                        // and the same optional time-of-day join.
                        closeTimestamp = DataProtocol.Timestamp(
                            Joined("closeTimestamp", "closeTimeOfDay"), request.Layout.Time);
                        break;
                    default:
                        throw new ArgumentException(
                            "A bar stamp convention must be explicitly supplied.");
                }
                // This also rejects a zero or negative interval. As an ArgumentException, it is
                // skippable under SkipInvalidRows.
                if (closeTimestamp <= openTimestamp)
                    throw new ArgumentException("A bar close must occur strictly after its open.");
                var open = Decimal("open");
                // The close event repeats the open price and takes the next ordinal, keeping the
                // pair adjacent in sequence.
                var close = new BarClose(closeTimestamp, symbol, sequence + 1, open,
                    Decimal("high"), Decimal("low"), Decimal("close"), Decimal("volume"));
                return new ParsedRow(new BarOpen(openTimestamp, symbol, sequence, open), close);
            default:
                throw new ArgumentException("Unsupported dataset kind.");
        }
    }

    // Vendor metrics ride in one JSON object cell. Decimal scalars only, bounded in
    // count and name length.
    private static IReadOnlyDictionary<string, decimal> ReadMetrics(string? json)
    {
        var metrics = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // An empty cell never reaches this method as an empty string, because OptionalText maps it
        // to null.
        if (json is null) return metrics;
        // MaxDepth 4 caps nesting during parsing. Malformed JSON raises JsonException, which
        // ReadIterator treats as a skippable row error.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException("Information metrics must be a decimal JSON object.");
        // A repeated name reaching this loop is rejected by the ordinal TryAdd below rather than
        // overwriting the earlier value.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // The count is checked before each insert, so the 65th property fails. Names must be 1
            // to 64 characters; strings, booleans, nulls, arrays and nested objects are rejected
            // as values.
            if (metrics.Count >= 64
                || property.Name.Length is < 1 || property.Name.Length > 64
                || property.Value.ValueKind != JsonValueKind.Number)
            {
                throw new FormatException("Information metrics exceed the bounded decimal object schema.");
            }
            // Through the exact-decimal gate (scale/precision bounds, no float widening).
            if (!metrics.TryAdd(property.Name,
                    DataProtocol.ExactDecimal(property.Value.GetRawText())))
                throw new FormatException("Duplicate information metric.");
        }
        return metrics;
    }

    /// <summary>
    /// Row 0 is the header: RowError(0, m) reads 'CSV header: m', and RowError(5, m) reads 'CSV
    /// data row 5: m'.
    /// </summary>
    private static InvalidDataException RowError(long row, string message, Exception? inner = null)
        => new((row == 0 ? "CSV header" : $"CSV data row {row}") + ": " + message, inner);

    /// <summary>
    /// Finds identifier-like columns and returns each one's header name mapped to its
    /// first-data-row value. A column qualifies when its name, reduced to letters and digits and
    /// lowercased, is one of the listed aliases. additionalColumn, if given, must exist, is never
    /// guarded and is never treated as omittable.
    /// </summary>
    public static Dictionary<string, string> ReadSourceIdentifiers(string payloadPath,
        string? additionalColumn = null, char delimiter = ',',
        ImportLimits? limits = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadPath);
        if (!Path.IsPathFullyQualified(payloadPath))
            throw new ArgumentException(
                "The CSV payload path must be absolute.", nameof(payloadPath));
        limits ??= new ImportLimits();
        using var file = new FileStream(payloadPath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536, FileOptions.SequentialScan);
        // For a regular file, this length check rejects an oversize payload before parsing; the
        // bounded wrapper still caps the bytes actually read.
        if (file.Length > limits.MaximumPayloadBytes)
            throw new InvalidDataException("CSV payload exceeds MaximumPayloadBytes.");
        using var stream = new BoundedReadStream(file, limits.MaximumPayloadBytes,
            CancellationToken.None);
        // Positional arguments: no BOM emitted, throw on invalid bytes, no BOM detection, 16 KiB
        // buffer. These are the same decoding rules ReadIterator uses.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 16384);
        var records = new CsvRecords(reader, delimiter, limits, CancellationToken.None);
        var header = records.Read(0) ?? throw new InvalidDataException("CSV header is missing.");
        if (header.Any(string.IsNullOrEmpty) || header.Distinct(StringComparer.Ordinal).Count() != header.Length)
            throw new InvalidDataException("CSV header names must be nonempty and unique.");
        // Checked here so that the Array.IndexOf lookup below cannot return -1.
        if (additionalColumn is not null && !header.Contains(additionalColumn, StringComparer.Ordinal))
            throw new InvalidDataException(
                $"Source identifier column '{additionalColumn}' is missing.");
        // Read the FIRST DATA ROW: a column becomes a guarded source identifier by a
        // syntactic rule alone -- a name whose normalization is a symbol alias -- and its
        // guarded value is taken from this row.
        var firstRow = records.Read(1) ?? throw new InvalidDataException(
            "CSV payload contains no data rows.");
        // An optional field may be omitted as trailing bytes only, whether the
        // omitted column is this row's own or the caller's additional ingestion column.
        var widthOptional = CsvOptionalColumns.FromHeader(header);
        if (additionalColumn is not null)
            widthOptional[Array.IndexOf(header, additionalColumn)] = false;
        if (!CsvOptionalColumns.CompatibleWidth(firstRow.Length, widthOptional))
            throw RowError(1, $"expected {header.Length} columns, found {firstRow.Length}; " +
                              "only omitted trailing optional fields are allowed.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < header.Length; i++)
        {
            // Example: 'Stock_Symbol' and 'Instrument ID' normalize to 'stocksymbol' and
            // 'instrumentid', while 'Symbol2' becomes 'symbol2' and does not qualify.
            var normalized = new string(header[i].Where(char.IsLetterOrDigit)
                .ToArray()).ToLowerInvariant();
            // The caller's own column that happens to share the identifier's name must NOT be
            // guarded: this import labels every ingested row with its `symbol` from this same
            // cell, so guarding it would reject almost every row.
            if (header[i] != additionalColumn && normalized is "symbol" or "ticker" or "instrumentid"
                or "securitycode" or "code" or "issuecode" or "localcode" or "stocksymbol")
            {
                // A qualifying column must hold a usable first-row value: a blank value, one over
                // 256 characters, or one containing any control character fails.
                if (string.IsNullOrWhiteSpace(firstRow[i]) || firstRow[i].Length > 256 ||
                    firstRow[i].Any(char.IsControl))
                    throw RowError(1,
                        $"source identifier '{header[i]}' must be a nonempty value of at most 256 characters.");
                // Add cannot collide, because header names were checked unique above.
                result.Add(header[i], firstRow[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// Pull parser for delimited records over one StreamReader. Each Read returns the next record's
    /// fields, or null at end of input, and enforces MaximumFields and MaximumRecordCharacters; the
    /// row argument only labels errors. Quoted fields may span line breaks and escape a quote by
    /// doubling it.
    /// </summary>
    private sealed class CsvRecords(StreamReader reader, char delimiter, ImportLimits limits, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Held per instance, so the BOM check applies only to the very first character of the
        /// stream, not to each record.
        /// </summary>
        private bool firstCharacter = true;
        /// <summary>
        /// A reused buffer for the field being built; it is cleared at the start of each record and
        /// after each field is added.
        /// </summary>
        private readonly StringBuilder field = new();
        // RFC 4180 field grammar states (named, not ordinal-coded)
        private enum FieldState { Start, Unquoted, Quoted, AfterQuote }
        public string[]? Read(long row)
        {
            // Non-UTF-8 bytes (a CP932/Shift_JIS payload) must never become U+FFFD
            // substitutions: the UTF-8 reader throws DecoderFallbackException, mapped to a
            // structured row error here.
            try { return ReadCore(row); }
            catch (DecoderFallbackException exception)
            {
                throw RowError(row, "payload must contain valid UTF-8, with an optional UTF-8 BOM only.", exception);
            }
        }
        /// <summary>
        /// Trace for a,"b,c""d" followed by a newline: 'a' is added at the delimiter, the quoted
        /// part keeps its inner comma, the doubled quote becomes one quote, and the newline ends
        /// the record as [a] [b,c"d].
        /// </summary>
        private string[]? ReadCore(long row)
        {
            var fields = new List<string>();
            field.Clear();
            var state = FieldState.Start;
            void Add()
            {
                // The count is checked before adding, so a record can never hold more than
                // MaximumFields fields.
                if (fields.Count == limits.MaximumFields) throw RowError(row, "record exceeds MaximumFields.");
                fields.Add(field.ToString()); field.Clear();
            }
            void FinishField()
            {
                Add();
                // A delimiter after the last allowed field fails at once, because it announces
                // another field. With MaximumFields 3, 'a,b,c' passes and 'a,b,c,' throws.
                if (fields.Count == limits.MaximumFields) throw RowError(row, "record exceeds MaximumFields.");
                state = FieldState.Start; // a new field begins; the next character decides quote-vs-unquoted
            }
            // Counts the characters of this record, excluding line terminators and a skipped BOM.
            // Zero separates end of input and blank lines from real records.
            var consumed = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var value = reader.Read();
                // U+FEFF is dropped only as the first character read from the stream; anywhere
                // else it is ordinary field text.
                if (firstCharacter) { firstCharacter = false; if (value == 0xFEFF) continue; }
                if (value == -1)
                {
                    if (state == FieldState.Quoted) throw RowError(row, "quoted field is not terminated.");
                    // End of input with nothing read means there are no more records; otherwise
                    // the last record needs no trailing newline.
                    if (consumed == 0) return null;
                    Add(); return fields.ToArray();
                }
                var character = (char)value;
                // Real vendor exports truncate or zero-fill to NULs: a U+0000
                // character is already a mangled row and must never be classified as a
                // field delimiter by the newline check below.
                if (character == '\0') { throw RowError(row, "source contains a NUL (U+0000) byte. The CSV may be truncated or zero-filled; re-export the source. Missing prices cannot be reconstructed."); }
                if (state != FieldState.Quoted && character is '\n' or '\r')
                {
                    // CRLF counts as one terminator, and a lone CR or LF also ends the record.
                    // Inside quotes, these characters are field text.
                    if (character == '\r' && reader.Peek() == '\n') reader.Read();
                    // An empty line fails instead of being skipped, even between records. A single
                    // trailing newline at the end is fine, since the next Read then sees end of
                    // input with nothing consumed.
                    if (consumed == 0) throw RowError(row, "blank records are not permitted.");
                    Add(); return fields.ToArray();
                }
                // The limit counts every non-terminator character, quotes and delimiters included,
                // plus line breaks inside quoted fields.
                if (++consumed > limits.MaximumRecordCharacters)
                    throw RowError(row, "logical record exceeds MaximumRecordCharacters.");
                switch (state)
                {
                    case FieldState.Quoted:
                        if (character == '"') state = FieldState.AfterQuote;
                        else field.Append(character);
                        continue;
                    case FieldState.AfterQuote:
                        // After a closing quote, a second quote is an escaped literal and
                        // re-enters the quoted field, a delimiter ends the field, and a record end
                        // was handled above.
                        if (character == '"') { field.Append('"'); state = FieldState.Quoted; continue; }
                        if (character == delimiter) { FinishField(); continue; }
                        throw RowError(row, "only a delimiter or record end may follow a closing quote.");
                }
                // FieldState.Unquoted | FieldState.Start: a quote is only legal as the very
                // first character of a field (one already holding text must be doubled), and
                // the empty first field exists before any quote is seen.
                if (character == delimiter) FinishField();
                else if (character == '"')
                {
                    // Example: ab"c fails here, because its quote follows text already in the
                    // field.
                    if (state != FieldState.Start) throw RowError(row, "a quote may only begin at the start of a field.");
                    state = FieldState.Quoted;
                }
                else { field.Append(character); state = FieldState.Unquoted; }
            }
        }
    }

    /// <summary>
    /// Forward-only read wrapper that counts bytes and throws once more than maximumBytes have
    /// passed through, which bounds inputs whose length is unknown in advance. It does not dispose
    /// the inner stream; each caller disposes both through its own using declarations.
    /// </summary>
    private sealed class BoundedReadStream(Stream input, long maximumBytes, CancellationToken cancellationToken) : Stream
    {
        /// <summary>
        /// Total bytes returned from the inner stream so far.
        /// </summary>
        private long consumed;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// The array overload forwards to the span overload, so both read paths are counted.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Requests at most one byte beyond the limit, so crossing it is detected with minimal
            // overread. Example: with limit 100 and 100 consumed, it asks for 1 byte; end of input
            // returns 0 and the 100-byte payload passes, while one more byte makes 101 and throws.
            var requested = Math.Min((long)buffer.Length, maximumBytes - consumed + 1);
            // requested never exceeds buffer.Length, so the checked cast to int cannot overflow.
            var read = input.Read(buffer[..checked((int)requested)]);
            consumed += read;
            if (consumed > maximumBytes)
                throw new InvalidDataException("CSV payload exceeds MaximumPayloadBytes.");
            return read;
        }

        public override void Flush() {}
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

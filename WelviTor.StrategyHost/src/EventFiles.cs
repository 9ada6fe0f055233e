/*
 * Converts between MarketEvent values and NDJSON event files. Write maps each event to a private
 * line record (EventLine.From), serializes it with the shared Options, and hashes exactly the
 * bytes it writes. Read opens the file through Decode, which detects gzip from the magic bytes.
 * Parse then splits the bytes at '\n' and turns each line back into an event through the record's
 * ToEvent. Any decoding failure surfaces as InvalidDataException carrying the 1-based line number.
 * Reading is lazy, so the file stays open until enumeration finishes or the enumerator is
 * disposed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Engine;

namespace WelviTor.StrategyHost;

/// <summary>
/// The event file codec: NDJSON with one JSON object per MarketEvent, each line ending in '\n'.
/// An object starts with "type" (trade, quote, barOpen, barClose, fxRate, futuresSettlement,
/// stockSplit, dividendEntitlement, dividendPayment, information, jpxAuctionSession, jpxMarket or
/// replayTimer), then "timestamp" (ISO 8601, UTC), "symbol" and "sequence", then the type's own
/// camelCase fields; absent optional values are left out. Numbers are exact decimals, enums
/// camelCase strings, and unknown or duplicate members are rejected. A stored file may be gzip
/// compressed; readers tell by its magic bytes.
/// </summary>
public static class EventFiles
{
    /// <summary>
    /// The limit counts the bytes of one line, not its '\n'. Append checks it as each chunk is
    /// added, so an oversized line fails before it is fully buffered.
    /// </summary>
    private const int MaximumLineBytes = 1024 * 1024;
    /// <summary>
    /// Copies Protocol.JsonOptions, so naming, enum and strictness rules come from there. Nulls are
    /// omitted on write, which is how absent optional values such as a missing trade volume or
    /// empty metrics drop out of a line.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(Protocol.JsonOptions)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Lazily decodes every event of a plain or gzip event file, in file order.</summary>
    public static IEnumerable<MarketEvent> Read(string path)
    {
        // Checked here, outside the iterator, so a bad path throws at the call rather than at the
        // first MoveNext.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ReadFile(path);

        static IEnumerable<MarketEvent> ReadFile(string path)
        {
            // The file opens on the first MoveNext and is disposed when enumeration completes or
            // the enumerator is disposed early.
            using var input = OpenRead(path);
            foreach (var value in Parse(input)) yield return value;
        }
    }

    /// <summary>Opens the logical NDJSON bytes: a GZipStream for a gzip file, else the file itself.</summary>
    public static Stream OpenRead(string path) =>
        Decode(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan));

    /// <summary>Writes a new plain event file and returns the lowercase SHA-256 of its bytes.</summary>
    public static string Write(string path, IEnumerable<MarketEvent> events)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(events);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew makes Write fail when the path already exists, so an existing event file is
        // never overwritten.
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536))
        {
            foreach (var value in events)
            {
                // The same bytes go to the file and to the hash, so the returned digest equals the
                // SHA-256 of the whole file. Every line, including the last, ends in '\n'. An
                // empty sequence gives an empty file.
                var line = JsonSerializer.SerializeToUtf8Bytes(EventLine.From(value), Options);
                output.Write(line);
                output.WriteByte((byte)'\n');
                hash.AppendData(line);
                hash.AppendData("\n"u8);
            }
            // Flushes the operating system buffers to disk before the hash is returned for these
            // bytes.
            output.Flush(flushToDisk: true);
        }
        // 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Ownership of the file passes to the returned stream. The GZipStream wraps it without
    /// leaveOpen, so disposing that stream closes the file too. On any failure the file is disposed
    /// here, because the caller never receives it.
    /// </summary>
    internal static Stream Decode(FileStream file)
    {
        try
        {
            var magic = new byte[2];
            // A file shorter than two bytes cannot carry the gzip magic 0x1f 0x8b, so it is read
            // as plain.
            var count = file.ReadAtLeast(magic, 2, throwOnEndOfStream: false);
            // Rewinds so that both the decompressor and the plain parser start at byte 0.
            file.Position = 0;
            return count == 2 && magic[0] == 0x1f && magic[1] == 0x8b
                ? new GZipStream(file, CompressionMode.Decompress)
                : file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>Splits the stream at '\n'; a last line without one still counts, an empty line is invalid.</summary>
    internal static IEnumerable<MarketEvent> Parse(Stream input)
    {
        var buffer = new byte[65_536];
        using var line = new MemoryStream();
        long number = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            var start = 0;
            // Each '\n' found in the unread part of the buffer closes a line. The search then
            // resumes just after that '\n'.
            for (int end; (end = Array.IndexOf(buffer, (byte)'\n', start, read - start)) >= 0; start = end + 1)
            {
                Append(line, buffer, start, end - start);
                // An empty line, such as two consecutive '\n', reaches Decode with zero bytes,
                // fails to deserialize and is reported as invalid.
                yield return Decode(line, ++number);
                // Clears the line but keeps its capacity for the next one.
                line.SetLength(0);
            }
            // Bytes after the last '\n' in this chunk are carried into the next read.
            Append(line, buffer, start, read - start);
        }
        // A final line without '\n' is still decoded. A file ending in '\n' leaves the buffer
        // empty, so it gets no extra event.
        if (line.Length > 0) yield return Decode(line, ++number);
    }

    private static void Append(MemoryStream line, byte[] buffer, int start, int count)
    {
        // Checked before writing. A line of exactly 1,048,576 bytes passes; one more byte throws.
        if (line.Length + count > MaximumLineBytes)
            throw new InvalidDataException("A market event line exceeds 1 MiB.");
        line.Write(buffer, start, count);
    }

    /// <summary>
    /// GetBuffer avoids copying the line, so the span must be cut to Length because the buffer can
    /// be larger.
    /// </summary>
    private static MarketEvent Decode(MemoryStream line, long number)
    {
        try
        {
            var value = JsonSerializer.Deserialize<EventLine>(
                new ReadOnlySpan<byte>(line.GetBuffer(), 0, (int)line.Length), Options);
            // A line holding the JSON literal null deserializes to null and is rejected like any
            // other malformed line.
            return (value ?? throw new JsonException("A market event cannot be null.")).ToEvent();
        }
        catch (Exception error) when (error is JsonException or ArgumentException or NotSupportedException
                                          or InvalidOperationException)
        {
            // Only these exception types are wrapped with the line number; any other exception
            // propagates unchanged.
            throw new InvalidDataException($"Invalid market event on line {number}: {error.Message}", error);
        }
    }

    /// <summary>
    /// The "type" discriminator selects the derived line record, so an unknown type value fails
    /// deserialization. The negative JsonPropertyOrder values place timestamp, symbol and sequence
    /// before each subtype's own fields, which default to order 0.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(TradeLine), "trade")]
    [JsonDerivedType(typeof(QuoteLine), "quote")]
    [JsonDerivedType(typeof(BarOpenLine), "barOpen")]
    [JsonDerivedType(typeof(BarCloseLine), "barClose")]
    [JsonDerivedType(typeof(FxRateLine), "fxRate")]
    [JsonDerivedType(typeof(FuturesSettlementLine), "futuresSettlement")]
    [JsonDerivedType(typeof(StockSplitLine), "stockSplit")]
    [JsonDerivedType(typeof(DividendEntitlementLine), "dividendEntitlement")]
    [JsonDerivedType(typeof(DividendPaymentLine), "dividendPayment")]
    [JsonDerivedType(typeof(InformationLine), "information")]
    [JsonDerivedType(typeof(JpxAuctionSessionLine), "jpxAuctionSession")]
    [JsonDerivedType(typeof(JpxMarketLine), "jpxMarket")]
    [JsonDerivedType(typeof(ReplayTimerLine), "replayTimer")]
    private abstract record EventLine(
        [property: JsonPropertyOrder(-3)] DateTimeOffset Timestamp,
        [property: JsonPropertyOrder(-2)] string Symbol,
        [property: JsonPropertyOrder(-1)] long Sequence)
    {
        public abstract MarketEvent ToEvent();

        /// <summary>
        /// When HasVolume is false a trade's volume becomes null, and an information event with no
        /// metrics gets null, so neither is written. Any MarketEvent subtype not listed here throws
        /// NotSupportedException rather than being written partially.
        /// </summary>
        public static EventLine From(MarketEvent value) => value switch
        {
            Trade e => new TradeLine(e.Timestamp, e.Symbol, e.Sequence, e.Price, e.HasVolume ? e.Volume : null),
            Quote e => new QuoteLine(e.Timestamp, e.Symbol, e.Sequence, e.Bid, e.Ask, e.BidSize, e.AskSize,
                e.ReceivedUtc, e.ProviderEventUtc, e.ProviderReceivedUtc, e.ProviderSentUtc),
            BarOpen e => new BarOpenLine(e.Timestamp, e.Symbol, e.Sequence, e.Open),
            BarClose e => new BarCloseLine(e.Timestamp, e.Symbol, e.Sequence, e.Open, e.High, e.Low, e.Close, e.Volume),
            FxRate e => new FxRateLine(e.Timestamp, e.Symbol, e.Sequence, e.BaseCurrency, e.Rate),
            FuturesSettlement e => new FuturesSettlementLine(e.Timestamp, e.Symbol, e.Sequence, e.Price),
            StockSplit e => new StockSplitLine(e.Timestamp, e.Symbol, e.Sequence, e.ActionId, e.Ratio),
            DividendEntitlement e => new DividendEntitlementLine(e.Timestamp, e.Symbol, e.Sequence, e.ActionId,
                e.AmountPerUnit, e.PayableAtUtc),
            DividendPayment e => new DividendPaymentLine(e.Timestamp, e.Symbol, e.Sequence, e.ActionId),
            InformationEvent e => new InformationLine(e.Timestamp, e.Symbol, e.Sequence, e.Provider, e.EventId,
                e.Category, e.Headline, e.PublishedUtc, e.SnapshotFetchedUtc, e.TimingBasis, e.SourceUrl,
                e.Metrics.Count == 0 ? null : e.Metrics),
            JpxAuctionSession e => new JpxAuctionSessionLine(e.Timestamp, e.Symbol, e.Sequence, e.Data),
            JpxMarket e => new JpxMarketLine(e.Timestamp, e.Symbol, e.Sequence, e.Data),
            ReplayTimer e => new ReplayTimerLine(e.Timestamp, e.Symbol, e.Sequence, e.Key),
            null => throw new ArgumentNullException(nameof(value)),
            _ => throw new NotSupportedException($"Event type '{value.GetType().Name}' has no event file form.")
        };
    }

    /// <summary>
    /// Volume defaults to null, so a trade line without "volume" decodes with a null volume.
    /// </summary>
    private sealed record TradeLine(DateTimeOffset Timestamp, string Symbol, long Sequence, decimal Price,
        decimal? Volume = null) : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new Trade(Timestamp, Symbol, Sequence, Price, Volume);
    }

    private sealed record QuoteLine(DateTimeOffset Timestamp, string Symbol, long Sequence, decimal Bid, decimal Ask,
        decimal? BidSize = null, decimal? AskSize = null, DateTimeOffset? ReceivedUtc = null,
        DateTimeOffset? ProviderEventUtc = null, DateTimeOffset? ProviderReceivedUtc = null,
        DateTimeOffset? ProviderSentUtc = null) : EventLine(Timestamp, Symbol, Sequence)
    {
        /// <summary>
        /// The four provider and receive timestamps are not constructor arguments. They are set
        /// through the object initializer after construction, and each may be null.
        /// </summary>
        public override MarketEvent ToEvent() => new Quote(Timestamp, Symbol, Sequence, Bid, Ask, BidSize, AskSize)
        {
            ReceivedUtc = ReceivedUtc,
            ProviderEventUtc = ProviderEventUtc,
            ProviderReceivedUtc = ProviderReceivedUtc,
            ProviderSentUtc = ProviderSentUtc
        };
    }

    private sealed record BarOpenLine(DateTimeOffset Timestamp, string Symbol, long Sequence, decimal Open)
        : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new BarOpen(Timestamp, Symbol, Sequence, Open);
    }

    /// <summary>
    /// All eight values are required members of a bar close line, including Volume, unlike a trade.
    /// </summary>
    private sealed record BarCloseLine(DateTimeOffset Timestamp, string Symbol, long Sequence, decimal Open,
        decimal High, decimal Low, decimal Close, decimal Volume) : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new BarClose(Timestamp, Symbol, Sequence, Open, High, Low, Close, Volume);
    }

    private sealed record FxRateLine(DateTimeOffset Timestamp, string Symbol, long Sequence, string BaseCurrency,
        decimal Rate) : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new FxRate(Timestamp, Symbol, Sequence, BaseCurrency, Rate);
    }

    private sealed record FuturesSettlementLine(DateTimeOffset Timestamp, string Symbol, long Sequence, decimal Price)
        : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new FuturesSettlement(Timestamp, Symbol, Sequence, Price);
    }

    private sealed record StockSplitLine(DateTimeOffset Timestamp, string Symbol, long Sequence, string ActionId,
        decimal Ratio) : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new StockSplit(Timestamp, Symbol, Sequence, ActionId, Ratio);
    }

    /// <summary>
    /// PayableAtUtc is a required member here, unlike the optional timestamps of a quote.
    /// </summary>
    private sealed record DividendEntitlementLine(DateTimeOffset Timestamp, string Symbol, long Sequence,
        string ActionId, decimal AmountPerUnit, DateTimeOffset PayableAtUtc) : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() =>
            new DividendEntitlement(Timestamp, Symbol, Sequence, ActionId, AmountPerUnit, PayableAtUtc);
    }

    private sealed record DividendPaymentLine(DateTimeOffset Timestamp, string Symbol, long Sequence, string ActionId)
        : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new DividendPayment(Timestamp, Symbol, Sequence, ActionId);
    }

    private sealed record InformationLine(DateTimeOffset Timestamp, string Symbol, long Sequence, string Provider,
        string EventId, InformationCategory Category, string Headline, DateTimeOffset PublishedUtc,
        DateTimeOffset SnapshotFetchedUtc, InformationTimingBasis TimingBasis, string? SourceUrl = null,
        IReadOnlyDictionary<string, decimal>? Metrics = null) : EventLine(Timestamp, Symbol, Sequence)
    {
        /// <summary>
        /// The InformationEvent constructor takes SourceUrl before PublishedUtc, an order that
        /// differs from this record's. Missing metrics are passed through as null.
        /// </summary>
        public override MarketEvent ToEvent() => new InformationEvent(Timestamp, Symbol, Sequence, Provider, EventId,
            Category, Headline, SourceUrl, PublishedUtc, SnapshotFetchedUtc, TimingBasis, Metrics);
    }

    /// <summary>
    /// Data is serialized as a nested object using the same Options.
    /// </summary>
    private sealed record JpxAuctionSessionLine(DateTimeOffset Timestamp, string Symbol, long Sequence,
        JpxAuctionSessionData Data) : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new JpxAuctionSession(Timestamp, Symbol, Sequence, Data);
    }

    private sealed record JpxMarketLine(DateTimeOffset Timestamp, string Symbol, long Sequence, JpxMarketData Data)
        : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new JpxMarket(Timestamp, Symbol, Sequence, Data);
    }

    /// <summary>
    /// Key is a required string member of a replay timer line.
    /// </summary>
    private sealed record ReplayTimerLine(DateTimeOffset Timestamp, string Symbol, long Sequence, string Key)
        : EventLine(Timestamp, Symbol, Sequence)
    {
        public override MarketEvent ToEvent() => new ReplayTimer(Timestamp, Symbol, Sequence, Key);
    }
}

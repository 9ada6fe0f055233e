using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WelviTor.Execution;

/// <summary>
/// Databento live client: authenticates to the dataset's live gateway with the key's CRAM
/// challenge, subscribes to top-of-book (mbp-1) for the mapped symbols and decodes the DBN record
/// stream into quotes and trades with contiguous ordinals.
/// </summary>
public sealed class DatabentoLiveFeed : IConnectableLiveMarketFeed, ILiveMarketHistoryGuard
{
    private const int Port = 13000, MaximumRecords = 65_536;
    private const long UndefinedPrice = long.MaxValue;
    private readonly ILiveMarketTransportFactory transport;
    private readonly TimeProvider clock;
    private readonly object gate = new();
    private readonly Queue<LiveMarketRecord> records = [];
    private readonly Dictionary<uint, LiveSymbolMapping> instruments = [];
    private readonly Dictionary<string, LiveMarketQuote> quotes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool?> trading = new(StringComparer.Ordinal);
    private readonly List<LiveMarketTrade> trades = [];
    private LiveMarketSnapshot snapshot = Disconnected(null, null);
    private Stream? stream;
    private CancellationTokenSource? lifetime;
    private Task? reader;

    public DatabentoLiveFeed(ILiveMarketTransportFactory? transport = null, TimeProvider? clock = null)
    {
        this.transport = transport ?? new TcpTransport();
        this.clock = clock ?? TimeProvider.System;
    }

    public LiveMarketSnapshot Snapshot { get { lock (gate) return snapshot with { Quotes = [.. snapshot.Quotes], Trades = [.. snapshot.Trades] }; } }

    public LiveMarketRecord[] ReadAfter(long ordinal) { lock (gate) return [.. records.Where(r => r.Ordinal > ordinal)]; }

    /// <summary>A cursor older than the retained records would skip events, so it reports the gap.</summary>
    public void ValidateCursor(long ordinal)
    {
        lock (gate)
            if (records.TryPeek(out var first) && ordinal < first.Ordinal - 1)
                throw new ExecutionException("FeedGap", "The live feed no longer holds the events after the strategy cursor.")
                { HistoryGap = new(snapshot.SessionId, ordinal, first.Ordinal, snapshot.LastOrdinal) };
    }

    /// <summary>A known dataset and 1 to 32 distinct raw symbols, each mapped to a symbol and currency.</summary>
    public static void ValidateSubscription(DatabentoLiveSubscription subscription)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        if (DatabentoDatasets.Choices.All(c => c.Identifier != subscription.Dataset) || subscription.Symbols is not { Length: >= 1 and <= 32 } symbols ||
            symbols.Select(s => s?.ProviderSymbol).Distinct(StringComparer.Ordinal).Count() != symbols.Length ||
            symbols.Select(s => s?.Symbol).Distinct(StringComparer.Ordinal).Count() != symbols.Length)
            throw ExecutionProtocol.Error("LiveSubscription", "Select a supported dataset and 1 to 32 distinct mapped symbols.");
        foreach (var mapping in symbols)
        {
            ExecutionProtocol.Text(mapping.ProviderSymbol, 64); ExecutionProtocol.Text(mapping.Symbol, 64); ExecutionProtocol.Currency(mapping.Currency);
            if (mapping.ProviderSymbol.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '-' and not '/' and not ' '))
                throw ExecutionProtocol.Error("LiveSubscription", "A raw symbol contains an unsupported character.");
        }
    }

    public async Task ConnectAsync(DatabentoLiveSubscription subscription, string apiKey, CancellationToken cancellationToken = default)
    {
        ValidateSubscription(subscription);
        if (apiKey is not { Length: >= 8 and <= 128 } || apiKey.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw ExecutionProtocol.Error("Credential", "Enter a valid Databento API key.");
        if (stream is not null) throw ExecutionProtocol.Error("FeedState", "Disconnect the live feed before connecting again.");
        lock (gate) snapshot = Disconnected(subscription, null) with { State = LiveMarketState.Connecting };
        var host = subscription.Dataset.ToLowerInvariant().Replace('.', '-') + ".lsg.databento.com";
        var opened = await transport.OpenAsync(host, Port, cancellationToken).ConfigureAwait(false);
        try
        {
            ReadLine(opened); // lsg_version
            var cram = Field(ReadLine(opened), "cram") ?? throw ExecutionProtocol.Error("LiveAuthentication", "The live gateway sent no challenge.");
            var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(cram + "|" + apiKey)));
            await Write(opened, $"auth={digest}-{apiKey[^5..]}|dataset={subscription.Dataset}|encoding=dbn|ts_out=0", cancellationToken).ConfigureAwait(false);
            var reply = ReadLine(opened);
            if (Field(reply, "success") != "1") throw ExecutionProtocol.Error("LiveAuthentication", "Databento refused the live session. Check the API key and dataset license.");
            var session = Field(reply, "session_id") ?? Guid.NewGuid().ToString("N");
            var symbols = string.Join(',', subscription.Symbols.Select(s => s.ProviderSymbol));
            await Write(opened, $"schema=mbp-1|stype_in=raw_symbol|symbols={symbols}", cancellationToken).ConfigureAwait(false);
            if (subscription.SubscribeTradingStatus) await Write(opened, $"schema=status|stype_in=raw_symbol|symbols={symbols}", cancellationToken).ConfigureAwait(false);
            await Write(opened, "start_session", cancellationToken).ConfigureAwait(false);
            var metadata = await ReadExactly(opened, 8, cancellationToken).ConfigureAwait(false);
            if (metadata[0] != 'D' || metadata[1] != 'B' || metadata[2] != 'N') throw ExecutionProtocol.Error("LiveProtocol", "The live gateway did not send a DBN stream.");
            await ReadExactly(opened, checked((int)BinaryPrimitives.ReadUInt32LittleEndian(metadata.AsSpan(4))), cancellationToken).ConfigureAwait(false);
            lock (gate) snapshot = Disconnected(subscription, null) with { State = LiveMarketState.Streaming, SessionId = session };
            stream = opened;
            lifetime = new CancellationTokenSource();
            reader = Task.Run(() => ReadRecordsAsync(opened, subscription, lifetime.Token));
        }
        catch
        {
            await opened.DisposeAsync().ConfigureAwait(false);
            lock (gate) snapshot = Disconnected(subscription, "The Databento live session could not start.") with { State = LiveMarketState.Faulted };
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        lifetime?.Cancel();
        if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
        if (reader is not null) try { await reader.ConfigureAwait(false); } catch { }
        stream = null; reader = null; lifetime?.Dispose(); lifetime = null;
        lock (gate) snapshot = snapshot with { State = LiveMarketState.Disconnected };
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    private async Task ReadRecordsAsync(Stream source, DatabentoLiveSubscription subscription, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var head = await ReadExactly(source, 1, token).ConfigureAwait(false);
                var length = head[0] * 4;
                if (length < 16) throw ExecutionProtocol.Error("LiveProtocol", "The live gateway sent a malformed record.");
                var record = new byte[length]; record[0] = head[0];
                (await ReadExactly(source, length - 1, token).ConfigureAwait(false)).CopyTo(record, 1);
                Decode(record, subscription);
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception error)
        {
            lock (gate) snapshot = snapshot with { State = LiveMarketState.Faulted, Diagnostic = error is ExecutionException ? error.Message : "The Databento live stream ended." };
        }
    }

    /// <summary>Applies one DBN record: symbol mappings, trading status and top-of-book updates.</summary>
    private void Decode(byte[] record, DatabentoLiveSubscription subscription)
    {
        var span = record.AsSpan();
        var rtype = span[1]; var publisher = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);
        var instrument = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        var eventNs = BinaryPrimitives.ReadUInt64LittleEndian(span[8..]);
        var received = clock.GetUtcNow();
        lock (gate)
        {
            if (rtype == 0x16 && span.Length >= 80)
            {
                // Symbol mapping: version 1 keeps 22-byte symbols, later versions 71-byte ones.
                var width = span.Length >= 176 ? 71 : 22;
                var raw = Encoding.ASCII.GetString(span.Slice(span.Length >= 176 ? 17 : 16, width)).TrimEnd('\0');
                if (subscription.Symbols.FirstOrDefault(s => s.ProviderSymbol == raw) is { } mapping) instruments[instrument] = mapping;
                return;
            }
            if (!instruments.TryGetValue(instrument, out var symbol)) return;
            var source = new LiveMarketProvenance(snapshot.SessionId, subscription.Dataset, "mbp-1", symbol.ProviderSymbol, symbol.Symbol, symbol.Currency, instrument, publisher);
            if (rtype == 0x12 && span.Length >= 31)
            {
                trading[symbol.Symbol] = span[30] switch { (byte)'Y' => true, (byte)'N' => false, _ => null };
                return;
            }
            if (rtype != 0x01 || span.Length < 80) return;
            var flags = span[30]; var recvNs = BinaryPrimitives.ReadUInt64LittleEndian(span[32..]);
            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(span[44..]);
            var observed = DateTimeOffset.UnixEpoch.AddTicks(checked((long)(eventNs / 100)));
            bool? isTrading = subscription.SubscribeTradingStatus ? trading.GetValueOrDefault(symbol.Symbol) : null;
            LiveMarketTrade? trade = null;
            if (span[28] == 'T' && Price(span[16..]) is { } tradePrice)
                trades.Add(trade = new LiveMarketTrade(source, tradePrice, BinaryPrimitives.ReadUInt32LittleEndian(span[24..]), observed, received,
                    eventNs, recvNs, recvNs, sequence, flags, isTrading));
            LiveMarketQuote? quote = null;
            if (Price(span[48..]) is { } bid && Price(span[56..]) is { } ask)
                quotes[symbol.Symbol] = quote = new LiveMarketQuote(source, bid, ask, BinaryPrimitives.ReadUInt32LittleEndian(span[64..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(span[68..]), observed, received, eventNs, recvNs, recvNs, sequence, flags, isTrading);
            if (quote is null && trade is null) return;
            var ordinal = checked(snapshot.LastOrdinal + 1);
            records.Enqueue(new LiveMarketRecord(ordinal, quote, trade));
            while (records.Count > MaximumRecords) records.Dequeue();
            while (trades.Count > 1024) trades.RemoveAt(0);
            snapshot = snapshot with { Quotes = [.. quotes.Values], Trades = [.. trades], LastOrdinal = ordinal, LastReceivedUtc = received };
        }
    }

    private static decimal? Price(ReadOnlySpan<byte> value)
    {
        var raw = BinaryPrimitives.ReadInt64LittleEndian(value);
        return raw is UndefinedPrice or <= 0 ? null : raw / 1_000_000_000m;
    }

    private static LiveMarketSnapshot Disconnected(DatabentoLiveSubscription? subscription, string? diagnostic) =>
        new(LiveMarketSourceKind.Databento, LiveMarketState.Disconnected, "", subscription?.Dataset ?? "", "mbp-1", subscription, [], [], null, 0, diagnostic);

    private static string? Field(string line, string name) =>
        line.Split('|').Select(part => part.Split('=', 2)).FirstOrDefault(pair => pair.Length == 2 && pair[0] == name)?[1];

    /// <summary>Reads one handshake line byte by byte, so no stream data after it is consumed.</summary>
    private static string ReadLine(Stream source)
    {
        var line = new StringBuilder();
        for (int value; (value = source.ReadByte()) != '\n';)
        {
            if (value < 0 || line.Length > 4096) throw ExecutionProtocol.Error("LiveProtocol", "The live gateway closed the handshake.");
            line.Append((char)value);
        }
        return line.ToString().TrimEnd('\r');
    }

    private static Task Write(Stream target, string line, CancellationToken token) =>
        target.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"), token).AsTask();

    private static async Task<byte[]> ReadExactly(Stream source, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await source.ReadExactlyAsync(buffer, token).ConfigureAwait(false);
        return buffer;
    }

    /// <summary>The plain TCP connection to Databento's live gateway.</summary>
    private sealed class TcpTransport : ILiveMarketTransportFactory
    {
        public async Task<Stream> OpenAsync(string officialHost, int port, CancellationToken cancellationToken)
        {
            var client = new TcpClient { NoDelay = true };
            try { await client.ConnectAsync(officialHost, port, cancellationToken).ConfigureAwait(false); return client.GetStream(); }
            catch { client.Dispose(); throw; }
        }
    }
}

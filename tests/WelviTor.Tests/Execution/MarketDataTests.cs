/*
 * Checks the market-data side of execution. It covers DatabentoLiveFeed decoding a scripted live
 * session and gating session orders by quote age, a broker's chart history reaching
 * ExecutionSession, and DatabentoChartHistory parsing one bar. ScriptedStream and Transport let
 * the live feed run its handshake and record parsing over an in-memory byte stream while keeping
 * what it writes. LiveSession builds that stream as text lines followed by binary records. The
 * quote reaches the session through AttachMarketSourceAsync, and moving the test clock decides
 * whether it counts as fresh.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class MarketDataTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Plays a recorded gateway byte stream, keeps what the client writes, then stays open.</summary>
    private sealed class ScriptedStream(byte[] server) : Stream
    {
        /// <summary>
        /// Holds the scripted server bytes; reads consume them from front to back.
        /// </summary>
        private readonly MemoryStream input = new(server);
        /// <summary>
        /// Keeps everything the client writes, such as its auth and subscription lines, so the test
        /// can read it back.
        /// </summary>
        public readonly MemoryStream Written = new();
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => true;
        /// <summary>
        /// Position reads 0 and ignores writes, which is enough for a stream that can't seek.
        /// </summary>
        public override long Length => throw new NotSupportedException(); public override long Position { get => 0; set { } }
        public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            var read = input.Read(buffer.Span);
            // Once the script is used up, the read waits until cancelled instead of returning 0,
            // so the feed sees an open connection rather than the end of the stream.
            if (read == 0) await Task.Delay(Timeout.Infinite, token);
            return read;
        }
        public override void Write(byte[] buffer, int offset, int count) => Written.Write(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private sealed class Transport(ScriptedStream stream) : ILiveMarketTransportFactory
    {
        public string? Host;
        /// <summary>
        /// Records host and port and hands over the same stream on every open.
        /// </summary>
        public Task<Stream> OpenAsync(string officialHost, int port, CancellationToken cancellationToken) { Host = officialHost + ":" + port; return Task.FromResult<Stream>(stream); }
    }

    /// <summary>A DBN session: symbol mapping for instrument 42, trading status and one top-of-book update.</summary>
    private static byte[] LiveSession(DateTimeOffset eventTime)
    {
        // The text lines come first, and the cram value is the one the client hashes into its auth
        // line.
        var bytes = new List<byte>(Encoding.ASCII.GetBytes("lsg_version=0.4.2\ncram=abc123\nsuccess=1|session_id=77\n"));
        // A fixed binary header follows the text; its bytes are used as they stand.
        bytes.AddRange("DBN"u8.ToArray()); bytes.Add(2); bytes.AddRange(BitConverter.GetBytes(4u)); bytes.AddRange(new byte[4]);
        // Nanoseconds since the Unix epoch: one tick is 100 ns.
        var ns = (ulong)(eventTime - DateTimeOffset.UnixEpoch).Ticks * 100;
        // Every record gets its length in 4-byte units in byte 0 and its type in byte 1.
        // Instrument 42 goes at offset 4 and the event time at offset 8.
        byte[] Record(int length, byte rtype)
        {
            var r = new byte[length]; r[0] = (byte)(length / 4); r[1] = rtype;
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(2), 1); BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(4), 42);
            BinaryPrimitives.WriteUInt64LittleEndian(r.AsSpan(8), ns); return r;
        }
        // The symbol text starts at byte 17 of this record.
        var mapping = Record(176, 0x16); Encoding.ASCII.GetBytes("AAPL").CopyTo(mapping, 17);
        var status = Record(40, 0x12); status[30] = (byte)'Y';
        var quote = Record(80, 0x01); quote[28] = (byte)'A'; quote[29] = (byte)'B';
        BinaryPrimitives.WriteUInt64LittleEndian(quote.AsSpan(32), ns);
        // Prices are in units of 1e-9, so 150_000_000_000 decodes to 150 and 150_020_000_000 to
        // 150.02.
        BinaryPrimitives.WriteInt64LittleEndian(quote.AsSpan(48), 150_000_000_000); BinaryPrimitives.WriteInt64LittleEndian(quote.AsSpan(56), 150_020_000_000);
        BinaryPrimitives.WriteUInt32LittleEndian(quote.AsSpan(64), 300); BinaryPrimitives.WriteUInt32LittleEndian(quote.AsSpan(68), 200);
        foreach (var record in new[] { mapping, status, quote }) bytes.AddRange(record);
        return [.. bytes];
    }

    [Fact]
    public async Task LiveFeedDeliversQuotesThatTheSessionTradesOn()
    {
        var clock = new TestClock(Noon);
        var stream = new ScriptedStream(LiveSession(Noon.AddSeconds(-1)));
        var transport = new Transport(stream);
        // The feed takes the test clock, which later decides the quote's age.
        await using var feed = new DatabentoLiveFeed(transport, clock);
        await feed.ConnectAsync(new("XNAS.ITCH", [new("AAPL", "AAPL", "USD")], SubscribeTradingStatus: true), "db-test-key-ABCDE");
        var sent = Encoding.ASCII.GetString(stream.Written.ToArray());
        Assert.Equal("xnas-itch.lsg.databento.com:13000", transport.Host);
        // The auth value is the lowercase hex SHA-256 of the cram value, a bar and the key, then a
        // dash and the key's last five characters.
        Assert.Contains($"auth={Convert.ToHexStringLower(SHA256.HashData("abc123|db-test-key-ABCDE"u8))}-ABCDE|dataset=XNAS.ITCH", sent);
        Assert.Contains("schema=mbp-1|stype_in=raw_symbol|symbols=AAPL", sent);
        // Decoding runs in the background, so this waits up to about two seconds for the first
        // ordinal.
        for (var i = 0; i < 200 && feed.Snapshot.LastOrdinal == 0; i++) await Task.Delay(10);
        var quote = Assert.Single(feed.Snapshot.Quotes);
        // The first record read after ordinal 0 has ordinal 1, and the status record marks the
        // instrument as trading.
        Assert.Equal((150m, 150.02m, true, 1L), (quote.Bid, quote.Ask, quote.IsTrading, feed.ReadAfter(0).Single().Ordinal));

        var gateway = new IbkrGateway(clock);
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            await using var session = new ExecutionSession(root, gateway.Broker(clock.Faster(100)), clock);
            await session.ConnectAsync(IbkrGateway.Connection, "");
            // Attaching before reconcile and arm makes the feed's quote part of the session's
            // market data.
            await session.AttachMarketSourceAsync(feed);
            await session.ReconcileAsync();
            await session.ArmAsync(new(1000, 1_000_000, 100, 5, 60), false, true);
            Assert.Equal(150m, session.Snapshot.MarketData.Quotes.Single().Bid);
            var placed = await session.SubmitManualAsync(new("AAPL", OrderSide.Buy, 1, OrderType.Limit, 150m), "d1");
            // At noon the quote is one second old, and the order goes through.
            Assert.Equal(ExecutionIntentStatus.Acknowledged, placed.Status);
            // Once the feed's quote is older than the armed market age, orders are refused.
            clock.Now = Noon.AddSeconds(10);
            // The quote is now 11 seconds old.
            var stale = await Assert.ThrowsAsync<ExecutionException>(() => session.SubmitManualAsync(new("AAPL", OrderSide.Buy, 1, OrderType.Limit, 150m), "d2"));
            Assert.Equal("Stale", stale.Code);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task BrokerHistoryReachesTheSessionAndDatabentoHistoryIsParsed()
    {
        // Routes by path only; any other path gets 404.
        var http = new FakeHttp((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/sim/openapi/port/v1/clients/me" => (200, """{"ClientKey":"C1"}"""),
            "/sim/openapi/port/v1/accounts" => (200, """{"Data":[{"AccountKey":"A1","ClientKey":"C1","AccountId":"9001","Currency":"USD"}]}"""),
            "/sim/openapi/chart/v3/charts" => (200, """{"ChartInfo":{"Horizon":1,"DelayedByMinutes":15},"Data":[{"Time":"2026-12-14T11:30:00Z","Open":10,"High":11,"Low":9.5,"Close":10.5,"Volume":1200},{"Time":"2026-12-14T11:59:00Z","Open":10.5,"High":10.6,"Low":10.4,"Close":10.6}]}"""),
            _ => (404, "{}")
        });
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            // Both broker and session use a fixed clock at noon, so bar completeness is judged
            // against noon.
            await using var session = new ExecutionSession(root, new SaxoOpenApiBroker(http, new TestClock(Noon)), new TestClock(Noon));
            Assert.True(session.SupportsHistoricalBars);
            await session.ConnectAsync(new(BrokerProvider.Saxo, BrokerEnvironment.Simulation, "A1", "C1", "USD", [new ExecutionInstrument("AAPL", 211, "Stock", 0.01m, 1m, 1m)]), "tok-1");
            var bars = await session.GetHistoricalBarsAsync(new("AAPL", BrokerChartPeriod.Minute1, 2));
            // The price basis and the 15-minute delay come from the chart info. The second bar has
            // no Volume and still parses.
            Assert.Equal((BrokerHistoricalPriceBasis.LastTraded, 15, 2), (bars.PriceBasis, bars.DelayedByMinutes, bars.Bars.Length));
            // With a 15-minute delay the 11:59 bar is still partial; the 11:30 bar is complete.
            Assert.Equal([false, true], bars.Bars.Select(b => b.IsPartial));
        }
        finally { Directory.Delete(root, true); }

        // Nanoseconds since the epoch for five minutes before noon.
        var ts = (Noon.AddMinutes(-5) - DateTimeOffset.UnixEpoch).Ticks * 100;
        // Answers the dataset-range request with a range ending at noon, and every other request
        // with one newline-terminated JSON bar.
        using var history = new DatabentoChartHistory(new FakeHttp((request, _) => request.RequestUri!.AbsolutePath.EndsWith("get_dataset_range")
            ? (200, """{"start":"2020-01-01T00:00:00Z","end":"2026-12-14T12:00:00Z"}""")
            : (200, $$"""{"hd":{"ts_event":"{{ts}}","rtype":33,"publisher_id":1,"instrument_id":42},"open":"150000000000","high":"151000000000","low":"149500000000","close":"150500000000","volume":"900","symbol":"AAPL"}""" + "\n")));
        var minute = await history.ReadAsync("XNAS.ITCH", new("AAPL", "AAPL", "USD"), "db-key", Noon);
        var bar = Assert.Single(minute.Bars);
        // The fixed-point strings scale by 1e-9 as in the live feed, and the bar's open time
        // equals its ts_event.
        Assert.Equal((Noon.AddMinutes(-5), 150m, 151m, 149.5m, 150.5m, 900m), (bar.OpenUtc, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume));
    }
}

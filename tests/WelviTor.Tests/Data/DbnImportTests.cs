using System.Text;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Tests.Data;

/// <summary>
/// A zstd-compressed DBN file written here is inspected, prepared and imported the way StudioSession.ImportFilesAsync
/// joins them, through the bridge in tools/ and the DBN readers in stubs/python.
/// </summary>
public sealed class DbnImportTests : IDisposable
{
    private const long Start = 1_704_205_800_000_000_000; // 2024-01-02T14:30:00Z in ns
    private readonly string root = Directory.CreateTempSubdirectory("welvitor-dbn-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task MbpOneAndMboFilesImportAsTheTopOfTheBook()
    {
        var options = ImportReader.Options();
        var catalog = new DataCatalog(Path.Combine(root, "ws"));
        async Task<(DateTimeOffset, decimal, decimal, decimal, decimal)[]> Quotes(string path, string schema)
        {
            var inspection = await DatabentoImport.InspectAsync(path, options);
            Assert.Equal(schema, inspection.Schema);
            var request = Assert.Single(DatabentoImport.Prepare(path, inspection, options));
            // The payload columns are those the desktop's DBN form lists.
            using (var preview = await catalog.PreviewSourceAsync(request))
                Assert.Equal(["timestamp", "bid", "ask", "bidSize", "askSize", "instrument_id", "_source_timestamp_ns", "_source_sequence"], preview.Columns);
            using var lease = await catalog.AcquireForReplayAsync((await catalog.ImportAsync(request)).DatasetId);
            return EventFiles.Read(lease.Dataset.Stream.Path).Cast<Quote>().Select(x => (x.Timestamp, x.Bid, x.Ask, x.BidSize!.Value, x.AskSize!.Value)).ToArray();
        }
        var mbp1 = WriteDbn(root, 1, w =>
        {
            void Mbp1(uint instrument, int second, long bid, long ask, uint bidSize, uint askSize)
            {
                var tsEvent = Header(w, 80, 0x01, instrument, second);
                w.Write(bid); w.Write(1u); w.Write("AB"u8); w.Write((byte)0x80); w.Write((byte)0); // price, size, action, side, flags, depth
                w.Write(tsEvent + 1_234); w.Write(0); w.Write(0u);
                w.Write(bid); w.Write(ask); w.Write(bidSize); w.Write(askSize); w.Write(1u); w.Write(1u); // level 0 and its order counts
            }
            Mbp1(42, 0, 185_000_000_000, 185_100_000_000, 10, 5); Mbp1(7, 1, 99_000_000_000, 99_100_000_000, 3, 3); Mbp1(42, 2, 185_050_000_000, 185_100_000_000, 3, 5);
        });
        Assert.Equal([(Received(0), 185m, 185.1m, 10m, 5m), (Received(2), 185.05m, 185.1m, 3m, 5m)], await Quotes(mbp1, "mbp-1"));
        var mbo = WriteDbn(root, 0, w =>
        {
            void Mbo(int second, ulong order, long price, uint size, char action, char side, bool last, uint instrument = 42)
            {
                var tsEvent = Header(w, 56, 0xA0, instrument, second);
                w.Write(order); w.Write(price); w.Write(size); w.Write((byte)(last ? 0x80 : 0)); w.Write((byte)0); // flags F_LAST, channel_id
                w.Write((byte)action); w.Write((byte)side); w.Write(tsEvent + 1_234); w.Write(0); w.Write(0u);
            }
            // One quote row per event (its F_LAST record) while both sides stand: bid 185 x ask 185.1, 10 x 5.
            Mbo(0, 1, 185_000_000_000, 10, 'A', 'B', false); Mbo(0, 2, 185_100_000_000, 5, 'A', 'A', true);
            Mbo(1, 3, 185_000_000_000, 4, 'A', 'B', true); Mbo(1, 1, 99_000_000_000, 3, 'A', 'A', true, instrument: 7); // 14 x 5
            Mbo(2, 1, 185_000_000_000, 6, 'C', 'B', true);                                                                 // 8 x 5
            Mbo(3, 2, 185_050_000_000, 2, 'M', 'A', true);                                                                 // ask 185.05, 8 x 2
            Mbo(4, 2, 185_050_000_000, 1, 'F', 'A', false); Mbo(4, 2, 185_050_000_000, 1, 'C', 'A', true);                 // 8 x 1
            Mbo(5, 9, 185_100_000_000, 1, 'C', 'A', true);                                                                 // an order never added
            Mbo(6, 0, 0, 0, 'R', 'N', true); Mbo(7, 4, 185_200_000_000, 1, 'A', 'B', true);                                // clear, then one side
        });
        Assert.Equal([(Received(0), 185m, 185.1m, 10m, 5m), (Received(1), 185m, 185.1m, 14m, 5m), (Received(2), 185m, 185.1m, 8m, 5m),
            (Received(3), 185m, 185.05m, 8m, 2m), (Received(4), 185m, 185.05m, 8m, 1m), (Received(5), 185m, 185.05m, 8m, 1m)], await Quotes(mbo, "mbo"));
        // Other schemas of the DBN enum are named, so Prepare refuses them by name.
        var definition = WriteDbn(root, 9, _ => { });
        var inspection = await DatabentoImport.InspectAsync(definition, options);
        Assert.Equal("Unsupported DBN schema: definition", Assert.Throws<NotSupportedException>(() => DatabentoImport.Prepare(definition, inspection, options)).Message);
    }

    [Fact]
    public async Task WrongBridgeHashAndMismatchedReceiptAreRefused()
    {
        var (path, options) = (WriteTrades(root), ImportReader.Options());
        var catalog = new DataCatalog(Path.Combine(root, "ws"));
        var request = Assert.Single(DatabentoImport.Prepare(path, await DatabentoImport.InspectAsync(path, options), options));
        var wrongHash = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => DatabentoImport.InspectAsync(path, options with { BridgeSha256 = wrongHash }));
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.ImportAsync(request with { Binary = request.Binary! with { BridgeSha256 = wrongHash } }));
        // Without the floor policy the bridge refuses receive timestamps finer than 100 ns.
        var exact = await Assert.ThrowsAsync<InvalidDataException>(() => catalog.ImportAsync(request with { Binary = request.Binary! with { AllowSubTickNormalization = false } }));
        Assert.Contains("finer than 100 ns", exact.Message);
        // A reader whose receipt claims another timestamp policy than the request's is not trusted.
        var python = Path.Combine(root, "python-rewriting-receipt");
        File.WriteAllText(python, $"#!/bin/sh\n\"{options.PythonPath}\" \"$@\" || exit $?\n" +
            "sed -i 's/floor-to-100ns-retain-original-ns-and-source-order/exact-100ns-required/' conversion-receipt.json\n");
        File.SetUnixFileMode(python, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var receipt = await Assert.ThrowsAsync<InvalidDataException>(() => catalog.ImportAsync(request with { Binary = request.Binary! with { PythonPath = python } }));
        Assert.Contains("receipt is inconsistent", receipt.Message);
        Assert.Empty(catalog.List());
    }

    internal static DateTimeOffset Received(int second) => DateTimeOffset.UnixEpoch.AddTicks((Start + second * 1_000_000_000L + 1_234) / 100);

    /// <summary>DBN version 2, schema trades: AAPL mapped to instrument 42, three of its trades and one of instrument 7.</summary>
    internal static string WriteTrades(string folder) => WriteDbn(folder, 4, w =>
    {
        void Trade(uint instrument, int second, long price, uint size)
        {
            var tsEvent = Header(w, 48, 0x00, instrument, second);
            w.Write(price); w.Write(size); w.Write("TB\0\0"u8); w.Write(tsEvent + 1_234); w.Write(0); w.Write(0u);
        }
        Trade(42, 0, 185_250_000_000, 10); Trade(42, 1, 185_300_000_000, 5); Trade(7, 2, 99_000_000_000, 3); Trade(42, 3, 185_500_000_000, 1);
    });

    /// <summary>DBN version 2 of the schema with the given id: AAPL mapped to instrument 42, then the records written by <paramref name="records"/>.</summary>
    private static string WriteDbn(string folder, ushort schema, Action<BinaryWriter> records)
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        void Text(string value, int length) { var bytes = new byte[length]; Encoding.ASCII.GetBytes(value, bytes); w.Write(bytes); }
        Text("XNAS.ITCH", 16);
        w.Write(schema); w.Write((ulong)Start); w.Write((ulong)Start + 60_000_000_000); w.Write(0UL);   // schema, start, end, limit
        w.Write((byte)1); w.Write((byte)0); w.Write((byte)0); w.Write((ushort)71);                      // stype_in, stype_out, ts_out, symbol_cstr_len
        w.Write(new byte[100 - 47]);
        w.Write(0u);                                                                                     // schema definition length
        w.Write(1u); Text("AAPL", 71); w.Write(0u); w.Write(0u);                                        // symbols, partial, not_found
        w.Write(1u); Text("AAPL", 71); w.Write(1u); w.Write(20240102u); w.Write(20240103u); Text("42", 71);
        w.Flush();
        var header = body.Length;
        records(w);
        w.Flush();
        var bytes = body.ToArray();
        var file = new MemoryStream();
        file.Write("DBN\u0002"u8); file.Write(BitConverter.GetBytes((uint)header)); file.Write(bytes);
        var path = Path.Combine(folder, $"XNAS-{schema}.dbn.zst");
        using var compressor = new ZstdSharp.Compressor();
        File.WriteAllBytes(path, compressor.Wrap(file.ToArray()).ToArray());
        return path;
    }

    /// <summary>A record header of publisher 2, its ts_event the given second after Start, which it returns.</summary>
    private static ulong Header(BinaryWriter w, int bytes, byte rtype, uint instrument, int second)
    {
        var tsEvent = (ulong)(Start + second * 1_000_000_000L);
        w.Write((byte)(bytes / 4)); w.Write(rtype); w.Write((ushort)2); w.Write(instrument); w.Write(tsEvent);
        return tsEvent;
    }
}

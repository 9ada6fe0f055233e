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
    public async Task TradesOfTheMappedInstrumentImportWithReceiveTimestamps()
    {
        var (path, options) = (WriteTrades(root), ImportReader.Options());
        var inspection = await DatabentoImport.InspectAsync(path, options);
        Assert.Equal(("XNAS.ITCH", "trades", new DbnSymbol("AAPL", 42)), (inspection.Dataset, inspection.Schema, Assert.Single(inspection.Symbols)));
        var catalog = new DataCatalog(Path.Combine(root, "ws"));
        var manifest = await catalog.ImportAsync(Assert.Single(DatabentoImport.Prepare(path, inspection, options)));
        Assert.Equal((42u, "ts_recv"), (manifest.Source.Conversion!.DbnInstrumentId, manifest.Source.Conversion.TimestampSource));
        using var lease = await catalog.AcquireForReplayAsync(manifest.DatasetId);
        var trades = EventFiles.Read(lease.Dataset.Stream.Path).Cast<Trade>().ToArray();
        // ts_recv is ts_event + 1,234 ns, floored to 100 ns ticks.
        Assert.Equal([(Received(0), 185.25m, 10m), (Received(1), 185.3m, 5m), (Received(3), 185.5m, 1m)],
            trades.Select(x => (x.Timestamp, x.Price, x.Volume)));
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

    private static DateTimeOffset Received(int second) => DateTimeOffset.UnixEpoch.AddTicks((Start + second * 1_000_000_000L + 1_234) / 100);

    /// <summary>DBN version 2, schema trades: AAPL mapped to instrument 42, three of its trades and one of instrument 7.</summary>
    internal static string WriteTrades(string folder)
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        void Text(string value, int length) { var bytes = new byte[length]; Encoding.ASCII.GetBytes(value, bytes); w.Write(bytes); }
        Text("XNAS.ITCH", 16);
        w.Write((ushort)4); w.Write((ulong)Start); w.Write((ulong)Start + 60_000_000_000); w.Write(0UL); // trades, start, end, limit
        w.Write((byte)1); w.Write((byte)0); w.Write((byte)0); w.Write((ushort)71);                      // stype_in, stype_out, ts_out, symbol_cstr_len
        w.Write(new byte[100 - 47]);
        w.Write(0u);                                                                                     // schema definition length
        w.Write(1u); Text("AAPL", 71); w.Write(0u); w.Write(0u);                                        // symbols, partial, not_found
        w.Write(1u); Text("AAPL", 71); w.Write(1u); w.Write(20240102u); w.Write(20240103u); Text("42", 71);
        void Trade(uint instrument, int second, long price, uint size)
        {
            var tsEvent = (ulong)(Start + second * 1_000_000_000L);
            w.Write((byte)12); w.Write((byte)0); w.Write((ushort)2); w.Write(instrument); w.Write(tsEvent); // 48 bytes, rtype trades
            w.Write(price); w.Write(size); w.Write("TB\0\0"u8); w.Write(tsEvent + 1_234); w.Write(0); w.Write(0u);
        }
        w.Flush();
        var header = body.Length;
        Trade(42, 0, 185_250_000_000, 10); Trade(42, 1, 185_300_000_000, 5); Trade(7, 2, 99_000_000_000, 3); Trade(42, 3, 185_500_000_000, 1);
        w.Flush();
        var bytes = body.ToArray();
        var file = new MemoryStream();
        file.Write("DBN\u0002"u8); file.Write(BitConverter.GetBytes((uint)header)); file.Write(bytes);
        var path = Path.Combine(folder, "XNAS-trades.dbn.zst");
        using var compressor = new ZstdSharp.Compressor();
        File.WriteAllBytes(path, compressor.Wrap(file.ToArray()).ToArray());
        return path;
    }
}

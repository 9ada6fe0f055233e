/*
 * Builds the import request for a prepared JPX auction CSV. Prepare first rejects the file unless
 * its header and symbol source identifier are valid. It then builds JPY cash-equity metadata in
 * Asia/Tokyo and a CSV layout, and passes the request through DataProtocol.Snapshot.
 */
using WelviTor.Engine;
using WelviTor.StrategyHost;
namespace WelviTor.Data;

/// <summary>Constructs a prepared JPX import snapshot from already-atomic FLEX rows.</summary>
public static class JpxAuctionImport
{
    public static ImportRequest Prepare(string path)
    {
        string[] header = CsvEventReader.ReadHeader(path), expected = ["timestamp", "jpxKind", "symbol", "payload"];
        // The comparison is exact and ordered, so reordered, renamed or extra columns reject the
        // file.
        if (!header.SequenceEqual(expected)) throw new InvalidDataException("JPX auction CSV requires timestamp,jpxKind,symbol,payload.");
        // The symbol comes from source identifiers, not a row column. "7203" passes, while "720"
        // or "72-3" throws.
        if (!CsvEventReader.ReadSourceIdentifiers(path).TryGetValue("symbol", out string? symbol) || symbol.Length != 4 ||
            symbol.Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw new InvalidDataException("A prepared JPX session must identify one four-character cash-equity instrument.");
        var metadata = new DatasetMetadata(Path.GetFileName(path), "jpx_" + symbol, "JPX FLEX (prepared)", DataKind.JpxAuction,
            new InstrumentConfig(symbol, "JPY", ExecutionFeedMode.JpxAuction, null, 1m, 1m, InstrumentAccounting.CashEquity, null, "Asia/Tokyo"),
            PriceBasis.Raw) { SourceSchema = "jpx-flex-atomic-v1" };
        var timestamp = new TimestampRule(TimestampMode.ExplicitOffset);
        // No symbol column is mapped; the checked symbol rides along as a fixed source identifier
        // instead.
        var layout = new CsvLayout(new Dictionary<string, string> { ["timestamp"] = "timestamp", ["jpxKind"] = "jpxKind", ["payload"] = "payload" },
            Time: timestamp) { SourceIdentifiers = new Dictionary<string, string> { ["symbol"] = symbol } };
        return DataProtocol.Snapshot(new ImportRequest(Path.GetFullPath(path), DataFormat.Csv, metadata, layout));
    }
}

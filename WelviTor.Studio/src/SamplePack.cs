using System.IO;
using System.Security.Cryptography;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Studio;

/// <summary>
/// The bundled first-run material: the round-trip demonstration strategy and the v2 synthetic
/// history (365 sessions of one DEMO instrument) that SampleHistoryGenerator writes and the
/// catalog imports as four immutable datasets.
/// </summary>
public static class SamplePack
{
    const string Version = "v2";
    const string Vendor = "WelviTor synthetic sample";
    const string Symbol = "DEMO";

    /// <summary>
    /// The generator is deterministic, so every platform writes these exact bytes. A file that
    /// hashes differently is never imported, and only datasets with these source identities count
    /// as bundled samples.
    /// </summary>
    static readonly SampleDefinition[] Definitions =
    [
        new("trades", "sample_v2_trades.csv", "Sample v2 · DEMO trades", "Synthetic trades every 15 seconds, 390 minutes a session.", "5a5790c7ff4d8c2d90a58b54d57bd2a3cc577969d9bfdb5be2a4cab631c2d3dd"),
        new("quotes", "sample_v2_quotes.csv", "Sample v2 · DEMO quotes", "Synthetic bid/ask quotes with sizes, one per trade.", "44fea6bf5b1fd0dea1ee1ef9315eb31cdd2730758187abef114efdeab3c31ea6"),
        new("1m", "sample_v2_1m.csv", "Sample v2 · DEMO 1-minute bars", "One-minute bars built from the synthetic trades.", "34c9b4c8cd347cefad284beff29464efbc02c8b94e831804e7f04fd9e28821fb"),
        new("daily", "sample_v2_daily.csv", "Sample v2 · DEMO daily bars", "Session bars built from the synthetic trades, stamped at midnight UTC.", "184e4da0a67264188ec15bc8c5e0b14c81261b7f730e24a10f8041634a3ba209"),
    ];

    /// <summary>
    /// The four 90-row datasets of the first sample pack. Their fingerprints are not part of this
    /// source tree, so no identity is listed here.
    /// </summary>
    static readonly DatasetRetirementDefinition[] OriginalDefinitions = [];

    public static DatasetRetirementPolicy OriginalRetirementPolicy()
        => new("original-synthetic-v1", 1, OriginalDefinitions.Select(x => x with { }).ToArray());

    public static bool IsBundledSample(DatasetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (OriginalDefinitions.Any(x => x.DatasetId == manifest.DatasetId)) return true;
        // A user file that merely carries a sample's name or stream is not a sample: the vendor,
        // stream and exact source bytes must all match.
        return manifest.Metadata.Vendor == Vendor && manifest.Metadata.Instrument.Symbol == Symbol
            && Definitions.Any(x => manifest.Metadata.StreamId == Path.GetFileNameWithoutExtension(x.FileName)
                && manifest.Source.FileName == x.FileName && manifest.Source.Sha256 == x.SourceSha256
                && manifest.Source.Conversion is null);
    }

    /// <summary>
    /// Writes the synthetic history into a private folder of the workspace, checks every file
    /// against its definition and imports the four datasets. Installing again returns the datasets
    /// already stored; imported data and saved runs are never touched.
    /// </summary>
    public static async Task<SampleInstallResult> InstallEnhancedAsync(string workspaceRoot, CancellationToken cancellationToken = default)
    {
        var catalog = new DataCatalog(workspaceRoot);
        string folder = Path.Combine(Path.GetFullPath(workspaceRoot), "sample-pack", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            await Task.Run(() => SampleHistoryGenerator.Write(folder, cancellationToken), cancellationToken).ConfigureAwait(false);
            var datasets = new List<DatasetManifest>();
            foreach (var definition in Definitions)
            {
                string path = Path.Combine(folder, definition.FileName);
                string hash;
                using (var stream = File.OpenRead(path)) hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                if (hash != definition.SourceSha256)
                    throw new InvalidDataException($"Generated sample {definition.FileName} differs from its bundled definition.");
                datasets.Add(await catalog.ImportAsync(Request(definition, path), cancellationToken).ConfigureAwait(false));
            }
            return new(Version, [.. datasets]);
        }
        finally
        {
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    static ImportRequest Request(SampleDefinition definition, string path)
    {
        var (kind, feed, columns) = definition.Key switch
        {
            "trades" => (DataKind.Trade, ExecutionFeedMode.Trade, new[] { "timestamp", "price", "volume" }),
            "quotes" => (DataKind.Quote, ExecutionFeedMode.Quote, new[] { "timestamp", "bid", "ask", "bidSize", "askSize" }),
            _ => (DataKind.Bar, ExecutionFeedMode.BarOpen, new[] { "timestamp", "open", "high", "low", "close", "volume" })
        };
        long? interval = definition.Key switch { "1m" => TimeSpan.TicksPerMinute, "daily" => TimeSpan.TicksPerDay, _ => null };
        var metadata = new DatasetMetadata(definition.DisplayName, Path.GetFileNameWithoutExtension(definition.FileName), Vendor, kind,
            new InstrumentConfig(Symbol, "USD", feed, 0.01m, 1m), PriceBasis.Raw);
        var layout = new CsvLayout(columns.ToDictionary(x => x, x => x), ',', new TimestampRule(TimestampMode.ExplicitOffset),
            kind == DataKind.Bar ? BarStamp.Open : null, interval);
        return new ImportRequest(path, DataFormat.Csv, metadata, layout);
    }

    /// <summary>The round-trip demonstration that a new session opens with.</summary>
    public static string StrategySource { get; } = """
using System;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace StudioExamples;

public sealed class RoundTrip : Robot
{
    private int step;

    [Parameter("Quantity", Group = "Trading", DefaultValue = 1, MinValue = 1, MaxValue = 1000000, Step = 1)]
    public int Quantity { get; set; } = 1;

    [Parameter("Symbol", Key = "Symbol", Group = "Trading", DefaultValue = "DEMO")]
    public string SymbolName { get; set; } = "DEMO";

    // Keep Symbol metadata bound to this configured instrument in every callback.
    protected override string? SymbolNameOverride => SymbolName;

    public override void OnStart(ReplayContext context) { step = 0; }

    public override void OnEvent(ReplayContext context, MarketEvent observation)
    {
        base.OnEvent(context, observation);
        if (observation is not (Trade or Quote or BarOpen) ||
            !string.Equals(observation.Symbol, SymbolName, StringComparison.Ordinal)) return;
        // Enter on the first observation; exit on the next one after the entry has filled.
        if (step == 0) { SubmitMarketOrder(Buy, SymbolName, Quantity); step = 1; }
        else if (step == 1 && PendingOrders.Count == 0) { SubmitMarketOrder(Sell, SymbolName, Quantity); step = 2; }
    }
}
""".ReplaceLineEndings("\n") + "\n";
}

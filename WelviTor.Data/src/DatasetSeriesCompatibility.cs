/*
 * Builds a JSON string key from a dataset's format, kind, feed, instrument, price basis, FX
 * currency and time layout. Validate uses this key to require that the partitions of a series
 * share one key and cover time in the given order without overlap. CreateKeyCache returns a
 * delegate that stores each serialized key against an equivalent tuple, so repeated settings are
 * not serialized again.
 */
using System.Collections.Concurrent;

using System.Text.Json;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

public static class DatasetSeriesCompatibility
{
    public static string Key(DatasetManifest dataset) => JsonSerializer.Serialize(new { dataset.Format, dataset.Metadata.Kind, dataset.Metadata.Vendor, dataset.Metadata.SourceSchema, dataset.Metadata.Instrument, dataset.Metadata.PriceBasis, dataset.Metadata.FxBaseCurrency, dataset.Layout.Time, dataset.Layout.BarStamp, dataset.Layout.BarIntervalTicks });
    public static Func<DatasetManifest, string> CreateKeyCache()
    {
        // Each CreateKeyCache call gets its own dictionary, captured by the returned delegate.
        Dictionary<(DataFormat Format, DataKind Kind, string Vendor, string Schema, ExactInstrumentConfig Instrument, PriceBasis Basis, string Fx, (TimestampRule Time, BarStamp? Stamp, long? Ticks) Layout), string> cache = [];
        return dataset =>
        {
            // The instrument is wrapped in ExactInstrumentConfig so decimal scale is part of the
            // lookup key.
            var key = (dataset.Format, dataset.Metadata.Kind, dataset.Metadata.Vendor, dataset.Metadata.SourceSchema, new ExactInstrumentConfig(dataset.Metadata.Instrument), dataset.Metadata.PriceBasis, dataset.Metadata.FxBaseCurrency, (dataset.Layout.Time, dataset.Layout.BarStamp, dataset.Layout.BarIntervalTicks));
            if (cache.TryGetValue(key, out string? serialized)) return serialized;
            // Once 65,536 entries are held, the whole cache is dropped rather than evicting single
            // entries.
            if (cache.Count >= 65_536) cache.Clear();
            return cache[key] = Key(dataset);
        };
    }
    public static DatasetManifest[] Validate(IEnumerable<DatasetManifest> datasets)
    {
        DatasetManifest[] ordered = datasets.Select(DataProtocol.ValidateManifest).ToArray();
        // Empty input fails, and so do DatasetId values that repeat under ordinal comparison.
        if (ordered.Length == 0 || ordered.Select(static x => x.DatasetId).Distinct(StringComparer.Ordinal).Count() != ordered.Length) throw new InvalidDataException("A series requires unique source partitions.");
        string key = Key(ordered[0]);
        // Input order is kept, not sorted, so partitions must arrive chronologically. Each LastUtc
        // must be strictly before the next FirstUtc, so a shared boundary timestamp fails here.
        if (ordered.Any(x => Key(x) != key) || ordered.Zip(ordered.Skip(1)).Any(x => x.First.Events.LastUtc >= x.Second.Events.FirstUtc)) throw new InvalidDataException("Series partitions must have matching instrument settings and chronological, non-overlapping coverage.");
        return ordered;
    }
}

internal readonly record struct ExactInstrumentConfig(InstrumentConfig Value, int TickScale, int StepScale, int MultiplierScale, int PipScale)
{
    public ExactInstrumentConfig(InstrumentConfig value) : this(value, Bits(value.PriceTickSize), Bits(value.QuantityStep), Bits(value.ContractMultiplier), Bits(value.PipSize)) { }
    /// <summary>
    /// Element 3 of decimal.GetBits holds sign and scale, and null maps to -1. Equal decimals with
    /// different scale, such as 1.0 and 1.00, therefore get separate cache entries.
    /// </summary>
    static int Bits(decimal? value) => value is null ? -1 : decimal.GetBits(value.Value)[3];
}

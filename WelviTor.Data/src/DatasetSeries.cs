/*
 * Checks that bar, quote and trade datasets form consistent series. Datasets are grouped by symbol
 * and kind, and each group is sorted by first and then last timestamp. Every file in a group must
 * not overlap the one before it, and must match it in vendor, schema, price basis, instrument and
 * bar layout.
 */
namespace WelviTor.Data;

public static class DatasetSeries
{
    public static void Validate(IEnumerable<DatasetManifest> datasets)
    {
        // Only Bar, Quote and Trade datasets are grouped; datasets of any other kind are never
        // checked here.
        foreach (IGrouping<(string Symbol, DataKind Kind), DatasetManifest> group in datasets.Where(static x => x.Metadata.Kind is DataKind.Bar or DataKind.Quote or DataKind.Trade).GroupBy(static x => (x.Metadata.Instrument.Symbol, x.Metadata.Kind)))
        {
            DatasetManifest? previous = null;
            foreach (DatasetManifest x in group.OrderBy(static x => x.Events.FirstUtc).ThenBy(static x => x.Events.LastUtc))
            {
                if (previous is not null)
                {
                    // A bar file with a positive interval may start exactly at the previous file's
                    // last timestamp if it also starts later than the previous file's start. For
                    // example, 09:00–10:00 followed by 10:00–11:00 passes.
                    bool completedBar = group.Key.Kind == DataKind.Bar && x.Layout.BarIntervalTicks is > 0 && x.Events.FirstUtc == previous.Events.LastUtc && x.Events.FirstUtc > previous.Events.FirstUtc;
                    if (x.Events.FirstUtc <= previous.Events.LastUtc && !completedBar)
                        throw new InvalidOperationException($"{group.Key.Symbol} {group.Key.Kind} files overlap: '{previous.Metadata.DisplayName}' and '{x.Metadata.DisplayName}'. Choose non-overlapping dates to avoid duplicate observations.");
                    // Only neighbours in sorted order are compared, but a mismatch anywhere in the
                    // group breaks some adjacent pair, so one differing file fails the whole
                    // group.
                    if (x.Metadata.Vendor != previous.Metadata.Vendor || x.Metadata.SourceSchema != previous.Metadata.SourceSchema || x.Metadata.PriceBasis != previous.Metadata.PriceBasis || x.Metadata.Instrument != previous.Metadata.Instrument || x.Layout.BarIntervalTicks != previous.Layout.BarIntervalTicks || x.Layout.BarStamp != previous.Layout.BarStamp)
                        throw new InvalidOperationException($"{group.Key.Symbol} {group.Key.Kind} files have different feed or instrument settings. Select matching daily files.");
                }
                previous = x;
            }
        }
    }
}

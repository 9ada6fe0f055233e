using WelviTor.Data;
using WelviTor.StrategyHost;

namespace WelviTor.Charting;

/// <summary>Charts catalog datasets from their verified, leased event files.</summary>
public sealed class ChartService(DataCatalog catalog)
{
    private readonly DataCatalog catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

    /// <summary>
    /// Leases the series partitions newest first. Once the newest partitions hold enough rows to
    /// fill the requested candles, a preview of them is reported before the older ones are read;
    /// the returned result covers every partition.
    /// </summary>
    public async Task<ChartResult> LoadSeriesProgressivelyAsync(ChartRequest request, DatasetManifest[] parts,
        IProgress<ChartLoadProgress>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var series = DatasetSeriesCompatibility.Validate(parts ?? throw new ArgumentNullException(nameof(parts)));
        int recent = series.Length;
        long rows = 0;
        for (int index = series.Length - 1; index > 0; index--)
            if ((rows += series[index].Events.Rows) >= request.MaximumCandles) { recent = series.Length - index; break; }
        var leases = new List<DatasetReadLease>(series.Length);
        try
        {
            var verified = new VerifiedDataset[series.Length];
            for (int index = series.Length - 1; index >= 0; index--)
            {
                var lease = await catalog.AcquireVerifiedAsync(series[index].DatasetId, cancellationToken).ConfigureAwait(false);
                leases.Add(lease);
                verified[index] = lease.Dataset;
                if (progress is not null && index > 0 && index == series.Length - recent)
                    progress.Report(new ChartLoadProgress(Build(request with { DatasetId = series[index].DatasetId }, verified[index..], cancellationToken), recent, series.Length));
            }
            return Build(request, verified, cancellationToken);
        }
        finally
        {
            foreach (var lease in leases) lease.Dispose();
        }
    }

    private static ChartResult Build(ChartRequest request, VerifiedDataset[] datasets, CancellationToken token)
        => ChartProjection.BuildSeries([.. datasets.Select(static value => value.Manifest)],
            datasets.SelectMany(static value => EventFiles.Read(value.Stream.Path)), request, token);
}

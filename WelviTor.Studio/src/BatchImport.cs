/*
 * Records the outcome of importing each file in a batch, derives symbol, row and dropped-row
 * totals from its dataset manifests, and rolls the items up into a batch result. ImportParallelism
 * sizes the worker pool from the logical processor count and the GC's available-memory figure.
 */
using WelviTor.Data;

namespace WelviTor.Studio;

public sealed record BatchImportItem(string Path, string Status, string Details, DatasetManifest[] Datasets)
{
    public string FileName => System.IO.Path.GetFileName(Path);

    public long RejectedRows { get; init; }

    public ImportDropReport? DropReport { get; init; }

    /// <summary>
    /// Uses the drop report's count when one is attached; otherwise adds rejected rows to each
    /// dataset's quality dropped rows, counting a missing quality as zero.
    /// </summary>
    public long DroppedRows => DropReport?.Count ?? RejectedRows + Datasets.Sum(x => x.Source.Quality?.DroppedRows ?? 0);

    /// <summary>
    /// Any status other than the four in-progress strings counts as finished, including
    /// unrecognised ones.
    /// </summary>
    public bool IsFinished => Status is not ("Waiting" or "Reading header" or "Importing" or "Waiting for catalogue");

    public string Summary => $"{Datasets.Select(x => x.Metadata.Instrument.Symbol).Distinct(StringComparer.Ordinal).Count():N0} symbols · "
        + $"{Datasets.Sum(x => x.Events.Rows):N0} rows imported · {DroppedRows:N0} dropped";
}

public sealed record BatchImportResult(BatchImportItem[] Items)
{
    public int Workers { get; init; }
    public long DroppedRows => Items.Sum(x => x.DroppedRows);
    public ImportDropReport[] DropReports => Items.Select(x => x.DropReport).OfType<ImportDropReport>().ToArray();

    public string Summary => $"{Items.SelectMany(x => x.Datasets).Select(x => x.Metadata.Instrument.Symbol).Distinct(StringComparer.Ordinal).Count():N0} symbols · "
        + $"{Items.Sum(x => x.Datasets.Sum(d => d.Events.Rows)):N0} rows imported · {DroppedRows:N0} dropped";
}

public static class ImportParallelism
{
    public static int Recommended => Choose(Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);

    public static string Describe(int fileCount)
    {
        int logical = Environment.ProcessorCount;
        long available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        int workers = Math.Min(fileCount, Choose(logical, available));
        return $"{workers} parallel workers · {logical} CPU threads · {available / (double)(1L << 30):0.#} GiB memory budget. "
            + "Automatic limit: one CPU thread and 2 GiB reserved; 3 GiB per worker; at most one worker per file.";
    }

    public static int Choose(int processors, long availableBytes)
    {
        int cpuWorkers = Math.Max(1, processors - 1);
        long budget = availableBytes - 2L * (1L << 30);
        // Example: 8 processors and 14 GiB give 7 CPU workers and 12 / 3 = 4 memory workers, so 4.
        // Under 5 GiB the quotient is zero or negative and is clamped to 1.
        int memoryWorkers = (int)Math.Clamp(budget / (3L * (1L << 30)), 1L, int.MaxValue);
        return Math.Max(1, Math.Min(cpuWorkers, memoryWorkers));
    }
}

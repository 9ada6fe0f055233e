/*
 * Holds result records that pair counts with arrays from import and cleanup runs.
 */
namespace WelviTor.Data;

public sealed record ParquetImportResult(DatasetManifest[] Datasets,long RejectedRows,string[] Issues);
public sealed record PermanentCleanupResult(long RemovedCopies,long PendingBatches,DatasetLifecycleItem[] Attention);

/*
 * Records reporting dataset lifecycle work: unloaded datasets with their retention window,
 * per-dataset status results, and stage progress counts.
 */
namespace WelviTor.Data;

public sealed record UnloadedDataset(DatasetManifest Manifest, DateTimeOffset UnloadedUtc, DateTimeOffset RetainUntilUtc, bool IsExpired);
/// <summary>
/// Error is null unless a value is passed.
/// </summary>
public sealed record DatasetLifecycleItem(string DatasetId, string Status, string? Error = null);
public sealed record DatasetLifecycleResult(DatasetLifecycleItem[] Items);
public sealed record DatasetLifecycleProgress(string Stage, int Completed, int Total);

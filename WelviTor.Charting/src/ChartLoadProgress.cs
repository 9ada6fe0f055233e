namespace WelviTor.Charting;

/// <summary>
/// A preview built from the newest verified partitions while older history is still loading.
/// </summary>
public sealed record ChartLoadProgress(ChartResult Preview, int RecentPartitions, int TotalPartitions);

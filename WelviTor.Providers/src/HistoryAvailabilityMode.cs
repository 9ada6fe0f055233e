/*
 * Selects the source of a history record's availability time.
 */
namespace WelviTor.Providers;

public enum HistoryAvailabilityMode
{
  SnapshotFetchedUtc = 0,
  PublicationApproximation = 1,
}

/*
 * Describes a sample history: its kind, interval, row count, source and event sizes with SHA-256
 * hashes, and UTC span.
 */
using WelviTor.Data;

namespace WelviTor.Studio;

public sealed record SampleHistoryDefinition(
    string Key, string FileName, string DisplayName, string Description,
    DataKind Kind, long IntervalTicks, long Rows,
    long SourceBytes, string SourceSha256,
    long EventBytes, string EventSha256,
    DateTimeOffset FirstUtc, DateTimeOffset LastUtc);

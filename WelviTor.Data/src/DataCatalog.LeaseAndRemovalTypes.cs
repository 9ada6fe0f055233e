/*
 * Nested helpers for DataCatalog. ControlLease ties an open control file to a semaphore slot and
 * frees both together. MetadataRead keeps a file handle open while exposing already-parsed edit
 * info and a lifecycle revision. The remaining records are immutable value carriers for revision
 * plans, prepared Parquet inputs and removal progress.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WelviTor.Data;
public sealed partial class DataCatalog
{
    private sealed class ControlLease : IDisposable
    {
        private SemaphoreSlim queue;
        private FileStream? owned;
        public ControlLease(FileStream file, SemaphoreSlim queue) { this.queue = queue; owned = file; }
        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose idempotent across threads: only the first caller
            // receives the file, so the semaphore is released exactly once and later calls return
            // immediately.
            if (Interlocked.Exchange(ref owned, null) is not { } file) return;
            // The finally block returns the queue slot even when closing the file throws, so
            // waiters are not blocked forever.
            try { file.Dispose(); }
            finally { queue.Release(); }
        }
    }
    /// <summary>
    /// The handle stays open until this object is disposed.
    /// </summary>
    private sealed class MetadataRead : IDisposable
    {
        private FileStream handle;
        public MetadataRead(FileStream handle, DatasetMetadataEditInfo info, string revision)
            => (this.handle, Info, LifecycleRevision) = (handle, info, revision);
        public DatasetMetadataEditInfo Info { get; }
        public string LifecycleRevision { get; }
        public void Dispose() => handle.Dispose();
    }
    private sealed record RevisionPlan(DatasetMetadata Metadata, CsvLayout Layout, bool ChangesEvents, bool HasChanges);
    private sealed record PreparedParquet(string SourcePath, FileEvidence Source, string Payload, string Receipt);
    private sealed record ParquetPart(
        int Index,
        string Symbol,
        string IdentityColumn,
        long Rows,
        long Bytes);
    private sealed record ParquetParts(bool JquantsDaily, ParquetPart[] Parts);
    private sealed record RemovalCursor(int Version, string Revision, string Sha256, int Next);
    private sealed record PermanentObjectMark(int Version, string Revision);
    /// <summary>Represents removal head.</summary>
    /// <param name="Version">The version.</param>
    /// <param name="Sequence">The sequence.</param>
    /// <param name="Revision">The revision.</param>
    /// <param name="Sha256">The sha256.</param>
    private sealed partial record RemovalHead(int Version, long Sequence, string Revision, string Sha256)
    { }
}

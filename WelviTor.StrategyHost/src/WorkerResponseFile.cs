/*
 * Stores a WorkerResponse as gzip-compressed JSON behind a 56-byte header. WriteAsync reserves the
 * header, streams serialization through BudgetStream limits around a GZipStream, hashes the
 * compressed body and only then writes the header. ReadAsync checks the header, file length, gzip
 * header, trailer and checksum before decompressing through budgets that must end at exactly the
 * declared counts. Files lacking the magic are read as plain JSON of at most 32 MiB.
 */
namespace WelviTor.StrategyHost;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

/// Strictly validated, bounded response container.
public static class WorkerResponseFile
{
    private static ReadOnlySpan<byte> Magic => "QRWRGZ1\n"u8;
    private const int HeaderSize = 56;
    public const long MaximumJsonBytes = 512L * 1024 * 1024;
    public const long MaximumStoredBytes = 512L * 1024 * 1024;
    public const long MaximumLegacyBytes = 32L * 1024 * 1024;

    public static async Task WriteAsync(string path, WorkerResponse response, CancellationToken token = default)
    {
        // CreateNew throws if the path exists; ReadWrite is needed to reread the body for hashing.
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Zero bytes hold the header's place so the body starts at offset 56; the file lacks the
        // magic until the final header is written.
        var header = new byte[HeaderSize]; await file.WriteAsync(header, token).ConfigureAwait(false);
        long json;
        // The outer budget limits compressed bytes reaching the file, the inner one limits JSON
        // entering the encoder.
        using (var stored = new BudgetStream(file, MaximumStoredBytes, "compressed worker response"))
        using (var gzip = new GZipStream(stored, CompressionLevel.Fastest, leaveOpen: true))
        using (var expanded = new BudgetStream(gzip, MaximumJsonBytes, "expanded worker response"))
        {
            await JsonSerializer.SerializeAsync(expanded, response, Protocol.JsonOptions, token).ConfigureAwait(false);
            json = expanded.Bytes;
        }
        await file.FlushAsync(token).ConfigureAwait(false);
        var stored64 = file.Length - HeaderSize;
        file.Position = HeaderSize;
        var checksum = await SHA256.HashDataAsync(file, token).ConfigureAwait(false);
        // Header layout: magic at 0, JSON length at 8, stored length at 16, each little-endian
        // Int64, and the 32-byte hash at 24.
        Magic.CopyTo(header); BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), json); BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(16), stored64); checksum.CopyTo(header, 24);
        // The header is rewritten last and forced to disk so the magic appears only after the body
        // is complete.
        file.Position = 0; await file.WriteAsync(header, token).ConfigureAwait(false); await file.FlushAsync(token).ConfigureAwait(false); file.Flush(flushToDisk: true);
    }

    public static async Task<WorkerResponse> ReadAsync(string path, CancellationToken token = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var header = new byte[HeaderSize]; var prefix = (int)Math.Min(MaximumLegacyBytes, Math.Min(8, file.Length)); await file.ReadExactlyAsync(header.AsMemory(0, prefix), token).ConfigureAwait(false);
        if (prefix != 8 || !header.AsSpan(0, 8).SequenceEqual(Magic))
        {
            if (file.Length > MaximumLegacyBytes) throw new InvalidDataException("Legacy worker response exceeds the supported 32 MiB JSON budget.");
            file.Position = 0; using var legacy = new BudgetStream(file, MaximumLegacyBytes, "legacy worker response");
            return await DeserializeAsync(legacy, token).ConfigureAwait(false);
        }
        await file.ReadExactlyAsync(header.AsMemory(8), token).ConfigureAwait(false);
        var json = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(8)); var stored = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(16));
        // Zero or negative lengths are rejected, and the file must be exactly header plus stored
        // bytes with nothing appended.
        if (json is < 1 or > MaximumJsonBytes || stored is < 1 or > MaximumStoredBytes || file.Length != HeaderSize + stored)
            throw new InvalidDataException("Worker response has invalid declared lengths or exceeds its 512 MiB safety budget.");
        // 18 is the smallest gzip member: a 10-byte header plus an 8-byte CRC and size trailer.
        if (stored < 18) throw new InvalidDataException("Worker response gzip is incomplete.");
        var gzipHeader = new byte[10]; await file.ReadExactlyAsync(gzipHeader, token).ConfigureAwait(false);
        // Requires the gzip ID bytes, deflate method and no flag bits, so no optional fields
        // precede the data.
        if (gzipHeader[0] != 31 || gzipHeader[1] != 139 || gzipHeader[2] != 8 || gzipHeader[3] != 0) throw new InvalidDataException("Worker response gzip header is invalid.");
        file.Position = file.Length - 4; var trailer = new byte[4]; await file.ReadExactlyAsync(trailer, token).ConfigureAwait(false);
        // The trailer holds the expanded size modulo 2^32; with lengths capped at 512 MiB it must
        // equal json exactly, e.g. 1000 expanded bytes give 1000.
        if (BinaryPrimitives.ReadUInt32LittleEndian(trailer) != json) throw new InvalidDataException("Worker response gzip trailer is missing or has an incorrect expanded length.");
        file.Position = HeaderSize;
        using (var compressed = new BudgetStream(file, stored, "compressed worker response"))
        {
            var checksum = await SHA256.HashDataAsync(compressed, token).ConfigureAwait(false);
            if (compressed.Bytes != stored || !CryptographicOperations.FixedTimeEquals(checksum, header.AsSpan(24, 32))) throw new InvalidDataException("Worker response checksum or stored length does not match its header.");
        }
        file.Position = HeaderSize;
        using var raw = new BudgetStream(file, stored, "compressed worker response"); using var gzip = new GZipStream(raw, CompressionMode.Decompress, leaveOpen: true);
        // The expanded budget is the declared JSON length, so a payload inflating beyond it throws
        // mid-read.
        using var expanded = new BudgetStream(gzip, json, "expanded worker response");
        var result = await DeserializeAsync(expanded, token).ConfigureAwait(false);
        // Both counts must land exactly on the header values, rejecting a short payload or one the
        // deserializer stopped reading early.
        if (expanded.Bytes != json || raw.Bytes != stored) throw new InvalidDataException("Worker response expanded length does not match its header.");
        return result;
    }

    private static async Task<WorkerResponse> DeserializeAsync(Stream stream, CancellationToken token)
        => await JsonSerializer.DeserializeAsync<WorkerResponse>(stream, Protocol.JsonOptions, token).ConfigureAwait(false) ?? throw new InvalidDataException("Worker response was null.");

    /// <summary>
    /// Counts bytes in either direction and throws once the total would exceed maximum; it never
    /// disposes inner.
    /// </summary>
    private sealed class BudgetStream(Stream inner, long maximum, string description) : Stream
    {
        public long Bytes { get; private set; }
        public override bool CanRead => inner.CanRead; public override bool CanWrite => inner.CanWrite; public override bool CanSeek => false;
        public override long Length => Bytes; public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        /// <summary>
        /// Written as count &gt; maximum - Bytes so the sum cannot overflow; writes are counted
        /// before reaching inner, so nothing past the budget is passed on.
        /// </summary>
        private void Account(int count) { if (count > maximum - Bytes) throw new InvalidDataException($"The {description} exceeds its {maximum} byte safety budget; no partial result is accepted."); Bytes += count; }
        /// <summary>
        /// Lets a read take one byte past the budget so surplus data is caught: with maximum 10 and
        /// Bytes 8, a 100-byte request shrinks to 3, and if 3 arrive Account throws.
        /// </summary>
        private int Allowed(int count) => (int)Math.Min(count, Math.Max(0, maximum - Bytes + 1));
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer) { var n = inner.Read(buffer[..Allowed(buffer.Length)]); Account(n); return n; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) { var n = await inner.ReadAsync(buffer[..Allowed(buffer.Length)], token).ConfigureAwait(false); Account(n); return n; }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) { Account(buffer.Length); inner.Write(buffer); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) { Account(buffer.Length); return inner.WriteAsync(buffer, token); }
        public override void Flush() => inner.Flush(); public override Task FlushAsync(CancellationToken token) => inner.FlushAsync(token);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

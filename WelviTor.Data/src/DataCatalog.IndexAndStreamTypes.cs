/*
 * Supplies private helpers for the data catalogue: a table-driven CRC-32, two forward-only
 * read-only stream wrappers that cap how many bytes a consumer can pull from an underlying stream,
 * records for the index and its entries, and a pool that deduplicates repeated strings and nested
 * records across manifests. ExactDeflateInput sits between a file and a deflate decoder so reading
 * stops at a known end offset. IndexBodyStream caps reads at a known payload length and fails if
 * the source ends early. IndexManifestPool keeps all its caches behind one lock and empties each
 * cache once it reaches BufferSize.
 */
using WelviTor.Engine;
using WelviTor.StrategyHost;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    /// <summary>
    /// Computes the reflected CRC-32 with polynomial 0xEDB88320: state starts as all ones, each
    /// byte is folded in through the table, and Value returns the complement, so an instance with
    /// no bytes appended reports 0.
    /// </summary>
    private sealed class Crc32
    {
        private static uint[] BuildTable()
        {
            var table = new uint[256];
            // Each entry is its byte value pushed through eight shifts, XORing in the polynomial
            // whenever the bit shifted out is 1; for example 128 reaches 1 after seven shifts and
            // the eighth yields 0xEDB88320.
            for (var value = 0U; value < table.Length; value++)
            {
                var state = value;
                for (var bit = 0; bit < 8; bit++)
                    state = (state & 1U) == 0U
                        ? state >> 1
                        : 0xEDB88320U ^ (state >> 1);
                table[value] = state;
            }
            return table;
        }

        private static readonly uint[] Table = BuildTable();

        private uint state = 0xFFFF_FFFFU;
        public uint Value => ~state;

        /// <summary>
        /// Indexes the table with the low byte of state XOR the input, then mixes in the upper 24
        /// bits of state shifted down.
        /// </summary>
        public void Append(byte value) =>
            state = Table[(int)(state ^ value) & 255] ^ (state >> 8);

        public void Append(ReadOnlySpan<byte> values)
        {
            foreach (var value in values) Append(value);
        }
    }

    /// <summary>
    /// Feeds compressed bytes from a file up to an absolute end offset; with requireFinalBlock set,
    /// a decoder that still asks for input at that offset has not found its last block, so that
    /// case throws instead of returning 0.
    /// </summary>
    private sealed class ExactDeflateInput : Stream
    {
        private FileStream input;
        private long end;
        private CancellationToken cancellationToken;
        private bool requireFinalBlock;

        public ExactDeflateInput(
            FileStream input,
            long end,
            CancellationToken cancellationToken,
            bool requireFinalBlock = true)
        {
            this.input = input;
            this.end = end;
            this.cancellationToken = cancellationToken;
            this.requireFinalBlock = requireFinalBlock;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            if (buffer.Length == 0) return 0;
            cancellationToken.ThrowIfCancellationRequested();
            // Position is read from the file on every call, so the bound is absolute and holds
            // whatever offset the caller left the file at.
            var remaining = end - input.Position;
            if (remaining <= 0)
            {
                if (requireFinalBlock)
                    throw new InvalidDataException(
                        "Deflate stream did not reach its final block.");
                return 0;
            }

            // Near the end of the compressed data, read one byte at a time so
            // the decoder stops at its final block with an exact disk position.
            var request = !requireFinalBlock
                ? (int)Math.Min(buffer.Length, remaining)
                : remaining > 65_536
                ? (int)Math.Min(buffer.Length, remaining - 65_536)
                : 1;
            // Example with 70,000 bytes left and an 81,920-byte buffer: the request is 4,464
            // bytes, leaving exactly 65,536, after which every call reads one byte. Without
            // requireFinalBlock the request is only clamped to the end offset.
            var read = input.Read(buffer[..request]);
            // A zero-byte read before the end offset means the file is shorter than the recorded
            // end.
            if (read == 0)
                throw new InvalidDataException("Compressed stream is truncated.");
            return read;
        }

        /// <summary>
        /// Flush, Seek, SetLength and Write all throw, so the wrapper supports only sequential
        /// reads.
        /// </summary>
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
    }

    private sealed record ManifestStamp(
        long Length,
        long WrittenTicks,
        long CreatedTicks);

    private sealed record IndexEntry(
        ManifestStamp Stamp,
        DatasetManifest Manifest);

    /// <summary>
    /// Index payload holding a version, the owning workspace, an optional revision and the entries;
    /// IndexHeader carries the same first three fields plus an entry count.
    /// </summary>
    private sealed record CatalogIndex(
        int Version,
        string Workspace,
        string? Revision,
        IndexEntry[] Entries);

    private sealed record IndexChange(
        string From,
        string To,
        string[] Ids);

    // Shares the strings and nested records that indexed manifests repeat,
    // without changing how DataCatalog keeps manifests resident.
    private sealed class IndexManifestPool
    {
        /// <summary>
        /// One lock guards every cache and the shared scratch array, so concurrent Share calls
        /// never interleave their use of them.
        /// </summary>
        private readonly object gate = new();
        private readonly Dictionary<string, string> strings =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by an ExactInstrumentConfig built from the config rather than by the config
        /// itself; the stored value is the first InstrumentConfig seen for that key.
        /// </summary>
        private readonly Dictionary<ExactInstrumentConfig, InstrumentConfig>
            instruments = new();
        private readonly Dictionary<TimestampRule, TimestampRule> times = new();
        private readonly Dictionary<BinaryConversionEvidence, BinaryConversionEvidence>
            conversions = new();
        /// <summary>
        /// Reusable staging buffer for ReuseStrings, which is why dictionaries with more than 256
        /// entries are left untouched.
        /// </summary>
        private readonly KeyValuePair<string, string>[] scratch = new KeyValuePair<
            string,
            string>[256];

        /// <summary>
        /// Returns the instance already pooled under an equal key, otherwise stores and returns
        /// value. When the pool holds BufferSize entries it is emptied first, which bounds memory,
        /// but later equal values then get a fresh canonical instance; instances handed out before
        /// the clear stay valid.
        /// </summary>
        private static T Shared<T>(Dictionary<T, T> pool, T value)
            where T : notnull
        {
            if (pool.TryGetValue(value, out var found)) return found;
            if (pool.Count >= BufferSize) pool.Clear();
            pool.Add(value, value);
            return value;
        }

        /// <summary>
        /// Uses the same clear-on-full policy as Shared.
        /// </summary>
        private InstrumentConfig Instrument(InstrumentConfig value)
        {
            var exact = new ExactInstrumentConfig(value);
            if (instruments.TryGetValue(exact, out var found)) return found;
            if (instruments.Count >= BufferSize) instruments.Clear();
            instruments.Add(exact, value);
            return value;
        }

        private string? Text(string? value) =>
            value is null ? null : Shared(strings, value);

        private void ReuseStrings(
            Dictionary<string, string>? values)
        {
            // A null or oversized dictionary is returned unchanged, and its strings stay unshared.
            if (values is null || values.Count > scratch.Length) return;
            var count = 0;
            // Entries are staged in scratch because a dictionary cannot be modified while it is
            // enumerated; clearing and re-adding then swaps the pooled key and value instances in
            // place.
            foreach (var entry in values)
                scratch[count++] = new(Text(entry.Key)!, Text(entry.Value)!);
            values.Clear();
            for (var i = 0; i < count; i++)
            {
                values.Add(scratch[i].Key, scratch[i].Value);
                // Resetting the slot stops scratch from keeping the strings alive after the call.
                scratch[i] = default;
            }
        }

        /// <summary>
        /// Rewrites the layout's Columns and SourceIdentifiers dictionaries in place, so the
        /// caller's original manifest sees the change too. It then returns a copy whose text fields
        /// and nested records point at pooled instances, and that copy shares the same two
        /// dictionaries.
        /// </summary>
        public DatasetManifest Share(DatasetManifest value)
        {
            lock (gate)
            {
                ReuseStrings(value.Layout.Columns);
                ReuseStrings(value.Layout.SourceIdentifiers);
                return value with
                {
                    ConverterVersion = Text(value.ConverterVersion)!,
                    ArchiveEntry = Text(value.ArchiveEntry),
                    Metadata = value.Metadata with
                    {
                        Instrument = Instrument(value.Metadata.Instrument),
                        Vendor = Text(value.Metadata.Vendor),
                        SourceSchema = Text(value.Metadata.SourceSchema),
                        FxBaseCurrency = Text(value.Metadata.FxBaseCurrency),
                    },
                    Layout = value.Layout with
                    {
                        Time = value.Layout.Time is null
                            ? null
                            : Shared(times, value.Layout.Time),
                    },
                    Source = value.Source with
                    {
                        FileName = Text(value.Source.FileName),
                        Sha256 = Text(value.Source.Sha256),
                        Conversion = value.Source.Conversion is null
                            ? null
                            : Shared(conversions, value.Source.Conversion),
                    },
                };
            }
        }
    }

    // Keep the index header independent of its large payload.  This lets
    // the catalogue prove workspace/revision ownership over a long stream
    // before materialising manifests.
    private sealed record IndexHeader(int Version, string Workspace, string? Revision, int Count);

    /// <summary>
    /// Exposes exactly remaining bytes of source, returns 0 once they are consumed, and throws
    /// EndOfStreamException if source ends first. Dispose is not overridden, so disposing the
    /// wrapper leaves source open.
    /// </summary>
    private sealed class IndexBodyStream(Stream source, long remaining) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            if (remaining == 0) return 0;
            // Clamping to remaining stops the caller from reading past the payload into whatever
            // follows it in source.
            var read = source.Read(buffer[..(int)Math.Min(buffer.Length, remaining)]);
            if (read == 0) throw new EndOfStreamException();
            remaining -= read;
            return read;
        }
        /// <summary>
        /// Flush is a no-op here rather than throwing, unlike in ExactDeflateInput.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
    }

    private sealed partial record LifecycleState(
        int SchemaVersion,
        string DatasetId,
        string Revision,
        string State,
        bool Protected,
        DateTimeOffset? UnloadedUtc,
        DateTimeOffset? RetainUntilUtc,
        string ManifestSha256,
        DatasetManifest? Manifest);
}

using System.Security.Cryptography;
using WelviTor.Engine;

namespace WelviTor.StrategyHost;

/// <summary>
/// Streams an imported event file (plain or gzip) while checking it against its evidence: the
/// stored length before reading, and the logical byte count and SHA-256 of the decoded NDJSON as
/// it is read. Verified turns true only once a full read matched.
/// </summary>
public sealed class StreamingReplayInput
{
    private readonly StreamFile source;

    public StreamingReplayInput(StreamFile source)
    {
        ArgumentNullException.ThrowIfNull(source);
        (source.ImportedEvidence ?? throw new ArgumentException("Streaming replay input requires imported evidence."))
            .Validate();
        this.source = source;
    }

    public bool Verified { get; private set; }

    /// <summary>
    /// This is an iterator, so the length check and the file open run only when enumeration starts.
    /// Events are yielded before the whole file is verified. A mismatch therefore throws after some
    /// events were consumed, and stopping early leaves Verified false.
    /// </summary>
    public IEnumerable<MarketEvent> Read(CancellationToken cancellationToken)
    {
        var evidence = source.ImportedEvidence!;
        using var file = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536,
            FileOptions.SequentialScan);
        // Compared with the stored size, which may be compressed, before anything is decoded.
        if (file.Length != evidence.StoredBytes)
            throw new InvalidDataException("Imported input length differs from its evidence.");
        using var logical = new VerifyingStream(EventFiles.Decode(file), evidence.LogicalBytes);
        foreach (var value in EventFiles.Parse(logical))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return value;
        }
        // A short input shows up here as a byte-count mismatch. An over-long one has already
        // thrown inside VerifyingStream.
        if (logical.Bytes != evidence.LogicalBytes || logical.Sha256() != evidence.LogicalSha256)
            throw new InvalidDataException("Imported input differs from its logical evidence.");
        Verified = true;
    }

    /// <summary>Hashes what is read and refuses to read past the expected logical length.</summary>
    private sealed class VerifyingStream(Stream inner, long maximum) : Stream
    {
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public long Bytes { get; private set; }
        /// <summary>
        /// GetHashAndReset restarts the hash, so only the first call gives the digest of what was
        /// read.
        /// </summary>
        public string Sha256() => Convert.ToHexStringLower(hash.GetHashAndReset());

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The base Stream's other read overloads fall back to this method, so every byte read
            // is counted and hashed.
            var read = inner.Read(buffer, offset, count);
            Bytes += read;
            // Bytes is updated before the check, so the read that crosses the limit throws and its
            // bytes are never hashed.
            if (Bytes > maximum) throw new InvalidDataException("Imported input is longer than its logical evidence.");
            hash.AppendData(buffer, offset, read);
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                hash.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

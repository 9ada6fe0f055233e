/*
 * Sorts selected trade rows externally and writes them as one CSV ordered by day and then by trade
 * id. Add buffers rows. Each time 32,768 are buffered, Flush sorts them and writes a binary run
 * file in the stage directory, recording its path in the shared owned list and its row count and
 * SHA-256. WriteCsvAsync flushes any remainder and re-verifies each run's hash. It then merges all
 * runs through a priority queue, rejecting duplicate identities, timestamps that go backwards and
 * a total that differs from Count. All Add calls come before WriteCsvAsync.
 */
using System.Globalization;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WelviTor.Providers;

/// Streaming and spooling layer for J-Quants raw-capture admission.
///
/// Selected trades are sorted in bounded, hash-verified chunk files and merged into one CSV.
internal sealed class JQuantsTradeSpool
{
  /// <summary>
  /// Rows per run file; Add flushes a full buffer, so every run except possibly the last holds
  /// exactly this many rows.
  /// </summary>
  internal const int ChunkRows = 32_768;
  /// <summary>
  /// Sort and merge key is day, then trade id by ordinal comparison, so rows sharing day and id end
  /// up adjacent, which the duplicate check in WriteCsvAsync depends on.
  /// </summary>
  private static readonly IComparer<Row> Ordering = Comparer<Row>.Create(static (left, right) =>
  {
    int comparison = left.Day.CompareTo(right.Day);
    return comparison == 0 ? StringComparer.Ordinal.Compare(left.Id, right.Id) : comparison;
  });
  private string stage;
  /// <summary>
  /// Caller's list of created files; each run path is appended before the file is opened.
  /// </summary>
  private List<string> owned;
  /// <summary>
  /// Called with an estimated byte count before each run is written and periodically during the
  /// merge.
  /// </summary>
  private Action<long> requireSpace;
  private Action<long>? mergedProgress;
  private readonly List<Row> buffer;
  private readonly List<Chunk> chunks;

  public JQuantsTradeSpool(
    string stage,
    List<string> owned,
    Action<long> requireSpace,
    Action<long>? mergedProgress = null)
  {
    this.stage = stage;
    this.owned = owned;
    this.requireSpace = requireSpace;
    this.mergedProgress = mergedProgress;
    buffer = new List<Row>(ChunkRows);
    chunks = new List<Chunk>();
  }

  /// <summary>
  /// Rows accepted by Add; WriteCsvAsync requires the merged output to contain exactly this many.
  /// </summary>
  internal long Count { get; private set; }

  internal void Add(
    int day,
    DateTimeOffset time,
    string id,
    decimal price,
    decimal volume,
    CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    Count = JQuantsArchiveBudget.CountSelectedRow(Count);
    // Only UTC ticks are kept, so the offset is dropped and CSV stamps are rebuilt with a zero
    // offset.
    buffer.Add(new Row(day, time.UtcTicks, id, price, volume));
    if (buffer.Count == ChunkRows)
      Flush(token);
  }

  private void Flush(CancellationToken token)
  {
    if (buffer.Count == 0)
      return;
    token.ThrowIfCancellationRequested();
    // Estimates 96 bytes per row; a full run of 32,768 rows asks for 3,145,728 bytes.
    requireSpace(checked(buffer.Count * 96L));
    buffer.Sort(Ordering);
    string chunk = Path.Combine(
      stage,
      "trade-sort-" + chunks.Count.ToString("D4", CultureInfo.InvariantCulture) + ".bin");
    owned.Add(chunk);
    // CreateNew fails if a run file with this name already exists rather than overwriting it.
    using (var output = new FileStream(
             chunk,
             FileMode.CreateNew,
             FileAccess.Write,
             FileShare.None))
    using (var writer = new BinaryWriter(output, Encoding.UTF8))
    {
      for (int i = 0; i < buffer.Count; i++)
      {
        // Checks cancellation once every 256 rows (i = 0, 256, 512, ...).
        if ((i & 255) == 0) token.ThrowIfCancellationRequested();
        var row = buffer[i];
        writer.Write(row.Day);
        writer.Write(row.Ticks);
        // The id is written length-prefixed in UTF-8, matching ReadString in Read.
        writer.Write(row.Id);
        writer.Write(row.Price);
        writer.Write(row.Volume);
      }
    }
    // The finished file is read back and hashed, so the recorded digest covers the bytes actually
    // on disk.
    using var input = new FileStream(chunk, FileMode.Open, FileAccess.Read, FileShare.Read);
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    var data = new byte[65_536];
    int read;
    while ((read = input.Read(data)) != 0)
    {
      token.ThrowIfCancellationRequested();
      hash.AppendData(data, 0, read);
    }
    chunks.Add(new Chunk(chunk, buffer.Count, Convert.ToHexStringLower(hash.GetHashAndReset())));
    buffer.Clear();
  }

  internal async Task WriteCsvAsync(StreamWriter writer, CancellationToken token)
  {
    // Writes out the last partial buffer so every accepted row is in some run.
    Flush(token);
    var readers = new List<BinaryReader>();
    var remaining = new List<int>();
    var queue = new PriorityQueue<(Row Row, int Run), Row>(Ordering);
    try
    {
      foreach (var chunk in chunks)
      {
        token.ThrowIfCancellationRequested();
        var input = new FileStream(chunk.Path, FileMode.Open, FileAccess.Read,
          FileShare.Read, 4096, FileOptions.SequentialScan);
        var reader = new BinaryReader(input, Encoding.UTF8);
        readers.Add(reader);
        remaining.Add(chunk.Rows);
        // Hashing reads the run to its end, hence the reset to position 0 below; the reader is
        // already in the list, so finally disposes it if this check throws.
        if (Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token).ConfigureAwait(false)) != chunk.Sha256)
          throw JQuantsProtocol.Error("Verification", "A selected-trade sorting run changed during capture.");
        input.Position = 0;
        // Flush never writes an empty run, so each run has a first row to seed the queue.
        var next = Read(reader);
        remaining[^1]--;
        queue.Enqueue((next, readers.Count - 1), next);
      }
      Row? previous = null;
      long written = 0;
      while (queue.TryDequeue(out var item, out _))
      {
        token.ThrowIfCancellationRequested();
        var row = item.Row;
        // Equal day and id can only be adjacent in merged order, so comparing with the previous
        // row finds every duplicate.
        if (previous is not null && previous.Day == row.Day && previous.Id == row.Id)
          throw JQuantsProtocol.Error("Response", "Duplicate trade identity; no partial dataset was imported.");
        // Time must also not decrease along the merged order; a row whose id sorts later but whose
        // timestamp is earlier than the row before it is rejected.
        if (previous is not null && row.Ticks < previous.Ticks)
          throw JQuantsProtocol.Error("Response", "Trade transaction ordering disagrees with execution timestamps.");
        await writer.WriteLineAsync(string.Join(",",
          JQuantsHistoryProtocol.Stamp(new DateTimeOffset(row.Ticks, TimeSpan.Zero)),
          JQuantsProtocol.Number(row.Price),
          JQuantsProtocol.Number(row.Volume)).AsMemory(), token).ConfigureAwait(false);
        previous = row;
        // Every 16,384 rows the writer is flushed so the stream length is current, the size cap is
        // checked, 2 MiB more space is requested and progress is reported.
        if (((++written) & 16_383) == 0)
        {
          await writer.FlushAsync(token).ConfigureAwait(false);
          if (writer.BaseStream.Length > JQuantsHistoryProtocol.MaximumCsvBytes)
            throw JQuantsProtocol.Error("Limit", "Selected normalized trades exceed two GiB; narrow the selected dates.");
          requireSpace(2_097_152L);
          mergedProgress?.Invoke(written);
        }
        int runIndex = item.Run;
        // Post-decrement on rows still unread: a 3-row run reads at 2 and at 1, then at 0 reads
        // nothing and must be at end of file.
        if (remaining[runIndex]-- > 0)
        {
          var replacement = Read(readers[runIndex]);
          queue.Enqueue((replacement, runIndex), replacement);
        }
        else if (readers[runIndex].BaseStream.Position != readers[runIndex].BaseStream.Length)
          throw JQuantsProtocol.Error("Verification", "A selected-trade sorting run has unexpected trailing data.");
      }
      // Catches rows lost or gained between Add and the merge.
      if (written != Count)
        throw JQuantsProtocol.Error("Verification", "The selected-trade count changed during merge.");
    }
    finally { foreach (var reader in readers) reader.Dispose(); }
  }

  /// <summary>
  /// Field order must mirror the writes in Flush.
  /// </summary>
  private static Row Read(BinaryReader reader) => new(
    reader.ReadInt32(), reader.ReadInt64(), reader.ReadString(), reader.ReadDecimal(),
    reader.ReadDecimal());
  private sealed record Row(int Day, long Ticks, string Id, decimal Price, decimal Volume);
  /// <summary>
  /// Run file path, its row count and the lowercase hex SHA-256 taken when it was written.
  /// </summary>
  private sealed record Chunk(string Path, int Rows, string Sha256);
}

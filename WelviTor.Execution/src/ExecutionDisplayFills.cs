/*
 * For Lightspeed connections, merges each snapshot's fills into an archive file tied to one
 * account identity. Rows are deduplicated by FillId and the newest 10,000 by timestamp are kept.
 * The file is rewritten only when the merged list changes. The loaded archive is cached in a field
 * across calls. On a listed failure, the cache is cleared and only the snapshot's fills are
 * returned.
 */
using System.Text.Json;

namespace WelviTor.Execution;

/// <summary>
/// Persists provider fill rows so they survive process lifetime for display.
/// </summary>
internal sealed class ExecutionDisplayFills
{
    private readonly string path;
    /// <summary>
    /// A null value makes the next call reload the file.
    /// </summary>
    private Archive? archive;
    public ExecutionDisplayFills(string workspace) => path = Path.Combine(workspace, "execution", "display-fills-v1.json");

    public BrokerFill[] Observe(ExecutionConnection connection, BrokerSnapshot snapshot)
    {
        if (connection.Provider != BrokerProvider.Lightspeed) return snapshot.Fills;
        var identity = connection.Provider + "|" + connection.Environment + "|" + connection.AccountKey + "|" + connection.ClientKey;
        try
        {
            if (archive is null && File.Exists(path))
            {
                ExecutionProtocol.SafePath(path);
                if (new FileInfo(path).Length <= 8L * 1024 * 1024) archive = JsonSerializer.Deserialize<Archive>(File.ReadAllBytes(path), ExecutionProtocol.JsonOptions);
            }
            // Any invalid row, or an identity from another account, discards the whole archive.
            // The previous account's fills are overwritten at the next write.
            if (archive?.Identity != identity || archive.Fills is null || archive.Fills.Length > 10_000 || archive.Fills.Any(f => f is null || string.IsNullOrWhiteSpace(f.FillId) || string.IsNullOrWhiteSpace(f.Symbol) || f.Quantity <= 0m || f.Price <= 0m || f.TimestampUtc.Offset != TimeSpan.Zero)) archive = new(identity, []);
            // Rows sharing a FillId that are not equal under BrokerFill's Equals make Single throw
            // InvalidOperationException. That exception is caught below.
            var merged = archive.Fills.Concat(snapshot.Fills).GroupBy(f => f.FillId, StringComparer.Ordinal).Select(g => g.Distinct().Single()).OrderBy(f => f.TimestampUtc).TakeLast(10_000).ToArray();
            if (!merged.SequenceEqual(archive.Fills))
            {
                // The content is written to a temporary file and then moved over the target, so
                // the target file is only ever replaced by a completely written one. The cache is
                // updated only after the move succeeds.
                var replacement = new Archive(identity, merged); var temporary = path + ".tmp"; ExecutionProtocol.SafePath(path); ExecutionProtocol.SafePath(temporary); File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(replacement, ExecutionProtocol.JsonOptions)); File.Move(temporary, path, true); archive = replacement;
            }
            // A copy is returned, so callers cannot change the cached array.
            return [.. archive.Fills];
        }
        catch (Exception ex) when (ex is ExecutionException or IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException) { archive = null; return [.. snapshot.Fills]; }
    }
    private sealed record Archive(string Identity, BrokerFill[] Fills);
}

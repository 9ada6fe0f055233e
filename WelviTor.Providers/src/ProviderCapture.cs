/*
 * Provides the HTTP and file steps that the download services share. These are: sending a request
 * under a time limit and refusing non-200 answers, reading a body within a byte cap, staging files
 * in a unique directory, and building a ZIP with fixed entry order and timestamps. It also reads
 * entries back from an exported capture. Errors come from a caller-supplied factory that takes a
 * code and a message.
 */
using System.IO.Compression;
using System.Text.Json;

namespace WelviTor.Providers;

/// <summary>HTTP sending, bounded body reads and the deterministic capture ZIP shared by the download services.</summary>
internal static class ProviderCapture
{
    /// <summary>
    /// Sends one request and waits for its headers under the time limit; any status other than 200
    /// is refused. The body is read by the caller.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeProvider time, TimeSpan limit,
        Func<string, string, Exception> error, CancellationToken token)
    {
        // The limit runs on the given TimeProvider and lasts only until headers arrive, because
        // the method returns then.
        using var timeout = new CancellationTokenSource(limit, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        HttpResponseMessage response;
        // ResponseHeadersRead leaves the body unread, so callers can stream large archives.
        try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw error("Timeout", "The provider did not answer within the time limit."); }
        catch (HttpRequestException exception) { throw error("Http", "The provider could not be reached: " + exception.Message); }
        // Any other status, including other 2xx codes and redirects, is refused. The response is
        // disposed first because the caller never receives it.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            response.Dispose();
            throw error("Http", "The provider answered HTTP " + (int)response.StatusCode + ".");
        }
        return response;
    }

    /// <summary>Sends one page request and reads its whole body, both within the page time limit.</summary>
    internal static async Task<byte[]> FetchAsync(HttpClient client, HttpRequestMessage request, TimeProvider time, TimeSpan limit, long maximum,
        Func<string, string, Exception> error, CancellationToken token)
    {
        // This second limit covers the body read as well as the send.
        using var timeout = new CancellationTokenSource(limit, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        try
        {
            // SendAsync sees the linked token as its caller's token, so a timeout here reaches the
            // catch below as OperationCanceledException and gets the page message.
            using var response = await SendAsync(client, request, time, limit, error, linked.Token).ConfigureAwait(false);
            return await ReadAsync(response, maximum, error, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw error("Timeout", "The provider page did not complete within the time limit."); }
    }

    /// <summary>Reads a whole body, refusing more than maximum bytes whether or not a length was declared.</summary>
    internal static async Task<byte[]> ReadAsync(HttpResponseMessage response, long maximum, Func<string, string, Exception> error, CancellationToken token)
    {
        // A declared length over the cap is refused before reading. A missing length compares
        // false and falls through to the counting loop.
        if (response.Content.Headers.ContentLength > maximum) throw error("Limit", "A provider response exceeds its byte limit.");
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so a body of exactly maximum bytes passes. With
            // maximum 100 and 90 bytes buffered, a 10-byte chunk is accepted but an 11-byte chunk
            // is refused.
            if (buffer.Length + read > maximum) throw error("Limit", "A provider response exceeds its byte limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    internal static string NewStage(string root)
    {
        // Each call gets its own directory under root/staging, named by a fresh GUID, so
        // concurrent downloads never share files.
        var stage = Path.Combine(root, "staging", "download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        return stage;
    }

    internal static void Write(string stage, string entry, byte[] bytes)
    {
        var path = Path.Combine(stage, entry);
        // Creates parent folders so nested entries such as pages/0001.json can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    internal static byte[] Receipt<T>(T receipt, int maximum, Func<string, string, Exception> error)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(receipt, JQuantsProtocol.JsonOptions);
        return bytes.Length <= maximum ? bytes : throw error("Limit", "The capture receipt exceeds its byte limit.");
    }

    /// <summary>
    /// Packs the staged entries in the given order with the fixed 1980 timestamp, so equal captures give equal bytes.
    /// Already compressed archives are stored as they are.
    /// </summary>
    internal static string Zip(string stage, IEnumerable<string> entries, CancellationToken token)
    {
        // The ZIP is written inside the stage itself but is never one of its entries.
        var path = Path.Combine(stage, "capture.zip");
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (var name in entries)
            {
                // Cancellation is checked between entries, not during a copy.
                token.ThrowIfCancellationRequested();
                // Entries ending in .gz are stored without further compression.
                var entry = archive.CreateEntry(name, name.EndsWith(".gz", StringComparison.Ordinal) ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                entry.LastWriteTime = JQuantsProtocol.ZipTimestamp;
                using var target = entry.Open();
                using var source = File.OpenRead(Path.Combine(stage, name));
                source.CopyTo(target);
            }
        return path;
    }

    /// <summary>Exports a dataset's capture ZIP from the catalog (which checks its hash) and hands it to the reader.</summary>
    internal static async Task<T> ReadSourceAsync<T>(WelviTor.Data.DataCatalog catalog, string root, string id, Func<ZipArchive, T> read, CancellationToken token)
    {
        var stage = NewStage(root);
        try
        {
            var path = Path.Combine(stage, "capture.zip");
            await catalog.ExportSourceAsync(id, path, false, token).ConfigureAwait(false);
            // The archive is disposed before the finally block deletes the stage.
            using var archive = ZipFile.OpenRead(path);
            return read(archive);
        }
        finally { Delete(stage); }
    }

    internal static byte[] Entry(ZipArchive archive, string name, Func<string, string, Exception> error)
    {
        // Loads the whole entry into memory. A missing entry is a Verification error.
        using var stream = (archive.GetEntry(name) ?? throw error("Verification", "The capture is missing " + name + ".")).Open();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    internal static (string Sha256, long Bytes) Hash(ZipArchive archive, string name, Func<string, string, Exception> error)
    {
        using var stream = (archive.GetEntry(name) ?? throw error("Verification", "The capture is missing " + name + ".")).Open();
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var chunk = new byte[81920];
        long bytes = 0;
        int read;
        // Streams the entry, so large archives are hashed without being loaded.
        while ((read = stream.Read(chunk)) > 0) { hash.AppendData(chunk, 0, read); bytes += read; }
        return (Convert.ToHexStringLower(hash.GetHashAndReset()), bytes);
    }

    /// <summary>
    /// Deletes recursively. An absent directory is not an error.
    /// </summary>
    internal static void Delete(string stage) { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
}

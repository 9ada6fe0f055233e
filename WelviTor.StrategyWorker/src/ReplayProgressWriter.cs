/*
 * Publishes replay progress to a directory and checks replay input files before use. SetTotal,
 * OnWarmup, OnEvent and Complete turn replay callbacks into WorkerProgress records. OnWarmup and
 * OnEvent write at most once per 250 ms, and warmed carries the warm-up count into later event
 * positions. Each record goes to a uniquely named temp file and is then moved over progress.json.
 * VerifyInput hashes a file with SHA-256 and returns its line count, or null for gzip.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.StrategyWorker;

internal sealed class ReplayProgressWriter(string directory) : IReplaySink
{
    private readonly string directoryPath = directory;
    private long? total;
    private long warmed;
    private long last = Stopwatch.GetTimestamp();

    public void SetTotal(long? count)
    {
        total = count;
        Write(new WorkerProgress("Replaying events", 0, total, null));
    }

    public void OnEvent(MarketEvent observation, long ordinal)
    {
        if (Stopwatch.GetElapsedTime(last).TotalMilliseconds < 250)
            return;
        last = Stopwatch.GetTimestamp();
        // With warmed at 100 and ordinal 1, this reports 100.
        Write(new WorkerProgress("Replaying events", warmed + ordinal - 1, total, null));
    }

    public void OnWarmup(MarketEvent observation, long ordinal)
    {
        warmed = ordinal;
        if (Stopwatch.GetElapsedTime(last).TotalMilliseconds < 250)
            return;
        last = Stopwatch.GetTimestamp();
        Write(new WorkerProgress("Warming indicators", ordinal, total, null));
    }

    /// <summary>
    /// Done and total both become warmed + count, whatever SetTotal received.
    /// </summary>
    public void Complete(long count) =>
        Write(new WorkerProgress("Finalizing replay", warmed + count, warmed + count, null));

    public void Write(WorkerProgress value)
    {
        string temp = Path.Combine(directoryPath, "progress-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails on an existing name, so the GUID name keeps concurrent writers
            // apart.
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, value, Protocol.JsonOptions);
            }
            File.Move(temp, Path.Combine(directoryPath, "progress.json"), true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Progress is advisory; a failed write is ignored.
        }
        finally
        {
            // After a successful move the temp file is gone, and File.Delete ignores a missing
            // file, so this only removes leftovers from a failed write.
            try { File.Delete(temp); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public static long? VerifyInput(string path, string expected, Action<long, long>? progress = null)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan);
        byte[] buffer = new byte[65_536];
        long lines = 0, bytes = 0;
        byte? last = null;
        long progressed = Stopwatch.GetTimestamp();
        bool gzip = false;
        if (progress is not null) progress(0, input.Length);
        for (int count; (count = input.Read(buffer)) != 0;)
        {
            // Only the first read decides gzip, by its two leading bytes; a first read shorter
            // than two bytes counts as plain text.
            if (bytes == 0) gzip = count >= 2 && buffer[0] == 0x1f && buffer[1] == 0x8b;
            hash.AppendData(buffer, 0, count);
            if (!gzip) lines = checked(lines + buffer.AsSpan(0, count).Count((byte)'\n'));
            last = buffer[count - 1];
            bytes = checked(bytes + count);
            if (Stopwatch.GetElapsedTime(progressed).TotalMilliseconds >= 250)
            {
                progressed = Stopwatch.GetTimestamp();
                if (progress is not null) progress(bytes, input.Length);
            }
        }
        if (progress is not null) progress(bytes, input.Length);
        // The expected value must be lowercase hex to match.
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != expected)
            throw new InvalidDataException("Replay input SHA256 mismatch.");
        // A final line without a trailing newline still counts: "a\nb" has one '\n' and ends in
        // 'b', giving 2; an empty file gives 0.
        return gzip ? null : checked(lines + (last is null or (byte)'\n' ? 0 : 1));
    }
}

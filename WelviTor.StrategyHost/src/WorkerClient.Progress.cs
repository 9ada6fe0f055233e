using System.Text.Json;

namespace WelviTor.StrategyHost;

public sealed partial class WorkerClient
{
    private const int MaximumProgressBytes = 64 * 1024;

    /// <summary>
    /// Polls the worker's atomically replaced progress.json every 200 ms until the process task
    /// ends, reporting each changed value. Progress is advisory, so unreadable files are skipped
    /// and this never throws.
    /// </summary>
    private async Task WatchProgressAsync(string ownedDirectory, Task<ProcessOutcome> process,
        CancellationToken cancellationToken)
    {
        var path = Path.Combine(ownedDirectory, "progress.json");
        WorkerProgress? last = null;
        while (true)
        {
            var finished = await Task.WhenAny(process, Task.Delay(200, CancellationToken.None))
                .ConfigureAwait(false) == process;
            if (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (File.Exists(path) && new FileInfo(path).Length <= MaximumProgressBytes &&
                        JsonSerializer.Deserialize<WorkerProgress>(await File.ReadAllBytesAsync(path, CancellationToken.None)
                            .ConfigureAwait(false), Protocol.JsonOptions) is { } value && value != last)
                    {
                        last = value;
                        ReportProgress(value);
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                                                  or ArgumentException or NotSupportedException)
                {
                    // A file being replaced or half-visible is read again on the next poll.
                }
            }
            if (finished) return;
        }
    }

    /// <summary>Deletes a run directory, retrying briefly while another process still holds a file.</summary>
    private static async Task RemoveOwnedDirectoryAsync(string directory)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
                return;
            }
            catch (Exception error) when (attempt < 5 && error is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(100 * attempt).ConfigureAwait(false);
            }
        }
    }
}

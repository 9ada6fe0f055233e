using System.Diagnostics;
using System.Text;

namespace WelviTor.StrategyHost;

/// <summary>
/// Runs the compiler and worker processes: captures bounded output, and kills the whole process
/// tree on timeout or cancellation.
/// </summary>
public static class ProcessRunner
{
    private const int MaximumOutputCharacters = 65_536;
    /// <summary>How long exit and output end are awaited once the process is killed or has exited.</summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(10);

    public static ProcessStartInfo CreateStartInfo(string executable)
    {
        var start = new ProcessStartInfo(executable);
        Redirect(start);
        return start;
    }

    /// <summary>
    /// Timeout may be Timeout.InfiniteTimeSpan. A background run is started at below-normal
    /// priority. A start failure gives a null process id and a termination error.
    /// </summary>
    public static async Task<ProcessOutcome> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout,
        CancellationToken cancellationToken, bool background = false)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        Redirect(startInfo);
        using var process = new Process { StartInfo = startInfo };
        try
        {
            if (!process.Start()) throw new InvalidOperationException("No process was started.");
        }
        catch (Exception startError)
        {
            return new(null, null, true, false, false,
                $"Could not start '{Path.GetFileName(startInfo.FileName)}': {startError.Message}", "", "", false);
        }
        var id = process.Id;
        if (background)
        {
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception) { }
        }
        var output = new BoundedReader(process.StandardOutput);
        var error = new BoundedReader(process.StandardError);
        bool timedOut = false, cancelled = false;
        string? termination = null;
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            if (timeout != Timeout.InfiniteTimeSpan) limit.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                cancelled = cancellationToken.IsCancellationRequested;
                timedOut = !cancelled;
                try { process.Kill(entireProcessTree: true); }
                catch (Exception killError)
                {
                    // Killing a process that has just exited on its own is not a failure.
                    if (!process.HasExited) termination = "Could not terminate the process tree: " + killError.Message;
                }
            }
        }
        var exited = true;
        using (var settle = new CancellationTokenSource(SettleTime))
        {
            try { await process.WaitForExitAsync(settle.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { exited = process.HasExited; }
        }
        if (!exited) termination ??= "The process did not exit after it was terminated.";
        else
        {
            // A descendant that keeps the pipes open must not hold the supervisor; the output read
            // so far is kept.
            await Task.WhenAny(Task.WhenAll(output.Completion, error.Completion), Task.Delay(SettleTime))
                .ConfigureAwait(false);
        }
        return new(exited ? process.ExitCode : null, id, exited, timedOut, cancelled, termination,
            output.Text, error.Text, output.Truncated || error.Truncated);
    }

    private static void Redirect(ProcessStartInfo start)
    {
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.StandardOutputEncoding = start.StandardErrorEncoding = new UTF8Encoding(false);
    }

    /// <summary>Drains one pipe to its end and keeps only the first 65,536 characters.</summary>
    private sealed class BoundedReader
    {
        private readonly StringBuilder text = new();
        private bool truncated;

        public BoundedReader(StreamReader reader) => Completion = Task.Run(() => PumpAsync(reader));

        public Task Completion { get; }
        public string Text { get { lock (text) return text.ToString(); } }
        public bool Truncated { get { lock (text) return truncated; } }

        private async Task PumpAsync(StreamReader reader)
        {
            var buffer = new char[4096];
            try
            {
                int read;
                while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    lock (text)
                    {
                        var keep = Math.Min(read, MaximumOutputCharacters - text.Length);
                        text.Append(buffer, 0, keep);
                        truncated |= keep < read;
                    }
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // The pipe was closed when the process object was disposed.
            }
        }
    }
}

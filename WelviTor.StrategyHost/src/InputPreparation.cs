/*
 * Runs an async callback once for each index from 0 to count minus 1, in parallel, and reports
 * progress as (completed, count), starting at (0, count). A static semaphore sized like the
 * per-call limit also caps callbacks running at once across all concurrent calls.
 */
namespace WelviTor.StrategyHost;

public static class InputPreparation
{
    public static int MaximumConcurrency { get; } = Math.Clamp(Environment.ProcessorCount, min: 1, max: 16);
    private static readonly SemaphoreSlim Slots = new(MaximumConcurrency, MaximumConcurrency);

    public static async Task ForEachAsync(int count, Func<int, CancellationToken, Task> prepare, CancellationToken cancellationToken = default, Action<int, int>? progress = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentNullException.ThrowIfNull(prepare);
        var reportLock = new object();
        var completed = 0;
        progress?.Invoke(0, count);
        await Parallel.ForEachAsync(Enumerable.Range(0, count), new ParallelOptions { MaxDegreeOfParallelism = MaximumConcurrency, CancellationToken = cancellationToken }, async (index, stop) =>
        {
            await Slots.WaitAsync(stop).ConfigureAwait(false);
            try { await prepare(index, stop).ConfigureAwait(false); }
            finally { Slots.Release(); }
            // The lock serializes the counter and progress calls, so counts rise by exactly one. A
            // callback that throws is never reported.
            lock (reportLock) progress?.Invoke(++completed, count);
        }).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
    }
}

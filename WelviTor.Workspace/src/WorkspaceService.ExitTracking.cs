/*
 * Wraps a research executor so the workspace can tell whether every worker process it launched was
 * seen to exit, and turns outcomes with unusable timing or status evidence into failed ones.
 * Inspect and run calls share one counting path that tracks calls in flight and calls whose exit
 * was not confirmed.
 */
using WelviTor.Research;
using WelviTor.StrategyHost;

namespace WelviTor.Workspace;

public enum WorkflowOperation { Backtest, Optimize, Research }

public sealed partial class WorkspaceService
{
    private sealed class ExitTrackingExecutor(IResearchExecutor inner) : IResearchExecutor
    {
        /// <summary>
        /// Counts calls that have started but not yet finished.
        /// </summary>
        private int outstanding;
        /// <summary>
        /// This is only ever incremented, so one unconfirmed exit keeps AllExited false for the
        /// rest of this wrapper's life.
        /// </summary>
        private int unconfirmed;
        public bool AllExited => Volatile.Read(ref outstanding) == 0 && Volatile.Read(ref unconfirmed) == 0;
        public Task<WorkerOutcome> InspectAsync(CompiledStrategy artifact, string strategyType, IReadOnlyDictionary<string,string> parameters, TimeSpan timeout, CancellationToken cancellationToken)
            => Observe(() => inner.InspectAsync(artifact, strategyType, parameters, timeout, cancellationToken));
        public Task<WorkerOutcome> RunAsync(CompiledStrategy artifact, ReplayJob job, TimeSpan timeout, CancellationToken cancellationToken)
            => Observe(() => inner.RunAsync(artifact, job, timeout, cancellationToken));
        /// <summary>
        /// The call is counted before the inner call starts. The finally block runs on success,
        /// exception or cancellation, so a throwing call or a null outcome is counted as
        /// unconfirmed before the in-flight count drops.
        /// </summary>
        private async Task<WorkerOutcome> Observe(Func<Task<WorkerOutcome>> start)
        {
            Interlocked.Increment(ref outstanding);
            var exited = false;
            try
            {
                var outcome = await start().ConfigureAwait(false);
                exited = outcome is not null && outcome.ProcessExited;
                return outcome is null ? null! : Normalize(outcome);
            }
            finally
            {
                // Incrementing unconfirmed before decrementing outstanding means a reader never
                // sees both counts at zero in between.
                if (!exited) Interlocked.Increment(ref unconfirmed);
                Interlocked.Decrement(ref outstanding);
            }
        }
        /// <summary>
        /// An outcome that passes the checks is returned unchanged. Otherwise the outcome and its
        /// response are marked failed and invalid timings are clamped, so a reported elapsed time
        /// of -5 becomes 0.0.
        /// </summary>
        private static WorkerOutcome Normalize(WorkerOutcome outcome)
        {
            string? fault = null;
            if (!double.IsFinite(outcome.ElapsedMilliseconds) || outcome.ElapsedMilliseconds < 0 || outcome.Response is { } timed && (!double.IsFinite(timed.ReplayMilliseconds) || timed.ReplayMilliseconds < 0)) fault = "The executor supplied invalid nonfinite or negative elapsed/replay timing evidence.";
            if (string.IsNullOrWhiteSpace(outcome.Status) || outcome.Status is "completed" or "completed_with_failures") fault = (fault is null ? "" : fault + " ") + "The executor supplied an invalid worker status.";
            if (fault is null) return outcome;
            // Fault texts are joined with a space, and the worker's own error text is kept after
            // them.
            var message = Bound(fault + (outcome.Response?.Error is { } responseError ? " " + responseError : ""));
            var response = outcome.Response is null ? new WorkerResponse(1,"failed","workspace_executor",message,[],new Dictionary<string,string>(StringComparer.Ordinal),null,null,null,null,0.0) : outcome.Response with { Status = "failed", Error = message, ReplayMilliseconds = double.IsFinite(outcome.Response.ReplayMilliseconds) && outcome.Response.ReplayMilliseconds >= 0 ? outcome.Response.ReplayMilliseconds : 0.0 };
            return outcome with { Status = "failed", Response = response, ElapsedMilliseconds = double.IsFinite(outcome.ElapsedMilliseconds) && outcome.ElapsedMilliseconds >= 0 ? outcome.ElapsedMilliseconds : 0.0 };
        }
    }
}

/*
 * Runs a batch of search candidates through an executor in waves no larger than the concurrency
 * limit, and returns the trial records together with a flag saying whether a failure stopped the
 * search. Each trial gets its own copied configuration and replay job. Exceptions become synthetic
 * failed or cancelled outcomes. A shared linked cancellation source lets one failing trial keep
 * later candidates from starting, and those candidates are reported as not started. Progress
 * snapshots format the parameters for display, and the diagnostics pick the most informative
 * failure for a short message.
 */
namespace WelviTor.Research;

using WelviTor.StrategyHost;

internal sealed record EvaluationBatchResult(TrialRecord[] Trials, bool FailedFast);

internal static class ResearchEvaluation
{
    /// Evaluates a candidate batch while honoring the configured concurrency limit.
    internal static async Task<EvaluationBatchResult> EvaluateAsync(
        IResearchExecutor executor, SearchRequest request,
        IReadOnlyList<Candidate> candidates, CancellationToken cancellationToken = default,
        Action<SearchTrialProgress>? progress = null)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var trials = new List<TrialRecord>(candidates.Count);
        int failedFast = 0;
        foreach (var candidate in candidates) Notify(candidate, "queued");
        // Waves are fixed slices of the list. With 10 candidates and a limit of 4, the slices are
        // 0–3, 4–7 and 8–9. Cancellation is checked only before a wave starts and before each
        // candidate is started.
        for (int offset = 0; offset < candidates.Count && !linked.IsCancellationRequested;
            offset += request.Options.MaximumConcurrency)
        {
            var tasks = new List<Task<TrialRecord>>(request.Options.MaximumConcurrency);
            int end = Math.Min(candidates.Count, offset + request.Options.MaximumConcurrency);
            for (int i = offset; i < end && !linked.IsCancellationRequested; i++)
                tasks.Add(EvaluateOneAsync(candidates[i]));
            // The next wave waits for every task in this one, so a slow trial holds back the rest.
            var completed = await Task.WhenAll(tasks).ConfigureAwait(false);
            trials.AddRange(completed);
        }
        // Candidates that cancellation kept from starting have no record, and they are found here
        // by their ordinal.
        var attempted = trials.Select(t => t.Candidate.Ordinal).ToHashSet();
        foreach (var candidate in candidates.Where(candidate => !attempted.Contains(candidate.Ordinal)))
            Notify(candidate, "not started");
        // The returned trials are sorted by ordinal, whatever order the waves finished in.
        return new(trials.OrderBy(trial => trial.Candidate.Ordinal).ToArray(),
            Volatile.Read(ref failedFast) == 1);

        void Notify(Candidate c, string state, TrialRecord? t = null)
        {
            if (progress is null) return;
            // Exceptions thrown by the progress callback are swallowed, so a display fault cannot
            // change the results.
            try { progress(SearchTrialProgress.Create(c, state, t)); }
            catch (Exception) { }
        }

        async Task<TrialRecord> EvaluateOneAsync(Candidate candidate)
        {
            Notify(candidate, "running");
            TrialRecord result;
            try
            {
                // The `with` expressions make new record instances for the configuration, each
                // instrument and each stream. Concurrent trials therefore do not share those
                // top-level objects.
                var config = request.Configuration with
                {
                    Instruments = request.Configuration.Instruments.Select(
                        instrument => instrument with { }).ToArray()
                };
                var replayJob = new ReplayJob(request.StrategyType, new Dictionary<string, string>(
                        candidate.Parameters, StringComparer.Ordinal), config,
                    request.Streams.Select(stream => stream with { }).ToArray());
                // A null outcome is turned into an exception so that it takes the same failure
                // path as a thrown error.
                var outcome = await executor.RunAsync(
                    request.Artifact, replayJob,
                    TimeSpan.FromMilliseconds(request.Options.TrialTimeoutMilliseconds),
                    linked.Token).ConfigureAwait(false) ??
                    throw new InvalidDataException("The executor returned no outcome.");
                result = ResearchProtocol.Trial(candidate, outcome, request.Configuration);
            }
            catch (Exception exception)
            {
                // A cancellation counts as "cancelled" only when the linked source was actually
                // cancelled. Any other OperationCanceledException is recorded as "failed".
                string status = exception is OperationCanceledException &&
                    linked.IsCancellationRequested ? "cancelled" : "failed";
                string message = exception.GetType().Name + ": " + exception.Message;
                // The message is cut to 8192 characters before it is stored in the synthetic
                // response.
                if (message.Length > 8192) message = message[..8192];
                var response = new WorkerResponse(1, status, "research-executor", message,
                    Array.Empty<WelviTor.Strategies.StrategyParameter>(),
                    new Dictionary<string, string>(StringComparer.Ordinal), null, null, null, null, 0d);
                var outcome = new WorkerOutcome(status, response, "", "", false, 0, null, false);
                result = ResearchProtocol.Trial(candidate, outcome, request.Configuration);
            }
            // Fail-fast applies when ContinueOnFailure is false. A trial that is not a deliberate
            // skip, and that did not succeed or has no score, sets the flag and cancels the linked
            // token. That stops new starts and signals the trials still running.
            if (!request.Options.ContinueOnFailure && !CandidateSkips.IsSkipped(result) &&
                (result.Status != "succeeded" || result.Score is null))
            {
                // Concurrent trials may all write this flag, so the write is interlocked and the
                // final read is volatile.
                Interlocked.Exchange(ref failedFast, 1);
                try { linked.Cancel(); } catch (AggregateException) { }
            }
            Notify(candidate, result.Status, result);
            return result;
        }
    }
}

/// One immutable display snapshot.
public sealed record SearchTrialProgress(
    int Ordinal, string CandidateId, string Status, string Parameters,
    decimal? Score = null, long? Fills = null, double? WorkerMilliseconds = null, string? Error = null)
{
    /// <summary>
    /// Parameters are sorted by ordinal key and joined as "key=value, …". For example, {b=2, a=1}
    /// becomes "a=1, b=2". The text is cut at 8192 characters and an ellipsis is added; the error
    /// is capped the same way.
    /// </summary>
    internal static SearchTrialProgress Create(Candidate candidate, string status, TrialRecord? trial = null)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var pair in candidate.Parameters.OrderBy(
            x => x.Key, StringComparer.Ordinal))
        {
            if (builder.Length > 0) builder.Append(", ");
            builder.Append(pair.Key).Append('=').Append(pair.Value);
            if (builder.Length > 8_192)
            {
                builder.Length = 8_192; builder.Append("…"); break;
            }
        }
        string? error = trial?.Outcome.Response?.Error;
        return new(candidate.Ordinal, candidate.CandidateId, status, builder.ToString(),
            trial?.Score, trial?.Outcome.Response?.Result?.Fills, trial?.Outcome.ElapsedMilliseconds,
            error?.Length > 8_192 ? error[..8_192] : error);
    }
}

/// Concise UI diagnostics for the first failed candidate; the full Trial remains recorded.
public static class TrialDiagnostics
{
    /// <summary>
    /// Candidates are the non-skipped trials that failed or have no score. Those with an error
    /// message rank first, then those without one, then cancelled trials, and ties go to the lowest
    /// ordinal. So a failed ordinal 5 with an error beats a cancelled ordinal 1. The result is an
    /// empty string when there are none.
    /// </summary>
    public static string Failure(IEnumerable<TrialRecord> trials)
    {
        var failure = trials
            .Where(t => !CandidateSkips.IsSkipped(t) &&
                (t.Status != "succeeded" || t.Score is null))
            .ToArray()
            .OrderBy(t => t.Status == "cancelled" ? 2 : String.IsNullOrWhiteSpace(t.Outcome.Response?.Error) ? 1 : 0)
            .ThenBy(t => t.Candidate.Ordinal).FirstOrDefault();
        if (failure is null) return "";
        // At most 32 parameters are shown, with keys cut to 80 characters and values to 128. The
        // whole message is then capped at 4096.
        var parameters = failure.Candidate.Parameters.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Take(32).Select(p => Short(p.Key, 80) + "=" + Short(p.Value, 128));
        string? stage = failure.Outcome.Response?.Stage;
        string? error = failure.Outcome.Response?.Error;
        // When there is no error text, a fallback message is used. It depends on whether the trial
        // succeeded without a score or ended in another status.
        if (String.IsNullOrWhiteSpace(error))
            error = failure.Status == "succeeded"
                ? "The replay produced no eligible score." : "Worker status: " + failure.Status + ". No worker diagnostic was returned.";
        return Short($"Candidate {failure.Candidate.CandidateId} ({String.Join(", ", parameters)})" +
            (String.IsNullOrWhiteSpace(stage) ? "" : " · " + stage) + ": " + error, 4096);
    }

    public static string Stopped(IEnumerable<TrialRecord> trials) =>
        "Search stopped after a failed candidate (ContinueOnFailure is false).\n" + Failure(trials);
    private static string Short(string value, int length) =>
        value.Length <= length ? value : value[..length] + "…";
}

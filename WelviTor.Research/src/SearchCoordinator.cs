/*
 * Runs a parameter search for a strategy. RunAsync copies the input streams into an owned snapshot
 * under the work root, asks the executor to inspect the strategy for its parameter schema, builds
 * a ParameterSpace and hands it to SearchAsync; RunPreparedAsync starts from a space and inputs
 * the caller already prepared. SearchAsync either evaluates grid ordinals in order or breeds
 * populations with a seeded generator, storing trials by candidate ordinal so that no candidate
 * runs twice. It then ranks the trials and derives a status and error text. Cancellation and the
 * overall deadline produce a stopped result instead of an exception.
 */
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Research;

/// <summary>
/// Runs a Grid or Genetic parameter search through the research executor and ranks the trials by
/// exact terminal net profit.
/// </summary>
public sealed class SearchCoordinator
{
    private readonly IResearchExecutor executor;
    private readonly string workRoot;
    private readonly PreparedDataCache? inputCache;

    public SearchCoordinator(IResearchExecutor executor, string workRoot, PreparedDataCache? inputCache = null)
    {
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        if (!Path.IsPathFullyQualified(workRoot))
            throw new ArgumentException("A fully qualified work root is required.", nameof(workRoot));
        this.executor = executor;
        this.workRoot = Path.GetFullPath(workRoot);
        this.inputCache = inputCache;
    }

    /// <summary>Queued, running and terminal states of every evaluated candidate.</summary>
    public event Action<SearchTrialProgress>? TrialProgress;

    /// <summary>
    /// Copies and hashes the inputs, reads the parameter schema through inspection, then searches.
    /// Owned inputs are kept when a worker exit was not confirmed.
    /// </summary>
    public async Task<SearchResult> RunAsync(SearchRequest request, CancellationToken cancellationToken = default)
    {
        SearchRequest input;
        // A request that fails validation yields a validation_error result instead of an
        // exception.
        try { input = ResearchProtocol.Snapshot(request); }
        catch (Exception error) { return Failed("validation_error", error); }
        // The overall deadline covers copying the inputs, inspection and the whole search, on the
        // wall clock.
        using var deadline = new CancellationTokenSource(input.Options.OverallTimeoutMilliseconds);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        DatasetSnapshot? snapshot = null;
        var exited = true;
        SearchResult result;
        try
        {
            executor.ValidateInputs(input.Artifact, input.StrategyType, input.Configuration);
            snapshot = await DatasetSnapshot.CreateAsync(input.Streams, workRoot, linked.Token, null, inputCache).ConfigureAwait(false);
            input = input with { Streams = snapshot.Streams };
            // From here a worker may use the owned inputs, so they count as retained until an exit
            // is confirmed.
            exited = false;
            var inspected = await executor.InspectAsync(input.Artifact, input.StrategyType,
                new Dictionary<string, string>(input.FixedParameters, StringComparer.Ordinal),
                TimeSpan.FromMilliseconds(input.Options.TrialTimeoutMilliseconds), linked.Token).ConfigureAwait(false);
            // A missing inspection result counts as not exited.
            exited = inspected?.ProcessExited == true;
            // Checked after recording the exit, so a cancelled inspection still reports whether
            // its worker ended.
            linked.Token.ThrowIfCancellationRequested();
            // Both the worker status and its response must be succeeded and carry a schema. The
            // error text uses the response error, or else standard error.
            if (inspected is not { Status: "succeeded", Response: { Status: "succeeded", ParameterSchema: { } schema } })
                throw new InvalidOperationException("Strategy inspection did not complete successfully. "
                    + (inspected?.Response?.Error ?? inspected?.StandardError));
            var space = new ParameterSpace(schema, input.FixedParameters, input.Domains);
            // The caller's token is passed separately so that a stop can be reported as cancelled
            // instead of timed out.
            result = await SearchAsync(input, space, cancellationToken, linked.Token).ConfigureAwait(false);
            // All is true over no trials, so a search that ran no trials keeps the inspection's
            // answer.
            exited &= result.Trials.All(trial => trial.Outcome.ProcessExited);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // exited keeps its last value here, so a cancellation during inspection leaves the
            // inputs retained.
            result = Stopped(cancellationToken.IsCancellationRequested, [], [], false);
        }
        catch (Exception error)
        {
            result = Failed(error is StrategyParameterValidationException ? "validation_error" : "failed", error);
        }
        // With no snapshot there is nothing to clean up.
        if (snapshot is null) return result;
        string? retained = "Owned search inputs were retained because worker root exit was not confirmed.";
        if (exited)
        {
            try { snapshot.Dispose(); retained = null; }
            catch (Exception error) { retained = "Could not remove owned search inputs: " + Describe(error); }
        }
        // Retained or undeletable inputs turn the result into failed, and the reason is appended
        // to any existing error.
        return retained is null ? result : result with
        {
            Status = "failed",
            Error = ResearchProtocol.BoundError((result.Error is null ? "" : result.Error + " ") + retained)
        };
    }

    /// <summary>Searches inputs that are already owned and sliced, over a space built from the inspected schema.</summary>
    public async Task<SearchResult> RunPreparedAsync(SearchRequest request, ParameterSpace space, CancellationToken cancellationToken = default)
    {
        SearchRequest input;
        try
        {
            ArgumentNullException.ThrowIfNull(space);
            input = ResearchProtocol.Snapshot(request);
        }
        catch (Exception error) { return Failed("validation_error", error); }
        using var deadline = new CancellationTokenSource(input.Options.OverallTimeoutMilliseconds);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        // Unlike RunAsync, every exception here, cancellation included, becomes a failed result.
        // Nothing is disposed, since these inputs are not owned.
        try { return await SearchAsync(input, space, cancellationToken, linked.Token).ConfigureAwait(false); }
        catch (Exception error) { return Failed("failed", error); }
    }

    private async Task<SearchResult> SearchAsync(SearchRequest request, ParameterSpace space, CancellationToken caller, CancellationToken token)
    {
        string identity = ResearchProtocol.SearchIdentity(request, space);
        var options = request.Options;
        var trials = new Dictionary<int, TrialRecord>();
        var generations = new List<GenerationRecord>();
        bool exhausted = false, failedFast = false;
        if (options.Method == SearchMethod.Grid)
        {
            // Every candidate of the space runs in ordinal order, up to the evaluation budget.
            int count = Math.Min(space.Count, options.MaximumEvaluations);
            // Example: a space of 12 with a budget of 10 runs ordinals 0 to 9 and marks the search
            // exhausted.
            exhausted = space.Count > count;
            failedFast = await EvaluateAsync([.. Enumerable.Range(0, count).Select(space.At)]).ConfigureAwait(false);
        }
        else
        {
            var random = new SplitMix64(options.Seed);
            int[] radices = space.Radices;
            // Each gene is a draw in [0, radix) for its parameter.
            var population = Enumerable.Range(0, options.PopulationSize)
                .Select(_ => radices.Select(random.Next).ToArray()).ToList();
            for (int generation = 0; ; generation++)
            {
                // A genotype that occurs twice, or was evaluated in an earlier generation, is run once.
                var members = population.Select(space.RegisterGenes).DistinctBy(candidate => candidate.Ordinal).ToList();
                var fresh = members.Where(candidate => !trials.ContainsKey(candidate.Ordinal)).ToList();
                int room = options.MaximumEvaluations - trials.Count;
                // Over-budget fresh candidates are removed from members too, so the generation
                // lists only evaluated candidates. With a budget of 20, 18 trials done and 5
                // fresh, 2 run, 3 are dropped and the search is exhausted.
                if (fresh.Count > room)
                {
                    exhausted = true;
                    var dropped = fresh.Skip(room).Select(candidate => candidate.Ordinal).ToHashSet();
                    members.RemoveAll(candidate => dropped.Contains(candidate.Ordinal));
                    fresh = fresh.Take(room).ToList();
                }
                failedFast = await EvaluateAsync(fresh).ConfigureAwait(false);
                // The generation that stops the loop is not recorded.
                if (failedFast || token.IsCancellationRequested) break;
                // Failed and skipped members are not parents; the best member survives unchanged.
                var parents = ResearchProtocol.Rank(members.Select(candidate => trials[candidate.Ordinal]));
                generations.Add(new GenerationRecord(generation, [.. members.Select(candidate => candidate.CandidateId)],
                    parents.FirstOrDefault()?.Candidate.CandidateId ?? ""));
                // An exhausted budget ends the search after this generation, even if generations
                // remain.
                if (generation + 1 >= options.Generations || exhausted) break;
                var genes = parents.Select(parent => space.Decode(parent.Candidate.Ordinal)).ToArray();
                // The best parent's genes start the next population. With no parents, the next
                // population starts empty.
                population = genes.Take(1).ToList();
                while (population.Count < options.PopulationSize)
                {
                    // With no eligible parents, the rest of the population is drawn at random.
                    if (genes.Length == 0) { population.Add([.. radices.Select(random.Next)]); continue; }
                    // Binary tournaments: parents are ranked best first, so the lower index wins.
                    int[] first = genes[Math.Min(random.Next(genes.Length), random.Next(genes.Length))];
                    int[] second = genes[Math.Min(random.Next(genes.Length), random.Next(genes.Length))];
                    // For each gene, a draw below MutationPercent replaces it with a random value;
                    // otherwise a coin flip takes it from the first or second parent. The draws
                    // happen in a fixed order, so one seed reproduces the search.
                    population.Add([.. radices.Select((radix, index) => random.Next(100) < options.MutationPercent
                        ? random.Next(radix) : random.Next(2) == 0 ? first[index] : second[index])]);
                }
            }
        }

        TrialRecord[] all = [.. trials.Values.OrderBy(trial => trial.Candidate.Ordinal)];
        // The deadline and the caller's cancellation both stop here. The identity and schema are
        // attached because they are known at this point.
        if (token.IsCancellationRequested) return Stopped(caller.IsCancellationRequested, all, [.. generations], exhausted) with { SearchSha256 = identity, Schema = space.Schema };
        var ranked = ResearchProtocol.Rank(all);
        // The status is failed when fail-fast triggered or no trial ranked. It is
        // completed_with_failures when any non-skipped trial failed or lacked a score.
        string status = failedFast || ranked.Length == 0 ? "failed"
            : all.Any(trial => !CandidateSkips.IsSkipped(trial) && (trial.Status != "succeeded" || trial.Score is null))
                ? "completed_with_failures" : "completed";
        // The error joins the no-score note, the skip summary and the failure diagnostics,
        // dropping empty parts. When nothing ranked and every candidate was skipped, only the skip
        // summary is given.
        string error = failedFast ? TrialDiagnostics.Stopped(all)
            : ranked.Length == 0 && CandidateSkips.AllSkipped(all) ? CandidateSkips.Summary(all)
            : string.Join("\n", new[] { ranked.Length == 0 ? "No candidate produced an eligible score." : "",
                CandidateSkips.Summary(all), TrialDiagnostics.Failure(all) }.Where(text => text.Length > 0));
        return new SearchResult(status, identity, space.Schema, all, [.. generations], ranked.FirstOrDefault(), exhausted,
            error.Length == 0 ? null : ResearchProtocol.BoundError(error));

        async Task<bool> EvaluateAsync(List<Candidate> candidates)
        {
            // An empty batch makes no executor call.
            if (candidates.Count == 0) return false;
            var batch = await ResearchEvaluation.EvaluateAsync(executor, request, candidates, token,
                value => TrialProgress?.Invoke(value)).ConfigureAwait(false);
            // Trials are keyed by ordinal, so each candidate has a single record.
            foreach (var trial in batch.Trials) trials[trial.Candidate.Ordinal] = trial;
            return batch.FailedFast;
        }
    }

    /// <summary>
    /// Reports the best trial so far. The status is cancelled if the caller asked, otherwise
    /// timed_out.
    /// </summary>
    private static SearchResult Stopped(bool cancelled, TrialRecord[] trials, GenerationRecord[] generations, bool exhausted) =>
        new(cancelled ? "cancelled" : "timed_out", null!, [], trials, generations, ResearchProtocol.Rank(trials).FirstOrDefault(),
            exhausted, cancelled ? "Search was cancelled." : "Search overall deadline elapsed.");

    private static SearchResult Failed(string status, Exception error) =>
        new(status, null!, [], [], [], null, false, Describe(error));

    private static string Describe(Exception error) =>
        ResearchProtocol.BoundError(error.GetType().Name + ": " + error.Message)!;

    /// <summary>The seeded SplitMix64 sequence, so one seed always gives the same search.</summary>
    private sealed class SplitMix64(ulong seed)
    {
        private ulong state = seed;

        public int Next(int bound)
        {
            // Each call advances the state by a fixed increment and mixes it, so the same seed and
            // call order give the same values.
            ulong value = state += 0x9E3779B97F4A7C15UL;
            value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
            // The result lies in [0, bound), so bound must be positive.
            return (int)((value ^ (value >> 31)) % (ulong)bound);
        }
    }
}

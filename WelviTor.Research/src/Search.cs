/*
 * Builds a finite parameter search space from a strategy's declared schema and value domains, then
 * runs walk-forward research over it. For each fold, a training slice is searched, a shortlist is
 * replayed on validation, and the single winner is replayed out of sample, with the out-of-sample
 * scores summed exactly. ParameterSpace maps between integer ordinals, gene vectors (one value
 * index per domain) and concrete parameter dictionaries. ResearchCoordinator validates the
 * request, snapshots the dataset, inspects the strategy for its schema, builds the space, and
 * records every stage of each fold into a FoldResult. Snapshot inputs are disposed only when every
 * worker process reported exit; otherwise they are kept and the run fails.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using WelviTor.Strategies;

namespace WelviTor.Research;

public sealed class ParameterSpace
{
    /// <summary>
    /// Starts as snapshots of the caller's declarations and is then replaced by the validator's
    /// schema after the fixed parameters are configured.
    /// </summary>
    private readonly StrategyParameter[] schema;
    /// <summary>
    /// The effective parameters after the fixed values pass the schema validator; each candidate
    /// starts from a copy and overrides only its domain names.
    /// </summary>
    private readonly Dictionary<string, string> baseParameters;
    private readonly ParameterDomain[] domains;
    /// <summary>
    /// Number of canonical values per domain, in domain order; these are the digits of the
    /// mixed-radix ordinal, with the last domain least significant.
    /// </summary>
    private readonly int[] radices;
    /// <summary>
    /// Product of all radices, held as BigInteger so it cannot overflow; radices [3,4,5] give 60,
    /// and no domains give 1.
    /// </summary>
    public BigInteger CombinationCount { get; }
    public bool UsesGeneVectors => CombinationCount > ResearchProtocol.MaximumCombinations;
    /// <summary>
    /// Gene vectors in the order they were first registered; a vector's list index is its ordinal
    /// when gene-vector mode is active.
    /// </summary>
    private readonly List<int[]> sampledGenes = [];
    /// <summary>
    /// Maps the comma-joined genes, such as "1,0,3", to the ordinal in sampledGenes so a repeated
    /// vector reuses its ordinal.
    /// </summary>
    private readonly Dictionary<string, int> sampledOrdinals = new(StringComparer.Ordinal);

    public ParameterSpace(
        StrategyParameter[] schema,
        IReadOnlyDictionary<string, string> fixedParameters,
        ParameterDomain[] domains)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(fixedParameters);
        ArgumentNullException.ThrowIfNull(domains);
        if (schema.Length > 128)
        {
            throw new StrategyParameterValidationException("At most 128 parameters may be declared.");
        }

        // Each declaration is snapshotted so later changes to the caller's objects do not reach
        // this space; a null entry throws.
        this.schema = schema.Select(value => (value ?? throw new StrategyParameterValidationException("A parameter declaration cannot be null.")).Snapshot()).ToArray();
        var referenceConfiguration = ResearchProtocol.CopyParameters(fixedParameters);
        var referenceValidator = new SchemaValidator(this.schema);
        // Running the fixed parameters through a detached validator yields the schema and
        // effective parameters that every candidate is built on.
        referenceValidator.ConfigureParameters(referenceConfiguration);
        this.schema = referenceValidator.ParameterSchema.Select(value => value.Snapshot()).ToArray();
        baseParameters = new Dictionary<string, string>(referenceValidator.EffectiveParameters, StringComparer.Ordinal);
        // The count reported by CopyDomains becomes Count, the exclusive upper bound that Decode
        // enforces on ordinals in finite mode.
        this.domains = ResearchProtocol.CopyDomains(domains, referenceConfiguration, out var count);
        var schemaByName = this.schema.ToDictionary(value => value.Name, StringComparer.Ordinal);
        for (var domainIndex = 0; domainIndex < this.domains.Length; domainIndex++)
        {
            var domain = this.domains[domainIndex];
            // Every domain must name a declared parameter, otherwise construction throws.
            if (!schemaByName.TryGetValue(domain.Name, out var declaration))
            {
                throw new StrategyParameterValidationException("Unknown parameter domain '" + domain.Name + "'.");
            }

            var canonical = new string[domain.Values.Length];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var valueIndex = 0; valueIndex < canonical.Length; valueIndex++)
            {
                var value = domain.Values[valueIndex];
                // Each value is validated alone against a single-declaration validator, so the
                // stored value is its normalized form. Two inputs that normalize to the same
                // string are rejected as duplicates, which keeps every ordinal mapped to a
                // distinct configuration.
                var validator = new SchemaValidator([declaration]);
                validator.ConfigureParameters(new Dictionary<string, string>(StringComparer.Ordinal) { [domain.Name] = value });
                var normalized = validator.EffectiveParameters[domain.Name];
                if (!seen.Add(normalized))
                {
                    throw new StrategyParameterValidationException($"Domain '{domain.Name}' contains duplicate canonical value '{normalized}'.");
                }
                canonical[valueIndex] = normalized;
            }

            this.domains[domainIndex] = domain with { Values = canonical };
        }

        radices = this.domains.Select(value => value.Values.Length).ToArray();
        CombinationCount = radices.Aggregate(BigInteger.One, (n, radix) => n * radix);
        Count = count;
        // Seeds the registry with the all-zero vector, so ordinal 0 always means the first
        // canonical value of every domain.
        if (UsesGeneVectors)
        {
            RegisterGenes(new int[Dimensions]);
        }
    }

    public int Count { get; }

    /// <summary>
    /// In finite mode this validates through Encode and returns At(ordinal); in gene-vector mode it
    /// checks length and ranges itself and stores a clone, so later changes to the caller's array
    /// cannot alter a registered genotype.
    /// </summary>
    internal Candidate RegisterGenes(int[] genes)
    {
        if (!UsesGeneVectors)
        {
            return At(Encode(genes));
        }

        if (genes.Length != Dimensions || genes.Where((v, i) => v < 0 || v >= radices[i]).Any())
        {
            throw new ArgumentException("Invalid candidate genes.");
        }

        var key = string.Join(",", genes);
        if (!sampledOrdinals.TryGetValue(key, out var ordinal))
        {
            ordinal = sampledGenes.Count;
            sampledOrdinals.Add(key, ordinal);
            sampledGenes.Add((int[])genes.Clone());
        }

        // The same genes always resolve to the same ordinal, whether this call added them or found
        // them.
        return At(ordinal);
    }

    public int Dimensions => domains.Length;

    /// <summary>
    /// Returned as copies so callers cannot change the radices this space decodes with.
    /// </summary>
    public int[] Radices => (int[])radices.Clone();

    /// <summary>
    /// Each domain is copied with a cloned Values array, keeping the canonical values private.
    /// </summary>
    public ParameterDomain[] Domains =>
        domains.Select(value => value with { Values = (string[])value.Values.Clone() }).ToArray();

    public Dictionary<string, string> BaseParameters =>
        new(baseParameters, StringComparer.Ordinal);

    public StrategyParameter[] Schema => schema.Select(value => value.Snapshot()).ToArray();

    /// <summary>
    /// Copies the base parameters, then overwrites each domain's parameter with the value its gene
    /// selects. The id pads the ordinal to six digits, so ordinal 42 gives "c000042"; ordinals past
    /// 999999 simply get longer.
    /// </summary>
    public Candidate At(int ordinal)
    {
        var genes = Decode(ordinal);
        var parameters = new Dictionary<string, string>(baseParameters, StringComparer.Ordinal);
        for (var index = 0; index < genes.Length; index++)
        {
            parameters[domains[index].Name] = domains[index].Values[genes[index]];
        }

        return new Candidate(ordinal, "c" + ordinal.ToString("D6", CultureInfo.InvariantCulture), parameters);
    }

    /// <summary>
    /// In gene-vector mode the ordinal must already be registered. Otherwise this is mixed-radix
    /// decoding from the last domain: radices [3,4,5] and ordinal 37 give 37%5=2, then 7%4=3, then
    /// 1%3=1, so [1,3,2].
    /// </summary>
    public int[] Decode(int ordinal)
    {
        if (UsesGeneVectors)
        {
            if (ordinal < 0 || ordinal >= sampledGenes.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(ordinal), "Unknown sampled genotype.");
            }

            return (int[])sampledGenes[ordinal].Clone();
        }

        // The finite bound is Count from CopyDomains, not CombinationCount.
        if (ordinal < 0 || ordinal >= Count)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal), "Candidate ordinal is outside the finite parameter space.");
        }

        var genes = new int[Dimensions];
        for (var i = Dimensions - 1; i >= 0; i--)
        {
            genes[i] = ordinal % radices[i];
            ordinal /= radices[i];
        }

        return genes;
    }

    /// <summary>
    /// Inverse of Decode in finite mode: for [1,3,2] over radices [3,4,5] the ordinal goes 1, then
    /// 1*4+3=7, then 7*5+2=37.
    /// </summary>
    public int Encode(IReadOnlyList<int> genes)
    {
        ArgumentNullException.ThrowIfNull(genes);
        if (genes.Count != Dimensions)
        {
            throw new ArgumentException("The genotype must have exactly one allele per dimension.", nameof(genes));
        }

        if (UsesGeneVectors)
        {
            // Gene-vector mode assigns or reuses a registration ordinal instead of computing a
            // positional one.
            return RegisterGenes(genes.ToArray()).Ordinal;
        }

        var ordinal = 0;
        for (var i = 0; i < Dimensions; i++)
        {
            var gene = genes[i];
            if (gene < 0 || gene >= radices[i])
            {
                throw new ArgumentOutOfRangeException(nameof(genes), "An allele is outside its declared finite domain.");
            }

            // The checked arithmetic throws OverflowException rather than wrapping when the
            // ordinal would pass int.MaxValue.
            ordinal = checked(ordinal * radices[i] + gene);
        }

        return ordinal;
    }

    /// <summary>
    /// A strategy subclass that exists only to apply parameter configuration against a given
    /// declaration list; it must never replay market data.
    /// </summary>
    private sealed class SchemaValidator(StrategyParameter[] declarations) : ResearchStrategy
    {
        public override IReadOnlyList<StrategyParameter> Parameters => declarations;

        public override void OnEvent(
            WelviTor.Engine.ReplayContext context,
            WelviTor.Engine.MarketEvent marketEvent)
        {
            throw new InvalidOperationException("The detached schema validator cannot replay events.");
        }
    }
}

public sealed class ResearchCoordinator
{
    private readonly IResearchExecutor _executor;
    private readonly string _workRoot;
    /// <summary>
    /// May be null; it is only forwarded to dataset snapshots and the search coordinator.
    /// </summary>
    private readonly WelviTor.StrategyHost.PreparedDataCache inputCache;
    public ResearchCoordinator(
        IResearchExecutor executor,
        string workRoot,
        WelviTor.StrategyHost.PreparedDataCache? inputCache = null)
    {
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        // Relative roots are rejected so snapshot paths do not depend on the process's current
        // directory.
        if (!Path.IsPathFullyQualified(workRoot))
        {
            throw new ArgumentException("A fully qualified work root is required.", nameof(workRoot));
        }
        _executor = executor;
        _workRoot = Path.GetFullPath(workRoot);
        this.inputCache = inputCache;
    }

    /// <summary>
    /// Failures are reported through the returned status and message rather than thrown; the status
    /// strings produced here are the ones callers match on.
    /// </summary>
    public async Task<ResearchResult> RunAsync(
        ResearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ResearchRequest input;
        string status;
        decimal? aggregate;
        try
        {
            // Request errors return validation_error before any snapshot or worker exists, so
            // there is nothing to clean up. Run mode is forced to Research for every replay below.
            input = ResearchProtocol.Validate(request);
            input = input with
            {
                Search = input.Search with
                {
                    Configuration = input.Search.Configuration with
                    {
                        RunMode = WelviTor.Engine.StrategyRunMode.Research,
                    },
                },
            };
        }
        catch (Exception error)
        {
            return new ResearchResult(
                "validation_error",
                null,
                [],
                null,
                Describe(error));
        }
        // The overall deadline is linked with the caller's token; later checks tell a timeout from
        // a cancellation by whether the caller's token itself fired.
        using var deadline = new CancellationTokenSource(
            input.OverallTimeoutMilliseconds);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            deadline.Token);
        var token = linked.Token;
        var folds = new List<FoldResult>();
        DatasetSnapshot? snapshot = null;
        string? identity = null;
        string? errorMessage = null;
        // The default status is failed. stage selects how an unexpected exception is classified,
        // activeFold indexes the fold currently being built (-1 for none), and aggregate starts at
        // zero for exact summation.
        status = "failed";
        var stage = "input";
        var activeFold = -1;
        aggregate = 0m;
        // No worker has started yet, so an early failure may dispose the snapshot.
        var rootsExited = true;
        var hadFailures = false;
        try
        {
            token.ThrowIfCancellationRequested();
            _executor.ValidateInputs(
                input.Search.Artifact,
                input.Search.StrategyType,
                input.Search.Configuration);
            // Once the snapshot exists, the finally block is responsible for disposing or
            // retaining it.
            snapshot = await DatasetSnapshot.CreateAsync(
                input.Search.Streams,
                _workRoot,
                token,
                progress: null,
                inputCache: inputCache).ConfigureAwait(false);
            var original = input.Search with { Streams = snapshot.Streams };
            await snapshot.ValidateResearchWindowsAsync(input.Folds, token).ConfigureAwait(false);
            stage = "inspect";
            // Set to false before inspection, so an exception during it leaves the owned inputs
            // retained.
            rootsExited = false;
            var inspected = await _executor.InspectAsync(
                original.Artifact,
                original.StrategyType,
                new Dictionary<string, string>(original.FixedParameters, StringComparer.Ordinal),
                TimeSpan.FromMilliseconds(original.Options.TrialTimeoutMilliseconds),
                token).ConfigureAwait(false);
            rootsExited = inspected?.ProcessExited == true;
            token.ThrowIfCancellationRequested();
            // Inspection must succeed, confirm process exit, and return a version 1 response with
            // no error and a schema; otherwise the run stops with inspection's error text or its
            // standard error.
            if (inspected is null || inspected.Status != "succeeded"
                || !inspected.ProcessExited
                || inspected.Response is not
                {
                    Status: "succeeded",
                    SchemaVersion: 1,
                    Error: null,
                    ParameterSchema: not null,
                })
            {
                throw new ResearchStopped(
                    "failed",
                    "Strategy inspection did not complete successfully with confirmed root exit. "
                    + (inspected?.Response?.Error ?? inspected?.StandardError));
            }
            // ParameterSpace rejects bad schemas or domains by throwing, and this stage maps such
            // errors to validation_error.
            stage = "validation";
            var space = new ParameterSpace(
                inspected.Response.ParameterSchema!,
                original.FixedParameters,
                original.Domains);
            stage = "input";
            // The identity is derived from the request with snapshot streams in place and from the
            // normalized space.
            identity = ResearchProtocol.ResearchIdentity(input with { Search = original }, space);
            token.ThrowIfCancellationRequested();
            var search = new SearchCoordinator(_executor, _workRoot, inputCache);
            for (var foldIndex = 0; foldIndex < input.Folds.Length; foldIndex++)
            {
                token.ThrowIfCancellationRequested();
                var plan = input.Folds[foldIndex];
                // A failed placeholder is added before any work, so a fold that aborts midway
                // still appears in the result and can receive the final status.
                activeFold = folds.Count;
                folds.Add(new FoldResult(
                    plan.Id,
                    "failed",
                    null,
                    null,
                    null,
                    null,
                    [],
                    null,
                    null,
                    null));
                stage = "input";
                // Each slice includes warmup data, and WarmupBefore is set to the window start so
                // warmup events stay before the scored period.
                var trainInput = await snapshot.SliceAsync(
                    $"fold{foldIndex:D2}_train",
                    plan.Train,
                    token,
                    includeWarmup: true).ConfigureAwait(false);
                folds[activeFold] = folds[activeFold] with { TrainingInput = trainInput };
                stage = "search";
                var trainingSearch = original with
                {
                    Streams = trainInput.Streams,
                    Configuration = original.Configuration with { WarmupBefore = plan.Train.Start },
                };
                var training = await search.RunPreparedAsync(
                    trainingSearch,
                    space,
                    token).ConfigureAwait(false);
                folds[activeFold] = folds[activeFold] with { Training = training };
                // After every stage, any trial without confirmed process exit clears rootsExited
                // and stops the run.
                RecordProcessOutcomes(training.Trials, ref rootsExited);
                token.ThrowIfCancellationRequested();
                RejectUnconfirmedRoots(rootsExited);
                // A failed search counts as a skipped fold, not a stopped run, only when every
                // trial was a skip.
                if (training.Status == "failed" && CandidateSkips.AllSkipped(training.Trials))
                {
                    MarkSkipped("Training: " + CandidateSkips.Summary(training.Trials));
                    continue;
                }
                if (!Completed(training.Status))
                {
                    throw new ResearchStopped(
                        training.Status,
                        training.Error ?? "Training search did not complete.");
                }
                // The best ValidationShortlist candidates by training rank are carried forward,
                // each with its own parameter dictionary.
                var shortlist = ResearchProtocol.Rank(training.Trials)
                    .Take(input.ValidationShortlist)
                    .Select(trial => CopyCandidate(trial.Candidate))
                    .ToArray();
                if (shortlist.Length == 0)
                {
                    throw new ResearchStopped(
                        "failed",
                        "Training produced no eligible successful candidate.");
                }

                // Failures in training do not stop the fold but mark it completed_with_failures.
                var foldHadFailures = training.Status == "completed_with_failures";
                stage = "input";
                var validationInput = await snapshot.SliceAsync(
                    $"fold{foldIndex:D2}_validation",
                    plan.Validation,
                    token,
                    includeWarmup: true).ConfigureAwait(false);
                folds[activeFold] = folds[activeFold] with { ValidationInput = validationInput };
                var evaluation = original with { Streams = validationInput.Streams, Configuration = original.Configuration with { WarmupBefore = plan.Validation.Start } };
                stage = "validation_replay";
                var validationReplay = await ResearchEvaluation.EvaluateAsync(
                    _executor,
                    evaluation,
                    shortlist,
                    token).ConfigureAwait(false);
                folds[activeFold] = folds[activeFold] with { Validation = validationReplay.Trials };
                RecordProcessOutcomes(validationReplay.Trials, ref rootsExited);
                token.ThrowIfCancellationRequested();
                RejectUnconfirmedRoots(rootsExited);
                // A fail-fast validation replay stops the whole run rather than the fold.
                if (validationReplay.FailedFast)
                {
                    throw new ResearchStopped(
                        "failed",
                        "Validation: " + TrialDiagnostics.Stopped(validationReplay.Trials));
                }
                var ranked = ResearchProtocol.Rank(validationReplay.Trials);
                if (CandidateSkips.AllSkipped(validationReplay.Trials))
                {
                    MarkSkipped("Validation: " + CandidateSkips.Summary(validationReplay.Trials));
                    continue;
                }
                if (ranked.Length == 0)
                {
                    throw new ResearchStopped(
                        "failed",
                        "Validation produced no eligible successful candidate.");
                }

                // Any non-skipped validation trial that did not succeed or has no score also marks
                // the fold as having failures.
                foldHadFailures |= validationReplay.Trials.Any(
                    trial => !CandidateSkips.IsSkipped(trial)
                        && (trial.Status != "succeeded" || trial.Score is null));
                // The top validation candidate is frozen with the original configuration and is
                // the only one replayed out of sample.
                var selected = ResearchProtocol.Trial(
                    ranked[0].Candidate,
                    ranked[0].Outcome,
                    original.Configuration);
                folds[activeFold] = folds[activeFold] with { Selected = selected };
                stage = "input";
                var oosInput = await snapshot.SliceAsync(
                    $"fold{foldIndex:D2}_oos",
                    plan.OutOfSample,
                    token,
                    includeWarmup: true).ConfigureAwait(false);
                folds[activeFold] = folds[activeFold] with { OutOfSampleInput = oosInput };
                var frozen = original with
                {
                    Streams = oosInput.Streams,
                    Configuration = original.Configuration with
                    {
                        WarmupBefore = plan.OutOfSample.Start,
                    },
                };
                stage = "oos_replay";
                var oosReplay = await ResearchEvaluation.EvaluateAsync(
                    _executor,
                    frozen,
                    [CopyCandidate(selected.Candidate)],
                    token).ConfigureAwait(false);
                folds[activeFold] = folds[activeFold] with
                {
                    OutOfSample = oosReplay.Trials.FirstOrDefault(),
                };
                RecordProcessOutcomes(oosReplay.Trials, ref rootsExited);
                token.ThrowIfCancellationRequested();
                RejectUnconfirmedRoots(rootsExited);
                var oosRanked = ResearchProtocol.Rank(oosReplay.Trials);
                if (CandidateSkips.AllSkipped(oosReplay.Trials))
                {
                    MarkSkipped("Out of sample: " + CandidateSkips.Summary(oosReplay.Trials)
                        + " The frozen candidate was not replaced.");
                    continue;
                }
                // The frozen candidate must yield exactly one trial, and that trial must be
                // rankable; otherwise the run stops.
                if (oosReplay.Trials.Length != 1 || oosRanked.Length != 1)
                {
                    throw new ResearchStopped(
                        "failed",
                        "The selected candidate's single out-of-sample trial failed.");
                }

                stage = "aggregate";
                // The aggregate is never null here because it starts at zero and is only assigned
                // through AddExact.
                aggregate = AddExact(aggregate!.Value, oosRanked[0].Score!.Value);
                hadFailures |= foldHadFailures;
                folds[activeFold] = folds[activeFold] with
                {
                    Status = foldHadFailures ? "completed_with_failures" : "completed",
                };
                // Clearing activeFold keeps the final status from overwriting this fold.
                activeFold = -1;
            }

            token.ThrowIfCancellationRequested();
            // If every fold was skipped the run fails; that includes a request with no folds,
            // where 0 equals 0. Partial skips give completed_with_failures, because MarkSkipped
            // sets hadFailures.
            var skipped = folds.Count(fold => fold.Status == "skipped_invalid");
            status = skipped == folds.Count
                ? "failed"
                : hadFailures ? "completed_with_failures" : "completed";
            if (skipped > 0)
            {
                errorMessage = $"{skipped} of {folds.Count} folds skipped because no eligible candidate remained. Independent OOS aggregate is unavailable.\n"
                    + string.Join(
                        "\n",
                        folds.Where(f => f.Status == "skipped_invalid")
                            .Select(f => f.Id + ": " + f.Error));
            }
        }
        catch (ResearchStopped stopped)
        {
            status = stopped.Status;
            errorMessage = ResearchProtocol.BoundError(stopped.Message);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            status = cancellationToken.IsCancellationRequested
                ? "cancelled"
                : "timed_out";
            errorMessage = status == "cancelled"
                ? "Research was cancelled."
                : "Research overall deadline elapsed.";
        }
        catch (Exception error)
        {
            // Errors are classified by the stage active when they were thrown; an error during
            // inspection also leaves worker exit unconfirmed.
            status = stage == "input" ? "input_error" : stage == "validation" ? "validation_error" : "failed";
            errorMessage = Describe(error);
            if (stage == "inspect")
            {
                rootsExited = false;
            }
        }
        finally
        {
            // Inputs are disposed only after confirmed worker exit, because a worker may still be
            // using them. Otherwise they are retained and the run is forced to failed.
            if (snapshot is not null)
            {
                if (!rootsExited)
                {
                    status = "failed";
                    errorMessage = ResearchProtocol.BoundError(
                        (errorMessage is null ? "" : errorMessage + " ")
                        + "Owned research inputs were retained because worker root exit was not confirmed.");
                }
                else
                {
                    try
                    {
                        snapshot.Dispose();
                    }
                    catch (Exception error)
                    {
                        status = "failed";
                        errorMessage = ResearchProtocol.BoundError(
                            (errorMessage is null ? "" : errorMessage + " ")
                            + "Could not remove owned research inputs: " + Describe(error));
                    }
                }
            }
        }
        // Cancellation seen after cleanup takes priority over any other status, with the earlier
        // message appended.
        if (token.IsCancellationRequested)
        {
            status = cancellationToken.IsCancellationRequested ? "cancelled" : "timed_out";
            errorMessage = ResearchProtocol.BoundError(
                (status == "cancelled"
                    ? "Research was cancelled."
                    : "Research overall deadline elapsed.")
                + (errorMessage is null ? "" : " " + errorMessage));
        }
        // A fold still in progress takes the run's final status and error.
        if (activeFold >= 0)
        {
            folds[activeFold] = folds[activeFold] with { Status = status, Error = errorMessage };
        }
        // The aggregate is reported only when the run and every fold completed, so any skipped or
        // failed fold yields null.
        return new ResearchResult(
            status,
            identity,
            [.. folds],
            Completed(status) && folds.All(f => Completed(f.Status)) ? aggregate : null,
            errorMessage);

        // Marks the active fold skipped_invalid with the reason, counts it as a failure for the
        // run status, and releases activeFold so the loop can continue.
        void MarkSkipped(string reason)
        {
            hadFailures = true;
            folds[activeFold] = folds[activeFold] with
            {
                Status = "skipped_invalid",
                Error = reason,
            };
            activeFold = -1;
        }
    }

    /// <summary>
    /// Gives the candidate its own parameter dictionary, so later stages do not share one with the
    /// trial it came from.
    /// </summary>
    private static Candidate CopyCandidate(Candidate candidate) =>
        candidate with
        {
            Parameters = new Dictionary<string, string>(
                candidate.Parameters,
                StringComparer.Ordinal),
        };

    /// <summary>
    /// Carries the result status to report alongside the message, letting a stop choose its status
    /// instead of a plain failed.
    /// </summary>
    private sealed class ResearchStopped(string status, string message) : Exception(message)
    {
        public string Status { get; } = status;
    }

    private static bool Completed(string status) =>
        status is "completed" or "completed_with_failures";

    private static string Describe(Exception error) =>
        ResearchProtocol.BoundError(
            error.GetType().Name + ": " + error.Message);

    /// <summary>
    /// Decimal addition can round away digits, so the exact sum of the two coefficients at a common
    /// scale is compared with the rounded result. For 1.5 + 0.25: (15,1) and (25,2) at scale 2 give
    /// 150+25=175, matching 1.75 as (175,2), so the value is returned.
    /// </summary>
    private static decimal AddExact(decimal left, decimal right)
    {
        var value = left + right;
        var first = ParseDecimal(left);
        var second = ParseDecimal(right);
        var sum = ParseDecimal(value);
        var scale = Math.Max(Math.Max(first.Scale, second.Scale), sum.Scale);
        var exact = first.Coefficient * BigInteger.Pow(10, scale - first.Scale)
            + second.Coefficient * BigInteger.Pow(10, scale - second.Scale);
        if (exact != sum.Coefficient * BigInteger.Pow(10, scale - sum.Scale))
        {
            throw new OverflowException("Independent out-of-sample net profit cannot be represented exactly as a decimal.");
        }
        return value;
    }

    /// <summary>
    /// Rebuilds the 96-bit integer from the three low words, applies the sign from bit 31 of the
    /// flags word, and reads the scale from bits 16 to 23. For example, 1.75m gives (175,2) and
    /// -0.5m gives (-5,1).
    /// </summary>
    internal static (BigInteger Coefficient, int Scale) ParseDecimal(decimal value)
    {
        var parts = decimal.GetBits(value);
        BigInteger coefficient = (uint)parts[0]
            | ((BigInteger)(uint)parts[1]) << 32
            | ((BigInteger)(uint)parts[2]) << 64;
        if ((parts[3] & int.MinValue) != 0)
        {
            coefficient = -coefficient;
        }
        return (coefficient, (parts[3] >> 16) & 0xff);
    }

    private void RecordProcessOutcomes(
        IEnumerable<TrialRecord> trials,
        ref bool rootsExited)
    {
        // The flag combines with AND, so once any trial lacks confirmed exit it stays false for
        // the rest of the run.
        rootsExited &= trials.All(trial => trial.Outcome.ProcessExited);
    }

    private void RejectUnconfirmedRoots(bool rootsExited)
    {
        if (!rootsExited)
        {
            throw new ResearchStopped(
                "failed",
                "A trial returned without confirmed worker root exit.");
        }
    }
}

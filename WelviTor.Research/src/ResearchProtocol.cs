/*
 * Validates and snapshots research requests, builds compact JSON payloads whose SHA256 hashes
 * identify a search, a research run or a data slice, and turns worker replay outcomes into scored,
 * ranked trials. Snapshot and Validate check every bound and copy the request records. The
 * identity payload methods call them first, so an identity is only produced for a request that
 * passes the same rules. Trial deep-copies an outcome through CopyOutcome and scores it as equity
 * minus initial cash, with ExactDifference rejecting any rounded result; Rank then keeps and
 * orders only fully succeeded trials.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using WelviTor.StrategyHost;

namespace WelviTor.Research;

/// <summary>Deterministic search, storage and public-result rules shared by research endpoints.</summary>
public static class ResearchProtocol
{
    /// <summary>
    /// Written as researchVersion into every identity payload, so changing it changes every search,
    /// research and slice hash.
    /// </summary>
    public const string Version = "1";
    /// <summary>
    /// Written as geneticAlgorithm in the search identity unless the parameter space uses gene
    /// vectors, in which case a different fixed name is written.
    /// </summary>
    public const string GeneticAlgorithm = "splitmix64-discrete-skip-invalid-v2";
    public const int MaximumCombinations = 10_000_000;

    /// <summary>
    /// Returns a checked copy of the request; the identity methods rely on it so that the same
    /// request always hashes to the same payload. Any bound violation throws an ArgumentException
    /// or one of its subtypes before anything is returned.
    /// </summary>
    public static SearchRequest Snapshot(SearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Artifact);
        ArgumentNullException.ThrowIfNull(request.Artifact.Toolchain);
        // The `with { }` expressions make new artifact and toolchain records, so later path
        // normalisation does not touch the caller's objects.
        CompiledStrategy artifact = request.Artifact with { Toolchain = request.Artifact.Toolchain with { } };
        // The path must already be fully qualified; GetFullPath only normalises it, for example
        // resolving "." and ".." segments.
        artifact = artifact with { AssemblyPath = AbsolutePath(artifact.AssemblyPath) };
        RequireHash(artifact.AssemblySha256, "assembly SHA256");
        RequireHash(artifact.SourceSha256, "source SHA256");
        RequireHash(artifact.Toolchain.CompilerSha256, "compiler SHA256");
        RequireHash(artifact.Toolchain.ReferenceSha256, "reference SHA256");
        RequireHash(artifact.Toolchain.EngineSha256, "engine SHA256");
        RequireHash(artifact.Toolchain.ApiSha256, "API SHA256");
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.LogicalName, "artifact.LogicalName");
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.Toolchain.SdkVersion, "artifact.Toolchain.SdkVersion");
        // Leading or trailing whitespace is rejected rather than trimmed, so " A" and "A" can
        // never become two different identities for one type.
        if (string.IsNullOrWhiteSpace(request.StrategyType) || request.StrategyType != request.StrategyType.Trim() || request.StrategyType.Length > 4096)
            throw new ArgumentException("An explicit, trimmed strategy type name of at most 4096 characters is required.");
        ArgumentNullException.ThrowIfNull(request.Options);
        SearchOptions options = request.Options with { };
        if (!Enum.IsDefined(options.Method)) throw new ArgumentOutOfRangeException(nameof(SearchOptions.Method));
        Range(options.MaximumEvaluations, 1, 10_000, nameof(SearchOptions.MaximumEvaluations));
        Range(options.MaximumConcurrency, 1, 64, nameof(SearchOptions.MaximumConcurrency));
        // Timeout.Infinite (-1) is accepted as "no limit"; any other value must lie in
        // 1..3,600,000 ms, so 0 and other negatives throw.
        if (options.TrialTimeoutMilliseconds != Timeout.Infinite) Range(options.TrialTimeoutMilliseconds, 1, 3_600_000, nameof(SearchOptions.TrialTimeoutMilliseconds));
        if (options.OverallTimeoutMilliseconds != Timeout.Infinite) Range(options.OverallTimeoutMilliseconds, 1, 3_600_000, nameof(SearchOptions.OverallTimeoutMilliseconds));
        Range(options.PopulationSize, 2, 64, nameof(SearchOptions.PopulationSize));
        Range(options.Generations, 1, 100, nameof(SearchOptions.Generations));
        Range(options.MutationPercent, 0, 100, nameof(SearchOptions.MutationPercent));
        var parameters = CopyParameters(request.FixedParameters);
        // Returns the domains sorted by name, with product set to the size of their Cartesian
        // product, capped at int.MaxValue.
        var domains = CopyDomains(request.Domains, parameters, out int product);
        // Only the grid method must fit its whole product in the evaluation budget; for example,
        // domains of 3 and 4 values give 12 and fail when MaximumEvaluations is 10.
        if (options.Method == SearchMethod.Grid && product > options.MaximumEvaluations)
            throw new ArgumentException("The grid Cartesian product exceeds MaximumEvaluations.");
        ArgumentNullException.ThrowIfNull(request.Configuration);
        // The configuration is rebuilt through its engine form, so the snapshot holds a new
        // ReplayConfig rather than the caller's object.
        var config = ReplayConfig.FromEngine(request.Configuration.ToEngine());
        StreamFile[] streams = CopyStreams(request.Streams);
        return new SearchRequest(artifact, request.StrategyType, parameters, domains, config, streams, options);
    }

    /// <summary>
    /// Checks the nested search through Snapshot and then the fold plan, returning a new request
    /// built from the copies.
    /// </summary>
    public static ResearchRequest Validate(ResearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        SearchRequest search = Snapshot(request.Search);
        Range(request.ValidationShortlist, 1, 64, nameof(ResearchRequest.ValidationShortlist));
        if (request.OverallTimeoutMilliseconds != Timeout.Infinite) Range(request.OverallTimeoutMilliseconds, 1, 3_600_000, nameof(ResearchRequest.OverallTimeoutMilliseconds));
        ArgumentNullException.ThrowIfNull(request.Folds);
        Range(request.Folds.Length, 1, 32, nameof(ResearchRequest.Folds));
        var folds = new FoldPlan[request.Folds.Length];
        var ids = new HashSet<string>(StringComparer.Ordinal);
        FoldPlan? previous = null;
        // Folds are checked in the given order. With train 0–10, validation 10–15 and
        // out-of-sample 15–20 in one fold, the next fold needs train start ≥ 0, train end ≥ 10,
        // validation start ≥ 10, validation end ≥ 15 and out-of-sample start ≥ 20.
        for (int i = 0; i < folds.Length; i++)
        {
            FoldPlan fold = request.Folds[i] ?? throw new ArgumentNullException("fold");
            ValidateIdentifier(fold.Id, nameof(FoldPlan.Id));
            if (!ids.Add(fold.Id)) throw new ArgumentException("Fold IDs must be ordinally unique.");
            ValidateWindow(fold.Train); ValidateWindow(fold.Validation); ValidateWindow(fold.OutOfSample);
            // Windows inside a fold may touch but not overlap, because each End is exclusive of
            // the next Start only through <=.
            if (fold.Train.End > fold.Validation.Start || fold.Validation.End > fold.OutOfSample.Start)
                throw new ArgumentException("Each fold requires Train.End <= Validation.Start and Validation.End <= OutOfSample.Start.");
            if (previous is not null && (fold.Train.Start < previous.Train.Start || fold.Train.End < previous.Train.End
                || fold.Validation.Start < previous.Validation.Start || fold.Validation.End < previous.Validation.End
                || fold.OutOfSample.Start < previous.OutOfSample.End))
                throw new ArgumentException("Fold training/validation boundaries must not go backwards and OOS ranges must increase without overlap.");
            // Each window record is copied so the returned plan does not share window objects with
            // the caller.
            folds[i] = fold with { Train = fold.Train with { }, Validation = fold.Validation with { }, OutOfSample = fold.OutOfSample with { } };
            previous = folds[i];
        }
        return new ResearchRequest(search, folds, request.ValidationShortlist, request.OverallTimeoutMilliseconds);
    }

    public static string SearchIdentity(SearchRequest request, ParameterSpace space) =>
        Protocol.HashBytes(SearchIdentityPayload(request, space));

    /// <summary>
    /// Builds the canonical search description that SearchIdentity hashes. MaximumConcurrency and
    /// both timeouts are not written, so requests differing only in those share one identity.
    /// </summary>
    public static byte[] SearchIdentityPayload(SearchRequest request, ParameterSpace space)
    {
        ArgumentNullException.ThrowIfNull(space);
        SearchRequest snapshot = Snapshot(request);
        // The host identity is computed from the parameter space's base parameters, not from the
        // request's FixedParameters, together with the snapshot's artifact, configuration and
        // streams.
        RunIdentity host = Protocol.CreateExpectedIdentity(snapshot.Artifact, snapshot.StrategyType,
            space.BaseParameters, snapshot.Configuration, snapshot.Streams);
        return Payload(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("researchVersion", Version);
            writer.WriteString("objective", "terminal-net-profit");
            writer.WriteString("sourceSha256", host.SourceSha256);
            writer.WriteString("configurationSha256", host.ConfigurationSha256);
            writer.WriteString("inputSha256", host.InputSha256);
            writer.WriteString("runSha256", host.RunSha256);
            writer.WritePropertyName("domains");
            writer.WriteStartArray();
            // Domains are written in ordinal name order while each domain's values keep their
            // listed order, so reordering values changes the hash but reordering domains does not.
            foreach (var domain in space.Domains.OrderBy(value => value.Name, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", domain.Name);
                writer.WritePropertyName("values"); writer.WriteStartArray();
                foreach (string value in domain.Values) writer.WriteStringValue(value);
                writer.WriteEndArray(); writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("method", snapshot.Options.Method.ToString());
            writer.WriteNumber("maximumEvaluations", snapshot.Options.MaximumEvaluations);
            writer.WriteBoolean("continueOnFailure", snapshot.Options.ContinueOnFailure);
            writer.WriteNumber("seed", snapshot.Options.Seed);
            writer.WriteNumber("populationSize", snapshot.Options.PopulationSize);
            writer.WriteNumber("generations", snapshot.Options.Generations);
            writer.WriteNumber("mutationPercent", snapshot.Options.MutationPercent);
            writer.WriteString("geneticAlgorithm", space.UsesGeneVectors ? "splitmix64-gene-vectors-v1" : GeneticAlgorithm);
            writer.WriteEndObject();
        });
    }

    public static string ResearchIdentity(ResearchRequest request, ParameterSpace space) =>
        Protocol.HashBytes(ResearchIdentityPayload(request, space));

    /// <summary>
    /// Validates again through Validate and embeds the search hash, so a research identity changes
    /// whenever the search identity does. Folds are written in request order, and the request's
    /// overall timeout is not written.
    /// </summary>
    public static byte[] ResearchIdentityPayload(ResearchRequest request, ParameterSpace space)
    {
        ResearchRequest snapshot = Validate(request);
        string searchSha256 = SearchIdentity(snapshot.Search, space);
        return Payload(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("researchVersion", Version);
            writer.WriteString("searchSha256", searchSha256);
            writer.WriteNumber("validationShortlist", snapshot.ValidationShortlist);
            writer.WritePropertyName("folds"); writer.WriteStartArray();
            foreach (FoldPlan fold in snapshot.Folds)
            {
                writer.WriteStartObject();
                writer.WriteString("id", fold.Id);
                writer.WritePropertyName("train"); WriteWindow(writer, fold.Train);
                writer.WritePropertyName("validation"); WriteWindow(writer, fold.Validation);
                writer.WritePropertyName("outOfSample"); WriteWindow(writer, fold.OutOfSample);
                writer.WriteEndObject();
            }
            writer.WriteEndArray(); writer.WriteEndObject();
        });
    }

    public static string SliceIdentity(TimeWindow window, IReadOnlyList<StreamFile> streams, long events) =>
        Protocol.HashBytes(SliceIdentityPayload(window, streams, events));

    /// <summary>
    /// Identifies a data slice by its window, its streams' IDs and hashes, and its event count.
    /// Stream paths are left out, so the same files at another location give the same identity.
    /// </summary>
    public static byte[] SliceIdentityPayload(TimeWindow window, IReadOnlyList<StreamFile> streams, long events)
    {
        ValidateWindow(window);
        // An empty slice is rejected here, before any payload is built.
        if (events <= 0) throw new ArgumentOutOfRangeException(nameof(events), "A research slice requires at least one event.");
        StreamFile[] copy = CopyStreams(streams);
        return Payload(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("researchVersion", Version);
            writer.WritePropertyName("window"); WriteWindow(writer, window);
            writer.WritePropertyName("streams"); writer.WriteStartArray();
            foreach (StreamFile stream in copy.OrderBy(value => value.Id, StringComparer.Ordinal))
            {
                writer.WriteStartObject(); writer.WriteString("id", stream.Id); writer.WriteString("sha256", stream.Sha256); writer.WriteEndObject();
            }
            writer.WriteEndArray(); writer.WriteNumber("events", events); writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Keeps only trials whose own status, worker status and response status are all "succeeded",
    /// whose process exited, and that carry a score and portfolio. Sorts by score descending; equal
    /// scores fall back to ascending candidate ordinal, so scores 5 at ordinal 2 and 5 at ordinal 1
    /// put ordinal 1 first.
    /// </summary>
    public static TrialRecord[] Rank(IEnumerable<TrialRecord> trials)
    {
        ArgumentNullException.ThrowIfNull(trials);
        return trials
            .Where(value => value is { Status: "succeeded", Score: not null, Outcome.Status: "succeeded", Outcome.ProcessExited: true,
                Outcome.Response.Status: "succeeded", Outcome.Response.Result.Portfolio: not null })
            .OrderByDescending(value => value.Score!.Value).ThenBy(value => value.Candidate.Ordinal).ToArray();
    }

    /// <summary>
    /// Stores one candidate replay as a trial. The outcome is deep-copied; a worker rejection of the
    /// candidate's parameters becomes skipped_invalid, any other failure keeps the worker status, and
    /// a success is scored with its exact terminal net profit, equity less initial cash. A success
    /// whose result is missing or malformed, or whose profit is not exact, becomes a failed
    /// research_result trial.
    /// </summary>
    public static TrialRecord Trial(Candidate candidate, WorkerOutcome outcome, ReplayConfig configuration)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(configuration);
        // The parameters dictionary is copied with ordinal comparison, so the stored trial does
        // not share it with the caller.
        candidate = candidate with { Parameters = new Dictionary<string, string>(candidate.Parameters, StringComparer.Ordinal) };
        WorkerOutcome copy;
        // Exceptions of these two types raised while copying the outcome turn into a failed trial
        // built from the uncopied outcome; other exception types propagate.
        try { copy = CopyOutcome(outcome); }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        { return new(candidate, "failed", null, InvalidTrialOutcome(outcome, "The replay result is invalid: " + error.Message)); }
        if (copy.Status != "succeeded")
        {
            var trial = new TrialRecord(candidate, CandidateSkips.Status, null, copy);
            // The trial is first labelled with the skip status and kept only if CandidateSkips
            // classes it as skipped; otherwise the worker's own status is restored.
            return CandidateSkips.IsSkipped(trial) ? trial : trial with { Status = copy.Status };
        }
        if (copy.Response is not { Status: "succeeded", Result.Portfolio: { } portfolio })
            return new(candidate, "failed", null, InvalidTrialOutcome(copy, "The successful worker outcome carries no replay portfolio."));
        decimal score;
        // Decimal subtraction can overflow; the 0 placeholder then cannot match the true
        // difference, so the exactness check below turns it into a failed trial.
        try { score = portfolio.Equity - configuration.InitialCash; }
        catch (OverflowException) { score = 0m; }
        // Decimal subtraction rounds when the exact result needs more than 28–29 significant
        // digits, so the result is rechecked against exact integer arithmetic.
        if (!ExactDifference(portfolio.Equity, configuration.InitialCash, score))
            return new(candidate, "failed", null, InvalidTrialOutcome(copy, "The terminal net profit cannot be represented exactly as a decimal."));
        return new(candidate, "succeeded", score, copy);
    }

    /// <summary>
    /// Truncates text longer than 8192 characters to its first 8192; shorter text and null pass
    /// through unchanged.
    /// </summary>
    public static string? BoundError(string? error) => error is { Length: > 8192 } value ? value[..8192] : error;

    /// <summary>
    /// Returns an ordinal-keyed copy; throws on more than 128 entries, an invalid name, a null or
    /// over-4096-character value, or a duplicate key.
    /// </summary>
    internal static Dictionary<string, string> CopyParameters(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (parameters.Count > 128) throw new ArgumentException("At most 128 parameters may be supplied.");
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in parameters)
        {
            ValidateIdentifier(pair.Key, "parameter name");
            if (pair.Value is null || pair.Value.Length > 4096) throw new ArgumentException("Parameter values must be non-null and at most 4096 characters.");
            if (copy.Count == 128 || !copy.TryAdd(pair.Key, pair.Value)) throw new ArgumentException("Parameter names must be ordinally unique with at most 128 entries.");
        }
        return copy;
    }

    /// <summary>
    /// Rejects nulls, invalid or repeated names, names that also appear in fixedParameters, empty
    /// or over-10,000-value domains, and duplicate values within a domain. The value arrays are
    /// cloned so later changes to the caller's arrays do not reach the result.
    /// </summary>
    internal static ParameterDomain[] CopyDomains(ParameterDomain[] domains, IReadOnlyDictionary<string, string> fixedParameters, out int product)
    {
        ArgumentNullException.ThrowIfNull(domains);
        if (domains.Length > 128) throw new ArgumentException("At most 128 varying domains are supported.");
        var result = new ParameterDomain[domains.Length]; var names = new HashSet<string>(StringComparer.Ordinal);
        product = 1;
        for (int i = 0; i < domains.Length; i++)
        {
            ParameterDomain domain = domains[i] ?? throw new ArgumentNullException("domain");
            ValidateIdentifier(domain.Name, "domain name");
            if (!names.Add(domain.Name)) throw new ArgumentException("Domain names must be ordinally unique.");
            if (fixedParameters.ContainsKey(domain.Name)) throw new ArgumentException($"Parameter '{domain.Name}' cannot occur in both a domain and FixedParameters.");
            ArgumentNullException.ThrowIfNull(domain.Values);
            Range(domain.Values.Length, 1, 10_000, "domain values");
            var values = (string[])domain.Values.Clone();
            if (values.Any(value => value is null || value.Length > 4096))
                throw new ArgumentException("Domain values must be non-null and at most 4096 characters.");
            if (new HashSet<string>(values, StringComparer.Ordinal).Count != values.Length)
                throw new ArgumentException($"Domain '{domain.Name}' contains duplicate values.");
            // The running product is computed in long and clamped, so many large domains saturate
            // at int.MaxValue instead of wrapping negative.
            product = (int)Math.Min(int.MaxValue, (long)product * values.Length);
            result[i] = new ParameterDomain(domain.Name, values);
        }
        return result.OrderBy(value => value.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Requires 1..256 streams with unique trimmed IDs and valid hashes, and returns copies whose
    /// paths are fully qualified and normalised; input order is kept.
    /// </summary>
    private static StreamFile[] CopyStreams(IReadOnlyList<StreamFile> streams)
    {
        ArgumentNullException.ThrowIfNull(streams); Range(streams.Count, 1, 256, "streams");
        var result = new StreamFile[streams.Count]; var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < result.Length; i++)
        {
            StreamFile stream = streams[i] ?? throw new ArgumentNullException("stream");
            if (string.IsNullOrWhiteSpace(stream.Id) || stream.Id != stream.Id.Trim() || !ids.Add(stream.Id))
                throw new ArgumentException("Stream IDs must be nonempty, trimmed and ordinally unique.");
            RequireHash(stream.Sha256, "stream SHA256");
            result[i] = stream with { Path = AbsolutePath(stream.Path) };
        }
        return result;
    }

    private static void ValidateIdentifier(string value, string name)
    {
        // Examples: "_x1" and "Alpha" pass, "1x" fails on its first character, and "a-b" fails on
        // the hyphen.
        if (value is null || value.Length is < 1 or > 64 || !IdentifierStart(value[0]) || value.Skip(1).Any(character => !IdentifierStart(character) && !char.IsAsciiDigit(character)))
            throw new ArgumentException("Identifiers must contain 1..64 ASCII letters, digits or underscores and start with a letter or underscore.", name);
    }

    private static bool IdentifierStart(char value) => char.IsAsciiLetter(value) || value == '_';

    private static void ValidateWindow(TimeWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Offsets must be exactly zero, so a time written with a +01:00 offset fails even if it
        // names the same instant, and empty or reversed windows fail.
        if (window.Start.Offset != TimeSpan.Zero || window.End.Offset != TimeSpan.Zero || window.Start >= window.End) throw new ArgumentException("UTC windows require zero offsets and Start < End.");
    }
    private static void Range(int value, int minimum, int maximum, string name)
    { if (value < minimum || value > maximum) throw new ArgumentOutOfRangeException(name, $"Expected {minimum}..{maximum}."); }
    private static string AbsolutePath(string path)
    { ArgumentException.ThrowIfNullOrWhiteSpace(path); if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute path is required.", nameof(path)); return Path.GetFullPath(path); }
    private static void RequireHash(string hash, string name)
    { if (hash is null || hash.Length != 64 || hash.Any(value => value is < '0' or > '9' and < 'a' or > 'f')) throw new ArgumentException("Expected exactly 64 lowercase hexadecimal SHA256 characters.", name); }
    private static byte[] Payload(Action<Utf8JsonWriter> write)
    { using var memory = new MemoryStream(); using var writer = new Utf8JsonWriter(memory); write(writer); writer.Flush(); return memory.ToArray(); }
    private static void WriteWindow(Utf8JsonWriter writer, TimeWindow window)
    { writer.WriteStartObject(); writer.WriteString("start", window.Start.ToString("O", CultureInfo.InvariantCulture)); writer.WriteString("end", window.End.ToString("O", CultureInfo.InvariantCulture)); writer.WriteEndObject(); }
    /// <summary>
    /// Rebuilds the outcome with new lists, dictionaries and nested records, dropping null list
    /// entries, and bounds the error and standard-error text. Trade history, excursions and the
    /// equity trace go through the engine's ValidateAndCopy helpers, whose exceptions reach Trial.
    /// </summary>
    private static WorkerOutcome CopyOutcome(WorkerOutcome outcome)
    {
        WorkerResponse? response = null;
        if (outcome.Response is { } value)
        {
            WelviTor.Engine.ReplayResult? result = null;
            if (value.Result is { } replay)
            {
                WelviTor.Engine.PortfolioSnapshot? portfolio = replay.Portfolio is { } currentPortfolio
                    ? currentPortfolio with
                    {
                        Positions = currentPortfolio.Positions?.Where(value => value is not null).Select(value => value! with { }).ToArray().AsReadOnly(),
                        CashBalances = currentPortfolio.CashBalances?.Where(value => value is not null).Select(value => value! with { }).ToArray().AsReadOnly()
                    }
                    : null;
                result = replay with
                {
                    Portfolio = portfolio,
                    TradeHistory = WelviTor.Engine.TradeHistory.ValidateAndCopy(replay),
                    PositionExcursions = WelviTor.Engine.PositionExcursions.ValidateAndCopy(replay),
                    EquityTrace = replay.EquityTrace is null ? null : WelviTor.Engine.EquityTraceCollector.ValidateAndCopy(replay.EquityTrace, replay),
                    PendingOrders = replay.PendingOrders?.Where(value => value is not null).Select(value => value! with { }).ToArray().AsReadOnly()
                };
            }
            response = value with
            {
                Error = BoundError(value.Error),
                ParameterSchema = value.ParameterSchema?.Where(value => value is not null).Select(value => value! with { }).ToArray(),
                EffectiveParameters = value.EffectiveParameters is null ? null : new Dictionary<string, string>(value.EffectiveParameters, StringComparer.Ordinal),
                Identity = value.Identity is { } currentIdentity ? currentIdentity with { } : null,
                Result = result
            };
        }
        // A null standard error becomes "", and OutputTruncated is set when the original text was
        // over 8192 characters and so was cut here.
        return outcome with
        {
            Response = response,
            StandardError = BoundError(outcome.StandardError) ?? "",
            OutputTruncated = outcome.OutputTruncated || outcome.StandardError?.Length > 8192
        };
    }

    /// <summary>
    /// Replaces the response with a failed response whose code is research_result and whose error
    /// is the bounded message, while keeping the process fields of the given outcome.
    /// </summary>
    private static WorkerOutcome InvalidTrialOutcome(WorkerOutcome outcome, string error) => outcome with
    {
        Status = "failed",
        Response = new(1, "failed", "research_result", BoundError(error), [], new Dictionary<string, string>(StringComparer.Ordinal), null, null, null, null, 0),
        StandardError = BoundError(outcome.StandardError) ?? "",
        OutputTruncated = outcome.OutputTruncated || outcome.StandardError?.Length > 8192
    };

    /// <summary>
    /// Returns true only if left minus right equals difference with no rounding. Each decimal is
    /// turned into an integer significand and scale, all three are raised to the largest scale, and
    /// the integers are compared exactly; for example, 1.5 − 1.25 = 0.25 becomes 150 − 125 = 25 at
    /// scale 2.
    /// </summary>
    private static bool ExactDifference(decimal left, decimal right, decimal difference)
    {
        static (BigInteger Significand, int Scale) ToRational(decimal value)
        {
            int[] bits = decimal.GetBits(value);
            // The first three ints hold the 96-bit magnitude from low to high; they are read as
            // unsigned so a set top bit is not taken as a sign.
            BigInteger magnitude = (BigInteger)(uint)bits[0] | ((BigInteger)(uint)bits[1] << 32) | ((BigInteger)(uint)bits[2] << 64);
            if ((bits[3] & unchecked((int)0x80000000)) != 0) magnitude = -magnitude;
            // Bit 31 of the flags word carries the sign, and bits 16–23 hold the power of ten that
            // divides the magnitude.
            return (magnitude, (bits[3] >> 16) & 0xff);
        }

        var (left_significand, left_scale) = ToRational(left);
        var (right_significand, right_scale) = ToRational(right);
        var (difference_significand, difference_scale) = ToRational(difference);
        int scale = Math.Max(Math.Max(left_scale, right_scale), difference_scale);
        return left_significand * BigInteger.Pow(10, scale - left_scale)
               - right_significand * BigInteger.Pow(10, scale - right_scale)
               == difference_significand * BigInteger.Pow(10, scale - difference_scale);
    }
}

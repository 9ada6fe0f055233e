/*
 * Runs a compiled strategy in a separate `dotnet` worker process and turns every result, including
 * each failure, into a `WorkerOutcome` status. `ExecuteAsync` checks the request and the runtime,
 * then creates a fresh owned directory. It copies the assembly and each input into that directory,
 * either hash-verified, hard-linked from a cache lease, or pinned for imported evidence. It then
 * writes `request.json` and launches the worker with the request and response paths. After a clean
 * exit it re-verifies every copied file and lease and checks the response against values it
 * recomputes itself: parameters, semantic identity and summary hash. The leases are released and
 * the directory is deleted only once the worker's exit has been confirmed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviTor.Engine;
using WelviTor.Strategies;

namespace WelviTor.StrategyHost;

/// <summary>Creates and supervises isolated strategy worker processes.</summary>
public sealed partial class WorkerClient
{
    /// <summary>
    /// These paths are normalized by `AbsolutePath` in the constructor, so each one must be fully
    /// qualified.
    /// </summary>
    private readonly string _dotnetPath;
    private readonly string _workerAssemblyPath;
    private readonly string _workRoot;
    /// <summary>
    /// When this is null, inputs are copied straight from their source paths instead of being
    /// leased from a cache.
    /// </summary>
    private readonly PreparedDataCache? inputCache;

    /// <summary>Creates a client using explicit .NET runtime, worker assembly, and scratch-root paths.</summary>
    /// <param name="inputCache">Optional raw-input cache.</param>
    public WorkerClient(string dotnetPath, string workerAssemblyPath, string workRoot,
        PreparedDataCache? inputCache = null)
    {
        // `AbsolutePath` throws `ArgumentException` for a blank or relative path, so a client can
        // never hold a relative path.
        _dotnetPath = AbsolutePath(dotnetPath);
        _workerAssemblyPath = AbsolutePath(workerAssemblyPath);
        _workRoot = AbsolutePath(workRoot);
        this.inputCache = inputCache;
    }

    /// <summary>Reports worker preparation and replay progress.</summary>
    public event Action<WorkerProgress>? Progress;

    /// <summary>
    /// Validates an artifact, strategy type and replay configuration against the worker runtime
    /// without starting a worker.
    /// </summary>
    public void ValidateInputs(CompiledStrategy artifact, string strategyType, ReplayConfig configuration)
    {
        // Runs the same checks `ExecuteAsync` makes before it creates a workspace, but throws
        // instead of returning an outcome, and it does not first round-trip the configuration
        // through its engine form.
        ValidateArtifact(artifact);
        StrategyInputRequirements.Validate(artifact, strategyType, configuration);
        RuntimeCompatibility.VerifyWorker(_workerAssemblyPath, artifact.Toolchain);
    }

    /// <summary>Inspects a verified strategy artifact without providing replay streams.</summary>
    public Task<WorkerOutcome> InspectAsync(CompiledStrategy artifact, string strategyType,
        IReadOnlyDictionary<string, string> parameters, TimeSpan timeout,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(artifact, "inspect", strategyType, parameters, null, [], timeout, cancellationToken);

    /// <summary>Runs a verified strategy artifact and ordered immutable input streams in isolation.</summary>
    public Task<WorkerOutcome> RunAsync(CompiledStrategy artifact, ReplayJob job, TimeSpan timeout,
        CancellationToken cancellationToken = default, bool background = false)
    {
        // `RunAsync` is not async, so a null job throws synchronously instead of becoming an
        // outcome.
        ArgumentNullException.ThrowIfNull(job);
        return ExecuteAsync(artifact, "replay", job.StrategyType, job.Parameters, job.Configuration,
            job.Streams, timeout, cancellationToken, background);
    }

    /// <summary>
    /// `inspect` passes a null configuration and no streams, so only `replay` reaches the
    /// input-requirement and result checks below.
    /// </summary>
    private async Task<WorkerOutcome> ExecuteAsync(CompiledStrategy artifact, string operation,
        string strategyType, IReadOnlyDictionary<string, string> parameters, ReplayConfig? configuration,
        IReadOnlyList<StreamFile> streams, TimeSpan timeout, CancellationToken cancellationToken,
        bool background = false)
    {
        // Thirty minutes passes; zero, a negative value or 61 minutes throws.
        // `Timeout.InfiniteTimeSpan` is negative but allowed. The check runs before the `try`, so
        // a bad timeout faults the returned task.
        if (timeout != Timeout.InfiniteTimeSpan && (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromHours(1)))
            throw new ArgumentOutOfRangeException(nameof(timeout),
                "Timeout must be infinite, or positive and at most one hour.");

        // Times the whole run, including copying and cleanup, and is read again at the final
        // return.
        var elapsed = Stopwatch.StartNew();
        // Cancellation before any work returns at once, touches no files and reports exit as
        // confirmed because no process exists.
        if (cancellationToken.IsCancellationRequested)
            return new WorkerOutcome(
                "cancelled", null, "", "", false, elapsed.Elapsed.TotalMilliseconds, null, true);

        // `ownedDirectory` stays null until the directory exists, so `finally` only cleans up what
        // this call created.
        string? ownedDirectory = null;
        // Starts true and turns false just before launch, so `finally` releases leases and deletes
        // files only when no worker could still be using them.
        var exitConfirmed = true;
        WorkerOutcome? resultOutcome = null;
        // Names the current phase; the general `catch` maps it to a status.
        var stage = "request";
        // These lists are filled by concurrent input callbacks and are disposed in `finally`.
        var inputLeases = new List<PreparedDataCache.Lease>();
        var replayPins = new List<ReplayFileLease>();
        try
        {
            ValidateArtifact(artifact);
            // The strategy type must be nonblank, carry no surrounding whitespace and have at most
            // 4096 characters; " Foo" is rejected.
            if (string.IsNullOrWhiteSpace(strategyType) || strategyType != strategyType.Trim()
                || strategyType.Length > 4096)
                throw new ArgumentException("An explicit, trimmed strategy type name is required.",
                    nameof(strategyType));
            // Takes a bounded ordinal copy, so later changes by the caller cannot alter the
            // request.
            var effectiveParameters = CopyParameters(parameters);
            ArgumentNullException.ThrowIfNull(streams);
            // A snapshot means the same streams are validated, copied and indexed even if the
            // caller's list changes.
            var inputSnapshot = streams.ToArray();
            var inputIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var input in inputSnapshot)
            {
                ArgumentNullException.ThrowIfNull(input);
                // IDs are compared ordinally, so "a" and "A" are distinct.
                if (string.IsNullOrWhiteSpace(input.Id) || input.Id != input.Id.Trim() || !inputIds.Add(input.Id))
                    throw new ArgumentException("Stream IDs must be nonempty, trimmed and ordinally unique.");
                // Called only for its fully-qualified check; the result is discarded.
                AbsolutePath(input.Path);
                RequireHash(input.Sha256, "stream SHA256");
                input.ImportedEvidence?.Validate();
            }
            // For replay, the configuration is normalized by a round trip through its engine form.
            // `ReplayThroughExclusive` is carried over separately so the caller's value survives.
            // A null configuration throws while the stage is still "request", which yields
            // `validation_error`.
            if (operation == "replay")
            {
                var through = configuration?.ReplayThroughExclusive;
                configuration = ReplayConfig.FromEngine(
                        (configuration ?? throw new ArgumentException("Replay configuration is required."))
                            .ToEngine())
                    with
                    { ReplayThroughExclusive = through };
            }
            // Requirement failures here report `input_error`.
            stage = "artifact";
            if (configuration is not null)
                StrategyInputRequirements.Validate(artifact, strategyType, configuration);
            // A worker or toolchain mismatch here becomes `infrastructure_error`.
            stage = "runtime";
            RuntimeCompatibility.VerifyWorker(_workerAssemblyPath, artifact.Toolchain);

            stage = "workspace";
            Directory.CreateDirectory(_workRoot);
            // A GUID in N format gives each run its own directory of 32 hex digits under the work
            // root.
            ownedDirectory = Path.Combine(_workRoot, $"run-{Guid.NewGuid():N}");
            Directory.CreateDirectory(ownedDirectory);

            stage = "artifact";
            var copiedAssembly = Path.Combine(ownedDirectory, "Strategy.dll");
            // The worker loads this verified copy, so a later change to the source assembly cannot
            // affect the run.
            await CopyVerifiedAsync(artifact.AssemblyPath, copiedAssembly, artifact.AssemblySha256,
                cancellationToken).ConfigureAwait(false);
            var copiedArtifact = artifact with { AssemblyPath = copiedAssembly };

            stage = "input";
            // Each callback writes only its own index in these arrays, so they need no lock.
            var copiedStreams = new StreamFile[inputSnapshot.Length];
            // Holds a lease only where a hard link succeeded; the post-run check uses it to choose
            // between a lease check and a full rehash.
            var linkedInputs = new PreparedDataCache.Lease?[inputSnapshot.Length];
            await InputPreparation.ForEachAsync(inputSnapshot.Length,
                async (index, stop) =>
                {
                    var original = inputSnapshot[index];
                    // The zero-padded index keeps request order in the name, so index 7 becomes
                    // `input-00000007.ndjson`.
                    var copyPath = Path.Combine(ownedDirectory, $"input-{index:D8}.ndjson");
                    if (original.ImportedEvidence is not null)
                    {
                        var pin = new ReplayFileLease(original);
                        // The pin is recorded before linking, so it is still disposed if
                        // `LinkOrCopyAsync` throws.
                        lock (replayPins) replayPins.Add(pin);
                        await pin.LinkOrCopyAsync(copyPath, original.Sha256, stop).ConfigureAwait(false);
                        copiedStreams[index] = original with { Path = copyPath };
                        return;
                    }
                    if (inputCache is null)
                    {
                        await CopyVerifiedAsync(original.Path, copyPath, original.Sha256, stop)
                            .ConfigureAwait(false);
                        copiedStreams[index] = original with { Path = copyPath };
                        return;
                    }
                    // Each cached input adds exactly one lease; the post-run count check depends
                    // on this.
                    var lease = await inputCache.AcquireRawAsync(original, stop).ConfigureAwait(false);
                    lock (inputLeases) inputLeases.Add(lease);
                    // If the hard link fails, the lease file is copied and the copy is hashed
                    // against the stream's expected SHA256.
                    if (ProtectedFile.TryCreateHardLink(copyPath, lease.Path)) linkedInputs[index] = lease;
                    else
                        await CopyVerifiedAsync(lease.Path, copyPath, original.Sha256, stop)
                            .ConfigureAwait(false);
                    copiedStreams[index] = original with { Path = copyPath };
                },
                cancellationToken, (done, total) => ReportProgress(
                    new WorkerProgress("Preparing worker inputs", done, total))).ConfigureAwait(false);

            // Uses schema version 1, which `ValidateResponse` requires of the reply.
            var request = new WorkerRequest(1, operation, copiedArtifact,
                strategyType, effectiveParameters, configuration, copiedStreams);
            var requestPath = Path.Combine(ownedDirectory, "request.json");
            var responsePath = Path.Combine(ownedDirectory, "response.json");
            stage = "request";
            // `CreateNew` with `FileShare.None` makes a pre-existing request file an error rather
            // than something to overwrite.
            await using (var requestStream = new FileStream(
                             requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(
                    requestStream, request, Protocol.JsonOptions, cancellationToken).ConfigureAwait(false);
            }

            // Runs `dotnet <worker> --request <path> --response <path>` inside the owned
            // directory; `ArgumentList` passes each path as one argument without manual quoting.
            var startInfo = new ProcessStartInfo(_dotnetPath) { WorkingDirectory = ownedDirectory };
            startInfo.ArgumentList.Add(_workerAssemblyPath);
            startInfo.ArgumentList.Add("--request");   startInfo.ArgumentList.Add(requestPath);
            startInfo.ArgumentList.Add("--response");  startInfo.ArgumentList.Add(responsePath);

            ProcessOutcome outcome;
            string status;
            WorkerResponse? response = null;
            var diagnostics = "";
            var diagnosticsTruncated = false;
            stage = "launch";
            // From here until the outcome is read, any exception leaves the leases held and the
            // directory retained.
            exitConfirmed = false;
            ReportProgress(new WorkerProgress("Starting replay", 0, null));
            var processTask = ProcessRunner.RunAsync(startInfo, timeout, cancellationToken, background);
            // The watcher is given `processTask` so it can end with the process; both are awaited
            // before the outcome is used.
            var progressTask = WatchProgressAsync(ownedDirectory, processTask, cancellationToken);
            outcome = await processTask.ConfigureAwait(false);
            await progressTask.ConfigureAwait(false);
            exitConfirmed = outcome.ProcessExited;
            diagnostics = outcome.StandardError;
            diagnosticsTruncated = outcome.OutputTruncated;
            // Cancellation wins, then timeout. A termination error or an unconfirmed exit gives
            // `infrastructure_error` when no process ID exists, otherwise `worker_crashed`. Exit
            // code 0 gives "pending", which means the response is still to be checked, and any
            // other exit code gives `worker_crashed`.
            status = outcome.Cancelled ? "cancelled"
                : outcome.TimedOut ? "timed_out"
                : outcome.TerminationError is not null || !outcome.ProcessExited
                    ? outcome.ProcessId is null ? "infrastructure_error" : "worker_crashed"
                    : outcome.ExitCode == 0 ? "pending" : "worker_crashed";
            if (status == "pending")
            {
                try
                {
                    ReportProgress(new WorkerProgress("Verifying worker results", 0, null));
                    // The assembly copy is rehashed to detect changes made while the worker ran.
                    await VerifyFileAsync(copiedArtifact.AssemblyPath, copiedArtifact.AssemblySha256,
                        cancellationToken).ConfigureAwait(false);
                    // With a cache, the lease count must equal the number of non-imported streams,
                    // and any lease that is no longer current counts as a replaced input.
                    if (inputCache is not null &&
                        (inputLeases.Count != copiedStreams.Count(x => x.ImportedEvidence is null) ||
                         inputLeases.Any(lease => !lease.IsCurrent)))
                        throw new InvalidDataException("A protected cached input was replaced.");
                    if (replayPins.Any(pin => !pin.IsCurrent))
                        throw new InvalidDataException("An imported input was replaced during replay.");
                    // Unlinked copies are fully rehashed. Linked ones are checked through their
                    // lease, and imported ones were already checked through their pins.
                    await InputPreparation.ForEachAsync(copiedStreams.Length,
                            async (index, stop) =>
                            {
                                stop.ThrowIfCancellationRequested();
                                var input = copiedStreams[index];
                                if (input.ImportedEvidence is not null) return;
                                var lease = linkedInputs[index];
                                if (lease is null)
                                    await VerifyFileAsync(input.Path, input.Sha256, stop).ConfigureAwait(false);
                                else if (!lease.Matches(input.Path))
                                    throw new InvalidDataException(
                                        "A cached worker input was replaced.");
                            },
                            cancellationToken,
                            null)
                        .ConfigureAwait(false);
                    // The response is read only after every input has passed, and the worker's own
                    // status is adopted only after `ValidateResponse` succeeds.
                    response = await WorkerResponseFile.ReadAsync(responsePath, cancellationToken)
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    ValidateResponse(response, request, cancellationToken);
                    status = response.Status;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    status = "cancelled";
                    response = null;
                }
                catch (Exception error)
                {
                    status = "worker_crashed";
                    response = null;
                    diagnostics = AppendError(diagnostics,
                        "Invalid or missing worker response: " + Describe(error),
                        ref diagnosticsTruncated);
                }
            }
            // A termination error goes both into the error text and into a `HOST0002` diagnostic.
            if (outcome.TerminationError is not null)
                diagnostics = AppendError(diagnostics, outcome.TerminationError, ref diagnosticsTruncated);
            resultOutcome = new WorkerOutcome(
                status, response, outcome.StandardOutput, diagnostics, diagnosticsTruncated,
                elapsed.Elapsed.TotalMilliseconds, outcome.ProcessId, outcome.ProcessExited)
            { Diagnostics = outcome.TerminationError is null ? null : [new CompilerDiagnostic("HOST0002", "error", outcome.TerminationError, null, null, null)] };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // `exitConfirmed` shows whether the worker's exit was seen before cancellation.
            resultOutcome = new WorkerOutcome("cancelled", null, "", "", false,
                elapsed.Elapsed.TotalMilliseconds, null, exitConfirmed);
        }
        catch (Exception error)
        {
            // An `IOException` during "artifact" gives `input_error`. An `ArgumentException`
            // during "request" gives `validation_error`, but the same exception during "runtime"
            // gives `infrastructure_error`.
            var status = stage is "artifact" or "input" ? "input_error"
                : stage == "request" &&
                  (error is ArgumentException or NotSupportedException) ? "validation_error"
                : "infrastructure_error";
            resultOutcome = new WorkerOutcome(status, Failure(status, stage, error), "", "", false,
                elapsed.Elapsed.TotalMilliseconds, null, exitConfirmed);
        }
        finally
        {
            // While exit is unconfirmed, the leases stay held so that files the worker may still
            // read stay protected.
            if (exitConfirmed)
            {
                foreach (var lease in inputLeases) lease.Dispose();
                foreach (var pin in replayPins) pin.Dispose();
            }
            if (ownedDirectory is not null)
            {
                string? cleanupError = null;
                if (exitConfirmed)
                {
                    try { await RemoveOwnedDirectoryAsync(ownedDirectory).ConfigureAwait(false); }
                    catch (Exception error)
                    { cleanupError = "Could not remove owned worker directory: " + Describe(error); }
                }
                else cleanupError = "Owned worker directory retained because root process exit was not confirmed: " +
                                    ownedDirectory;
                if (cleanupError is not null)
                {
                    // Supplies an outcome if none was set before cleanup failed.
                    resultOutcome ??= new WorkerOutcome("infrastructure_error", null, "", "", false,
                        elapsed.Elapsed.TotalMilliseconds, null, exitConfirmed);
                    var truncated = resultOutcome.OutputTruncated;
                    var diagnostics = AppendError(resultOutcome.StandardError, cleanupError, ref truncated);
                    // A cleanup failure turns `succeeded` or `validation_error` into
                    // `infrastructure_error` with a "cleanup" failure response that keeps any
                    // earlier error text. Every other status keeps its status and response and
                    // only gains the message.
                    resultOutcome = resultOutcome with
                    {
                        Status = resultOutcome.Status is "succeeded" or "validation_error"
                            ? "infrastructure_error" : resultOutcome.Status,
                        Response = resultOutcome.Status is "succeeded" or "validation_error"
                            ? Failure("infrastructure_error", "cleanup",
                                new IOException((resultOutcome.Response?.Error is { } error
                                    ? error + " | " : "") + cleanupError))
                            : resultOutcome.Response,
                        StandardError = diagnostics,
                        OutputTruncated = truncated
                    };
                }
            }
        }

        // Recomputed here so the elapsed time includes cleanup.
        return resultOutcome with { ElapsedMilliseconds = elapsed.Elapsed.TotalMilliseconds };
    }

    /// <summary>
    /// Checks bounded fields first, then each parameter declaration. A failure response must carry
    /// error text and no result. A success is checked against the parameters, identity and summary
    /// recomputed by the host, not against the worker's own claims.
    /// </summary>
    private void ValidateResponse(WorkerResponse response, WorkerRequest request, CancellationToken token)
    {
        if (response.SchemaVersion != 1 ||
            response.Status is not ("succeeded" or "validation_error" or "input_error" or "strategy_error"
                or "infrastructure_error")
            || string.IsNullOrWhiteSpace(response.Stage) || response.Stage.Length > 128 ||
            response.Error is { Length: > 8192 }
            || !double.IsFinite(response.ReplayMilliseconds) || response.ReplayMilliseconds < 0
            || response.ParameterSchema is null || response.EffectiveParameters is null
            || response.ParameterSchema.Length > 128 || response.EffectiveParameters.Count > 128)
            throw new InvalidDataException("Worker response has invalid version, status or bounded fields.");
        foreach (var p in response.ParameterSchema)
            if (p is null || p.Name is null || p.Name.Length > 64
                || p.DefaultValue is null || p.DefaultValue.Length > 4096
                || p.Minimum is { Length: > 4096 }
                || p.Maximum is { Length: > 4096 }
                || p.Step is { Length: > 4096 }
                || p.DisplayName is { Length: > 128 }
                || p.Group is { Length: > 128 }
                || p.Choices is { } choices
                && (choices.Count is < 1 or > 64 || choices.Any(x => x is null || x.Length > 128)))
                throw new InvalidDataException("Worker response parameter declaration exceeds protocol bounds.");
        // Reuses the host's parameter bounds on the returned values; a violation throws
        // `ArgumentException`.
        CopyParameters(response.EffectiveParameters);
        if (response.Status != "succeeded")
        {
            if (string.IsNullOrWhiteSpace(response.Error) || response.Result is not null ||
                response.Summary is not null || response.SummarySha256 is not null)
                throw new InvalidDataException(
                    "Failure response is incomplete or carries a successful replay result.");
            return;
        }
        if (response.Error is not null || response.Stage != "complete" || response.Identity is null)
            throw new InvalidDataException("Successful response is incomplete.");
        // Wraps the returned schema in a strategy, so the inherited `ConfigureParameters` derives
        // effective parameters on the host.
        var returnedSchema = new ReturnedSchemaValidator(response.ParameterSchema);
        returnedSchema.ConfigureParameters(request.Parameters);
        // The two sets must have the same count, and each key must have an identical value.
        if (returnedSchema.EffectiveParameters.Count != response.EffectiveParameters.Count ||
            returnedSchema.EffectiveParameters.Any(
                item => !response.EffectiveParameters.TryGetValue(item.Key, out var value) || value != item.Value))
            throw new InvalidDataException(
                "Worker returned parameters that differ from independently validated effective parameters.");
        var expectedIdentity = Protocol.CreateExpectedIdentity(
            request.Artifact, request.StrategyType, returnedSchema.EffectiveParameters,
            request.Configuration, request.Streams, progress =>
            {
                // Checking cancellation inside the progress callback lets a cancel interrupt
                // identity computation.
                token.ThrowIfCancellationRequested();
                ReportProgress(progress with { Stage = "Verifying returned input identity" });
            });
        if (response.Identity != expectedIdentity)
            throw new InvalidDataException(
                "Worker semantic identity does not match the submitted artifact, configuration and verified inputs.");
        if (request.Operation == "inspect")
        {
            // An inspection must return no result or summary and exactly 0 replay milliseconds.
            if (response.Result is not null || response.Summary is not null ||
                response.SummarySha256 is not null || response.ReplayMilliseconds != 0)
                throw new InvalidDataException("Inspection unexpectedly returned replay output.");
            return;
        }
        if (response.Result is null || response.Summary is null || response.SummarySha256 is null)
            throw new InvalidDataException("Replay success is missing its complete result or summary.");
        if (response.Result.EventsProcessed < 0 || response.Result.Fills < 0 ||
            response.Result.Portfolio is null || response.Result.PendingOrders is null ||
            response.Result.Portfolio.Positions is null || response.Result.Portfolio.CashBalances is null ||
            response.Result.Portfolio.Currency != request.Configuration.Currency)
            throw new InvalidDataException("Replay result is structurally invalid.");
        // The equity trace must be present exactly when the request asked for it, and it must
        // start from the requested initial cash.
        if (request.Configuration.CaptureEquityTrace != (response.Result.EquityTrace is not null))
            throw new InvalidDataException("Worker equity trace presence differs from the request.");
        if (response.Result.EquityTrace is { } trace)
        {
            if (trace.InitialEquity != request.Configuration.InitialCash)
                throw new InvalidDataException("Worker equity trace baseline differs from the request.");
            WelviTor.Engine.EquityTraceCollector.ValidateAndCopy(trace, response.Result);
        }
        TradeHistory.ValidateAndCopy(response.Result, request.Configuration.CaptureTradeHistory);
        var expectedSummary = response.Result.ToDeterministicSummary();
        // The summary must equal the result's deterministic summary, and its hash must match the
        // SHA256 of that summary's UTF-8 bytes.
        if (response.Summary != expectedSummary ||
            response.SummarySha256 != Protocol.HashBytes(Encoding.UTF8.GetBytes(expectedSummary)))
            throw new InvalidDataException(
                "Worker summary or summary SHA256 does not match its complete result.");
    }

    /// <summary>
    /// Keys are compared ordinally. At most 128 entries are allowed, names must be nonblank with at
    /// most 64 characters, and values must be non-null with at most 4096 characters. A duplicate
    /// key throws. The `copy.Count == 128` test caps the copy even if enumeration yields more pairs
    /// than `Count` reported.
    /// </summary>
    private static Dictionary<string, string> CopyParameters(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (parameters.Count > 128) throw new ArgumentException("At most 128 parameters may be supplied.");
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in parameters)
            if (copy.Count == 128 || string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 64 ||
                pair.Value is null || pair.Value.Length > 4096 || !copy.TryAdd(pair.Key, pair.Value))
                throw new ArgumentException(
                    "Supplied parameters must have unique bounded names and non-null bounded values.");
        return copy;
    }
    /// <summary>
    /// Checks fields only and never opens the assembly file; the hash is checked when the assembly
    /// is copied.
    /// </summary>
    private static void ValidateArtifact(CompiledStrategy artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        AbsolutePath(artifact.AssemblyPath);
        RequireHash(artifact.AssemblySha256, "assembly SHA256");
        RequireHash(artifact.SourceSha256, "source SHA256");
        ArgumentNullException.ThrowIfNull(artifact.Toolchain);
        RequireHash(artifact.Toolchain.CompilerSha256, "compiler SHA256");
        RequireHash(artifact.Toolchain.ReferenceSha256, "reference SHA256");
        RequireHash(artifact.Toolchain.EngineSha256, "engine SHA256");
        RequireHash(artifact.Toolchain.ApiSha256, "API SHA256");
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.LogicalName);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.Toolchain.SdkVersion);
    }
    /// <summary>
    /// Rejects relative paths and returns the normalized form, so "/a/b/../c" becomes "/a/c".
    /// </summary>
    private static string AbsolutePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("A fully qualified file or directory path is required.", nameof(path));
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Requires exactly 64 lowercase hex characters, the form `Convert.ToHexStringLower` produces
    /// in `VerifyFileAsync`; an uppercase digest is rejected.
    /// </summary>
    private static void RequireHash(string? hash, string label)
    {
        if (hash is null || hash.Length != 64 || hash.Any(c =>
                c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException(label + " must be a lowercase SHA256 digest.");
    }

    /// <summary>
    /// The destination must not exist yet. The hash is taken from the written copy, so it covers
    /// exactly what the worker will read.
    /// </summary>
    private static async Task CopyVerifiedAsync(string source, string destination, string expectedHash,
        CancellationToken cancellationToken)
    {
        await using (var input = new FileStream(AbsolutePath(source), FileMode.Open, FileAccess.Read,
                         FileShare.Read, 65_536, FileOptions.Asynchronous | FileOptions.SequentialScan))
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                         FileShare.None, 65_536, FileOptions.Asynchronous))
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        await VerifyFileAsync(destination, expectedHash, cancellationToken).ConfigureAwait(false);
    }
    private static async Task VerifyFileAsync(string path, string expectedHash, CancellationToken token)
    {
        // Streams the file through SHA256; a mismatch names only the file, not its directory.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            65_536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = Convert.ToHexStringLower(
            await SHA256.HashDataAsync(input, token).ConfigureAwait(false));
        if (hash != expectedHash)
            throw new InvalidDataException("SHA256 mismatch for copied file '" + Path.GetFileName(path) + "'.");
    }

    /// <summary>
    /// Builds a schema-version-1 failure with an empty schema, empty parameters, no result and 0
    /// replay milliseconds.
    /// </summary>
    private static WorkerResponse Failure(string status, string stage, Exception error) => new(
        1, status, stage, Describe(error), [],
        new Dictionary<string, string>(StringComparer.Ordinal), null, null, null, null, 0);

    /// <summary>
    /// Cuts the text to 8192 characters, the same bound `ValidateResponse` places on a worker's
    /// error.
    /// </summary>
    private static string Describe(Exception error)
    {
        var text = error.GetType().Name + ": " + error.Message;
        return text.Length <= 8192
            ? text : text[..8192];
    }

    /// <summary>
    /// Joins with a newline unless `previous` is empty. If `previous` holds 65,000 characters and
    /// `message` holds 1,000, the join of 66,001 characters is cut to 65,536 and `truncated`
    /// becomes true; the flag is never reset to false.
    /// </summary>
    private static string AppendError(string previous, string message, ref bool truncated)
    {
        var joined = previous + (previous.Length == 0 ? "" : "\n") + message;
        if (joined.Length <= 65_536) return joined;
        truncated = true;
        return joined[..65_536];
    }

    private void ReportProgress(WorkerProgress value)
    {
        // Each handler is called separately, so one that throws does not skip the handlers after
        // it.
        foreach (var handler in Progress?.GetInvocationList() ?? [])
        {
            try { ((Action<WorkerProgress>)handler)(value); }
            catch (Exception)
            {
                // A faulty handler must not stop the replay supervisor.
            }
        }
    }

    /// <summary>
    /// Only the returned parameter schema is used here; this strategy is never replayed, and
    /// `OnEvent` throws.
    /// </summary>
    private sealed class ReturnedSchemaValidator(StrategyParameter[] schema) : ResearchStrategy
    {
        public override IReadOnlyList<StrategyParameter> Parameters { get; } = schema;
        public override void OnEvent(ReplayContext context, MarketEvent marketEvent) =>
            throw new NotSupportedException();
    }
}

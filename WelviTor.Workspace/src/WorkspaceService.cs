/*
 * Runs a backtest, optimization or research workflow over catalog datasets through an executor,
 * then stores the request and outcome as size-bounded, SHA-256 receipted JSON under runs/<runId>.
 * RunCoreAsync checks inputs, leases and validates datasets, prepares replay streams, dispatches
 * on the operation, folds cancellation and cleanup into one status, then persists and re-reads the
 * result through ReadVerifiedRun. Outcomes too large for one document are split, with each worker
 * outcome in its own gzip file listed in workers.json. DeleteRun moves a result into
 * deleted-results and removes only recognized files. CheckPath guards file system access against
 * reparse points.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Data;
using WelviTor.Engine;
using WelviTor.Research;
using WelviTor.StrategyHost;

namespace WelviTor.Workspace;

/// <summary>Runs complete workflows and writes exact input/output evidence.</summary>
public sealed partial class WorkspaceService
{
    /// <summary>
    /// Budget for each request, outcome and index JSON document, 128 MiB = 134,217,728 bytes;
    /// BoundedWriteStream enforces it on writes and ReadBytes on reads.
    /// </summary>
    private const long MaximumDocumentBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Full, normalized workspace root; runs, staging, workflows and deleted-results are all
    /// combined under it.
    /// </summary>
    private readonly string root;
    private readonly IResearchExecutor executor;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Optional shared preparation cache; when present, the catalog, the replay snapshot and both
    /// coordinators receive it and progress text reports its hit count.
    /// </summary>
    private readonly PreparedDataCache? inputCache;

    /// <summary>Recomputes a stored run's complete referenced evidence.</summary>
    /// <param name="expected">The receipt returned when the run was originally opened or saved.</param>
    /// <returns>The checked request, outcome, and worker evidence size in bytes.</returns>
    /// <exception cref="InvalidDataException">A durable file changed, is truncated, or violates its bounded schema.</exception>
    public long VerifyUnchangedRunEvidence(RunReceipt expected)
    {
        // The id is restricted to 32 lowercase hex characters before it is combined into a path,
        // so the run directory stays a direct child of runs.
        ValidateRunId(expected.RunId);
        var directory = Path.Combine(root, "runs", expected.RunId);
        CheckPath(directory);
        // The on-disk receipt is re-read and compared with the caller's copy using its equality
        // operator; any differing field, including a changed worker index hash, stops
        // verification.
        var current = ReadReceipt(directory, expected.RunId);
        if (current != expected)
            throw new InvalidDataException("Saved result receipt changed; reopen the result to verify it again.");
        // CheckFile returns each file's length after hashing it, so the running total starts as
        // request plus outcome size; for example, a 2,000-byte request and a 50,000-byte outcome
        // give 52,000.
        long bytes = CheckFile(Path.Combine(directory, "request.json"), current.RequestFileSha256, MaximumDocumentBytes)
            + CheckFile(Path.Combine(directory, "outcome.json"), current.OutcomeFileSha256, MaximumDocumentBytes);
        // Only split (schema 2) runs have worker files. Each one's compressed size and hash are
        // checked against the index, but the total adds the index's JsonBytes, the expanded JSON
        // length, without decompressing. The checked addition throws OverflowException instead of
        // wrapping.
        if (current.SchemaVersion == 2)
            foreach (var (file, evidence) in ReadWorkerEvidenceIndex(directory, current))
                if (CheckFile(Path.Combine(directory, WorkerFolder, file),
                              evidence.Sha256, MaximumWorkerEvidenceBytes) != evidence.Bytes)
                    throw new InvalidDataException("Saved worker evidence size changed.");
                else bytes = checked(bytes + evidence.JsonBytes);
        return bytes;
    }

    /// <summary>
    /// Size is tested before hashing, so an oversized file is rejected without reading it; the
    /// digest is compared as lowercase hex with ordinal string equality, and the length is returned
    /// only on a match.
    /// </summary>
    private static long CheckFile(string path, string expectedHash,
        long maximumBytes = MaximumDocumentBytes)
    {
        CheckPath(path);
        // FileShare.Read lets other readers open the file but refuses writers while it is being
        // hashed.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (source.Length > maximumBytes)
            throw new InvalidDataException("Saved evidence exceeds its file budget.");
        return Convert.ToHexStringLower(SHA256.HashData(source)) != expectedHash
            ? throw new InvalidDataException("Saved run file hash does not match its receipt.")
            : source.Length;
    }

    /// <summary>Creates a service for an absolute workspace root.</summary>
    /// <param name="absoluteWorkspaceRoot">Absolute root for data, staging, and completed results.</param>
    /// <param name="executor">Interchangeable execution backend.</param>
    /// <param name="timeProvider">Optional clock for deterministic tests.</param>
    public WorkspaceService(string absoluteWorkspaceRoot, IResearchExecutor executor,
        TimeProvider? timeProvider = null, PreparedDataCache? inputCache = null)
    {
        // The root must be non-blank and fully qualified; a relative path throws before any file
        // system access.
        ArgumentException.ThrowIfNullOrWhiteSpace(absoluteWorkspaceRoot);
        if (!Path.IsPathFullyQualified(absoluteWorkspaceRoot))
            throw new ArgumentException("Workspace root must be absolute.");
        // GetFullPath collapses segments such as "..", so later Path.Combine results and
        // DeleteRun's parent-directory comparisons work on a canonical string.
        root = Path.GetFullPath(absoluteWorkspaceRoot);
        CheckPath(root);
        this.executor = executor ?? throw new ArgumentNullException(nameof(executor));
        // Without a supplied clock the system clock is used for wall time and monotonic
        // timestamps.
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.inputCache = inputCache;
        // The catalog shares this root and clock; ReuseVerifiedData is enabled exactly when a
        // preparation cache is supplied.
        Catalog = new DataCatalog(root, this.timeProvider)
        {
            ReuseVerifiedData = inputCache is not null,
            PreparationCache = inputCache
        };
    }

    /// <summary>Exposes the workspace's data catalog and importer.</summary>
    public DataCatalog Catalog { get; }

    /// <summary>Raised on a worker thread; subscribers must marshal to their UI context.</summary>
    public event Action<WorkerProgress>? Progress;

    /// <summary>Raised during an optimization workflow on a worker thread.</summary>
    public event Action<SearchTrialProgress>? SearchTrialProgress;

    /// <summary>
    /// Each subscriber is invoked on its own and any exception it throws is swallowed, so one
    /// failing handler neither skips later handlers nor aborts the workflow; a null event
    /// enumerates an empty list.
    /// </summary>
    private void ReportSearchTrial(SearchTrialProgress value)
    {
        foreach (var action in SearchTrialProgress?.GetInvocationList() ?? [])
            try { ((Action<SearchTrialProgress>)action)(value); }
            catch (Exception) { }
    }

    /// <summary>
    /// Same isolation as ReportSearchTrial, for general workflow progress.
    /// </summary>
    private void ReportProgress(WorkerProgress value)
    {
        foreach (var action in Progress?.GetInvocationList() ?? [])
            try { ((Action<WorkerProgress>)action)(value); }
            catch (Exception) { }
    }

    /// <summary>Executes a complete verified selection snapshot without blocking the caller.</summary>
    public Task<WorkspaceOutcome> RunAsync(WorkspaceRequest request,
        CancellationToken cancellationToken = default) =>
        RunCoreAsync(WorkspaceProtocol.Snapshot(request), cancellationToken);

    /// <summary>
    /// Receives an already snapshotted request; every step up to the try block throws to the caller
    /// instead of producing a saved failed outcome.
    /// </summary>
    private async Task<WorkspaceOutcome> RunCoreAsync(WorkspaceRequest request,
        CancellationToken cancellationToken)
    {
        // RunMode is overwritten from Operation so the configuration cannot disagree with the
        // requested workflow; an unknown operation throws ArgumentOutOfRangeException before any
        // work starts.
        request = request with
        {
            Configuration = request.Configuration with
            {
                RunMode = request.Operation switch
                {
                    WorkflowOperation.Backtest => StrategyRunMode.Backtest,
                    WorkflowOperation.Optimize => StrategyRunMode.Optimize,
                    WorkflowOperation.Research => StrategyRunMode.Research,
                    _ => throw new ArgumentOutOfRangeException(nameof(request.Operation))
                }
            }
        };
        // The overall deadline starts here, so dataset acquisition, inspection and validation all
        // consume the same timeout as the worker run.
        using var overall = new CancellationTokenSource(request.TimeoutMilliseconds);
        // The linked token fires on either caller cancellation or the deadline; later status logic
        // tells the two apart by checking cancellationToken itself.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, overall.Token);
        var stop = linked.Token;
        CheckPath(root);
        // Serialization must fit the same 128 MiB budget that bounds the file writer.
        using (var sizer = new BoundedWriteStream(Stream.Null, MaximumDocumentBytes))
            JsonSerializer.Serialize(sizer, request, Protocol.JsonOptions);
        stop.ThrowIfCancellationRequested();
        ReportProgress(new WorkerProgress("Checking strategy data requirements", 0));
        // Executor-side input validation happens before timing starts, and its exceptions reach
        // the caller directly.
        executor.ValidateInputs(request.Artifact, request.StrategyType, request.Configuration);
        // Start time is normalized to a zero UTC offset, which ReadVerifiedRun later requires.
        var started = timeProvider.GetUtcNow().ToUniversalTime();
        // Monotonic timestamp used to derive a logical finish time if the wall clock moves
        // backwards.
        long startedTicks = timeProvider.GetTimestamp();
        // Keep streams open through replay, persistence, and the final checksummed read-back.
        using var leases = new DatasetLeases();
        // Input preparation is intentionally bounded and deterministic so file order and
        // cancellation do not vary with the host's concurrent file-system completion order.
        var selected = new VerifiedDataset[request.DatasetIds.Length];
        // Baseline for the progress text, so only cache hits from this run are shown; a counter of
        // 10 here that reads 13 later reports "3 reused".
        long verificationHits = Catalog.VerificationCacheHits;
        // Each callback writes only its own index slot, so the array keeps request order whatever
        // the completion order; the shared lease list is the only shared mutable state, hence the
        // lock.
        await InputPreparation.ForEachAsync(selected.Length, async (index, token) =>
        {
            // Executors that check imported data during replay get a replay lease without upfront
            // verification; other executors get a fully verified lease.
            var lease = await (executor.VerifiesImportedInputsDuringReplay
                ? Catalog.AcquireForReplayAsync(request.DatasetIds[index], token)
                : Catalog.AcquireVerifiedAsync(request.DatasetIds[index], token)).ConfigureAwait(false);
            // The lease is registered before its dataset is used, so the DatasetLeases using block
            // disposes every acquired lease even if a later acquisition or validation throws.
            lock (leases.Items) leases.Items.Add(lease);
            selected[index] = lease.Dataset;
        }, stop, (done, total) =>
            ReportProgress(new WorkerProgress(executor.VerifiesImportedInputsDuringReplay
                ? "Opening imported data · integrity checked during replay"
                : Catalog.VerificationCacheHits > verificationHits
                ? $"Verifying selected data · {Catalog.VerificationCacheHits - verificationHits:N0} reused"
                : "Verifying selected data", done, total))).ConfigureAwait(false);
        // Ordinal StreamId order makes the dataset list, and so the data identity hash,
        // independent of the caller's selection order.
        var selections = selected
            .OrderBy(static value => value.Manifest.Metadata.StreamId, StringComparer.Ordinal)
            .ToArray();
        // The validated manifests in this sorted order feed DataIdentity, the contract check and
        // the compatibility check.
        var datasets = selections.Select(static value => DataProtocol.ValidateManifest(value.Manifest)).ToArray();
        string dataSha256 = WorkspaceProtocol.DataIdentity(datasets);
        // A null requirement means the strategy declares no symbol parameter, and the contract
        // check receives null.
        var dataRequirement = executor.ReadDataRequirement(
            request.Artifact, request.StrategyType);
        var effectiveParameters = request.Parameters;
        // Inspection runs only when a symbol parameter is declared and neither a fixed parameter
        // nor a search domain supplies it; otherwise the request parameters are used as they
        // stand.
        if (dataRequirement is not null && !effectiveParameters.ContainsKey(dataRequirement.SymbolParameter)
            && !request.Domains.Any(x => x.Name == dataRequirement.SymbolParameter))
        {
            // Resolve built-ins, .NET defaults, and fixed values.
            var inspected = await executor.InspectAsync(request.Artifact, request.StrategyType,
                request.Parameters, TimeSpan.FromMinutes(1), stop).ConfigureAwait(false);
            // Inspection is accepted only when the outer status, process exit and response status
            // all succeed; a null result also fails. The message prefers the response error, then
            // the outer status.
            if (inspected?.Status != "succeeded" || !inspected.ProcessExited || inspected.Response?.Status != "succeeded")
                throw new InvalidOperationException("Cannot validate strategy data requirements. " +
                    (inspected?.Response?.Error ?? inspected?.Status));
            effectiveParameters = inspected.Response.EffectiveParameters!;
        }
        // Both checks throw on any mismatch; they run outside the try block, so the caller
        // receives the exception and no run is saved.
        StrategyDatasetContract.Validate(dataRequirement, datasets, effectiveParameters, request.Domains);
        ValidateCompatibility(request.Configuration, datasets);
        // Preserve the manifest order selected above. Every replay computation uses the serialized
        // list, so exported trial evidence can refer to the same order it reports.
        request = request with { DatasetIds = datasets.Select(static value => value.DatasetId).ToArray() };
        // Identity is computed after DatasetIds is rewritten into manifest order, matching how
        // ReadVerifiedRun recomputes it from the stored request.
        string requestSha256 = WorkspaceProtocol.RequestIdentity(request, dataSha256);
        // GUID "N" format gives exactly the 32 lowercase hex characters that ValidateRunId and
        // ListRunIds accept.
        string runId = Guid.NewGuid().ToString("N");
        // A failed outcome carrying every dataset manifest but no worker results must fit in
        // 134,152,192 bytes (128 MiB minus 65,536), so a selection whose manifests alone leave
        // less headroom is rejected before any worker starts.
        using (var sizer = new BoundedWriteStream(Stream.Null, MaximumDocumentBytes - 65536))
            JsonSerializer.Serialize(sizer, new WorkspaceOutcome(1, runId, request.Operation.ToString(),
                "failed", started, started, requestSha256, dataSha256, datasets, null, null, null, null),
                Protocol.JsonOptions);
        // The wrapper's AllExited flag decides in the finally block whether the prepared snapshot
        // may be disposed.
        var trackingExecutor = new ExitTrackingExecutor(this.executor);
        WorkerOutcome? backtest = null;
        SearchResult? search = null;
        ResearchResult? research = null;
        DatasetSnapshot? snapshot = null;
        // The status stays "failed" unless a workflow branch assigns one, so an exception before
        // the switch leaves a failed outcome.
        string status = "failed";
        string? error = null;
        // Scratch directory for replay snapshots and coordinator work, separate from staging and
        // runs.
        string workflows = Path.Combine(root, "workflows");
        try
        {
        // This check is inside the try, so cancellation from here on becomes a saved "cancelled"
        // or "timed_out" outcome rather than an exception.
        stop.ThrowIfCancellationRequested();
        CheckPath(workflows);
        Directory.CreateDirectory(workflows);
        // The empty with expression makes a shallow copy of each stream record, so reassigning
        // streams below never alters the selections.
        var streams = selections.Select(static value => value.Stream with { }).ToArray();
        var configuration = request.Configuration;
        // Sort heterogeneous streams into replay clock order before aligned workers read them.
        if (datasets
            .Where(static x => x.Metadata.Kind is DataKind.Bar or DataKind.Trade or DataKind.Quote or DataKind.JpxAuction)
            .GroupBy(static x => (x.Metadata.Instrument.Symbol, x.Metadata.Kind))
            .Any(static x => x.Count() > 1))
        {
            streams = selections
                .OrderBy(static x => x.Manifest.Events.FirstUtc)
                .ThenBy(static x => x.Stream.Id, StringComparer.Ordinal)
                .Select(static (value, index) => value.Stream with { Id = $"chunk_{index:D6}" })
                .ToArray();
        }
        // A snapshot is prepared for every backtest and for any windowed run; an unwindowed
        // optimize or research run passes the catalog streams directly.
        if (request.Operation == WorkflowOperation.Backtest || request.Window is not null)
        {
            ReportProgress(new WorkerProgress("Preparing replay inputs", 0));
            // Cache hit baseline, used the same way as the verification baseline above.
            long preparationHits = inputCache?.Hits ?? 0;
            var hot = await DatasetSnapshot.CreateAsync(
                streams, workflows, stop, (done, total) => ReportProgress(new WorkerProgress(
                    inputCache?.Hits > preparationHits
                        ? $"Preparing replay inputs · {inputCache.Hits - preparationHits:N0} reused"
                        : "Preparing replay inputs", done, total)), inputCache).ConfigureAwait(false);
            // Assigned before any later step can throw, so the finally block can dispose the
            // snapshot.
            snapshot = hot;
            streams = hot.Streams;
            // The else belongs to the inner condition. A backtest on a replay-verifying executor
            // keeps the full snapshot and limits replay through WarmupBefore and
            // ReplayThroughExclusive; every other windowed run slices the snapshot and sets only
            // WarmupBefore.
            if (request.Window is not null)
                if (request.Operation == WorkflowOperation.Backtest
                    && executor.VerifiesImportedInputsDuringReplay)
                    configuration = configuration with
                    {
                        WarmupBefore = request.Window.Start,
                        ReplayThroughExclusive = request.Window.End
                    };
                else
                {
                var slice = await hot.SliceAsync("window", request.Window, stop, true,
                    (done, total) => ReportProgress(
                        new WorkerProgress("Selecting replay dates", done, total))).ConfigureAwait(false);
                streams = slice.Streams;
                configuration = configuration with { WarmupBefore = request.Window.Start };
                }
        }
        stop.ThrowIfCancellationRequested();
        // Built from the possibly windowed configuration and streams; optimize and research use
        // it, while the backtest branch builds its own job.
        var searchRequest = new SearchRequest(request.Artifact, request.StrategyType, request.Parameters,
            request.Domains, configuration, streams, request.Options);
        switch (request.Operation)
        {
            case WorkflowOperation.Backtest:
                // Parameters are copied into an ordinal dictionary, and ReplayThroughExclusive is
                // set again on the converted replay configuration. Each call gets the whole
                // request timeout, while stop also carries the overall deadline.
                var outcome = await trackingExecutor.RunAsync(request.Artifact,
                    new ReplayJob(request.StrategyType, new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal),
                        ReplayConfig.FromEngine(configuration.ToEngine())
                            with { ReplayThroughExclusive = configuration.ReplayThroughExclusive },
                        streams), TimeSpan.FromMilliseconds(request.TimeoutMilliseconds), stop).ConfigureAwait(false);
                // A null worker outcome throws inside the try, so the run is saved as failed.
                if (outcome is null)
                    throw new InvalidDataException("The executor returned no worker outcome.");
                // The trial row uses request.Configuration, not the windowed copy, which is what
                // ValidateSuccessfulOutcome recomputes on read, so a saved success can be
                // re-derived by the verifier.
                var trial = ResearchProtocol.Trial(new Candidate(0, "backtest", new Dictionary<string, string>(request.Parameters,
                    StringComparer.Ordinal)), outcome, request.Configuration);
                backtest = trial.Outcome;
                status = trial.Status;
                // Taken from the worker response whatever the trial status, so it is null when the
                // response carries no error.
                error = backtest.Response?.Error;
                break;
            case WorkflowOperation.Optimize:
                // Trial progress is routed through ReportSearchTrial, so subscriber exceptions are
                // swallowed there too.
                var coordinator = new SearchCoordinator(trackingExecutor, workflows, inputCache);
                coordinator.TrialProgress += ReportSearchTrial;
                var result = await coordinator.RunAsync(searchRequest, stop).ConfigureAwait(false);
                search = result;
                status = result.Status;
                error = result.Error;
                break;
            case WorkflowOperation.Research:
                // Research runs its folds and validation shortlist with the same per-request
                // timeout, under the shared stop token.
                var folds = await new ResearchCoordinator(trackingExecutor, workflows, inputCache)
                    .RunAsync(new ResearchRequest(searchRequest, request.Folds,
                        request.ValidationShortlist, request.TimeoutMilliseconds), stop).ConfigureAwait(false);
                research = folds;
                status = folds.Status;
                error = folds.Error;
                break;
        }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Only cancellation from the linked token reaches this catch; the caller's token
            // decides between "cancelled" and "timed_out". Other cancellation exceptions fall
            // through to the general catch as "failed".
            status = cancellationToken.IsCancellationRequested ? "cancelled" : "timed_out";
            error = status == "cancelled" ? "Workspace workflow was cancelled." :
                    "Workspace overall deadline elapsed.";
        }
        catch (Exception exception)
        {
            status = "failed";
            // Describe records the exception type name and message, cut by Bound, for example
            // "IOException: ...".
            error = Describe(exception);
        }
        finally
        {
        // If any worker root may still be running, the snapshot is left undisposed and the run is
        // marked failed even if its branch succeeded; the note is appended to any earlier error.
        if (!trackingExecutor.AllExited)
        {
            status = "failed";
            error = Bound((error is null ? "" : error + " ") +
                "Worker root exit was not confirmed; owned workflow inputs were retained.");
        }
        else if (snapshot is not null)
            try { snapshot.Dispose(); }
            catch (Exception exception)
            {
                status = "failed";
                error = Bound((error is null ? "" : error + " ") +
                    "Owned workflow input cleanup failed: " + Describe(exception));
            }
        }
        // Cancellation overrides any status set earlier, even a success: a deadline hit after the
        // search completes gives "timed_out" with "Workspace overall deadline elapsed." placed
        // before the earlier error.
        if (stop.IsCancellationRequested)
        {
            status = cancellationToken.IsCancellationRequested ? "cancelled" : "timed_out";
            error = Bound((status == "cancelled" ? "Workspace workflow was cancelled." :
                "Workspace overall deadline elapsed.") + (error is null ? "" : " " + error));
        }
        // Unsuccessful runs lose their winner and aggregate, which keeps ReadVerifiedRun's rule
        // that a failed outcome publishes neither.
        if (!Succeeded(status))
        {
            if (search is not null) search = search with { Status = status, Best = null, Error = error };
            if (research is not null)
                research = research with { Status = status, IndependentOutOfSampleNetProfit = null, Error = error };
        }
        var finished = timeProvider.GetUtcNow().ToUniversalTime();
        var logicalFinished = finished;
        long finishedTicks = timeProvider.GetTimestamp();
        WorkflowClockAnomaly? clockAnomaly = null;
        // Only a backwards wall clock is recorded. With start T, an observed finish of T minus 2 s
        // and 5 s of monotonic time, FinishedUtc becomes T plus 5 s and the anomaly keeps the
        // observed value; ValidateClockAnomaly recomputes the same sum.
        if (finished < started)
        {
            long elapsedTicks = timeProvider.GetElapsedTime(startedTicks, finishedTicks).Ticks;
            // If the sum exceeds the timestamp range, LogicalFinishedUtc throws
            // InvalidDataException, which reaches the caller because it is outside any catch.
            logicalFinished = LogicalFinishedUtc(started, elapsedTicks);
            clockAnomaly = new WorkflowClockAnomaly(
                1,
                "utc_moved_backwards",
                finished,
                elapsedTicks);
        }
        // Stored schema 1. The error is bounded again, and the equity capture flag records the
        // requested trace setting that ReadVerifiedRun compares with the request.
        var workspaceOutcome = new WorkspaceOutcome(1, runId, request.Operation.ToString(), status, started,
            logicalFinished, requestSha256, dataSha256, datasets, backtest, search, research, Bound(error))
        { ClockAnomaly = clockAnomaly,
          EquityCapture = new WorkflowEquityCapture(1, request.Configuration.CaptureEquityTrace) };
        ReportProgress(new WorkerProgress("Saving results", 0));
        try
        {
            // Only DocumentLimitException is handled; any other persistence failure, including one
            // from the fallback save below, reaches the caller.
            Persist(request, workspaceOutcome);
        }
        catch (DocumentLimitException)
        {
            // Fail closed if a result contains an individually too-large worker record. No partial
            // evidence can masquerade as a completed, reusable workflow.
            workspaceOutcome = workspaceOutcome with
            {
                Status = "failed",
                Backtest = null,
                Search = null,
                Research = null,
                Error = "Result metadata exceeded 128 MiB or an individual worker record exceeded 513 MiB. Complete evidence was not saved; this workflow cannot be treated as successful."
            };
            // The fallback outcome drops every result section, so it holds just metadata and
            // manifests, which the second sizing pass already showed fit the budget.
            Persist(request, workspaceOutcome);
        }
        // The caller receives the document re-read and verified from disk, not the in-memory
        // outcome.
        return ReadRun(runId);
    }

    /// <summary>Reads an immutable run after checking its file hashes and semantic identities.</summary>
    public WorkspaceOutcome ReadRun(string runId) => ReadVerifiedRun(runId).Outcome;

    /// <summary>Reads an immutable run with its original checksummed request and outcome bytes.</summary>
    public VerifiedRun ReadVerifiedRun(string runId)
    {
        // Id validation happens before both paths are built, so neither can escape its container.
        ValidateRunId(runId);
        string directory = Path.Combine(root, "runs", runId);
        // The deletion path is checked for reparse points too, because its existence decides
        // whether an interrupted delete is reported.
        string deleted = Path.Combine(root, "deleted-results", runId);
        CheckPath(directory);
        CheckPath(deleted);
        // An interrupted delete remains recoverable instead of presenting an incomplete active result list.
        if (!Directory.Exists(directory) && Directory.Exists(deleted))
            throw new IOException("Deletion of this saved result was interrupted. Use Delete result again to remove its remaining files.");
        // Each file is read into memory once, hashed, and parsed from those same bytes, so the
        // parsed content is exactly what matched the receipt.
        var receipt = ReadReceipt(directory, runId);
        byte[] requestBytes = ReadBytes(Path.Combine(directory, "request.json"), MaximumDocumentBytes);
        byte[] outcomeBytes = ReadBytes(Path.Combine(directory, "outcome.json"), MaximumDocumentBytes);
        if (Protocol.HashBytes(requestBytes) != receipt.RequestFileSha256
            || Protocol.HashBytes(outcomeBytes) != receipt.OutcomeFileSha256)
            throw new InvalidDataException("Saved run file hash does not match its receipt.");
        // The stored request goes through Snapshot, as RunAsync's input does, so identity is
        // recomputed from the same normalized form.
        var request = WorkspaceProtocol.Snapshot(Deserialize<WorkspaceRequest>(requestBytes));
        // Schema 2 receipts rebuild worker outcomes from their separate files; schema 1 parses the
        // document directly.
        var outcome = ReadOutcomeEvidence(directory, receipt, outcomeBytes);
        // Rejects other schema versions, a mismatched run id or operation, non-UTC offsets, a
        // finish before the start, and a blank status.
        if (outcome.SchemaVersion != 1 || outcome.RunId != runId ||
            outcome.Operation != request.Operation.ToString() ||
            outcome.StartedUtc.Offset != TimeSpan.Zero ||
            outcome.FinishedUtc.Offset != TimeSpan.Zero ||
            outcome.FinishedUtc < outcome.StartedUtc || string.IsNullOrWhiteSpace(outcome.Status))
            throw new InvalidDataException("Saved workflow outcome has invalid schema or run metadata.");
        ValidateClockAnomaly(outcome);
        // An absent equity capture record is accepted; a present one must be schema 1 and carry
        // the request's CaptureEquityTrace value.
        if (outcome.EquityCapture is { } capture &&
            (capture.SchemaVersion != 1 || capture.Enabled != request.Configuration.CaptureEquityTrace))
            throw new InvalidDataException("Saved equity capture intent differs from its verified request.");
        // A missing dataset list throws ArgumentNullException rather than InvalidDataException.
        ArgumentNullException.ThrowIfNull(outcome.Datasets);
        // The outcome manifests are re-sorted by StreamId; both id lists are then compared in
        // ordinal order, so a duplicate or missing id fails even when the sets look alike.
        var datasets = outcome.Datasets.Select(DataProtocol.ValidateManifest)
            .OrderBy(static value => value.Metadata.StreamId, StringComparer.Ordinal).ToArray();
        if (!request.DatasetIds.Order(StringComparer.Ordinal)
            .SequenceEqual(datasets.Select(static value => value.DatasetId).Order(StringComparer.Ordinal)))
            throw new InvalidDataException("Saved request selection differs from outcome datasets.");
        ValidateCompatibility(request.Configuration, datasets);
        // Data and request identities are rebuilt exactly as RunCoreAsync built them, from
        // StreamId-sorted manifests and the stored request.
        string dataSha256 = WorkspaceProtocol.DataIdentity(datasets);
        if (outcome.DataSha256 != dataSha256 || outcome.RequestSha256 !=
            WorkspaceProtocol.RequestIdentity(request, dataSha256))
            throw new InvalidDataException("Saved workflow semantic identity does not match its request and datasets.");
        // Success-class statuses must also carry complete, re-derivable execution evidence for
        // their operation.
        if (Succeeded(outcome.Status))
            ValidateSuccessfulOutcome(outcome, request);
        if (!Succeeded(outcome.Status) &&
            (outcome.Search?.Best is not null || outcome.Research?.IndependentOutOfSampleNetProfit is not null))
            throw new InvalidDataException("An unsuccessful workflow cannot publish a winner or aggregate.");
        // The returned document, not the caller's possibly equal receipt, is the verified evidence.
        return new VerifiedRun(receipt, request, outcome with { Datasets = datasets });
    }

    /// <summary>Lists complete, opaque run directories using deterministic ordinal ordering.</summary>
    public string[] ListRunIds()
    {
        // Both containers are scanned, so a run whose deletion was interrupted still appears.
        // Names that are not 32 lowercase hex characters are skipped silently, and a run found in
        // both places is listed once.
        string[] containers = [Path.Combine(root, "runs"), Path.Combine(root, "deleted-results")];
        foreach (var container in containers)
            CheckPath(container);
        return containers.Where(Directory.Exists)
            .SelectMany(Directory.EnumerateDirectories)
            .Select(Path.GetFileName)
            .Where(static id => id is not null && id.Length == 32 &&
                id.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            .Select(static id => id!)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Lists active saved receipts verified individually by <see cref="VerifyUnchangedRunEvidence"/>.</summary>
    public RunReceipt[] ListRuns()
    {
        // Unlike ListRunIds, a directory with a nonconforming name throws. Each receipt's schema
        // is checked, but its request and outcome files are not hashed here.
        string runs = Path.Combine(root, "runs");
        CheckPath(runs);
        if (!Directory.Exists(runs)) return [];
        return Directory.EnumerateDirectories(runs).Order(StringComparer.Ordinal)
            .Select(directory =>
            {
                string name = Path.GetFileName(directory);
                ValidateRunId(name);
                return ReadReceipt(directory, name);
            }).ToArray();
    }

    /// <summary>
    /// Files are written in a fresh staging directory with the receipt last, since it needs the
    /// other files' hashes; the directory is then moved to runs/&lt;runId&gt;. Any failure removes
    /// the staging directory, ignoring IO and access errors, and rethrows the original exception.
    /// </summary>
    private void Persist(WorkspaceRequest request, WorkspaceOutcome outcome)
    {
        string staging = Path.Combine(root, "staging");
        string runs = Path.Combine(root, "runs");
        CheckPath(staging);
        CheckPath(runs);
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(runs);
        string temporary = Path.Combine(staging, "workflow-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            string requestPath = Path.Combine(temporary, "request.json");
            string outcomePath = Path.Combine(temporary, "outcome.json");
            WriteDocument(requestPath, request);
            string? workerIndexSha256 = null;
            // WriteDocument and the split writer both use CreateNew, so the partial outcome.json
            // must be deleted before the split form is written at the same path.
            try { WriteDocument(outcomePath, outcome); }
            catch (DocumentLimitException)
            {
                // No over-limit outcome document is retained; the compact index and worker
                // records remain individually bounded and checksummed.
                File.Delete(outcomePath);
                workerIndexSha256 = WriteSplitOutcome(temporary, outcomePath, outcome);
            }
            // Schema 2 marks a split outcome and carries the index hash; the outcome hash covers
            // whichever outcome.json form was written.
            WriteDocument(Path.Combine(temporary, "receipt.json"), new RunReceipt(
                workerIndexSha256 is null ? 1 : 2, outcome.RunId,
                Protocol.HashFile(requestPath),
                Protocol.HashFile(outcomePath)) { WorkerIndexSha256 = workerIndexSha256 });
            // Both paths are checked again right before the move, as links could appear while
            // files were written.
            CheckPath(temporary);
            CheckPath(runs);
            Directory.Move(temporary, Path.Combine(runs, outcome.RunId));
        }
        catch
        {
            try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Throws ArgumentException on the first rule the selected datasets break against the replay
    /// configuration; RunCoreAsync calls it before any worker runs and ReadVerifiedRun calls it
    /// again on saved manifests.
    /// </summary>
    private static void ValidateCompatibility(ReplayConfig configuration,
        IReadOnlyList<DatasetManifest> datasets)
    {
        // For any symbol with split or dividend data, every market dataset of that symbol must use
        // Raw prices.
        var corporateActionSymbols = datasets
            .Where(x => x.Metadata.Kind is DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment)
            .Select(x => x.Metadata.Instrument.Symbol).ToHashSet(StringComparer.Ordinal);
        foreach (var dataset in datasets)
            if (corporateActionSymbols.Contains(dataset.Metadata.Instrument.Symbol)
                && dataset.Metadata.Kind is DataKind.Bar or DataKind.Trade or DataKind.Quote or DataKind.JpxAuction
                && dataset.Metadata.PriceBasis != PriceBasis.Raw)
                throw new ArgumentException("Explicit corporate actions require Raw executable prices; adjusted or unspecified prices would double count actions.");
        // ToDictionary throws if two configured instruments share a symbol.
        var configured = configuration.Instruments.ToDictionary(value => value.Symbol, StringComparer.Ordinal);
        var covered = new HashSet<string>(StringComparer.Ordinal);
        var quoteCovered = datasets.Where(x => x.Metadata.Kind == DataKind.Quote)
            .Select(x => x.Metadata.Instrument.Symbol).ToHashSet(StringComparer.Ordinal);
        // Series validation errors are rethrown as ArgumentException, so callers see one exception
        // type for selection problems.
        try { DatasetSeries.Validate(datasets); }
        catch (InvalidOperationException exception) { throw new ArgumentException(exception.Message, nameof(datasets), exception); }
        var priceBasisBySymbol = new Dictionary<string, PriceBasis>(StringComparer.Ordinal);
        var configuredCurrencies = configured.Values.Select(value => value.Currency).ToHashSet(StringComparer.Ordinal);
        var coveredCurrencies = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dataset in datasets)
        {
            var data = dataset.Metadata;
            var instrument = data.Instrument;
            // An FX dataset must have the account currency as its base and a configured foreign
            // currency as its instrument currency, once per currency; with a USD account and a JPY
            // instrument, a second JPY rate dataset fails at Add.
            if (data.Kind == DataKind.FxRate)
            {
                if (data.FxBaseCurrency != configuration.Currency ||
                    !configuredCurrencies.Contains(instrument.Currency) ||
                    instrument.Currency == configuration.Currency ||
                    !coveredCurrencies.Add(instrument.Currency))
                    throw new ArgumentException("FX selection must uniquely convert a configured foreign currency directly to the account base currency.");
                continue;
            }
            // Every dataset that is not FX must belong to a configured instrument.
            if (!configured.TryGetValue(instrument.Symbol, out var configuredInstrument))
                throw new ArgumentException($"Selected dataset instrument '{instrument.Symbol}' is not configured.");
            // With a JPX tick schedule configured, market prices must be Raw, or Unspecified only
            // when the configuration confirms raw prices.
            if (configuredInstrument.JpxTickPeriods is { Length: > 0 } &&
                data.Kind is DataKind.Bar or DataKind.Trade or DataKind.Quote &&
                data.PriceBasis != PriceBasis.Raw &&
                (data.PriceBasis != PriceBasis.Unspecified || !configuredInstrument.JpxRawPricesConfirmed))
                throw new ArgumentException("JPX exchange tick rules require explicitly raw, unadjusted market prices.");
            // A tick schedule in the imported metadata must equal the configured one element by
            // element; a missing configured schedule counts as empty and so conflicts.
            if (instrument.JpxTickPeriods is { Length: > 0 } &&
                !((configuredInstrument.JpxTickPeriods ?? [])
                    .SequenceEqual(instrument.JpxTickPeriods)))
                throw new ArgumentException("Configured JPX tick schedule conflicts with imported reference metadata.");
            // Currency, multiplier and accounting must always match; tick size, quantity step, pip
            // size and time zone are compared only when the dataset supplies them, and time zones
            // are normalized before comparison.
            if (instrument.Currency != configuredInstrument.Currency ||
                instrument.ContractMultiplier != configuredInstrument.ContractMultiplier ||
                instrument.Accounting != configuredInstrument.Accounting ||
                (instrument.PriceTickSize is not null && instrument.PriceTickSize != configuredInstrument.PriceTickSize) ||
                (instrument.QuantityStep is not null && instrument.QuantityStep != configuredInstrument.QuantityStep) ||
                (instrument.PipSize is not null && instrument.PipSize != configuredInstrument.PipSize) ||
                (instrument.ExchangeTimeZoneId is not null &&
                 (configuredInstrument.ExchangeTimeZoneId is null ||
                  ExchangeTimeZones.Normalize(instrument.ExchangeTimeZoneId) !=
                  ExchangeTimeZones.Normalize(configuredInstrument.ExchangeTimeZoneId))))
                throw new ArgumentException($"Selected metadata conflicts with configured instrument '{instrument.Symbol}'.");
            // Settlement needs futures accounting, information data is accepted as is, and
            // corporate actions need cash equity accounting with corporate action rules enabled;
            // missing market rules count as disabled.
            switch (data.Kind)
            {
                case DataKind.FuturesSettlement when configuredInstrument.Accounting != InstrumentAccounting.Futures:
                    throw new ArgumentException("Settlement data requires futures accounting.");
                case DataKind.FuturesSettlement:
                    break;
                case DataKind.Information:
                    break;
                case DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment
                    when configuredInstrument.Accounting != InstrumentAccounting.CashEquity ||
                         configuration.MarketRules?.CorporateActions != true:
                    throw new ArgumentException("Corporate action data requires enabled cash equity corporate action rules.");
                case DataKind.StockSplit or DataKind.DividendEntitlement or DataKind.DividendPayment:
                    break;
                default:
                    // The configured mode gives the kind that can execute orders, and the dataset
                    // kind gives the mode its own metadata must declare. Other kinds throw, and
                    // all feeds of one symbol must share a price basis.
                    var feed = configuredInstrument.ExecutionFeedMode switch
                    {
                        ExecutionFeedMode.BarOpen => DataKind.Bar,
                        ExecutionFeedMode.Trade => DataKind.Trade,
                        ExecutionFeedMode.Quote => DataKind.Quote,
                        ExecutionFeedMode.JpxAuction => DataKind.JpxAuction,
                        _ => throw new ArgumentException("Unknown configured execution feed.")
                    };
                    var datasetFeed = data.Kind switch
                    {
                        DataKind.Bar => ExecutionFeedMode.BarOpen,
                        DataKind.Trade => ExecutionFeedMode.Trade,
                        DataKind.Quote => ExecutionFeedMode.Quote,
                        DataKind.JpxAuction => ExecutionFeedMode.JpxAuction,
                        _ => throw new ArgumentException("Unsupported market data kind.")
                    };
                    if (instrument.ExecutionFeedMode != datasetFeed)
                        throw new ArgumentException($"Conflicting or duplicate market feeds selected for '{instrument.Symbol}'.");
                    if (priceBasisBySymbol.TryGetValue(instrument.Symbol, out var priceBasis) &&
                        priceBasis != data.PriceBasis)
                        throw new ArgumentException($"Selected market feeds have inconsistent price bases for '{instrument.Symbol}'.");
                    priceBasisBySymbol.TryAdd(instrument.Symbol, data.PriceBasis);
                    // Only the configured execution kind marks a symbol covered; with Trade
                    // configured, a matching Quote dataset is accepted but does not count.
                    if (data.Kind == feed) covered.Add(instrument.Symbol);
                    break;
            }
        }
        // After all datasets are seen, each configured instrument needs Quote data when a quote
        // age limit is set, an executable feed, and an FX rate when its currency differs from the
        // account's.
        foreach (var instrument in configured.Values)
        {
            if (instrument.MarketOrderQuoteMaximumAgeTicks is not null &&
                !quoteCovered.Contains(instrument.Symbol))
                throw new ArgumentException($"Mixed market-order execution requires Quote data for '{instrument.Symbol}', alongside Trade data.");
            if (!covered.Contains(instrument.Symbol))
                throw new ArgumentException($"No compatible executable feed selected for '{instrument.Symbol}'.");
            if (instrument.Currency != configuration.Currency && !coveredCurrencies.Contains(instrument.Currency))
                throw new ArgumentException($"No FX feed selected for configured currency '{instrument.Currency}'.");
        }
    }

    /// <summary>
    /// Throws unless the outcome carries complete evidence for its operation; a backtest requires
    /// the exact status "succeeded", while optimize and research statuses must equal their result
    /// section's status.
    /// </summary>
    [SuppressMessage("Globalization", "CA1308:Normalize strings to uppercase", Justification = "Persisted workflow statuses are lowercase invariant protocol strings.")]
    private static void ValidateSuccessfulOutcome(WorkspaceOutcome outcome, WorkspaceRequest request)
    {
        // Optimize also requires every trial process to have exited; research requires one
        // out-of-sample result per requested fold, each succeeded with its process exited. Any
        // other operation is rejected.
        bool complete = request.Operation switch
        {
            // Metadata success is never trusted independently: recompute the worker row and compare it
            // with the stored cost/protocol evidence that defines the result's semantic identity.
            WorkflowOperation.Backtest => outcome.Status == "succeeded" &&
                outcome.Search is null && outcome.Research is null &&
                outcome.Backtest is { } backtest &&
                ResearchProtocol.Trial(new Candidate(0, "backtest", request.Parameters),
                    backtest, request.Configuration).Status == "succeeded",
            // Search results also derive a complete row for every trial. A winner is valid only
            // when it is the deterministic record independently selected from those rows.
            WorkflowOperation.Optimize => outcome.Backtest is null && outcome.Research is null &&
                outcome.Search is { Best: not null, Trials: var trials } search
                && search.Status == outcome.Status &&
                trials.All(static value => value.Outcome.ProcessExited)
                && ResearchProtocol.Rank(trials).FirstOrDefault()?.Candidate.CandidateId ==
                    search.Best.Candidate.CandidateId,
            WorkflowOperation.Research => outcome.Backtest is null && outcome.Search is null &&
                outcome.Research is { } research
                && research.IndependentOutOfSampleNetProfit is not null
                && research.Status == outcome.Status
                && research.Folds.Length == request.Folds.Length &&
                research.Folds.All(static value => value.OutOfSample is { Status: "succeeded", Outcome.ProcessExited: true }),
            _ => false
        };
        if (!complete)
            throw new InvalidDataException("Successful workspace outcome lacks complete successful execution evidence.");
    }

    /// <summary>
    /// An anomaly, if present, must be schema 1, carry the one reason RunCoreAsync writes, observe
    /// a UTC finish strictly before the start, and have elapsed ticks whose sum with the start
    /// equals FinishedUtc exactly.
    /// </summary>
    private static void ValidateClockAnomaly(WorkspaceOutcome outcome)
    {
        var anomaly = outcome.ClockAnomaly;
        if (anomaly is null) return;
        if (anomaly.SchemaVersion != 1 ||
            anomaly.Reason != "utc_moved_backwards" ||
            anomaly.ObservedFinishedUtc.Offset != TimeSpan.Zero ||
            anomaly.ObservedFinishedUtc >= outcome.StartedUtc ||
            anomaly.MonotonicElapsedTicks < 0)
            throw new InvalidDataException("Saved workflow clock anomaly has invalid schema or observed timing evidence.");
        if (outcome.FinishedUtc != LogicalFinishedUtc(outcome.StartedUtc, anomaly.MonotonicElapsedTicks))
            throw new InvalidDataException("Saved workflow clock anomaly does not match logical completion.");
    }

    // A verifier must be able to represent the same boundary that the coordinator may produce.
    private static DateTimeOffset LogicalFinishedUtc(DateTimeOffset started, long elapsedTicks)
    {
        // Negative elapsed time is rejected, and AddTicks past the DateTimeOffset range is
        // reported as InvalidDataException, so writer and verifier fail the same way.
        if (elapsedTicks < 0)
            throw new InvalidDataException("Workflow monotonic elapsed ticks cannot be negative.");
        try { return started.AddTicks(elapsedTicks); }
        catch (ArgumentOutOfRangeException)
        {
            throw new InvalidDataException("Workflow logical completion exceeds the UTC timestamp range.");
        }
    }

    [SuppressMessage("Globalization", "CA1308:Normalize strings to uppercase", Justification = "Persisted workflow statuses use the lowercase invariant protocol.")]
    private static bool Succeeded(string status) => status is "succeeded" or "completed" or "completed_with_failures";
    private static string Bound(string? text) => ResearchProtocol.BoundError(text);
    private static string Describe(Exception exception) => Bound(exception.GetType().Name + ": " + exception.Message);

    /// <summary>
    /// Uppercase hex, hyphens, other lengths and null all throw.
    /// </summary>
    private static void ValidateRunId(string id)
    {
        if (id is null || id.Length != 32 || id.Any(value =>
            value is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException("Run ID must be 32 lowercase hexadecimal GUID-N characters.");
    }

    /// <summary>
    /// Receipts are capped at 4,096 bytes, must be schema 1 or 2 and name their own directory;
    /// schema 2 must carry a well-formed worker index hash, and schema 1 must carry none.
    /// </summary>
    private static RunReceipt ReadReceipt(string directory, string id)
    {
        var receipt = Deserialize<RunReceipt>(ReadBytes(Path.Combine(directory, "receipt.json"), 4096));
        if (receipt.SchemaVersion is not (1 or 2) || receipt.RunId != id)
            throw new InvalidDataException("Invalid saved receipt schema or run ID.");
        WorkspaceProtocol.RequireHash(receipt.RequestFileSha256, "request file SHA256");
        WorkspaceProtocol.RequireHash(receipt.OutcomeFileSha256, "outcome file SHA256");
        if (receipt.SchemaVersion == 2)
            WorkspaceProtocol.RequireHash(receipt.WorkerIndexSha256, "worker index SHA256");
        else if (receipt.WorkerIndexSha256 is not null)
            throw new InvalidDataException("Legacy receipts cannot reference split worker evidence.");
        return receipt;
    }
    /// <summary>
    /// A document consisting of the JSON literal null throws instead of returning null.
    /// </summary>
    private static T Deserialize<T>(byte[] bytes) =>
        JsonSerializer.Deserialize<T>(bytes, Protocol.JsonOptions) ??
        throw new InvalidDataException("A saved JSON document cannot be null.");
    /// <summary>
    /// Empty files are rejected, and the checked cast cannot overflow for these limits. If the file
    /// grew after its length was read, the extra byte throws; a shrunken file fails in ReadExactly.
    /// </summary>
    private static byte[] ReadBytes(string path, long limit)
    {
        CheckPath(path);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length < 1 || input.Length > limit)
            throw new InvalidDataException("Saved JSON document size is out of bounds.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        if (input.ReadByte() >= 0) throw new InvalidDataException("Saved JSON document changed while reading.");
        return bytes;
    }
    /// <summary>
    /// CreateNew refuses an existing file, the bounded wrapper throws DocumentLimitException past
    /// 128 MiB, and Flush(true) asks the OS to write the file to storage before the next step
    /// depends on it.
    /// </summary>
    private static void WriteDocument<T>(string path, T value)
    {
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var bounded = new BoundedWriteStream(output, MaximumDocumentBytes);
        JsonSerializer.Serialize(bounded, value, Protocol.JsonOptions);
        output.Flush(true);
    }
    /// <summary>
    /// Walks from the full path up through every parent to the volume root; any existing component
    /// carrying the ReparsePoint attribute throws, while missing components are skipped, so a path
    /// may be checked before it is created. The check holds only when it runs.
    /// </summary>
    internal static void CheckPath(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Workspace paths cannot traverse symbolic links or reparse points.");
    }
    /// <summary>
    /// Owns every lease acquired for one workflow; RunCoreAsync disposes them at its end, after
    /// persistence and read-back.
    /// </summary>
    private sealed class DatasetLeases : IDisposable
    {
        public List<DatasetReadLease> Items { get; } = [];
        public void Dispose()
        {
            foreach (var item in Items) item.Dispose();
        }
    }
    /// <summary>
    /// Counts bytes passed to the inner stream; a write that would pass the maximum throws
    /// DocumentLimitException before writing any part of that buffer. With maximum 100 and 90
    /// written, a 20-byte buffer throws because 20 exceeds the 10 remaining.
    /// </summary>
    private sealed class BoundedWriteStream(Stream inner, long maximum) : Stream
    {
        private long written;
        public override bool CanRead => false; public override bool CanSeek => false;
        public override bool CanWrite => true; public override long Length => written;
        public override long Position { get => written; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length > maximum - written) throw new DocumentLimitException("Saved workflow document exceeds its 128 MiB budget.");
            inner.Write(buffer);
            written += buffer.Length;
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
    /// <summary>
    /// Derived from IOException but private, so the catch blocks in RunCoreAsync and Persist can
    /// tell a size limit from other IO errors.
    /// </summary>
    private sealed class DocumentLimitException(string message) : IOException(message);

    // Split runs keep receipts, requests, and a compact index individually bounded.
    // Each worker still retains its complete, independently checksummed product evidence
    // up to this bounded container limit; no partial payload is silently substituted.
    private const long MaximumWorkerEvidenceBytes = 513L * 1024 * 1024;
    /// <summary>
    /// Flat subdirectory holding numbered gzip worker files.
    /// </summary>
    private const string WorkerFolder = "workers";
    private const string WorkerIndexFile = "workers.json";
    /// <summary>
    /// One million files matches the six-digit names 000000 to 999999.
    /// </summary>
    private const int MaximumWorkerFiles = 1_000_000;
    /// <summary>
    /// The only top-level files DeleteRun accepts or removes, besides the workers folder.
    /// </summary>
    private static readonly string[] SavedRunFiles = ["receipt.json", "request.json", "outcome.json", "workers.json"];

    // Deletion removes recognized evidence only. Foreign files or directories fail
    // closed instead of being treated as part of a saved result.
    /// <summary>Deletes result evidence for one verified active or interrupted-delete receipt.</summary>
    /// <returns>False only when no result evidence exists for this run ID.</returns>
    public bool DeleteRun(string runId, CancellationToken cancellationToken = default)
    {
        // Returns false only when neither the active nor the deleted copy exists; both existing
        // throws without touching anything.
        ValidateRunId(runId);
        string runs = Path.GetFullPath(Path.Combine(root, "runs"));
        string directory = Path.GetFullPath(Path.Combine(runs, runId));
        string deleted = Path.GetFullPath(Path.Combine(root, "deleted-results"));
        string target = Path.GetFullPath(Path.Combine(deleted, runId));
        // The result and deletion target must be direct children of runs and deleted-results.
        if (Path.GetDirectoryName(directory) != runs || Path.GetDirectoryName(target) != deleted)
            throw new IOException("Saved result path is outside the workspace result directories.");
        foreach (var path in new[] { root, runs, directory, deleted, target })
            CheckPath(path);
        // An active result is moved and then deleted; a result found only in deleted-results is
        // one whose deletion was interrupted, and removal resumes there.
        bool sourceExists = Directory.Exists(directory), targetExists = Directory.Exists(target);
        if (!sourceExists && !targetExists) return false;
        if (sourceExists && targetExists)
            throw new IOException("The result exists in both active and deletion storage. No files were removed.");
        // Validate the pre-move source too, so an ordinary unrecognized directory remains untouched.
        ValidateResultFiles(sourceExists ? directory : target);
        // Cancellation is honored only before the move; once moved, deletion runs to completion or
        // to an exception.
        cancellationToken.ThrowIfCancellationRequested();
        if (sourceExists)
        {
            Directory.CreateDirectory(deleted);
            CheckPath(deleted);
            CheckPath(target);
            CheckPath(directory);
            Directory.Move(directory, target);
        }
        // Validated again at the target, since the contents could change during the move.
        ValidateResultFiles(target);
        string workers = Path.Combine(target, WorkerFolder);
        // Worker files go first, then the folder, then the known top-level files, then the run
        // directory; non-recursive deletes throw if anything unknown appeared meanwhile.
        if (Directory.Exists(workers))
        {
            foreach (var file in Directory.EnumerateFiles(workers))
            {
                CheckPath(file);
                if (!IsWorkerFile(Path.GetFileName(file))) throw new IOException("Unexpected worker evidence file.");
                File.Delete(file);
            }
            CheckPath(workers);
            Directory.Delete(workers, false);
        }
        foreach (var name in SavedRunFiles)
        {
            var path = Path.Combine(target, name);
            CheckPath(path);
            // Missing known files are skipped, so an interrupted deletion can be repeated.
            if (File.Exists(path)) File.Delete(path);
        }
        CheckPath(target);
        Directory.Delete(target, false);
        return true;
    }
    /// <summary>
    /// Accepts only SavedRunFiles at the top level and a flat workers folder of validly named
    /// worker files; any other file or directory throws IOException before deletion starts.
    /// </summary>
    private static void ValidateResultFiles(string directory)
    {
        CheckPath(directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            CheckPath(entry);
            if (Directory.Exists(entry) && Path.GetFileName(entry) == WorkerFolder)
            {
                // The bounded worker format is flat. Nested or foreign directories are not
                // treated as recognized evidence or removed as collateral data.
                foreach (var worker in Directory.EnumerateFileSystemEntries(entry))
                { CheckPath(worker); if (Directory.Exists(worker) || !IsWorkerFile(Path.GetFileName(worker)))
                        throw new IOException("Unexpected files in saved worker evidence; deletion was stopped."); }
                continue;
            }
            if (Directory.Exists(entry) || !SavedRunFiles.Contains(Path.GetFileName(entry), StringComparer.Ordinal))
                throw new IOException("Unexpected files in this saved result; deletion was stopped.");
        }
    }
    /// <summary>
    /// Six digits plus ".json.gz" is 14 characters, so "000042.json.gz" matches and "42.json.gz"
    /// does not.
    /// </summary>
    private static bool IsWorkerFile(string? name) => name is not null
        && name.Length == 14 && name.EndsWith(".json.gz", StringComparison.Ordinal)
        && name.AsSpan(0, 6).IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Bytes is the compressed file size, JsonBytes the expanded JSON length, and Sha256 covers the
    /// compressed file.
    /// </summary>
    private sealed record WorkerEvidence(string File, long Bytes, long JsonBytes, string Sha256);
    private sealed record WorkerEvidenceIndex(int SchemaVersion, WorkerEvidence[] Workers);

    // Converts each large embedded worker object into a checksummed member file. The outcome JSON
    // itself remains within its own fixed document budget after these references replace content.
    private sealed class WorkerEvidenceWriter(string directory) : JsonConverter<WorkerOutcome>
    {
        /// <summary>
        /// Keyed by reference identity, so one WorkerOutcome instance reached twice in the outcome
        /// graph is written once and both places reference the same file.
        /// </summary>
        private readonly Dictionary<WorkerOutcome, string> references = new(ReferenceEqualityComparer.Instance);
        public List<WorkerEvidence> Files { get; } = [];
        public override WorkerOutcome Read(ref Utf8JsonReader reader, Type type,
            JsonSerializerOptions options) => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, WorkerOutcome value, JsonSerializerOptions options)
        {
            if (!references.TryGetValue(value, out string? file))
            {
                // Reaching the file limit throws DocumentLimitException, which makes RunCoreAsync
                // save a failed, result-free outcome.
                if (Files.Count >= MaximumWorkerFiles) throw new DocumentLimitException("Too many worker evidence records.");
                string workers = Path.Combine(directory, WorkerFolder);
                Directory.CreateDirectory(workers);
                // Names follow creation order, so the first file is 000000.json.gz.
                file = Files.Count.ToString("D6", System.Globalization.CultureInfo.InvariantCulture) + ".json.gz";
                string path = Path.Combine(workers, file);
                long jsonBytes;
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The serializer writes through a bound on expanded JSON, then gzip, then a
                    // bound on compressed bytes; each limit is 513 MiB = 537,919,488 bytes.
                    // Because gzip leaves its inner stream open, closing it writes the final block
                    // through the compressed bound before that bound and the file stream are
                    // closed in turn.
                    using (var limitedOutput = new BoundedWriteStream(output, MaximumWorkerEvidenceBytes))
                    using (var gzip = new GZipStream(limitedOutput, CompressionLevel.Fastest, true))
                    using (var limited = new BoundedWriteStream(gzip, MaximumWorkerEvidenceBytes))
                    {
                        JsonSerializer.Serialize(limited, value, Protocol.JsonOptions);
                        // Read before the streams close, so it counts exactly the JSON bytes
                        // produced by the serializer.
                        jsonBytes = limited.Length;
                    }
                    output.Flush(true);
                }
                // Size and hash are taken from the finished file on disk after its stream has been
                // closed.
                Files.Add(new WorkerEvidence(file, new FileInfo(path).Length,
                    jsonBytes, Protocol.HashFile(path)));
                references.Add(value, file);
            }
            // In the outcome JSON each worker outcome becomes the single property workerFile
            // naming its file.
            writer.WriteStartObject();
            writer.WriteString("workerFile", file);
            writer.WriteEndObject();
        }
    }
    /// <summary>
    /// The reading counterpart of WorkerEvidenceWriter: resolves each reference to a file in the
    /// verified index and rebuilds the worker outcome from it, with size, hash and expanded length
    /// checks.
    /// </summary>
    private sealed class WorkerEvidenceReader(string folder, Dictionary<string, WorkspaceService.WorkerEvidence> files) : JsonConverter<WorkerOutcome>
    {
        private readonly Dictionary<string, WorkerOutcome> loaded = new(StringComparer.Ordinal);
        public int LoadedCount => loaded.Count;
        public override void Write(Utf8JsonWriter writer, WorkerOutcome value, JsonSerializerOptions options)
            => throw new NotSupportedException();
        public override WorkerOutcome Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            using var value = JsonDocument.ParseValue(ref reader);
            var root = value.RootElement;
            // The reference must be an object with exactly one string property, workerFile, naming
            // an indexed file; anything else throws.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1
                || !root.TryGetProperty("workerFile", out var element)
                || element.ValueKind != JsonValueKind.String
                || element.GetString() is not { } file || !files.TryGetValue(file, out var evidence))
                throw new InvalidDataException("Invalid or unindexed worker reference in saved outcome.");
            // A repeated reference returns the instance already loaded, matching the writer's one
            // file per instance.
            if (loaded.TryGetValue(file, out var existing)) return existing;
            string path = Path.Combine(folder, file);
            CheckPath(path);
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Compressed size and hash are checked against the index before any decompression.
            if (source.Length != evidence.Bytes ||
                Convert.ToHexStringLower(SHA256.HashData(source)) != evidence.Sha256)
                throw new InvalidDataException("Saved worker evidence hash or size does not match its index.");
            // Rewinds after hashing; gzip leaves the source open, and the source is closed by its
            // own using.
            source.Position = 0;
            using var gzip = new GZipStream(source, CompressionMode.Decompress, true);
            using var expanded = new EvidenceReadStream(gzip, evidence.JsonBytes);
            var result = JsonSerializer.Deserialize<WorkerOutcome>(
                expanded, Protocol.JsonOptions) ?? throw new InvalidDataException(
                "Saved worker evidence cannot be null.");
            // The expanded byte count must equal JsonBytes exactly, and one more read must find
            // end of data.
            if (expanded.BytesRead != evidence.JsonBytes || expanded.ReadByte() >= 0)
                throw new InvalidDataException("Saved worker evidence expanded length differs from its index.");
            loaded.Add(file, result);
            return result;
        }
    }
    /// <summary>
    /// Reads at most maximum plus one byte in total, so an overrun is seen as soon as it occurs;
    /// with maximum 100 and 100 read, the next read asks for one byte, and getting it makes
    /// BytesRead 101 and throws.
    /// </summary>
    private sealed class EvidenceReadStream(Stream inner, long maximum) : Stream
    {
        public long BytesRead { get; private set; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => BytesRead; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            // Math.Max keeps the slice length from going negative, and Math.Min keeps it within
            // the caller's buffer, so the int cast cannot overflow.
            int read = inner.Read(buffer[..(int)Math.Min(buffer.Length, Math.Max(0, maximum - BytesRead + 1))]);
            BytesRead += read;
            return BytesRead > maximum ? throw new InvalidDataException("Saved worker evidence exceeds its declared expanded size.") : read;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
    /// <summary>
    /// Writes outcome.json with every WorkerOutcome replaced by a file reference, still within the
    /// 128 MiB document budget, then writes workers.json and returns its hash for the receipt.
    /// </summary>
    private static string WriteSplitOutcome(string directory, string outcomePath, WorkspaceOutcome outcome)
    {
        var converter = new WorkerEvidenceWriter(directory);
        var options = new JsonSerializerOptions(Protocol.JsonOptions);
        options.Converters.Add(converter);
        using (var output = new FileStream(outcomePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            using var destination = new BoundedWriteStream(output, MaximumDocumentBytes);
            JsonSerializer.Serialize(destination, outcome, options);
            output.Flush(true);
        }
        // An outcome with no worker outcomes cannot be split; this InvalidDataException is not a
        // size limit, so RunCoreAsync passes it to the caller.
        if (converter.Files.Count == 0) throw new InvalidDataException("Split outcome has no worker evidence.");
        string index = Path.Combine(directory, WorkerIndexFile);
        WriteDocument(index, new WorkerEvidenceIndex(1, [.. converter.Files]));
        return Protocol.HashFile(index);
    }
    /// <summary>
    /// Schema 1 parses directly; schema 2 parses with the reader converter, and every indexed file
    /// must be loaded, so index, worker folder and references match one to one.
    /// </summary>
    private static WorkspaceOutcome ReadOutcomeEvidence(string directory,
        RunReceipt receipt, byte[] bytes)
    {
        if (receipt.SchemaVersion == 1) return Deserialize<WorkspaceOutcome>(bytes);
        var files = ReadWorkerEvidenceIndex(directory, receipt);
        var converter = new WorkerEvidenceReader(Path.Combine(directory, WorkerFolder), files);
        var options = new JsonSerializerOptions(Protocol.JsonOptions);
        options.Converters.Add(converter);
        var outcome = JsonSerializer.Deserialize<WorkspaceOutcome>(bytes, options)
            ?? throw new InvalidDataException("A saved workflow outcome cannot be null.");
        if (converter.LoadedCount != files.Count)
            throw new InvalidDataException("The outcome does not reference every indexed worker record.");
        return outcome;
    }
    /// <summary>
    /// The index must match the receipt hash and be schema 1 with 1 to 1,000,000 entries, each
    /// validly named, sized and hashed, with no duplicates. The folder must hold exactly the
    /// indexed files and no directories.
    /// </summary>
    private static Dictionary<string, WorkerEvidence> ReadWorkerEvidenceIndex(string directory, RunReceipt receipt)
    {
        byte[] indexBytes = ReadBytes(Path.Combine(directory, WorkerIndexFile), MaximumDocumentBytes);
        if (Protocol.HashBytes(indexBytes) != receipt.WorkerIndexSha256)
            throw new InvalidDataException("Saved worker index hash does not match its receipt.");
        var index = Deserialize<WorkerEvidenceIndex>(indexBytes);
        if (index.SchemaVersion != 1 || index.Workers is not { Length: > 0 and <= MaximumWorkerFiles })
            throw new InvalidDataException("Invalid saved worker index schema or count.");
        var files = new Dictionary<string, WorkerEvidence>(StringComparer.Ordinal);
        foreach (var evidence in index.Workers)
        {
            if (evidence is null || evidence.File is null || !IsWorkerFile(evidence.File) ||
                evidence.Bytes is < 1 or > MaximumWorkerEvidenceBytes ||
                evidence.JsonBytes is < 1 or > MaximumWorkerEvidenceBytes ||
                !files.TryAdd(evidence.File, evidence))
                throw new InvalidDataException("Invalid or duplicate saved worker evidence entry.");
            WorkspaceProtocol.RequireHash(evidence.Sha256, "worker evidence SHA256");
        }
        string filesDirectory = Path.Combine(directory, WorkerFolder);
        CheckPath(filesDirectory);
        string[] entries = Directory.GetFileSystemEntries(filesDirectory);
        if (entries.Length != files.Count || entries.Any(path =>
            !files.ContainsKey(Path.GetFileName(path)) || Directory.Exists(path)))
            throw new InvalidDataException("Saved worker files differ from their evidence index.");
        return files;
    }
}

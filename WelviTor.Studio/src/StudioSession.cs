/*
 * The core of the Studio session: editable strategy state, a single active-operation slot guarded
 * by gate, and the wiring between the compiler, a worker executor and the workspace. Long
 * operations claim the slot with Begin under the gate and run through ExecuteAsync, whose finally
 * block frees the slot, clears progress, writes the final status and raises Changed. SetStrategy
 * bumps revision and drops the validated artifact; ValidateAsync compiles and inspects, then
 * records and persists the result only if revision has not moved, and RunAsync requires that
 * result. Bundled preparation validates many sources in parallel into the strategy registry, and
 * TryAdoptPreparedStrategy can later take a verified entry as the current validation.
 */
using System.IO;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Strategies;
using WelviTor.Workspace;

namespace WelviTor.Studio
{
    public sealed partial class StudioSession
    {
        /// <summary>
        /// Applied separately to the compile step and the inspection step of ValidateAsync.
        /// </summary>
        private static readonly TimeSpan ValidationTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// ExecuteAsync compares the final status with this text to detect a "ready" message whose
        /// artifact has since been cleared.
        /// </summary>
        private const string ValidationReady = "Strategy validated. Ready to run.";
        private const string ValidationStale = "Validation finished for an older edit. Validate the current strategy.";
        private readonly StrategyCompiler compiler;
        private readonly IResearchExecutor executor;
        private readonly WorkspaceService workspace;
        /// <summary>
        /// Guards every mutable field below, including the registry dictionaries and
        /// bundledPreparation; Changed is raised only after it is released.
        /// </summary>
        private readonly object gate = new();
        private readonly string compiledRoot, workersRoot;
        private string sourceText = SamplePack.StrategySource;
        private string logicalName = "DemoRoundTrip.cs";
        private string strategyType = "StudioExamples.RoundTrip";
        private string status = "Ready. Validate the strategy before running.";
        /// <summary>
        /// Incremented on every SetStrategy; validation and adoption compare it with the value they
        /// started from and discard results from an older edit.
        /// </summary>
        private long revision;
        /// <summary>
        /// Set together with validatedType only after a successful, current validation or adoption,
        /// and cleared together by SetStrategy, the start of ValidateAsync and a failed registry
        /// re-read.
        /// </summary>
        private CompiledStrategy? validatedArtifact;
        private string? validatedType;
        /// <summary>
        /// Non-null while an operation runs; Begin sets it and ExecuteAsync clears it.
        /// </summary>
        private ActiveOperation? active;
        /// <summary>
        /// Not reset after a run; researchProgressEnabled is, and that flag is what gates
        /// ReportResearchProgress.
        /// </summary>
        private WorkflowOperation researchProgressOperation;
        private bool researchProgressEnabled;
        private WorkerProgress? operationProgress;
        /// <summary>
        /// Registry entries keyed by the hash of "&lt;source hash&gt;\n&lt;strategy type&gt;".
        /// </summary>
        private readonly Dictionary<string, ExecutionStrategySource> executionSources = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> executionRegistryIssues = new(StringComparer.Ordinal);
        /// <summary>
        /// Requires absolute paths for the workspace, worker and each toolchain path and keeps
        /// their normalized forms in Options. It then builds the compiler, worker client, executor
        /// and workspace, wires the progress events, and last restores the strategy registry, which
        /// needs the normalized toolchain and worker paths.
        /// </summary>
        public StudioSession(StudioOptions options, TimeProvider? timeProvider = null)
        {
            // Explicit null check before options.Toolchain is dereferenced.
            if (options is null) throw new ArgumentNullException(nameof(options));
            ArgumentNullException.ThrowIfNull(options.Toolchain);
            var toolchain = options.Toolchain with
            {
                DotnetPath = Absolute(options.Toolchain.DotnetPath, nameof(StudioOptions.Toolchain.DotnetPath)),
                CompilerPath = Absolute(options.Toolchain.CompilerPath, nameof(StudioOptions.Toolchain.CompilerPath)),
                ReferenceDirectory = Absolute(options.Toolchain.ReferenceDirectory, nameof(StudioOptions.Toolchain.ReferenceDirectory))
            };
            Options = options with
            {
                WorkspaceRoot = Absolute(options.WorkspaceRoot, nameof(StudioOptions.WorkspaceRoot)),
                Toolchain = toolchain,
                WorkerPath = Absolute(options.WorkerPath, nameof(StudioOptions.WorkerPath))
            };
            compiledRoot = Path.Combine(Options.WorkspaceRoot, "compiled");
            workersRoot = Path.Combine(Options.WorkspaceRoot, "workers");
            // Checked here at construction and again before each compile, inspection and run.
            CheckOwnedPath(compiledRoot);
            CheckOwnedPath(workersRoot);
            compiler = new StrategyCompiler(toolchain, Options.WorkerPath);
            // The prepared-data cache exists only on Windows, capped at 32 GiB (34,359,738,368
            // bytes); elsewhere null is passed to the worker client and workspace.
            var preparationCache = OperatingSystem.IsWindows()
                ? new PreparedDataCache(
                    Path.Combine(Options.WorkspaceRoot, "preparation-cache"),
                    32L * 1024 * 1024 * 1024)
                : null;
            PreparationCache = preparationCache;
            var workerClient = new WorkerClient(
                toolchain.DotnetPath,
                Options.WorkerPath,
                workersRoot,
                preparationCache);
            // Worker progress updates the status only for backtests; the workspace's own progress
            // event is forwarded for every research operation.
            workerClient.Progress += value =>
            {
                if (researchProgressOperation == WorkflowOperation.Backtest)
                    ReportResearchProgress(value);
            };
            executor = new OwnedWorkerExecutor(workerClient, compiledRoot, workersRoot);
            workspace = new WorkspaceService(
                Options.WorkspaceRoot, executor, timeProvider, preparationCache);
            workspace.Progress += ReportResearchProgress;
            workspace.SearchTrialProgress += ReportSearchTrial;
            // Failures of the kinds RegistryReadFailure lists are recorded as issues instead of
            // failing construction.
            RestoreExecutionStrategyRegistry();
        }
        public event Action? Changed;
        public StudioOptions Options { get; }
        public DataCatalog Catalog => workspace.Catalog;
        public PreparedDataCache? PreparationCache { get; }
        /// <summary>
        /// Each getter takes the gate, so it reads a value between complete updates.
        /// </summary>
        public string SourceText { get { lock (gate) return sourceText; } }
        public string LogicalName { get { lock (gate) return logicalName; } }
        public string StrategyType { get { lock (gate) return strategyType; } }
        public bool IsBusy { get { lock (gate) return active is not null; } }
        public string Status { get { lock (gate) return status; } }
        public CompiledStrategy? ValidatedArtifact { get { lock (gate) return validatedArtifact; } }
        /// <summary>
        /// Starts as "not_started" with zero counts until PrepareBundledStrategiesAsync replaces
        /// it.
        /// </summary>
        BundledStrategyPreparation bundledPreparation = new(
            "not_started",
            0,
            0,
            0,
            0,
            "",
            Array.Empty<string>());
        /// <summary>
        /// One instance per Begin, with its own linked token source; ExecuteAsync disposes it, and
        /// LifecycleOperationProgress compares instances by reference.
        /// </summary>
        sealed record ActiveOperation(CancellationTokenSource Cancellation);

        /// <summary>
        /// Rechecks the compiled and worker roots and the artifact path with CheckOwnedPath before
        /// every call, then delegates to the worker client or to StrategyInputRequirements.
        /// </summary>
        private sealed class OwnedWorkerExecutor : IResearchExecutor
        {
            private readonly WorkerClient _client;
            private readonly string _compiledRoot, _workersRoot;
            public OwnedWorkerExecutor(WorkerClient client, string compiledRoot, string workersRoot)
            { _client = client; _compiledRoot = compiledRoot; _workersRoot = workersRoot; }
            public bool VerifiesImportedInputsDuringReplay => true;
            public StrategyDataRequirement ReadDataRequirement(CompiledStrategy artifact, string strategyType)
            { Check(artifact); return StrategyInputRequirements.ReadData(artifact, strategyType); }
            public void ValidateInputs(CompiledStrategy artifact, string strategyType, ReplayConfig configuration)
            { Check(artifact); _client.ValidateInputs(artifact, strategyType, configuration); }
            public Task<WorkerOutcome> InspectAsync(CompiledStrategy artifact, string strategyType, IReadOnlyDictionary<string, string>? parameters, TimeSpan timeout, CancellationToken cancellationToken)
            { Check(artifact); return _client.InspectAsync(artifact, strategyType, parameters, timeout, cancellationToken); }
            public Task<WorkerOutcome> RunAsync(CompiledStrategy artifact, ReplayJob job, TimeSpan timeout, CancellationToken cancellationToken)
            { Check(artifact); return _client.RunAsync(artifact, job, timeout, cancellationToken, false); }
            private void Check(CompiledStrategy artifact)
            {
                CheckOwnedPath(_compiledRoot); CheckOwnedPath(_workersRoot); CheckOwnedPath(artifact.AssemblyPath);
            }
        }
        /// <summary>
        /// Routes DBN imports through the general batch import with a required reader and the
        /// default worker count.
        /// </summary>
        public Task<BatchImportResult> ImportDatabentoAsync(
            string[] paths, BinaryImportOptions reader,
            IProgress<BatchImportItem>? progress = null,
            CancellationToken cancellationToken = default)
        {
            return ImportFilesAsync(
                paths, reader, progress, cancellationToken);
        }
        /// <summary>
        /// Imports up to 10000 distinct files with a pool of workers and returns one result per
        /// file in input order. Paths are made absolute and de-duplicated case-insensitively, so
        /// "C:\d\a.csv" and "c:\D\A.CSV" count once. Workers are the smaller of the file count and
        /// maximumWorkers (or ImportParallelism.Recommended): 3 files with maximumWorkers 4 on an
        /// 8-core machine give 3. Zero, negative, or above the processor count throws.
        /// </summary>
        public Task<BatchImportResult> ImportFilesAsync(
            string[] paths, BinaryImportOptions? reader = null,
            IProgress<BatchImportItem>? progress = null,
            CancellationToken cancellationToken = default,
            int? maximumWorkers = null, CsvImportDefaults? csvDefaults = null)
        {
            ArgumentNullException.ThrowIfNull(paths);
            csvDefaults = csvDefaults?.Validated();
            var sources = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (sources.Length is < 1 or > 10000) throw new ArgumentException("Select 1–10000 source files.");
            if (sources.Any(x => !x.EndsWith(".dbn.zst", StringComparison.OrdinalIgnoreCase)
                && !x.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase)
                && !AutomaticCsvImport.Supports(x)))
                throw new ArgumentException("Automatic batch import supports DBN.ZST, Parquet, CSV and CSV.GZ.");
            int workers = Math.Min(sources.Length, maximumWorkers ?? ImportParallelism.Recommended);
            if (workers < 1 || maximumWorkers > Math.Max(1, Environment.ProcessorCount))
                throw new ArgumentOutOfRangeException(nameof(maximumWorkers));
            ActiveOperation operation;
            lock (gate)
            {
                EnsureIdle();
                operation = Begin($"Importing {sources.Length} files · {workers} workers…", cancellationToken);
            }
            NotifyChanged();
            return ExecuteAsync(operation, async token =>
            {
                // Each batch gets its own report folder under import-reports; it is checked before
                // and after creation so a link placed there in between is caught.
                string reportsRoot = Path.Combine(Options.WorkspaceRoot, "import-reports", Guid.NewGuid().ToString("N"));
                CheckOwnedPath(reportsRoot); Directory.CreateDirectory(reportsRoot); CheckOwnedPath(reportsRoot);
                // results is indexed by source position, so output order follows input order
                // whatever order workers finish in; next starts at -1 so the first
                // Interlocked.Increment yields 0.
                var results = new BatchImportItem[sources.Length]; int next = -1;
                await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(async () =>
                {
                    for (;;)
                    {
                        // Each worker claims the next unclaimed index until the list is exhausted;
                        // no index is handed out twice.
                        int index = Interlocked.Increment(ref next); if (index >= sources.Length) return;
                        string path = sources[index];
                        var datasets = new List<DatasetManifest>(); BatchImportItem result;
                        // One drop report per file, named by its index and disposed at the end of
                        // each iteration, including the Parquet branch's continue.
                        using var dropped = new ImportDropReportWriter(Path.Combine(reportsRoot, index + ".jsonl"));
                        // After cancellation the remaining files are recorded as "Not imported"
                        // without being opened, so every slot is still filled.
                        if (token.IsCancellationRequested)
                        {
                            result = new(path, "Not imported", "Batch cancelled before this file.", Array.Empty<DatasetManifest>());
                        }
                        else
                        {
                            // An OperationCanceledException while the batch token is cancelled is
                            // recorded as "Cancelled", and the listed exception types as "Needs
                            // attention" or "Partly imported", keeping datasets already imported;
                            // any other exception leaves the worker loop and faults the batch
                            // through Task.WhenAll.
                            try
                            {
                                progress?.Report(new(path, "Reading header", "Detecting schema, symbol and timestamps…", Array.Empty<DatasetManifest>()));
                                // Parquet results are finished inside this branch, which then
                                // skips the shared finishing steps below. Status is "Imported"
                                // with no issues, "Imported with skipped data" when issues came
                                // with datasets, and "Needs attention" otherwise; Details shows
                                // the summary when anything was imported or dropped, else the
                                // first issue.
                                if (path.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (reader is null) throw new InvalidOperationException("Parquet reader is unavailable. Verify the local Python installation and bundled import reader, then try again.");
                                    var parquet = await Catalog.ImportParquetAsync(path, reader, detail => progress?.Report(new(path, "Importing", detail, Array.Empty<DatasetManifest>())),
                                        token, datasets.Add, dropped.Add).ConfigureAwait(false);
                                    result = new(path, parquet.Issues.Length == 0 ? "Imported" : datasets.Count > 0 ? "Imported with skipped data" : "Needs attention", "", datasets.ToArray()) { RejectedRows = parquet.RejectedRows, DropReport = dropped.Finish() };
                                    result = result with { Details = datasets.Count > 0 || result.DroppedRows > 0 ? result.Summary : string.Join(" ", parquet.Issues.Take(1)) }; results[index] = result; progress?.Report(result); continue;
                                }
                                string schema;
                                ImportRequest[] requests;
                                // DBN files are inspected first; Prepare may return several
                                // requests for one file, each imported in turn below.
                                if (path.EndsWith(".dbn.zst", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The managed reader accepts a pre-inspected request; keep
                                    // file layout, schema and symbol decisions with DBN.
                                    if (reader is null) throw new InvalidOperationException("DBN reader is unavailable. Verify the local Python installation and bundled import reader, then try again.");
                                    var inspection = await DatabentoImport.InspectAsync(path, reader, token).ConfigureAwait(false);
                                    requests = DatabentoImport.Prepare(path, inspection, reader);
                                    schema = inspection.Schema;
                                }
                                else
                                {
                                    // CSV files give a single request, and its data kind takes the
                                    // place of the DBN schema in the progress text.
                                    var request = await AutomaticCsvImport.PrepareAsync(path, token, csvDefaults).ConfigureAwait(false);
                                    requests = new[] { request };
                                    schema = requests[0].Metadata.Kind.ToString();
                                }
                                foreach (var prepared in requests)
                                {
                                    // Invalid rows are skipped for every kind except JpxAuction. JpxAuction
                                    // imports stop on the first invalid row instead.
                                    var request = prepared with { Layout = prepared.Layout with { SkipInvalidRows = prepared.Metadata.Kind != DataKind.JpxAuction } };
                                    progress?.Report(new(path, "Importing", request.Metadata.Instrument.Symbol + " · " + schema, datasets.ToArray()));
                                    // Each dataset is recorded as soon as it imports, so a later
                                    // failure still reports the earlier ones.
                                    datasets.Add(await Catalog.ImportAsync(request, token, dropped.Add,
                                        detail => progress?.Report(new(path, "Waiting for catalogue", detail, datasets.ToArray()))).ConfigureAwait(false));
                                }
                                // Any dropped rows across the file's datasets mark it "Imported
                                // with skipped data".
                                long invalid = datasets.Sum(x => x.Source.Quality?.DroppedRows ?? 0);
                                result = new(path, invalid > 0 ? "Imported with skipped data" : "Imported", "", datasets.ToArray());
                            }
                            catch (OperationCanceledException) when (token.IsCancellationRequested)
                            { result = new(path, "Cancelled", "Completed datasets are kept; this file may be partially imported.", datasets.ToArray()); }
                            catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or System.Text.Json.JsonException)
                            { result = new(path, datasets.Count == 0 ? "Needs attention" : "Partly imported", error.Message, datasets.ToArray()); }
                        }
                        // Every non-Parquet outcome, including failed and cancelled ones, gets its
                        // finished drop report.
                        result = result with { DropReport = dropped.Finish() };
                        if (result.Status.StartsWith("Imported", StringComparison.Ordinal)) result = result with { Details = result.Summary };
                        results[index] = result; progress?.Report(result);
                    }
                }))).ConfigureAwait(false);
                return new BatchImportResult(results) { Workers = workers };
            }, result => "Import finished: " + result.Summary);
        }
        /// <summary>
        /// Returns a copy with fresh arrays, so callers cannot modify the session's lists.
        /// </summary>
        public BundledStrategyPreparation BundledStrategies
        {
            get
            {
                lock (gate)
                    return bundledPreparation with
                    {
                        Issues = bundledPreparation.Issues.ToArray(),
                        RetainedNames = bundledPreparation.RetainedNames.ToArray()
                    };
            }
        }
        /// <summary>
        /// Compiles, inspects and registers up to 32 bundled sources in parallel as one operation.
        /// With maximumConcurrency 0 the degree is ProcessorCount − 1 clamped to 1–4 (8 cores give
        /// 4, 2 cores give 1); explicit values must be 1–4. Entries are copied and need non-blank
        /// fields and distinct ids. Each entry ends as compiled (newly persisted), reused (an
        /// earlier registry entry still verifies) or an issue.
        /// </summary>
        public Task<BundledStrategyPreparation> PrepareBundledStrategiesAsync(
            IReadOnlyList<BundledStrategySource> sources,
            CancellationToken cancellationToken = default,
            int maximumConcurrency = 0)
        {
            ArgumentNullException.ThrowIfNull(sources);
            if (maximumConcurrency is < 0 or > 4)
                throw new ArgumentOutOfRangeException(nameof(maximumConcurrency));
            int parallelism = maximumConcurrency == 0
                ? Math.Clamp(Environment.ProcessorCount - 1, 1, 4)
                : maximumConcurrency;
            var entries = sources.Select(x => x with { }).ToArray();
            if (entries.Length is < 1 or > 32
                || entries.Any(x => string.IsNullOrWhiteSpace(x.Id)
                    || string.IsNullOrWhiteSpace(x.Name)
                    || string.IsNullOrWhiteSpace(x.SourceText)
                    || string.IsNullOrWhiteSpace(x.LogicalName)
                    || string.IsNullOrWhiteSpace(x.StrategyType))
                || entries.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != entries.Length)
            {
                throw new ArgumentException(
                    "Select between 1 and 32 distinct bundled strategy sources.");
            }
            ActiveOperation operation;
            lock (gate)
            {
                // Preparation never cancels a user operation: if another
                // operation is already running, this request is rejected.
                operation = Begin(
                    "Preparing bundled strategies…", cancellationToken);
                // The whole preparation is limited to five minutes; because this cancels the
                // operation's own source, a timeout ends as a cancellation.
                operation.Cancellation.CancelAfter(TimeSpan.FromMinutes(5));
                // Progress restarts with the entry count as Total and zero counts; ParallelWorkers
                // never exceeds the entry count.
                bundledPreparation = new(
                    "preparing",
                    entries.Length,
                    0,
                    0,
                    0,
                    "",
                    Array.Empty<string>())
                { ParallelWorkers = Math.Min(parallelism, entries.Length) };
            }
            NotifyChanged();
            return ExecuteAsync(operation, async cancellation =>
            {
                var issues = new List<string>();
                var retainedNames = new List<string>();
                int ready = 0, compiled = 0, reused = 0;
                // Serialises the parallel workers' updates to issues, retainedNames and the
                // published progress snapshot.
                object progressGate = new();
                try
                {
                    await Parallel.ForEachAsync(entries, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = parallelism,
                        CancellationToken = cancellation
                    }, async (entry, workerToken) =>
                    {
                        try
                        {
                            var compilation = await compiler.CompileAsync(
                                entry.SourceText,
                                entry.LogicalName,
                                compiledRoot,
                                TimeSpan.FromMinutes(2),
                                workerToken).ConfigureAwait(false);
                            // Only a successful compilation with an artifact is inspected, with no
                            // parameters and a one-minute limit; the compilation itself gets two
                            // minutes.
                            if (compilation.Artifact is { } artifact
                                && compilation.Status == "succeeded")
                            {
                                var outcome = await executor.InspectAsync(
                                    artifact,
                                    entry.StrategyType,
                                    new Dictionary<string, string>(StringComparer.Ordinal),
                                    TimeSpan.FromMinutes(1),
                                    workerToken).ConfigureAwait(false);
                                // Success needs the outcome, the process exit and the worker's
                                // response all to report success.
                                if (outcome is { Status: "succeeded", ProcessExited: true, Response: { Status: "succeeded" } })
                                {
                                    // Persisting takes the session gate because it updates the
                                    // registry dictionaries.
                                    lock (gate)
                                        PersistExecutionStrategySnapshot(
                                            entry.SourceText,
                                            entry.LogicalName,
                                            entry.StrategyType,
                                            artifact,
                                            outcome.Response.ParameterSchema!,
                                            workerToken);
                                    Interlocked.Increment(ref ready);
                                    Interlocked.Increment(ref compiled);
                                    lock (progressGate) retainedNames.Add(entry.Name);
                                }
                                else if (outcome.Diagnostics?.Any(x => x.Code == "HOST0002") != true
                                    && ReadVerifiedPreparedSource(
                                        entry.SourceText,
                                        entry.LogicalName,
                                        entry.StrategyType,
                                        allowRetainedName: true) is not null)
                                {
                                    // When inspection fails without the HOST0002 diagnostic, an
                                    // existing registry entry for the same source and type that
                                    // still re-verifies on disk counts as reused, even under
                                    // another logical name.
                                    Interlocked.Increment(ref ready);
                                    Interlocked.Increment(ref reused);
                                    lock (progressGate) retainedNames.Add(entry.Name);
                                }
                                else
                                {
                                    // Otherwise the first diagnostic message, or a generic one, is
                                    // recorded for this entry.
                                    var message = outcome.Diagnostics?.FirstOrDefault()?.Message
                                        ?? "Verification did not complete.";
                                    lock (progressGate) issues.Add(entry.Name + ": " + message);
                                }
                            }
                            else
                            {
                                // A failed compilation reports its first error-severity
                                // diagnostic, or else its status.
                                var message = compilation.Diagnostics
                                    .FirstOrDefault(x => x.Severity == "error")?.Message
                                    ?? "Compilation " + compilation.Status + ".";
                                lock (progressGate) issues.Add(entry.Name + ": " + message);
                            }
                        }
                        catch (Exception error) when (error is IOException or InvalidDataException
                            or ArgumentException or NotSupportedException
                            or UnauthorizedAccessException
                            or System.Text.Json.JsonException
                            or System.Security.SecurityException)
                        {
                            // These failure types stay with the entry; any other, including
                            // cancellation, leaves ForEachAsync and ends the preparation.
                            lock (progressGate) issues.Add(entry.Name + ": " + error.Message);
                        }
                        finally
                        {
                            lock (progressGate)
                            {
                                // Published after each entry whether it succeeded or not; readers
                                // see it through BundledStrategies, and no Changed event is raised
                                // here.
                                bundledPreparation = new(
                                    "preparing",
                                    entries.Length,
                                    ready,
                                    compiled,
                                    reused,
                                    "",
                                    issues.ToArray())
                                { RetainedNames = retainedNames.ToArray() };
                            }
                        }
                    }).ConfigureAwait(false);
                    // "ready" only when no entry produced an issue.
                    SetBundledProgress(
                        issues.Count == 0 ? "ready" : "incomplete",
                        "",
                        ready,
                        compiled,
                        reused,
                        issues,
                        retainedNames);
                    return BundledStrategies;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, including the five-minute limit, publishes "cancelled" and
                    // rethrows so ExecuteAsync reports it.
                    SetBundledProgress(
                        "cancelled",
                        "",
                        ready,
                        compiled,
                        reused,
                        issues,
                        retainedNames);
                    throw;
                }
                catch (Exception error)
                {
                    // Any other failure is appended as an issue, published as "incomplete" and
                    // rethrown.
                    issues.Add("Preparation could not finish: " + error.Message);
                    SetBundledProgress(
                        "incomplete",
                        "",
                        ready,
                        compiled,
                        reused,
                        issues,
                        retainedNames);
                    throw;
                }
            },
            result => result.State == "ready"
                ? $"Bundled strategies ready: {result.Ready}/{result.Total}."
                : $"Bundled strategies ready: {result.Ready}/{result.Total}. Retry preparation on the Dashboard to finish.");
        }
        /// <summary>
        /// Publishes a progress snapshot under the gate, keeping Total and ParallelWorkers, and
        /// rewrites the status, for example "Preparing bundled strategies: 3/5 ready." when current
        /// is empty.
        /// </summary>
        void SetBundledProgress(
            string state,
            string current,
            int ready,
            int compiled,
            int reused,
            List<string> issues,
            List<string> retainedNames)
        {
            lock (gate)
            {
                bundledPreparation = new(
                    state,
                    bundledPreparation.Total,
                    ready,
                    compiled,
                    reused,
                    current,
                    issues.ToArray())
                { RetainedNames = retainedNames.ToArray(),
                    ParallelWorkers = bundledPreparation.ParallelWorkers };
                status = "Preparing bundled strategies: " +
                    $"{ready}/{bundledPreparation.Total} ready" +
                    (current.Length == 0 ? "." : " · " + current + ".");
            }
            NotifyChanged();
        }
        /// <summary>
        /// Makes an already verified registry entry the current validation without compiling. It
        /// returns null when an operation is running, when source, name or type differ from the
        /// editor's state, when no verified entry exists, or when the state changed during
        /// verification. The check runs twice because verification happens without the gate.
        /// </summary>
        public ExecutionStrategySource? TryAdoptPreparedStrategy(
            string source, string name, string type)
        {
            long adoptedRevision;
            lock (gate)
            {
                if (active is not null || sourceText != source
                    || logicalName != name || strategyType != type)
                    return null;
                // The complete launch preparation verified source identity
                // and the resident protocol. Adopt only that exact verified
                // artifact, never merely a usable saved snapshot.
                adoptedRevision = revision;
            }
            var prepared = ReadVerifiedPreparedSource(source, name, type);
            if (prepared is null) return null;
            lock (gate)
            {
                // Prepared strategy resolution can take measurable time.
                // Revalidate the whole elapsed-time boundary before publishing its validation.
                if (active is not null || revision != adoptedRevision
                    || sourceText != source
                    || logicalName != name || strategyType != type)
                    return null;
                // Only the artifact and type are set; nothing is persisted, since the entry is
                // already in the registry.
                validatedArtifact = prepared.Artifact;
                validatedType = type;
                status = "Validated bundled source restored. Review data and settings before running.";
            }
            NotifyChanged();
            return WelviTor.Execution.ExecutionProtocol.Snapshot(prepared);
        }
        /// <summary>
        /// Looks up the registry entry for a source and type and re-verifies its file, environment
        /// and assembly on disk before returning it. The key follows the registry rule, with the
        /// source hash taken over strict UTF-8 bytes as ValidateSavedIdentity requires. With
        /// allowRetainedName the stored logical name may differ from name. On a verification
        /// failure the entry is removed, its issue recorded, and the current validation cleared if
        /// it used that artifact.
        /// </summary>
        WelviTor.Execution.ExecutionStrategySource? ReadVerifiedPreparedSource(
            string source, string name, string type, bool allowRetainedName = false)
        {
            // This hashing is outside the try, so an encoding failure propagates to the caller
            // instead of becoming a registry issue.
            string sha = Protocol.HashBytes(
                RegistrySourceEncoding.GetBytes(source));
            string key = Protocol.HashBytes(System.Text.Encoding.UTF8.GetBytes(
                sha + "\n" + type));
            WelviTor.Execution.ExecutionStrategySource? verifiedSource;
            lock (gate)
            {
                _ = executionSources.TryGetValue(key, out verifiedSource);
            }
            // The in-memory entry must have the same text and type, and, unless retained names are
            // allowed, the same name.
            if (verifiedSource is null || verifiedSource.SourceText != source
                || verifiedSource.StrategyType != type
                || (!allowRetainedName && verifiedSource.LogicalName != name))
                return null;
            string verifiedName = verifiedSource.LogicalName;
            try
            {
                var envelope = System.Text.Json.JsonSerializer.Deserialize<SavedExecutionEnvelope>(
                    ReadRegistryBytes(
                        Path.Combine(ExecutionRegistryRoot, key + ".json"),
                        MaximumRegistryFileBytes),
                    RegistryJson)
                    ?? throw new RegistryValidationException("The saved snapshot is empty.");
                if (envelope.Snapshot is null || !IsRegistryHash(envelope.PayloadSha256)
                    || Protocol.HashBytes(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                        envelope.Snapshot, RegistryJson)) != envelope.PayloadSha256)
                    throw new RegistryValidationException("The saved snapshot integrity check failed.");
                var saved = envelope.Snapshot;
                ValidateSavedIdentity(saved, key);
                // Version 1 gets the revalidation message; any other version is unsupported.
                if (saved.Version != ExecutionRegistryVersion)
                    throw new RegistryValidationException(saved.Version == 1
                        ? "This version was validated by an earlier Studio build without the current runtime-host identity. Validate its source for this build."
                        : "This saved snapshot version is not supported.");
                // A resident worker can only receive this exact prepared bundle.
                // Do not fall back to an older full compiler snapshot: its
                // identity and runtime contract may no longer match the source.
                if (saved.SourceText != source || saved.LogicalName != verifiedName
                    || saved.StrategyType != type)
                    throw new RegistryValidationException("The saved source differs from the requested validated version.");
                // Recomputed on every call, unlike restore, which hashes once per pass.
                VerifySavedRegistryEnvironment(saved, CurrentRegistryToolchain(),
                    Protocol.HashFile(Options.WorkerPath));
                RuntimeCompatibility.VerifyWorker(Options.WorkerPath, saved.Toolchain);
                string candidateAssembly = ResolveRegistryAssembly(saved.AssemblyRelativePath);
                if (Protocol.HashBytes(ReadRegistryBytes(
                    candidateAssembly, MaximumRegistryAssemblyBytes)) != saved.AssemblySha256)
                    throw new RegistryValidationException("The saved strategy assembly integrity check failed.");
                var artifact = new CompiledStrategy(
                    candidateAssembly, saved.AssemblySha256,
                    saved.SourceSha256, saved.LogicalName,
                    saved.Toolchain with { });
                return SnapshotForRegistry(
                    saved.SourceText, saved.LogicalName, saved.StrategyType,
                    artifact, saved.ParameterSchema, saved.ValidatedUtc);
            }
            catch (Exception error) when (RegistryReadFailure(error))
            {
                // The entry also leaves memory, so later lookups miss until the source is
                // validated again; the validated artifact is compared by value.
                lock (gate)
                {
                    executionSources.Remove(key);
                    RecordRegistryIssue(key, error, verifiedSource.LogicalName, verifiedSource.StrategyType);
                    if (validatedArtifact == verifiedSource.Artifact)
                    {
                        validatedArtifact = null;
                        validatedType = null;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Any call, even with unchanged text, bumps revision and drops the validated artifact. The
        /// status is left alone while an operation runs; a running validation then ends as stale
        /// through ExecuteAsync.
        /// </summary>
        public void SetStrategy(string source, string name, string type)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (name is null) throw new ArgumentNullException(nameof(name));
            if (type is null) throw new ArgumentNullException(nameof(type));
            lock (gate)
            {
                sourceText = source; logicalName = name; strategyType = type;
                revision++; validatedArtifact = null; validatedType = null;
                if (active is null) status = "Strategy changed. Validate before running.";
            }
            NotifyChanged();
        }
        /// <summary>
        /// Compiles and inspects the current source as one operation. Source, name, type and
        /// revision are captured under the gate, and the previous validation is dropped at once.
        /// Results are persisted and adopted only if revision is unchanged, the token is not
        /// cancelled, and both steps succeeded; the revision passed to ExecuteAsync lets it report
        /// a stale status.
        /// </summary>
        public Task<StrategyValidation> ValidateAsync(
            CancellationToken cancellationToken = default,
            bool discoverStrategyType = false)
        {
            ActiveOperation operation;
            string source, name, type;
            long sourceRevision;
            lock (gate)
            {
                operation = Begin("Validating strategy…", cancellationToken);
                source = sourceText; name = logicalName; type = strategyType;
                sourceRevision = revision; validatedArtifact = null; validatedType = null;
            }
            NotifyChanged();
            return ExecuteAsync(operation, async token =>
            {
                CheckOwnedPath(compiledRoot); CheckOwnedPath(workersRoot);
                var compilation = await compiler.CompileAsync(source, name, compiledRoot, ValidationTimeout, token).ConfigureAwait(false);
                WorkerOutcome? inspection = null;
                if (compilation is { Status: "succeeded", Artifact: { } artifact } && !token.IsCancellationRequested)
                {
                    if (discoverStrategyType)
                    {
                        var discovered = StrategyTypeDiscovery.Read(artifact);
                        // With discovery, a single public concrete strategy is taken whatever type
                        // was set; several are accepted only if they include the current type;
                        // none, or several without it, throws. Example: ["A.X"] gives A.X; ["A.X",
                        // "A.Y"] with current A.Y keeps A.Y, and with current B throws.
                        type = discovered.Length == 1
                            ? discovered[0]
                            : discovered.Contains(type, StringComparer.Ordinal)
                                ? type
                                : throw new InvalidOperationException(
                                    discovered.Length == 0
                                        ? "No public, concrete strategy was found. Derive your strategy from Robot or ResearchStrategy."
                                        : "This source contains several strategies. Choose one from Strategy to validate, then validate again.");
                    }
                    inspection = await executor.InspectAsync(
                        artifact, type, new Dictionary<string, string>(StringComparer.Ordinal), ValidationTimeout, token).ConfigureAwait(false);
                }
                bool isCurrent;
                lock (gate)
                {
                    isCurrent = revision == sourceRevision;
                    if (isCurrent
                        && !token.IsCancellationRequested
                        && compilation is { Status: "succeeded", Artifact: not null }
                        && inspection is { Status: "succeeded", ProcessExited: true, Response: { Status: "succeeded" } })
                    {
                        var schema = inspection.Response.ParameterSchema!.Select(p =>
                            p with { }).ToArray();
                        // Persisting before the fields are set means a failed save leaves no
                        // validated artifact and faults the operation.
                        PersistExecutionStrategySnapshot(source, name, type,
                            compilation.Artifact, schema, token);
                        validatedArtifact = compilation.Artifact;
                        validatedType = type;
                        // A discovered type replaces the editor's type here without bumping
                        // revision.
                        strategyType = type;
                    }
                }
                return new StrategyValidation(compilation, inspection, isCurrent);
            }, result =>
            {
                if (!result.IsCurrent) return ValidationStale;
                // Status priority: stale, then compilation failure, then inspection failure or
                // cancellation, then ready.
                return result.Compilation.Status != "succeeded" ? "Compilation " + result.Compilation.Status + "."
                    : result.Inspection?.Status != "succeeded" || operation.Cancellation.IsCancellationRequested
                    ? "Inspection " + (result.Inspection?.Status ?? "cancelled") + "."
                    : ValidationReady;
            }, sourceRevision);
        }
        /// <summary>
        /// Single-file import through the catalog; the request is snapshotted under the gate.
        /// </summary>
        public Task<DatasetManifest> ImportAsync(ImportRequest request, CancellationToken cancellationToken = default)
        {
            ImportRequest snapshot;
            ActiveOperation operation;
            lock (gate)
            {
                EnsureIdle();
                snapshot = DataProtocol.Snapshot(request);
                operation = Begin("Importing dataset…", cancellationToken);
            }
            NotifyChanged();
            return ExecuteAsync(operation, token => Catalog.ImportAsync(
                snapshot, token), result => $"Imported {result.Metadata.DisplayName} · dropped {result.Source.Quality?.DroppedRows ?? 0:N0} invalid row(s).");
        }
        public Task<SampleInstallResult> InstallSamplesAsync(CancellationToken cancellationToken = default)
        { return InstallEnhancedSamplesAsync(cancellationToken); }
        /// <summary>
        /// Runs only the validated artifact: both validatedArtifact and validatedType must be set.
        /// Research progress reporting is switched on for this run's operation and switched off
        /// again by ExecuteAsync.
        /// </summary>
        public Task<WorkspaceOutcome> RunAsync(StudioRunRequest request, CancellationToken cancellationToken = default)
        {
            WorkspaceRequest snapshot;
            ActiveOperation operation;
            lock (gate)
            {
                EnsureIdle(); if (request is null) throw new ArgumentNullException(nameof(request));
                if (validatedArtifact is null || validatedType is null) throw new InvalidOperationException("Validate the current strategy before running.");
                snapshot = WorkspaceProtocol.Snapshot(new WorkspaceRequest(request.Operation, validatedArtifact, validatedType, request.Parameters, request.DatasetIds, request.Configuration, request.Domains, request.Options, request.Folds, request.Window, request.ValidationShortlist, request.TimeoutMilliseconds));
                operation = Begin("Running " + request.Operation.ToString().ToLowerInvariant() + "…", cancellationToken);
                researchProgressEnabled = true; researchProgressOperation = request.Operation;
            }
            NotifyChanged();
            return ExecuteAsync(operation, token => { CheckOwnedPath(compiledRoot); CheckOwnedPath(workersRoot); return workspace.RunAsync(snapshot, token); }, result => result.Operation + " " + result.Status + ". Run " + result.RunId + ".");
        }
        /// <summary>
        /// Read-only pass-throughs that do not claim the active slot.
        /// </summary>
        public DatasetManifest[] GetDatasets() => Catalog.List();
        public RunReceipt[] GetRuns() => workspace.ListRuns();
        public WorkspaceOutcome ReadRun(string runId) => workspace.ReadRun(runId);
        public string[] ListRunIds() => workspace.ListRunIds();
        public VerifiedRun ReadVerifiedRun(string runId) => workspace.ReadVerifiedRun(runId);
        public long VerifyUnchangedRunEvidence(RunReceipt receipt) => workspace.VerifyUnchangedRunEvidence(receipt);
        /// <summary>
        /// Sets the waiting status under the gate and cancels outside it. The source may already be
        /// disposed by a finishing ExecuteAsync, and callbacks registered on the token may throw;
        /// both are ignored.
        /// </summary>
        public void Cancel()
        {
            ActiveOperation? current;
            lock (gate) { current = active; if (current is not null) status = "Cancellation requested. Waiting for work and persistence to finish…"; }
            if (current is null) return;
            try { current.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            catch (AggregateException) { }
            NotifyChanged();
        }
        /// <summary>
        /// Callers hold the gate. The linked source is cancelled by either the caller's token or
        /// Cancel; a busy session throws InvalidOperationException before anything changes.
        /// </summary>
        private ActiveOperation Begin(string description, CancellationToken cancellationToken)
        {
            EnsureIdle();
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var current = new ActiveOperation(cancellation);
            active = current; status = description;
            return current;
        }
        private void EnsureIdle()
        {
            if (active is not null) throw new InvalidOperationException("A Studio operation is already running. Cancel it or wait for completion.");
        }
        /// <summary>
        /// Runs work on the thread pool with the operation's token and always frees the slot
        /// afterwards. The status is the completion text on success, "Cancelled." only when this
        /// operation's own source was cancelled, and otherwise the exception type and message cut
        /// to 8192 characters; every failure is rethrown.
        /// </summary>
        private async Task<T> ExecuteAsync<T>(
            ActiveOperation operation, Func<CancellationToken, Task<T>> work,
            Func<T, string> completed, long? validationRevision = null)
        {
            string finalStatus = "Operation finished.";
            try
            { var result = await Task.Run(() => work(operation.Cancellation.Token)).ConfigureAwait(false); finalStatus = completed(result); return result; }
            catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
            { finalStatus = "Cancelled."; throw; }
            catch (Exception error) { finalStatus = error.GetType().Name + ": " + error.Message; if (finalStatus.Length > 8192) finalStatus = finalStatus[..8192]; throw; }
            finally
            {
                lock (gate)
                {
                    active = null; researchProgressEnabled = false; operationProgress = null;
                    // For validation runs the text becomes stale when revision moved, or when it
                    // would say ready but the artifact was cleared; for example a SetStrategy
                    // during validation moves revision from 4 to 5.
                    status = validationRevision is not null && (revision != validationRevision.Value || (finalStatus == ValidationReady && validatedArtifact is null)) ? ValidationStale : finalStatus;
                    operation.Cancellation.Dispose();
                }
                NotifyChanged();
            }
        }
        /// <summary>
        /// Reads the delegate once and calls each subscriber separately, ignoring their exceptions.
        /// </summary>
        private void NotifyChanged()
        {
            var handler = Changed; if (handler is null) return;
            foreach (var subscriber in handler.GetInvocationList()) { try { ((Action)subscriber)(); } catch (Exception) { } }
        }
        /// <summary>
        /// For example "data" throws, and "C:\ws\..\ws2" becomes "C:\ws2".
        /// </summary>
        private static string Absolute(string path, string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path, name);
            if (!Path.IsPathFullyQualified(path)) throw new ArgumentException(name + " must be an absolute path.", name);
            return Path.GetFullPath(path);
        }
        /// <summary>
        /// Walks from the full path up to its root and throws IOException when any existing
        /// component is a symbolic link or other reparse point. Components that do not exist yet
        /// are skipped, so paths about to be created pass.
        /// </summary>
        private static void CheckOwnedPath(string path)
        {
            string? current = Path.GetFullPath(path);
            while (current is not null)
            {
                try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Studio-owned paths cannot contain symbolic links or reparse points."); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                string? parent = Path.GetDirectoryName(current);
                if (parent is null || parent == current) break;
                current = parent;
            }
        }
    }
}

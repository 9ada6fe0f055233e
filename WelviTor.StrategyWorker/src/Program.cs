/*
 * Runs one strategy job described by a JSON request file and publishes a JSON response file in the
 * same directory. Main checks the two paths, deserializes the request and hands it to Execute.
 * Execute runs staged checks and actions: request bounds, digests and controlled filenames, input
 * and runtime hashes, strategy loading, parameter configuration, run identity and, for "replay", a
 * ReplayEngine run over filtered event streams. Each stage maps its failure to a WorkerResponse
 * with a status and stage name, and CallbackBoundary tags every strategy call with its callback
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.StrategyWorker;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // UTF8Encoding(false) writes UTF-8 with no byte order mark, so stderr text has no leading
        // BOM bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        // Exactly four arguments in this order, and both paths must be fully qualified; anything
        // else exits with code 2 before any file is touched.
        if (args.Length != 4 || args[0] != "--request" || args[2] != "--response" ||
            !Path.IsPathFullyQualified(args[1]) || !Path.IsPathFullyQualified(args[3]))
        {
            Console.Error.WriteLine("Expected --request <absolute-json-file> --response <absolute-json-file>.");
            return 2;
        }
        string requestPath;
        string responsePath;
        try
        {
            requestPath = Path.GetFullPath(args[1]);
            responsePath = Path.GetFullPath(args[3]);
            // The response must not overwrite the request, and both must share a directory because
            // that directory becomes the owned directory where every input and the temporary
            // response file live.
            if (requestPath == responsePath || Path.GetDirectoryName(requestPath) != Path.GetDirectoryName(responsePath))
                throw new ArgumentException("Request and response must be distinct files in the same owned directory.");
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(Describe(error));
            return 2;
        }
        WorkerResponse response;
        try
        {
            await using var stream = new FileStream(requestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var request = await JsonSerializer.DeserializeAsync<WorkerRequest>(stream, Protocol.JsonOptions)
                ?? throw new InvalidDataException("Request cannot be null.");
            // The request's directory is the owned directory; RequireOwnedFile and the progress
            // writer both rely on it.
            response = Execute(request, Path.GetDirectoryName(requestPath)!);
        }
        catch (Exception error)
        {
            // Missing files, malformed JSON and a null document all become a validation_error
            // response at stage "request", so the process still reports through the response file.
            response = Failure("validation_error", "request", error);
        }
        // The random suffix keeps concurrent or leftover temporary files from colliding, and the
        // same directory keeps the later Move on one volume.
        string temporaryPath = responsePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // If WriteAsync rejects the response with InvalidDataException, the partial temporary
            // file is removed and a replacement infrastructure_error response naming stage
            // "response" is written in its place.
            try
            {
                await WorkerResponseFile.WriteAsync(temporaryPath, response);
            }
            catch (InvalidDataException error)
            {
                File.Delete(temporaryPath);
                await WorkerResponseFile.WriteAsync(temporaryPath, Failure("infrastructure_error", "response", error));
            }
            // overwrite is false, so an existing response file makes Move throw and the process
            // exits with code 3 instead of replacing it.
            File.Move(temporaryPath, responsePath, false);
            return 0;
        }
        catch (Exception error)
        {
            // Each cleanup step has its own guard so a failing stderr write cannot skip deleting
            // the temporary file.
            try { Console.Error.WriteLine($"Could not write worker response: {Describe(error)}"); }
            catch (Exception) { }
            try { File.Delete(temporaryPath); } catch (Exception) { }
            return 3;
        }
    }

    /// <summary>
    /// Marks failures raised while reading input streams so Execute can report them as input_error;
    /// Describe unwraps it to the underlying cause.
    /// </summary>
    private sealed class InputException : Exception
    {
        public InputException(Exception inner) : base("Input source failed.", inner) { }
    }

    /// <summary>
    /// Execute never rethrows: each try block covers one stage, and its catch returns a Failure
    /// with that stage's status, so later stages run only when every earlier one succeeded.
    /// </summary>
    private static WorkerResponse Execute(WorkerRequest request, string ownedDirectory)
    {
        var progress = new ReplayProgressWriter(ownedDirectory);
        StrategyDataRequirement? dataRequirement = null;
        ReplayConfiguration replayConfiguration;
        // The running event total starts at zero; checked additions throw OverflowException on
        // overflow, which the input stage reports as input_error.
        long? totalEvents = 0;
        ConstructorInfo constructor;
        ResearchStrategy instance;
        StrategyParameter[] schema;
        Dictionary<string, string> parameters;
        RunIdentity identity;
        ReplayResult result;
        Stopwatch stopwatch;
        try
        {
            if (request.SchemaVersion != 1 || request.Operation is not ("inspect" or "replay"))
                throw new ArgumentException("Unsupported schema version or worker operation.");
            if (request.Artifact is null || request.Artifact.Toolchain is null || request.Parameters is null || request.Streams is null)
                throw new ArgumentException("Artifact, toolchain, parameters and streams are required.");
            // The type name must be nonblank, have no leading or trailing whitespace and be at
            // most 4096 characters.
            if (string.IsNullOrWhiteSpace(request.StrategyType) || request.StrategyType != request.StrategyType.Trim() || request.StrategyType.Length > 4096)
                throw new ArgumentException("An explicit trimmed strategy type name is required.");
            // At most 128 parameters, each key 1 to 64 characters and each value non-null and at
            // most 4096 characters.
            if (request.Parameters.Count > 128 || request.Parameters.Any(p =>
                p.Key.Length is < 1 or > 64 || p.Value is null || p.Value.Length > 4096))
                throw new ArgumentException("Supplied parameter names and values exceed protocol bounds.");
            if (request.Operation == "inspect" && (request.Configuration is not null || request.Streams.Length != 0))
                throw new ArgumentException("Inspection requires null configuration and no input streams.");
            // Inspection leaves replayConfiguration as null!; it is never read because inspection
            // returns before the replay stage.
            replayConfiguration = request.Operation == "replay"
                ? (request.Configuration ?? throw new ArgumentException("Replay configuration is required.")).ToEngine()
                : null!;
            RequireHash(request.Artifact.SourceSha256);
            RequireHash(request.Artifact.AssemblySha256);
            RequireHash(request.Artifact.Toolchain.CompilerSha256);
            RequireHash(request.Artifact.Toolchain.ReferenceSha256);
            RequireHash(request.Artifact.Toolchain.EngineSha256);
            RequireHash(request.Artifact.Toolchain.ApiSha256);
            // The assembly path must resolve exactly to the owned directory's Strategy.dll.
            RequireOwnedFile(request.Artifact.AssemblyPath, ownedDirectory, "Strategy.dll");
            var streamIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < request.Streams.Length; i++)
            {
                var stream = request.Streams[i];
                // HashSet.Add returns false on a repeat, so two streams with the same ID under
                // ordinal comparison are rejected.
                if (stream is null || string.IsNullOrWhiteSpace(stream.Id) || stream.Id != stream.Id.Trim() || !streamIds.Add(stream.Id))
                    throw new ArgumentException("Stream IDs must be nonempty, trimmed and ordinally unique.");
                RequireHash(stream.Sha256);
                stream.ImportedEvidence?.Validate();
                // Stream i must sit at a fixed name, for example index 3 must be
                // input-00000003.ndjson.
                RequireOwnedFile(stream.Path, ownedDirectory, $"input-{i:D8}.ndjson");
            }
        }
        catch (Exception error)
        {
            return Failure("validation_error", "request", error);
        }
        try
        {
            // The strategy assembly is hashed before it is loaded, so a mismatched file never
            // reaches LoadFromAssemblyPath.
            VerifyFile(request.Artifact.AssemblyPath, request.Artifact.AssemblySha256);
            if (request.Configuration is not null)
                StrategyInputRequirements.Validate(request.Artifact, request.StrategyType, request.Configuration);
            for (int i = 0; i < request.Streams.Length; i++)
            {
                // Streams with imported evidence add their declared event count without being
                // hashed here and are verified while replay reads them; other streams are hashed
                // now and VerifyInput's returned value is added to the total. Progress text shows
                // megabytes, for example 3145728 bytes as 3.0 MiB.
                var importedEvidence = request.Streams[i].ImportedEvidence;
                if (importedEvidence is not null)
                    totalEvents = checked(totalEvents + importedEvidence.Events);
                else
                    totalEvents = checked(totalEvents + ReplayProgressWriter.VerifyInput(
                        request.Streams[i].Path, request.Streams[i].Sha256,
                        (bytes, size) => progress.Write(new WorkerProgress("Verifying worker inputs", bytes, size,
                            $"File {i + 1} of {request.Streams.Length} · {bytes / 1048576.0:0.0} MiB"))));
            }
        }
        catch (Exception error) { return Failure("input_error", "input", error); }
        try
        {
            // The engine and strategy API assemblies already loaded into this process are hashed
            // against the toolchain digests; a mismatch is an infrastructure_error at stage
            // "runtime".
            VerifyFile(typeof(ReplayEngine).Assembly.Location, request.Artifact.Toolchain.EngineSha256);
            VerifyFile(typeof(ResearchStrategy).Assembly.Location, request.Artifact.Toolchain.ApiSha256);
        }
        catch (Exception error) { return Failure("infrastructure_error", "runtime", error); }
        try
        {
            // GetType with throwOnError true throws when the name is absent, so the null-forgiving
            // operator is not reached on a missing type.
            var strategyType = AssemblyLoadContext.Default.LoadFromAssemblyPath(request.Artifact.AssemblyPath).GetType(request.StrategyType, true)!;
            if (!strategyType.IsVisible || strategyType.IsAbstract || strategyType.IsGenericType || !typeof(ResearchStrategy).IsAssignableFrom(strategyType))
                throw new ArgumentException("Selected type must be a publicly visible, concrete, nongeneric ResearchStrategy.");
            constructor = strategyType.GetConstructor(Type.EmptyTypes)
                ?? throw new ArgumentException("Selected strategy must have a public parameterless constructor.");
        }
        catch (Exception error) { return Failure("strategy_error", "load", error); }
        // The assembly and logical name let Describe use StrategyFailureDiagnostic; a
        // constructor's own exception arrives wrapped in TargetInvocationException, which Describe
        // unwraps.
        try { instance = (ResearchStrategy)constructor.Invoke(null); }
        catch (Exception error)
        { return Failure("strategy_error", "constructor", error, constructor.DeclaringType!.Assembly, request.Artifact.LogicalName); }
        // Parameter validation failures count as the caller's error; any other exception from
        // configuration is blamed on the strategy at stage "schema".
        try { instance.ConfigureParameters(request.Parameters); }
        catch (StrategyParameterValidationException error) { return Failure("validation_error", "parameters", error); }
        catch (Exception error)
        { return Failure("strategy_error", "schema", error, instance.GetType().Assembly, request.Artifact.LogicalName); }
        // Schema and effective parameters are copied once after configuration; the copies feed the
        // identity and every success response.
        schema = instance.ParameterSchema.ToArray();
        parameters = new Dictionary<string, string>(instance.EffectiveParameters, StringComparer.Ordinal);
        try
        {
            // When the strategy declares a single-symbol data requirement, its schema must declare
            // a matching Text parameter, and for requests with a configuration the one
            // instrument's symbol is checked against the parameters. Single throws if there is not
            // exactly one instrument, which is reported as input_error.
            dataRequirement = StrategyInputRequirements.ReadData(request.Artifact, request.StrategyType);
            if (dataRequirement is not null)
            {
                if (!schema.Any(x => x.Name == dataRequirement.SymbolParameter && x.Kind == ParameterKind.Text))
                    throw new ArgumentException($"Single-symbol data requires a declared Text parameter '{dataRequirement.SymbolParameter}'.");
                if (request.Configuration is not null)
                    dataRequirement.ValidateSymbol(request.Configuration.Instruments.Single().Symbol, parameters, true);
            }
        }
        catch (Exception error)
        { return Failure("input_error", "data-requirements", error); }
        try
        { identity = Protocol.CreateExpectedIdentity(request.Artifact, request.StrategyType, parameters, request.Configuration, request.Streams, progress.Write); }
        catch (Exception error)
        { return Failure("input_error", "identity", error); }
        // Inspection returns schema, parameters and identity with no result, summary or digest and
        // zero elapsed time.
        if (request.Operation == "inspect")
            return new WorkerResponse(1, "succeeded", "complete", null,
                schema, parameters, identity, null, null, null, 0);
        stopwatch = Stopwatch.StartNew();
        try
        {
            // Streams with imported evidence get a StreamingReplayInput that verifies them as it
            // reads; the rest are read from their path, and their slot here stays null.
            var readers = request.Streams.Select(stream => stream.ImportedEvidence is not null ? new StreamingReplayInput(stream) : null).ToArray();
            long selectedEvents = 0;
            MarketDataKinds observedKinds = 0;
            string? expectedSymbol = dataRequirement is null ? null : request.Configuration!.Instruments.Single().Symbol;
            // Lazily enforces the data requirement and the replay window on each stream as the
            // engine pulls events, counting selected events and the kinds observed inside the
            // window.
            IEnumerable<MarketEvent> RequireRequiredData(IEnumerable<MarketEvent> events)
            {
                foreach (var marketEvent in events)
                {
                    if (dataRequirement is not null)
                    {
                        // Events that map to None carry no market data kind and skip the symbol
                        // and kind checks.
                        var actual = marketEvent switch
                        {
                            Quote => MarketDataKinds.Quote,
                            Trade => MarketDataKinds.Trade,
                            BarClose or BarOpen => MarketDataKinds.Bar,
                            JpxAuctionSession or JpxMarket => MarketDataKinds.JpxAuction,
                            _ => MarketDataKinds.None
                        };
                        if (actual != MarketDataKinds.None)
                        {
                            // A wrong symbol, or a kind outside the Allowed mask, aborts replay as
                            // an input failure.
                            if (marketEvent.Symbol != expectedSymbol || (actual & dataRequirement.Allowed) == 0)
                                throw new InputException(new InvalidDataException($"Unexpected {actual} data for '{marketEvent.Symbol}'; this strategy expects {dataRequirement.Allowed} for '{expectedSymbol}'."));
                            // Only kinds inside the half-open window from WarmupBefore to
                            // ReplayThroughExclusive are recorded, with a null bound leaving that
                            // side open.
                            if ((request.Configuration!.WarmupBefore is null || marketEvent.Timestamp >= request.Configuration.WarmupBefore) &&
                                (request.Configuration!.ReplayThroughExclusive is null || marketEvent.Timestamp < request.Configuration.ReplayThroughExclusive))
                                observedKinds |= actual;
                        }
                    }
                    // With an upper bound, events at or after it are dropped. Earlier events
                    // before WarmupBefore pass only if they are trades, quotes or bars, and all
                    // others in the window are counted. A null WarmupBefore makes the lifted
                    // comparison false, so every event before the upper bound is counted.
                    if (request.Configuration!.ReplayThroughExclusive is { } upper)
                    {
                        if (marketEvent.Timestamp >= upper) continue;
                        if (marketEvent.Timestamp < request.Configuration.WarmupBefore)
                        {
                            if (marketEvent is not (Trade or Quote or BarOpen or BarClose)) continue;
                        }
                        else selectedEvents++;
                    }
                    yield return marketEvent;
                }
            }
            // Each stream is wrapped twice: ReadInput turns reader exceptions into InputException,
            // then RequireRequiredData filters; nothing is read until the engine enumerates.
            var inputs = request.Streams.Select((stream, index) => new NamedEventStream(
                stream.Id, RequireRequiredData(readers[index] is { } reader ? ReadInput(reader.Read(CancellationToken.None)) : ReadInput(stream.Path))));
            // The event total is shown only with no upper bound, because window filtering makes
            // the processed count smaller than the verified total.
            progress.SetTotal(request.Configuration!.ReplayThroughExclusive is null ? totalEvents : null);
            result = new ReplayEngine().Run(inputs, replayConfiguration, new CallbackBoundary(instance), progress);
            // Imported streams finish their hash check only once fully read, so any reader not
            // marked Verified means the engine stopped early.
            if (readers.Any(reader => reader is not null && !reader.Verified))
                throw new InputException(new InvalidDataException("Replay did not finish verifying every imported input."));
            // With an upper bound and no counted events, the window held no observations and the
            // run is rejected.
            if (request.Configuration!.ReplayThroughExclusive is not null && selectedEvents == 0)
                throw new InputException(new InvalidDataException("The selected UTC replay window contains no observations."));
            // Every required kind must appear in the window, for example Required Quote|Trade with
            // only quotes seen reports missing Trade.
            if (dataRequirement is not null && (observedKinds & dataRequirement.Required) != dataRequirement.Required)
                throw new InputException(new InvalidDataException($"The replay window for '{expectedSymbol}' contains no required {dataRequirement.Required & ~observedKinds} observations."));
            progress.Complete(result.EventsProcessed);
        }
        catch (CallbackException error)
        {
            // An ArgumentException from OnStart, with no stop or unbind failure attached at either
            // level, is treated as rejected candidate parameters rather than a strategy fault.
            bool validation = error.Stage == "OnStart" && error.InnerException is ArgumentException &&
                error.Data["WelviTor.Engine.StopFailure"] is null && error.Data["WelviTor.Engine.UnbindFailure"] is null &&
                error.InnerException.Data["WelviTor.Engine.StopFailure"] is null && error.InnerException.Data["WelviTor.Engine.UnbindFailure"] is null;
            return Failure(validation ? "validation_error" : "strategy_error", validation ? "candidate-parameters" : error.Stage, error, instance.GetType().Assembly, request.Artifact.LogicalName);
        }
        catch (StrategyLifecycleLimitException error) { return Failure("strategy_error", "lifecycle", error); }
        catch (InputException error) { return Failure("input_error", "input", error); }
        catch (Exception error) { return Failure("input_error", "replay", error); }
        // The stopwatch covers only engine setup and replay, not verification, loading or
        // identity.
        stopwatch.Stop();
        try
        {
            // The summary's UTF-8 bytes are hashed so the response carries a digest of exactly the
            // returned summary text.
            string summary = result.ToDeterministicSummary();
            return new WorkerResponse(1, "succeeded", "complete", null,
                schema, parameters, identity, result, summary,
                Protocol.HashBytes(Encoding.UTF8.GetBytes(summary)), stopwatch.Elapsed.TotalMilliseconds);
        }
        catch (Exception error) { return Failure("infrastructure_error", "result", error); }
    }

    private static IEnumerable<MarketEvent> ReadInput(string path) => ReadInput(EventFiles.Read(path));
    /// <summary>
    /// The try surrounds only MoveNext and Current because C# forbids yield return inside a try
    /// with a catch; errors thrown by consumers of the yielded value are not wrapped.
    /// </summary>
    private static IEnumerable<MarketEvent> ReadInput(IEnumerable<MarketEvent> input)
    {
        using var events = input.GetEnumerator();
        while (true)
        {
            MarketEvent value;
            try
            {
                if (!events.MoveNext()) break;
                value = events.Current;
            }
            catch (Exception error) { throw new InputException(error); }
            yield return value;
        }
    }

    /// <summary>
    /// The fully resolved path must equal the owned directory joined with the expected name by
    /// exact string comparison, and GetAttributes throws if the file does not exist.
    /// </summary>
    private static void RequireOwnedFile(string path, string ownedDirectory, string expectedFileName)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            Path.GetFullPath(path) != Path.Combine(ownedDirectory, expectedFileName))
            throw new ArgumentException("Worker inputs must use the controlled filenames in the request directory.");
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new ArgumentException("Worker inputs cannot be symbolic links or reparse points.");
    }
    /// <summary>
    /// Exactly 64 characters of lowercase hexadecimal; uppercase digits are rejected.
    /// </summary>
    private static void RequireHash(string hash)
    {
        if (hash is null || hash.Length != 64 || hash.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException("A lowercase SHA256 digest is required.");
    }
    private static void VerifyFile(string path, string expectedHash)
    {
        if (Protocol.HashFile(path) != expectedHash)
            throw new InvalidDataException("SHA256 mismatch for '" + Path.GetFileName(path) + "'.");
    }
    /// <summary>
    /// Failure responses carry an empty schema and parameter map, no identity, result, summary or
    /// digest, and zero elapsed time.
    /// </summary>
    private static WorkerResponse Failure(string status, string stage, Exception error,
        Assembly? strategyAssembly = null, string? logicalName = null) => new(
        1, status, stage, Describe(error, 0, strategyAssembly, logicalName, stage),
        Array.Empty<StrategyParameter>(), new Dictionary<string, string>(StringComparer.Ordinal), null, null, null, null, 0);
    /// <summary>
    /// Unwraps wrapper exceptions to the root cause while collecting the first OnStop and unbind
    /// failures stored in Data along the chain, then appends their descriptions recursively up to
    /// depth 3 and truncates to 8192 characters.
    /// </summary>
    private static string Describe(Exception error, int depth = 0, Assembly? strategyAssembly = null,
        string? logicalName = null, string callback = "Strategy")
    {
        Exception? stopFailure = null;
        Exception? unbindFailure = null;
        while (true)
        {
            stopFailure ??= error.Data["WelviTor.Engine.StopFailure"] as Exception;
            unbindFailure ??= error.Data["WelviTor.Engine.UnbindFailure"] as Exception;
            // Unwrapping stops at the first exception that is not one of the three wrapper types,
            // or a wrapper with no inner exception.
            if (error is not (TargetInvocationException or CallbackException or InputException) || error.InnerException is null) break;
            error = error.InnerException;
        }
        string description = strategyAssembly is null || logicalName is null
            ? error.GetType().Name + ": " + error.Message
            : StrategyFailureDiagnostic.Describe(error, strategyAssembly, logicalName, callback);
        if (depth < 3)
        {
            if (stopFailure is not null) description += " | OnStop cleanup also failed: " + Describe(stopFailure, depth + 1, strategyAssembly, logicalName, "OnStop");
            if (unbindFailure is not null) description += " | Context unbind also failed: " + Describe(unbindFailure, depth + 1, strategyAssembly, logicalName, "UnbindContext");
        }
        return description.Length > 8192 ? description[..8192] : description;
    }
    /// <summary>
    /// Carries the name of the strategy callback that failed; Execute uses it as the failure stage
    /// and to detect OnStart parameter rejections.
    /// </summary>
    private sealed class CallbackException : Exception
    {
        public CallbackException(string stage, Exception inner) : base("Strategy callback failed.", inner) => Stage = stage;
        internal string Stage { get; }
    }
    /// <summary>
    /// Forwards each engine call to the strategy and wraps any exception in CallbackException with
    /// the callback name. Optional interfaces the strategy lacks act as no-ops: the schedule is
    /// disabled and every managed order time is allowed.
    /// </summary>
    private sealed class CallbackBoundary : IReplayStrategy, IStrategyLifecycle, IReplayStopStrategy, IStrategyContextAware,
        IReplayWarmupStrategy, IManagedOrderClock
    {
        private readonly ResearchStrategy strategy;
        public CallbackBoundary(ResearchStrategy strategy) => this.strategy = strategy;
        public bool ManagedOrderScheduleEnabled { get { try { return strategy is IManagedOrderClock value && value.ManagedOrderScheduleEnabled; } catch (Exception error) { throw new CallbackException("ManagedOrderClock", error); } } }
        public void CheckManagedOrderTime(ReplayContext context, DateTimeOffset timestamp) { try { if (strategy is IManagedOrderClock value) value.CheckManagedOrderTime(context, timestamp); } catch (Exception error) { throw new CallbackException("ManagedOrderClock", error); } }
        public bool IsManagedOrderTimeAllowed(ReplayContext context, string symbol, DateTimeOffset timestamp) { try { return strategy is not IManagedOrderClock value || value.IsManagedOrderTimeAllowed(context, symbol, timestamp); } catch (Exception error) { throw new CallbackException("ManagedOrderClock", error); } }
        public void BeginRun() { try { if (strategy is IStrategyContextAware value) value.BeginRun(); } catch (Exception error) { throw new CallbackException("BeginRun", error); } }
        public void ObserveWarmup(MarketEvent value) { try { if (strategy is IReplayWarmupStrategy item) item.ObserveWarmup(value); } catch (Exception error) { throw new CallbackException("IndicatorWarmup", error); } }
        public void CompleteWarmup(DateTimeOffset start) { try { if (strategy is IReplayWarmupStrategy item) item.CompleteWarmup(start); } catch (Exception error) { throw new CallbackException("IndicatorWarmup", error); } }
        /// <summary>
        /// Read without a try, so an exception here is not tagged with a callback stage.
        /// </summary>
        public bool LifecycleEnabled => strategy.LifecycleEnabled;
        public void BindContext(ReplayContext context) { try { if (strategy is IStrategyContextAware value) value.BindContext(context); } catch (Exception error) { throw new CallbackException("BindContext", error); } }
        public void UnbindContext() { try { if (strategy is IStrategyContextAware value) value.UnbindContext(); } catch (Exception error) { throw new CallbackException("UnbindContext", error); } }
        public void OnStop(ReplayContext context) { try { strategy.OnStop(context); } catch (Exception error) { throw new CallbackException("OnStop", error); } }
        public void OnOrderUpdate(ReplayContext context, StrategyOrderUpdate update) { try { ((IStrategyLifecycle)strategy).OnOrderUpdate(context, update); } catch (Exception error) { throw new CallbackException("OnOrderUpdate", error); } }
        public void OnFill(ReplayContext context, StrategyFill fill) { try { strategy.OnFill(context, fill); } catch (Exception error) { throw new CallbackException("OnFill", error); } }
        public void OnPositionChanged(ReplayContext context, StrategyPositionUpdate update) { try { strategy.OnPositionChanged(context, update); } catch (Exception error) { throw new CallbackException("OnPositionChanged", error); } }
        public void OnStart(ReplayContext context) { try { ((IReplayStrategy)strategy).OnStart(context); } catch (Exception error) { throw new CallbackException("OnStart", error); } }
        public void OnEvent(ReplayContext context, MarketEvent marketEvent) { try { ((IReplayStrategy)strategy).OnEvent(context, marketEvent); } catch (Exception error) { throw new CallbackException("OnEvent", error); } }
        public void OnFinish(ReplayContext context) { try { strategy.OnFinish(context); } catch (Exception error) { throw new CallbackException("OnFinish", error); } }
    }
}

using WelviTor.Engine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WelviTor.Strategies;

namespace WelviTor.StrategyHost;

// One replay job: the strategy type, its parameter values, the run
// configuration and the stream files it replays over.
public sealed record ReplayJob(
    string StrategyType,
    IReadOnlyDictionary<string, string> Parameters,
    ReplayConfig Configuration,
    IReadOnlyList<StreamFile> Streams);

// The request the worker decodes: the compiled artifact plus the
// value map, the run configuration and the streams.
//
// `Parameters` may be null; it crosses the boundary as an open
// name -> text map.
public sealed record WorkerRequest(
    // The request envelope version.
    int SchemaVersion,
    // The requested operation.
    string Operation,
    // The compiled strategy artifact.
    CompiledStrategy Artifact,
    // The strategy type name.
    string StrategyType,
    // The open name to raw-value map.
    Dictionary<string, string> Parameters,
    // The replay run configuration.
    ReplayConfig Configuration,
    // The stream files.
    StreamFile[] Streams);

// The run identity: four digests carried as strings.
public sealed record RunIdentity(
    string SourceSha256,
    string ConfigurationSha256,
    string InputSha256,
    string RunSha256);

// The single response envelope the worker writes.
public sealed record WorkerResponse(
    // The response envelope version.
    int SchemaVersion,
    // The outcome status.
    string Status,
    // The stage at which a failure surfaced.
    string Stage,
    // Diagnostic detail.
    string Error,
    // The parameter schema of the artifact.
    StrategyParameter[] ParameterSchema,
    // The effective parameter values.
    Dictionary<string, string> EffectiveParameters,
    // The run identity.
    RunIdentity Identity,
    // The replay result.
    ReplayResult Result,
    // The run summary.
    string Summary,
    // The digest of the summary.
    string SummarySha256,
    // Elapsed worker-side milliseconds.
    double ReplayMilliseconds);

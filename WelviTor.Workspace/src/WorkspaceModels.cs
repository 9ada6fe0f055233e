using System.Collections.Generic;
using WelviTor.Data;
using WelviTor.Research;
using WelviTor.StrategyHost;

namespace WelviTor.Workspace;

/// <summary>Typed, deterministic Workspace request independent of any UI framework.</summary>
/// <param name="Operation">One explicitly supported report-backed operation.</param>
/// <param name="Artifact">Accepted strategy artifact and exact Host/compiler identities.</param>
/// <param name="StrategyType">Allow-listed built-in strategy simple type name.</param>
/// <param name="Parameters">Complete invariant string-only strategy parameters.</param>
/// <param name="DatasetIds">Ordered supported input Dataset identifiers.</param>
/// <param name="Configuration">Replay configuration used by each deterministic trial.</param>
/// <param name="Domains">Requested axes; these are finite and ordered.</param>
/// <param name="Options">Search and shortlist objective settings.</param>
/// <param name="Folds">Chronological embargoed folds for ResearchValidation.</param>
/// <param name="Window">Optional Dataset-relative identical Backtest window.</param>
/// <param name="ValidationShortlist">Ranked unique selections for validation.</param>
/// <param name="TimeoutMilliseconds">Optional supervising timeout.</param>
public sealed record WorkspaceRequest(
    WorkflowOperation Operation,
    CompiledStrategy Artifact,
    string StrategyType,
    Dictionary<string, string> Parameters,
    string[] DatasetIds,
    ReplayConfig Configuration,
    ParameterDomain[] Domains,
    SearchOptions Options,
    FoldPlan[] Folds,
    TimeWindow? Window = null,
    int ValidationShortlist = 2,
    int TimeoutMilliseconds = -1);

/// <summary>Canonical result envelope sufficient for deterministic HTML and file reopening.</summary>
public sealed record WorkspaceOutcome(
    int SchemaVersion,
    string RunId,
    string Operation,
    string Status,
    System.DateTimeOffset StartedUtc,
    System.DateTimeOffset FinishedUtc,
    string RequestSha256,
    string DataSha256,
    DatasetManifest[] Datasets,
    WorkerOutcome? Backtest,
    SearchResult? Search,
    ResearchResult? Research,
    string? Error)
{
    /// <summary>Observable clock evidence detected before envelope finalization.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public WorkflowClockAnomaly? ClockAnomaly { get; init; }

    /// <summary>Audit-only equity evidence; consumers must reject capture with the wrong operation.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public WorkflowEquityCapture? EquityCapture { get; init; }
}

/// <summary>Deterministic diagnostic retained when observable finalization time has regressed before an envelope can be written.</summary>
public sealed record WorkflowClockAnomaly(
    [property: System.Text.Json.Serialization.JsonRequired] int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonRequired] string Reason,
    [property: System.Text.Json.Serialization.JsonRequired] System.DateTimeOffset ObservedFinishedUtc,
    [property: System.Text.Json.Serialization.JsonRequired] long MonotonicElapsedTicks)
{
}

namespace WelviTor.Execution;

using System.Text.Json.Serialization;

using WelviTor.Strategies.Legacy;
using WelviTor.StrategyHost;

/// <summary>
/// A broker-neutral stop request that still carries the stop basis that the manager evaluates.
/// </summary>
public sealed record ExecutionStopLossRule(
    ManagedStopBasis Basis,
    decimal Price)
{
    /// <summary>A live bid/ask stop rule.</summary>
    public ExecutionStopLossRule(decimal Price)
        : this(ManagedStopBasis.Quote, Price) { }
}

/// <summary>
/// A worker-local reference to a strategy instance managed by the host.
/// </summary>
public sealed record ExecutionStrategyInstanceRef(
    string Id,
    string Name,
    string SourceKey,
    string LogicalName,
    string StrategyType,
    string SourceSha256,
    string[] Symbols,
    Dictionary<string, string> Parameters,
    ExecutionMarketFeed Feed,
    object? Strategy = null,
    Func<ExecutionStrategyInstanceRef, CancellationToken, Task>? OnStop = null);

/// <summary>
/// Public snapshot of a managed strategy instance exposed to clients.
/// </summary>
public sealed record ExecutionStrategyInstanceSnapshot(
    string Id,
    string Name,
    string SourceKey,
    string LogicalName,
    string StrategyType,
    string SourceSha256,
    string[] Symbols,
    Dictionary<string, string> Parameters,
    ExecutionMarketFeed Feed,
    ExecutionStrategyInstanceState State,
    string? Error)
{
    /// <summary>Optional warm-up status text.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WarmupStatus { get; init; }

    /// <summary>True while the strategy is warming up.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsWarmingUp { get; init; }

    /// <summary>True while the host is stopping the user strategy and releasing its feed.</summary>
    public bool IsStopping { get; init; }

    /// <summary>True while the host is warming up, validating and replacing a running strategy.</summary>
    public bool IsUpdating { get; init; }

    /// <summary>True while the host owns a feed recovery candidate attached to an already dispatching process.</summary>
    public bool IsRecoveringFeed { get; init; }

    /// <summary>Operator-visible progress/terminal state for an attached feed recovery candidate.</summary>
    public string? FeedRecoveryStatus { get; init; }

    /// <summary>Stable identity of the candidate currently performing feed-only recovery.</summary>
    public string? ActivationId { get; init; } = "";

    /// <summary>Terminal provider/runtime class for an unavailable strategy.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Host-owned scheduled-window/flat-close status while the worker process is quiescent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScheduleStatus { get; init; }

    /// <summary>Host-owned quote-dependent broker wait for a scheduled entry candidate.</summary>
    public string? QuoteWaitStatus { get; init; }
}

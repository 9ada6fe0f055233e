/*
 * Defines the executor contract used to inspect and replay compiled strategies, whose default
 * members return no data requirement, skip input validation and report no in-replay verification.
 * WorkerResearchExecutor forwards inspection, replay and input validation to a WorkerClient, and
 * reads data requirements through StrategyInputRequirements.
 */
using WelviTor.StrategyHost;

namespace WelviTor.Research;

public interface IResearchExecutor
{
    Task<WorkerOutcome> InspectAsync(CompiledStrategy artifact, string strategyType, IReadOnlyDictionary<string, string> parameters, TimeSpan timeout, CancellationToken cancellationToken);
    Task<WorkerOutcome> RunAsync(CompiledStrategy artifact, ReplayJob job, TimeSpan timeout, CancellationToken cancellationToken);

    // The data requirement declared by the strategy; null when the executor
    // does not read it.
    StrategyDataRequirement? ReadDataRequirement(
        CompiledStrategy artifact,
        string strategyType) => null;

    // Checks the replay inputs before any run; does nothing by default.
    void ValidateInputs(
        CompiledStrategy artifact,
        string strategyType,
        ReplayConfig configuration) { }

    // Whether RunAsync verifies imported inputs during replay. Default false.
    bool VerifiesImportedInputsDuringReplay => false;
}

public sealed class WorkerResearchExecutor : IResearchExecutor
{
    /// <summary>
    /// Every operation except ReadDataRequirement delegates to this client.
    /// </summary>
    private readonly WorkerClient client;

    /// <summary>
    /// Rejects a null client here, so the forwarding members never meet a null reference later.
    /// </summary>
    public WorkerResearchExecutor(WorkerClient client) =>
        this.client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// Overrides the interface default of false.
    /// </summary>
    public bool VerifiesImportedInputsDuringReplay => true;

    /// <summary>
    /// Reads the requirement from the artifact itself, without going through the worker client.
    /// </summary>
    public StrategyDataRequirement? ReadDataRequirement(
        CompiledStrategy artifact,
        string strategyType) =>
            StrategyInputRequirements.ReadData(artifact, strategyType);

    /// <summary>
    /// Replaces the interface's no-op default by delegating validation to the client.
    /// </summary>
    public void ValidateInputs(
        CompiledStrategy artifact,
        string strategyType,
        ReplayConfig configuration) =>
            client.ValidateInputs(artifact, strategyType, configuration);

    public Task<WorkerOutcome> InspectAsync(
        CompiledStrategy artifact,
        string strategyType,
        IReadOnlyDictionary<string, string> parameters,
        TimeSpan timeout,
        CancellationToken cancellationToken) =>
        client.InspectAsync(artifact, strategyType, parameters, timeout, cancellationToken);

    /// <summary>
    /// Forwards to the client with a fixed trailing argument of true that callers cannot change.
    /// </summary>
    public Task<WorkerOutcome> RunAsync(
        CompiledStrategy artifact,
        ReplayJob job,
        TimeSpan timeout,
        CancellationToken cancellationToken) =>
        client.RunAsync(artifact, job, timeout, cancellationToken, true);
}

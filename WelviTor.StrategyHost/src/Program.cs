using WelviTor.Strategies;

namespace WelviTor.StrategyHost;

/// <summary>
/// Result of one worker process run; ProcessId is null when no process id was recorded.
/// </summary>
public sealed record WorkerOutcome(
    string Status,
    WorkerResponse? Response,
    string StandardOutput,
    string StandardError,
    bool OutputTruncated,
    double ElapsedMilliseconds,
    int? ProcessId,
    bool ProcessExited)
{
    /// <summary>Host diagnostics of the run; HOST0002 holds the worker process's termination error.</summary>
    public IReadOnlyList<CompilerDiagnostic>? Diagnostics { get; init; }
}

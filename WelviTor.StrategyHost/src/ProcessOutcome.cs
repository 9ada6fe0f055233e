namespace WelviTor.StrategyHost;

/// <summary>
/// Result of one supervised child process. ExitCode is null while exit is unconfirmed; ProcessId
/// is null when the process never started. Each output holds at most 65,536 characters.
/// </summary>
public sealed record ProcessOutcome(
    int? ExitCode,
    int? ProcessId,
    bool ProcessExited,
    bool TimedOut,
    bool Cancelled,
    string? TerminationError,
    string StandardOutput,
    string StandardError,
    bool OutputTruncated);

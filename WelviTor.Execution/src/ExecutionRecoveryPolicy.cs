namespace WelviTor.Execution;


public static class ExecutionRecoveryPolicy
{
    /// <summary>
    /// Prepared (recorded or being sent) and Unknown both mean the broker may or may not hold the order, so each
    /// needs confirmation before it is trusted.
    /// </summary>
    public static bool NeedsConfirmation(ExecutionIntentStatus status)
        => status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Unknown;

    public static bool IsTransientRead(Exception error)
        => error is TimeoutException or IOException or ExecutionException
            { Code: "Timeout" or "Transport" or "Http" or "RateLimit" or "MarketDataUnavailable" };
}

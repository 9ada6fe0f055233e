namespace WelviTor.Execution;


public static class ExecutionRecoveryPolicy
{
    /// <summary>
    /// Prepared, Submitting and Unknown all mean the broker may or may not hold the order, so each
    /// needs confirmation before it is trusted.
    /// </summary>
    public static bool NeedsConfirmation(ExecutionIntentStatus status)
        => status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Submitting or ExecutionIntentStatus.Unknown;

    public static bool IsTransientRead(Exception error)
        => error is TimeoutException or IOException or ExecutionException
            { Code: "Timeout" or "Transport" or "Http" or "RateLimit" or "MarketDataUnavailable" };
}

namespace WelviTor.Execution;

/// <summary>
/// State of the live market stream.
/// </summary>
public enum LiveMarketState
{
    Disconnected,
    Connecting,
    Streaming,
    /// <summary>Connected, but the latest observations are not current enough to trade on.</summary>
    Stale,
    Faulted,
}

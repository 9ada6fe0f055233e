namespace WelviTor.Execution;

/// <summary>
/// State of the live market stream.
/// </summary>
public enum LiveMarketState
{
    Disconnected,
    Connecting,
    Streaming,
    Faulted,
}

public enum LiveMarketSourceKind
{
    ConnectedBroker,
    Databento,
}

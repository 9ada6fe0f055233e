namespace WelviTor.Execution;

public sealed record IbkrSocketOptions(
    string Host,
    int Port,
    int ClientId,
    BrokerEnvironment Environment,
    string AccountId,
    string? ApiLibraryPath = null,
    int TimeoutMilliseconds = 20000)
{
    /// <summary>
    /// Empty by default and kept outside the positional parameters.
    /// </summary>
    public string GatewayTimeZoneId { get; init; } = "";
}

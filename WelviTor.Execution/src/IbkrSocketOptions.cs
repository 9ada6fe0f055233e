/*
 * Carries connection settings for a local IB Gateway or TWS socket session. Validate checks them
 * and, when GatewayTimeZoneId is set, resolves that zone so an unknown name fails early.
 */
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
    /// Empty means no gateway zone is set, and Validate skips it; otherwise it must be a name that
    /// IbkrExchangeTimeZone.Resolve accepts.
    /// </summary>
    public string GatewayTimeZoneId { get; init; } = "";

    /// <summary>
    /// The gateway must be a loopback host on a valid port, the account and client explicit, the
    /// library path absolute when given, and the deadline between 1 and 120 seconds.
    /// </summary>
    internal void Validate()
    {
        ExecutionProtocol.Text(Host, 253);
        // Only the literal name localhost or a loopback IP literal passes; other host names are
        // rejected without any DNS lookup.
        if (!(Host == "localhost" || System.Net.IPAddress.TryParse(Host, out var address) && System.Net.IPAddress.IsLoopback(address)))
            throw ExecutionProtocol.Error("IbkrEndpoint", "Use the loopback address of the local IB Gateway or TWS.");
        // Client id zero passes, and the default of 20000 ms lies inside the accepted range of
        // 1000 to 120000.
        if (Port is < 1 or > 65535 || ClientId < 0 || !Enum.IsDefined(Environment) || TimeoutMilliseconds is < 1000 or > 120_000)
            throw ExecutionProtocol.Error("IbkrEndpoint", "Select a gateway port, a non-negative client id, paper or live, and a deadline between 1 and 120 seconds.");
        ExecutionProtocol.Text(AccountId, 64);
        if (AccountId.Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw ExecutionProtocol.Error("IbkrAccount", "An explicit IBKR account identifier is required.");
        if (ApiLibraryPath is not null && !Path.IsPathFullyQualified(ApiLibraryPath))
            throw ExecutionProtocol.Error("IbkrSocketSdk", "The IBKR API library path must be absolute.");
        if (GatewayTimeZoneId.Length != 0) _ = IbkrExchangeTimeZone.Resolve(GatewayTimeZoneId);
    }
}

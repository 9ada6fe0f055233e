/*
 * Maps Simulation or Live to the broker's API and sign-in base URIs; any other environment throws
 * ArgumentException.
 */
namespace WelviTor.Execution;

public static class SaxoEndpoints
{
    /// <summary>
    /// Trailing slashes matter: callers combine these bases with relative paths, which would
    /// otherwise replace the final segment.
    /// </summary>
    public static Uri Api(BrokerEnvironment environment) => new(environment switch
    {
        BrokerEnvironment.Simulation => "https://gateway.saxobank.com/sim/openapi/",
        BrokerEnvironment.Live => "https://gateway.saxobank.com/openapi/",
        _ => throw new ArgumentException("Saxo supports Simulation (SIM) or Live (LIVE).")
    });

    public static Uri Authentication(BrokerEnvironment environment) => new(environment switch
    {
        BrokerEnvironment.Simulation => "https://sim.logonvalidation.net/",
        BrokerEnvironment.Live => "https://live.logonvalidation.net/",
        _ => throw new ArgumentException("Saxo supports Simulation (SIM) or Live (LIVE).")
    });
}

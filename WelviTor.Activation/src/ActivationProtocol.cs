using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Activation;

public static class ActivationProtocol
{
    /// <summary>Issuer policies this build trusts for offline licence files.</summary>
    public static IReadOnlyList<ActivationTrustPolicy> ProductionTrustPolicies => ProductionLicensePolicies.Values;

    /// <summary>
    /// Licence envelope and payload: camelCase names matched exactly, like the ordinal duplicate
    /// check, with unknown fields refused.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };
}

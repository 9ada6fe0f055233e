using System.Linq;
using System.Text.Json.Serialization;

namespace WelviTor.Activation;

/// <summary>
/// Public activation status. This is intentionally metadata-only: it never
/// includes private keys, license file contents, raw hardware identifiers, or
/// protected profile data.
/// </summary>
public sealed record ActivationStatus(
    ActivationState State,
    string Message,
    string Product,
    string? LicenseId,
    string? LicensedTo,
    DateTimeOffset? NotBeforeUtc,
    DateTimeOffset? ExpiresUtc,
    string[] Features)
{
    /// <summary>
    /// Omitted from JSON when null, so a status with no issuer information serializes without an
    /// issuer key id field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IssuerKeyId { get; init; }
    /// <summary>
    /// Same rule as the key id: the fingerprint appears in JSON only when it is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IssuerPublicKeySha256 { get; init; }
    /// <summary>
    /// WhenWritingDefault drops the property while it is false; readers must treat an absent field
    /// as false, not unknown.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IssuerPolicyBounded { get; init; }
    /// <summary>Convenience property for callers that only need a boolean smoke check.</summary>
    public bool IsLicensed => State == ActivationState.Licensed;
    /// <summary>
    /// Returns false whenever the state is not Licensed, even if Features lists the name. Matching
    /// is ordinal, so feature names are case-sensitive and must match exactly.
    /// </summary>
    public bool HasFeature(string feature) => IsLicensed && Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>Expiry of the license profile itself, if separately known.</summary>
    public DateTimeOffset? LicenseExpiresUtc { get; init; }
    /// <summary>Expiry of the currently cached time-bounded trial, if any.</summary>
    public DateTimeOffset? TrialExpiresUtc { get; init; }
    /// <summary>"FullLicense", "Trial", or empty metadata fallback.</summary>
    public string? EntitlementKind { get; init; }
    /// <summary>Known online phase for a Licensed state, when one was available for classification.</summary>
    public OnlineActivationPhase? OnlinePhase { get; init; }
    /// <summary>True only when no local trial has ever been observed and issuer policy allows one.</summary>
    public bool CanStartTrial { get; init; }
    /// <summary>Stable metadata-only result code for support diagnostics.</summary>
    public string? DiagnosticCode { get; init; }
    /// <summary>Last time an online verifier responded successfully. Never a profile payload.</summary>
    public DateTimeOffset? LastCheckUtc { get; init; }
    /// <summary>Last time an online verifier confirmed clean entitlement separately from last check.</summary>
    public DateTimeOffset? LastConfirmedUtc { get; init; }
}

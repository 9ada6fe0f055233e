/*
 * Two positional records describe an activation key: a policy with its encoded public key, and a
 * status sharing its validity window, features and revocation flag.
 */
namespace WelviTor.Activation;

public sealed record ActivationTrustPolicy(
    int SchemaVersion,
    string Purpose,
    string KeyId,
    string SubjectPublicKeyInfoBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    int MaxValidityDays,
    string[] AllowedFeatures,
    bool Revoked);

/// <summary>
/// Generated equality compares AllowedFeatures by array reference, not by contents.
/// </summary>
public sealed record ActivationIssuerStatus(
    string KeyId,
    string PublicKeySha256,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    int MaxValidityDays,
    string[] AllowedFeatures,
    bool Revoked);

namespace WelviTor.Activation;

/// <summary>
/// A public verification key. The private key is intentionally never embedded
/// as a matching field; use a secret store, hardware token, or KMS.
/// </summary>
public sealed record TrustedLicenseKey(
    string KeyId,
    string SubjectPublicKeyInfoBase64);

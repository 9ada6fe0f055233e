namespace WelviTor.Activation;

/// <summary>
/// The licence server's HTTPS endpoint and the issuer key (id and base64 SubjectPublicKeyInfo)
/// that must sign every lease.
/// </summary>
public sealed record OnlineConfiguration(string Endpoint, string KeyId, string PublicKey);

using System.Text.Json.Serialization;

namespace WelviTor.Activation;

/// <summary>
/// Signed license file shape:
/// { "schemaVersion": 1, "algorithm": "RSA-PKCS1-SHA256", "keyId": "...", "payloadBase64": "...", "signatureBase64": "..." }
/// </summary>
public sealed record LicenseEnvelope(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string Algorithm,
    [property: JsonRequired] string KeyId,
    [property: JsonRequired] string PayloadBase64,
    [property: JsonRequired] string SignatureBase64);

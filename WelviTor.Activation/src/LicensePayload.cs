using System.Text.Json.Serialization;

namespace WelviTor.Activation;

/// <summary>The signed content of an offline licence file (payloadBase64 of the envelope).</summary>
public sealed record LicensePayload(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string Product,
    [property: JsonRequired] string KeyId,
    [property: JsonRequired] string LicenseId,
    [property: JsonRequired] string LicensedTo,
    [property: JsonRequired] DateTimeOffset IssuedUtc,
    [property: JsonRequired] DateTimeOffset NotBeforeUtc,
    [property: JsonRequired] DateTimeOffset ExpiresUtc,
    [property: JsonRequired] string[] Features);

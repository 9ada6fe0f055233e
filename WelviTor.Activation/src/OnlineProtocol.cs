/*
 * Builds, signs and checks the messages of the online activation exchange. CreateRequest signs a
 * canonical newline text from RequestBytes with the device's RSA key, and VerifyRequest recomputes
 * that text to check it. Sign signs an OnlineLease with an issuer key. Verify accepts a lease only
 * if it ties back to the same request by schema version, device id, key hash and nonce. Lease JSON
 * goes through ReadStrict, which bounds size and depth and rejects duplicate or unknown fields
 * before deserializing.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace WelviTor.Activation;

public static class OnlineProtocol
{
    /// <summary>
    /// Lease lifetime in seconds; Verify enforces the same 120-second cap with a literal.
    /// </summary>
    public const int LeaseSeconds = 120;
    /// <summary>
    /// Upper bound on JSON bytes in ReadStrict and on the base64 payload length checked in Verify.
    /// </summary>
    public const int MaximumBytes = 32 * 1024;
    /// <summary>
    /// Prefixed to the lease payload before signing and verifying, so a lease signature covers
    /// bytes that start differently from a request's signed text.
    /// </summary>
    public const string LeaseDomain = "WelviTorer.Studio/online-lease/v1\n";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; unknown members throw and
    /// nesting beyond eight levels fails.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters, so its output passes Hex at
    /// the default length.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// True only for exactly length characters, each 0-9 or a-f; null fails because null?.Length
    /// compared with an int is false, and uppercase A-F is rejected.
    /// </summary>
    public static bool Hex(string? value, int length = 64) => value?.Length == length && value.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c));
    /// <summary>
    /// Accepts only the 32-character "N" form that round-trips unchanged, which forces lowercase,
    /// and rejects Guid.Empty.
    /// </summary>
    public static bool Identifier(string? value) => Guid.TryParseExact(value, "N", out var id) && value == id.ToString("N") && id != Guid.Empty;
    /// <summary>
    /// One to five entries, no repeats, each one of the five known feature names; with five names
    /// and no repeats the upper bound is already implied.
    /// </summary>
    public static bool ValidFeatures(string[]? features) => features is { Length: >= 1 and <= 5 } && features.Distinct().Count() == features.Length
        && features.All(f => f is "research" or "provider-downloads" or "paper-execution" or "live-execution" or "headless");

    /// <summary>
    /// Parses twice: JsonDocument first, to enforce depth and reject repeated field names, which
    /// the serializer would otherwise let the last one win; then the serializer with Json options,
    /// to reject unknown fields and build T.
    /// </summary>
    public static T ReadStrict<T>(byte[] bytes)
    {
        // Empty or over-32 KiB inputs fail before any parsing.
        if (bytes.Length is < 1 or > MaximumBytes) throw new ActivationException("Invalid message size.");
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        RejectDuplicates<T>(document.RootElement);
        // A JSON null literal deserializes to null and is turned into an exception here.
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new ActivationException("Invalid message.");
    }

    /// <summary>
    /// Produces the exact bytes that are signed and verified: eight lines joined by '\n' with no
    /// trailing newline. Signature is left out so signer and verifier compute the same text, and
    /// the licence key and public key appear only as SHA-256 hashes.
    /// </summary>
    public static byte[] RequestBytes(DeviceRequest request)
    {
        Span<string> lines = new string[8];
        // Versions 1 and 2 get their own label; any other number signs under the v3 label, so
        // VerifyRequest's version check is what limits the range.
        lines[0] = request.SchemaVersion switch
        {
            1 => "WelviTorer.Studio/device-request/v1",
            2 => "WelviTorer.Studio/device-request/v2",
            _ => "WelviTorer.Studio/device-request/v3"
        };
        lines[1] = request.Operation;
        lines[2] = Hash(request.LicenseKey);
        lines[3] = request.DeviceId;
        lines[4] = Hash(request.DevicePublicKey);
        lines[5] = request.Nonce;
        // Unix seconds in invariant culture, so the text is the same on any locale and sub-second
        // precision is not signed.
        lines[6] = request.RequestedUtc.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A missing activation id becomes an empty last line.
        lines[7] = request.ActivationId ?? "";
        return Encoding.UTF8.GetBytes(string.Join('\n', lines));
    }

    /// <summary>
    /// Builds the request with an empty Signature, signs its RequestBytes with RSA-PSS over
    /// SHA-256, and returns a copy carrying the base64 signature. Because RequestBytes ignores
    /// Signature, the signed text matches what VerifyRequest recomputes. The defaults supply a
    /// fresh nonce in the "N" form that Identifier accepts, and UtcNow, whose zero offset passes
    /// VerifyRequest.
    /// </summary>
    public static DeviceRequest CreateRequest(string operation, string licenseKey, string deviceId, RSA deviceKey,
        string? activationId = null, DateTimeOffset? now = null, string? nonce = null, int schemaVersion = 1)
    {
        var unsigned = new DeviceRequest(schemaVersion, operation, licenseKey, deviceId,
            Convert.ToBase64String(deviceKey.ExportSubjectPublicKeyInfo()), nonce ?? Guid.NewGuid().ToString("N"),
            now ?? DateTimeOffset.UtcNow, activationId, "");
        return unsigned with { Signature = Convert.ToBase64String(deviceKey.SignData(RequestBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
    }

    /// <summary>
    /// Checks shape and freshness first, then the key and signature, and returns the hex SHA-256 of
    /// the base64 public key text, the value a lease's DeviceKeySha256 must equal.
    /// </summary>
    public static string VerifyRequest(DeviceRequest request, DateTimeOffset now)
    {
        // && binds tighter than ||, so an operation other than activate, refresh or deactivate
        // fails unless it is "trial" under schema 2 or 3. Timestamps need a zero offset and must
        // lie within five minutes of now either way: a request stamped six minutes ahead or behind
        // is rejected.
        if (request.SchemaVersion is not (1 or 2 or 3) || request.Operation is not ("activate" or "refresh" or "deactivate")
            && (request.SchemaVersion < 2 || request.Operation != "trial") || !Hex(request.LicenseKey) || !Hex(request.DeviceId)
            || !Identifier(request.Nonce)
                || request.RequestedUtc.Offset != TimeSpan.Zero || (now - request.RequestedUtc).Duration() > TimeSpan.FromMinutes(5)
                || request.ActivationId is not null && !Identifier(request.ActivationId) || request.DevicePublicKey is null
                || request.DevicePublicKey.Length > 2048 || request.Signature is null || request.Signature.Length > 1024)
            throw new ActivationException("Invalid activation request.");
        using var rsa = RSA.Create();
        var der = global::System.Convert.FromBase64String(request.DevicePublicKey);
        rsa.ImportSubjectPublicKeyInfo(der, out var consumed);
        // The DER must be consumed in full, the key must be 3072 or 4096 bits, and re-encoding the
        // decoded bytes must give back the same base64 text, so only one text form of a key passes
        // and its hash stays stable.
        if (consumed != der.Length || rsa.KeySize is not (3072 or 4096) || Convert.ToBase64String(der) != request.DevicePublicKey
            || !rsa.VerifyData(RequestBytes(request), global::System.Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new ActivationException("Invalid activation request.");
        return Hash(request.DevicePublicKey);
    }

    /// <summary>
    /// Serializes the lease with the shared Json options and signs LeaseDomain followed by the
    /// payload. The payload travels as base64, so Verify checks exactly these bytes rather than a
    /// re-serialization.
    /// </summary>
    public static SignedOnlineLease Sign(OnlineLease lease, RSA issuer)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease, Json);
        return new SignedOnlineLease(Convert.ToBase64String(payload), Convert.ToBase64String(issuer.SignData(
            [.. Encoding.UTF8.GetBytes(LeaseDomain), .. payload], HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    /// <summary>
    /// Sizes are bounded, the issuer key is imported and the signature is checked over LeaseDomain
    /// plus the raw payload before any JSON is parsed, so an unsigned payload is never
    /// deserialized; the parsed lease is then bound to this request.
    /// </summary>
    public static OnlineLease Verify(SignedOnlineLease signed, string issuerPublicKey, string issuerKeyId, DeviceRequest request, DateTimeOffset now)
    {
        if (signed.Payload is null || signed.Signature is null || signed.Payload.Length > MaximumBytes || signed.Signature.Length > 1024)
            throw new ActivationException("Invalid activation response.");
        var payload = global::System.Convert.FromBase64String(signed.Payload);
        using var rsa = RSA.Create();
        var der = global::System.Convert.FromBase64String(issuerPublicKey);
        rsa.ImportSubjectPublicKeyInfo(der, out var consumed);
        // Trailing bytes after the key structure are refused.
        if (consumed != der.Length) throw new ActivationException("Invalid issuer key.");
        if (rsa.KeySize is not (3072 or 4096) || !rsa.VerifyData([.. Encoding.UTF8.GetBytes(LeaseDomain), .. payload], global::System.Convert.FromBase64String(signed.Signature).AsSpan(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new ActivationException("Activation response signature is invalid.");
        var lease = ReadStrict<OnlineLease>(payload);
        // The lease must repeat the request's schema version, device id, key hash and nonce, so a
        // lease for another PC or request fails. Issue time may run at most 30 seconds ahead of
        // local time, and lifetime must be positive and at most 120 seconds: issued at now and
        // expiring at now+120s passes, while now+121s fails.
        if (lease.SchemaVersion != request.SchemaVersion || lease.Product != "WelviTorer.Studio"
            || lease.KeyId != issuerKeyId || !Identifier(lease.LicenseId) || !Identifier(lease.ActivationId)
            || lease.Generation < 1 || lease.DeviceId != request.DeviceId
            || lease.DeviceKeySha256 != Hash(request.DevicePublicKey) || lease.RequestNonce != request.Nonce
            || lease.IssuedUtc.Offset != TimeSpan.Zero || lease.ExpiresUtc.Offset != TimeSpan.Zero || lease.IssuedUtc > now.AddSeconds(30) || lease.ExpiresUtc <= now
            || lease.ExpiresUtc <= lease.IssuedUtc || lease.ExpiresUtc - lease.IssuedUtc > TimeSpan.FromSeconds(120) || !ValidFeatures(lease.Features))
            throw new ActivationException("Activation response does not match this PC or request.");
        // Schema 2 and up also need a UTC entitlement expiry no earlier than lease expiry, a known
        // entitlement kind, and trial start and end both present or both absent. A trial start
        // must be UTC and not after issue, and its end exactly 7 days later, or 14 days only under
        // schema 3: start plus 14 days passes under v3 and fails under v2.
        if (lease.SchemaVersion >= 2 && (lease.EntitlementExpiresUtc is not { Offset: { } entitlementOffset } entitlement
            || entitlementOffset != TimeSpan.Zero || entitlement < lease.ExpiresUtc
            || lease.EntitlementKind is not ("trial" or "paid" or "licensed")
            || lease.TrialStartedUtc.HasValue != lease.TrialExpiresUtc.HasValue
            || lease.TrialStartedUtc is { Offset: var startedOffset } started
            && (startedOffset != TimeSpan.Zero || started > lease.IssuedUtc || lease.TrialExpiresUtc?.Offset != TimeSpan.Zero
                || lease.TrialExpiresUtc != started.AddDays(7) && (
                lease.SchemaVersion < 3 || lease.TrialExpiresUtc != started.AddDays(14)))))
            throw new ActivationException("Invalid licence entitlement details.");
        return lease;
    }

    /// <summary>
    /// Recurses through every object and array. Names are compared ignoring case because the Web
    /// options bind property names case-insensitively, so "nonce" and "Nonce" would fill one
    /// property.
    /// </summary>
    static void RejectDuplicates<T>(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new ActivationException("Duplicate message field.");
                RejectDuplicates<T>(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicates<T>(item);
    }
}

/// <summary>
/// The list is empty and has no setter, so readers of Values see no policies.
/// </summary>
static class ProductionLicensePolicies
{
    internal static IReadOnlyList<ActivationTrustPolicy> Values { get; } = [];
}

/*
 * Verifies RSA-PSS signed offline license documents against trusted issuer public keys, optionally
 * bounded by issuer policies, and keeps one accepted license file in an "activation" folder under
 * a workspace. The constructor validates policies and keys into two dictionaries keyed by key
 * identifier. VerifyLicense checks the envelope and the signature over a fixed context prefix plus
 * the payload, then validates the payload and policy and maps the clock to a state. GetStatus,
 * ImportLicense and RemoveLicense share one lock and refuse reparse points on the paths they
 * touch. When an online client is set, status comes from it and offline import and removal throw.
 */
namespace WelviTor.Activation;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Verifies issuer-signed offline licenses without carrying a signing key in the product.</summary>
public sealed class ActivationService
{
    /// <summary>
    /// Passes an empty key list and no policies, so offline verification trusts no issuer and
    /// GetStatus returns the client's status instead.
    /// </summary>
    public static ActivationService WithOnlineClient(string absoluteWorkspaceRoot, OnlineActivationClient client)
        => new(absoluteWorkspaceRoot, [], null) { Online = client ?? throw new ArgumentNullException(nameof(client)) };

    /// <summary>
    /// Feature names accepted in policies, payloads and DemandLicensedFeature; every comparison is
    /// ordinal, so case must match exactly.
    /// </summary>
    static readonly string[] SupportedFeatures = ["research", "provider-downloads", "paper-execution", "live-execution", "headless"];
    public OnlineActivationClient? Online { get; private init; }
    const string LicenseFileName = "license.qrlicense";
    /// <summary>
    /// No byte order mark and throwOnInvalidBytes set, so decoding invalid UTF-8 throws
    /// DecoderFallbackException; ReadStrict uses it only as a validity check.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    readonly string directory;
    /// <summary>
    /// Maps key identifier to DER SubjectPublicKeyInfo bytes. The policies map below is filled only
    /// when policies are passed, so explicit keys carry no validity bounds.
    /// </summary>
    readonly Dictionary<string, byte[]> keys = new(StringComparer.Ordinal);
    readonly Dictionary<string, ActivationTrustPolicy> policies = new(StringComparer.Ordinal);
    readonly TimeProvider clock;
    /// <summary>
    /// Keeps status reads, imports and removals on this instance from interleaving on the license
    /// file.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// A null key list selects the production policies and the default online client; any non-null
    /// list, even empty, gives neither policies nor online client.
    /// </summary>
    public ActivationService(string absoluteWorkspaceRoot,
        IEnumerable<TrustedLicenseKey>? trustedKeys = null, TimeProvider? timeProvider = null) :
        this(absoluteWorkspaceRoot, trustedKeys, trustedKeys is null ? ActivationProtocol.ProductionTrustPolicies : null, timeProvider)
    { if (trustedKeys is null) Online = OnlineActivationClient.Default; }

    /// <summary>Creates a service that trusts the given issuer policies.</summary>
    public static ActivationService WithTrustPolicies(string absoluteWorkspaceRoot, IEnumerable<ActivationTrustPolicy> trustedPolicies, TimeProvider? timeProvider = null)
        => new(absoluteWorkspaceRoot, null, trustedPolicies ?? throw new ArgumentNullException(nameof(trustedPolicies)), timeProvider);

    /// <summary>
    /// Each caller passes a non-null key list or non-null policies, which the fallback on the key
    /// loop below relies on.
    /// </summary>
    ActivationService(string absoluteWorkspaceRoot, IEnumerable<TrustedLicenseKey>? trustedKeys,
        IEnumerable<ActivationTrustPolicy>? trustedPolicies, TimeProvider? timeProvider)
    {
        // Relative paths are rejected before GetFullPath, which would otherwise resolve them
        // against the current directory.
        if (!Path.IsPathFullyQualified(absoluteWorkspaceRoot))
            throw new ArgumentException("An absolute independent workspace path is required.", nameof(absoluteWorkspaceRoot));
        var workspace = Path.GetFullPath(absoluteWorkspaceRoot);
        directory = Path.Combine(workspace, "activation");
        // The activation folder need not exist yet; CheckPath skips missing entries and checks the
        // existing ancestors.
        CheckPath(directory);
        clock = timeProvider ?? TimeProvider.System;
        // ToArray validates every policy before any is added, so one bad policy rejects the whole
        // set.
        var validatedPolicies = trustedPolicies?.Select(ValidatePolicy).ToArray();
        foreach (var policy in validatedPolicies ?? [])
            if (!policies.TryAdd(policy.KeyId, policy)) throw new ArgumentException("Trusted issuer policies must have unique key identifiers.");
        // Keys come from the explicit list when given, otherwise from the validated policies.
        foreach (var trusted in trustedKeys ?? validatedPolicies!.Select(p => new TrustedLicenseKey(p.KeyId, p.SubjectPublicKeyInfoBase64)))
        {
            if (trusted is null || !IsIdentifier(trusted.KeyId, 64))
                throw new ArgumentException("A trusted issuer key identifier is invalid.", nameof(trustedKeys));
            // 2048 bytes caps the DER key before it is parsed.
            var key = DecodeBase64(trusted.SubjectPublicKeyInfoBase64, 2048);
            using var candidate = RSA.Create();
            // Rejects trailing bytes after the key. Explicit keys may be 2048 to 4096 bits, while
            // policy keys were already limited to 3072 or 4096 bits.
            try { candidate.ImportSubjectPublicKeyInfo(key, out var consumed); if (consumed != key.Length || candidate.KeySize < 2048 || candidate.KeySize > 4096) throw new CryptographicException(); }
            catch (CryptographicException) { throw new ArgumentException("Trusted issuer keys must be 2048–4096 bit RSA public keys.", nameof(trustedKeys)); }
            // With explicit keys, this is the only duplicate-identifier check.
            if (!keys.TryAdd(trusted.KeyId, key)) throw new ArgumentException("Trusted issuer key identifiers must be unique.", nameof(trustedKeys));
        }
    }

    public ActivationStatus GetStatus()
    {
        // The online path skips the lock and the local file entirely.
        if (Online is not null) return Online.Status;
        lock (gate)
        {
            try
            {
                CheckPath(directory);
                var path = Path.Combine(directory, LicenseFileName);
                CheckPath(path);
                // No result is cached: each call rereads and reverifies the file; a missing file
                // yields Preview.
                return File.Exists(path) ? VerifyLicense(ReadBounded(path)) : Preview();
            }
            catch (Exception error) when (IsSafeReadError(error))
            {
                // Only the exception kinds listed in IsSafeReadError become an Invalid status; any
                // other exception propagates.
                return Invalid("Stored activation cannot be verified. Import a valid issuer-signed license or remove this local activation.");
            }
        }
    }

    /// <summary>
    /// Takes no lock, since it uses only the constructor-filled dictionaries and the clock; a null
    /// argument throws before the try block.
    /// </summary>
    public ActivationStatus VerifyLicense(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            // The 65536-byte cap matches ReadBounded, so imported and directly passed documents
            // share one limit.
            if (bytes.Length is < 1 or > 65536) throw new ActivationException("License size is outside the supported bounds.");
            var envelope = ReadStrict<LicenseEnvelope>([.. bytes]);
            if (envelope.SchemaVersion != 1 || envelope.Algorithm != "RSA-PSS-SHA256" || !IsIdentifier(envelope.KeyId, 64))
                throw new ActivationException("The license envelope version or algorithm is unsupported.");
            // The issuer is chosen only by the envelope's key id; unknown ids fail before any
            // decoding.
            if (!keys.TryGetValue(envelope.KeyId, out var publicKey))
                throw new ActivationException("The license issuer is not trusted by this build.");
            // 32768 bytes bounds the payload; 512 bytes is the signature size of a 4096-bit key.
            var payloadBytes = DecodeBase64(envelope.PayloadBase64, 32768);
            var signature = DecodeBase64(envelope.SignatureBase64, 512);
            // The signature covers this context prefix followed by the payload, so a signature
            // made by the same key over the bare payload does not verify.
            var context = Encoding.UTF8.GetBytes("WelviTorer.Studio/offline-license/v1\n");
            var signed = new byte[context.Length + payloadBytes.Length];
            context.CopyTo(signed, 0);
            payloadBytes.CopyTo(signed, context.Length);
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
            // The length must equal the key's byte size: a 3072-bit key needs exactly 384
            // signature bytes.
            if (signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new ActivationException("The issuer signature is invalid.");

            // The payload is parsed only after the signature has been checked.
            var payload = ReadStrict<LicensePayload>(payloadBytes);
            ValidatePayload(payload, envelope.KeyId);
            // Policy bounds apply only to keys that came from a policy. Example: with
            // MaxValidityDays 365, an expiry 400 days after not-before is rejected.
            if (policies.TryGetValue(envelope.KeyId, out var policy) &&
                (policy.Revoked || payload.IssuedUtc < policy.NotBeforeUtc || payload.NotBeforeUtc < policy.NotBeforeUtc ||
                payload.ExpiresUtc > policy.NotAfterUtc || (payload.ExpiresUtc - payload.NotBeforeUtc) > TimeSpan.FromDays(policy.MaxValidityDays) ||
                payload.Features.Any(feature => !policy.AllowedFeatures.Contains(feature, StringComparer.Ordinal))))
                throw new ActivationException("The signed license is outside its trusted issuer policy or the issuer is revoked.");
            var now = clock.GetUtcNow().ToUniversalTime();
            // The expiry instant itself counts as expired; now before not-before is NotYetValid.
            var state = now < payload.NotBeforeUtc ? ActivationState.NotYetValid : now >= payload.ExpiresUtc ? ActivationState.Expired : ActivationState.Licensed;
            var message = state switch
            {
                ActivationState.Licensed => "Issuer signature verified. Licensed features are valid until the displayed UTC expiry.",
                ActivationState.Expired => "The signed license has expired. Import a renewed license to restore licensed features.",
                _ => "The signed license is not active yet.",
            };
            // The fingerprint is lowercase hex SHA-256 of the DER key, the same format
            // GetTrustedIssuers reports, so the two can be matched.
            return new ActivationStatus(state, message, payload.Product, payload.LicenseId, payload.LicensedTo,
                payload.NotBeforeUtc, payload.ExpiresUtc, [.. payload.Features])
            {
                IssuerKeyId = envelope.KeyId,
                IssuerPublicKeySha256 = Convert.ToHexStringLower(SHA256.HashData(publicKey)),
                IssuerPolicyBounded = policies.ContainsKey(envelope.KeyId),
            };
        }
        catch (Exception error) when (IsSafeReadError(error))
        {
            // ActivationException messages pass through; other listed exceptions get a generic
            // message.
            return Invalid(error is ActivationException activation ? activation.Message : "The license format or signature is invalid.");
        }
    }

    public ActivationStatus ImportLicense(string absolutePath)
    {
        // Online mode blocks offline imports so a local file cannot replace the server-backed
        // status.
        if (Online is not null) throw new ActivationException("This edition uses online PC activation. Offline licence imports cannot replace it.");
        if (!Path.IsPathFullyQualified(absolutePath)) throw new ActivationException("Select an absolute license file path.");
        lock (gate)
        {
            var source = Path.GetFullPath(absolutePath);
            CheckPath(source);
            // The bytes are read once; the same array is verified and then written, so later
            // changes to the source file cannot alter what is stored.
            var bytes = ReadBounded(source);
            var status = VerifyLicense(bytes);
            // Only a status whose IsLicensed is true is stored; anything else throws with the
            // verification message.
            if (!status.IsLicensed) throw new ActivationException(status.Message);
            // The directory is checked both before and after it is created, so a reparse point
            // present at either moment is refused.
            CheckPath(directory);
            Directory.CreateDirectory(directory);
            CheckPath(directory);
            var destination = Path.Combine(directory, LicenseFileName);
            CheckPath(destination);
            // The temporary file sits in the target directory under a unique name, so the move
            // stays within that one folder.
            var temporary = Path.Combine(directory, $".import-{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails if the name already exists; flushing to disk before the move
                // keeps the destination from naming data that is not yet written.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes); stream.Flush(flushToDisk: true); }
                CheckPath(destination);
                // Overwrite replaces any earlier license; after a successful move the cleanup
                // below finds no temporary file.
                File.Move(temporary, destination, overwrite: true);
                return status;
            }
            finally
            {
                // Best-effort cleanup; a failure here leaves only uniquely named intermediate data.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    public ActivationStatus RemoveLicense()
    {
        // Online mode throws because deleting local files would not release the server activation.
        if (Online is not null) throw new ActivationException("Use Deactivate this PC. Removing local files does not release the server activation.");
        lock (gate)
        {
            CheckPath(directory);
            var path = Path.Combine(directory, LicenseFileName);
            CheckPath(path);
            // A missing file is not an error; the result is Preview either way.
            if (File.Exists(path)) File.Delete(path);
            return Preview();
        }
    }

    /// <summary>Throws a safe exception unless a verified currently valid license includes the feature.</summary>
    public void DemandLicensedFeature(string feature)
    {
        // An unknown name throws ArgumentException, a caller error distinct from the
        // ActivationException raised for an unlicensed feature.
        if (!SupportedFeatures.Contains(feature, StringComparer.Ordinal)) throw new ArgumentException("Unknown licensed feature.", nameof(feature));
        // Goes through GetStatus, so in offline mode every demand rereads and reverifies the
        // stored file.
        var status = GetStatus();
        if (!status.HasFeature(feature))
            throw new ActivationException(Online is null
                ? "A currently valid issuer-signed license with the requested feature is required."
                : $"An active trial or licence with {feature} access is required. {status.Message} Open Activation to review this PC's status.");
    }

    /// <summary>Lists the trusted issuer policies of this service, not any PC activation key.</summary>
    public IReadOnlyList<ActivationIssuerStatus> GetTrustedIssuers()
        => policies.Values.OrderBy(p => p.KeyId, StringComparer.Ordinal).Select(p => new ActivationIssuerStatus(
            p.KeyId, Convert.ToHexStringLower(SHA256.HashData(keys[p.KeyId])), p.NotBeforeUtc, p.NotAfterUtc,
            p.MaxValidityDays, [.. p.AllowedFeatures], p.Revoked)).ToArray();

    static ActivationTrustPolicy ValidatePolicy(ActivationTrustPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Policy dates must be UTC with zero offset, and MaxValidityDays is capped at 3660.
        if (policy.SchemaVersion != 1 || policy.Purpose != "license" || !IsIdentifier(policy.KeyId, 64) ||
            policy.NotBeforeUtc.Offset != TimeSpan.Zero || policy.NotAfterUtc.Offset != TimeSpan.Zero ||
            policy.NotBeforeUtc < new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero) ||
            policy.NotAfterUtc <= policy.NotBeforeUtc || policy.MaxValidityDays is < 1 or > 3660 ||
            policy.AllowedFeatures is null || policy.AllowedFeatures.Length is < 1 or > 5 ||
            policy.AllowedFeatures.Any(feature => !SupportedFeatures.Contains(feature, StringComparer.Ordinal)) ||
            policy.AllowedFeatures.Distinct(StringComparer.Ordinal).Count() != policy.AllowedFeatures.Length)
            throw new ArgumentException("Trusted issuer policy is invalid.");
        using var candidate = RSA.Create();
        var publicKey = DecodeBase64(policy.SubjectPublicKeyInfoBase64, 2048);
        candidate.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
        // Policy keys accept only the 3072 and 4096 bit sizes, stricter than explicit keys.
        if (consumed != publicKey.Length || candidate.KeySize is not (3072 or 4096))
            throw new ArgumentException("Production issuer policies require 3072 or 4096 bit RSA public keys.");
        // Copying the feature array means later changes to the caller's array cannot widen the
        // trusted feature set.
        return policy with { AllowedFeatures = [.. policy.AllowedFeatures] };
    }

    static void ValidatePayload(LicensePayload payload, string keyId)
    {
        // LicenseId must round-trip through the "D" format, so an uppercase GUID fails because
        // ToString("D") yields lowercase; the empty GUID is also refused.
        if (payload.SchemaVersion != 1 || payload.Product != "WelviTorer.Studio" || payload.KeyId != keyId ||
            !Guid.TryParseExact(payload.LicenseId, "D", out var licenseId) || licenseId == Guid.Empty || payload.LicenseId != licenseId.ToString("D") ||
            string.IsNullOrWhiteSpace(payload.LicensedTo) || payload.LicensedTo.Length > 200 || payload.LicensedTo.Any(char.IsControl))
            throw new ActivationException("The signed license identity is invalid or targets another product.");
        // Requires issued <= not-before < expiry, with all three instants at zero offset.
        if (payload.IssuedUtc.Offset != TimeSpan.Zero || payload.NotBeforeUtc.Offset != TimeSpan.Zero || payload.ExpiresUtc.Offset != TimeSpan.Zero ||
            payload.IssuedUtc < new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero) || payload.IssuedUtc > payload.NotBeforeUtc ||
            payload.NotBeforeUtc >= payload.ExpiresUtc)
            throw new ActivationException("The signed license UTC validity interval is invalid.");
        // Null entries are rejected before the ordinal lookup, and Distinct catches repeated
        // features.
        if (payload.Features is null || payload.Features.Length is < 1 or > 5 ||
            payload.Features.Any(feature => feature is null || !SupportedFeatures.Contains(feature, StringComparer.Ordinal)) ||
            payload.Features.Distinct(StringComparer.Ordinal).Count() != payload.Features.Length)
            throw new ActivationException("The signed license feature set is invalid.");
    }

    static T ReadStrict<T>(byte[] bytes)
    {
        // Strict UTF-8 decoding rejects malformed/overlong/surrogate bytes.
        _ = StrictUtf8.GetString(bytes);
        // MaxDepth 8 bounds nesting; this parse exists only to detect duplicate properties, before
        // the typed deserialization of the same bytes.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        RejectDuplicateProperties(document.RootElement);
        // A JSON literal null deserializes to null and is turned into an ActivationException.
        return JsonSerializer.Deserialize<T>(bytes, ActivationProtocol.JsonOptions) ??
            throw new ActivationException("The license document cannot be null.");
    }

    /// <summary>
    /// Recurses through nested objects and arrays, so duplicates are caught at any depth.
    /// </summary>
    static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new ActivationException("Duplicate license fields are not supported.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
    }

    static byte[] DecodeBase64(string? value, int maximum)
    {
        // The character bound is the Base64 length of the byte maximum: for 512 bytes, ((512 + 2)
        // / 3) * 4 = 684 characters.
        if (string.IsNullOrEmpty(value) || value.Length > checked(((maximum + 2) / 3) * 4))
            throw new ActivationException("A license binary field exceeds its limit.");
        var bytes = Convert.FromBase64String(value);
        // Re-encoding must reproduce the input exactly, so embedded whitespace and nonzero padding
        // bits are rejected even where FromBase64String accepts them.
        if (bytes.Length is < 1 || bytes.Length > maximum || Convert.ToBase64String(bytes) != value)
            throw new ActivationException("A license binary field has a noncanonical encoding.");
        return bytes;
    }

    /// <summary>
    /// Allows 1 to maximum characters drawn from ASCII letters, digits, '-', '.' and '_'.
    /// </summary>
    static bool IsIdentifier(string? value, int maximum)
        => value is not null && value.Length is >= 1 && value.Length <= maximum &&
            value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    static byte[] ReadBounded(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Checks the length before allocating, so the buffer never exceeds 65536 bytes.
        if (stream.Length is < 1 or > 65536) throw new ActivationException("License file size is outside the supported bounds.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // Any extra byte means the file grew after its length was read, and it is rejected.
        if (stream.ReadByte() != -1) throw new ActivationException("The license file changed during import.");
        return bytes;
    }

    /// <summary>
    /// Walks from the full path up to the root, checking each entry that exists; GetDirectoryName
    /// of the root is null, which ends the loop.
    /// </summary>
    static void CheckPath(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // Missing entries are skipped, so a license file or folder not created yet still
            // passes.
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            var attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new ActivationException("Activation paths cannot contain symbolic links or reparse points.");
        }
    }

    /// <summary>
    /// ArgumentException is included, so, for example, a malformed stored path becomes an Invalid
    /// status instead of an exception from GetStatus.
    /// </summary>
    static bool IsSafeReadError(Exception error) => error is ActivationException or System.Text.Json.JsonException or FormatException or
        DecoderFallbackException or CryptographicException or IOException or UnauthorizedAccessException or ArgumentException;

    /// <summary>
    /// An Invalid status carries no license identity, dates or features.
    /// </summary>
    static ActivationStatus Invalid(string message) => new(ActivationState.Invalid, message, "WelviTorer.Studio", null, null, null, null, []);

    /// <summary>
    /// The message depends only on whether any issuer policies were configured.
    /// </summary>
    ActivationStatus Preview() => new(ActivationState.Preview, policies.Count == 0
        ? "Independent preview. No commercial license is active; production issuer trust is not configured in this build."
        : "No commercial license is active. Import a valid license signed by a publisher trusted by this build.",
        "WelviTorer.Studio", null, null, null, null, []);
}

using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Activation;

namespace WelviTor.Tests.Activation;

public sealed class OfflineLicenseTests : IDisposable
{
    /// <summary>
    /// Issuer's public key is the one the trust policy holds. Forger's key appears in no policy, so
    /// anything it signs must fail the signature check. Both are static, so every test shares one
    /// key pair.
    /// </summary>
    static readonly RSA Issuer = RSA.Create(3072), Forger = RSA.Create(3072);
    static readonly DateTimeOffset Start = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    readonly string workspace = Directory.CreateTempSubdirectory().FullName;
    readonly ActivationService service;

    /// <summary>
    /// The single trusted issuer is keyed "issuer" and allows only the research and headless
    /// features. A license asking for any other feature falls outside this policy.
    /// </summary>
    public OfflineLicenseTests() => service = ActivationService.WithTrustPolicies(workspace, [new ActivationTrustPolicy(1, "license", "issuer",
        Convert.ToBase64String(Issuer.ExportSubjectPublicKeyInfo()), Start.AddYears(-1), Start.AddYears(5), 3660, ["research", "headless"], false)]);

    public void Dispose() => Directory.Delete(workspace, true);

    /// <summary>
    /// Builds a license that is valid from Start and expires ninety days later, so against the real
    /// clock it is already expired. Both tests depend on that.
    /// </summary>
    static byte[] License(RSA signer, string keyId = "issuer", string feature = "headless")
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload(1, "WelviTorer.Studio", keyId, Guid.NewGuid().ToString("D"), "Test desk",
            Start, Start, Start.AddDays(90), [feature]), ActivationProtocol.JsonOptions);
        // The signature covers the fixed prefix followed by the payload bytes. A verifier that
        // omits the prefix or changes it will reject every license.
        var signature = signer.SignData([.. "WelviTorer.Studio/offline-license/v1\n"u8, .. payload], HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new LicenseEnvelope(1, "RSA-PSS-SHA256", keyId,
            Convert.ToBase64String(payload), Convert.ToBase64String(signature)), ActivationProtocol.JsonOptions);
    }

    [Fact]
    public void ExpiredLicenceIsRefusedOnImportAndLeavesTheWorkspaceUnlicensed()
    {
        var file = Path.Combine(workspace, "expired.qrlicense");
        File.WriteAllBytes(file, License(Issuer));
        var refused = Assert.Throws<ActivationException>(() => service.ImportLicense(file));
        Assert.StartsWith("The signed license has expired.", refused.Message);
        // A refused import stores nothing under activation, so the workspace stays in Preview.
        Assert.False(File.Exists(Path.Combine(workspace, "activation", "license.qrlicense")));
        Assert.Equal(ActivationState.Preview, service.GetStatus().State);
        Assert.Throws<ActivationException>(() => service.DemandLicensedFeature("headless"));
        // An unknown feature name is an argument error, not a licensing refusal.
        Assert.Throws<ArgumentException>(() => service.DemandLicensedFeature("everything"));
        Assert.Equal(ActivationState.Preview, service.RemoveLicense().State);
        Assert.Equal("issuer", Assert.Single(service.GetTrustedIssuers()).KeyId);
    }

    [Fact]
    public void UntrustedForgedOutOfPolicyOrDamagedLicencesAreInvalid()
    {
        // An unknown key id is reported before any signature check.
        Assert.Equal("The license issuer is not trusted by this build.", service.VerifyLicense(License(Issuer, keyId: "stranger")).Message);
        Assert.Equal("The issuer signature is invalid.", service.VerifyLicense(License(Forger)).Message);
        var outside = service.VerifyLicense(License(Issuer, feature: "live-execution"));
        Assert.Equal((ActivationState.Invalid, "The signed license is outside its trusted issuer policy or the issuer is revoked."), (outside.State, outside.Message));
        // A license that is correctly signed and within policy but expired is reported as Expired.
        // ImportLicense throws for the same license.
        Assert.Equal(ActivationState.Expired, service.VerifyLicense(License(Issuer)).State);
        Directory.CreateDirectory(Path.Combine(workspace, "activation"));
        // A stored license holding only a schema version turns the status from Preview to Invalid.
        File.WriteAllText(Path.Combine(workspace, "activation", "license.qrlicense"), "{\"schemaVersion\":1}");
        Assert.Equal(ActivationState.Invalid, service.GetStatus().State);
    }
}

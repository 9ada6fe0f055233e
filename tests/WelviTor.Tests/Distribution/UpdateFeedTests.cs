/*
 * Checks update-feed verification. A feed is serialised to JSON and signed with RSA-PSS SHA-256
 * over a fixed domain prefix followed by the payload. Verify must accept it only with the policy's
 * key, product, platform and base URL, and only before it expires. A build not installed as a
 * package must report no update and refuse to apply one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Activation;
using WelviTor.Distribution;

namespace WelviTor.Tests.Distribution;

public sealed class UpdateFeedTests
{
    /// <summary>
    /// Two fresh 3072-bit keys per run: Publisher matches the policy, and Other produces signatures
    /// that must fail.
    /// </summary>
    static readonly RSA Publisher = RSA.Create(3072), Other = RSA.Create(3072);
    static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The policy trusts Publisher's public key, exported as base64 SubjectPublicKeyInfo.
    /// </summary>
    static readonly UpdatePolicy Policy = new("https://updates.test/linux-x64/feed.json",
        Convert.ToBase64String(Publisher.ExportSubjectPublicKeyInfo()), "WelviTorerStudio", "linux-x64", "linux");
    /// <summary>
    /// Good is valid from one day before Now until six days after.
    /// </summary>
    static readonly ReleaseFeed Good = new(1, "WelviTorer.Studio", "WelviTorerStudio", "linux-x64", "linux", Now.AddDays(-1), Now.AddDays(6),
        "https://updates.test/files/", "{\"Assets\":[]}");

    static SignedOnlineLease Sign(ReleaseFeed feed, RSA key)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(feed, OnlineProtocol.Json);
        // The signature covers the prefix bytes followed by the payload, while only the payload is
        // carried, base64-encoded, next to it.
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(
            key.SignData([.. "WelviTorer.Studio/update-feed/v1\n"u8, .. payload], HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    [Fact]
    public void FeedSignedByThePublisherForThisInstallationIsAccepted()
        => Assert.Equal(Good, SignedUpdateSource.Verify(Sign(Good, Publisher), Policy, Now));

    [Fact]
    public void WrongSignatureProductPlatformHostOrExpiryIsRefused()
    {
        // Each case changes one thing from Good, or signs with the wrong key; ExpiresUtc equal to
        // Now must already count as expired.
        foreach (var (feed, key) in new[] { (Good, Other), (Good with { Product = "Other.Studio" }, Publisher), (Good with { Platform = "win-x64" }, Publisher),
            (Good with { BaseUrl = "https://elsewhere.test/files/" }, Publisher), (Good with { ExpiresUtc = Now }, Publisher) })
            Assert.Throws<InvalidDataException>(() => SignedUpdateSource.Verify(Sign(feed, key), Policy, Now));
    }

    [Fact]
    public async Task BuildThatIsNotAnInstalledPackageOffersNoUpdate()
    {
        // A build that is not an installed package reports that it is not installed, finds no
        // update, and refuses to apply one.
        InstalledUpdates.Bootstrap();
        using var updates = new InstalledUpdates(ProductionUpdateConfiguration.Value!);
        Assert.False(updates.IsInstalled);
        Assert.False(await updates.CheckAsync());
        Assert.Throws<InvalidOperationException>(() => updates.ApplyAfterShutdown(false));
    }
}

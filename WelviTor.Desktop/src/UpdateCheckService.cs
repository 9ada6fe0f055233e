using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using Velopack;
using WelviTor.Activation;
using WelviTor.Distribution;

namespace WelviTor.Desktop;

/// <summary>
/// Checks the publisher manifest configured in Settings: an HTTPS URL and the publisher's public
/// key. The manifest is verified as the installed updater verifies it; nothing is downloaded or run.
/// </summary>
public sealed class UpdateCheckService(HttpMessageHandler? handler, TimeProvider? clock)
{
    /// <summary>
    /// Caps the manifest body at 32 KiB. A larger reply is reported as invalid and not read
    /// further.
    /// </summary>
    private const int MaximumManifestBytes = 32768;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>The SHA-256 fingerprint of the base64 SubjectPublicKeyInfo, as colon-separated hex pairs.</summary>
    public static string PublicKeyFingerprint(string publicKey)
    {
        var bytes = Convert.FromBase64String(publicKey.Trim());
        using var key = RSA.Create();
        key.ImportSubjectPublicKeyInfo(bytes, out var read);
        // The fingerprint hashes every decoded byte, so bytes after the key would change it
        // without changing the key.
        if (read != bytes.Length) throw new FormatException("The public key has trailing data.");
        // The 32 hash bytes become two uppercase hex digits each, joined by 31 colons: 95
        // characters.
        return string.Join(":", SHA256.HashData(bytes).Select(value => value.ToString("X2")));
    }

    /// <summary>
    /// Network, size and verification failures come back as results. A cancellation requested by
    /// the caller propagates instead.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(StudioPreferences preferences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // Both settings are required. If either is empty, nothing is sent over the network.
        if (preferences.UpdateManifestUrl.Length == 0 || preferences.UpdatePublicKey.Length == 0)
            return new("unconfigured", "Update checking is not configured.");
        var production = ProductionUpdateConfiguration.Value;
        // These defaults apply when no production configuration is present.
        var policy = new UpdatePolicy(preferences.UpdateManifestUrl, preferences.UpdatePublicKey,
            production?.PackageId ?? "WelviTorerStudio", production?.Platform ?? "win-x64", production?.Channel ?? "win");
        // Computed before the download, so every later result, failures included, names the key in
        // use.
        var fingerprint = PublicKeyFingerprint(policy.PublicKey);
        byte[] manifest;
        try
        {
            // Redirects are not followed, so the manifest must come from the configured URL
            // itself. A supplied handler is not disposed with the client.
            using var http = handler is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler, false);
            http.Timeout = TimeSpan.FromSeconds(20);
            // ResponseHeadersRead lets the size cap stop the read before a large body is buffered.
            using var response = await http.GetAsync(policy.ManifestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // Without redirect following, a 3xx reply also fails here and is reported as
            // unavailable.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken)) != 0)
            {
                // Checked before each write, so the buffer never exceeds the cap. A body of
                // exactly 32768 bytes is accepted.
                if (buffer.Length + read > MaximumManifestBytes) return new("invalid", "The update manifest is too large.", null, fingerprint);
                buffer.Write(chunk, 0, read);
            }
            manifest = buffer.ToArray();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Timeouts arrive as TaskCanceledException. When the caller's own token is cancelled,
            // the exception propagates instead.
            return new("unavailable", "The update manifest could not be reached: " + error.Message, null, fingerprint);
        }
        try
        {
            // Verified against the time from the injected clock.
            var release = SignedUpdateSource.Verify(OnlineProtocol.ReadStrict<SignedOnlineLease>(manifest), policy, _clock.GetUtcNow());
            // Only assets of this package that carry a version count, and the highest version
            // wins.
            var latest = Velopack.VelopackAssetFeed.FromJson(release.ReleasesJson).Assets?
                .Where(asset => asset.PackageId == policy.PackageId && asset.Version is not null)
                .MaxBy(asset => asset.Version);
            var current = Assembly.GetEntryAssembly()?.GetName().Version;
            if (latest is null) return new("invalid", "The signed manifest lists no release for this installation.", null, fingerprint);
            var newer = current is null || latest.Version.Major > current.Major ||
                (latest.Version.Major == current.Major && (latest.Version.Minor > current.Minor ||
                (latest.Version.Minor == current.Minor && latest.Version.Patch > Math.Max(0, current.Build))));
            return newer
                ? new("available", $"Version {latest.Version} is available from the verified publisher.", new Uri(new Uri(release.BaseUrl), latest.FileName).AbsoluteUri, fingerprint)
                : new("current", $"This installation is up to date (latest published: {latest.Version}).", null, fingerprint);
        }
        catch (Exception error) when (error is InvalidDataException or FormatException or CryptographicException or System.Text.Json.JsonException or ArgumentException)
        {
            // Any parse or verification failure becomes an invalid result that carries the
            // fingerprint.
            return new("invalid", "The update manifest failed verification: " + error.Message, null, fingerprint);
        }
    }
}

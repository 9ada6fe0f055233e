/*
 * Serves as Velopack's release source and accepts only release lists carried in an RSA-PSS-signed
 * envelope. GetReleaseFeed fetches the manifest with a size cap and has Verify check the
 * signature, time window and identity fields. It then stores the filtered assets, base URL and
 * expiry as shared state. DownloadReleaseEntry reads that state, so it fails before a fetch or
 * after expiry, and it hashes each file into a temporary file before moving it into place.
 */
using System.Security.Cryptography;
using System.Text;
using WelviTor.Activation;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace WelviTor.Distribution;

public sealed class SignedUpdateSource : IUpdateSource, IDisposable
{
    /// <summary>
    /// The signature covers this exact prefix, newline included, followed by the payload.
    /// </summary>
    public const string Domain = "WelviTorer.Studio/update-feed/v1\n";
    readonly UpdatePolicy policy;
    readonly TimeProvider clock;
    readonly HttpClient http;
    /// <summary>
    /// Only a successful GetReleaseFeed sets these, so every download is refused while baseUri is
    /// null.
    /// </summary>
    Uri? baseUri; DateTimeOffset expires; Dictionary<string, VelopackAsset> approved = new(StringComparer.Ordinal);

    public SignedUpdateSource(UpdatePolicy policy, HttpMessageHandler? handler = null, TimeProvider? clock = null)
    {
        this.policy = policy;
        this.clock = clock ?? TimeProvider.System;
        ValidateUrl(policy.ManifestUrl);
        // The default handler does not follow redirects, so a 3xx answer fails
        // EnsureSuccessStatusCode. An injected handler is used as given.
        http = handler is null ? new(new HttpClientHandler { AllowAutoRedirect = false }) : new(handler);
        http.Timeout = TimeSpan.FromMinutes(10);
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // A null appId is accepted, but a non-null one must match the policy's package id.
        if (channel != policy.Channel || (appId is not null && appId != policy.PackageId)) throw new InvalidDataException("Update channel or application mismatch.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync(policy.ManifestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[4096]; int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) != 0)
        {
            // With 4096-byte reads, eight full reads reach exactly 32768 bytes, and any further
            // nonzero read throws.
            if (bytes.Length + read > 32768) throw new InvalidDataException("Update feed is too large.");
            bytes.Write(buffer, 0, read);
        }
        var release = Verify(OnlineProtocol.ReadStrict<SignedOnlineLease>(bytes.ToArray()), policy, clock.GetUtcNow());
        var feed = VelopackAssetFeed.FromJson(release.ReleasesJson);
        if (feed.Assets is null || feed.Assets.Length is < 1 or > 20) throw new InvalidDataException("Invalid release list.");
        var assets = new Dictionary<string, VelopackAsset>(StringComparer.Ordinal);
        foreach (var asset in feed.Assets)
        {
            // Each asset must be a full package for this package id with a version and a size from
            // 1 to 2,500,000,000. Its file name must end in .nupkg, be at most 150 characters, use
            // only ASCII letters, digits, '-', '.' and '_', and hold no '..', so it resolves as
            // one segment under the base URL. A repeated file name fails TryAdd.
            if (asset.PackageId != policy.PackageId || asset.Type != VelopackAssetType.Full || asset.Version is null || asset.Size is < 1 or > 2_500_000_000
                || asset.FileName is null || asset.FileName.Length > 150 || !asset.FileName.EndsWith(".nupkg", StringComparison.Ordinal)
                || asset.FileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) || asset.FileName.Contains("..", StringComparison.Ordinal)
                || !OnlineProtocol.Hex(asset.SHA256?.ToLowerInvariant(), 64) || !assets.TryAdd(asset.FileName, asset)) throw new InvalidDataException("Invalid release asset.");
        }
        // The state is replaced only after every check has passed, so a failed fetch leaves the
        // previously approved set in place.
        approved = assets; baseUri = ValidateUrl(release.BaseUrl); expires = release.ExpiresUtc; return feed;
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        // The entry Velopack passes must match the approved asset of the same file name in hash,
        // size and version, and expiry is checked again at download time.
        if (baseUri is null || clock.GetUtcNow() >= expires || !approved.TryGetValue(releaseEntry.FileName, out var asset)
            || asset.SHA256 != releaseEntry.SHA256 || asset.Size != releaseEntry.Size || asset.Version != releaseEntry.Version)
            throw new InvalidDataException("Check the signed update feed again before downloading.");
        string partial = localFile + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var response = await http.GetAsync(new Uri(baseUri, asset.FileName), HttpCompletionOption.ResponseHeadersRead, cancelToken);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is allowed, because the running byte count below still
            // enforces the signed size.
            if (response.Content.Headers.ContentLength is { } length && length != asset.Size) throw new InvalidDataException("Update length mismatch.");
            await using var input = await response.Content.ReadAsStreamAsync(cancelToken);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                byte[] buffer = new byte[65536]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, cancelToken)) != 0)
                {
                    total += read; if (total > asset.Size) throw new InvalidDataException("Update exceeds its signed length.");
                    // Progress is a percentage of the signed size: 50,000,000 of 200,000,000 bytes
                    // gives 25.
                    hash.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), cancelToken); progress((int)(total * 100 / asset.Size));
                }
                // Convert.ToHexString returns uppercase hex, so the comparison ignores case.
                if (total != asset.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update failed publisher hash verification.");
                output.Flush(true);
            }
            // A late cancellation still prevents the move. The finally block deletes the partial
            // file whenever it was not moved.
            cancelToken.ThrowIfCancellationRequested(); File.Move(partial, localFile, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    public static ReleaseFeed Verify(SignedOnlineLease envelope, UpdatePolicy policy, DateTimeOffset now)
    {
        if (envelope.Payload is null || envelope.Payload.Length > 32768 || envelope.Signature is null || envelope.Signature.Length > 1024)
            throw new InvalidDataException("Invalid signed update envelope.");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using RSA key = RSA.Create();
        byte[] publicKey = Convert.FromBase64String(policy.PublicKey); key.ImportSubjectPublicKeyInfo(publicKey, out int keyRead);
        // The key must be read in full and be 3072 or 4096 bits. The signature is checked over the
        // domain prefix plus the payload, using SHA-256 with PSS padding.
        if (keyRead != publicKey.Length || key.KeySize is not (3072 or 4096) || !key.VerifyData([.. Encoding.UTF8.GetBytes(Domain), .. payload],
            Convert.FromBase64String(envelope.Signature).AsSpan(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("Update publisher signature is invalid.");
        ReleaseFeed value = OnlineProtocol.ReadStrict<ReleaseFeed>(payload);
        var manifest = ValidateUrl(policy.ManifestUrl); var baseUrl = ValidateUrl(value.BaseUrl);
        // Timestamps must be UTC. The feed may be published at most five minutes ahead of now and
        // must cover more than zero and at most 14 days. The base URL must share host and port
        // with the manifest, end with '/' and have no query: with x.nupkg, a base path /a/b/ gives
        // /a/b/x.nupkg, while /a/b would give /a/x.nupkg.
        if (value.SchemaVersion != 1 || value.Product != "WelviTorer.Studio" || value.PackageId != policy.PackageId || value.Platform != policy.Platform
            || value.Channel != policy.Channel || value.ExpiresUtc <= now || value.PublishedUtc > now.AddMinutes(5) || value.ExpiresUtc - value.PublishedUtc > TimeSpan.FromDays(14)
            || value.ExpiresUtc <= value.PublishedUtc || value.PublishedUtc.Offset != TimeSpan.Zero || value.ExpiresUtc.Offset != TimeSpan.Zero || manifest.Authority != baseUrl.Authority || !baseUrl.AbsolutePath.EndsWith('/') || baseUrl.Query.Length != 0)
            throw new InvalidDataException("Update feed is expired or does not match this installation.");
        return value;
    }
    static Uri ValidateUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("Updates require publisher HTTPS URLs.");
        return uri;
    }
    public void Dispose() => http.Dispose();
}

/*
 * Records for the local update policy and for the signed feed payload that Verify deserializes and
 * checks against it.
 */
namespace WelviTor.Distribution;

public sealed record UpdatePolicy(string ManifestUrl, string PublicKey, string PackageId, string Platform, string Channel);

public sealed record ReleaseFeed(int SchemaVersion, string Product, string PackageId, string Platform, string Channel, DateTimeOffset PublishedUtc,
    DateTimeOffset ExpiresUtc, string BaseUrl, string ReleasesJson);

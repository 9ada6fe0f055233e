/*
 * Declares immutable records for online activation: a device lease with nonce, generation and
 * validity times, a payload-and-signature pair, a server reply, a reset request and a license
 * registration.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Activation;

/// <summary>
/// Positional record whose constructor parameters become init-only properties; its value equality
/// compares the Features array by reference, not by contents.
/// </summary>
public sealed record OnlineLease(
    int SchemaVersion,
    string Product,
    string KeyId,
    string LicenseId,
    string ActivationId,
    long Generation,
    string DeviceId,
    string DeviceKeySha256,
    string RequestNonce,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    string[] Features)
{
    // Optional entitlement details; omitted on the wire when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? EntitlementExpiresUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? TrialStartedUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? TrialExpiresUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EntitlementKind { get; init; }
}

public sealed record SignedOnlineLease(string Payload, string Signature);

/// <summary>
/// Lease and TransferAvailableUtc default to null, so a reply can be built from Status alone.
/// </summary>
public sealed record ActivationReply(
    string Status,
    SignedOnlineLease? Lease = null,
    DateTimeOffset? TransferAvailableUtc = null);

public sealed record SupportResetRequest(
    string LicenseId,
    long ExpectedGeneration,
    string RequestId,
    string TicketId);

public sealed record LicenseRegistration(
    string LicenseId,
    string LicenseKey,
    DateTimeOffset ExpiresUtc,
    string[] Features);

/*
 * Runs one activation operation against the online licence service and turns the reply into this
 * client's status and saved device state. Send takes the in-process gate, then any cross-process
 * lock the identity offers, then loads the saved key and chooses which licence key to send. It
 * signs a request with the device key, posts it, and verifies any lease the reply carries. It then
 * updates the shared status fields under statusGate and saves a changed key or activation id.
 * Describe maps each service status to the code and message shown to the user.
 */
using System.Security.Cryptography;

namespace WelviTor.Activation;

public sealed partial class OnlineActivationClient
{
    /// <summary>Schema 3 carries the entitlement details Status shows and allows the 14-day trial.</summary>
    const int RequestSchema = 3;

    /// <summary>
    /// One operation at a time, in this process and, where the identity offers a lock, across
    /// processes. Network, storage and response failures propagate and leave the current lease in
    /// place; every reply the service gives replaces it, and only a verified lease counts.
    /// </summary>
    async Task<ActivationReply> Send(string operation, string? licenseKey, CancellationToken token)
    {
        // Waited on before the try, so a cancelled wait never reaches the Release in the finally.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Disposing the handle at the end of the try frees the cross-process lock before the
            // in-process gate is released.
            using var held = identity is IDeviceOperationLock locking ? await locking.AcquireOperationAsync(token).ConfigureAwait(false) : null;
            SavedDeviceState saved;
            // A null load is treated as an empty state. A read failure sets a storage failure
            // status and then rethrows the same exception.
            try { saved = identity.Load() ?? new(null, null); }
            catch (Exception error) when (IsExpected(error))
            { Failure("storage-unavailable", "This PC's saved activation cannot be read. Check the local application data folder, then retry."); throw; }
            // A trial on a PC with no key starts under a new random key; the service ties the trial to it.
            var key = operation switch
            {
                "activate" => licenseKey,
                "trial" => saved.LicenseKey ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
                _ => saved.LicenseKey,
            };
            // Recorded before the request is sent, so status knows whether a key is saved even if
            // the network call later fails.
            lock (statusGate) { savedStateKnown = true; hasSavedLicense = saved.LicenseKey is not null; }
            if (key is null)
            {
                // Only reachable for operations other than activate or trial on a PC with no saved
                // key, or for activate with a null key. No request is sent.
                Failure("not-activated", "This PC is not activated. Start a trial or activate a licence key.");
                return new("not-activated");
            }
            // The saved activation id is sent only with the key it belongs to. Activating a
            // different key sends none.
            var request = OnlineProtocol.CreateRequest(operation, key, identity.DeviceId, identity.Key,
                key == saved.LicenseKey ? saved.ActivationId : null, clock.GetUtcNow(), schemaVersion: RequestSchema);
            // Network failures propagate from here, before any status field is changed.
            var reply = await Post(request, token).ConfigureAwait(false);
            var now = clock.GetUtcNow();
            // Only an "active" reply is verified, against the configured issuer key and id, the
            // request it answers and the current time. An active reply with no lease throws here,
            // so the previous lease stays.
            var verified = reply.Status == "active"
                ? OnlineProtocol.Verify(reply.Lease ?? throw new ActivationException("Activation response has no lease."), config.PublicKey, config.KeyId, request, now)
                : null;
            lock (statusGate)
            {
                lastCheckUtc = now;
                // Any other reply clears the current lease. Only a "deactivated" reply also
                // forgets the last verified lease.
                lease = verified;
                // The lease lifetime is kept with a monotonic timestamp, so remaining time can be
                // measured without the wall clock.
                if (verified is not null) { lastVerifiedLease = verified; received = clock.GetTimestamp(); remaining = verified.ExpiresUtc - verified.IssuedUtc; lastConfirmedUtc = now; }
                else if (reply.Status == "deactivated") lastVerifiedLease = null;
                (code, message) = Describe(reply);
            }
            // For example, a trial on a fresh PC that comes back active saves the new random key
            // and its activation id. "deactivated" clears both. Any other status keeps the saved
            // state unchanged.
            var next = verified is not null ? new SavedDeviceState(key, verified.ActivationId) : reply.Status == "deactivated" ? new SavedDeviceState(null, null) : saved;
            // Record equality compares by value, so an unchanged state is not written again.
            if (next != saved)
            {
                // hasSavedLicense changes only after a successful save. A failed save keeps the
                // verified lease in memory for this run only.
                try { identity.Save(next); lock (statusGate) hasSavedLicense = next.LicenseKey is not null; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { Failure("storage-write-failed", "This PC's activation could not be saved and lasts only until Studio closes. Check the local application data folder."); }
            }
            // The raw reply is returned even when it was not active, so callers can see the
            // service status.
            return reply;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Unknown statuses fall back to "rejected". For transfer-pending, the time is shown only when
    /// the service supplied one.
    /// </summary>
    static (string Code, string Message) Describe(ActivationReply reply) => reply.Status switch
    {
        "active" => ("active", "Activation confirmed for this PC."),
        "deactivated" => ("deactivated", "This PC is deactivated. Its licence can be activated on another PC."),
        "expired" => ("expired", "The trial or licence for this PC has expired. Renew it to restore licensed features."),
        "invalid-key" => ("invalid-key", "The licence key was not recognised. Check the key and try again."),
        "activation-mismatch" => ("activation-mismatch", "This PC's saved activation no longer matches the service. Activate the licence key again."),
        "trial-already-used" => ("trial-already-used", "A trial has already been used on this PC. Activate a licence key to continue."),
        "device-revoked" => ("device-revoked", "This PC's activation was revoked. Contact support to restore it."),
        "another-pc-active" => ("another-pc-active", "This licence is active on another PC. Deactivate it there first."),
        "transfer-pending" => ("transfer-pending", reply.TransferAvailableUtc is { } at
            ? $"This licence can move to this PC from {at:yyyy-MM-dd HH:mm 'UTC'}." : "A transfer of this licence to this PC is pending."),
        _ => ("rejected", "The activation service refused this request."),
    };
}

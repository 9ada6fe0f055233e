using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using WelviTor.Activation;

namespace WelviTor.Tests.Activation;

public sealed class OnlineActivationTests : IDisposable
{
    const string Key = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Stands in for the licence server: checks each signed request, then answers as told (null = 503).</summary>
    sealed class Server(Func<DeviceRequest, ActivationReply?> answer) : HttpMessageHandler
    {
        public List<DeviceRequest> Requests { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken token)
        {
            // Each request is parsed strictly and verified before it is recorded. A request that
            // fails either step throws out of SendAsync and never appears in Requests.
            var request = OnlineProtocol.ReadStrict<DeviceRequest>(await message.Content!.ReadAsByteArrayAsync(token));
            OnlineProtocol.VerifyRequest(request, DateTimeOffset.UtcNow);
            Requests.Add(request);
            // A null answer becomes a 503 response, which the client surfaces as
            // HttpRequestException.
            return answer(request) is { } reply ? new(HttpStatusCode.OK) { Content = JsonContent.Create(reply, options: OnlineProtocol.Json) }
                : new(HttpStatusCode.ServiceUnavailable);
        }
    }

    /// <summary>
    /// Without a configuration, the production issuer key is used. No lease this test server signs
    /// will verify against it.
    /// </summary>
    OnlineActivationClient Client(Server server, OnlineConfiguration? config = null)
        => new(config ?? ProductionOnlineConfiguration.Value!, new RecoveringDeviceIdentity(() => new LocalDeviceIdentity(folder)), server);

    [Fact]
    public async Task RefusedTrialAndActivationLeaveThisPcNotActivated()
    {
        // Every request is refused: trials as already used, activations as active on another PC.
        var server = new Server(request => new(request.Operation == "trial" ? "trial-already-used" : "another-pc-active"));
        using var client = Client(server);
        // With nothing saved, a refresh sends no request at all.
        await client.RefreshAsync();
        Assert.Empty(server.Requests);
        Assert.True(client.Status.CanStartTrial);
        await client.StartTrialAsync();
        // Trial requests carry schema version 3.
        Assert.Equal(("trial", 3), (server.Requests[0].Operation, server.Requests[0].SchemaVersion));
        Assert.Equal("A trial has already been used on this PC. Activate a licence key to continue.", client.Status.Message);
        await client.ActivateAsync(Key);
        Assert.Equal(Key, server.Requests[1].LicenseKey);
        // A refusal leaves the PC not activated and asks for recovery. It grants no features and
        // saves no key.
        Assert.Equal((ActivationState.NotActivated, OnlineActivationPhase.RecoveryRequired, "This licence is active on another PC. Deactivate it there first."),
            (client.Status.State, client.Status.OnlinePhase, client.Status.Message));
        Assert.False(client.Status.HasFeature("headless"));
        Assert.Throws<ActivationException>(() => client.SavedLicenseKey);
        // The build's own service defers to the online client, which nothing has confirmed.
        var service = new ActivationService(folder);
        // A service built without trust policies defers to the shared default online client.
        Assert.Same(OnlineActivationClient.Default, service.Online);
        Assert.Throws<ActivationException>(() => service.ImportLicense(Path.Combine(folder, "license.qrlicense")));
        Assert.Throws<ActivationException>(() => service.DemandLicensedFeature("headless"));
    }

    [Fact]
    public async Task SavedActivationIsRefreshedThenReleasedOnDeactivation()
    {
        var activation = Guid.NewGuid().ToString("N");
        // The activation is saved, and the identity disposed, before the client opens the same
        // folder. The client must therefore load it from disk.
        using (var saved = new LocalDeviceIdentity(folder)) saved.Save(new(Key, activation));
        var server = new Server(request => new(request.Operation == "refresh" ? "expired" : "deactivated"));
        using var client = Client(server);
        await client.RefreshAsync();
        Assert.Equal((Key, activation), (server.Requests[0].LicenseKey, server.Requests[0].ActivationId));
        Assert.Equal((ActivationState.Expired, OnlineActivationPhase.Expired), (client.Status.State, client.Status.OnlinePhase));
        Assert.Equal("deactivated", (await client.DeactivateAsync()).Status);
        // After deactivation both the saved key and the activation id are cleared.
        using (var reopened = new LocalDeviceIdentity(folder)) Assert.Equal(new SavedDeviceState(null, null), reopened.Load());
        Assert.Throws<ActivationException>(() => client.SavedLicenseKey);
    }

    [Fact]
    public async Task LeaseNotSignedByTheIssuerAndServerErrorsAreRefused()
    {
        using var issuer = RSA.Create(3072);
        using var forger = RSA.Create(3072);
        var config = new OnlineConfiguration("https://licence.test/activate", "issuer", Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()));
        var up = true;
        var server = new Server(request =>
        {
            var now = DateTimeOffset.UtcNow;
            // Every lease field matches the request, including the device, the key hash and the
            // nonce. Only the signer is wrong, so the refusal comes from the signature alone. The
            // lease is valid for 120 seconds.
            return up ? new("active", OnlineProtocol.Sign(new OnlineLease(request.SchemaVersion, "WelviTorer.Studio", "issuer", Guid.NewGuid().ToString("N"),
                Guid.NewGuid().ToString("N"), 1, request.DeviceId, OnlineProtocol.Hash(request.DevicePublicKey), request.Nonce, now, now.AddSeconds(120), ["headless"])
            { EntitlementExpiresUtc = now.AddDays(30), EntitlementKind = "paid" }, forger)) : null;
        });
        using var client = Client(server, config);
        Assert.Equal("Activation response signature is invalid.", (await Assert.ThrowsAsync<ActivationException>(() => client.ActivateAsync(Key))).Message);
        // The server now answers 503.
        up = false;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ActivateAsync(Key));
        Assert.False(client.Status.IsLicensed);
        Assert.Throws<ActivationException>(() => client.SavedLicenseKey);
        // The production configuration's key signed nothing here either.
        up = true;
        using var production = Client(server);
        // Only that activation fails is checked, not which exception is thrown.
        await Assert.ThrowsAnyAsync<Exception>(() => production.ActivateAsync(Key));
        Assert.False(production.Status.IsLicensed);
    }
}

/*
 * Runs online activation for this device: the Status property builds the user-facing entitlement
 * state from the latest lease, saved-state flags and the local clock, while a background loop
 * calls RefreshAsync every 30 seconds. Activation, trial, refresh and deactivation all go through
 * Send. Post sends a request as JSON to the configured HTTPS endpoint, rejects non-success replies
 * and parses a body capped at 32768 bytes. Status fields are read and written under statusGate,
 * and Dispose cancels the loop and releases the HTTP client.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Activation;
public sealed partial class OnlineActivationClient:IDisposable
{
 /// <summary>
 /// Null when no production configuration is available; otherwise one shared client using a
 /// RecoveringDeviceIdentity.
 /// </summary>
 public static OnlineActivationClient? Default{get;}=ProductionOnlineConfiguration.Value is {} c?new(c,new RecoveringDeviceIdentity()):null;

 readonly OnlineConfiguration config;
 readonly IDeviceIdentity identity;
 readonly HttpClient http;
 readonly TimeProvider clock;
 readonly SemaphoreSlim gate=new(1,1);
 readonly object statusGate=new();
 readonly CancellationTokenSource lifetime=new();
 Task? renewal;
 OnlineLease? lease;
 OnlineLease? lastVerifiedLease;
 /// <summary>
 /// received is a TimeProvider timestamp and remaining the lease's lifetime measured as elapsed
 /// time from it; code and message start in the "not-checked" state until a check reports.
 /// </summary>
 long received;TimeSpan remaining;string code="not-checked";string message="Checking this PC's saved activation…";
 bool savedStateKnown;bool hasSavedLicense;
 DateTimeOffset? lastCheckUtc;
 DateTimeOffset? lastConfirmedUtc;

 public OnlineActivationClient(OnlineConfiguration config,IDeviceIdentity identity,HttpMessageHandler? handler=null,TimeProvider? clock=null)
 {
  var u=new Uri(config.Endpoint);if(u.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new ArgumentException("Activation requires a publisher HTTPS endpoint.");
  this.config=config;this.identity=identity;this.clock=clock??TimeProvider.System;
  // With redirects off, a 3xx reply is not followed and, being non-success, makes Post throw; each
  // request is limited to 15 seconds.
  http=new(handler??new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromSeconds(15);
 }
 /// <summary>Current user-facing entitlement state. Expiry is decided locally by
 /// TimeProvider; it never waits for a network response.</summary>
 public ActivationStatus Status
 { get { lock(statusGate)
 {
  // Both limits must hold: the elapsed time since the lease was received must be under remaining,
  // and wall-clock time must be before ExpiresUtc.
  var active=lease is not null&&clock.GetElapsedTime(received)<remaining&&clock.GetUtcNow()<lease.ExpiresUtc;
  var known=lastVerifiedLease;
  bool expiredNow=code is "expired"||(known?.EntitlementExpiresUtc is { } at&&at<=clock.GetUtcNow());
  // Active outranks Expired, which outranks the code mapping; an unlisted code means NotActivated
  // only when saved state is known, holds no licence and no lease was ever verified.
  var phase=active?OnlineActivationPhase.Active:expiredNow?OnlineActivationPhase.Expired:code switch
  {
    "not-checked" or "checking"=>OnlineActivationPhase.Checking,
    "storage-unavailable" or "storage-write-failed"=>OnlineActivationPhase.StorageUnavailable,
    "invalid-key" or "rejected" or "activation-mismatch" or "trial-already-used" or "device-revoked" or "another-pc-active" or "transfer-pending"=>OnlineActivationPhase.RecoveryRequired,
    _=>savedStateKnown&&!hasSavedLicense&&known is null?OnlineActivationPhase.NotActivated:OnlineActivationPhase.Checking,
  };
  var shown=message;
  if(active)
  {
   shown=$"{(lease!.EntitlementKind=="trial"?"Trial":"Licence")} active until {lease.EntitlementExpiresUtc:yyyy-MM-dd HH:mm:ss 'UTC'}. Online activation is checked every 30 seconds.";
   // Keeps a failure message visible while a still-valid lease goes on granting access.
   if(code is not ("active"or"checking"))shown+=" "+message;
  }
  else if(code=="active")shown="Reconnecting to confirm this PC's saved licence. Access resumes after a verified response; no new trial is started.";
  // The issuer key fingerprint is the lowercase hex SHA-256 of the decoded public key, reported
  // only while active; a trial may be offered only in the NotActivated phase.
  return new(active?ActivationState.Licensed:expiredNow?ActivationState.Expired:ActivationState.NotActivated,shown,"WelviTorer.Studio",active?lease!.LicenseId:null,active?"This PC":null,active?lease!.IssuedUtc:null,active?lease!.ExpiresUtc:null,active?lease!.Features.ToArray():Array.Empty<string>())
  {IssuerKeyId=active?config.KeyId:null,IssuerPublicKeySha256=active?Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(config.PublicKey))):null,IssuerPolicyBounded=active,LicenseExpiresUtc=known?.EntitlementExpiresUtc,TrialExpiresUtc=known?.TrialExpiresUtc,EntitlementKind=known?.EntitlementKind,OnlinePhase=phase,CanStartTrial=savedStateKnown&&!hasSavedLicense&&phase==OnlineActivationPhase.NotActivated,DiagnosticCode=code,LastCheckUtc=lastCheckUtc,LastConfirmedUtc=lastConfirmedUtc};
 }}}

 /// <summary>Starts a host-lifetime, self-healing verification loop without blocking the UI.
 /// Repeated calls are idempotent.</summary>
 public void StartRenewing()
 {
  // The lock ensures concurrent calls start at most one loop, and a finished loop can be restarted
  // unless the client is disposed.
  lock(statusGate){if(!lifetime.IsCancellationRequested&&(renewal is null||renewal.IsCompleted))renewal=Task.Run(RenewLoop);}
 }
 async Task RenewLoop()
 {
  while(!lifetime.IsCancellationRequested)
  {
   try{await RefreshAsync(lifetime.Token).ConfigureAwait(false);}
   catch(Exception error)when(error is not OutOfMemoryException)
   {
    // A timeout, captive portal, DNS stall, disk failure, or service outage must leave a
    // previously verified licence usable until its elapsed-time expiry.
    if(!lifetime.IsCancellationRequested&&!IsExpected(error))Failure("unexpected-error","Activation check failed unexpectedly. Studio will retry automatically; the saved licence is retained.");
   }
   // The delay runs on the injected clock; cancellation during it ends the loop.
   try{await Task.Delay(TimeSpan.FromSeconds(30),clock,lifetime.Token).ConfigureAwait(false);}catch(OperationCanceledException){break;}
  }
 }
 public Task<ActivationReply> ActivateAsync(string key,CancellationToken token=default)=>Send("activate",key,token);
 public Task<ActivationReply> StartTrialAsync(CancellationToken token=default)=>Send("trial",null,token);
 /// <summary>
 /// Throws ActivationException when nothing is saved or the saved key is null.
 /// </summary>
 public string SavedLicenseKey=>identity.Load()?.LicenseKey??throw new ActivationException("Activate this PC first.");
 public Task<ActivationReply> RefreshAsync(CancellationToken token=default)=>Send("refresh",null,token);
 public Task<ActivationReply> DeactivateAsync(CancellationToken token=default)=>Send("deactivate",null,token);

 /// <summary>
 /// Failures of these types leave the current code and message in place; any other type is reported
 /// as "unexpected-error".
 /// </summary>
 static bool IsExpected(Exception error)=>error is ActivationException or IOException or UnauthorizedAccessException or CryptographicException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or FormatException;
 void Failure(string failureCode,string text){lock(statusGate){code=failureCode;message=text;}}
 async Task<ActivationReply> Post(DeviceRequest request,CancellationToken token)
 {
  using var reply=await http.PostAsJsonAsync(config.Endpoint,request,OnlineProtocol.Json,token).ConfigureAwait(false);
  // Any non-2xx status, including an unfollowed redirect, becomes an HttpRequestException, which
  // the loop treats as expected.
  if(!reply.IsSuccessStatusCode)throw new HttpRequestException("Activation service unavailable.");
  return OnlineProtocol.ReadStrict<ActivationReply>(await ReadBounded(reply.Content,token).ConfigureAwait(false));
 }
 static async Task<byte[]> ReadBounded(HttpContent content,CancellationToken token)
 {
  using var stream=await content.ReadAsStreamAsync(token).ConfigureAwait(false);using var result=new MemoryStream();var buffer=new byte[4096];
  // The size check runs before each write: 32000 bytes already buffered plus a 4096-byte read
  // gives 36096, which is over 32768 and throws.
  int n;while((n=await stream.ReadAsync(buffer,token).ConfigureAwait(false))!=0){if(result.Length+n>32768)throw new ActivationException("Activation response is too large.");result.Write(buffer,0,n);}
  return result.ToArray();
 }
 /// <summary>
 /// Cancelling lifetime stops the renewal loop and blocks StartRenewing from starting another; the
 /// running task is not awaited.
 /// </summary>
 public void Dispose(){lifetime.Cancel();http.Dispose();}
}
/// <summary>Signed online-activation request sent by this device.</summary>
public sealed record DeviceRequest(int SchemaVersion,string Operation,string? LicenseKey,string DeviceId,string DevicePublicKey,string Nonce,DateTimeOffset RequestedUtc,string? ActivationId,string Signature);

/*
 * Holds a read-only view of a broker position, a broker connection profile and an in-memory store
 * of profiles keyed by a scope id. Saving runs Validate, which first calls Id: Id rejects bad
 * fields and returns a SHA-256 hex digest of the normalized connection fields. Validate then
 * checks the sign-in, credential-size and instrument-JSON rules, and the store uses the digest as
 * its dictionary key. List turns each stored profile into a summary without exposing the
 * credential.
 */
using System.Text.Json.Serialization;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed record ExecutionPositionRow(BrokerPosition Source,DateTimeOffset? LastFillTimeUtc=null)
{
 public DateTimeOffset? EntryTimeUtc{get;init;}
 public string Symbol=>Source.Symbol;
 /// <summary>
 /// Zero quantity reads as "Flat".
 /// </summary>
 public string Side=>Source.Quantity>0m?"Long":Source.Quantity<0m?"Short":"Flat";
 public decimal Quantity=>Source.Quantity;
 public decimal? AveragePrice=>Source.AveragePrice;
 public decimal? Mark=>Source.Mark;
 public decimal? MarketValue=>Source.MarketValue;
 public decimal? UnrealizedPnl=>Source.UnrealizedPnl;
 /// <summary>
 /// Rounds to cents with midpoints moving away from zero, so 12.345 gives 12.35 and -12.345 gives
 /// -12.35; a null PnL stays null.
 /// </summary>
 public decimal? RoundedUnrealizedPnl=>UnrealizedPnl is {} pnl?decimal.Round(pnl,2,MidpointRounding.AwayFromZero):null;
}

public sealed record ExecutionProfile(BrokerProvider Provider,BrokerEnvironment Environment,string Endpoint,string AccountKey,string ClientKey,string Currency,string Route,string CertificatePin,string InstrumentsJson)
{
 /// <summary>
 /// The text leaves out the endpoint, keys and credential.
 /// </summary>
 public override string ToString()=>$"{Provider} · {Environment} · protected connection profile";
 public SaxoSignInSettings? SaxoSignIn{get;init;}
 public bool SaxoRealtimeOnConnect{get;init;}
 public bool LightspeedMarginShortSelling{get;init;}
 /// <summary>
 /// Credential and ScopeId are skipped by JSON serialization; ScopeId is recomputed from the fields
 /// on every read and throws if they are invalid.
 /// </summary>
 [JsonIgnore]public string Credential{get;init;}="";
 [JsonIgnore]public string ScopeId=>ExecutionProfileScope.Id(this);
}

public sealed record ExecutionProfileSummary(string ScopeId,string Label,bool HasCredential);

public static class ExecutionProfileScope
{
 /// <summary>
 /// For the Saxo provider the given endpoint is ignored: Live picks one fixed gateway and every
 /// other environment picks the sim one. For other providers the endpoint must be an absolute URI
 /// with no user info, query or fragment. Lightspeed needs wss and the rest need https, and
 /// InteractiveBrokers may also use a loopback tcp address with a port from 1 to 65535 and a root
 /// path. The result is the URI's AbsoluteUri form.
 /// </summary>
 public static string NormalizeEndpoint(BrokerProvider provider,BrokerEnvironment environment,string endpoint) =>
  provider is BrokerProvider.Saxo&&environment!=BrokerEnvironment.Live?"https://gateway.saxobank.com/sim/openapi/":
  provider is BrokerProvider.Saxo?"https://gateway.saxobank.com/openapi/":
  Uri.TryCreate(endpoint.Trim(),UriKind.Absolute,out var uri)&&uri.UserInfo.Length==0&&uri.Query.Length==0&&uri.Fragment.Length==0&&
   ((provider==BrokerProvider.InteractiveBrokers&&uri.Scheme=="tcp"&&uri.IsLoopback&&uri.Port is>0 and<65_536&&uri.AbsolutePath=="/")||
    uri.Scheme==(provider==BrokerProvider.Lightspeed?"wss":"https"))?uri.AbsoluteUri:
    throw new ArgumentException("Enter an HTTPS gateway or WSS broker endpoint without embedded credentials, query or fragment.");
 /// <summary>
 /// Credential and InstrumentsJson are not hashed, so editing them keeps the same scope. Trimming
 /// and upper-casing the pin make variants that differ only in spacing or pin case share one id.
 /// </summary>
 public static string Id(ExecutionProfile profile)
 {
if(profile.Endpoint is null||profile.ClientKey is null||profile.Currency is null||profile.Route is null||profile.CertificatePin is null||profile.InstrumentsJson is null||profile.Credential is null||
  !Enum.IsDefined(profile.Provider)||!Enum.IsDefined(profile.Environment)||string.IsNullOrWhiteSpace(profile.AccountKey)||profile.AccountKey.Length>256||profile.AccountKey.Any(char.IsControl)||
  string.IsNullOrWhiteSpace(profile.ClientKey)||profile.ClientKey.Length>256||profile.ClientKey.Any(char.IsControl)||profile.Route.Any(char.IsControl)||profile.CertificatePin.Any(char.IsControl)||
  !(profile.Currency.Length==3&&profile.Currency.All(char.IsAsciiLetterUpper)&&profile.Route.Length<=128&&profile.CertificatePin.Length<=128))
  throw new ArgumentException("Select a broker, environment, account and three-letter currency for the saved profile.");
 return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
  new{SchemaVersion=1,profile.Provider,profile.Environment,Endpoint=NormalizeEndpoint(profile.Provider,profile.Environment,profile.Endpoint),AccountKey=profile.AccountKey.Trim(),ClientKey=profile.ClientKey.Trim(),profile.Currency,Route=profile.Route.Trim(),CertificatePin=profile.CertificatePin.Trim().ToUpperInvariant()})));
 }
 public static void Validate(ExecutionProfile profile)
 {
  // Called only for its checks; the digest is discarded.
  _=Id(profile);
  var pkce=profile.SaxoSignIn;
  if(pkce!=null)
  {
   pkce.Validate();
   // Sign-in profiles must use the Saxo provider and carry no stored credential.
   if(profile.Provider!=BrokerProvider.Saxo||profile.Credential.Length!=0)throw new ArgumentException("PKCE profiles save public connection settings only, never tokens.");
  }
  if(profile.InstrumentsJson.Length>262_144||profile.Credential.Length>16*1024||profile.Credential.Any(char.IsControl))
   throw new ArgumentException("The profile exceeds the supported size.");
  if(profile.Provider==BrokerProvider.InteractiveBrokers&&profile.Credential.Length!=0)throw new ArgumentException("IBKR credentials belong to the external gateway.");
  // Without sign-in settings, any non-InteractiveBrokers profile needs a non-blank credential.
  if(profile.Provider!=BrokerProvider.InteractiveBrokers&&pkce is null&&string.IsNullOrWhiteSpace(profile.Credential))throw new ArgumentException("Enter an API key or access token before saving this profile.");
  // Malformed JSON throws JsonException rather than ArgumentException.
  using var document=System.Text.Json.JsonDocument.Parse(profile.InstrumentsJson);
  if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Array)throw new ArgumentException("Instrument mappings must be a JSON array.");
 }
 /// <summary>
 /// HasCredential is true for any non-empty credential.
 /// </summary>
 internal static ExecutionProfileSummary Summary(ExecutionProfile value)=>
  new(value.ScopeId,$"{value.Provider} · {value.Environment} · {value.AccountKey}",value.Credential.Length!=0);
}

public sealed class MemoryExecutionProfileStore:IExecutionProfileStore
{
 readonly Dictionary<string,ExecutionProfile> profiles=new(StringComparer.Ordinal);
 public string? LastScopeId{get;private set;}
 public ExecutionProfileSummary[] List()=>profiles.Values.Select(ExecutionProfileScope.Summary).ToArray();
 public ExecutionProfile? Load(string scopeId)=>profiles.GetValueOrDefault(scopeId);
 /// <summary>
 /// Validation runs before the write, so a rejected profile leaves the store unchanged. A profile
 /// with an existing scope id replaces the stored one.
 /// </summary>
 public void Save(ExecutionProfile profile){ExecutionProfileScope.Validate(profile);profiles[profile.ScopeId]=profile;LastScopeId=profile.ScopeId;}
 /// <summary>
 /// An unknown id is a no-op, and LastScopeId is cleared only when it matches the forgotten id.
 /// </summary>
 public void Forget(string scopeId){profiles.Remove(scopeId);if(LastScopeId==scopeId)LastScopeId=null;}
}

/*
 * Manages broker selection, instrument dialogs and risk feedback for the execution workspace.
 * UpdateBrokerConfiguration resets credentials, endpoints, labels and visible fields when the
 * provider or environment changes, and CreateConfiguredExecutionBroker builds the matching adapter
 * from those same editors. Only one instance-instruments dialog is tracked at a time;
 * EnsureExecutionInstanceInstrumentOrigin checks that the strategy, account, catalogue and live
 * connection still equal what the dialog captured when it opened. Quantity and risk helpers build
 * review contexts from catalogue rows, draft parameters and risk editors. A risk failure is kept
 * only while its session, state, selection and limit stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelviTor.Charting;
using WelviTor.Data;
using WelviTor.Distribution;
using WelviTor.Engine;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Studio;
using WelviTor.StrategyHost;
using UserControl=System.Windows.Controls.UserControl;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace:UserControl
{
/// <summary>
/// Runs the one-time reset block only when provider or environment differs from the last configured
/// pair; field visibility, help text and the availability refreshes below run on every call.
/// </summary>
void UpdateBrokerConfiguration()
{
// Returns before anything is touched while the field containers are still null. A selector item
// that is not a BrokerEnvironment falls back to Simulation.
if(_executionCredentialField==null||_executionClientField==null)return;var
provider=SelectedExecutionBroker;var
environment=ExecutionEnvironmentSelector.SelectedItem is
BrokerEnvironment selected
?selected
:BrokerEnvironment.Simulation;
if(provider!=_configuredBroker
||_configuredEnvironment!=environment)
{
// Currency is a brokerage-account fact. Do not let an automatic picker
// switch silently rewrite an already-running provider reconnect context.
if(provider!=_configuredBroker
&&!_executionCurrencyIsExplicit
&&!_loadingExecutionProfile)
{
// The flag is true only while the default is written, and the finally clears it even if setting
// Text throws.
_settingExecutionCurrencyDefault=true;
try{
// Saxo defaults to EUR and every other provider to USD, and only when the user has not set a
// currency explicitly.
ExecutionCurrencyEditor.Text=provider==BrokerProvider.Saxo?"EUR":"USD";
}finally{
_settingExecutionCurrencyDefault=false;
}
}
// Credential and both acknowledgements are cleared on any provider or environment change, so an
// entry made for one choice is never carried into another.
ExecutionCredentialEditor.Clear();
ExecutionTrustedCodeAcknowledgement.IsChecked=false;
ExecutionLiveAcknowledgement.IsChecked=false;
if(provider==BrokerProvider.InteractiveBrokers)
{
// This branch is reached only when IBKR was already the provider in socket mode, meaning only the
// environment changed.
if(provider==_configuredBroker&&UsesIbkrSocket)
{
var oldPort=IbkrPortEditor.Text;
var oldDefault=oldPort=="4001"||oldPort=="4002";
var port=oldDefault
?environment==BrokerEnvironment.Live?"4001":"4002"
:IbkrPortEditor.Text;
ExecutionEndpointEditor.Text="tcp://127.0.0.1:"+port+"/";
}
else
{
// Newly selecting IBKR, or IBKR in Client Portal mode, resets to the loopback gateway URL and its
// fixed client key.
ExecutionEndpointEditor.Text="https://localhost:5000/v1/api/";
ExecutionClientKeyEditor.Text="ClientPortalGateway";
}
}
else if(provider==BrokerProvider.Lightspeed)
{
ExecutionEndpointEditor.Text=environment==BrokerEnvironment.Live?"wss://gateway.connecttrade.com:37382":"wss://onboarding.connecttrade.com:28052";
// The IBKR gateway client key is cleared here and in the final branch, so it never becomes another
// provider's client key; a key the user typed is left alone.
if(ExecutionClientKeyEditor.Text=="ClientPortalGateway")ExecutionClientKeyEditor.Clear();
ExecutionRouteEditor.Text="NSDQ";SetExecutionFieldLabel(_executionRouteField,ExecutionRouteEditor,"Lightspeed route","Broker-confirmed routing destination.");
}
else if(ExecutionClientKeyEditor.Text=="ClientPortalGateway")ExecutionClientKeyEditor.Clear();
// Recorded only after the resets, so the next call compares against this pair and does not reset
// again.
_configuredBroker=provider;_configuredEnvironment=environment;
// Each environment has independent OAuth tokens. Never allow a
// previously displayed Paper session to be reused as the Live
// authentication level by merely switching the environment selector.
if(SaxoSignIn!=null)
{
// Any provider or environment change invalidates the sign-in. Index 0 is chosen for Live and 1
// otherwise, but not while a profile is loading, so the saved selection survives.
SaxoSignIn.Invalidate();
if(!_loadingExecutionProfile)
SaxoAuthenticationSelector.SelectedIndex=
environment==BrokerEnvironment.Live?0:1;
}
}
// Saxo hides the endpoint; IBKR shows the certificate pin but hides the client key and credential;
// Lightspeed alone shows route and margin short selling.
_executionEndpointField.Visibility=provider==BrokerProvider.Saxo?Visibility.Collapsed:Visibility.Visible;
// Keep adapter-owned provider fields out of view until needed.
_executionCertificateField.Visibility=provider==BrokerProvider.InteractiveBrokers?Visibility.Visible:Visibility.Collapsed;
_executionRouteField.Visibility=provider==BrokerProvider.Lightspeed?Visibility.Visible:Visibility.Collapsed;ExecutionLightspeedMarginShortSelling.Visibility=_executionRouteField.Visibility;
_executionClientField.Visibility=provider==BrokerProvider.InteractiveBrokers?Visibility.Collapsed:Visibility.Visible;
_executionCredentialField.Visibility=provider==BrokerProvider.InteractiveBrokers?Visibility.Collapsed:Visibility.Visible;
UpdateExecutionFieldLabels(provider);RefreshIbkrSocketConfiguration();if(_saxoHelp!=null){_saxoHelp.Visibility=provider==BrokerProvider.Saxo?Visibility.Visible:Visibility.Collapsed;}
_executionBrokerHelp.Text=provider==BrokerProvider.InteractiveBrokers
?"IBKR Client Portal Gateway is required: start it separately and complete browser sign-in before Connect. TWS and IBKR Desktop do not provide this Web API endpoint. Select the exact paper/live account. The gateway must use HTTPS on loopback with a trusted certificate or the exact optional certificate SHA256 pin; TLS validation is never disabled. No IBKR password or token is collected. Instrument IDs are explicit IBKR conids. Broker warnings remain pending for separate review; Studio never auto-confirms them."
:provider==BrokerProvider.Lightspeed
?"Lightspeed Connect: use the broker-issued WSS endpoint, ClientID, account and API key for the selected environment. The key is masked; saved profiles use Windows current-user protection. Normal TLS validation is required. Explicit symbol mappings and routing apply. This execution adapter supplies no quotes. Choose Data for an independent external source with explicit symbol mappings and confirmed trading status before starting a strategy. Historical downloads remain a separate workflow."
:"Saxo OpenAPI: enter the account key, client key and access token for the selected environment, then connect this account. Choose Strategy to find and apply stocks, CFDs, FX Spot pairs or futures contracts and configure strategy instances. Search and connection do not submit orders. The token is masked; saved profiles use Windows current-user protection.";
// The if covers only the help assignment. UpdateSaxoAuthenticationVisibility on the same line runs
// for every provider.
if(provider==BrokerProvider.InteractiveBrokers&&UsesIbkrSocket)
_executionBrokerHelp.Text=IbkrSocketHelp;UpdateSaxoAuthenticationVisibility();
// Availability and instrument controls are refreshed after the fields change, so they read the new
// provider's values.
RefreshExecutionProviderAvailability();
RefreshExecutionInstrumentControls();UpdateExecutionPresentation();
}
/// <summary>
/// Ready only if there is a complete broker and a connection, and the selected instance has at
/// least one symbol. Each symbol must be in the applied quote symbols (ordinal match) and a maximum
/// quote age must be configured; only then does LiveMarketReadiness decide.
/// </summary>
public bool
ExecutionMarketReady
{
get
{
var
snapshot=PresentationSnapshot;var
connection=snapshot?.Connection;var
broker=snapshot?.Broker;
if(connection==null||broker==null||!broker.Complete)return
false;var
required=_selectedExecutionInstance?.Symbols;
// An account or broker-feed connection establishes a market context,
// but it is not a strategy either. Never request or render account
// prices while no instance of that strategy has been configured.
if((required==null||required.Count==0)
||
required.Any(symbol=>!snapshot!.AppliedQuoteSymbols.Contains(symbol,StringComparer.Ordinal)))return
false;
// A missing maximum age means not ready rather than unlimited. Time comes from the injected clock,
// or system time when none is set.
if(ExecutionQuoteMaximumAgeMilliseconds is not int maximumAgeMilliseconds)
return false;var
now=(_executionClock??TimeProvider.System).GetUtcNow();var
scope=ExecutionReadinessScope.ForSnapshot(snapshot!,required);
return LiveMarketReadiness.IsReady(CurrentLiveMarketSnapshot,scope,now,
maximumAgeMilliseconds,false,connection);
}
}
/// <summary>
/// Builds the adapter for the given provider from the current editor text; an unmatched provider
/// throws ArgumentException.
/// </summary>
IExecutionBroker CreateConfiguredExecutionBroker(BrokerProvider
provider)
{var
environment=(BrokerEnvironment)ExecutionEnvironmentSelector.SelectedItem;
// The IBKR port is checked in both IBKR modes; "0", "70000" or non-numeric text fail with code
// IbkrSocketEndpoint before any adapter is built.
if(provider==BrokerProvider.InteractiveBrokers&&(!int.TryParse(IbkrPortEditor.Text,out
var port)||port is < 1 or > 65_535))throw new ExecutionException("IbkrSocketEndpoint","Enter a port from 1 to 65535.");
// Saxo receives the sign-in session only when sign-in is in use. Endpoints must parse as absolute
// URIs, and a blank certificate pin is passed as null.
return provider switch{BrokerProvider.Saxo=>new
SaxoOpenApiBroker(clock:_executionClock,oauthSession:UsesSaxoSignIn?SaxoSignIn.Session:null),BrokerProvider.
InteractiveBrokers=>UsesIbkrSocket?new IbkrSocketBroker(ReadIbkrSocketOptions(),
clock:_executionClock):IbkrClientPortalBroker.Create(new
IbkrGatewayOptions(new Uri(ExecutionEndpointEditor.Text.Trim(),UriKind.Absolute),environment,ExecutionAccountKeyEditor.Text.Trim(),string.IsNullOrWhiteSpace(ExecutionCertificatePinEditor.Text)?null:ExecutionCertificatePinEditor.Text.Trim()),_executionClock),BrokerProvider.Lightspeed=>new
LightspeedExecutionBroker(new LightspeedBrokerOptions(new
Uri(ExecutionEndpointEditor.Text.Trim(),UriKind.Absolute),ExecutionRouteEditor.Text.Trim()),clock:_executionClock),_=>throw new ArgumentException("Select an implemented broker transport.")};}

/// <summary>
/// Set by CreateExecutionInstanceInstrumentsWindow and cleared by that window's Closed handler.
/// </summary>
public ExecutionInstanceInstrumentsWindow? CurrentInstanceInstrumentsWindow{get;private
set;}
internal string ExecutionInstanceInstrumentErrorText=>_executionStatus.Text;
/// <summary>
/// Uses the same Simulation fallback as UpdateBrokerConfiguration and trims the key and currency
/// text. The result is compared by value against a dialog's OriginContext.
/// </summary>
ExecutionDiscoveryContext CurrentInstanceInstrumentContext()
{var
provider=SelectedExecutionBroker;
var
environment=ExecutionEnvironmentSelector.SelectedItem is
BrokerEnvironment selected?selected:BrokerEnvironment.Simulation;
return new
ExecutionDiscoveryContext(provider,environment,ExecutionAccountKeyEditor.Text.Trim(),ExecutionClientKeyEditor.Text.Trim(),ExecutionCurrencyEditor.Text.Trim());
}

/// <summary>
/// All guards run before any window exists, so a rejected open leaves
/// CurrentInstanceInstrumentsWindow unchanged.
/// </summary>
public ExecutionInstanceInstrumentsWindow
CreateExecutionInstanceInstrumentsWindow(string instanceId)
{
// Never launch this dialog merely because the selected account has
// catalogue rows. Opening must also represent an operation that unified
// save/start validation can consume.
DemandStrategyEditorAvailable();DemandExecutionSetupInstrumentScope();
if(CurrentInstanceInstrumentsWindow!=null)throw new
ExecutionException("InstrumentMapping","Close the current instrument dialog first.");
if(_executionBusy||_liveFeedBusy||IsInstrumentFinderOpen||_executionClosed)throw new ExecutionException("InstrumentMapping","Wait for the pending execution or data-feed operation before choosing instruments.");
// Runs before the origin lookup, so the window is given the draft as it stands after capture.
CaptureExecutionInstance();
var origin=_executionInstances.SingleOrDefault(x=>x.Id==instanceId)??throw new ExecutionException("InstrumentMapping","The originating strategy no longer exists.");
if(IsExecutionInstanceRunning(instanceId))throw new
ExecutionException("InstrumentMapping","Stop this strategy before changing its instruments.");
var
context=CurrentInstanceInstrumentContext();var
window=new ExecutionInstanceInstrumentsWindow(this,origin,context,StrategyPopupAccountIdentity(),_execution,ReadExecutionInstrumentRows(),ExecutionInstrumentsEditor.Text);
// The handler clears the field only if it still refers to this window, so a later window's
// registration is never cleared by an earlier close.
CurrentInstanceInstrumentsWindow=window;window.Closed+=(_,_)=>{if(ReferenceEquals(CurrentInstanceInstrumentsWindow,window))CurrentInstanceInstrumentsWindow=null;UpdateExecutionPresentation();};
window.RefreshState();UpdateExecutionPresentation();return window;}
/// <summary>
/// A second open request activates the existing dialog instead of creating another. Any failure is
/// shown in the status, with the code defaulting to InstrumentMapping for exceptions that carry
/// none.
/// </summary>
public void OpenExecutionInstanceInstruments(string instanceId)
{
try{var
current=CurrentInstanceInstrumentsWindow;if(current!=null){current.Activate();return;}CreateExecutionInstanceInstrumentsWindow(instanceId).ShowDialog();}catch(Exception error){var
codedError=error as ExecutionException;LastExecutionErrorCode=codedError?.Code??"InstrumentMapping";ErrorPresentation.Show(_executionStatus,error,ErrorContext.Execution);}
}
/// <summary>
/// Throws InstrumentMapping if anything the dialog captured has drifted. permitFinder and
/// permitExecutionBusy relax only those two checks; appliedCatalogue and appliedQuoteSymbols
/// replace the expected connection's values after the dialog applied its own changes.
/// </summary>
internal void
EnsureExecutionInstanceInstrumentOrigin(ExecutionInstanceInstrumentsWindow dialog,bool permitFinder=false,bool permitExecutionBusy=false,ExecutionInstrument[]? appliedCatalogue=null,string[]? appliedQuoteSymbols=null)
{
if(!ReferenceEquals(CurrentInstanceInstrumentsWindow,dialog)||dialog.IsClosed
||_executionClosed||(!permitExecutionBusy&&_executionBusy)||_liveFeedBusy||HasExecutionConnectionCleanupFailure||(!permitFinder&&IsInstrumentFinderOpen)||IsExecutionInstanceRunning(dialog.InstanceId)||!
_executionInstances.Any(x=>ReferenceEquals(x,dialog.OriginDraft))||!
ReferenceEquals(_execution,dialog.OriginSession)||CurrentInstanceInstrumentContext()!=dialog.OriginContext||StrategyPopupAccountIdentity()!=dialog.OriginAccountIdentity||ExecutionInstrumentsEditor.Text!=dialog.OriginalCatalogueJson||dialog.OriginDraft.SourceKey!=dialog.OriginalSourceKey||dialog.OriginDraft.ParametersJson!=dialog.OriginalParametersJson||
!dialog.OriginDraft.Symbols.SetEquals(dialog.OriginalSymbols)||ExecutionPeerInstrumentSelections(dialog.InstanceId)!=dialog.OriginalPeerSelections)throw new ExecutionException("InstrumentMapping","The originating strategy, account or catalogue changed, or an operation is still pending. Close this dialog and review that strategy again.");
var
actual=_execution?.Snapshot.Connection;
// While any non-disconnected state exists, the live connection's provider, environment, keys and
// currency must equal the origin context.
if(_execution?.Snapshot.State is { } state&&state!=ExecutionState.Disconnected&&actual!=null&&new
ExecutionDiscoveryContext(actual.Provider,actual.Environment,actual.AccountKey,actual.ClientKey,actual.Currency)!=dialog.OriginContext)throw new
ExecutionException("InstrumentMapping","The displayed settings no longer match the connected account. Close this dialog and review the connection.");
var expected=dialog.OriginConnection;
// Overriding the expected values lets a dialog that just applied its catalogue or quotes pass,
// where comparing with the stored origin would fail.
if(expected!=null&&appliedCatalogue!=null)expected=expected with
{Instruments=appliedCatalogue};
if(expected!=null&&appliedQuoteSymbols!=null)expected=expected with
{QuoteSymbols=appliedQuoteSymbols};
// Connected and disconnected must agree: one side null and the other not is a mismatch, as is a
// differing identity or quote scope.
if((actual==null)!=(expected==null)||actual!=null&&(!ExecutionConnectionIdentity.Equivalent(actual,expected!)||!ExecutionConnectionIdentity.SameQuoteScope(actual,expected!)))throw
new ExecutionException("InstrumentMapping","The applied account catalogue changed. Close this dialog and review the current instruments again.");
}
internal bool CanEditInstanceInstrumentSelection(ExecutionInstanceInstrumentsWindow dialog)
{
// Turns the checks into a yes or no for UI state, catching only ExecutionException; other
// exceptions still propagate.
try{EnsureExecutionInstanceInstrumentOrigin(dialog);return true;}
catch(ExecutionException){return false;}
}
internal bool CanEditInstanceInstrumentCatalogue(ExecutionInstanceInstrumentsWindow
dialog)=>CanEditInstanceInstrumentSelection(dialog)&&CanEditExecutionInstruments
&&CanConnectSelectedExecutionProvider;
internal bool
InstanceInstrumentCatalogueNeedsApply(ExecutionInstanceInstrumentsWindow
dialog)
{
// A disconnected or absent session needs no apply. Otherwise a differing catalogue or quote-symbol
// scope, each tested on a copy of the active connection, means the change must be applied.
var snapshot = _execution?.Snapshot;
if(snapshot is not { State: not ExecutionState.Disconnected } ||
snapshot.Connection is not { } active)return false;
if(
!ExecutionConnectionIdentity.Equivalent(active,active with{Instruments=dialog.Catalogue.ToArray()}))return
true;
return
!ExecutionConnectionIdentity.SameQuoteScope(active,active with{QuoteSymbols=SelectedExecutionQuoteSymbols(dialog.InstanceId,dialog.SelectedSymbols)});
}
internal void EnsureExecutionInstrumentNotUsedByOtherInstance(ExecutionInstanceInstrumentsWindow dialog,string symbol)
{
// Both the workspace drafts and the session's retained instances are searched, so a symbol held by
// either blocks this dialog.
var
owner=_executionInstances.FirstOrDefault(x=>x.Id!=dialog.InstanceId&&x.Symbols.Contains(symbol));
if(owner!=null)throw new ExecutionException("InstrumentMapping",$"{symbol} is selected by {owner.Name}. Remove it from that strategy first; its selection will not be changed here.");
if(_execution?.Snapshot.StrategyInstances.Any(x=>x.Id!=dialog.InstanceId&&x.Symbols.Contains(symbol))==true)throw new ExecutionException("InstrumentMapping",$"{symbol} belongs to another retained execution instance. Remove that instance before removing its account mapping.");
}
internal ExecutionQuantitySetupContext CaptureExecutionQuantityContext(IEnumerable<string> symbols)
{
ExecutionInstrument[] catalogue;
// An unreadable catalogue becomes empty instead of failing, so the review can still report field
// issues.
try{catalogue=ReadExecutionInstrumentRows();}
catch(ExecutionException){catalogue=Array.Empty<ExecutionInstrument>();}
var snapshot=PresentationSnapshot;
// Symbols are deduplicated and sorted ordinally, so input order does not affect the context.
// Currency comes from the live connection, or the currency editor when there is none.
return new ExecutionQuantitySetupContext(catalogue.Select(QuantitySetupInstrument).ToArray(),symbols.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),null,snapshot?.Connection?.Currency??ExecutionCurrencyEditor.Text,snapshot)
{OrderQuantityCap=EnteredExecutionRiskLimit("MaximumOrderQuantity"),AbsolutePositionCap=EnteredExecutionRiskLimit("MaximumAbsolutePosition"),OpenOrderCap=(int?)EnteredExecutionRiskLimit("MaximumOpenOrders")};
}
ExecutionQuantitySetupReview ReadExecutionQuantitySetup()=>ReadExecutionQuantitySetup(_selectedExecutionInstance);
ExecutionQuantitySetupReview ReadExecutionQuantitySetup(StrategyInstanceDraft? draft)
{
Dictionary<string,string> parameters;
// A null draft, invalid JSON or a JSON null all produce empty parameters, not an exception.
try{parameters=draft!=null?JsonSerializer.Deserialize<Dictionary<string,string>>(draft.ParametersJson,Json)??new Dictionary<string,string>():new Dictionary<string,string>();}
catch(JsonException){parameters=new Dictionary<string,string>();}
return ExecutionQuantitySetup.Review(_executionStrategies.FirstOrDefault(x=>x.Key==draft?.SourceKey),parameters,CaptureExecutionQuantityContext(draft?.Symbols??new HashSet<string>()));
}
internal string ExecutionParameterReviewMessage(StrategyInstanceDraft draft)
{
// An empty string means no message: either the draft has no source or the source is not among the
// loaded strategies.
if(draft.SourceKey==null||!_executionStrategies.Any(x=>x.Key==draft.SourceKey))return "";
return string.Join("\n",ReadExecutionQuantitySetup(draft).FieldIssues.Where(x=>x.Target==ExecutionQuantityFieldTarget.Parameter).Select(x=>x.Message).Distinct(StringComparer.Ordinal));
}
string ExecutionRiskSelectionIdentity()
{
var draft=_selectedExecutionInstance;
if(draft==null)return "";
// Symbols are sorted so the same set always serializes identically. Any change to id, source,
// parameters, mode or bar size changes this string and drops a stored risk failure.
return JsonSerializer.Serialize(new{draft.Id,draft.SourceKey,draft.ParametersJson,Symbols=draft.Symbols.Order(StringComparer.Ordinal).ToArray(),draft.Mode,draft.BarSeconds});
}
void CaptureExecutionRiskFieldFailure(Exception error)
{
// Cleared first, so any error that fails the conditions below leaves no stale failure behind.
_executionRiskFieldFailure=null;
if(error is not ExecutionException { Code: "Risk", RiskViolation: { } violation }||_execution is not { } session)return;
// Recorded only for Risk errors carrying a violation while the session is Reconciled or Armed with
// a connection. A violation for another instance is ignored, but one with no instance id is kept.
if(session.Snapshot is not { State: ExecutionState.Reconciled or ExecutionState.Armed, Connection: { } connection })return;
var instanceId=violation.StrategyInstanceId;
if(instanceId!=null&&instanceId!=_selectedExecutionInstance?.Id)return;
var issue=ExecutionRiskFieldReview.FromException(error);
if(issue==null)return;
_executionRiskFieldFailure=new RiskFieldFailure(session,connection,session.Snapshot.State,ExecutionRiskSelectionIdentity(),violation,issue);
}
ExecutionQuantityFieldIssue? ReadExecutionRiskFieldFailure()
{
var failure=_executionRiskFieldFailure;
if(failure==null)return null;
// Returned only while the same session, state, account, selection identity and risk setting hold;
// otherwise the failure is discarded, so the next call returns null directly.
if(ReferenceEquals(failure.Session,_execution)&&_execution?.Snapshot is { Connection: { } connection } snapshot&&snapshot.State==failure.State&&ExecutionConnectionIdentity.SameAccount(failure.Connection,connection)&&failure.Selection==ExecutionRiskSelectionIdentity()&&MatchesRiskFailureSetting(failure))return failure.Issue;
_executionRiskFieldFailure=null;
return null;
}
bool MatchesRiskFailureSetting(RiskFieldFailure failure)
{
// A short-selling violation stays relevant only while Allow Short is still unchecked.
if(failure.Violation.Field==WelviTor.Execution.ExecutionRiskField.AllowShort)return ExecutionAllowShort.IsChecked!=true;
// Parsing accepts only digits and a decimal point in invariant culture, so "1,000" fails and the
// failure is dropped. Example: a violation limit of 5 matches editor text "5.0".
return _executionRisk.TryGetValue(failure.Issue.Name,out var editor)&&decimal.TryParse(editor.Text,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var limit)&&limit==failure.Violation.Limit;
}
public MainWindow OwnerWindow{get;}
public int TabNumber{get;}
public int DisplayTabNumber{get;private set;}
/// <summary>
/// Gives names such as "Tab 3" from the display number, not TabNumber.
/// </summary>
public string TabName=>"Tab "+DisplayTabNumber.ToString();
public event Action? TabNameChanged;
internal void SetDisplayTabNumber(int number)
{
// Throws if not called on the control's dispatcher thread. Numbers below 1 are rejected, and an
// unchanged number raises no TabNameChanged.
Dispatcher.VerifyAccess();
if(number<1)throw new ArgumentOutOfRangeException(nameof(number));
if(DisplayTabNumber==number)return;
DisplayTabNumber=number;
TabNameChanged?.Invoke();
}
public string JournalScopeId{get;}
internal ExecutionConnection? ConnectingAccount{get;set;}
}

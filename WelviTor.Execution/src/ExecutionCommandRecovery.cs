/*
 * Declares the enums and interfaces through which execution code talks to brokers, market feeds
 * and recovery logic, holding contracts only and no behavior. Broker capabilities are split into
 * small separate interfaces beside the core IExecutionBroker: instrument configuration, discovery,
 * scoped reconciliation, historical bars, position history and position close. An implementation
 * can take on any subset of them. Several interfaces extend another and add an overload with extra
 * arguments, so an implementer must provide both overloads. The two recovery interfaces are
 * internal, so only this assembly can reach them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelviTor.Execution;

public enum BrokerProvider
{
    Saxo,
    InteractiveBrokers,
    Lightspeed,
}

/// <summary>
/// Returns a BrokerCommandResult for a command and also takes a plain Action callback; when or
/// whether that callback runs is left to the implementation.
/// </summary>
public interface IExecutionCommandPreflight
{
    Task<BrokerCommandResult> ExecuteValidatedAsync(
        ExecutionCommand command,
        Action beforeDispatch,
        CancellationToken cancellationToken = default);
}

internal interface IExecutionCommandRecovery
{
    void TrackUnresolvedCommands(ExecutionConnection account, ExecutionCommand[] commands);

    BrokerCommandResult ObservedCommandResult(ExecutionCommand command);
}

internal interface IExecutionCurrentStateRecovery
{
    void RestoreRecoveredCommands(ExecutionConnection account, ExecutionIntent[] intents);

    ExecutionCurrentStateEvidence ObserveCurrentStateRecovery(ExecutionIntent intent, BrokerSnapshot snapshot);

    void ReleaseRecoveredRisk(ExecutionIntent[] intents);
}

/// <summary>
/// As with any C# enum, a default-initialized value is Disconnected, the member numbered zero.
/// </summary>
public enum ExecutionState
{
    Disconnected,
    Connected,
    Reconciled,
    Armed,
    Faulted,
}

public enum ExecutionStrategyInstanceState
{
    Running,
    Stopped,
    Faulted,
}

/// <summary>
/// A default-initialized status reads as Prepared, the zero member.
/// </summary>
public enum ExecutionIntentStatus
{
    Prepared,
    Acknowledged,
    Rejected,
    Unknown,
    Reconciled,
    OperatorResolved,
    StateRecovered,
}

/// <summary>
/// Has a single member, so any value of this type that was not cast from an out-of-range number is
/// OperatorConfirmedNotAccepted.
/// </summary>
public enum ExecutionIntentResolutionKind
{
    OperatorConfirmedNotAccepted,
}

public enum ExecutionMarketMode
{
    Quotes,
    QuoteMidpointBars,
    Trades,
}

/// <summary>Identifies the account or position quantity that caused a proposed order to exceed a guard limit.</summary>
public enum ExecutionRiskField
{
    MaximumOpenOrders,
    MaximumAbsolutePosition,
    AllowShort,
}

/// <summary>
/// Implementations carry two teardown paths: DisconnectAsync and the DisposeAsync inherited from
/// IAsyncDisposable.
/// </summary>
public interface IExecutionBroker : IAsyncDisposable
{
    BrokerProvider Provider { get; }

    Task ConnectAsync(
        ExecutionConnection connection,
        string credential,
        CancellationToken cancellationToken = default);

    Task<BrokerSnapshot> ReconcileAsync(CancellationToken cancellationToken = default);

    Task<BrokerCommandResult> ExecuteAsync(
        ExecutionCommand command,
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);
}

public interface IExecutionInstrumentConfiguration
{
    Task ConfigureInstrumentsAsync(
        ExecutionInstrument[] instruments,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Extends IExecutionInstrumentConfiguration, so an implementer supplies both the instruments-only
/// overload and this one, which also takes quote symbols.
/// </summary>
public interface IExecutionInstrumentSelectionConfiguration : IExecutionInstrumentConfiguration
{
    Task ConfigureInstrumentsAsync(
        ExecutionInstrument[] instruments,
        string[] quoteSymbols,
        CancellationToken cancellationToken = default);
}

public interface IExecutionPriceRules
{
    ExecutionInstrument[] GetVerifiedPriceInstruments();
}

public interface IExecutionAccountInstrumentDiscovery
{
    Task<ExecutionInstrument[]> DiscoverAccountInstrumentsAsync(
        CancellationToken cancellationToken = default);
}

public interface IExecutionAccountCurrencyDiscovery
{
    Task<string> GetAccountCurrencyAsync(
        ExecutionDiscoveryContext context,
        string credential,
        CancellationToken cancellationToken = default);
}

public interface IExecutionScopedReconciliation
{
    Task<BrokerSnapshot> ReconcileAsync(
        string[] additionalRiskSymbols,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Inherits the two-argument ReconcileAsync and adds an overload that also receives pending
/// reconciliation requests, so both must be implemented.
/// </summary>
public interface IExecutionHistoryScopedReconciliation : IExecutionScopedReconciliation
{
    Task<BrokerSnapshot> ReconcileAsync(
        string[] additionalRiskSymbols,
        ExecutionReconciliationRequest[] pendingRequests,
        CancellationToken cancellationToken = default);
}

public interface IExecutionHistoricalBars
{
    Task<BrokerHistoricalBars> GetHistoricalBarsAsync(
        BrokerHistoricalBarsRequest request,
        CancellationToken cancellationToken = default);
}

public interface IExecutionPositionHistoryBroker
{
    Task<BrokerPositionHistory> ReadPositionHistoryAsync(CancellationToken cancellationToken = default);
}

public interface ILiveMarketFeed : IAsyncDisposable
{
    LiveMarketSnapshot Snapshot { get; }

    LiveMarketRecord[] ReadAfter(long ordinal);
}

public interface IConnectableLiveMarketFeed : ILiveMarketFeed
{
    Task ConnectAsync(
        DatabentoLiveSubscription subscription,
        string apiKey,
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);
}

public interface IExecutionPositionCloseBroker
{
    Task ValidatePositionCloseAsync(
        BrokerPositionClose position,
        ExecutionOrder order,
        CancellationToken token = default);
}

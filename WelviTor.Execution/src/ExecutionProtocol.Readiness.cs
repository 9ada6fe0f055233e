/*
 * Works out which quote symbols must be in place before an execution action can run. ForSnapshot
 * gathers strategy symbols from running, unscheduled strategy instances plus the prospective ones,
 * and exposure symbols from broker positions, orders and pending intents. It hands both sets to
 * RequiredSymbols, which checks the strategy symbols against those already applied and delegates
 * the final list to ExecutionProtocol.RequiredQuoteSymbols.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;

namespace WelviTor.Execution;

public static class ExecutionReadinessScope
{
    public static string[] RequiredSymbols(
        ExecutionConnection connection,
        IEnumerable<string> strategySymbols,
        IEnumerable<string> exposureSymbols)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(strategySymbols);
        ArgumentNullException.ThrowIfNull(exposureSymbols);

        // Matching is ordinal, so case matters: "aapl" does not satisfy an applied "AAPL".
        var applied = ExecutionProtocol.AppliedQuoteSymbols(connection)
            .ToHashSet(StringComparer.Ordinal);
        var requested = strategySymbols
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Only strategy symbols must already be applied; exposure symbols are not checked here,
        // and an empty strategy list always passes.
        if (requested.Any(symbol => !applied.Contains(symbol)))
        {
            throw ExecutionProtocol.Error(
                "QuoteScope",
                "Apply every instrument required by this action or a running strategy before execution.");
        }

        // The copied connection carries only the distinct requested symbols, so the result is
        // built from those rather than from everything applied.
        return ExecutionProtocol.RequiredQuoteSymbols(
            connection with { QuoteSymbols = requested },
            exposureSymbols);
    }

    public static string[] ForSnapshot(
        ExecutionSnapshot snapshot,
        IEnumerable<string> prospectiveSymbols)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(prospectiveSymbols);
        // Without a connection nothing is required and no validation happens.
        if (snapshot.Connection is null)
        {
            return [];
        }

        // A running instance that has any schedule status contributes no symbols.
        var strategy = snapshot.StrategyInstances
            .Where(strategy =>
                strategy.State == ExecutionStrategyInstanceState.Running &&
                strategy.ScheduleStatus is null)
            .SelectMany(strategy => strategy.Symbols)
            .Concat(prospectiveSymbols);
        // A missing broker adds nothing, zero-quantity positions are skipped, and duplicates are
        // passed through as they are.
        var exposure = (snapshot.Broker?.Positions
            .Where(position => position.Quantity != 0m)
            .Select(position => position.Symbol) ?? [])
            .Concat(snapshot.Broker?.Orders.Select(order => order.Symbol) ?? [])
            .Concat(snapshot.Intents
                .Where(intent =>
                    intent.Status is ExecutionIntentStatus.Acknowledged
                        or ExecutionIntentStatus.Unknown)
                .Select(intent => intent.Order.Symbol));
        return RequiredSymbols(snapshot.Connection, strategy, exposure);
    }
}

public sealed record ExecutionReconciliationRequest(
    string? ClientReference,
    string? BrokerOrderId,
    DateTimeOffset RecordedUtc,
    ExecutionCommandKind Kind,
    ExecutionOrder Order)
{
    public string? OriginalSubmitReference { get; init; }

    public bool ObserveOwnedTerminal { get; init; }
}

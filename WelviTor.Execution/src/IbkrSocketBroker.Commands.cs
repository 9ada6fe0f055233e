/*
 * Runs one order command at a time against IB Gateway/TWS and finds account positions whose
 * contracts are not mapped yet. ExecuteAsync holds the gate, checks the command and looks up its
 * idempotency key. Under the sync lock it takes a fresh order id or an existing order of this
 * client, and registers the id in the shared per-command maps. It then calls placeOrder or
 * cancelOrder, and AwaitCommand polls those maps and the status table until the order is accepted,
 * rejected, timed out or disconnected. DiscoverAccountInstrumentsAsync uses the same gate and
 * resolves each unmapped non-zero position's contract in turn.
 */
using System.Globalization;
using WelviTor.Engine;

namespace WelviTor.Execution;

public sealed partial class IbkrSocketBroker
{
    /// <summary>
    /// Places, modifies or cancels one order of this API client and waits for the gateway's
    /// status or error for that order id. A repeated key returns its first outcome; no answer
    /// within the deadline leaves the outcome unknown.
    /// </summary>
    public async Task<BrokerCommandResult> ExecuteAsync(ExecutionCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The gate makes ExecuteAsync and DiscoverAccountInstrumentsAsync run one at a time;
        // gate.Release runs only after the wait has succeeded.
        await gate.WaitAsync(cancellationToken);
        try
        {
            Healthy();
            var selected = Selected;
            ExecutionProtocol.Order(command.Order, selected);
            // The key is scoped by environment and account, so the same idempotency key used in
            // another account is a separate attempt; for example environment E, account A and key
            // K give "E:A:K".
            var attempt = selected.Environment + ":" + selected.AccountKey + ":" + command.IdempotencyKey;
            // A stored attempt with an equal command returns its recorded result without sending
            // anything; a different command under the same key is refused.
            if (attempts.TryGetValue(attempt, out var repeated))
                return repeated.Command == command ? repeated.Result
                    : throw ExecutionProtocol.Error("Idempotency", "The reference already belongs to a different command.");
            // Single throws unless exactly one mapped instrument has the order's symbol.
            var instrument = selected.Instruments.Single(i => i.Symbol == command.Order.Symbol);
            int id; object contract; object? order = null;
            lock (sync)
            {
                if (command.Kind == ExecutionCommandKind.Submit)
                {
                    // Order ids come from the gateway's nextValidId and only move forward.
                    if (nextOrder < 0) throw ExecutionProtocol.Error("State", "IB Gateway/TWS has not assigned an order id yet.");
                    // checked makes an overflow at int.MaxValue throw rather than wrap to a
                    // negative id, which would read as "not assigned yet" on the next submit.
                    id = nextOrder; nextOrder = checked(id + 1);
                    contract = NativeContract(instrument);
                    order = api.Create("Order", new (string, object?)[]
                    {
                        ("Action", command.Order.Side == OrderSide.Buy ? "BUY" : "SELL"),
                        ("OrderType", command.Order.Type switch { OrderType.Market => "MKT", OrderType.Limit => "LMT", OrderType.Stop => "STP", _ => "STP LMT" }),
                        ("TotalQuantity", command.Order.Quantity),
                        ("Tif", command.Order.TimeInForce switch { TimeInForce.Gtc => "GTC", TimeInForce.Ioc => "IOC", _ => "DAY" }),
                        ("Account", options.AccountId), ("OrderRef", command.IdempotencyKey), ("Transmit", true), ("OutsideRth", false)
                    });
                    // Market orders set neither price; see SetPrices.
                    SetPrices(order, command.Order);
                    // The submit is listed as awaiting fills only while it is being awaited; the
                    // finally block below removes it again.
                    awaitingSubmitFills[id] = (command, instrument);
                }
                else
                {
                    // Only orders placed through this API client id can be changed from here.
                    var key = command.BrokerOrderId ?? "";
                    // A null BrokerOrderId becomes "", which never matches, so the lookup fails.
                    // The latest status in statuses wins over the status stored with the order.
                    // The key must equal the one built from this client id and the native id.
                    if (!knownOrders.TryGetValue(key, out var native) || Terminal(statuses.GetValueOrDefault(key).Status ?? native.Status) ||
                        key != OrderKey(options.ClientId, native.Id))
                        throw ExecutionProtocol.Error("Order", "Reconcile an active order of this IBKR API client before changing it.");
                    id = native.Id; contract = native.Contract;
                    if (command.Kind == ExecutionCommandKind.Replace)
                    {
                        // Replace works on a copy, so side, type, time in force and account come
                        // from the stored order and only quantity and prices change; the copy is
                        // sent under the same id.
                        order = api.Copy(native.Order);
                        api.Set(order, "TotalQuantity", command.Order.Quantity);
                        SetPrices(order, command.Order);
                    }
                    // Removing the old status stops AwaitCommand from taking a status left over
                    // from earlier, such as a previous "Submitted", as the answer to this replace
                    // or cancel.
                    statuses.Remove(key);
                }
                // Errors and reasons left from an earlier command on the same id are cleared, so
                // they cannot reject this one.
                activeCommands.Add(id); commandErrors.Remove(id); commandReasons.Remove(id); readOnlyCommandErrors.Remove(id);
            }
            BrokerCommandResult result;
            try
            {
                if (command.Kind == ExecutionCommandKind.Cancel) api.Call("cancelOrder", id, api.Create("OrderCancel"));
                else api.Call("placeOrder", id, contract, order);
                // Replace also goes through placeOrder, reusing the existing id.
                result = await AwaitCommand(command, id, cancellationToken);
            }
            finally
            {
                // The per-command entries are removed on success, exception or cancellation alike.
                lock (sync) { activeCommands.Remove(id); awaitingSubmitFills.Remove(id); confirmedSubmitFills.Remove(id); }
            }
            // Only a returned result is recorded, unknown outcomes included; if sending or
            // awaiting throws, nothing is stored and a retry with the same key sends again.
            attempts[attempt] = (command, result);
            return result;
        }
        finally { gate.Release(); }
    }

    private void SetPrices(object order, ExecutionOrder value)
    {
        // A stop-limit carries its limit in LmtPrice and its trigger in AuxPrice.
        if (value.Type is OrderType.Limit or OrderType.StopLimit) api.Set(order, "LmtPrice", value.LimitPrice);
        if (value.Type is OrderType.Stop or OrderType.StopLimit) api.Set(order, "AuxPrice", value.StopPrice);
    }

    /// <summary>
    /// Polls every 20 ms until an error, an accepting or rejecting status, the timeout or a lost
    /// connection decides the result.
    /// </summary>
    private async Task<BrokerCommandResult> AwaitCommand(ExecutionCommand command, int id, CancellationToken token)
    {
        var key = OrderKey(options.ClientId, id);
        // This is the start timestamp; the elapsed time is measured from it on every round.
        var deadline = clock.GetTimestamp();
        while (true)
        {
            lock (sync)
            {
                // An error recorded for the id is checked before any status; the read-only-API
                // case gets its own broker error code.
                if (commandErrors.TryGetValue(id, out var code))
                    return new(false, key, "BrokerRejected", false)
                    {
                        CommandDiagnostic = new(Provider, ExecutionCommandFailureStage.Response, ExecutionCommandFailureReason.BrokerRejected,
                            BrokerErrorCode: readOnlyCommandErrors.Contains(id) ? "IbkrReadOnlyApi" : "OrderRejectedByBroker",
                            BrokerApiErrorCode: code, BrokerRejectionReason: commandReasons.GetValueOrDefault(id))
                    };
                var status = statuses.GetValueOrDefault(key).Status;
                // Cancel is accepted on Cancelled, ApiCancelled or PendingCancel. Submit and
                // replace are accepted on a working or filled status, or once a fill has been
                // confirmed for the id.
                var accepted = command.Kind == ExecutionCommandKind.Cancel
                    ? status is "Cancelled" or "ApiCancelled" or "PendingCancel"
                    : status is "Submitted" or "PreSubmitted" or "PendingSubmit" or "Filled" || confirmedSubmitFills.Contains(id);
                if (accepted) return new(true, key, null, false);
                // && binds tighter than ||, so Inactive rejects every kind, while Cancelled or
                // ApiCancelled rejects only submit and replace; any other status keeps the loop
                // waiting.
                if (status is "Inactive" || status is "Cancelled" or "ApiCancelled" && command.Kind != ExecutionCommandKind.Cancel)
                    return new(false, key, "BrokerRejected", false)
                    { CommandDiagnostic = new(Provider, ExecutionCommandFailureStage.Response, ExecutionCommandFailureReason.BrokerRejected, BrokerErrorCode: "OrderRejectedByBroker") };
            }
            // A timeout or a lost connection after sending gives BrokerOutcomeUnknown, not a
            // rejection, because the order may still have reached the broker.
            if (clock.GetElapsedTime(deadline).TotalMilliseconds >= options.TimeoutMilliseconds || !api.IsConnected)
                return new(false, key, "BrokerOutcomeUnknown", true)
                {
                    CommandDiagnostic = new(Provider, ExecutionCommandFailureStage.Response, ExecutionCommandFailureReason.Timeout)
                    { TimeoutMilliseconds = options.TimeoutMilliseconds }
                };
            // The delay runs on the injected clock, and cancelling the token throws out of the
            // loop, so ExecuteAsync records no attempt.
            await Task.Delay(TimeSpan.FromMilliseconds(20), clock, token);
        }
    }

    /// <summary>
    /// Resolves the contracts of open account positions that the catalogue does not map yet, so
    /// reconciliation can represent every exposure.
    /// </summary>
    public async Task<ExecutionInstrument[]> DiscoverAccountInstrumentsAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Healthy();
            var selected = Selected;
            var rows = await ReadAccountRows(cancellationToken);
            // Rows are positional: index 0 is the message kind, 1 the conid, 2 the position and 8
            // the account. Only non-zero positions of the selected account count.
            var conids = rows.Where(r => (string)r[0] == "updatePortfolio" && (string)r[8] == selected.AccountKey && RequiredNumber(r[2]) != 0m)
                .Select(r => Int(r[1], "ConId"))
                .Where(conid => selected.Instruments.All(i => i.BrokerInstrumentId != conid)).Distinct().ToArray();
            var discovered = new List<ExecutionInstrument>();
            foreach (var conid in conids)
            {
                // Contracts are resolved one after another: details first, then price rules.
                var instrument = await ResolvePriceRules(await ContractDetails(conid, null, cancellationToken), null, cancellationToken);
                // A symbol clash with a mapped instrument or one found earlier in this call
                // throws, and nothing from this call is returned.
                if (selected.Instruments.Any(i => i.Symbol == instrument.Symbol) || discovered.Any(i => i.Symbol == instrument.Symbol))
                    throw MappingFailure(conid, "Its symbol is already mapped to another contract; map it manually.");
                discovered.Add(instrument);
            }
            return [.. discovered];
        }
        finally { gate.Release(); }
    }
}

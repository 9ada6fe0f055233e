/*
 * Replays merged market event streams, plus replay timers, through a strategy against a portfolio
 * ledger and returns event and fill counts, a portfolio snapshot, the orders, and optional trade,
 * excursion and equity traces. Run validates the setup, starts the strategy, and then handles each
 * event in a fixed order: warm-up, session and liquidity checks, ledger marks and corporate
 * actions, order expiry, order execution, JPX matching and the strategy callback. ReplayState is
 * the shared state for all of this, and orders may be placed only while its OrdersAllowed flag is
 * set around strategy callbacks. Stop and unbind always run at the end; their failures are
 * attached to a replay failure or rethrown. JpxReplayBook holds a depth snapshot with fill
 * bookkeeping and a stability test.
 */
using System.Threading;

namespace WelviTor.Engine;

public sealed class ReplayEngine
{
    public ReplayResult Run(
        IEnumerable<NamedEventStream> streams,
        ReplayConfiguration configuration,
        IReplayStrategy strategy,
        IReplaySink? sink = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(streams);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(strategy);

        // A token cancelled before the call stops the run before any strategy code executes.
        cancellationToken.ThrowIfCancellationRequested();
        // A JPX auction run must be auction-only and must not use warm-up. For example, one
        // JpxAuction instrument configured next to a Trade-feed instrument throws here.
        if (configuration.Instruments.Any(x => x.ExecutionFeedMode == ExecutionFeedMode.JpxAuction) &&
            (configuration.WarmupBefore.HasValue || configuration.Instruments.Any(x => x.ExecutionFeedMode != ExecutionFeedMode.JpxAuction)))
        {
            throw new NotSupportedException(
                "JPX auction replay requires complete session references and a dedicated auction-only run " +
                "without generic warm-up truncation.");
        }

        var state = new ReplayState(configuration, cancellationToken, sink);
        state.InitializeLifecycle(strategy);
        var context = new ReplayContext(state);
        // The trace starts from the initial cash in the configured currency and is completed with
        // the final portfolio equity at the end.
        EquityTraceCollector? equityTrace = configuration.CaptureEquityTrace
            ? new EquityTraceCollector(configuration.Currency, configuration.InitialCash)
            : null;
        DateTimeOffset? first = null;
        DateTimeOffset? last = null;
        // These flags record what cleanup must undo: UnbindContext runs only if binding succeeded,
        // and OnStop runs only if OnStart returned.
        var contextBound = false;
        var lifecycleOperationStarted = false;
        // This becomes false at the first event at or after the cutoff and stays false for the
        // rest of the run.
        var warmupEnabled = configuration.WarmupBefore.HasValue;
        var warmupEvents = 0L;
        var skippedQuoteValuations = 0L;
        Exception? replayFailure = null;
        try
        {
            if (strategy is IStrategyContextAware contextAware)
            {
                // contextBound is set only after both BeginRun and BindContext succeed, so a throw
                // in either skips UnbindContext.
                contextAware.BeginRun();
                contextAware.BindContext(context);
                contextBound = true;
            }

            state.BeginLifecycleOperation();
            // Orders are allowed only during OnStart itself; work it queued is drained afterwards
            // with orders closed again.
            state.OrdersAllowed = true;
            strategy.OnStart(context);
            // Set after OnStart returns, so an OnStart that throws does not get OnStop.
            lifecycleOperationStarted = true;
            state.OrdersAllowed = false;
            state.ThrowIfAborted();
            state.DrainLifecycle(context);
            // Timers are interleaved with the merged streams. The enumerator is disposed in the
            // inner finally, which keeps any loop failure as the primary exception.
            IEnumerator<MarketEvent> eventEnumerator =
                state.WithTimers(EventMerger.Merge(streams, cancellationToken))
                     .GetEnumerator();
            Exception? eventFailure = null;
            try
        {
        while (eventEnumerator.MoveNext())
        {
            state.ThrowIfAborted();
            state.BeginLifecycleOperation();
            var marketEvent = eventEnumerator.Current;
            if (warmupEnabled)
            {
                // Only events strictly before the cutoff are warm-up. With WarmupBefore at 09:00,
                // an event at 09:00 is traded and triggers CompleteWarmup.
                if (marketEvent.Timestamp < configuration.WarmupBefore!.Value)
                {
                    if (marketEvent is Trade or Quote or BarOpen or BarClose)
                    {
                        // Preserve instrument validation without trading a bar whose observed
                        // close may already describe data after the modelling cutoff.
                        configuration.GetInstrument(marketEvent.Symbol);
                        // Warm-up strategies see only price events; every warm-up event is still
                        // reported to the sink but never reaches the ledger, EventOrdinal or the
                        // first/last timestamps.
                        if (strategy is IReplayWarmupStrategy warmupStrategy)
                        {
                            warmupStrategy.ObserveWarmup(marketEvent);
                        }
                    }

                    // The pre-increment numbers warm-up events from 1.
                    sink?.OnWarmup(marketEvent, ++warmupEvents);
                    continue;
                }

                // CompleteWarmup is called once, on the first post-cutoff event; if every event
                // falls before the cutoff it is never called.
                if (strategy is IReplayWarmupStrategy completedWarmupStrategy)
                {
                    completedWarmupStrategy.CompleteWarmup(configuration.WarmupBefore.Value);
                }

                warmupEnabled = false;
            }

            // FX rates have no instrument; every other event is checked against the configured
            // instruments.
            var instrument = marketEvent is FxRate ? null : configuration.GetInstrument(marketEvent.Symbol);
            var priceObservation = marketEvent is Trade or Quote or BarOpen or BarClose;
            // Non-price events and runs without sessions always count as inside the session; bar
            // closes are tested with the closing flag set.
            var insideSession = !priceObservation || configuration.Sessions is null ||
                configuration.Sessions.IsOpen(marketEvent.Symbol, marketEvent.Timestamp, marketEvent is BarClose);
            // Under any other policy an out-of-session price still updates marks, but it executes
            // no orders and its quote is not executable.
            if (!insideSession && configuration.MarketRules.OutsideSessionPolicy == OutsideSessionPolicy.Reject)
            {
                throw new InvalidDataException("Price observation is outside the supplied trading sessions.");
            }

            ValidateLiquidity(configuration, marketEvent);
            // The ordinal is incremented before the event is processed, so orders compare their
            // submission ordinal against this value.
            state.EventOrdinal++;
            state.CurrentEvent = marketEvent;
            state.PrepareJpxEvent(marketEvent);
            state.MarketHistory.Observe(marketEvent);

            state.ObserveExecutableQuote(marketEvent, instrument, insideSession);
            state.CurrentQuoteExecutable = insideSession && marketEvent is Quote;
            // Quote capacities are reset on every event: non-quote events set both to zero and a
            // missing size counts as zero. For example, AskSize 300 with BidSize null gives buy
            // capacity 300 and sell capacity 0.
            state.QuoteBuyCapacity = marketEvent is Quote quoteForBuy ? quoteForBuy.AskSize ?? decimal.Zero : decimal.Zero;
            state.QuoteSellCapacity = marketEvent is Quote quoteForSell ? quoteForSell.BidSize ?? decimal.Zero : decimal.Zero;

            first ??= marketEvent.Timestamp;
            last = marketEvent.Timestamp;
            // The ledger clock moves forward before any settlement, split, dividend or mark at
            // this timestamp is applied.
            state.Ledger.AdvanceClock(marketEvent.Timestamp);

            if (marketEvent is FxRate rate)
            {
                state.Ledger.ObserveFx(rate);
            }
            else if (marketEvent is FuturesSettlement settlement)
            {
                // The lifecycle position is captured before settlement so that the change
                // notification can compare before and after; it is default when lifecycle tracking
                // is off.
                var position = state.LifecycleEnabled
                    ? state.Ledger.LifecyclePosition(settlement.Symbol)
                    : default;
                // The excursion sees the settlement price before the ledger settles at it.
                state.ObservePositionExcursion(settlement.Symbol, settlement.Price);
                state.Ledger.Settle(
                    instrument!,
                    settlement);
                state.NotifyPositionChange(
                    settlement.Symbol,
                    position,
                    StrategyPositionCause.FuturesSettlement);
            }
            else if (marketEvent is StockSplit split)
            {
                var position = state.LifecycleEnabled
                    ? state.Ledger.LifecyclePosition(split.Symbol)
                    : default;
                state.Ledger.Split(instrument!, split);
                // After the ledger split, pending orders on the symbol are cancelled rather than
                // adjusted, and only then does trading state apply the split.
                CancelSplitOrders(state, split.Symbol);
                state.TradingSplit(split);
                state.NotifyPositionChange(
                    split.Symbol,
                    position,
                    StrategyPositionCause.StockSplit);
            }
            else if (marketEvent is DividendEntitlement entitlement)
            {
                state.Ledger.Entitle(instrument!, entitlement);
            }
            else if (marketEvent is DividendPayment payment)
            {
                state.Ledger.PayDividend(instrument!, payment);
            }
            else if (marketEvent is InformationEvent or JpxAuctionSession or JpxMarket or ReplayTimer)
            {
                // JPX market changes affect passive auction orders only; executable quote exposure
                // is retained until the next genuine quote. The timer marks a timestamp, not price.
            }
            else if (marketEvent is Quote quote && ((quote.BidSize == decimal.Zero && quote.AskSize == decimal.Zero)
                     || (quote.BidSize is null && quote.AskSize is null)))
            {
                // A quote whose sizes are both zero or both null is not used for valuation and is
                // only counted; a quote with just one zero side is still marked at its midpoint.
                skippedQuoteValuations++;
            }
            else
            {
                // Only trades, quotes, bar opens and bar closes reach this point; any other event
                // type throws inside UpdateMark.
                UpdateMark(state.Ledger, marketEvent);
            }

            if (instrument is not null)
            {
                // The excursion is observed after the mark, so it reflects this event's price.
                state.ObservePositionExcursion(instrument.Symbol);
            }

            state.NotifyEvent(marketEvent);
            // Expiry runs before execution, so an order expiring at time T cannot fill on an event
            // stamped T.
            ExpireOrders(state, marketEvent.Timestamp);
            state.PrepareDatedTickRules(marketEvent);
            // The managed order clock may place orders for this timestamp before pending orders
            // execute against the event.
            if (strategy is IManagedOrderClock managedClock && managedClock.ManagedOrderScheduleEnabled)
            {
                state.OrdersAllowed = true;
                try
                {
                    managedClock.CheckManagedOrderTime(context, marketEvent.Timestamp);
                }
                finally
                {
                    state.OrdersAllowed = false;
                }
                state.DrainLifecycle(context);
            }

            // Execution needs a price event inside the session for a known instrument, and at
            // least one pending order.
            if (insideSession && instrument is not null && priceObservation
                && state.Orders.Count > 0)
            {
                ExecutePendingOrders(state, instrument, marketEvent);
            }

            // JPX matching runs for every event, including JPX market and session events.
            state.MatchJpx(marketEvent);
            if (marketEvent is JpxMarket)
            {
                state.ObservePositionExcursion(marketEvent.Symbol);
            }

            state.ThrowIfAborted();
            state.DrainLifecycle(context);
            state.OrdersAllowed = true;
            strategy.OnEvent(context, marketEvent);
            state.OrdersAllowed = false;
            state.ThrowIfAborted();
            state.DrainLifecycle(context);
            // Equity is sampled after the strategy has reacted, so it includes fills triggered by
            // this event.
            equityTrace?.Observe(state.EventOrdinal, marketEvent.Timestamp, state.Ledger.EquityValue());
        }
            } catch (Exception ex) {
                // Captured so that a failure while disposing the enumerator does not hide the
                // loop's exception.
                eventFailure = ex;
                throw;
            } finally {
                state.OrdersAllowed = false;
                ReplayCleanup.DisposePreservingFailure(
                    eventEnumerator,
                    eventFailure);
            }

            // OnFinish runs only after every event is consumed; an abort set during it still fails
            // the run.
            state.ThrowIfAborted();
            strategy.OnFinish(context);
            state.ThrowIfAborted();

            // The trade history and excursions stay null unless their recording was enabled in the
            // state.
            var result = new ReplayResult(
                state.EventOrdinal,
                state.FillCount,
                first,
                last,
                state.Ledger.Snapshot(),
                state.SnapshotOrders())
            { TradeHistory = state.RecordedFills?.ToArray(), PositionExcursions = state.Excursions?.Complete(), SkippedQuoteValuations = skippedQuoteValuations };
            return equityTrace is null ? result : result with { EquityTrace = equityTrace.Complete(result.Portfolio.Equity) };
        }
        catch (Exception failure)
        {
            // Recording the failure lets the cleanup attach stop failures to it instead of
            // replacing it.
            replayFailure = failure;
            throw;
        }
        finally
        {
            // Orders stay closed while OnStop runs.
            state.OrdersAllowed = false;
            Exception? stopFailure = null;
            try
            {
                if (lifecycleOperationStarted && strategy is IReplayStopStrategy stopStrategy)
                {
                    stopStrategy.OnStop(context);
                }
            }
            catch (Exception failure)
            {
                stopFailure = failure;
            }
            try
            {
                if (contextBound && strategy is IStrategyContextAware contextAware)
                {
                    contextAware.UnbindContext();
                }
            }
            catch (Exception failure)
            {
                // The first cleanup failure is kept as primary; an unbind failure after a stop
                // failure goes into the stop failure's Data.
                if (stopFailure is null)
                {
                    stopFailure = failure;
                }
                else
                {
                    stopFailure.Data["WelviTor.Engine.UnbindFailure"] = failure;
                }
            }
            if (stopFailure is not null)
            {
                // When the replay itself failed, its exception still propagates and carries the
                // stop failure in Data. Otherwise the stop failure is rethrown with its stack
                // trace, replacing even a successful result.
                if (replayFailure is not null)
                {
                    replayFailure.Data["WelviTor.Engine.StopFailure"] = stopFailure;
                }
                else
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stopFailure).Throw();
                }
            }
        }
    }

    private static void ValidateLiquidity(ReplayConfiguration configuration, MarketEvent marketEvent)
    {
        // The checks apply only to the EventVolume liquidity model.
        if (configuration.LiquidityModel != LiquidityModel.EventVolume)
        {
            return;
        }
        if (marketEvent is Trade trade && !trade.HasVolume)
        {
            throw new InvalidDataException("EventVolume requires an explicit trade volume, including explicit zero.");
        }
        // Both quote sizes must be present; an explicit zero is accepted.
        if (marketEvent is Quote quote && (quote.BidSize is null || quote.AskSize is null))
        {
            throw new InvalidDataException("EventVolume requires explicit bid and ask sizes, including explicit zero.");
        }
    }

    private static void UpdateMark(PortfolioLedger ledger, MarketEvent marketEvent)
    {
        // Quotes mark at their midpoint and bars at the observed open or close.
        var price = marketEvent switch
        {
            Trade trade => trade.Price,
            Quote quote => quote.Midpoint,
            BarClose barClose => barClose.Close,
            BarOpen barOpen => barOpen.Open,
            _ => throw new NotSupportedException(
                $"Event type '{marketEvent.GetType().FullName}' is not implemented.")
        };

        ledger.Mark(marketEvent.Symbol, price);
    }

    private static void CancelSplitOrders(ReplayState state, string symbol)
    {
        var node = state.Orders.First;
        while (node is not null)
        {
            // The next node is read first because RemoveOrder unlinks the current one.
            var next = node.Next;
            if (node.Value.Symbol == symbol)
            {
                var cancelled = node.Value;
                state.RemoveOrder(node);
                state.NotifyOrder(
                    cancelled,
                    OrderUpdateKind.Cancelled,
                    "Pending order cancelled by explicit stock split; no automatic price or quantity adjustment.");
            }
            node = next;
        }
    }

    private static void ExpireOrders(ReplayState state, DateTimeOffset timestamp)
    {
        // Day, GTD and opening-auction orders, the only ones with an expiry, are all counted in
        // DayOrderCount, so a run with none of them skips the walk entirely.
        if (state.DayOrderCount == 0)
        {
            return;
        }
        var node = state.Orders.First;
        while (node is not null)
        {
            state.ThrowIfAborted();
            var next = node.Next;
            var order = node.Value;
            // An expiry equal to the event time counts as reached. The message names Day orders
            // and labels any other expiring order, including opening-auction orders, as GTD.
            if (order.ExpiresAt is { } expiresAt && expiresAt <= timestamp)
            {
                state.RemoveOrder(node);
                state.NotifyOrder(
                    order,
                    OrderUpdateKind.Expired,
                    order.TimeInForce == TimeInForce.Day
                        ? "Day order reached its exclusive expiry."
                        : "GTD order reached its exclusive expiry.");
            }
            node = next;
        }
    }

    /// <summary>
    /// Executes a single order by id right away. Market orders on instruments with a quote age
    /// limit need a fresh remembered quote; an IOC without one is cancelled, and any other order
    /// rests. Failing that, a market order can use the current executable quote of its own symbol
    /// when CurrentQuoteMarketOrders is enabled.
    /// </summary>
    internal static void ExecuteSubmittedMarket(
        ReplayState state,
        InstrumentDefinition instrument,
        PendingOrder order)
    {
        if (order.Type == OrderType.Market && instrument.MarketOrderQuoteMaximumAge.HasValue)
        {
            var freshQuote = state.FreshExecutableQuote(instrument);
            if (freshQuote is not null)
            {
                ExecutePendingOrders(state, instrument, freshQuote.Quote, order.Id);
            }
            else if (order.TimeInForce == TimeInForce.Ioc
                     && state.OrderNodes.TryGetValue(order.Id, out var unfilled))
            {
                state.RemoveOrder(unfilled);
                state.NotifyOrder(
                    order,
                    OrderUpdateKind.Cancelled,
                    "IOC market order has no fresh executable quote.");
            }
        }
        else if (state.Configuration.CurrentQuoteMarketOrders && state.CurrentQuoteExecutable
            && state.CurrentEvent is Quote quote && quote.Symbol == order.Symbol && order.Type == OrderType.Market)
        {
            ExecutePendingOrders(state, instrument, quote, order.Id);
        }
    }

    /// <summary>
    /// Matches pending orders of one instrument against one price observation of its execution
    /// feed: trades (Trade feed), quotes (Quote feed, or a fresh quote for Trade-feed market orders)
    /// and bar opens (BarOpen feed). Orders are taken in book order and only after the event that
    /// accepted them, unless onlyOrderId names an order that executes on submission. Stops trigger
    /// when the executable price crosses them; EventVolume bounds fills by the event's size.
    /// </summary>
    private static void ExecutePendingOrders(
        ReplayState state,
        InstrumentDefinition instrument,
        MarketEvent observation,
        long onlyOrderId = 0)
    {
        var feed = instrument.ExecutionFeedMode;
        var bounded = state.Configuration.LiquidityModel == LiquidityModel.EventVolume;
        var quoteAge = instrument.MarketOrderQuoteMaximumAge.HasValue;
        // Trade-feed market orders execute against quotes only through a fresh remembered quote,
        // whose sizes are consumed across events until the next quote replaces it.
        var remembered = observation is Quote && quoteAge ? state.FreshExecutableQuote(instrument) : null;
        bool marketOnly;
        // This decides whether the observation can execute and whether it is limited to market
        // orders. Matching-feed trades and bar opens serve every order type. Quote-feed quotes
        // serve every type except in single-order calls. Other quotes serve only market orders
        // through a remembered quote or a submission without a quote age. Everything else, such as
        // bar closes, returns.
        switch (observation)
        {
            case Trade when feed == ExecutionFeedMode.Trade:
            case BarOpen when feed == ExecutionFeedMode.BarOpen:
                marketOnly = false;
                break;
            case Quote when feed == ExecutionFeedMode.Quote:
                marketOnly = onlyOrderId != 0;
                break;
            case Quote when remembered is not null || (onlyOrderId != 0 && !quoteAge):
                marketOnly = true;
                break;
            default:
                return;
        }
        // Trade volume is a capacity shared by all orders matched in this pass.
        var tradeCapacity = observation is Trade { } print ? print.Volume : 0m;
        // The ids are taken as a snapshot, and each order is looked up again, because fills and
        // notifications can remove orders from the book.
        var ids = onlyOrderId != 0 ? [onlyOrderId]
            : state.Orders.Where(o => o.Symbol == instrument.Symbol).Select(o => o.Id).ToArray();
        var index = 0;
        while (NextTradingCandidate(state, ids, ref index) is { } node)
        {
            state.ThrowIfAborted();
            var order = node.Value;
            // Opening-auction orders never match here. During a general pass, an order submitted
            // at or after the current event waits for a later one.
            if (order.Symbol != instrument.Symbol || order.TimeInForce == TimeInForce.OpeningAuction ||
                (marketOnly && order.Type != OrderType.Market) ||
                (onlyOrderId == 0 && order.SubmittedAfterEventOrdinal >= state.EventOrdinal)) continue;
            var price = observation switch
            {
                Trade trade => trade.Price,
                Quote quote => order.Side == OrderSide.Buy ? quote.Ask : quote.Bid,
                BarOpen open => open.Open,
                _ => throw new InvalidOperationException()
            };
            // A quote side without a price or with an explicit zero size offers nothing to trade.
            if (observation is Quote bookQuote && (price <= 0 || (order.Side == OrderSide.Buy ? bookQuote.AskSize : bookQuote.BidSize) == 0)) continue;
            if (order.Type is OrderType.Stop or OrderType.StopLimit && !order.IsTriggered)
            {
                // A buy stop triggers at or above its stop and a sell stop at or below it.
                if (order.Side == OrderSide.Buy ? price < order.StopPrice!.Value : price > order.StopPrice!.Value)
                {
                    // An untriggered stop that is IOC loses its only chance and is cancelled.
                    CancelIoc(state, order.Id);
                    continue;
                }
                // The triggered flag is stored before notifying. The node is then fetched again,
                // since a handler may have removed or replaced the order.
                node.Value = order = order with { IsTriggered = true };
                state.NotifyOrder(order, OrderUpdateKind.Triggered, "Stop price reached.");
                if (!state.OrderNodes.TryGetValue(order.Id, out node!)) continue;
                order = node.Value;
            }
            var limited = order.Type is OrderType.Limit or OrderType.StopLimit;
            if (limited && !LimitAllows(order, price))
            {
                CancelIoc(state, order.Id);
                continue;
            }
            // Fill size is the reducible quantity, capped by the remembered quote, the current
            // quote under EventVolume, or the trade volume under EventVolume. For example, 500
            // remaining against AskSize 300 fills 300 and leaves the next buy with 0.
            var quantity = state.ReducibleQuantity(order);
            if (remembered is not null)
                quantity = Math.Min(quantity, order.Side == OrderSide.Buy ? remembered.BuyCapacity : remembered.SellCapacity);
            else if (bounded && observation is Quote)
                quantity = Math.Min(quantity, order.Side == OrderSide.Buy ? state.QuoteBuyCapacity : state.QuoteSellCapacity);
            else if (bounded && observation is Trade)
                quantity = Math.Min(quantity, tradeCapacity);
            // A zero quantity books nothing, but the IOC cancellation below still applies.
            if (quantity > 0)
            {
                if (remembered is not null)
                {
                    // Each fill draws down the capacity it was capped by, so later orders in the
                    // pass see less.
                    if (order.Side == OrderSide.Buy) remembered.BuyCapacity -= quantity; else remembered.SellCapacity -= quantity;
                }
                else if (observation is Quote)
                {
                    if (order.Side == OrderSide.Buy) state.QuoteBuyCapacity -= quantity; else state.QuoteSellCapacity -= quantity;
                }
                else tradeCapacity -= quantity;
                Fill(state, node, quantity, price, observation switch
                {
                    Trade => limited ? "Limit reached by trade" : "Market at trade",
                    Quote => limited ? "Limit reached by quote" : "Market at quote",
                    _ => limited ? "Limit reached at bar open" : "Market at bar open"
                });
            }
            // After any attempt, an IOC's unfilled remainder is removed.
            CancelIoc(state, order.Id);
        }
    }

    /// <summary>An IOC order keeps no remainder after its one execution opportunity.</summary>
    private static void CancelIoc(ReplayState state, long id)
    {
        // This does nothing if the order has already left the book or is not IOC.
        if (!state.OrderNodes.TryGetValue(id, out var node) || node.Value.TimeInForce != TimeInForce.Ioc) return;
        state.RemoveOrder(node);
        state.NotifyOrder(node.Value, OrderUpdateKind.Cancelled, "IOC remainder cancelled after its execution opportunity.");
    }

    /// <summary>
    /// Books one fill: margin check, net-position plan, ledger, trade history, then the fill,
    /// order and position notifications and finally the bracket synchronisation.
    /// </summary>
    private static void Fill(ReplayState state, LinkedListNode<PendingOrder> node, decimal quantity,
        decimal price, string reason)
    {
        var order = node.Value;
        var instrument = state.Configuration.GetInstrument(order.Symbol);
        var commission = state.Configuration.CommissionPerFill;
        // A margin rejection removes the whole order, including any unfilled remainder.
        if (!state.Ledger.MarginPermitsFill(instrument, order.Side, quantity, price, commission))
        {
            state.RemoveOrder(node);
            state.NotifyOrder(order, OrderUpdateKind.Rejected, "Explicit margin policy rejected replay fill.");
            return;
        }
        // The trading plan is null when trading is disabled; the commit and apply steps below
        // receive that null.
        var plan = state.TradingEnabled ? state.PrepareTradingFill(order, quantity, price) : null;
        var current = state.CurrentEvent!;
        var execution = new ExecutionFill(order.Id, current.Timestamp, current.Sequence,
            state.EventOrdinal, order.Symbol, order.Side, quantity, price, commission);
        // Both positions are read before ApplyFill so that notifications and recorded fills see
        // the pre-fill quantity.
        var lifecycleBefore = state.LifecycleEnabled ? state.Ledger.LifecyclePosition(order.Symbol) : default;
        var positionQuantityBefore = state.RecordedFills is null ? 0 : state.Ledger.LifecyclePosition(order.Symbol).Quantity;
        state.ObservePositionExcursion(order.Symbol);
        var realized = state.Ledger.ApplyFill(instrument, order.Side, quantity, price, commission);
        if (state.RecordedFills is not null)
            state.RecordTradeFill(new RecordedFill(order.Id, execution.Timestamp, execution.EventSequence,
                execution.EventOrdinal, order.Symbol, order.Side, quantity, price, realized, commission,
                instrument.Currency, order.Label, reason), positionQuantityBefore);
        // The updated order is stored in the node before removal, so a fully filled order leaves
        // the book and is reported as Filled.
        node.Value = order = order with { FilledQuantity = order.FilledQuantity + quantity };
        if (order.RemainingQuantity == 0) state.RemoveOrder(node);
        // checked makes an overflowing fill count throw instead of wrapping.
        state.FillCount = checked(state.FillCount + 1);
        state.CommitTradingPosition(plan);
        state.NotifyFill(execution);
        state.NotifyOrder(order, order.RemainingQuantity == 0 ? OrderUpdateKind.Filled : OrderUpdateKind.PartiallyFilled, reason);
        state.NotifyPositionChange(order.Symbol, lifecycleBefore, StrategyPositionCause.Fill, order.Id);
        // Bracket synchronisation runs last, after every notification for this fill.
        state.ApplyTradingFill(plan);
    }

    private static LinkedListNode<PendingOrder>? NextTradingCandidate(ReplayState state, long[] ids, ref int index)
    {
        while (index < ids.Length)
        {
            // The index advances even for missing ids, so orders already removed are skipped.
            if (state.OrderNodes.TryGetValue(ids[index++], out var candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// A buy limit of 100 accepts a price of 100 and rejects 100.01; a sell limit of 100 accepts
    /// 100 and rejects 99.99.
    /// </summary>
    private static bool LimitAllows(PendingOrder order, decimal price)
        => order.Side == OrderSide.Buy ? price <= order.LimitPrice!.Value : price >= order.LimitPrice!.Value;
}

internal sealed class JpxReplayBook
{
    internal JpxAuctionSessionData? Session;
    internal bool OpeningSeen;
    internal string? Ssr;
    internal DateTimeOffset? BookTime;
    internal JpxAuctionReplayOptions Options = new(1_000, decimal.One, JpxLimitFillModel.QueueEstimate, false, decimal.Zero);
    internal string Status = "";
    internal string Flag = "";
    internal IReadOnlyList<JpxDepthLevel> Bids = Array.Empty<JpxDepthLevel>();
    internal IReadOnlyList<JpxDepthLevel> Asks = Array.Empty<JpxDepthLevel>();
    /// <summary>
    /// Consumed is keyed by side and price level; Queues is keyed by order id with an optional
    /// value.
    /// </summary>
    internal readonly Dictionary<(OrderSide Side, decimal Price), decimal> Consumed = new();
    internal readonly Dictionary<long, decimal?> Queues = new();

    /// <summary>
    /// A book is stable when it is not from the future, no older than the maximum quote age, has
    /// the expected status and flags, and has both sides present and uncrossed. With a 1,000 ms
    /// limit, a book at 10:00:00.000 is still stable at 10:00:01.000 but not at 10:00:01.001.
    /// </summary>
    internal bool Stable(DateTimeOffset now)
        => BookTime is { } at && now >= at &&
            now - at <= TimeSpan.FromMilliseconds(Options.MaximumQuoteAgeMilliseconds) && Status == "20" && NormalFlag(Flag) &&
            Bids.Count > 0 && Asks.Count > 0 && Bids[0].Flag == "1" && Asks[0].Flag == "1" && Bids[0].Price < Asks[0].Price;

    /// <summary>
    /// Only the empty flag and the three listed values count as normal.
    /// </summary>
    internal static bool NormalFlag(string flag) => flag is "" or "A1" or "B1" or "C1";
}

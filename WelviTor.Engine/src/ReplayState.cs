/*
 * Holds the mutable state of one replay run: pending orders kept in a linked list with an id
 * index, per-symbol JPX auction books, replay timers, recent executable quotes, a portfolio ledger
 * and, when trade history is captured, recorded fills and excursion data. Each market event is
 * merged with due timers by WithTimers, then passed through tick-grid checks, JPX book updates and
 * JPX matching, and every fill goes through FillJpx, which updates the ledger, history and net
 * positions. Each order, fill or position notification goes first to the optional sink with order
 * mutation switched off, then into a queue that DrainLifecycle later hands to the strategy with
 * order mutation switched on. The first failure in a sink or lifecycle callback is captured and
 * rethrown by every later ThrowIfAborted checkpoint. An optional net-position layer plans each
 * fill before the ledger changes, commits it afterwards and then keeps reduce-only stop and target
 * orders in line with the position.
 */
using System.Runtime.ExceptionServices;

namespace WelviTor.Engine;

internal sealed partial class ReplayState(
    ReplayConfiguration configuration, CancellationToken cancellationToken, IReplaySink? sink)
{
    /// <summary>
    /// Optional observer of events, fills and order updates. When it is null, notifications still
    /// reach the lifecycle queue.
    /// </summary>
    private readonly IReplaySink? _sink = sink;
    /// <summary>
    /// First exception thrown by a sink callback. It is kept so that every later ThrowIfAborted
    /// rethrows it with its original stack, even if an outer caller swallowed the first throw.
    /// </summary>
    private ExceptionDispatchInfo? _sinkFailure;
    /// <summary>
    /// Tie-breaker for timers at the same UTC tick, so they dequeue in the order they were
    /// scheduled. It only grows, using checked arithmetic.
    /// </summary>
    private long timerSerial;
    /// <summary>
    /// Set only when the strategy opts into lifecycle callbacks. The queue below is created at the
    /// same moment, which is why code dereferences it with ! whenever this field is non-null.
    /// </summary>
    private IStrategyLifecycle? _lifecycle;
    private Queue<object>? _lifecycleQueue;
    /// <summary>
    /// First exception from a lifecycle callback or from the per-operation notification limit,
    /// rethrown by ThrowIfAborted.
    /// </summary>
    private ExceptionDispatchInfo? _lifecycleFailure;
    /// <summary>
    /// Number of notifications delivered since BeginLifecycleOperation. Together with the queue
    /// length, it enforces the per-operation notification cap.
    /// </summary>
    private int _lifecycleDelivered;
    /// <summary>
    /// True while DrainLifecycle is running. It blocks recursive draining and blocks starting a new
    /// operation mid-delivery.
    /// </summary>
    private bool _drainingLifecycle;
    /// <summary>
    /// One net position per symbol. The field stays null until EnsureTradingPositions runs, and
    /// that null state is what TradingEnabled reports.
    /// </summary>
    private Dictionary<string, NetPosition>? tradingPositions;
    /// <summary>
    /// Highest net-position id handed out so far. New positions take the next value and commits
    /// raise it with Math.Max.
    /// </summary>
    private long lastPositionId;
    /// <summary>
    /// For price-bearing events on instruments with JPX tick periods, finds the event's JST date,
    /// recomputes the small-tick flag only when that date changes for the symbol, and stores a
    /// positive reference price. On a date change it rejects pending orders of that symbol whose
    /// limit or stop price is not on the new grid. For example, the first quote after midnight JST
    /// sets changed to true and rescans the order list, while later quotes on the same date reuse
    /// the stored flag.
    /// </summary>
    internal void PrepareDatedTickRules(MarketEvent observation)
    {
        // Only these four event types carry a price. Every other event leaves tick state
        // unchanged.
        if (observation is not (Quote or Trade or BarOpen or BarClose)) return;
        var instrument = Configuration.GetInstrument(observation.Symbol);
        if (instrument.JpxTickPeriods.Count == 0) return;
        // JST is UTC+9, so an event at 16:00 UTC falls on the next calendar day at 01:00 JST, and
        // that next day is the date used.
        var jst = observation.Timestamp.ToOffset(TimeSpan.FromHours(9));
        var date = DateOnly.FromDateTime(jst.DateTime);
        // True on the first priced event for a symbol and whenever its JST date differs from the
        // stored one.
        var changed = !tickDates.TryGetValue(observation.Symbol, out var memo) || memo.Date != date;
        var small = changed
            ? JpxTickSchedules.Small(instrument.JpxTickPeriods, observation.Timestamp)
            : memo.Small;
        // Null prices pass. A price is invalid when it is zero or negative, or when it is not a
        // whole multiple of the tick at that price. If Tick returned 5, a limit of 3,002 would
        // leave a remainder of 2 and be rejected.
        bool Invalid(decimal? price) => price is { } value
            && (value <= 0 || value % JpxPriceGrid.Tick(value, small) != 0);
        // The memo is written on every priced event, but only a date change alters it.
        tickDates[observation.Symbol] = (date, small);
        // A quote uses its bid when the bid is positive and falls back to the ask otherwise.
        decimal reference = observation switch
        {
            Quote quote => quote.Bid > 0 ? quote.Bid : quote.Ask,
            Trade trade => trade.Price,
            BarOpen open => open.Open,
            BarClose close => close.Close,
            _ => throw new InvalidOperationException()
        };
        // A zero or negative reference leaves the previously stored reference price in place.
        if (reference > 0) TickReferencePrices[observation.Symbol] = reference;
        // Pending orders are rechecked only when the grid may have changed, which is on a new
        // date.
        if (!changed) return;
        for (var node = Orders.First; node != null;)
        {
            // Next is read before RemoveOrder unlinks the node, because a removed node's Next is
            // null.
            var next = node.Next;
            var order = node.Value;
            if (order.Symbol == observation.Symbol && (Invalid(order.LimitPrice) || Invalid(order.StopPrice)))
            {
                // The order is removed before notifying, so sink and lifecycle code that inspects
                // the order list no longer sees it.
                RemoveOrder(node);
                NotifyOrder(order, OrderUpdateKind.Rejected,
                    "Pending order is off the date-specific JPX tick grid. No automatic repricing.");
            }
            node = next;
        }
    }
    /// <summary>
    /// Last positive price seen per symbol from quotes, trades and bars, compared by ordinal string
    /// equality.
    /// </summary>
    internal readonly Dictionary<string, decimal> TickReferencePrices = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-symbol JST date of the last priced event and the small-tick flag computed for that date.
    /// </summary>
    private readonly Dictionary<string, (DateOnly Date, bool Small)> tickDates = new(StringComparer.Ordinal);
    internal readonly MarketHistoryRecorder MarketHistory = new();
    /// <summary>
    /// List order is the order in which JPX matching visits orders. Earlier entries therefore draw
    /// first on a print's shared quantity.
    /// </summary>
    internal LinkedList<PendingOrder> Orders { get; } = [];
    /// <summary>
    /// Index from order id to its list node, so orders can be removed without a scan. RemoveOrder
    /// and SynchronizeBracket keep it in step with Orders.
    /// </summary>
    internal Dictionary<long, LinkedListNode<PendingOrder>> OrderNodes { get; } = [];
    /// <summary>
    /// Latest quote per symbol, tracked only for instruments that set MarketOrderQuoteMaximumAge.
    /// </summary>
    private readonly Dictionary<string, ExecutableQuote> executableQuotes =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Created lazily by JpxBook and reset by a new JPX session reference.
    /// </summary>
    internal readonly Dictionary<string, JpxReplayBook> JpxBooks =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The tuple priority compares UTC ticks first and serial second. The earliest timer dequeues
    /// first, and timers at the same instant dequeue in scheduling order.
    /// </summary>
    private readonly PriorityQueue<ReplayTimer, (long Ticks, long Serial)> timers = new();
    /// <summary>
    /// Present exactly when trade history is captured. RecordTradeFill relies on that pairing with
    /// RecordedFills.
    /// </summary>
    internal PositionExcursionCollector? Excursions { get; private set; } =
        configuration.CaptureTradeHistory ? new PositionExcursionCollector() : null;
    /// <summary>
    /// Does nothing without a tracked position or a current event. Otherwise it feeds the
    /// position's unrealized PnL, at the ledger mark or at the override, to the collector with the
    /// current event's time and ordinal.
    /// </summary>
    internal void ObservePositionExcursion(string symbol, decimal? markOverride = null)
    {
        if (Excursions?.HasPosition(symbol) != true || CurrentEvent is null) return;
        var unrealized = Ledger.PositionUnrealizedPnl(symbol, markOverride);
        Excursions.Observe(symbol, unrealized, CurrentEvent.Timestamp, EventOrdinal);                        
    }
    /// <summary>
    /// The caller captures beforeQuantity before the ledger applies the fill. The after quantity is
    /// read from the ledger here, so the two together describe the position change caused by this
    /// fill.
    /// </summary>
    internal void RecordTradeFill(RecordedFill fill, decimal beforeQuantity)
    {
        if (RecordedFills is null) return;
        // The null-forgiving operator holds because Excursions and RecordedFills are both created
        // only when CaptureTradeHistory is set.
        var ids = Excursions!.Fill(fill, beforeQuantity, Ledger.LifecyclePosition(fill.Symbol).Quantity);
        RecordedFills.Add(fill with
        {
            PositionExcursionIds = ids,
            PositionQuantityBefore = beforeQuantity,
            PositionQuantityAfter = Ledger.LifecyclePosition(fill.Symbol).Quantity
        });
        // Observing again after the fill gives a new or remaining position an excursion point at
        // the post-fill mark.
        ObservePositionExcursion(fill.Symbol);
    }
    internal ReplayConfiguration Configuration { get; } = configuration;
    internal CancellationToken CancellationToken { get; } = cancellationToken;
    internal PortfolioLedger Ledger { get; } = new(configuration);
    /// <summary>
    /// The notification wrappers switch this off and DrainLifecycle switches it on. Each restores
    /// the previous value afterwards.
    /// </summary>
    internal bool OrdersAllowed { get; set; }
    /// <summary>
    /// RemoveOrder decrements this for Day, Gtd and OpeningAuction orders.
    /// </summary>
    internal int DayOrderCount { get; set; }
    /// <summary>
    /// Last allocated order id. SynchronizeBracket allocates the next value and publishes it only
    /// after the order is indexed.
    /// </summary>
    internal long LastOrderId { get; set; }
    internal long LastPrioritySequence { get; set; }
    /// <summary>
    /// Orders whose SubmittedAfterEventOrdinal is at or above this value are skipped by JPX
    /// matching, so an order cannot fill on the event during which it was placed or enlarged.
    /// </summary>
    internal long EventOrdinal { get; set; }
    internal List<RecordedFill>? RecordedFills { get; private set; } =
        configuration.CaptureTradeHistory ? [] : null;
    internal long FillCount { get; set; }
    internal MarketEvent? CurrentEvent { get; set; }
    internal bool CurrentQuoteExecutable { get; set; }
    internal decimal QuoteBuyCapacity { get; set; }
    internal decimal QuoteSellCapacity { get; set; }
    /// <summary>
    /// ToArray copies the list, so the snapshot does not change when orders are later added or
    /// removed.
    /// </summary>
    internal IReadOnlyList<PendingOrder> SnapshotOrders() => Array.AsReadOnly(Orders.ToArray());
    /// <summary>
    /// Single removal path that keeps the day-order count, the JPX queue estimate, the list and the
    /// id index in step. It sends no notification, so callers must report the removal themselves.
    /// </summary>
    internal void RemoveOrder(LinkedListNode<PendingOrder> node)
    {
        var order = node.Value;
        if (order.TimeInForce is TimeInForce.Day or TimeInForce.Gtd
            or TimeInForce.OpeningAuction) DayOrderCount--;
        if (JpxBooks.TryGetValue(node.Value.Symbol, out var jpx))
        {
            jpx.Queues.Remove(node.Value.Id);
        }
        Orders.Remove(node);
        OrderNodes.Remove(node.Value.Id);
    }
    /// <summary>
    /// Guards every order mutation. Sink callbacks and other callers that have switched
    /// OrdersAllowed off get an exception instead.
    /// </summary>
    internal void RequireOrdersAllowed()
    {
        if (!OrdersAllowed)
            throw new InvalidOperationException(
                "Orders may be mutated only during strategy startup, market or lifecycle callbacks, never during sinks or OnFinish.");
    }
    /// <summary>
    /// Rethrows a captured sink failure first, then a lifecycle failure, then cancellation. Each
    /// replay checkpoint therefore stops the run once any of these has occurred.
    /// </summary>
    internal void ThrowIfAborted()
    {
        _sinkFailure?.Throw();
        _lifecycleFailure?.Throw();
        CancellationToken.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// Calls the sink with order mutation disabled, restores the previous permission even on
    /// failure, and records the first sink exception before rethrowing it.
    /// </summary>
    internal void NotifyEvent(MarketEvent marketEvent)
    {
        if (_sink is not null)
        {
            var previousOrderPermission = OrdersAllowed;
            OrdersAllowed = false;
            try { _sink.OnEvent(marketEvent, EventOrdinal); }
            catch (Exception exception)
            { _sinkFailure ??= ExceptionDispatchInfo.Capture(exception); throw; }
            finally { OrdersAllowed = previousOrderPermission; }
        }
        // Runs even without a sink, so failures and cancellation recorded elsewhere still stop the
        // run at each event.
        ThrowIfAborted();
    }
    /// <summary>
    /// After the sink call, the fill is also queued for strategy lifecycle delivery, which happens
    /// later in DrainLifecycle rather than inside this call.
    /// </summary>
    internal void NotifyFill(ExecutionFill fill)
    {
        if (_sink is not null)
        {
            var previousOrderPermission = OrdersAllowed;
            OrdersAllowed = false;
            try { _sink.OnFill(fill); }
            catch (Exception exception)
            { _sinkFailure ??= ExceptionDispatchInfo.Capture(exception); throw; }
            finally { OrdersAllowed = previousOrderPermission; }
        }
        // Queuing can throw StrategyLifecycleLimitException when the per-operation cap is reached.
        // The exception is captured first, so ThrowIfAborted keeps rethrowing it.
        QueueLifecycleFill(fill);
        ThrowIfAborted();
    }
    /// <summary>
    /// Sends an order update stamped with the current event's time and ordinal to the sink, then
    /// queues the lifecycle version, which carries the optional command kind.
    /// </summary>
    internal void NotifyOrder(PendingOrder order, OrderUpdateKind kind, string? reason = null,
        StrategyOrderCommandKind? commandKind = null)
    {
        if (_sink is not null)
        {
            var previousOrderPermission = OrdersAllowed;
            OrdersAllowed = false;
            try { _sink.OnOrderUpdate(new OrderUpdate(order, kind, CurrentEvent?.Timestamp, EventOrdinal, reason)); }
            catch (Exception exception)
            { _sinkFailure ??= ExceptionDispatchInfo.Capture(exception); throw; }
            finally { OrdersAllowed = previousOrderPermission; }
        }
        QueueLifecycleOrder(order, kind, reason, commandKind);
        ThrowIfAborted();
    }

    /// <summary>
    /// Tracked only when the instrument has a maximum quote age. A split or a closed session
    /// discards the stored quote, so FreshExecutableQuote returns null until a new quote arrives.
    /// Other non-quote events leave the stored quote as it is.
    /// </summary>
    internal void ObserveExecutableQuote(
        MarketEvent observation, InstrumentDefinition? instrument, bool sessionOpen)
    {
        if (instrument?.MarketOrderQuoteMaximumAge is null) return;
        if (observation is StockSplit || !sessionOpen)
        {
            executableQuotes.Remove(instrument.Symbol);
            return;
        }       
        if (observation is Quote quote)
            executableQuotes[instrument.Symbol] = new ExecutableQuote(quote);
    }

    /// <summary>
    /// Returns null when there is no maximum age, no current event or no stored quote, when the
    /// stored quote is newer than the current event or older than the maximum age, or when a
    /// session calendar says the two times are in different open intervals. For example, with a 2 s
    /// limit, a quote at 10:00:00 and an event at 10:00:03 give an age of 3 s and a null result.
    /// </summary>
    internal ExecutableQuote? FreshExecutableQuote(InstrumentDefinition instrument)
    {
        if (instrument.MarketOrderQuoteMaximumAge is not { } maximumAge ||
            CurrentEvent is not { } current ||
            !executableQuotes.TryGetValue(instrument.Symbol, out var memo)) return null;
        var age = current.Timestamp - memo.Quote.Timestamp;
        if (age < TimeSpan.Zero || age > maximumAge) return null;
        var calendar = Configuration.Sessions;
        if (calendar is not null &&
            !calendar.SameOpenInterval(instrument.Symbol, memo.Quote.Timestamp, current.Timestamp))
            return null;
        return memo;
    }

    /// <summary>
    /// Throws for instruments not set to JPX auction feed mode. Otherwise it returns the symbol's
    /// book, creating an empty one on first use.
    /// </summary>
    internal JpxReplayBook JpxBook(string symbol)
    {
        if (Configuration.GetInstrument(symbol).ExecutionFeedMode !=
            ExecutionFeedMode.JpxAuction)
            throw new NotSupportedException("Select explicit JPX auction-message data for this instrument.");
        if (!JpxBooks.TryGetValue(symbol, out var book))
            JpxBooks.Add(symbol, book = new());
        return book;
    }

    /// <summary>
    /// Adds a keyed timer for a symbol. It must run while orders are allowed, at or after the
    /// current event's time, and with fewer than 4096 timers pending.
    /// </summary>
    internal void ScheduleTimer(string symbol, DateTimeOffset timestamp, string key)
    {
        RequireOrdersAllowed();
        ThrowIfAborted();
        Configuration.GetInstrument(symbol);
        // A timestamp equal to the current event is allowed, and WithTimers then yields that timer
        // right after the current event.
        if (CurrentEvent is null || timestamp < CurrentEvent.Timestamp)
        throw new ArgumentException("Schedule a replay timer at or after the current event; no invented startup clock.");
        // For JPX auction instruments, a timer past the session's declared coverage end is
        // silently dropped instead of queued.
        if (Configuration.GetInstrument(symbol).ExecutionFeedMode == ExecutionFeedMode.JpxAuction &&
            JpxBook(symbol).Session?.CoverageThrough is { } coverageEnd &&
            timestamp > coverageEnd)
            return;
        if (timers.Count >= 4096)
            throw new InvalidOperationException("At most 4096 replay timers may be pending.");
        // The serial is committed before enqueueing, and checked arithmetic makes overflow throw
        // instead of wrapping into an earlier priority.
        var serial = timerSerial = checked(timerSerial + 1);
        timers.Enqueue(new ReplayTimer(timestamp, symbol, serial, key), (timestamp.UtcTicks, serial));
    }

    /// <summary>
    /// Lazy iterator that interleaves timers with source events. Timers due at or before an event
    /// are yielded before it. Timers at exactly that event's time that were scheduled while the
    /// event was processed are yielded right after it. For example, a timer pending for 10:00 comes
    /// before a 10:00 event, and a timer that this event schedules for 10:00 comes after it.
    /// Because the iterator is lazy, timers scheduled while a yielded item is processed are seen at
    /// the next TryPeek.
    /// </summary>
    internal IEnumerable<MarketEvent> WithTimers(IEnumerable<MarketEvent> source)
    {
        // Counts timers yielded at one instant across both loops and resets when the instant
        // changes. A callback that keeps rescheduling itself at the same instant is stopped after
        // 4096 deliveries.
        long? sameTime = null;
        var dueCount = 0;
        foreach (var value in source)
        {
            while (timers.TryPeek(out var due, out _) && due.Timestamp <= value.Timestamp)
            {
                ThrowIfAborted();
                if (sameTime != due.Timestamp.UtcTicks) { sameTime = due.Timestamp.UtcTicks; dueCount = 0; }
                if (++dueCount > 4096)
                    throw new InvalidOperationException("Replay timer callback cycle exceeded 4096 events at one instant.");
                // Dequeued only after the abort and cycle checks pass, then yielded.
                timers.Dequeue();
                yield return due;
            }
            yield return value;
            // Only equal timestamps are taken here. Later timers wait until a source event at or
            // after their time reaches the first loop.
            while (timers.TryPeek(out var due, out _) && due.Timestamp == value.Timestamp)
            {
                ThrowIfAborted();
                if (sameTime != due.Timestamp.UtcTicks) { sameTime = due.Timestamp.UtcTicks; dueCount = 0; }
                if (++dueCount > 4096)
                    throw new InvalidOperationException("Replay timer callback cycle exceeded 4096 events at one instant.");
                timers.Dequeue();
                yield return due;
            }
        }
    }

    /// <summary>
    /// Validates JPX auction input order and applies session and market-status messages to the
    /// symbol's book before matching.
    /// </summary>
    internal void PrepareJpxEvent(MarketEvent value)
    {
        // Instruments in JPX auction mode accept only explicit JPX messages. Ordinary quotes,
        // trades and bars for them stop the replay.
        if (value is (Trade or Quote or BarOpen or BarClose) &&
            Configuration.GetInstrument(value.Symbol).ExecutionFeedMode == ExecutionFeedMode.JpxAuction)
            throw new InvalidDataException("Ordinary ticks and candles cannot substitute for explicit atomic JPX auction messages.");
        // A session reference must be for a strictly later date, and the symbol must have no
        // pending orders and no open ledger position. Only then is the book reset.
        if (value is JpxAuctionSession start)
        {
            var book = JpxBook(start.Symbol);
            if (book.Session is { } previous && start.Data.SessionDate <= previous.SessionDate)
                throw new InvalidDataException("Duplicate or backwards JPX session reference.");
            if (Orders.Any(o => o.Symbol == start.Symbol) ||
                Ledger.Snapshot().Positions.Any(x => x.Symbol == start.Symbol && x.Quantity != 0))
                throw new InvalidDataException(
                    "JPX session changed with unresolved orders or exposure. No automatic rollover or liquidation.");
            // Every part of the book is reset, including consumed depth and queue estimates, so
            // nothing from the previous session affects matching.
            book.Session = start.Data;
            book.OpeningSeen = false;
            book.Status = string.Empty;
            book.Flag = string.Empty;
            book.Ssr = null;
            book.Bids = [];
            book.Asks = [];
            book.BookTime = null;
            book.Consumed.Clear();
            book.Queues.Clear();
        }
        else if (value is JpxMarket market)
        {
            // A market message needs a session whose date equals the message's JST date, and it
            // must not be later than the session's coverage end.
            var book = JpxBook(market.Symbol);
            if (book.Session is null || market.Timestamp.ToOffset(TimeSpan.FromHours(9)).
                DateTime is var date && DateOnly.FromDateTime(date) != book.Session.SessionDate)
                throw new InvalidDataException(
                    "JPX market message has no matching preceding session reference.");
            if (book.Session.CoverageThrough is { } end && market.Timestamp > end)
                throw new InvalidDataException("JPX source exceeds its declared stock-day coverage end.");
            // Only fields present in the message overwrite book state. Absent fields keep their
            // previous values, and the flag is stored trimmed.
            if (market.Data.Status is { } status) book.Status = status;
            if (market.Data.StatusFlag is { } flag) book.Flag = flag.Trim();
            if (market.Data.ShortSaleRegulation is { } regulation) book.Ssr = regulation;
        }
    }

    /// <summary>
    /// Skips non-JPX instruments and opening-auction orders. For a limit order it records a
    /// queue-ahead estimate, then tries to fill the order at once against displayed opposite depth.
    /// </summary>
    internal void JpxSubmitted(InstrumentDefinition instrument, PendingOrder order)
    {
        if (instrument.ExecutionFeedMode != ExecutionFeedMode.JpxAuction ||
            order.TimeInForce == TimeInForce.OpeningAuction) return;
        var book = JpxBook(order.Symbol);
        var when = CurrentEvent!.Timestamp;
        if (order.Type == OrderType.Limit)
        {
            decimal? queue = null;
            if (book.Stable(when))
            {
                var side = order.Side == OrderSide.Sell ? book.Asks : book.Bids;
                var price = order.LimitPrice!.Value;
                // The price counts as inside when it lies within the span of displayed prices on
                // the order's own side, or is more aggressive than the whole side. For example,
                // with asks from 101 to 105, a sell at 103 or at 100 is inside, and a sell at 106
                // is not, so its queue estimate stays null.
                var inside = price >= side.Min(x => x.Price) && price <= side.Max(x => x.Price)
                    ? true
                    : order.Side == OrderSide.Sell
                        ? price < side.Min(x => x.Price)
                        : price > side.Max(x => x.Price);
                // The estimate is the displayed quantity at exactly this price times the
                // multiplier, rounded up. For example, 1,500 shown at 103 with a multiplier of 1.2
                // gives 1,800. With no level at that exact price the sum is 0, so nothing is
                // queued ahead.
                if (inside)
                    queue = Math.Ceiling(side.Where(x => x.Price == price).Sum(x => x.Quantity) *
                        book.Options.QueueMultiplier);
            }
            // A null entry means no estimate. The queue-estimate model then never fills this order
            // at its limit, although prints through the limit still do.
            book.Queues[order.Id] = queue;
        }
        // A marketable limit order or market order can fill immediately from displayed depth.
        SweepJpx(order.Id);
    }

    /// <summary>
    /// Handles a JPX market message in three steps: opening-auction allocation or continuous-trade
    /// matching against the print, then replacement of the displayed book and the ledger mark, then
    /// a depth sweep of pending market orders.
    /// </summary>
    internal void MatchJpx(MarketEvent value)
    {
        if (value is not JpxMarket market) return;
        var book = JpxBook(market.Symbol);
        var trade = market.Data.Trade;
        if (trade?.OpeningAuction == true)
        {
            // Only the first opening-auction print of a session allocates opening orders. A new
            // session reference resets the flag.
            if (!book.OpeningSeen)
            {
                book.OpeningSeen = true;
                var openings = Orders
                    .Where(o => o.Symbol == market.Symbol && o.TimeInForce == TimeInForce.OpeningAuction)
                    .Select(o => o.Id).ToArray();
                // The printed opening quantity is shared across opening orders in list order, and
                // an order fills only in full.
                var remaining = trade.Quantity ?? 0;
                var time = market.Timestamp.ToOffset(TimeSpan.FromHours(9)).TimeOfDay;
                foreach (var id in openings)
                {
                    if (!OrderNodes.TryGetValue(id, out var node)) continue;
                    var order = node.Value;
                    // Strict-limit test: a buy needs a print below its limit and a sell a print
                    // above it, with equality allowed only by option. A null limit makes every
                    // comparison false.
                    var priceAllowed = order.Side == OrderSide.Buy
                        ? trade.Price < order.LimitPrice || (book.Options.AllowAuctionEquality && trade.Price == order.LimitPrice)
                        : trade.Price > order.LimitPrice || (book.Options.AllowAuctionEquality && trade.Price == order.LimitPrice);
                    // Fills only on an eligible session, from 09:00 JST up to but not including
                    // 09:05 (545 minutes), with a normal flag, with sells also requiring Ssr equal
                    // to the string "0", and only when enough print quantity remains and the order
                    // was submitted on an earlier event.
                    if (book.Session!.Eligible && time >= TimeSpan.FromHours(9) &&
                        time < TimeSpan.FromMinutes(545) && JpxReplayBook.NormalFlag(book.Flag) &&
                        (order.Side == OrderSide.Buy || book.Ssr == "0") && priceAllowed &&
                        remaining >= order.RemainingQuantity &&
                        order.SubmittedAfterEventOrdinal < EventOrdinal)
                    {
                        // The extra commission is price × quantity × basis points / 10000. For
                        // example, a price of 1,000, 100 shares and 5 bps give 100,000 × 5 / 10000
                        // = 50.
                        var quantity = order.RemainingQuantity;
                        remaining -= quantity;
                        FillJpx(node, quantity, trade.Price, "Opening auction (counterfactual strict-limit allocation)",
                            trade.Price * quantity * book.Options.EntryCostBasisPoints / 10000);
                    }
                    // Every opening order still pending afterwards is cancelled. A fully filled
                    // order was already removed by FillJpx, so this lookup fails for it.
                    if (OrderNodes.TryGetValue(id, out node))
                    {
                        RemoveOrder(node);
                        NotifyOrder(node.Value, OrderUpdateKind.Cancelled,
                            "Opening auction ended; unfilled entry never enters continuous trading. SSR, status, cutoff and volume guards apply.");
                    }
                }
            }
        }
        else if (trade?.Quantity is > 0 && book.Status == "20" && JpxReplayBook.NormalFlag(book.Flag))
        {
            // Continuous matching needs status "20" and a normal flag. The print's quantity is
            // shared by limit orders in list order and reduced by each fill.
            decimal remainingPrint = trade.Quantity.Value;
            foreach (var id in Orders.Where(o => o.Symbol == market.Symbol &&
                o.Type == OrderType.Limit && o.TimeInForce != TimeInForce.OpeningAuction).Select(o => o.Id).ToArray())
            {
                // Orders removed earlier in this loop, or submitted on this or a later event, are
                // skipped.
                if (!OrderNodes.TryGetValue(id, out var node) ||
                    node.Value.SubmittedAfterEventOrdinal >= EventOrdinal) continue;
                var order = node.Value;
                var limit = order.LimitPrice!.Value;
                var through = order.Side == OrderSide.Sell ? trade.Price > limit : trade.Price < limit;
                // A print through the limit zeroes the queue and offers the whole remaining print.
                // A print at the limit offers the whole remaining print under the touch model.
                // Under the queue-estimate model it offers only what exceeds the estimated queue,
                // and only with a known estimate, a stable book and a price at least as good as
                // the best level.
                decimal fill = 0;
                if (through)
                {
                    book.Queues[id] = 0;
                    fill = remainingPrint;
                }
                else if (trade.Price == limit && book.Options.FillModel == JpxLimitFillModel.Touch)
                    fill = remainingPrint;
                else if (trade.Price == limit && book.Options.FillModel == JpxLimitFillModel.QueueEstimate &&
                    book.Queues.TryGetValue(id, out var queue) && queue is { } remainingAhead &&
                    book.Stable(market.Timestamp) && (order.Side == OrderSide.Sell
                        ? trade.Price >= book.Asks[0].Price : trade.Price <= book.Bids[0].Price))
                {
                    // For example, 300 ahead and a print of 500 leave a queue of 0 and a fill of
                    // 200, while a print of 200 leaves a queue of 100 and no fill.
                    book.Queues[id] = Math.Max(0, remainingAhead - remainingPrint);
                    fill = Math.Max(0, remainingPrint - remainingAhead);
                }
                // The fill never exceeds the order's remaining quantity.
                fill = Math.Min(fill, order.RemainingQuantity);
                if (fill > 0)
                {
                    // Limit orders fill at their limit price, even when the print traded through
                    // it.
                    FillJpx(node, fill, limit,
                        through ? "TP through" : "TP queue/touch estimate");
                    remainingPrint -= fill;
                }
            }
        }
        // The book is replaced only after matching, so matching used the book as it stood before
        // this message. Asks are taken whenever bids are present.
        if (market.Data.Bids is { } bids)
        {
            book.Bids = bids;
            book.Asks = market.Data.Asks!;
            book.BookTime = market.Timestamp;
        }
        // The mark is the trade price when there is one, otherwise the mid of the best bid and ask
        // on a stable book.
        if (trade is not null) Ledger.Mark(market.Symbol, trade.Price);
        else if (book.Stable(market.Timestamp))
            Ledger.Mark(market.Symbol, (book.Bids[0].Price + book.Asks[0].Price) / 2);
        // Market orders are swept against the freshly updated book.
        foreach (var id in Orders.Where(o => o.Symbol == market.Symbol &&
            o.Type == OrderType.Market).Select(o => o.Id).ToArray()) SweepJpx(id);
    }

    /// <summary>
    /// Walks displayed opposite-side depth from the first level. It uses only levels whose flag is
    /// "1" and stops at the first level beyond a limit price. Quantity taken per side and price is
    /// tracked in Consumed, which only a new session reference clears, so the same displayed
    /// quantity is not filled twice.
    /// </summary>
    private void SweepJpx(long id)
    {
        if (!OrderNodes.TryGetValue(id, out var node)) return;
        var book = JpxBook(node.Value.Symbol);
        if (!book.Stable(CurrentEvent!.Timestamp)) return;
        var depth = node.Value.Side == OrderSide.Sell ? book.Bids : book.Asks;
        foreach (var level in depth)
        {
            // The node is looked up again at each level because FillJpx removes it once it is
            // fully filled.
            if (!OrderNodes.TryGetValue(id, out node)) return;
            var order = node.Value;
            if (level.Flag != "1") continue;
            if (order.LimitPrice is { } limit && (order.Side == OrderSide.Sell
                ? level.Price < limit : level.Price > limit)) return;
            var key = (order.Side, level.Price);
            var consumed = book.Consumed.GetValueOrDefault(key);
            // For example, a level of 500 with 300 already consumed and an order needing 400 fills
            // min(400, 200) = 200.
            var quantity = Math.Min(order.RemainingQuantity, Math.Max(0, level.Quantity - consumed));
            if (quantity <= 0) continue;
            book.Consumed[key] = consumed + quantity;
            FillJpx(node, quantity, level.Price, order.Type == OrderType.Market
                ? "Timeout depth" : "Marketable TP depth");
        }
    }

    /// <summary>
    /// Applies one fill in a fixed order: margin check, trading-position plan, ledger update and
    /// history, order update, position commit, notifications, and finally bracket synchronization.
    /// Plan failures therefore throw before the ledger changes, and bracket notifications follow
    /// the fill's own.
    /// </summary>
    private void FillJpx(LinkedListNode<PendingOrder> node, decimal quantity, decimal price,
        string reason, decimal extraCommission = 0)
    {
        ThrowIfAborted();
        var order = node.Value;
        var instrument = Configuration.GetInstrument(order.Symbol);
        var commission = Configuration.CommissionPerFill + extraCommission;
        // If the margin policy refuses, the whole order is removed and rejected, and no part of
        // this fill is applied.
        if (!Ledger.MarginPermitsFill(instrument, order.Side, quantity, price, commission))
        {
            RemoveOrder(node);
            NotifyOrder(order, OrderUpdateKind.Rejected, "Explicit margin policy rejected JPX replay fill.");
            return;
        }
        // The plan is built from the pre-fill position and may throw before any state is touched.
        var plan = TradingEnabled
            ? PrepareTradingFill(order, quantity, price)
            : null;
        var execution = new ExecutionFill(order.Id, CurrentEvent!.Timestamp, CurrentEvent.Sequence,
            EventOrdinal, order.Symbol, order.Side, quantity, price, commission);
        // Lifecycle and history positions are captured before ApplyFill changes the ledger.
        var lifecycleBefore = LifecycleEnabled ? Ledger.LifecyclePosition(order.Symbol) : default;
        var positionQuantityBefore = RecordedFills is null ? 0 : Ledger.LifecyclePosition(order.Symbol).Quantity;
        // Observed before the fill so the excursion includes the last pre-fill mark.
        ObservePositionExcursion(order.Symbol);
        var realized = Ledger.ApplyFill(instrument, order.Side, quantity, price, commission);
        if (RecordedFills is not null)
            RecordTradeFill(new RecordedFill(execution.OrderId, execution.Timestamp, execution.EventSequence,
                execution.EventOrdinal, execution.Symbol, execution.Side, execution.Quantity, execution.Price,
                realized, execution.Commission, instrument.Currency, order.Label, reason), positionQuantityBefore);
        // Orders are immutable records, so the filled quantity is written back by replacing the
        // node's value.
        order = order with { FilledQuantity = order.FilledQuantity + quantity };
        node.Value = order;
        // A fully filled order leaves the list before notifications go out.
        if (order.RemainingQuantity == 0) RemoveOrder(node);
        FillCount = checked(FillCount + 1);
        // The net position is committed before notifications, while bracket orders are created or
        // cancelled only after them.
        CommitTradingPosition(plan);
        NotifyFill(execution);
        NotifyOrder(order, order.RemainingQuantity == 0 ? OrderUpdateKind.Filled : OrderUpdateKind.PartiallyFilled, reason);
        NotifyPositionChange(order.Symbol, lifecycleBefore,
            StrategyPositionCause.Fill, order.Id);
        ApplyTradingFill(plan);
    }

    internal bool LifecycleEnabled => _lifecycle is not null;

    /// <summary>
    /// Lifecycle delivery is enabled only for strategies that implement the interface and report it
    /// as enabled.
    /// </summary>
    internal void InitializeLifecycle(IReplayStrategy strategy)
    {
        if (strategy is IStrategyLifecycle lifecycle && lifecycle.LifecycleEnabled)
        {
            _lifecycle = lifecycle;
            _lifecycleQueue = [];
        }
    }

    /// <summary>
    /// An operation may start only when the previous one is fully drained and no delivery is
    /// running. The delivered count then starts again from zero.
    /// </summary>
    internal void BeginLifecycleOperation()
    {
        if (_lifecycle is null) return;
        if (_drainingLifecycle || _lifecycleQueue!.Count != 0)
            throw new InvalidOperationException("The previous strategy lifecycle operation has not completed.");
        _lifecycleDelivered = 0;
    }

    /// <summary>
    /// Delivered plus queued notifications may not reach the per-operation maximum. The limit
    /// exception is captured before it is thrown, so ThrowIfAborted keeps reporting it.
    /// </summary>
    private void QueueLifecycle(object notification)
    {
        if (_lifecycleDelivered + _lifecycleQueue!.Count >= StrategyLifecycleLimits.MaximumNotificationsPerOperation)
        {
            var exception = new StrategyLifecycleLimitException();
            _lifecycleFailure ??= ExceptionDispatchInfo.Capture(exception);
            throw exception;
        }
        _lifecycleQueue!.Enqueue(notification);
    }

    /// <summary>
    /// Delivers queued notifications in FIFO order with order mutation enabled. Notifications
    /// queued by a callback are appended and delivered in the same loop. The outer permission is
    /// restored after each callback and at the end, and a callback failure is captured before it is
    /// rethrown.
    /// </summary>
    internal void DrainLifecycle(ReplayContext context)
    {
        if (_lifecycle is null) return;
        if (_drainingLifecycle)
            throw new InvalidOperationException("Strategy lifecycle delivery cannot be recursive.");
        _drainingLifecycle = true;
        var outerOrderPermission = OrdersAllowed;
        try
        {
            while (_lifecycleQueue!.TryDequeue(out var notification))
            {
                ThrowIfAborted();
                // Counted before delivery, so the queue cap covers notifications already handed
                // out in this operation.
                _lifecycleDelivered++;
                OrdersAllowed = true;
                try
                {
                    switch (notification)
                    {
                        case StrategyOrderUpdate update:
                            _lifecycle.OnOrderUpdate(context, update);
                            break;
                        case StrategyFill fill:
                            _lifecycle.OnFill(context, fill);
                            break;
                        case StrategyPositionUpdate position:
                            _lifecycle.OnPositionChanged(context, position);
                            break;
                        default:
                            throw new InvalidOperationException("Unknown queued strategy lifecycle payload.");
                    }
                }
                catch (Exception exception)
                {
                    _lifecycleFailure ??= ExceptionDispatchInfo.Capture(exception);
                    throw;
                }
                finally { OrdersAllowed = outerOrderPermission; }
                // Checked after each callback, so a failure or cancellation raised during the
                // callback's own actions stops the drain.
                ThrowIfAborted();
            }
        }
        finally
        {
            OrdersAllowed = outerOrderPermission;
            _drainingLifecycle = false;
        }
    }
    /// <summary>
    /// Both time fields of the stamp use the current event's timestamp.
    /// </summary>
    private StrategyEventStamp LifecycleStamp(long? orderId = null) => new(StrategyEventSource.Replay,
        CurrentEvent?.Timestamp, CurrentEvent?.Timestamp, EventOrdinal, orderId);
    /// <summary>
    /// Maps the internal update kind to the strategy kind. An accepted order produces two queued
    /// updates, Submitted then Accepted.
    /// </summary>
    internal void QueueLifecycleOrder(PendingOrder order, OrderUpdateKind kind,
        string? reason, StrategyOrderCommandKind? commandKind)
    {
        if (_lifecycle is null) return;
        var stamp = LifecycleStamp(order.Id);
        var publicKind = kind switch
        {
            OrderUpdateKind.Accepted => StrategyOrderUpdateKind.Accepted,
            OrderUpdateKind.Replaced => StrategyOrderUpdateKind.Replaced,
            OrderUpdateKind.Triggered => StrategyOrderUpdateKind.Triggered,
            OrderUpdateKind.PartiallyFilled => StrategyOrderUpdateKind.PartiallyFilled,
            OrderUpdateKind.Filled => StrategyOrderUpdateKind.Filled,
            OrderUpdateKind.Cancelled => StrategyOrderUpdateKind.Cancelled,
            OrderUpdateKind.Expired => StrategyOrderUpdateKind.Expired,
            OrderUpdateKind.Rejected => StrategyOrderUpdateKind.Rejected,
            _ => throw new InvalidOperationException("Unknown replay order update.")
        };
        var update = new StrategyOrderUpdate(stamp, publicKind, order.Symbol, order.Side, order.Type,
            order.Quantity, order.FilledQuantity, order.LimitPrice, order.StopPrice, order.TimeInForce,
            order.ExpiresAt, order.IsTriggered, reason) { CommandKind = commandKind };
        if (kind == OrderUpdateKind.Accepted)
            QueueLifecycle(update with { Kind = StrategyOrderUpdateKind.Submitted });
        QueueLifecycle(update);
    }
    internal void QueueLifecycleFill(ExecutionFill fill)
    {
        if (_lifecycle is null) return;
        var currency = Configuration.GetInstrument(fill.Symbol).Currency;
        // The instrument currency is used for both currency fields of the fill.
        QueueLifecycle(new StrategyFill(LifecycleStamp(fill.OrderId), fill.Symbol, fill.Side,
            fill.Quantity, fill.Price, fill.Commission, currency, currency));
    }
    /// <summary>
    /// Compares the ledger position before and after a change and queues nothing when quantity and
    /// average cost are both unchanged. For example, 0→100 is Opened, 100→0 is Closed, 100→−50 is
    /// Reversed and 100→150 is Changed.
    /// </summary>
    internal void NotifyPositionChange(string symbol, (decimal Quantity, decimal AverageCost) before,
        StrategyPositionCause cause, long? orderId = null)
    {
        if (_lifecycle is null) return;
        var after = Ledger.LifecyclePosition(symbol);
        if (before == after) return;
        var kind = before.Quantity == 0 && after.Quantity != 0
            ? StrategyPositionUpdateKind.Opened
            : before.Quantity != 0 && after.Quantity == 0
                ? StrategyPositionUpdateKind.Closed
                : before.Quantity != 0 && after.Quantity != 0 &&
                    Math.Sign(before.Quantity) != Math.Sign(after.Quantity)
                    ? StrategyPositionUpdateKind.Reversed
                    : StrategyPositionUpdateKind.Changed;
        QueueLifecycle(new StrategyPositionUpdate(LifecycleStamp(orderId), kind, symbol,
            before.Quantity, after.Quantity, before.AverageCost, after.AverageCost, cause)
        { Currency = Configuration.GetInstrument(symbol).Currency });
    }


    internal bool TradingEnabled => tradingPositions is not null;
    /// <summary>
    /// Runs once, the first time trading positions are needed. It adopts every nonzero ledger
    /// position with an unknown label and no protection, numbering ids after lastPositionId.
    /// </summary>
    internal void EnsureTradingPositions()
    {
        if (tradingPositions is not null) return;
        Dictionary<string, NetPosition> adopted = new(StringComparer.Ordinal);
        var id = lastPositionId;
        foreach (var position in Ledger.Snapshot().Positions.Where(p => p.Quantity != 0))
            adopted.Add(position.Symbol, new NetPosition(
                id = checked(id + 1), position.Symbol, position.Quantity, position.AverageCost,
                null, null, PositionLabelState.Unknown, null, null, null, null, null, null, []));
        tradingPositions = adopted;
        lastPositionId = id;
    }
    /// <summary>
    /// Returns adopted or tracked net positions in ordinal symbol order, each with the instrument's
    /// currency.
    /// </summary>
    internal IReadOnlyList<TradingPositionSnapshot> SnapshotTradingPositions()
    {
        EnsureTradingPositions();
        return Array.AsReadOnly(tradingPositions!.Values.OrderBy(p => p.Symbol, StringComparer.Ordinal)
            .Select(p =>
            {
                return new TradingPositionSnapshot(p.Id, p.Symbol, p.Quantity, p.EntryPrice,
                    Configuration.GetInstrument(p.Symbol).Currency, p.Label, p.Comment, p.LabelState,
                    p.StopLossPips, p.TakeProfitPips, p.StopLossPrice, p.TakeProfitPrice);
            }).ToArray());
    }
    /// <summary>
    /// Checks the pip values, requires an explicit PipSize when any protection is requested, and
    /// rejects distances whose product with the pip size is zero or negative.
    /// </summary>
    internal void ValidatePipProtection(InstrumentDefinition instrument,
        decimal? stop, decimal? target)
    {
        StrategyOrderOptions.ValidatePips(stop, nameof(stop));
        StrategyOrderOptions.ValidatePips(target, nameof(target));
        if ((stop.HasValue || target.HasValue) && instrument.PipSize is null)
            throw new ArgumentException(
                $"Pip protection requires an explicit PipSize for instrument '{instrument.Symbol}'. PriceTickSize is not a pip size.");
        foreach (var distance in new[] { stop, target })
        {
            // A tiny pip count times a small pip size can round to zero at decimal precision,
            // which is rejected here.
            if (distance.HasValue && distance.Value * instrument.PipSize!.Value <= 0)
                throw new ArgumentException("The requested pip distance is below decimal price precision.");
        }
    }
    private static bool Protected(NetPosition position) =>
        position.StopLossPips.HasValue || position.TakeProfitPips.HasValue;
    private static bool SameLabel(NetPosition position, StrategyOrderOptions? options) =>
        position.LabelState == PositionLabelState.Homogeneous &&
        options is not null && string.Equals(position.Label, options.Label, StringComparison.Ordinal);
    /// <summary>
    /// Orders without strategy metadata have no options, and SameLabel treats null options as a
    /// different label.
    /// </summary>
    private static StrategyOrderOptions? Options(PendingOrder order) => !order.HasStrategyMetadata ? null :
        new StrategyOrderOptions(order.Label, order.Comment, order.StopLossPips, order.TakeProfitPips);

    /// <summary>
    /// Computes the net position that would result from a fill without changing anything. A
    /// protective order must reduce its own open position by no more than its size. Throwing here
    /// leaves orders, ledger and positions untouched.
    /// </summary>
    internal TradingFillPlan? PrepareTradingFill(PendingOrder order, decimal quantity, decimal price)
    {
        if (tradingPositions is null) return null;
        tradingPositions.TryGetValue(order.Symbol, out var before);
        var existing = before?.Quantity ?? 0;
        // Signed change: buys add quantity and sells subtract it.
        var delta = order.Side == OrderSide.Buy ? quantity : -quantity;
        var after = existing + delta;
        if (order.ProtectionPositionId.HasValue)
        {
            if (before is null || before.Id != order.ProtectionPositionId.Value || existing == 0 ||
                Math.Sign(existing) == Math.Sign(delta) || quantity > Math.Abs(existing))
                throw new ArgumentException("Protective order no longer belongs to an open reducible position.");
        }
        else ValidateTradingIntent(order.Symbol, order.Side, order.RemainingQuantity, Options(order), order.Id);

        NetPosition? next = null;
        if (after != 0)
        {
            // Opened means flat before or a sign flip, such as 100 long selling 150 to reach 50
            // short, which starts a new id at the fill price. Grown means the same sign as before
            // and a delta in that direction. A partial reduction such as 100 long selling 40 only
            // changes the quantity and keeps the entry price.
            var opened = existing == 0 || Math.Sign(existing) != Math.Sign(after);
            var grown = !opened && Math.Sign(existing) == Math.Sign(delta);
            if (opened)
            {
                var id = checked(lastPositionId + 1);
                // The order id is kept as an entry when it still has an unfilled remainder, so a
                // later protective fill can cancel that remainder.
                next = new NetPosition(id, order.Symbol, after, price,
                    order.Label, order.Comment, order.HasStrategyMetadata ? PositionLabelState.Homogeneous :
                        PositionLabelState.Unknown, order.StopLossPips, order.TakeProfitPips, null, null, null, null,
                    order.RemainingQuantity > quantity ? [order.Id] : []);
            }
            else
            {
                next = before! with { Quantity = after };
                if (grown)
                {
                    // Weighted average entry. For example, 100 at 10 plus 50 at 12 gives (1000 +
                    // 600) / 150 ≈ 10.667.
                    var average = (Math.Abs(existing) * before.EntryPrice +
                        quantity * price) / Math.Abs(after);
                    var labelState = before.LabelState;
                    // A homogeneous label stays only when the growing order carries metadata with
                    // the same label. A different label makes it Mixed and missing metadata makes
                    // it Unknown. Mixed and Unknown states are kept.
                    if (labelState == PositionLabelState.Homogeneous &&
                        (!order.HasStrategyMetadata || before.Label != order.Label)) labelState =
                        order.HasStrategyMetadata ? PositionLabelState.Mixed : PositionLabelState.Unknown;
                    next = next with
                    {
                        EntryPrice = average, LabelState = labelState,
                        Label = labelState == PositionLabelState.Homogeneous ? before.Label : null,
                        Comment = labelState == PositionLabelState.Homogeneous ? before.Comment : null,
                        EntryOrderIds = before.EntryOrderIds
                            .Where(id => id != order.Id && OrderNodes.ContainsKey(id))
                            .Concat(order.RemainingQuantity > quantity ?
                                [order.Id] : Enumerable.Empty<long>()).ToArray()
                    };
                    // Protection from the growing order is adopted only when the position had
                    // none.
                    if (!Protected(before) && (order.StopLossPips.HasValue || order.TakeProfitPips.HasValue))
                        next = next with
                        {
                            StopLossPips = order.StopLossPips,
                            TakeProfitPips = order.TakeProfitPips
                        };
                }
            }
            // Protected positions must have a single known label. Prices are recomputed only on
            // open or growth, so a partial reduction keeps the existing stop and target prices.
            if (Protected(next))
            {
                if (next.LabelState != PositionLabelState.Homogeneous)
                    throw new ArgumentException("Mixed or unknown net position cannot own a protective bracket.");
                if (opened || grown) next = CalculateProtectionPrices(next);
            }
            // Make every future allocation fail before a broker action is submitted.
            _ = checked(LastOrderId + 2);
            _ = checked(LastPrioritySequence + 2);
            // Overflow, not price magnitude, identifies prospective protection.
            if (next.StopOrderId is { } futureStopId &&
                OrderNodes.TryGetValue(futureStopId, out var stopNode))
                _ = checked(stopNode.Value.FilledQuantity + Math.Abs(after));
            // SynchronizeBracket resizes a kept protective order to its filled quantity plus the
            // new absolute position, and this checks that the sum can be formed.
            if (next.TargetOrderId is { } futureTargetId &&
                OrderNodes.TryGetValue(futureTargetId, out var targetNode))
                _ = checked(targetNode.Value.FilledQuantity + Math.Abs(after));
        }
        // The plan is returned even when the fill flattens the position, with a null next value.
        return TradingFillPlan.Create(before, next, order.ProtectionPositionId.HasValue);
    }
    /// <summary>
    /// Places stop and target at the given pip distances from the entry, on the loss and profit
    /// sides of the position, then rounds to the instrument's grid. For example, a long entry of
    /// 1,000 with pip size 0.01 and a 50-pip stop gives a distance of 0.5 and a stop of 999.5
    /// before rounding.
    /// </summary>
    private NetPosition CalculateProtectionPrices(NetPosition position)
    {
        var instrument = Configuration.GetInstrument(position.Symbol);
        ValidatePipProtection(instrument, position.StopLossPips, position.TakeProfitPips);
        var direction = position.Quantity > 0 ? 1m : -1m;
        decimal? Price(decimal? pips, bool target)
        {
            if (pips is null) return null;
            var distance = pips.Value * instrument.PipSize!.Value;
            if (distance <= 0)
                throw new ArgumentException("The requested pip distance is below decimal price precision.");
            var price = position.EntryPrice + (target ? direction : -direction) * distance;
            if (price == position.EntryPrice)
                throw new ArgumentException("The requested protection distance cannot be represented at this entry price.");
            // The side passed for JPX rounding is Sell exactly when the price lies above the
            // entry, which is a long target or a short stop.
            if (instrument.JpxTickPeriods.Count > 0)
                return JpxTickSchedules.Round(price,
                    target == direction > 0 ? OrderSide.Sell : OrderSide.Buy, 0,
                    JpxTickSchedules.Small(instrument.JpxTickPeriods, CurrentEvent?.Timestamp));
            if (instrument.PriceTickSize is { } tick)
            {
                // C# % keeps the sign of the dividend, so a negative remainder is shifted into the
                // range from 0 to the tick.
                var remainder = price % tick;
                if (remainder < 0) remainder += tick;
                var favorable = target ? direction > 0 : direction < 0;
                // Rounds away from the entry. For example, with a tick of 0.5, a long stop of
                // 999.3 becomes 999.0 and a long target of 1000.7 becomes 1001.0.
                if (remainder != 0) price = favorable ? price + (tick - remainder) : price - remainder;
            }
            return price;
        }
        return position with
        {
            StopLossPrice = Price(position.StopLossPips, target: false),
            TakeProfitPrice = Price(position.TakeProfitPips, target: true)
        };
    }
    /// <summary>
    /// Non-protective orders can use all their remaining quantity. A protective order can use at
    /// most the current position size, and only while it still belongs to that position and trades
    /// against it. Otherwise it gets 0.
    /// </summary>
    internal decimal ReducibleQuantity(PendingOrder order)
    {
        if (order.ProtectionPositionId is null) return order.RemainingQuantity;
        if (tradingPositions?.TryGetValue(order.Symbol, out var position) == true &&
            position.Id == order.ProtectionPositionId.Value &&
            (order.Side == OrderSide.Buy) != (position.Quantity > 0))
            return Math.Min(order.RemainingQuantity, Math.Abs(position.Quantity));
        return 0;
    }
    /// <summary>
    /// Writes the planned net position into the map without touching orders. The old entry is
    /// removed when the position is closed or replaced by a new id on reversal.
    /// </summary>
    internal void CommitTradingPosition(TradingFillPlan? plan)
    {
        if (plan is null) return;
        var before = (NetPosition?)plan.Previous;
        var next = (NetPosition?)plan.Next;
        if (before is not null && (next is null || before.Id != next.Id))
            tradingPositions!.Remove(before.Symbol);
        if (next is not null)
        {
            lastPositionId = Math.Max(lastPositionId, next.Id);
            tradingPositions![next.Symbol] = next;
        }
    }
    /// <summary>
    /// Applies the order side effects of a committed plan. A protective fill cancels the unfilled
    /// entry remainders. A close or reversal cancels the old stop and target. The new position's
    /// bracket is then synchronized and stored.
    /// </summary>
    internal void ApplyTradingFill(TradingFillPlan? plan)
    {
        if (plan is null) return;
        var before = (NetPosition?)plan.Previous;
        var next = (NetPosition?)plan.Next;
        if (plan.ProtectiveFill && before is not null)
            foreach (var id in before.EntryOrderIds)
                CancelManagedOrder(id, "Unfilled entry remainder cancelled after its position protection executed.");
        if (before is not null && (next is null || before.Id != next.Id))
        {
            CancelManagedOrder(before.StopOrderId, "Position closed or reversed; protective sibling cancelled.");
            CancelManagedOrder(before.TargetOrderId, "Position closed or reversed; protective sibling cancelled.");
            if (next is null) tradingPositions!.Remove(before.Symbol);
        }
        if (next is null) return;
        lastPositionId = Math.Max(lastPositionId, next.Id);
        tradingPositions![next.Symbol] = SynchronizeBracket(next);
    }
    /// <summary>
    /// Brings each protective leg in line with the position, stop first and then target. A leg
    /// without a price is cancelled. A live order at the same price and side is resized to its
    /// filled quantity plus the absolute position. Any other live order is cancelled and a new GTC
    /// order is created.
    /// </summary>
    private NetPosition SynchronizeBracket(NetPosition position)
    {
        long? Sync(long? id, decimal? price, ProtectionOrderKind kind)
        {
            if (price is null)
            {
                CancelManagedOrder(id, "Protection removed from net position.");
                return null;
            }
            var side = position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy;
            var type = kind == ProtectionOrderKind.StopLoss ? OrderType.Stop : OrderType.Limit;
            if (id is not null && OrderNodes.TryGetValue(id.Value, out var node))
            {
                var current = node.Value;
                var currentPrice = kind == ProtectionOrderKind.StopLoss
                    ? current.StopPrice : current.LimitPrice;
                // For example, an unfilled stop for 100 on a position grown to 150 is resized to
                // 150. Its submit ordinal moves to the current event so the added part cannot fill
                // on this event, while a shrink keeps the old ordinal.
                if (currentPrice == price && current.Side == side)
                {
                    var requested = current.FilledQuantity + Math.Abs(position.Quantity);
                    if (requested != current.Quantity)
                    {
                        node.Value = current with
                        {
                            Quantity = requested,
                            SubmittedAfterEventOrdinal = requested > current.Quantity
                                ? EventOrdinal : current.SubmittedAfterEventOrdinal
                        };
                        NotifyOrder(node.Value, OrderUpdateKind.Replaced,
                            "Reduce-only protection resized to current net exposure.");
                    }
                    return id;
                }
                CancelManagedOrder(id, "Net protection price replaced; new order starts on a later observation.");
            }
            // Candidate ids are computed with checked arithmetic but stay unpublished until the
            // order is both listed and indexed.
            var orderId = checked(LastOrderId + 1);
            var priority = checked(LastPrioritySequence + 1);
            var order = new PendingOrder(orderId, position.Symbol, side, Math.Abs(position.Quantity),
                type, EventOrdinal, 0,
                kind == ProtectionOrderKind.TakeProfit ? price : null,
                kind == ProtectionOrderKind.StopLoss ? price : null,
                TimeInForce.Gtc, null, false, priority)
            {
                Label = position.Label, Comment = position.Comment, HasStrategyMetadata = true,
                ProtectionPositionId = position.Id, ProtectionKind = kind
            };
            var added = Orders.AddLast(order);
            // The priority sequence remains transaction-local for newly active orders too.
            try { OrderNodes.Add(orderId, added); }
            catch { Orders.Remove(added); throw; }
            // The counters advance only after both collections hold the order, so a failure above
            // leaves them unchanged.
            LastOrderId = orderId; LastPrioritySequence = priority;
            NotifyOrder(order, OrderUpdateKind.Accepted);
            return orderId;
        }
        return position with
        {
            StopOrderId = Sync(position.StopOrderId, position.StopLossPrice, ProtectionOrderKind.StopLoss),
            TargetOrderId = Sync(position.TargetOrderId, position.TakeProfitPrice, ProtectionOrderKind.TakeProfit)
        };
    }
    /// <summary>
    /// Ignores a null id or an order that is no longer pending, so closing a position with no
    /// bracket or an already gone leg sends nothing.
    /// </summary>
    private void CancelManagedOrder(long? id, string reason)
    {
        if (id is null || !OrderNodes.TryGetValue(id.Value, out var node)) return;
        RemoveOrder(node);
        NotifyOrder(node.Value, OrderUpdateKind.Cancelled, reason);
    }
    /// <summary>
    /// Returns false when the symbol has no net position or the id does not match. It recomputes
    /// prices from the entry price, checks that two more ids can be allocated, then synchronizes
    /// the bracket.
    /// </summary>
    internal bool ModifyTradingProtection(long id, string symbol, decimal? stop, decimal? target)
    {
        EnsureTradingPositions();
        if (!tradingPositions!.TryGetValue(symbol, out var current) || current.Id != id) return false;
        if (current.LabelState != PositionLabelState.Homogeneous)
            throw new InvalidOperationException("Net position label ownership is ambiguous.");
        var updated = CalculateProtectionPrices(current with
        { StopLossPips = stop, TakeProfitPips = target });
        _ = checked(LastOrderId + 2);
        _ = checked(LastPrioritySequence + 2);
        tradingPositions[symbol] = SynchronizeBracket(updated);
        return true;
    }

    /// <summary>
    /// Changes the protection declared on a pending entry order. When the order is partly filled,
    /// the new values must already equal those of the owning position.
    /// </summary>
    internal bool ModifyPendingTradingProtection(long id, decimal? stop, decimal? target)
    {
        if (!OrderNodes.TryGetValue(id, out var node)) return false;
        var order = node.Value;
        if (!order.HasStrategyMetadata)
            throw new InvalidOperationException(
                "Pending order has unknown label ownership; submit it with the trading helpers.");
        ValidatePipProtection(Configuration.GetInstrument(order.Symbol), stop, target);
        EnsureTradingPositions();
        if (order.FilledQuantity > 0 &&
            tradingPositions!.TryGetValue(order.Symbol, out var position) &&
            (position.StopLossPips != stop || position.TakeProfitPips != target))
            throw new InvalidOperationException(
                "This order is partially filled. Amend the owning whole-position protection first, then align its unfilled remainder.");
        var intent = new StrategyOrderOptions(order.Label, order.Comment, stop, target);
        ValidateTradingIntent(order.Symbol, order.Side,
            order.RemainingQuantity, intent, id);
        node.Value = order with { StopLossPips = stop, TakeProfitPips = target };
        NotifyOrder(node.Value, OrderUpdateKind.Replaced,
            "Pending-entry protection declaration modified.", StrategyOrderCommandKind.Replace);
        return true;
    }

    /// <summary>
    /// When a protective order is cancelled, the matching leg is cleared on its position, so the
    /// next synchronization does not recreate it.
    /// </summary>
    internal void TradingChildCancelled(PendingOrder order)
    {
        if (order.ProtectionPositionId is null ||
            tradingPositions?.TryGetValue(order.Symbol, out var position) != true ||
            position.Id != order.ProtectionPositionId.Value) return;
        tradingPositions[order.Symbol] = order.ProtectionKind == ProtectionOrderKind.StopLoss
            ? position with { StopLossPips = null, StopLossPrice = null, StopOrderId = null }
            : position with { TakeProfitPips = null, TakeProfitPrice = null, TargetOrderId = null };
    }
    /// <summary>
    /// After a split, takes the quantity from the ledger and divides the entry price by the ratio,
    /// so 1,000 with a ratio of 2 becomes 500. All protection prices, pips and bracket ids are
    /// cleared without cancelling orders here.
    /// </summary>
    internal void TradingSplit(StockSplit split)
    {
        if (tradingPositions is null || !tradingPositions.TryGetValue(split.Symbol, out var position)) return;
        var quantity = Ledger.LifecyclePosition(split.Symbol).Quantity;
        tradingPositions[split.Symbol] = position with
        {
            Quantity = quantity,
            EntryPrice = position.EntryPrice / split.Ratio,
            StopLossPips = null, TakeProfitPips = null, StopLossPrice = null,
            TakeProfitPrice = null, StopOrderId = null, TargetOrderId = null
        };
    }

    /// <summary>
    /// Stored quote plus mutable capacities that start from the ask and bid sizes, with null sizes
    /// giving 0.
    /// </summary>
    internal sealed class ExecutableQuote(Quote quote)
    {
        internal decimal BuyCapacity = quote.AskSize ?? 0;
        internal decimal SellCapacity = quote.BidSize ?? 0;
        internal Quote Quote { get; } = quote;
    }
    /// <summary>
    /// Net position state, including label ownership, protection in pips and prices, bracket order
    /// ids and unfilled entry order ids.
    /// </summary>
    private sealed record NetPosition(long Id, string Symbol, decimal Quantity, decimal EntryPrice,
        string? Label, string? Comment, PositionLabelState LabelState, decimal? StopLossPips,
        decimal? TakeProfitPips, decimal? StopLossPrice, decimal? TakeProfitPrice, long? StopOrderId,
        long? TargetOrderId, long[] EntryOrderIds);
    /// <summary>
    /// Carries a private NetPosition pair through internal signatures as plain objects. Create and
    /// the Previous and Next properties cast back to NetPosition.
    /// </summary>
    internal sealed class TradingFillPlan
    {
        private readonly NetPosition? previous, next;
        internal readonly bool ProtectiveFill;
        private TradingFillPlan(NetPosition? previous, NetPosition? next, bool protectiveFill)
        {
            this.previous = previous;
            this.next = next;
            ProtectiveFill = protectiveFill;
        }
        internal static TradingFillPlan Create(object? previous, object? next, bool protectiveFill) =>
            new((NetPosition?)previous, (NetPosition?)next, protectiveFill);
        internal object? Previous => previous;
        internal object? Next => next;
    }
}

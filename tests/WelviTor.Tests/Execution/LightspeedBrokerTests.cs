/*
 * Tests the Lightspeed execution broker against an in-memory transport that records every JSON
 * request and queues scripted replies for the broker to read back. The first test drives the
 * broker directly through connect, a limit buy and its cancel. The second runs the broker inside
 * an execution session fed by an in-memory quote source and a compiled strategy. That test checks
 * that a sell still goes out when the position, minus an earlier sell that is being raised, leaves
 * enough room. Both tests share one test clock, which the transport also reads to stamp each
 * reply.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class LightspeedBrokerTests
{
    /// <summary>
    /// Fixed start time shared by the clock, the quote feed and every reply timestamp, so runs are
    /// repeatable.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 15, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The test's stand-in for the Lightspeed gateway socket: it answers logon with the account
    /// snapshot (holding Held MSFT), acknowledges new orders as NEW, cancels as CANCELED and
    /// replaces as REPLACED.
    /// </summary>
    private sealed class FakeTransport(TestClock clock) : ILightspeedTransport
    {
        /// <summary>
        /// Unbounded queue of encoded replies; SendAsync fills it and ReceiveAsync drains it, so a
        /// reply is readable once the request that caused it has been sent.
        /// </summary>
        private readonly Channel<byte[]> inbound = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// One random session id stamped on every reply from this transport.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("D");
        /// <summary>
        /// Each request in the order it was sent, so tests read the latest one with [^1].
        /// </summary>
        public readonly List<JsonObject> Sent = [];
        /// <summary>
        /// Size of the MSFT position reported in the account snapshot; zero yields an empty
        /// positions array.
        /// </summary>
        public decimal Held;
        /// <summary>
        /// Live order state keyed by client order id, so cancels and replaces can find their
        /// target.
        /// </summary>
        private readonly Dictionary<string, JsonObject> orders = [];

        public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Completing the writer ends the reply stream, so a pending read fails rather than waiting
        /// forever.
        /// </summary>
        public void Abort() => inbound.Writer.TryComplete();
        public ValueTask DisposeAsync() { inbound.Writer.TryComplete(); return ValueTask.CompletedTask; }

        public async ValueTask<LightspeedReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // Waits until a reply is queued or the token is cancelled.
            var message = await inbound.Reader.ReadAsync(cancellationToken);
            // The whole message is returned as one complete text frame, so the reader never has to
            // join fragments.
            message.CopyTo(buffer);
            return new(message.Length, true, WebSocketMessageType.Text);
        }

        public Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
        {
            var request = JsonNode.Parse(message.Span)!.AsObject();
            Sent.Add(request);
            switch ((string)request["MsgType"]!)
            {
                // Both logon and account refresh return balances and positions; only logon also
                // gets its own acknowledgement first.
                case "Logon" or "AccountUpdate":
                    if ((string)request["MsgType"]! == "Logon") Reply(new() { ["MsgType"] = "Logon" });
                    Reply(new() { ["MsgType"] = "AccountBalanceStatus", ["account_balances"] = new JsonObject { ["acct"] = "LS1", ["groupId"] = "LSCO", ["ttlEquity"] = 50_000, ["stockBuyingPower"] = 100_000, ["realizedPL"] = 0, ["unRealizedPL"] = 0, ["settledFunds"] = 50_000, ["unsettledFunds"] = 0 } });
                    Reply(new() { ["MsgType"] = "PositionStatus", ["positions"] = Held == 0 ? new JsonArray() : new JsonArray(new JsonObject { ["acct"] = "LS1", ["groupId"] = "LSCO", ["sym"] = "MSFT", ["pos"] = Held, ["instrument"] = "E", ["posAvgPrice"] = 400, ["realPl"] = 0, ["unrealPl"] = 0 }) });
                    break;
                case "OrderSingle":
                    // Order ids are numbered by how many orders are stored, so the first order
                    // becomes L1 and the second L2.
                    var order = new JsonObject { ["MsgType"] = "OrderSingleUpdate", ["Account"] = "LS1", ["ClientID"] = "LSCO", ["OrderID"] = "L" + (orders.Count + 1), ["OrderStatus"] = "NEW", ["CumQty"] = "0" };
                    // Only fields present in the request are copied, so the acknowledgement echoes
                    // the price and quantity the broker sent.
                    foreach (var key in new[] { "ClientOrderID", "SecurityType", "Symbol", "Side", "OrderType", "TimeInForce", "OrderQty", "Price", "Currency" })
                        if (request[key] is { } value) order[key] = value.DeepClone();
                    // Stored before replying so a later cancel or replace naming this client id
                    // finds it.
                    orders[(string)order["ClientOrderID"]!] = order;
                    Reply((JsonObject)order.DeepClone());
                    break;
                case "OrderCancel" or "OrderReplace":
                    // Looks up by the original client id, not the broker id; an unknown id makes
                    // the dictionary indexer throw.
                    var target = orders[(string)request["OrigClientOrderID"]!];
                    target["OrderStatus"] = (string)request["MsgType"]! == "OrderCancel" ? "CANCELED" : "REPLACED";
                    // A replace that carries a new quantity updates the stored order, so later
                    // replies show the raised size.
                    if (request["OrderQty"] is { } quantity) target["OrderQty"] = quantity.DeepClone();
                    // Sends a copy so later changes to the stored order cannot alter a reply that
                    // is already queued.
                    Reply((JsonObject)target.DeepClone());
                    break;
            }
            return Task.CompletedTask;
        }

        private void Reply(JsonObject message)
        {
            message["ErrorCode"] = 0; message["SessionId"] = session;
            // Stamped from the shared clock, so advancing the clock in a test moves reply times
            // too.
            message["SendingTime"] = clock.Now.UtcDateTime.ToString("yyyyMMdd-HH:mm:ss.fff");
            inbound.Writer.TryWrite(Encoding.UTF8.GetBytes(message.ToJsonString()));
        }
    }

    [Fact]
    public async Task PlaceAndCancelThroughTheTransport()
    {
        var clock = new TestClock(Noon);
        var transport = new FakeTransport(clock);
        // The factory hands back this same transport, so the test can inspect what the broker
        // sent.
        await using var broker = new LightspeedExecutionBroker(new LightspeedBrokerOptions(LightspeedBrokerOptions.PaperEndpoint), () => transport, clock);
        var stock = LightspeedStockPriceRules.Resolve(new ExecutionInstrument("MSFT", 0, "Stock", 0.01m, 1m, 1m) { Currency = "USD" });
        await broker.ConnectAsync(new(BrokerProvider.Lightspeed, BrokerEnvironment.Simulation, "LS1", "LSCO", "USD", [stock]), "api-key");
        // The first request sent is the logon, carrying the key passed to ConnectAsync.
        Assert.Equal("api-key", (string)transport.Sent[0]["ApiKey"]!);
        var order = new ExecutionOrder("MSFT", OrderSide.Buy, 10, OrderType.Limit, 412.5m);
        var placed = await broker.ExecuteAsync(new("lsorder-0000000001", ExecutionCommandKind.Submit, order));
        // L1 comes from the transport's numbering, since this is the first order it stores.
        Assert.Equal((true, "L1"), (placed.Accepted, placed.BrokerOrderId));
        var single = transport.Sent[^1];
        Assert.Equal(("OrderSingle", "BUY", "LIMIT", "412.5", "10"), ((string)single["MsgType"]!, (string)single["Side"]!, (string)single["OrderType"]!, (string)single["Price"]!, (string)single["OrderQty"]!));
        var cancelled = await broker.ExecuteAsync(new("lsorder-0000000002", ExecutionCommandKind.Cancel, order, "L1"));
        Assert.True(cancelled.Accepted);
        // A cancel is sent under its new client id and points back at the order's original client
        // id.
        Assert.Equal("lsorder-0000000001", (string)transport.Sent[^1]["OrigClientOrderID"]!);
        // The transport marked the order CANCELED, and reconciliation is expected to list no open
        // orders after that.
        Assert.Empty((await broker.ReconcileAsync()).Orders);
    }

    /// <summary>A streaming market source holding one live MSFT quote and the Records a test adds.</summary>
    private sealed class QuoteFeed(DateTimeOffset observed) : ILiveMarketFeed
    {
        private static readonly DatabentoLiveSubscription Subscription = new("XNAS.ITCH", [new("MSFT", "MSFT", "USD")], true);
        public LiveMarketSnapshot Snapshot { get; } = new(LiveMarketSourceKind.Databento, LiveMarketState.Streaming, "q1", "XNAS.ITCH", "mbp-1", Subscription,
            [new(new("q1", "XNAS.ITCH", "mbp-1", "MSFT", "MSFT", "USD", 1, 1), 412.4m, 412.5m, 100, 100, observed, observed, 0, 0, 0, 1, 0, true)], [], observed, 0, null);
        public readonly List<LiveMarketRecord> Records = [];
        /// <summary>
        /// Returns only records with an ordinal above the one given, so each poll sees just the
        /// quotes added since the last.
        /// </summary>
        public LiveMarketRecord[] ReadAfter(long ordinal) => [.. Records.Where(record => record.Ordinal > ordinal)];
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Sells 20 on the first quote; on the next it raises that order to 25, then sells 30.</summary>
    private const string Seller = """
        using WelviTor.Engine;
        using WelviTor.Strategies;
        public sealed class Seller : ResearchStrategy
        {
            private long first;
            public override void OnQuote(ReplayContext context, Quote quote)
            {
                if (first == 0) { first = context.SubmitOrder("MSFT", OrderSide.Sell, 20, OrderType.Limit, 413m, null, TimeInForce.Day); return; }
                context.ReplaceOrder(first, 25);
                context.SubmitOrder("MSFT", OrderSide.Sell, 30, OrderType.Limit, 413m, null, TimeInForce.Day);
            }
        }
        """;

    [Fact]
    public async Task ArmedSessionSendsAnOrderWithinTheLimits()
    {
        var clock = new TestClock(Noon);
        // Holding 60 shares gives the strategy's sells a long position to draw on.
        var transport = new FakeTransport(clock) { Held = 60 };
        // Each run gets its own temporary session folder, removed in the finally block.
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            await using var session = new ExecutionSession(root, new LightspeedExecutionBroker(new LightspeedBrokerOptions(LightspeedBrokerOptions.PaperEndpoint), () => transport, clock), clock);
            var stock = LightspeedStockPriceRules.Resolve(new ExecutionInstrument("MSFT", 0, "Stock", 0.01m, 1m, 1m) { Currency = "USD" });
            await session.ConnectAsync(new(BrokerProvider.Lightspeed, BrokerEnvironment.Simulation, "LS1", "LSCO", "USD", [stock]), "api-key");
            // The quote is observed one second before the clock's current time.
            var feed = new QuoteFeed(Noon.AddSeconds(-1));
            await session.AttachMarketSourceAsync(feed);
            await session.ReconcileAsync();
            await session.ArmForInstrumentsAsync(new(1000, 1_000_000, 100, 2, 60), false, true, ["MSFT"]);
            // This market buy is the first order the transport stores, so it becomes L1, which is
            // cancelled below.
            var placed = await session.SubmitManualAsync(new("MSFT", OrderSide.Buy, 10, OrderType.Market), "lsarmed-000000001");
            Assert.Equal((ExecutionIntentStatus.Acknowledged, null), (placed.Status, placed.ErrorCode));
            Assert.Equal(("OrderSingle", "MARKET", "10"), ((string)transport.Sent[^1]["MsgType"]!, (string)transport.Sent[^1]["OrderType"]!, (string)transport.Sent[^1]["OrderQty"]!));
            // With 60 held and its sell of 20 being raised to 25 still queued, a sale of 30 fits:
            // the queued replace reserves 25 once, leaving 35.
            await session.PollAsync();
            await session.CancelAsync("L1", "lsarmed-000000002");
            var artifact = await InstalledSdk.CompileAsync(Seller, "Seller.cs");
            // Runs the compiled Seller on MSFT quotes; its orders only go out when later polls
            // deliver new quotes.
            await session.StartStrategyInstanceAsync(new("s1", "Seller", new("sl", Seller, artifact.LogicalName, "Seller", artifact, []), ["MSFT"], new(ExecutionMarketMode.Quotes)));
            // The first quote makes the strategy sell 20; the second raises that sell to 25 and
            // submits a sell of 30.
            for (var i = 1; i <= 2; i++)
            {
                clock.Now = Noon.AddSeconds(i);
                // Copies the snapshot quote with fresh timestamps and a rising receive counter, so
                // each record is a distinct new quote.
                feed.Records.Add(new(i, feed.Snapshot.Quotes[0] with { ObservedUtc = clock.Now, ReceivedUtc = clock.Now, ReceiveNanoseconds = (ulong)i }));
                await session.PollAsync();
            }
            // The last intent is the sell of 30 placed on the second quote.
            var sale = session.Snapshot.Intents.Last();
            Assert.Equal((ExecutionIntentStatus.Acknowledged, "30", 25m, true), (sale.Status, (string)transport.Sent[^1]["OrderQty"]!,
                sale.SellCapacityAtDecision!.ReservedLongQuantity, sale.SellCapacityAtDecision.AllowsSale));
        }
        finally { Directory.Delete(root, true); }
    }
}

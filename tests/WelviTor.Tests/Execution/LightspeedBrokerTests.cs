using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class LightspeedBrokerTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 15, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The test's stand-in for the Lightspeed gateway socket: it answers logon with the account
    /// snapshot, acknowledges new orders as NEW and cancels as CANCELED.
    /// </summary>
    private sealed class FakeTransport(TestClock clock) : ILightspeedTransport
    {
        /// <summary>
        /// Replies are queued inside SendAsync and read later by ReceiveAsync. Being unbounded,
        /// TryWrite never fails until the channel completes.
        /// </summary>
        private readonly Channel<byte[]> inbound = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// One session id per transport instance, stamped on every reply.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("D");
        public readonly List<JsonObject> Sent = [];
        /// <summary>
        /// Keyed by client order id, because cancels name the order by OrigClientOrderID.
        /// </summary>
        private readonly Dictionary<string, JsonObject> orders = [];

        public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Completing the channel makes a pending ReadAsync throw ChannelClosedException once the
        /// queue is empty.
        /// </summary>
        public void Abort() => inbound.Writer.TryComplete();
        public ValueTask DisposeAsync() { inbound.Writer.TryComplete(); return ValueTask.CompletedTask; }

        public async ValueTask<LightspeedReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            var message = await inbound.Reader.ReadAsync(cancellationToken);
            // Each reply is one whole text message. CopyTo throws if the buffer is shorter than
            // the message.
            message.CopyTo(buffer);
            return new(message.Length, true, WebSocketMessageType.Text);
        }

        public Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
        {
            // Requests are recorded in send order, so Sent[0] is the logon.
            var request = JsonNode.Parse(message.Span)!.AsObject();
            Sent.Add(request);
            switch ((string)request["MsgType"]!)
            {
                // A logon gets its own ack first. Both kinds then get the balance and an empty
                // position list.
                case "Logon" or "AccountUpdate":
                    if ((string)request["MsgType"]! == "Logon") Reply(new() { ["MsgType"] = "Logon" });
                    Reply(new() { ["MsgType"] = "AccountBalanceStatus", ["account_balances"] = new JsonObject { ["acct"] = "LS1", ["groupId"] = "LSCO", ["ttlEquity"] = 50_000, ["stockBuyingPower"] = 100_000, ["realizedPL"] = 0, ["unRealizedPL"] = 0, ["settledFunds"] = 50_000, ["unsettledFunds"] = 0 } });
                    Reply(new() { ["MsgType"] = "PositionStatus", ["positions"] = new JsonArray() });
                    break;
                case "OrderSingle":
                    // Ids count stored orders, so the first is L1. A repeated ClientOrderID
                    // overwrites its entry without raising the count.
                    var order = new JsonObject { ["MsgType"] = "OrderSingleUpdate", ["Account"] = "LS1", ["ClientID"] = "LSCO", ["OrderID"] = "L" + (orders.Count + 1), ["OrderStatus"] = "NEW", ["CumQty"] = "0" };
                    // Only fields present in the request are echoed back.
                    foreach (var key in new[] { "ClientOrderID", "SecurityType", "Symbol", "Side", "OrderType", "TimeInForce", "OrderQty", "Price", "Currency" })
                        if (request[key] is { } value) order[key] = value.DeepClone();
                    orders[(string)order["ClientOrderID"]!] = order;
                    Reply((JsonObject)order.DeepClone());
                    break;
                case "OrderCancel":
                    // An unknown OrigClientOrderID throws KeyNotFoundException from SendAsync.
                    var target = orders[(string)request["OrigClientOrderID"]!];
                    target["OrderStatus"] = "CANCELED";
                    // Reply stamps and serialises the message it gets, so a clone is sent and the
                    // stored order keeps only its new status.
                    Reply((JsonObject)target.DeepClone());
                    break;
            }
            return Task.CompletedTask;
        }

        private void Reply(JsonObject message)
        {
            // SendingTime is the test clock's UTC time to the millisecond.
            message["ErrorCode"] = 0; message["SessionId"] = session;
            message["SendingTime"] = clock.Now.UtcDateTime.ToString("yyyyMMdd-HH:mm:ss.fff");
            inbound.Writer.TryWrite(Encoding.UTF8.GetBytes(message.ToJsonString()));
        }
    }

    [Fact]
    public async Task PlaceAndCancelThroughTheTransport()
    {
        var clock = new TestClock(Noon);
        var transport = new FakeTransport(clock);
        // The factory always returns this one transport, so every connection shares its channel
        // and Sent list.
        await using var broker = new LightspeedExecutionBroker(new LightspeedBrokerOptions(LightspeedBrokerOptions.PaperEndpoint), () => transport, clock);
        var stock = LightspeedStockPriceRules.Resolve(new ExecutionInstrument("MSFT", 0, "Stock", 0.01m, 1m, 1m) { Currency = "USD" });
        await broker.ConnectAsync(new(BrokerProvider.Lightspeed, BrokerEnvironment.Simulation, "LS1", "LSCO", "USD", [stock]), "api-key");
        // The logon is the first message sent, and it carries the key given to ConnectAsync.
        Assert.Equal("api-key", (string)transport.Sent[0]["ApiKey"]!);
        var order = new ExecutionOrder("MSFT", OrderSide.Buy, 10, OrderType.Limit, 412.5m);
        var placed = await broker.ExecuteAsync(new("lsorder-0000000001", ExecutionCommandKind.Submit, order));
        Assert.Equal((true, "L1"), (placed.Accepted, placed.BrokerOrderId));
        var single = transport.Sent[^1];
        // Price and quantity go out as strings in their shortest form: 412.5, not 412.50.
        Assert.Equal(("OrderSingle", "BUY", "LIMIT", "412.5", "10"), ((string)single["MsgType"]!, (string)single["Side"]!, (string)single["OrderType"]!, (string)single["Price"]!, (string)single["OrderQty"]!));
        var cancelled = await broker.ExecuteAsync(new("lsorder-0000000002", ExecutionCommandKind.Cancel, order, "L1"));
        Assert.True(cancelled.Accepted);
        // The cancel names the order by the submit command's key, not by the broker id L1.
        Assert.Equal("lsorder-0000000001", (string)transport.Sent[^1]["OrigClientOrderID"]!);
        // The order is stored as CANCELED, yet reconciliation lists no open orders.
        Assert.Empty((await broker.ReconcileAsync()).Orders);
    }

    /// <summary>A streaming market source holding one live MSFT quote.</summary>
    private sealed class QuoteFeed(DateTimeOffset observed) : ILiveMarketFeed
    {
        private static readonly DatabentoLiveSubscription Subscription = new("XNAS.ITCH", [new("MSFT", "MSFT", "USD")], true);
        /// <summary>
        /// One MSFT quote with bid 412.4 and ask 412.5, observed at the time passed in.
        /// </summary>
        public LiveMarketSnapshot Snapshot { get; } = new(LiveMarketSourceKind.Databento, LiveMarketState.Streaming, "q1", "XNAS.ITCH", "mbp-1", Subscription,
            [new(new("q1", "XNAS.ITCH", "mbp-1", "MSFT", "MSFT", "USD", 1, 1), 412.4m, 412.5m, 100, 100, observed, observed, 0, 0, 0, 1, 0, true)], [], observed, 0, null);
        /// <summary>
        /// Returns no records, so the snapshot is the feed's only quote.
        /// </summary>
        public LiveMarketRecord[] ReadAfter(long ordinal) => [];
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task ArmedSessionSendsAnOrderWithinTheLimits()
    {
        var clock = new TestClock(Noon);
        var transport = new FakeTransport(clock);
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            await using var session = new ExecutionSession(root, new LightspeedExecutionBroker(new LightspeedBrokerOptions(LightspeedBrokerOptions.PaperEndpoint), () => transport, clock), clock);
            var stock = LightspeedStockPriceRules.Resolve(new ExecutionInstrument("MSFT", 0, "Stock", 0.01m, 1m, 1m) { Currency = "USD" });
            await session.ConnectAsync(new(BrokerProvider.Lightspeed, BrokerEnvironment.Simulation, "LS1", "LSCO", "USD", [stock]), "api-key");
            // The quote is observed one second before the session clock's time.
            await session.AttachMarketSourceAsync(new QuoteFeed(Noon.AddSeconds(-1)));
            await session.ReconcileAsync();
            // Arming here covers only MSFT.
            await session.ArmForInstrumentsAsync(new(1000, 1_000_000, 100, 2, 60), false, true, ["MSFT"]);
            var placed = await session.SubmitManualAsync(new("MSFT", OrderSide.Buy, 10, OrderType.Market), "lsarmed-000000001");
            Assert.Equal((ExecutionIntentStatus.Acknowledged, null), (placed.Status, placed.ErrorCode));
            Assert.Equal(("OrderSingle", "MARKET", "10"), ((string)transport.Sent[^1]["MsgType"]!, (string)transport.Sent[^1]["OrderType"]!, (string)transport.Sent[^1]["OrderQty"]!));
        }
        finally { Directory.Delete(root, true); }
    }
}

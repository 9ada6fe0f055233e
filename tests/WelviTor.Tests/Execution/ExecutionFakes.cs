/*
 * Supplies test doubles for the execution tests: a settable clock, an HTTP handler that answers
 * from a route function, and an in-memory gateway built on that handler. IbkrGateway owns a
 * FakeHttp whose route reads and writes the gateway's order book, reported position and one-shot
 * rejection. Broker wires an IbkrClientPortalBroker to that handler with either the gateway's
 * clock or a separate one. Tests change the gateway's public fields between calls to shape the
 * next answers.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

/// <summary>A clock whose wall time is set by the test; elapsed time can run faster than real time.</summary>
internal sealed class TestClock(DateTimeOffset now, long speed = 1) : TimeProvider
{
    /// <summary>
    /// Set only by Faster. When it is set, reads of Now come from the linked clock, so moving the
    /// original clock's time also moves this one.
    /// </summary>
    private TestClock? wall;
    /// <summary>
    /// The setter writes this clock's own value even when it is linked, and the getter then ignores
    /// that value, so tests move time through the original.
    /// </summary>
    public DateTimeOffset Now { get => wall?.Now ?? now; set => now = value; }
    public override DateTimeOffset GetUtcNow() => Now;
    /// <summary>
    /// Timestamps are scaled by speed, so elapsed time measured between two timestamps looks speed
    /// times longer: 10 ms of real time at speed 100 reads as one second.
    /// </summary>
    public override long GetTimestamp() => base.GetTimestamp() * speed;
    /// <summary>The same wall time with elapsed time running speed times faster (for broker pacing).</summary>
    public TestClock Faster(long factor) => new(now, factor) { wall = this };
}

/// <summary>Answers each request from a route function and records what was sent.</summary>
internal sealed class FakeHttp(Func<HttpRequestMessage, string?, (int Status, string Body)> route) : HttpMessageHandler
{
    /// <summary>
    /// Every request is appended in arrival order as method, path with query, and body, so tests
    /// can count what reached the wire.
    /// </summary>
    public readonly List<(HttpMethod Method, string Path, string? Body)> Sent = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The body is read before routing so the route gets the JSON text; a request without
        // content passes null.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(token);
        // The lock keeps concurrent sends from corrupting the list.
        lock (Sent) Sent.Add((request.Method, request.RequestUri!.PathAndQuery, body));
        var (status, text) = route(request, body);
        // Every answer is labelled JSON whatever its status and carries the request that produced
        // it.
        return new HttpResponseMessage((HttpStatusCode)status) { RequestMessage = request, Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}

/// <summary>
/// The test's stand-in for a local IBKR Client Portal gateway: one paper account DU1 in USD with
/// stock AAPL (conid 265598), an order book and a live quote.
/// </summary>
internal sealed class IbkrGateway
{
    public const string Account = "DU1";
    /// <summary>
    /// Rows keyed by order id, in the shape of the gateway's order list. The orders route returns
    /// deep copies, so callers can't change these rows.
    /// </summary>
    public readonly Dictionary<string, JsonObject> Orders = [];
    /// <summary>
    /// When set, the next order POST fails with status 400 carrying this text, and the field
    /// clears, so only one order is rejected.
    /// </summary>
    public string? RejectNextOrder;
    /// <summary>
    /// A non-zero value makes the positions route return one AAPL row of this size; zero returns an
    /// empty list.
    /// </summary>
    public decimal Position;
    /// <summary>
    /// Incremented before use, so ids run 101, 102 and on, each three digits, which the per-order
    /// route depends on.
    /// </summary>
    private int nextId = 100;
    private readonly TestClock clock;
    public readonly FakeHttp Http;

    /// <summary>
    /// Http is built here because its route is the instance method Route, which reads this
    /// gateway's state.
    /// </summary>
    public IbkrGateway(TestClock clock) { this.clock = clock; Http = new(Route); }

    public static ExecutionInstrument Aapl => new("AAPL", 265598, "Stock", 0.01m, 1m, 1m)
    { Currency = "USD", MinimumQuantity = 1m, LimitPriceTickSize = 0.01m, StopPriceTickSize = 0.01m };
    public static ExecutionConnection Connection => new(BrokerProvider.InteractiveBrokers, BrokerEnvironment.Simulation, Account, Account, "USD", [Aapl]);

    /// <summary>
    /// Each call builds a new broker over the same handler, so several brokers share one order
    /// book. The base path must end with the prefix that Route strips.
    /// </summary>
    public IbkrClientPortalBroker Broker(TimeProvider? brokerClock = null) =>
        new(new HttpClient(Http), new IbkrGatewayOptions(new Uri("https://localhost:5000/v1/api/"), BrokerEnvironment.Simulation, Account), brokerClock ?? clock);

    private (int, string) Route(HttpRequestMessage request, string? body)
    {
        // Strips the API prefix, leaving for example iserver/accounts; every request path must
        // start with that prefix.
        var path = request.RequestUri!.AbsolutePath["/v1/api/".Length..];
        var money = (decimal value) => new JsonObject { ["amount"] = value, ["currency"] = "USD" };
        // Session and account routes return fixed answers: authenticated, one paper account, USD.
        if (path == "iserver/auth/status") return (200, """{"authenticated":true,"connected":true,"competing":false}""");
        if (path == "iserver/accounts") return (200, """{"accounts":["DU1"],"selectedAccount":"DU1","isPaper":true}""");
        if (path == "portfolio/accounts") return (200, """[{"id":"DU1","accountId":"DU1","currency":"USD"}]""");
        if (path == "iserver/contract/265598/info-and-rules")
            return (200, """{"con_id":265598,"symbol":"AAPL","instrument_type":"STK","currency":"USD","exchange":"NASDAQ","rules":{"canTradeAcctIds":["DU1"],"sizeIncrement":1,"increment":0.01}}""");
        // Cash and net liquidation are both 100,000 and buying power is 400,000, whatever the
        // orders or position.
        if (path == "portfolio/DU1/summary")
            return (200, new JsonObject { ["accountcode"] = new JsonObject { ["value"] = Account }, ["totalcashvalue"] = money(100_000m), ["netliquidation"] = money(100_000m), ["buyingpower"] = money(400_000m) }.ToJsonString());
        // Market value is computed as Position × 100.01, so 10 shares give 1000.1.
        if (path == "portfolio/DU1/positions/0")
            return (200, Position == 0 ? "[]" : $$"""[{"acctId":"DU1","conid":265598,"currency":"USD","assetClass":"STK","position":{{Position}},"avgPrice":100,"mktPrice":100.01,"mktValue":{{Position * 100.01m}}}]""");
        // Cancelled rows stay in this list with status Cancelled; deciding what is still open is
        // left to the caller.
        if (path == "iserver/account/orders") return (200, new JsonObject { ["snapshot"] = true, ["orders"] = new JsonArray([.. Orders.Values.Select(o => o.DeepClone())]) }.ToJsonString());
        if (path == "iserver/account/trades") return (200, "[]");
        // Gives one session spanning the whole day on the clock's current date, so any test time
        // falls inside trading hours.
        if (path == "trsrv/secdef/schedule")
            return (200, $$"""[{"timezone":"UTC","schedules":[{"tradingScheduleDate":"{{clock.Now:yyyyMMdd}}","sessions":[{"prop":"LIQUID","openingTime":"0000","closingTime":"2359"}]}]}]""");
        // The update stamp is the clock's current time, so the snapshot is fresh when it is read.
        if (path == "iserver/marketdata/snapshot")
            return (200, $$"""[{"conid":265598,"84":"100.00","86":"100.02","31":"100.01","6509":"RpB","7184":"1","_updated":{{clock.Now.ToUnixTimeMilliseconds()}}}]""");
        if (path == "iserver/account/DU1/orders" && request.Method == HttpMethod.Post)
        {
            // A rejection returns before an id is taken, so the next accepted order still gets the
            // next number.
            if (RejectNextOrder is { } reason) { RejectNextOrder = null; return (400, JsonSerializer.Serialize(new { error = reason })); }
            // Only the first ticket of the posted list is booked.
            var ticket = JsonNode.Parse(body!)!["orders"]![0]!.AsObject();
            var id = (++nextId).ToString();
            Orders[id] = Row(id, ticket, "Submitted");
            return (200, $$"""[{"order_id":"{{id}}","order_status":"Submitted"}]""");
        }
        if (path.StartsWith("iserver/account/DU1/order/", StringComparison.Ordinal))
        {
            // Takes the last three characters of the path as the id, matching the three-digit ids;
            // an id that was never booked, such as 999, gets 404.
            var id = path[^3..];
            if (!Orders.TryGetValue(id, out var row)) return (404, """{"error":"unknown order"}""");
            // Delete only marks the row Cancelled. Any other method replaces the row from the
            // posted ticket, so a modify keeps the id and resets the filled quantity to zero.
            if (request.Method == HttpMethod.Delete) { row["status"] = "Cancelled"; return (200, $$"""{"order_id":"{{id}}","msg":"Request was submitted"}"""); }
            Orders[id] = Row(id, JsonNode.Parse(body!)!.AsObject(), "Submitted");
            return (200, $$"""[{"order_id":"{{id}}","order_status":"Submitted"}]""");
        }
        return (404, """{"error":"no route"}""");
    }

    /// <summary>
    /// Copies the ticket's order type, tif, side, quantity, price and cOID into a new row with
    /// nothing filled, keeping cOID as order_ref.
    /// </summary>
    private static JsonObject Row(string id, JsonObject ticket, string status) => new()
    {
        ["acct"] = Account, ["orderId"] = id, ["conid"] = 265598, ["secType"] = "STK", ["cashCcy"] = "USD",
        ["orderType"] = (string)ticket["orderType"]!, ["timeInForce"] = (string)ticket["tif"]!, ["side"] = (string)ticket["side"]!,
        ["totalSize"] = (decimal)ticket["quantity"]!, ["filledQuantity"] = 0, ["remainingQuantity"] = (decimal)ticket["quantity"]!,
        ["price"] = ticket["price"]?.DeepClone(), ["status"] = status, ["order_ref"] = (string?)ticket["cOID"]
    };
}
